/*
 * Posts a JSON diagnostics report built from the license client's snapshot and provider-supplied
 * metadata to one of two HTTP endpoints, and signs the request whenever a credential provider is
 * registered. A timer fires every minute, but a send starts only once the stopwatch passes
 * _nextSend; license changes and manual requests move that deadline, never to less than one minute
 * after the previous attempt. TimerCallback marks a send as in flight under the lock and queues
 * SendCore on the thread pool, and every path ends in Complete, which clears the flag and
 * schedules the next send. All shared fields are guarded by _sync, while callbacks and network I/O
 * run outside it, and send failures are logged and swallowed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Crestron.SimplSharp;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace PririVio.Licensing
{
    /// <summary>Small fail-open PririVio diagnostics client.</summary>
    public sealed class PririVioDiagnosticsReporter : IDisposable
    {
        public const string DiagnosticsEndpointUrl = "https://telemetry.driver-services.example/post-instance-diagnostics";
        public const string AuthenticatedEndpointUrl = "https://telemetry.driver-services.example/third-party/crestron/v2/diagnostics";
        /// <summary>
        /// HeartbeatMs is six hours (21,600,000 ms); MinimumSendMs is the one-minute floor between
        /// two send attempts.
        /// </summary>
        private const long HeartbeatMs = 21600000L; private const long MinimumSendMs = 60000L;
        private readonly PririVioLicenseClient _client; private readonly string _driverVersion; private readonly int _webPort; private readonly Action<string> _log;
        private bool _authenticatedMode;
        private readonly object _sync = new object(); private readonly Stopwatch _clock = Stopwatch.StartNew();
        private readonly Dictionary<Guid, Func<DiagnosticsData>> _providers = new Dictionary<Guid, Func<DiagnosticsData>>();
        private readonly Dictionary<Guid, Func<TelemetryCredential>> _credentials = new Dictionary<Guid, Func<TelemetryCredential>>();
        private Timer _timer; private bool _started, _disposed, _sending; private int _failures, _changeVersion;
        /// <summary>
        /// _nextSend starts at 15 s on the stopwatch, and _lastAttempt starts one full minimum
        /// interval in the past, so the spacing rule never delays the first send.
        /// </summary>
        private long _nextSend = 15000L, _lastAttempt = -MinimumSendMs; private DateTime? _lastSuccessUtc;
        /// <summary>
        /// An empty _decision makes the first snapshot that OnStateChanged receives count as a
        /// change.
        /// </summary>
        private string _decision = string.Empty, _reason = "load";

        public PririVioDiagnosticsReporter(PririVioLicenseClient client, string driverVersion, int webPort, Action<string> log)
        { _client = client ?? throw new ArgumentNullException("client"); _driverVersion = string.IsNullOrWhiteSpace(driverVersion) ? "unknown" : driverVersion.Trim(); _webPort = webPort; _log = log; }
        public bool Enabled { get { return true; } }
        public string EndpointUrl { get { lock (_sync) { return _authenticatedMode ? AuthenticatedEndpointUrl : DiagnosticsEndpointUrl; } } }
        public DateTime? LastSuccessUtc { get { lock (_sync) { return _lastSuccessUtc; } } }
        /// <summary>
        /// A fresh id is returned even after disposal, when nothing is stored, so a later
        /// RemoveProvider with it does nothing harmful.
        /// </summary>
        internal Guid RegisterProvider(Func<DiagnosticsData> provider, Func<TelemetryCredential> credentialProvider = null)
        {
            lock (_sync)
            {
                var id = Guid.NewGuid();
                if (!_disposed && provider != null) _providers[id] = provider;
                if (!_disposed && credentialProvider != null) { _credentials[id] = credentialProvider; _authenticatedMode = true; }
                return id;
            }
        }
        /// <summary>
        /// Authenticated mode ends only when the last credential provider is removed.
        /// </summary>
        internal void RemoveProvider(Guid id) { lock (_sync) { _providers.Remove(id); _credentials.Remove(id); _authenticatedMode = _credentials.Count > 0; } }
        /// <summary>
        /// Repeated calls, or calls after Dispose, are ignored; the timer first fires at 15 s and
        /// then every 60 s.
        /// </summary>
        public void Start()
        { lock (_sync) { if (_disposed || _started) return; _started = true; _client.StateChanged += OnStateChanged; _timer = new Timer(TimerCallback, null, 15000, 60000); } }
        private void OnStateChanged(PririVioLicenseClient.Snapshot s)
        {
            if (s == null) return;
            // Only these five fields form the change key, so other snapshot updates, such as grace
            // minutes, trigger no extra send.
            string decision = s.RuntimeLicensed + "|" + s.Revoked + "|" + s.EntitlementStatus + "|" + s.ActivationStatus + "|" + s.CommissioningTrialActive;
            // The deadline can only move earlier. Example: last attempt at 100,000 ms, change at
            // 120,000 ms, pending heartbeat at 21,700,000 ms, giving min(21,700,000, max(120,000,
            // 160,000)) = 160,000.
            lock (_sync) { if (_disposed || decision == _decision) return; _decision = decision; _changeVersion++; _reason = "license_change"; _nextSend = Math.Min(_nextSend, Math.Max(_clock.ElapsedMilliseconds, _lastAttempt + MinimumSendMs)); }
        }
        /// <summary>
        /// The deadline is replaced rather than lowered, and TimerCallback sends immediately only
        /// if it is already due; otherwise the minute timer picks it up.
        /// </summary>
        public void SendNow() { lock (_sync) { if (_disposed) return; _reason = "manual"; _changeVersion++; _nextSend = Math.Max(_clock.ElapsedMilliseconds, _lastAttempt + MinimumSendMs); } TimerCallback(null); }
        private void TimerCallback(object ignored)
        {
            string reason; int version;
            // _sending prevents overlapping sends; the captured version lets Complete detect a
            // change that arrives during the send.
            lock (_sync) { if (_disposed || _sending || _clock.ElapsedMilliseconds < _nextSend) return; _sending = true; _lastAttempt = _clock.ElapsedMilliseconds; reason = _reason; version = _changeVersion; }
            // If queueing fails, Complete still runs, so _sending is not left set and the failure
            // counts toward backoff.
            try { if (!ThreadPool.QueueUserWorkItem(delegate { SendCore(reason, version); })) Complete(false, version); }
            catch { Complete(false, version); }
        }
        /// <summary>
        /// Callbacks are copied under the lock and invoked outside it; the first non-null result
        /// wins, and with none the payload falls back to its defaults.
        /// </summary>
        private DiagnosticsData ReadMetadata()
        {
            List<Func<DiagnosticsData>> providers;
            lock (_sync) { providers = new List<Func<DiagnosticsData>>(_providers.Values); }
            foreach (var provider in providers)
            {
                try { var value = provider(); if (value != null) return value; }
                catch { SafeLog("PririVio diagnostics metadata callback failed; trying another active instance."); }
            }
            return new DiagnosticsData();
        }
        private void SendCore(string reason, int version)
        {
            bool success = false;
            try
            {
                // Returning here still runs the finally block; Complete then clears _sending and
                // stops because the reporter is disposed.
                lock (_sync) { if (_disposed) return; }
                var s = _client.GetSnapshot();
                byte[] body = Encoding.UTF8.GetBytes(BuildPayload(s, ReadMetadata(), reason).ToString(Newtonsoft.Json.Formatting.None));
                // Payloads over 32 KiB are rejected before any connection is opened.
                if (body.Length > 32768) throw new InvalidDataException("Telemetry is too large.");
                lock (_sync) { if (_disposed) return; }
                // The OR adds TLS 1.2 to the process-wide protocol set without removing the
                // others.
                ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
                // The endpoint is read once so the signing choice and the success log refer to the
                // same URL.
                string endpoint = EndpointUrl;
                HttpWebRequest r = (HttpWebRequest)WebRequest.Create(endpoint);
                // A missing credential makes ReadCredential throw, which the general catch turns
                // into a failed attempt.
                if (endpoint == AuthenticatedEndpointUrl)
                {
                    var credential = ReadCredential();
                    // Unix time in whole seconds, as signed by BuildAuthentication.
                    long ts = (long)(DateTime.UtcNow - new DateTime(1970,1,1,0,0,0,DateTimeKind.Utc)).TotalSeconds;
                    foreach (var h in BuildAuthentication(credential, body, ts, Guid.NewGuid().ToString("N"))) r.Headers[h.Key] = h.Value;
                }
                r.Method = "POST"; r.ContentType = "application/json; charset=utf-8"; r.Accept = "application/json"; r.UserAgent = "PririVio-Diagnostics/2";
                // Seven-second timeouts; redirects are refused.
                r.Timeout = r.ReadWriteTimeout = 7000; r.AllowAutoRedirect = false; r.KeepAlive = false; r.ContentLength = body.Length;
                using (Stream st = r.GetRequestStream()) st.Write(body, 0, body.Length);
                using (HttpWebResponse resp = (HttpWebResponse)r.GetResponse())
                using (StreamReader reader = new StreamReader(resp.GetResponseStream()))
                {
                    // One character more than the 4096 limit is read, so a full buffer means the
                    // response is too long and is rejected.
                    var chars = new char[4097]; int total = 0, n;
                    while (total < chars.Length && (n = reader.Read(chars, total, chars.Length - total)) > 0) total += n;
                    if (total > 4096) throw new InvalidDataException("Unexpected telemetry response.");
                    JObject doc = JObject.Parse(new string(chars, 0, total));
                    // Success needs HTTP 200 or 201, status "ok", and the server echoing this
                    // processor's package code and MAC, compared case-insensitively.
                    success = (resp.StatusCode == HttpStatusCode.OK || resp.StatusCode == HttpStatusCode.Created) && (string)doc["status"] == "ok"
                        && string.Equals((string)doc["package_code"], s.PackageCode, StringComparison.OrdinalIgnoreCase)
                        && string.Equals((string)doc["mac_address"], s.ProcessorMac, StringComparison.OrdinalIgnoreCase);
                }
                if (success) SafeLog("[DIAGNOSTICS][SEND][OK] Package=[" + s.PackageCode + "], Reason=[" + reason + "], Endpoint=[" + endpoint + "].");
            }
            catch (WebException ex) { if (ex.Response != null) ex.Response.Close(); SafeLog("PririVio telemetry failed (" + ex.Status + "); bounded retry scheduled."); }
            catch { SafeLog("PririVio telemetry was not acknowledged; bounded retry scheduled."); }
            finally { Complete(success, version); }
        }
        /// <summary>
        /// Returns the first non-null credential; provider exceptions are ignored silently.
        /// </summary>
        private TelemetryCredential ReadCredential()
        {
            List<Func<TelemetryCredential>> providers;
            lock (_sync) { providers = new List<Func<TelemetryCredential>>(_credentials.Values); }
            foreach (var provider in providers) { try { var value = provider(); if (value != null) return value; } catch { } }
            throw new InvalidOperationException("Authenticated telemetry credential is unavailable.");
        }
        internal static Dictionary<string, string> BuildAuthentication(TelemetryCredential credential, byte[] body, long timestamp, string nonce)
        {
            // The credential id must be 12 to 80 characters of letters, digits, '_' or '-', the
            // secret exactly 64 lowercase hex digits, and the nonce 16 to 128 such characters; a
            // "N"-format Guid gives 32.
            if (credential == null || !Regex.IsMatch(credential.CredentialId ?? "", "\\A[A-Za-z0-9_-]{12,80}\\z") || !Regex.IsMatch(credential.ClientSecret ?? "", "\\A[0-9a-f]{64}\\z") || !Regex.IsMatch(nonce ?? "", "\\A[A-Za-z0-9_-]{16,128}\\z"))
                throw new InvalidOperationException("Invalid provisioned telemetry credential or nonce.");
            string hash; using (var sha = SHA256.Create()) hash = Hex(sha.ComputeHash(body));
            string ts=timestamp.ToString(CultureInfo.InvariantCulture);
            // The signed path must match the authenticated endpoint's path, so changing either
            // without the other breaks verification.
            string input = string.Join("\n", new[] {"UH-HMAC-SHA256","1","POST","/third-party/crestron/v2/diagnostics",credential.CredentialId,ts,nonce,hash});
            // The key is the ASCII text of the hex secret, not its decoded bytes.
            string sig; using (var h=new HMACSHA256(Encoding.ASCII.GetBytes(credential.ClientSecret))) sig=Hex(h.ComputeHash(Encoding.UTF8.GetBytes(input)));
            // Every signed value except the secret is sent as a header so the server can rebuild
            // the input.
            return new Dictionary<string,string>{{"X-UH-Auth-Version","1"},{"X-UH-Credential-Id",credential.CredentialId},{"X-UH-Timestamp",ts},{"X-UH-Nonce",nonce},{"X-UH-Content-SHA256",hash},{"X-UH-Signature",sig}};
        }
        /// <summary>
        /// Produces lowercase hex, as required by the signing input and the content-hash header.
        /// </summary>
        private static string Hex(byte[] bytes) { var b=new StringBuilder(bytes.Length*2); foreach(byte x in bytes) b.Append(x.ToString("x2")); return b.ToString(); }
        private void Complete(bool success, int version)
        {
            lock (_sync)
            {
                // The failure count is capped at 5.
                _sending = false; if (_disposed) return; _failures = success ? 0 : Math.Min(5, _failures + 1);
                // Backoff doubles from five minutes and is capped at one hour: failures 1 to 5
                // give 5, 10, 20, 40, then 60 minutes (80 is capped).
                long delay = success ? HeartbeatMs : Math.Min(3600000L, 300000L * (1L << (_failures - 1)));
                // When a change arrived during a successful send, another send follows after a
                // minute with the pending reason; otherwise later sends are heartbeats. After a
                // failure the reason is kept for the retry.
                if (success) { _lastSuccessUtc = DateTime.UtcNow; if (_changeVersion != version) delay = MinimumSendMs; else _reason = "heartbeat"; }
                _nextSend = _clock.ElapsedMilliseconds + delay;
            }
        }
        internal JObject BuildPayload(PririVioLicenseClient.Snapshot s, DiagnosticsData data, string reason)
        {
            // Licensed requires not revoked, no commissioning trial, and both entitlement and
            // activation "active".
            bool licensed = !s.Revoked && !s.CommissioningTrialActive && string.Equals(s.EntitlementStatus, "active", StringComparison.OrdinalIgnoreCase) && string.Equals(s.ActivationStatus, "active", StringComparison.OrdinalIgnoreCase);
            // license_mode is chosen by precedence: revoked, commissioning trial, lease_expired
            // (licensed but runtime not allowed), offline grace, licensed, then unlicensed.
            var o = new JObject
            {
                ["schema_version"]=2, ["event_type"]="pririvio_driver_diagnostics", ["reason"]=reason,
                ["platform"] = Limit(data.Platform, 32) ?? "CH", ["driver_id"] = s.PackageCode, ["driver_instance"]=0,
                ["driver_version"]=Limit(_driverVersion,64), ["mac_address"]=s.ProcessorMac, ["model"]=s.ProcessorModel, ["package_code"]=s.PackageCode,
                ["package_name"]=Limit(s.PackageName,120), ["status"]=Limit(data.Status,64) ?? "Online", ["licensed"]=licensed,
                ["runtime_allowed"]=s.RuntimeLicensed, ["license_mode"]=s.Revoked?"revoked":s.CommissioningTrialActive?"commissioning_trial":!s.RuntimeLicensed&&licensed?"lease_expired":s.Status=="OfflineGrace"?"offline_grace":licensed?"licensed":"unlicensed",
                ["license_status"]=s.Status,
                ["commissioning_trial_active"]=s.CommissioningTrialActive, ["entitlement_status"]=s.EntitlementStatus, ["activation_status"]=s.ActivationStatus,
                ["web_port"]=_webPort, ["license_feature_enabled"]=true, ["license_grace_remaining_minutes"]=s.GraceRemainingMinutes, ["license_grandfathered"]=false
            };
            // Written in round-trip ISO 8601 form.
            if (s.LastCheckUtc.HasValue) o["license_last_check_utc"] = s.LastCheckUtc.Value.ToUniversalTime().ToString("O");
            AddText(o, "crestron_home_version", data.CrestronHomeVersion, 64);
            AddText(o, "processor_firmware", data.ProcessorFirmware, 64);
            // A blank location falls back to the processor's time zone name; if that lookup
            // throws, the field is omitted.
            string location = data.Location; if (string.IsNullOrWhiteSpace(location)) { try { location = CrestronEnvironment.GetTimeZone().Name; } catch { } }
            AddText(o, "location", location, 100);
            // The runtime block is added only when at least one of its values passes validation.
            if (data.ProcessorRuntime != null) { var p=data.ProcessorRuntime; var r=new JObject(); AddText(r,"status",p.Status,64); AddNumber(r,"total_devices",p.TotalDevices,0,int.MaxValue); AddNumber(r,"threads_running",p.ThreadsRunning,0,int.MaxValue); AddNumber(r,"memory_in_use_percent",p.MemoryInUsePercent,0,100); AddMeasurement(r,"ram_total",p.RamTotal); AddMeasurement(r,"ram_in_use",p.RamInUse); if (r.Count>0) o["processor_runtime"]=r; }
            // The home block is added only when a system GUID is present.
            if (data.Home != null && !string.IsNullOrWhiteSpace(data.Home.SystemGuid)) { var h=new JObject(); AddText(h,"system_guid",data.Home.SystemGuid,128); AddText(h,"system_name",data.Home.SystemName,255); AddText(h,"project_file_version",data.Home.ProjectFileVersion,64); o["home"]=h; }
            // Negative error counts are treated as unknown and omitted.
            if (data.RuntimeErrorCount.HasValue && data.RuntimeErrorCount.Value >= 0) { o["runtime_error_count"]=data.RuntimeErrorCount.Value; o["runtime_has_errors"]=data.RuntimeErrorCount.Value>0; }
            return o;
        }
        /// <summary>
        /// Every field is optional; a null value is omitted from the payload or replaced by a
        /// default.
        /// </summary>
        public sealed class DiagnosticsData
        { public string Platform { get; set; } public string Status { get; set; } public string CrestronHomeVersion { get; set; } public string ProcessorFirmware { get; set; } public string Location { get; set; } public int? RuntimeErrorCount { get; set; } public ProcessorRuntimeData ProcessorRuntime { get; set; } public HomeData Home { get; set; } }
        public sealed class ProcessorRuntimeData { public string Status { get; set; } public int? TotalDevices { get; set; } public int? ThreadsRunning { get; set; } public int? MemoryInUsePercent { get; set; } public double? RamTotal { get; set; } public double? RamInUse { get; set; } }
        public sealed class HomeData { public string SystemGuid { get; set; } public string SystemName { get; set; } public string ProjectFileVersion { get; set; } }
        public sealed class TelemetryCredential { public string CredentialId { get; set; } public string ClientSecret { get; set; } }
        /// <summary>
        /// Blank input becomes null; otherwise NUL characters are removed, the text is trimmed and
        /// then cut to max characters.
        /// </summary>
        private static string Limit(string value,int max)
        { if (string.IsNullOrWhiteSpace(value)) return null; value=value.Replace("\0",string.Empty).Trim(); return value.Length<=max?value:value.Substring(0,max); }
        private static void AddText(JObject obj,string key,string value,int max){value=Limit(value,max);if(value!=null)obj[key]=value;}
        /// <summary>
        /// Values outside min to max are omitted, not clamped.
        /// </summary>
        private static void AddNumber(JObject obj,string key,int? value,int min,int max){if(value.HasValue&&value.Value>=min&&value.Value<=max)obj[key]=value.Value;}
        /// <summary>
        /// Negative, NaN and infinite values are omitted.
        /// </summary>
        private static void AddMeasurement(JObject obj,string key,double? value){if(value.HasValue&&value.Value>=0&&!double.IsNaN(value.Value)&&!double.IsInfinity(value.Value))obj[key]=value.Value;}
        /// <summary>
        /// Exceptions from the log callback are swallowed so that logging cannot break a send or
        /// its scheduling.
        /// </summary>
        private void SafeLog(string message){ try{_log?.Invoke(message);}catch{} }
        public void Dispose()
        {
            lock (_sync)
            {
                if (_disposed) return;
                _disposed = true;
                // After unsubscribing, license changes no longer move the deadline; a send already
                // in progress finishes, but its Complete stops early.
                _client.StateChanged -= OnStateChanged;
                if (_timer != null) _timer.Dispose();
                _timer = null; _providers.Clear(); _credentials.Clear();
            }
        }
    }
}
