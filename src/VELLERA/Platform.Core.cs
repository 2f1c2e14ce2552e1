/*
 * Root driver entity for one gateway connection, one per driver id, registered in a static map so
 * other code can find it by id. Construction loads saved settings, acquires the license and, when
 * a Host/Port/Token configuration is saved, starts a GatewayTcp. Later starts run one at a time on
 * a continuation chain, and a generation counter lets only the newest one install its gateway.
 * Devices reported by the gateway are published as managed children; each has metadata, a
 * published entity and a runtime registry record, changed together under one lock. Installer
 * configuration for the root and for configurable children goes through
 * PlatformConfigurationController, which calls back into this class. One-shot timers drive
 * container replay, a liveness audit and a static root-configuration prune.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;
using Definitions;
using PririVio.Licensing;

using CONFIGURATIONITEMID = Definitions.Definitions.ConfigurationItemIds;

namespace VELLERA
{
    public partial class Platform : ReflectedAttributeDriverEntity
    {
        // Chosen once; named in the README.
        public const string RootControllerId = "Platform";
        public const string DriverVersion = "1.0.0";
        private const string LicensePackageCode = "VELLERA";
        private const string LicensePackageName = "VELLERA 1HOME Gateway";
        private const int LicenseWebPort = 41730;
        private const string ManagedDeviceManufacturer = "TIG";
        /// <summary>
        /// Two minutes between a ScheduleManagedChildLivenessAudit call and the audit itself.
        /// </summary>
        private const int LivenessAuditDelayMs = 120000;
        /// <summary>
        /// 30 seconds; a new reconciliation request within this window restarts the wait.
        /// </summary>
        private const int RootReconciliationDelayMs = 30000;

        /// <summary>
        /// One entry per driver id; a second Platform built with the same id replaces the first
        /// entry.
        /// </summary>
        private static readonly ConcurrentDictionary<string, Platform> Instances =
            new ConcurrentDictionary<string, Platform>(StringComparer.Ordinal);
        /// <summary>
        /// Guards the static reconciliation timer, which every instance shares.
        /// </summary>
        private static readonly object ReconciliationSync = new object();
        private static Timer _rootReconciliationTimer;

        private readonly string _driverId;
        private readonly StartupCoordinator _startup;
        private readonly RuntimeDeviceRegistry _runtimeRegistry;
        /// <summary>
        /// Metadata per controller id, matched case-insensitively. AddDevice and RemoveDevice
        /// change this map and _publishedManagedDevices together under _managedDevicesLock.
        /// </summary>
        private readonly IDictionary<string, PlatformManagedDevice> _managedDevices =
            new Dictionary<string, PlatformManagedDevice>(StringComparer.OrdinalIgnoreCase);
        private readonly object _managedDevicesLock = new object();
        private readonly IDictionary<string, ConfigurableDriverEntity> _publishedManagedDevices =
            new Dictionary<string, ConfigurableDriverEntity>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Set first in Dispose. The gateway start path and the timer callbacks check it, so work
        /// arriving after disposal returns early.
        /// </summary>
        private volatile bool _pririVioDisposed;

        private readonly PlatformConfigurationController _configurationController;
        private readonly System.Diagnostics.Stopwatch _uptime = System.Diagnostics.Stopwatch.StartNew();
        /// <summary>
        /// Guards _gateway, _gatewayGeneration, _gatewayStart and the bridging and liveness timers.
        /// </summary>
        private readonly object _gatewayLock = new object();
        private GatewayTcp _gateway;
        /// <summary>
        /// Raised by each StartGateway and by Dispose. A queued RunGateway whose number is no
        /// longer current does nothing, so only the newest request installs a gateway.
        /// </summary>
        private int _gatewayGeneration;
        /// <summary>
        /// Tail of the start chain; each start is appended here, so starts run in order.
        /// </summary>
        private Task _gatewayStart = Task.CompletedTask;
        private PririVioLicenseRuntime _license;
        private Timer _bridgingTimer;
        private Timer _livenessAuditTimer;
        private volatile bool _finalPublishCompleted;
        /// <summary>
        /// -1 means nothing has been reported yet, so the first SetPlatformOnline always raises
        /// StatusChanged; after that the value is 0 or 1.
        /// </summary>
        private int _reportedOnline = -1;

        /// <summary>
        /// The startup coordinator exists before any phase is recorded. A licensing failure is
        /// tolerated. The gateway starts here only when a saved configuration exists; otherwise
        /// ApplyRootConfiguration starts it later.
        /// </summary>
        public Platform(string driverId, DriverControllerCreationArgs args, DriverImplementationResources resources)
            : base(RootControllerId)
        {
            if (string.IsNullOrWhiteSpace(driverId)) throw new ArgumentNullException(nameof(driverId));
            _driverId = driverId;
            Instances[driverId] = this;
            _startup = new StartupCoordinator(driverId);
            _runtimeRegistry = new RuntimeDeviceRegistry();
            _configurationController = new PlatformConfigurationController(RootControllerId,
                GetRootItems, ApplyRootConfiguration, GetRootStatus);
            LogDebug("[PLATFORM][CREATE] DriverId=[" + driverId + "], Version=[" + DriverVersion + "], Instances=[" + DriverInstanceCount + "]");

            Settings.SetCurrentDriverVersion(driverId, DriverVersion);
            Settings.LoadForRootSafely(driverId);
            _startup.MoveTo(StartupCoordinator.StartupPhase.SettingsLoaded, "Settings loaded.");

            try
            {
                _license = PririVioLicenseRuntime.Acquire(LicensePackageCode, LicensePackageName, DriverVersion, LicenseWebPort,
                    message => LogDebug("[LICENSE] " + driverId + " " + message));
                LogDebug("[LICENSE][READY] " + driverId + " CanRun=[" + _license.CanRun + "], Url=[" + _license.WebUrl + "]");
            }
            catch (Exception ex)
            {
                // With no license object, LicenseAllowsRuntimeInternal reports false.
                _license = null;
                LogDebug("[LICENSE][ERROR] " + driverId + " Licensing could not start; the driver runs unlicensed and device commands stay blocked. Error=[" + ex.Message + "]");
            }

            if (Settings.HasDatabaseConfig(driverId))
            {
                _startup.MoveTo(StartupCoordinator.StartupPhase.RootConfigured, "Saved gateway configuration found.");
                StartGateway("Startup");
            }
            else
            {
                LogDebug("[ROOT-CONFIG][REQUIRED] " + driverId + " No saved gateway configuration. Waiting for Host/Port/Token.");
            }
        }

        public static Platform GetInstance(string driverId)
        {
            Platform platform;
            // A null id returns null and doesn't throw from the dictionary.
            return driverId != null && Instances.TryGetValue(driverId, out platform) ? platform : null;
        }

        public static void LogDebug(string message)
        {
            MyLogger.LogDebug("Platform", message);
        }

        public IDriverConfigurationController ConfigurationController { get { return _configurationController; } }
        public StartupCoordinator Startup { get { return _startup; } }
        public RuntimeDeviceRegistry RuntimeRegistry { get { return _runtimeRegistry; } }
        public int DriverInstanceCount { get { return Instances.Count; } }
        /// <summary>
        /// True only when licensing started and reports CanRun.
        /// </summary>
        internal bool LicenseAllowsRuntimeInternal { get { return _license != null && _license.CanRun; } }

        public string GetDriverId()
        {
            return _driverId;
        }

        public double CurrentElapsedTime()
        {
            return _uptime.Elapsed.TotalSeconds;
        }

        #region Gateway

        private void StartGateway(string reason)
        {
            // Without a saved configuration there is nothing to connect to, so no start is queued.
            if (Settings.GetDatabaseConfig(_driverId) == null) return;
            lock (_gatewayLock)
            {
                if (_pririVioDisposed) return;
                // The number is taken under the lock, before queueing, so a later request always
                // gets a higher one.
                int generation = ++_gatewayGeneration;
                // GatewayTcp pairs the devices inside its constructor: keep that off the caller's thread, and run one
                // start at a time, so that a start in flight can't fail the startup of the one that replaces it.
                _gatewayStart = _gatewayStart.ContinueWith(previous => RunGateway(generation, reason), TaskScheduler.Default);
            }
        }

        private void RunGateway(int generation, string reason)
        {
            // Reads the configuration at run time, so a start queued earlier uses the latest saved
            // values.
            var config = Settings.GetDatabaseConfig(_driverId);
            lock (_gatewayLock)
            {
                // Stops when disposed, when superseded by a newer request, or when the
                // configuration has been removed. Otherwise the old gateway is disposed before the
                // new one is built.
                if (_pririVioDisposed || generation != _gatewayGeneration || config == null) return;
                if (_gateway != null) _gateway.Dispose();
                _gateway = null;
            }
            // A previous attempt that reached TransportStarted, or failed, is reset first so the
            // phases can be walked again.
            if (_startup.HasReached(StartupCoordinator.StartupPhase.TransportStarted) || _startup.HasFailed) _startup.ResetForNewAttempt(reason);
            _startup.MoveTo(StartupCoordinator.StartupPhase.TransportStarted, "Starting GatewayTcp. Reason=" + reason);
            try
            {
                // Built outside _gatewayLock, so StartGateway, ApplyRootConfiguration and Dispose
                // are not blocked while the constructor runs.
                var gateway = new GatewayTcp(config.Value.Host, config.Value.Port, config.Value.Token, this);
                lock (_gatewayLock)
                {
                    // Checked again after construction: if Dispose or a newer start ran meanwhile,
                    // the new gateway is disposed and not installed.
                    if (_pririVioDisposed || generation != _gatewayGeneration) gateway.Dispose();
                    else _gateway = gateway;
                }
            }
            catch (Exception ex)
            {
                // A constructor failure is only logged; _gateway stays null and the startup
                // coordinator is not marked failed here.
                LogDebug("[GATEWAY][ERROR] " + _driverId + " GatewayTcp start failed. Reason=[" + reason + "], Error=[" + ex + "]");
            }
        }

        /// <summary>
        /// Runs the pairing requests synchronously, blocking the calling thread, in a fixed order:
        /// info and rooms, then the device list, then the webhook registration, each step moving
        /// the startup phase forward. Any exception stops the sequence, marks the instance offline
        /// and fails startup.
        /// </summary>
        public void DevicePairComplete(string driverId)
        {
            try
            {
                DeviceTransport transport = DeviceTransport.GetInstance(driverId);
                if (transport == null) throw new InvalidOperationException("No DeviceTransport for DriverId " + driverId + ".");
                transport.FetchRequest("InfoGET").GetAwaiter().GetResult();
                transport.FetchRequest("RoomsGET").GetAwaiter().GetResult();
                _startup.MoveTo(StartupCoordinator.StartupPhase.JsonFetched, "Gateway info and rooms fetched.");
                transport.FetchRequest("DeviceGET").GetAwaiter().GetResult();
                _startup.MoveTo(StartupCoordinator.StartupPhase.DevicesBuilt, "Devices built from the gateway device list.");
                // Recorded right after the device list, with no separate step between.
                _startup.MoveTo(StartupCoordinator.StartupPhase.NormalSubcontrollersFlushed, "Managed children published.");
                transport.FetchRequest("RegisterHook").GetAwaiter().GetResult();
                Diagnostics.SetOnlineState(driverId, true);
                Diagnostics.SetStatus(driverId, "Devices paired");
                LogDebug("[PAIR][DONE] " + driverId + " Children=[" + _publishedManagedDevices.Count + "]");
            }
            catch (Exception ex)
            {
                Diagnostics.SetOnlineState(driverId, false);
                Diagnostics.SetStatus(driverId, "Device pairing failed");
                _startup.Fail("Device pairing failed.", ex);
                LogDebug("[PAIR][ERROR] " + driverId + " Error=[" + ex + "]");
            }
            // Outside the try, so status is reported after success and after failure alike.
            SetPlatformOnline(driverId);
        }

        // Replays the stored container levels (shade groups) once attributes are initialized.
        public void SetupBridgingWithDelay(int delayMs)
        {
            // One-shot timer; a new call disposes the pending one, so only the latest delay
            // counts.
            lock (_gatewayLock)
            {
                if (_bridgingTimer != null) _bridgingTimer.Dispose();
                _bridgingTimer = new Timer(state => SetupBridging(delayMs), null, delayMs, Timeout.Infinite);
            }
        }

        /// <summary>
        /// async void, so nothing awaits it and every failure has to be caught here. Until startup
        /// allows containers, it re-arms the same timer with the same delay (5000 ms means a check
        /// every 5 s). It stops on dispose or startup failure.
        /// </summary>
        private async void SetupBridging(int retryDelayMs)
        {
            try
            {
                if (_pririVioDisposed || _startup.HasFailed) return;
                if (!_startup.CanBuildContainers)
                {
                    lock (_gatewayLock) if (_bridgingTimer != null) _bridgingTimer.Change(retryDelayMs, Timeout.Infinite);
                    return;
                }
                // The replay has to finish before the two container phases are recorded.
                await Settings.FlushStartupContainerLevelsAsync(_driverId).ConfigureAwait(false);
                _startup.MoveTo(StartupCoordinator.StartupPhase.ContainersBuilt, "Startup container levels replayed.");
                _startup.MoveTo(StartupCoordinator.StartupPhase.ContainerSubcontrollersFlushed, "Container children published.");
            }
            catch (Exception ex)
            {
                LogDebug("[BRIDGE][ERROR] " + _driverId + " Error=[" + ex + "]");
            }
        }

        public void SetPlatformOnline(string driverId)
        {
            // Reads this instance's stored online state as 1 or 0.
            int online = Diagnostics.GetOnlineState(_driverId) ? 1 : 0;
            // Exchange returns the previous value, so the event fires only on a change: -1 to 1
            // fires, 1 to 1 does not, and 1 to 0 fires.
            if (Interlocked.Exchange(ref _reportedOnline, online) == online) return;
            LogDebug("[STATUS] " + _driverId + " Online=[" + (online == 1) + "]");
            _configurationController.RaiseStatusChanged();
        }

        #endregion

        #region Root configuration

        private IList<ConfigurationItem> GetRootItems()
        {
            // With nothing saved, all three items are empty strings.
            var config = Settings.GetDatabaseConfig(_driverId);
            return new List<ConfigurationItem>
            {
                new ConfigurationItem(CONFIGURATIONITEMID.Host, "1HOME gateway host", "string", config?.Host ?? string.Empty),
                new ConfigurationItem(CONFIGURATIONITEMID.Port, "1HOME gateway port", "number",
                    config != null ? config.Value.Port.ToString(CultureInfo.InvariantCulture) : string.Empty),
                new ConfigurationItem(CONFIGURATIONITEMID.Token, "1HOME gateway token", "string", config?.Token ?? string.Empty)
            };
        }

        /// <summary>
        /// Returns null on success, or an error text for the host. Items missing from values keep
        /// their saved value, so sending only Token keeps Host and Port.
        /// </summary>
        private string ApplyRootConfiguration(IDictionary<string, string> values)
        {
            var saved = Settings.GetDatabaseConfig(_driverId);
            string host = (Value(values, CONFIGURATIONITEMID.Host, saved?.Host) ?? string.Empty).Trim();
            string portText = Value(values, CONFIGURATIONITEMID.Port, saved?.Port.ToString(CultureInfo.InvariantCulture));
            string token = (Value(values, CONFIGURATIONITEMID.Token, saved?.Token) ?? string.Empty).Trim();
            ushort port;
            // Checks run in the order host, port, token. The first failure is returned before
            // anything is saved.
            if (!RootConfigurationStore.IsUsableHost(host)) return "Host must be a bare IP address or host name.";
            // NumberStyles.None rejects signs and surrounding spaces, so "+80" and " 80" fail and
            // "65536" fails as an overflow. 0 is refused separately.
            if (!ushort.TryParse(portText, NumberStyles.None, CultureInfo.InvariantCulture, out port) || port == 0)
                return "Port must be a number from 1 to 65535.";
            if (token.Length == 0) return "Token is required.";

            try
            {
                // Only exceptions that RootConfigurationStore.IsNonFatal accepts become an error
                // message; others leave this method.
                Settings.SetDatabaseConfig(_driverId, host, port, token);
            }
            catch (Exception ex) when (RootConfigurationStore.IsNonFatal(ex))
            {
                LogDebug("[ROOT-CONFIG][SAVE_FAILED] " + _driverId + " ErrorType=[" + ex.GetType().Name + "]");
                return "The gateway configuration could not be saved.";
            }
            // A save that leaves HasDatabaseConfig false is reported as failed.
            if (!Settings.HasDatabaseConfig(_driverId)) return "The gateway configuration could not be saved.";
            _startup.MoveTo(StartupCoordinator.StartupPhase.RootConfigured, "Gateway configuration applied.");

            GatewayTcp gateway;
            lock (_gatewayLock) gateway = _gateway;
            // The host comparison is exact and case-sensitive, so "Gateway" and "gateway" count as
            // a new endpoint and restart the gateway.
            bool sameEndpoint = saved != null && saved.Value.Host == host && saved.Value.Port == port;
            // A running gateway on the same host and port is kept when startup has not failed;
            // only a new token is pushed to it.
            if (gateway != null && sameEndpoint && !_startup.HasFailed)
            {
                // Not awaited: the method returns success before the token is applied, and a fault
                // is only logged.
                if (saved.Value.Token != token)
                    gateway.ApplyAuthenticationTokenAsync(token).ContinueWith(
                        t => LogDebug("[AUTH][CONFIG][ERROR] " + _driverId + " " + t.Exception),
                        TaskContinuationOptions.OnlyOnFaulted);
                return null;
            }
            // Every other case queues a fresh start. The reason is ConfigurationApplied only when
            // no gateway is running.
            StartGateway(gateway == null ? "ConfigurationApplied" : "GatewayEndpointChanged");
            return null;
        }

        private DriverControllerStatus GetRootStatus()
        {
            bool online = Diagnostics.GetOnlineState(_driverId);
            // Three texts: Online; Offline when a configuration is saved; and Configuration
            // required without one.
            return new DriverControllerStatus(online,
                online ? "Online" : Settings.HasDatabaseConfig(_driverId) ? "Offline" : "Configuration required");
        }

        private static string Value(IDictionary<string, string> values, string id, string fallback)
        {
            string value;
            // A present key wins even when its value is null or empty; only a missing key uses the
            // fallback.
            return values != null && values.TryGetValue(id, out value) ? value : fallback;
        }

        /// <summary>
        /// Debounced across all instances: each call disposes the pending timer, so only the last
        /// reason is used, and the prune runs 30 s after the last call.
        /// </summary>
        public static void ScheduleRootConfigurationReconciliation(string reason)
        {
            lock (ReconciliationSync)
            {
                if (_rootReconciliationTimer != null) _rootReconciliationTimer.Dispose();
                _rootReconciliationTimer = new Timer(state =>
                {
                    try
                    {
                        // Ids are read when the timer fires, so the prune sees the instances
                        // registered at that moment.
                        Settings.PruneDatabaseConfigurations(Instances.Keys.ToList(), reason);
                    }
                    catch (Exception ex)
                    {
                        LogDebug("[ROOT-CONFIG][RECONCILE][ERROR] Reason=[" + reason + "], Error=[" + ex.Message + "]");
                    }
                }, null, RootReconciliationDelayMs, Timeout.Infinite);
            }
        }

        #endregion

        #region Managed children

        /// <summary>
        /// Builds the child's metadata and configuration controller, then publishes the child and
        /// fills its runtime record in one step under _managedDevicesLock. Calling it again for the
        /// same controller id overwrites the entries and clears the record's Removed flag. Any
        /// failure, including a missing entity or controller id, is logged and not thrown.
        /// </summary>
        public void AddDevice(string name, DeviceUxCategory category, string deviceSubType, string backendType, int roomId, ReflectedAttributeDriverEntity entity)
        {
            string controllerId = entity?.ControllerId;
            try
            {
                if (string.IsNullOrWhiteSpace(controllerId)) throw new ArgumentException("The entity has no controller id.");
                var metadata = new PlatformManagedDevice(name, ManagedDeviceManufacturer, deviceSubType, controllerId, category, Describe(backendType));
                LegacyInstallerSettingsMode.AuditLiveDevice(_driverId, controllerId, deviceSubType);
                Settings.EnsureDeviceDefaults(_driverId, controllerId, deviceSubType);
                IDriverConfigurationController configuration = CreateChildConfigurationController(controllerId, deviceSubType);
                Dictionary<string, SavedChildIdentityAudit.Child> savedChildren;
                SavedChildIdentityAudit.Child saved;
                // When a saved child snapshot exists and differs from the metadata just built, the
                // controller is wrapped in an identity guard holding the saved host and room ids.
                // A child with no controller is never wrapped.
                if (configuration != null && LegacyInstallerSettingsMode.TryGetSavedChildMetadataSnapshot(_driverId, out savedChildren)
                    && savedChildren.TryGetValue(controllerId, out saved) && !SavedMetadataMatchesCanonical(saved, metadata))
                    configuration = new IdentityGuardedConfigurationController(configuration, new ManagedConfigurationIdentityEventGuard(this, controllerId, saved.HostId, saved.RoomId));
                // The child is built even when configuration is null; such a child logs
                // Configurable=[False].
                var child = new ConfigurableDriverEntity(controllerId, entity, configuration);
                lock (_managedDevicesLock)
                {
                    _managedDevices[controllerId] = metadata;
                    _publishedManagedDevices[controllerId] = child;
                    AddChildController(child, metadata);
                    RuntimeDeviceRecord record = _runtimeRegistry.GetOrCreate(_driverId, controllerId, deviceSubType);
                    record.Removed = false;
                    record.Entity = entity;
                    record.Subcontroller = child;
                    record.ConfigController = configuration;
                    record.ManagedDevice = metadata;
                    // All four readiness flags are set together, because publishing and
                    // configuration both happen in this call.
                    record.EntityRegistered = record.SubcontrollerQueued = record.SubcontrollerFlushed = record.ConfigReady = true;
                    // The room name is looked up from the room id for this driver.
                    record.TrySetRoom(roomId, BaseRooms.GetRoomNameById(_driverId, roomId));
                    record.Touch("Published as a managed child.");
                }
                LogDebug("[ADDED] " + _driverId + " ControllerId=[" + controllerId + "], Name=[" + name + "], Type=[" + deviceSubType
                    + "], Category=[" + category + "], RoomId=[" + roomId + "], Configurable=[" + (configuration != null) + "]");
            }
            catch (Exception ex)
            {
                LogDebug("[ADD][ERROR] " + _driverId + " ControllerId=[" + controllerId + "], Name=[" + name + "], Error=[" + ex.Message + "]");
            }
        }

        public void RemoveDevice(string deviceId)
        {
            if (string.IsNullOrWhiteSpace(deviceId)) return;
            bool removed;
            lock (_managedDevicesLock)
            {
                // removed reports whether the child was published; the other structures are
                // cleared regardless.
                removed = _publishedManagedDevices.Remove(deviceId);
                _managedDevices.Remove(deviceId);
                RemoveChildController(deviceId);
                _runtimeRegistry.TryRemove(_driverId, deviceId);
            }
            // Runs outside the lock; legacy settings for the id are dropped even when the child
            // was not published.
            LegacyInstallerSettingsMode.ForgetDevice(_driverId, deviceId);
            LogDebug("[REMOVED] " + _driverId + " ControllerId=[" + deviceId + "], WasPublished=[" + removed + "]");
        }

        public void ChangeName(string deviceId, string name, string backendType, int roomId)
        {
            // Applies only a non-blank name for a device already in _managedDevices; otherwise
            // nothing changes.
            if (string.IsNullOrWhiteSpace(deviceId) || string.IsNullOrWhiteSpace(name)) return;
            lock (_managedDevicesLock)
            {
                PlatformManagedDevice current;
                if (!_managedDevices.TryGetValue(deviceId, out current)) return;
                // Only the name and description change; the other fields are copied from the
                // current metadata into the same constructor positions AddDevice filled.
                var renamed = new PlatformManagedDevice(name, current.Manufacturer, current.Model, current.SerialNumber, current.UxCategory, Describe(backendType));
                _managedDevices[deviceId] = renamed;
                UpdateChildMetadata(deviceId, renamed);
                RuntimeDeviceRecord record;
                // The room is updated along with the name, using the room id given.
                if (_runtimeRegistry.TryGet(_driverId, deviceId, out record))
                {
                    record.ManagedDevice = renamed;
                    record.TrySetRoom(roomId, BaseRooms.GetRoomNameById(_driverId, roomId));
                    record.Touch("Renamed to " + name);
                }
            }
            LogDebug("[RENAME] " + _driverId + " ControllerId=[" + deviceId + "], Name=[" + name + "]");
        }

        public void ChangeRoom(string deviceId, string roomName, int roomId)
        {
            RuntimeDeviceRecord record;
            // Unknown devices are ignored, and the log line is written only when TrySetRoom
            // reports a change.
            if (string.IsNullOrWhiteSpace(deviceId) || !_runtimeRegistry.TryGet(_driverId, deviceId, out record)) return;
            if (record.TrySetRoom(roomId, roomName))
                LogDebug("[ROOM] " + _driverId + " ControllerId=[" + deviceId + "], RoomId=[" + roomId + "], Room=[" + roomName + "]");
        }

        private static string Describe(string backendType)
        {
            // Null or blank gives "1HOME device"; " light " gives "1HOME light".
            return "1HOME " + (string.IsNullOrWhiteSpace(backendType) ? "device" : backendType.Trim());
        }

        // The one place where a child's configuration controller is made (null: the child has none).
        private IDriverConfigurationController CreateChildConfigurationController(string controllerId, string deviceSubType)
        {
            // Normalized once, so " WindowCovering" and "windowcovering" select the same items in
            // GetChildItems.
            string type = (deviceSubType ?? string.Empty).Trim().ToLowerInvariant();
            // Null means the child gets no configuration page: either the type needs none, or the
            // legacy mode bypasses it for this device.
            if (!Settings.DeviceRequiresInstallerConfiguration(type)) return null;
            if (LegacyInstallerSettingsMode.ShouldBypassConfigController(_driverId, controllerId, type))
            {
                LogDebug("[CONFIG][LEGACY_BYPASS] " + _driverId + " ControllerId=[" + controllerId + "], " + LegacyInstallerSettingsMode.GetReason(_driverId, controllerId));
                return null;
            }
            // The delegates capture the id and the normalized type, so each call reads the current
            // stored settings.
            return new PlatformConfigurationController(controllerId,
                () => GetChildItems(controllerId, type),
                values => ApplyChildConfiguration(controllerId, type, values),
                () => GetChildStatus(controllerId));
        }

        private IList<ConfigurationItem> GetChildItems(string deviceId, string type)
        {
            // Built fresh on each call. The same list is the whitelist that
            // ApplyChildConfiguration checks keys against.
            var items = new List<ConfigurationItem>();
            if (Settings.SupportsTileVisibilitySettings(type))
            {
                items.Add(BoolItem(CONFIGURATIONITEMID.VisibilityRoom, "Tile visible in the room", Settings.GetTileRoomVisibility(_driverId, deviceId)));
                items.Add(BoolItem(CONFIGURATIONITEMID.VisibilityHome, "Tile visible on the home page", Settings.GetTileHomeVisibility(_driverId, deviceId)));
            }
            // Compared against the lower-cased type from CreateChildConfigurationController.
            if (type == "thermostat")
                items.Add(BoolItem(CONFIGURATIONITEMID.VisibilityHVACMODES, "HVAC modes visible", Settings.GetHVACModesVisibility(_driverId, deviceId)));
            if (type == "windowcovering")
            {
                items.Add(BoolItem(CONFIGURATIONITEMID.AdvancedShadesMode, "Advanced shades mode (up, stop, down)", Settings.GetAdvancedShadesMode(_driverId, deviceId)));
                items.Add(BoolItem(CONFIGURATIONITEMID.ShadedPercentVisibility, "Shade percent visible", Settings.GetShadesPercentVisibility(_driverId, deviceId)));
                items.Add(NumberItem(CONFIGURATIONITEMID.ContainerLevel, "Shade group (0 = none, 1-30)", Settings.GetContainerLevel(_driverId, deviceId)));
                items.Add(NumberItem(CONFIGURATIONITEMID.ContainerOrder, "Order in the shade group (0-30)", Settings.GetContainerOrder(_driverId, deviceId)));
            }
            return items;
        }

        private static ConfigurationItem BoolItem(string id, string label, bool? value)
        {
            // An unset value becomes an empty string, not false.
            return new ConfigurationItem(id, label, "boolean", value.HasValue ? (value.Value ? "true" : "false") : string.Empty);
        }

        private static ConfigurationItem NumberItem(string id, string label, int? value)
        {
            // An unset value becomes an empty string, not 0.
            return new ConfigurationItem(id, label, "number", value.HasValue ? value.Value.ToString(CultureInfo.InvariantCulture) : string.Empty);
        }

        private string ApplyChildConfiguration(string deviceId, string type, IDictionary<string, string> values)
        {
            // Keys outside the items this device type shows are rejected, so a thermostat can't
            // receive shade settings.
            var allowed = new HashSet<string>(GetChildItems(deviceId, type).Select(item => item.Id), StringComparer.Ordinal);
            var patch = new Settings.InstallerSettingsPatch();
            // The whole set is validated while the patch is built; the first bad item returns an
            // error and nothing is saved.
            foreach (KeyValuePair<string, string> pair in values)
            {
                if (!allowed.Contains(pair.Key)) return "Unknown configuration item '" + pair.Key + "'.";
                bool flag = false;
                int number = 0;
                bool isNumber = pair.Key == CONFIGURATIONITEMID.ContainerLevel || pair.Key == CONFIGURATIONITEMID.ContainerOrder;
                // Numbers use NumberStyles.None, so "-1" and "+5" fail to parse, and "31" parses
                // but exceeds 30. bool.TryParse accepts "true" or "false" in any letter case.
                if (isNumber ? !int.TryParse(pair.Value, NumberStyles.None, CultureInfo.InvariantCulture, out number) || number > 30
                    : !bool.TryParse(pair.Value, out flag))
                    return pair.Key + (isNumber ? " must be a number from 0 to 30." : " must be true or false.");
                // Only keys present in values are set on the patch; the other patch fields stay
                // unset.
                switch (pair.Key)
                {
                    case CONFIGURATIONITEMID.VisibilityRoom: patch.TileRoomVisible = flag; break;
                    case CONFIGURATIONITEMID.VisibilityHome: patch.TileHomeVisible = flag; break;
                    case CONFIGURATIONITEMID.VisibilityHVACMODES: patch.HVACModesVisible = flag; break;
                    case CONFIGURATIONITEMID.AdvancedShadesMode: patch.AdvancedShadesMode = flag; break;
                    case CONFIGURATIONITEMID.ShadedPercentVisibility: patch.ShadedPercentVisibility = flag; break;
                    case CONFIGURATIONITEMID.ContainerLevel: patch.ContainerLevel = number; break;
                    case CONFIGURATIONITEMID.ContainerOrder: patch.ContainerOrder = number; break;
                }
            }
            // One save for the whole patch, after every item has passed.
            Settings.ApplyInstallerSettingsPatch(_driverId, deviceId, type, patch, true, true);
            return null;
        }

        private DriverControllerStatus GetChildStatus(string deviceId)
        {
            RuntimeDeviceRecord record;
            // Offline when there is no record, or no loaded device behind it.
            bool online = _runtimeRegistry.TryGet(_driverId, deviceId, out record) && record.Device != null && record.Device.Online;
            return new DriverControllerStatus(online, online ? "Online" : "Offline");
        }

        // Rediscovery: a gateway device whose name or room changed goes through the device's own general-cluster handling.
        public Task RenameDevice(GatewayDevice device, int pass)
        {
            // Skips ids without a loaded device. Name and room changes go through UpdateAttribute
            // with attribute ids 61441 and 61442, the values of General_Config_Name and
            // General_Config_RoomId; unchanged values send nothing. pass is used only in the log.
            RuntimeDeviceRecord record;
            if (device == null || string.IsNullOrWhiteSpace(device.id) || !_runtimeRegistry.TryGet(_driverId, device.id, out record) || record.Device == null)
            {
                LogDebug("[RENAME][SKIP] " + _driverId + " DeviceId=[" + device?.id + "], Pass=[" + pass + "], Reason=[not a loaded device]");
                return Task.CompletedTask;
            }
            // A blank gateway name never overwrites the current one.
            if (!string.IsNullOrWhiteSpace(device.name) && !string.Equals(record.Device.Name, device.name, StringComparison.Ordinal))
                record.Device.UpdateAttribute(64512, 61441, device.name);
            if (record.RoomId != device.roomId)
                record.Device.UpdateAttribute(64512, 61442, device.roomId);
            return Task.CompletedTask;
        }

        #endregion

        #region Startup publish and refresh

        /// <summary>
        /// Re-adds every published child with its current metadata. The map is copied under the
        /// lock first, and the lock is taken again for each child, so other changes can run between
        /// children; a child whose metadata was removed meanwhile is skipped. Stored installer
        /// settings are applied only when asked, and only for children with a runtime record.
        /// </summary>
        public void PlatformRefreshDevicesUnsafe(string reason, bool applyStoredSettings)
        {
            KeyValuePair<string, ConfigurableDriverEntity>[] children;
            lock (_managedDevicesLock) children = _publishedManagedDevices.ToArray();
            foreach (KeyValuePair<string, ConfigurableDriverEntity> child in children)
            {
                RuntimeDeviceRecord record;
                lock (_managedDevicesLock)
                {
                    PlatformManagedDevice metadata;
                    if (!_managedDevices.TryGetValue(child.Key, out metadata)) continue;
                    AddChildController(child.Value, metadata);
                }
                if (applyStoredSettings && _runtimeRegistry.TryGet(_driverId, child.Key, out record))
                    Settings.ApplyStoredInstallerSettingsLive(_driverId, child.Key, record.DeviceType);
            }
            LogDebug("[REFRESH] " + _driverId + " Reason=[" + reason + "], Children=[" + children.Length + "], ApplyStoredSettings=[" + applyStoredSettings + "]");
        }

        public Task RefreshDevices()
        {
            return RefreshDevicesAsync("RefreshDevices");
        }

        public void RequestRefreshDevices(string reason)
        {
            // Not awaited; errors are caught and logged inside RefreshDevicesAsync.
            RefreshDevicesAsync(reason);
        }

        private Task RefreshDevicesAsync(string reason)
        {
            // Runs on the thread pool, so callers are not blocked by re-publishing.
            return Task.Run(() =>
            {
                try
                {
                    // Stored installer settings are never applied on this path.
                    PlatformRefreshDevicesUnsafe(reason, false);
                }
                catch (Exception ex)
                {
                    LogDebug("[REFRESH][ERROR] " + _driverId + " Reason=[" + reason + "], Error=[" + ex + "]");
                }
            });
        }

        public void ValidateStartupDevices()
        {
            // Only logs; no record is changed.
            RuntimeDeviceRecord[] records = _runtimeRegistry.SnapshotForDriver(_driverId);
            int notReady = 0;
            foreach (RuntimeDeviceRecord record in records.Where(r => !r.IsFullyReady))
            {
                notReady++;
                LogDebug("[STARTUP][VALIDATE][NOT_READY] " + record.GetHealthSummary());
            }
            LogDebug("[STARTUP][VALIDATE] " + _driverId + " Records=[" + records.Length + "], NotFullyReady=[" + notReady + "]");
        }

        public void ValidatePublishedManagedDevices()
        {
            // Read before the lock is taken. Any published child missing from the host's children
            // is added again with its stored metadata.
            var published = new HashSet<string>(ChildControllers.Select(c => c.ControllerId), StringComparer.OrdinalIgnoreCase);
            int republished = 0;
            lock (_managedDevicesLock)
            {
                foreach (KeyValuePair<string, ConfigurableDriverEntity> child in _publishedManagedDevices.Where(c => !published.Contains(c.Key)).ToList())
                {
                    AddChildController(child.Value, _managedDevices[child.Key]);
                    republished++;
                }
            }
            LogDebug("[PUBLISH][VALIDATE] " + _driverId + " Managed=[" + _publishedManagedDevices.Count + "], Republished=[" + republished + "]");
        }

        public void MarkFinalPublishCompleted()
        {
            // Gates ScheduleManagedChildLivenessAudit, which does nothing until this is set.
            _finalPublishCompleted = true;
            LogDebug("[PUBLISH][FINAL] " + _driverId + " Final publish completed. Children=[" + _publishedManagedDevices.Count + "]");
        }

        // After the final publish: logs the children that the host has not addressed yet.
        public void ScheduleManagedChildLivenessAudit()
        {
            // Does nothing before the final publish or after Dispose.
            if (!_finalPublishCompleted || _pririVioDisposed) return;
            // The identity repair timer starts only when startup is ready; the audit is scheduled
            // either way.
            if (_startup.IsReady) StartManagedIdentityAutoRepairTimer();
            lock (_gatewayLock)
            {
                // A new call replaces a pending audit, so the audit runs two minutes after the
                // last call.
                if (_livenessAuditTimer != null) _livenessAuditTimer.Dispose();
                _livenessAuditTimer = new Timer(state => AuditManagedChildLiveness(), null, LivenessAuditDelayMs, Timeout.Infinite);
            }
        }

        private void AuditManagedChildLiveness()
        {
            try
            {
                // Children never addressed by a state request are listed. The audit only logs.
                HashSet<string> requested = ManagedChildLivenessTracker.SnapshotStateRequests(_driverId);
                string[] silent;
                lock (_managedDevicesLock) silent = _publishedManagedDevices.Keys.Where(id => !requested.Contains(id)).ToArray();
                LogDebug("[LIVENESS][AUDIT] " + _driverId + " Published=[" + _publishedManagedDevices.Count + "], Addressed=[" + requested.Count
                    + "], NotAddressed=[" + string.Join(",", silent) + "]");
            }
            catch (Exception ex)
            {
                LogDebug("[LIVENESS][ERROR] " + _driverId + " " + ex.Message);
            }
        }

        #endregion

        public override void Dispose()
        {
            // A second call returns at once.
            if (_pririVioDisposed) return;
            // Set before anything else, so a queued RunGateway or a timer callback sees it and
            // backs off.
            _pririVioDisposed = true;
            lock (_gatewayLock)
            {
                // Bumping the generation makes any queued RunGateway give up without installing a
                // gateway.
                _gatewayGeneration++;
                if (_gateway != null) _gateway.Dispose();
                _gateway = null;
                if (_bridgingTimer != null) _bridgingTimer.Dispose();
                if (_livenessAuditTimer != null) _livenessAuditTimer.Dispose();
            }
            StopManagedIdentityAutoRepairTimer();
            if (_license != null) _license.Dispose();
            _license = null;
            RuntimeDeviceRegistry.RemoveIfOwned(Instances, _driverId, this);
            ManagedChildLivenessTracker.ForgetDriver(_driverId);
            LogDebug("[PLATFORM][DISPOSE] " + _driverId);
            // base.Dispose runs last, after the gateway, timers and license are released.
            base.Dispose();
        }

        // The installer configuration of the root (Host, Port, Token) and of each configurable child.
        private sealed class PlatformConfigurationController : IDriverConfigurationController
        {
            private readonly string _controllerId;
            private readonly Func<IList<ConfigurationItem>> _items;
            private readonly Func<IDictionary<string, string>, string> _apply;
            private readonly Func<DriverControllerStatus> _status;

            public PlatformConfigurationController(string controllerId, Func<IList<ConfigurationItem>> items,
                Func<IDictionary<string, string>, string> apply, Func<DriverControllerStatus> status)
            {
                _controllerId = controllerId;
                _items = items;
                _apply = apply;
                _status = status;
            }

            public event EventHandler<ConfigurationListChangedEventArgs> ConfigurationListChanged;
            public event EventHandler<ConfigurationItemsUpdatedEventArgs> ConfigurationItemsUpdated;
            public event EventHandler<StatusChangedEventArgs> StatusChanged;

            /// <summary>
            /// The one-shot apply and the stepped apply use the same callback; stepId is not used.
            /// </summary>
            public ApplyConfigurationResult ApplyConfiguration(IDictionary<string, string> values)
            {
                string error = Apply(values);
                return error == null ? ApplyConfigurationResult.Succeeded : ApplyConfigurationResult.Failed(error);
            }

            public ApplyConfigurationStepResult ApplyConfigurationStep(string stepId, IDictionary<string, string> values)
            {
                string error = Apply(values);
                return error == null ? ApplyConfigurationStepResult.Succeeded : ApplyConfigurationStepResult.Failed(error);
            }

            /// <summary>
            /// Turns a null set into an empty one and an exception into an error text, so the host
            /// always gets a result. On success it raises ConfigurationItemsUpdated with items read
            /// again after the apply, so the host sees the saved values.
            /// </summary>
            private string Apply(IDictionary<string, string> values)
            {
                string error;
                try
                {
                    error = _apply(values ?? new Dictionary<string, string>());
                }
                catch (Exception ex)
                {
                    error = "Configuration failed: " + ex.Message;
                }
                LogDebug("[CONFIG][APPLY] ControllerId=[" + _controllerId + "], Items=[" + string.Join(",", (values ?? new Dictionary<string, string>()).Keys)
                    + "], Result=[" + (error ?? "OK") + "]");
                if (error == null) ConfigurationItemsUpdated?.Invoke(this, new ConfigurationItemsUpdatedEventArgs(_controllerId, _items()));
                return error;
            }

            public ConfigurationValueCollection GetAllConfigurationValues()
            {
                var values = new ConfigurationValueCollection();
                // A later item with an id already seen overwrites the earlier value.
                foreach (ConfigurationItem item in _items()) values[item.Id] = item.Value;
                return values;
            }

            public ConfigurationStep GetFirstConfigurationStep()
            {
                // A single step, named after the controller id, holds every item.
                return new ConfigurationStep(_controllerId, _items());
            }

            public DriverControllerStatus GetStatus()
            {
                return _status();
            }

            public void RaiseStatusChanged()
            {
                // The status is computed when the event is raised, not cached; SetPlatformOnline
                // calls this on the root controller.
                StatusChanged?.Invoke(this, new StatusChangedEventArgs(_status()));
            }

            public void SetTransportImplementation(TransportTx tx, Action<string, Action<string>> subscribe, Action<string, Action<string>> unsubscribe)
            {
            }

            public void UnsetTransportImplementation()
            {
            }
        }
    }
}
