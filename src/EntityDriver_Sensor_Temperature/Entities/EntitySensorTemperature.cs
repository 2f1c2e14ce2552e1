/*
 * Models a temperature sensor tile. The entity keeps one instance per controller id in a static
 * registry and builds its UI definition from the base sensor XML with the stored tile-visibility
 * settings applied. It turns each reading into gauge, label, colour and status properties, and
 * into one of seven range events. The constructor reads the settings, builds the XML, adds the
 * UI-definition property and two extension commands, registers the instance and then publishes the
 * starting values. UpdateEventStatus, UpdateDeviceLabel and ChangeStatus find their target through
 * the registry by id, so they can act on an instance other than the one they are called on.
 */
using Crestron.DeviceDrivers.API;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.EntityModel.EntityModel;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;
using Crestron.DeviceDrivers.SDK.EntityModel.Attributes;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

namespace VELLERA
{
    public class EntitySensorTemperature : ReflectedAttributeDriverEntity
    {
        /// <summary>
        /// Paired with the controller id as the key for tile-visibility settings lookups, and
        /// included in the constructor's error log.
        /// </summary>
        private string DriverId { get; set; } = string.Empty;
        /// <summary>
        /// The range event fired last. It starts null, so the first reading that can be classified
        /// always fires an event. After that, an event fires only when the range changes.
        /// </summary>
        private string CurrentTemperatureRange { get; set; }
        /// <summary>
        /// Publishes the current ExtensionUiDefinition. It is called at the end of the constructor
        /// and after each visibility refresh.
        /// </summary>
        private void TriggerExtensionUiDefinitionChangedEvent()
        {
            NotifyPropertyChanged("extension:uiDefinition", new DriverEntityValue(this.ExtensionUiDefinition));
        }

        #region Driver Property

        [EntityPropertyAttribute(Id = "extension:uiDefinition")]
        public string ExtensionUiDefinition { get; set; }

        #endregion Driver Property

        private static void LogDebug(string message)
        {
            MyLogger.LogDebug("E.SensorTemp", message);
        }

        private readonly IDriverLogger _driverLogger;
        private readonly IComponentLogger _componentLogger;

        #region Device Registry

        /// <summary>
        /// Keyed by controller id and shared by every instance in the process. All id-based lookups
        /// in this class go through it.
        /// </summary>
        private static readonly ConcurrentDictionary<string, EntitySensorTemperature> Devices = new ConcurrentDictionary<string, EntitySensorTemperature>();

        /// <summary>
        /// Any instance already stored under the id is disposed before the new one is stored, so
        /// its Dispose runs while the entry still points to it. If the same instance is registered
        /// again, it is disposed first.
        /// </summary>
        public static void RegisterDevice(string deviceId, EntitySensorTemperature device)
        {
            if (Devices.TryGetValue(deviceId, out var existingDevice))
            {
                existingDevice.Dispose(); // Dispose the existing instance
            }
            Devices[deviceId] = device;
        }

        /// <summary>
        /// Returns null for an id that is not registered. Every caller in this class checks for
        /// that and logs instead of throwing.
        /// </summary>
        public static EntitySensorTemperature GetDevice(string deviceId)
        {
            return Devices.TryGetValue(deviceId, out var device) ? device : null;
        }

        public static bool RemoveDevice(string deviceId)
        {
            return Devices.TryRemove(deviceId, out _);
        }

        /// <summary>
        /// Returns a copied list, so later registrations or removals do not change a collection
        /// already handed out.
        /// </summary>
        public static IReadOnlyCollection<EntitySensorTemperature> GetAllDevices()
        {
            return Devices.Values.ToList().AsReadOnly();
        }

        /// <summary>
        /// RegisterDevice reaches this when a newer instance takes over the same controller id. The
        /// instance passes itself along with its id to the shared registry helper.
        /// </summary>
        public override void Dispose()
        {
            RuntimeDeviceRegistry.RemoveIfOwned(Devices, ControllerId, this);
            LogDebug($"[DISPOSED] EntitySensorTemperature for {ControllerId}");
        }

        #endregion Device Registry

        #region Events & Event Tracking

        /// <summary>
        /// The seven event ids must match, character for character, the names assigned to
        /// CurrentRange in UpdateEventStatus and the cases in FireEvent.
        /// </summary>
        [EntityEvent(Id = "BelowFreezingEvent", FriendlyName = "-10C Freezing", NameLocalizationKey = "eventTempMinus10Freezing")]
        [EntityEventMetadata(Programmable = true)]
        public event EventHandler BelowFreezingEvent;

        [EntityEvent(Id = "FreezingEvent", FriendlyName = "0C Freezing", NameLocalizationKey = "eventTemp0Freezing")]
        [EntityEventMetadata(Programmable = true)]
        public event EventHandler FreezingEvent;

        [EntityEvent(Id = "ColdEvent", FriendlyName = "1 to 10C Cold", NameLocalizationKey = "eventTemp1To10Cold")]
        [EntityEventMetadata(Programmable = true)]
        public event EventHandler ColdEvent;

        [EntityEvent(Id = "ModerateEvent", FriendlyName = "11 to 25C Moderate", NameLocalizationKey = "eventTemp11To25Moderate")]
        [EntityEventMetadata(Programmable = true)]
        public event EventHandler ModerateEvent;

        [EntityEvent(Id = "WarmEvent", FriendlyName = "26 to 35C Warm", NameLocalizationKey = "eventTemp26To35Warm")]
        [EntityEventMetadata(Programmable = true)]
        public event EventHandler WarmEvent;

        [EntityEvent(Id = "HotEvent", FriendlyName = "36C to 45C Hot", NameLocalizationKey = "eventTemp36To45Hot")]
        [EntityEventMetadata(Programmable = true)]
        public event EventHandler HotEvent;

        [EntityEvent(Id = "ExtremeHeatEvent", FriendlyName = "46C Above", NameLocalizationKey = "eventTemp46Above")]
        [EntityEventMetadata(Programmable = true)]
        public event EventHandler ExtremeHeatEvent;

        /// <summary>
        /// Maps a range name to its event. If no handler is attached, nothing happens. Any name
        /// without a case is only logged.
        /// </summary>
        private void FireEvent(string eventName)
        {
            LogDebug($"[EVENTS] {eventName} Evoking");
            switch (eventName)
            {
                case "BelowFreezingEvent":
                    BelowFreezingEvent?.Invoke(this, EventArgs.Empty);
                    break;

                case "FreezingEvent":
                    FreezingEvent?.Invoke(this, EventArgs.Empty);
                    break;

                case "ColdEvent":
                    ColdEvent?.Invoke(this, EventArgs.Empty);
                    break;

                case "ModerateEvent":
                    ModerateEvent?.Invoke(this, EventArgs.Empty);
                    break;

                case "WarmEvent":
                    WarmEvent?.Invoke(this, EventArgs.Empty);
                    break;

                case "HotEvent":
                    HotEvent?.Invoke(this, EventArgs.Empty);
                    break;

                case "ExtremeHeatEvent":
                    ExtremeHeatEvent?.Invoke(this, EventArgs.Empty);
                    break;

                default:
                    LogDebug($"[EVENTS][WARN] Unsupported event: {eventName}");
                    break;
            }
        }

        #endregion Events & Event Tracking

        #region Live Tile Status & UI Updates

        /// <summary>
        /// Called only from the constructor, to publish the starting gauge value of 20.
        /// </summary>
        private void NotifyGaugeValueChanged()
        {
            NotifyPropertyChanged("radialGaugeValue", new DriverEntityValue(GaugeValue));
        }

        /// <summary>
        /// Declared range is -40 to 85. UpdateGauge caps readings of 85 or more at 85. Lower
        /// readings are stored as they are.
        /// </summary>
        [EntityPropertyAttribute(Id = "radialGaugeValue", RangeMinimum = -40, RangeMaximum = 85, RangeStepSize = 1)]
        [EntityPropertyMetadata(ExtensionUiProperty = true)]
        public double GaugeValue { get; private set; } = 20;

        [EntityPropertyAttribute(Id = "onlineIndicator:isOnline")]
        public bool OnlineIndicatorIsOnline { get; set; } = false;

        private void TriggerOnlineIndicatorIsOnlineChangedEvent()
        {
            NotifyPropertyChanged("onlineIndicator:isOnline", new DriverEntityValue(OnlineIndicatorIsOnline));
        }

        /// <summary>
        /// Looks up controllerId in the registry rather than using this instance. It does nothing
        /// if that id is not registered.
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

        /// <summary>
        /// Any failure is logged with the driver id and rethrown, so a partly built entity never
        /// reaches the caller. Registration comes after the property and commands are added, so
        /// RegisterDevice only ever stores a fully set-up instance.
        /// </summary>
        public EntitySensorTemperature(string controllerId, string driverId) : base(controllerId)
        {
            try
            {
                DriverId = driverId;
                // With no stored setting, the tile is shown in the room and hidden at home. These
                // defaults match the property initialisers and the Set methods below.
                VisibleInRoom = Settings.GetTileRoomVisibility(DriverId, controllerId) ?? true;
                VisibleInHome = Settings.GetTileHomeVisibility(DriverId, controllerId) ?? false;
                ExtensionUiDefinition = SharedUiXmlManager.ApplyTileVisibility(BaseXML.SensorTemperatureXML, VisibleInHome, VisibleInRoom);
                _driverLogger = new EntityLogger();
                _componentLogger = _driverLogger.GetComponentLogger("Entity", "EntitySensorTemperature");
                // Only the XML returned here is given to the UI-definition property.
                // ExtensionUiDefinition itself keeps the visibility-applied base XML.
                var uiDefinitionForAdd = SharedUiXmlManager.EnsureDeviceXmlCurrent(
                    "EntitySensorTemperature",
                    controllerId,
                    ExtensionUiDefinition,
                    "EntitySensorTemperature");
                var uiDefinitionProperty = new UiDefinitionProperty(uiDefinitionForAdd, _componentLogger);
                AddProperty(uiDefinitionProperty, "extension:uiDefinition", uiDefinitionProperty);

                var changeUiDefinitionCommandExecutor = new ExtensionDoCommandExecutor(GetCommand, _componentLogger);
                AddCommand(this, "extension:doCommand", changeUiDefinitionCommandExecutor);

                var changeSetPropertyValueExecutor = new ExtensionSetPropertyValueExecutor(GetCommand, _componentLogger);
                AddCommand(this, "extension:setPropertyValue", changeSetPropertyValueExecutor);

                // Replaces and disposes any earlier instance registered under this controller id.
                RegisterDevice(controllerId, this);

                TriggerExtensionUiDefinitionChangedEvent();
                TriggerOnlineIndicatorIsOnlineChangedEvent();
                NotifyGaugeValueChanged();
            }
            catch (Exception ex)
            {
                LogDebug($"[ERROR] {DriverId} EntitySensorTemperature in constructor: {ex.Message}");
                throw;
            }
        }

        /// <summary>
        /// Reapplies visibility to the current definition, not to the base XML. Any error is logged
        /// and swallowed, so a visibility change never throws to the Set methods.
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
                    "EntitySensorTemperature",
                    ControllerId,
                    ExtensionUiDefinition,
                    "EntitySensorTemperature");
                TriggerExtensionUiDefinitionChangedEvent();
                LogDebug($"[UIXML][TILE][REFRESH] ControllerId=[{ControllerId}], Home=[{VisibleInHome}], Room=[{VisibleInRoom}]");
            }
            catch (Exception ex)
            {
                LogDebug($"[ERROR][UIXML][TILE] ControllerId=[{ControllerId}], Error=[{ex.Message}]");
            }
        }

        [EntityPropertyAttribute(Id = "visibleInRoom")]
        [EntityPropertyMetadata(ExtensionUiProperty = true)]
        public bool VisibleInRoom { get; private set; } = true;

        /// <summary>
        /// Acts only when deviceId exactly equals this instance's ControllerId (case-sensitive). It
        /// always republishes the re-read value but rebuilds the XML only when the value changes.
        /// Example: previous true, stored false, so false is notified and the definition is
        /// refreshed.
        /// </summary>
        public void SetTileRoomVisibility(string deviceId)
        {
            var device = string.Equals(deviceId, ControllerId, StringComparison.Ordinal) ? this : null;
            if (device != null)
            {
                var previous = VisibleInRoom;
                VisibleInRoom = Settings.GetTileRoomVisibility(DriverId, deviceId) ?? true;
                NotifyPropertyChanged("visibleInRoom", new DriverEntityValue(VisibleInRoom));
                if (previous != VisibleInRoom)
                {
                    RefreshTileVisibilityDefinition();
                }
            }
        }

        [EntityPropertyAttribute(Id = "visibleInHome")]
        [EntityPropertyMetadata(ExtensionUiProperty = true)]
        public bool VisibleInHome { get; private set; } = false;

        /// <summary>
        /// Same flow as the room setter, but a missing setting defaults to false. Example: previous
        /// false with no stored value gives false again, so the value is notified but the XML is
        /// not rebuilt.
        /// </summary>
        public void SetTileHomeVisibility(string deviceId)
        {
            var device = string.Equals(deviceId, ControllerId, StringComparison.Ordinal) ? this : null;
            if (device != null)
            {
                var previous = VisibleInHome;
                VisibleInHome = Settings.GetTileHomeVisibility(DriverId, deviceId) ?? false;
                NotifyPropertyChanged("visibleInHome", new DriverEntityValue(VisibleInHome));
                if (previous != VisibleInHome)
                {
                    RefreshTileVisibilityDefinition();
                }
            }
        }

        [EntityPropertyAttribute(Id = "radialGaugeLabel")]
        [EntityPropertyMetadata(ExtensionUiProperty = true)]
        public string DynamicLabel { get; private set; } = "Temperature";

        /// <summary>
        /// The label is stored on the registered instance found by id, and notified with the new
        /// text.
        /// </summary>
        public void UpdateDeviceLabel(string deviceId, string newLabel)
        {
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

        [EntityPropertyAttribute(Id = "textDisplayLabel1")]
        [EntityPropertyMetadata(ExtensionUiProperty = true)]
        public string TempLabel1 { get; private set; } = "0°C";

        [EntityPropertyAttribute(Id = "textDisplayLabel2")]
        [EntityPropertyMetadata(ExtensionUiProperty = true)]
        public string TempLabel2 { get; private set; } = "Hot";

        [EntityPropertyAttribute(Id = "fillcolor")]
        [EntityPropertyMetadata(ExtensionUiProperty = true)]
        public string FillColor { get; private set; } = "Blue";

        [EntityPropertyAttribute(Id = "devicestatus")]
        [EntityPropertyMetadata(ExtensionUiProperty = true)]
        public string DeviceStatus { get; private set; } = "";

        /// <summary>
        /// Recomputed from scratch on every reading. It stays null only for a reading that cannot
        /// be classified.
        /// </summary>
        public string CurrentRange { get; set; }

        /// <summary>
        /// Rounds to one decimal before both the gauge update and the classification, so both see
        /// the same value. Example: 10.04 becomes 10.0, giving ColdEvent; 10.06 becomes 10.1,
        /// giving ModerateEvent.
        /// </summary>
        public void UpdateEventStatus(string deviceId, float temperature)
        {
            var device = GetDevice(deviceId);
            if (device != null)
            {
                float roundedTemperature = (float)Math.Round(temperature, 1);

                // The gauge is updated before classification, so the tile changes even for a
                // reading that fires no event.
                UpdateGauge(device, roundedTemperature);
                device.CurrentRange = null;

                // Each range's upper bound is inclusive: -10 gives BelowFreezingEvent, 0 gives
                // FreezingEvent, 45 gives HotEvent and 45.1 gives ExtremeHeatEvent. Every number
                // falls in one range, so only NaN, where every comparison is false, reaches the
                // final else branch.
                if (roundedTemperature <= -10)
                    device.CurrentRange = "BelowFreezingEvent";
                else if (roundedTemperature > -10 && roundedTemperature <= 0)
                    device.CurrentRange = "FreezingEvent";
                else if (roundedTemperature > 0 && roundedTemperature <= 10)
                    device.CurrentRange = "ColdEvent";
                else if (roundedTemperature > 10 && roundedTemperature <= 25)
                    device.CurrentRange = "ModerateEvent";
                else if (roundedTemperature > 25 && roundedTemperature <= 35)
                    device.CurrentRange = "WarmEvent";
                else if (roundedTemperature > 35 && roundedTemperature <= 45)
                    device.CurrentRange = "HotEvent";
                else if (roundedTemperature > 45)
                    device.CurrentRange = "ExtremeHeatEvent";
                else
                {
                    // Returns with CurrentRange null and CurrentTemperatureRange unchanged, so the
                    // next valid reading is compared against the last range that was actually
                    // fired.
                    LogDebug($"[ERROR] Temperature value {temperature} is out of range.");
                    return;
                }

                // Example: the stored range is ModerateEvent. A reading of 24.0 fires nothing,
                // 26.0 stores and fires WarmEvent, and a later 27.0 fires nothing.
                if (device.CurrentTemperatureRange != device.CurrentRange)
                {
                    device.CurrentTemperatureRange = device.CurrentRange;
                    device.FireEvent(device.CurrentRange);
                }
            }
            else
            {
                LogDebug($"[ERROR] Device with ID {deviceId} not found.");
            }
        }

        /// <summary>
        /// Labels use one decimal in the current culture's number format. Readings of 85 or more
        /// drop the decimal and pin the gauge at 85. Example: 90.4 gives "90°C", Extreme and Red,
        /// with the gauge at 85. All six properties are notified on every call, including the
        /// unchanged gauge label.
        /// </summary>
        private void UpdateGauge(EntitySensorTemperature device, float temperatureValue)
        {
            string formattedValue = $"{temperatureValue:F1}°C";
            string description = GetTemperatureDescription(temperatureValue);
            string color = GetTemperatureColor(temperatureValue);

            device.GaugeValue = temperatureValue;

            if (temperatureValue >= 85)
            {
                formattedValue = $"{temperatureValue:F0}°C"; // No decimal for overflow
                description = GetTemperatureDescription(temperatureValue);
                color = GetTemperatureColor(temperatureValue);

                device.GaugeValue = 85; // Ensure gauge doesn't error out
            }

            // Update device properties
            device.TempLabel1 = formattedValue;
            device.TempLabel2 = description;
            device.FillColor = color;
            device.DeviceStatus = formattedValue;

            // Notify UI updates
            device.NotifyPropertyChanged("fillcolor", new DriverEntityValue(device.FillColor));
            device.NotifyPropertyChanged("radialGaugeLabel", new DriverEntityValue(device.DynamicLabel));
            device.NotifyPropertyChanged("radialGaugeValue", new DriverEntityValue(device.GaugeValue));
            device.NotifyPropertyChanged("textDisplayLabel1", new DriverEntityValue(device.TempLabel1));
            device.NotifyPropertyChanged("textDisplayLabel2", new DriverEntityValue(device.TempLabel2));
            device.NotifyPropertyChanged("devicestatus", new DriverEntityValue(device.DeviceStatus));
        }

        /// <summary>
        /// Unlike the range events, everything at or below 0, including -10 and colder, is
        /// described as "Freezing". "Unknown" is returned only for NaN.
        /// </summary>
        private string GetTemperatureDescription(float temperatureValue)
        {
            if (temperatureValue <= 0) return "Freezing";
            if (temperatureValue > 0 && temperatureValue <= 10) return "Cold";
            if (temperatureValue > 10 && temperatureValue <= 25) return "Moderate";
            if (temperatureValue > 25 && temperatureValue <= 35) return "Warm";
            if (temperatureValue > 35 && temperatureValue <= 45) return "Hot";
            if (temperatureValue > 45) return "Extreme";

            return "Unknown";
        }

        /// <summary>
        /// The bands match GetTemperatureDescription exactly. "Transparent" is returned only for
        /// NaN.
        /// </summary>
        private string GetTemperatureColor(float temperatureValue)
        {
            if (temperatureValue <= 0) return "MidGray";
            if (temperatureValue > 0 && temperatureValue <= 10) return "DarkGray";
            if (temperatureValue > 10 && temperatureValue <= 25) return "LightBlue";
            if (temperatureValue > 25 && temperatureValue <= 35) return "Blue";
            if (temperatureValue > 35 && temperatureValue <= 45) return "Orange";
            if (temperatureValue > 45) return "Red";

            return "Transparent";
        }

        #endregion Live Tile Status & UI Updates
    }
}
