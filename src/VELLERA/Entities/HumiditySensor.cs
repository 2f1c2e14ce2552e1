/*
 * Presents a humidity reading as a driver entity with a radial gauge, two text labels, a status
 * string, an online flag and tile visibility flags. Every instance goes into a static registry
 * keyed by controller id, and most public update methods look their target up there rather than
 * acting on the instance they are called on. A reading passed to UpdateEventStatus first refreshes
 * the gauge and labels and pushes change notifications. It is then mapped to one of ten ten-point
 * bands, and that band's event is raised only when the band differs from the last one. Tile
 * visibility comes from stored settings and is written into the UI definition XML.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using static System.Math;
using System.Collections.Generic;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;
using Crestron.DeviceDrivers.SDK.EntityModel.Attributes;

namespace VELLERA
{
    public class EntitySensorHumidity : ReflectedAttributeDriverEntity
    {
        private readonly IDriverLogger _driverLogger;
        /// <summary>
        /// Both loggers are created in the constructor; the component logger is handed to the UI
        /// definition property and to both command executors.
        /// </summary>
        private readonly IComponentLogger _componentLogger;

        /// <summary>
        /// Shared by every instance in the process, with one entry per controller id, so
        /// registering a second entity under the same id replaces the first.
        /// </summary>
        private static readonly ConcurrentDictionary<string, EntitySensorHumidity> Devices = new ConcurrentDictionary<string, EntitySensorHumidity>();

        #region Properties

        [EntityPropertyAttribute(Id = "extension:uiDefinition")]
        public string ExtensionUiDefinition { get; set; }
        /// <summary>
        /// Set once in the constructor and used with the controller id as the key for the
        /// visibility settings lookups.
        /// </summary>
        private string DriverId { get; set; } = string.Empty;
        /// <summary>
        /// Only written through GaugeValue's setter, so it always holds a value from 0 to 100.
        /// </summary>
        private double _gaugeValue;

        [EntityPropertyAttribute(Id = "onlineIndicator:isOnline")]
        public bool OnlineIndicatorIsOnline { get; set; } = false;

        [EntityPropertyAttribute(Id = "visibleInRoom")]
        [EntityPropertyMetadataAttribute(ExtensionUiProperty = true)]
        public bool VisibleInRoom { get; private set; } = true;

        [EntityPropertyAttribute(Id = "visibleInHome")]
        [EntityPropertyMetadataAttribute(ExtensionUiProperty = true)]
        public bool VisibleInHome { get; private set; } = false;

        [EntityPropertyAttribute(Id = "radialGaugeLabel")]
        [EntityPropertyMetadataAttribute(ExtensionUiProperty = true)]
        public string DynamicLabel { get; private set; } = "Humidity";

        [EntityPropertyAttribute(Id = "textDisplayLabel1")]
        [EntityPropertyMetadataAttribute(ExtensionUiProperty = true)]
        public string HumidityLabel1 { get; private set; } = "0%";

        [EntityPropertyAttribute(Id = "textDisplayLabel2")]
        [EntityPropertyMetadataAttribute(ExtensionUiProperty = true)]
        public string HumidityLabel2 { get; private set; } = "Damp";

        [EntityPropertyAttribute(Id = "devicestatus")]
        [EntityPropertyMetadataAttribute(ExtensionUiProperty = true)]
        public string DeviceStatus { get; private set; } = "";

        /// <summary>
        /// Holds the event name of the last band raised; it is null until the first in-range
        /// reading, so that first reading always raises an event.
        /// </summary>
        private string CurrentHumidityRange { get; set; }

        [EntityPropertyAttribute(Id = "radialGaugeValue", RangeMinimum = 0, RangeMaximum = 100, RangeStepSize = 1)] 
        [EntityPropertyMetadataAttribute(ExtensionUiProperty = true)]
        public double GaugeValue
        {
            get => _gaugeValue;
            // Clamps to the same 0–100 range the attribute declares: 120 becomes 100, -5 becomes
            // 0, and 57.3 is kept as is.
            private set { _gaugeValue = Max((double)0, Min((double)100, value)); }
        }

        private static void LogDebug(string message)
        {
            MyLogger.LogDebug("E.SensorHumidity", message);
        }

        #endregion

        #region UI Event Triggers

        private void TriggerExtensionUiDefinitionChangedEvent()
        { NotifyPropertyChanged("extension:uiDefinition", new DriverEntityValue(ExtensionUiDefinition)); }

        private void TriggerOnlineIndicatorIsOnlineChangedEvent()
        { NotifyPropertyChanged("onlineIndicator:isOnline", new DriverEntityValue(OnlineIndicatorIsOnline)); }

        /// <summary>
        /// Sends the current clamped value; the constructor calls it once to publish the initial 0.
        /// </summary>
        private void NotifyGaugeValueChanged()
        { NotifyPropertyChanged("radialGaugeValue", new DriverEntityValue(GaugeValue)); }

        #endregion

        #region State Management / Device Registry

        public static void RegisterDevice(string deviceId, EntitySensorHumidity device)
        {
            // An entity already stored under the same id is disposed before being replaced, and
            // the assignment comes after Dispose, so the new device is the entry left under
            // deviceId whatever Dispose does to the map.
            if (Devices.TryGetValue(deviceId, out var oldDevice))
            {
                oldDevice.Dispose();
            }

            Devices[deviceId] = device;
        }

        /// <summary>
        /// Returns null for an unknown id; every caller in this class checks for that.
        /// </summary>
        public static EntitySensorHumidity GetDevice(string deviceId)
        { return Devices.TryGetValue(deviceId, out var device) ? device : null; }

        public static bool RemoveDevice(string deviceId)
        { return Devices.TryRemove(deviceId, out _); }

        /// <summary>
        /// Copies the values into a new list, so later registrations or removals do not change what
        /// the caller iterates.
        /// </summary>
        public static IReadOnlyCollection<EntitySensorHumidity> GetAllDevices()
        { return Devices.Values.ToList().AsReadOnly(); }

        public override void Dispose()
        {
            // Hands the registry, the key and this instance to the shared helper instead of
            // removing by key alone; RegisterDevice writes the new entry only after this call
            // returns.
            RuntimeDeviceRegistry.RemoveIfOwned(Devices, ControllerId, this);
            LogDebug("[DISPOSED] EntitySensorHumidity for " + ControllerId);
        }

        #endregion

        #region Events

        /// <summary>
        /// Ten programmable events, one per ten-point band; each Id must match a case in FireEvent
        /// and the name UpdateEventStatus chooses, or the band is only logged as unsupported.
        /// </summary>
        [EntityEventAttribute(Id = "Percent10Event", FriendlyName = "Humidity 0-10%", NameLocalizationKey = "eventHumidity00To10")]
        [EntityEventMetadataAttribute(Programmable = true)]
        public event EventHandler Percent10Event;

        [EntityEventAttribute(Id = "Percent20Event", FriendlyName = "Humidity 11-20%", NameLocalizationKey = "eventHumidity11To20")]
        [EntityEventMetadataAttribute(Programmable = true)]
        public event EventHandler Percent20Event;

        [EntityEventAttribute(Id = "Percent30Event", FriendlyName = "Humidity 21-30%", NameLocalizationKey = "eventHumidity21To30")]
        [EntityEventMetadataAttribute(Programmable = true)]
        public event EventHandler Percent30Event;

        [EntityEventAttribute(Id = "Percent40Event", FriendlyName = "Humidity 31-40%", NameLocalizationKey = "eventHumidity31To40")]
        [EntityEventMetadataAttribute(Programmable = true)]
        public event EventHandler Percent40Event;

        [EntityEventAttribute(Id = "Percent50Event", FriendlyName = "Humidity 41-50%", NameLocalizationKey = "eventHumidity41To50")]
        [EntityEventMetadataAttribute(Programmable = true)]
        public event EventHandler Percent50Event;

        [EntityEventAttribute(Id = "Percent60Event", FriendlyName = "Humidity 51-60%", NameLocalizationKey = "eventHumidity51To60")]
        [EntityEventMetadataAttribute(Programmable = true)]
        public event EventHandler Percent60Event;

        [EntityEventAttribute(Id = "Percent70Event", FriendlyName = "Humidity 61-70%", NameLocalizationKey = "eventHumidity61To70")]
        [EntityEventMetadataAttribute(Programmable = true)]
        public event EventHandler Percent70Event;

        [EntityEventAttribute(Id = "Percent80Event", FriendlyName = "Humidity 71-80%", NameLocalizationKey = "eventHumidity71To80")]
        [EntityEventMetadataAttribute(Programmable = true)]
        public event EventHandler Percent80Event;

        [EntityEventAttribute(Id = "Percent90Event", FriendlyName = "Humidity 81-90%", NameLocalizationKey = "eventHumidity81To90")]
        [EntityEventMetadataAttribute(Programmable = true)]
        public event EventHandler Percent90Event;

        [EntityEventAttribute(Id = "Percent100Event", FriendlyName = "Humidity 91-100%", NameLocalizationKey = "eventHumidity91To100")]
        [EntityEventMetadataAttribute(Programmable = true)]
        public event EventHandler Percent100Event;

        /// <summary>
        /// Maps a band name to its event and raises it with this instance as sender; the
        /// null-conditional call skips bands that have no subscribers.
        /// </summary>
        private void FireEvent(string eventName)
        {
            LogDebug($"[EVENTS] {eventName} Evoking");
            switch (eventName)
            {
                case "Percent10Event": Percent10Event?.Invoke(this, EventArgs.Empty); break;
                case "Percent20Event": Percent20Event?.Invoke(this, EventArgs.Empty); break;
                case "Percent30Event": Percent30Event?.Invoke(this, EventArgs.Empty); break;
                case "Percent40Event": Percent40Event?.Invoke(this, EventArgs.Empty); break;
                case "Percent50Event": Percent50Event?.Invoke(this, EventArgs.Empty); break;
                case "Percent60Event": Percent60Event?.Invoke(this, EventArgs.Empty); break;
                case "Percent70Event": Percent70Event?.Invoke(this, EventArgs.Empty); break;
                case "Percent80Event": Percent80Event?.Invoke(this, EventArgs.Empty); break;
                case "Percent90Event": Percent90Event?.Invoke(this, EventArgs.Empty); break;
                case "Percent100Event": Percent100Event?.Invoke(this, EventArgs.Empty); break;
                default: LogDebug($"[EVENTS][WARN] Unsupported event: {eventName}"); break;
            }
        }

        #endregion

        /// <summary>
        /// Reapplies the current visibility flags to the existing definition, runs it through
        /// EnsureDeviceXmlCurrent and publishes it. Exceptions are logged and swallowed, so the
        /// visibility flags set by the caller stay changed even when the XML is not.
        /// </summary>
        private void RefreshTileVisibilityDefinition()
        {
            try
            {
                ExtensionUiDefinition = SharedUiXmlManager.ApplyTileVisibility(ExtensionUiDefinition, VisibleInHome, VisibleInRoom);
                SharedUiXmlManager.EnsureDeviceXmlCurrent("EntitySensorHumidity", ControllerId, ExtensionUiDefinition, "EntitySensorHumidity");
                TriggerExtensionUiDefinitionChangedEvent();

                LogDebug($"[UIXML][TILE][REFRESH] ControllerId=[{ControllerId}], " +
                         $"Home=[{VisibleInHome}], Room=[{VisibleInRoom}]");
            }
            catch (Exception ex)
            {
                LogDebug($"[ERROR][UIXML][TILE] ControllerId=[{ControllerId}], Error=[{ex.Message}]");
            }
        }

        /// <summary>
        /// Acts on the registry entry for controllerId, which need not be this instance; an unknown
        /// id is ignored without logging.
        /// </summary>
        public void ChangeStatus(string controllerId, bool Online)
        {
            var device = GetDevice(controllerId);
            if (device != null)
            {
                device.OnlineIndicatorIsOnline = Online;
                device.TriggerOnlineIndicatorIsOnlineChangedEvent();
            }

        }

        #region Constructor
        /// <summary>
        /// The order matters. Visibility is read before the base XML is adjusted, loggers exist
        /// before the UI property and executors receive them, and registration comes before the
        /// initial notifications. Any failure is logged with the driver id and rethrown, so no
        /// partly built entity is returned.
        /// </summary>
        public EntitySensorHumidity(string controllerId, string driverId) : base(controllerId)
        {
            try
            {
                DriverId = driverId;
                // Missing settings fall back to visible in the room and hidden from home, matching
                // the property defaults.
                VisibleInRoom = Settings.GetTileRoomVisibility(DriverId, controllerId) ?? true;
                VisibleInHome = Settings.GetTileHomeVisibility(DriverId, controllerId) ?? false;
                ExtensionUiDefinition = SharedUiXmlManager.ApplyTileVisibility(BaseXML.SensorHumidityXML, VisibleInHome, VisibleInRoom);

                _driverLogger = new EntityLogger();
                _componentLogger = _driverLogger.GetComponentLogger("Entity", "EntityExtensionSensorHumidity");

                // The property is built from the string EnsureDeviceXmlCurrent returns, not from
                // the locally adjusted definition.
                var effectiveUiDefinition = SharedUiXmlManager.EnsureDeviceXmlCurrent("EntitySensorHumidity", controllerId, ExtensionUiDefinition, "EntitySensorHumidity");
                var extensionUiDefinition = new UiDefinitionProperty(effectiveUiDefinition, _componentLogger);
                AddProperty(extensionUiDefinition, "extension:uiDefinition", extensionUiDefinition);

                // Both commands resolve through the same GetCommand lookup and log through the
                // same component logger.
                var extensionDoCommandExecutor = new ExtensionDoCommandExecutor(GetCommand, _componentLogger);
                AddCommand(this, "extension:doCommand", extensionDoCommandExecutor);

                var extensionSetPropertyValueExecutor = new ExtensionSetPropertyValueExecutor(GetCommand, _componentLogger);
                AddCommand(this, "extension:setPropertyValue", extensionSetPropertyValueExecutor);

                // Disposes and replaces any earlier entity registered under the same controller
                // id.
                RegisterDevice(controllerId, this);

                // Publishes the starting state: the UI definition, online as false and a gauge
                // value of 0.
                TriggerExtensionUiDefinitionChangedEvent();
                TriggerOnlineIndicatorIsOnlineChangedEvent();
                NotifyGaugeValueChanged();
            }
            catch (Exception ex)
            {
                LogDebug($"[ERROR] {DriverId} EntitySensorHumidity in constructor: {ex.Message}");
                throw;
            }
        }
        #endregion

        #region UI Commands
        public void SetTileRoomVisibility(string deviceId)
        {
            // Only acts when deviceId equals this entity's own ControllerId in an ordinal,
            // case-sensitive comparison; any other id does nothing.
            var device = String.CompareOrdinal(deviceId, ControllerId) == 0 ? this : null;
            if (device != null)
            {
                var priorVisibleInRoom = VisibleInRoom;
                VisibleInRoom = Settings.GetTileRoomVisibility(DriverId, deviceId) ?? true;
                // The flag is re-sent on every call, but the XML is rebuilt only when the value
                // changed; true followed by true sends the notification and skips the refresh.
                NotifyPropertyChanged("visibleInRoom", new DriverEntityValue(VisibleInRoom));
                if (priorVisibleInRoom != VisibleInRoom)
                {
                    RefreshTileVisibilityDefinition();
                }
            }

        }

        public void SetTileHomeVisibility(string deviceId)
        {
            var device = String.CompareOrdinal(deviceId, ControllerId) == 0 ? this : null;
            if (device != null)
            {
                var priorVisibleInHome = VisibleInHome;
                // Same pattern as room visibility, with a default of false when no setting is
                // stored.
                VisibleInHome = Settings.GetTileHomeVisibility(DriverId, deviceId) ?? false;
                NotifyPropertyChanged("visibleInHome", new DriverEntityValue(VisibleInHome));
                if (priorVisibleInHome != VisibleInHome)
                {
                    RefreshTileVisibilityDefinition();
                }
            }

        }
        public void UpdateDeviceLabel(string deviceId, string newLabel)
        {
            // Looks the id up in the registry and relabels that entity's gauge; an unknown id is
            // only logged.
            var device = GetDevice(deviceId);
            if (device != null)
            {
                device.DynamicLabel = newLabel;
                LogDebug($"[UPDATE] radialGaugeLabel updated to: {newLabel}");
                device.NotifyPropertyChanged("radialGaugeLabel", new DriverEntityValue(newLabel));
            }
            else
            {
                LogDebug($"[ERROR] Device with ID {deviceId} not found.");
            }
        }

        public void UpdateEventStatus(string deviceId, int humidity)
        {
            var device = GetDevice(deviceId);
            if (device != null)
            {
                // The gauge is updated before the band check, so an out-of-range value still
                // clamps the gauge and first label before the error return below.
                UpdateGauge(device, humidity);

                string newRangeEvent;
                // The bands are 0–10, 11–20, up to 91–100: 10 gives Percent10Event, 11 gives
                // Percent20Event and 45 gives Percent50Event. Values below 0 or above 100 reach
                // the else branch.
                if (humidity >= 91 && humidity <= 100) newRangeEvent = "Percent100Event";
                else if (humidity >= 81 && humidity <= 90) newRangeEvent = "Percent90Event";
                else if (humidity >= 71 && humidity <= 80) newRangeEvent = "Percent80Event";
                else if (humidity >= 61 && humidity <= 70) newRangeEvent = "Percent70Event";
                else if (humidity >= 51 && humidity <= 60) newRangeEvent = "Percent60Event";
                else if (humidity >= 41 && humidity <= 50) newRangeEvent = "Percent50Event";
                else if (humidity >= 31 && humidity <= 40) newRangeEvent = "Percent40Event";
                else if (humidity >= 21 && humidity <= 30) newRangeEvent = "Percent30Event";
                else if (humidity >= 11 && humidity <= 20) newRangeEvent = "Percent20Event";
                else if (humidity >= 0 && humidity <= 10) newRangeEvent = "Percent10Event";
                else
                {
                    LogDebug($"[ERROR] Humidity value {humidity} is out of range.");
                    return;
                }

                // Events fire only on a band change: readings 45, 47 and then 52 raise
                // Percent50Event once, nothing for 47, then Percent60Event.
                if (device.CurrentHumidityRange != newRangeEvent)
                {
                    device.CurrentHumidityRange = newRangeEvent;
                    device.FireEvent(device.CurrentHumidityRange);
                }
            }
            else
            {
                LogDebug($"[ERROR] Device with ID {deviceId} not found.");
            }
        }

        /// <summary>
        /// For 0–100 all four display values are set. A value below 0 or above 100 clamps the gauge
        /// and first label to the nearer end, while HumidityLabel2 and DeviceStatus keep their
        /// previous text. All five UI properties are then re-sent, whichever of them changed.
        /// </summary>
        private void UpdateGauge(EntitySensorHumidity device, int humidity)
        {
            if (humidity < 0)
            {
                device.HumidityLabel1 = "0%";
                device.GaugeValue = 0;
            }
            else if (humidity > 100)
            {
                device.HumidityLabel1 = "100%";
                device.GaugeValue = 100;
            }
            else
            {
                device.HumidityLabel1 = $"{humidity}%";
                device.HumidityLabel2 = GetHumidityDescription(humidity);
                device.GaugeValue = humidity;
                device.DeviceStatus = $"{humidity}%";
            }

            device.NotifyPropertyChanged("radialGaugeLabel", new DriverEntityValue(device.DynamicLabel));
            device.NotifyPropertyChanged("radialGaugeValue", new DriverEntityValue(device.GaugeValue));
            device.NotifyPropertyChanged("textDisplayLabel1", new DriverEntityValue(device.HumidityLabel1));
            device.NotifyPropertyChanged("textDisplayLabel2", new DriverEntityValue(device.HumidityLabel2));
            device.NotifyPropertyChanged("devicestatus", new DriverEntityValue(DeviceStatus));
        }

        /// <summary>
        /// Uses the same band edges as UpdateEventStatus, so 65 gives "Moderate". UpdateGauge only
        /// calls it with 0–100, so "Unknown" is not reached from there.
        /// </summary>
        private string GetHumidityDescription(int humidity)
        {
            if (humidity >= 91 && humidity <= 100) return "Very High";
            if (humidity >= 81 && humidity <= 90) return "High";
            if (humidity >= 71 && humidity <= 80) return "Moderately High";
            if (humidity >= 61 && humidity <= 70) return "Moderate";
            if (humidity >= 51 && humidity <= 60) return "Moderately Low";
            if (humidity >= 41 && humidity <= 50) return "Low";
            if (humidity >= 31 && humidity <= 40) return "Very Low";
            if (humidity >= 21 && humidity <= 30) return "Dry";
            if (humidity >= 11 && humidity <= 20) return "Very Dry";
            if (humidity >= 0 && humidity <= 10) return "Extremely Dry";
            return "Unknown";
        }
        #endregion

    }
}
