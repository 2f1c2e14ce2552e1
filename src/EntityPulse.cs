/*
 * Presents a pulse device to the Crestron Home entity model and keeps one instance per controller
 * id in a static concurrent registry. The constructor builds the extension UI XML from stored tile
 * visibility, attaches the doCommand and setPropertyValue executors, registers the instance and
 * then announces its UI definition and online state. The two pulse commands send a trigger through
 * DeviceTransport and show "Triggering" in devicestatus for about one second. Backend changes
 * reach the entity through UpdateEventStatus, ChangeStatus, UpdateDeviceLabel and the two tile
 * visibility setters. The first three find their target in the registry by id, while the setters
 * act only on this instance.
 */
using System.Collections.Generic;
using System.Linq;
using System.Collections.Concurrent;
using System.Threading.Tasks;
using System;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;
using Crestron.DeviceDrivers.SDK.EntityModel.Attributes;

// ++ Save CH Example 8.0 ++ Save change on the Entity_name XML file
namespace VELLERA
{
    public class EntityPulse : ReflectedAttributeDriverEntity
    {
        /// <summary>
        /// Used only in the constructor, to obtain the component logger below.
        /// </summary>
        private readonly IDriverLogger _driverLogger;
        /// <summary>
        /// Obtained for component "Entity"/"EntityPulse" and handed to the UI definition property
        /// and to both extension command executors.
        /// </summary>
        private readonly IComponentLogger _componentLogger;
        /// <summary>
        /// Assigned first in the constructor because the visibility lookups, transport calls and
        /// error logs all key on it; it is empty until then.
        /// </summary>
        private string DriverId { get; set; } = string.Empty;
        private static void LogDebug(string message) { MyLogger.LogDebug("E.Pulse", message); }

        // ++ Add CH Example 76.0 ++ Extension UI Definition XML
        [EntityProperty(Id = "extension:uiDefinition")]
        public string ExtensionUiDefinition { get; set; }

        /// <summary>
        /// Publishes the current ExtensionUiDefinition. It is called once after registration in the
        /// constructor and again after every visibility refresh that does not throw.
        /// </summary>
        private void TriggerExtensionUiDefinitionChangedEvent()
        {
            NotifyPropertyChanged("extension:uiDefinition", new DriverEntityValue(ExtensionUiDefinition));
        }
        // -- Add CH Example 76.0 --

        private static readonly ConcurrentDictionary<string, EntityPulse> Devices = new ConcurrentDictionary<string, EntityPulse>();
        /// <summary>
        /// Stores the instance under deviceId. An instance already stored for that id is disposed
        /// before the new one is stored, so constructing a replacement for the same controller id
        /// ends the old entity's life.
        /// </summary>
        public static void RegisterDevice(string deviceId, EntityPulse device)
        {
            if (Devices.TryGetValue(deviceId, out var existingDevice))
            {
                existingDevice.Dispose();
            }
            Devices[deviceId] = device; // Save device to dictionary
        }

        /// <summary>
        /// Returns null for an unknown id. UpdateDeviceLabel and UpdateEventStatus log that case,
        /// while ChangeStatus ignores it.
        /// </summary>
        public static EntityPulse GetDevice(string deviceId)
        {
            return Devices.TryGetValue(deviceId, out var device) ? device : null;
        }

        /// <summary>
        /// Returns false when the id was not present. The removed instance is not disposed here.
        /// </summary>
        public static bool RemoveDevice(string deviceId)
        {
            // Remove device from dictionary
            return Devices.TryRemove(deviceId, out _);
        }

        /// <summary>
        /// ToList copies the values, so later registrations or removals do not change the returned
        /// collection.
        /// </summary>
        public static IReadOnlyCollection<EntityPulse> GetAllDevices()
        {
            // List all devices
            return Devices.Values.ToList().AsReadOnly();
        }

        /// <summary>
        /// Passes the registry, this instance's controller id and the instance itself to
        /// RuntimeDeviceRegistry.RemoveIfOwned, then logs. It is also reached from RegisterDevice
        /// when a replacement for the same id is registered.
        /// </summary>
        public override void Dispose()
        {
            RuntimeDeviceRegistry.RemoveIfOwned(Devices, ControllerId, this);
            LogDebug("[DISPOSED] EntityPulse for " + ControllerId);
        }

        // ++ Add CH Example 16.0 ++ Device (EntityPushButton.cs) Event
        /// <summary>
        /// Represents a PulseEvent event in the Crestron Home driver entity model.
        /// This event supports the "Entity Trigger" event type, allowing it to be triggered by:
        /// 1. Internal driver logic, using FireEvent()
        /// 2. External triggers, via the Extension Event Trigger action
        /// The event is both programmable and triggerable through the Extension system.
        /// </summary>
        [EntityEvent(Id = "PulseEvent", FriendlyName = "Pulse Event", NameLocalizationKey = "eventPulse")]
        [EntityEventMetadata(Programmable = true)]
        public event EventHandler PulseEvent;

        /// <summary>
        /// Raises the event matching the provided event name.
        /// Names other than PulseEvent are only logged.
        /// </summary>
        private void FireEvent(string eventName)
        {
            LogDebug($"[EVENTS] {eventName} Evoking");
            // Plain string equality, so the match is case-sensitive.
            if (eventName == "PulseEvent")
            {
                // With no subscribers, the null-conditional makes this a no-op.
                PulseEvent?.Invoke(this, EventArgs.Empty);
            }
        }
        // -- Add CH Example 16.0 --

        // ++ CH Example 27.0 ++ implementation of isOnline onlineindicator
        [EntityProperty(Id = "onlineIndicator:isOnline")]
        public bool OnlineIndicatorIsOnline { get; set; } = false;
        /// <summary>
        /// Sends the current OnlineIndicatorIsOnline value, which is false until ChangeStatus sets
        /// it.
        /// </summary>
        private void TriggerOnlineIndicatorIsOnlineChangedEvent()
        {
            NotifyPropertyChanged("onlineIndicator:isOnline", new DriverEntityValue(OnlineIndicatorIsOnline));
        }

        /// <summary>
        /// Finds its target through the registry by controllerId rather than using this instance,
        /// so it updates whichever entity is stored under that id. An unknown id is ignored without
        /// logging.
        /// </summary>
        public void ChangeStatus(string controllerId, Boolean Online)
        {
            var device = GetDevice(controllerId);

            if (device != null)
            {
                // The property is set before the notification so that the announced value is the
                // new one.
                device.OnlineIndicatorIsOnline = Online;
                device.TriggerOnlineIndicatorIsOnlineChangedEvent();
            }

        }
        // -- CH Example 27.0 --

        // ++ Store the virtual driver id
        public EntityPulse(string controllerId, string driverId) : base(controllerId)
        {
            // Any failure is logged with DriverId and rethrown. RegisterDevice runs near the end,
            // so an exception in the earlier steps leaves nothing registered under this controller
            // id.
            try
            {
                DriverId = driverId;
                // Missing stored settings fall back to visible in the room and hidden on the home
                // page.
                VisibleInRoom = Settings.GetTileRoomVisibility(DriverId, controllerId) ?? true;
                VisibleInHome = Settings.GetTileHomeVisibility(DriverId, controllerId) ?? false;
                _driverLogger = new EntityLogger();
                _componentLogger = _driverLogger.GetComponentLogger("Entity", "EntityPulse");
                // Visibility must be known before this step, because it is written into the base
                // pulse XML here.
                ExtensionUiDefinition = SharedUiXmlManager.ApplyTileVisibility(
                    BaseXML.PulseXML,
                    VisibleInHome,
                    VisibleInRoom);
                // The string returned here, not ExtensionUiDefinition, becomes the value of the
                // registered UI property.
                string effectiveUiDefinition = SharedUiXmlManager.EnsureDeviceXmlCurrent(
                    "EntityPulse",
                    controllerId,
                    ExtensionUiDefinition,
                    "EntityPulse");
                var extensionUiProperty = new UiDefinitionProperty(effectiveUiDefinition, _componentLogger);
                AddProperty(extensionUiProperty, "extension:uiDefinition", extensionUiProperty);
                // -- CH Example 76.0 --



                // ++ CH Example 25.0 ++ Device doCommand needs to match SetProperty method
                var extensionDoCommandCommand = new ExtensionDoCommandExecutor(GetCommand, _componentLogger);
                // Each executor is built with GetCommand and the component logger, then registered
                // on this entity under its extension command id.
                AddCommand(this, "extension:doCommand", extensionDoCommandCommand);
                // -- CH Example 25.0 --

                // ++ CH Example 77.0 ++ Setproperty for Extension UI
                var extensionSetPropertyValueCommand = new ExtensionSetPropertyValueExecutor(GetCommand, _componentLogger);
                AddCommand(this, "extension:setPropertyValue", extensionSetPropertyValueCommand);
                // -- CH Example 77.0 --

                RegisterDevice(controllerId, this);
                // Notifications are sent only after registration, once all properties and commands
                // are in place.
                TriggerExtensionUiDefinitionChangedEvent(); // ++ CH Example 76.0 ++ Extension UI Definition XML
                // Announces offline at first, because OnlineIndicatorIsOnline starts false.
                TriggerOnlineIndicatorIsOnlineChangedEvent();
            }
            catch (Exception e)
            {
                LogDebug($"[ERROR] {DriverId} EntityPulse in constructor: {e.Message}");
                throw;
            }
        }

        /// <summary>
        /// Reapplies visibility to the current definition rather than to the base XML. It then
        /// re-runs EnsureDeviceXmlCurrent, discarding its result, and publishes the updated
        /// definition.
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
                    "EntityPulse",
                    ControllerId,
                    ExtensionUiDefinition,
                    "EntityPulse");

                TriggerExtensionUiDefinitionChangedEvent();

                LogDebug(
                    $"[UIXML][TILE][REFRESH] ControllerId=[{ControllerId}], " +
                    $"Home=[{VisibleInHome}], Room=[{VisibleInRoom}]");
            }
            catch (Exception e)
            {
                // Errors are logged and swallowed, so the caller's new visibility value stays in
                // place even when the XML could not be rebuilt.
                LogDebug(
                    $"[ERROR][UIXML][TILE] ControllerId=[{ControllerId}], " +
                    $"Error=[{e.Message}]");
            }
        }

        /// <summary>
        /// Starts true and is replaced in the constructor by the stored setting.
        /// </summary>
        [EntityProperty(Id = "visibleInRoom")]
        [EntityPropertyMetadata(ExtensionUiProperty = true)]
        public bool VisibleInRoom { get; private set; } = true;

        /// <summary>
        /// Acts only when deviceId equals this entity's ControllerId by ordinal comparison; any
        /// other id does nothing.
        /// </summary>
        public void SetTileRoomVisibility(string deviceId)
        {
            var device = string.Equals(
                deviceId,
                ControllerId,
                StringComparison.Ordinal) ? this : null;

            if (device != null)
            {
                bool previousValue = device.VisibleInRoom;

                // Re-reads the stored setting instead of taking a value from the caller; a missing
                // setting means visible.
                device.VisibleInRoom =
                    Settings.GetTileRoomVisibility(DriverId, deviceId) ?? true;

                // Notified on every call, even when the value did not change.
                device.NotifyPropertyChanged(
                    "visibleInRoom",
                    new DriverEntityValue(device.VisibleInRoom));

                // The XML is rebuilt only on an actual change. If the previous value is true and
                // the stored value is false, a notification of false is followed by a refresh;
                // true to true gives only the notification.
                if (previousValue != device.VisibleInRoom)
                {
                    RefreshTileVisibilityDefinition();
                }
            }
        }

        /// <summary>
        /// Starts false and is replaced in the constructor by the stored setting.
        /// </summary>
        [EntityProperty(Id = "visibleInHome")]
        [EntityPropertyMetadata(ExtensionUiProperty = true)]
        public bool VisibleInHome { get; private set; } = false;

        public void SetTileHomeVisibility(string deviceId)
        {
            var device = string.Equals(
                deviceId,
                ControllerId,
                StringComparison.Ordinal) ? this : null;
            if (device != null)
            {
                bool previousValue = device.VisibleInHome;

                // A missing stored setting means hidden on the home page, matching the constructor
                // default.
                device.VisibleInHome =
                    Settings.GetTileHomeVisibility(DriverId, deviceId) ?? false;

                device.NotifyPropertyChanged(
                    "visibleInHome",
                    new DriverEntityValue(device.VisibleInHome));
                // As with room visibility, the notification above always goes out, but the
                // definition is refreshed only when the value actually flipped.
                if (previousValue != device.VisibleInHome)
                {
                    RefreshTileVisibilityDefinition();
                }
            }
        }

        /// <summary>
        /// Shows "Pulse" until a backend rename arrives through UpdateDeviceLabel.
        /// </summary>
        [EntityProperty(Id = "dynamicLabel")]
        [EntityPropertyMetadata(ExtensionUiProperty = true)]
        public string DynamicLabel { get; private set; } = "Pulse";

        /// <summary>
        /// Looks up the target in the registry by deviceId. An unknown id is logged and nothing
        /// changes.
        /// </summary>
        public void UpdateDeviceLabel(string deviceId, string newLabel)
        {
            var device = GetDevice(deviceId);
            if (device != null)
            {
                device.DynamicLabel = newLabel;
                device.NotifyPropertyChanged("dynamicLabel", new DriverEntityValue(newLabel));
            }
            else
            {
                LogDebug($"[ERROR] Device with ID {deviceId} not found.");
            }
        }

        /// <summary>
        /// An empty string means idle; the pulse commands set it to "Triggering" for about one
        /// second.
        /// </summary>
        [EntityProperty(Id = "devicestatus")]
        [EntityPropertyMetadata(ExtensionUiProperty = true)]
        public string DeviceStatus { get; private set; } = "";

        // ++ CH Example 11.0 ++ Programmable / Simple command Pulse from XML so not exposed
        [EntityCommand(Id = "Pulse")]
        public void PulseCommand()
        {
            // The trigger is sent before the status is shown, with an empty JSON array as the
            // payload.
            DeviceTransport.HandleEmptyParams(DriverId, ControllerId, ClusterIds.Cluster_Device_OnOff_Id, ClusterAttributeIds.Cluster_Device_OnOff_Read_Trigger, "[]");
            DeviceStatus = "Triggering";
            NotifyPropertyChanged("devicestatus", new DriverEntityValue(DeviceStatus));

            // Each call starts its own timer on the thread pool. With two pulses half a second
            // apart, the status is cleared one second after the first one.
            Task.Delay(TimeSpan.FromSeconds(1)).ContinueWith(_ =>
            {
                DeviceStatus = "";
                NotifyPropertyChanged("devicestatus", new DriverEntityValue(DeviceStatus));
            });
        }
        // -- CH Example 11.0 --

        // ++ CH Example 46.0 ++ Programmable / Simple command via Extension UI (in XML)
        [EntityCommand(Id = "extension:pulse", FriendlyName = "Pulse")]
        [EntityCommandMetadata(Programmable = true)]
        public void ExtensionPulse()
        {
            // Same steps as PulseCommand, exposed under the extension command id and marked
            // programmable.
            DeviceTransport.HandleEmptyParams(DriverId, ControllerId, ClusterIds.Cluster_Device_OnOff_Id, ClusterAttributeIds.Cluster_Device_OnOff_Read_Trigger, "[]");
            DeviceStatus = "Triggering";
            NotifyPropertyChanged("devicestatus", new DriverEntityValue(DeviceStatus));

            Task.Delay(TimeSpan.FromSeconds(1)).ContinueWith(_ =>
            {
                DeviceStatus = "";
                NotifyPropertyChanged("devicestatus", new DriverEntityValue(DeviceStatus));
            });
        }
        // -- CH Example 46.0 --


// ++ Add CH Example 16.0 ++ Device (EntityPushButton.cs) Event
/// <summary>
/// Handles the state updates received from the back end for PulseEvent.
/// A true state raises PulseEvent.
/// </summary>
/// <param name="state">The new state received.</param>
public void UpdateEventStatus(string deviceId, bool state)
{
    var device = GetDevice(deviceId);
    if (device != null)
    {
        // Only true raises PulseEvent; a false state is accepted and dropped without logging.
        if (state)
        {
            device.FireEvent("PulseEvent");
        }
    }
    else
    {
        LogDebug($"[ERROR] Device with ID {deviceId} not found.");
    }
}
// -- Add CH Example 16.0 --
    }
}
