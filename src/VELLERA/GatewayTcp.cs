/*
 * Runs one driver instance's link to the server from startup to shutdown. The constructor builds a
 * DeviceManager and a DeviceTransport, then starts StartRequestAndMonitor without awaiting it.
 * That chain runs StartRequest's numbered major steps, initializes every device's attributes, and
 * hands PublishReadyAfterMultiInstanceGate to MultiInstanceStartupGate so instances publish in
 * turn before the StartupCoordinator reaches Ready. After the final publish, a repeating timer
 * drives MonitorWebhookStatus, which probes the server when no devices are registered and polls
 * device heartbeats otherwise, pushing online state through DeviceTransport, Diagnostics and the
 * Platform. A 401 or 403 from the monitor or from a command latches an authentication fault that
 * pauses the timer until ApplyAuthenticationTokenAsync applies a new token, a one-shot timer
 * re-armed each local midnight requests a settings save, and Dispose stops both timers under
 * _deviceLock.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Crestron.SimplSharp;                        // For Basic SIMPL# Classes
using Crestron.SimplSharp.CrestronIO;

namespace VELLERA
{
    public partial class GatewayTcp : IDisposable
    {
        /// <summary>
        /// Passes nameof(GatewayTcp) as MyLogger's first argument, so every line written from this
        /// class carries the same source name; the instance is identified only by the DriverID each
        /// caller interpolates into the message.
        /// </summary>
        private static void LogDebug(string message) =>
            MyLogger.LogDebug(nameof(GatewayTcp), message);

        /// <summary>
        /// Only 401 Unauthorized and 403 Forbidden count. Every other status, such as 404 or 500,
        /// is treated by the callers as a reachability problem, routed to RecordServerProbeFailure
        /// or to the non-auth retry branch instead of latching the token fault.
        /// </summary>
        private static bool IsAuthenticationFailure(HttpStatusCode statusCode) =>
            statusCode == HttpStatusCode.Unauthorized ||
            statusCode == HttpStatusCode.Forbidden;

        /// <summary>
        /// Integer division, then a clamp to 10..90 seconds. Worked values: 0 devices gives 5,
        /// raised to 10; 40 gives 5 + 5 = 10; 400 gives 5 + 50 = 55; 800 gives 5 + 100 = 105,
        /// capped at 90. A negative count also ends at the 10-second floor.
        /// </summary>
        private static TimeSpan GetStartupCallbackMaxWait(int deviceCount)
        {
            int seconds = Math.Max(10, Math.Min(90, 5 + deviceCount / 8));
            return TimeSpan.FromSeconds(seconds);
        }

        /// <summary>
        /// Assigned once in the constructor and never cleared, not even by Dispose. Every startup
        /// phase change, device refresh and online-state push in this class goes through it.
        /// </summary>
        private readonly Platform _platform;
        /// <summary>
        /// Created in the constructor before startup begins and set to null by Dispose without
        /// being disposed, so timer code that runs after disposal must test disposed before
        /// touching it.
        /// </summary>
        private DeviceManager _deviceManager;
        /// <summary>
        /// Built with the manager, the platform and HandleCommandAuthenticationFault as its
        /// command-fault callback; Dispose disposes it and sets it to null.
        /// </summary>
        private DeviceTransport _deviceTransport;
        /// <summary>
        /// Repeating monitor timer. It is created, replaced, paused and disposed only while
        /// _deviceLock is held. An authentication fault pauses it with Change rather than disposing
        /// it, so it can later be resumed.
        /// </summary>
        private System.Threading.Timer _webhookMonitorTimer;
        /// <summary>
        /// One-shot timer for the next local midnight. DailyMaintenanceCallback re-arms it, and
        /// each ScheduleDailyMaintenance call disposes the previous instance first, so at most one
        /// run is pending.
        /// </summary>
        private System.Threading.Timer _dailyMaintenanceTimer;
        // 20 seconds is a quiet webhook-health monitor, not a device-command poller.
        // It does not run on startup before MajorStepReady; Major Step 10 starts it after
        // startup work/registration has completed, then polls every 20 seconds.
        private const int MonitorInterval = 20000; // 20 seconds (do not decrease; avoids Essentials auto-shutdown)
        /// <summary>
        /// Copied from the platform in the constructor. It keys every Diagnostics, ready-state,
        /// registry and gate call this class makes, keeping each gateway instance on its own
        /// records.
        /// </summary>
        private readonly string DriverID;
        // After FinalPublishCompleted, let registrar command/subscribe callbacks drain before opening
        // the webhook quiet window. This avoids early monitor/command/callback contention in multi-instance startup.
        private const int PostFinalPublishMonitorDelayMs = 90000;
        // Cancellation token source for startup callback wait
        private readonly CancellationTokenSource _startupCancellation = new CancellationTokenSource();
        /// <summary>
        /// Guards only the two timer fields here: every create, replace, pause and dispose of a
        /// timer takes this lock, and it is never held across an await.
        /// </summary>
        private readonly object _deviceLock = new object();
        /// <summary>
        /// Volatile because it is written from a timer callback or from the transport's command
        /// callback and read through IsAuthenticationBlocked on other threads.
        /// EnterWebhookAuthenticationFault sets it; StartRequest clears it along with the status
        /// and time below.
        /// </summary>
        private volatile bool _webhookAuthBlocked;
        /// <summary>
        /// Status and time of the most recent latched authentication fault. They are written
        /// together with the flag above and reset to null and MinValue at the start of
        /// StartRequest.
        /// </summary>
        private HttpStatusCode? _webhookAuthStatus;
        private DateTime _webhookAuthFaultUtc = DateTime.MinValue;
        private double _startupElapsedTime1 = 0.0;
        private double _startupElapsedAttributes = 0.0;
        private double _startupElapsedContainers = 0.0;
        private double _startupElapsedWebhook = 0.0;
        private double _startupElapsedCallbackWait = 0.0;
        private double _startupElapsedTotal = 0.0;
        /// <summary>
        /// Reset to zero at the start of StartRequest. Each timing mark adds only the difference
        /// between its clock reading and the previous one, so the total is the sum of step
        /// durations rather than wall-clock time.
        /// </summary>
        private double _startupSummedStepTime = 0.0;
        /// <summary>
        /// Once-guard for SetInstanceDevicesOfflineOnce. It is cleared at the start of each
        /// heartbeat pass, by a validated health probe, by a rediscovery that finds devices, and by
        /// an accepted new token, so the next outage writes offline to every device again.
        /// </summary>
        private bool _devicesSetOffline;
        /// <summary>
        /// Records that the server or the shared heartbeat target was lost. MarkServerOfflineOnce
        /// uses it to push the offline state only once, and the empty-registry recovery path uses
        /// it to keep the instance offline until a heartbeat arrives.
        /// </summary>
        private bool _webhookLostStateLatched;
        // Webhook monitor reentrancy guard.  The monitor is a quiet health check
        // only; it must never be allowed to pile up overlapping HTTP calls.
        private int _webhookMonitorRunning = 0;
        // A transient /info/webhook failure is not enough to mark the server
        // offline.  The server can be busy registering devices; /info is the
        // authority for whether the 1HOME HTTP server is actually reachable.
        private volatile bool disposed = false;
        /// <summary>
        /// Consecutive failed probes needed before MarkServerOfflineOnce runs.
        /// ResetServerProbeState zeroes the count after any successful /info probe or validated
        /// health probe.
        /// </summary>
        private const int ServerProbeFailuresBeforeOffline = 2;
        private int _serverProbeFailureCount = 0;
        /// <summary>
        /// Deadline computed from ServerProbeBackoffSeconds on each failure.
        /// RecordServerProbeFailure sets it and ResetServerProbeState returns it to MinValue.
        /// </summary>
        private DateTime _nextServerProbeUtc = DateTime.MinValue;
        /// <summary>
        /// Indexed by failure count minus one and clamped to the last element: failure 1 gives 20
        /// s, failure 2 gives 40, failure 3 gives 80, failure 4 gives 120, and failure 5 or later
        /// gives 300.
        /// </summary>
        private static readonly int[] ServerProbeBackoffSeconds = { 20, 40, 80, 120, 300 };
        private DateTime _lastWebhookRepairAttemptUtc = DateTime.MinValue;
        private static readonly TimeSpan WebhookRepairCooldown = TimeSpan.FromSeconds(60);
        /// <summary>
        /// Marks that the server is reachable again after a loss or a token change while the
        /// instance stays offline. The heartbeat loop's success path then calls
        /// CompleteAuthenticationRecoveryAsync; a validated health probe, or a reachable /info
        /// without the lost-state latch, clears it.
        /// </summary>
        private bool _awaitingHeartbeatAfterAuthRecovery;

        #region Constructor
        /// <summary>
        /// Throws ArgumentNullException before any field is set if platform is null. Otherwise it
        /// copies the driver id, registers it for runtime-error logging, records host, token and
        /// port in Diagnostics, builds the manager and transport, and starts the background startup
        /// chain.
        /// </summary>
        public GatewayTcp(string host, ushort port, string token, Platform platform)
        {
            if (platform == null)
            {
                LogDebug($"[ERROR] THREAD:PLATFORM CANNOT ASSIGN");
                throw new ArgumentNullException(nameof(platform), "GatewayTcp requires a valid Platform instance.");
            }

            // DriverID is read first because the runtime-error registration and every later log
            // line interpolate it.
            DriverID = platform.GetDriverId();
            MyLogger.RegisterRuntimeErrorDriver(DriverID, Diagnostics.GetDriverInstance(DriverID));
            LogDebug($"[NOTICE] {DriverID} INITIALIZING GATEWAYTCP ON PORT:{port}...");

            // Platform refresh requires synchronized ownership.
            _platform = platform;
            LogDebug($"[NOTICE] {DriverID} THREAD:PLATFORM ASSIGNED");
            // Host, token and port are only handed to Diagnostics here; the transport is
            // constructed from the manager, the platform and the fault callback.
            Diagnostics.SetAttributeDeviceIp(DriverID, host);
            Diagnostics.SetConnectionToken(DriverID, token);
            Diagnostics.SetConnectionPort(DriverID, port);

            // The transport takes the manager as a dependency, so the manager is built first. Both
            // must exist before StartRequestAndMonitor runs, since StartRequest and the monitor
            // use them.
            _deviceManager = new DeviceManager(_platform);
            _deviceTransport = new DeviceTransport(_deviceManager, _platform, HandleCommandAuthenticationFault);
            // Fault 16 / multi-instance lockup prevention:
            // No XML cleanup is allowed anywhere in driver/gateway startup.
            // XML files are maintenance-only outputs now; restart/startup must never touch UI/UXComponents/dist/driver/ui/*.xml.
            // Each entity-backed device owns its own complete XML lifecycle and delayed cleanup.
            LogDebug($"[UIXML][CLEANUP][DISABLED] {DriverID} Startup UI XML cleanup disabled for multi-instance stability. Entities own their own XML lifecycle.");
            // The returned Task is not awaited. Startup runs synchronously on the constructing
            // thread until the first await that does not complete at once, normally the Task.Yield
            // after the first device's attributes, and only then does the constructor return.
            StartRequestAndMonitor();
            LogDebug($"[SUCCESS] {DriverID} INITIALIZATION FIRING.");
        }
        #endregion Constructor


        #region Private Method StartRequestAndMonitor

        /// <summary>
        /// Runs startup once per instance: StartRequest, then, only if the gate reports
        /// IsReadyForPublish, queues this instance's publish callback through TryPublishNextAsync.
        /// Uninitialize runs in the inner finally whether StartRequest returned, rethrew
        /// ObjectDisposedException, or the publish callback threw, and the outer catch only logs,
        /// so no exception escapes into the Task the constructor discards.
        /// </summary>
        private async Task StartRequestAndMonitor()
        {
            try
            {
                LogDebug($"[10][OPEN][START] {DriverID} Publishing devices...");
                try
                {
                    await StartRequest();
                    // StartRequest swallows everything except ObjectDisposedException, so reaching
                    // this check does not prove startup succeeded; the gate's own state decides
                    // whether this instance joins the publish queue.
                    if (MultiInstanceStartupGate.IsReadyForPublish)
                    {
                        // The gateway's normal startup path does not publish directly. StartRequest() already
                        // validated/released the finished startup task, so every remaining claimant publishes
                        // even if bootID arrived after it was checked. The gate itself serializes this.
                        await MultiInstanceStartupGate.TryPublishNextAsync(PublishReadyAfterMultiInstanceGate);
                        LogDebug($"[10][OPEN][DONE] {DriverID} OPEN Devices is ready");
                    }
                    // else: pre-ready handoff already refused; do not publish or sit in the publish queue.
                }
                finally
                {
                    // Always release the final gate/boot barrier, even on exception, so one failed gateway
                    // cannot strand the remaining gateways.
                    MultiInstanceStartupGate.Uninitialize();
                }
            }
            catch (Exception ex)
            {
                // Catches what the inner finally lets through: ObjectDisposedException rethrown by
                // StartRequest and any exception the publish callback rethrew through the gate.
                LogDebug($"[ERROR] {DriverID} FAILED DURING GATEWAY STARTUP PROCESS {ex}");
            }
            finally
            {
                // Step 10 (open devices monitor) already scheduled in StartWebhookMonitoring
                // Step 12 (settings maintenance) scheduled in ScheduleDailyMaintenance
                LogDebug($"[10][-----|-----] {DriverID} Driver Processes completed and at Idle....................");
            }
        }

        #endregion Private Method StartRequestAndMonitor

        #region Private Method StartRequest 

        /// <summary>
        /// Walks major steps 1 to 12 for this instance. It clears any latched authentication fault,
        /// moves the coordinator to PlatformRunning, registers the pre-ready gate, marks DevicePair
        /// complete and schedules bridging 5000 ms out, and logs timing marks. It then initializes
        /// attributes and, only when Diagnostics already reports the instance online, validates
        /// devices, runs a pre-ready refresh, marks the gate's finalize step, pushes online and
        /// schedules daily maintenance. Other exceptions are logged and swallowed, while
        /// ObjectDisposedException is rethrown by both handlers.
        /// </summary>
        private async Task StartRequest()
        {
            double startupElapsedTime1 = 0.0;
            // Clearing the three authentication fields first means each run of this sequence
            // starts with IsAuthenticationBlocked false, even if an earlier run latched a 401 or
            // 403.
            _webhookAuthBlocked = false;
            _webhookAuthStatus = null;
            _webhookAuthFaultUtc = DateTime.MinValue;
            try
            {
                LogDebug($"[TIMING] {DriverID} Initialize functional data t1");
                startupElapsedTime1 = _platform.CurrentElapsedTime();

                // Checked after the first clock read, so a gateway disposed before its background
                // startup begins stops here; the outer handler rethrows, and
                // StartRequestAndMonitor still releases the gate in its finally.
                if (disposed) throw new ObjectDisposedException(nameof(GatewayTcp));
                _startupSummedStepTime = 0.0;
                _platform.Startup.MoveTo(StartupCoordinator.StartupPhase.PlatformRunning, "Platform running. Starting GatewayTcp request/devices sequence.");
                // Paired with Uninitialize in StartRequestAndMonitor's finally and with
                // MarkFinalizeComplete after the step 9 refresh; the instance count comes from the
                // platform.
                MultiInstanceStartupGate.Initialize(1, _platform.DriverInstanceCount, "RefreshDevices pre-ready gate");
                LogDebug($"[03][-----][STARTUP][GATE] {DriverID} Pre-ready RefreshDevices() gate initialized and ready-barrier registered.");
                
                // =====================================================================
                // MAJOR STEP 1
                // =====================================================================
                LogDebug($"[1][OPEN][START] {DriverID} Device Monitoring Manager Instance...");
                MyLogger.LogDebug(GetType().Name, $"{DriverID} Start");
                LogDebug($"[1][OPEN][DONE] {DriverID} Device Monitoring Manager");

                // =====================================================================
                // MAJOR STEP 2
                // =====================================================================
                LogDebug($"[2][OPEN][START] {DriverID} Gateway Life Cycle");
                LogDebug($"[2][OPEN][DONE] {DriverID} Gateway Life Cycle");

                // =====================================================================
                // MAJOR STEP 3
                // =====================================================================
                LogDebug($"[3][OPEN][START] {DriverID} Device Monitor");
                // Device-level monitoring is intentionally not started here.
                LogDebug($"[3][OPEN][DONE] {DriverID} Device monitor");

                // =====================================================================
                // MAJOR STEP 4
                // ---------------------------------------------------------------------
                // Setup Bridging of All found devices to Matter using DevicePair.
                // This is where the active instance/device bridge workload begins.
                // =====================================================================
                LogDebug($"[4][OPEN][START] {DriverID} STARTING ALL DEVICES...");

                // =====================
                // Device Pair Section Changes
                // =====================
                _platform.DevicePairComplete(DriverID);

                // Setup Bridge (deferred during startup; runs once after startup complete)
                _platform.SetupBridgingWithDelay(5000);

                LogDebug($"{DriverID} STARTUP PROCESS COMPLETED.");

                // =====================================================================
                // MAJOR STEP 5
                // =====================================================================
                LogDebug($"[5][OPEN][START] {DriverID} Webhook Set.");

                // =====================
                // Startup Time MARK 1
                // =====================
                startupElapsedTime1 = _platform.CurrentElapsedTime();
                LogDebug($"[TIMING] {DriverID} TIME ELAPSED TO SPIN UP COMPLETE = {startupElapsedTime1} seconds.");

                // =====================
                // Startup Time MARK 2
                // =====================
                double startupElapsedTime2 = _platform.CurrentElapsedTime();
                // Each mark subtracts the previous mark's reading and adds the difference to
                // _startupSummedStepTime; mark 1 is only logged as an absolute value. Readings of
                // 12.0 and 12.4 seconds add 0.4 and log both numbers.
                double actualStartTime2 = startupElapsedTime2 - startupElapsedTime1;
                _startupSummedStepTime += actualStartTime2;
                LogDebug($"[TIMING] {DriverID} TIME ELAPSED TO GET GENERAL ALL -----------> COMPLETE = {startupElapsedTime2} seconds.");
                LogDebug($"[TIMING] {DriverID} ACTUAL TIME SPENT ON GET GENERAL ALL -----------> COMPLETE = {actualStartTime2} seconds.");

                // =====================
                // Startup Time MARK 3
                // =====================
                double startupElapsedTime3 = _platform.CurrentElapsedTime();
                double actualStartTime3 = startupElapsedTime3 - startupElapsedTime2;
                _startupSummedStepTime += actualStartTime3;
                LogDebug($"[TIMING] {DriverID} TIME ELAPSED TO GET FIRMWARE INFO COMPLETE = {startupElapsedTime3} seconds.");
                LogDebug($"[TIMING] {DriverID} ACTUAL TIME SPENT ON GET FIRMWARE INFO COMPLETE = {actualStartTime3} seconds.");

                // =====================
                // Startup Time MARK 4
                // =====================
                double startupElapsedTime4 = _platform.CurrentElapsedTime();
                double actualStartTime4 = startupElapsedTime4 - startupElapsedTime3;
                _startupSummedStepTime += actualStartTime4;
                LogDebug($"[TIMING] {DriverID} TIME ELAPSED TO -----> GET BACKEND SERVICE INFO COMPLETE = {startupElapsedTime4} seconds.");
                LogDebug($"[TIMING] {DriverID} ACTUAL TIME SPENT ON ---> GET BACKEND SERVICE INFO COMPLETE = {actualStartTime4} seconds.");

                // =====================
                // Startup Time MARK 5
                // =====================
                double startupElapsedTime5 = _platform.CurrentElapsedTime();
                double actualStartTime5 = startupElapsedTime5 - startupElapsedTime4;
                _startupSummedStepTime += actualStartTime5;
                LogDebug($"[TIMING] {DriverID} TIME ELAPSED TO GET DEVICE PERSISTENT INFO COMPLETE = {startupElapsedTime5} seconds.");
                LogDebug($"[TIMING] {DriverID} ACTUAL TIME SPENT ON GET DEVICE PERSISTENT INFO COMPLETE = {actualStartTime5} seconds.");

                // =====================================================================
                // MAJOR STEP 6
                // =====================================================================
                LogDebug($"[6][OPEN][START] {DriverID} Post Provisioned");

                // =====================
                // Startup Time MARK 6
                // =====================
                double startupElapsedTime6 = _platform.CurrentElapsedTime();
                double actualStartTime6 = startupElapsedTime6 - startupElapsedTime5;
                _startupSummedStepTime += actualStartTime6;
                LogDebug($"[TIMING] {DriverID} TIME ELAPSED TO GET DEVICES INFO COMPLETE = {startupElapsedTime6} seconds.");
                LogDebug($"[TIMING] {DriverID} ACTUAL TIME SPENT ON GET DEVICES INFO COMPLETE = {actualStartTime6} seconds.");

                LogDebug($"[6][OPEN][DONE] {DriverID} Post Provisioned");

                // =====================================================================
                // MAJOR STEP 7
                // ---------------------------------------------------------------------
                // Initialize all device attributes.
                // =====================================================================

                LogDebug($"[7][OPEN][START] {DriverID} Initialize Attributes");
                try
                {
                    // Throws InvalidOperationException if any device failed. That lands in the
                    // general handler below, which logs and skips every remaining step, so the
                    // coordinator never reaches AttributesInitialized, the instance is not pushed
                    // online here, and this path schedules no daily maintenance.
                    await InitializeAttributesForAllDevices();

                    double elapsedSeconds4 = _platform.CurrentElapsedTime();
                    double actualSeconds4 = elapsedSeconds4 - startupElapsedTime5;

                    LogDebug($"[TIMING] {DriverID} TIME ELAPSED TO INITIALIZE ATTRIBUTES = {elapsedSeconds4} seconds.");
                    LogDebug($"[TIMING] {DriverID} ACTUAL TIME SPENT ON INITIALIZE ATTRIBUTES = {actualSeconds4} seconds.");
                    _startupSummedStepTime += actualSeconds4;


                    LogDebug($"[7][OPEN][DONE] {DriverID} Initialize Attributes");
                    // Reached only when every device either initialized or was skipped without
                    // throwing.
                    _platform.Startup.MoveTo(StartupCoordinator.StartupPhase.AttributesInitialized, "Device attributes initialized.");


                    // Essentials and Mobile UI generation happen per instance in DevicePair, not here.
                    LogDebug($"[7][TIMING] {DriverID} ATTRIBUTES INITIALIZED. Essentials UI generation is per-instance.");

                    // =====================================================================
                    // MAJOR STEP 8
                    // ---------------------------------------------------------------------
                    // Webhook Monitor
                    // =====================================================================
                    _platform.Startup.MoveTo(StartupCoordinator.StartupPhase.WebhookMonitorStarted, "Webhook monitor setup point reached.");
                    LogDebug($"[8][INFO] {DriverID} Gateway instance webhook monitor is now the active event path.");

                    LogDebug($"[8][OPEN][START] {DriverID} Webhook Monitor");

                    // =====================================================================
                    // MAJOR STEP 9
                    // =====================================================================
                    LogDebug("[9][OPEN][START] " + DriverID + " MAILBOX PARTNER MATRIX.");
                    // Attribute initialization yields once per device, so Dispose can happen
                    // during it; this check stops the go-live steps from running on a disposed
                    // gateway.
                    if (disposed)
                    {
                        throw new ObjectDisposedException(nameof(GatewayTcp));
                    }

                    // Attribute initialization can be long for large plugin instances. Before
                    // declaring MajorStepReady, validate that Platform.DevicePair first did its
                    // RefreshDevices/AddDevice/InitializeAllDevices work and has live managed children.
                    if (Diagnostics.GetOnlineState(DriverID) && !disposed)
                    {
                        // Runs only when Diagnostics already reports this instance online.
                        // Otherwise the else branch just logs, StartRequest returns normally, and
                        // readiness is left to the publish path in StartRequestAndMonitor.
                        _platform.ValidateStartupDevices();
                        LogDebug("[9][REFRESH][START] " + DriverID + " Web service point using _platform.RefreshDevices()");
                        // Dispose cancels this token. The resulting OperationCanceledException is
                        // not an ObjectDisposedException, so the general handler below logs it and
                        // StartRequest returns normally instead of rethrowing.
                        _startupCancellation.Token.ThrowIfCancellationRequested();
                        // The same call with true appears again in the final publish; the reason
                        // strings differ so the two refreshes can be told apart in logs.
                        _platform.PlatformRefreshDevicesUnsafe("PreReadyStartupRegistration", true);
                        LogDebug("[9][REFRESH][DONE] " + DriverID + " Web service for Registration complete.");
                        // Startup-only finalization. The DevicePair callbacks published devices,
                        // but FinalizeStartupOnly releases the startup flow and prepares the bridge/
                        // warm exchange without running a duplicate post-callback RefreshDevices().
                        MultiInstanceStartupGate.MarkFinalizeComplete(_platform.DriverInstanceCount, "Pre-ready RefreshDevices() completed after DevicePair callbacks and bridge/register completion.");
                        LogDebug($"[9][{_platform.DriverInstanceCount}/{_platform.DriverInstanceCount}][FINALIZE][DONE] {DriverID} Hit {_platform.DriverInstanceCount}/{_platform.DriverInstanceCount}. Pre-ready RefreshDevices() completed; awaiting remaining clients before publish.");
                        LogDebug("[9][OPEN][DONE] " + DriverID + " MAILBOX PARTNER MATRIX ready...");

                        // At this point the mailbox friend and partner matrix
                        // has been completed and startup is done.
                        // It's time to make things go live for this instance.
                        try
                        {
                            LogDebug("[10][OPEN][START] " + DriverID + " Open Devices to processing Add and Rename update ");

                            if (disposed) throw new ObjectDisposedException(nameof(GatewayTcp));
                            // Online state is always pushed in this order in this class: transport
                            // ready state, Diagnostics flag, Diagnostics status text, then
                            // SetPlatformOnline. SetPlatformOnline receives only the driver id in
                            // both online and offline paths, so it always runs after the
                            // Diagnostics flag is set.
                            DeviceTransport.HandleReadyState(DriverID, true);
                            Diagnostics.SetOnlineState(DriverID, true);
                            Diagnostics.SetStatus(DriverID, "Online");
                            _platform.SetPlatformOnline(DriverID);
                            // Requested on every successful go-live push here and again after the
                            // final publish.
                            _platform.ScheduleManagedChildLivenessAudit();
                            LogDebug("[STARTUP][READY] " + DriverID + " Gateway startup completed successfully.");
                            LogDebug("[10][OPEN][DONE] " + DriverID + " Open Devices to processing Add and Rename update ");

                            // =====================
                            // Startup Time MARK 7
                            // =====================
                            double startupElapsedTime7 = _platform.CurrentElapsedTime();
                            double actualStartTime7 = startupElapsedTime7 - startupElapsedTime6;
                            LogDebug($"[TIMING] {DriverID} TIME ELAPSED TO OPEN DEVICES UPDATE = {startupElapsedTime7} seconds.");
                            LogDebug($"[TIMING] {DriverID} ACTUAL TIME SPENT ON OPEN DEVICES UPDATE = {actualStartTime7} seconds.");
                            _startupSummedStepTime += actualStartTime7;

                            // Webhook monitor starts only after the final publish/barrier, not before.
                            LogDebug($"[10][MONITOR][CONTROLLED] {DriverID} Webhook monitor will start after final publish completes.");

                            // =====================================================================
                            // MAJOR STEP 11
                            // =====================================================================
                            LogDebug("[11][OPEN][START] " + DriverID + " Open Webhook Monitor check every 20 Seconds...");

                            LogDebug("[11][OPEN][DONE] " + DriverID + " Webhook monitor is active and checking every 20 seconds.");

                            // =====================================================================
                            // MAJOR STEP 12
                            // =====================================================================
                            LogDebug("[12][OPEN][START] " + DriverID + "STARTING DAILY SETTINGS MAINTENANCE TIMER.");

                            // This scheduled timer is the only place that should save
                            // current device state into driver.json.
                            // DO NOT call Settings.Save() from normal attribute change handlers,
                            // /info polling, offline/online reconciliation, etc.
                            ScheduleDailyMaintenance();

                            LogDebug("[12][OPEN][DONE] " + DriverID + "STARTING DAILY SETTINGS MAINTENANCE TIMER.");

                            // =====================
                            // Startup Time MARK 8
                            // =====================
                            double startupElapsedTime9 = _platform.CurrentElapsedTime();
                            double actualStartTime9 = startupElapsedTime9 - startupElapsedTime7;
                            LogDebug($"[10][{_platform.DriverInstanceCount}/{_platform.DriverInstanceCount}][TIMING] {DriverID} Readiness Complete. FINAL PUBLISH COMPLETE.");
                            LogDebug($"[10][TIMING] {DriverID} TIME ELAPSED TO PREREADY COMPLETE = {startupElapsedTime9} seconds.");
                            LogDebug($"[TIMING] {DriverID} ACTUAL TIME SPENT ON PREREADY COMPLETE = {actualStartTime9} seconds.");
                            _startupSummedStepTime += actualStartTime9;

                            // Rechecked after the go-live writes; an ObjectDisposedException here
                            // is caught by the bare catch below, which reverts the instance to
                            // offline.
                            if (disposed) throw new ObjectDisposedException(nameof(GatewayTcp));
                            startupElapsedTime9 = _platform.CurrentElapsedTime();
                            LogDebug($"[TIMING] {DriverID} TIME ELAPSED UPDATING ATTRIBUTES= {startupElapsedTime9} seconds.");
                            LogDebug($"[TIMING] {DriverID} TOTAL SUMMED STEP TIME: {_startupSummedStepTime:F2}s");
                            LogDebug($"[TIMING] {DriverID} TOTAL WALL CLOCK TIME TO PREREADY: {startupElapsedTime9:F2}s");
                        }
                        catch
                        {
                            // The bare catch takes every exception from the go-live block,
                            // ObjectDisposedException included, so disposal here is not rethrown.
                            // It reverses the online push with status Attr Init Fault and makes no
                            // coordinator phase change.
                            DeviceTransport.HandleReadyState(DriverID, false);
                            Diagnostics.SetOnlineState(DriverID, false);
                            Diagnostics.SetStatus(DriverID, "Attr Init Fault");
                            _platform.SetPlatformOnline(DriverID);
                            LogDebug("[ERROR] " + DriverID + " NET | core | attr sync failed");
                            LogDebug("[10][OPEN][FAULT] " + DriverID + " Setting webhook monitor to Retry every 20s.");
                        }
                    }
                    else
                    {
                        // If offline, fallback to retrying in 20 seconds
                        LogDebug("[9][OPEN][FAULT] " + DriverID + " Tokens already issued for Matrix Patterns...");
                        LogDebug("[9][OPEN][FAULT] " + DriverID + " Setting webhook monitor to Retry every 20s.");
                    }
                }
                catch (ObjectDisposedException)
                {
                    // Rethrown so the outer handler can rethrow it too and StartRequestAndMonitor
                    // sees the disposal.
                    LogDebug($"[WARN] {DriverID} post-attribute sequence skipped: GatewayTcp disposed");
                    throw;
                }
                catch (Exception ex)
                {
                    // Any other exception after step 6, including the attribute-failure count and
                    // startup cancellation, is logged here and StartRequest returns normally.
                    LogDebug($"[ERROR] {DriverID} Failed post-attribute sequence. The webhook monitor will retry in 20s. Error=[{ex}]");
                }
            }
            catch (ObjectDisposedException)
            {
                LogDebug($"[WARN] {DriverID} StartRequest cancelled/disposed during startup.");
                throw;
            }
            catch (Exception ex)
            {
                // Covers failures in steps 1 to 6, such as the phase move, gate registration or
                // DevicePair calls; they are logged and StartRequest returns normally.
                LogDebug($"[ERROR] {DriverID} Failed to process webhook data: {ex}");
            }
        }
        #endregion Private Method StartRequest

        /// <summary>
        /// Run through the gate's TryPublishNextAsync when this instance's turn comes. It repeats
        /// startup validation, runs the final refresh, checks the published devices, marks final
        /// publish, then advances the coordinator to ManagedDevicesRefreshed and Ready, turning a
        /// refused transition into an exception via CanMarkReady and IsReady. Only after Ready does
        /// it schedule the monitor with the quiet window and push online. Any exception marks the
        /// instance offline with PUBLISH ERROR, records Startup.Fail and is rethrown to the gate.
        /// </summary>
        internal void PublishReadyAfterMultiInstanceGate()
        {
            try
            {
                LogDebug($"[MULTI][PUBLISH][START] {DriverID}");
                if (disposed) throw new ObjectDisposedException(nameof(GatewayTcp));

                _platform.ValidateStartupDevices();
                _platform.PlatformRefreshDevicesUnsafe("MultiInstanceFinalPublish", true);
                _platform.ValidatePublishedManagedDevices();
                _platform.MarkFinalPublishCompleted();

                _platform.Startup.MoveTo(
                    StartupCoordinator.StartupPhase.ManagedDevicesRefreshed,
                    "Startup managed devices refreshed by multi-instance final publish.");

                // If the move above did not take effect, the message carries CurrentPhase, for
                // example AttributesInitialized, and the catch below fails startup.
                if (!_platform.Startup.CanMarkReady)
                {
                    throw new InvalidOperationException(
                        $"Final publish cannot mark platform online because startup did not reach ManagedDevicesRefreshed. CurrentPhase=[{_platform.Startup.CurrentPhase}]");
                }


                _platform.Startup.MoveTo(
                    StartupCoordinator.StartupPhase.Ready,
                    "Gateway startup completed successfully and platform is ready after multi-instance final publish.");

                if (!_platform.Startup.IsReady)
                {
                    throw new InvalidOperationException(
                        $"Final publish attempted Ready transition but startup is not Ready. CurrentPhase=[{_platform.Startup.CurrentPhase}]");
                }

                // Start the webhook monitor only after final publish has completed.
                // This gives the active registrar callback window time to drain
                // before monitor HTTP activity begins in multi-instance startup.
                StartWebhookMonitoringAfterFinalPublishQuietWindow();

                DeviceTransport.HandleReadyState(DriverID, true);
                Diagnostics.SetOnlineState(DriverID, true);
                Diagnostics.SetStatus(DriverID, "Online");
                _platform.SetPlatformOnline(DriverID);
                _platform.ScheduleManagedChildLivenessAudit();
                LogDebug($"[STARTUP][READY] {DriverID} Gateway startup completed successfully.");
                LogDebug($"[MULTI][PUBLISH][DONE] {DriverID}");

                LogDebug($"[10][-----|-----] {DriverID} -------------------------------------------------------->>");
                LogDebug($"[10][-----|-----] {DriverID} Driver Processes completed and at Idle....................");
                LogDebug($"[10][-----|-----] {DriverID} -------------------------------------------------------->>");
                LogDebug($"[10][TIMING] {DriverID} FINAL PUBLISH COMPLETE.");
                LogDebug($"[10][TIMING] {DriverID} TOTAL SUMMED STEP TIME: {_startupSummedStepTime:F2}s");
                LogDebug($"[10][TIMING] {DriverID} TOTAL WALL CLOCK TIME TO PREREADY: {_startupElapsedTotal:F2}s");
            }
            catch (Exception ex)
            {
                // Unlike the other offline paths, this catch leaves the transport ready state
                // untouched. The throw hands the exception to the gate, and
                // StartRequestAndMonitor's finally still runs Uninitialize.
                Diagnostics.SetOnlineState(DriverID, false);
                Diagnostics.SetStatus(DriverID, "PUBLISH ERROR");
                _platform.SetPlatformOnline(DriverID);
                _platform.Startup.Fail("Multi-instance final publish failed.", ex);
                LogDebug($"[ERROR][MULTI][PUBLISH] {DriverID} Failed final publish: {ex}");
                throw;
            }


        }

        /// <summary>
        /// Initializes attributes on every registered DeviceBase and stamps the matching
        /// RuntimeRegistry record. Null entries and non-DeviceBase devices count as skipped and
        /// never fail the call. Exceptions are counted per device, so one bad device does not stop
        /// the rest. Example: 30 devices with 27 initialized, 2 skipped and 1 throwing logs Total
        /// 30, Initialized 27, Skipped 2, Failed 1 and then throws for 1 device.
        /// </summary>
        private async Task InitializeAttributesForAllDevices()
        {
            int initialized = 0;
            int skipped = 0;
            int failed = 0;

            // Snapshot current registered devices first.
            // This prevents Dictionary enumeration crashes if anything touches the
            // registry while attributes are being initialized.
            List<IDevice> devicesSnapshot = _deviceManager.devices.Values.ToList();
            int total = devicesSnapshot.Count;

            LogDebug($"[ATTR_INIT][START] {DriverID} Initializing attributes for {total} devices.");

            foreach (IDevice device in devicesSnapshot)
            {
                try
                {
                    if (device == null)
                    {
                        skipped++;
                        continue;
                    }

                    DeviceBase baseDevice = device as DeviceBase;

                    if (baseDevice != null)
                    {
                        baseDevice.InitializeAttributes();
                        // A missing registry record is not an error: the device still counts as
                        // initialized; there is just no record to stamp.
                        if (_platform.RuntimeRegistry.TryGet(DriverID, device.Id, out RuntimeDeviceRecord record))
                        {
                            record.Device = device;
                            record.AttributesInitialized = true;
                            record.Touch("Startup baseline attributes initialized.");
                        }
                        initialized++;

                        LogDebug(
                            $"[ATTR_INIT][DONE] {DriverID} " +
                            $"Device=[{device.Name}], " +
                            $"Id=[{device.Id}], " +
                            $"Type=[{device.DeviceSubType}], " +
                            $"Attributes=[{device.Attributes.Count}]");
                    }
                    else
                    {
                        skipped++;

                        LogDebug(
                            $"[ATTR_INIT][SKIP] {DriverID} " +
                            $"Device=[{device.Name}], " +
                            $"Id=[{device.Id}] is not DeviceBase.");
                    }
                }
                catch (Exception ex)
                {
                    failed++;

                    // Marks the record as not initialized with the exception text, so the registry
                    // shows which device failed even though the loop continues.
                    if (device != null && _platform.RuntimeRegistry.TryGet(DriverID, device.Id, out RuntimeDeviceRecord failedRecord))
                    {
                        failedRecord.AttributesInitialized = false;
                        failedRecord.Touch("Startup baseline attribute initialization failed: " + ex.Message);
                    }

                    LogDebug(
                        $"[ATTR_INIT][ERROR] {DriverID} " +
                        $"Device=[{device?.Name}], Id=[{device?.Id}], " +
                        $"Error=[{ex.Message}]");
                }

                // Yield after every device.
                // This lets the Crestron QUEUE thread pump run between devices.
                await Task.Yield();
            }

            LogDebug(
                $"[ATTR_INIT][SUMMARY] {DriverID} " +
                $"Total=[{total}], " +
                $"Initialized=[{initialized}], " +
                $"Skipped=[{skipped}], " +
                $"Failed=[{failed}]");

            // Thrown only after every device has been attempted, so records stamped for the
            // successful devices remain even when the call fails.
            if (failed > 0)
            {
                throw new InvalidOperationException(
                    $"Attribute initialization failed for {failed} device(s).");
            }
        }

        // Step 10 Open Devices: start the quiet webhook monitor.
        private void StartWebhookMonitoring() =>
            StartWebhookMonitoring(0, "Default");

        /// <summary>
        /// Used by the final publish path; asks for a 90000 ms delay before the first tick.
        /// </summary>
        private void StartWebhookMonitoringAfterFinalPublishQuietWindow() =>
            StartWebhookMonitoring(PostFinalPublishMonitorDelayMs, "FinalPublishQuietWindow");

        /// <summary>
        /// Creates or recreates the repeating monitor timer. The first tick comes after the larger
        /// of the requested delay and, while the gate reports IsPostPublishQuietWindow, 90000 ms;
        /// later ticks come every 20000 ms. Example: the default overload requests 0 ms, so it
        /// fires at once outside the quiet window but still waits 90 s inside it.
        /// </summary>
        private void StartWebhookMonitoring(int requestedInitialDelayMs, string reason)
        {
            // This is now a quiet webhook monitor control, not device monitoring.
            LogDebug($"[11][-----|-----] {DriverID} -------------------------------------------------------->>");
            LogDebug($"[11][-----|-----] {DriverID} STARTING WEBHOOK MONITOR CHECK EVERY 20 SECONDS.........");
            LogDebug($"[11][-----|-----] {DriverID} MONITOR INTERVAL {MonitorInterval} MS...................");
            LogDebug($"[11][-----|-----] {DriverID} -------------------------------------------------------->>");

            int initialDelayMs = Math.Max(requestedInitialDelayMs, MultiInstanceStartupGate.IsPostPublishQuietWindow ? PostFinalPublishMonitorDelayMs : 0);
            LogDebug($"[WEBHOOK][MONITOR][START] {DriverID} Reason=[{reason}], InitialDelayMs=[{initialDelayMs}], IntervalMs=[{MonitorInterval}]");

            // Disposing the old timer does not wait for a callback that is already running; the
            // _webhookMonitorRunning guard keeps an old tick and a new one from overlapping.
            lock (_deviceLock)
            {
                if (_webhookMonitorTimer != null)
                {
                    _webhookMonitorTimer.Dispose();
                    _webhookMonitorTimer = null;
                }

                _webhookMonitorTimer = new Timer(
                    MonitorWebhookStatus,
                    null,
                    initialDelayMs,
                    MonitorInterval);
            }

            // Daily settings maintenance is also a timer. Start it here so daily maintenance
            // does not depend on whether the webhook monitor ran successfully.
            ScheduleDailyMaintenance();
        }

        /// <summary>
        /// True once EnterWebhookAuthenticationFault has run, until the flag is cleared, as at the
        /// start of StartRequest.
        /// </summary>
        public bool IsAuthenticationBlocked => _webhookAuthBlocked;

        /// <summary>
        /// Timer callback for each tick. Because it is async void, exceptions must be handled here:
        /// the outer catch logs them and the finally releases the reentrancy flag. With no
        /// registered ids it runs the recovery path: an /info probe, optional aggressive
        /// rediscovery, then a health probe that validates, retries, latches an auth fault or
        /// records a probe failure. With ids it polls each heartbeat, collapsing the instance
        /// offline if the shared target fails and pushing it online for each live device entry.
        /// </summary>
        private async void MonitorWebhookStatus(object obj)
        {
            // Returns before touching _deviceManager or _deviceTransport, which Dispose sets to
            // null.
            if (disposed) return;

            // Timer callbacks can overlap if one Health GET is slow.
            // Keep this monitor boring: one probe at a time, no log-all-device snapshots.
            if (Interlocked.CompareExchange(ref _webhookMonitorRunning, 1, 0) != 0)
            {
                return;
            }

            try
            {
                // Snapshots the non-blank keys. A null dictionary gives an empty array, which
                // sends this tick down the recovery path.
                var targetDeviceIds = _deviceManager.devices?.Keys?
                    .Where(id => !string.IsNullOrWhiteSpace(id))
                    .ToArray() ?? Array.Empty<string>();

                if (targetDeviceIds.Length == 0)
                {
                    // Step 13 does not make the driver valid by itself.  The iteration
                    // count, attribute inventory, entities/rooms, and container checks must
                    // pass first.  During retry mode we keep probing quietly here until
                    // those checks are satisfied and aggressive device discovery can succeed.
                    DeviceTransport.HandleReadyState(DriverID, false);
                    // The recovery path forces the instance offline before any probe, so it shows
                    // Probing status for as long as the registry is empty, even if it was online
                    // earlier.
                    Diagnostics.SetOnlineState(DriverID, false);
                    Diagnostics.SetStatus(DriverID, "Probing 1HOME /info");
                    _platform.SetPlatformOnline(DriverID);

                    var infoProbe = await _deviceTransport.GetGatewayInfoAsync().ConfigureAwait(false);
                    if (infoProbe.Success)
                    {
                        // A successful /info clears the backoff state and sets the timer back to
                        // 20 s intervals; Change only reschedules future ticks and does not affect
                        // this one.
                        ResetServerProbeState();
                        RestartWebhookMonitorAfterConnectionError();

                        // While the lost-state latch is set, a reachable /info is not enough. The
                        // instance stays offline with an awaiting-heartbeat status, and the tick
                        // ends without rediscovery or a health probe.
                        if (_webhookLostStateLatched)
                        {
                            _awaitingHeartbeatAfterAuthRecovery = true;
                            DeviceTransport.HandleReadyState(DriverID, false);
                            Diagnostics.SetOnlineState(DriverID, false);
                            Diagnostics.SetStatus(DriverID, "Server reachable - awaiting ACTIVE heartbeat");
                            _platform.SetPlatformOnline(DriverID);
                            LogDebug($"[DISCOVERY][AUTH_RECOVERY][INFO_OK][WAITING_HEARTBEAT] {DriverID} 1HOME /info now returns 200 OK. " +
                                     $"Webhook is probably restored, but {DriverID} will stay offline until the monitor sees ACTIVE from {_deviceTransport.WebhookPath}.");
                            return;
                        }

                        _awaitingHeartbeatAfterAuthRecovery = false;
                        LogDebug($"[DISCOVERY][STUCK] {DriverID} 1HOME /info is reachable but instance is offline. Attempting aggressive rediscovery.");

                        // Each arrived device is renamed in turn with argument 2, the instance is
                        // pushed online and a refresh is requested. A null list or zero devices
                        // counts as 0 and skips straight to the health probe; even after a
                        // successful rediscovery, control still falls through to the health probe
                        // below.
                        var arrived = await _deviceTransport.GetGeneralArrivedAllAsync().ConfigureAwait(false);
                        int arrivedCount = arrived?.devices?.Count ?? 0;

                        if (arrived?.devices != null && arrivedCount > 0)
                        {
                            _devicesSetOffline = false;
                            LogDebug($"[DISCOVERY][STUCK] {DriverID} Found {arrivedCount} devices. Bypassing Health probe and triggering rediscovery sequence.");

                            foreach (var device in arrived.devices)
                            {
                                await _platform.RenameDevice(device, 2).ConfigureAwait(false);
                            }

                            DeviceTransport.HandleReadyState(DriverID, true);
                            Diagnostics.SetOnlineState(DriverID, true);
                            Diagnostics.SetStatus(DriverID, "Online via Aggressive Discovery");
                            _platform.SetPlatformOnline(DriverID);

                            _platform.RequestRefreshDevices($"[DISCOVERY][STUCK] {DriverID} Rediscovery of stuck instance");
                            LogDebug($"[DISCOVERY][STUCK]Rediscovery complete for [{DriverID}]");
                        }
                        else
                        {
                            LogDebug($"[DISCOVERY][STUCK] {DriverID} Rediscovery found 0 devices. Resuming quiet Health probe mode.");
                            // continue to Health probe below
                        }
                    }

                    // Runs when /info failed, when rediscovery found nothing, or after
                    // rediscovery. The 750 ms delay runs before the result is examined, whatever
                    // the outcome.
                    var probe = await _deviceTransport.GetHealthAsync().ConfigureAwait(false);
                    await Task.Delay(750).ConfigureAwait(false);
                    if (probe.Success)
                    {
                        LogDebug(
                            $"[WEBHOOK][PROBE][OK] {DriverID} Health probe is OK. " +
                            $"StatusCode=[{(int)probe.StatusCode}], Reason=[{probe.ReasonPhrase}]");

                        // Health probe reached /info/check, but that alone is not enough.
                        // In POST_FIRST_ATTEMPT mode we only leave retry mode after:
                        //   iteration count matches,
                        //   attribute inventory matches,
                        //   immediate devices exist in Essentials,
                        //   and the three Essentials containers exist.
                        bool validated = ValidateConfigurationMatchesReality();
                        // Only a passing validation clears both offline latches, resets the
                        // backoff, pushes online with a UTC timestamp as status, and returns the
                        // timer to 20 s ticks.
                        if (validated)
                        {
                            // Validation-only read.
                            // Attribute init already happened in DevicePair. Do not call Health handlers,
                            // InitializeAttributes, EnsureAllUi, or AssignStartupBaselines here.
                            await ValidateInitializedAttributesAfterDevicePairAsync().ConfigureAwait(false);

                            ResetServerProbeState();
                            _webhookLostStateLatched = false;
                            _devicesSetOffline = false;

                            DeviceTransport.HandleReadyState(DriverID, true);
                            Diagnostics.SetOnlineState(DriverID, true);
                            Diagnostics.SetStatus(DriverID, DateTime.UtcNow.ToString("g"));
                            _platform.SetPlatformOnline(DriverID);

                            LogDebug(
                                $"[WEBHOOK][PROBE][OK] {DriverID} " +
                                $"StatusCode=[{(int)probe.StatusCode}], " +
                                $"Reason=[{probe.ReasonPhrase}]");

                            // Once validated, switch back to the quiet 20-second repeat timer.
                            RestartWebhookMonitorAfterConnectionError();

                            // POST_FIRST_ATTEMPT behavior:
                            // If ValidateConfigurationMatchesReality() marks the instance ready, do not keep
                            // the retry timer alive. Further rediscovery here is the
                            // repeated startup/name/tag spam source.
                            _awaitingHeartbeatAfterAuthRecovery = false;
                            return;
                        }

                        // A failed validation runs the runtime repair first, then asks for an
                        // early retry; the instance keeps the offline state set at the top of this
                        // path.
                        await RepairWebhookRuntimeBeforeRediscoveryAsync("Validation blocked").ConfigureAwait(false);

                        LogDebug(
                            $"[WEBHOOK][PROBE][VALIDATION_BLOCKED] {DriverID} " +
                            $"API is reachable, but completion checks are not valid yet. Will retry setup/validation without marking this instance fully valid.");

                        // Force one immediate validation/setup retry instead of waiting another full interval.
                        ScheduleImmediateRediscoveryRetry("Health OK but validation blocked");
                        return;
                    }

                    // Prefers the exception message, then the reason phrase, then a fixed text, so
                    // a failure with no HTTP response still logs a usable reason.
                    var reason = probe.Exception?.Message ?? probe.ReasonPhrase ?? "Unknown /info/check failure";

                    // A 401 or 403 latches the fault and pauses the timer. Any other failure goes
                    // to the backoff counter, and only the second consecutive one marks the server
                    // offline.
                    if (IsAuthenticationFailure(probe.StatusCode))
                    {
                        EnterWebhookAuthenticationFault(probe.StatusCode);
                        return;
                    }

                    RecordServerProbeFailure(reason);
                    return;
                }

                // Cleared before polling, so a shared-target failure in this pass can write
                // offline to every device again even if an earlier pass already did.
                _devicesSetOffline = false;
                bool receivedAnyHeartbeat = false;
                bool markedBridgeOnlineFromHeartbeat = false;
                int probedDeviceCount = 0;
                int offlineMarksForMissingHeartbeat = 0;

                foreach (var deviceId in targetDeviceIds)
                {
                    try
                    {
                        probedDeviceCount++;

                        // Keep quiet-by-default, but allow targeted flow debugging.
                        bool sharedTarget = IsSharedHeartbeatTarget(deviceId);
                        if (sharedTarget ||
                            !_devicesSetOffline)
                        {
                            LogDebug($"[FLOW][DEVICE_POLL][START] {DriverID} " +
                                     $"DeviceId=[{deviceId}], " +
                                     $"Shared=[{sharedTarget}], " +
                                     $"DevicesSetOffline=[{_devicesSetOffline}]");
                        }

                        // Each id is rechecked against the live dictionary because a key in the
                        // snapshot may have been removed since the tick began.
                        if (!_deviceManager.devices.TryGetValue(deviceId, out var entryDevice))
                        {
                            LogDebug($"[WEBHOOK][DEBUG] {DriverID} " +
                                     $"DeviceId not found in DeviceManager: {deviceId}");
                            continue;
                        }

                        // Ids are awaited one at a time, so a tick with many devices takes the sum
                        // of their response times, and the reentrancy flag suppresses the ticks
                        // that fall due meanwhile.
                        var log = await _deviceTransport.GetGeneralHeartbeatAsync(deviceId);

                        if (log == null)
                        {
                            // A null here may be either:
                            //   1. Gateway-level shared-instance fault, or
                            //   2. Device-level heartbeat read failure.
                            //
                            // Only collapse ALL devices offline when this is really a shared
                            // gateway-instance problem.
                            bool isSharedGatewayTarget =
                                IsSharedHeartbeatTarget(deviceId);

                            bool gatewayInstanceLooksFaulted =
                                isSharedGatewayTarget;

                            // For the shared target, a null result writes false through
                            // UpdateAttribute(64512, 61443, ...) on every managed device, sets the
                            // lost-state and awaiting-heartbeat latches, and breaks out of the id
                            // loop, so no later id can bring the instance online in this tick.
                            if (gatewayInstanceLooksFaulted)
                            {
                                // If the shared gateway-instance heartbeat target
                                // cannot be read, immediately put this entire gateway
                                // instance offline. This avoids stale per-device timeout
                                // behavior causing one failed instance to look alive for
                                // too long.
                                LogDebug(
                                    $"[ERROR] {DriverID} " +
                                    $"ALL DEVICES REPORTING OFFLINE");

                                foreach (var devId in _deviceManager.devices.Keys)
                                {
                                    var dev = _deviceManager.devices[devId];

                                    dev.UpdateAttribute(
                                        64512,
                                        61443,
                                        false);

                                    offlineMarksForMissingHeartbeat++;

                                    LogDebug(
                                        $"[{dev.Name}][OFFLINE]" +
                                        $"[BecauseInstanceHandlerDown]");
                                }

                                _devicesSetOffline = true;
                                _webhookLostStateLatched = _awaitingHeartbeatAfterAuthRecovery = true;
                                break;
                            }

                            // Device-level heartbeat null: do not mark this device or
                            // the whole instance offline here.
                            offlineMarksForMissingHeartbeat++;
                            // For any other id, null only raises the counter and moves on; that
                            // device's attributes are not written.
                            LogDebug($"[WEBHOOK][DEBUG] {DriverID} Heartbeat returned null for {deviceId}, treating as offline.");
                            continue;
                        }

                        // The response must hold a devices entry that is exactly a List of
                        // string-keyed dictionaries. A missing key or any other collection type
                        // takes the same shared-versus-device branch as a null response.
                        if (!log.ContainsKey("devices") ||
                            !(log["devices"] is List<Dictionary<string, object>> devices))
                        {
                            // Same rule as null heartbeat:
                            // If this is the shared gateway target, treat as faulted instance
                            // and collapse. Otherwise only leave this device alone/offline.
                            bool isSharedGatewayTarget =
                                IsSharedHeartbeatTarget(deviceId);

                            bool gatewayInstanceLooksFaulted =
                                isSharedGatewayTarget;

                            if (gatewayInstanceLooksFaulted)
                            {
                                LogDebug(
                                    $"[ERROR] {DriverID} " +
                                    $"ALL DEVICES REPORTING OFFLINE");

                                foreach (var devId in _deviceManager.devices.Keys)
                                {
                                    var dev = _deviceManager.devices[devId];

                                    dev.UpdateAttribute(
                                        64512,
                                        61443,
                                        false);

                                    offlineMarksForMissingHeartbeat++;

                                    LogDebug(
                                        $"[{dev.Name}][OFFLINE]" +
                                        $"[BecauseInstanceHandlerDown]");
                                }

                                _devicesSetOffline = true;
                                _webhookLostStateLatched = _awaitingHeartbeatAfterAuthRecovery = true;
                                break;
                            }

                            // Device heartbeat response malformed or no longer owned here.
                            // Do not poison the whole instance.
                            offlineMarksForMissingHeartbeat++;
                            LogDebug($"[WEBHOOK][DEBUG] {DriverID} Device '{deviceId}' not returned in heartbeat response.");
                            continue;
                        }

                        // The id was found at the top of this iteration, so this only skips a
                        // shared target removed from the manager during the heartbeat await.
                        if (sharedTarget)
                        {
                            if (!_deviceManager.devices.ContainsKey(deviceId))
                            {
                                LogDebug($"[WEBHOOK][DEBUG] " +
                                         $"Shared target returned by /info, but not owned by this instance: {deviceId}");
                                continue;
                            }

                        }

                        // The first qualifying entry sets receivedAnyHeartbeat, pushes the
                        // instance online with a local time-zone timestamp as status, completes
                        // authentication recovery and breaks out of this entry loop. The outer id
                        // loop keeps going, so each id that returns a qualifying entry repeats the
                        // online push.
                        foreach (var device in devices)
                        {
                            // Key presence counts, not value: an entry holding chime_toggle, or
                            // any live key, qualifies even when live is false, for example an
                            // entry of live false.
                            bool chimeTogglePresent =
                                device.ContainsKey("chime_toggle");

                            bool livePresent =
                                device.ContainsKey("live");

                            // Chime devices sometimes do NOT include a normal
                            // "live" payload. The proof of life is the
                            // "chime_toggle" field.
                            if (chimeTogglePresent)
                            {
                                LogDebug($"[WEBHOOK][DEBUG] " +
                                         $"Device includes chime_toggle, top-level live={(livePresent ? device["live"].ToString() : "missing")}, treating as present.");
                            }
                            // The shared gateway instance target can respond
                            // without a live field; it only proves that the
                            // shared webhook plugin is reachable.
                            else if (!livePresent)
                            {
                                if (IsSharedHeartbeatTarget(deviceId))
                                {
                                    // Writes live true into the response entry itself, so later
                                    // reads of this dictionary see the injected value.
                                    device["live"] = true;
                                    LogDebug($"[WEBHOOK][DEBUG] " +
                                             $"Shared gateway instance target responded without live field, treating as heartbeat response for {deviceId}.");
                                }
                                else
                                {
                                    LogDebug($"[WEBHOOK][DEBUG] " +
                                             $"Device reports missing 'live' field: {deviceId}");
                                    continue;
                                }
                            }

                            receivedAnyHeartbeat = true;

                            if (!sharedTarget)
                            {
                                LogDebug($"[FLOW][DEVICE_POLL][DIRECT_DEVICE_HEARTBEAT_RESPONDED] {DriverID} " +
                                         $"DeviceId=[{deviceId}] returned device heartbeat; marking local online after /60 webhook check.");
                            }

                            DeviceTransport.HandleReadyState(DriverID, true);
                            Diagnostics.SetOnlineState(DriverID, true);
                            var timeoutExt = Ext.NowWithTimeZone();
                            Diagnostics.SetStatus(DriverID, timeoutExt.ToString("g"));
                            _platform.SetPlatformOnline(DriverID);
                            await CompleteAuthenticationRecoveryAsync().ConfigureAwait(false);

                            break;

                        }
                    }
                    catch (Exception ex)
                    {
                        LogDebug($"[WEBHOOK][DEBUG] {DriverID} Error checking heartbeat for {deviceId}: {ex}");
                    }
                }

                if (receivedAnyHeartbeat &&
                    !markedBridgeOnlineFromHeartbeat)
                {
                    LogDebug($"[FLOW][DEVICE_POLL][SUMMARY_NO_BRIDGE_ONLINE] {DriverID} Device/shared heartbeats responded, but no device marked bridge online yet; keeping bridge governed by webhook/API presence.");
                }

                // A pass with no qualifying entry leaves the online state as it was; within this
                // loop only a shared-target collapse moves the instance offline.
                if (!receivedAnyHeartbeat)
                {
                    // No valid heartbeat: do not let a failed heartbeat override
                    // webhook-owned online/offline state.
                    LogDebug($"[WEBHOOK][DEBUG] " +
                             $"No valid heartbeat found for {DriverID}; not using heartbeat failure to override webhook-owned state.");
                }

                if (receivedAnyHeartbeat && !markedBridgeOnlineFromHeartbeat)
                {
                    LogDebug($"[WEBHOOK][DEBUG] " +
                             $"Heartbeat received for {DriverID}; bridge online state is controlled by /60 webhook ownership, not heartbeat.");
                }
            }
            catch (Exception ex)
            {
                LogDebug($"[WEBHOOK][DEBUG] {DriverID} Error in MonitorWebhookStatus: {ex}");
            }
            finally
            {
                // Released in finally, so an exception or early return anywhere above, including
                // the auth-fault return, never leaves later ticks locked out.
                Interlocked.Exchange(ref _webhookMonitorRunning, 0);
            }
        }

        /// <summary>
        /// After a reset the next failure starts the backoff at 20 s again, and two failures in a
        /// row are again needed before the server is marked offline.
        /// </summary>
        private void ResetServerProbeState()
        {
            _serverProbeFailureCount = 0;
            _nextServerProbeUtc = DateTime.MinValue;
        }

        /// <summary>
        /// Worked run: the first failure sets count 1 and a 20 s deadline and returns, because 1 is
        /// below the threshold of 2; the second sets count 2 and a 40 s deadline and calls
        /// MarkServerOfflineOnce; the sixth uses index min(5, 4) = 4, giving 300 s.
        /// </summary>
        private void RecordServerProbeFailure(string reason)
        {
            _serverProbeFailureCount++;

            int backoffIndex = Math.Min(_serverProbeFailureCount - 1, ServerProbeBackoffSeconds.Length - 1);
            int backoffSeconds = ServerProbeBackoffSeconds[backoffIndex];
            _nextServerProbeUtc = DateTime.UtcNow.AddSeconds(backoffSeconds);

            Diagnostics.SetStatus(DriverID, "Server Probe Failed");

            LogDebug(
                $"[WEBHOOK][PROBE][FAILED] {DriverID} " +
                $"FailureCount=[{_serverProbeFailureCount}], " +
                $"OfflineThreshold=[{ServerProbeFailuresBeforeOffline}], " +
                $"BackoffSeconds=[{backoffSeconds}], " +
                $"Reason=[{reason}]");

            if (_serverProbeFailureCount < ServerProbeFailuresBeforeOffline)
            {
                return;
            }

            MarkServerOfflineOnce(reason);
        }

        /// <summary>
        /// Only the first call while unlatched pushes the offline state and logs; later calls skip
        /// that block but still reach SetInstanceDevicesOfflineOnce, which has its own guard in
        /// _devicesSetOffline.
        /// </summary>
        private void MarkServerOfflineOnce(string reason)
        {
            if (!_webhookLostStateLatched)
            {
                _webhookLostStateLatched = true;
                DeviceTransport.HandleReadyState(DriverID, false);
                Diagnostics.SetOnlineState(DriverID, false);
                Diagnostics.SetStatus(DriverID, "Server Unreachable");
                _platform.SetPlatformOnline(DriverID);

                LogDebug(
                    $"[WEBHOOK][SERVER_OFFLINE] {DriverID} " +
                    $"Confirmed after [{_serverProbeFailureCount}] failed /info probes. " +
                    $"Reason=[{reason}]");
            }

            SetInstanceDevicesOfflineOnce(reason);
        }

        /// <summary>
        /// Delays until the next local midnight from DateTime.Now: at 21:30 the delay is 2.5 hours,
        /// and at exactly 00:00 it is a full 24 hours. The period is Timeout.Infinite, so the timer
        /// fires once and the callback re-arms it. Step 12 and StartWebhookMonitoring both call
        /// this, and replacing the timer under _deviceLock leaves one pending run.
        /// </summary>
        private void ScheduleDailyMaintenance()
        {
            try
            {
                // Compute the time until next maintenance (e.g., midnight)
                var now = DateTime.Now;
                var nextMaintenance = now.Date.AddDays(1); // Next midnight
                var delay = nextMaintenance - now;
                LogDebug($"[12][-----|-----] {DriverID} -------------------------------------------------------->>");
                LogDebug($"[12][-----|-----] {DriverID} STARTING DAILY SETTINGS MAINTENANCE TIMER.........");
                LogDebug($"[12][-----|-----] {DriverID} Next settings-maintenance run at {nextMaintenance} (in {delay.TotalHours:F2} hours)");
                LogDebug($"[12][-----|-----] {DriverID} -------------------------------------------------------->>");

                lock (_deviceLock)
                {
                    // Cancel previous timer if exists
                    if (_dailyMaintenanceTimer != null)
                    {
                        _dailyMaintenanceTimer.Dispose();
                        _dailyMaintenanceTimer = null;
                    }

                    // Set up timer for next maintenance
                    _dailyMaintenanceTimer = new Timer(
                        DailyMaintenanceCallback,
                        null,
                        (long)delay.TotalMilliseconds,
                        Timeout.Infinite // Only run once, will schedule next after each run
                    );
                }
            }
            catch (Exception ex)
            {
                LogDebug($"[ERROR] {DriverID} Failed to schedule daily settings maintenance: {ex.Message}");
            }
        }

        /// <summary>
        /// Runs on a timer thread. The save request and the reschedule share one try block, so an
        /// exception from ScheduleSave skips the reschedule here and is only logged.
        /// </summary>
        private void DailyMaintenanceCallback(object obj)
        {
            try
            {
                LogDebug($"[NOTICE] {DriverID} Running scheduled daily settings maintenance...");


                // Save current driver settings to file
                Settings.ScheduleSave();

                // Schedule the next maintenance run
                ScheduleDailyMaintenance();
            }
            catch (Exception ex)
            {
                LogDebug($"[ERROR] {DriverID} Exception in daily settings maintenance: {ex.Message}");
            }
        }

        #region Gateway Lost State

        /// <summary>
        /// Marks every device managed by this gateway instance offline.
        ///
        /// Used only when the currently active/owning gateway instance cannot be
        /// reached or can no longer prove that its coordinator is alive.
        ///
        /// This is intentionally destructive for local state because a lost
        /// coordinator means this gateway instance cannot be trusted as alive.
        /// </summary>
        private void SetInstanceDevicesOfflineOnce(string reason)
        {
            // After one mass write, repeat calls return at once until some path clears
            // _devicesSetOffline.
            if (_devicesSetOffline)
                return;

            LogDebug(
                $"[WEBHOOK][OFFLINE] {DriverID} " +
                $"Setting this instance's devices offline. Reason=[{reason}]");

            if (_deviceManager?.devices != null)
            {
                // Iterates a ToList copy so changes to the dictionary during the writes cannot
                // break enumeration, and catches per device so one failing UpdateAttribute does
                // not stop the rest. The flag is set even if some writes failed.
                foreach (var kvp in _deviceManager.devices.ToList())
                {
                    var device = kvp.Value;

                    try
                    {
                        device.UpdateAttribute(
                            64512,
                            61443,
                            false
                        );
                    }
                    catch (Exception ex)
                    {
                        LogDebug(
                            $"[WEBHOOK][OFFLINE][ERROR] {DriverID} " +
                            $"DeviceId=[{device?.Id}], Error=[{ex.Message}]");
                    }
                }
            }

            _devicesSetOffline = true;
        }
        #endregion Gateway Lost State End Code Block Break

        /// <summary>
        /// Handed to the transport in the constructor and called with the status and operation name
        /// of a command response. Non-auth statuses are ignored, and a repeat 401 or 403 while
        /// latched only logs, so the offline writes and timer pause happen once per latch.
        /// </summary>
        private void HandleCommandAuthenticationFault(HttpStatusCode statusCode, string operation)
        {
            if (!IsAuthenticationFailure(statusCode))
                return;

            if (_webhookAuthBlocked)
            {
                LogDebug(
                    $"[AUTH][COMMAND][FAULT][ALREADY_LATCHED] {DriverID} " +
                    $"Operation=[{operation}], " +
                    $"Status=[{(int)statusCode} {statusCode}]");
                return;
            }

            LogDebug(
                $"[AUTH][COMMAND][FAULT] {DriverID} " +
                $"Operation=[{operation}], " +
                $"Status=[{(int)statusCode} {statusCode}]. " +
                $"Latching authentication fault from command response.");

            EnterWebhookAuthenticationFault(statusCode);
        }

        /// <summary>
        /// Latches the fault from either the monitor or a command: records status and time, sets
        /// lost-state, pushes offline, writes offline to devices once, and pauses the monitor timer
        /// with Change rather than Dispose. Keeping the timer object lets
        /// RestartWebhookMonitorAfterConnectionError resume it, and a tick already running is not
        /// cancelled.
        /// </summary>
        private void EnterWebhookAuthenticationFault(HttpStatusCode statusCode)
        {
            _webhookAuthBlocked = true;
            _webhookAuthStatus = statusCode;
            _webhookAuthFaultUtc = DateTime.UtcNow;

            _webhookLostStateLatched = true;
            DeviceTransport.HandleReadyState(DriverID, false);

            Diagnostics.SetOnlineState(DriverID, false);
            Diagnostics.SetStatus(DriverID, "Authentication Error - Check 1HOME token");
            _platform.SetPlatformOnline(DriverID);

            SetInstanceDevicesOfflineOnce($"HTTP {(int)statusCode} {statusCode}");

            // Stop the webhook monitor retries immediately.
            // Authentication failures are deterministic: retrying with the same token
            // only burns ports and can trigger API thrashing. The operator must fix
            // Host / Port / Token in connection-props.json.
            lock (_deviceLock)
            {
                if (_webhookMonitorTimer != null)
                {
                    _webhookMonitorTimer.Change(Timeout.Infinite, Timeout.Infinite);
                }
            }

            LogDebug(
                $"[AUTH][FAULT][LATCHED] {DriverID} " +
                $"Status=[{(int)statusCode} {statusCode}]. " +
                $"Automatic webhook retries stopped. Waiting for Host/Port/Token configuration change.");
        }
        /// <summary>
        /// Blank or whitespace tokens are ignored. Devices are refreshed before the fault state is
        /// sampled, so wasLatched reflects the state just before the token changes. The token goes
        /// to Common, Diagnostics, Settings and the transport; with no latched fault the method
        /// stops there and the next regular tick validates it.
        /// </summary>
        public async Task ApplyAuthenticationTokenAsync(string token)
        {
            if (string.IsNullOrWhiteSpace(token))
            {
                LogDebug($"[AUTH][CONFIG][IGNORE] {DriverID} Received blank authentication token.");
                return;
            }

            await _platform.RefreshDevices().ConfigureAwait(false);
            bool wasLatched = _webhookAuthBlocked || _webhookLostStateLatched;
            Common.Token = token;
            Diagnostics.SetConnectionToken(DriverID, token);
            Settings.SetConnectionToken(DriverID, token);
            _deviceTransport.UpdateAuthenticationToken(token);

            LogDebug($"[AUTH][CONFIG][APPLY] {DriverID} Token changed. Tokens are not logged.");

            if (!wasLatched)
            {
                LogDebug($"[AUTH][CONFIG][RETRY_NOW] {DriverID} No latched authentication fault. Skipping immediate /info retry; normal 20-second monitor will validate the new token.");
                return;
            }

            // One immediate /info retry decides the outcome. Success keeps the instance offline
            // awaiting a heartbeat but clears the backoff and the mass-offline flag and resumes 20
            // s ticks. A 401 or 403 re-latches and pauses the timer again. Any other result, such
            // as a 503, also waits for a heartbeat and resumes ticks.
            var retry = await _deviceTransport.GetGeneralInfo();
            if (retry.Success)
            {
                LogDebug($"[AUTH][RECOVER][HTTP_OK_WAITING_HEARTBEAT] {DriverID} Updated token returned 200 OK after authentication fault. Webhook routing behavior can lag, so this instance is staying offline until the monitor sees an active heartbeat.");
                DeviceTransport.HandleReadyState(DriverID, false);
                Diagnostics.SetOnlineState(DriverID, false);
                Diagnostics.SetStatus(DriverID, "Server reachable - awaiting heartbeat");
                _platform.SetPlatformOnline(DriverID);

                ResetServerProbeState();
                // Clearing the once-guard lets a later outage write offline to every device again
                // instead of returning early.
                _devicesSetOffline = false;
                _awaitingHeartbeatAfterAuthRecovery = true;
                RestartWebhookMonitorAfterConnectionError();
                return;
            }

            if (IsAuthenticationFailure(retry.StatusCode))
            {
                LogDebug($"[AUTH][STILL_FAULTED] {DriverID} Updated token still rejected. HTTP=[{(int)retry.StatusCode} {retry.StatusCode}]");
                EnterWebhookAuthenticationFault(retry.StatusCode);
                return;
            }

            LogDebug($"[AUTH][RETRY][UNKNOWN] {DriverID} Updated token retry returned non-auth result. HTTP=[{(int)retry.StatusCode} {retry.StatusCode}] Reason=[{retry.Exception?.Message ?? retry.ReasonPhrase ?? "Unknown"}]");
            _awaitingHeartbeatAfterAuthRecovery = true;
            RestartWebhookMonitorAfterConnectionError();
        }
        /// <summary>
        /// Resumes an existing timer, including one paused by an authentication fault, with its
        /// first tick 20 s from now. With no timer it calls StartWebhookMonitoring, which takes
        /// _deviceLock again; a C# lock is reentrant on the same thread, so the nested acquisition
        /// does not block. That path may apply the 90 s quiet-window delay and also re-arms daily
        /// maintenance.
        /// </summary>
        private void RestartWebhookMonitorAfterConnectionError()
        {
            lock (_deviceLock)
            {
                if (_webhookMonitorTimer != null)
                {
                    _webhookMonitorTimer.Change(
                        MonitorInterval,
                        MonitorInterval
                    );
                }
                else
                {
                    StartWebhookMonitoring();
                }
            }
        }
        #region Dispose Method

        /// <summary>
        /// Suppressing finalization after a full dispose stops the finalizer from running
        /// Dispose(false) later.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// The disposed flag makes this idempotent, and it is set before anything is released so
        /// startup checks and monitor ticks see it. The startup token is cancelled on both the
        /// explicit and finalizer paths, while timers and transport are released only when
        /// disposing is true. Each timer is stopped with Change before Dispose, and a failing
        /// Change is ignored so disposal continues. The manager reference is dropped, not disposed.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposed) return;
            disposed = true;

            _startupCancellation.Cancel();

            if (disposing)
            {
                lock (_deviceLock)
                {
                    if (_webhookMonitorTimer != null)
                    {
                        try { _webhookMonitorTimer.Change(Timeout.Infinite, Timeout.Infinite); } catch { }
                        _webhookMonitorTimer.Dispose();
                        _webhookMonitorTimer = null;
                        MyLogger.LogDebug("DISPOSE", $"[1] {DriverID} Webhook monitor timer disposed.");
                    }

                    if (_dailyMaintenanceTimer != null)
                    {
                        try { _dailyMaintenanceTimer.Change(Timeout.Infinite, Timeout.Infinite); } catch { }
                        _dailyMaintenanceTimer.Dispose();
                        _dailyMaintenanceTimer = null;
                        MyLogger.LogDebug("DISPOSE", $"[4] {DriverID} Daily settings-maintenance timer disposed.");
                    }
                }

                // Dispose transport
                if (_deviceTransport != null)
                {
                    _deviceTransport.Dispose();
                    _deviceTransport = null;
                    MyLogger.LogDebug("DISPOSE", $"[3] {DriverID} Device transport disposed.");
                }

                // Don't dispose DeviceManager here, TCP connection owns it
                _deviceManager = null;
            }

            // Don't set _platform to null, TCP connection owns it
        }

        /// <summary>
        /// The finalizer path only sets the flag and cancels the startup token; it does not touch
        /// the timers or the transport.
        /// </summary>
        ~GatewayTcp() => Dispose(false);

        #endregion
    }
}
