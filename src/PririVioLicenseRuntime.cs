/*
 * Shares one license client, diagnostics reporter and local web server among all runtimes that use
 * the same package code, and counts how many runtimes use them. Acquire normalizes the code and
 * checks the port and driver version. On first use it builds the shared package, then adds a
 * reference, registers a diagnostics provider and tries to start the web server. A failed web
 * start is retried on a 30-second timer, up to twenty attempts. The registry and shared packages
 * are changed only while holding Sync. The last Dispose tears the shared objects down and removes
 * the registry entry.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace PririVio.Licensing
{
    /// <summary>
    /// Shares PririVio licensing across all instances of one package code in this
    /// process: they use the same license client, diagnostics reporter and local web server.
    /// </summary>
    public sealed class PririVioLicenseRuntime : IDisposable
    {
        /// <summary>
        /// Guards Packages and the mutable SharedPackage fields; timer callbacks take it too.
        /// </summary>
        private static readonly object Sync = new object();
        /// <summary>
        /// Keys are already trimmed and upper-cased, and the comparer ignores case as well, so
        /// "abc" and "ABC" reach the same entry.
        /// </summary>
        private static readonly Dictionary<string, SharedPackage> Packages = new Dictionary<string, SharedPackage>(StringComparer.OrdinalIgnoreCase);
        private static readonly TimeSpan WebRetryPeriod = TimeSpan.FromSeconds(30);
        /// <summary>
        /// After this many failed starts in a row no further retry happens; a successful start
        /// resets the count.
        /// </summary>
        private const int MaxWebStartAttempts = 20;

        /// <summary>
        /// State shared by every runtime of one package; References is the number of runtimes not
        /// yet disposed.
        /// </summary>
        private sealed class SharedPackage
        {
            public string Key;
            public PririVioLicenseClient Client;
            public PririVioLicenseWebServer Web;
            public PririVioDiagnosticsReporter Diagnostics;
            /// <summary>
            /// Empty while the server runs or before any failure; otherwise it holds the last start
            /// exception's message.
            /// </summary>
            public string WebError;
            public int WebPort;
            public int References;
            /// <summary>
            /// Failed start attempts since the last success.
            /// </summary>
            public int WebStartAttempts;
            public Timer WebRetryTimer;
            public Action<string> Log;
        }

        private readonly string _key;
        private SharedPackage _shared;
        private bool _disposed;
        private Guid _providerId;
        /// <summary>
        /// Holds only this runtime's handlers, so Dispose can detach them from the shared client
        /// without touching other runtimes' handlers.
        /// </summary>
        private Action<PririVioLicenseClient.Snapshot> _listeners;

        private PririVioLicenseRuntime(string key, SharedPackage shared)
        {
            _key = key;
            _shared = shared;
        }

        public static PririVioLicenseRuntime Acquire(string packageCode, string packageName, string driverVersion, int webPort)
        {
            return Acquire(packageCode, packageName, driverVersion, webPort, null);
        }

        public static PririVioLicenseRuntime Acquire(string packageCode, string packageName, string driverVersion, int webPort, Action<string> log)
        {
            return Acquire(packageCode, packageName, driverVersion, webPort, log, null);
        }

        public static PririVioLicenseRuntime Acquire(string packageCode, string packageName, string driverVersion, int webPort, Action<string> log, Func<PririVioDiagnosticsReporter.DiagnosticsData> diagnosticsProvider)
        {
            return Acquire(packageCode, packageName, driverVersion, webPort, log, diagnosticsProvider, null);
        }

        public static PririVioLicenseRuntime Acquire(string packageCode, string packageName, string driverVersion, int webPort, Action<string> log, Func<PririVioDiagnosticsReporter.DiagnosticsData> diagnosticsProvider, Func<PririVioDiagnosticsReporter.TelemetryCredential> telemetryCredentialProvider)
        {
            // Example: " abc " becomes "ABC"; null or blank becomes empty and is rejected on the
            // next line.
            string key = (packageCode ?? string.Empty).Trim().ToUpperInvariant();
            if (key.Length == 0) throw new ArgumentException("A package code is required.", "packageCode");
            // Ports below 1024 are rejected.
            if (webPort < 1024 || webPort > 65535) throw new ArgumentOutOfRangeException("webPort", "Use a dedicated TCP port between 1024 and 65535.");

            lock (Sync)
            {
                SharedPackage shared;
                if (!Packages.TryGetValue(key, out shared))
                {
                    // Ports must be unique across packages, but this is checked only when a new
                    // package is created; an existing package is checked against its own port
                    // below.
                    foreach (KeyValuePair<string, SharedPackage> existing in Packages)
                    {
                        if (existing.Value != null && existing.Value.WebPort == webPort)
                            throw new InvalidOperationException(
                                "PririVio licensing TCP port " + webPort.ToString() +
                                " is already assigned to package " + existing.Key + ".");
                    }

                    PririVioLicenseClient client = new PririVioLicenseClient(key, packageName, driverVersion);
                    PririVioDiagnosticsReporter diagnostics = new PririVioDiagnosticsReporter(client, driverVersion, webPort, log);
                    // If Start throws, both new objects are disposed and the exception is
                    // rethrown, so nothing is added to Packages.
                    try { client.Start(); }
                    catch { diagnostics.Dispose(); client.Dispose(); throw; }
                    shared = new SharedPackage { Key = key, Client = client, Diagnostics = diagnostics, WebPort = webPort, Log = log, References = 0, WebError = string.Empty };
                    Packages[key] = shared;
                }
                else
                {
                    // A blank requested version becomes "unknown", others are trimmed, then
                    // compared ordinally, so a version differing only in case is a mismatch.
                    if (!string.Equals(shared.Client.DriverVersion, string.IsNullOrWhiteSpace(driverVersion) ? "unknown" : driverVersion.Trim(), StringComparison.Ordinal)) throw new InvalidOperationException("Instances of one package must use the same driver version in this process.");
                    if (shared.WebPort != webPort)
                    {
                        throw new InvalidOperationException(
                            "PririVio package " + key +
                            " is already running with licensing web port " + shared.WebPort.ToString() +
                            "; another instance requested port " + webPort.ToString() + ".");
                    }
                    // The first non-null logger is kept; later loggers are ignored.
                    if (shared.Log == null && log != null) shared.Log = log;
                }

                // Incremented before TryStartWebLocked, whose References check would otherwise
                // skip the very first start.
                shared.References++;
                PririVioLicenseRuntime runtime = new PririVioLicenseRuntime(key, shared);
                runtime._providerId = shared.Diagnostics.RegisterProvider(diagnosticsProvider, telemetryCredentialProvider);
                // Called on every Acquire, not only when the package is created.
                shared.Diagnostics.Start();
                // A web start failure does not fail Acquire; the runtime is still returned and the
                // error is exposed through WebError.
                TryStartWebLocked(shared);
                return runtime;
            }
        }

        /// <summary>
        /// Callers must already hold Sync.
        /// </summary>
        private static void TryStartWebLocked(SharedPackage shared)
        {
            if (shared == null || shared.References <= 0) return;
            if (shared.Web != null) return;
            // Example: the twentieth failure sets the count to 20 and schedules nothing new, but
            // the existing timer fires once more, reaches this branch and is stopped.
            if (shared.WebStartAttempts >= MaxWebStartAttempts)
            {
                StopWebRetryLocked(shared);
                return;
            }

            shared.WebStartAttempts++;
            PririVioLicenseWebServer web = null;
            try
            {
                web = new PririVioLicenseWebServer(shared.Client, shared.WebPort, shared.Log);
                web.Start();
                shared.Web = web;
                shared.WebError = string.Empty;
                // Resets the attempt budget after a successful start.
                shared.WebStartAttempts = 0;
                StopWebRetryLocked(shared);
                SafeLog(shared, "PririVio licensing web server ready on " + web.Url);
            }
            catch (Exception ex)
            {
                shared.WebError = ex.Message ?? "Unknown direct HTTP server error.";
                // A server that was built but failed to start is disposed; errors from disposing
                // are ignored so the recorded error stays the start error.
                try { if (web != null) web.Dispose(); } catch { }
                shared.Web = null;
                SafeLog(shared, "PririVio licensing web server start attempt " + shared.WebStartAttempts.ToString() + " failed on TCP " + shared.WebPort.ToString() + ": " + shared.WebError);
                if (shared.WebStartAttempts < MaxWebStartAttempts)
                {
                    EnsureWebRetryLocked(shared);
                }
            }
        }

        private static void EnsureWebRetryLocked(SharedPackage shared)
        {
            if (shared.WebRetryTimer != null) return;
            // Fires first after 30 seconds and then every 30 seconds. The package itself is passed
            // as state, so the callback needs no registry lookup.
            shared.WebRetryTimer = new Timer(new TimerCallback(WebRetryCallback), shared, WebRetryPeriod, WebRetryPeriod);
        }

        private static void WebRetryCallback(object state)
        {
            SharedPackage shared = state as SharedPackage;
            if (shared == null) return;
            lock (Sync)
            {
                // The package was fully released, or a start already succeeded, so retrying is
                // pointless.
                if (shared.References <= 0 || shared.Web != null)
                {
                    StopWebRetryLocked(shared);
                    return;
                }
                TryStartWebLocked(shared);
            }
        }

        private static void StopWebRetryLocked(SharedPackage shared)
        {
            if (shared == null || shared.WebRetryTimer == null) return;
            try { shared.WebRetryTimer.Dispose(); } catch { }
            shared.WebRetryTimer = null;
        }

        private static void SafeLog(SharedPackage shared, string message)
        {
            if (shared == null || shared.Log == null) return;
            // Exceptions from the logger are swallowed so logging cannot break startup, retry or
            // cleanup.
            try { shared.Log(message ?? string.Empty); } catch { }
        }

        /// <summary>
        /// After Dispose _shared is null, so these properties return defaults instead of throwing.
        /// </summary>
        public string PackageCode { get { return _shared == null ? string.Empty : _shared.Client.PackageCode; } }
        public string PackageName { get { return _shared == null ? string.Empty : _shared.Client.PackageName; } }
        public int WebPort { get { return _shared == null ? 0 : _shared.WebPort; } }
        public event Action<PririVioLicenseClient.Snapshot> StateChanged
        {
            add
            {
                lock (Sync)
                {
                    // Adding a handler after Dispose throws, while removing one afterwards does
                    // nothing.
                    if (_disposed) throw new ObjectDisposedException("PririVioLicenseRuntime");
                    if (_shared != null)
                    {
                        _listeners += value;
                        // The handler goes onto the shared client, so it receives that package's
                        // state changes whichever runtime triggered them.
                        _shared.Client.StateChanged += value;
                    }
                }
            }
            remove
            {
                lock (Sync)
                {
                    if (_shared != null)
                    {
                        _listeners -= value;
                        _shared.Client.StateChanged -= value;
                    }
                }
            }
        }
        public bool CanRun { get { return _shared != null && _shared.Client.CanRun; } }
        /// <summary>
        /// Also true after Dispose, since CanRun is then false.
        /// </summary>
        public bool ShouldBlockCommands { get { return !CanRun; } }
        public bool WebAvailable { get { return _shared != null && _shared.Web != null; } }
        public string WebError { get { return _shared == null ? string.Empty : _shared.WebError; } }

        public string WebUrl
        {
            get
            {
                if (_shared == null) return string.Empty;
                if (_shared.Web != null) return _shared.Web.Url;

                // While the server is not running this builds the expected URL, with a placeholder
                // host when no local IPv4 address is found.
                string address = PririVioLicenseClient.GetLocalIPv4Address();
                return "http://" + (string.IsNullOrWhiteSpace(address) ? "<processor-ip>" : address) +
                       ":" + _shared.WebPort.ToString() + "/";
            }
        }

        public bool DiagnosticsEnabled { get { return _shared != null && _shared.Diagnostics != null && _shared.Diagnostics.Enabled; } }
        public string DiagnosticsEndpointUrl { get { return _shared == null || _shared.Diagnostics == null ? string.Empty : _shared.Diagnostics.EndpointUrl; } }
        /// <summary>
        /// Any failure while sending is swallowed.
        /// </summary>
        public void SendDiagnosticsNow() { try { if (_shared != null && _shared.Diagnostics != null) _shared.Diagnostics.SendNow(); } catch { } }
        public PririVioLicenseClient.Snapshot Snapshot { get { return _shared == null ? null : _shared.Client.GetSnapshot(); } }
        /// <summary>
        /// After Dispose this returns a failure result instead of throwing.
        /// </summary>
        public PririVioLicenseClient.OperationResult ValidateNow() { return _shared == null ? PririVioLicenseClient.OperationResult.Fail("The PririVio licensing runtime is unavailable.") : _shared.Client.ValidateNow(); }

        public void Dispose()
        {
            lock (Sync)
            {
                if (_disposed) return;
                _disposed = true;
                if (_shared == null) return;
                // Walks the invocation list so each handler this runtime added is removed from the
                // client's event one at a time.
                if (_listeners != null) foreach (Action<PririVioLicenseClient.Snapshot> listener in _listeners.GetInvocationList()) _shared.Client.StateChanged -= listener;
                _listeners = null;
                _shared.Diagnostics.RemoveProvider(_providerId);
                _shared.References--;
                // On the last reference the retry timer is stopped first so no callback restarts
                // the server, then diagnostics, web server and client are disposed, each guarded.
                // Removing the entry frees its port for another package.
                if (_shared.References <= 0)
                {
                    StopWebRetryLocked(_shared);
                    try { if (_shared.Diagnostics != null) _shared.Diagnostics.Dispose(); } catch { }
                    try { if (_shared.Web != null) _shared.Web.Dispose(); } catch { }
                    try { if (_shared.Client != null) _shared.Client.Dispose(); } catch { }
                    Packages.Remove(_key);
                }
                // Cleared so later property reads return defaults.
                _shared = null;
            }
        }
    }
}
