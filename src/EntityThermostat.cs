/*
 * Implements a thermostat entity whose setpoints, current temperature, primary mode (off, auto,
 * heat, cool) and HVAC preset state are exposed as attributed entity properties. Each change is
 * pushed to the UI with an explicit NotifyPropertyChanged call. Instances live in a static
 * dictionary keyed by controller id, and most public update methods look the target device up
 * there by id. Mode requests from commands are stored in PendingHVACMode and debounced by a
 * one-shot 600 ms timer whose callback calls UpdateSystem. UpdateSystem resets every mode flag,
 * applies the chosen mode, raises the matching entity event and sends changed modes through
 * DeviceTransport.
 */
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;
using Crestron.DeviceDrivers.SDK.EntityModel.Attributes;
using Crestron.DeviceDrivers.SDK.EntityModel.Logging;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace VELLERA
{
    /// <summary>
    /// Every property write in this class is followed by its own NotifyPropertyChanged call, which
    /// uses the property's string id. Those strings must match the Id values in the attributes, or
    /// the UI receives updates for a property it does not know.
    /// </summary>
    public class EntityThermostat : Crestron.DeviceDrivers.SDK.EntityModel.ReflectedAttributeDriverEntity
    {
        // static 
        private static readonly ConcurrentDictionary<string, EntityThermostat> Devices = new ConcurrentDictionary<string, EntityThermostat>();

        #region Driver Logger
        // driver logger
        private readonly IDriverLogger _driverLogger;
        /// <summary>
        /// Component logger handed to the UI definition property and to both extension command
        /// executors that the constructor creates.
        /// </summary>
        private readonly IComponentLogger _componentLogger;
        /// <summary>
        /// One-shot debounce timer. It is null while idle, created or restarted by RateLimitTimer,
        /// and disposed and set back to null by its own callback and by Dispose.
        /// </summary>
        private Timer _RateLimitTimer;
        /// <summary>
        /// Debounce window in milliseconds. Each new request restarts the wait. For example, a heat
        /// request at t=0 followed by a cool request at t=400 produces a single
        /// UpdateSystem("cool") at about t=1000.
        /// </summary>
        private const int RateLimitDelay = 600;
        /// <summary>
        /// Volatile because the timer callback and delayed tasks read it on other threads without
        /// taking _lifecycleLock.
        /// </summary>
        private volatile bool _disposed;
        /// <summary>
        /// Guards _disposed, _disposeCts and the timer reference during Dispose, and the token
        /// capture and recheck in SafeDelayAsync.
        /// </summary>
        private readonly object _lifecycleLock = new object();
        /// <summary>
        /// Cancelled in Dispose so that pending SafeDelayAsync waits end early. It is set to null
        /// afterwards, and that null is one of the teardown signals SafeDelayAsync checks.
        /// </summary>
        private CancellationTokenSource _disposeCts = new CancellationTokenSource();
        /// <summary>
        /// Passed to every Settings lookup and every DeviceTransport.HandleCommand call, together
        /// with the controller id.
        /// </summary>
        private string DriverId { get; set; } = string.Empty;

        /// <summary>
        /// The event fields are null while the matching entity event is not registered.
        /// RegisterEvents and UnregisterEvent write them through ref, so a non-null field means the
        /// event has been added to the entity.
        /// </summary>
        private CustomEventInstance OffEvent;
        private CustomEventInstance AutoEvent;
        private CustomEventInstance HeatEvent;
        private CustomEventInstance CoolEvent;
        private CustomEventInstance HVACAutoEvent;
        private CustomEventInstance HVACComfortEvent;
        private CustomEventInstance HVACStandbyEvent;
        private CustomEventInstance HVACEconomyEvent;
        private CustomEventInstance HVACProtectionEvent;
        /// <summary>
        /// Set true only after UpdateSystem has applied an HVAC preset, and reset to false at the
        /// start of every UpdateSystem call. It stops the final block of UpdateSystem from pushing
        /// primary-mode flags that ReadyHVAC has already pushed.
        /// </summary>
        private bool HvacModeOnly;
        /// <summary>
        /// Holds "none" until a primary mode has been applied, then "Off", "Auto", "Heating" or
        /// "Cooling" in capitalised form. These differ in case from the lowercase strings used in
        /// PendingHVACMode and SendMode. Presets do not change it, so ReadyHVAC can restore the
        /// base mode from it.
        /// </summary>
        private string LastHVACMode = "none";

        /// <summary>
        /// Static helper that tags every message with the component name "E.Thermostat", so it can
        /// be used from static and instance members alike.
        /// </summary>
        private static void LogDebug(string message) => MyLogger.LogDebug("E.Thermostat", message);
        #endregion

        #region UIXML
        /// <summary>
        /// Holds the UI XML for the tile. The constructor sets it from the base XML with visibility
        /// applied, and RefreshTileVisibilityDefinition rewrites it when a visibility setting
        /// changes.
        /// </summary>
        [Crestron.DeviceDrivers.SDK.EntityModel.Attributes.EntityPropertyAttribute(Id = "extension:uiDefinition")]
        public string ExtensionUiDefinition { get; set; }
        #endregion

        #region c-ctor
        /// <summary>
        /// 
        /// Thermostat events
        /// 
        /// </summary>

        private void TriggerExtensionUiDefinitionChangedEvent()
            => this.NotifyPropertyChanged("extension:uiDefinition", new DriverEntityValue(this.ExtensionUiDefinition));

        /// <summary>
        /// Any entry already registered under the same id is disposed before the new instance takes
        /// the slot, which leaves one entry per id.
        /// </summary>
        public static void RegisterDevice(string deviceId, EntityThermostat device)
        {
            if (Devices.TryGetValue(deviceId, out var existing)) existing.Dispose();
            Devices[deviceId] = device;
        }

        /// <summary>
        /// Returns null for an unknown id, and every caller in this class checks for null before
        /// use.
        /// </summary>
        public static EntityThermostat GetDevice(string deviceId)
            => Devices.TryGetValue(deviceId, out var device) ? device : null;

        /// <summary>
        /// Removes whatever instance is stored under the id. Unlike the call in Dispose, it does
        /// not compare the entry with a given instance.
        /// </summary>
        public static bool RemoveDevice(string deviceId) => Devices.TryRemove(deviceId, out _);
        /// <summary>
        /// ToList copies the values at the moment of the call, so later registrations or removals
        /// do not change the returned collection.
        /// </summary>
        public static IReadOnlyCollection<EntityThermostat> GetAllDevices() => Devices.Values.ToList().AsReadOnly();

        /// <summary>
        /// Teardown runs once. The _disposed flag is set under the lock, the cancellation source
        /// and timer are torn down inside the lock, and the registry removal and base.Dispose run
        /// after the lock is released.
        /// </summary>
        public override void Dispose()
        {
            lock (_lifecycleLock)
            {
                // A second call returns here, so the registry is not touched twice and
                // base.Dispose runs once.
                if (_disposed) return;
                _disposed = true;

                // Cancel comes before Dispose so that an awaiting SafeDelayAsync receives
                // TaskCanceledException and exits. Each step swallows its own exception so the
                // remaining teardown still runs.
                try { _disposeCts.Cancel(); } catch { }
                try { _disposeCts.Dispose(); } catch { }
                // SafeDelayAsync checks this null as one of its signals that teardown has
                // happened.
                _disposeCts = null;

                try { _RateLimitTimer?.Dispose(); } catch { }
                _RateLimitTimer = null;
            }

            // Called with this instance as the owner argument, outside the lock.
            RuntimeDeviceRegistry.RemoveIfOwned(Devices, this.ControllerId, this);

            LogDebug($"[DISPOSE] EntityThermostat for {this.ControllerId}");
            base.Dispose();
        }

        /// <summary>
        /// Raises a DriverEntityEvent by name. UpdateSystem passes names such as "HeatEvent" or
        /// "HvacAutoEvent", which are the same names RegisterEvents adds.
        /// </summary>
        private void FireEvent(string EventName)
        {
            LogDebug($"[EVENTS] {EventName} Evoking");
            this.RaiseEntityEvent(new DriverEntityEvent(EventName));
        }

        /// <summary>
        /// Maps an event name to its localization key and returns null for any other name. The
        /// names use "Hvac" casing, matching the strings passed by SetTileHVACMODESVisibility
        /// rather than the field names.
        /// </summary>
        private static string GetEventLocalizationKey(string eventName)
        {
            switch (eventName)
            {
                case "OffEvent": return "eventThermostatOff";
                case "AutoEvent": return "eventThermostatAuto";
                case "HeatEvent": return "eventThermostatHeat";
                case "CoolEvent": return "eventThermostatCool";
                case "HvacAutoEvent": return "eventHvacAuto";
                case "HvacComfortEvent": return "eventHvacComfort";
                case "HvacStandbyEvent": return "eventHvacStandby";
                case "HvacEconomyEvent": return "eventHvacEconomy";
                case "HvacProtectionEvent": return "eventHvacProtection";
                default: return null;
            }
        }

        /// <summary>
        /// Does nothing if the ref field already holds an instance. Otherwise it builds an event
        /// definition with no properties, a localized display name and metadata (true, empty list),
        /// stores the instance in the caller's field and adds it to the entity under eventName.
        /// </summary>
        private void RegisterEvents(string eventName, string eventDisplayName, ref CustomEventInstance eventInstance)
        {
            if (eventInstance != null)
            {
                LogDebug($"[EVENTS] {eventName} already registered, skipping re-registration.");
                return;
            }

            // Clears any type reference stored under this name before the event is added again.
            RemoveTypeReference(eventName);

            var properties = new Dictionary<string, DriverEntityPropertyDefinition>();
            var definition = new DriverEntityEventDefinition(
                properties,
                new DriverEntityLocalizedString(eventDisplayName, GetEventLocalizationKey(eventName)));

            var metadata = new DriverEntityEventMetadata(true, new List<string>());

            eventInstance = new CustomEventInstance(definition, metadata);
            base.AddEvent(this, eventName, eventInstance);
            LogDebug($"[EVENTS] {eventName} registered successfully.");
        }

        /// <summary>
        /// A null field means the event is not registered, so nothing happens. Otherwise the event
        /// and its type reference are removed and the field is nulled, so a later RegisterEvents
        /// builds a new instance.
        /// </summary>
        private void UnregisterEvent(string eventName, ref CustomEventInstance eventInstance)
        {
            if (eventInstance != null)
            {
                base.RemoveEvent(eventName);
                base.RemoveTypeReference(eventName);
                eventInstance = null;
                LogDebug($"[EVENTS] {eventName} fully removed and type reference cleared.");
            }
        }

        /// <summary>
        /// Acts only when the enabled flag actually changes. It pushes the matching "...Enabled"
        /// property and then registers or unregisters the event. The caller stores the new flag
        /// afterwards, so currentValue must be read before that assignment.
        /// </summary>
        private void UpdateMode(EntityThermostat device, string eventName, string eventDisplayName, bool currentValue, bool newValue, ref CustomEventInstance eventInstance)
        {
            if (currentValue != newValue)
            {
                // The property id is derived from the event name. For example, "HeatEvent" becomes
                // "HeatEnabled", which is the Id of the HeatEnabled property.
                device.NotifyPropertyChanged(eventName.Replace("Event", "Enabled"), new DriverEntityValue(newValue));

                if (newValue)
                {
                    RegisterEvents(eventName, eventDisplayName, ref eventInstance);
                }
                else
                {
                    UnregisterEvent(eventName, ref eventInstance);
                }
            }
        }

        /// <summary>
        /// Any exception from RemoveCommand is logged and swallowed. This lets callers remove the
        /// same command on repeated updates without failing.
        /// </summary>
        private void TryRemoveCommand(BaseDriverEntity device, string commandId)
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

        #endregion
        #region ExtensionOperationResultDataType

        /// <summary>
        /// Result type returned by the setSetpointHeat and setSetpointCool commands. Both
        /// properties are read-only after construction, and Success is one shared instance.
        /// </summary>
        [EntityDataType(Id = "extension:OperationResult")]
        public class ExtensionOperationResult
        {
            public ExtensionOperationResult(OperationResultCode resultCode, string userMessage)
            {
                this.ResultCode = resultCode;
                this.UserMessage = userMessage;
            }

            public static readonly ExtensionOperationResult Success = new ExtensionOperationResult(OperationResultCode.Success, "Operation completed successfully.");

            [EntityProperty]
            public OperationResultCode ResultCode { get; }

            [EntityProperty]
            public string UserMessage { get; }
        }

        /// <summary>
        /// Subscribe stores nothing and returns a no-op unsubscribe action. This class raises its
        /// events through RaiseEntityEvent in FireEvent instead.
        /// </summary>
        public class CustomEventInstance : EventInstance
        {
            public CustomEventInstance(DriverEntityEventDefinition definition, DriverEntityEventMetadata metadata)
                : base(definition, metadata)
            {
            }

            public override Action Subscribe(object instance, Action<DriverEntityEvent> eventHandler, EntityTypeLookup typeLookup)
            {
                return () => { /* No additional cleanup needed */ };
            }
        }

        /// <summary>
        /// Uninitialized is the first member, so it is the default value of an unset
        /// OperationResultCode.
        /// </summary>
        [EntityDataType(Id = "extension:OperationResultCode")]
        public enum OperationResultCode
        {
            Uninitialized,
            Success,
            Error
        }
        #endregion
        #region Driver Online
        /// <summary>
        /// Driver Online
        /// </summary>
        [EntityProperty(Id = "onlineIndicator:isOnline")]
        public bool OnlineIndicatorIsOnline { get; set; } = false;

        private void TriggerOnlineIndicatorIsOnlineChangedEvent()
            => this.NotifyPropertyChanged("onlineIndicator:isOnline", new DriverEntityValue(this.OnlineIndicatorIsOnline));

        /// <summary>
        /// Looks the device up by controllerId, so it can update another registered instance than
        /// this one. An unknown id is ignored.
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
        #endregion

        #region Setpoint Range
        /// <summary>
        /// Setpoint Range
        /// </summary>
        [EntityProperty(Id = "setpointHeatRange"), EntityPropertyMetadata(ExtensionUiProperty = true)]
        public DriverEntityValueRange SetpointHeatRange { get; set; } =
                            new DriverEntityValueRange(16d, 36d, 0.5);

        /// <summary>
        /// All three ranges default to 16 to 36 in 0.5 steps, the same values as the Default
        /// constants below.
        /// </summary>
        [EntityProperty(Id = "setpointCoolRange"), EntityPropertyMetadata(ExtensionUiProperty = true)]
        public DriverEntityValueRange SetpointCoolRange { get; set; } =
                    new DriverEntityValueRange(16d, 36d, 0.5);

        [EntityProperty(Id = "setpointAutoRange"), EntityPropertyMetadata(ExtensionUiProperty = true)]
        public DriverEntityValueRange SetpointAutoRange { get; set; } =
                    new DriverEntityValueRange(16d, 36d, 0.5);

        /// <summary>
        /// Fallback values used when a range property or one of its bounds is null.
        /// </summary>
        private const double DefaultMinSetpoint = 16d;
        private const double DefaultMaxSetpoint = 36d;
        private const double DefaultSetpointStep = 0.5;

        /// <summary>
        /// Validates and applies a new heat or cool range, then keeps the current setpoint inside
        /// it. For example, with SetpointHeat 30 and a new heat range of 16 to 28, SetpointHeat
        /// becomes 28 and the range, setpoint and units are pushed in that order. Failures are
        /// logged, not thrown.
        /// </summary>
        private void ApplySetpointRange(string deviceId, string mode, double min, double max)
        {
            try
            {
                var device = GetDevice(deviceId);
                if (device == null)
                {
                    LogDebug($"[ERROR][RANGE][{mode}] Device null: {deviceId}");
                    return;
                }

                // Rounding happens before the comparison. For example, min 20.04 and max 20.0 both
                // become 20.0, so the request is rejected as an empty range.
                min = Math.Round(min, 1);
                max = Math.Round(max, 1);

                // An equal or inverted range leaves every limit and setpoint unchanged.
                if (min >= max)
                {
                    LogDebug($"[ERROR][RANGE][{mode}] Invalid range Min:{min}, Max:{max}");
                    return;
                }

                // Only Heat and Cool are handled (case-insensitive), so setpointAutoRange is never
                // adjusted here.
                bool isHeat = mode.Equals("Heat", StringComparison.OrdinalIgnoreCase);
                bool isCool = mode.Equals("Cool", StringComparison.OrdinalIgnoreCase);
                if (!isHeat && !isCool)
                {
                    LogDebug($"[ERROR][RANGE] Unsupported mode: {mode}");
                    return;
                }

                string rangeProperty = isHeat ? "setpointHeatRange" : "setpointCoolRange";
                string setpointProperty = isHeat ? "setpointHeat" : "setpointCool";

                // The step is always DefaultSetpointStep, whatever step the old range had.
                var newRange = new DriverEntityValueRange(min, max, DefaultSetpointStep);

                double oldSetpoint = isHeat ? device.SetpointHeat : device.SetpointCool;
                // Clamps the old setpoint into the new bounds. For example, with range 18 to 25,
                // an old value of 15 gives 18 and 22.04 gives 22.0.
                double currentSetpoint = Math.Round(Math.Max(min, Math.Min(max, oldSetpoint)), 1);

                // MinHeatSetPoint and MaxHeatSetPoint are what UpdateDeviceSetpoint and
                // LoadCachedSetpointForMode clamp against, so they are updated together with the
                // published range.
                if (isHeat)
                {
                    device.MinHeatSetPoint = min;
                    device.MaxHeatSetPoint = max;
                    device.SetpointHeatRange = newRange;
                    device.SetpointHeat = currentSetpoint;
                }
                else
                {
                    device.MinCoolSetPoint = min;
                    device.MaxCoolSetPoint = max;
                    device.SetpointCoolRange = newRange;
                    device.SetpointCool = currentSetpoint;
                }

                // Force UI gauge update
                device.NotifyPropertyChanged(rangeProperty, new DriverEntityValue(newRange));
                // Sent after the range notification, so the pushed setpoint already lies inside
                // the range the UI has just received.
                device.NotifyPropertyChanged(setpointProperty, new DriverEntityValue(currentSetpoint));
                // The units are re-sent unchanged together with the range and setpoint.
                device.NotifyPropertyChanged("temperatureUnits", new DriverEntityValue(device.TemperatureUnits));

                LogDebug($"[RANGE][{deviceId}][{mode.ToUpper()}] Applied " +
                         $"Min:{min}, Max:{max}, Step:{DefaultSetpointStep}, " +
                         $"Old:{oldSetpoint}, Current:{currentSetpoint}, " +
                         $"RangeProperty:{rangeProperty}");
            }
            catch (Exception ex)
            {
                // Any exception ends the update with a log entry. Fields assigned before the
                // failure keep their new values.
                LogDebug($"[ERROR][RANGE][{mode}] {ex.Message} | {ex.StackTrace}");
            }
        }

        /// <summary>
        /// Replaces only the minimum and keeps the current cool maximum. If the range or its
        /// Maximum is null, 36 is used. Validation and clamping happen in ApplySetpointRange, which
        /// looks the device up again.
        /// </summary>
        public void UpdateDeviceMinCoolSetPoint(string deviceId, double newValue)
        {
            var device = GetDevice(deviceId);
            if (device == null) return;

            var currentRange = device.SetpointCoolRange ?? new DriverEntityValueRange(DefaultMinSetpoint, DefaultMaxSetpoint, DefaultSetpointStep);
            ApplySetpointRange(deviceId, "Cool", newValue, currentRange.Maximum ?? DefaultMaxSetpoint);
        }

        /// <summary>
        /// Replaces only the maximum and keeps the current cool minimum, with 16 as the fallback. A
        /// value at or below the minimum is rejected by ApplySetpointRange.
        /// </summary>
        public void UpdateDeviceMaxCoolSetPoint(string deviceId, double newValue)
        {
            var device = GetDevice(deviceId);
            if (device == null) return;

            var currentRange = device.SetpointCoolRange ?? new DriverEntityValueRange(DefaultMinSetpoint, DefaultMaxSetpoint, DefaultSetpointStep);
            ApplySetpointRange(deviceId, "Cool", currentRange.Minimum ?? DefaultMinSetpoint, newValue);
        }

        /// <summary>
        /// Heat counterpart of UpdateDeviceMinCoolSetPoint. The heat maximum is kept and 36 is used
        /// if it is missing.
        /// </summary>
        public void UpdateDeviceMinHeatSetPoint(string deviceId, double newValue)
        {
            var device = GetDevice(deviceId);
            if (device == null) return;

            var currentRange = device.SetpointHeatRange ?? new DriverEntityValueRange(DefaultMinSetpoint, DefaultMaxSetpoint, DefaultSetpointStep);
            ApplySetpointRange(deviceId, "Heat", newValue, currentRange.Maximum ?? DefaultMaxSetpoint);
        }

        /// <summary>
        /// Heat counterpart of UpdateDeviceMaxCoolSetPoint. The heat minimum is kept and 16 is used
        /// if it is missing.
        /// </summary>
        public void UpdateDeviceMaxHeatSetPoint(string deviceId, double newValue)
        {
            var device = GetDevice(deviceId);
            if (device == null) return;

            var currentRange = device.SetpointHeatRange ?? new DriverEntityValueRange(DefaultMinSetpoint, DefaultMaxSetpoint, DefaultSetpointStep);
            ApplySetpointRange(deviceId, "Heat", currentRange.Minimum ?? DefaultMinSetpoint, newValue);
        }
        #endregion

        #region New Instance
        /// <summary>
        /// Setup order is: visibility settings, UI XML, loggers, the UI definition property, the
        /// two extension command executors, registry entry, and then the initial pushes. Any
        /// exception is logged with the driver id and rethrown, so a failed instance is not kept.
        /// </summary>
        public EntityThermostat(string controllerId, string driverId) : base(controllerId)
        {
            try
            {
                DriverId = driverId;
                // With no stored setting, the tile is shown in the room and hidden on the home
                // view, matching the property initialisers.
                VisibleInRoom = Settings.GetTileRoomVisibility(DriverId, controllerId) ?? true;
                VisibleInHome = Settings.GetTileHomeVisibility(DriverId, controllerId) ?? false;
                // Starts from the shared base thermostat XML and applies the two visibility flags
                // read just above.
                ExtensionUiDefinition =
                    SharedUiXmlManager.ApplyTileVisibility(
                        BaseXML.ThermostatXML,
                        VisibleInHome,
                        VisibleInRoom);
                // Create a logger
                this._driverLogger = new EntityLogger();
                this._componentLogger = this._driverLogger.GetComponentLogger("Entity", "EntityThermostat");

                // UiDefinitionProperty
                string uiXml =
                    SharedUiXmlManager.EnsureDeviceXmlCurrent(
                       "EntityThermostat",
                       controllerId,
                       this.ExtensionUiDefinition,
                       "EntityThermostat");

                // Built from the string returned by EnsureDeviceXmlCurrent, not directly from
                // ExtensionUiDefinition.
                UiDefinitionProperty uiProp =
                    new UiDefinitionProperty(
                        uiXml,
                        this._componentLogger);

                // Registered under the same id as the ExtensionUiDefinition attribute.
                this.AddProperty(uiProp, "extension:uiDefinition", uiProp);

                // Both executors receive GetCommand so they can resolve command ids on this
                // entity.
                var doCommandDescriptor = new ExtensionDoCommandExecutor(this.GetCommand, this._componentLogger);
                this.AddCommand(this, "extension:doCommand", doCommandDescriptor);

                var setPropertyDescriptor = new ExtensionSetPropertyValueExecutor(this.GetCommand, this._componentLogger);
                this.AddCommand(this, "extension:setPropertyValue", setPropertyDescriptor);

                // Registering replaces and disposes any earlier instance with the same controller
                // id. It comes before the pushes so that registry-based lookups already find this
                // instance.
                RegisterDevice(controllerId, this);

                // Pushes the initial UI definition and online state, which is false until
                // ChangeStatus runs.
                TriggerExtensionUiDefinitionChangedEvent();
                TriggerOnlineIndicatorIsOnlineChangedEvent();
            }
            catch (Exception ex)
            {
                LogDebug($"[ERROR] {DriverId} EntityThermostat in constructor: {ex.Message}");
                throw;
            }
        }

        /// <summary>
        /// Heat counts as active when HeatModeEnabled is true, when IsHeat is false (UpdateSystem
        /// marks the selected mode false), or when LastHVACMode is "Heating". Before any
        /// UpdateSystem, IsHeat and IsCool default to false, so both count as active. After
        /// UpdateSystem("cool"), heat is inactive.
        /// </summary>
        private bool IsModeActiveForSetpoint(string mode)
        {
            bool isHeat = mode.Equals("Heat", StringComparison.OrdinalIgnoreCase);
            bool isCool = mode.Equals("Cool", StringComparison.OrdinalIgnoreCase);

            if (isHeat)
            {
                return (HeatModeEnabled || !IsHeat) || LastHVACMode == "Heating";
            }

            if (isCool)
            {
                return (CoolModeEnabled || !IsCool) || LastHVACMode == "Cooling";
            }

            // Any mode other than Heat or Cool is never active for setpoints.
            return false;
        }

        #region Set Heat Setpoint
        /// <summary>
        /// Parses the string, rounds it to one decimal and forwards it with sendToDevice true, but
        /// only if heat is active. For example, "21.25" rounds to 21.2 (round half to even).
        /// Parsing uses double.TryParse without a culture, so the current culture's decimal
        /// separator applies.
        /// </summary>
        [EntityCommand("setSetpointHeat", FriendlyName = "Set Heat Setpoint")]
        #region Commands-Metadata
        [EntityCommandMetadata(Programmable = true)]
        public ExtensionOperationResult SetSetpointHeat(string value)
        {
            try
            {
                // A null, empty or whitespace value returns an Error result before any parsing.
                if (string.IsNullOrWhiteSpace(value))
                {
                    LogDebug("[ERROR] setSetpointHeat received empty value.");
                    return new ExtensionOperationResult(OperationResultCode.Error, "Heat setpoint value is empty.");
                }

                if (!double.TryParse(value, out double newValue))
                {
                    LogDebug($"[ERROR] setSetpointHeat invalid value: {value}");
                    return new ExtensionOperationResult(OperationResultCode.Error, "Invalid heat setpoint value: " + value);
                }

                // Rounding here means logs and the inactive branch report the same value
                // UpdateDeviceSetpoint will use.
                newValue = Math.Round(newValue, 1);

                if (!IsModeActiveForSetpoint("Heat"))
                {
                    LogDebug(
                        $"[IGNORE][SET_PROPERTY][{ControllerId}] setSetpointHeat value={newValue} ignored because Heat is not active. " +
                        $"CoolModeEnabled={CoolModeEnabled}, HeatModeEnabled={HeatModeEnabled}, IsCool={IsCool}, IsHeat={IsHeat}, LastHVACMode={LastHVACMode}");

                    // An ignored request still returns Success, so the caller cannot tell it apart
                    // from an applied one.
                    return ExtensionOperationResult.Success;
                }

                LogDebug($"[CH][SET_PROPERTY][{base.ControllerId}] setSetpointHeat value={newValue}");
                // Goes through the registry lookup by this instance's ControllerId. Clamping and
                // the device send happen there.
                this.UpdateDeviceSetpoint(base.ControllerId, newValue, "Heat");
                return ExtensionOperationResult.Success;
            }
            catch (Exception ex)
            {
                // Any exception becomes an Error result carrying the exception message, instead of
                // propagating.
                LogDebug($"[ERROR] setSetpointHeat failed: {ex.Message}");
                return new ExtensionOperationResult(OperationResultCode.Error, "Failed to set heat setpoint: " + ex.Message);
            }
        }
        #endregion
        #endregion

        #region Set Cool Setpoint
        /// <summary>
        /// Cool counterpart of SetSetpointHeat, with the same checks, rounding and ignore rule,
        /// based on cool state.
        /// </summary>
        [EntityCommand("setSetpointCool", FriendlyName = "Set Cool Setpoint")]
        #region Commands-Metadata
        [EntityCommandMetadata(Programmable = true)]
        public ExtensionOperationResult SetSetpointCool(string value)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(value))
                {
                    LogDebug("[ERROR] setSetpointCool received empty value.");
                    return new ExtensionOperationResult(OperationResultCode.Error, "Cool setpoint value is empty.");
                }

                if (!double.TryParse(value, out double newValue))
                {
                    LogDebug($"[ERROR] setSetpointCool invalid value: {value}");
                    return new ExtensionOperationResult(OperationResultCode.Error, "Invalid cool setpoint value: " + value);
                }

                newValue = Math.Round(newValue, 1);

                // Cool is skipped when CoolModeEnabled is false, IsCool is true and LastHVACMode
                // is not "Cooling".
                if (!IsModeActiveForSetpoint("Cool"))
                {
                    LogDebug(
                        $"[IGNORE][SET_PROPERTY][{ControllerId}] setSetpointCool value={newValue} ignored because Cool is not active. " +
                        $"CoolModeEnabled={CoolModeEnabled}, HeatModeEnabled={HeatModeEnabled}, IsCool={IsCool}, IsHeat={IsHeat}, LastHVACMode={LastHVACMode}");

                    return ExtensionOperationResult.Success;
                }

                LogDebug($"[CH][SET_PROPERTY][{base.ControllerId}] setSetpointCool value={newValue}");
                this.UpdateDeviceSetpoint(base.ControllerId, newValue, "Cool");
                return ExtensionOperationResult.Success;
            }
            catch (Exception ex)
            {
                LogDebug($"[ERROR] setSetpointCool failed: {ex.Message}");
                return new ExtensionOperationResult(OperationResultCode.Error, "Failed to set cool setpoint: " + ex.Message);
            }
        }
        #endregion
        #endregion

        #region Update Setpoint
        /// <summary>
        /// Overload for UI and command callers. It always asks for the value to be sent to the
        /// device.
        /// </summary>
        public void UpdateDeviceSetpoint(string deviceId, double newValue, string mode) =>
        UpdateDeviceSetpoint(deviceId, newValue, mode, true);

        /// <summary>
        /// Clamps the rounded value to the mode's limits, then takes one of three paths. If the
        /// mode is disabled, nothing happens. If the value was clamped, the limit is applied and a
        /// label shown. If the value is unchanged, it is skipped. Otherwise the value is stored,
        /// optionally sent, and pushed. Any mode other than "Heat" is treated as cool.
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
            double minLimit = isHeat ? device.MinHeatSetPoint : device.MinCoolSetPoint;
            double maxLimit = isHeat ? device.MaxHeatSetPoint : device.MaxCoolSetPoint;
            double currentValue = isHeat ? device.SetpointHeat : device.SetpointCool;
            double incomingValue = isHeat ? device.IncomingHeatSetpoint : device.IncomingCoolSetpoint;

            bool modeEnabled = isHeat ? device.HeatEnabled : device.CoolEnabled;

            // These are the fixed instance numbers passed to DeviceTransport.HandleCommand, one
            // for heat and one for cool, with object type 513 for both.
            ushort instance = (ushort)(isHeat ? 16129 : 16130);
            const ushort objectType = 513;

            string entityId = isHeat ? "setpointHeat" : "setpointCool";

            double requestedValue = Math.Round(newValue, 1);
            // For example, limits 16 to 28 and a request of 30.04 give requestedValue 30.0 and
            // clampedValue 28.0, so wasClamped is true.
            double clampedValue = Math.Round(Math.Max(minLimit, Math.Min(maxLimit, requestedValue)), 1);
            bool wasClamped = requestedValue != clampedValue;

            // Checks the HeatEnabled or CoolEnabled capability, not HeatModeEnabled or
            // CoolModeEnabled, so a setpoint for a supported but not selected mode still gets
            // through.
            if (!modeEnabled)
            {
                LogDebug($"[NOTICE][SETPOINT][{deviceId}] {entityId} not enabled.");
                return;
            }

            if (wasClamped)
            {
                // The label reports the limit that was hit. For example, a request of 30 with max
                // 28 shows "Max: 28°C", and a request of 10 with min 16 shows "Min: 16°C".
                device.CurrentTemperatureLabel = requestedValue > maxLimit
                    ? $"Max: {maxLimit}°C"
                    : $"Min: {minLimit}°C";

                device.NotifyPropertyChanged("currentTemperatureLabel", new DriverEntityValue(device.CurrentTemperatureLabel));

                if (isHeat)
                {
                    device.SetpointHeat = clampedValue;
                }
                else
                {
                    device.SetpointCool = clampedValue;
                }

                device.NotifyPropertyChanged(entityId, new DriverEntityValue(clampedValue));

                LogDebug($"[CLAMP][SETPOINT][{deviceId}][{mode}] Requested:{requestedValue}, " +
                         $"Clamped:{clampedValue}, Min:{minLimit}, Max:{maxLimit}, " +
                         $"sendToDevice={sendToDevice}");

                // Important: only send back to the actual BACnet device when this came from UI.
                if (sendToDevice && incomingValue != clampedValue)
                {
                    // Sent only on the UI path, and only if the device's last reported value
                    // differs. This branch returns without the unchanged-value check below, so a
                    // clamped request is pushed again even when the setpoint already holds the
                    // limit.
                    DeviceTransport.HandleCommand(device.DriverId, deviceId, objectType, instance, clampedValue);
                }

                return;
            }

            // Exact comparison of rounded values. An unchanged setpoint is neither sent nor
            // pushed.
            if (currentValue == clampedValue)
            {
                LogDebug($"[NOTICE][SETPOINT][{deviceId}][{mode}] skipped. Value {clampedValue} already matches.");
                return;
            }

            if (isHeat)
            {
                device.SetpointHeat = clampedValue;
            }
            else
            {
                device.SetpointCool = clampedValue;
            }

            LogDebug($"[UPDATE][SETPOINT][{deviceId}] {entityId} updated to: {clampedValue}, sendToDevice={sendToDevice}");

            // Important: BACnet/device-originated values must NOT be echoed back to the device.
            if (sendToDevice && incomingValue != clampedValue)
            {
                // Skipped when the device already reported this value. For example, with
                // IncomingHeatSetpoint 22.0, a UI request for 22.0 while SetpointHeat is 21 is
                // stored and pushed but not sent.
                DeviceTransport.HandleCommand(device.DriverId, deviceId, objectType, instance, clampedValue);
            }

            // Pushed after the optional device send, on both the UI path and the device path.
            device.NotifyPropertyChanged(entityId, new DriverEntityValue(clampedValue));
        }
        /// <summary>
        /// Last setpoint the device reported, rounded to one decimal. It stays 0 until the first
        /// report. Since 0 lies outside the default 16 to 36 limits, LoadCachedSetpointForMode
        /// ignores it.
        /// </summary>
        public double IncomingHeatSetpoint { get; set; }
        public double IncomingCoolSetpoint { get; set; }

        /// <summary>
        /// Caches the reported value first, then applies it to the UI with sendToDevice false, but
        /// only if that mode is active. A mode string other than Heat or Cool is neither cached nor
        /// applied.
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

            // Cache the latest real BACnet/device setpoint.
            // This must happen even if the mode is not currently visible.
            if (isHeat)
            {
                device.IncomingHeatSetpoint = incomingSetpoint;
            }
            else if (isCool)
            {
                device.IncomingCoolSetpoint = incomingSetpoint;
            }

            // Do not push hidden modes into the visible UI.
            // The cached value is loaded later by UpdateSystem when the user switches to that mode.
            bool heatIsActive = device.HeatModeEnabled || !device.IsHeat || device.LastHVACMode == "Heating";
            // Same test as IsModeActiveForSetpoint, but evaluated on the looked-up device instead
            // of this instance.
            bool coolIsActive = device.CoolModeEnabled || !device.IsCool || device.LastHVACMode == "Cooling";

            bool modeIsActiveForUi =
                (isHeat && heatIsActive) ||
                (isCool && coolIsActive);

            // The cached value stays available and is applied by LoadCachedSetpointForMode when
            // UpdateSystem or ReadyHVAC switches to this mode.
            if (!modeIsActiveForUi)
            {
                LogDebug(
                    $"[IGNORE][INCOMING_SETPOINT][{deviceId}][{mode}] value={incomingSetpoint} ignored for UI because mode is not active. " +
                    $"CoolModeEnabled={device.CoolModeEnabled}, HeatModeEnabled={device.HeatModeEnabled}, " +
                    $"IsCool={device.IsCool}, IsHeat={device.IsHeat}, LastHVACMode={device.LastHVACMode}");

                return;
            }

            // Passing false keeps a device-reported value from being sent back to the device.
            UpdateDeviceSetpoint(deviceId, incomingSetpoint, mode, false);
        }

        /// <summary>
        /// For each mode in the order off, auto, heat, cool: UpdateMode compares the old and new
        /// flag and registers or unregisters the event, the flag is stored, and the command is
        /// removed if the mode is disabled. Then the definition change is raised once, and a
        /// startup fallback may pick a mode.
        /// </summary>
        public void UpdateSupportedSystem(string deviceId,
                                  bool offEnabled,
                                  bool autoEnabled,
                                  bool heatEnabled,
                                  bool coolEnabled)
        {
            var device = GetDevice(deviceId);
            if (device == null) return;

            // OFF
            bool oldOff = device.OffEnabled;
            // The old flag is captured before UpdateMode and the new one stored after it, because
            // UpdateMode acts only when the two differ.
            device.UpdateMode(device, "OffEvent", "Off Event", oldOff, offEnabled, ref device.OffEvent);
            device.OffEnabled = offEnabled;
            // Commands are removed only when a mode is disabled. TryRemoveCommand swallows the
            // error if the command is already gone.
            if (!device.OffEnabled) TryRemoveCommand(device, "extension:off");

            // AUTO
            bool oldAuto = device.AutoEnabled;
            device.UpdateMode(device, "AutoEvent", "Auto Event", oldAuto, autoEnabled, ref device.AutoEvent);
            device.AutoEnabled = autoEnabled;
            if (!device.AutoEnabled) TryRemoveCommand(device, "extension:auto");

            // HEAT
            bool oldHeat = device.HeatEnabled;
            device.UpdateMode(device, "HeatEvent", "Heat Event", oldHeat, heatEnabled, ref device.HeatEvent);
            device.HeatEnabled = heatEnabled;
            if (!device.HeatEnabled) TryRemoveCommand(device, "extension:heat");

            // COOL
            bool oldCool = device.CoolEnabled;
            device.UpdateMode(device, "CoolEvent", "Cool Event", oldCool, coolEnabled, ref device.CoolEvent);
            device.CoolEnabled = coolEnabled;
            if (!device.CoolEnabled) TryRemoveCommand(device, "extension:cool");

            // Raised once after all four modes are processed, covering every event and command
            // change above.
            device.RaiseDefinitionChangedEvent();

            // Startup fallback: activate the only available mode when nothing has been selected yet.
            if (string.IsNullOrWhiteSpace(device.PendingHVACMode) &&
                string.IsNullOrWhiteSpace(device.SendMode) &&
                device.LastHVACMode == "none")
            {
                // Applies only while nothing has been chosen. A cool-only unit gets "cool" and a
                // heat-only unit gets "heat", each applied about 600 ms later by the timer. A unit
                // with both waits for a reported mode. "off" is chosen only when off is the sole
                // enabled capability.
                if (device.CoolEnabled && !device.HeatEnabled)
                {
                    device.PendingHVACMode = "cool";
                    LogDebug($"[STARTUP][MODE_FALLBACK][{deviceId}] Cool-only thermostat detected. Activating cool UI.");
                    // Uses this instance's timer. Its callback resolves the device by this
                    // instance's ControllerId.
                    RateLimitTimer();
                }
                else if (device.HeatEnabled && !device.CoolEnabled)
                {
                    device.PendingHVACMode = "heat";
                    LogDebug($"[STARTUP][MODE_FALLBACK][{deviceId}] Heat-only thermostat detected. Activating heat UI.");
                    RateLimitTimer();
                }
                else if (device.CoolEnabled && device.HeatEnabled)
                {
                    LogDebug($"[STARTUP][MODE_FALLBACK][{deviceId}] Heat+Cool thermostat has no active startup mode yet. Waiting for SystemMode.");
                }
                else if (device.OffEnabled && !device.CoolEnabled && !device.HeatEnabled && !device.AutoEnabled)
                {
                    device.PendingHVACMode = "off";
                    LogDebug($"[STARTUP][MODE_FALLBACK][{deviceId}] Off-only thermostat detected. Activating off UI.");
                    RateLimitTimer();
                }
            }
            else
            {
                // A mode is already known, so the debounce is restarted. If PendingHVACMode is
                // set, it is reapplied under the new capability flags; if it is empty, the
                // callback does nothing.
                LogDebug($"[STARTUP][MODE_FALLBACK][{deviceId}] Skipped. Pending={device.PendingHVACMode}, SendMode={device.SendMode}, LastHVACMode={device.LastHVACMode}");
                RateLimitTimer();
            }
        }

        /// <summary>
        /// Overwrites the four capability flags directly, without registering events or removing
        /// commands, and pushes each flag. It then restarts the debounce so any pending mode is
        /// reapplied against the new flags.
        /// </summary>
        public void UpdateUserAllowedSystem(string deviceId,
                                            bool offEnabled,
                                            bool autoEnabled,
                                            bool heatEnabled,
                                            bool coolEnabled)
        {
            var device = GetDevice(deviceId);
            if (device == null) return;

            device.OffEnabled = offEnabled;
            device.AutoEnabled = autoEnabled;
            device.HeatEnabled = heatEnabled;
            device.CoolEnabled = coolEnabled;

            device.NotifyPropertyChanged("OffEnabled", new DriverEntityValue(device.OffEnabled));
            device.NotifyPropertyChanged("AutoEnabled", new DriverEntityValue(device.AutoEnabled));
            device.NotifyPropertyChanged("HeatEnabled", new DriverEntityValue(device.HeatEnabled));
            device.NotifyPropertyChanged("CoolEnabled", new DriverEntityValue(device.CoolEnabled));
            RateLimitTimer();
        }
        #endregion
        #endregion

        #region Common
        /// <summary>
        /// 
        /// Thermostat XML Tile Room and Home
        /// 
        /// </summary>
        private void RefreshTileVisibilityDefinition()
        {
            // Applies the current visibility flags to the existing definition, calls
            // EnsureDeviceXmlCurrent and discards its return value, then pushes the definition.
            // Any failure is only logged.
            try
            {
                this.ExtensionUiDefinition =
                    SharedUiXmlManager.ApplyTileVisibility(
                        this.ExtensionUiDefinition,
                        this.VisibleInHome,
                        this.VisibleInRoom);

                SharedUiXmlManager.EnsureDeviceXmlCurrent(
                    "EntityThermostat",
                    base.ControllerId,
                    this.ExtensionUiDefinition,
                    "EntityThermostat");

                this.TriggerExtensionUiDefinitionChangedEvent();

                LogDebug(
                    $"[UIXML][TILE][REFRESH] ControllerId=[{base.ControllerId}], " +
                    $"Home=[{this.VisibleInHome}], Room=[{this.VisibleInRoom}]");
            }
            catch (Exception ex)
            {
                LogDebug(
                    $"[ERROR][UIXML][TILE] ControllerId=[{base.ControllerId}], " +
                    $"Error=[{ex.Message}]");
            }
        }

        /// <summary>
        /// Changed only through SetTileRoomVisibility, which rereads the stored setting instead of
        /// taking a value.
        /// </summary>
        [Crestron.DeviceDrivers.SDK.EntityModel.Attributes.EntityPropertyAttribute(Id = "visibleInRoom")]
        [Crestron.DeviceDrivers.SDK.EntityModel.Attributes.EntityPropertyMetadataAttribute(ExtensionUiProperty = true)]
        public bool VisibleInRoom { get; private set; } = true;

        /// <summary>
        /// Acts only when deviceId equals this instance's ControllerId (ordinal comparison). The
        /// property is pushed every time, but the XML is rebuilt only if the value changed. A
        /// missing setting means visible.
        /// </summary>
        public void SetTileRoomVisibility(string deviceId)
        {
            var device = string.Equals(deviceId, base.ControllerId, StringComparison.Ordinal) ? this : null;
            if (device != null)
            {
                var oldVisibleInRoom = this.VisibleInRoom;
                this.VisibleInRoom = Settings.GetTileRoomVisibility(this.DriverId, deviceId) ?? true;
                base.NotifyPropertyChanged("visibleInRoom", new DriverEntityValue(this.VisibleInRoom));
                if (oldVisibleInRoom != this.VisibleInRoom)
                {
                    this.RefreshTileVisibilityDefinition();
                }
            }
        }

        [Crestron.DeviceDrivers.SDK.EntityModel.Attributes.EntityPropertyAttribute(Id = "visibleInHome")]
        [Crestron.DeviceDrivers.SDK.EntityModel.Attributes.EntityPropertyMetadataAttribute(ExtensionUiProperty = true)]
        public bool VisibleInHome { get; private set; } = false;

        /// <summary>
        /// Same pattern as SetTileRoomVisibility, except that a missing setting means hidden on the
        /// home view.
        /// </summary>
        public void SetTileHomeVisibility(string deviceId)
        {
            var device = string.Equals(deviceId, base.ControllerId, StringComparison.Ordinal) ? this : null;
            if (device != null)
            {
                var oldVisibleInHome = this.VisibleInHome;
                this.VisibleInHome = Settings.GetTileHomeVisibility(this.DriverId, deviceId) ?? false;
                base.NotifyPropertyChanged("visibleInHome", new DriverEntityValue(this.VisibleInHome));
                if (oldVisibleInHome != this.VisibleInHome)
                {
                    this.RefreshTileVisibilityDefinition();
                }
            }
        }
        #endregion

        #region HvacMode
        /// <summary>
        /// Hvac settings per thermostat
        /// </summary>
        public void EnsureHVACModes(string deviceId)
        {
            this.SetTileHVACMODESVisibility(deviceId);
        }

        /// <summary>
        /// Acts only on this instance's own id. A missing setting means presets are supported. When
        /// supported, the five preset events are registered and skipped if already present.
        /// Otherwise they are unregistered, their commands removed and a definition change raised.
        /// </summary>
        public void SetTileHVACMODESVisibility(string deviceId)
        {
            var device = string.Equals(deviceId, base.ControllerId, StringComparison.Ordinal) ? this : null;
            if (device != null)
            {
                this.IsHvacModeSupported = Settings.GetHVACModesVisibility(this.DriverId, deviceId) ?? true;
                device.NotifyPropertyChanged("IsHvacModeSupported", new DriverEntityValue(device.IsHvacModeSupported));
                // IsHvacMode is set to match support, so the preset panel's state follows the
                // setting each time this runs.
                this.IsHvacMode = this.IsHvacModeSupported;
                device.NotifyPropertyChanged("IsHvacMode", new DriverEntityValue(this.IsHvacMode));

                if (this.IsHvacModeSupported)
                {
                    device.RegisterEvents("HvacAutoEvent", "HVAC Auto", ref this.HVACAutoEvent);
                    device.RegisterEvents("HvacComfortEvent", "HVAC Comfort", ref this.HVACComfortEvent);
                    device.RegisterEvents("HvacStandbyEvent", "HVAC Standby", ref this.HVACStandbyEvent);
                    device.RegisterEvents("HvacEconomyEvent", "HVAC Economy", ref this.HVACEconomyEvent);
                    device.RegisterEvents("HvacProtectionEvent", "HVAC Protection", ref this.HVACProtectionEvent);
                }
                else
                {
                    device.UnregisterEvent("HvacAutoEvent", ref this.HVACAutoEvent);
                    device.UnregisterEvent("HvacComfortEvent", ref this.HVACComfortEvent);
                    device.UnregisterEvent("HvacStandbyEvent", ref this.HVACStandbyEvent);
                    device.UnregisterEvent("HvacEconomyEvent", ref this.HVACEconomyEvent);
                    device.UnregisterEvent("HvacProtectionEvent", ref this.HVACProtectionEvent);
                    device.TryRemoveCommand(device, "extension:hvacauto");
                    device.TryRemoveCommand(device, "extension:hvaccomfort");
                    device.TryRemoveCommand(device, "extension:hvacstandby");
                    device.TryRemoveCommand(device, "extension:hvaceconomy");
                    device.TryRemoveCommand(device, "extension:hvacprotect");
                    device.RaiseDefinitionChangedEvent();
                }
            }
        }

        /// <summary>
        /// Private, but still exposed as an entity property through its attribute. Set from
        /// Settings here and in UpdateSystem, and forced to false by the off mode.
        /// </summary>
        [Crestron.DeviceDrivers.SDK.EntityModel.Attributes.EntityPropertyAttribute(Id = "IsHvacModeSupported")]
        [Crestron.DeviceDrivers.SDK.EntityModel.Attributes.EntityPropertyMetadataAttribute(ExtensionUiProperty = true)]
        private bool IsHvacModeSupported { get; set; }

        /// <summary>
        /// Last mode sent to or reported by the device. UpdateSystem compares against it so the
        /// same mode is not sent twice. UpdateSystem writes lowercase values such as "heat" or
        /// "hvaceconomy".
        /// </summary>
        public string SendMode { get; set; }

        /// <summary>
        /// Stores the reported mode so that a following UpdateSystem for the same mode does not
        /// send it back. The string is stored as given, so the comparison matches only if the
        /// caller passes the lowercase names UpdateSystem uses.
        /// </summary>
        public void UpdateIncomingHvacMode(string deviceId, string IncomingMode)
        {
            var device = GetDevice(deviceId);
            if (device == null)
            {
                LogDebug($"[ERROR] Device not found: {deviceId}");
                return;
            }
            device.SendMode = IncomingMode;
        }
        #endregion

        #region UpdateDevicelabel
        /// <summary>
        /// 
        /// Thermostat properties
        /// 
        /// </summary>
        [Crestron.DeviceDrivers.SDK.EntityModel.Attributes.EntityPropertyAttribute(Id = "thTitle")]
        [Crestron.DeviceDrivers.SDK.EntityModel.Attributes.EntityPropertyMetadataAttribute(ExtensionUiProperty = true)]
        public string Title { get; private set; } = "Thermostat";

        /// <summary>
        /// The name is stored and pushed as given, with no null or empty check. An unknown id is
        /// ignored.
        /// </summary>
        public void UpdateDeviceLabel(string deviceId, string newName)
        {
            var device = GetDevice(deviceId);
            if (device != null)
            {
                device.Title = newName;
                device.NotifyPropertyChanged("thTitle", new DriverEntityValue(device.Title));
            }
        }
        #endregion

        #region DeviceProperties
        /// <summary>
        /// Properties
        /// </summary>
        public double MinCoolSetPoint { get; private set; } = 16;
        /// <summary>
        /// Clamp limits read by UpdateDeviceSetpoint and LoadCachedSetpointForMode. Only
        /// ApplySetpointRange changes them, together with the published range properties.
        /// </summary>
        public double MaxCoolSetPoint { get; private set; } = 36;

        public double MinHeatSetPoint { get; private set; } = 16;
        public double MaxHeatSetPoint { get; private set; } = 36;

        /// <summary>
        /// Starts at 22 and is replaced by UpdateDeviceTemperature.
        /// </summary>
        [Crestron.DeviceDrivers.SDK.EntityModel.Attributes.EntityPropertyAttribute(Id = "currentTemperature")]
        [Crestron.DeviceDrivers.SDK.EntityModel.Attributes.EntityPropertyMetadataAttribute(ExtensionUiProperty = true)]
        public double CurrentTemperature { get; private set; } = 22;


        /// <summary>
        /// The attribute gives a fixed 5 to 40 range, while RangeProperty points at
        /// setpointHeatRange, whose default is 16 to 36 and which ApplySetpointRange replaces.
        /// </summary>
        [Crestron.DeviceDrivers.SDK.EntityModel.Attributes.EntityPropertyAttribute(
            Id = "setpointHeat",
            RangeProperty = "setpointHeatRange",
            RangeMinimum = 5.0,
            RangeMaximum = 40.0,
            RangeStepSize = 0.5)]
        [Crestron.DeviceDrivers.SDK.EntityModel.Attributes.EntityPropertyMetadataAttribute(ExtensionUiProperty = true)]
        public double SetpointHeat { get; set; }


        [Crestron.DeviceDrivers.SDK.EntityModel.Attributes.EntityPropertyAttribute(
            Id = "setpointCool",
            RangeProperty = "setpointCoolRange",
            RangeMinimum = 5.0,
            RangeMaximum = 40.0,
            RangeStepSize = 0.5)]
        [Crestron.DeviceDrivers.SDK.EntityModel.Attributes.EntityPropertyMetadataAttribute(ExtensionUiProperty = true)]
        public double SetpointCool { get; set; }


        [Crestron.DeviceDrivers.SDK.EntityModel.Attributes.EntityPropertyAttribute(
            Id = "setpointAuto",
            RangeProperty = "setpointAutoRange",
            RangeMinimum = 5.0,
            RangeMaximum = 40.0,
            RangeStepSize = 0.5)]
        [Crestron.DeviceDrivers.SDK.EntityModel.Attributes.EntityPropertyMetadataAttribute(ExtensionUiProperty = true)]
        public double SetpointAuto { get; set; }

        /// <summary>
        /// Set true by UpdateSystem("heat") and by ReadyHVAC, and reset to false at the start of
        /// every UpdateSystem call.
        /// </summary>
        [Crestron.DeviceDrivers.SDK.EntityModel.Attributes.EntityPropertyAttribute(Id = "heatModeEnabled")]
        [Crestron.DeviceDrivers.SDK.EntityModel.Attributes.EntityPropertyMetadataAttribute(ExtensionUiProperty = true)]
        public bool HeatModeEnabled { get; private set; } = false;

        [Crestron.DeviceDrivers.SDK.EntityModel.Attributes.EntityPropertyAttribute(Id = "coolModeEnabled")]
        [Crestron.DeviceDrivers.SDK.EntityModel.Attributes.EntityPropertyMetadataAttribute(ExtensionUiProperty = true)]
        public bool CoolModeEnabled { get; private set; } = false;

        /// <summary>
        /// Starts true, but the first UpdateSystem call resets it to false unless the mode is auto.
        /// </summary>
        [Crestron.DeviceDrivers.SDK.EntityModel.Attributes.EntityPropertyAttribute(Id = "autoModeEnabled")]
        [Crestron.DeviceDrivers.SDK.EntityModel.Attributes.EntityPropertyMetadataAttribute(ExtensionUiProperty = true)]
        public bool AutoModeEnabled { get; private set; } = true; // default to auto

        [Crestron.DeviceDrivers.SDK.EntityModel.Attributes.EntityPropertyAttribute(Id = "modeIcon")]
        [Crestron.DeviceDrivers.SDK.EntityModel.Attributes.EntityPropertyMetadataAttribute(ExtensionUiProperty = true)]
        public string ModeIcon { get; private set; } = "icClimateRegular";

        /// <summary>
        /// Shared by the mode label set in UpdateSystem and the "Max:" or "Min:" clamp message from
        /// UpdateDeviceSetpoint, so the most recent writer wins.
        /// </summary>
        [Crestron.DeviceDrivers.SDK.EntityModel.Attributes.EntityPropertyAttribute(Id = "currentTemperatureLabel")]
        [Crestron.DeviceDrivers.SDK.EntityModel.Attributes.EntityPropertyMetadataAttribute(ExtensionUiProperty = true)]
        public string CurrentTemperatureLabel { get; private set; } = "Auto";

        [Crestron.DeviceDrivers.SDK.EntityModel.Attributes.EntityPropertyAttribute(Id = "temperatureUnits")]
        [Crestron.DeviceDrivers.SDK.EntityModel.Attributes.EntityPropertyMetadataAttribute(ExtensionUiProperty = true)]
        public string TemperatureUnits { get; private set; } = "Celsius";

        /// <summary>
        /// Capability flags written by UpdateSupportedSystem and UpdateUserAllowedSystem.
        /// UpdateSystem ignores a mode whose flag is false, and UpdateDeviceSetpoint ignores
        /// setpoints for a disabled heat or cool mode.
        /// </summary>
        [Crestron.DeviceDrivers.SDK.EntityModel.Attributes.EntityPropertyAttribute(Id = "OffEnabled")]
        [Crestron.DeviceDrivers.SDK.EntityModel.Attributes.EntityPropertyMetadataAttribute(ExtensionUiProperty = true)]
        public bool OffEnabled { get; private set; } = false;

        [Crestron.DeviceDrivers.SDK.EntityModel.Attributes.EntityPropertyAttribute(Id = "AutoEnabled")]
        [Crestron.DeviceDrivers.SDK.EntityModel.Attributes.EntityPropertyMetadataAttribute(ExtensionUiProperty = true)]
        public bool AutoEnabled { get; private set; } = false;

        [Crestron.DeviceDrivers.SDK.EntityModel.Attributes.EntityPropertyAttribute(Id = "HeatEnabled")]
        [Crestron.DeviceDrivers.SDK.EntityModel.Attributes.EntityPropertyMetadataAttribute(ExtensionUiProperty = true)]
        public bool HeatEnabled { get; private set; } = false;

        [Crestron.DeviceDrivers.SDK.EntityModel.Attributes.EntityPropertyAttribute(Id = "CoolEnabled")]
        [Crestron.DeviceDrivers.SDK.EntityModel.Attributes.EntityPropertyMetadataAttribute(ExtensionUiProperty = true)]
        public bool CoolEnabled { get; private set; } = false;

        /// <summary>
        /// Status text set by UpdateSystem and by ApplyIncomingHvacPresetFromBackend, for example
        /// "Heating" or "Economy".
        /// </summary>
        [Crestron.DeviceDrivers.SDK.EntityModel.Attributes.EntityPropertyAttribute(Id = "devicestatus")]
        [Crestron.DeviceDrivers.SDK.EntityModel.Attributes.EntityPropertyMetadataAttribute(ExtensionUiProperty = true)]
        public string DeviceStatus { get; private set; } = "";

        /// <summary>
        /// Does not switch immediately. The request is stored and UpdateSystem("off") runs when the
        /// 600 ms debounce ends.
        /// </summary>
        [EntityCommand(Id = "extension:off", FriendlyName = "TH Off")]
        [Crestron.DeviceDrivers.SDK.EntityModel.Attributes.EntityCommandMetadataAttribute(Programmable = true)]
        public void ExtensionOff()
        {
            LogDebug("[CH] Off command invoked from CH.");
            this.PendingHVACMode = "off";
            this.RateLimitTimer();
        }

        [EntityCommand(Id = "extension:cool", FriendlyName = "TH Cool")]
        [Crestron.DeviceDrivers.SDK.EntityModel.Attributes.EntityCommandMetadataAttribute(Programmable = true)]
        public void ExtensionCool()
        {
            LogDebug("[CH] Cool command invoked from CH.");
            PendingHVACMode = "cool";
            this.RateLimitTimer();
        }

        [EntityCommand(Id = "extension:heat", FriendlyName = "TH Heat")]
        [Crestron.DeviceDrivers.SDK.EntityModel.Attributes.EntityCommandMetadataAttribute(Programmable = true)]
        public void ExtensionHeat()
        {
            LogDebug("[CH] Heat command invoked from CH.");
            PendingHVACMode = "heat";
            RateLimitTimer();
        }
        /// <summary>
        /// The setpoint is applied right away through UpdateDeviceSetpoint, which checks
        /// CoolEnabled, while the switch to cool runs about 600 ms later. That later UpdateSystem
        /// calls LoadCachedSetpointForMode, which replaces SetpointCool with IncomingCoolSetpoint
        /// when the cached value is within the limits.
        /// </summary>
        [EntityCommand(Id = "extension:setpointcool", FriendlyName = "Set Cooling")]
        [Crestron.DeviceDrivers.SDK.EntityModel.Attributes.EntityCommandMetadataAttribute(Programmable = true)]
        public void ExtensionSetPointCool([EntityParameter(RangeProperty = "setpointCoolRange")] double setpoint)
        {
            setpoint = Math.Round(setpoint, 1);
            LogDebug($"[CH] Cooling Setpoint set to: {setpoint}°C");
            PendingHVACMode = "cool";
            RateLimitTimer();
            UpdateDeviceSetpoint(base.ControllerId, setpoint, "Cool");
        }

        /// <summary>
        /// Heat counterpart of ExtensionSetPointCool: the mode switch is debounced and the setpoint
        /// is applied immediately.
        /// </summary>
        [EntityCommand(Id = "extension:setpointheat", FriendlyName = "Set Heating")]
        [Crestron.DeviceDrivers.SDK.EntityModel.Attributes.EntityCommandMetadataAttribute(Programmable = true)]
        public void ExtensionSetPointHeat([EntityParameter(RangeProperty = "setpointHeatRange")] double setpoint)
        {
            setpoint = Math.Round(setpoint, 1);
            LogDebug($"[CH] Heating Setpoint set to: {setpoint}°C");
            PendingHVACMode = "heat";
            RateLimitTimer();
            UpdateDeviceSetpoint(base.ControllerId, setpoint, "Heat");
        }

        /// <summary>
        /// Exact double comparison. An equal value is skipped without a push, and an unknown id is
        /// ignored.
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

                LogDebug($"[UPDATE] currentTemperature updated to: {device.CurrentTemperature}");
                device.CurrentTemperature = newValue;
                device.NotifyPropertyChanged("currentTemperature", new DriverEntityValue(device.CurrentTemperature));
            }
        }

        /// <summary>
        /// The Is* flags mark selection by false. UpdateSystem sets all four to true and then sets
        /// only the applied mode to false.
        /// </summary>
        [Crestron.DeviceDrivers.SDK.EntityModel.Attributes.EntityPropertyAttribute(Id = "IsOff")]
        [Crestron.DeviceDrivers.SDK.EntityModel.Attributes.EntityPropertyMetadataAttribute(ExtensionUiProperty = true)]
        private bool IsOff { get; set; }

        [Crestron.DeviceDrivers.SDK.EntityModel.Attributes.EntityPropertyAttribute(Id = "IsAuto")]
        [Crestron.DeviceDrivers.SDK.EntityModel.Attributes.EntityPropertyMetadataAttribute(ExtensionUiProperty = true)]
        private bool IsAuto { get; set; }

        [Crestron.DeviceDrivers.SDK.EntityModel.Attributes.EntityPropertyAttribute(Id = "IsHeat")]
        [Crestron.DeviceDrivers.SDK.EntityModel.Attributes.EntityPropertyMetadataAttribute(ExtensionUiProperty = true)]
        private bool IsHeat { get; set; }

        [Crestron.DeviceDrivers.SDK.EntityModel.Attributes.EntityPropertyAttribute(Id = "IsCool")]
        [Crestron.DeviceDrivers.SDK.EntityModel.Attributes.EntityPropertyMetadataAttribute(ExtensionUiProperty = true)]
        private bool IsCool { get; set; }

        /// <summary>
        /// The preset flags follow the same rule: the selected preset is false and the others are
        /// true.
        /// </summary>
        [Crestron.DeviceDrivers.SDK.EntityModel.Attributes.EntityPropertyAttribute(Id = "IsHvacAuto")]
        [Crestron.DeviceDrivers.SDK.EntityModel.Attributes.EntityPropertyMetadataAttribute(ExtensionUiProperty = true)]
        private bool IsHvacAuto { get; set; }

        [Crestron.DeviceDrivers.SDK.EntityModel.Attributes.EntityPropertyAttribute(Id = "IsHvacComfort")]
        [Crestron.DeviceDrivers.SDK.EntityModel.Attributes.EntityPropertyMetadataAttribute(ExtensionUiProperty = true)]
        private bool IsHvacComfort { get; set; }

        [Crestron.DeviceDrivers.SDK.EntityModel.Attributes.EntityPropertyAttribute(Id = "IsHvacStandby")]
        [Crestron.DeviceDrivers.SDK.EntityModel.Attributes.EntityPropertyMetadataAttribute(ExtensionUiProperty = true)]
        private bool IsHvacStandby { get; set; }

        [Crestron.DeviceDrivers.SDK.EntityModel.Attributes.EntityPropertyAttribute(Id = "IsHvacEconomy")]
        [Crestron.DeviceDrivers.SDK.EntityModel.Attributes.EntityPropertyMetadataAttribute(ExtensionUiProperty = true)]
        private bool IsHvacEconomy { get; set; }

        [Crestron.DeviceDrivers.SDK.EntityModel.Attributes.EntityPropertyAttribute(Id = "IsHvacProtection")]
        [Crestron.DeviceDrivers.SDK.EntityModel.Attributes.EntityPropertyMetadataAttribute(ExtensionUiProperty = true)]
        private bool IsHvacProtection { get; set; }

        /// <summary>
        /// Toggled by the hvacModes command, and set false when a preset or a primary mode is
        /// applied while presets are supported.
        /// </summary>
        [Crestron.DeviceDrivers.SDK.EntityModel.Attributes.EntityPropertyAttribute(Id = "IsHvacMode")]
        [Crestron.DeviceDrivers.SDK.EntityModel.Attributes.EntityPropertyMetadataAttribute(ExtensionUiProperty = true)]
        private bool IsHvacMode { get; set; }

        /// <summary>
        /// Last requested mode, in lowercase. The timer callback does not clear it, so every later
        /// debounce fire applies it again.
        /// </summary>
        public string PendingHVACMode { get; set; }

        public void RateLimitTimer()
        {
            if (_RateLimitTimer == null)
            {
                // Due time 600 ms with Timeout.Infinite as the period, so the timer fires once.
                _RateLimitTimer = new Timer(RateLimitObject, null, RateLimitDelay, Timeout.Infinite);
            }
            else
            {
                // A running timer is pushed back to a full 600 ms from now, so repeated requests
                // keep delaying the single callback.
                _RateLimitTimer.Change(RateLimitDelay, Timeout.Infinite);
            }
        }

        /// <summary>
        /// Runs on a timer thread. It stops if this instance or the registered one is disposed,
        /// skips an empty request, otherwise calls UpdateSystem with the pending mode, and logs any
        /// exception.
        /// </summary>
        private void RateLimitObject(object state)
        {
            if (_disposed) return;

            try
            {
                // Resolves through the registry, so the registered instance for this controller id
                // is the one whose pending mode is applied.
                var device = GetDevice(base.ControllerId);
                if (device == null || device._disposed) return;

                if (string.IsNullOrWhiteSpace(device.PendingHVACMode))
                {
                    LogDebug($"[NOTICE][RATE_LIMIT][{device.ControllerId}] Skipped because PendingHVACMode is empty.");
                    return;
                }

                this.UpdateSystem(device.ControllerId, device.PendingHVACMode);
            }
            catch (Exception ex)
            {
                LogDebug($"[ERROR] RateLimitCallback failed: {ex.Message}");
            }
            finally
            {
                // Runs on every exit path, so the next RateLimitTimer call creates a new timer.
                _RateLimitTimer?.Dispose();
                _RateLimitTimer = null;
            }
        }

        /// <summary>
        /// Preloads the cached device setpoint for the selected UI mode.
        /// 
        /// This does not send anything to the device.
        /// It is used only when the user switches into a mode through the UI.
        /// BACnet/device-originated values still use UpdateIncomingSetpoint.
        /// </summary>
        private void LoadCachedSetpointForMode(EntityThermostat device, string mode)
        {
            // Any mode other than Heat or Cool leaves both setpoints untouched.
            bool isHeat = mode.Equals("Heat", StringComparison.OrdinalIgnoreCase);
            bool isCool = mode.Equals("Cool", StringComparison.OrdinalIgnoreCase);

            if (!isHeat && !isCool)
            {
                return;
            }

            double minLimit = isHeat ? device.MinHeatSetPoint : device.MinCoolSetPoint;
            double maxLimit = isHeat ? device.MaxHeatSetPoint : device.MaxCoolSetPoint;

            double incomingValue = isHeat
                ? device.IncomingHeatSetpoint
                : device.IncomingCoolSetpoint;

            double currentUiValue = isHeat
                ? device.SetpointHeat
                : device.SetpointCool;

            // Prefer the latest real device value when the user switches modes.
            if (incomingValue >= minLimit && incomingValue <= maxLimit)
            {
                // A cached device value inside the limits wins. For example, limits 16 to 30 and
                // IncomingHeatSetpoint 24 give SetpointHeat 24. An uncached 0 fails the range
                // test. The property is written without a push, so callers push it.
                double loadedValue = Math.Round(
                    Math.Max(minLimit, Math.Min(maxLimit, incomingValue)),
                    1);

                if (isHeat)
                {
                    device.SetpointHeat = loadedValue;
                }
                else
                {
                    device.SetpointCool = loadedValue;
                }

                LogDebug(
                    $"[MODE_LOAD][{device.ControllerId}][{mode}] Loaded cached incoming setpoint={loadedValue}");
                return;
            }

            // If no valid cached value exists, avoid leaving the old mode's value shown.
            if (currentUiValue < minLimit || currentUiValue > maxLimit)
            {
                // Used only when the cached value is out of range and the shown value is also out
                // of range. For example, SetpointCool 40 with limits 16 to 36 becomes 16. An
                // in-range current value is kept.
                double fallbackValue = Math.Round(minLimit, 1);

                if (isHeat)
                {
                    device.SetpointHeat = fallbackValue;
                }
                else
                {
                    device.SetpointCool = fallbackValue;
                }

                LogDebug(
                    $"[MODE_LOAD][{device.ControllerId}][{mode}] No valid cached setpoint. Using fallback={fallbackValue}");
            }
        }

        public void ApplyIncomingHvacPresetFromBackend(string deviceId, string hvacMode)
        {
            // Acts only on this instance's own id. It updates the preset tile state and SendMode,
            // but does not call UpdateSystem or send anything to the device.
            var device = string.Equals(deviceId, base.ControllerId, StringComparison.Ordinal) ? this : null;
            if (device == null)
            {
                LogDebug($"[HVAC_PRESET][INCOMING][ERROR] Device not found: {deviceId}");
                return;
            }

            // A null preset becomes an empty string and is rejected by the default case.
            string normalized = (hvacMode ?? string.Empty).ToLowerInvariant();

            // HVAC preset mode is visible by default unless explicitly hidden.
            device.IsHvacModeSupported = Settings.GetHVACModesVisibility(this.DriverId, deviceId) ?? true;

            // HVAC presets do not change the active HEAT/COOL control mode.
            // They only drive the HVAC preset tile and its localized status/icon.
            device.IsHvacMode = false;
            // All five flags are set true before the switch marks one false. For an unsupported
            // preset the method returns after this reset without pushing, so the in-memory flags
            // and the UI can differ.
            device.IsHvacAuto = true;
            device.IsHvacComfort = true;
            device.IsHvacStandby = true;
            device.IsHvacEconomy = true;
            device.IsHvacProtection = true;

            switch (normalized)
            {
                case "hvacauto":
                    device.DeviceStatus = "HVAC Auto";
                    device.CurrentTemperatureLabel = "Auto Mode";
                    device.ModeIcon = "icPlaceholder";
                    device.IsHvacAuto = false;
                    break;

                case "hvaccomfort":
                    device.DeviceStatus = "Comfort";
                    device.CurrentTemperatureLabel = "Comfort Mode";
                    device.ModeIcon = "icRemoteButtonBlue";
                    device.IsHvacComfort = false;
                    break;

                case "hvacstandby":
                    device.DeviceStatus = "Standby";
                    device.CurrentTemperatureLabel = "Standby Mode";
                    device.ModeIcon = "icRemoteButtonYellow";
                    device.IsHvacStandby = false;
                    break;

                case "hvaceconomy":
                    device.DeviceStatus = "Economy";
                    device.CurrentTemperatureLabel = "Economy Mode";
                    device.ModeIcon = "icRemoteButtonGreen";
                    device.IsHvacEconomy = false;
                    break;

                case "hvacprotect":
                    device.DeviceStatus = "Protection";
                    device.CurrentTemperatureLabel = "Building Protection";
                    device.ModeIcon = "icRemoteButtonRed";
                    device.IsHvacProtection = false;
                    break;

                default:
                    LogDebug($"[HVAC_PRESET][INCOMING][{deviceId}] Unsupported HVAC preset: {hvacMode}");
                    return;
            }

            // This keeps a possible sticky HVAC selected state separate from LastHVACMode.
            device.SendMode = normalized;

            // Push UI state for HVAC tile.
            device.NotifyPropertyChanged("IsHvacModeSupported", new DriverEntityValue(device.IsHvacModeSupported));
            device.NotifyPropertyChanged("IsHvacMode", new DriverEntityValue(device.IsHvacMode));
            device.NotifyPropertyChanged("IsHvacAuto", new DriverEntityValue(device.IsHvacAuto));
            device.NotifyPropertyChanged("IsHvacComfort", new DriverEntityValue(device.IsHvacComfort));
            device.NotifyPropertyChanged("IsHvacStandby", new DriverEntityValue(device.IsHvacStandby));
            device.NotifyPropertyChanged("IsHvacEconomy", new DriverEntityValue(device.IsHvacEconomy));
            device.NotifyPropertyChanged("IsHvacProtection", new DriverEntityValue(device.IsHvacProtection));
            device.NotifyPropertyChanged("modeIcon", new DriverEntityValue(device.ModeIcon));
            device.NotifyPropertyChanged("currentTemperatureLabel", new DriverEntityValue(device.CurrentTemperatureLabel));
            device.NotifyPropertyChanged("devicestatus", new DriverEntityValue(device.DeviceStatus));

            LogDebug(
                $"[HVAC_PRESET][INCOMING][{deviceId}] Applied preset={normalized}. " +
                $"Status={device.DeviceStatus}, Label={device.CurrentTemperatureLabel}, " +
                $"Icon={device.ModeIcon}, LastBaseMode={device.LastHVACMode}");
        }

        /// <summary>
        /// Updates only the five preset selection flags. Status, icon, label, SendMode and the base
        /// mode are left unchanged. The device is found through the registry. An unknown preset
        /// returns after resetting the flags, without any push.
        /// </summary>
        public void UpdateIncomingHvacPresetUiOnly(string deviceId, string hvacMode)
        {
            var device = GetDevice(deviceId);
            if (device == null)
            {
                LogDebug($"[HVAC_PRESET][ERROR] Device not found: {deviceId}");
                return;
            }

            device.IsHvacAuto = true;
            device.IsHvacComfort = true;
            device.IsHvacStandby = true;
            device.IsHvacEconomy = true;
            device.IsHvacProtection = true;

            switch ((hvacMode ?? string.Empty).ToLowerInvariant())
            {
                case "hvacauto":
                    device.IsHvacAuto = false;
                    break;
                case "hvaccomfort":
                    device.IsHvacComfort = false;
                    break;
                case "hvacstandby":
                    device.IsHvacStandby = false;
                    break;
                case "hvaceconomy":
                    device.IsHvacEconomy = false;
                    break;
                case "hvacprotect":
                    device.IsHvacProtection = false;
                    break;
                default:
                    LogDebug($"[HVAC_PRESET][{deviceId}] Unsupported HVAC preset: {hvacMode}");
                    return;
            }

            device.NotifyPropertyChanged("IsHvacAuto", new DriverEntityValue(device.IsHvacAuto));
            device.NotifyPropertyChanged("IsHvacComfort", new DriverEntityValue(device.IsHvacComfort));
            device.NotifyPropertyChanged("IsHvacStandby", new DriverEntityValue(device.IsHvacStandby));
            device.NotifyPropertyChanged("IsHvacEconomy", new DriverEntityValue(device.IsHvacEconomy));
            device.NotifyPropertyChanged("IsHvacProtection", new DriverEntityValue(device.IsHvacProtection));

            LogDebug(
                $"[HVAC_PRESET][{deviceId}] Applied preset={hvacMode} UI-only. " +
                $"BaseMode={device.LastHVACMode}, CoolModeEnabled={device.CoolModeEnabled}, " +
                $"HeatModeEnabled={device.HeatModeEnabled}, SetCool={device.SetpointCool}, SetHeat={device.SetpointHeat}");
        }

        /// <summary>
        /// Pushes the three mode-enabled flags and the four Is* flags as they currently are, so
        /// callers set them first.
        /// </summary>
        private void NotifyPrimaryModeState(EntityThermostat device)
        {
            device.NotifyPropertyChanged("autoModeEnabled", new DriverEntityValue(device.AutoModeEnabled));
            device.NotifyPropertyChanged("heatModeEnabled", new DriverEntityValue(device.HeatModeEnabled));
            device.NotifyPropertyChanged("coolModeEnabled", new DriverEntityValue(device.CoolModeEnabled));
            device.NotifyPropertyChanged("IsOff", new DriverEntityValue(device.IsOff));
            device.NotifyPropertyChanged("IsAuto", new DriverEntityValue(device.IsAuto));
            device.NotifyPropertyChanged("IsHeat", new DriverEntityValue(device.IsHeat));
            device.NotifyPropertyChanged("IsCool", new DriverEntityValue(device.IsCool));
        }


        /// <summary>
        /// Central mode switch. It resets all primary mode flags, applies the requested mode if its
        /// capability or preset support allows it, raises the event, sends a changed mode to the
        /// device, and then pushes the shared UI properties. A null state throws at
        /// ToLowerInvariant. RateLimitObject passes only non-empty values.
        /// </summary>
        public void UpdateSystem(string deviceId, string state)
        {
            // Reset system states

            var device = GetDevice(deviceId);

            if (device == null)
            {
                LogDebug($"[ERROR] Device with ID {deviceId} not found.");
                return;
            }

            // After this reset no mode is selected. If the requested mode is disabled, the reset
            // stays in place. For "heat" or "cool" the final block does not push it, while "off"
            // and "auto" do.
            device.IsOff = device.IsHeat = device.IsCool = device.IsAuto = true;
            device.AutoModeEnabled = device.CoolModeEnabled = device.HeatModeEnabled = false;
            device.HvacModeOnly = false;

            // Set mode based on state
            switch (state.ToLowerInvariant())
            {
                // Off hides the preset panel by forcing IsHvacModeSupported false, and resets all
                // preset flags to unselected.
                case "off":
                    if (device.OffEnabled)
                    {
                        device.IsOff = false;
                        device.DeviceStatus = "Off";
                        device.LastHVACMode = "Off";
                        device.CurrentTemperatureLabel = "TH Off";
                        device.ModeIcon = "icClimateDisabled";
                        device.IsHvacModeSupported = false;
                        device.IsHvacAuto = device.IsHvacComfort = device.IsHvacStandby = device.IsHvacEconomy = device.IsHvacProtection = true;
                        if (device.IsHvacModeSupported) device.IsHvacMode = false;

                        this.FireEvent("OffEvent");

                        // Sent only when it differs from SendMode. A mode the device itself
                        // reported through UpdateIncomingHvacMode is therefore not sent back.
                        if (device.SendMode != "off")
                        {
                            device.SendMode = "off";
                            DeviceTransport.HandleCommand(device.DriverId, deviceId, 513, 16133, "off");
                        }

                        // The forced false is pushed only on this branch. Other branches re-read
                        // support from Settings without pushing it.
                        device.NotifyPropertyChanged("IsHvacModeSupported", new DriverEntityValue(false));
                    }
                    else
                    {
                        LogDebug($"[HVAC][STATE] {device.ControllerId} OffEnabled=False");
                    }
                    break;
                case "auto":
                    if (device.AutoEnabled)
                    {
                        device.IsAuto = false;
                        device.AutoModeEnabled = true;
                        device.DeviceStatus = "Auto";
                        device.LastHVACMode = "Auto";
                        device.CurrentTemperatureLabel = "TH Auto";
                        device.ModeIcon = "icClimateRegular";
                        // Support is re-read from Settings, with true when missing, so leaving off
                        // restores the preset panel.
                        device.IsHvacModeSupported = Settings.GetHVACModesVisibility(device.DriverId, deviceId) ?? true;
                        device.IsHvacAuto = device.IsHvacComfort = device.IsHvacStandby = device.IsHvacEconomy = device.IsHvacProtection = true;
                        if (device.IsHvacModeSupported) device.IsHvacMode = false;

                        this.FireEvent("AutoEvent");

                        if (device.SendMode != "auto")
                        {
                            device.SendMode = "auto";
                            DeviceTransport.HandleCommand(device.DriverId, deviceId, 513, 16133, "auto");
                        }
                    }
                    else
                    {
                        LogDebug($"[ERROR] <<-- device.AutoEnabled {device.AutoEnabled}");
                    }
                    break;
                case "heat":
                    if (device.HeatEnabled)
                    {
                        device.IsHeat = false;
                        device.DeviceStatus = "Heating";
                        device.LastHVACMode = "Heating";
                        device.CurrentTemperatureLabel = "TH Heating";

                        // Force mode state before loading setpoint so UpdateDeviceSetpoint does not ignore it.
                        device.HeatModeEnabled = true;

                        // Load the same value BACnet currently shows, or a safe fallback.
                        LoadCachedSetpointForMode(device, "Heat");
                        // Pushed here because the final block of UpdateSystem skips
                        // NotifyPrimaryModeState for heat and cool.
                        NotifyPrimaryModeState(device);

                        // Pushes the setpoint that LoadCachedSetpointForMode just chose: the
                        // cached device value, the minimum, or the unchanged current value.
                        device.NotifyPropertyChanged("setpointHeat", new DriverEntityValue(device.SetpointHeat));
                        LogDebug($"[MODE_LOAD][{deviceId}] Heat mode loaded setpointHeat={device.SetpointHeat}");

                        device.ModeIcon = "icFireOn";
                        device.IsHvacModeSupported = Settings.GetHVACModesVisibility(device.DriverId, deviceId) ?? true;
                        device.IsHvacAuto = device.IsHvacComfort = device.IsHvacStandby = device.IsHvacEconomy = device.IsHvacProtection = true;
                        if (device.IsHvacModeSupported) device.IsHvacMode = false;

                        this.FireEvent("HeatEvent");

                        if (device.SendMode != "heat")
                        {
                            device.SendMode = "heat";
                            DeviceTransport.HandleCommand(device.DriverId, deviceId, 513, 16133, "heat");
                        }

                        // Refresh gauge label after the value and mode are settled.
                        _ = this.SafeDelayAsync(TimeSpan.FromMilliseconds(300), () =>
                        {
                            // Runs about 300 ms later through SafeDelayAsync, which skips it after
                            // Dispose. The device is looked up again, so the value pushed is the
                            // one the registered instance holds at that time.
                            var refreshedDevice = EntityThermostat.GetDevice(deviceId);
                            if (refreshedDevice == null) return;

                            refreshedDevice.NotifyPropertyChanged(
                                "setpointHeat",
                                new DriverEntityValue(refreshedDevice.SetpointHeat));
                        });
                    }
                    else
                    {
                        LogDebug($"[ERROR] <<-- device.HeatEnabled {device.HeatEnabled}");
                    }
                    break;
                case "cool":
                    if (device.CoolEnabled)
                    {
                        device.IsCool = false;
                        device.DeviceStatus = "Cooling";
                        device.LastHVACMode = "Cooling";
                        device.CurrentTemperatureLabel = "TH Cooling";

                        // Force mode state before loading setpoint so UpdateDeviceSetpoint does not ignore it.
                        device.CoolModeEnabled = true;

                        // Load the same value BACnet currently shows, or a safe fallback.
                        LoadCachedSetpointForMode(device, "Cool");
                        // Cool counterpart of the heat push, needed for the same reason: the final
                        // block skips heat and cool.
                        NotifyPrimaryModeState(device);

                        device.NotifyPropertyChanged("setpointCool", new DriverEntityValue(device.SetpointCool));
                        LogDebug($"[MODE_LOAD][{deviceId}] Cool mode loaded setpointCool={device.SetpointCool}");

                        device.ModeIcon = "icCoolingRegular";
                        device.IsHvacModeSupported = Settings.GetHVACModesVisibility(device.DriverId, deviceId) ?? true;
                        device.IsHvacAuto = device.IsHvacComfort = device.IsHvacStandby = device.IsHvacEconomy = device.IsHvacProtection = true;
                        if (device.IsHvacModeSupported) device.IsHvacMode = false;

                        this.FireEvent("CoolEvent");

                        if (device.SendMode != "cool")
                        {
                            device.SendMode = "cool";
                            DeviceTransport.HandleCommand(device.DriverId, deviceId, 513, 16133, "cool");
                        }

                        // Refresh gauge label after the value and mode are settled.
                        _ = this.SafeDelayAsync(TimeSpan.FromMilliseconds(300), () =>
                        {
                            // Same delayed re-push as the heat branch, for setpointCool.
                            var refreshedDevice = EntityThermostat.GetDevice(deviceId);
                            if (refreshedDevice == null) return;

                            refreshedDevice.NotifyPropertyChanged(
                                "setpointCool",
                                new DriverEntityValue(refreshedDevice.SetpointCool));
                        });
                    }
                    else
                    {
                        LogDebug($"[ERROR] <<-- device.CoolEnabled {device.CoolEnabled}");
                    }
                    break;
                case "hvacauto":
                    if (device.IsHvacModeSupported)
                    {
                        // The reset above cleared the base mode. ReadyHVAC restores it from
                        // LastHVACMode, so the heat or cool gauge stays usable while the preset is
                        // shown.
                        this.ReadyHVAC(deviceId);
                        device.DeviceStatus = "HVAC Auto";
                        device.CurrentTemperatureLabel = "Auto Mode";
                        device.IsHvacAuto = false;
                        device.ModeIcon = "icPlaceholder";
                        device.IsHvacComfort = device.IsHvacStandby = device.IsHvacEconomy = device.IsHvacProtection = true;
                        device.HvacModeOnly = true;
                        this.FireEvent("HvacAutoEvent");
                        if (device.SendMode != "hvacauto")
                        {
                            device.SendMode = "hvacauto";
                            // Presets share one instance number and send an integer in the order
                            // auto 0, comfort 1, standby 2, economy 3, protect 4, only when
                            // SendMode differs.
                            DeviceTransport.HandleCommand(device.DriverId, deviceId, 513, 16131, 0);
                        }
                    }
                    // When presets are unsupported, nothing inside runs. The reset still stands
                    // and the final pushes still run with HvacModeOnly false.
                    break;
                case "hvaccomfort":
                    if (device.IsHvacModeSupported)
                    {
                        this.ReadyHVAC(deviceId);
                        device.DeviceStatus = "Comfort";
                        device.CurrentTemperatureLabel = "Comfort Mode";
                        device.IsHvacComfort = false;
                        device.ModeIcon = "icRemoteButtonBlue";
                        device.IsHvacAuto = device.IsHvacStandby = device.IsHvacEconomy = device.IsHvacProtection = true;
                        device.HvacModeOnly = true;
                        this.FireEvent("HvacComfortEvent");
                        if (device.SendMode != "hvaccomfort")
                        {
                            device.SendMode = "hvaccomfort";
                            DeviceTransport.HandleCommand(device.DriverId, deviceId, 513, 16131, 1);
                        }
                    }
                    break;
                case "hvacstandby":
                    if (device.IsHvacModeSupported)
                    {
                        this.ReadyHVAC(deviceId);
                        device.DeviceStatus = "Standby";
                        device.CurrentTemperatureLabel = "Standby Mode";
                        device.IsHvacStandby = false;
                        device.ModeIcon = "icRemoteButtonYellow";
                        device.IsHvacAuto = device.IsHvacComfort = device.IsHvacEconomy = device.IsHvacProtection = true;
                        device.HvacModeOnly = true;
                        this.FireEvent("HvacStandbyEvent");
                        if (device.SendMode != "hvacstandby")
                        {
                            device.SendMode = "hvacstandby";
                            DeviceTransport.HandleCommand(device.DriverId, deviceId, 513, 16131, 2);
                        }
                    }
                    break;
                case "hvaceconomy":
                    if (device.IsHvacModeSupported)
                    {
                        this.ReadyHVAC(deviceId);
                        device.DeviceStatus = "Economy";
                        device.CurrentTemperatureLabel = "Economy Mode";
                        device.IsHvacEconomy = false;
                        device.ModeIcon = "icRemoteButtonGreen";
                        device.IsHvacAuto = device.IsHvacComfort = device.IsHvacStandby = device.IsHvacProtection = true;
                        device.HvacModeOnly = true;
                        this.FireEvent("HvacEconomyEvent");
                        if (device.SendMode != "hvaceconomy")
                        {
                            device.SendMode = "hvaceconomy";
                            DeviceTransport.HandleCommand(device.DriverId, deviceId, 513, 16131, 3);
                        }
                    }
                    break;
                case "hvacprotect":
                    if (device.IsHvacModeSupported)
                    {
                        this.ReadyHVAC(deviceId);
                        device.DeviceStatus = "Protection";
                        device.CurrentTemperatureLabel = "Building Protection";
                        device.IsHvacProtection = false;
                        device.ModeIcon = "icRemoteButtonRed";
                        device.IsHvacAuto = device.IsHvacComfort = device.IsHvacStandby = device.IsHvacEconomy = true;
                        device.HvacModeOnly = true;
                        this.FireEvent("HvacProtectionEvent");

                        if (device.SendMode != "hvacprotect")
                        {
                            device.SendMode = "hvacprotect";
                            DeviceTransport.HandleCommand(device.DriverId, deviceId, 513, 16131, 4);
                        }
                    }
                    break;
                // An unknown state returns before any push, although the reset at the top has
                // already changed the flags in memory.
                default:
                    LogDebug($"[ERROR] Unsupported state '{state}' received.");
                    return;
            }

            // Push UI updates
            device.NotifyPropertyChanged("thTitle", new DriverEntityValue(device.Title));
            // Title, icon and label are pushed for every recognised state, including a disabled
            // mode that kept its previous icon and label.
            device.NotifyPropertyChanged("modeIcon", new DriverEntityValue(device.ModeIcon));
            device.NotifyPropertyChanged("currentTemperatureLabel", new DriverEntityValue(device.CurrentTemperatureLabel));
            // Preset-mode paths update State and primary buttons separately.
            // Do not overwrite their primary-button suppression here.
            if (!device.HvacModeOnly && state != null &&
                !state.Equals("heat", StringComparison.OrdinalIgnoreCase) &&
                !state.Equals("cool", StringComparison.OrdinalIgnoreCase))
            {
                // Runs for off, auto and any disabled or unsupported request. It is skipped for
                // heat and cool, which already pushed, and for applied presets, where ReadyHVAC
                // pushed its own subset.
                NotifyPrimaryModeState(device);
            }
            device.NotifyPropertyChanged("IsHvacAuto", new DriverEntityValue(device.IsHvacAuto));
            device.NotifyPropertyChanged("IsHvacComfort", new DriverEntityValue(device.IsHvacComfort));
            device.NotifyPropertyChanged("IsHvacStandby", new DriverEntityValue(device.IsHvacStandby));
            device.NotifyPropertyChanged("IsHvacEconomy", new DriverEntityValue(device.IsHvacEconomy));
            device.NotifyPropertyChanged("IsHvacProtection", new DriverEntityValue(device.IsHvacProtection));
            device.NotifyPropertyChanged("IsHvacMode", new DriverEntityValue(this.IsHvacMode));
            device.NotifyPropertyChanged("devicestatus", new DriverEntityValue(this.DeviceStatus));
        }

        /// <summary>
        /// Ready HVAC
        /// </summary>
        private void ReadyHVAC(string deviceId)
        {
            // Re-applies the base mode stored in LastHVACMode after UpdateSystem's reset, for
            // preset requests. For "Heating" or "Cooling" it reloads the cached setpoint and
            // pushes it. At startup ("none") it prefers cool over heat, and it restores nothing if
            // neither is enabled.
            var device = GetDevice(deviceId);
            if (device == null)
            {
                LogDebug($"[ERROR] Device with ID {deviceId} not found.");
                return;
            }

            var mode = device.LastHVACMode;
            // The Cooling branch selects cool, clears the other mode flags and reloads the cool
            // setpoint before pushing them.
            if (mode == "Cooling")
            {
                device.IsCool = false;
                device.CoolModeEnabled = true;
                device.HeatModeEnabled = false;
                device.AutoModeEnabled = false;

                // Restore Cooling from cached incoming/min values.
                LoadCachedSetpointForMode(device, "Cool");

                device.NotifyPropertyChanged("coolModeEnabled", new DriverEntityValue(device.CoolModeEnabled));
                device.NotifyPropertyChanged("heatModeEnabled", new DriverEntityValue(device.HeatModeEnabled));
                device.NotifyPropertyChanged("autoModeEnabled", new DriverEntityValue(device.AutoModeEnabled));
                device.NotifyPropertyChanged("IsCool", new DriverEntityValue(device.IsCool));
                device.NotifyPropertyChanged("setpointCool", new DriverEntityValue(device.SetpointCool));

                LogDebug($"[READY_HVAC][{deviceId}] Restored Cooling gauge. setpointCool={device.SetpointCool}");
            }
            else if (mode == "Heating")
            {
                device.IsHeat = false;
                device.HeatModeEnabled = true;
                device.CoolModeEnabled = false;
                device.AutoModeEnabled = false;

                // Restore Heating from cached incoming/min values.
                LoadCachedSetpointForMode(device, "Heat");

                device.NotifyPropertyChanged("heatModeEnabled", new DriverEntityValue(device.HeatModeEnabled));
                device.NotifyPropertyChanged("coolModeEnabled", new DriverEntityValue(device.CoolModeEnabled));
                device.NotifyPropertyChanged("autoModeEnabled", new DriverEntityValue(device.AutoModeEnabled));
                device.NotifyPropertyChanged("IsHeat", new DriverEntityValue(device.IsHeat));
                device.NotifyPropertyChanged("setpointHeat", new DriverEntityValue(device.SetpointHeat));

                LogDebug($"[READY_HVAC][{deviceId}] Restored Heating gauge. setpointHeat={device.SetpointHeat}");
            }
            else if (mode == "Off")
            {
                // Off has no setpoint to restore. Only the selection and the three mode-enabled
                // flags are pushed.
                device.IsOff = false;
                device.HeatModeEnabled = false;
                device.CoolModeEnabled = false;
                device.AutoModeEnabled = false;

                device.NotifyPropertyChanged("IsOff", new DriverEntityValue(device.IsOff));
                device.NotifyPropertyChanged("heatModeEnabled", new DriverEntityValue(device.HeatModeEnabled));
                device.NotifyPropertyChanged("coolModeEnabled", new DriverEntityValue(device.CoolModeEnabled));
                device.NotifyPropertyChanged("autoModeEnabled", new DriverEntityValue(device.AutoModeEnabled));

                LogDebug($"[READY_HVAC][{deviceId}] Restored Off state.");
            }
            else if (mode == "Auto")
            {
                device.IsAuto = false;
                device.AutoModeEnabled = true;
                device.HeatModeEnabled = false;
                device.CoolModeEnabled = false;

                device.NotifyPropertyChanged("IsAuto", new DriverEntityValue(device.IsAuto));
                device.NotifyPropertyChanged("autoModeEnabled", new DriverEntityValue(device.AutoModeEnabled));
                device.NotifyPropertyChanged("heatModeEnabled", new DriverEntityValue(device.HeatModeEnabled));
                device.NotifyPropertyChanged("coolModeEnabled", new DriverEntityValue(device.CoolModeEnabled));

                LogDebug($"[READY_HVAC][{deviceId}] Restored Auto state.");
            }
            else if (mode == "none" && device.CoolEnabled)
            {
                // Fallback before any primary mode has been applied. LastHVACMode stays "none", so
                // the same fallback runs on the next preset request.
                device.CoolModeEnabled = true;
                device.IsCool = false;

                LoadCachedSetpointForMode(device, "Cool");

                device.NotifyPropertyChanged("coolModeEnabled", new DriverEntityValue(device.CoolModeEnabled));
                device.NotifyPropertyChanged("IsCool", new DriverEntityValue(device.IsCool));
                device.NotifyPropertyChanged("setpointCool", new DriverEntityValue(device.SetpointCool));

                LogDebug($"[READY_HVAC][{deviceId}] Fallback restored Cooling gauge. setpointCool={device.SetpointCool}");
            }
            else if (mode == "none" && device.HeatEnabled)
            {
                device.HeatModeEnabled = true;
                device.IsHeat = false;

                LoadCachedSetpointForMode(device, "Heat");

                device.NotifyPropertyChanged("heatModeEnabled", new DriverEntityValue(device.HeatModeEnabled));
                device.NotifyPropertyChanged("IsHeat", new DriverEntityValue(device.IsHeat));
                device.NotifyPropertyChanged("setpointHeat", new DriverEntityValue(device.SetpointHeat));

                LogDebug($"[READY_HVAC][{deviceId}] Fallback restored Heating gauge. setpointHeat={device.SetpointHeat}");
            }
        }
        /// <summary>
        /// Mode / Hvac Triggers
        /// </summary>
        [EntityCommand(Id = "off")]
        public void OffTrigger()
        {
            // The entity command with id "off" uses the same debounced path as extension:off.
            PendingHVACMode = "off";
            RateLimitTimer();
        }

        [EntityCommand(Id = "auto")]
        public void AutoTrigger()
        {
            PendingHVACMode = "auto";
            RateLimitTimer();
        }

        [EntityCommand(Id = "heat")]
        public void HeatTrigger()
        {
            PendingHVACMode = "heat";
            RateLimitTimer();
        }

        [EntityCommand(Id = "cool")]
        public void CoolTrigger()
        {
            PendingHVACMode = "cool";
            RateLimitTimer();
        }

        [EntityCommand(Id = "hvacauto")]
        public void HvacAutoTrigger()
        {
            // Direct preset click -> process immediately, no RateLimitTimer.
            this.UpdateSystem(this.ControllerId, "hvacauto");
        }

        [EntityCommand(Id = "extension:hvacauto", FriendlyName = "HVAC Auto")]
        [Crestron.DeviceDrivers.SDK.EntityModel.Attributes.EntityCommandMetadataAttribute(Programmable = true)]
        public void HVACAuto()
        {
            LogDebug("[CH] HVAC Auto command invoked from CH.");
            // Same path as the hvacauto trigger, plus a log entry.
            this.UpdateSystem(this.ControllerId, "hvacauto");
        }

        [EntityCommand(Id = "hvaccomfort")]
        public void HvacComfortTrigger()
        {
            // Direct, undebounced call, like the other preset triggers.
            this.UpdateSystem(this.ControllerId, "hvaccomfort");
        }

        [EntityCommand(Id = "extension:hvaccomfort", FriendlyName = "HVAC Comfort")]
        [Crestron.DeviceDrivers.SDK.EntityModel.Attributes.EntityCommandMetadataAttribute(Programmable = true)]
        public void HVACComfort()
        {
            LogDebug("[CH] HVAC Comfort command invoked from CH.");
            this.UpdateSystem(this.ControllerId, "hvaccomfort");
        }

        [EntityCommand(Id = "hvacstandby")]
        public void HvacStandbyTrigger()
        {
            this.UpdateSystem(this.ControllerId, "hvacstandby");
        }

        [EntityCommand(Id = "extension:hvacstandby", FriendlyName = "HVAC Standby")]
        [Crestron.DeviceDrivers.SDK.EntityModel.Attributes.EntityCommandMetadataAttribute(Programmable = true)]
        public void HVACStandby()
        {
            LogDebug("[CH] HVAC Standby command invoked from CH.");
            this.UpdateSystem(this.ControllerId, "hvacstandby");
        }

        [EntityCommand(Id = "hvaceconomy")]
        public void HvacEconomyTrigger()
        {
            this.UpdateSystem(this.ControllerId, "hvaceconomy");
        }

        [EntityCommand(Id = "extension:hvaceconomy", FriendlyName = "HVAC Economy")]
        [Crestron.DeviceDrivers.SDK.EntityModel.Attributes.EntityCommandMetadataAttribute(Programmable = true)]
        public void HVACEconomy()
        {
            LogDebug("[CH] HVAC Economy command invoked from CH.");
            this.UpdateSystem(this.ControllerId, "hvaceconomy");
        }

        [EntityCommand(Id = "hvacprotect")]
        public void HvacProtectTrigger()
        {
            this.UpdateSystem(this.ControllerId, "hvacprotect");
        }

        [EntityCommand(Id = "extension:hvacprotect", FriendlyName = "HVAC Protect")]
        [Crestron.DeviceDrivers.SDK.EntityModel.Attributes.EntityCommandMetadataAttribute(Programmable = true)]
        public void HVACProtect()
        {
            LogDebug("[CH] HVAC Protect command invoked from CH.");
            this.UpdateSystem(this.ControllerId, "hvacprotect");
        }
        // Only in CH
        [EntityCommand(Id = "hvacModes")]
        public void HvacToggleModeTrigger()
        {
            // Flips the panel flag and marks every preset except the one in SendMode as
            // unselected. For example, with SendMode "hvaceconomy", IsHvacEconomy keeps its value
            // and the other four become true.
            this.IsHvacMode = !this.IsHvacMode;
            LogDebug($"[UPDATE] Hvac Mode Setting Visible for all Modes = {IsHvacMode}.");
            this.NotifyPropertyChanged("IsHvacMode", new DriverEntityValue(this.IsHvacMode));

            if (this.SendMode != "hvacauto") this.IsHvacAuto = true;
            if (this.SendMode != "hvaccomfort") this.IsHvacComfort = true;
            if (this.SendMode != "hvacstandby") this.IsHvacStandby = true;
            if (this.SendMode != "hvaceconomy") this.IsHvacEconomy = true;
            if (this.SendMode != "hvacprotect") this.IsHvacProtection = true;

            this.NotifyPropertyChanged("IsHvacAuto", new DriverEntityValue(this.IsHvacAuto));
            this.NotifyPropertyChanged("IsHvacComfort", new DriverEntityValue(this.IsHvacComfort));
            this.NotifyPropertyChanged("IsHvacStandby", new DriverEntityValue(this.IsHvacStandby));
            this.NotifyPropertyChanged("IsHvacEconomy", new DriverEntityValue(this.IsHvacEconomy));
            this.NotifyPropertyChanged("IsHvacProtection", new DriverEntityValue(this.IsHvacProtection));
        }
        #endregion

        /// <summary>
        /// Waits for the delay, then runs the action unless this instance was disposed or the
        /// registered device is gone. A call made after Dispose returns immediately. Cancellation
        /// and ObjectDisposedException end it silently, and other exceptions are logged, so callers
        /// can discard the returned task.
        /// </summary>
        private async Task SafeDelayAsync(TimeSpan delay, Action action)
        {
            CancellationToken token;

            lock (_lifecycleLock)
            {
                if (_disposed || _disposeCts == null || _disposeCts.IsCancellationRequested)
                    return;

                // The token is captured under the lock because Dispose nulls _disposeCts. Reading
                // it later could find no source at all.
                token = _disposeCts.Token;
            }

            try
            {
                // ConfigureAwait(false) lets the continuation run on a thread pool thread.
                // Cancelling during the wait raises TaskCanceledException.
                await Task.Delay(delay, token).ConfigureAwait(false);

                lock (_lifecycleLock)
                {
                    // Checked again after the wait because Dispose may have run while the delay
                    // was pending.
                    if (_disposed || _disposeCts == null || _disposeCts.IsCancellationRequested)
                        return;
                }

                // Checks the registered instance, so the action is dropped when no device is
                // registered under this instance's ControllerId or that device is disposed.
                var device = GetDevice(ControllerId);
                if (device == null || device._disposed) return;

                action?.Invoke();
            }
            catch (TaskCanceledException)
            {
            }
            catch (ObjectDisposedException)
            {
            }
            catch (Exception ex)
            {
                LogDebug($"[ERROR] SafeDelayAsync failed: {ex.Message}");
            }
        }
    }
}
