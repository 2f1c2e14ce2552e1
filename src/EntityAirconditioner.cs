/*
 * Models one air conditioner as a driver entity and keeps every instance in a static registry
 * keyed by controller id, so most public update methods take a device id and act on the instance
 * they look up. Mode and fan commands go through UpdateSystem and SetFanModeState. These reset
 * inverted "Is" flags, mark the chosen one false, fire the matching custom event and forward the
 * choice through DeviceTransport.HandleCommand. Command setpoints are clamped and sent to the
 * device, while setpoints the device reports are cached and shown without being sent back.
 * Supported-mode updates add or remove the per-mode events and remove commands for unsupported
 * modes.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Crestron.DeviceDrivers.API.Primitives;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;
using Crestron.DeviceDrivers.SDK.EntityModel.Attributes;


namespace VELLERA
{
    /// <summary>
    /// The base class reads entity properties from attributes. The Id strings in those attributes
    /// are the same literals passed to NotifyPropertyChanged throughout, so renaming an Id means
    /// changing every matching string.
    /// </summary>
    public class EntityAirconditioner : ReflectedAttributeDriverEntity
    {
        /// <summary>
        /// Created in the constructor and used only to build the component logger that goes to the
        /// UI definition property and the two extension command executors.
        /// </summary>
        private readonly IDriverLogger _driverLogger;
        private readonly IComponentLogger _componentLogger;
        /// <summary>
        /// Assigned first in the constructor. It is the key for the Settings visibility lookups and
        /// the first argument of every DeviceTransport.HandleCommand call.
        /// </summary>
        private string DriverId { get; set; } = string.Empty;

        /// <summary>
        /// Static, so it can also be called from the static registry helpers. Every message goes to
        /// MyLogger under one fixed category.
        /// </summary>
        static void LogDebug(string message) => MyLogger.LogDebug("E.Airconditioner", message);
        
        /// <summary>
        /// Holds the UI definition XML after tile visibility has been applied. It is written in the
        /// constructor and by RefreshTileVisibilityDefinition.
        /// </summary>
        [EntityProperty(Id = "extension:uiDefinition")]
        public string ExtensionUiDefinition { get; set; }

        /// <summary>
        /// Publishes the current XML string, so callers assign ExtensionUiDefinition before calling
        /// it, as the constructor and RefreshTileVisibilityDefinition do.
        /// </summary>
        void TriggerExtensionUiDefinitionChangedEvent()
        {
            // The property id here matches the one used in the attribute above and in AddProperty
            // in the constructor.
            this.NotifyPropertyChanged("extension:uiDefinition", new DriverEntityValue(ExtensionUiDefinition));
        }

        /// <summary>
        /// Keeps one instance per device id. An instance already stored under the id is disposed
        /// while it is still the stored value, and the indexer assignment that follows replaces the
        /// entry whatever Dispose did.
        /// </summary>
        public static void RegisterDevice(string deviceId, EntityAirconditioner device)
        {
            if (Devices.TryGetValue(deviceId, out var existing))
            {
                existing.Dispose();
            }

            Devices[deviceId] = device;
        }

        /// <summary>
        /// Returns null for an unknown id instead of throwing, and every caller in this class
        /// checks for null. A null id makes ConcurrentDictionary throw ArgumentNullException.
        /// </summary>
        public static EntityAirconditioner GetDevice(string deviceId)
        {

            return Devices.TryGetValue(deviceId, out var device) ? device : null;
        }

        /// <summary>
        /// Removes the entry without disposing the instance, and returns false when the id was not
        /// registered.
        /// </summary>
        public static bool RemoveDevice(string deviceId)
        {
            return Devices.TryRemove(deviceId, out _);
        }


        /// <summary>
        /// Copies the values into a new list, so the caller gets a snapshot that later
        /// registrations or removals do not change.
        /// </summary>
        public static IReadOnlyCollection<EntityAirconditioner> GetAllDevices()
        {
            return Devices.Values.ToList().AsReadOnly();
        }

        /// <summary>
        /// Hands the shared registry, this controller id and this instance to
        /// RuntimeDeviceRegistry.RemoveIfOwned, then logs. RegisterDevice also calls this on an
        /// instance it is replacing.
        /// </summary>
        public override void Dispose()
        {
            RuntimeDeviceRegistry.RemoveIfOwned(Devices, this.ControllerId, this);
            LogDebug($"[DISPOSED] EntityAirconditioner for {this.ControllerId}");
        }
        
        
        /// <summary>
        /// Shared by all instances. A concurrent dictionary lets lookups, such as the delayed
        /// notification continuations in UpdateSystem, run alongside registrations and removals.
        /// </summary>
        private static readonly ConcurrentDictionary<string, EntityAirconditioner> Devices = 
            new ConcurrentDictionary<string, EntityAirconditioner>();

        /// <summary>
        /// Each of these fields is null while its event is unregistered. RegisterEvents and
        /// UnregisterEvent take the fields by reference, so a non-null field is what marks an event
        /// as registered.
        /// </summary>
        private CustomEventInstance OffEvent;
        private CustomEventInstance AutoEvent;
        private CustomEventInstance HeatEvent;
        private CustomEventInstance CoolEvent;
        private CustomEventInstance DryEvent;
        private CustomEventInstance FanEvent;
        private CustomEventInstance FanOffEvent;
        private CustomEventInstance FanLowEvent;
        private CustomEventInstance FanMediumLowEvent;
        private CustomEventInstance FanMediumEvent;
        private CustomEventInstance FanMediumHighEvent;
        private CustomEventInstance FanHighEvent;
        private CustomEventInstance FanAutoEvent;

        /// <summary>
        /// Raises an event by name only and does not check that the event is registered.
        /// UpdateSystem gates its calls with the matching Enabled flag.
        /// </summary>
        private void FireEvent(string EventName)
        {
            LogDebug($"[EVENTS] {EventName} Evoking");
            this.RaiseEntityEvent(new DriverEntityEvent(EventName));
        }
        
        /// <summary>
        /// Maps each of the thirteen event names to a localization key. Any other name returns
        /// null, and RegisterEvents passes that null on as the key of the display string.
        /// </summary>
        private static string GetEventLocalizationKey(string eventName)
        {
            switch (eventName)
            {
                case "OffEvent": return "eventAcOff";
                case "AutoEvent": return "eventAcAuto";
                case "HeatEvent": return "eventAcHeat";
                case "CoolEvent": return "eventAcCool";
                case "DryEvent": return "eventAcDry";
                case "FanEvent": return "eventAcFan";
                case "FanOffEvent": return "eventFanOff";
                case "FanLowEvent": return "eventFanLow";
                case "FanMediumLowEvent": return "eventFanMediumLow";
                case "FanMediumEvent": return "eventFanMedium";
                case "FanMediumHighEvent": return "eventFanMediumHigh";
                case "FanHighEvent": return "eventFanHigh";
                case "FanAutoEvent": return "eventFanAuto";
                default: return null;
            }
        }

        /// <summary>
        /// Builds a parameterless event definition with the given display name, adds it under
        /// eventName and stores it in the referenced field. Because a non-null field returns early,
        /// calling this twice for one event registers it only once.
        /// </summary>
        private void RegisterEvents(string eventName, string eventDisplayName, ref CustomEventInstance eventInstance)
        {
            if (eventInstance != null)
            {
                LogDebug($"[EVENTS] {eventName} already registered, skipping re-registration.");
                return;
            }

            // Clears any type reference still held under the same name before the event is added
            // again, as UnregisterEvent also does when it removes one.
            RemoveTypeReference(eventName);

            // Custom events carry no parameters, so the parameter map stays empty.
            var eventParameters = new Dictionary<string, DriverEntityPropertyDefinition>();
            var eventDef = new DriverEntityEventDefinition(eventParameters, new DriverEntityLocalizedString(eventDisplayName, GetEventLocalizationKey(eventName)));
            // Every custom event gets the same metadata: the flag true and an empty list.
            var eventMetadata = new DriverEntityEventMetadata(true, new List<string>());

            eventInstance = new CustomEventInstance(eventDef, eventMetadata);
            AddEvent(this, eventName, eventInstance);

            LogDebug($"[EVENTS] {eventName} registered successfully.");
        }

        /// <summary>
        /// Has no effect when the field is already null. Otherwise it removes the event and its
        /// type reference and nulls the field, so a later RegisterEvents can add the event again.
        /// </summary>
        private void UnregisterEvent(string eventName, ref CustomEventInstance eventInstance)
        {
            if (eventInstance != null)
            {
                RemoveEvent(eventName);
                RemoveTypeReference(eventName);
                eventInstance = null;
                LogDebug($"[EVENTS] {eventName} fully removed and type reference cleared.");
            }
        }
        
        /// <summary>
        /// Acts only when the value changes. It raises the Enabled property for the mode, then
        /// registers or unregisters the event. The notification uses the newValue argument because
        /// callers store the new flag only after this returns.
        /// </summary>
        private void UpdateMode(EntityAirconditioner device, string eventName, string eventDisplayName, bool currentValue, bool newValue, ref CustomEventInstance eventInstance)
        {
            if (currentValue != newValue)
            {
                // Derives the property id from the event name. Fan speed events such as
                // "FanLowEvent" become "FanLowenable" and then "fanlowenable". "FanEvent" and the
                // mode events become "FanEnabled", "OffEnabled" and so on. Both forms match the
                // EntityProperty Ids below.
                device.NotifyPropertyChanged(eventName.StartsWith("Fan") && eventName != "FanEvent" ? eventName.Replace("Event", "enable").ToLowerInvariant() : eventName.Replace("Event", "Enabled"), new DriverEntityValue(newValue));

                if (newValue)
                    RegisterEvents(eventName, eventDisplayName, ref eventInstance);
                else
                    UnregisterEvent(eventName, ref eventInstance);
            }
        }

        /// <summary>
        /// UpdateSupportedSystem and UpdateSupportedFanModes call this every time a mode is
        /// unsupported, so one command can be removed more than once. Any exception is logged and
        /// swallowed, so the remaining modes are still processed.
        /// </summary>
        void TryRemoveCommand(BaseDriverEntity device, string commandId)
        {
            try
            {
                device.RemoveCommand(commandId);
            }
            catch
            {
                LogDebug($"[ERROR] TryRemoveCommand for {commandId}");
            }
        }
        
        /// <summary>
        /// Stays false until ChangeStatus is called.
        /// </summary>
        [EntityProperty(Id = "onlineIndicator:isOnline")]
        public bool OnlineIndicatorIsOnline { get; set; } = false;

        void TriggerOnlineIndicatorIsOnlineChangedEvent()
        {
            this.NotifyPropertyChanged("onlineIndicator:isOnline", new DriverEntityValue(OnlineIndicatorIsOnline));
        }
        
        /// <summary>
        /// Looks the device up by the id it is given rather than using this instance. It notifies
        /// even when the value did not change.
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
        /// Published to the UI and named as the range of the setpointheat command parameter. The
        /// constructor sets it to 16–36 in 0.5 steps, and it is rebuilt whenever the heat minimum
        /// or maximum changes.
        /// </summary>
        [EntityProperty(Id = "setpointHeatRange")]
        public DriverEntityValueRange SetpointHeatRange { get; set; }

        void TriggerSetpointHeatRangeChangedEvent()
        {
            this.NotifyPropertyChanged("setpointHeatRange", new DriverEntityValue(SetpointHeatRange));
        }

        /// <summary>
        /// Cool counterpart of SetpointHeatRange, named as the range of the setpointcool command
        /// parameter.
        /// </summary>
        [EntityProperty(Id = "setpointCoolRange")]
        public DriverEntityValueRange SetpointCoolRange { get; set; }

        void TriggerSetpointCoolRangeChangedEvent()
        {
            this.NotifyPropertyChanged("setpointCoolRange", new DriverEntityValue(SetpointCoolRange));
        }


        /// <summary>
        /// Updates the clamp limit used by UpdateDeviceSetpoint and the published range together,
        /// so they stay in step. Example: range 16–36 step 0.5 with newValue 18 gives
        /// MinCoolSetPoint 18 and range 18–36 step 0.5. newValue is taken as given, even above the
        /// current maximum.
        /// </summary>
        public void UpdateDeviceMinCoolSetPoint(string deviceId, double newValue)
        {
            var device = GetDevice(deviceId);
            if (device != null)
            {
                var existingRange = device.SetpointCoolRange; 
                device.MinCoolSetPoint = newValue;
                // A new range object is built because only the minimum changes; the maximum and
                // step size are carried over from the existing range.
                device.SetpointCoolRange = new DriverEntityValueRange(
                    newValue,
                    existingRange.Maximum, 
                    existingRange.StepSize
                );
                
                device.TriggerSetpointCoolRangeChangedEvent();
                LogDebug($"[UPDATE] MinCoolSetPoint updated to: {newValue}");
            }
        }
        /// <summary>
        /// Keeps the minimum and step and replaces the maximum. For example, 16–36 becomes 16–30
        /// for newValue 30, and later cool setpoints above 30 are clamped to 30 by
        /// UpdateDeviceSetpoint.
        /// </summary>
        public void UpdateDeviceMaxCoolSetPoint(string deviceId, double newValue)
        {
            var device = GetDevice(deviceId);
            if (device != null)
            {
                var existingRange = device.SetpointCoolRange; 
                device.MaxCoolSetPoint = newValue;
                device.SetpointCoolRange = new DriverEntityValueRange(
                    existingRange.Minimum, 
                    newValue,
                    existingRange.StepSize
                );
                
                device.TriggerSetpointCoolRangeChangedEvent();
                LogDebug($"[UPDATE] MaxCoolSetPoint updated to: {newValue}");
            }
        }

        /// <summary>
        /// Same pattern as UpdateDeviceMinCoolSetPoint, applied to the heat limit and the heat
        /// range.
        /// </summary>
        public void UpdateDeviceMinHeatSetPoint(string deviceId, double newValue)
        {
            var device = GetDevice(deviceId);
            if (device != null)
            {
                var existingRange = device.SetpointHeatRange; 
                device.MinHeatSetPoint = newValue;
                device.SetpointHeatRange = new DriverEntityValueRange(
                    newValue,
                    existingRange.Maximum, 
                    existingRange.StepSize
                );
                
                device.TriggerSetpointHeatRangeChangedEvent();
                LogDebug($"[UPDATE] MinHeatSetPoint updated to: {newValue}");
            }
        }
        /// <summary>
        /// Same pattern as UpdateDeviceMaxCoolSetPoint, applied to the heat limit and the heat
        /// range.
        /// </summary>
        public void UpdateDeviceMaxHeatSetPoint(string deviceId, double newValue)
        {
            var device = GetDevice(deviceId);
            if (device != null)
            {
                var existingRange = device.SetpointHeatRange; 
                device.MaxHeatSetPoint = newValue;
                device.SetpointHeatRange = new DriverEntityValueRange(
                    existingRange.Minimum, 
                    newValue,
                    existingRange.StepSize
                );
                
                device.TriggerSetpointHeatRangeChangedEvent();
                LogDebug($"[UPDATE] MaxHeatSetPoint updated to: {newValue}");
            }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="EntityAirconditioner" /> class.
        /// </summary>
        /// <param name="controllerId">The controller id.</param>
        public EntityAirconditioner(string controllerId, string driverId) : base(controllerId)
        {
            // DriverId must be set before the two Settings lookups that use it. Missing settings
            // default to visible in the room and hidden at home.
            try
            {
                DriverId = driverId;
                VisibleInRoom = Settings.GetTileRoomVisibility(DriverId, controllerId) ?? true;
                VisibleInHome = Settings.GetTileHomeVisibility(DriverId, controllerId) ?? false;
                // The base XML is adjusted for both visibility flags before the device XML check
                // below receives it.
                ExtensionUiDefinition = SharedUiXmlManager.ApplyTileVisibility(
                    BaseXML.AirconditionerXML,
                    VisibleInHome,
                    VisibleInRoom);
                // The loggers are created before the UI definition property and the executors,
                // which receive the component logger.
                _driverLogger = new EntityLogger();
                _componentLogger = _driverLogger.GetComponentLogger("Entity", nameof(EntityAirconditioner));
                var xmlDefinition = SharedUiXmlManager.EnsureDeviceXmlCurrent(
                    nameof(EntityAirconditioner),
                    controllerId,
                    ExtensionUiDefinition,
                    nameof(EntityAirconditioner));
                var uiDefinitionProperty = new UiDefinitionProperty(xmlDefinition, _componentLogger);
                AddProperty(uiDefinitionProperty, "extension:uiDefinition", uiDefinitionProperty);
                // Both extension executors get GetCommand as a delegate, so they resolve commands
                // by id when they run.
                var doCommandExecutor = new ExtensionDoCommandExecutor(GetCommand, _componentLogger);
                AddCommand(this, "extension:doCommand", doCommandExecutor);
                var setPropertyValueExecutor = new ExtensionSetPropertyValueExecutor(GetCommand, _componentLogger);
                AddCommand(this, "extension:setPropertyValue", setPropertyValueExecutor);


                // Registration comes before the initial notifications. From here,
                // GetDevice(controllerId) returns this instance, and any earlier instance under
                // the same id has been disposed.
                RegisterDevice(controllerId, this);

                TriggerExtensionUiDefinitionChangedEvent();
                TriggerOnlineIndicatorIsOnlineChangedEvent();
                // Heat and cool ranges start at 16–36 in 0.5 steps, matching the defaults of the
                // Min/Max setpoint properties.
                SetpointHeatRange = new DriverEntityValueRange(16.0, 36.0, 0.5);
                TriggerSetpointHeatRangeChangedEvent();
                SetpointCoolRange = new DriverEntityValueRange(16.0, 36.0, 0.5);
                TriggerSetpointCoolRangeChangedEvent();

            }
            catch (Exception ex)
            {
                // Any failure is logged with the driver id and rethrown, so construction fails for
                // the caller.
                LogDebug($"[ERROR] {DriverId} EntityAirconditioner in constructor: {ex.Message}");
                throw;
            }
        }
        
        /// <summary>
        /// Processes the six modes in a fixed order. For each, it compares the stored Enabled flag
        /// with the new one, lets UpdateMode notify and register or unregister the event, stores
        /// the flag and removes the mode's command when unsupported. When heat or cool is
        /// unsupported, the matching setpoint command is removed as well. This method only removes
        /// commands.
        /// </summary>
        public void UpdateSupportedSystem(string deviceId, bool offEnabled, bool autoEnabled, bool heatEnabled, bool coolEnabled, bool dryEnabled, bool fanEnabled)
        {
            var device = GetDevice(deviceId);
            if (device != null)
            {
                // The old value is read before the assignment below, because UpdateMode compares
                // it with the new one.
                bool ChOffEnabled = device.OffEnabled;
                UpdateMode(device, "OffEvent", "Off Event", ChOffEnabled, offEnabled, ref device.OffEvent);
                device.OffEnabled = offEnabled;
                if (!device.OffEnabled)
                {
                    TryRemoveCommand(device, "extension:off");
                }

                bool ChAutoEnabled = device.AutoEnabled;
                UpdateMode(device, "AutoEvent", "Auto Event", ChAutoEnabled, autoEnabled, ref device.AutoEvent);
                device.AutoEnabled = autoEnabled;
                if (!device.AutoEnabled)
                {
                    TryRemoveCommand(device, "extension:auto");
                }

                bool ChHeatEnabled = device.HeatEnabled;
                UpdateMode(device, "HeatEvent", "Heat Event", ChHeatEnabled, heatEnabled, ref device.HeatEvent);
                device.HeatEnabled = heatEnabled;
                if (!device.HeatEnabled)
                {
                    TryRemoveCommand(device, "extension:heat");
                }

                // ✅ Remove heat setpoint command if set point support is unavailable
                if (!device.HeatEnabled)
                {
                    TryRemoveCommand(device, "extension:setpointheat");
                }

                bool ChCoolEnabled = device.CoolEnabled;
                UpdateMode(device, "CoolEvent", "Cool Event", ChCoolEnabled, coolEnabled, ref device.CoolEvent);
                device.CoolEnabled = coolEnabled;
                if (!device.CoolEnabled)
                {
                    TryRemoveCommand(device, "extension:cool");
                }

                if (!device.CoolEnabled)
                {
                    TryRemoveCommand(device, "extension:setpointcool");
                }


                bool ChDryEnabled = device.DryEnabled;
                UpdateMode(device, "DryEvent", "Dry Event", ChDryEnabled, dryEnabled, ref device.DryEvent);
                device.DryEnabled = dryEnabled;
                if (!device.DryEnabled)
                {
                    TryRemoveCommand(device, "extension:dry");
                }
                
                bool ChFanEnabled = device.FanEnabled;
                UpdateMode(device, "FanEvent", "Fan Event", ChFanEnabled, fanEnabled, ref device.FanEvent);
                device.FanEnabled = fanEnabled;
                if (!device.FanEnabled)
                {
                    TryRemoveCommand(device, "extension:fan");
                }
            }
        }

        /// <summary>
        /// Overwrites all six Enabled flags without touching events or commands. OffEnabled ends up
        /// true whatever offEnabled is, because the second assignment replaces the first. The flags
        /// are set on the looked-up device, while the notifications are raised through this
        /// instance.
        /// </summary>
        public void UpdateUserAllowedSystem(string deviceId, bool offEnabled, bool autoEnabled, bool heatEnabled, bool coolEnabled, bool dryEnabled, bool fanEnabled)
        {
            var device = GetDevice(deviceId);
            if (device != null)
            {
                device.OffEnabled = offEnabled;
                device.OffEnabled = true;

                device.AutoEnabled = autoEnabled;
                device.HeatEnabled = heatEnabled;
                device.CoolEnabled = coolEnabled;
                device.DryEnabled = dryEnabled;
                device.FanEnabled = fanEnabled;

                this.NotifyPropertyChanged("OffEnabled", new DriverEntityValue(device.OffEnabled));
                this.NotifyPropertyChanged("AutoEnabled", new DriverEntityValue(device.AutoEnabled));
                this.NotifyPropertyChanged("HeatEnabled", new DriverEntityValue(device.HeatEnabled));
                this.NotifyPropertyChanged("CoolEnabled", new DriverEntityValue(device.CoolEnabled));
                this.NotifyPropertyChanged("DryEnabled", new DriverEntityValue(device.DryEnabled));
                this.NotifyPropertyChanged("FanEnabled", new DriverEntityValue(device.FanEnabled));
            }
        }

        /// <summary>
        /// An unknown device or null fanModes leaves everything unchanged, and an empty list
        /// disables all seven fan speeds. Names match regardless of case, so "LOW" or "Medium-High"
        /// count. After all seven speeds are processed, the definition change is raised once,
        /// because events and commands may have been added or removed.
        /// </summary>
        public void UpdateSupportedFanModes(string deviceId, IEnumerable<string> fanModes)
        {
            var device = GetDevice(deviceId);
            if (device == null || fanModes == null)
                return;

            // OrdinalIgnoreCase gives case-insensitive lookup for the seven names below, and
            // duplicate names collapse into one entry, which the final log line also shows.
            var fanModeSet = new HashSet<string>(fanModes, StringComparer.OrdinalIgnoreCase);

            // OFF
            bool ChFanOffEnabled = device.FanOffEnabled;
            // Each speed follows the same steps: read the old flag, compute the new one from the
            // set, let UpdateMode react to a change, store it, and remove the speed's command when
            // it is unsupported.
            bool FanOffEnabled = fanModeSet.Contains("off");
            UpdateMode(device, "FanOffEvent", "Fan Off", ChFanOffEnabled, FanOffEnabled, ref device.FanOffEvent);
            device.FanOffEnabled = FanOffEnabled;
            if (!device.FanOffEnabled)
            {
                TryRemoveCommand(device, "extension:fanoffcmd");
            }
            // LOW
            bool ChFanLowEnabled = device.FanLowEnabled;
            bool FanLowEnabled = fanModeSet.Contains("low");
            UpdateMode(device, "FanLowEvent", "Fan Low", ChFanLowEnabled, FanLowEnabled, ref device.FanLowEvent);
            device.FanLowEnabled = FanLowEnabled;
            if (!device.FanLowEnabled)
            {
                TryRemoveCommand(device, "extension:fanlowcmd");
            }

            // MEDIUM-LOW
            bool ChFanMediumLowEnabled = device.FanMediumLowEnabled;
            // Matches only the hyphenated spelling; "mediumlow" or "medium low" would leave this
            // speed disabled.
            bool FanMediumLowEnabled = fanModeSet.Contains("medium-low");
            UpdateMode(device, "FanMediumLowEvent", "Fan Medium-Low", ChFanMediumLowEnabled, FanMediumLowEnabled, ref device.FanMediumLowEvent);
            device.FanMediumLowEnabled = FanMediumLowEnabled;
            if (!device.FanMediumLowEnabled)
            {
                TryRemoveCommand(device, "extension:fanmediumlowcmd");
            }

            // MEDIUM
            bool ChFanMediumEnabled = device.FanMediumEnabled;
            bool FanMediumEnabled = fanModeSet.Contains("medium");
            UpdateMode(device, "FanMediumEvent", "Fan Medium", ChFanMediumEnabled, FanMediumEnabled, ref device.FanMediumEvent);
            device.FanMediumEnabled = FanMediumEnabled;
            if (!device.FanMediumEnabled)
            {
                TryRemoveCommand(device, "extension:fanmediumcmd");
            }

            // MEDIUM-HIGH
            bool ChFanMediumHighEnabled = device.FanMediumHighEnabled;
            bool FanMediumHighEnabled = fanModeSet.Contains("medium-high");
            UpdateMode(device, "FanMediumHighEvent", "Fan Medium-High", ChFanMediumHighEnabled, FanMediumHighEnabled, ref device.FanMediumHighEvent);
            device.FanMediumHighEnabled = FanMediumHighEnabled;
            if (!device.FanMediumHighEnabled)
            {
                TryRemoveCommand(device, "extension:fanmediumhighcmd");
            }

            // HIGH
            bool ChFanHighEnabled = device.FanHighEnabled;
            bool FanHighEnabled = fanModeSet.Contains("high");
            UpdateMode(device, "FanHighEvent", "Fan High", ChFanHighEnabled, FanHighEnabled, ref device.FanHighEvent);
            device.FanHighEnabled = FanHighEnabled;
            if (!device.FanHighEnabled)
            {
                TryRemoveCommand(device, "extension:fanhighcmd");
            }

            // AUTO
            bool ChFanAutoEnabled = device.FanAutoEnabled;
            bool FanAutoEnabled = fanModeSet.Contains("auto");
            UpdateMode(device, "FanAutoEvent", "Fan Auto", ChFanAutoEnabled, FanAutoEnabled, ref device.FanAutoEvent);
            device.FanAutoEnabled = FanAutoEnabled;
            if (!device.FanAutoEnabled)
            {
                TryRemoveCommand(device, "extension:fanautocmd");
            }

            this.RaiseDefinitionChangedEvent();
            LogDebug($"[INFO] Updated fan mode support for '{deviceId}': {string.Join(", ", fanModeSet)}");
        }
        
    
        /// <summary>
        /// Selects one fan speed on the instance registered under this controller id. All seven
        /// IsFan flags are set true, then the chosen one is set false, so false marks the active
        /// speed. Example: "High" is lowered to "high", IsFanHigh becomes false, FanHighEvent
        /// fires, and the other six stay true. An unknown or null mode leaves all seven true and
        /// fires nothing.
        /// </summary>
        public void SetFanModeState(string mode, bool CH)
        {
            // Same logic for both CH and UI, only CH requires Trigger for HA

            var device = GetDevice(ControllerId);
            if (device != null)
            {
                
                // Lower-casing lets "HIGH" match the switch and makes the LastFanMode comparison
                // case-insensitive. A null mode stays null.
                mode = mode?.ToLowerInvariant();

                // Reset all booleans
                device.IsFanOff = true;
                device.IsFanLow = true;
                device.IsFanMediumLow = true;
                device.IsFanMedium = true;
                device.IsFanMediumHigh = true;
                device.IsFanHigh = true;
                device.IsFanAuto = true;

                switch (mode)
                {
                    case "off":
                        device.IsFanOff = false;
                        device.FireEvent("FanOffEvent");
                        break;
                    case "low":
                        device.IsFanLow = false;
                        device.FireEvent("FanLowEvent");
                        break;
                    case "medium-low":
                        device.IsFanMediumLow = false;
                        device.FireEvent("FanMediumLowEvent");
                        break;
                    case "medium":
                        device.IsFanMedium = false;
                        device.FireEvent("FanMediumEvent");
                        break;
                    case "medium-high":
                        device.IsFanMediumHigh = false;
                        device.FireEvent("FanMediumHighEvent");
                        break;
                    case "high":
                        device.IsFanHigh = false;
                        device.FireEvent("FanHighEvent");
                        break;
                    case "auto":
                        device.IsFanAuto = false;
                        device.FireEvent("FanAutoEvent");
                        break;
                }

                // Notify UI
                device.NotifyPropertyChanged("isfanoff", new DriverEntityValue(device.IsFanOff));
                device.NotifyPropertyChanged("isfanlow", new DriverEntityValue(device.IsFanLow));
                device.NotifyPropertyChanged("isfanmediumlow", new DriverEntityValue(device.IsFanMediumLow));
                device.NotifyPropertyChanged("isfanmedium", new DriverEntityValue(device.IsFanMedium));
                device.NotifyPropertyChanged("isfanmediumhigh", new DriverEntityValue(device.IsFanMediumHigh));
                device.NotifyPropertyChanged("isfanhigh", new DriverEntityValue(device.IsFanHigh));
                device.NotifyPropertyChanged("isfanauto", new DriverEntityValue(device.IsFanAuto));

                // The speed is forwarded only when CH is true and it differs from the last stored
                // speed, so "low" followed by "low" sends once but notifies the UI both times.
                // Every fan command in this class passes CH as true.
                if (CH && device.LastFanMode != mode)
                {
                    LogDebug($"[DEBUG] SetFanModeState triggered with CH={CH}, DeviceStatus={device.DeviceStatus}, Mode={mode}");
                    DeviceTransport.HandleCommand(this.DriverId, ControllerId, 514, 16129, mode);
                }

                // Stored after the comparison, including unknown modes, so an unknown mode
                // followed by a known one always sends.
                device.LastFanMode = mode;
                device.NotifyPropertyChanged("devicestatus", new DriverEntityValue(device.DeviceStatus));
            }
            else
            {
                LogDebug($"[ERROR] Device with ID {ControllerId} not found.");
            }
        }
        
        /// <summary>
        /// Re-applies the current visibility flags to the current XML, runs it through
        /// SharedUiXmlManager's device check and publishes it again. Errors are logged and
        /// swallowed, so a visibility change does not throw to the caller.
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
                    nameof(EntityAirconditioner),
                    ControllerId,
                    ExtensionUiDefinition,
                    nameof(EntityAirconditioner));
                TriggerExtensionUiDefinitionChangedEvent();
                LogDebug($"[UIXML][TILE][REFRESH] ControllerId=[{ControllerId}], {string.Format("Home=[{0}], Room=[{1}]", VisibleInHome, VisibleInRoom)}");
            }
            catch (Exception ex)
            {
                LogDebug($"[ERROR][UIXML][TILE] ControllerId=[{ControllerId}], Error=[{ex.Message}]");
            }
        }

        /// <summary>
        /// The default true matches the fallback used when Settings holds no stored value.
        /// </summary>
        [EntityProperty(Id = "visibleInRoom")]
        [EntityPropertyMetadata(ExtensionUiProperty = true)]
        public bool VisibleInRoom { get; private set; } = true;

        /// <summary>
        /// Acts only when deviceId equals this controller id exactly (ordinal, case-sensitive);
        /// other ids are ignored without logging. The new value is read from Settings and always
        /// published, but the XML is rebuilt only when the value actually changed.
        /// </summary>
        public void SetTileRoomVisibility(string deviceId)
        {
            var device =
                string.Equals(deviceId, ControllerId, StringComparison.Ordinal)
                    ? this
                    : null;
            if (device != null)
            {
                var previousValue = VisibleInRoom;
                VisibleInRoom = Settings.GetTileRoomVisibility(DriverId, deviceId) ?? true;
                device.NotifyPropertyChanged("visibleInRoom", new DriverEntityValue(VisibleInRoom));
                if (previousValue != VisibleInRoom)
                {
                    RefreshTileVisibilityDefinition();
                }
            }
        }
        /// <summary>
        /// The default false matches the fallback used when Settings holds no stored value.
        /// </summary>
        [EntityProperty(Id = "visibleInHome")]
        [EntityPropertyMetadata(ExtensionUiProperty = true)]
        public bool VisibleInHome { get; private set; } = false;

        /// <summary>
        /// Same flow as SetTileRoomVisibility, applied to the home flag, whose Settings fallback is
        /// false.
        /// </summary>
        public void SetTileHomeVisibility(string deviceId)
        {
            var device =
                string.Equals(deviceId, ControllerId, StringComparison.Ordinal)
                    ? this
                    : null;
            if (device != null)
            {
                var previousValue = VisibleInHome;
                VisibleInHome = Settings.GetTileHomeVisibility(DriverId, deviceId) ?? false;
                device.NotifyPropertyChanged("visibleInHome", new DriverEntityValue(VisibleInHome));
                if (previousValue != VisibleInHome)
                {
                    RefreshTileVisibilityDefinition();
                }
            }
        }
        
        /// <summary>
        /// Decides whether a heat or cool setpoint request is applied. The Is flags are inverted,
        /// so !IsHeat means heat is the selected mode. Example: after UpdateSystem("cool"), IsHeat
        /// is true, HeatModeEnabled false and LastActiveMode "cool", so a heat request returns
        /// false. Before any UpdateSystem call the Is flags are still false, so both modes count as
        /// active. Any other mode returns false.
        /// </summary>
        bool IsModeActiveForSetpoint(string mode)
        {
            bool isHeat = mode.Equals("Heat", StringComparison.OrdinalIgnoreCase);
            bool isCool = mode.Equals("Cool", StringComparison.OrdinalIgnoreCase);

            if (isHeat)
            {
                return (HeatModeEnabled || !IsHeat) || LastActiveMode == "heat";
            }

            if (isCool)
            {
                return (CoolModeEnabled || !IsCool) || LastActiveMode == "cool";
            }

            return false;
        }
        

        /// <summary>
        /// Takes the value as text. Empty, whitespace or unparsable input returns an Error result.
        /// A valid number is rounded to one decimal and, if heat is active, applied with sending
        /// enabled. When heat is not active, the request is dropped but Success is still returned.
        /// Exceptions become an Error result instead of propagating.
        /// </summary>
        [EntityCommand("setSetpointHeat", FriendlyName = "Set Heat Setpoint")]
        [EntityCommandMetadata(Programmable = true)]
        public ExtensionOperationResult SetSetpointHeat(string value)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(value))
                {
                    LogDebug("[ERROR] setSetpointHeat received empty value.");
                    return new ExtensionOperationResult(
                        OperationResultCode.Error,
                        "Heat setpoint value is empty.");
                }

                // double.TryParse uses the current culture, so which decimal separator is accepted
                // depends on it.
                if (!double.TryParse(value, out double parsedValue))
                {
                    LogDebug($"[ERROR] setSetpointHeat invalid value: {value}");
                    return new ExtensionOperationResult(
                        OperationResultCode.Error,
                        $"Invalid heat setpoint value: {value}");
                }

                // Example: "22.76" parses to 22.76 and rounds to 22.8. The rounding inside
                // UpdateDeviceSetpoint then leaves it unchanged.
                parsedValue = Math.Round(parsedValue, 1);

                if (!IsModeActiveForSetpoint("Heat"))
                {
                    LogDebug(
                        $"[IGNORE][SET_PROPERTY][{ControllerId}] setSetpointHeat value={parsedValue} ignored because Heat is not active. " +
                        $"CoolModeEnabled={CoolModeEnabled}, HeatModeEnabled={HeatModeEnabled}, IsCool={IsCool}, IsHeat={IsHeat}, LastActiveMode={LastActiveMode}");

                    return ExtensionOperationResult.Success;
                }

                LogDebug($"[CH][SET_PROPERTY][{ControllerId}] setSetpointHeat value={parsedValue}");

                UpdateDeviceSetpoint(
                    ControllerId,
                    parsedValue,
                    "Heat",
                    sendToDevice: true);

                return ExtensionOperationResult.Success;
            }
            catch (Exception ex)
            {
                LogDebug($"[ERROR] setSetpointHeat failed: {ex.Message}");

                return new ExtensionOperationResult(
                    OperationResultCode.Error,
                    $"Failed to set heat setpoint: {ex.Message}");
            }
        }
        
        /// <summary>
        /// Cool counterpart of SetSetpointHeat. It is gated by IsModeActiveForSetpoint("Cool") and
        /// returns the same kinds of result.
        /// </summary>
        [EntityCommand("setSetpointCool", FriendlyName = "Set Cool Setpoint")]
        [EntityCommandMetadata(Programmable = true)]
        public ExtensionOperationResult SetSetpointCool(string value)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(value))
                {
                    LogDebug("[ERROR] setSetpointCool received empty value.");
                    return new ExtensionOperationResult(
                        OperationResultCode.Error,
                        "Cool setpoint value is empty.");
                }

                if (!double.TryParse(value, out double parsedValue))
                {
                    LogDebug($"[ERROR] setSetpointCool invalid value: {value}");
                    return new ExtensionOperationResult(
                        OperationResultCode.Error,
                        $"Invalid cool setpoint value: {value}");
                }

                parsedValue = Math.Round(parsedValue, 1);

                if (!IsModeActiveForSetpoint("Cool"))
                {
                    LogDebug(
                        $"[IGNORE][SET_PROPERTY][{ControllerId}] setSetpointCool value={parsedValue} ignored because Cool is not active. " +
                        $"CoolModeEnabled={CoolModeEnabled}, HeatModeEnabled={HeatModeEnabled}, IsCool={IsCool}, IsHeat={IsHeat}, LastActiveMode={LastActiveMode}");

                    return ExtensionOperationResult.Success;
                }

                LogDebug($"[CH][SET_PROPERTY][{ControllerId}] setSetpointCool value={parsedValue}");

                UpdateDeviceSetpoint(
                    ControllerId,
                    parsedValue,
                    "Cool",
                    sendToDevice: true);

                return ExtensionOperationResult.Success;
            }
            catch (Exception ex)
            {
                LogDebug($"[ERROR] setSetpointCool failed: {ex.Message}");

                return new ExtensionOperationResult(
                    OperationResultCode.Error,
                    $"Failed to set cool setpoint: {ex.Message}");
            }
        }
        
        /// <summary>
        /// Published as "acTitle" and re-published at the end of every UpdateSystem call.
        /// </summary>
        [EntityProperty(Id = "acTitle")]
        [EntityPropertyMetadata(ExtensionUiProperty = true)]
        public string Title { get; private set; } = "Airconditioner";

        /// <summary>
        /// Sets the title on the looked-up device and notifies. The new name is stored as given,
        /// including null or empty.
        /// </summary>
        public void UpdateDeviceLabel(string deviceId, string newName)
        {
            var device = GetDevice(deviceId);
            if (device != null)
            {
                device.Title = newName;
                device.NotifyPropertyChanged("acTitle", new DriverEntityValue(device.Title));
            }
        }
        
        /// <summary>
        /// Clamp limits used by UpdateDeviceSetpoint and LoadCachedSetpointForMode. They change
        /// only through the UpdateDeviceMin/Max methods, which also rebuild the published range.
        /// </summary>
        public double MinCoolSetPoint { get; private set; } = 16.0;
        public double MaxCoolSetPoint { get; private set; } = 36.0;
        public double MinHeatSetPoint { get; private set; } = 16.0;
        public double MaxHeatSetPoint { get; private set; } = 36.0;
        
        
        /// <summary>
        /// Written only by UpdateDeviceTemperature, starting from 22.
        /// </summary>
        [EntityProperty(Id = "currentTemperature")]
        [EntityPropertyMetadata(ExtensionUiProperty = true)]
        public double CurrentTemperature { get; private set; } = 22.0;

        /// <summary>
        /// The attribute range is fixed at 16–36, while the clamp in UpdateDeviceSetpoint uses
        /// MinHeatSetPoint and MaxHeatSetPoint, which can move.
        /// </summary>
        [EntityProperty(Id="setpointHeat", RangeMinimum = 16.0, RangeMaximum = 36.0, RangeStepSize = 0.5)]
        [EntityPropertyMetadata(ExtensionUiProperty = true)]
        public double SetpointHeat { get; private set; } = 20.0;

        [EntityProperty(Id="setpointCool", RangeMinimum = 16.0, RangeMaximum = 36.0, RangeStepSize = 0.5)]
        [EntityPropertyMetadata(ExtensionUiProperty = true)]
        public double SetpointCool { get; private set; } = 24.0;

        /// <summary>
        /// Keeps its default; nothing in this class assigns it.
        /// </summary>
        [EntityProperty(Id="setpointAuto", RangeMinimum = 16.0, RangeMaximum = 36.0, RangeStepSize = 0.5)]
        [EntityPropertyMetadata(ExtensionUiProperty = true)]
        public double SetpointAuto { get; private set; } = 22.0;

        //Mode Enabled

        [EntityProperty(Id="heatModeEnabled")]
        [EntityPropertyMetadata(ExtensionUiProperty = true)]
        public bool HeatModeEnabled{ get; private set; } = false;

        /// <summary>
        /// UpdateSystem sets the ModeEnabled flags true only for the selected mode. Together with
        /// the Is flags and LastActiveMode, they decide whether a setpoint request or report is
        /// applied.
        /// </summary>
        [EntityProperty(Id="coolModeEnabled")]
        [EntityPropertyMetadata(ExtensionUiProperty = true)]
        public bool CoolModeEnabled { get; private set; } = false;

        /// <summary>
        /// Starts true, but every UpdateSystem call sets it false unless auto is selected.
        /// </summary>
        [EntityProperty(Id="autoModeEnabled")]
        [EntityPropertyMetadata(ExtensionUiProperty = true)]
        public bool AutoModeEnabled { get; private set; } = true;

        /// <summary>
        /// Set per mode by UpdateSystem and published at the end of each call.
        /// </summary>
        [EntityProperty(Id="modeIcon")]
        [EntityPropertyMetadata(ExtensionUiProperty = true)]
        public string ModeIcon { get; private set; } = "icClimateRegular";

        /// <summary>
        /// Shows the mode name set by UpdateSystem, or a "Min:"/"Max:" notice after
        /// UpdateDeviceSetpoint clamps a value.
        /// </summary>
        [EntityProperty(Id = "currentTemperatureLabel")]
        [EntityPropertyMetadata(ExtensionUiProperty = true)]
        public string CurrentTemperatureLabel { get; private set; } = "Auto";
        

        /// <summary>
        /// Always Celsius here; the clamp labels also use °C.
        /// </summary>
        [EntityProperty(Id = "temperatureUnits")]
        [EntityPropertyMetadata(ExtensionUiProperty = true)]
        public string TemperatureUnits { get; private set; } = "Celsius";

        /// <summary>
        /// Supported-mode flags. Their Ids match the names UpdateMode derives from the event names,
        /// and UpdateSystem applies a mode only when its flag is true.
        /// </summary>
        [EntityProperty(Id="OffEnabled")]
        [EntityPropertyMetadata(ExtensionUiProperty = true)]
        public bool OffEnabled { get; private set; } = false;

        [EntityProperty(Id="AutoEnabled")]
        [EntityPropertyMetadata(ExtensionUiProperty = true)]
        public bool AutoEnabled { get; private set; } = false;

        [EntityProperty(Id="HeatEnabled")]
        [EntityPropertyMetadata(ExtensionUiProperty = true)]
        public bool HeatEnabled { get; private set; } = false;

        [EntityProperty(Id="CoolEnabled")]
        [EntityPropertyMetadata(ExtensionUiProperty = true)]
        public bool CoolEnabled { get; private set; } = false;

        [EntityProperty(Id="DryEnabled")]
        [EntityPropertyMetadata(ExtensionUiProperty = true)]
        public bool DryEnabled { get; private set; } = false;
        
        [EntityProperty(Id="FanEnabled")]
        [EntityPropertyMetadata(ExtensionUiProperty = true)]
        public bool FanEnabled { get; private set; } = false;
        
        /// <summary>
        /// Empty until UpdateSystem selects a mode. It is re-published at the end of both
        /// UpdateSystem and SetFanModeState.
        /// </summary>
        [EntityProperty(Id="devicestatus")]
        [EntityPropertyMetadata(ExtensionUiProperty = true)]
        public string DeviceStatus { get; private set; } = "";
        


        /// <summary>
        /// The mode commands below all route through UpdateSystem with this controller id, so each
        /// takes effect only when its Enabled flag is true.
        /// </summary>
        [EntityCommand(Id = "extension:off", FriendlyName = "AC Off")]
        [EntityCommandMetadata(Programmable = true)]
        public void ExtensionOff()
        {
            LogDebug("[CH] Off command invoked from CH.");
            this.UpdateSystem(ControllerId, "off");
        }


        [EntityCommand(Id = "extension:dry", FriendlyName = "AC Dry")]
        [EntityCommandMetadata(Programmable = true)]
        public void ExtensionDry()
        {
            LogDebug("[CH] Dry command invoked from CH.");
            this.UpdateSystem(ControllerId, "dry");
        }

        [EntityCommand(Id = "extension:fan", FriendlyName = "AC Fan Only")]
        [EntityCommandMetadata(Programmable = true)]
        public void ExtensionFan()
        {
            LogDebug("[CH] Fan Only command invoked from CH.");
            this.UpdateSystem(ControllerId, "fan");
        }

        [EntityCommand(Id = "extension:cool", FriendlyName = "AC Cool")]
        [EntityCommandMetadata(Programmable = true)]
        public void ExtensionCool()
        {
            LogDebug("[CH] Cool command invoked from CH.");
            this.UpdateSystem(ControllerId, "cool");
        }

        [EntityCommand(Id = "extension:heat", FriendlyName = "AC Heat")]
        [EntityCommandMetadata(Programmable = true)]
        public void ExtensionHeat()
        {
            LogDebug("[CH] Heat command invoked from CH.");
            this.UpdateSystem(ControllerId, "heat");
        }

        /// <summary>
        /// Rounds the value, switches to cool, then applies the setpoint. The order matters:
        /// UpdateSystem("cool") loads the cached cool setpoint, and applying the requested value
        /// afterwards stops that load from overwriting it. If cool is unsupported, the switch only
        /// resets the mode flags, and UpdateDeviceSetpoint logs and returns.
        /// </summary>
        [EntityCommand(Id = "extension:setpointcool", FriendlyName = "Set Cooling")]
        [EntityCommandMetadata(Programmable = true)]
        public void ExtensionSetPointCool([EntityParameter(RangeProperty = "setpointCoolRange")] double setpoint)
        {
            // Round to 1 decimal point (e.g. 3.23 → 3.2, or 22.76 → 22.8)
            setpoint = Math.Round(setpoint, 1);

            LogDebug($"[CH] Cooling Setpoint set to: {setpoint}°C");

            // Switch the system to cooling mode
            UpdateSystem(ControllerId, "cool");

            // This overload always asks for the value to be sent to the device.
            UpdateDeviceSetpoint(ControllerId, setpoint, "Cool");
        }

        /// <summary>
        /// Same sequence as ExtensionSetPointCool, for heat, with its parameter range taken from
        /// setpointHeatRange.
        /// </summary>
        [EntityCommand(Id = "extension:setpointheat", FriendlyName = "Set Heating")]
        [EntityCommandMetadata(Programmable = true)]
        public void ExtensionSetPointHeat([EntityParameter(RangeProperty = "setpointHeatRange")] double setpoint)
        {
            // Round to 1 decimal point (e.g. 3.23 → 3.2, or 22.76 → 22.8)
            setpoint = Math.Round(setpoint, 1);

            LogDebug($"[CH] Heating Setpoint set to: {setpoint}°C");

            // Switch the system to heating mode
            UpdateSystem(ControllerId, "heat");

            UpdateDeviceSetpoint(ControllerId, setpoint, "Heat");
        }
        
        /// <summary>
        /// Shortcut that always requests sending to the device.
        /// </summary>
        public void UpdateDeviceSetpoint(string deviceId, double newValue, string mode)
        {
            UpdateDeviceSetpoint(deviceId, newValue, mode, sendToDevice: true);
        }

        /// <summary>
        /// Core setpoint path shared by commands and device reports. Any mode other than "Heat"
        /// (case-insensitive) is treated as cool. The value is rounded and clamped to the mode's
        /// limits, and nothing happens if the mode is unsupported. A clamped value is stored, the
        /// label shows the limit, and the method returns. An unchanged value is only re-published.
        /// Otherwise the value is stored, optionally sent, then published.
        /// </summary>
        public void UpdateDeviceSetpoint(string deviceId, double newValue, string mode, bool sendToDevice)
        {
            var device = GetDevice(deviceId);
            if (device == null)
            {
                LogDebug($"[ERROR][SETPOINT] Device not found: {deviceId}");
                return;
            }

            bool isHeat = mode.Equals("Heat", StringComparison.OrdinalIgnoreCase);

            double minSetPoint = isHeat ? device.MinHeatSetPoint : device.MinCoolSetPoint;
            double maxSetPoint = isHeat ? device.MaxHeatSetPoint : device.MaxCoolSetPoint;

            double currentValue = isHeat ? device.SetpointHeat : device.SetpointCool;
            // Last value the device reported for this mode. Comparing against it keeps a value the
            // device just reported from being sent back to it.
            double incomingCachedValue = isHeat ? device.IncomingHeatSetpoint : device.IncomingCoolSetpoint;

            bool modeEnabled = isHeat ? device.HeatEnabled : device.CoolEnabled;
            // Heat and cool share command id 513 below and differ only in this sub-id.
            int commandSubId = isHeat ? 16129 : 16130;
            string propertyId = isHeat ? "setpointHeat" : "setpointCool";

            double requestedValue = Math.Round(newValue, 1);
            // Example with limits 16–36: newValue 40 gives requested 40.0, clamped 36.0, isClamped
            // true. newValue 22.76 gives requested 22.8, clamped 22.8, not clamped.
            double clampedValue = Math.Round(Math.Max(minSetPoint, Math.Min(maxSetPoint, requestedValue)), 1);

            bool isClamped = requestedValue != clampedValue;

            // Checked after the values are computed but before any state changes, so an
            // unsupported mode leaves the setpoint and label untouched.
            if (!modeEnabled)
            {
                LogDebug($"[NOTICE][SETPOINT][{deviceId}] {propertyId} not enabled.");
                return;
            }

            if (isClamped)
            {
                // Only the two limits can cause clamping, so a value not above the maximum must be
                // below the minimum. For example, 12 with minimum 16 gives "Min: 16°C".
                device.CurrentTemperatureLabel = requestedValue > maxSetPoint
                    ? $"Max: {maxSetPoint}°C"
                    : $"Min: {minSetPoint}°C";

                device.NotifyPropertyChanged("currentTemperatureLabel", new DriverEntityValue(device.CurrentTemperatureLabel));

                if (isHeat)
                    device.SetpointHeat = clampedValue;
                else
                    device.SetpointCool = clampedValue;

                device.NotifyPropertyChanged(propertyId, new DriverEntityValue(clampedValue));

                LogDebug(
                    $"[CLAMP][SETPOINT][{deviceId}][{mode}] " +
                    $"Requested:{requestedValue}, " +
                    $"Clamped:{clampedValue}, Min:{minSetPoint}, Max:{maxSetPoint}, " +
                    $"sendToDevice={sendToDevice}");

                // Sent only when the caller asked and the device's last report differs. For
                // example, a cached report of 36 with a clamped 36 sends nothing.
                if (sendToDevice && incomingCachedValue != clampedValue)
                {
                    DeviceTransport.HandleCommand(
                        device.DriverId,
                        deviceId,
                        513,
                        commandSubId,
                        clampedValue);
                }

                // This method does not reset the Min/Max label on later unclamped updates; it
                // stays until UpdateSystem writes a new label.
                return;
            }

            // An equal value returns here without sending, whatever sendToDevice is. The
            // re-publish still refreshes the UI.
            if (currentValue == clampedValue)
            {
                // IMPORTANT:
                // Do not use this as a reason to skip CH sending.
                // This is the sync-back / incoming device confirmation case.
                LogDebug(
                    $"[NOTICE][SETPOINT][{deviceId}][{mode}] skipped. Value {clampedValue} already matches.");

                device.NotifyPropertyChanged(propertyId, new DriverEntityValue(clampedValue));
                return;
            }

            // Stored before sending, so the property already holds the new value when the command
            // goes out and when listeners are notified.
            if (isHeat)
                device.SetpointHeat = clampedValue;
            else
                device.SetpointCool = clampedValue;

            LogDebug($"[UPDATE][SETPOINT][{deviceId}] {propertyId} updated to: {clampedValue}, sendToDevice={sendToDevice}");

            // Example: the device last reported 22, the current value is 21, and 22 is requested.
            // The value is stored and published but not sent.
            if (sendToDevice && incomingCachedValue != clampedValue)
            {
                DeviceTransport.HandleCommand(
                    device.DriverId,
                    deviceId,
                    513,
                    commandSubId,
                    clampedValue);
            }

            device.NotifyPropertyChanged(propertyId, new DriverEntityValue(clampedValue));
        }


        /// <summary>
        /// Skips a report only when it exactly equals the stored value. Any other value is stored
        /// and published without rounding or a range check.
        /// </summary>
        public void UpdateDeviceTemperature(string deviceId, double newValue)
        {
            var device = GetDevice(deviceId);
            if (device != null)
            {
                if (device.CurrentTemperature == newValue)
                {
                    LogDebug($"[NOTICE] Temperature update skipped. Value {newValue} matches existing CurrentTemperature.");
                    return;
                }
                LogDebug($"[UPDATE] currentTemperature updated to: {newValue}");       
                device.CurrentTemperature = newValue;
                device.NotifyPropertyChanged("currentTemperature", new DriverEntityValue(device.CurrentTemperature));
            }
        }
        /// <summary>
        /// Last setpoints the device reported, rounded to one decimal. They are 0 until the first
        /// report, which LoadCachedSetpointForMode treats as unusable while the minimum is above 0.
        /// </summary>
        public double IncomingHeatSetpoint { get; set; }
        public double IncomingCoolSetpoint { get; set; }

        /// <summary>
        /// Handles a setpoint the device reports. The cache for the mode is updated first, even
        /// when the mode is not active, so a later switch to that mode can load it. Only a report
        /// for an active mode reaches UpdateDeviceSetpoint, with sending disabled. A mode that is
        /// neither heat nor cool updates no cache and returns.
        /// </summary>
        public void UpdateIncomingSetpoint(string deviceId, double incomingSetpoint, string mode)
        {
            var device = GetDevice(deviceId);
            if (device == null)
            {
                LogDebug($"[ERROR][INCOMING_SETPOINT] Device not found: {deviceId}");
                return;
            }

            bool isHeat = mode.Equals("Heat", StringComparison.OrdinalIgnoreCase);
            bool isCool = mode.Equals("Cool", StringComparison.OrdinalIgnoreCase);

            incomingSetpoint = Math.Round(incomingSetpoint, 1);

            if (isHeat)
            {
                device.IncomingHeatSetpoint = incomingSetpoint;
            }
            else if (isCool)
            {
                device.IncomingCoolSetpoint = incomingSetpoint;
            }

            // Same rule as IsModeActiveForSetpoint, evaluated on the looked-up device instead of
            // this instance.
            bool heatActiveForUi = device.HeatModeEnabled || !device.IsHeat || device.LastActiveMode == "heat";
            bool coolActiveForUi = device.CoolModeEnabled || !device.IsCool || device.LastActiveMode == "cool";

            bool modeActiveForUi =
                (isHeat && heatActiveForUi) ||
                (isCool && coolActiveForUi);

            if (!modeActiveForUi)
            {
                LogDebug(
                    $"[IGNORE][INCOMING_SETPOINT][{deviceId}][{mode}] value={incomingSetpoint} ignored for UI because mode is not active. " +
                    $"CoolModeEnabled={device.CoolModeEnabled}, HeatModeEnabled={device.HeatModeEnabled}, " +
                    $"IsCool={device.IsCool}, IsHeat={device.IsHeat}, LastActiveMode={device.LastActiveMode}");

                return;
            }

            // IMPORTANT:
            // sendToDevice = false for incoming device status.
            // This updates CH UI only and prevents ping-pong back to the device.
            UpdateDeviceSetpoint(deviceId, incomingSetpoint, mode, sendToDevice: false);
        }
        
        /// <summary>
        /// Mode selection flags with inverted meaning. UpdateSystem sets all six true, then sets
        /// the chosen one false, so false marks the selected mode. Before the first UpdateSystem
        /// call all six are false.
        /// </summary>
        [EntityProperty(Id = "IsOff")]
        [EntityPropertyMetadata(ExtensionUiProperty = true)]
        bool IsOff { get; set; }

        [EntityProperty(Id = "IsAuto")]
        [EntityPropertyMetadata(ExtensionUiProperty = true)]
        bool IsAuto { get; set; }

        [EntityProperty(Id = "IsHeat")]
        [EntityPropertyMetadata(ExtensionUiProperty = true)]
        bool IsHeat { get; set; }

        [EntityProperty(Id = "IsCool")]
        [EntityPropertyMetadata(ExtensionUiProperty = true)]
        bool IsCool { get; set; }

        [EntityProperty(Id = "IsDry")]
        [EntityPropertyMetadata(ExtensionUiProperty = true)]
        bool IsDry { get; set; }

        [EntityProperty(Id = "IsFan")]
        [EntityPropertyMetadata(ExtensionUiProperty = true)]
        bool IsFan { get; set; }
        
        /// <summary>
        /// Publishes the three ModeEnabled flags and the six Is flags together for UpdateSystem,
        /// which calls it either inside the heat and cool cases or once at the end.
        /// </summary>
        private void NotifyPrimaryModeState(EntityAirconditioner device)
        {
            device.NotifyPropertyChanged("autoModeEnabled", new DriverEntityValue(device.AutoModeEnabled));
            device.NotifyPropertyChanged("heatModeEnabled", new DriverEntityValue(device.HeatModeEnabled));
            device.NotifyPropertyChanged("coolModeEnabled", new DriverEntityValue(device.CoolModeEnabled));

            device.NotifyPropertyChanged("IsOff", new DriverEntityValue(device.IsOff));
            device.NotifyPropertyChanged("IsAuto", new DriverEntityValue(device.IsAuto));
            device.NotifyPropertyChanged("IsHeat", new DriverEntityValue(device.IsHeat));
            device.NotifyPropertyChanged("IsCool", new DriverEntityValue(device.IsCool));
            device.NotifyPropertyChanged("IsDry", new DriverEntityValue(device.IsDry));
            device.NotifyPropertyChanged("IsFan", new DriverEntityValue(device.IsFan));
        }
        
        /// <summary>
        /// Picks the setpoint to show when switching into heat or cool; other modes return at once.
        /// A cached device value inside the limits wins. Otherwise an in-range existing value is
        /// kept, and an out-of-range one is replaced by the minimum. Example with limits 16–36:
        /// cache 0 and SetpointHeat 20 keeps 20. After the minimum is raised to 22, the same state
        /// gives 22.
        /// </summary>
        private void LoadCachedSetpointForMode(EntityAirconditioner device, string mode)
        {
            bool isHeat = mode.Equals("Heat", StringComparison.OrdinalIgnoreCase);
            bool isCool = mode.Equals("Cool", StringComparison.OrdinalIgnoreCase);

            if (!isHeat && !isCool)
                return;

            double minSetPoint = isHeat ? device.MinHeatSetPoint : device.MinCoolSetPoint;
            double maxSetPoint = isHeat ? device.MaxHeatSetPoint : device.MaxCoolSetPoint;

            double incomingValue = isHeat
                ? device.IncomingHeatSetpoint
                : device.IncomingCoolSetpoint;

            double currentProperty = isHeat
                ? device.SetpointHeat
                : device.SetpointCool;

            // If Home Assistant gave us a valid incoming setpoint, trust it.
            if (incomingValue >= minSetPoint && incomingValue <= maxSetPoint)
            {
                // The value is already within the limits on this path, so this step only rounds
                // it.
                double validatedValue = Math.Round(
                    Math.Max(minSetPoint, Math.Min(maxSetPoint, incomingValue)),
                    1);

                if (isHeat)
                    device.SetpointHeat = validatedValue;
                else
                    device.SetpointCool = validatedValue;

                LogDebug(
                    $"[MODE_LOAD][{device.ControllerId}][{mode}] Loaded cached incoming setpoint={validatedValue}");
                return;
            }

            // No usable incoming value. Keep existing value if already valid.
            // However, if existing property is 0 or invalid, use min fallback.
            if (currentProperty < minSetPoint || currentProperty > maxSetPoint)
            {
                // The minimum is used because it is the one limit guaranteed to lie inside the
                // range.
                double fallback = Math.Round(minSetPoint, 1);

                if (isHeat)
                    device.SetpointHeat = fallback;
                else
                    device.SetpointCool = fallback;

                LogDebug(
                    $"[MODE_LOAD][{device.ControllerId}][{mode}] No valid cached setpoint. Using fallback={fallback}");
            }
        }

        /// <summary>
        /// Last mode sent to the device by the local SendMode in UpdateSystem. A repeat of the same
        /// mode is not sent again.
        /// </summary>
        public string SendMode { get; set; }
        /// <summary>
        /// Last mode selected among auto, heat, cool, dry and fan, starting as "auto". It is used
        /// by "onatt" and by the setpoint activity checks. The off cases leave it unchanged.
        /// </summary>
        public string LastActiveMode { get; set; } = "auto";
        /// <summary>
        /// Last fan speed passed to SetFanModeState after lower-casing. It decides whether a fan
        /// command is sent.
        /// </summary>
        private string LastFanMode;

        /// <summary>
        /// Central mode switch. It clears every mode flag, applies the requested state only when
        /// that mode is supported, then publishes title, icon, label, flags and status. For an
        /// unsupported mode, all Is flags stay true and all ModeEnabled flags false, and status,
        /// label and icon keep their old values, but the notifications still go out. A null state
        /// throws at ToLowerInvariant.
        /// </summary>
        public void UpdateSystem(string deviceId, string state)
        {
            var device = GetDevice(deviceId);
            if (device != null)
            {
                // Reset all mode flags
                device.IsOff = device.IsAuto = device.IsHeat = device.IsCool = device.IsDry = device.IsFan = true;
                // The ModeEnabled flags are cleared too; only the auto, heat and cool cases set
                // one back.
                device.CoolModeEnabled = device.HeatModeEnabled = device.AutoModeEnabled = false;

                // Captures device and deviceId. Sending is skipped when the mode equals the last
                // one sent, so switching off twice sends once. "off" and "on" also send a power
                // command after the mode command.
                void SendMode(string mode)
                {
                    if (device.SendMode != mode)
                    {
                        device.SendMode = mode;
                        DeviceTransport.HandleCommand(device.DriverId, deviceId, 513, 16133, mode);

                        // Legacy-style power event:
                        // This keeps the old clean "on/off" button behavior while
                        // still leaving mode belief entirely with Home Assistant/device.
                        if (mode == "on")
                        {
                            DeviceTransport.HandleCommand(device.DriverId, deviceId, 6, 16128, true);
                        }
                        else if (mode == "off")
                        {
                            DeviceTransport.HandleCommand(device.DriverId, deviceId, 6, 16128, false);
                        }
                    }
                }

                switch (state.ToLowerInvariant())
                {
                    // Restores LastActiveMode by calling this method again. Because the off cases
                    // leave LastActiveMode alone, "off" followed by "onatt" returns to the mode
                    // used before. The inner call does its own reset and notifications, and this
                    // outer call then publishes again.
                    case "onatt":
                        if (!string.IsNullOrEmpty(device.LastActiveMode))
                        {
                            LogDebug($"[NOTICE] [onatt] Recalling last mode: {device.LastActiveMode}");
                            this.UpdateSystem(deviceId, device.LastActiveMode);
                        }
                        else
                        {
                            LogDebug($"[NOTICE] [onatt] No last active mode recorded. Skipping.");
                        }
                        break;

                    // Marks the device off locally without sending anything and regardless of
                    // OffEnabled. The Off event fires only when off is supported.
                    case "offatt":
                            device.IsOff = false;
                            device.DeviceStatus = "Off";
                            device.CurrentTemperatureLabel = "AC Off";
                            device.ModeIcon = "icClimateDisabled";
                        
                            if (device.OffEnabled)
                            {
                                FireEvent("OffEvent");
                            }

                        break;    
                    
                    
                    
                    // Sets the off state, fires the event and sends the mode command, but only
                    // when off is supported.
                    case "off":
                        if (device.OffEnabled)
                        {
                            device.IsOff = false;
                            device.DeviceStatus = "Off";
                            device.CurrentTemperatureLabel = "AC Off";
                            device.ModeIcon = "icClimateDisabled";
                            FireEvent("OffEvent");
                            SendMode("off");
                        }

                        break;

                    // Auto is the only case that sets AutoModeEnabled back to true.
                    case "auto":
                        if (device.AutoEnabled)
                        {
                            device.LastActiveMode = "auto";
                            device.IsAuto = false;
                            device.AutoModeEnabled = true;
                            device.DeviceStatus = "Auto";
                            device.CurrentTemperatureLabel = "AC Auto";
                            device.ModeIcon = "icClimateRegular";
                            FireEvent("AutoEvent");
                            SendMode("auto");
                        }

                        break;

                    // The mode flags are set before LoadCachedSetpointForMode and
                    // NotifyPrimaryModeState. Listeners therefore see heat selected together with
                    // the loaded setpoint, before the event fires and the mode is sent.
                    case "heat":
                        if (device.HeatEnabled)
                        {
                            device.LastActiveMode = "heat";
                            device.IsHeat = false;
                            device.DeviceStatus = "Heating";
                            device.CurrentTemperatureLabel = "AC Heating";

                            device.HeatModeEnabled = true;
                            device.CoolModeEnabled = false;
                            device.AutoModeEnabled = false;

                            device.ModeIcon = "icFireOn";

                            // Load cached incoming setpoint before sending mode.
                            // This prevents ping-pong / sending 0 back to Home Assistant.
                            LoadCachedSetpointForMode(device, "Heat");
                            NotifyPrimaryModeState(device);

                            device.NotifyPropertyChanged(
                                "setpointHeat",
                                new DriverEntityValue(device.SetpointHeat));

                            LogDebug(
                                $"[MODE_LOAD][{deviceId}] Heat mode loaded setpointHeat={device.SetpointHeat}");

                            FireEvent("HeatEvent");
                            SendMode("heat");

                            // Publishes the setpoint a second time 300 ms later, looking the
                            // device up by id again. A replaced instance's value is used and a
                            // removed device is skipped. The task is not awaited, and exceptions
                            // from it are not observed here.
                            _ = Task.Delay(TimeSpan.FromMilliseconds(300)).ContinueWith(_ =>
                            {
                                var latestDevice = EntityAirconditioner.GetDevice(deviceId);
                                if (latestDevice == null)
                                    return;

                                latestDevice.NotifyPropertyChanged(
                                    "setpointHeat",
                                    new DriverEntityValue(latestDevice.SetpointHeat));
                            });
                        }

                        break;
                    // Same sequence as heat, applied to the cool flags, cached cool setpoint and
                    // cool event.
                    case "cool":
                        if (device.CoolEnabled)
                        {
                            device.LastActiveMode = "cool";
                            device.IsCool = false;
                            device.DeviceStatus = "Cooling";
                            device.CurrentTemperatureLabel = "AC Cooling";

                            device.CoolModeEnabled = true;
                            device.HeatModeEnabled = false;
                            device.AutoModeEnabled = false;

                            device.ModeIcon = "icCoolingRegular";

                            // Load cached incoming setpoint before sending mode.
                            // This prevents ping-pong / sending 0 back to Home Assistant.
                            LoadCachedSetpointForMode(device, "Cool");

                            NotifyPrimaryModeState(device);

                            device.NotifyPropertyChanged(
                                "setpointCool",
                                new DriverEntityValue(device.SetpointCool));

                            LogDebug(
                                $"[MODE_LOAD][{deviceId}] Cool mode loaded setpointCool={device.SetpointCool}");

                            FireEvent("CoolEvent");
                            SendMode("cool");

                            _ = Task.Delay(TimeSpan.FromMilliseconds(300)).ContinueWith(_ =>
                            {
                                var latestDevice = EntityAirconditioner.GetDevice(deviceId);
                                if (latestDevice == null)
                                    return;

                                latestDevice.NotifyPropertyChanged(
                                    "setpointCool",
                                    new DriverEntityValue(latestDevice.SetpointCool));
                            });
                        }

                        break;

                    // Dry and fan set their flag, status, label and icon, fire the event and send
                    // the mode. They do not touch setpoints or the ModeEnabled flags.
                    case "dry":
                        if (device.DryEnabled)
                        {
                            device.LastActiveMode = "dry";
                            device.IsDry = false;
                            device.DeviceStatus = "Dry Mode";
                            device.CurrentTemperatureLabel = "AC Dry Mode";
                            device.ModeIcon = "icHeatingRegular";
                            FireEvent("DryEvent");
                            SendMode("dry");
                        }

                        break;    
                    
                    case "fan":
                        if (device.FanEnabled)
                        {
                            device.LastActiveMode = "fan";
                            device.IsFan = false;
                            device.DeviceStatus = "Fan Mode";
                            device.CurrentTemperatureLabel = "Fan Only";
                            device.ModeIcon = "icFanOn";
                            FireEvent("FanEvent");
                            SendMode("fan");
                        }

                        break;    
                        
                    
                        
                        
                    // Returns before the final notifications, although the flags were already
                    // reset in memory.
                    default:
                        LogDebug($"[ERROR] Unsupported state '{state}' received.");
                        return;
                }

                device.NotifyPropertyChanged("acTitle", new DriverEntityValue(device.Title));
                device.NotifyPropertyChanged("modeIcon", new DriverEntityValue(device.ModeIcon));
                device.NotifyPropertyChanged("currentTemperatureLabel", new DriverEntityValue(device.CurrentTemperatureLabel));

                // Heat and cool already published the primary mode state inside their case, so it
                // is not repeated for them.
                if (state != null &&
                    !state.Equals("heat", StringComparison.OrdinalIgnoreCase) &&
                    !state.Equals("cool", StringComparison.OrdinalIgnoreCase))
                {
                    NotifyPrimaryModeState(device);
                }

                device.NotifyPropertyChanged("devicestatus", new DriverEntityValue(device.DeviceStatus));
            }
        }

        /// <summary>
        /// The plain command ids route to the same UpdateSystem paths as the extension commands
        /// above.
        /// </summary>
        [EntityCommand(Id = "off")]
        public void OffTrigger()
        {
            this.UpdateSystem(ControllerId, "off");
        }
        [EntityCommand(Id = "auto")]
        public void AutoTrigger()
        {
            this.UpdateSystem(ControllerId, "auto");
        }
        [EntityCommand(Id = "heat")]
        public void HeatTrigger()
        {
            this.UpdateSystem(ControllerId, "heat");
        }
        [EntityCommand(Id = "cool")]
        public void CoolTrigger()
        {
            this.UpdateSystem(ControllerId, "cool");
        }
        [EntityCommand(Id = "dry")]
        public void DryTrigger()
        {
            this.UpdateSystem(ControllerId, "dry");
        }
        [EntityCommand(Id="fan")]
        public void FanTrigger()
        {
            this.UpdateSystem(ControllerId, "fan");
        }
        
        /// <summary>
        /// Supported-speed flag for fan off. Its Id matches the name UpdateMode derives from
        /// "FanOffEvent".
        /// </summary>
        [EntityProperty(Id="fanoffenable")]
        [EntityPropertyMetadata(ExtensionUiProperty = true)]
        public bool FanOffEnabled { get; private set; } = false;
        
        /// <summary>
        /// Inverted like the mode flags: false only while off is the current fan speed.
        /// </summary>
        [EntityProperty(Id="isfanoff")]
        [EntityPropertyMetadata(ExtensionUiProperty = true)]
        bool IsFanOff { get; set; }

        /// <summary>
        /// Both the extension command and the plain command pass CH as true, so either one can send
        /// the speed to the device.
        /// </summary>
        [EntityCommand(Id = "extension:fanoffcmd", FriendlyName = "Fan Off")]
        [EntityCommandMetadata(Programmable = true)]
        public void ExtensionFanOff()
        {
            LogDebug("[CH] Fan Mode 'Off' command invoked.");
            this.SetFanModeState("off", true);
        }
        [EntityCommand(Id="fanoffcmd")]
        public void FanOffTrigger()
        {
            LogDebug("[UI] Fan Mode 'Off' command invoked.");
            this.SetFanModeState("off", true);
        }
        
        
        /// <summary>
        /// The remaining speeds repeat the off pattern: an enable flag named to match UpdateMode's
        /// derived id, an inverted state flag, and two commands that both send.
        /// </summary>
        [EntityProperty(Id="fanlowenable")]
        [EntityPropertyMetadata(ExtensionUiProperty = true)]
        public bool FanLowEnabled { get; private set; } = false;
        [EntityProperty(Id="isfanlow")]
        [EntityPropertyMetadata(ExtensionUiProperty = true)]
        bool IsFanLow { get; set; }

        [EntityCommand(Id = "extension:fanlowcmd", FriendlyName = "Fan Low")]
        [EntityCommandMetadata(Programmable = true)]
        public void ExtensionFanLow()
        {
            LogDebug("[CH] Fan Mode 'Low' command invoked.");
            this.SetFanModeState("low", true);
        }
        [EntityCommand(Id="fanlowcmd")]
        public void FanLowTrigger()
        {
            LogDebug("[UI] Fan Mode 'Low' command invoked.");
            this.SetFanModeState("low", true);
        }
        
        [EntityProperty(Id="fanmediumlowenable")]
        [EntityPropertyMetadata(ExtensionUiProperty = true)]
        public bool FanMediumLowEnabled { get; private set; } = false;
        [EntityProperty(Id="isfanmediumlow")]
        [EntityPropertyMetadata(ExtensionUiProperty = true)]
        bool IsFanMediumLow { get; set; }

        [EntityCommand(Id = "extension:fanmediumlowcmd", FriendlyName = "Fan Medium-Low")]
        [EntityCommandMetadata(Programmable = true)]
        public void ExtensionFanMediumLow()
        {
            LogDebug("[CH] Fan Mode 'Medium-Low' command invoked.");
            this.SetFanModeState("medium-low", true);
        }
        [EntityCommand(Id="fanmediumlowcmd")]
        public void FanMediumLowTrigger()
        {
            LogDebug("[UI] Fan Mode 'Medium-Low' command invoked.");
            this.SetFanModeState("medium-low", true);
        }
        
        [EntityProperty(Id="fanmediumenable")]
        [EntityPropertyMetadata(ExtensionUiProperty = true)]
        public bool FanMediumEnabled { get; private set; } = false;
        [EntityProperty(Id="isfanmedium")]
        [EntityPropertyMetadata(ExtensionUiProperty = true)]
        bool IsFanMedium { get; set; }

        [EntityCommand(Id = "extension:fanmediumcmd", FriendlyName = "Fan Medium")]
        [EntityCommandMetadata(Programmable = true)]
        public void ExtensionFanMedium()
        {
            LogDebug("[CH] Fan Mode 'Medium' command invoked.");
            this.SetFanModeState("medium", true);
        }
        [EntityCommand(Id="fanmediumcmd")]
        public void FanMediumTrigger()
        {
            LogDebug("[UI] Fan Mode 'Medium' command invoked.");
            this.SetFanModeState("medium", true);
        }
        
        [EntityProperty(Id="fanmediumhighenable")]
        [EntityPropertyMetadata(ExtensionUiProperty = true)]
        public bool FanMediumHighEnabled { get; private set; } = false;
        [EntityProperty(Id="isfanmediumhigh")]
        [EntityPropertyMetadata(ExtensionUiProperty = true)]
        bool IsFanMediumHigh { get; set; }

        [EntityCommand(Id = "extension:fanmediumhighcmd", FriendlyName = "Fan Medium-High")]
        [EntityCommandMetadata(Programmable = true)]
        public void ExtensionFanMediumHigh()
        {
            LogDebug("[CH] Fan Mode 'Medium-High' command invoked.");
            this.SetFanModeState("medium-high", true);
        }
        [EntityCommand(Id="fanmediumhighcmd")]
        public void FanMediumHighTrigger()
        {
            LogDebug("[UI] Fan Mode 'Medium-High' command invoked.");
            this.SetFanModeState("medium-high", true);
        }

        
        [EntityProperty(Id="fanhighenable")]
        [EntityPropertyMetadata(ExtensionUiProperty = true)]
        public bool FanHighEnabled { get; private set; } = false;
        [EntityProperty(Id="isfanhigh")]
        [EntityPropertyMetadata(ExtensionUiProperty = true)]
        bool IsFanHigh { get; set; }

        [EntityCommand(Id = "extension:fanhighcmd", FriendlyName = "Fan High")]
        [EntityCommandMetadata(Programmable = true)]
        public void ExtensionFanHigh()
        {
            LogDebug("[CH] Fan Mode 'High' command invoked.");
            this.SetFanModeState("high", true);
        }
        [EntityCommand(Id="fanhighcmd")]
        public void FanHighTrigger()
        {
            LogDebug("[UI] Fan Mode 'High' command invoked.");
            this.SetFanModeState("high", true);
        }
        
        [EntityProperty(Id="fanautoenable")]
        [EntityPropertyMetadata(ExtensionUiProperty = true)]
        public bool FanAutoEnabled { get; private set; } = false;
        [EntityProperty(Id="isfanauto")]
        [EntityPropertyMetadata(ExtensionUiProperty = true)]
        bool IsFanAuto { get; set; }

        [EntityCommand(Id = "extension:fanautocmd", FriendlyName = "Fan Auto")]
        [EntityCommandMetadata(Programmable = true)]
        public void ExtensionFanAuto()
        {
            LogDebug("[CH] Fan Mode 'Auto' command invoked.");
            this.SetFanModeState("auto", true);
        }
        [EntityCommand(Id="fanautocmd")]
        public void FanAutoTrigger()
        {
            LogDebug("[UI] Fan Mode 'Auto' command invoked.");
            this.SetFanModeState("auto", true);
        }

        /// <summary>
        /// Result codes returned by SetSetpointHeat and SetSetpointCool; this class never produces
        /// Uninitialized.
        /// </summary>
        [EntityDataType(Id = "extension:OperationResultCode")]
        public enum OperationResultCode
        {
            Uninitialized,
            Success,
            Error,
        }
        /// <summary>
        /// Immutable result holding a code and a message. Since neither property can change, the
        /// shared Success instance can be returned repeatedly.
        /// </summary>
        [EntityDataType(Id = "extension:OperationResult")]
        public class ExtensionOperationResult
        {
            public ExtensionOperationResult(OperationResultCode resultCode, string userMessage)
            {
                this.ResultCode = resultCode;
                this.UserMessage = userMessage;
            }

            [EntityProperty]
            public OperationResultCode ResultCode { get; }

            [EntityProperty]
            public string UserMessage { get; }

            public static readonly ExtensionOperationResult Success = new ExtensionOperationResult(
                OperationResultCode.Success,
                "Operation completed successfully.");
        }
        
        /// <summary>
        /// Event instance type used for every custom mode and fan event registered by
        /// RegisterEvents.
        /// </summary>
        public class CustomEventInstance : EventInstance
        {
            public CustomEventInstance(DriverEntityEventDefinition definition, DriverEntityEventMetadata metadata)
                : base(definition, metadata)
            {
            }

            /// <summary>
            /// Ignores the handler and returns an empty action, so a subscription made through this
            /// instance receives no events and unsubscribing does nothing.
            /// </summary>
            public override Action Subscribe(object instance, Action<DriverEntityEvent> eventHandler, EntityTypeLookup typeLookup)
            {
                return () => { };
            }
        }
    }
}
