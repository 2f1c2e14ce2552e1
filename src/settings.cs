/*
 * Keeps per-device installer settings (room and home tile visibility, HVAC mode visibility, shade
 * button mode and percent display, container level and order) in concurrent dictionaries keyed by
 * "DriverId::DeviceId", plus per-driver database host/port/token records, and persists them to a
 * settings JSON file and a root config file. LoadFromFile reads and sanitizes the settings file
 * once per app-domain and fills the dictionaries; PrepareInstallerSettingsForLiveDevices then
 * reconciles each root's records against its live device list. Setters write a dictionary, call
 * ScheduleSave and push the change to the UI through the entity container or the seven registered
 * callback tables. Saves are debounced by a 20-second one-shot timer and run only after a
 * successful load and an explicit EnableSettingsSave; a failed load or reconciliation closes that
 * gate again. Container-level updates are buffered during startup until a flush, and afterwards
 * run one at a time through a single semaphore.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using Newtonsoft.Json;
using System.Timers;
using System.Threading.Tasks;

namespace VELLERA
{
    /// <summary>
    /// Static, process-wide store: every driver instance shares these dictionaries, and instances
    /// are kept apart only by the driver part of each settings key.
    /// </summary>
    public static class Settings
    {

        /// <summary>
        /// Roots already reconciled by PrepareInstallerSettingsForLiveDevices. A root is added only
        /// at the end of a pass that did not throw, so a failed pass runs again on the next call.
        /// Guarded by _saveLock.
        /// </summary>
        private static readonly HashSet<string> PersistencePreparedRoots =
            new HashSet<string>(StringComparer.Ordinal);

        /// <summary>
        /// Settings keys that the live-inventory resolution could not settle. PerformSave skips
        /// them, EnsureDeviceDefaults refuses to recreate them, and only
        /// AcceptPersistenceConfiguration removes one, when an installer patch brings acceptable
        /// values. Guarded by _saveLock.
        /// </summary>
        private static readonly HashSet<string> PersistenceBlockedKeys =
            new HashSet<string>(StringComparer.Ordinal);

        /// <summary>
        /// Parsed rows of the settings file from the last ReadSanitizedDeviceSettings call.
        /// PrepareInstallerSettingsForLiveDevices does nothing while this is null;
        /// DeleteAllSettings sets it back to null.
        /// </summary>
        private static DeviceSettingsSanitizer.Document _persistenceSource;

        /// <summary>
        /// Separator between driver ID and device ID in every composite key, e.g. "7::blind".
        /// TrySplitSettingsKey splits on its first occurrence only.
        /// </summary>
        private const string SettingsKeySeparator = "::";

        /// <summary>
        /// Set once LoadConfigurationFromFileCore has run to the end. While false,
        /// SaveAllDatabaseConfigurationsToFile reads the file before writing, so records that exist
        /// only on disk are merged into memory instead of being dropped by the rewrite.
        /// </summary>
        private static bool _databaseConfigurationsLoadedFromDisk;

        private const bool DefaultDeviceOnline = false;
        private const bool DefaultTileVisible = true;
        private const bool DefaultTileHomeVisible = false;
        private const bool DefaultHVACVisible = true;
        private const bool DefaultAdvancedShadesMode = true;
        private const bool DefaultShadedPercentVisibility = true;
        private const int DefaultContainerLevel = 0;
        private const int DefaultContainerOrder = 0;
        /// <summary>
        /// Debounce window for ScheduleSave: each new change restarts the countdown, so a burst of
        /// edits ends in one write 20000 ms after the last one.
        /// </summary>
        private const double SettingsSaveDelayMs = 20000; // 20 seconds

        /// <summary>
        /// Installer settings JSON. WriteTextFileSafely routes writes to this exact path through
        /// DeviceSettingsSanitizer.Save; a failed load copies it to a ".bad_" sibling;
        /// DeleteAllSettings deletes it and its ".bak" sibling.
        /// </summary>
        private static readonly string ConfigFilePath = @"/user/ThirdPartyDrivers/Storage/Rad/Platform_1_Home_Settings.json";

        // Mapping settings key -> DriverID
        private static readonly ConcurrentDictionary<string, string> DeviceDriverIDs = new ConcurrentDictionary<string, string>();

        // Mapping device name -> factory/device type.
        // Factory/device type must never be guessed from the device name.
        private static readonly ConcurrentDictionary<string, string> DeviceTypes = new ConcurrentDictionary<string, string>();

        // Mapping device name -> online state
        private static readonly ConcurrentDictionary<string, bool> DeviceStates = new ConcurrentDictionary<string, bool>();

        // Mapping device ID -> TileVisibility state (True = Tile visible in the Room)
        private static readonly ConcurrentDictionary<string, bool> TileVisibility = new ConcurrentDictionary<string, bool>();

        // Mapping device ID -> TileHomeVisibility state (True = Tile visible in the Home when isMasterDevice = true)
        private static readonly ConcurrentDictionary<string, bool> TileHomeVisibility = new ConcurrentDictionary<string, bool>();

        // Mapping device ID -> VisibilityHVACMODES state
        // Thermostat: enables or disables all HVAC modes associated with the thermostat container (True by default)
        private static readonly ConcurrentDictionary<string, bool> VisibilityHVACMODES = new ConcurrentDictionary<string, bool>();

        // Mapping device ID -> AdvancedShadesModeStates state
        // WindowCovering: True = Three buttons (Up, Stop and Down) / False = Two buttons (Up and Down)
        private static readonly ConcurrentDictionary<string, bool> AdvancedShadesModeStates = new ConcurrentDictionary<string, bool>();

        // Mapping device ID -> ShadedPercentVisibility state
        // WindowCovering: True = The Shades Percent visibility on the container
        private static readonly ConcurrentDictionary<string, bool> ShadedPercentVisibility = new ConcurrentDictionary<string, bool>();

        // Mapping device ID -> Update container tile queue
        private static readonly ConcurrentDictionary<string, Task> DeviceUpdateQueues = new ConcurrentDictionary<string, Task>();

        // Mapping device ID -> Container Level (Container-level stacking order)
        // Default: 0.
        private static readonly ConcurrentDictionary<string, int> ContainerLevelStates = new ConcurrentDictionary<string, int>();

        // Mapping device ID -> Container Order (Driver rendering order)
        // Default: 0.
        private static readonly ConcurrentDictionary<string, int> ContainerLevelOrder = new ConcurrentDictionary<string, int>();

        // Serializes container tile updates
        private static readonly SemaphoreSlim GlobalUpdateSemaphore = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Settings keys whose container-level change arrived before offloading started. Held under
        /// BufferedDevicesLock and drained by FlushBufferedContainerUpdatesAsync; being a set,
        /// several level changes for one key before the flush produce a single replay.
        /// </summary>
        private static readonly HashSet<string> BufferedDevices = new HashSet<string>();

        /// <summary>
        /// False while startup buffering is active, so SetContainerLevel and
        /// ApplyLiveInstallerSettingChanges only buffer the key. Either flush method sets it to
        /// true, after which level changes go straight to QueueUpdate. Read and written under
        /// BufferedDevicesLock.
        /// </summary>
        private static bool OffloadingStarted = false;
        /// <summary>
        /// Start time of the last queued container update. Read and written only inside QueueUpdate
        /// while GlobalUpdateSemaphore is held. MinValue makes the first computed wait negative, so
        /// the first update starts at once.
        /// </summary>
        private static DateTime _lastGlobalUpdateTime = DateTime.MinValue;
        /// <summary>
        /// Minimum gap between the starts of two QueueUpdate runs: if the previous run started 30
        /// ms ago, the next one waits 70 ms. The two flush methods do not apply this gap.
        /// </summary>
        private static readonly TimeSpan GlobalUpdateInterval = TimeSpan.FromMilliseconds(100);

        /// <summary>
        /// Command routing entries under caller-chosen keys; each value carries its container ID so
        /// RemoveCommandsForDevice can drop all entries of one container regardless of key.
        /// </summary>
        public static readonly ConcurrentDictionary<string, (string containerId, string buttonMethodName, string buttonParamName, string jsContainerName, int containerNum)> ContainerCommandMap =
            new ConcurrentDictionary<string, (string, string, string, string, int)>();
        /// <summary>
        /// Property routing entries with the same shape and cleanup rule as ContainerCommandMap,
        /// removed per container by RemovePropertiesForDevice.
        /// </summary>
        public static readonly ConcurrentDictionary<string, (string containerId, string joinMethodName, string propertyName, string jsContainerName, int containerNum)> ContainerPropertyMap =
            new ConcurrentDictionary<string, (string, string, string, string, int)>();

        // 0 = Not started, then increments in order of registration
        private static int _registrationOrderCounter = 0;
        /// <summary>
        /// Counters for generated control IDs, keyed by prefix plus container number such as
        /// "BTN3". ClearControlIdCounters resets every container's counters at once.
        /// </summary>
        private static readonly ConcurrentDictionary<string, int> ControlIdCounters = new ConcurrentDictionary<string, int>();

        // Mapping DriverID => Database configuration (host / port / token)
        private static readonly ConcurrentDictionary<string, (string Host, ushort Port, string Token)> DriverDatabaseConfigs = new ConcurrentDictionary<string, (string Host, ushort Port, string Token)>();
        /// <summary>
        /// Driver versions read from the root config file; IsNewDriverVersion compares a running
        /// version against these.
        /// </summary>
        private static readonly ConcurrentDictionary<string, string> LoadedDriverVersions = new ConcurrentDictionary<string, string>();
        /// <summary>
        /// Versions reported by the running drivers through SetCurrentDriverVersion. Whenever a
        /// root config record is written, this value is used in preference to the loaded one.
        /// </summary>
        private static readonly ConcurrentDictionary<string, string> CurrentDriverVersions = new ConcurrentDictionary<string, string>();

        /// <summary>
        /// Extension UI definition text per container ID; set, read and removed by container ID,
        /// and removed for one container by DisposeContainerVariables.
        /// </summary>
        public static readonly ConcurrentDictionary<string, string>
            ContainerExtensionUiDefinitions = new ConcurrentDictionary<string, string>();

        // BufferedDevices access lock
        private static readonly object BufferedDevicesLock = new object();

        // SIMPL +

        // DeviceVisibility1 = STile visibility in the Crestron default value Megatron driver White Board
        // Mapping device name -> Function
        private static readonly ConcurrentDictionary<string, Action<string>> DeviceUpdateActions1 = new ConcurrentDictionary<string, Action<string>>();

        // DeviceVisibility2 = STile visibility in the Crestron default value Megatron driver Home Page
        // Mapping device name -> Functions
        private static readonly ConcurrentDictionary<string, Action<string>> DeviceUpdateActions2 = new ConcurrentDictionary<string, Action<string>>();

        // DeviceVisibility3 = Visibility of the HVAC Modes on the Megatron driver Smart Container
        // Mapping device name -> Functions
        private static readonly ConcurrentDictionary<string, Action<string>> DeviceUpdateActions3 = new ConcurrentDictionary<string, Action<string>>();

        // DeviceVisibility4 = Advanced Shades Mode on the Megatron driver Smart Container
        // Mapping device name -> Functions
        private static readonly ConcurrentDictionary<string, Action<string>> DeviceUpdateActions4 = new ConcurrentDictionary<string, Action<string>>();

        // UpadteSmartTile = Update Smart Tile on Megatron (in the Data block)
        // Mapping device name -> Functions
        private static readonly ConcurrentDictionary<string, Func<string, Task>> DeviceUpdateActions5 = new ConcurrentDictionary<string, Func<string, Task>>();

        // DeviceVisibility6 = Restore container level order on the Megatron driver Container Tile
        // Mapping device name -> Functions
        private static readonly ConcurrentDictionary<string, Action<string>> DeviceUpdateActions6 = new ConcurrentDictionary<string, Action<string>>();

        // DeviceVisibility7 = Windowcovering Percent visibility on the container tile.
        // Mapping device name -> Functions
        private static readonly ConcurrentDictionary<string, Action<string>> DeviceUpdateActions7 = new ConcurrentDictionary<string, Action<string>>();

        // Path must match CH1OSVisibilityAttendant.MainConfigFilePath for BoardRoom Visibility.
        private static readonly string MainConfigFilePath =
            @"/user/ThirdPartyDrivers/Storage/Rad/Platform_1_Home_Config.txt";

        // Factory/device types that require installer configuration.
        // The installer button must only appear when the current instance has:
        // DriverID + Factory Type + stored settings.
        private static readonly HashSet<string> FactoryDevicesRequiringConfig =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                "thermostat",
                "roomairconditioner",
                "windowcovering",
                "sensorcontact",
                "sensortemperature",
                "sensorlight",
                "sensoroccupancy",
                "sensorhumidity",
                "pulsetrigger",
                "scenetrigger",
                "container",
                "genericdevice",
                "fan",
                "pushbutton"

            };

        // Subset of FactoryDevicesRequiringConfig that also has visibility persistence.
        // Do NOT put the full installer list here.
        private static readonly HashSet<string> DeviceTypesWithTileVisibilitySettings =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                "thermostat",
                "roomairconditioner",
                "windowcovering",
                "sensorcontact",
                "sensortemperature",
                "sensorlight",
                "sensoroccupancy",
                "sensorhumidity",
                "pulsetrigger",
                "scenetrigger",
                "container",
                "genericdevice",
                "fan",
                "pushbutton"
            };

        // For device ID with timebase delays (containers level)
        private static readonly System.Timers.Timer SaveTimer = CreateSaveTimer();
        /// <summary>
        /// Set by every change that should reach disk, even while the save gate is closed, so
        /// EnableSettingsSave can flush it later. PerformSave clears it before writing and sets it
        /// again if the write throws.
        /// </summary>
        private static bool _isSavePending = false;
        /// <summary>
        /// Also guards PersistenceBlockedKeys, PersistencePreparedRoots and _persistenceSource, and
        /// is held around both file loads and the per-root reconciliation.
        /// </summary>
        private static readonly object _saveLock = new object(); // Lock for timer and flag

        /// <summary>
        /// True only after LoadFromFileCore has processed the settings file without an exception in
        /// this app-domain. It also makes later LoadFromFile calls return at once; a failed load or
        /// reconciliation clears it so the next call reads the file again.
        /// </summary>
        private static volatile bool _settingsLoadedFromDisk = false;
        /// <summary>
        /// Explicit permission set by EnableSettingsSave. The start of a load, a failed load, a
        /// failed reconciliation and DisableSettingsSave all clear it; installer settings are
        /// written only when both this and the loaded flag are true.
        /// </summary>
        private static volatile bool _allowSettingsSave = false;
        /// <summary>
        /// Guards the loaded check and the allow flag; it is a separate lock from _saveLock, which
        /// LoadFromFile already holds when this one is taken.
        /// </summary>
        private static readonly object _saveGateLock = new object();

        /// <summary>
        /// One device record as stored in the settings JSON. Nullable fields stay null for device
        /// types they do not apply to, and PerformSave serializes with NullValueHandling.Ignore, so
        /// those fields are left out of the file.
        /// </summary>
        public class DeviceSettings
        {
            // Identity and one-shot legacy migration markers.
            public string[] TrustedConfigurationItemIds { get; set; }
            /// <summary>
            /// Owning root driver instance. Records lacking it, or lacking DeviceType, are kept out
            /// of live state by LoadFromFileCore.
            /// </summary>
            public string DriverID { get; set; }
            public string DeviceID { get; set; }
            public string DeviceType { get; set; } // "thermostat", "roomAirConditioner", "windowCovering", "sensorContact", "sensorTemperature", "sensorHumidity", "sensorLight", "sensorOccupancy", "pulseTrigger", "sceneTrigger", "container"
            public bool Online { get; set; }
            /// <summary>
            /// Null means nothing stored: the load then leaves the dictionary without an entry for
            /// this key, and EnsureDeviceDefaults fills in the type's default.
            /// </summary>
            public bool? TileVisible { get; set; }
            public bool? TileHomeVisible { get; set; }
            public bool? HVACVisible { get; set; }
            public bool? AdvancedShadesMode { get; set; }
            public bool? ShadedPercentVisibility { get; set; }
            /// <summary>
            /// Written only for windowcovering records. Values taken from saved child metadata
            /// during reconciliation are accepted only from 0 to 30.
            /// </summary>
            public int? ContainerLevel { get; set; }
            public int? ContainerOrder { get; set; }
        }

        /// <summary>
        /// Root object of the settings JSON file.
        /// </summary>
        public class SettingsData
        {
            /// <summary>
            /// Per-driver count of saved devices by type, rebuilt on every save, e.g.
            /// {"7":{"thermostat":1,"windowcovering":2}}. Nothing in this class reads it back into
            /// live state.
            /// </summary>
            public Dictionary<string, Dictionary<string, int>> Summary { get; set; } = new Dictionary<string, Dictionary<string, int>>();
            /// <summary>
            /// Device records keyed by settings key. Non-composite legacy keys found on load are
            /// rewritten in memory to DriverId::DeviceId and saved in that form.
            /// </summary>
            public Dictionary<string, DeviceSettings> Devices { get; set; } = new Dictionary<string, DeviceSettings>();
        }

        /// <summary>
        /// Installer edit request. A null property means leave that setting as it is;
        /// ApplyInstallerSettingsPatch ignores HVAC, shade and container properties for device
        /// types they do not belong to.
        /// </summary>
        public sealed class InstallerSettingsPatch
        {
            public bool? TileRoomVisible { get; set; }
            public bool? TileHomeVisible { get; set; }
            public bool? HVACModesVisible { get; set; }
            public bool? AdvancedShadesMode { get; set; }
            public bool? ShadedPercentVisibility { get; set; }
            public int? ContainerLevel { get; set; }
            public int? ContainerOrder { get; set; }
        }

        /// <summary>
        /// Outcome of a patch or replay. Changed is true when at least one stored value differed;
        /// ChangedFields holds the field IDs, such as "VisibilityRoom" or "ContainerLevel", that
        /// ApplyLiveInstallerSettingChanges dispatches on.
        /// </summary>
        public sealed class InstallerSettingsApplyResult
        {
            public bool Changed { get; set; }
            public IList<string> ChangedFields { get; set; } = new List<string>();
        }

        /// <summary>
        /// Reports whether reconciliation put this root/controller key on hold. The key is built
        /// with MakeSettingsKey, so a GUID controller ID matches whatever case or brace style the
        /// caller uses.
        /// </summary>
        internal static bool IsPersistenceConfigurationBlocked(string root, string controller)
        {
            lock (_saveLock)
                return PersistenceBlockedKeys.Contains(MakeSettingsKey(
                    root, controller));
        }

        /// <summary>
        /// Reads the settings file through the sanitizer, keeps the parsed rows in
        /// _persistenceSource for later per-root reconciliation, and returns only the canonical
        /// device records as SettingsData. Exceptions propagate to LoadFromFileCore, which backs up
        /// the file and rethrows.
        /// </summary>
        private static SettingsData ReadSanitizedDeviceSettings()
        {
            // Kept in a field because reconciliation later needs every row's root, device and
            // classification, not just the canonical view returned below.
            _persistenceSource = DeviceSettingsSanitizer.Read(
                ConfigFilePath, LogDebug);
            var canonical = DeviceSettingsSanitizer.CanonicalOnLoad(
                _persistenceSource);
            // Audit line: total rows, distinct non-null device IDs among them, canonical device
            // records, and whether the source reports that migration is still needed.
            LogDebug("[SETTINGS-MIGRATION][AUDIT] Records=["
                + _persistenceSource.Rows.Count
                + "] NormalizedDeviceIds=["
                + _persistenceSource.Rows
                    .Where(r => r.Device != null)
                    .Select(r => r.Device)
                    .Distinct()
                    .Count()
                + "] ActiveCanonical=["
                + canonical["Devices"].Count()
                + "] AwaitingLiveMetadata=["
                + _persistenceSource.NeedsMigration + "]");
            // Round-trips through JSON text to turn the canonical JSON into typed DeviceSettings
            // records.
            return JsonConvert.DeserializeObject<SettingsData>(
                canonical.ToString());
        }

        /// <summary>
        /// Reconciles one root's stored records with its live device list, once per root. It builds
        /// a GUID-to-type map from the list, may collect saved container values for window
        /// coverings, lets the sanitizer sort records into active, stale and blocked, validates the
        /// merged result, then rewrites this root's dictionary entries. A non-fatal failure clears
        /// both save-gate flags, so PerformSave writes nothing until a later load succeeds and
        /// saving is enabled again.
        /// </summary>
        internal static void PrepareInstallerSettingsForLiveDevices(
            string root, Newtonsoft.Json.Linq.JArray devices)
        {
            // The whole pass runs under _saveLock so a timer-driven save cannot serialize the
            // dictionaries while this root's entries are being replaced.
            lock (_saveLock)
            {
                // Nothing to reconcile before the file has been read, and a root that finished a
                // pass is not processed twice.
                if (_persistenceSource == null ||
                    PersistencePreparedRoots.Contains(root)) return;
                try
                {
                    var live = new Dictionary<string, string>(
                        StringComparer.Ordinal);
                    foreach (var token in devices)
                    {
                        var device = token as Newtonsoft.Json.Linq.JObject;
                        // An entry that is not a JSON object gives a null id here and then fails
                        // the GUID check, aborting the pass.
                        string id = (string)device?["id"];
                        string type = (string)device?["type"]?["name"];
                        Guid parsed;
                        // Every live entry needs a GUID id and a non-blank type name; one bad
                        // entry throws, so an incomplete list is never used to decide migration or
                        // cleanup.
                        if (!Guid.TryParse(id, out parsed) ||
                            string.IsNullOrWhiteSpace(type))
                            throw new InvalidDataException(
                                "Incomplete live inventory cannot authorize migration or cleanup.");
                        // Canonical lowercase hyphenated form, e.g.
                        // "{ABCDEF00-0000-0000-0000-000000000001}" becomes
                        // "abcdef00-0000-0000-0000-000000000001", the same form MakeSettingsKey
                        // produces.
                        id = parsed.ToString("D");
                        // Two live entries that normalize to the same GUID also abort the pass.
                        if (live.ContainsKey(id))
                            throw new InvalidDataException(
                                "Duplicate live device identity.");
                        // Types are trimmed and lowercased, so " WindowCovering " is stored as
                        // "windowcovering" and compares with the literals below.
                        live[id] = type.Trim().ToLowerInvariant();
                    }
                    // Stays false when the topology lookup fails with a non-fatal error; that
                    // failure is logged as ambiguous and the pass continues with false.
                    bool onlyPersistedRoot = false;
                    try
                    {
                        onlyPersistedRoot =
                            RootConfigurationStore.IsOnlyPersistedRoot(root);
                    }
                    catch (Exception topologyEx)
                        when (RootConfigurationStore.IsNonFatal(topologyEx))
                    {
                        LogDebug("[SETTINGS-MIGRATION][AMBIGUOUS] DriverId=["
                            + root + "] Reason=[TopologyUnavailable] ErrorType=["
                            + topologyEx.GetType().Name + "]");
                    }
                    // Saved container values per live device ID, filled only when the source still
                    // needs migration and a fresh saved-child snapshot is available for this root.
                    var savedMetadata = new Dictionary
                        <string, Newtonsoft.Json.Linq.JObject>(
                            StringComparer.Ordinal);
                    SavedChildIdentityAudit.Child child;
                    string factory;
                    if (_persistenceSource.NeedsMigration &&
                        LegacyInstallerSettingsMode
                            .TryGetFreshSavedChildMetadataSnapshot(
                                root, out var savedMetadataSource))
                        foreach (var candidate in savedMetadataSource)
                        {
                            child = candidate.Value;
                            // A saved child is used only when it is a live windowcovering whose
                            // serial number and controller ID both equal its key, whose make is
                            // the literal "TIG", whose model equals the live type, and whose
                            // configuration evidence is valid; every other child is skipped.
                            if (!(live.TryGetValue(candidate.Key, out factory)
                                && factory == "windowcovering"
                                && child.SerialNumber == candidate.Key
                                && child.ControllerId == candidate.Key
                                && child.Make == "TIG"
                                && child.Model == factory)
                                || !child.ConfigurationEvidenceValid) continue;
                            var values = new Newtonsoft.Json.Linq.JObject();
                            foreach (var field in new[]
                                {"ContainerLevel", "ContainerOrder"})
                            {
                                // A field is copied only when exactly one attribute has that ID
                                // and its value parses to an integer from 0 to 30: "12" is kept,
                                // while "31", "-1", "x" or two attributes with that ID are
                                // dropped. A child with neither field still gets an empty entry.
                                var matches = child.UserAttributes.Where(
                                    a => a.Id == field).ToList();
                                if (matches.Count == 1
                                    && int.TryParse(matches[0].PersistedValue,
                                        out var value)
                                    && value >= 0 && value <= 30)
                                    values[field] = value;
                            }
                            savedMetadata[candidate.Key] = values;
                        }
                    // The sanitizer receives all rows, this root, the live map, the topology
                    // answer and the saved values; from its result this method uses Active
                    // records, Blocked keys and the Merged, Conflicts and Stale counts.
                    var resolution = DeviceSettingsSanitizer.Resolve(
                        _persistenceSource, root, live,
                        onlyPersistedRoot, savedMetadata, LogDebug);
                    // Resolve emitted the single merged candidate.
                    // Validate that exact artifact; do not separately merge.
                    var resolvedDocument = new Newtonsoft.Json.Linq.JObject
                    {
                        ["Devices"] = new Newtonsoft.Json.Linq.JObject()
                    };
                    // Deep clones keep the validation document separate from the tokens held by
                    // the resolution result.
                    foreach (var item in resolution.Active)
                        resolvedDocument["Devices"][item.Key]
                            = item.Value.DeepClone();
                    // Re-parses the exact text of the active records; if any row does not come
                    // back canonical the pass throws and ends in the degraded branch below. The
                    // empty lambda discards the parser's log output.
                    var validated = DeviceSettingsSanitizer.Parse(
                        resolvedDocument.ToString(), _ => { });
                    if (validated.Rows.Any(r => !r.Canonical))
                        throw new InvalidDataException(
                            "Resolved settings validation failed.");
                    // Rows the source classified as stale known devices of this root are removed
                    // from all ten dictionaries and from provenance.
                    foreach (var row in _persistenceSource.Rows.Where(
                        r => r.Root == root && r.State ==
                        DeviceSettingsSanitizer.Classification.
                            StaleKnownDevice))
                        RemoveSettingsKey(root + SettingsKeySeparator
                            + row.Device);
                    // Blocked keys are remembered and their in-memory values dropped, so
                    // PerformSave writes nothing for them and EnsureDeviceDefaults will not
                    // recreate them until AcceptPersistenceConfiguration releases the key.
                    foreach (var blocked in resolution.Blocked)
                    {
                        PersistenceBlockedKeys.Add(blocked);
                        RemoveSettingsKey(blocked);
                    }
                    // Active records of types outside the installer list are skipped. For the
                    // rest, driver, type and online state are always written, and each setting
                    // only when the record carries a value, so a missing value keeps whatever the
                    // dictionary already holds.
                    foreach (var item in resolution.Active)
                    {
                        var settings = JsonConvert.DeserializeObject
                            <DeviceSettings>(item.Value.ToString());
                        if (!FactoryDevicesRequiringConfig.Contains(
                            settings.DeviceType))
                            continue;
                        string key = item.Key;
                        DeviceDriverIDs[key] = root;
                        DeviceTypes[key] = settings.DeviceType;
                        DeviceStates[key] = settings.Online;
                        if (settings.TileVisible.HasValue) TileVisibility[key]
                            = settings.TileVisible.Value;
                        if (settings.TileHomeVisible.HasValue)
                            TileHomeVisibility[key]
                                = settings.TileHomeVisible.Value;
                        if (settings.HVACVisible.HasValue) VisibilityHVACMODES[key]
                            = settings.HVACVisible.Value;
                        if (settings.AdvancedShadesMode.HasValue)
                            AdvancedShadesModeStates[key]
                                = settings.AdvancedShadesMode.Value;
                        if (settings.ShadedPercentVisibility.HasValue)
                            ShadedPercentVisibility[key]
                                = settings.ShadedPercentVisibility.Value;
                        if (settings.ContainerLevel.HasValue) ContainerLevelStates[key]
                            = settings.ContainerLevel.Value;
                        if (settings.ContainerOrder.HasValue) ContainerLevelOrder[key]
                            = settings.ContainerOrder.Value;
                        // Records as trusted only the fields the record lists as trusted, or every
                        // present field when the record has no trusted list.
                        InstallerValueProvenance.Record(root,
                            settings.DeviceID, settings.DeviceType,
                            GetTrustedLoadedInstallerFields(settings));
                    }
                    // Reached only when every step above succeeded; a throw leaves the root
                    // unmarked so the next call retries.
                    PersistencePreparedRoots.Add(root);
                    // A merge, a stale removal or a block means the file no longer matches memory,
                    // so a save is flagged; it still waits for the save gate.
                    if (resolution.Merged > 0 || resolution.Stale > 0 ||
                        resolution.Blocked.Count > 0) _isSavePending = true;
                    LogDebug("[SETTINGS-MIGRATION][READY] DriverId=["
                        + root + "] Active=[" + resolution.Active.Count
                        + "] Merged=[" + resolution.Merged
                        + "] Conflicts=[" + resolution.Conflicts
                        + "] Stale=[" + resolution.Stale + "] Unresolved=["
                        + resolution.Blocked.Count
                        + "] Commit=[existing-safe-save-gate]");
                }
                catch (Exception ex)
                    when (RootConfigurationStore.IsNonFatal(ex))
                {
                    // Clearing both flags closes the save gate; because the loaded flag is false,
                    // the next LoadFromFile call reads the file again.
                    _allowSettingsSave = false;
                    _settingsLoadedFromDisk = false;
                    LogDebug("[SETTINGS-MIGRATION][DEGRADED] DriverId=["
                        + root + "] ErrorType=["
                        + ex.GetType().Name + "] Expected=["
                        + RootConfigurationStore.IsExpected(ex)
                        + "] OriginalRetained=[true]");
                }
            }
        }
        /// <summary>
        /// Releases a blocked key when an installer patch brings usable values. For windowcovering
        /// both ContainerLevel and ContainerOrder must be supplied and each must be from 0 to 30:
        /// level 5 with no order stays blocked, level 31 with order 2 stays blocked, level 4 with
        /// order 2 is released. For any other type any patch releases the key.
        /// </summary>
        private static void AcceptPersistenceConfiguration(
            string key, string model, InstallerSettingsPatch patch)
        {
            lock (_saveLock)
            {
                if (!PersistenceBlockedKeys.Contains(key)) return;
                bool invalidBlind = model == "windowcovering"
                    && ((patch.ContainerLevel.HasValue
                        && patch.ContainerOrder.HasValue
                        && (patch.ContainerLevel < 0 || patch.ContainerLevel > 30
                            || patch.ContainerOrder < 0
                            || patch.ContainerOrder > 30))
                        || patch.ContainerLevel == null
                        || patch.ContainerOrder == null);
                if (invalidBlind) return;
                PersistenceBlockedKeys.Remove(key);
            }
        }

        /// <summary>
        /// Sends every message of this class to the shared logger under the "Settings" category.
        /// </summary>
        private static void LogDebug(string message)
        {
            MyLogger.LogDebug("Settings", message);
        }


        #region SettingsKey Helpers

        /// <summary>
        /// Builds the composite key "driver::device", trimming both parts and rewriting a GUID
        /// device ID in lowercase hyphenated form: "7" and "{ABCDEF00-0000-0000-0000-000000000001}"
        /// give "7::abcdef00-0000-0000-0000-000000000001", while "7" and " Blind1 " give
        /// "7::Blind1". A blank driver or device returns the device ID unchanged (empty for null),
        /// which is how raw legacy keys arise.
        /// </summary>
        private static string MakeSettingsKey(string driverId, string deviceId)
        {
            if (string.IsNullOrWhiteSpace(driverId) || string.IsNullOrWhiteSpace(deviceId))
                return deviceId ?? string.Empty;

            string canonicalDevice;
            Guid parsed;
            canonicalDevice = Guid.TryParse(deviceId, out parsed)
                ? parsed.ToString("D") : deviceId.Trim();
            return driverId.Trim() + SettingsKeySeparator + canonicalDevice;
        }

        /// <summary>
        /// Splits at the first separator: "7::a::b" gives driver "7" and device "a::b". A key
        /// without a separator, or one starting with it like "::x", returns false with an empty
        /// driver and the whole key as device.
        /// </summary>
        private static bool TrySplitSettingsKey(string settingsKey, out string driverId, out string deviceId)
        {
            driverId = string.Empty;
            deviceId = settingsKey ?? string.Empty;

            if (string.IsNullOrWhiteSpace(settingsKey))
                return false;

            int separatorIndex = settingsKey.IndexOf(SettingsKeySeparator, StringComparison.Ordinal);
            if (separatorIndex <= 0)
                return false;

            driverId = settingsKey.Substring(0, separatorIndex);
            deviceId = settingsKey.Substring(separatorIndex + SettingsKeySeparator.Length);
            return !string.IsNullOrWhiteSpace(driverId) && !string.IsNullOrWhiteSpace(deviceId);
        }

        /// <summary>
        /// Device part of a composite key, or the input itself for a raw key; callbacks always
        /// receive this value rather than the full key.
        /// </summary>
        private static string ExtractDeviceIdFromSettingsKey(string settingsKey)
        {
            string driverId;
            string deviceId;
            return TrySplitSettingsKey(settingsKey, out driverId, out deviceId)
                ? deviceId
                : settingsKey;
        }

        /// <summary>
        /// True for an exact raw match or for a composite key whose device part equals the ID.
        /// Comparison is ordinal, so no GUID normalization is applied here.
        /// </summary>
        private static bool SettingsKeyMatchesDeviceId(string settingsKey, string deviceId)
        {
            if (string.IsNullOrWhiteSpace(settingsKey) || string.IsNullOrWhiteSpace(deviceId))
                return false;

            if (string.Equals(settingsKey, deviceId, StringComparison.Ordinal))
                return true;

            string driverId;
            string splitDeviceId;
            return TrySplitSettingsKey(settingsKey, out driverId, out splitDeviceId)
                && string.Equals(splitDeviceId, deviceId, StringComparison.Ordinal);
        }

        /// <summary>
        /// With a driver ID the composite key is returned even when nothing is stored under it yet,
        /// so setters create it; without one the legacy search decides.
        /// </summary>
        private static string ResolveExistingSettingsKey(string driverId, string deviceId)
        {
            string composite = MakeSettingsKey(driverId, deviceId);
            if (!string.IsNullOrWhiteSpace(driverId))
                return composite;

            return ResolveLegacySettingsKey(deviceId);
        }

        // Resolves the storage key for the OLD deviceId-only public overloads.
        //
        // This helper also matches composite keys, because lifecycle
        // cleanup paths need to stay tolerant.
        private static string ResolveLegacySettingsKey(string deviceId)
        {
            // Blank input is returned as given (empty for null).
            if (string.IsNullOrWhiteSpace(deviceId))
                return deviceId ?? string.Empty;

            // An input that already contains the separator after its first character is taken as a
            // composite key and returned unchanged.
            if (deviceId.IndexOf(SettingsKeySeparator, StringComparison.Ordinal) > 0)
                return deviceId;

            // Gathers every distinct key in the ten settings dictionaries that equals the ID or
            // has it as device part; callback tables are not searched. With only "7::blind"
            // stored, "blind" resolves to "7::blind"; with "7::blind" and "8::blind" stored, the
            // ambiguity is logged and "blind" itself is returned.
            List<string> matches = DeviceDriverIDs.Keys
                .Concat(DeviceTypes.Keys)
                .Concat(DeviceStates.Keys)
                .Concat(TileVisibility.Keys)
                .Concat(TileHomeVisibility.Keys)
                .Concat(VisibilityHVACMODES.Keys)
                .Concat(AdvancedShadesModeStates.Keys)
                .Concat(ShadedPercentVisibility.Keys)
                .Concat(ContainerLevelStates.Keys)
                .Concat(ContainerLevelOrder.Keys)
                .Where(k => SettingsKeyMatchesDeviceId(k, deviceId))
                .Distinct(StringComparer.Ordinal)
                .ToList();

            if (matches.Count == 1)
                return matches[0];

            if (matches.Count > 1)
            {
                LogDebug("[SETTINGS][AMBIGUOUS_LEGACY_KEY] DeviceId=[" + deviceId + "] matches multiple DriverId::DeviceId entries. Caller must use the driver-aware overload. Matches=[" + string.Join(",", matches) + "]");
            }

            // No safe single match. For AddOrUpdate callers this lets us seed the
            // exact DriverID::DeviceId key without guessing another driver's entry.
            return deviceId;
        }

        #endregion

        #region Driver Version Tracking

        /// <summary>
        /// Blank input is ignored. The stored value is written with this driver's root config
        /// record the next time that file is saved.
        /// </summary>
        public static void SetCurrentDriverVersion(string driverId, string driverVersion)
        {
            if (string.IsNullOrWhiteSpace(driverId) || string.IsNullOrWhiteSpace(driverVersion))
                return;

            CurrentDriverVersions[driverId] = driverVersion;
        }

        /// <summary>
        /// Empty string when no version was loaded for this driver.
        /// </summary>
        public static string GetLoadedDriverVersion(string driverId)
        {
            string loadedDriverVersion;
            return LoadedDriverVersions.TryGetValue(driverId, out loadedDriverVersion)
                ? loadedDriverVersion
                : string.Empty;
        }

        /// <summary>
        /// True when no version was loaded or the loaded one differs ignoring case: "1.2.0" against
        /// "1.2.0" gives false, against "1.3.0" gives true.
        /// </summary>
        public static bool IsNewDriverVersion(string driverId, string currentDriverVersion)
        {
            string previousDriverVersion = GetLoadedDriverVersion(driverId);

            if (string.IsNullOrWhiteSpace(previousDriverVersion))
                return true;

            return !string.Equals(previousDriverVersion, currentDriverVersion, StringComparison.OrdinalIgnoreCase);
        }

        #endregion


        #region DB Settings

        // Sets database settings for a specific driver instance (DriverId).
        public static void SetDatabaseConfig(string driverId, string host, ushort port, string token)
        {
            // All checks run before the lock: a blank driver ID, a host the store rejects or port
            // 0 ends the call with nothing written. An empty token is stored as empty, and
            // HasDatabaseConfig later reports such a driver as not configured.
            if (string.IsNullOrWhiteSpace(driverId))
            {
                LogDebug("[DBCFG][ERROR] DriverId is empty. Database config not saved.");
                return;
            }

            if (!RootConfigurationStore.IsUsableHost(host?.Trim()))
            {
                LogDebug("[DBCFG][ERROR] " + driverId + " Host must be a bare IP address or hostname. Database config not saved.");
                return;
            }

            if (port == 0)
            {
                LogDebug("[DBCFG][ERROR] " + driverId + " Port is invalid. Database config not saved.");
                return;
            }

            if (string.IsNullOrWhiteSpace(token))
            {
                LogDebug("[DBCFG][WARNING] " + driverId + " Token is empty. Saving config anyway.");
                token = string.Empty;
            }

            // The file is written before memory is updated, so an exception from Save leaves the
            // in-memory config as it was.
            lock (_saveLock)
            {
                var record = new RootConfigurationStore.Record();
                record.Fields["DriverId"] = driverId;
                record.Fields["Host"] = host.Trim();
                record.Fields["Port"] = port.ToString(CultureInfo.InvariantCulture);
                record.Fields["Token"] = token.Trim();
                // The running driver's version is used when known; otherwise the version read from
                // disk is carried forward unchanged.
                record.Fields["DriverVersion"] = CurrentDriverVersions.TryGetValue(
                    driverId, out var currentVersion) ? currentVersion
                    : GetLoadedDriverVersion(driverId);
                RootConfigurationStore.Save(MainConfigFilePath, new[] { record });

                DriverDatabaseConfigs[driverId] = (host.Trim(), port, token.Trim());

                LogDebug("[ROOT-CONFIG][SAVED] DriverId=[" + driverId
                    + "] ConfigurationRequired=[false]");
            }
        }

        // Retrieves database settings for a specific driver instance (DriverId).
        public static (string Host, ushort Port, string Token)? GetDatabaseConfig(string driverId)
        {
            // Null means no config is held for this driver.
            if (DriverDatabaseConfigs.TryGetValue(driverId, out var config))
            {
                return config;
            }
            return null;
        }

        // Updates the saved token for a driver instance, keeping its host/port.
        public static void SetConnectionToken(string driverId, string token)
        {
            // Reuses host and port from memory and passes them back through SetDatabaseConfig, so
            // the same checks and file write apply to the new token.
            var config = GetDatabaseConfig(driverId);
            if (config == null)
            {
                LogDebug("[DBCFG][ERROR] " + driverId + " No database config. Token not saved.");
                return;
            }

            SetDatabaseConfig(driverId, config.Value.Host, config.Value.Port, token);
        }

        #endregion

        // For container registration ordering (legacy)
        public static int GetNextRegistrationOrder()
        {
            // Atomic increment, so concurrent registrations get distinct numbers; the first call
            // after a reset returns 1. DisposeContainerVariables and DeleteAllSettings set it back
            // to 0.
            return Interlocked.Increment(ref _registrationOrderCounter);
        }

        public static void RemoveCommandsForDevice(string containerId)
        {
            // Iterates over a snapshot so entries can be removed inside the loop; every entry
            // whose containerId matches is removed, whatever its key.
            foreach (var kvp in ContainerCommandMap.ToList())
            {
                if (kvp.Value.containerId == containerId)
                {
                    ContainerCommandMap.TryRemove(kvp.Key, out _);
                }
            }
        }

        public static void RemovePropertiesForDevice(string containerId)
        {
            // Same snapshot-and-remove pattern as RemoveCommandsForDevice.
            foreach (var kvp in ContainerPropertyMap.ToList())
            {
                if (kvp.Value.containerId == containerId)
                {
                    ContainerPropertyMap.TryRemove(kvp.Key, out _);
                }
            }
        }

        public static void SetExtensionUiDefinition(string containerId, string extensionUiDefinition)
        {
            // A later call for the same container replaces the earlier definition.
            ContainerExtensionUiDefinitions[containerId] = extensionUiDefinition;
        }

        public static string GetExtensionUiDefinition(string containerId)
        {
            // Null when no definition is stored for the container.
            return ContainerExtensionUiDefinitions.TryGetValue(containerId, out var val) ? val : null;
        }

        public static void RemoveExtensionUiDefinition(string containerId)
        {
            ContainerExtensionUiDefinitions.TryRemove(containerId, out _);
        }

        public static int GetBufferedDeviceCount()
        {
            // Counts the entries in ContainerLevelStates across all drivers.
            return ContainerLevelStates.Count;
        }

        /// <summary>
        /// Reopens startup buffering: level changes made from now on are held until a flush, and
        /// keys buffered so far are discarded.
        /// </summary>
        public static void BeginContainerStartupBuffer()
        {
            lock (BufferedDevicesLock)
            {
                OffloadingStarted = false;
                BufferedDevices.Clear();
            }

            LogDebug("[CONTAINER][BOOT][RESET] Container startup buffering reset. OffloadingStarted=False, buffer cleared.");
        }

        /// <summary>
        /// Drains the startup buffer once. The snapshot, clear and OffloadingStarted switch happen
        /// together under the lock, so a level change arriving during the flush goes to QueueUpdate
        /// instead of into a buffer nobody drains. Each key then gets its async tile callback under
        /// GlobalUpdateSemaphore, one at a time; a missing callback or an exception only skips that
        /// key. Pending container builds are flushed at the end.
        /// </summary>
        public static async Task FlushBufferedContainerUpdatesAsync()
        {
            List<string> bufferedIds;
            lock (BufferedDevicesLock)
            {
                bufferedIds = BufferedDevices
                    .Where(id => !string.IsNullOrWhiteSpace(id))
                    .Distinct()
                    .ToList();
                BufferedDevices.Clear();
                OffloadingStarted = true;
            }

            LogDebug($"[CONTAINER][FLUSH][START] BufferedCount=[{bufferedIds.Count}]");

            foreach (var deviceId in bufferedIds)
            {
                try
                {
                    // Buffered keys are usually composite and come back unchanged; a raw ID may
                    // resolve to its single composite key.
                    string settingsKey = ResolveLegacySettingsKey(deviceId);

                Func<string, Task> updateFunction;
                if (!TryGetAsyncAction(DeviceUpdateActions5, settingsKey, deviceId, out updateFunction))
                {
                    LogDebug("[CONTAINER][FLUSH][MISS] No update function for deviceId=[" + deviceId + "], settingsKey=[" + settingsKey + "]");
                    continue;
                }

                    await GlobalUpdateSemaphore.WaitAsync();
                    try
                    {
                        int level;
                        if (ContainerLevelStates.TryGetValue(settingsKey, out level))
                            LogDebug($"[CONTAINER][FLUSH][UPDATE] deviceId=[{deviceId}], settingsKey=[{settingsKey}], level=[{level}]");
                        // The callback receives the bare device ID, not the settings key.
                        await updateFunction(ExtractDeviceIdFromSettingsKey(settingsKey));
                        LogDebug($"[CONTAINER][FLUSH][DONE_DEVICE] deviceId=[{deviceId}]");
                    }
                    finally
                    {
                        // Released in finally so a failing callback cannot hold up the remaining
                        // devices.
                        GlobalUpdateSemaphore.Release();
                    }
                }
                catch (Exception ex)
                {
                    LogDebug($"[CONTAINER][FLUSH][ERROR] deviceId=[{deviceId}], error=[{ex}]");
                }
            }

            await ContainerManager.FlushPendingContainerBuildsAsync("StartupFlush");

            LogDebug("[CONTAINER][FLUSH][DONE]");
        }

        /// <summary>
        /// Replays stored container levels for one driver at startup. Only this driver's keys with
        /// a level above 0 are replayed; level 0, the default from EnsureDeviceDefaults, is
        /// skipped. Setting OffloadingStarted and clearing the buffer drops anything buffered
        /// earlier in favour of this replay, and later changes are queued directly.
        /// </summary>
        public static async Task FlushStartupContainerLevelsAsync(string driverId)
        {
            string normalizedDriverId = string.IsNullOrWhiteSpace(driverId)
                ? string.Empty
                : driverId.Trim();

            // Level 99 was the legacy global "Driver online, replay everything" signal.
            // It is intentionally ignored because global replay can
            // update a device that belongs to a different DriverId. Use the driver-aware
            // overload below for true startup container replay.
            if (string.IsNullOrWhiteSpace(normalizedDriverId))
            {
                LogDebug("[CONTAINER][STARTUP_FLUSH][SKIP] DriverId is empty. Startup container replay is intentionally not run without instance scope.");
                return;
            }

            List<string> startupIds;
            lock (BufferedDevicesLock)
            {
                OffloadingStarted = true;
                BufferedDevices.Clear();
                // Driver matching is ordinal on the split driver part, so "7" does not match "07";
                // raw keys without a driver part never match.
                startupIds = ContainerLevelStates
                    .Where(kvp => kvp.Value > 0 &&
                                  TrySplitSettingsKey(kvp.Key, out var settingsDriverId, out _) &&
                                  string.Equals(settingsDriverId,
                                                normalizedDriverId,
                                                StringComparison.Ordinal))
                    .Select(kvp => kvp.Key)
                    .Where(id => !string.IsNullOrWhiteSpace(id))
                    .Distinct(StringComparer.Ordinal)
                    .ToList();
            }

            LogDebug($"[CONTAINER][STARTUP_FLUSH][START] DriverId=[{normalizedDriverId}], ContainerLevelCount=[{startupIds.Count}]");

            foreach (var settingsKey in startupIds)
            {
                string deviceId = ExtractDeviceIdFromSettingsKey(settingsKey);

                try
                {
                    Func<string, Task> updateFunction;
                    if (!TryGetAsyncAction(DeviceUpdateActions5, settingsKey, deviceId, out updateFunction))
                    {
                        LogDebug("[CONTAINER][STARTUP_FLUSH][MISS] DriverId=[" + normalizedDriverId + "], DeviceId=[" + deviceId + "], SettingsKey=[" + settingsKey + "]");
                        continue;
                    }

                    await GlobalUpdateSemaphore.WaitAsync();
                    try
                    {
                        int storedLevel;
                        int level = ContainerLevelStates.TryGetValue(settingsKey, out storedLevel) ? storedLevel : 0;

                        LogDebug($"[CONTAINER][STARTUP_FLUSH][UPDATE] DriverId=[{normalizedDriverId}], DeviceId=[{deviceId}], SettingsKey=[{settingsKey}], Level=[{level}]");
                        await updateFunction(deviceId);
                        LogDebug($"[CONTAINER][STARTUP_FLUSH][DONE_DEVICE] DriverId=[{normalizedDriverId}], DeviceId=[{deviceId}]");
                    }
                    finally
                    {
                        GlobalUpdateSemaphore.Release();
                    }
                }
                catch (Exception ex)
                {
                    LogDebug($"[CONTAINER][STARTUP_FLUSH][ERROR] DriverId=[{normalizedDriverId}], DeviceId=[{deviceId}], SettingsKey=[{settingsKey}], Error=[{ex}]");
                }
            }

            await ContainerManager.FlushPendingContainerBuildsAsync("StartupContainerLevels:" + normalizedDriverId);

            LogDebug($"[CONTAINER][STARTUP_FLUSH][DONE] DriverId=[{normalizedDriverId}], ContainerLevelCount=[{startupIds.Count}]");
        }

        /// <summary>
        /// Legacy overload without driver scope; the key comes from the legacy search.
        /// </summary>
        public static void SetContainerLevel(string deviceId, int level)
        {
            SetContainerLevel(null, deviceId, level);
        }

        /// <summary>
        /// Stores the level, schedules a save, then either buffers the key (before offloading
        /// starts) or queues an async tile update. The pair "Start"/99 is the old replay signal and
        /// only logs; any other level for a device named "Start" is not stored but is still
        /// buffered or queued.
        /// </summary>
        public static void SetContainerLevel(string driverId, string deviceId, int level)
        {
            if (deviceId == "Start" && level == 99)
            {
                // Deprecated: Use FlushBufferedContainerUpdatesAsync instead.
                LogDebug("[CONTAINER][START][DEPRECATED] Use FlushBufferedContainerUpdatesAsync instead.");
                return;
            }

            string settingsKey = ResolveExistingSettingsKey(driverId, deviceId);
            string actualDeviceId = ExtractDeviceIdFromSettingsKey(settingsKey);

            if (actualDeviceId != "Start")
            {
                ContainerLevelStates[settingsKey] = level;
                ScheduleSave();
                LogDebug($"[LOADING] ContainerLevelStates {settingsKey} to {level}");
            }

            // Tested and added under the lock, so a flush cannot take its snapshot between the
            // check and the add.
            lock (BufferedDevicesLock)
            {
                if (!OffloadingStarted)
                {
                    BufferedDevices.Add(settingsKey);
                    LogDebug($"[CONTAINER][BUFFER][ADD] deviceId=[{actualDeviceId}], settingsKey=[{settingsKey}], level=[{level}], BufferedCount=[{BufferedDevices.Count}]");
                    return;
                }
            }

            QueueUpdate(settingsKey);
        }

        /// <summary>
        /// Starts a background update for one key when a tile callback is found and does nothing
        /// otherwise. The task waits its turn on GlobalUpdateSemaphore, keeps at least
        /// GlobalUpdateInterval between starts, logs and swallows callback errors, and releases the
        /// semaphore in finally.
        /// </summary>
        private static void QueueUpdate(string deviceId)
        {
            Func<string, Task> updateFunction;

            string settingsKey = ResolveLegacySettingsKey(deviceId);

            if (TryGetAsyncAction(DeviceUpdateActions5, settingsKey, deviceId, out updateFunction))
            {
                var task = Task.Run(async () =>
                {
                    await GlobalUpdateSemaphore.WaitAsync();
                    try
                    {
                        DateTime now = DateTime.UtcNow;
                        // Example: if the previous update started 40 ms ago, 100 - 40 = 60 ms is
                        // awaited while still holding the semaphore.
                        TimeSpan waitTime = GlobalUpdateInterval - (now - _lastGlobalUpdateTime);
                        if (waitTime > TimeSpan.Zero)
                        {
                            await Task.Delay(waitTime);
                        }
                        _lastGlobalUpdateTime = DateTime.UtcNow;

                        int state;
                        if (ContainerLevelStates.TryGetValue(settingsKey, out state))
                        {
                            LogDebug($"[UPDATE] ContainerLevelStates {settingsKey} to {state}");
                        }

                        LogDebug("[CONTAINER][QUEUE_UPDATE][START] deviceId=[" + deviceId + "]");
                        await updateFunction(ExtractDeviceIdFromSettingsKey(settingsKey));
                        LogDebug("[CONTAINER][QUEUE_UPDATE][DONE] deviceId=[" + deviceId + "]");
                    }
                    catch (Exception ex)
                    {
                        LogDebug($"[ERROR] Update failed for {deviceId}: {ex.Message}");
                    }
                    finally
                    {
                        GlobalUpdateSemaphore.Release();
                    }
                });
                // Records the last task started for the argument as passed in, not for the
                // resolved key.
                DeviceUpdateQueues[deviceId] = task;
            }
        }

        public static int? GetContainerLevel(string deviceId)
        {
            return GetContainerLevel(null, deviceId);
        }

        public static int? GetContainerLevel(string driverId, string deviceId)
        {
            string settingsKey = ResolveExistingSettingsKey(driverId, deviceId);
            // Null when no level is stored, which callers can tell apart from a stored 0.
            return ContainerLevelStates.TryGetValue(settingsKey, out int level) ? level : (int?)null;
        }

        public static int? GetContainerOrder(string deviceId)
        {
            return GetContainerOrder(null, deviceId);
        }

        public static int? GetContainerOrder(string driverId, string deviceId)
        {
            string settingsKey = ResolveExistingSettingsKey(driverId, deviceId);
            // Null when no order is stored for the key.
            return ContainerLevelOrder.TryGetValue(settingsKey, out int order) ? order : (int?)null;
        }

        /// <summary>
        /// Counts per prefix and container number, but the returned ID holds only prefix and count:
        /// the first two calls for container 3 give "BTN1" and "BTN2", and the first call for
        /// container 4 also gives "BTN1".
        /// </summary>
        public static string GetNextButtonId(int containerNum) => $"BTN{ControlIdCounters.AddOrUpdate($"BTN{containerNum}", 1, (_, prev) => prev + 1)}";
        public static string GetNextGenericId(int containerNum) => $"GEN{ControlIdCounters.AddOrUpdate($"GEN{containerNum}", 1, (_, prev) => prev + 1)}";
        public static string GetNextLabelId(int containerNum) => $"LBL{ControlIdCounters.AddOrUpdate($"LBL{containerNum}", 1, (_, prev) => prev + 1)}";
        public static string GetNextTextDisplayId(int containerNum) => $"TXD{ControlIdCounters.AddOrUpdate($"TXD{containerNum}", 1, (_, prev) => prev + 1)}";

        /// <summary>
        /// Clears the counters of every container, so each prefix/container pair starts again at 1.
        /// </summary>
        public static void ClearControlIdCounters()
        {
            ControlIdCounters.Clear();
        }

        /// <summary>
        /// Removes one container's command and property entries and its UI definition, then resets
        /// the control ID counters and the registration order counter, both of which are shared by
        /// every container.
        /// </summary>
        public static void DisposeContainerVariables(string containerId)
        {
            RemoveCommandsForDevice(containerId);
            MyLogger.LogDebug("DISPOSE", $"[1] Settings Removed all command mappings for container '{containerId}'.");

            RemovePropertiesForDevice(containerId);
            MyLogger.LogDebug("SETTINGS", $"[2] Settings Removed all property mappings for container '{containerId}'.");

            RemoveExtensionUiDefinition(containerId);
            MyLogger.LogDebug("SETTINGS", $"[3] Settings Removed UI definition for container '{containerId}'.");

            ClearControlIdCounters();
            MyLogger.LogDebug("SETTINGS", $"[4] Settings Reset control ID counters for container '{containerId}'.");

            _registrationOrderCounter = 0;
            MyLogger.LogDebug("SETTINGS", $"[5] Settings Reset registration order counter for container '{containerId}'.");

            MyLogger.LogDebug("SETTINGS", $"[6] Settings Completed cleanup for container '{containerId}'.");
        }

        /// <summary>
        /// Legacy registration under the raw device ID: the first callback for an ID stays and
        /// later ones are ignored.
        /// </summary>
        public static void RegisterDevice1(string deviceId, Action<string> updateFunction)
        {
            if (!DeviceUpdateActions1.ContainsKey(deviceId))
            {
                DeviceUpdateActions1[deviceId] = updateFunction;
            }
        }

        public static void RegisterDevice2(string deviceId, Action<string> updateFunction)
        {
            if (!DeviceUpdateActions2.ContainsKey(deviceId))
            {
                DeviceUpdateActions2[deviceId] = updateFunction;
            }
        }

        public static void RegisterDevice3(string deviceId, Action<string> updateFunction)
        {
            if (!DeviceUpdateActions3.ContainsKey(deviceId))
            {
                DeviceUpdateActions3[deviceId] = updateFunction;
            }
        }

        public static void RegisterDevice4(string deviceId, Action<string> updateFunction)
        {
            if (!DeviceUpdateActions4.ContainsKey(deviceId))
            {
                DeviceUpdateActions4[deviceId] = updateFunction;
            }
        }

        /// <summary>
        /// Unlike the other legacy registrations, this one replaces an existing async callback.
        /// </summary>
        public static void RegisterDevice5(string deviceId, Func<string, Task> updateFunction)
        {
            DeviceUpdateActions5[deviceId] = updateFunction;
        }

        public static void RegisterDevice6(string deviceId, Action<string> updateFunction)
        {
            if (!DeviceUpdateActions6.ContainsKey(deviceId))
            {
                DeviceUpdateActions6[deviceId] = updateFunction;
            }
        }

        public static void RegisterDevice7(string deviceId, Action<string> updateFunction)
        {
            if (!DeviceUpdateActions7.ContainsKey(deviceId))
            {
                DeviceUpdateActions7[deviceId] = updateFunction;
            }
        }

        #region Driver-aware callback registration

        /// <summary>
        /// Driver-aware registration under the composite key; blank IDs or a null callback are
        /// ignored, and a later call replaces the earlier callback.
        /// </summary>
        public static void RegisterDevice1(string driverId, string deviceId, Action<string> updateFunction)
        {
            if (string.IsNullOrWhiteSpace(driverId) || string.IsNullOrWhiteSpace(deviceId) || updateFunction == null)
                return;

            DeviceUpdateActions1[MakeSettingsKey(driverId, deviceId)] = updateFunction;
        }

        public static void RegisterDevice2(string driverId, string deviceId, Action<string> updateFunction)
        {
            if (string.IsNullOrWhiteSpace(driverId) || string.IsNullOrWhiteSpace(deviceId) || updateFunction == null)
                return;

            DeviceUpdateActions2[MakeSettingsKey(driverId, deviceId)] = updateFunction;
        }

        public static void RegisterDevice3(string driverId, string deviceId, Action<string> updateFunction)
        {
            if (string.IsNullOrWhiteSpace(driverId) || string.IsNullOrWhiteSpace(deviceId) || updateFunction == null)
                return;

            DeviceUpdateActions3[MakeSettingsKey(driverId, deviceId)] = updateFunction;
        }

        public static void RegisterDevice4(string driverId, string deviceId, Action<string> updateFunction)
        {
            if (string.IsNullOrWhiteSpace(driverId) || string.IsNullOrWhiteSpace(deviceId) || updateFunction == null)
                return;

            DeviceUpdateActions4[MakeSettingsKey(driverId, deviceId)] = updateFunction;
        }

        /// <summary>
        /// Callbacks registered here are what QueueUpdate and both flush methods find first, since
        /// they look up the composite key before any raw fallback.
        /// </summary>
        public static void RegisterDevice5(string driverId, string deviceId, Func<string, Task> updateFunction)
        {
            if (string.IsNullOrWhiteSpace(driverId) || string.IsNullOrWhiteSpace(deviceId) || updateFunction == null)
                return;

            DeviceUpdateActions5[MakeSettingsKey(driverId, deviceId)] = updateFunction;
        }

        public static void RegisterDevice6(string driverId, string deviceId, Action<string> updateFunction)
        {
            if (string.IsNullOrWhiteSpace(driverId) || string.IsNullOrWhiteSpace(deviceId) || updateFunction == null)
                return;

            DeviceUpdateActions6[MakeSettingsKey(driverId, deviceId)] = updateFunction;
        }

        public static void RegisterDevice7(string driverId, string deviceId, Action<string> updateFunction)
        {
            if (string.IsNullOrWhiteSpace(driverId) || string.IsNullOrWhiteSpace(deviceId) || updateFunction == null)
                return;

            DeviceUpdateActions7[MakeSettingsKey(driverId, deviceId)] = updateFunction;
        }

        #endregion

        /// <summary>
        /// Removes this owner's callbacks for one device from all seven tables; a callback
        /// registered under the same key by another owner stays. A blank driver ID or null owner
        /// does nothing.
        /// </summary>
        internal static void UnregisterDeviceActions(
            string driverId,
            string deviceId,
            DeviceBase owner)
        {
            if (string.IsNullOrWhiteSpace(driverId) || owner == null) return;
            string key = MakeSettingsKey(driverId, deviceId);
            RemoveOwnedAction(DeviceUpdateActions1, key, owner);
            RemoveOwnedAction(DeviceUpdateActions2, key, owner);
            RemoveOwnedAction(DeviceUpdateActions3, key, owner);
            RemoveOwnedAction(DeviceUpdateActions4, key, owner);
            RemoveOwnedAction(DeviceUpdateActions5, key, owner);
            RemoveOwnedAction(DeviceUpdateActions6, key, owner);
            RemoveOwnedAction(DeviceUpdateActions7, key, owner);
        }
        /// <summary>
        /// Removes only when the stored delegate's Target is the owner. Removal through ICollection
        /// with the key/value pair deletes the entry only if it still holds that same delegate, so
        /// a replacement registered in between is kept.
        /// </summary>
        private static void RemoveOwnedAction<T>(
            ConcurrentDictionary<string, T> actions,
            string key,
            object owner) where T : class
        {
            T action;
            if (actions.TryGetValue(key, out action) &&
                (action as Delegate)?.Target == owner)
                ((ICollection<KeyValuePair<string, T>>)actions).Remove(
                    new KeyValuePair<string, T>(key, action));
        }

        /// <summary>
        /// Looks up the callback under the settings key first. The raw device ID is tried only when
        /// the key equals that ID, i.e. no composite key was resolved, so a composite lookup never
        /// falls back to a raw registration.
        /// </summary>
        private static bool TryGetAction(
            ConcurrentDictionary<string, Action<string>> dictionary,
            string settingsKey,
            string deviceId,
            out Action<string> action)
        {
            if (!string.IsNullOrWhiteSpace(settingsKey) && dictionary.TryGetValue(settingsKey, out action))
                return true;

            // Backward-compatible fallback for old registrations made without driver scope.
            if (string.Equals(settingsKey, deviceId, StringComparison.Ordinal) &&
                !string.IsNullOrWhiteSpace(deviceId) &&
                dictionary.TryGetValue(deviceId, out action))
                return true;

            action = null;
            return false;
        }

        /// <summary>
        /// Same lookup rule as TryGetAction, for the async tile callbacks.
        /// </summary>
        private static bool TryGetAsyncAction(
            ConcurrentDictionary<string, Func<string, Task>> dictionary,
            string settingsKey,
            string deviceId,
            out Func<string, Task> action)
        {
            if (!string.IsNullOrWhiteSpace(settingsKey) && dictionary.TryGetValue(settingsKey, out action))
                return true;

            // Backward-compatible fallback for old registrations made without driver scope.
            if (string.Equals(settingsKey, deviceId, StringComparison.Ordinal) &&
                !string.IsNullOrWhiteSpace(deviceId) &&
                dictionary.TryGetValue(deviceId, out action))
                return true;

            action = null;
            return false;
        }

        /// <summary>
        /// Device ID comes first in this signature; the driver is stored under the composite key
        /// and blank input is ignored.
        /// </summary>
        public static void SetDeviceDriverID(string deviceId, string driverId)
        {
            if (!string.IsNullOrWhiteSpace(deviceId) && !string.IsNullOrWhiteSpace(driverId))
            {
                DeviceDriverIDs[MakeSettingsKey(driverId, deviceId)] = driverId;
            }
        }

        public static void SetDeviceType(string deviceId, string deviceType)
        {
            if (!string.IsNullOrWhiteSpace(deviceId) && !string.IsNullOrWhiteSpace(deviceType))
            {
                // Do not seed blindly on the raw deviceId. If the exact composite
                // key already exists, update that key. If only one matching composite
                // key exists, update that one safely. Otherwise keep the raw deviceId
                // as a temporary seed so startup bindings can move/migrate it later.
                string settingsKey = ResolveLegacySettingsKey(deviceId);
                // Stored trimmed and lowercased, the form every type comparison in this class
                // expects.
                DeviceTypes[settingsKey] = NormalizeDeviceType(deviceType);
            }
        }

        /// <summary>
        /// Writes driver and normalized type together under the composite key; all three inputs
        /// must be non-blank.
        /// </summary>
        public static void SetDeviceIdentity(string driverId, string deviceId, string deviceType)
        {
            if (string.IsNullOrWhiteSpace(driverId) || string.IsNullOrWhiteSpace(deviceId) || string.IsNullOrWhiteSpace(deviceType))
                return;

            string settingsKey = MakeSettingsKey(driverId, deviceId);
            DeviceDriverIDs[settingsKey] = driverId;
            DeviceTypes[settingsKey] = NormalizeDeviceType(deviceType);
        }

        /// <summary>
        /// True when the device's stored type is known and at least one setting relevant to it is
        /// stored: a tile flag for the listed types, the HVAC flag for thermostats, or any shade or
        /// container value for window coverings. No stored type, or nothing relevant stored, gives
        /// false.
        /// </summary>
        public static bool HasInstallerSettings(string driverId, string deviceId)
        {
            if (string.IsNullOrWhiteSpace(driverId) || string.IsNullOrWhiteSpace(deviceId))
                return false;

            string settingsKey = MakeSettingsKey(driverId, deviceId);
            string normalizedDeviceType;
            if (DeviceTypes.TryGetValue(settingsKey, out var deviceType))
            {
                normalizedDeviceType = NormalizeDeviceType(deviceType);
            }
            else
            {
                return false;
            }

            if (DeviceTypesWithTileVisibilitySettings.Contains(normalizedDeviceType) &&
                (TileVisibility.ContainsKey(settingsKey) || TileHomeVisibility.ContainsKey(settingsKey)))
            {
                return true;
            }

            if (normalizedDeviceType == "thermostat" && VisibilityHVACMODES.ContainsKey(settingsKey))
            {
                return true;
            }

            if (normalizedDeviceType == "windowcovering" &&
                (AdvancedShadesModeStates.ContainsKey(settingsKey) ||
                 ShadedPercentVisibility.ContainsKey(settingsKey) ||
                 ContainerLevelStates.ContainsKey(settingsKey) ||
                 ContainerLevelOrder.ContainsKey(settingsKey)))
            {
                return true;
            }

            return false;
        }

        public static string GetDeviceDriverID(string deviceId)
        {
            // Raw-ID lookup; null when the resolved key holds no driver.
            string settingsKey = ResolveLegacySettingsKey(deviceId);
            return DeviceDriverIDs.TryGetValue(settingsKey, out var driverId) ? driverId : null;
        }

        public static string GetDeviceDriverID(string driverId, string deviceId)
        {
            string settingsKey = ResolveExistingSettingsKey(driverId, deviceId);
            return DeviceDriverIDs.TryGetValue(settingsKey, out var resolvedDriverId) ? resolvedDriverId : null;
        }

        public static string GetDeviceType(string deviceId)
        {
            string settingsKey = ResolveLegacySettingsKey(deviceId);
            return DeviceTypes.TryGetValue(settingsKey, out var deviceType) ? deviceType : null;
        }

        public static string GetDeviceType(string driverId, string deviceId)
        {
            string settingsKey = ResolveExistingSettingsKey(driverId, deviceId);
            return DeviceTypes.TryGetValue(settingsKey, out var deviceType) ? deviceType : null;
        }

        private static void WriteTextFileSafely(string path, string content)
        {
            // Driver settings are loaded from unsanitized SIMPL/module
            // input.  Never save that in-memory aggregate directly over the
            // only copy.  Preserve the existing schema
            // (bare boolean/integer visibility values, not a new wrapper)
            // but persist only records proven canonical from disk.
            if (path == ConfigFilePath)
            {
                DeviceSettingsSanitizer.Save(path, content);
                return;
            }

            PersistentTextFile.Write(path, content);
        }

        /// <summary>
        /// Copies the settings file to a sibling named with a UTC timestamp suffix
        /// ".bad_yyyyMMdd_HHmmss", overwriting one of the same name. Copy errors are only logged,
        /// so the load exception that led here is still rethrown by the caller.
        /// </summary>
        private static void BackupUnreadableSettingsFile(string reason)
        {
            try
            {
                if (!File.Exists(ConfigFilePath)) return;

                string backupPath = ConfigFilePath + ".bad_" + DateTime.UtcNow.ToString("yyyyMMdd_HHmmss");
                File.Copy(ConfigFilePath, backupPath, true);
                LogDebug("[FILE][BACKUP_BAD] Existing settings file backed up before rebuild. Reason=[" + reason + "], Backup=[" + backupPath + "]");
            }
            catch (Exception ex)
            {
                LogDebug("[FILE][BACKUP_BAD][ERROR] " + ex.Message);
            }
        }

        /// <summary>
        /// Writes the installer settings file from memory. It runs only when a save is pending and
        /// the gate is open, writes one record per key that has a driver and a supported type,
        /// fills each type's fields with defaults where memory holds nothing, and skips the write
        /// when the text equals the file. The root config file is written separately.
        /// </summary>
        public static void PerformSave()
        {
            lock (_saveLock)
            {
                if (!_isSavePending)
                    return;

                if (!IsSettingsSaveGateOpen())
                {
                    LogDebug("[SAVE-GATE][BLOCKED] PerformSave blocked before safe gate. "
                        + $"Loaded=[{_settingsLoadedFromDisk}], Allow=[{_allowSettingsSave}]");
                    return;
                }

                try
                {
                    // Cleared before building, and set again in the catch, so a failed write is
                    // retried by the next scheduled or forced save.
                    _isSavePending = false;

                    // Union of keys from all ten dictionaries, since a device may have entries in
                    // only some of them.
                    var allKeys = new HashSet<string>(StringComparer.Ordinal);
                    allKeys.UnionWith(DeviceDriverIDs.Keys);
                    allKeys.UnionWith(DeviceTypes.Keys);
                    allKeys.UnionWith(DeviceStates.Keys);
                    allKeys.UnionWith(TileVisibility.Keys);
                    allKeys.UnionWith(TileHomeVisibility.Keys);
                    allKeys.UnionWith(VisibilityHVACMODES.Keys);
                    allKeys.UnionWith(AdvancedShadesModeStates.Keys);
                    allKeys.UnionWith(ShadedPercentVisibility.Keys);
                    allKeys.UnionWith(ContainerLevelStates.Keys);
                    allKeys.UnionWith(ContainerLevelOrder.Keys);

                    var settings = new SettingsData();
                    var summary = new Dictionary<string, Dictionary<string, int>>();

                    // Ordinal key order makes the output text the same for the same state, which
                    // the unchanged-text comparison below depends on.
                    foreach (string key in allKeys.OrderBy(id => id, StringComparer.Ordinal))
                    {
                        // Blocked keys are left out until an installer patch releases them.
                        if (PersistenceBlockedKeys.Contains(key)) continue;
                        // Composite keys resolve to themselves; keys for which no driver or type
                        // can be found are dropped by the next check.
                        string driverId = GetDeviceDriverID(key);
                        string deviceType = NormalizeDeviceType(GetDeviceType(key));

                        if (string.IsNullOrWhiteSpace(driverId) || string.IsNullOrWhiteSpace(deviceType))
                        {
                            // Legacy/global records are no longer part of the
                            // installer settings model once the factory type is
                            // derived from the driver's original SIMPL data.
                            // Do not save them, and do not manufacture DriverID/type.
                            continue;
                        }

                        if (!FactoryDevicesRequiringConfig.Contains(deviceType))
                        {
                            // Belt-and-suspenders safety:
                            // If an older/native-only row ever sneaks into in-memory
                            // registries, never persist it to the installer settings file.
                            // This also lets cleanup migration rewrite the file using
                            // only real installer settings.
                            continue;
                        }

                        // The output key is rebuilt from the stored driver and the device part, so
                        // a raw key that still carries a driver is written in composite form.
                        string deviceId = ExtractDeviceIdFromSettingsKey(key);
                        string settingsKey = MakeSettingsKey(driverId, deviceId);

                        if (!summary.ContainsKey(driverId))
                            summary[driverId] = new Dictionary<string, int>();

                        if (!summary[driverId].ContainsKey(deviceType))
                            summary[driverId][deviceType] = 0;

                        // Example: driver "7" with two window coverings and a thermostat yields
                        // {"7":{"windowcovering":2,"thermostat":1}}.
                        summary[driverId][deviceType]++;

                        bool state;
                        var deviceSettings = new DeviceSettings
                        {
                            DriverID = driverId,
                            DeviceID = deviceId,
                            DeviceType = deviceType,
                            Online = DeviceStates.TryGetValue(key, out state) ? state : false
                        };

                        // Installer-visible factory/device types.
                        // This must stay explicit; otherwise thermostat and other non-visible-control
                        // devices can save only DriverID/DeviceType with no resettable settings section.
                        if (DeviceTypesWithTileVisibilitySettings.Contains(deviceType))
                        {
                            // Defaults when memory holds nothing: room tile visible, home tile
                            // hidden; below, HVAC modes visible, three-button shades, percent
                            // shown, level 0 and order 0.
                            deviceSettings.TileVisible = TileVisibility.TryGetValue(key, out bool vis) ? vis : true;
                            deviceSettings.TileHomeVisible = TileHomeVisibility.TryGetValue(key, out bool homeVis) ? homeVis : false;
                        }

                        if (deviceType == "thermostat")
                        {
                            deviceSettings.HVACVisible = VisibilityHVACMODES.TryGetValue(key, out bool hvacVisible) ? hvacVisible : true;
                        }

                        if (deviceType == "windowcovering")
                        {
                            deviceSettings.AdvancedShadesMode = AdvancedShadesModeStates.TryGetValue(key, out bool advShadesMode) ? advShadesMode : true;
                            deviceSettings.ShadedPercentVisibility = ShadedPercentVisibility.TryGetValue(key, out bool shadedPercent) ? shadedPercent : true;
                            deviceSettings.ContainerLevel = ContainerLevelStates.TryGetValue(key, out int containerLevel) ? containerLevel : 0;
                            deviceSettings.ContainerOrder = ContainerLevelOrder.TryGetValue(key, out int containerOrder) ? containerOrder : 0;
                        }

                        // Only public-changed writes are marked trusted. Defaults,
                        // startup backfill, and legacy values are ambiguous and must
                        // not override newer human edits after restart.
                        deviceSettings.TrustedConfigurationItemIds
                            = InstallerValueProvenance.Snapshot(
                                driverId, deviceId, deviceType);
                        settings.Devices[settingsKey] = deviceSettings;
                    }

                    settings.Summary = summary;
                    // Null properties are omitted, so a thermostat record carries no shade or
                    // container fields and a fan record no HVAC field.
                    string json = JsonConvert.SerializeObject(
                        settings,
                        Formatting.Indented,
                        new JsonSerializerSettings
                        {
                            NullValueHandling = NullValueHandling.Ignore
                        });

                    // An exact text match means nothing to write; the pending flag was already
                    // cleared, so no retry follows.
                    if (File.Exists(ConfigFilePath))
                    {
                        string currentJson = File.ReadAllText(ConfigFilePath);

                        if (string.Equals(currentJson, json, StringComparison.Ordinal))
                        {
                            LogDebug("[FILE][0] --------------------------------------------");
                            LogDebug("[UP-TO-DATE] Settings unchanged. No save required.");
                            LogDebug("[FILE][0] --------------------------------------------");
                            return;
                        }

                        LogDebug("[FILE][2] --------------------------------------------");
                        LogDebug("[CHANGED] Settings file will be replaced safely.");
                        LogDebug("[FILE][2] --------------------------------------------");
                    }

                    // This path goes through the sanitizer's Save.
                    WriteTextFileSafely(ConfigFilePath, json);

                    LogDebug("[FILE][1] --------------------------------------------");
                    LogDebug("[SAVED-NEW] Settings saved to file.");
                    LogDebug("[FILE][1] --------------------------------------------");
                }
                catch (Exception ex)
                {
                    // Restoring the flag lets the next ScheduleSave, SaveNow or gate reopening try
                    // again.
                    _isSavePending = true;
                    LogDebug("[ERROR] Failed to save settings: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Holds _saveLock for the whole load, so no save or reconciliation can interleave with it.
        /// </summary>
        public static void LoadFromFile()
        {
            lock (_saveLock)
            {
                LoadFromFileCore();
            }
        }


        /// <summary>
        /// Loads the settings file at most once per app-domain. It closes the save gate and cancels
        /// pending saves, reads the sanitized records, clears the setting dictionaries and
        /// provenance, and refills them from records with a driver ID and a supported type,
        /// backfilling defaults without scheduling. On success the loaded flag is set but saving
        /// stays off until EnableSettingsSave; on failure the file is backed up and the exception
        /// rethrown.
        /// </summary>
        private static void LoadFromFileCore()
        {
            lock (_saveGateLock)
            {
                if (_settingsLoadedFromDisk)
                {
                    LogDebug("[LOAD][SKIP] Settings already loaded in this app-domain.");
                    return;
                }

                // While loading, prevent stale in-memory data from being written back
                // until load succeeds and the save gate is explicitly reopened.
                _allowSettingsSave = false;
            }

            // Re-entering _saveLock here is allowed because C# locks are reentrant on the same
            // thread, and LoadFromFile already holds it.
            lock (_saveLock)
            {
                // Saves requested before the load are dropped so they cannot write pre-load memory
                // over the file.
                _isSavePending = false;
                try
                {
                    // Stopping the timer is best effort; any exception from it is ignored.
                    SaveTimer.Stop();
                }
                catch
                {
                }
            }

            try
            {
                // The dictionaries are cleared only after this read succeeds, so a read failure
                // leaves the previous in-memory state untouched.
                var settings = ReadSanitizedDeviceSettings();

                // Legacy/bad records are intentionally excluded from active runtime state.
                // This prevents new/native drivers from receiving installer-only settings.
                InstallerValueProvenance.Clear();
                DeviceStates.Clear();
                TileVisibility.Clear();
                TileHomeVisibility.Clear();
                VisibilityHVACMODES.Clear();
                AdvancedShadesModeStates.Clear();
                ShadedPercentVisibility.Clear();
                ContainerLevelStates.Clear();
                ContainerLevelOrder.Clear();
                DeviceDriverIDs.Clear();
                DeviceTypes.Clear();

                int skippedLegacyRecords = 0;
                int migratedLegacyKeys = 0;
                int backfilledDefaults = 0;
                int skippedUnsupportedNativeRecords = 0;
                var loadedSettingsKeys = new HashSet<string>(StringComparer.Ordinal);
                var semanticDuplicateKeys = new HashSet<string>(StringComparer.Ordinal);

                foreach (var entry in settings.Devices)
                {
                    string fileKey = entry.Key;
                    var value = entry.Value;

                    // Blank keys and null records are counted as legacy skips.
                    if (string.IsNullOrWhiteSpace(fileKey) || value == null)
                    {
                        skippedLegacyRecords++;
                        continue;
                    }

                    bool hasIdentity = !string.IsNullOrWhiteSpace(value.DriverID) &&
                                       !string.IsNullOrWhiteSpace(value.DeviceType);

                    if (!hasIdentity)
                    {
                        // Do not manufacture a fake driver/type from a SIMPL device
                        // name.  A record without persisted identity is ambiguous:
                        // leave it on disk for audit, but keep it out of live state.
                        skippedLegacyRecords++;
                        LogDebug("[MIGRATION][LEGACY_SKIP] FileKey=[" + fileKey + "] missing DriverID or DeviceType. Record excluded from active multi-instance state.");
                        continue;
                    }

                    string normalizedDeviceType = NormalizeDeviceType(value.DeviceType);

                    // Types outside the installer list are counted and left out of memory; because
                    // a save is then flagged, the next save rewrites the file without them.
                    if (!FactoryDevicesRequiringConfig.Contains(normalizedDeviceType))
                    {
                        skippedUnsupportedNativeRecords++;
                        LogDebug("[MIGRATION][UNSUPPORTED_NATIVE_SKIP] FileKey=[" + fileKey + "], DriverID=[" + value.DriverID + "], Type=[" + normalizedDeviceType + "] excluded from installer settings cleanup state.");
                        continue;
                    }

                    // For a non-composite file key the record's own DeviceID wins, falling back to
                    // the key; for a composite key the key's device part is used instead.
                    string deviceId = !string.IsNullOrWhiteSpace(value.DeviceID)
                        ? value.DeviceID
                        : fileKey;

                    string settingsKey;
                    // Example: file key "blind" with DriverID "7" becomes "7::blind" and counts as
                    // migrated; file key "7::blind" is kept as it is.
                    if (TrySplitSettingsKey(fileKey, out _, out var splitDeviceId))
                    {
                        settingsKey = fileKey;
                        deviceId = splitDeviceId;
                    }
                    else
                    {
                        settingsKey = MakeSettingsKey(value.DriverID, deviceId);
                        if (!string.Equals(settingsKey, fileKey, StringComparison.Ordinal))
                            migratedLegacyKeys++;
                    }

                    // A composite file key must agree with its record: driver part equal to
                    // DriverID and, when DeviceID is present, device part equal to DeviceID. Key
                    // "7::blind" with DriverID "8" disagrees.
                    bool agreesWithFilePath = !TrySplitSettingsKey(fileKey, out var fileDriverId, out var fileDeviceId)
                        || (string.Equals(fileDriverId, value.DriverID, StringComparison.Ordinal)
                            && (string.IsNullOrWhiteSpace(value.DeviceID)
                                || string.Equals(fileDeviceId, value.DeviceID, StringComparison.Ordinal)));
                    // A disagreeing record, or a second record that lands on an already loaded
                    // key, loses trusted provenance for that key; once a key is marked, later
                    // records for it get none either. Their values are still loaded below and
                    // overwrite earlier ones.
                    if (!agreesWithFilePath || !loadedSettingsKeys.Add(settingsKey))
                    {
                        semanticDuplicateKeys.Add(settingsKey);
                        InstallerValueProvenance.Remove(settingsKey);
                    }

                    // Provenance is recorded only for a consistent, first-seen key.
                    if (agreesWithFilePath && !semanticDuplicateKeys.Contains(settingsKey))
                        InstallerValueProvenance.Record(value.DriverID,
                            deviceId, normalizedDeviceType,
                            GetTrustedLoadedInstallerFields(value));
                    // The record's DriverID is stored even when the composite file key names a
                    // different driver.
                    DeviceDriverIDs[settingsKey] = value.DriverID;
                    DeviceTypes[settingsKey] = normalizedDeviceType;
                    DeviceStates[settingsKey] = value.Online;

                    if (value.TileVisible.HasValue)
                        TileVisibility[settingsKey] = value.TileVisible.Value;

                    if (value.TileHomeVisible.HasValue)
                        TileHomeVisibility[settingsKey] = value.TileHomeVisible.Value;

                    if (value.HVACVisible.HasValue)
                        VisibilityHVACMODES[settingsKey] = value.HVACVisible.Value;

                    if (value.AdvancedShadesMode.HasValue)
                        AdvancedShadesModeStates[settingsKey] = value.AdvancedShadesMode.Value;

                    if (value.ShadedPercentVisibility.HasValue)
                        ShadedPercentVisibility[settingsKey] = value.ShadedPercentVisibility.Value;

                    if (value.ContainerLevel.HasValue)
                        ContainerLevelStates[settingsKey] = value.ContainerLevel.Value;

                    if (value.ContainerOrder.HasValue)
                        ContainerLevelOrder[settingsKey] = value.ContainerOrder.Value;

                    // Fills missing defaults without scheduling a save; a true result counts as a
                    // backfill and leads to a flagged save below.
                    if (EnsureDeviceDefaults(value.DriverID, deviceId, normalizedDeviceType, value.Online, false))
                    {
                        backfilledDefaults++;
                    }
                }

                if (skippedLegacyRecords > 0)
                {
                    LogDebug("[MIGRATION][LEGACY_SKIPPED] Count=[" + skippedLegacyRecords + "]. Device records missing DriverID or DeviceType were excluded from the active settings state.");
                }

                if (migratedLegacyKeys > 0)
                {
                    LogDebug($"[MIGRATION][COMPOSITE_KEYS] Count=[{migratedLegacyKeys}]. Device records migrated in memory to DriverId::DeviceId keys.");
                }

                if (backfilledDefaults > 0)
                {
                    LogDebug($"[MIGRATION][DEFAULTS_BACKFILLED] Count=[{backfilledDefaults}]. Missing default settings were added in memory.");
                }

                if (skippedUnsupportedNativeRecords > 0)
                {
                    LogDebug("[MIGRATION][UNSUPPORTED_NATIVE_CLEANUP] Count=[" + skippedUnsupportedNativeRecords + "]. Native/no-longer-supported installer records will be removed on the next safe save.");
                }

                // Any skipped, migrated, dropped or backfilled record means the file differs from
                // memory, so a save is flagged for when the gate opens.
                if (skippedLegacyRecords > 0 || migratedLegacyKeys > 0 || backfilledDefaults > 0 || skippedUnsupportedNativeRecords > 0)
                {
                    lock (_saveLock)
                    {
                        // Persist the normalized/cleaned in-memory state once the
                        // normal save gate is open. This removes native/no-type rows
                        // from the installer settings file on the next safe save.
                        _isSavePending = true;
                    }
                }

                // Set only after every record was processed; saving still needs
                // EnableSettingsSave.
                _settingsLoadedFromDisk = true;

                LogDebug("[FILE] --------------------------------------------");
                LogDebug("[LOADED] Settings loaded successfully.");
                LogDebug("[FILE] --------------------------------------------");
            }
            catch (Exception ex)
            {
                LogDebug("[ERROR] Failed to load settings: " + ex.GetType().Name);

                BackupUnreadableSettingsFile("LoadFromFileException");

                // Keeps the gate closed so nothing overwrites the unreadable file, and lets the
                // next LoadFromFile call try again.
                _settingsLoadedFromDisk = false;
                _allowSettingsSave = false;
                throw;
            }
        }

        #region Shared DB Config Storage

        /// <summary>
        /// Writes every in-memory root database config. If the file has not been read yet it is
        /// loaded first with a null driver ID, and since that load uses TryAdd, memory values win
        /// while disk-only records are merged in. Non-fatal write errors are logged and swallowed;
        /// others propagate.
        /// </summary>
        private static void SaveAllDatabaseConfigurationsToFile()
        {
            lock (_saveLock)
            {
                if (!_databaseConfigurationsLoadedFromDisk)
                    LoadConfigurationFromFileCore(null);

                try
                {
                    SaveAllDatabaseConfigurationsToFileCore();
                }
                catch (Exception ex) when (RootConfigurationStore.IsNonFatal(ex))
                {
                    LogDebug("[ROOT-CONFIG][SAVE_FAILED] ErrorType=["
                        + ex.GetType().Name + "] Expected=["
                        + RootConfigurationStore.IsExpected(ex) + "]");
                }
            }
        }

        /// <summary>
        /// One record per driver with the same five fields SetDatabaseConfig writes, using the
        /// running version where one was reported.
        /// </summary>
        private static void SaveAllDatabaseConfigurationsToFileCore()
        {
            var records = DriverDatabaseConfigs.Select(kvp =>
            {
                var record = new RootConfigurationStore.Record();
                record.Fields["DriverId"] = kvp.Key;
                record.Fields["Host"] = kvp.Value.Item1;
                record.Fields["Port"] = kvp.Value.Item2.ToString(
                    CultureInfo.InvariantCulture);
                record.Fields["Token"] = kvp.Value.Item3;
                record.Fields["DriverVersion"] = CurrentDriverVersions.TryGetValue(
                    kvp.Key, out var currentVersion) ? currentVersion
                    : GetLoadedDriverVersion(kvp.Key);
                return record;
            }).ToList();

            RootConfigurationStore.Save(MainConfigFilePath, records);
        }

        /// <summary>
        /// Loads installer settings, logging a non-fatal failure and leaving the settings save gate
        /// closed, then loads the root database config for the driver in either case.
        /// </summary>
        public static void LoadForRootSafely(string driverId)
        {
            try
            {
                LoadFromFile();
            }
            catch (Exception ex) when (RootConfigurationStore.IsNonFatal(ex))
            {
                LogDebug("[ROOT-CONFIG][CHILD_SETTINGS_UNAVAILABLE] DriverId=["
                    + driverId + "] ErrorType=[" + ex.GetType().Name
                    + "] Expected=[" + RootConfigurationStore.IsExpected(ex)
                    + "] ChildSettingsSaveGate=[closed]");
            }
            LoadConfigurationFromFile(driverId);
        }

        /// <summary>
        /// Non-fatal failures are logged with whether the driver still lacks a usable config; other
        /// exceptions propagate.
        /// </summary>
        public static void LoadConfigurationFromFile(string driverID)
        {
            lock (_saveLock)
            {
                try
                {
                    LoadConfigurationFromFileCore(driverID);
                }
                catch (Exception ex) when (RootConfigurationStore.IsNonFatal(ex))
                {
                    LogDebug("[ROOT-CONFIG][DEGRADED_START] DriverId=["
                        + driverID + "] ErrorType=[" + ex.GetType().Name
                        + "] Expected=["
                        + RootConfigurationStore.IsExpected(ex)
                        + "] ConfigurationRequired=["
                        + (!HasDatabaseConfig(driverID)) + "]");
                }
            }
        }

        /// <summary>
        /// Entries already in memory win because of TryAdd, and a version is taken only when
        /// non-blank. ushort.Parse throws for a port that is not a whole number from 0 to 65535.
        /// The loaded flag is set only after every record was handled.
        /// </summary>
        private static void LoadConfigurationFromFileCore(string driverID)
        {
            var roots = RootConfigurationStore.Load(MainConfigFilePath,
                driverID,
                RootConfigurationStore.IsOnlyPersistedRoot,
                LogDebug);
            foreach (var root in roots)
            {
                string configuredDriverId = root.Get("DriverId");
                DriverDatabaseConfigs.TryAdd(configuredDriverId,
                    (root.Get("Host"), ushort.Parse(root.Get("Port")),
                        root.Get("Token")));
                if (!string.IsNullOrWhiteSpace(
                    root.Get("DriverVersion")))
                    LoadedDriverVersions[configuredDriverId]
                        = root.Get("DriverVersion");
            }
            _databaseConfigurationsLoadedFromDisk = true;
        }

        /// <summary>
        /// Usable only when the host passes the store's check, the port is non-zero and the token
        /// is non-blank; a config saved with an empty token reports false.
        /// </summary>
        public static bool HasDatabaseConfig(string driverId)
        {
            if (string.IsNullOrWhiteSpace(driverId)) return false;

            return DriverDatabaseConfigs.TryGetValue(driverId, out var config)
                && RootConfigurationStore.IsUsableHost(config.Host)
                && config.Port > 0
                && !string.IsNullOrWhiteSpace(config.Token);
        }

        /// <summary>
        /// Drops every config whose driver ID is not in the active set, together with its loaded
        /// and current versions, and rewrites the root config file when anything was removed. A
        /// null set counts as empty and removes all; blank IDs are kept. The returned list is
        /// ordered numerically first, then ordinally, e.g. "10","2","x" gives "2","10","x".
        /// </summary>
        public static IList<string> PruneDatabaseConfigurations(
            IEnumerable<string> activeDriverIds, string reason)
        {
            var active = new HashSet<string>(activeDriverIds
                ?? Enumerable.Empty<string>(), StringComparer.Ordinal);
            var removals = new List<string>();
            foreach (var driverId in DriverDatabaseConfigs.Keys.ToList())
            {
                if (string.IsNullOrWhiteSpace(driverId)) continue;
                if (active.Contains(driverId))
                {
                    continue;
                }
                if (DriverDatabaseConfigs.TryRemove(driverId,
                    out _))
                {
                    LoadedDriverVersions.TryRemove(driverId, out _);
                    CurrentDriverVersions.TryRemove(driverId, out _);
                    removals.Add(driverId);
                }
            }

            if (removals.Count > 0)
            {
                removals = removals.OrderBy(
                    id => long.TryParse(id, out var number) ? number
                        : long.MaxValue).ThenBy(id => id,
                    StringComparer.Ordinal).ToList();
                LogDebug("[DBCFG][PRUNE] Reason=["
                    + (reason ?? string.Empty) + "], Removed=["
                    + string.Join(",", removals)
                    + "], Remaining=["
                    + string.Join(",", GetConfiguredDriverIdsSnapshot())
                    + "]");
                SaveAllDatabaseConfigurationsToFile();
            }
            return removals;
        }

        #endregion

        #region Device Online Status

        // Notice: use settings here to offload problem
        // Sets the online state for a specific device.
        public static void SetDeviceState(string deviceId, bool onlineState)
        {
            SetDeviceState(null, deviceId, onlineState);
        }

        /// <summary>
        /// Stores the online state and schedules a save; no UI callback is involved.
        /// </summary>
        public static void SetDeviceState(string driverId, string deviceId, bool onlineState)
        {
            string settingsKey = ResolveExistingSettingsKey(driverId, deviceId);
            DeviceStates[settingsKey] = onlineState;
            ScheduleSave();
        }

        public static bool GetDeviceState(string deviceId)
        {
            string settingsKey = ResolveLegacySettingsKey(deviceId);
            // A missing key reads as offline.
            return DeviceStates.TryGetValue(settingsKey, out bool state) && state;
        }

        public static bool GetDeviceState(string driverId, string deviceId)
        {
            string settingsKey = ResolveExistingSettingsKey(driverId, deviceId);
            return DeviceStates.TryGetValue(settingsKey, out bool state) && state;
        }

        #endregion

        #region TileVisibility

        // Notice: use settings here to offload problem
        // Sets Tile visibility for a specific device. 
        public static void SetTileRoomVisibility(string deviceId, bool isVisible)
        {
            SetTileRoomVisibility(null, deviceId, isVisible);
        }

        /// <summary>
        /// Stores the room flag and schedules a save, then refreshes the UI: when the entity
        /// container knows the device it refreshes both room and home visibility, otherwise the
        /// room callback from table 1 is called with the bare device ID.
        /// </summary>
        public static void SetTileRoomVisibility(string driverId, string deviceId, bool isVisible)
        {
            string settingsKey = ResolveExistingSettingsKey(driverId, deviceId);
            string actualDeviceId = ExtractDeviceIdFromSettingsKey(settingsKey);

            TileVisibility[settingsKey] = isVisible;
            ScheduleSave();

            var container = EntityContainer.GetDevice(actualDeviceId);
            if (container != null)
            {
                container.SetTileRoomVisibility(actualDeviceId);
                container.SetTileHomeVisibility(actualDeviceId);
            }
            else
            {
                Action<string> updateFunction;
                if (TryGetAction(DeviceUpdateActions1, settingsKey, actualDeviceId, out updateFunction))
                {
                    updateFunction(actualDeviceId);
                }
            }
        }

        public static bool? GetTileRoomVisibility(string deviceId)
        {
            return GetTileRoomVisibility(null, deviceId);
        }

        public static bool? GetTileRoomVisibility(string driverId, string deviceId)
        {
            string settingsKey = ResolveExistingSettingsKey(driverId, deviceId);
            return TileVisibility.TryGetValue(settingsKey, out bool isVisible) ? (bool?)isVisible : null;
        }

        #endregion

        #region TileHomeVisibility

        // Notice: use settings here to offload problem
        // Sets Tile Home visibility for a specific device. 
        public static void SetTileHomeVisibility(string deviceId, bool isVisible)
        {
            SetTileHomeVisibility(null, deviceId, isVisible);
        }

        /// <summary>
        /// Mirror of the room setter, using callback table 2 when the entity container does not
        /// know the device.
        /// </summary>
        public static void SetTileHomeVisibility(string driverId, string deviceId, bool isVisible)
        {
            string settingsKey = ResolveExistingSettingsKey(driverId, deviceId);
            string actualDeviceId = ExtractDeviceIdFromSettingsKey(settingsKey);

            TileHomeVisibility[settingsKey] = isVisible;
            ScheduleSave();

            var container = EntityContainer.GetDevice(actualDeviceId);
            if (container != null)
            {
                container.SetTileRoomVisibility(actualDeviceId);
                container.SetTileHomeVisibility(actualDeviceId);
            }
            else
            {
                Action<string> updateFunction;
                if (TryGetAction(DeviceUpdateActions2, settingsKey, actualDeviceId, out updateFunction))
                {
                    updateFunction(actualDeviceId);
                }
            }
        }

        public static bool? GetTileHomeVisibility(string deviceId)
        {
            return GetTileHomeVisibility(null, deviceId);
        }

        public static bool? GetTileHomeVisibility(string driverId, string deviceId)
        {
            string settingsKey = ResolveExistingSettingsKey(driverId, deviceId);
            return TileHomeVisibility.TryGetValue(settingsKey, out bool isVisible) ? (bool?)isVisible : null;
        }

        #endregion

        #region HVACModes Visibility
        
        // Notice: use settings here to offload problem
        // Sets HVACModes visibility for a specific device. 
        public static void SetHVACModesVisibility(string deviceId, bool isVisible)
        {
            SetHVACModesVisibility(null, deviceId, isVisible);
        }

        /// <summary>
        /// Stores the flag, schedules a save and calls callback table 3 when a callback is found.
        /// </summary>
        public static void SetHVACModesVisibility(string driverId, string deviceId, bool isVisible)
        {
            string settingsKey = ResolveExistingSettingsKey(driverId, deviceId);
            string actualDeviceId = ExtractDeviceIdFromSettingsKey(settingsKey);

            VisibilityHVACMODES[settingsKey] = isVisible;
            ScheduleSave();

            Action<string> updateFunction;
            if (TryGetAction(DeviceUpdateActions3, settingsKey, actualDeviceId, out updateFunction))
            {
                updateFunction(actualDeviceId);
            }
        }

        /// <summary>
        /// Stores the flag and schedules a save without calling any callback.
        /// </summary>
        public static void SetHVACModesVisibilityWillBeDepricated(string deviceId, bool isEnable)
        {
            string settingsKey = ResolveLegacySettingsKey(deviceId);
            VisibilityHVACMODES[settingsKey] = isEnable;
            ScheduleSave();
        }

        public static bool? GetHVACModesVisibility(string deviceId)
        {
            return GetHVACModesVisibility(null, deviceId);
        }

        public static bool? GetHVACModesVisibility(string driverId, string deviceId)
        {
            string settingsKey = ResolveExistingSettingsKey(driverId, deviceId);
            return VisibilityHVACMODES.TryGetValue(settingsKey, out bool isVisible) ? (bool?)isVisible : null;
        }

        #endregion

        #region AdvancedShades Mode
        
        // Notice: use settings here to offload problem
        // Sets AdvancedShades visibility for a specific device. 
        public static void SetAdvancedShadesMode(string deviceId, bool isEnabled)
        {
            SetAdvancedShadesMode(null, deviceId, isEnabled);
        }
        /// <summary>
        /// Stores the mode, schedules a save and calls callback table 4 when a callback is found.
        /// </summary>
        public static void SetAdvancedShadesMode(string driverId, string deviceId, bool isEnabled)
        {
            string settingsKey = ResolveExistingSettingsKey(driverId, deviceId);
            string actualDeviceId = ExtractDeviceIdFromSettingsKey(settingsKey);

            AdvancedShadesModeStates[settingsKey] = isEnabled;
            ScheduleSave();

            Action<string> updateFunction;
            if (TryGetAction(DeviceUpdateActions4, settingsKey, actualDeviceId, out updateFunction))
            {
                updateFunction(actualDeviceId);
            }
        }

        
        // Notice: use settings here to offload problem
        // Sets ContainerOrder for a specific device.
        public static void SetContainerOrder(string deviceId, int order)
        {
            SetContainerOrder(null, deviceId, order);
        }

        /// <summary>
        /// Stores the order, schedules a save and calls callback table 6; unlike SetContainerLevel
        /// it is never buffered.
        /// </summary>
        public static void SetContainerOrder(string driverId, string deviceId, int order)
        {
            string settingsKey = ResolveExistingSettingsKey(driverId, deviceId);
            string actualDeviceId = ExtractDeviceIdFromSettingsKey(settingsKey);

            ContainerLevelOrder[settingsKey] = order;
            ScheduleSave();

            Action<string> updateFunction;
            if (TryGetAction(DeviceUpdateActions6, settingsKey, actualDeviceId, out updateFunction))
            {
                updateFunction(actualDeviceId);
            }
            return;
        }

        public static bool? GetAdvancedShadesMode(string deviceId)
        {
            return GetAdvancedShadesMode(null, deviceId);
        }

        public static bool? GetAdvancedShadesMode(string driverId, string deviceId)
        {
            string settingsKey = ResolveExistingSettingsKey(driverId, deviceId);
            return AdvancedShadesModeStates.TryGetValue(settingsKey, out bool isVisible) ? (bool?)isVisible : null;
        }
        #endregion

        #region Shades Percent Visibility
        
        // Notice: use settings here to offload problem
        // Sets the Shades Percent visibility for a specific device.
        public static void SetShadesPercentVisibility(string deviceId, bool isEnabled)
        {
            SetShadesPercentVisibility(null, deviceId, isEnabled);
        }

        /// <summary>
        /// Stores the flag, schedules a save and calls callback table 7 when a callback is found.
        /// </summary>
        public static void SetShadesPercentVisibility(string driverId, string deviceId, bool isEnabled)
        {
            string settingsKey = ResolveExistingSettingsKey(driverId, deviceId);
            string actualDeviceId = ExtractDeviceIdFromSettingsKey(settingsKey);

            ShadedPercentVisibility[settingsKey] = isEnabled;
            ScheduleSave();

            Action<string> updateFunction;
            if (TryGetAction(DeviceUpdateActions7, settingsKey, actualDeviceId, out updateFunction))
            {
                updateFunction(actualDeviceId);
            }
        }

        public static bool? GetShadesPercentVisibility(string deviceId)
        {
            return GetShadesPercentVisibility(null, deviceId);
        }

        public static bool? GetShadesPercentVisibility(string driverId, string deviceId)
        {
            string settingsKey = ResolveExistingSettingsKey(driverId, deviceId);
            return ShadedPercentVisibility.TryGetValue(settingsKey, out bool isEnabled) ? (bool?)isEnabled : null;
        }
        #endregion

        /// <summary>
        /// Removes the device under every driver: the raw key and every composite key whose device
        /// part matches ordinally. Callback registrations and blocked keys are not touched.
        /// </summary>
        public static void DeleteDeviceID(string deviceId)
        {
            if (string.IsNullOrWhiteSpace(deviceId))
                return;

            var keysToRemove = DeviceDriverIDs.Keys
                .Concat(DeviceTypes.Keys)
                .Concat(DeviceStates.Keys)
                .Concat(TileVisibility.Keys)
                .Concat(TileHomeVisibility.Keys)
                .Concat(VisibilityHVACMODES.Keys)
                .Concat(AdvancedShadesModeStates.Keys)
                .Concat(ShadedPercentVisibility.Keys)
                .Concat(ContainerLevelStates.Keys)
                .Concat(ContainerLevelOrder.Keys)
                .Where(k => SettingsKeyMatchesDeviceId(k, deviceId))
                .Distinct(StringComparer.Ordinal)
                .ToList();

            bool removed = false;

            foreach (string key in keysToRemove)
            {
                removed |= RemoveSettingsKey(key);
            }

            if (removed)
            {
                ScheduleSave();
                LogDebug("[SUCCESS] Device " + deviceId + " removed from all matching settings keys.");
            }
            else
            {
                LogDebug("[NOTICE] Device " + deviceId + " not found in any settings.");
            }
        }

        /// <summary>
        /// Removes only the single composite key; with a blank driver ID MakeSettingsKey returns
        /// the device ID, so the raw key is removed instead.
        /// </summary>
        public static void DeleteDeviceID(string driverId, string deviceId)
        {
            string settingsKey = MakeSettingsKey(driverId, deviceId);
            bool removed = RemoveSettingsKey(settingsKey);

            if (removed)
            {
                ScheduleSave();
                LogDebug("[SUCCESS] Device " + settingsKey + " removed.");
            }
            else
            {
                LogDebug("[NOTICE] Device " + settingsKey + " not found in any settings.");
            }
        }

        /// <summary>
        /// Clears provenance and all ten setting dictionaries for one key and reports whether any
        /// dictionary held it; blocked state, callbacks and queued updates stay as they are.
        /// </summary>
        private static bool RemoveSettingsKey(string settingsKey)
        {
            InstallerValueProvenance.Remove(settingsKey);
            bool removed = false;

            string ignored;
            removed |= DeviceDriverIDs.TryRemove(settingsKey, out ignored);
            removed |= DeviceTypes.TryRemove(settingsKey, out ignored);

            bool ignoredState;
            removed |= DeviceStates.TryRemove(settingsKey, out ignoredState);
            removed |= TileVisibility.TryRemove(settingsKey, out ignoredState);
            removed |= TileHomeVisibility.TryRemove(settingsKey, out ignoredState);
            removed |= VisibilityHVACMODES.TryRemove(settingsKey, out ignoredState);
            removed |= AdvancedShadesModeStates.TryRemove(settingsKey, out ignoredState);
            removed |= ShadedPercentVisibility.TryRemove(settingsKey, out ignoredState);

            int ignoredInt;
            removed |= ContainerLevelStates.TryRemove(settingsKey, out ignoredInt);
            removed |= ContainerLevelOrder.TryRemove(settingsKey, out ignoredInt);

            return removed;
        }

        // Optional clear-all method
        public static void DeleteAllSettings()
        {
            // Full reset: settings, routing tables, callbacks, database configs, reconciliation
            // state, counters, buffering and the pending save are cleared, then both files and
            // their ".bak" siblings are deleted.
            InstallerValueProvenance.Clear();
            DeviceDriverIDs.Clear();
            DeviceTypes.Clear();
            DeviceStates.Clear();
            TileVisibility.Clear();
            TileHomeVisibility.Clear();
            VisibilityHVACMODES.Clear();
            AdvancedShadesModeStates.Clear();
            ShadedPercentVisibility.Clear();
            ContainerLevelStates.Clear();
            ContainerLevelOrder.Clear();
            ContainerCommandMap.Clear();
            ContainerPropertyMap.Clear();
            ContainerExtensionUiDefinitions.Clear();

            DeviceUpdateQueues.Clear();

            DeviceUpdateActions1.Clear();
            DeviceUpdateActions2.Clear();
            DeviceUpdateActions3.Clear();
            DeviceUpdateActions4.Clear();
            DeviceUpdateActions5.Clear();
            DeviceUpdateActions6.Clear();
            DeviceUpdateActions7.Clear();

            DriverDatabaseConfigs.Clear();
            LoadedDriverVersions.Clear();
            CurrentDriverVersions.Clear();
            _persistenceSource = null;
            PersistencePreparedRoots.Clear();
            PersistenceBlockedKeys.Clear();
            _databaseConfigurationsLoadedFromDisk = false;

            lock (BufferedDevicesLock)
            {
                BufferedDevices.Clear();
                OffloadingStarted = false;
            }

            ClearControlIdCounters();
            _registrationOrderCounter = 0;

            // Stopping the timer and clearing the pending flag keep a scheduled installer-settings
            // save from writing the cleared state back.
            lock (_saveLock)
            {
                _isSavePending = false;
                try
                {
                    SaveTimer.Stop();
                }
                catch
                {
                }
            }

            if (File.Exists(ConfigFilePath))
            {
                File.Delete(ConfigFilePath);
            }

            if (File.Exists(MainConfigFilePath))
            {
                File.Delete(MainConfigFilePath);
            }

            if (File.Exists(ConfigFilePath + ".bak")) File.Delete(ConfigFilePath + ".bak");
            if (File.Exists(MainConfigFilePath + ".bak")) File.Delete(MainConfigFilePath + ".bak");

            LogDebug("[SUCCESS] All settings and root database configuration cleared.");
        }


        #region Helper
        /// <summary>
        /// Maps each stored property to its field ID; these IDs are the ones used by provenance,
        /// ChangedFields and TryGetTrustedInstallerValue, with TileVisible as "VisibilityRoom" and
        /// TileHomeVisible as "VisibilityHome".
        /// </summary>
        private static IEnumerable<string> GetExplicitInstallerFields(
            DeviceSettings value)
        {
            if (value.TileVisible.HasValue) yield return "VisibilityRoom";
            if (value.TileHomeVisible.HasValue)
                yield return "VisibilityHome";
            if (value.HVACVisible.HasValue)
                yield return "VisibilityHVACMODES";
            if (value.AdvancedShadesMode.HasValue)
                yield return "AdvancedShadesMode";
            if (value.ShadedPercentVisibility.HasValue)
                yield return "ShadedPercentVisibility";
            if (value.ContainerLevel.HasValue) yield return "ContainerLevel";
            if (value.ContainerOrder.HasValue) yield return "ContainerOrder";
        }

        /// <summary>
        /// With no trusted list every present field is trusted; otherwise only listed ones.
        /// Example: TileVisible and ContainerLevel set with trusted ["ContainerLevel"] gives only
        /// "ContainerLevel"; an empty list gives none.
        /// </summary>
        internal static IEnumerable<string> GetTrustedLoadedInstallerFields(
            DeviceSettings value)
        {
            return GetExplicitInstallerFields(value).Where(
                id => value.TrustedConfigurationItemIds == null
                    || value.TrustedConfigurationItemIds.Contains(id,
                        StringComparer.Ordinal));
        }

        /// <summary>
        /// Returns a stored value as text only when the field is trusted for this root, controller
        /// and model, the stored driver equals the root, and the stored type equals the model after
        /// normalization. Booleans come back as "true"/"false", integers in invariant culture; an
        /// unknown field ID or missing value returns false.
        /// </summary>
        internal static bool TryGetTrustedInstallerValue(string root,
            string controller, string model, string id,
            out string value)
        {
            value = null;
            if (!InstallerValueProvenance.Snapshot(root, controller,
                model).Contains(id, StringComparer.Ordinal)) return false;
            string key = MakeSettingsKey(root, controller);
            if (!(DeviceDriverIDs.TryGetValue(key, out var driver)
                && driver == root
                && DeviceTypes.TryGetValue(key, out var type))
                || NormalizeDeviceType(type) != NormalizeDeviceType(model))
                return false;
            bool visibility;
            switch (id)
            {
                case "VisibilityRoom":
                    if (TileVisibility.TryGetValue(key, out visibility))
                        value = visibility ? "true" : "false";
                    break;
                case "VisibilityHome":
                    if (TileHomeVisibility.TryGetValue(key,
                        out visibility)) value = visibility ? "true" : "false";
                    break;
                case "VisibilityHVACMODES":
                    if (VisibilityHVACMODES.TryGetValue(key, out visibility))
                        value = visibility ? "true" : "false";
                    break;
                case "AdvancedShadesMode":
                    if (AdvancedShadesModeStates.TryGetValue(key, out visibility))
                        value = visibility ? "true" : "false";
                    break;
                case "ShadedPercentVisibility":
                    if (ShadedPercentVisibility.TryGetValue(key,
                        out visibility))
                        value = visibility ? "true" : "false";
                    break;
                case "ContainerLevel":
                    if (ContainerLevelStates.TryGetValue(key, out var level))
                        value = level.ToString(CultureInfo.InvariantCulture);
                    break;
                case "ContainerOrder":
                    if (ContainerLevelOrder.TryGetValue(key, out var order))
                        value = order.ToString(CultureInfo.InvariantCulture);
                    break;
            }
            return value != null;
        }

        /// <summary>
        /// Both a completed load and explicit enablement are needed.
        /// </summary>
        private static bool IsSettingsSaveGateOpen()
        {
            return _settingsLoadedFromDisk && _allowSettingsSave;
        }

        private static System.Timers.Timer CreateSaveTimer()
        {
            // One-shot timer: each Start fires at most once, and ScheduleSave restarts it on every
            // change.
            var timer = new System.Timers.Timer(SettingsSaveDelayMs) { AutoReset = false };
            timer.Elapsed += SaveTimerElapsed;
            return timer;
        }

        /// <summary>
        /// Runs on a timer thread: the installer settings (subject to the gate), then the root
        /// database configs.
        /// </summary>
        private static void SaveTimerElapsed(object sender, ElapsedEventArgs e)
        {
            PerformSave();
            SaveAllDatabaseConfigurationsToFile();
        }

        /// <summary>
        /// Marks a save pending and, when the gate is open, restarts the 20-second countdown so a
        /// burst of changes ends in one write. With the gate closed the flag simply waits for
        /// EnableSettingsSave.
        /// </summary>
        public static void ScheduleSave()
        {
            lock (_saveLock)
            {
                _isSavePending = true;

                if (!IsSettingsSaveGateOpen())
                {
                    LogDebug("[SAVE-GATE][PENDING] Save requested before safe gate. "
                        + $"Loaded=[{_settingsLoadedFromDisk}], Allow=[{_allowSettingsSave}]");
                    return;
                }

                try
                {
                    SaveTimer.Stop();
                    SaveTimer.Interval = SettingsSaveDelayMs; // reset to 20 seconds
                    SaveTimer.Start(); // start rolling debounce timer

                    LogDebug("[SAVE][SCHEDULED] Settings save scheduled after 20 seconds of no further changes.");
                }
                catch (Exception ex)
                {
                    LogDebug("[SAVE][SCHEDULE_ERROR] Failed to schedule settings save: " + ex.Message);
                }
            }
        }

        public static void EnableSettingsSave()
        {
            // Opens the gate with a debounced flush of anything pending.
            EnableSettingsSave(flushPendingImmediately: false);
        }
        
        /// <summary>
        /// Sets the allow flag, then flushes a pending save immediately or debounced. The loaded
        /// flag is not checked here; without a successful load the installer settings write stays
        /// blocked, though SaveNow still writes the database configs.
        /// </summary>
        public static void EnableSettingsSave(bool flushPendingImmediately)
        {
            lock (_saveGateLock)
            {
                _allowSettingsSave = true;
                LogDebug("[SAVE-GATE][OPEN] Settings save enabled. "
                    + $"Loaded=[{_settingsLoadedFromDisk}], Immediate=[{flushPendingImmediately}]");
            }

            bool hasPending;
            lock (_saveLock)
            {
                hasPending = _isSavePending;
            }

            if (!hasPending)
                return;

            if (flushPendingImmediately)
            {
                LogDebug("[SAVE-GATE][FLUSH_NOW] Pending settings detected. Saving immediately.");
                SaveNow();
            }
            else
            {
                LogDebug("[SAVE-GATE][FLUSH_DEBOUNCED] Pending settings detected. Scheduling save.");
                ScheduleSave();
            }
        }

        /// <summary>
        /// Forces the pending flag so PerformSave writes even without a prior change, still subject
        /// to the gate, then writes the database configs, which have no gate.
        /// </summary>
        public static void SaveNow()
        {
            lock (_saveLock)
            {
                _isSavePending = true;
            }

            PerformSave();
            SaveAllDatabaseConfigurationsToFile();
        }

        /// <summary>
        /// Closes the gate and stops the timer; the pending flag is kept, so the next
        /// EnableSettingsSave flushes it.
        /// </summary>
        public static void DisableSettingsSave()
        {
            lock (_saveGateLock)
            {
                _allowSettingsSave = false;
                LogDebug("[SAVE-GATE][CLOSED] Settings save disabled.");
            }

            lock (_saveLock)
            {
                try
                {
                    SaveTimer.Stop();
                }
                catch
                {
                }
            }
        }
    
        #endregion

        public static IList<string> GetConfiguredDriverIdsSnapshot()
        {
            // Non-blank driver IDs with numeric ones first in numeric order; non-numeric IDs
            // follow in dictionary order, e.g. "10","2" gives "2","10".
            return DriverDatabaseConfigs
                .Keys
                .Where(x => !string.IsNullOrWhiteSpace(x))
                .OrderBy(x => long.TryParse(x, out var n) ? n : long.MaxValue)
                .ToList();
        }

        /// <summary>
        /// Blank becomes empty; otherwise trimmed and lowercased, e.g. " WindowCovering" gives
        /// "windowcovering", matching the literal type names used throughout.
        /// </summary>
        private static string NormalizeDeviceType(string deviceType)
        {
            return string.IsNullOrWhiteSpace(deviceType)
                ? string.Empty
                : deviceType.Trim().ToLowerInvariant();
        }

        /// <summary>
        /// True for the listed installer types, in any case or surrounding whitespace.
        /// </summary>
        public static bool DeviceRequiresInstallerConfiguration(string deviceType)
        {
            return FactoryDevicesRequiringConfig.Contains(NormalizeDeviceType(deviceType));
        }

        public static bool SupportsTileVisibilitySettings(string deviceType)
        {
            return DeviceTypesWithTileVisibilitySettings.Contains(NormalizeDeviceType(deviceType));
        }

        /// <summary>
        /// Writes only when key and value are non-blank and the value differs ordinally; the result
        /// tells whether anything changed.
        /// </summary>
        private static bool SetStringIfChanged(ConcurrentDictionary<string, string> dictionary, string key, string value)
        {
            if (string.IsNullOrWhiteSpace(key) || string.IsNullOrWhiteSpace(value))
                return false;

            string current;
            if (dictionary.TryGetValue(key, out current) && string.Equals(current, value, StringComparison.Ordinal))
            {
                return false;
            }

            dictionary[key] = value;
            return true;
        }

        /// <summary>
        /// Adds only when the key is missing and never overwrites a stored value; a blank key is
        /// refused.
        /// </summary>
        private static bool AddBoolDefaultIfMissing(ConcurrentDictionary<string, bool> dictionary, string key, bool defaultValue)
        {
            if (string.IsNullOrWhiteSpace(key))
                return false;

            return dictionary.TryAdd(key, defaultValue);
        }

        private static bool AddIntDefaultIfMissing(ConcurrentDictionary<string, int> dictionary, string key, int defaultValue)
        {
            if (string.IsNullOrWhiteSpace(key))
                return false;

            return dictionary.TryAdd(key, defaultValue);
        }

        /// <summary>
        /// Makes sure a device has identity and every default for its type without overwriting
        /// stored values; blocked keys and blank inputs are refused. A new windowcovering gets
        /// driver, type, online state, room visible, home hidden, three-button shades, percent
        /// shown, level 0 and order 0 and returns true; a second identical call returns false.
        /// Types outside the installer list get identity and online state only.
        /// </summary>
        public static bool EnsureDeviceDefaults(
            string driverId,
            string deviceId,
            string deviceType,
            bool? onlineState = null,
            bool scheduleSave = true)
        {
            // A live re-declaration of a blocked identity must never resurrect
            // any installer control, identity, online state, or JSON default.
            if (IsPersistenceConfigurationBlocked(driverId, deviceId))
                return false;
            if (string.IsNullOrWhiteSpace(driverId))
            {
                LogDebug("[DEFAULTS][SKIP] DriverId is empty.");
                return false;
            }

            if (string.IsNullOrWhiteSpace(deviceId))
            {
                LogDebug("[DEFAULTS][SKIP] DeviceId is empty.");
                return false;
            }

            string normalizedDeviceType = NormalizeDeviceType(deviceType);

            if (string.IsNullOrWhiteSpace(normalizedDeviceType))
            {
                LogDebug("[DEFAULTS][SKIP] DeviceType is empty for DeviceId=[" + deviceId + "].");
                return false;
            }

            string settingsKey = MakeSettingsKey(driverId, deviceId);
            bool changed = false;

            // Driver and type are overwritten when they differ, unlike the settings below, which
            // are only added when missing.
            changed |= SetStringIfChanged(DeviceDriverIDs, settingsKey, driverId);
            changed |= SetStringIfChanged(DeviceTypes, settingsKey, normalizedDeviceType);

            // A supplied online state is used only for a missing entry; an existing stored state
            // is kept.
            if (onlineState.HasValue)
            {
                changed |= AddBoolDefaultIfMissing(DeviceStates, settingsKey, onlineState.Value);
            }
            else
            {
                changed |= AddBoolDefaultIfMissing(DeviceStates, settingsKey, false);
            }

            // Types outside the installer list stop here with identity and online state only.
            if (!FactoryDevicesRequiringConfig.Contains(normalizedDeviceType))
            {
                if (changed)
                {
                    LogDebug("[DEFAULTS][IDENTITY] SettingsKey=[" + settingsKey + "], Type=[" + normalizedDeviceType + "], identity defaults updated for non-config device.");
                }

                if (changed && scheduleSave)
                    ScheduleSave();

                return changed;
            }

            if (DeviceTypesWithTileVisibilitySettings.Contains(normalizedDeviceType))
            {
                changed |= AddBoolDefaultIfMissing(TileVisibility, settingsKey, true);
                changed |= AddBoolDefaultIfMissing(TileHomeVisibility, settingsKey, false);
            }

            if (normalizedDeviceType == "thermostat")
            {
                changed |= AddBoolDefaultIfMissing(VisibilityHVACMODES, settingsKey, true);
            }

            if (normalizedDeviceType == "windowcovering")
            {
                changed |= AddBoolDefaultIfMissing(AdvancedShadesModeStates, settingsKey, true);
                changed |= AddBoolDefaultIfMissing(ShadedPercentVisibility, settingsKey, true);
                changed |= AddIntDefaultIfMissing(ContainerLevelStates, settingsKey, 0);
                changed |= AddIntDefaultIfMissing(ContainerLevelOrder, settingsKey, 0);
            }

            if (changed)
            {
                LogDebug("[DEFAULTS][BACKFILL] DriverId=[" + driverId + "], DeviceId=[" + deviceId + "], "
                    + $"SettingsKey=[{settingsKey}], Type=[{normalizedDeviceType}], Online=[{onlineState}], ScheduleSave=[{scheduleSave}]");

                if (scheduleSave)
                    ScheduleSave();
            }

            return changed;
        }

        /// <summary>
        /// Same rule as SetStringIfChanged for booleans: a blank key is refused and an equal value
        /// is not rewritten.
        /// </summary>
        private static bool SetBoolIfChanged(
            ConcurrentDictionary<string, bool> dictionary,
            string key,
            bool value)
        {
            if (string.IsNullOrWhiteSpace(key))
                return false;

            bool current;
            if (dictionary.TryGetValue(key, out current) && current == value)
                return false;

            dictionary[key] = value;
            return true;
        }

        /// <summary>
        /// Same rule for integers.
        /// </summary>
        private static bool SetIntIfChanged(
            ConcurrentDictionary<string, int> dictionary,
            string key,
            int value)
        {
            if (string.IsNullOrWhiteSpace(key))
                return false;

            int current;
            if (dictionary.TryGetValue(key, out current) && current == value)
                return false;

            dictionary[key] = value;
            return true;
        }

        /// <summary>
        /// Marks the result changed and appends the field ID only when the setter reported a
        /// change.
        /// </summary>
        private static void AddChangedField(
            InstallerSettingsApplyResult result,
            string field,
            bool changed)
        {
            if (!changed)
                return;

            result.Changed = true;
            result.ChangedFields.Add(field);
        }

        /// <summary>
        /// Pushes changed fields to the UI. Room and home changes go to the entity container when
        /// it knows the device (refreshing both), otherwise to callback tables 1 and 2 separately;
        /// HVAC, shade mode and percent go to tables 3, 4 and 7; a level change is buffered before
        /// offloading and queued after; order goes to table 6. Missing callbacks are skipped
        /// without logging.
        /// </summary>
        private static void ApplyLiveInstallerSettingChanges(
            string settingsKey,
            string deviceId,
            InstallerSettingsApplyResult result)
        {
            if (result == null || !result.Changed)
                return;

            bool roomChanged = result.ChangedFields.Contains("VisibilityRoom");
            bool homeChanged = result.ChangedFields.Contains("VisibilityHome");

            if (roomChanged || homeChanged)
            {
                var container = EntityContainer.GetDevice(deviceId);
                if (container != null)
                {
                    container.SetTileRoomVisibility(deviceId);
                    container.SetTileHomeVisibility(deviceId);
                }
                else
                {
                    Action<string> function1;
                    if (roomChanged && TryGetAction(DeviceUpdateActions1, settingsKey, deviceId, out function1))
                    {
                        function1(deviceId);
                    }

                    Action<string> function2;
                    if (homeChanged && TryGetAction(DeviceUpdateActions2, settingsKey, deviceId, out function2))
                    {
                        function2(deviceId);
                    }
                }
            }

            Action<string> function3;
            if (result.ChangedFields.Contains("VisibilityHVACMODES") &&
                TryGetAction(DeviceUpdateActions3, settingsKey, deviceId, out function3))
            {
                function3(deviceId);
            }

            Action<string> function4;
            if (result.ChangedFields.Contains("AdvancedShadesMode") &&
                TryGetAction(DeviceUpdateActions4, settingsKey, deviceId, out function4))
            {
                function4(deviceId);
            }

            Action<string> function7;
            if (result.ChangedFields.Contains("ShadedPercentVisibility") &&
                TryGetAction(DeviceUpdateActions7, settingsKey, deviceId, out function7))
            {
                function7(deviceId);
            }

            if (result.ChangedFields.Contains("ContainerLevel"))
            {
                // QueueUpdate only starts a background task, so calling it under the buffer lock
                // keeps the buffer-or-queue decision atomic without waiting for the update.
                lock (BufferedDevicesLock)
                {
                    if (!OffloadingStarted)
                    {
                        BufferedDevices.Add(settingsKey);
                        LogDebug($"[CONTAINER][BUFFER][ADD] deviceId=[{deviceId}], settingsKey=[{settingsKey}], BufferedCount=[{BufferedDevices.Count}]");
                    }
                    else
                    {
                        QueueUpdate(settingsKey);
                    }
                }
            }

            Action<string> function6;
            if (result.ChangedFields.Contains("ContainerOrder") &&
                TryGetAction(DeviceUpdateActions6, settingsKey, deviceId, out function6))
            {
                function6(deviceId);
            }
        }

        /// <summary>
        /// Replays every stored setting of a device to the UI at startup as if it had just changed.
        /// It needs stored installer settings and returns false when nothing stored applies to the
        /// given type.
        /// </summary>
        public static bool ApplyStoredInstallerSettingsLive(
            string driverId,
            string deviceId,
            string deviceType)
        {
            if (string.IsNullOrWhiteSpace(driverId) || string.IsNullOrWhiteSpace(deviceId))
                return false;

            string normalizedDeviceType = NormalizeDeviceType(deviceType);
            string settingsKey = MakeSettingsKey(driverId, deviceId);

            if (!HasInstallerSettings(driverId, deviceId))
            {
                LogDebug("[INSTALLER][STARTUP_LIVE][SKIP_NO_SETTINGS] DriverId=[" + driverId + "], DeviceId=[" + deviceId + "], Type=[" + normalizedDeviceType + "]");
                return false;
            }

            // Changed is set by hand because no value changed; ApplyLiveInstallerSettingChanges
            // acts only when it is true.
            InstallerSettingsApplyResult result = new InstallerSettingsApplyResult { Changed = true };

            // The field list comes from the type passed in, while HasInstallerSettings above
            // checked the stored type.
            if (DeviceTypesWithTileVisibilitySettings.Contains(normalizedDeviceType))
            {
                if (TileVisibility.ContainsKey(settingsKey))
                    result.ChangedFields.Add("VisibilityRoom");

                if (TileHomeVisibility.ContainsKey(settingsKey))
                    result.ChangedFields.Add("VisibilityHome");
            }

            if (normalizedDeviceType == "thermostat" && VisibilityHVACMODES.ContainsKey(settingsKey))
            {
                result.ChangedFields.Add("VisibilityHVACMODES");
            }

            if (normalizedDeviceType == "windowcovering")
            {
                if (AdvancedShadesModeStates.ContainsKey(settingsKey))
                    result.ChangedFields.Add("AdvancedShadesMode");

                if (ShadedPercentVisibility.ContainsKey(settingsKey))
                    result.ChangedFields.Add("ShadedPercentVisibility");

                if (ContainerLevelStates.ContainsKey(settingsKey))
                    result.ChangedFields.Add("ContainerLevel");

                if (ContainerLevelOrder.ContainsKey(settingsKey))
                    result.ChangedFields.Add("ContainerOrder");
            }

            if (result.ChangedFields.Count == 0)
            {
                LogDebug("[INSTALLER][STARTUP_LIVE][SKIP_NO_LIVE_FIELDS] DriverId=[" + driverId + "], DeviceId=[" + deviceId + "], SettingsKey=[" + settingsKey + "], Type=[" + normalizedDeviceType + "]");
                return false;
            }

            LogDebug("[INSTALLER][STARTUP_LIVE][APPLY] DriverId=[" + driverId + "], DeviceId=[" + deviceId + "], SettingsKey=[" + settingsKey + "], Type=[" + normalizedDeviceType + "], Fields=[" + string.Join(",", result.ChangedFields) + "]");
            ApplyLiveInstallerSettingChanges(settingsKey, deviceId, result);
            return true;
        }

        /// <summary>
        /// Applies an installer edit: ensures defaults, writes each supplied field that belongs to
        /// the type and records real changes, may release a blocked key, marks every supplied field
        /// as trusted, schedules a save when trust or values changed, and optionally pushes changes
        /// live. A null patch returns an unchanged result.
        /// </summary>
        public static InstallerSettingsApplyResult ApplyInstallerSettingsPatch(
            string driverId,
            string deviceId,
            string deviceType,
            InstallerSettingsPatch patch,
            bool applyLive,
            bool scheduleSave)
        {
            InstallerSettingsApplyResult result = new InstallerSettingsApplyResult();

            if (patch == null)
                return result;

            string normalizedDeviceType = NormalizeDeviceType(deviceType);
            string settingsKey = MakeSettingsKey(driverId, deviceId);

            // Creates the key with defaults first so the patch lands on a complete record; for a
            // blocked key this adds nothing, but the writes below still go into the dictionaries.
            EnsureDeviceDefaults(driverId, deviceId, normalizedDeviceType, null, false);

            // Room and home flags are written for any type; the other fields only for their own
            // type, so ContainerLevel sent for a thermostat is ignored and not recorded as
            // trusted.
            AddChangedField(result, "VisibilityRoom",
                patch.TileRoomVisible.HasValue &&
                SetBoolIfChanged(TileVisibility, settingsKey, patch.TileRoomVisible.Value));

            AddChangedField(result, "VisibilityHome",
                patch.TileHomeVisible.HasValue &&
                SetBoolIfChanged(TileHomeVisibility, settingsKey, patch.TileHomeVisible.Value));

            if (normalizedDeviceType == "thermostat")
            {
                AddChangedField(result, "VisibilityHVACMODES",
                    patch.HVACModesVisible.HasValue &&
                    SetBoolIfChanged(VisibilityHVACMODES, settingsKey, patch.HVACModesVisible.Value));
            }

            if (normalizedDeviceType == "windowcovering")
            {
                AddChangedField(result, "AdvancedShadesMode",
                    patch.AdvancedShadesMode.HasValue &&
                    SetBoolIfChanged(AdvancedShadesModeStates, settingsKey, patch.AdvancedShadesMode.Value));

                AddChangedField(result, "ShadedPercentVisibility",
                    patch.ShadedPercentVisibility.HasValue &&
                    SetBoolIfChanged(ShadedPercentVisibility, settingsKey, patch.ShadedPercentVisibility.Value));

                AddChangedField(result, "ContainerLevel",
                    patch.ContainerLevel.HasValue &&
                    SetIntIfChanged(ContainerLevelStates, settingsKey, patch.ContainerLevel.Value));

                AddChangedField(result, "ContainerOrder",
                    patch.ContainerOrder.HasValue &&
                    SetIntIfChanged(ContainerLevelOrder, settingsKey, patch.ContainerOrder.Value));
            }

            // Fields the patch supplied for this type, whether or not the value differed; they
            // become trusted even when equal to the default.
            var explicitFields = new List<string>();
            if (patch.TileRoomVisible.HasValue) explicitFields.Add("VisibilityRoom");
            if (patch.TileHomeVisible.HasValue) explicitFields.Add("VisibilityHome");
            if (normalizedDeviceType == "thermostat" &&
                patch.HVACModesVisible.HasValue) explicitFields.Add("VisibilityHVACMODES");
            if (normalizedDeviceType == "windowcovering")
            {
                if (patch.AdvancedShadesMode.HasValue) explicitFields.Add("AdvancedShadesMode");
                if (patch.ShadedPercentVisibility.HasValue) explicitFields.Add("ShadedPercentVisibility");
                if (patch.ContainerLevel.HasValue) explicitFields.Add("ContainerLevel");
                if (patch.ContainerOrder.HasValue) explicitFields.Add("ContainerOrder");
            }
            // Runs after the values were written, so a released key is saved with the patch
            // values.
            AcceptPersistenceConfiguration(settingsKey, normalizedDeviceType, patch);
            var oldTrustedFields = InstallerValueProvenance.Snapshot(
                driverId, deviceId, normalizedDeviceType);
            InstallerValueProvenance.Record(driverId, deviceId,
                normalizedDeviceType, explicitFields);

            // A field trusted for the first time must reach disk even when its value did not
            // change, since the trusted list is saved with the record.
            if (scheduleSave && explicitFields.Any(
                id => !oldTrustedFields.Contains(id)))
                ScheduleSave();

            if (result.Changed)
            {
                LogDebug("[INSTALLER][APPLY][CHANGED] DriverId=[" + driverId + "], DeviceId=[" + deviceId + "], SettingsKey=[" + settingsKey + "], Type=[" + normalizedDeviceType + "], Fields=[" + string.Join(",", result.ChangedFields) + "], " +
                         $"ApplyLive=[{applyLive}], ScheduleSave=[{scheduleSave}]");

                // May schedule a second time in one call; ScheduleSave only restarts the
                // countdown.
                if (scheduleSave)
                    ScheduleSave();

                if (applyLive)
                    ApplyLiveInstallerSettingChanges(settingsKey, deviceId, result);
            }
            else
            {
                LogDebug("[INSTALLER][APPLY][UNCHANGED] DriverId=[" + driverId + "], DeviceId=[" + deviceId + "], SettingsKey=[" + settingsKey + "], Type=[" + normalizedDeviceType + "]");
            }

            return result;
        }
    }
}
