/*
 * Exposes a contact sensor as a driver entity, with a static registry keyed by controller id
 * holding one live instance per id. The device code reaches instances through that registry to
 * push online state, label and open/close changes. Each change writes the backing property and
 * then calls NotifyPropertyChanged with the matching property id, and open/close changes also
 * raise IsContactEvent or IsNotInContactEvent. The constructor builds the UI definition from
 * stored tile visibility, wires the extension property and command executors, registers the
 * instance and publishes its initial values, so registry lookups for an id only succeed after its
 * constructor has reached registration. Visibility updates re-read settings and rebuild the UI
 * definition only when a flag actually changed.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;
using Crestron.DeviceDrivers.SDK.EntityModel.Attributes;
namespace VELLERA
{
    public class EntitySensorContact : ReflectedAttributeDriverEntity
    {
        /// <summary>
        /// Created in the constructor and used only to obtain _componentLogger.
        /// </summary>
        private readonly IDriverLogger _driverLogger;
        /// <summary>
        /// Shared by the UI definition property and both extension command executors built in the
        /// constructor.
        /// </summary>
        private readonly IComponentLogger _componentLogger;

        // Common Properties

        // Field to store the Driver ID

        private string DriverId { get; set; } = string.Empty;

        // Tracks all devices using the dictionary            
        private static readonly ConcurrentDictionary<string, EntitySensorContact> Devices = new ConcurrentDictionary<string, EntitySensorContact>();

        /// <summary>
        /// Logs under the tag "E.SensorContact", which sets entity messages apart from the device
        /// class that logs under "SensorContact".
        /// </summary>
        private static void LogDebug(string message)
        {
            MyLogger.LogDebug("E." + nameof(SensorContact), message);
        }

        // Universal property changer [extension:uiDefinition]
        [EntityProperty(Id = "extension:uiDefinition")]
        public string ExtensionUiDefinition { get; set; }

        /// <summary>
        /// Publishes the current ExtensionUiDefinition string; it is called once at construction
        /// and again after each visibility refresh, so listeners receive the rebuilt definition.
        /// </summary>
        private void TriggerExtensionUiDefinitionChangedEvent()
        {
            this.NotifyPropertyChanged("extension:uiDefinition", new DriverEntityValue(ExtensionUiDefinition));
        }

        // Device instantiation between transitional Entity Profile classes
        public static void RegisterDevice(string deviceId, EntitySensorContact device)
        {
            // An instance already stored under this id is disposed first. The assignment runs
            // after Dispose, so the new instance ends up in the map whatever Dispose does to that
            // key. Registering the same instance twice disposes it before storing it again.
            if (Devices.TryGetValue(deviceId, out var existing))
            {
                existing.Dispose();
            }

            Devices[deviceId] = device;
        }

        // Get instructional Entity Profile classes
        public static EntitySensorContact GetDevice(string deviceId)
        {
            // Returns null rather than throwing when the id was never registered or has been
            // removed; the update methods below check for null.
            return Devices.TryGetValue(deviceId, out var device) ? device : null;
        }

        // Remove instructional Entity Profile classes
        public static bool RemoveDevice(string deviceId)
        {
            // Removes the entry without disposing it; returns false when nothing was stored under
            // the id.
            return Devices.TryRemove(deviceId, out _);
        }

        // Get all instructional Entity Profile classes
        public static IReadOnlyCollection<EntitySensorContact> GetAllDevices()
        {
            // ToList copies the values at call time, so the returned collection does not follow
            // later registrations or removals.
            return Devices.Values.ToList().AsReadOnly();
        }

        /// <summary>
        /// Hands the shared registry, this ControllerId and this instance to
        /// RuntimeDeviceRegistry.RemoveIfOwned, then logs the disposal.
        /// </summary>
        public override void Dispose()
        {
            // Remove from RuntimeDeviceRegistry
            RuntimeDeviceRegistry.RemoveIfOwned(Devices, ControllerId, this);

            LogDebug($"[DISPOSED] EntitySensorContact for {ControllerId}");
         }
        
        // Every type of Event must have a respective event in here.
        [EntityEvent(Id = "IsContactEvent", FriendlyName = "Close (1)", NameLocalizationKey = "eventContactClose")]
        [EntityEventMetadata(Programmable = true)]
        public event EventHandler IsContactEvent;

        /// <summary>
        /// Raised from FireEvent when UpdateContactState receives false, and pairs with the
        /// DeviceStatus "Open".
        /// </summary>
        [EntityEvent(Id = "IsNotInContactEvent", FriendlyName = "Open (0)", NameLocalizationKey = "eventContactOpen")]
        [EntityEventMetadata(Programmable = true)]
        public event EventHandler IsNotInContactEvent;

        /// <summary>
        /// Maps an event id string to its event, using the same ids as the EntityEvent attributes
        /// above. The null-conditional invoke skips events with no subscribers, and an unknown id
        /// only logs a warning.
        /// </summary>
        private void FireEvent(string eventName)
        {
            LogDebug("[EVENTS] " + eventName + " Evoking");
            switch (eventName)
            {
                case "IsContactEvent":
                    IsContactEvent?.Invoke(this, EventArgs.Empty);
                    break;
                case "IsNotInContactEvent":
                    IsNotInContactEvent?.Invoke(this, EventArgs.Empty);
                    break;
                default:
                    LogDebug("[EVENTS][WARN] Unsupported event: " + eventName);
                    break;
            }
        }

        // Get and Update OnlineIndicator/IsOnline property.
        [EntityProperty(Id = "onlineIndicator:isOnline")]
        public bool OnlineIndicatorIsOnline { get; set; } = false;

        /// <summary>
        /// The auto-property setter raises nothing by itself, so each change to
        /// OnlineIndicatorIsOnline must be followed by this call for listeners to see it.
        /// </summary>
        private void TriggerOnlineIndicatorIsOnlineChangedEvent()
        {
            this.NotifyPropertyChanged("onlineIndicator:isOnline", new DriverEntityValue(OnlineIndicatorIsOnline));
        }

        // Get and Update IsOnline status
        public void ChangeStatus(string controllerId, bool Online)
        {
            // Looks up the registered instance for controllerId instead of using this, so an id
            // with no registration is ignored without a log entry.
            var device = GetDevice(controllerId);
            if (device != null)
            {
                device.OnlineIndicatorIsOnline = Online;
                device.TriggerOnlineIndicatorIsOnlineChangedEvent();
            }
        }

        /// <summary>
        /// The order of steps matters here. The visibility flags are read before the UI definition
        /// is built, because ApplyTileVisibility takes both of them. The loggers are created before
        /// the UiDefinitionProperty and the executors receive _componentLogger.
        /// </summary>
        public EntitySensorContact(string controllerId, string driverId)
            : base(controllerId) //don't remove this
        {
            try
            {
                DriverId = driverId;
                // A null from Settings means no stored choice, so the room tile defaults to
                // visible and the home tile on the next line to hidden.
                VisibleInRoom = Settings.GetTileRoomVisibility(DriverId, controllerId) ?? true;
                VisibleInHome = Settings.GetTileHomeVisibility(DriverId, controllerId) ?? false;
                ExtensionUiDefinition = SharedUiXmlManager.ApplyTileVisibility(BaseXML.SensorContactXML, VisibleInHome, VisibleInRoom);
                // Creating the loggers and saving them on member variables so that they can be used later.
                //Use this to create the extension:uiDefinition at runtime
                _driverLogger = new EntityLogger();
                _componentLogger = _driverLogger.GetComponentLogger("Entity", "EntityExtensionSensorContact");

                // Passes the built definition to SharedUiXmlManager with this controller id, and
                // uses the returned path as the source of the extension:uiDefinition property.
                var definitionFilePath = SharedUiXmlManager.EnsureDeviceXmlCurrent(
                    "EntitySensorContact",
                    controllerId,
                    ExtensionUiDefinition,
                    "EntitySensorContact");

                var extensionUiDefinition = new UiDefinitionProperty(definitionFilePath, _componentLogger);
                AddProperty(extensionUiDefinition, "extension:uiDefinition", extensionUiDefinition);

                // Adding ExtensionDoCommandExecutor so that we're able to handle all the commands sent from UI using the doCommand and replaying with the setPropertyValue. 
                var extensionDoCommand = new ExtensionDoCommandExecutor(this.GetCommand, _componentLogger);
                // Both executors are given this.GetCommand as their lookup, which ties UI
                // doCommand and setPropertyValue requests to this entity's commands.
                AddCommand(this, "extension:doCommand", extensionDoCommand);

                // Adding ExtensionSetPropertyValueExecutor to handle the replaying commands with setPropertyValue. 
                var extensionSetPropertyCommand = new ExtensionSetPropertyValueExecutor(this.GetCommand, _componentLogger);
                AddCommand(this, "extension:setPropertyValue", extensionSetPropertyCommand);

                // Register the device
                RegisterDevice(controllerId, this);

                // Registration just above comes first, so lookups by this id succeed from here on.
                // These two calls then publish the initial UI definition and the online flag,
                // which starts as false.
                TriggerExtensionUiDefinitionChangedEvent(); // Trigger on initialization.
                TriggerOnlineIndicatorIsOnlineChangedEvent(); // Trigger on initialization.
            }
            catch (Exception ex)
            {
                // DriverId is assigned first in the try block, so it appears in this message for
                // later failures; the exception is rethrown after logging.
                LogDebug("[ERROR] " + DriverId + " EntitySensorContact in constructor: " + ex.Message);
                throw; // rethrow so caller can handle if necessary
            }
        }

        /// <summary>
        /// Re-applies both visibility flags to the current definition, passes it to
        /// SharedUiXmlManager again and republishes it. Unlike the constructor, failures here are
        /// logged and swallowed, so visibility callers never receive an exception from this method.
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
                    "EntitySensorContact",
                    ControllerId,
                    ExtensionUiDefinition,
                    "EntitySensorContact");

                TriggerExtensionUiDefinitionChangedEvent();

                LogDebug($"[UIXML][TILE][REFRESH] ControllerId=[{ControllerId}], " +
                         $"Home=[{VisibleInHome}], Room=[{VisibleInRoom}]");
            }
            catch (Exception ex)
            {
                LogDebug($"[ERROR][UIXML][TILE] ControllerId=[{ControllerId}], Error=[{ex.Message}]");
            }
        }

        //Get and Update VisibilityInRoom property.
        [EntityProperty(Id = "visibleInRoom")]
        [EntityPropertyMetadata(ExtensionUiProperty = true)]
        public bool VisibleInRoom { get; private set; } = true; // Track if room is visible, default is true

        // Called from driver-level logic or relevant trigger to refresh visibility
        public void SetTileRoomVisibility(string deviceId)
        {
            // Acts only when deviceId equals this entity's ControllerId under ordinal,
            // case-sensitive comparison; any other id leaves the state untouched.
            var device = string.Equals(deviceId, ControllerId, StringComparison.Ordinal) ? this : null;
            if (device != null)
            {
                var oldState = VisibleInRoom;
                VisibleInRoom = Settings.GetTileRoomVisibility(DriverId, deviceId) ?? true; // Fetch the latest value
                NotifyPropertyChanged("visibleInRoom", new DriverEntityValue(VisibleInRoom));
                // The new value is always announced, but the definition is rebuilt only on change.
                // For example, a stored false while the flag was true triggers a refresh, while a
                // missing setting (which falls back to true) on a true flag does not.
                if (!Equals(oldState, VisibleInRoom))
                {
                    RefreshTileVisibilityDefinition();
                }
            }
        }

        // VisibilityInHome property. Handled at the platform driver level.
        [EntityProperty(Id = "visibleInHome")]
        [EntityPropertyMetadata(ExtensionUiProperty = true)]
        public bool VisibleInHome { get; private set; } = false; // Default is false

        public void SetTileHomeVisibility(string deviceId)
        {
            // Mirrors SetTileRoomVisibility, except that a missing setting falls back to false,
            // hiding the tile from home.
            var device = string.Equals(deviceId, ControllerId, StringComparison.Ordinal) ? this : null;
            if (device != null)
            {
                var oldState = VisibleInHome;
                VisibleInHome = Settings.GetTileHomeVisibility(DriverId, deviceId) ?? false;
                NotifyPropertyChanged("visibleInHome", new DriverEntityValue(VisibleInHome));

                if (!Equals(oldState, VisibleInHome))
                {
                    RefreshTileVisibilityDefinition();
                }
            }
        }

        // Get and Update Icon property
        [EntityProperty(Id = "icon")]
        [EntityPropertyMetadata(ExtensionUiProperty = true)]
        public string Icon { get; private set; } = "icRadioOff";
        // Get and Update dynamicLabel property
        [EntityProperty(Id = "dynamicLabel")]
        [EntityPropertyMetadata(ExtensionUiProperty = true)]
        public string DynamicLabel { get; private set; } = "Contact";

        // Get and Update Device Status property
        [EntityProperty(Id = "devicestatus")]
        [EntityPropertyMetadata(ExtensionUiProperty = true)]
        public string DeviceStatus { get; private set; } = "Open";

        // Common Commands

        [EntityCommand(Id = "Pulse")]
        public void PulseCommand()
        {
            // Pulse does not touch the sensor; it only shows a transient "Checking..." status in
            // the UI.
            LogDebug("[UPDATE] Action Pulse Ignored...");

            // Flip devicestatus temporarily
            NotifyPropertyChanged("devicestatus", new DriverEntityValue("Checking..."));

            // Fire-and-forget: revert back after a short delay
            Task.Delay(TimeSpan.FromSeconds(1)).ContinueWith(_ =>
            {
                // Runs about one second later without being awaited. It re-announces whatever
                // DeviceStatus holds at that moment, because the Checking text was never stored,
                // so a contact change within that second is reported with its new value.
                LogDebug("[NOTICE] -->> Performing State Refert");
                NotifyPropertyChanged("devicestatus", new DriverEntityValue(DeviceStatus));
            });
        }

        public void UpdateDeviceLabel(string deviceId, string newLabel)
        {
            // The label is applied to the instance registered under deviceId, which may differ
            // from this; an unregistered id only logs.
            var device = GetDevice(deviceId);
            if (device != null)
            {
                device.DynamicLabel = newLabel;
                LogDebug("[UPDATE] DynamicLabel updated to: " + newLabel);
                device.NotifyPropertyChanged("dynamicLabel", new DriverEntityValue(newLabel));
            }
            else
            {
                LogDebug("[ERROR] Device with ID " + deviceId + " not found.");
            }
        }

        /// <summary>
        /// A true state sets icon icRadioOn, fires IsContactEvent and sets status Close; a false
        /// state sets icRadioOff, fires IsNotInContactEvent and sets status Open.
        /// </summary>
        public void UpdateContactState(string deviceId, bool state)
        {
            var device = GetDevice(deviceId);
            if (device != null)
            {
                if (state)
                {
                    LogDebug($"[UPDATE] Active Event State: {state}");
                    device.Icon = "icRadioOn";
                    device.NotifyPropertyChanged("icon", new DriverEntityValue(device.Icon));
                    // The event fires before DeviceStatus is assigned, so a handler that reads
                    // DeviceStatus still sees the prior status.
                    device.FireEvent("IsContactEvent");
                    device.DeviceStatus = "Close";
                    device.NotifyPropertyChanged("devicestatus", new DriverEntityValue(device.DeviceStatus));
                }
                else
                {
                    LogDebug($"[UPDATE] Active Event State: {state}");
                    device.Icon = "icRadioOff";
                    device.NotifyPropertyChanged("icon", new DriverEntityValue(device.Icon));
                    // As in the true branch, handlers run before DeviceStatus changes to Open.
                    device.FireEvent("IsNotInContactEvent");
                    device.DeviceStatus = "Open";
                    device.NotifyPropertyChanged("devicestatus", new DriverEntityValue(device.DeviceStatus));
                }
            }
            else
            {
                LogDebug("[ERROR] Device with ID " + deviceId + " not found.");
            }
        }
    }
}
