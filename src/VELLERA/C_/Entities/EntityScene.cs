/*
 * Keeps one scene-trigger entity per controller id in a static registry and exposes it to the
 * Crestron entity model. The constructor reads saved tile visibility from Settings, builds the UI
 * XML definition, registers properties and extension commands, then stores the instance in the
 * registry. Trigger commands from the UI or a program send a fixed request through
 * DeviceTransport, show "Triggering" in devicestatus for about one second, and then clear it.
 * Feedback from the device reaches UpdateEventStatus, which raises SceneEvent on the registered
 * instance. ChangeStatus and UpdateDeviceLabel also work through the registry, so they can update
 * any registered instance by id.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK.EntityModel;
using Crestron.DeviceDrivers.SDK.EntityModel.Attributes;

namespace VELLERA
{
    public class EntityScene : ReflectedAttributeDriverEntity
    {
        /// <summary>
        /// Created in the constructor as an EntityLogger; it only produces the component logger
        /// below.
        /// </summary>
        private readonly Crestron.DeviceDrivers.SDK.IDriverLogger _driverLogger;
        /// <summary>
        /// Component logger for "Entity"/"EntityScene", shared with the UI definition property and
        /// both extension command executors.
        /// </summary>
        private readonly Crestron.DeviceDrivers.SDK.IComponentLogger _componentLogger;
        /// <summary>
        /// Driver id given to the constructor; it scopes every Settings lookup and every
        /// DeviceTransport send made by this instance.
        /// </summary>
        private string DriverId { get; set; } = string.Empty;

        /// <summary>
        /// All static and instance logging goes through MyLogger under the "E.SceneTrigger"
        /// category.
        /// </summary>
        private static void LogDebug(string message)
        {
            MyLogger.LogDebug("E.SceneTrigger", message);
        }

        // --- extension:uiDefinition Events ---

        [EntityProperty(Id = "extension:uiDefinition")]
        public string ExtensionUiDefinition { get; set; }

        /// <summary>
        /// Publishes the current ExtensionUiDefinition string under the "extension:uiDefinition" id
        /// so listeners get the new definition.
        /// </summary>
        private void TriggerExtensionUiDefinitionChangedEvent()
        {
            NotifyPropertyChanged("extension:uiDefinition", new DriverEntityValue(ExtensionUiDefinition));
        }

        /// <summary>
        /// Process-wide map from controller id to entity, shared by all instances;
        /// ConcurrentDictionary allows registration and lookups from different threads.
        /// </summary>
        private static readonly ConcurrentDictionary<string, EntityScene> Devices = new ConcurrentDictionary<string, EntityScene>();

        /// <summary>
        /// The old instance is disposed while it is still stored under deviceId, and only then does
        /// the indexer write the new one, so the id always ends up mapped to the new device.
        /// </summary>
        public static void RegisterDevice(string deviceId, EntityScene device)
        {
            if (Devices.TryGetValue(deviceId, out var existing))
            {
                existing.Dispose();
            }

            Devices[deviceId] = device;
        }

        /// <summary>
        /// Returns null rather than throwing for an unknown id; every caller checks for null before
        /// using the result.
        /// </summary>
        public static EntityScene GetDevice(string deviceId)
        {
            return Devices.TryGetValue(deviceId, out var device) ? device : null;
        }

        /// <summary>
        /// Returns false when no entry exists for the id.
        /// </summary>
        public static bool RemoveDevice(string deviceId)
        {
            return Devices.TryRemove(deviceId, out _);
        }

        /// <summary>
        /// Copies the values into a new list, so the caller gets a snapshot that later
        /// registrations do not change.
        /// </summary>
        public static IReadOnlyCollection<EntityScene> GetAllDevices()
        {
            return Devices.Values.ToList().AsReadOnly();
        }

        /// <summary>
        /// Removes this instance's registry entry through RuntimeDeviceRegistry.RemoveIfOwned,
        /// keyed by ControllerId.
        /// </summary>
        public override void Dispose()
        {
            RuntimeDeviceRegistry.RemoveIfOwned(Devices, ControllerId, this);
            LogDebug($"[DISPOSED] EntityScene for {ControllerId}");
        }

        // --- Access To Events From Outside ---
        [EntityEvent(Id = "SceneEvent", FriendlyName = "Scene Event", NameLocalizationKey = "eventScene")]
        [Crestron.DeviceDrivers.SDK.EntityModel.Attributes.EntityEventMetadata(Programmable = true)]
        public event EventHandler SceneEvent;

        /// <summary>
        /// Only the name of SceneEvent raises anything; any other name is logged and then ignored.
        /// </summary>
        private void FireEvent(string eventName)
        {
            LogDebug($"[EVENTS] {eventName} Evoking");
            if (eventName == nameof(SceneEvent))
            {
                SceneEvent?.Invoke(this, EventArgs.Empty);
            }
        }

        // --- OnlineIndicator Events ---

        [EntityProperty(Id = "onlineIndicator:isOnline")]
        public bool OnlineIndicatorIsOnline { get; set; } = false;

        /// <summary>
        /// Sends the current online flag to the entity model under "onlineIndicator:isOnline".
        /// </summary>
        private void TriggerOnlineIndicatorIsOnlineChangedEvent()
        {
            NotifyPropertyChanged("onlineIndicator:isOnline", new DriverEntityValue(OnlineIndicatorIsOnline));
        }

        // --- On/Line Indicator Events ---

        public void ChangeStatus(string controllerId, bool Online)
        {
            // Looks up the target by controllerId rather than using this, so one instance can
            // update another registered entity; an unknown id does nothing.
            var device = GetDevice(controllerId);
            if (device != null)
            {
                device.OnlineIndicatorIsOnline = Online;
                device.TriggerOnlineIndicatorIsOnlineChangedEvent();
            }
        }

        /// <summary>
        /// Each step runs in order inside try. A failure is logged with the driver id and rethrown,
        /// so the caller sees that construction failed.
        /// </summary>
        public EntityScene(string controllerId, string driverId) : base(controllerId)
        {
            try
            {
                DriverId = driverId;
                // Saved visibility overrides the defaults. When Settings returns null, the tile is
                // shown in the room and hidden on home.
                VisibleInRoom = Settings.GetTileRoomVisibility(DriverId, controllerId) ?? true;
                VisibleInHome = Settings.GetTileHomeVisibility(DriverId, controllerId) ?? false;

                // The starting definition is the shared scene XML with the two visibility flags
                // applied.
                ExtensionUiDefinition = SharedUiXmlManager.ApplyTileVisibility(BaseXML.SceneXML, VisibleInHome, VisibleInRoom);

                _driverLogger = new EntityLogger();
                _componentLogger = _driverLogger.GetComponentLogger("Entity", nameof(EntityScene));

                // The definition string returned here, not the ExtensionUiDefinition field, is the
                // one placed in the registered uiDefinition property.
                var effectiveDefinition = SharedUiXmlManager.EnsureDeviceXmlCurrent(
                    nameof(EntityScene),
                    controllerId,
                    ExtensionUiDefinition,
                    nameof(EntityScene));

                var extensionUiDefinitionProperty = new UiDefinitionProperty(
                    effectiveDefinition,
                    _componentLogger);

                AddProperty(
                    extensionUiDefinitionProperty,
                    "extension:uiDefinition",
                    extensionUiDefinitionProperty);

                // Both extension command executors resolve incoming commands through GetCommand
                // and log to the same component logger.
                var extensionDoCommandExecutor = new ExtensionDoCommandExecutor(GetCommand, _componentLogger);
                AddCommand(this, "extension:doCommand", extensionDoCommandExecutor);

                var extensionSetPropertyValueExecutor = new ExtensionSetPropertyValueExecutor(GetCommand, _componentLogger);
                AddCommand(this, "extension:setPropertyValue", extensionSetPropertyValueExecutor);
                
                // Registration happens only after properties and commands are added, so lookups by
                // id never find a half-built entity. Any earlier instance with the same id is
                // disposed here.
                RegisterDevice(controllerId, this);

                // The initial definition and online state (false by default) are pushed once the
                // entity is registered.
                TriggerExtensionUiDefinitionChangedEvent();

                TriggerOnlineIndicatorIsOnlineChangedEvent();
            }
            catch (Exception ex)
            {
                LogDebug($"[ERROR] {DriverId} EntityScene in constructor: {ex.Message}");
                throw;
            }
        }

        /// <summary>
        /// Reapplies both visibility flags to the current definition, passes it to
        /// EnsureDeviceXmlCurrent, and republishes it. Errors are logged and swallowed, so a
        /// visibility change never throws to the caller.
        /// </summary>
        private void RefreshTileVisibilityDefinition()
        {
            try
            {
                ExtensionUiDefinition = SharedUiXmlManager.ApplyTileVisibility(
                    ExtensionUiDefinition,
                    VisibleInHome,
                    VisibleInRoom);

                SharedUiXmlManager.EnsureDeviceXmlCurrent(
                    nameof(EntityScene),
                    ControllerId,
                    ExtensionUiDefinition,
                    nameof(EntityScene));

                TriggerExtensionUiDefinitionChangedEvent();
                LogDebug(
                    $"[UIXML][TILE][REFRESH] ControllerId=[{ControllerId}], " +
                    $"Home=[{VisibleInHome}], Room=[{VisibleInRoom}]");
            }
            catch (Exception ex)
            {
                LogDebug($"[ERROR][UIXML][TILE] ControllerId=[{ControllerId}], Error=[{ex.Message}]");
            }
        }

        [EntityProperty(Id = "visibleInRoom")]
        [EntityPropertyMetadata(ExtensionUiProperty = true)]
        public bool VisibleInRoom { get; private set; } = true;

        /// <summary>
        /// Acts only when deviceId matches this instance's ControllerId exactly (ordinal
        /// comparison); any other id is ignored.
        /// </summary>
        public void SetTileRoomVisibility(string deviceId)
        {
            var device = string.Equals(deviceId, ControllerId, StringComparison.Ordinal) ? this : null;
            if (device != null)
            {
                bool wasVisible = device.VisibleInRoom;
                // Null from Settings resets to visible. For example, if the flag was false and
                // nothing is stored, it becomes true, the property is notified, and the XML is
                // rebuilt.
                device.VisibleInRoom = Settings.GetTileRoomVisibility(DriverId, deviceId) ?? true;
                device.NotifyPropertyChanged("visibleInRoom", new DriverEntityValue(device.VisibleInRoom));
                // The property notification is always sent, but the UI XML is rebuilt only when
                // the value actually changed.
                if (wasVisible != device.VisibleInRoom) device.RefreshTileVisibilityDefinition();
            }
        }

        [EntityProperty(Id = "visibleInHome")]
        [EntityPropertyMetadata(ExtensionUiProperty = true)]
        public bool VisibleInHome { get; private set; } = false;

        public void SetTileHomeVisibility(string deviceId)
        {
            var device = string.Equals(deviceId, ControllerId, StringComparison.Ordinal) ? this : null;
            if (device != null)
            {
                bool wasVisible = device.VisibleInHome;
                // The same rule as room visibility applies, except that a missing setting defaults
                // to hidden.
                device.VisibleInHome = Settings.GetTileHomeVisibility(DriverId, deviceId) ?? false;
                device.NotifyPropertyChanged("visibleInHome", new DriverEntityValue(device.VisibleInHome));
                if (wasVisible != device.VisibleInHome) device.RefreshTileVisibilityDefinition();
            }
        }

        [EntityProperty(Id = "dynamicLabel")]
        [EntityPropertyMetadata(ExtensionUiProperty = true)]
        public string DynamicLabel { get; private set; } = "KNX Scene";

        /// <summary>
        /// Looks up the registry by deviceId, so it may relabel a different instance. An unknown id
        /// is only logged.
        /// </summary>
        public void UpdateDeviceLabel(string deviceId, string newLabel)
        {
            var device = GetDevice(deviceId);
            if (device != null)
            {
                device.DynamicLabel = newLabel;
                LogDebug($"[UPDATE] DynamicLabel updated to: {newLabel}");
                device.NotifyPropertyChanged("dynamicLabel", new DriverEntityValue(newLabel));
            }
            else
            {
                LogDebug($"[ERROR] Device with ID {deviceId} not found.");
            }
        }

        // --- DeviceStatus --- 

        [EntityProperty(Id = "devicestatus")]
        [EntityPropertyMetadata(ExtensionUiProperty = true)]
        public string DeviceStatus { get; private set; } = "";

        // --- Entity Command---
        [EntityCommand(Id = "Scene")]
        public void PulseCommand()
        {
            LogDebug("[UPDATE] Scene Trigger From UI...");
            // Sends the fixed request (6, 16129, "[]") for this driver and controller;
            // ExtensionPulse sends the same request.
            DeviceTransport.HandleEmptyParams(DriverId, ControllerId, 6,
                16129, "[]");
            DeviceStatus = "Triggering";
            NotifyPropertyChanged("devicestatus", new DriverEntityValue(DeviceStatus));
            // The reset is not awaited, so the command returns at once, and about a second later a
            // thread-pool continuation clears devicestatus back to an empty string.
            Task.Delay(TimeSpan.FromSeconds(1)).ContinueWith(_ =>
                {
                    LogDebug("[NOTICE] -->> Performing State Refert");
                    DeviceStatus = "";
                    NotifyPropertyChanged("devicestatus", new DriverEntityValue(DeviceStatus));
                });
        }

        // --- Extension ---

        [EntityCommand(Id = "extension:push", FriendlyName = "Trigger Scene")]
        [Crestron.DeviceDrivers.SDK.EntityModel.Attributes.EntityCommandMetadata(Programmable = true)]
        public void ExtensionPulse()
        {
            LogDebug("[UPDATE] Push button pressed From CH...");
            // Does the same as PulseCommand, but is exposed as the programmable "extension:push"
            // command.
            DeviceTransport.HandleEmptyParams(DriverId, ControllerId, 6,
                16129, "[]");
            DeviceStatus = "Triggering";
            NotifyPropertyChanged("devicestatus", new DriverEntityValue(DeviceStatus));
            Task.Delay(TimeSpan.FromSeconds(1)).ContinueWith(_ =>
                {
                    LogDebug("[NOTICE] -->> Performing State Refert");
                    DeviceStatus = "";
                    NotifyPropertyChanged("devicestatus", new DriverEntityValue(DeviceStatus));
                });
        }

        /// <summary>
        /// The state argument is only logged. Every call for a registered id raises SceneEvent
        /// whatever its value.
        /// </summary>
        public void UpdateEventStatus(string deviceId, bool state)
        {
            var device = GetDevice(deviceId);
            if (device != null)
            {
                LogDebug($"[UPDATE] Active Event State: {state}");
                device.FireEvent(nameof(SceneEvent)); // This Will Trigger When Feedback Is Received From Device.
            }
            else
            {
                LogDebug($"[ERROR] Device with ID {deviceId} not found.");
            }
        }
    }
}
