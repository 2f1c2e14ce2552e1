/*
 * Presents a group of window-covering devices as one driver entity and keeps its UI XML, tile
 * visibility and mirrored members in step with the Settings store. A static registry maps each
 * controller id to a live instance. The constructor does the setup in a fixed order: it loads and
 * adjusts the XML, writes the XML file, adds the UI-definition property and two commands,
 * registers the instance, and then raises delayed events on a background task. UpdateXmlAndRefresh
 * runs one call at a time per instance; it clears the old mappings, re-adds commands and
 * properties in their stored order, and republishes the XML. Group actions reach member devices by
 * a container number parsed from ControllerId, and property values travel in both directions
 * through _PropertyMap.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;
using Crestron.DeviceDrivers.SDK.EntityModel.Attributes;
using System.Threading;


namespace VELLERA
{
    /// <summary>
    /// Each container id gets one instance, which its constructor places in the static Devices
    /// registry. Static helpers and ChangeStatus find instances there by id rather than through a
    /// held reference.
    /// </summary>
    public class EntityContainer : ReflectedAttributeDriverEntity
    {
        /// <summary>
        /// The key is the dynamic command id added to the entity. RegisterCommandAsync uses TryAdd,
        /// so a second registration of the same id is refused until DisposeDynamicMappings removes
        /// the entries whose first item equals the container id.
        /// </summary>
        public readonly ConcurrentDictionary<string, (string ContainerId, string DeviceId, string DeviceType, string CommandName)> _CommandMap =
            new ConcurrentDictionary<string, (string, string, string, string)>(); // (containerId, deviceId, deviceType, command)

        /// <summary>
        /// Items are containerId, deviceId, deviceType and the source property name. The map works
        /// in both directions: NotifyContainerOfDeviceChange matches Item2 and Item4, and
        /// AllPropertyValue matches the key and Item1.
        /// </summary>
        public readonly ConcurrentDictionary<string, (string, string, string, string)> _PropertyMap =
            new ConcurrentDictionary<string, (string, string, string, string)>(); // (containerId, deviceId, deviceType, property)

        /// <summary>
        /// Created in the constructor. Only the component logger derived from it is passed on.
        /// </summary>
        private readonly IDriverLogger _driverLogger;
        /// <summary>
        /// Shared by the UiDefinitionProperty and the ExtensionDoCommandExecutor built in the
        /// constructor.
        /// </summary>
        private readonly IComponentLogger _componentLogger;


        /// <summary>
        /// Defaults to true, the same fallback used when Settings has no stored room flag.
        /// </summary>
        [EntityProperty(Id = "visibleInRoom")]
        [EntityPropertyMetadata(ExtensionUiProperty = true)]
        public bool VisibleInRoom = true;

        /// <summary>
        /// Defaults to false, the same fallback used when Settings has no stored home flag.
        /// </summary>
        [EntityProperty(Id = "visibleInHome")]
        [EntityPropertyMetadata(ExtensionUiProperty = true)]
        public bool VisibleInHome = false;

        /// <summary>
        /// One slot, so concurrent UpdateXmlAndRefresh calls on the same instance wait
        /// asynchronously and run one after another.
        /// </summary>
        private readonly SemaphoreSlim _refreshLock =
            new SemaphoreSlim(1, 1);

        /// <summary>
        /// Path returned by the first EnsureDeviceXmlCurrent call. It is handed to
        /// UiDefinitionProperty and not changed afterwards.
        /// </summary>
        private readonly string _uiDefinitionFilePath;

        // Static dictionary holding all container instances
        private static readonly ConcurrentDictionary<string, EntityContainer> Devices =
            new ConcurrentDictionary<string, EntityContainer>();

        /// <summary>
        /// Set first in the constructor. It forms part of the key for the tile-visibility lookups
        /// in Settings and filters member devices in ExecuteContainerDeviceCommand.
        /// </summary>
        private string DriverId { get; set; } = string.Empty;

        /// <summary>
        /// Static so that the static RegisterDevice can log too. Every message carries the same
        /// component tag.
        /// </summary>
        private static void LogDebug(string message)
        {
            MyLogger.LogDebug("E.Container", message);
        }

        /// <summary>
        /// Uninitialized is value 0, so a default-constructed code reads as Uninitialized rather
        /// than Success.
        /// </summary>
        [EntityDataType(Id = "extension:OperationResultCode")]
        public enum OperationResultCode
        {
            Uninitialized = 0,
            Success = 1,
            Error = 2
        }

        /// <summary>
        /// Immutable: both values are set only through the constructor.
        /// </summary>
        [EntityDataType(Id = "extension:OperationResult")]
        public class ExtensionOperationResult
        {
            public ExtensionOperationResult(OperationResultCode resultCode, string userMessage)
            {
                ResultCode = resultCode;
                UserMessage = userMessage;
            }

            [EntityProperty] public OperationResultCode ResultCode { get; }

            [EntityProperty] public string UserMessage { get; }

            /// <summary>
            /// A single shared instance that AllPropertyValue returns on success instead of
            /// allocating a new one.
            /// </summary>
            public static readonly ExtensionOperationResult
                Success = new ExtensionOperationResult(OperationResultCode.Success,
                    "Operation completed successfully.");
        }

        /// <summary>
        /// Always holds XML that ApplyTileVisibility has already processed. The constructor,
        /// RefreshTileVisibilityDefinition and UpdateXmlAndRefresh reassign it.
        /// </summary>
        [EntityProperty(Id = "extension:uiDefinition")]
        public string ExtensionUiDefinition { get; set; }

        /// <summary>
        /// Writes the current XML to storage first and then notifies subscribers. A storage failure
        /// is logged and swallowed, so the notification still goes out.
        /// </summary>
        private void TriggerExtensionUiDefinitionChangedEvent()
        {
            // Persist the latest generated XML for this device before notifying RUI clients.
            // This keeps the file used by the Crestron touchscreen in sync with the driver property.
            try
            {
                SharedUiXmlManager.EnsureDeviceXmlCurrent(
                    "EntityContainer",
                    this.ControllerId,
                    ExtensionUiDefinition,
                    "EntityContainer");
            }
            catch (Exception storageEx)
            {
                LogDebug($"[ERROR] Failed to update container UI definition file: {storageEx.Message}");
            }

            // Runs even if the file write failed, so subscribers receive the in-memory XML either
            // way.
            this.NotifyPropertyChanged(
                "extension:uiDefinition",
                new DriverEntityValue(this.ExtensionUiDefinition));

            // A null definition is logged as length 0 instead of throwing.
            LogDebug(
                $"[UIXML][CONTAINER][REFRESH] " +
                $"ControllerId=[{this.ControllerId}], " +
                $"XmlLength=[{(ExtensionUiDefinition == null ? 0 : ExtensionUiDefinition.Length)}]");
        }

        /// <summary>
        /// Re-applies the two visibility flags to the current XML, saves it and notifies
        /// subscribers. Any exception is logged and swallowed, so the visibility setters never
        /// throw from here.
        /// </summary>
        private void RefreshTileVisibilityDefinition()
        {
            try
            {
                // Room/Home visibility is saved through Standard/Extended JSON and applied live.
                // This also re-applies the dynamic mobile XML tile-count offset.
                ExtensionUiDefinition =
                    SharedUiXmlManager.ApplyTileVisibility(
                        ExtensionUiDefinition,
                        VisibleInHome,
                        VisibleInRoom);

                // Save the refreshed XML in SimplSharpData too. The mobile/touchscreen source reads
                // this location directly when it connects or clears browser cache.
                SharedUiXmlManager.EnsureDeviceXmlCurrent(
                    "EntityContainer",
                    this.ControllerId,
                    ExtensionUiDefinition,
                    "EntityContainer");

                // Runs only after ExtensionUiDefinition has been reassigned, so the event carries
                // XML with the new flags.
                TriggerExtensionUiDefinitionChangedEvent();

                LogDebug(
                    $"[UIXML][TILE][REFRESH] ControllerId=[{this.ControllerId}], " +
                    $"Home=[{VisibleInHome}], Room=[{VisibleInRoom}]");
            }
            catch (Exception ex)
            {
                LogDebug(
                    $"[ERROR][UIXML][TILE] ControllerId=[{this.ControllerId}], Error=[{ex.Message}]");
            }
        }

        /// <summary>
        /// Ids other than this instance's ControllerId, compared ordinally, are ignored. For
        /// example, if the room flag is currently true and Settings stores false, the property
        /// change is raised with false and the XML is regenerated.
        /// </summary>
        public void SetTileRoomVisibility(string deviceId)
        {
            if (!string.Equals(deviceId, this.ControllerId, StringComparison.Ordinal))
                return;

            var container = this;
            var oldVisibleInRoom = container.VisibleInRoom;

            // Null from Settings means no stored value, and the fallback true matches the field
            // default.
            container.VisibleInRoom =
                Settings.GetTileRoomVisibility(DriverId, deviceId) ?? true;

            // Raised whether or not the value changed, so clients always get the current flag.
            this.NotifyPropertyChanged(
                "visibleInRoom",
                new DriverEntityValue(container.VisibleInRoom));

            // The XML rewrite and file write happen only when the flag actually changed.
            if (oldVisibleInRoom != container.VisibleInRoom)
            {
                container.RefreshTileVisibilityDefinition();
            }
        }

        /// <summary>
        /// Works like SetTileRoomVisibility for the home flag, but falls back to false when nothing
        /// is stored.
        /// </summary>
        public void SetTileHomeVisibility(string deviceId)
        {
            if (!string.Equals(deviceId, this.ControllerId, StringComparison.Ordinal))
                return;

            var container = this;
            var oldVisibleInHome = container.VisibleInHome;

            container.VisibleInHome =
                Settings.GetTileHomeVisibility(DriverId, deviceId) ?? false;

            this.NotifyPropertyChanged(
                "visibleInHome",
                new DriverEntityValue(container.VisibleInHome));

            if (oldVisibleInHome != container.VisibleInHome)
            {
                container.RefreshTileVisibilityDefinition();
            }
        }

        #region Driver Command: Pulse

        [EntityCommand(Id = "Pulse")]
        public void PulseCommand()
        {

        }

        #endregion


        #region Register/Get/Remove Dynamic Container

        /// <summary>
        /// A blank id or a null device is silently ignored. Otherwise the last registration for an
        /// id wins.
        /// </summary>
        public static void RegisterDevice(string deviceId, EntityContainer device)
        {
            if (string.IsNullOrWhiteSpace(deviceId) || device == null) return;

            // SimplCH #517 / stale callback root cause:
            // Do NOT Dispose() the old container instance during registration.
            // The T2 Exception log trace is:
            // _ReflectedEntity.RaisePropertyChangeEvent -> EntityContainer/NotifyPropertyChanged.
            // If the old EntityContainer is disposed while its EntityInstance/CommandMap/PropertyMap are removed,
            // existing browser subscriptions can translate the next property event against a disposed
            // DeviceChangeEntity and throw KeyNotFoundException inside the SDK event handler.
            //
            // SIMPL repeatedly re-enters SHADEID/SHADGROUPID for the same IDs, so replacing the dictionary
            // reference is safer than deleting/disposing the old live device. The old object can be left
            // to SimplCH/GC unless a future owner-tracking pass proves it is safe to remove it cleanly.

            if (Devices.TryGetValue(deviceId, out var oldDevice) && !ReferenceEquals(oldDevice, device))
            {
                LogDebug($"[REGISTER][REPLACE][SAFE] Container [{deviceId}] already exists. Replacing dictionary reference without immediate Dispose to avoid CH stale queue errors.");
            }

            // The indexer adds the entry or overwrites it in one atomic step.
            Devices[deviceId] = device;
        }

        /// <summary>
        /// Returns null when no instance is registered under the id. A null id throws
        /// ArgumentNullException from ConcurrentDictionary.
        /// </summary>
        public static EntityContainer GetDevice(string containerId)
        {
            return Devices.TryGetValue(containerId, out var device) ? device : null;
        }

        /// <summary>
        /// Returns true only if an entry existed. Unlike Dispose, it removes whatever instance sits
        /// under the id.
        /// </summary>
        public static bool RemoveDevice(string deviceId)
        {
            return Devices.TryRemove(deviceId, out _);
        }


        /// <summary>
        /// Registry removal goes through RuntimeDeviceRegistry.RemoveIfOwned with this instance as
        /// the candidate. The dynamic command and property maps are left as they are.
        /// </summary>
        public override void Dispose()
        {
            RuntimeDeviceRegistry.RemoveIfOwned(Devices, ControllerId, this);

            LogDebug($"[DISPOSED] EntityExtensionPulse for {ControllerId}");
        }

        #endregion

        #region XML and Mapping Menagment

        /// <summary>
        /// Rebuilds the dynamic members of the registered instance for containerId from the
        /// Settings maps and installs the stored XML. The maps filled are those of the instance the
        /// method is called on, while AddCommand and AddProperty go to the registered instance.
        /// </summary>
        public async Task UpdateXmlAndRefresh(string containerId, List<object> devicesInGroup)
        {
            // Acquired before the try block, so the finally releases only a slot that was actually
            // taken.
            await _refreshLock.WaitAsync();

            try
            {
                LogDebug($"[SUCCESS] Updating XML and command map for container '{containerId}'.");

                var newXml = Settings.GetExtensionUiDefinition(containerId);
                var existing = GetDevice(containerId);

                // Returning early leaves the existing mappings and XML untouched.
                if (existing == null)
                {
                    LogDebug($"[ERROR] Could not find container with ID '{containerId}' during UpdateXmlAndRefresh.");
                    return;
                }

                // Checked before any mappings are removed, so an empty stored definition never
                // wipes the current members.
                if (string.IsNullOrWhiteSpace(newXml))
                {
                    LogDebug($"[ERROR] XML definition is empty or null for container '{containerId}'. Skipping refresh.");
                    return;
                }

                // Clearing first is required: otherwise TryAdd would refuse the same keys and
                // every member would be skipped as a duplicate.
                existing.DisposeDynamicMappings(containerId);

                // Items are dynamic and must expose ControllerId. If the member is missing, a
                // runtime binder exception propagates, and the finally still releases the lock.
                foreach (dynamic dev in devicesInGroup)
                {
                    string valuesdev = dev.ControllerId.ToString();

                    // Commands and properties for one device come back merged by stored order. For
                    // example, a command at order 2 and a property at order 1 register the
                    // property first.
                    var mappings = GetOrderedMappings(containerId, valuesdev);
                    foreach (var mapping in mappings)
                    {
                        if (mapping.IsCommand)
                            await RegisterCommandAsync(existing, containerId, valuesdev, mapping);
                        else
                            await RegisterPropertyAsync(existing, dev, containerId, valuesdev, mapping);
                    }
                }

                // The flags are applied to the freshly loaded XML, so the current room and home
                // visibility survives a reload.
                existing.ExtensionUiDefinition =
                    SharedUiXmlManager.ApplyTileVisibility(
                        newXml,
                        existing.VisibleInHome,
                        existing.VisibleInRoom);

                SharedUiXmlManager.EnsureDeviceXmlCurrent(
                    "EntityContainer",
                    existing.ControllerId,
                    existing.ExtensionUiDefinition,
                    "EntityContainer");

                // Subscribers get the new XML before the definition-changed event is raised.
                existing.TriggerExtensionUiDefinitionChangedEvent();
                // Raised last, once all mappings and the XML are in place.
                RaiseDefinitionChangedEvent();

                LogDebug($"[SUCCESS] Raised definition changed event for container '{containerId}'.");
            }
            finally
            {
                _refreshLock.Release();
            }
        }

        /// <summary>
        /// Only one of CommandValue and PropertyValue is filled, as chosen by IsCommand. Item5 of
        /// that tuple is copied into Order.
        /// </summary>
        private struct MappedItem
        {
            public bool IsCommand;
            public string Key;
            public int Order;
            public (string, string, string, string, int) CommandValue;
            public (string, string, string, string, int) PropertyValue;
        }

        /// <summary>
        /// Selects the Settings entries whose Item1 is the container and Item2 the device. In these
        /// tuples Item3 is the source name, Item4 the device type and Item5 the order. The local
        /// maps store type and name the other way round.
        /// </summary>
        private List<MappedItem> GetOrderedMappings(string containerId, string deviceId)
        {
            var commands = Settings.ContainerCommandMap
                .Where(kvp => kvp.Value.Item1 == containerId && kvp.Value.Item2 == deviceId)
                .Select(kvp => new MappedItem
                {
                    IsCommand = true,
                    Key = kvp.Key,
                    Order = kvp.Value.Item5,
                    CommandValue = kvp.Value
                });

            var properties = Settings.ContainerPropertyMap
                .Where(kvp => kvp.Value.Item1 == containerId && kvp.Value.Item2 == deviceId)
                .Select(kvp => new MappedItem
                {
                    IsCommand = false,
                    Key = kvp.Key,
                    Order = kvp.Value.Item5,
                    PropertyValue = kvp.Value
                });

            // OrderBy is a stable sort, so on equal orders commands stay ahead of properties.
            return commands.Concat(properties).OrderBy(x => x.Order).ToList();
        }

        /// <summary>
        /// Completes synchronously. The map entry is claimed with TryAdd before AddCommand, so a
        /// duplicate id never reaches the entity twice.
        /// </summary>
        private async Task RegisterCommandAsync(dynamic device, string containerId, string deviceId, MappedItem mapping)
        {
            var instanceId = mapping.Key;
            var originalCommand = mapping.CommandValue.Item3;
            var deviceType = mapping.CommandValue.Item4;

            if (_CommandMap.TryAdd(instanceId,
                (containerId, deviceId, deviceType, originalCommand)))
            {
                // The id registered with the entity is the wrapper's Id, not instanceId directly.
                var dynamicCommand = new ContainerRelayWrapperCommand(instanceId);
                device.AddCommand(this, dynamicCommand.Id, dynamicCommand);
                LogDebug($"[SUCCESS] Registered command: {instanceId} (Order: {mapping.Order}) from Original: {originalCommand}");
            }
            else
            {
                LogDebug($"[ERROR] Command '{instanceId}' already exists. Skipping.");
            }

            await Task.CompletedTask;
        }

        /// <summary>
        /// A mapping is mirrored only if the source device supplies both a definition and a
        /// non-null current value. A skipped property gets no map entry, so the next refresh tries
        /// it again.
        /// </summary>
        private async Task RegisterPropertyAsync(dynamic device, dynamic dev, string containerId, string deviceId, MappedItem mapping)
        {
            var uniquePropertyId = mapping.Key;
            var originalProp = mapping.PropertyValue.Item3;
            var deviceType = mapping.PropertyValue.Item4;

            DriverEntityPropertyDefinition definition;
            if (!dev.TryGetPropertyDefinition(deviceId, originalProp, out definition))
            {
                LogDebug($"[ERROR] No definition for property '{originalProp}' on '{deviceId}'.");
                return;
            }

            // A source property that currently reports null is left out until a later refresh.
            dynamic rawVal = dev.TryGetPropertyValue(deviceId, originalProp);
            if (rawVal == null)
            {
                LogDebug($"[ERROR] Null value for property '{originalProp}' on '{deviceId}'.");
                return;
            }

            if (_PropertyMap.TryAdd(uniquePropertyId,
                (containerId, deviceId, deviceType, originalProp)))
            {
                DriverEntityValue driverValue = new DriverEntityValue(rawVal);
                var customProp = new CustomPropertyInstance(uniquePropertyId, definition, driverValue);
                device.AddProperty(this, uniquePropertyId, customProp);
                // Notifies right away so subscribers see the initial value without waiting for a
                // change on the device.
                device.NotifyPropertyChanged(uniquePropertyId, driverValue);


                LogDebug($"[SUCCESS] Registered property: '{uniquePropertyId}' with value '{(object)rawVal}' " +
                    $"from '{originalProp}' on device '{deviceId}'."); // property: originalProp, value: rawVal
            }
            else
            {
                LogDebug($"[ERROR] Property '{uniquePropertyId}' already registered. Skipping.");
            }

            await Task.CompletedTask;

        }


        /// <summary>
        /// Keys are copied into a list first, so the removal loop works on a fixed set.
        /// </summary>
        public void DisposeDynamicMappings(string containerId)
        {
            // Clean up commands
            var commandsToRemove = _CommandMap
                .Where(kvp => kvp.Value.Item1 == containerId)
                .Select(kvp => kvp.Key)
                .ToList();

            // Each key has its own try block, so one failure does not stop the rest. The map entry
            // is removed only after the SDK removal succeeds.
            foreach (var key in commandsToRemove)
            {
                try
                {
                    // Remove from SDK
                    this.RemoveCommand(key);
                    // Remove from dictionary
                    _CommandMap.TryRemove(key, out _);
                    LogDebug($"[Dispose:{containerId}] Removed dynamic command: {key}");
                }
                catch (Exception ex)
                {
                    LogDebug($"[Dispose:{containerId}][ERROR] Failed to remove command '{key}': {ex.Message}");
                }
            }

            // Clean up properties
            var propertiesToRemove = _PropertyMap
                .Where(kvp => kvp.Value.Item1 == containerId)
                .Select(kvp => kvp.Key)
                .ToList();

            // Properties are cleared the same way as commands, one try block per key.
            foreach (var key in propertiesToRemove)
            {
                try
                {
                    // Remove from SDK
                    this.RemoveProperty(key);
                    // Remove from dictionary
                    _PropertyMap.TryRemove(key, out _);
                    LogDebug($"[Dispose:{containerId}] Removed dynamic property: {key}");
                }
                catch (Exception ex)
                {
                    LogDebug($"[Dispose:{containerId}][ERROR] Failed to remove property '{key}': {ex.Message}");
                }
            }

            LogDebug($"[Dispose:{containerId}] Dynamic commands and properties for container '{containerId}' have been cleared.");
        }

        #endregion

        #region Container Commands and Properties

        /// <summary>
        /// Stays false until the delayed initialisation calls ChangeStatus with true.
        /// </summary>
        [EntityProperty(Id = "onlineIndicator:isOnline")]
        public bool OnlineIndicatorIsOnline { get; set; } = false;

        private void TriggerOnlineIndicatorIsOnlineChangedEvent()
        {
            this.NotifyPropertyChanged("onlineIndicator:isOnline", new DriverEntityValue(OnlineIndicatorIsOnline));
        }

        /// <summary>
        /// Looks the id up in the static registry, so it can update any registered container, not
        /// only this one. An unknown id does nothing.
        /// </summary>
        public void ChangeStatus(string controllerId, bool Online)
        {
            var ControllerDevice = GetDevice(controllerId);
            if (ControllerDevice != null)
            {
                ControllerDevice.OnlineIndicatorIsOnline = Online;
                ControllerDevice.TriggerOnlineIndicatorIsOnlineChangedEvent();
            }
        }


        /// <summary>
        /// Setup order matters: the flags are read before ApplyTileVisibility, and the file is
        /// written before UiDefinitionProperty receives its path. Any exception is logged and
        /// rethrown, and the background task starts only after every synchronous step has
        /// succeeded.
        /// </summary>
        public EntityContainer(string containerId, string driverId) : base(containerId)
        {
            try
            {
                DriverId = driverId;
                // Stored XML for this id is preferred; otherwise the default container XML is
                // used.
                if (Settings.ContainerExtensionUiDefinitions.ContainsKey(containerId)) ExtensionUiDefinition = Settings.GetExtensionUiDefinition(containerId);
                else ExtensionUiDefinition = BaseXML.DefaultContainerXML;

                // Read before the XML is finalised, so the first descriptor already carries the
                // stored flags.
                VisibleInRoom = Settings.GetTileRoomVisibility(DriverId, containerId) ?? true;
                VisibleInHome = Settings.GetTileHomeVisibility(DriverId, containerId) ?? false;

                // Dynamic mobile tabs are calculated from the current container UI definition.
                // Apply once before assigning it to the initial core/device descriptor.
                ExtensionUiDefinition =
                    SharedUiXmlManager.ApplyTileVisibility(
                        ExtensionUiDefinition,
                        VisibleInHome,
                        VisibleInRoom);

                _driverLogger = new EntityLogger();
                _componentLogger = _driverLogger.GetComponentLogger("Entity", "EntityContainer");

                _uiDefinitionFilePath = SharedUiXmlManager.EnsureDeviceXmlCurrent(
                    "EntityContainer",
                    containerId,
                    ExtensionUiDefinition,
                    "EntityContainer");

                UiDefinitionProperty ContainerextensionDoCommand = new UiDefinitionProperty(_uiDefinitionFilePath, _componentLogger);
                AddProperty(ContainerextensionDoCommand, "extension:uiDefinition", ContainerextensionDoCommand);

                // The base GetCommand method is passed as a delegate, so the executor resolves
                // commands at call time and also sees ones added later.
                ExtensionDoCommandExecutor containerExtensionDoCommandExecutor = new ExtensionDoCommandExecutor(GetCommand, _componentLogger);
                AddCommand(this, "extension:doCommand", containerExtensionDoCommandExecutor);

                EntityContainerSetPropertyValueCommand action = new EntityContainerSetPropertyValueCommand();

                AddCommand(this, action.Id, action);

                // Registered before the delayed task starts, because ChangeStatus finds the
                // container through the registry.
                RegisterDevice(containerId, this);

                // These read the same stored flags as above, so the values normally match and no
                // XML rewrite follows. Both property notifications are still raised.
                SetTileRoomVisibility(containerId);
                SetTileHomeVisibility(containerId);

                // Fire-and-forget. The delays put the three events at about 0.5 s, 0.75 s and 1.0
                // s after construction. Exceptions are caught inside the task, so none go
                // unobserved.
                _ = Task.Run(async () =>
                {
                    try
                    {
                        await Task.Delay(500);

                        NotifyPropertyChanged(
                            "extension:uiDefinition",
                            new DriverEntityValue(this.ExtensionUiDefinition));

                        await Task.Delay(250);
                        // Goes through the registry, so if another instance has replaced this id
                        // by now, that instance receives the status.
                        ChangeStatus(containerId, true);

                        // Final safety refresh after identity/status is visible.
                        // Some panels/navigators may cache the first tile descriptor too early.
                        await Task.Delay(250);

                        RaiseDefinitionChangedEvent();

                        LogDebug(
                            $"[CONTAINER][INIT][READY] " +
                            $"Initial container events raised safely for [{containerId}].");
                    }
                    catch (Exception ex)
                    {
                        LogDebug(
                            $"[ERROR][CONTAINER][INIT] " +
                            $"Failed delayed init for [{containerId}]: {ex.Message}");
                    }
                });
            }
            catch (Exception except)
            {
                LogDebug($"[ERROR] {DriverId} EntityContainer in constructor: {except.Message}");
                throw;
            }
        }



        #region Command:Open All/Close All/Stop All Container

        /// <summary>
        /// Sends one action to every window covering of the same driver whose stored container
        /// level equals the number parsed from ControllerId. For example, "SHD12" gives 12. The
        /// pattern is anchored only at the end, so a prefix before SHD still matches.
        /// </summary>
        private void ExecuteContainerDeviceCommand(string actionCommand)
        {
            LogDebug($"[UPDATE] Executing '{actionCommand}' for all devices in container...");

            // Crestron-safe extraction: parse "SHD1" -> "1", convert to int
            var match = Regex.Match(ControllerId, @"SHD(\d+)$");
            // TryParse also rejects digit strings too large for an int, which ends the call with a
            // log entry.
            if (!match.Success || !int.TryParse(match.Groups[1].Value, out int containerNum))
            {
                LogDebug($"[ERROR] Could not parse container number from ControllerId '{ControllerId}'");
                return;
            }

            // Items are treated as dynamic, so InstanceDriverId, ControllerId and
            // ExecuteCommandById are bound at runtime.
            var allDevices = EntityWindowCovering.GetAllDevices().Cast<dynamic>().ToList();

            var matchingDevices = allDevices
                .Where(d => d.InstanceDriverId == DriverId &&
                           Settings.GetContainerLevel(d.InstanceDriverId, d.ControllerId) == containerNum)
                .ToList();

            // An empty group is logged and no action is sent.
            if (!matchingDevices.Any())
            {
                LogDebug($"[NOTICE] No devices found in container '{ControllerId}' (containerNum: {containerNum})");
                return;
            }

            foreach (dynamic device in matchingDevices)
            {
                try
                {
                    ((dynamic)device).ExecuteCommandById(device.ControllerId, actionCommand);
                    LogDebug($"[SUCCESS] Executed '{actionCommand}' on '{device.ControllerId}'");
                }
                catch (Exception ex)
                {
                    LogDebug($"[ERROR] Execution of '{actionCommand}' on '{device.ControllerId}' failed: {ex.Message}");
                }
            }
        }

        /// <summary>
        /// Each action has two entry points: these plain ids, and the programmable extension ids
        /// below.
        /// </summary>
        [EntityCommand(Id = "openall")]
        public void OpenAllCommand()
        {
            ExecuteContainerDeviceCommand("OpenLift");
        }

        [EntityCommand(Id = "closeall")]
        public void CloseAllCommand()
        {
            ExecuteContainerDeviceCommand("CloseLift");
        }

        [EntityCommand(Id = "stopall")]
        public void StopAllCommand()
        {
            ExecuteContainerDeviceCommand("StopLift");
        }

        /// <summary>
        /// Programmable variants that forward to the same action strings as openall, closeall and
        /// stopall.
        /// </summary>
        [EntityCommand(Id = "extension:OpenAll", FriendlyName = "Open All")]
        [EntityCommandMetadata(Programmable = true)]
        public void OpenAll() => ExecuteContainerDeviceCommand("OpenLift");

        [EntityCommand(Id = "extension:CloseAll", FriendlyName = "Close All")]
        [EntityCommandMetadata(Programmable = true)]
        public void CloseAll() => ExecuteContainerDeviceCommand("CloseLift");

        [EntityCommand(Id = "extension:StopAll", FriendlyName = "Stop All")]
        [EntityCommandMetadata(Programmable = true)]
        public void StopAll() => ExecuteContainerDeviceCommand("StopLift");

        #endregion

        #region All Property notification Container <-> Device

        // Call this method whenever a device propertyNotifyPropertyChanged changes
        public void NotifyContainerOfDeviceChange(string deviceId, string propertyName, object newValue, DriverEntityValueType valueType)
        {

            // The registry lookup by this instance's ControllerId only decides whether work is
            // done. The notifications are raised on this instance.
            var Container = GetDevice(ControllerId);

            if (Container != null)
            {
                // One device property can be mirrored under several container keys, and each of
                // them is notified.
                var matchingKVPs = _PropertyMap
                    .Where(kvp => kvp.Value.Item2 == deviceId && kvp.Value.Item4 == propertyName)
                    .ToList();

                foreach (var kvp in matchingKVPs)
                {
                    var instanceId = kvp.Key;

                    DriverEntityValue driverEntityValue;

                    // For example, a Numeric "42" becomes 42.0 and a Logic "true" becomes true. A
                    // value that will not convert, such as the string "1" for Logic, throws from
                    // Convert and leaves the method.
                    switch (valueType)
                    {
                        case DriverEntityValueType.Numeric:
                            driverEntityValue = new DriverEntityValue(Convert.ToDouble(newValue));
                            break;
                        case DriverEntityValueType.Logic:
                            driverEntityValue = new DriverEntityValue(Convert.ToBoolean(newValue));
                            break;
                        default:
                            // Null is sent as an empty string.
                            driverEntityValue = new DriverEntityValue(newValue?.ToString() ?? string.Empty);
                            break;
                    }

                    NotifyPropertyChanged(instanceId, driverEntityValue);

                    LogDebug($"[SYNC] Property '{instanceId}' updated in container from device '{deviceId}' with value '{driverEntityValue}'.");
                }
            }
            else
            {
                LogDebug($"[ERROR] Container does not exist");
            }
        }

        /// <summary>
        /// Writes a value to the source property behind a mirrored container property. The
        /// parameter ControllerId hides the instance property of the same name, so the lookup uses
        /// the caller's id.
        /// </summary>
        public ExtensionOperationResult AllPropertyValue(string ControllerId, string property, string value)
        {
            ExtensionOperationResult Operationresult;
            var container = GetDevice(ControllerId);
            if (container != null)
            {
                LogDebug("[UPDATE] Attempting to set property: '" + property + "' to value: '" + value + "'");

                // Both the key and Item1 must match, so a key belonging to another container
                // counts as not found.
                var mappingKvp = _PropertyMap
                    .FirstOrDefault(kvp => kvp.Key == property && kvp.Value.Item1 == ControllerId);

                // FirstOrDefault returns a default pair with a null Key when nothing matches, and
                // that is the not-found signal.
                if (string.IsNullOrWhiteSpace(mappingKvp.Key))
                {
                    LogDebug($"[ERROR] Property '{property}' not found in container '{ControllerId}'.");
                    Operationresult = new ExtensionOperationResult(OperationResultCode.Error, $"Property '{property}' not found for container '{ControllerId}'.");
                }
                else
                {
                    var mapping = mappingKvp.Value;
                    string originalProp = mapping.Item4;
                    string deviceType = mapping.Item3;
                    string deviceId = mapping.Item2;

                    LogDebug("[MAPPING] → DeviceId: '" + deviceId + "', Property: '" + originalProp + "', Type: '" + deviceType + "'");

                    // The device is always resolved through the EntityWindowCovering registry;
                    // deviceType is only logged.
                    dynamic device = EntityWindowCovering.GetDevice(deviceId);
                    if (device == null)
                    {
                        LogDebug($"[ERROR] Device '{deviceId}' not found for type '{deviceType}'.");
                        Operationresult = new ExtensionOperationResult(OperationResultCode.Error, $"dev '{deviceId}' not found.");
                    }
                    else
                    {
                        try
                        {

                            // Any exception from the device call is caught below and turned into
                            // an Error result.
                            var result = device.AllPropertyValue(originalProp, value);

                            // Compares the result code by its name, ignoring case, so any result
                            // type whose code prints as "Success" counts as success.
                            if (string.Equals(result.ResultCode.ToString(), "Success", StringComparison.OrdinalIgnoreCase))
                            {
                                LogDebug($"[SUCCESS] Set '{originalProp}' = '{value}' on dev '{deviceId}'.");
                                Operationresult = ExtensionOperationResult.Success;
                            }
                            else
                            {
                                LogDebug(string.Format("[ERROR] dev returned failure for '{0}': {1}", originalProp, result.UserMessage));
                                // The device's own failure result, including its user message, is
                                // returned unchanged.
                                Operationresult = result;
                            }
                        }
                        catch (Exception ex)
                        {
                            LogDebug($"[EXCEPTION] Failed to call AllPropertyValue on '{deviceId}' for '{originalProp}': {ex.Message}");
                            Operationresult = new ExtensionOperationResult(OperationResultCode.Error, $"Exception: {ex.Message}");
                        }
                    }
                }
            } else Operationresult = new ExtensionOperationResult(OperationResultCode.Error, $"Exception: Container Not Found");


            return Operationresult;
        }
        #endregion




        

        #endregion

    }
}
