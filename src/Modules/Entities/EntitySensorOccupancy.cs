using System.Linq;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;
using Crestron.DeviceDrivers.SDK.EntityModel.Attributes;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace VELLERA
{
    public class EntitySensorOccupancy : ReflectedAttributeDriverEntity
    {
        private readonly IDriverLogger _driverLogger;
        private readonly IComponentLogger _componentLogger;
        private string DriverId { get; set; } = string.Empty;

        private static void LogDebug(string message)
        {
            MyLogger.LogDebug("E.SensorOccupancy", message);
        }

        // UI Definition Property and Event Trigger
        [EntityPropertyAttribute(Id = "extension:uiDefinition")]
        public string ExtensionUiDefinition { get; set; } = null;

        private void TriggerExtensionUiDefinitionChangedEvent()
        {
            NotifyPropertyChanged("extension:uiDefinition", new DriverEntityValue(ExtensionUiDefinition));
        }
        
        /// <summary>
        /// Registers a device instance in the static registry by its unique identifier.
        /// </summary>
        /// <param name="deviceId">The unique identifier of the device to register.</param>
        /// <param name="device">The device instance to register in the registry.</param>
        /// <remarks>
        /// If a device with the same ID already exists in the registry, it will be disposed before being replaced.
        /// This ensures proper cleanup of resources associated with the replaced device instance.
        /// </remarks>
        public static void RegisterDevice(string deviceId, EntitySensorOccupancy device)
        {
            // The old instance is disposed before the new one is stored, so its Dispose clears its
            // own entry first. Assigning first would leave the entry under an id the old instance
            // still claims.
            if (Devices.TryGetValue(deviceId, out var existing))
            {
                existing.Dispose();
            }
            
            Devices[deviceId] = device;
        }

        /// <summary>
        /// Retrieves a device from the device collection by its unique identifier.
        /// </summary>
        /// <param name="deviceId">The unique identifier of the device to retrieve.</param>
        /// <returns>The device instance if found; otherwise, <c>null</c>.</returns>
        public static EntitySensorOccupancy GetDevice(string deviceId) => 
            Devices.TryGetValue(deviceId, out var device) ? device : null;

        /// <summary>
        /// Removes a device from the device collection.
        /// </summary>
        /// <param name="deviceId">The unique identifier of the device to remove.</param>
        /// <returns>True if the device was successfully removed; otherwise, false.</returns>
        public static bool RemoveDevice(string deviceId) => 
            Devices.TryRemove(deviceId, out _);

        /// <summary>
        /// Retrieves all device instances from the internal collection.
        /// </summary>
        /// <returns>A read-only collection containing all device instances currently stored.</returns>
        public static IReadOnlyCollection<EntitySensorOccupancy> GetAllDevices() =>
            Devices.Values.ToList().AsReadOnly();
        
        /// <summary>
        /// Releases the resources used by this device.
        /// </summary>
        /// <remarks>
        /// This method removes the device from the devices collection if this instance owns the entry,
        /// and logs the disposal event. Only removes the entry if the current instance is the registered owner
        /// associated with the given controller ID.
        /// </remarks>
        public override void Dispose()
        {
            // The registry, the id and this instance are all passed, so the removal is tied to
            // this instance as well as the id.
            RuntimeDeviceRegistry.RemoveIfOwned(Devices, ControllerId, this);
            LogDebug($"[DISPOSED] EntitySensorOccupancy for {ControllerId}");
        }

        [EntityEventAttribute(Id = "OccupiedEvent", FriendlyName = "Room Occupied", NameLocalizationKey = "eventOccupancyOccupied")]
        [EntityEventMetadataAttribute(Programmable = true)]
        public event EventHandler OccupiedEvent;

        [EntityEventAttribute(Id = "VacantEvent", FriendlyName = "Room Vacant", NameLocalizationKey = "eventOccupancyVacant")]
        [EntityEventMetadataAttribute(Programmable = true)]
        public event EventHandler VacantEvent;

        /// <summary>
        /// Only the two declared event names are dispatched. Any other name is logged and dropped.
        /// </summary>
        private void FireEvent(string eventName)
        {
            LogDebug($"[EVENTS] {eventName} Evoking");
            switch (eventName)
            {
                case "OccupiedEvent":
                    OccupiedEvent?.Invoke(this, EventArgs.Empty);
                    break;
                case "VacantEvent":
                    VacantEvent?.Invoke(this, EventArgs.Empty);
                    break;
                default:
                    LogDebug($"[EVENTS][WARN] Unsupported event: {eventName}");
                    break;
            }
        }
        [EntityProperty(Id = "onlineIndicator:isOnline")]
        public bool OnlineIndicatorIsOnline { get; set; } = false;
        private void TriggerOnlineIndicatorIsOnlineChangedEvent()
        {
            NotifyPropertyChanged("onlineIndicator:isOnline", new DriverEntityValue(OnlineIndicatorIsOnline));
        }
        
        /// <summary>
        /// Updates the online status of a device by its controller ID.
        /// </summary>
        /// <param name="controllerId">The unique identifier of the controller.</param>
        /// <param name="Online">The online status to set (true for online, false for offline).</param>
        /// <remarks>
        /// This method retrieves the device associated with the specified controller ID and updates 
        /// its online status. If the device is found, its online indicator status is set and the 
        /// corresponding status change event is triggered.
        /// </remarks>
        public void ChangeStatus(string controllerId, bool Online)
        {
            // This resolves through the registry, so the device updated can be a different
            // instance from the one called on. An unknown id does nothing.
            var device = GetDevice(controllerId);
            if (device != null)
            {
                device.OnlineIndicatorIsOnline = Online;
                device.TriggerOnlineIndicatorIsOnlineChangedEvent();
            }
        }
        
        /// <summary>
        /// Initializes a new instance of the EntitySensorOccupancy class.
        /// </summary>
        /// <param name="controllerId">The unique identifier of the entity controller.</param>
        /// <param name="driverId">The driver identifier that manages this device.</param>
        /// <remarks>
        /// This constructor initializes the entity with the specified controller identifier and driver identifier,
        /// configures visibility settings, sets up UI XML definitions, initializes logging mechanisms, and registers
        /// the device with the controller.
        /// </remarks>
        public EntitySensorOccupancy(string controllerId, string driverId) : base(controllerId)
        {
            try
            {
                // Initialize properties
                DriverId = driverId;
                // With no stored setting, a tile defaults to visible in the room and hidden from
                // the home view.
                VisibleInRoom = Settings.GetTileRoomVisibility(DriverId, controllerId) ?? true;
                VisibleInHome = Settings.GetTileHomeVisibility(DriverId, controllerId) ?? false;
                // Visibility must be read before this line, because the flags are applied to the
                // base XML.
                ExtensionUiDefinition = SharedUiXmlManager.ApplyTileVisibility(BaseXML.SensorOccupancyXML, VisibleInHome, VisibleInRoom);

                // The logger must exist before the executors below, which receive it.
                _driverLogger = new EntityLogger();
                _componentLogger = _driverLogger.GetComponentLogger("Entity", "EntitySensorOccupancy");
                // The UI property is built from the returned XML, not from ExtensionUiDefinition
                // directly.
                string mainUie = SharedUiXmlManager.EnsureDeviceXmlCurrent(
                    "EntitySensorOccupancy",
                    controllerId,
                    ExtensionUiDefinition,
                    "EntitySensorOccupancy");

                // Add properties, commands, and events
                var uiPropertyInstance = new UiDefinitionProperty(
                    mainUie,
                    _componentLogger
                );
                AddProperty(this, "extension:uiDefinition", uiPropertyInstance);
                
                var extensionDoCommandInstance = new ExtensionDoCommandExecutor(GetCommand, _componentLogger);
                AddCommand(this, "extension:doCommand", extensionDoCommandInstance);
                
                var extensionSetPropertyValueCommandInstance = new ExtensionSetPropertyValueExecutor(GetCommand, _componentLogger);
                AddCommand(this, "extension:setPropertyValue", extensionSetPropertyValueCommandInstance);

                // Registration comes only after every property and command is added, so a throw
                // above leaves nothing registered. An earlier instance with the same id is
                // disposed here.
                RegisterDevice(controllerId, this);
                // Notifications are sent after registration to publish the initial values. The
                // online flag starts false.
                TriggerExtensionUiDefinitionChangedEvent();
                TriggerOnlineIndicatorIsOnlineChangedEvent();
            }
            catch (Exception ex)
            {
                LogDebug($"[ERROR] {DriverId} {nameof(EntitySensorOccupancy)} in constructor: {ex.Message}");
                throw;
            }
        }

        private void RefreshTileVisibilityDefinition()
        {
            try
            {
                // This starts from the current definition, not the base XML, so each change is
                // layered on the last result.
                ExtensionUiDefinition = SharedUiXmlManager.ApplyTileVisibility(
                    ExtensionUiDefinition,
                    VisibleInHome,
                    VisibleInRoom);
                // Unlike the constructor, the returned XML is not used here.
                SharedUiXmlManager.EnsureDeviceXmlCurrent(
                    "EntitySensorOccupancy",
                    ControllerId,
                    ExtensionUiDefinition,
                    "EntitySensorOccupancy");
                TriggerExtensionUiDefinitionChangedEvent();
                LogDebug($"[UIXML][TILE][REFRESH] ControllerId=[{ControllerId}], " +
                         $"Home=[{VisibleInHome}], Room=[{VisibleInRoom}]");
            }
            catch (Exception ex)
            {
                // Failures are logged and swallowed. The visibility property has already been
                // updated and notified by the caller.
                LogDebug($"[ERROR][UIXML][TILE] ControllerId=[{ControllerId}], Error=[{ex.Message}]");
            }
        }

        [EntityProperty(Id = "visibleInRoom")]
        [EntityPropertyMetadata(ExtensionUiProperty = true)]
        public bool VisibleInRoom { get; private set; } = true;
        public void SetTileRoomVisibility(string deviceId)
        {
            // Calls for any other id are ignored, using an ordinal, case-sensitive match. This
            // lets callers pass one id to every instance.
            if (!string.Equals(deviceId, ControllerId, StringComparison.Ordinal))
                return;

            var entity = this;
            if (entity != null)
            {
                var previous = VisibleInRoom;
                // A missing setting falls back to true. The property is always notified, but the
                // UI XML is rebuilt only when the value changed.
                entity.VisibleInRoom = Settings.GetTileRoomVisibility(DriverId, deviceId) ?? true;
                entity.NotifyPropertyChanged("visibleInRoom", new DriverEntityValue(entity.VisibleInRoom));
                if (previous != VisibleInRoom)
                {
                    RefreshTileVisibilityDefinition();
                }
            }
        }
        
        [EntityProperty(Id = "visibleInHome")]
        [EntityPropertyMetadata(ExtensionUiProperty = true)]
        public bool VisibleInHome { get; private set; } = false;
        public void SetTileHomeVisibility(string deviceId)
        {
            if (!string.Equals(deviceId, ControllerId, StringComparison.Ordinal))
                return;

            var entity = this;
            if (entity != null)
            {
                var previous = VisibleInHome;
                // A missing setting falls back to false. The property is always notified, but the
                // UI XML is rebuilt only when the value changed.
                entity.VisibleInHome = Settings.GetTileHomeVisibility(DriverId, deviceId) ?? false;
                entity.NotifyPropertyChanged("visibleInHome", new DriverEntityValue(entity.VisibleInHome));
                if (previous != VisibleInHome)
                {
                    RefreshTileVisibilityDefinition();
                }
            }
        }

        [EntityProperty(Id = "icon")]
        [EntityPropertyMetadata(ExtensionUiProperty = true)]
        public string Icon { get; private set; } = "icRadioOff";
        
        [EntityProperty(Id = "devicestatus")]
        [EntityPropertyMetadata(ExtensionUiProperty = true)]
        public string DeviceStatus { get; private set; } = "Vacant";

        [EntityCommand(Id = "Action")]
        public void PulseCommand()
        {
            LogDebug("[UPDATE] Action Pulse Ignored...");

            // Temporarily set the property to "Checking..."
            NotifyPropertyChanged("devicestatus", new DriverEntityValue("Checking..."));

            // After a 1-second delay, revert back to current state
            Task.Delay(TimeSpan.FromSeconds(1)).ContinueWith(_ =>
            {
                LogDebug("[NOTICE] -->> Performing State Refert");
                NotifyPropertyChanged("devicestatus", new DriverEntityValue(DeviceStatus));
            });
        }

        /// <summary>
        /// Updates the event status of a device and fires the corresponding event.
        /// </summary>
        /// <param name="deviceId">The unique identifier of the device whose status should be updated.</param>
        /// <param name="state">The new state of the device; true for occupied, false for vacant.</param>
        /// <remarks>
        /// This method updates the device's icon and device status based on the provided state,
        /// notifies property changes, and fires the appropriate event (OccupiedEvent or VacantEvent).
        /// </remarks>
        public void UpdateEventStatus(string deviceId, bool state)
        {
            // The device is resolved by id, so it may not be this instance.
            var device = GetDevice(deviceId);
            if (device != null)
            {
                LogDebug($"[NOTICE] UpdateEventStatus called for device {deviceId} with state: {(state ? "Occupied" : "Vacant")}.");
                // Update internal state based on the event.
                if (state)
                {
                    device.Icon = "icRadioOn";
                    device.NotifyPropertyChanged("icon", new DriverEntityValue(device.Icon));
                    // Handlers run before DeviceStatus is set, so during the event they still see
                    // the previous status. The icon is already updated.
                    device.FireEvent("OccupiedEvent");
                    device.DeviceStatus = "Occupied";
                    device.NotifyPropertyChanged("devicestatus", new DriverEntityValue(device.DeviceStatus));
                }
                else
                {
                    device.Icon = "icRadioOff";
                    device.NotifyPropertyChanged("icon", new DriverEntityValue(device.Icon));
                    // As above, VacantEvent handlers see the old DeviceStatus.
                    device.FireEvent("VacantEvent");
                    device.DeviceStatus = "Vacant";
                    device.NotifyPropertyChanged("devicestatus", new DriverEntityValue(device.DeviceStatus));
                }
            }
            else
            {
                LogDebug($"[ERROR] Device with ID {deviceId} not found.");
            }
        }
        
        /// <summary>
        /// One registry shared by every instance in the process, keyed by controller id, so each id
        /// maps to at most one live entity. The static lookups, ChangeStatus and UpdateEventStatus
        /// all resolve devices through it.
        /// </summary>
        private static readonly ConcurrentDictionary<string, EntitySensorOccupancy> Devices = new ConcurrentDictionary<string, EntitySensorOccupancy>();
        
    }
}
