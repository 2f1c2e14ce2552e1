/*
 * Models a light sensor as a driver entity: it publishes its UI definition, online state, tile
 * visibility, label and a lux reading, and raises one programmable event per lux band. A static
 * registry keyed by controller id holds the live instances, and the public update methods look the
 * target up there instead of always acting on the instance they are called on. The constructor
 * fills visibility from settings, builds and writes the UI XML, wires the extension commands to
 * the base command lookup, registers the instance and then sends initial notifications. Lux
 * updates flow from UpdateBrightness through FireEvent to subscribers, then to the devicestatus
 * property.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Collections.Concurrent;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.SDK.EntityModel;
using Crestron.DeviceDrivers.API.Attributes;
using Crestron.DeviceDrivers.SDK.EntityModel.Attributes;
using MessageHandler = Crestron.DeviceDrivers.SDK.EntityModel.MessageHandler;
using Crestron.DeviceDrivers.EntityModel.Data;

namespace VELLERA
{
    /// <summary>
    /// One instance per controller id; a second instance built with the same id replaces and
    /// disposes the first through RegisterDevice.
    /// </summary>
    public class EntitySensorLight : ReflectedAttributeDriverEntity
    {
        /// <summary>
        /// Created in the constructor and handed only to the component logger factory.
        /// </summary>
        private readonly IDriverLogger _driverLogger;
        /// <summary>
        /// Passed to the UI definition property and both extension command executors so they log
        /// under this component's name.
        /// </summary>
        private readonly IComponentLogger _componentLogger;

        /// <summary>
        /// Set first in the constructor so the settings lookups, and the error log in the catch
        /// block, already have it.
        /// </summary>
        private string DriverId { get; set; } = string.Empty;

        /// <summary>
        /// Static, so every instance logs under the same tag and the message has to carry the
        /// controller id when it matters.
        /// </summary>
        private static void LogDebug(string message)
        {
            MyLogger.LogDebug($"E.SensorLight", message);
        }

        #region ExtensionUIDefinition - Property
        /// <summary>
        /// Holds the full UI XML text with tile visibility applied; it is rebuilt from its own
        /// current value whenever visibility changes.
        /// </summary>
        [EntityPropertyAttribute(Id = "extension:uiDefinition")]
        public string ExtensionUiDefinition { get; set; }

        /// <summary>
        /// Sends the current XML text, so callers must assign ExtensionUiDefinition before calling
        /// this.
        /// </summary>
        private void TriggerExtensionUiDefinitionChangedEvent()
        {
            NotifyPropertyChanged("extension:uiDefinition", new DriverEntityValue(ExtensionUiDefinition));
        }
        #endregion

        #region Registry
        /// <summary>
        /// Shared by all instances and all threads; entries are keyed by the controller id passed
        /// to RegisterDevice.
        /// </summary>
        private static readonly ConcurrentDictionary<string, EntitySensorLight> Devices =
            new ConcurrentDictionary<string, EntitySensorLight>();

        /// <summary>
        /// Replacing an existing id disposes the previous instance; registering the same instance
        /// twice under one id disposes it, and it stays stored afterwards.
        /// </summary>
        public static void RegisterDevice(string deviceId, EntitySensorLight device)
        {
            // Dispose runs while the old instance is still the stored value, so whatever it does
            // to the registry entry happens before the new instance is written on the next step.
            if (Devices.TryGetValue(deviceId, out var oldDevice))
            {
                oldDevice.Dispose();
            }

            // Indexer assignment adds or overwrites, so this never fails on a duplicate id.
            Devices[deviceId] = device;
        }

        /// <summary>
        /// Returns null for an unknown id; the update methods below rely on this to log instead of
        /// throwing.
        /// </summary>
        public static EntitySensorLight GetDevice(string deviceId)
        {
            return Devices.TryGetValue(deviceId, out var device) ? device : null;
        }

        /// <summary>
        /// Only drops the entry; the removed instance is not disposed here.
        /// </summary>
        public static bool RemoveDevice(string deviceId)
        {
            return Devices.TryRemove(deviceId, out _);
        }

        /// <summary>
        /// Copies the values into a new list, so callers get a snapshot that later registrations or
        /// removals do not change.
        /// </summary>
        public static IReadOnlyCollection<EntitySensorLight> GetAllDevices()
        {
            return Devices.Values.ToList().AsReadOnly();
        }

        #endregion

        #region Dispose

        /// <summary>
        /// Does not call base.Dispose; its only work is the registry call and a log line.
        /// </summary>
        public override void Dispose()
        {
            // Passes this instance along with its id, so the registry call can tell whether the
            // stored entry is still this object after a replacement.
            RuntimeDeviceRegistry.RemoveIfOwned(Devices, ControllerId, this);
            LogDebug($"[DISPOSED] EntitySensorLight for {ControllerId}");
        }

        #endregion

        #region Events

        #region Events - Sensor Light - Events

        /// <summary>
        /// Each band event carries no data beyond the sender; the band is told by which event
        /// fires.
        /// </summary>
        [EntityEventAttribute(Id = "Lux_000_010_VeryLow", FriendlyName = "Very Low Light (0–10 lux)", NameLocalizationKey = "eventLuxVeryLow")]
        [EntityEventMetadataAttribute(Programmable = true)]
        public event EventHandler Lux_000_010_VeryLow;

        [EntityEventAttribute(Id = "Lux_011_050_Low", FriendlyName = "Low Light (11–50 lux)", NameLocalizationKey = "eventLuxLow")]
        [EntityEventMetadataAttribute(Programmable = true)]
        public event EventHandler Lux_011_050_Low;

        [EntityEventAttribute(Id = "Lux_051_300_Moderate", FriendlyName = "Moderate Light (51–300 lux)", NameLocalizationKey = "eventLuxModerate")]
        [EntityEventMetadataAttribute(Programmable = true)]
        public event EventHandler Lux_051_300_Moderate;

        [EntityEventAttribute(Id = "Lux_301_1000_Bright", FriendlyName = "Bright Indoor Light (301–1000 lux)", NameLocalizationKey = "eventLuxBrightIndoor")]
        [EntityEventMetadataAttribute(Programmable = true)]
        public event EventHandler Lux_301_1000_Bright;

        [EntityEventAttribute(Id = "Lux_1001_5000_VeryBright", FriendlyName = "Very Bright Indoor Light (1001–5000 lux)", NameLocalizationKey = "eventLuxVeryBrightIndoor")]
        [EntityEventMetadataAttribute(Programmable = true)]
        public event EventHandler Lux_1001_5000_VeryBright;

        /// <summary>
        /// Overlaps the 1001–5000 and 5001–10000 bands; UpdateBrightness raises it in addition to
        /// one of those, never alone.
        /// </summary>
        [EntityEventAttribute(Id = "Lux_1001_10000_VeryBright", FriendlyName = "Very Bright Light (1001–10000 lux) - Legacy", NameLocalizationKey = "eventLuxVeryBrightLegacy")]
        [EntityEventMetadataAttribute(Programmable = true)]
        public event EventHandler Lux_1001_10000_VeryBright;

        [EntityEventAttribute(Id = "Lux_5001_10000_IndirectSunlight", FriendlyName = "Indirect Sunlight (5001–10000 lux)", NameLocalizationKey = "eventLuxIndirectSunlight")]
        [EntityEventMetadataAttribute(Programmable = true)]
        public event EventHandler Lux_5001_10000_IndirectSunlight;

        [EntityEventAttribute(Id = "Lux_10001_100000_Sunlight", FriendlyName = "Direct Sunlight (10001–100000 lux)", NameLocalizationKey = "eventLuxDirectSunlight")]
        [EntityEventMetadataAttribute(Programmable = true)]
        public event EventHandler Lux_10001_100000_Sunlight;

        [EntityEventAttribute(Id = "Lux_100001_PLUS_ExtremeSunlight", FriendlyName = "Extreme Sunlight (100001+ lux)", NameLocalizationKey = "eventLuxExtremeSunlight")]
        [EntityEventMetadataAttribute(Programmable = true)]
        public event EventHandler Lux_100001_PLUS_ExtremeSunlight;


        // Helper method to safely invoke events
        private void FireEvent(string eventName)
        {
            // Logged before the lookup, so an unknown name produces both this line and the warning
            // below.
            LogDebug($"[EVENTS] {eventName} Evoking");
            // The name must match an event Id exactly; the null-conditional invoke makes a band
            // with no subscribers a silent no-op.
            switch (eventName)
            {
                case "Lux_000_010_VeryLow":
                    Lux_000_010_VeryLow?.Invoke(this, EventArgs.Empty);
                    break;

                case "Lux_011_050_Low":
                    Lux_011_050_Low?.Invoke(this, EventArgs.Empty);
                    break;

                case "Lux_051_300_Moderate":
                    Lux_051_300_Moderate?.Invoke(this, EventArgs.Empty);
                    break;

                case "Lux_301_1000_Bright":
                    Lux_301_1000_Bright?.Invoke(this, EventArgs.Empty);
                    break;

                case "Lux_1001_5000_VeryBright":
                    Lux_1001_5000_VeryBright?.Invoke(this, EventArgs.Empty);
                    break;

                case "Lux_1001_10000_VeryBright":
                    Lux_1001_10000_VeryBright?.Invoke(this, EventArgs.Empty);
                    break;

                case "Lux_5001_10000_IndirectSunlight":
                    Lux_5001_10000_IndirectSunlight?.Invoke(this, EventArgs.Empty);
                    break;

                case "Lux_10001_100000_Sunlight":
                    Lux_10001_100000_Sunlight?.Invoke(this, EventArgs.Empty);
                    break;

                case "Lux_100001_PLUS_ExtremeSunlight":
                    Lux_100001_PLUS_ExtremeSunlight?.Invoke(this, EventArgs.Empty);
                    break;

                // Reached only through a name outside the nine cases, since UpdateBrightness
                // passes only names from its own table.
                default:
                    LogDebug($"[EVENTS][WARN] Unsupported event: {eventName}");
                    break;
            }
        }

        #endregion

        #endregion

        #region Properties - Core

        #region Properties - OnlineIndicator
        /// <summary>
        /// Starts false, and the constructor announces that false value; ChangeStatus is the only
        /// code here that sets it.
        /// </summary>
        [EntityPropertyAttribute(Id = "onlineIndicator:isOnline")]
        public bool OnlineIndicatorIsOnline { get; set; } = false;

        private void TriggerOnlineIndicatorIsOnlineChangedEvent()
        {
            NotifyPropertyChanged("onlineIndicator:isOnline", new DriverEntityValue(OnlineIndicatorIsOnline));
        }

        /// <summary>
        /// Updates whichever registered device has that id, which need not be this instance; an
        /// unknown id does nothing and logs nothing.
        /// </summary>
        public void ChangeStatus(string controllerId, bool Online)
        {
            // The notification is sent even when the new value equals the old one.
            if (GetDevice(controllerId) is EntitySensorLight deviceItem)
            {
                deviceItem.OnlineIndicatorIsOnline = Online;  // Update property
                deviceItem.TriggerOnlineIndicatorIsOnlineChangedEvent(); // Notify UI of change
            }
        }
        #endregion

        #endregion

        #region ctor / Init

        /// <summary>
        /// Any exception in setup is logged and rethrown, so a failure before RegisterDevice leaves
        /// nothing in the registry.
        /// </summary>
        public EntitySensorLight(string controllerId, string driverId) : base(controllerId)
        {
            try
            {
                DriverId = driverId;

                // Settings return null when nothing is stored, giving the defaults of visible in
                // room and hidden from home.
                VisibleInRoom = Settings.GetTileRoomVisibility(DriverId, controllerId) ?? true;
                VisibleInHome = Settings.GetTileHomeVisibility(DriverId, controllerId) ?? false;

                // Starts from the base sensor XML, so a new instance never inherits visibility
                // edits made to an earlier instance's text.
                ExtensionUiDefinition = SharedUiXmlManager.ApplyTileVisibility(
                    BaseXML.SensorLightXML,
                    VisibleInHome,
                    VisibleInRoom);

                // Built after the visibility step, so nothing above this line may use the
                // component logger.
                _driverLogger = new EntityLogger();
                _componentLogger = _driverLogger.GetComponentLogger("Entity", "EntityExtensionSensorLight");

                // The returned path is what the UI definition property serves; it is kept only by
                // that property, not in a field.
                var xmlPath = SharedUiXmlManager.EnsureDeviceXmlCurrent(
                    "EntitySensorLight",
                    controllerId,
                    ExtensionUiDefinition,
                    "EntitySensorLight");

                #region EntityExtensionProperty - Core
                // Registered under the same id as the ExtensionUiDefinition attribute property.
                var extensionUiDefinition = new UiDefinitionProperty(xmlPath, _componentLogger);
                AddProperty(extensionUiDefinition, "extension:uiDefinition", extensionUiDefinition);

                // Both executors resolve incoming names through the base GetCommand, so the
                // reflected command below is reachable through them.
                var doCommandExecutor = new ExtensionDoCommandExecutor(GetCommand, _componentLogger);
                AddCommand(this, "extension:doCommand", doCommandExecutor);

                var setPropertyValueExecutor = new ExtensionSetPropertyValueExecutor(GetCommand, _componentLogger);
                AddCommand(this, "extension:setPropertyValue", setPropertyValueExecutor);
                #endregion

                // Done before the notifications so the update methods can find this instance as
                // soon as the platform reacts to them.
                RegisterDevice(controllerId, this);


                // Announces the XML and the initial offline state once the property and commands
                // are in place.
                TriggerExtensionUiDefinitionChangedEvent();
                TriggerOnlineIndicatorIsOnlineChangedEvent();
            }
            catch (Exception ex)
            {
                // Logs only the message and rethrows; the caller sees the original exception.
                LogDebug($"[ERROR] {DriverId} EntitySensorLight in constructor: {ex.Message}");
                throw;
            }
        }

        #endregion

        #region Properties - TileVisibility
        /// <summary>
        /// Reapplies visibility to the current XML rather than the base XML, rewrites the device
        /// file and notifies; any failure is logged and swallowed so the visibility setters still
        /// complete.
        /// </summary>
        private void RefreshTileVisibilityDefinition()
        {
            try
            {
                // ApplyTileVisibility is given text it has already processed, so it has to work on
                // its own output.
                ExtensionUiDefinition = SharedUiXmlManager.ApplyTileVisibility(
                    ExtensionUiDefinition,
                    VisibleInHome,
                    VisibleInRoom);

                // The returned path is ignored; the UI definition property keeps the path from the
                // constructor.
                SharedUiXmlManager.EnsureDeviceXmlCurrent(
                        "EntitySensorLight",
                        ControllerId,
                        ExtensionUiDefinition,
                        "EntitySensorLight");

                // Sent only after the file write, so listeners that reread the XML see the updated
                // text.
                TriggerExtensionUiDefinitionChangedEvent();

                LogDebug($"[UIXML][TILE][REFRESH] ControllerId=[{ControllerId}], Home=[{VisibleInHome}], Room=[{VisibleInRoom}]"
                );
            }
            catch (Exception ex)
            {
                // The XML property may already hold the new text if the failure came from the file
                // write.
                LogDebug($"[ERROR][UIXML][TILE] ControllerId=[{ControllerId}], Error=[{ex.Message}]"
                );
            }
        }

        /// <summary>
        /// Setter is private; it only changes through the constructor or SetTileRoomVisibility,
        /// both reading stored settings.
        /// </summary>
        [EntityPropertyAttribute(Id = "visibleInRoom")]
        [EntityPropertyMetadataAttribute(ExtensionUiProperty = true)]
        public bool VisibleInRoom { get; private set; } = true;

        /// <summary>
        /// Rereads the stored setting rather than taking a value, so the setting must be saved
        /// before this is called.
        /// </summary>
        public void SetTileRoomVisibility(string deviceId)
        {

            // Calls for other controller ids are ignored; the comparison is case-sensitive.
            if (string.Equals(deviceId, ControllerId, StringComparison.Ordinal))
            {
                bool oldValue = VisibleInRoom;

                VisibleInRoom = Settings.GetTileRoomVisibility(
                    DriverId,
                    deviceId) ?? true;

                // Notified on every matching call, even when the value is unchanged.
                NotifyPropertyChanged("visibleInRoom", new DriverEntityValue(VisibleInRoom));

                // The XML is rebuilt only on a real change, e.g. false to true, so repeated calls
                // with the same setting skip the file write.
                if (oldValue != VisibleInRoom)
                {
                    RefreshTileVisibilityDefinition();
                }

            }
        }

        /// <summary>
        /// Defaults to hidden both here and when no home setting is stored.
        /// </summary>
        [EntityPropertyAttribute(Id = "visibleInHome")]
        [EntityPropertyMetadataAttribute(ExtensionUiProperty = true)]
        public bool VisibleInHome { get; private set; } = false;

        /// <summary>
        /// Same flow as SetTileRoomVisibility, reading the home setting and defaulting to false.
        /// </summary>
        public void SetTileHomeVisibility(string deviceId)
        {

            if (string.Equals(deviceId, ControllerId, StringComparison.Ordinal))
            {
                bool oldValue = VisibleInHome;

                VisibleInHome = Settings.GetTileHomeVisibility(
                    DriverId,
                    deviceId) ?? false;

                NotifyPropertyChanged("visibleInHome", new DriverEntityValue(VisibleInHome));

                if (oldValue != VisibleInHome)
                {
                    RefreshTileVisibilityDefinition();
                }

            }
        }
        #endregion

        #region Properties - DynamicLabel
        /// <summary>
        /// Default label until UpdateDeviceLabel is called for this id.
        /// </summary>
        [EntityPropertyAttribute(Id = "dynamicLabel")]
        [EntityPropertyMetadataAttribute(ExtensionUiProperty = true)]
        public string DynamicLabel { get; private set; } = "Sensor Light";

        /// <summary>
        /// Like ChangeStatus, this targets the registered device with that id; the new label is
        /// stored and sent without any check, including null or an unchanged value.
        /// </summary>
        public void UpdateDeviceLabel(string deviceId, string newLabel)
        {
            if (GetDevice(deviceId) is EntitySensorLight device)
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
        #endregion

        #region Commands
        // Mapping Pulse
        [EntityCommandAttribute(Id = "Pulse")]
        public void PulseCommand()
        {
            LogDebug($"[UPDATE] Action Pulse Ignored...");


            // The placeholder is not stored in DeviceStatus, so the property and its last
            // notification differ for about a second.
            NotifyPropertyChanged("devicestatus", new DriverEntityValue("Checking..."));

            // The delay is not awaited, so the command returns at once and the follow-up runs on a
            // thread-pool thread.
            Task.Delay(TimeSpan.FromSeconds(1)).ContinueWith(_ =>
            {
                LogDebug("[NOTICE] -->> Performing State Refert");
                // Reads DeviceStatus when the delay ends, so a lux update in that second is what
                // gets re-sent rather than the value seen at pulse time.
                NotifyPropertyChanged("devicestatus", new DriverEntityValue(DeviceStatus));
            });
        }
        #endregion

        #region Brightness

        /// <summary>
        /// Overwritten with the formatted lux reading by each in-range UpdateBrightness call.
        /// </summary>
        [EntityPropertyAttribute(Id = "devicestatus")]
        [EntityPropertyMetadataAttribute(ExtensionUiProperty = true)]
        public string DeviceStatus { get; private set; } = "123";

        /// <summary>
        /// Maps a reading to one band by inclusive upper bounds, e.g. 10 is VeryLow, 10.5 is Low
        /// and 300.2 is Bright; negative values and NaN match no band and become null.
        /// </summary>
        public void UpdateBrightness(string deviceId, float luxValue)
        {
            // ✅ Ensure LightSensor exists before updating state
            if (GetDevice(deviceId) is EntitySensorLight device)
            {
                // ✅ Determine lightState based on Lux value
                string lightState = luxValue switch
                {
                    >= 0 and <= 10 => "Lux_000_010_VeryLow",         // Very Low/Dark (0–10 lux)
                    > 10 and <= 50 => "Lux_011_050_Low",             // Low/Dark (11–50 lux)
                    > 50 and <= 300 => "Lux_051_300_Moderate",       // Moderate Indoor Light (51–300 lux)
                    > 300 and <= 1000 => "Lux_301_1000_Bright",       // Bright Indoor Light (301–1000 lux)
                    > 1000 and <= 5000 => "Lux_1001_5000_VeryBright",   // Very Bright Indoor Light (1001–5000 lux)
                    > 5000 and <= 10000 => "Lux_5001_10000_IndirectSunlight",         // Indirect Sunlight (5001–10000 lux)
                    > 10000 and <= 100000 => "Lux_10001_100000_Sunlight",
                    > 100000 => "Lux_100001_PLUS_ExtremeSunlight",
                    _ => null
                };

                // Out-of-range readings fire no event and leave DeviceStatus unchanged.
                if (lightState == null)
                {
                    LogDebug($"[ERROR] Lux value {luxValue} is out of range.");
                    return;
                }

                // ✅ Fire corresponding event
                device.FireEvent(lightState);

                // ✅ Fire legacy event
                if (luxValue is > 1000 and <= 10000)
                {
                    // Raised after the band event, e.g. 2500 lux fires Lux_1001_5000_VeryBright
                    // then this one, and 10000 lux fires IndirectSunlight then this one.
                    device.FireEvent("Lux_1001_10000_VeryBright");
                }

                // Uses the float's default formatting, e.g. 250.5 gives "250.5 Lux"; this is the
                // value PulseCommand restores.
                device.DeviceStatus = $"{luxValue} Lux";
                device.NotifyPropertyChanged("devicestatus", new DriverEntityValue(device.DeviceStatus));
            }
            else
            {
                LogDebug($"[ERROR] Device with ID {deviceId} not found.");
            }
        }
        #endregion
    }
}
