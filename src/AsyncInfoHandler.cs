/*
 * Talks to one device gateway over HTTP for a single driver id. It reads state with GET requests,
 * sends commands and local log uploads with POST, and registers a webhook so the gateway posts
 * changes back to a local HttpListener. The constructor resolves address, port, token and callback
 * URL from Diagnostics and builds one bearer-authenticated HttpClient. RegisterWebhookAsync binds
 * the listener, starts a single accept loop, then posts the callback URL; the loop acknowledges
 * each accepted POST and hands its body to a queue that forwards it to DeviceManager. Two static
 * tables keyed by driver id let a newer handler for the same id retire an older listener, and let
 * Dispose remove only its own entries.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using System.Net.Sockets;
using System.Collections.Concurrent;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace VELLERA
{
    /// <summary>
    /// One instance per driver id; it owns its HttpClient and at most one HttpListener, and Dispose
    /// releases both.
    /// </summary>
    public class AsyncInfoHandler : IDisposable
    {
        // Lock object for the shared client and listener tables
        private static readonly object ResourceSync = new object();
        private readonly DeviceManager _deviceManager;
        private readonly HttpClient _httpClient;
        private HttpListener _listener;
        /// <summary>
        /// Admits one RegisterWebhookAsync at a time, so two registrations cannot rebind the
        /// listener or post to the gateway at the same moment.
        /// </summary>
        private readonly SemaphoreSlim _webhookRegistrationGate = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Static, so command ids increase across every handler in the process, not per driver;
        /// they only tag log lines.
        /// </summary>
        private static long _commandSequence = 0;

        // Device-specific properties
        private string DriverID { get; set; } = string.Empty;
        /// <summary>
        /// Gateway host used in every request URL; HandlePostRequest also resolves it with DNS to
        /// decide which senders are accepted.
        /// </summary>
        private string DeviceIP { get; set; } = string.Empty;
        private int DevicePort { get; set; } = 80;
        /// <summary>
        /// Listener prefix and the address sent to the gateway; rebuilt before each registration so
        /// a changed local IPv4 address or port is picked up.
        /// </summary>
        private string CallbackURL { get; set; } = string.Empty;
        /// <summary>
        /// Kept in step with the client's Authorization header and written back to Diagnostics by
        /// UpdateAuthenticationToken.
        /// </summary>
        private string ConnectionToken { get; set; } = string.Empty;
        /// <summary>
        /// 0 or 1, flipped with Interlocked in StartListenerAsync so at most one accept loop runs
        /// per handler.
        /// </summary>
        private int _listenerLoopRunning = 0;
        /// <summary>
        /// Volatile because the accept loop, the queued callback work and the retry loop read it on
        /// other threads to stop early.
        /// </summary>
        private volatile bool _disposed = false;

        /// <summary>
        /// Both timestamps stay DateTime.MinValue until the first successful registration or the
        /// first accepted callback.
        /// </summary>
        private DateTime _lastWebhookRegistrationUtc = DateTime.MinValue;
        private DateTime _lastCallbackReceivedUtc = DateTime.MinValue;
        public DateTime LastWebhookRegistrationUtc => _lastWebhookRegistrationUtc;
        public DateTime LastCallbackReceivedUtc => _lastCallbackReceivedUtc;
     
        /// <summary>
        /// Callback bodies are enqueued here instead of being processed inline, so the accept loop
        /// can return to GetContextAsync right after acknowledging.
        /// </summary>
        private readonly SerialCallbackQueue _callbackQueue = new SerialCallbackQueue();

        /// <summary>
        /// Shared by every handler and keyed by driver id; an entry is removed only by the handler
        /// whose instance it holds.
        /// </summary>
        private readonly static ConcurrentDictionary<string, HttpClient> httpClients = new ConcurrentDictionary<string, HttpClient>();
        /// <summary>
        /// Lets InitializeListener find and close a listener still held by an earlier handler for
        /// the same driver id before it binds the same prefix.
        /// </summary>
        private readonly static ConcurrentDictionary<string, HttpListener> listeners = new ConcurrentDictionary<string, HttpListener>();

        private static void LogDebug(string message)
        {
            MyLogger.LogDebug("AsyncInfoHandler", message);
        }

        /// <summary>
        /// Reads the device address, port, token and callback port from Diagnostics by driver id.
        /// The callback prefix ends in "/callback/", because HttpListener prefixes must end with a
        /// slash.
        /// </summary>
        public AsyncInfoHandler(DeviceManager deviceManager, string DriverId)
        {
            _deviceManager = deviceManager ?? throw new ArgumentNullException(nameof(deviceManager));
            DriverID = DriverId;
            DeviceIP = Diagnostics.GetAttributeDeviceIp(DriverId);
            DevicePort = Diagnostics.GetConnectionPort(DriverId);
            ConnectionToken = Diagnostics.GetConnectionToken(DriverId);
            CallbackURL = $"http://{Diagnostics.GetLocalIPv4Address()}:{Diagnostics.GetCallbackPort(DriverId)}/callback/";
            _httpClient = CreateHttpClient(ConnectionToken);

            // Overwrites any earlier entry for this driver id, so the table always points at the
            // newest handler's client.
            lock (ResourceSync)
                httpClients[DriverID] = _httpClient;
            
            LogDebug($"[NOTICE] {DriverID} Initialized for {DeviceIP}:{DevicePort} and Callback URL {CallbackURL}");
            LogDebug($"[NOTICE] Total Clients: [{httpClients.Count}]");
        }
        /// <summary>
        /// Recomputes the callback URL; it does not rebind the listener, which InitializeListener
        /// does when the prefix no longer matches.
        /// </summary>
        public void UpdateCallbackString()
        {
            CallbackURL = $"http://{Diagnostics.GetLocalIPv4Address()}:{Diagnostics.GetCallbackPort(DriverID)}/callback/";
            LogDebug("[PATCH] Updating Webhook Callback Now..." + CallbackURL);
        }

        /// <summary>
        /// The 120-second timeout bounds every GET and POST; when it expires the HttpClient
        /// surfaces a TaskCanceledException, which SendCommandAsync treats as retryable.
        /// </summary>
        private static HttpClient CreateHttpClient(string token)
        {
            HttpClient client = new HttpClient
            {
                Timeout = TimeSpan.FromSeconds(120),
            };
            LogDebug("Creating HttpClient...");
            ConfigureHttpClient(client, token);
            return client;
        }
        /// <summary>
        /// Reapplies the headers to the given client and returns the same instance.
        /// </summary>
        private static HttpClient UpdateHttpClient(HttpClient existingClient, string token)
        {
            LogDebug("Updating HttpClient...");
            ConfigureHttpClient(existingClient, token);
            return existingClient;
        }
        /// <summary>
        /// Sets every default header from scratch: bearer token, a JSON Accept header, gzip and
        /// deflate Accept-Encoding, and a fixed User-Agent.
        /// </summary>
        private static void ConfigureHttpClient(HttpClient client, string token)
        {
            // Clearing first keeps repeated calls from stacking values; without it a second call
            // would send "gzip, deflate, gzip, deflate".
            client.DefaultRequestHeaders.Clear();
            client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
            client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            client.DefaultRequestHeaders.AcceptEncoding.Add(new StringWithQualityHeaderValue("gzip"));
            client.DefaultRequestHeaders.AcceptEncoding.Add(new StringWithQualityHeaderValue("deflate"));
            client.DefaultRequestHeaders.UserAgent.ParseAdd("PostmanRuntime/7.41.2");
            LogDebug("+HttpClient created...");
        }

        /// <summary>
        /// Replaces the bearer token on the live client, so later requests use it without a new
        /// client being built. Blank input throws before anything is changed.
        /// </summary>
        public void UpdateAuthenticationToken(string token)
        {
            if (string.IsNullOrWhiteSpace(token))
                throw new ArgumentException("Authentication token cannot be empty.", nameof(token));

            // Surrounding whitespace is removed before the token is stored, applied to the header
            // and persisted.
            ConnectionToken = token.Trim();

            if (_disposed)
                throw new ObjectDisposedException(nameof(AsyncInfoHandler));

            ConfigureHttpClient(_httpClient, ConnectionToken);

            // Persists the token so a handler built later for this driver id reads the new value
            // in its constructor.
            Diagnostics.SetConnectionToken(DriverID, ConnectionToken);

            LogDebug($"[AUTH][TOKEN][UPDATED] {DriverID} Bearer token updated in existing HTTP client.");
        }

        /// <summary>
        /// Sends a GET to the device host and port plus basePath, which must start with "/" for the
        /// URL to join correctly. It returns the body text after decompressing it by its
        /// Content-Encoding, and throws on a non-success status, an empty body or any transport
        /// error.
        /// </summary>
        public async Task<string> GetInfoAsync(string basePath)
        {
            if (string.IsNullOrWhiteSpace(basePath))
                throw new ArgumentException("Base path cannot be empty.", nameof(basePath));

            if (_disposed)
                throw new ObjectDisposedException(nameof(AsyncInfoHandler));

            // Takes a local copy of the client so the whole request uses one instance.
            var client = _httpClient;

            string completeRequestUrl =
                $"http://{DeviceIP}:{DevicePort}{basePath}";

            LogDebug($"[GET][START] {DriverID} URL=[{completeRequestUrl}]");

            try
            {
                // ResponseHeadersRead returns once headers arrive, so the body is streamed and
                // decoded below instead of being buffered by HttpClient first.
                using (HttpResponseMessage response = await client.GetAsync(completeRequestUrl, HttpCompletionOption.ResponseHeadersRead))
                {
                    // On failure the body is read only to log its length; a failed read leaves it
                    // empty and does not hide the status.
                    if (!response.IsSuccessStatusCode)
                    {
                        string body = string.Empty;

                        try
                        {
                            body = await response.Content.ReadAsStringAsync();
                        }
                        catch
                        {
                        }

                        LogDebug(
                            $"[GET][ERROR] {DriverID} URL=[{completeRequestUrl}], " +
                            $"Status=[{response.StatusCode}], " +
                            $"BodyLength=[{body.Length}]");

                        // The status code and the "GET " + path label go into the exception; the
                        // body text is not included.
                        throw new IxteToApiException(
                            DriverID,
                            "GET " + basePath,
                            response.StatusCode);
                    }

                    // The client is created without a decompressing handler, so compressed bodies
                    // arrive as sent and are inflated here by hand.
                    using (Stream responseStream = await response.Content.ReadAsStreamAsync())
                    {
                        // Joins and lowercases all encodings; for example "GZIP" becomes "gzip"
                        // and picks the GZip branch. Gzip is checked before deflate, and anything
                        // else is read as plain text.
                        string encoding =
                            string.Join(",", response.Content.Headers.ContentEncoding)
                                .ToLowerInvariant();

                        string jsonString;

                        if (encoding.Contains("gzip"))
                        {
                            using (var decompressedStream =
                                   new GZipStream(responseStream, CompressionMode.Decompress))
                            using (var reader = new StreamReader(decompressedStream))
                            {
                                jsonString = await reader.ReadToEndAsync();

                                LogDebug(
                                    $"[GET][GZIP] {DriverID} JSON length=[{jsonString.Length}]");
                            }
                        }
                        else if (encoding.Contains("deflate"))
                        {
                            using (var decompressedStream =
                                   new DeflateStream(responseStream, CompressionMode.Decompress))
                            using (var reader = new StreamReader(decompressedStream))
                            {
                                jsonString = await reader.ReadToEndAsync();

                                LogDebug(
                                    $"[GET][DEFLATE] {DriverID} JSON length=[{jsonString.Length}]");
                            }
                        }
                        else
                        {
                            using (var reader = new StreamReader(responseStream))
                            {
                                jsonString = await reader.ReadToEndAsync();

                                LogDebug(
                                    $"[GET][PLAIN] {DriverID} JSON length=[{jsonString.Length}]");
                            }
                        }

                        // A whitespace-only body counts as empty and throws. It is logged by the
                        // catch below and rethrown like any other error.
                        if (string.IsNullOrWhiteSpace(jsonString))
                            throw new InvalidOperationException(
                                $"Empty response from [{completeRequestUrl}].");

                        // Records the size of the last good payload, keyed by driver id, before it
                        // is returned.
                        Diagnostics.SetDeviceJsonLength(
                            DriverID,
                            jsonString.Length);

                        return jsonString;
                    }
                }
            }
            catch (Exception ex)
            {
                // Every failure, including the status and empty-body exceptions thrown above, is
                // logged once with the URL and then rethrown unchanged.
                LogDebug(
                    $"[GET][EXCEPTION] {DriverID} URL=[{completeRequestUrl}], Error=[{ex.Message}]");

                throw;
            }
        }

        /// <summary>
        /// Sets up the webhook in order: refresh the callback URL, bind the listener, start the
        /// accept loop, then POST the callback URL, the driver id as token, and the driver version
        /// to the gateway. It throws on a non-success status or any error, and the gate is released
        /// in every case.
        /// </summary>
        public async Task RegisterWebhookAsync()
        {
            // Waits without a timeout, so a second caller queues behind a registration still in
            // progress.
            await _webhookRegistrationGate.WaitAsync();

            try
            {
                if (_disposed)
                    throw new ObjectDisposedException(nameof(AsyncInfoHandler));

                LogDebug($"[WEBHOOK][REGISTER][START] {DriverID}");

                // Must run before InitializeListener, which compares the listener's prefix against
                // this fresh URL.
                UpdateCallbackString();

                // Local webhook listener must be ready before registration.
                InitializeListener();

                // Started without awaiting because the loop runs until the listener stops. If a
                // loop is already running on an older listener, this call returns at once, and the
                // old loop's finally block starts a new loop on the new listener.
                _ = StartListenerAsync();

                string completeRequestUrl =
                    $"http://{DeviceIP}:{DevicePort}/api/third-party/crestron/v1/changes/register";

                // Built by string concatenation, so the callback URL, driver id and version are
                // inserted exactly as they stand.
                string jsonString =
                    "{" +
                    "\"callbackUrl\":\"" + CallbackURL + "\"," +
                    "\"token\":\"" + DriverID + "\"," +
                    "\"driverVersion\":\"" + Diagnostics.driverVersion + "\"" +
                    "}";

                using (var jsonContent = new StringContent(
                    jsonString,
                    Encoding.UTF8,
                    "application/json"))
                {
                    LogDebug(
                        $"[WEBHOOK][REGISTER] {DriverID} URL=[{completeRequestUrl}]");

                    LogDebug(
                        $"[WEBHOOK][REGISTER] {DriverID} CallbackURL=[{CallbackURL}], " +
                        $"Version=[{Diagnostics.driverVersion}]");

                    // Uses the shared client, so the bearer token and default headers from
                    // ConfigureHttpClient go with the registration.
                    using (HttpResponseMessage response =
                        await _httpClient.PostAsync(completeRequestUrl, jsonContent))
                    {
                        if (!response.IsSuccessStatusCode)
                        {
                            string body = string.Empty;

                            try
                            {
                                body = await response.Content.ReadAsStringAsync();
                            }
                            catch
                            {
                            }

                            LogDebug(
                                $"[WEBHOOK][REGISTER][ERROR] {DriverID} " +
                                $"Status=[{response.StatusCode}], " +
                                $"BodyLength=[{body.Length}]");

                            throw new IxteToApiException(
                                DriverID,
                                "RegisterWebhook",
                                response.StatusCode);
                        }
                    }
                }

                // Set only after a success status; a failed registration leaves the previous
                // timestamp in place.
                _lastWebhookRegistrationUtc = DateTime.UtcNow;


                LogDebug(
                    $"[WEBHOOK][REGISTER][SUCCESS] {DriverID} " +
                    $"Webhook registered successfully. RegistrationUtc=[{_lastWebhookRegistrationUtc:O}]");


            }
            catch (Exception ex)
            {
                LogDebug(
                    $"[WEBHOOK][REGISTER][FAILED] {DriverID} Error=[{ex.Message}]");

                // The inner message is logged as well, since transport failures from HttpClient
                // often carry the underlying socket error there.
                if (ex.InnerException != null)
                {
                    LogDebug(
                        $"[WEBHOOK][REGISTER][INNER] {DriverID} Error=[{ex.InnerException.Message}]");
                }

                throw;
            }
            finally
            {
                // Released in finally so a thrown registration never leaves the gate held for
                // later callers.
                _webhookRegistrationGate.Release();
            }
        }


        /// <summary>
        /// Detaches this handler's listener under the lock, then stops and closes it. The static
        /// entry is removed only when it still refers to that same instance, so a newer handler's
        /// listener for the same id is left alone.
        /// </summary>
        private void StopListener()
        {
            HttpListener ownedListener = null;

            // Taking the field and nulling it under the lock means only one caller gets a non-null
            // listener to close. The running accept loop then sees _listener changed and stops
            // after its current request.
            lock (ResourceSync)
            {
                ownedListener = _listener;
                _listener = null;

                // Example: if a newer handler has already stored listener B under this id while
                // this handler owns A, the reference check fails and B stays registered.
                if (ownedListener != null &&
                    listeners.TryGetValue(DriverID, out HttpListener storedListener) &&
                    ReferenceEquals(storedListener, ownedListener))
                {
                    listeners.TryRemove(DriverID, out _);
                }
            }

            // Returns quietly when no listener is owned, so calling this again, as Dispose may
            // after InitializeListener, is harmless.
            if (ownedListener == null)
            {
                LogDebug($"[LISTENER][STOP][SKIP] {DriverID} No listener owned by this handler.");
                return;
            }

            // Stop and Close each have their own try, so a failed Stop is logged and Close is
            // still attempted.
            try
            {
                if (ownedListener.IsListening)
                    ownedListener.Stop();
            }
            catch (Exception ex)
            {
                LogDebug($"[LISTENER][STOP][WARNING] {DriverID} Stop failed: {ex.Message}");
            }

            try
            {
                ownedListener.Close();
            }
            catch (Exception ex)
            {
                LogDebug($"[LISTENER][STOP][WARNING] {DriverID} Close failed: {ex.Message}");
            }

            LogDebug($"[LISTENER][STOP][SUCCESS] {DriverID} Owned HttpListener stopped.");
        }


        /// <summary>
        /// Ensures this handler has a started listener on the current CallbackURL and records it in
        /// the static table. It runs entirely under ResourceSync; the nested StopListener call
        /// takes the same lock again, which Monitor allows on the same thread. A failed Start is
        /// logged and rethrown to RegisterWebhookAsync.
        /// </summary>
        private void InitializeListener()
        {
            lock (ResourceSync)
            {
                // Already initialized and listening.
                if (_listener != null && _listener.IsListening && _listener.Prefixes.Contains(CallbackURL))
                {
                    // Returns early when the listener is already live on the same prefix, so
                    // repeated registrations do not rebind the port.
                    LogDebug($"[LISTENER][INIT][SKIP] {DriverID} Listener already active on {CallbackURL}");
                    return;
                }

                // The owned listener is bound to an outdated callback prefix; release it before rebinding.
                if (_listener != null)
                    StopListener();

                // A previous handler generation may still own this URI after a hot driver swap.
                // Retire that stale listener so we never close another generation's socket.
                if (listeners.TryGetValue(DriverID, out HttpListener staleListener) &&
                    staleListener != null &&
                    !ReferenceEquals(staleListener, _listener))
                {
                    // Errors from stopping or closing the other handler's listener are ignored, so
                    // its state cannot block the new bind.
                    try
                    {
                        if (staleListener.IsListening)
                            staleListener.Stop();
                    }
                    catch
                    {
                    }

                    try
                    {
                        staleListener.Close();
                    }
                    catch
                    {
                    }

                    // Removed even if Stop or Close failed, so the table never keeps pointing at a
                    // listener that has been retired.
                    listeners.TryRemove(DriverID, out _);

                    LogDebug($"[LISTENER][OWNERSHIP][TAKEOVER] {DriverID} Retired a listener owned by an older hot-swap generation.");
                }

                // A fresh HttpListener is built on each rebind rather than reusing the old
                // instance.
                HttpListener newListener = new HttpListener();
                newListener.Prefixes.Add(CallbackURL);
                // Anonymous access only; requests are filtered later by sender address in
                // HandlePostRequest.
                newListener.AuthenticationSchemes = AuthenticationSchemes.Anonymous;

                try
                {
                    newListener.Start();
                    // Fields are assigned only after Start succeeds, so a failed bind leaves
                    // _listener null and the table entry absent.
                    _listener = newListener;
                    listeners[DriverID] = newListener;

                    LogDebug($"[LISTENER][INIT][SUCCESS] {DriverID} HttpListener started on {CallbackURL}");
                }
                catch (Exception ex)
                {
                    // The unstarted listener is closed before rethrowing so its resources do not
                    // linger.
                    try { newListener.Close(); } catch { }

                    LogDebug($"[LISTENER][INIT][ERROR] {DriverID} HttpListener failed on {CallbackURL}: {ex.Message}");

                    if (ex is HttpListenerException httpEx)
                    {
                        LogDebug(
                            $"[LISTENER][INIT][HTTP_ERROR] {DriverID} " +
                            $"ErrorCode=[{httpEx.ErrorCode}], " +
                            $"NativeErrorCode=[{httpEx.NativeErrorCode}]");
                    }

                    // The rethrow sends the failure into RegisterWebhookAsync's catch, which logs
                    // it, releases the gate and rethrows to the caller.
                    throw;
                }
            }
        }

        /// <summary>
        /// Accepts requests one at a time until this handler is disposed, its listener is replaced,
        /// or the listener stops. POST and OPTIONS go to their handlers, and any other method gets
        /// 405.
        /// </summary>
        private async Task StartListenerAsync()
        {
            // Exchange returns the previous value, so only the caller that moves the flag from 0
            // to 1 runs the loop; any other caller returns at once.
            if (Interlocked.Exchange(ref _listenerLoopRunning, 1) == 1)
            {
                LogDebug($"[LISTENER][LOOP][SKIP] {DriverID} Listener loop already running.");
                return;
            }

            // Captures the listener at start; the loop condition compares against it to notice
            // when InitializeListener or StopListener replaces or clears the field.
            HttpListener listener = _listener;

            try
            {
                // If registration never bound a listener, the loop exits and the finally block
                // clears the flag.
                if (listener == null || !listener.IsListening)
                {
                    LogDebug($"[LISTENER][LOOP][ERROR] {DriverID} Listener not available.");
                    return;
                }

                LogDebug($"[LISTENER][LOOP][START] {DriverID} Webhook listener loop started.");

                // Checked only between requests; a blocked GetContextAsync ends when Stop or Close
                // makes it throw, which is handled by the catches below.
                while (!_disposed && ReferenceEquals(_listener, listener) && listener.IsListening)
                {
                    try
                    {
                        // Each request is fully handled before the next accept, so callbacks are
                        // acknowledged one at a time in arrival order.
                        HttpListenerContext context = await listener.GetContextAsync();

                        if (context.Request.HttpMethod == "POST")
                        {
                            await HandlePostRequest(context);
                        }
                        else if (context.Request.HttpMethod == "OPTIONS")
                        {
                            HandleOptionsRequest(context);
                        }
                        else
                        {
                            // Other methods get 405 with an empty body, and the connection is
                            // closed.
                            context.Response.StatusCode = 405;
                            context.Response.ContentLength64 = 0L;
                            context.Response.KeepAlive = false;
                            context.Response.Close();
                        }
                    }
                    catch (HttpListenerException ex) when (ex.ErrorCode == 995)
                    {
                        // This error code is treated as the listener having been stopped, and it
                        // ends the loop instead of retrying.
                        LogDebug($"[LISTENER][LOOP][STOPPED] {DriverID} Listener stopped: {ex.Message}");
                        break;
                    }
                    catch (ObjectDisposedException)
                    {
                        // Closing the listener can surface as ObjectDisposedException; that also
                        // ends the loop.
                        LogDebug($"[LISTENER][LOOP][DISPOSED] {DriverID} Listener disposed.");
                        break;
                    }
                    catch (Exception ex)
                    {
                        // Any other error, such as a failure inside one request's handling, is
                        // logged and the loop accepts the next request.
                        LogDebug($"[LISTENER][LOOP][ERROR] {DriverID} Exception: {ex.Message}");
                    }
                }

                LogDebug($"[LISTENER][LOOP][END] {DriverID} Webhook listener stopped.");
            }
            finally
            {
                // Clears the flag before the check below, so the restart it may trigger can take
                // the flag itself.
                Interlocked.Exchange(ref _listenerLoopRunning, 0);

                // Restarts only for a different listener that is still listening, which covers the
                // case where a registration's start call was skipped while this loop was still
                // running on the old listener.
                HttpListener current = _listener;
                if (!_disposed && current != null && current.IsListening && !ReferenceEquals(current, listener))
                    _ = StartListenerAsync();
            }
        }


        /// <summary>
        /// Accepts a device-change callback only from an address the gateway host resolves to, and
        /// answers 403 otherwise. It then reads the body, records the heartbeat, replies 200, and
        /// queues any non-blank body. It is awaited by the accept loop, so it must finish quickly.
        /// </summary>
        public async Task HandlePostRequest(HttpListenerContext context)
        {
            string json = string.Empty;

            // Only the gateway this handler talks to may post device changes.
            IPAddress remote = context.Request.RemoteEndPoint?.Address;
            // An IPv4 sender seen on a dual-stack socket is mapped back to plain IPv4 so it can
            // match the resolved addresses.
            if (remote != null && remote.IsIPv4MappedToIPv6)
                remote = remote.MapToIPv4();

            // If resolution fails, the array stays empty, so every sender is rejected until the
            // host resolves again.
            IPAddress[] gatewayAddresses = new IPAddress[0];
            try
            {
                // Resolved on every POST; when DeviceIP is already an IP literal, the result is
                // that single address.
                gatewayAddresses = await Dns.GetHostAddressesAsync(DeviceIP);
            }
            catch (Exception ex)
            {
                LogDebug($"[WEBHOOK][POST][RESOLVE_WARNING] {DriverID} Host=[{DeviceIP}], Error=[{ex.Message}]");
            }

            if (remote == null || !gatewayAddresses.Contains(remote))
            {
                LogDebug($"[WEBHOOK][POST][REJECTED] {DriverID} Remote=[{remote}] is not the gateway [{DeviceIP}].");
                context.Response.StatusCode = 403;
                context.Response.ContentLength64 = 0L;
                context.Response.KeepAlive = false;
                context.Response.Close();
                return;
            }

            // A read failure is only logged; the request is still acknowledged, with an empty body
            // that is then not queued.
            try
            {
                Encoding requestEncoding = Encoding.UTF8;
                string contentType = context.Request.ContentType ?? string.Empty;

                // The request's declared encoding is used only when Content-Type names a charset;
                // otherwise the body is decoded as UTF-8.
                if (contentType.IndexOf("charset=", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    try
                    {
                        // The fallback to UTF-8 covers both a null encoding and an exception from
                        // an unrecognised charset name.
                        requestEncoding = context.Request.ContentEncoding ?? Encoding.UTF8;
                    }
                    catch (Exception ex)
                    {
                        LogDebug($"[WEBHOOK][POST][CHARSET_WARNING] {DriverID} ContentType=[{contentType}], Error=[{ex.Message}], Fallback=[utf-8]");
                        requestEncoding = Encoding.UTF8;
                    }
                }

                // The true argument lets a byte-order mark in the body override the chosen
                // encoding.
                using (StreamReader reader = new StreamReader(context.Request.InputStream, requestEncoding, true))
                {
                    json = await reader.ReadToEndAsync();
                }
            }
            catch (Exception ex)
            {
                LogDebug($"[WEBHOOK][POST][READ_WARNING] {DriverID} Error=[{ex.Message}]");
            }

            // Updated for every accepted POST, even when the body is empty or could not be read.
            _lastCallbackReceivedUtc = DateTime.UtcNow;
            Diagnostics.SetLastHeartbeat(DriverID);

            // 1. DEVICE IS WAITING - Send 200 OK to confirm we GOT the message
            try
            {
                // The gateway gets its reply before any processing, so parsing time never delays
                // the response.
                context.Response.StatusCode = 200;
                context.Response.AddHeader("Access-Control-Allow-Origin", "*");
                context.Response.ContentLength64 = 0L;
                context.Response.KeepAlive = false;
                context.Response.Close();
            }
            catch (Exception ex)
            {
                LogDebug($"[WEBHOOK][POST][ACK_ERROR] {DriverID} Error=[{ex.Message}]");
            }

            // 2. Queue the JSON for background processing
            if (!string.IsNullOrWhiteSpace(json))
            {
                // We use a background task so it doesn't make the device wait either
                TrackCallbackProcessingAsync(json);
            }
        }

        /// <summary>
        /// Answers a CORS preflight with allowed methods POST and OPTIONS, allows the Content-Type
        /// header, and sends an empty body.
        /// </summary>
        private void HandleOptionsRequest(HttpListenerContext context)
        {
            context.Response.StatusCode = 200; // Still 200, but with empty body below
            context.Response.AddHeader("Access-Control-Allow-Origin", "*");
            context.Response.AddHeader("Access-Control-Allow-Methods", "POST, OPTIONS");
            context.Response.AddHeader("Access-Control-Allow-Headers", "Content-Type");
            context.Response.ContentLength64 = 0L;
            context.Response.KeepAlive = false;
            context.Response.Close();
        }

        /// <summary>
        /// Parses the callback body as a JSON object and passes its re-serialized text to
        /// DeviceManager.ProcessCallbackJson with false. It runs synchronously and returns a
        /// completed task; parse and processing errors are logged, never thrown.
        /// </summary>
        public Task ProcessWebhookEventAsync(string json)
        {
            try
            {
                // Outer debug to confirm method entry and _deviceManager nullness
                if (_deviceManager == null)
                {
                    // Returns a completed task instead of throwing, so the queued work item always
                    // finishes normally.
                    LogDebug($"[ERROR] {DriverID} _deviceManager is null at the start of ProcessWebhookEventAsync.");
                    return Task.CompletedTask;
                }

                JObject jsonObj;
                try
                {
                    // Malformed JSON is logged and dropped; the callback has already been
                    // acknowledged.
                    jsonObj = JsonConvert.DeserializeObject<JObject>(json);
                }
                catch (Exception ex)
                {
                    LogDebug($"[ERROR] {DriverID} Failed to deserialize JSON in ProcessWebhookEventAsync: {ex.Message}");
                    return Task.CompletedTask;
                }

                try
                {
                    // ToString re-serializes the parsed object, so DeviceManager receives indented
                    // JSON rather than the original text.
                    _deviceManager.ProcessCallbackJson(jsonObj.ToString(), false);
                }
                catch (Exception ex)
                {
                    LogDebug($"[ERROR] {DriverID} Exception in ProcessCallbackJson: {ex.Message}");
                }
            }
            catch (Exception ex)
            {
                LogDebug($"[ERROR] {DriverID} General exception in ProcessWebhookEventAsync: {ex.Message}");
            }

            return Task.CompletedTask;
        }

        /// <summary>
        /// POSTs a JSON command to the gateway's devices endpoint. Without retry it makes one
        /// attempt; with allowTransientRetry it makes up to three, waiting 200 ms then 400 ms after
        /// timeouts, 408, 429, 5xx or transport errors. A 401 or 403 always throws at once, and a
        /// blank payload is logged and dropped.
        /// </summary>
        public async Task SendCommandAsync(string jsonPayload, bool allowTransientRetry = false)
        {
            if (string.IsNullOrWhiteSpace(jsonPayload))
            {
                LogDebug($"[SEND][COMMAND][ERROR] {DriverID} Empty payload.");
                return;
            }

            // Interlocked keeps ids unique when commands are sent from several threads at once.
            long commandSequence = Interlocked.Increment(ref _commandSequence);
            int maxAttempts = allowTransientRetry ? 3 : 1;

            string completeRequestUrl =
                $"http://{DeviceIP}:{DevicePort}/api/third-party/crestron/v1/devices";

            // Every exit is one of these: a break on success, a continue after a delay, a return
            // when disposed, or a throw.
            for (int attempt = 1; attempt <= maxAttempts; attempt++)
            {
                // Checked before each attempt, so disposing the handler during a retry delay ends
                // the call quietly without throwing.
                if (_disposed)
                {
                    LogDebug(
                        $"[SEND][COMMAND][DISPOSED] {DriverID} CommandId=[{commandSequence}] " +
                        "Handler is disposed.");
                    return;
                }

                try
                {
                    LogDebug(
                        $"[SEND][COMMAND][START] {DriverID} CommandId=[{commandSequence}], " +
                        $"Attempt=[{attempt}/{maxAttempts}], RetrySafe=[{allowTransientRetry}], " +
                        $"Payload={jsonPayload}");

                    using (var jsonContent = new StringContent(
                        jsonPayload,
                        Encoding.UTF8,
                        "application/json"))
                    using (HttpResponseMessage response =
                        await _httpClient.PostAsync(completeRequestUrl, jsonContent))
                    {
                        if (response.IsSuccessStatusCode)
                        {
                            LogDebug(
                                $"[SEND][COMMAND][SUCCESS] {DriverID} CommandId=[{commandSequence}], " +
                                $"Attempt=[{attempt}/{maxAttempts}], Status=[{response.StatusCode}]");

                            break;
                        }

                        string body = string.Empty;

                        try
                        {
                            body = await response.Content.ReadAsStringAsync();
                        }
                        catch
                        {
                        }

                        LogDebug(
                            $"[SEND][COMMAND][HTTP_ERROR] {DriverID} CommandId=[{commandSequence}], " +
                            $"Attempt=[{attempt}/{maxAttempts}], Status=[{response.StatusCode}], " +
                            $"BodyLength=[{body.Length}]");

                        // Auth failures are never retried; the IxteToApiException passes through
                        // the dedicated catch below unchanged.
                        if (response.StatusCode == HttpStatusCode.Unauthorized ||
                            response.StatusCode == HttpStatusCode.Forbidden)
                        {
                            throw new IxteToApiException(
                                DriverID,
                                "SendCommandAsync",
                                response.StatusCode);
                        }

                        int statusCode = (int)response.StatusCode;

                        // Example: 503 gives transientStatus true; 404 and 400 give false and fall
                        // through to the throw below.
                        bool transientStatus =
                            statusCode == 408 ||
                            statusCode == 429 ||
                            statusCode >= 500;

                        if (allowTransientRetry && transientStatus && attempt < maxAttempts)
                        {
                            // The delay grows with the attempt number: 200 ms after attempt 1 and
                            // 400 ms after attempt 2. Attempt 3 never waits.
                            int delayMs = 200 * attempt;

                            LogDebug(
                                $"[SEND][COMMAND][RETRY] {DriverID} CommandId=[{commandSequence}], " +
                                $"Reason=[HTTP {statusCode}], DelayMs=[{delayMs}]");

                            await Task.Delay(delayMs);
                            continue;
                        }

                        // This exception is caught by the general catch below; it is not a
                        // transient type, so it is logged as FAILED and rethrown.
                        throw new InvalidOperationException(
                            $"WELNOLIN command failed. CommandId=[{commandSequence}], " +
                            $"HTTP=[{statusCode} {response.StatusCode}].");
                    }
                }
                catch (IxteToApiException)
                {
                    // Rethrown before the general catch so auth failures skip the transient
                    // classification and the retry.
                    throw;
                }
                catch (Exception ex)
                {
                    // TaskCanceledException counts as transient, which includes the client's
                    // 120-second timeout.
                    bool transientException =
                        ex is HttpRequestException ||
                        ex is TaskCanceledException ||
                        ex is SocketException ||
                        ex.InnerException is SocketException;

                    // _disposed is checked again so that no retry delay starts after disposal.
                    if (allowTransientRetry && transientException && attempt < maxAttempts && !_disposed)
                    {
                        int delayMs = 200 * attempt;

                        LogDebug(
                            $"[SEND][COMMAND][RETRY] {DriverID} CommandId=[{commandSequence}], " +
                            $"Reason=[{ex.GetType().Name}: {ex.Message}], DelayMs=[{delayMs}]");

                        await Task.Delay(delayMs);
                        continue;
                    }

                    LogDebug(
                        $"[SEND][COMMAND][FAILED] {DriverID} CommandId=[{commandSequence}], " +
                        $"Attempt=[{attempt}/{maxAttempts}], Error=[{ex.GetType().Name}: {ex.Message}]");

                    throw;
                }
            }
        }

        /// <summary>
        /// Uploads a log payload to the gateway's "/api" path plus path, but only when server is
        /// "Local" (any case). "Cloud" and any other value are logged and skipped, and upload
        /// errors are logged rather than thrown.
        /// </summary>
        public async Task SendLogsAsync(string jsonPayload, string path, string server)
        {
            if (string.Equals(server, "Cloud", StringComparison.OrdinalIgnoreCase))
            {
                LogDebug($"[VPS][LEGACY][DISABLED] {DriverID} legacy cloud log upload suppressed. Path=[{path ?? string.Empty}]");
                return;
            }

            if (!string.Equals(server, "Local", StringComparison.OrdinalIgnoreCase))
            {
                LogDebug($"[NOTICE] {DriverID} unknown local log-upload server type: {server ?? string.Empty}");
                return;
            }

            try
            {
                if (_disposed)
                {
                    LogDebug($"[NOTICE] {DriverID} local log upload skipped because handler is disposed.");
                    return;
                }

                string baseUrl = $"http://{DeviceIP}:{DevicePort}/api";
                // A null path posts to "/api" itself; a non-null path should start with "/" to
                // join correctly.
                string completeRequestUrl = baseUrl + (path ?? string.Empty);

                // A null payload is sent as an empty body rather than causing an error.
                using (var jsonContent = new StringContent(
                    jsonPayload ?? string.Empty,
                    Encoding.UTF8,
                    "application/json"))
                using (HttpResponseMessage response = await _httpClient.PostAsync(completeRequestUrl, jsonContent))
                {
                    if (!response.IsSuccessStatusCode)
                    {
                        LogDebug($"[NOTICE] {DriverID} local log upload failed. Path=[{path ?? string.Empty}], Status=[{response.StatusCode}]");
                    }
                }
            }
            catch (Exception ex)
            {
                LogDebug($"[NOTICE] {DriverID} local log upload exception. Path=[{path ?? string.Empty}], Error=[{ex.GetType().Name}: {ex.Message}]");
            }
        }

        /// <summary>
        /// Wraps one callback body in a work item on the callback queue; the item skips processing
        /// if the handler has been disposed by the time it runs, and logs any exception instead of
        /// letting it escape.
        /// </summary>
        private Task TrackCallbackProcessingAsync(string json)
        {
            return _callbackQueue.Enqueue(async () =>
            {
                if (_disposed)
                    return;

                try
                {
                    await ProcessWebhookEventAsync(json).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    LogDebug($"[CALLBACK][ERROR] {DriverID} {ex}");
                }
            });
        }

        /// <summary>
        /// Waits on the callback queue using the given quiet period and upper bound, and logs which
        /// way it ended based on the queue's boolean result; it never throws a timeout of its own.
        /// </summary>
        public async Task WaitForCallbackIdleAsync(TimeSpan quietPeriod, TimeSpan maxWait)
        {
            bool quiet = await _callbackQueue.WaitForIdleAsync(quietPeriod, maxWait).ConfigureAwait(false);

            LogDebug(quiet
                ? $"[STARTUP][CALLBACK_WAIT][DONE] {DriverID} Callback queue is idle."
                : $"[STARTUP][CALLBACK_WAIT][BUSY_DRAINED] {DriverID} Queue drained at deadline; quiet window not reached.");
        }

        /// <summary>
        /// Marks the handler disposed, stops and detaches its listener, removes its client from the
        /// static table if the entry is still this handler's own instance, then disposes the
        /// client. A second call returns immediately.
        /// </summary>
        public void Dispose()
        {
            if (_disposed)
                return;

            // Set first so the accept loop, queued callbacks and retries see it and stop before
            // the listener and client go away.
            _disposed = true;

            // Stopping the listener makes a pending GetContextAsync throw, which ends the accept
            // loop.
            StopListener();

            lock (ResourceSync)
            {
                // The reference check keeps a newer handler's client for the same driver id in the
                // table.
                if (httpClients.TryGetValue(DriverID, out HttpClient storedClient) &&
                    ReferenceEquals(storedClient, _httpClient))
                {
                    httpClients.TryRemove(DriverID, out _);
                }
            }

            try
            {

                MyLogger.LogDebug("DISPOSE", "[3] " + DriverID + " Disposing owned HttpClient...");

                // Requests still in flight on this client are cancelled and surface as exceptions
                // to their callers.
                _httpClient.Dispose();

                MyLogger.LogDebug("DISPOSE", "[4] " + DriverID + " Owned HttpClient successfully disposed.");
            }
            catch (Exception ex)
            {
                LogDebug($"[ERROR] {DriverID} Error while disposing HttpClient: {ex.Message}");
            }

            LogDebug($"[SUCCESS][5] {DriverID} AsyncInfoHandler disposed.");
        }
    }
}
