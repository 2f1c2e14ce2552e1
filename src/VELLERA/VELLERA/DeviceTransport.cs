using System;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Http;
using System.Security;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace VELLERA
{
    /// <summary>
    /// Startup-only retry policy for transient 1HOME/network failures.
    /// Used by the driver's startup snapshot and webhook registration paths only.
    /// </summary>
    internal static class StartupRequestRetry
    {
        internal static bool IsTransient(Exception error)
        {
            if (error is IxteToApiException apiError)
            {
                switch ((int)apiError.StatusCode)
                {
                    case 408:
                    case 429:
                        return true;
                }

                return (int)apiError.StatusCode >= 500;
            }

            return error is HttpRequestException ||
                   error is TaskCanceledException;
        }

        internal static async Task<T> RunAsync<T>(
            Func<Task<T>> request,
            Action<int, Exception> retrying,
            CancellationToken cancellationToken
        )
        {
            const int maximumAttempts = 3;
            var attempt = 1;

            while (true)
            {
                cancellationToken.ThrowIfCancellationRequested();

                try
                {
                    return await request().ConfigureAwait(false);
                }
                catch (Exception ex) when (
                    attempt < maximumAttempts &&
                    IsTransient(ex) &&
                    !cancellationToken.IsCancellationRequested
                )
                {
                    retrying?.Invoke(attempt, ex);

                    var delaySeconds = TimeSpan.FromSeconds(attempt);
                    await Task.Delay(delaySeconds, cancellationToken).ConfigureAwait(false);
                }

                attempt++;
            }
        }
    }

    /// <summary>
    /// Manages transport communication for the Crestron 1HOME integration, handling incoming fetch requests,
    /// webhook events, and authenticated server API communication.
    /// </summary>
    /// <remarks>Implements the IDisposable interface so the transport can release its handlers.
    /// All communication uses HTTP-based webhook and API protocols. This class is typically created and
    /// managed by higher-level driver components to coordinate device and messenger logic.</remarks>
    public partial class DeviceTransport : IDisposable
    {
        //State

        private static readonly ConcurrentDictionary<string, DeviceTransport> _instances =
            new ConcurrentDictionary<string, DeviceTransport>();

        private static readonly object InstanceSync = new object();

        private readonly Action<HttpStatusCode, string> _authenticationFaultHandler;
        private DeviceManager _deviceManager = default;
        private AsyncInfoHandler _AsyncInfoHandler = default;
        private readonly Platform _Platform = default;
        private readonly CancellationTokenSource _startupRequests = new CancellationTokenSource();
        private volatile bool disposed = false;
        private bool InitializationComplete = false;
        private string _startupDevicesJson = null;

        public static DeviceTransport GetInstance(string driverId)
        {
            if (string.IsNullOrWhiteSpace(driverId))
                return null;

            _instances.TryGetValue(driverId, out DeviceTransport instance);
            return instance;
        }

        private static void LogDebug(string message)
        {
            MyLogger.LogDebug("DeviceTransport", message);
        }

        public DeviceTransport(DeviceManager DeviceManager, Platform platform, Action<HttpStatusCode, string> authenticationFaultHandler = null) //Run after Platform Created.
        {
            if (DeviceManager == null)
            {
                LogDebug("[ERROR] THREAD:DEVICE MANAGER CANNOT ASSIGN");
                throw new ArgumentNullException("DeviceManager", "DeviceTransport requires a valid DeviceManager instance.");
            }
            if(platform == null)
            {
                LogDebug("[ERROR] THREAD:PLATFORM CANNOT ASSIGN");
                throw new ArgumentNullException("platform", "DeviceTransport requires a valid Platform instance.");
            }

            _deviceManager = DeviceManager;
            _Platform = platform;
            _authenticationFaultHandler = authenticationFaultHandler;

            string driverId = _Platform.GetDriverId();
            lock (InstanceSync)
            {
                if (
                    _instances.TryGetValue(driverId, out DeviceTransport existingTransport) &&
                    !ReferenceEquals(existingTransport, this)
                )
                {
                    LogDebug("[INSTANCE][OWNER][REPLACE] " + driverId +
                             " Replacing DeviceTransport from an older hot-swap generation.");
                }

                _instances[driverId] = this;
            }

            LogDebug("[SUCCESS] " + driverId + " THREAD:DEVICE MANAGER ASSIGNED");
            _AsyncInfoHandler = new AsyncInfoHandler(_deviceManager, driverId); // No Callback Created Yet.
            LogDebug("[SUCCESS] " + driverId + " THREAD:DEVICE INFOASYNCHANDLER ASSIGNED");
        }

        /// <summary>
        /// Waits until the async callback worker has a short gap with no queued
        /// or active 1HOME callback work. This lets startup finish only after
        /// devices/webhooks have paused sending cluster reads.
        /// </summary>
        public Task WaitForCallbackIdleAsync(TimeSpan quietPeriod, TimeSpan maxWait)
        {
            if (_AsyncInfoHandler == null)
            {
                LogDebug("[CALLBACK][IDLE][ERROR] AsyncInfoHandler is null.");
                return Task.CompletedTask;
            }

            return _AsyncInfoHandler.WaitForCallbackIdleAsync(quietPeriod, maxWait);
        }

        /// <summary>
        /// Initiates an asynchronous fetch operation using the specified request message.
        /// </summary>
        /// <param name="message">The message containing the fetch request details. Cannot be null or empty.</param>
        /// <returns>A task that represents the asynchronous fetch operation.</returns>
        public async Task FetchRequest(string message)
        {
            if (string.IsNullOrWhiteSpace(message))
            {
                LogDebug("[FETCH][ERROR] Empty fetch request message.");
                return;
            }

            if (_AsyncInfoHandler == null)
            {
                LogDebug("[FETCH][ERROR] AsyncInfoHandler is null. Message=[" + message + "]");
                throw new InvalidOperationException("AsyncInfoHandler is not initialized.");
            }

            string request = message.Trim();

            // message.trim() for deviceinfo
            if (request.IndexOf("InfoGET", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                string basePath = "/api/third-party/crestron/v1/info";
                string fullJson = await _AsyncInfoHandler.GetInfoAsync(basePath);
                LogDebug(string.Format("[FETCH][INFO][SUCCESS] InfoGET length=[{0}]", fullJson == null ? 0 : fullJson.Length));
                return;
            }

            if (request.IndexOf("RoomsGET", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                string fullJson = await GetOrFetchStartupDevicesJsonAsync();
                _deviceManager.ProcessRoomsJsonRequest(fullJson); //InfoAsyncHandler
                LogDebug("[FETCH][ROOMS][SUCCESS] Rooms processed from cached/shared devices JSON.");
                return;
            }

            if (request.IndexOf("DeviceGET", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                string fullJson = await GetOrFetchStartupDevicesJsonAsync();
                // Within this method i will retry loop and add devices and retry each time. Retry 3x with a fast delay.
                for (int attempt = 1; attempt <= 3; attempt++)
                {

                    try
                    {
                        _deviceManager.ProcessDeviceJsonRequest(fullJson);
                        break; // Success, exit loop
                    }
                    catch (AggregateException) when (attempt < 3)
                    {
                        LogDebug(string.Format("[BUILD][RETRY] {0} Retrying failed devices after attempt [{1}].", _Platform.GetDriverId(), attempt));
                        await Task.Delay(250 * attempt);
                    }
                    // On final attempt, let exception propagate x3.
                }
                LogDebug("[FETCH][DEVICES][SUCCESS] Devices processed from cached/shared devices JSON.");
                return;
            }

            if (request.IndexOf("RegisterHook", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                await StartupRequestRetry.RunAsync(
                    async () =>
                    {
                        await _AsyncInfoHandler.RegisterWebhookAsync();
                        return true;
                    },
                    (attempt, ex) => LogDebug(string.Format(
                        "[STARTUP][WEBHOOK_RETRY] {0} Attempt=[{1}], Error=[{2}]",
                        _Platform.GetDriverId(),
                        attempt,
                        ex.Message
                    )),
                    _startupRequests.Token
                );
                LogDebug("[FETCH][WEBHOOK][SUCCESS] Webhook registered.");
                return;
            }

            if (request.IndexOf("UpdateCallbackString", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                _AsyncInfoHandler.UpdateCallbackString();
                LogDebug("[FETCH][CALLBACK][SUCCESS] Callback string updated.");
                return;
            }

            LogDebug("[FETCH][WARNING] Unknown fetch request message=[" + message + "]");
        }

        private async Task<string> GetOrFetchStartupDevicesJsonAsync()
        {
            if (!string.IsNullOrWhiteSpace(_startupDevicesJson))
                return _startupDevicesJson;

            // Startup snapshot builds the complete device graph. Retry only
            // transient failures, then stop quickly so the driver can retry
            // from the foreground worker if 1HOME is temporarily unavailable.
            string basePath = "/api/third-party/crestron/v1/devices";
            string fullJson = await StartupRequestRetry.RunAsync(
                () => _AsyncInfoHandler.GetInfoAsync(basePath),
                (attempt, ex) => LogDebug(string.Format(
                    "[STARTUP][SNAPSHOT_RETRY] {0} Attempt=[{1}], Error=[{2}]",
                    _Platform.GetDriverId(),
                    attempt,
                    ex.Message
                )),
                _startupRequests.Token
            );

            if (string.IsNullOrWhiteSpace(fullJson))
                throw new InvalidOperationException("1HOME devices JSON response was empty.");

            _startupDevicesJson = fullJson;
            return _startupDevicesJson;
        }

        /// <summary>
        /// Read current Home device state without recreating devices or changing runtime bindings.
        /// </summary>
        public async Task ReconcileOnlineStatesFromServerAsync()
        {
            if (disposed)
                throw new ObjectDisposedException(nameof(DeviceTransport));

            if (_AsyncInfoHandler == null)
                throw new InvalidOperationException("AsyncInfoHandler is not initialized.");

            if (_deviceManager == null)
                throw new InvalidOperationException("DeviceManager is not initialized.");

            string basePath = "/api/third-party/crestron/v1/devices";
            string fullJson = await _AsyncInfoHandler.GetInfoAsync(basePath);

            if (string.IsNullOrWhiteSpace(fullJson))
                throw new InvalidOperationException("Recovery devices JSON response was empty.");

            _deviceManager.ReconcileOnlineStatesFromDevicesJson(fullJson);
            LogDebug("[RECOVERY][ONLINE_RECONCILE][SUCCESS] " + _Platform.GetDriverId() + " " +
                     string.Format("Length=[{0}]", fullJson.Length));
        }

        /// <summary>
        /// Sets the ready state of the transport for the specified driver instance.
        /// </summary>
        /// <param name="driverId">The unique identifier of the driver instance.</param>
        /// <param name="State">true when initialization is complete; otherwise, false.</param>
        public static void HandleReadyState(string driverId, bool State)
        {
            DeviceTransport instance = GetInstance(driverId);

            if (instance == null)
            {
                LogDebug("[ERROR] DeviceTransport not found for DriverId: " + driverId);
                return;
            }

            instance.InitializationComplete = State;
        }

        /// <summary>
        /// Checks the Readystate to ensure all devices are registered.
        /// </summary>
        /// <remarks>This method is used to verify that device synchronization has finished before
        /// processing commands.</remarks>
        /// <param name="driverId"></param>
        /// <returns>true to continue with event; otherwise, false.</returns>
        public static bool GetReadyState(string driverId)
        {
            DeviceTransport instance = GetInstance(driverId);

            if (instance == null)
            {
                LogDebug("[ERROR] DeviceTransport not found for DriverId: " + driverId);
                return false;
            }

            return instance.InitializationComplete;
        }

        /// <summary>
        /// Keeps VELLERA commands non-blocking while preserving visible HTTP faults.
        /// Auth faults are passed to the authentication fault handler.
        /// </summary>
        /// <param name="task"></param>
        /// <param name="driverId"></param>
        /// <param name="operation"></param>
        private static void FireAndForget(Task task, string driverId, string operation, Action<HttpStatusCode, string> authenticationFaultHandler = null)
        {
            if (task == null)
                return;

            task.ContinueWith(t =>
            {
                if (t.Exception == null)
                    return;

                Exception baseException = t.Exception.GetBaseException();
                IxteToApiException apiException = baseException as IxteToApiException;
                if (
                    apiException != null &&
                    (
                        apiException.StatusCode == HttpStatusCode.Unauthorized ||
                        apiException.StatusCode == HttpStatusCode.Forbidden
                    )
                )
                {
                    LogDebug("[AUTH][COMMAND][FAULT] " + driverId + " Operation=[" + operation + "], " +
                             string.Format("Status=[{0} {1}]", (int)apiException.StatusCode, apiException.StatusCode));
                    if (authenticationFaultHandler != null)
                    {
                        authenticationFaultHandler(apiException.StatusCode, operation);
                    }
                    return;
                }

                LogDebug("[ASYNC][ERROR] " + driverId + " Operation=[" + operation + "], Error=[" + baseException.Message + "]");
            }, TaskContinuationOptions.OnlyOnFaulted);
        }

        /// <summary>
        /// 1Home server method. The method calls the SendCommandAsync method from the InfoAsyncHandler class.
        /// </summary>
        /// <param name="driverId"></param>
        /// <param name="id">
        ///  InstanceId = DriverMacAddress/DeviceUUId/EndpointId;
        ///  e.g. VELLERA. MacAddress/29abe83a-137c-4cef-8b05-45da3e246bbc/3
        /// </param>
        /// <param name="clusterId">Cluster Attribute Id</param>
        /// <param name="attributeId">Cluster Attribute Id</param>
        /// <param name="newValue">New Value of the attribute, e.g false, true, 23.1</param>
        public static void HandleCommand(string driverId, string id, int clusterId, int attributeId, object newValue)
        {
            DeviceTransport instance = GetInstance(driverId);

            if (instance == null)
            {
                LogDebug("[ERROR] DeviceTransport not found for DriverId: " + driverId);
                return;
            }

            if (instance._AsyncInfoHandler == null)
            {
                LogDebug("[ERROR] " + driverId + " AsyncInfoHandler not available. Command blocked.");
                return;
            }

            if (instance._Platform == null || !instance._Platform.LicenseAllowsRuntimeInternal)
            {
                LogDebug("[LICENSE][ERROR] " + driverId + " Command blocked. VELLERA license/trial required for HandleCommand.");
                return;
            }

            string json =
            $@"[
                {{
                    ""deviceId"": ""{id}"",
                    ""actions"": [
                        {{
                            ""type"": ""WriteAttribute"",
                            ""endpointId"": 1,
                            ""clusterId"": {clusterId},
                            ""attributeId"": {attributeId},
                            ""value"": {JsonConvert.SerializeObject(newValue)}
                        }}
                    ]
                }}
            ]";

            LogDebug(string.Format("{0} HandleCommand {1}:{2}:{3}", driverId, clusterId, attributeId, newValue));

            if (!instance.InitializationComplete)
            {
                LogDebug("[COMMAND][BLOCKED] " + driverId + " Initialization not complete. Json=" + json);
                return;
            }

            Diagnostics.TimingTracker.MarkTransportSend(id, clusterId, attributeId);

            FireAndForget(instance._AsyncInfoHandler.SendCommandAsync(json, true), driverId, "HandleCommand", instance._authenticationFaultHandler);
        }

        /// <summary>
        /// 1Home server method. The method calls the SendCommandAsync method from the InfoAsyncHandler class.
        /// </summary>
        /// <param name="driverId"></param>
        /// <param name="id">
        /// InstanceId = DriverMacAddress/DeviceUUId/EndpointId;
        /// e.g. VELLERA. MacAddress/29abe83a-137c-4cef-8b05-45da3e246bbc/3"
        /// </param>
        /// <param name="clusterId">Cluster Attribute Id</param>
        /// <param name="commandId">Command Id</param>
        /// <param name="newValue">"[13, 0, 0, 0, 0, 0, 0, 0, 0]"</param>
        /// <param name="allowTransientRetry">Retry only idempotent snapshot reads after transient transport failures.</param>
        public static void HandleParams(string driverId, string id, int clusterId, int commandId, object newValue, bool allowTransientRetry = false)
        {
            DeviceTransport instance = GetInstance(driverId);

            if (instance == null)
            {
                LogDebug("[ERROR] DeviceTransport not found for DriverId: " + driverId);
                return;
            }

            if (instance._AsyncInfoHandler == null)
            {
                LogDebug("[ERROR] " + driverId + " AsyncInfoHandler not available. Params command blocked.");
                return;
            }

            if (instance._Platform == null || !instance._Platform.LicenseAllowsRuntimeInternal)
            {
                LogDebug("[LICENSE][ERROR] " + driverId + " Command blocked. VELLERA license/trial required for HandleParams.");
                return;
            }

            string paramsJson;

            // Check if the object is a byte[]
            if (newValue is byte[] byteArray)
            {
                // Build JSON array manually: [0,1,2]
                paramsJson = "[" + string.Join(",", byteArray) + "]";
            }
            else
            {
                // Fallback for numbers, strings, etc.
                paramsJson = JsonConvert.SerializeObject(newValue);
            }

            string json =
            $@"[
                {{
                    ""deviceId"": ""{id}"",
                    ""actions"": [
                        {{
                            ""type"": ""SendCommand"",
                            ""endpointId"": 1,
                            ""clusterId"": {clusterId},
                            ""commandId"": {commandId},
                            ""params"": {paramsJson}
                        }}
                    ]
                }}
            ]";

            LogDebug(string.Format("{0} HandleParams {1}:{2}:{3}", driverId, clusterId, commandId, newValue));

            if (!instance.InitializationComplete)
            {
                LogDebug("[PARAMS][BLOCKED] " + driverId + " Initialization not complete. Json=" + json);
                return;
            }

            FireAndForget(instance._AsyncInfoHandler.SendCommandAsync(json, allowTransientRetry), driverId, "HandleParams", instance._authenticationFaultHandler);
        }

        /// <summary>
        /// 1Home server method. The method calls the SendCommandAsync method from the InfoAsyncHandler class.
        /// Use this overload when the command has NO parameters. Prevents the API from sending extra data.
        /// </summary>
        /// <param name="driverId"></param>
        /// <param name="id">
        /// InstanceId = DriverMacAddress/DeviceUUId/EndpointId;
        /// e.g. VELLERA. MacAddress/29abe83a-137c-4cef-8b05-45da3e246bbc/3"
        /// </param>
        /// <param name="clusterId">Cluster Attribute Id</param>
        /// <param name="commandId">Command Id</param>
        /// <param name="newValue">"[13, 0, 0, 0, 0, 0, 0, 0, 0]"</param>
        public static void HandleEmptyParams(string driverId, string id, int clusterId, int commandId, string newValue)
        {
            DeviceTransport instance = GetInstance(driverId);

            if (instance == null)
            {
                LogDebug("[ERROR] DeviceTransport not found for DriverId: " + driverId);
                return;
            }

            if (instance._AsyncInfoHandler == null)
            {
                LogDebug("[ERROR] " + driverId + " AsyncInfoHandler not available. Empty params command blocked.");
                return;
            }

            if (string.IsNullOrWhiteSpace(newValue) || !newValue.Trim().StartsWith("["))
            {
                LogDebug(string.Format(
                    "[ERROR] {0} Invalid JSON array string for params. DeviceId=[{1}], Cluster=[{2}], Command=[{3}]",
                    driverId,
                    id,
                    clusterId,
                    commandId));
                return;
            }

            if (instance._Platform == null || !instance._Platform.LicenseAllowsRuntimeInternal)
            {
                LogDebug("[LICENSE][ERROR] " + driverId + " Command blocked. VELLERA license/trial required for HandleEmptyParams.");
                return;
            }

            string json =
            $@"[
                {{
                    ""deviceId"": ""{id}"",
                    ""actions"": [
                        {{
                            ""type"": ""SendCommand"",
                            ""endpointId"": 1,
                            ""clusterId"": {clusterId},
                            ""commandId"": {commandId},
                            ""params"": {newValue}
                        }}
                    ]
                }}
            ]";

            LogDebug(string.Format("{0} HandleEmptyParams {1}:{2}:{3}", driverId, clusterId, commandId, newValue));

            if (!instance.InitializationComplete)
            {
                LogDebug("[EMPTY_PARAMS][BLOCKED] " + driverId + " Initialization not complete. Json=" + json);
                return;
            }

            FireAndForget(instance._AsyncInfoHandler.SendCommandAsync(json, false), driverId, "HandleEmptyParams", instance._authenticationFaultHandler);
        }

        public static void HandleVPSDiagnostics(string driverId, string macAddress, string publicIP, string modelIn, string statusIn, string locationIn, int totalDevices, float ramTotal, float ramInUse, string driverInstance, string crestronHomeVersion, string driverVersion, int threadsRunning, int callbackPort, string compileTimings, int runtimeErrorCount, bool hasRuntimeErrors, string runtimeErrorLog, bool licenseFeatureEnabled, string licenseStatus, int licenseGraceRemainingMinutes, string licenseKeyHash, string licenseLastCheckUtc, bool licenseGrandfathered)
        {
            // Legacy passthrough cloud logging is disabled; only a log entry is written.
            LogDebug("[VPS][LEGACY][DISABLED] DriverId=[" + (driverId ?? string.Empty) + "] Shared VELLERA diagnostics reporter owns cloud telemetry.");
        }

        public static void SendProcessorInfo(string driverId, string macAddress)
        {
            // Legacy cloud upload disabled; shared diagnostics owns processor-info reporting.
            LogDebug("[VPS][LEGACY][DISABLED] Processor-info upload suppressed. DriverId=[" + (driverId ?? string.Empty) + "]");
        }

        public static void SendDeviceTypeCountsToVPS(string driverId, string macAddress, string driverInstance)
        {
            // Legacy cloud upload disabled; shared diagnostics owns device-type reporting.
            LogDebug("[VPS][LEGACY][DISABLED] Device-type upload suppressed. DriverId=[" + (driverId ?? string.Empty) + "]");
        }

        public static void SendDeviceAttributeCountsToVPS(string driverId, string macAddress, string driverInstance)
        {
            // Legacy cloud upload disabled; shared diagnostics owns attribute reporting.
            LogDebug("[VPS][LEGACY][DISABLED] Device-attribute upload suppressed. DriverId=[" + (driverId ?? string.Empty) + "]");
        }

        /// <summary>
        /// Updates the authentication token used by the API handler.
        /// </summary>
        /// <param name="token"></param>
        /// <exception cref="InvalidOperationException"></exception>
        public void UpdateAuthenticationToken(string token)
        {
            if (_AsyncInfoHandler == null)
                throw new InvalidOperationException("AsyncInfoHandler is not initialized.");

            _AsyncInfoHandler.UpdateAuthenticationToken(token);
        }

        /// <summary>
        /// Registers the webhook with the server immediately.
        /// </summary>
        public Task RegisterWebhookNowAsync()
        {
            if (_AsyncInfoHandler == null)
                throw new InvalidOperationException("AsyncInfoHandler is not initialized.");

            return _AsyncInfoHandler.RegisterWebhookAsync();
        }
      
        // ------------------------------------------------------------
        // Dispose() - Non-Destructor.
        // ------------------------------------------------------------

        /// <summary>
        /// Disposes of resources used by the transport and associated components.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposed)
                return;

            disposed = true; //set flag

            _startupRequests.Cancel();

            if (disposing)
            {
                string driverIdToRemove = _Platform != null ? _Platform.GetDriverId() : null;
                if (!string.IsNullOrWhiteSpace(driverIdToRemove))
                {
                    lock (InstanceSync)
                    {
                        if (
                            _instances.TryGetValue(driverIdToRemove, out DeviceTransport registered) &&
                            ReferenceEquals(registered, this)
                        )
                        {
                            _instances.TryRemove(driverIdToRemove, out _);
                        }
                        else
                        {
                            LogDebug("[DISPOSE][SKIP_REMOVE] " + driverIdToRemove +
                                     " Not removing DeviceTransport static instance because it belongs to another generation.");
                        }
                    }
                }

                //Dispose of managed classes here
                if (_AsyncInfoHandler != null)
                {
                    _AsyncInfoHandler.Dispose();
                    _AsyncInfoHandler = null;
                    MyLogger.LogDebug("DISPOSE", "AsyncInfoHandler disposed.");
                }

                if (_deviceManager != null)
                {
                    _deviceManager.Dispose();                           // Only if it owns or has created resources
                    _deviceManager = null;                              // Just release the reference
                    MyLogger.LogDebug("DISPOSE", "DeviceManager reference released.");
                }
            }

            disposed = true;
        }

        //State clean up
        ~DeviceTransport()
        {
            Dispose(disposing: false);
        }

    }
}
