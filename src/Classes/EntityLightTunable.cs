/*
 * Represents a light with dimmer level, hue, saturation, colour temperature, on/off and online
 * state as a Crestron driver entity, and passes values between the control system and a device
 * transport. Incoming commands store pending values and re-arm a 250 ms one-shot timer. When that
 * timer fires, RateLimitCallback moves the pending values into the Set* properties, raises
 * property-changed notifications and sends commands through DeviceTransport. Device feedback takes
 * the reverse path: the feedback methods store values and re-arm a 400 ms timer whose callback
 * publishes only the values that changed. Every instance is kept in a static registry keyed by
 * controller ID, and methods that take a controllerId act on the instance found there rather than
 * on this one. Raise and lower commands run repeating 354 ms timers that step the level or the
 * Kelvin value and stop themselves after about 10 seconds.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK.EntityModel;
using Crestron.DeviceDrivers.SDK.EntityModel.Attributes;

namespace VELLERA
{
    /// <summary>
    /// Driver entity for a color and white tunable light.
    /// </summary>
    public class EntityLightTunable : ReflectedAttributeDriverEntity, IDisposable
    {
        private readonly Action<string, double, double, double, long, long, bool?> _setEntityState;
        private string DriverId { get; set; } = string.Empty;
        /// <summary>
        /// One-shot debounce timer for outgoing commands. RateLimitTimer creates it on the first
        /// command and pushes it back on each later one, so a burst of commands is processed once,
        /// after the last command.
        /// </summary>
        private Timer? _RateLimitTimer;
        /// <summary>
        /// One-shot debounce timer for device feedback. FeedbackObject disposes it and sets it to
        /// null after it fires, so the next feedback creates a new timer.
        /// </summary>
        private Timer? _RateLimitFeedback;
        /// <summary>
        /// Repeating timer that steps the dimmer while a raise or lower is held.
        /// </summary>
        private Timer? _dimmerActionTimer;
        /// <summary>
        /// One-shot guard that ends a held dimmer raise or lower after about 10 seconds, even if no
        /// stop command arrives.
        /// </summary>
        private Timer? _dimmerAutoStopTimer;
        /// <summary>
        /// Command debounce in milliseconds. Two setLevel calls 100 ms apart run the callback once,
        /// 250 ms after the second call.
        /// </summary>
        private const int RateLimitDelay = 250;
        /// <summary>
        /// Feedback debounce in milliseconds, measured from the last feedback value received.
        /// </summary>
        private const int FeedbackDelay = 400;
        private static void LogDebug(string message)
        {
            MyLogger.LogDebug("E.LightColor", message);
        }
        /// <summary>
        /// Published with a step of 0.01 by the constructor. The setters of these properties never
        /// notify, so each assignment must be followed by its Trigger method for the change to
        /// reach the control system.
        /// </summary>
        [EntityProperty(Id = "lightDimmer:levelRange")]
        public DriverEntityValueRelativeRange? LightDimmerLevelRange { get; set; }
        private void TriggerLightDimmerLevelRangeChangedEvent()
        {
            NotifyPropertyChanged("lightDimmer:levelRange", new DriverEntityValue(LightDimmerLevelRange));
        }

        [EntityProperty(Id = "lightDimmerConfiguration:minimumLevelRange")]
        public DriverEntityValueRelativeRange? LightDimmerConfigurationMinimumLevelRange { get; set; }
        private void TriggerLightDimmerConfigurationMinimumLevelRangeChangedEvent()
        {
            NotifyPropertyChanged("lightDimmerConfiguration:minimumLevelRange", new DriverEntityValue(LightDimmerConfigurationMinimumLevelRange));
        }

        [EntityProperty(Id = "lightDimmerConfiguration:maximumLevelRange")]
        public DriverEntityValueRelativeRange? LightDimmerConfigurationMaximumLevelRange { get; set; }
        private void TriggerLightDimmerConfigurationMaximumLevelRangeChangedEvent()
        {
            NotifyPropertyChanged("lightDimmerConfiguration:maximumLevelRange", new DriverEntityValue(LightDimmerConfigurationMaximumLevelRange));
        }

        /// <summary>
        /// Bounded by the relative range named in the attribute. The constructor sets it to 0.0,
        /// and the maximum level to 1.0.
        /// </summary>
        [EntityProperty(Id = "lightDimmerConfiguration:minimumLevel", RelativeRangeProperty = "lightDimmerConfiguration:minimumLevelRange")]
        public double LightDimmerConfigurationMinimumLevel { get; set; }
        private void TriggerLightDimmerConfigurationMinimumLevelChangedEvent()
        {
            NotifyPropertyChanged("lightDimmerConfiguration:minimumLevel", new DriverEntityValue(LightDimmerConfigurationMinimumLevel));
        }

        [EntityProperty(Id = "lightDimmerConfiguration:maximumLevel", RelativeRangeProperty = "lightDimmerConfiguration:maximumLevelRange")]
        public double LightDimmerConfigurationMaximumLevel { get; set; }
        private void TriggerLightDimmerConfigurationMaximumLevelChangedEvent()
        {
            NotifyPropertyChanged("lightDimmerConfiguration:maximumLevel", new DriverEntityValue(LightDimmerConfigurationMaximumLevel));
        }

        [EntityProperty(Id = "lightColor:hueRange")]
        public DriverEntityValueRelativeRange? LightColorHueRange { get; set; }
        private void TriggerLightColorHueRangeChangedEvent()
        {
            NotifyPropertyChanged("lightColor:hueRange", new DriverEntityValue(LightColorHueRange));
        }

        [EntityProperty(Id = "lightColor:saturationRange")]
        public DriverEntityValueRelativeRange? LightColorSaturationRange { get; set; }
        private void TriggerLightColorSaturationRangeChangedEvent()
        {
            NotifyPropertyChanged("lightColor:saturationRange", new DriverEntityValue(LightColorSaturationRange));
        }

        /// <summary>
        /// Absolute Kelvin range, unlike the relative 0–1 ranges above. It is rebuilt with a step
        /// of 200 whenever either bound changes.
        /// </summary>
        [EntityProperty(Id = "lightColorTemperature:range", Units = "Kelvin")]
        public DriverEntityValueRange? LightColorTemperatureRange { get; set; }
        private void TriggerLightColorTemperatureRangeChangedEvent()
        {
            NotifyPropertyChanged("lightColorTemperature:range", new DriverEntityValue(LightColorTemperatureRange));
        }

        /// <summary>
        /// Sets the lower Kelvin bound on the instance registered under controllerId and
        /// republishes the range; an unknown ID does nothing. If the new minimum exceeds the
        /// current maximum, the two bounds are swapped. Example: with bounds 2000..6500, a call
        /// with 7000 sets KelvinMin to 7000, then the swap produces 6500..7000.
        /// </summary>
        public void SetColorTemperatureMinRange(string controllerId, ushort colorTempMin)
        {
            var device = GetDevice(controllerId);
            if (device != null)
            {
                device.KelvinMin = colorTempMin;
                // The swap keeps KelvinMin <= KelvinMax, which every Kelvin range check in this
                // class relies on.
                if (device.KelvinMax < device.KelvinMin)
                {
                    ushort temp = device.KelvinMin;
                    device.KelvinMin = device.KelvinMax;
                    device.KelvinMax = temp;
                }
                double min = Math.Round((double)device.KelvinMin);
                double max = Math.Round((double)device.KelvinMax);
                LogDebug($"[UPDATE] SetColorTemperatureMinRange Updated Range: Min = {min}, Max = {max}");
                // The step of 200 matches the 200 K increment used by AdjustColorTempLevel.
                device.LightColorTemperatureRange = new DriverEntityValueRange(min, max, 200);
                device.TriggerLightColorTemperatureRangeChangedEvent();
            }
        }

        /// <summary>
        /// Mirror of SetColorTemperatureMinRange for the upper bound. A maximum below the current
        /// minimum is swapped, so 1500 against 2000..6500 gives 1500..2000.
        /// </summary>
        public void SetColorTemperatureMaxRange(string controllerId, ushort colorTempMax)
        {
            var device = GetDevice(controllerId);
            if (device != null)
            {
                device.KelvinMax = colorTempMax;
                if (device.KelvinMax < device.KelvinMin)
                {
                    ushort temp = device.KelvinMin;
                    device.KelvinMin = device.KelvinMax;
                    device.KelvinMax = temp;
                }
                double min = Math.Round((double)device.KelvinMin);
                double max = Math.Round((double)device.KelvinMax);
                LogDebug($"[UPDATE] SetColorTemperatureMaxRange Updated Range: Min = {min}, Max = {max}");
                device.LightColorTemperatureRange = new DriverEntityValueRange(min, max, 200);
                device.TriggerLightColorTemperatureRangeChangedEvent();
            }
        }

        /// <summary>
        /// Changed only through LightMode, which also keeps LightModeColorIsOn in step with it.
        /// </summary>
        [EntityProperty(Id = "lightTunable:mode")]
        public LightTunableTuningMode LightTunableMode { get; set; }
        private void TriggerLightTunableModeChangedEvent()
        {
            NotifyPropertyChanged("lightTunable:mode", CreateValueForObject(LightTunableMode));
            LogDebug($"[NOTICE] LightTunableTuningMode changing here [lightTunable:mode:{LightTunableMode}]");
        }

        /// <summary>
        /// The constructor sets this to Fixture.
        /// </summary>
        [EntityProperty(Id = "lightType:variant")]
        public Variant LightTypeVariant { get; set; }
        private void TriggerLightTypeVariantChangedEvent()
        {
            NotifyPropertyChanged("lightType:variant", CreateValueForObject(LightTypeVariant));
            LogDebug($"[NOTICE] {LightTypeVariant} changing here [lightType:variant]");
        }

        /// <summary>
        /// A registry of all EntityLightTunable instances, indexed by device ID.
        /// </summary>
        private static readonly ConcurrentDictionary<string, EntityLightTunable> Devices = new ConcurrentDictionary<string, EntityLightTunable>();

        /// <summary>
        /// Registers a new device instance with its unique ID.
        /// </summary>
        /// <param name="deviceId">The unique identifier for the device.</param>
        /// <param name="device">The device instance to register.</param>
        public static void RegisterDevice(string deviceId, EntityLightTunable device)
        {
            // An earlier instance under the same ID is disposed first so its timers stop. The new
            // instance then overwrites the entry.
            if (Devices.TryGetValue(deviceId, out var existing))
            {
                existing.Dispose(); // Clean up stale device
            }

            Devices[deviceId] = device;
        }

        /// <summary>
        /// Retrieves a device instance by its unique ID.
        /// </summary>
        /// <param name="deviceId">The unique identifier for the device.</param>
        /// <returns>The corresponding EntityLightTunable instance, or null if not found.</returns>
        public static EntityLightTunable? GetDevice(string deviceId)
        {
            // Returns null for an unknown ID. Every caller in this class checks for that and
            // returns without doing anything.
            return Devices.TryGetValue(deviceId, out var device) ? device : null;
        }

        /// <summary>
        /// Removes a device instance by its unique ID.
        /// </summary>
        /// <param name="deviceId">The unique identifier for the device.</param>
        /// <returns>True if the device was successfully removed, false otherwise.</returns>
        public static bool RemoveDevice(string deviceId)
        {
            // Removes whatever instance is stored under the ID, whether or not it is the one the
            // caller holds.
            return Devices.TryRemove(deviceId, out _);
        }

        /// <summary>
        /// Returns a read-only list of all registered device instances.
        /// </summary>
        /// <returns>A read-only list of device instances.</returns>
        public static IReadOnlyCollection<EntityLightTunable> GetAllDevices()
        {
            // Copies the values into a new list, so later registrations or removals do not change
            // what the caller holds.
            return Devices.Values.ToList().AsReadOnly();
        }

        /// <summary>
        /// Dispose of resources held by the driver instance.
        /// </summary>
        public override void Dispose()
        {
            // Each timer is disposed in its own try block, so a failure on one does not keep the
            // rest running. Setting the fields to null lets the start and re-arm methods create
            // new timers if they are called again.
            try
            {
                _RateLimitTimer?.Dispose();
                _RateLimitTimer = null;
            }
            catch { }
            try
            {
                _RateLimitFeedback?.Dispose();
                _RateLimitFeedback = null;
            }
            catch { }
            try
            {
                _dimmerActionTimer?.Dispose();
                _dimmerActionTimer = null;
            }
            catch { }
            try
            {
                _dimmerAutoStopTimer?.Dispose();
                _dimmerAutoStopTimer = null;
            }
            catch { }
            try
            {
                colorTempTimer?.Dispose();
                colorTempTimer = null;
            }
            catch { }
            try
            {
                colorTempTimeoutTimer?.Dispose();
                colorTempTimeoutTimer = null;
            }
            catch { }
            // The registry entry is removed only after all timers are stopped. This instance and
            // its controller ID are handed to the registry helper.
            RuntimeDeviceRegistry.RemoveIfOwned(Devices, ControllerId, this);
            LogDebug($"[DISPOSED] EntityLightTunable for {ControllerId}");
        }

        [EntityProperty(Id = "onlineIndicator:isOnline")]
        public bool OnlineIndicatorIsOnline { get; set; } = false;
        private void TriggerOnlineIndicatorIsOnlineChangedEvent()
        {
            NotifyPropertyChanged("onlineIndicator:isOnline", new DriverEntityValue(OnlineIndicatorIsOnline));
        }
        /// <summary>
        /// Sets and publishes the online flag of the instance registered under controllerId. An
        /// unknown ID is ignored.
        /// </summary>
        public void ChangeStatus(string controllerId, bool Online)
        {
            var device = GetDevice(controllerId);
            if (device == null)
            {
                return;

            }
            device.OnlineIndicatorIsOnline = Online;
            device.TriggerOnlineIndicatorIsOnlineChangedEvent();
        }
        /// <summary>
        /// Raise and lower flags. While one direction is active, the command for the opposite
        /// direction is ignored.
        /// </summary>
        private bool IsLevelRaising { get; set; } = false;
        private bool IsLevelLowering { get; set; } = false;
        private bool IsTempRaising { get; set; } = false;
        private bool IsTempLowering { get; set; } = false;
        /// <summary>
        /// Last on/off state that LevelChangeEvent acted on. A dimmer edge at 0 or 1 is compared
        /// with it.
        /// </summary>
        private bool PreviousIsOnState { get; set; } = false;
        private bool NewState { get; set; } = true;
        /// <summary>
        /// Set when IsOnEvent sends an on/off level and cleared when a mid-range level is sent.
        /// LevelChangeEvent uses it to decide whether an edge must be sent again.
        /// </summary>
        private bool WasExplicitCommand { get; set; } = false;
        /// <summary>
        /// True while the mode is Color. It chooses the hue/saturation branch in RateLimitCallback
        /// over the Kelvin branches.
        /// </summary>
        private bool LightModeColorIsOn { get; set; } = false;
        /// <summary>
        /// Pending command values, where -1 means nothing is pending. Commands write them and the
        /// rate-limit callback consumes them and resets them to -1.
        /// </summary>
        private double PendingLevel { get; set; } = -1;
        private double PendingHue { get; set; } = -1;
        private double PendingSaturation { get; set; } = -1;
        private long PendingKelvin { get; set; } = -1;
        /// <summary>
        /// Last values published or sent. They suppress duplicate notifications and give the
        /// off-state Kelvin path a value to resend.
        /// </summary>
        private double PreviousLevel { get; set; } = -1;
        private double PreviousLightHueLevel { get; set; } = -1;
        private double PreviousLightSaturationLevel { get; set; } = -1;
        private long PreviousKelvin { get; set; } = -1;
        /// <summary>
        /// Default Kelvin bounds, 2000..6500. The range setters can change them.
        /// </summary>
        private ushort KelvinMin { get; set; } = 2000;
        private ushort KelvinMax { get; set; } = 6500;
        /// <summary>
        /// Values reported by the device and waiting for FeedbackObject, with -1 for none. Because
        /// -1 is below zero and below any KelvinMin, an empty slot is skipped by its range check.
        /// </summary>
        private double FeedbackLevel { get; set; } = -1;
        /// <summary>
        /// Last level confirmed by the device. With HasConfirmedLevel it lets LevelChangeEvent skip
        /// sending a level the device already reported.
        /// </summary>
        private double LastConfirmedLevel { get; set; } = -1;
        private bool HasConfirmedLevel { get; set; } = false;
        private long FeedbackKelvin { get; set; } = -1;
        /// <summary>
        /// Last Kelvin confirmed by the device. HasConfirmedKelvin is cleared when the mode
        /// switches to Color, which forces the next Kelvin value to be sent.
        /// </summary>
        private long LastConfirmedKelvin { get; set; } = -1;
        private bool HasConfirmedKelvin { get; set; } = false;
        private double FeedbackSat { get; set; } = -1;
        private double FeedbackHue { get; set; } = -1;

        /// <summary>
        /// EntityLightTunable constructor.
        /// </summary>
        /// <param name="controllerId">Controller ID from which the entity is created.</param>
        /// <param name="setEntityState">Action Called into to set entity state.</param>
        /// <param name="driverId">Driver ID of ColorLight is needed.</param>
        public EntityLightTunable(string controllerId, Action<string, double, double, double, long, long, bool?> setEntityState, string driverId)
            : base(controllerId)
        {
            // Publishes every default range, level and flag, then registers the instance last. A
            // lookup by ID therefore only finds a fully set-up instance. A failure is logged and
            // rethrown, which leaves the instance unregistered.
            try
            {
                DriverId = driverId;
                _setEntityState = setEntityState;

                // Every relative range gets a step of 0.01, matching the two-decimal rounding
                // applied to levels elsewhere.
                LightDimmerLevelRange = new DriverEntityValueRelativeRange(0.01);
                TriggerLightDimmerLevelRangeChangedEvent();

                LightDimmerConfigurationMinimumLevelRange = new DriverEntityValueRelativeRange(0.01);
                TriggerLightDimmerConfigurationMinimumLevelRangeChangedEvent();

                LightDimmerConfigurationMaximumLevelRange = new DriverEntityValueRelativeRange(0.01);
                TriggerLightDimmerConfigurationMaximumLevelRangeChangedEvent();

                LightDimmerConfigurationMinimumLevel = 0.0;
                TriggerLightDimmerConfigurationMinimumLevelChangedEvent();

                LightDimmerConfigurationMaximumLevel = 1.0;
                TriggerLightDimmerConfigurationMaximumLevelChangedEvent();

                LightColorHueRange = new DriverEntityValueRelativeRange(0.01);
                TriggerLightColorHueRangeChangedEvent();

                LightColorSaturationRange = new DriverEntityValueRelativeRange(0.01);
                TriggerLightColorSaturationRangeChangedEvent();

                // Uses the default bounds 2000..6500 with a step of 200.
                LightColorTemperatureRange = new DriverEntityValueRange(KelvinMin, KelvinMax, 200);
                TriggerLightColorTemperatureRangeChangedEvent();

                LightTypeVariant = Variant.Fixture;
                TriggerLightTypeVariantChangedEvent();

                // Publishes the initial offline state (false).
                TriggerOnlineIndicatorIsOnlineChangedEvent();

                // Any earlier instance with the same controller ID is disposed here, inside
                // RegisterDevice.
                RegisterDevice(controllerId, this);
            }
            catch (Exception ex)
            {
                LogDebug($"[ERROR] {DriverId} EntityLightTunable in constructor: {ex.Message}");
                throw;
            }
        }

        /// <summary>
        /// A CommandFunction data type pulse, high, and low.
        /// </summary>
        [EntityDataType(Id = "crestron:CommandFunction")]
        public enum CommandFunction { Pulse, High, Low };

        /// <summary>
        /// A LightTunableTuningMode data type color or white.
        /// </summary>
        [EntityDataType(Id = "lightTunable:TuningMode")]
        public enum LightTunableTuningMode { Color, White };

        /// <summary>
        /// A Variant data type load or fixture.
        /// </summary>
        [EntityDataType(Id = "lightType:Variant")]
        public enum Variant { Load, Fixture };

        /// <summary>
        /// Changed by on/off feedback, by on/off commands and by dimmer edges in LevelChangeEvent.
        /// </summary>
        [EntityProperty(Id = "light:isOn")]
        public bool IsOn { get; private set; }

        /// <summary>
        /// Last on/off state reported by the device. HasIncomingIsOn stays false until the first
        /// report, so the first on/off command is always sent.
        /// </summary>
        public bool IncomingIsOn { get; private set; }
        public bool HasIncomingIsOn { get; private set; }

        /// <summary>
        /// Records the reported on/off state and publishes it right away, without the feedback
        /// debounce used for the levels.
        /// </summary>
        public void IsonFeedback(string controllerId, bool state)
        {
            var device = GetDevice(controllerId);
            if (device == null)
            {
                return;
            }
            LogDebug($"[NOTICE][FEEDBACK] Ison was:{device.IsOn} now setting :{state}");
            device.IncomingIsOn = state;
            device.HasIncomingIsOn = true;
            device.IsOn = state;
            device.NotifyPropertyChanged("light:isOn", new DriverEntityValue(device.IsOn));
        }


        /// <summary>
        /// Rejects values outside 0..1. An accepted value is stored as the confirmed level, so
        /// LevelChangeEvent will not send it back, and is queued to be published after the 400 ms
        /// debounce.
        /// </summary>
        public void LevelFeedback(string controllerId, double level)
        {
            var device = GetDevice(controllerId);
            if (device == null)
            {
                return;
            }
            if (level < 0 || level > 1)
            {
                LogDebug($"[ERROR] level is out of range (0.0 - 1.0). Operation aborted.");
                return;
            }
            LogDebug($"[NOTICE][FEEDBACK] Level:{device.SetLevel} FeedbackLevel:{device.FeedbackLevel} new level:{level}.");
            device.LastConfirmedLevel = level;
            device.HasConfirmedLevel = true;
            device.FeedbackLevel = level;
            device.FeedbackLimiter();
        }
        /// <summary>
        /// Rejects values outside the current Kelvin bounds; with 2000..6500, a report of 1800 is
        /// dropped. An accepted value is stored as the confirmed Kelvin, switches the mode to White
        /// and is queued for publishing.
        /// </summary>
        public void KelvinFeedback(string controllerId, ushort level)
        {
            var device = GetDevice(controllerId);
            if (device == null)
            {
                return;
            }
            if (level < device.KelvinMin || level > device.KelvinMax)
            {
                LogDebug($"[ERROR] level is out of range :{level} KelvinMax{device.KelvinMax} KelvinMin:{device.KelvinMin}." );
                return;
            }
            LogDebug($"[NOTICE][FEEDBACK] Level:{device.SetLevel} FeedbackKelvin:{device.FeedbackKelvin} new level:{level}.");
            device.LastConfirmedKelvin = level;
            device.HasConfirmedKelvin = true;
            device.FeedbackKelvin = level;
            // A Kelvin report means the lamp is in white mode, so the mode is switched before
            // publishing.
            device.LightMode(controllerId, "ct");
            device.FeedbackLimiter();

        }

        /// <summary>
        /// Rounds to two decimals before the range check, so 1.004 becomes 1.0 and is accepted.
        /// Saturation keeps no confirmed value; it only switches the mode to Color and queues the
        /// value.
        /// </summary>
        public void SatFeedback(string controllerId, double level)
        {
            level = Math.Round(level, 2);
            var device = GetDevice(controllerId);
            if (device == null)
            {
                return;
            }
            if (level < 0 || level > 1)
            {
                LogDebug($"[ERROR] Saturation level out of range (0.0 - 1.0): {level}. Operation aborted.");
                return;
            }
            LogDebug($"[NOTICE][FEEDBACK] Level:{device.SetLevel} FeedbackSat:{device.FeedbackSat} new level:{level}.");
            device.FeedbackSat = level;
            device.LightMode(controllerId, "hs");
            device.FeedbackLimiter();
        }


        /// <summary>
        /// Same handling as SatFeedback, applied to hue: round to two decimals, check 0..1, switch
        /// to Color and queue.
        /// </summary>
        public void HueFeedback(string controllerId, double level)
        {
            level = Math.Round(level, 2);
            var device = GetDevice(controllerId);
            if (device == null)
            {
                return;
            }
            if (level < 0 || level > 1)
            {
                LogDebug($"[ERROR] Hue level out of range (0.0 - 1.0): { level}. Operation aborted.");
                return;
            }
            LogDebug($"[NOTICE][FEEDBACK] Level:{device.SetLevel} FeedbackHue:{device.FeedbackHue} new level:{level}." );
            device.FeedbackHue = level;
            device.LightMode(controllerId, "hs");
            device.FeedbackLimiter();
        }
        /// <summary>
        /// Creates the feedback timer or pushes it back by 400 ms. Several reports arriving within
        /// that window produce one publish carrying the latest value of each kind.
        /// </summary>
        private void FeedbackLimiter()
        {
            if (_RateLimitFeedback == null)
            {
                _RateLimitFeedback = new Timer(FeedbackObject, null, FeedbackDelay, Timeout.Infinite);
            }
            else
            {
                _RateLimitFeedback.Change(FeedbackDelay, Timeout.Infinite);
            }
        }
        /// <summary>
        /// Treats differences of 0.001 or less as equal. For example, 0.5 and 0.5005 count as
        /// unchanged.
        /// </summary>
        private bool HasChanged(double current, double next)
        {
            return Math.Abs(current - next) > FeedbackEpsilon;
        }
        /// <summary>
        /// Runs on a timer thread. Each queued feedback value that is in range is consumed (reset
        /// to -1) and published only if it differs from the matching Set* value. Level, hue and
        /// saturation are compared with the epsilon; Kelvin is compared exactly.
        /// </summary>
        private void FeedbackObject(object? state)
        {
            try
            {
                var device = GetDevice(ControllerId);
                if (device == null)
                {
                    return;
                }

                bool changed = false;
                string summary = string.Empty;
                if (device.FeedbackLevel >= 0.0 && device.FeedbackLevel <= 1.0)
                {
                    double value = device.FeedbackLevel;
                    // The slot is cleared before the comparison, so an unchanged value is still
                    // consumed and not processed again.
                    device.FeedbackLevel = -1;
                    if (HasChanged(device.SetLevel, value))
                    {
                        device.SetLevel = value;
                        device.NotifyPropertyChanged("lightDimmer:level", new DriverEntityValue(device.SetLevel));
                        changed = true;
                        summary += $" Level=[{device.SetLevel:0.##}]";
                    }
                }

                // The empty marker -1 is below any KelvinMin, so this check also skips an empty
                // slot.
                if (device.FeedbackKelvin >= device.KelvinMin && device.FeedbackKelvin <= device.KelvinMax)
                {
                    long value = device.FeedbackKelvin;
                    device.FeedbackKelvin = -1;
                    if (device.SetKelvin != value)
                    {
                        device.SetKelvin = value;
                        device.NotifyPropertyChanged("lightColorTemperature:level", new DriverEntityValue(device.SetKelvin));
                        changed = true;
                        summary += $" Kelvin=[{device.SetKelvin}]";
                    }
                }

                if (device.FeedbackHue >= 0.0 && device.FeedbackHue <= 1.0)
                {
                    double value = device.FeedbackHue;
                    device.FeedbackHue = -1;
                    if (HasChanged(device.SetHue, value))
                    {
                        device.SetHue = value;
                        NotifyPropertyChanged("lightColor:hue", new DriverEntityValue(device.SetHue));
                        changed = true;
                        summary += $" Hue=[{device.SetHue:0.##}]";
                    }
                }

                if (device.FeedbackSat >= 0.0 && device.FeedbackSat <= 1.0)
                {
                    double value = device.FeedbackSat;
                    device.FeedbackSat = -1;
                    if (HasChanged(device.SetSaturation, value))
                    {
                        device.SetSaturation = value;
                        NotifyPropertyChanged("lightColor:saturation", new DriverEntityValue(device.SetSaturation));
                        changed = true;
                        summary += $" Sat=[{device.SetSaturation:0.##}]";
                    }
                }

                // The summary lists only the values that changed, so a batch with no changes logs
                // nothing.
                if (changed)
                    LogDebug($"[FB][APPLY] {ControllerId}{summary}");
            }
            catch (Exception ex)
            {
                LogDebug($"[FB][ERROR] {ControllerId} {ex.Message}");
            }
            finally
            {
                // The timer is disposed inside its own callback in every case, including after an
                // exception. The next FeedbackLimiter call then creates a fresh timer.
                _RateLimitFeedback?.Dispose();
                _RateLimitFeedback = null;
            }
        }
        /// <summary>
        /// Creates the command timer or pushes it back by 250 ms, so only the state after the last
        /// command in a burst is processed.
        /// </summary>
        private void RateLimitTimer()
        {
            if (_RateLimitTimer == null)
            {
                _RateLimitTimer = new Timer(RateLimitCallback, null, RateLimitDelay, Timeout.Infinite);
            }
            else
            {
                _RateLimitTimer.Change(RateLimitDelay, Timeout.Infinite);
            }
        }
        /// <summary>
        /// The order of steps matters. A pending level is applied first. Then, in Color mode, hue,
        /// saturation and level are sent together. If the mode is White and the light is on, a
        /// pending Kelvin is sent. If the light is off in White mode, the previous Kelvin is resent
        /// after being moved one step inside the bounds.
        /// </summary>
        private void RateLimitCallback(object? state)
        {
            try
            {
                var device = GetDevice(ControllerId);
                if (device == null)
                {
                    return;
                }
                LogDebug("[UPDATE][1] ----------------------------------------------");
                LogDebug($"[UPDATE][1] PendingLevel : {device.PendingLevel} -- SetLevel : {device.SetLevel}");
                LogDebug($"[UPDATE][1] PendingHueLevel : {device.PendingHue} -- SetHue : {device.SetHue}");
                LogDebug($"[UPDATE][1] PendingSatLevel : {device.PendingSaturation} -- SetSat : {device.SetSaturation}");
                LogDebug($"[UPDATE][1] PendingKelvin : {device.PendingKelvin} -- SetKelvin : {device.SetKelvin}");
                // HandleDimmerUpdates resets PendingLevel to -1. The hue/saturation path that
                // follows therefore uses the already applied SetLevel.
                if (device.PendingLevel >= 0 && device.PendingLevel <= 1)
                {
                    LogDebug("[UPDATE][2] HandleDimmerUpdates---------------------------");
                    HandleDimmerUpdates(device);
                    LogDebug("[UPDATE][2] HandleDimmerUpdates---------------------------");
                }
                if (device.LightModeColorIsOn)
                {
                    LogDebug("[UPDATE][3] ----------------------------------------------");
                    HandleHueAndSaturationUpdates(device);
                    LogDebug("[UPDATE][3] ----------------------------------------------");
                }
                else if (device.IsOn)
                {
                    // A Kelvin outside the bounds, including the empty marker -1, is left
                    // unhandled.
                    if (device.PendingKelvin >= device.KelvinMin && device.PendingKelvin <= device.KelvinMax)
                    {
                        LogDebug("[UPDATE][4] ----------------------------------------------");
                        HandleKelvinUpdates(device);
                        LogDebug("[UPDATE][4] ----------------------------------------------");
                    }
                }
                else
                {
                    // With the light off, the last sent Kelvin is replayed, provided one within
                    // the bounds exists.
                    if (device.PreviousKelvin >= device.KelvinMin && device.PreviousKelvin <= device.KelvinMax)
                    {
                        LogDebug("[UPDATE][5] ----------------------------------------------");
                        // Moves the value one Kelvin off a bound before resending. Example: with
                        // bounds 2000..6500, a previous 6500 is sent as 6499 and a previous 2000
                        // as 2001.
                        if (device.PreviousKelvin == KelvinMax)
                        {
                            device.PreviousKelvin -= 1;
                        }
                        else if (device.PreviousKelvin == KelvinMin)
                        {
                            device.PreviousKelvin += 1;
                        }
                        // TriggerLightColorTemperatureLevelChangedEvent sends this value unless it
                        // equals the last confirmed Kelvin, and records it as the new previous
                        // value.
                        device.SetKelvin = device.PreviousKelvin;
                        LogDebug($"[UPDATE][5] Direct Kelvin: Set {device.SetKelvin} = Previous {device.PreviousKelvin}");
                        TriggerLightColorTemperatureLevelChangedEvent();
                        LogDebug("[UPDATE][5] ----------------------------------------------");
                    }
                }
                LogDebug($"[UPDATE][6] PendingLevel : {device.PendingLevel} -- SetLevel : {device.SetLevel}");
                LogDebug($"[UPDATE][6] PendingHueLevel : {device.PendingHue} -- SetHue : {device.SetHue}");
                LogDebug($"[UPDATE][6] PendingSatLevel : {device.PendingSaturation} -- SetSat : {device.SetSaturation}");
                LogDebug($"[UPDATE][6] PendingKelvin : {device.PendingKelvin} -- SetKelvin : {device.SetKelvin}");
                LogDebug("[UPDATE][6] ----------------------------------------------");
            }
            catch (Exception ex)
            {
                LogDebug($"[ERROR] RateLimitCallback failed: {ex.Message}");
            }
        }
        /// <summary>
        /// Clamps the pending level to 0..1 and rounds it to two decimals; 0.456 becomes 0.46.
        /// LevelChangeEvent then publishes it and decides what to send. The rounding is what lets
        /// LevelChangeEvent test for 0.0 and 1.0 exactly.
        /// </summary>
        private void HandleDimmerUpdates(EntityLightTunable device)
        {
            double clampedLevel = Math.Round(Math.Max(0, Math.Min(device.PendingLevel, 1)), 2);
            // The clamp above turns the empty marker -1 into 0. This guard stops that 0 from being
            // applied as a real level.
            if (device.PendingLevel >= 0)
            {
                if (device.PendingLevel != clampedLevel)
                {
                    LogDebug($"[ADJUSTED] Dimmer value {device.PendingLevel} out of range. Adjusted to {clampedLevel}");
                }
                device.SetLevel = clampedLevel;
                device.LevelChangeEvent();
                device.PendingLevel = -1; // Reset PendingLevel after processing
                LogDebug($"[COMMAND] Sending Dimmer Value: {device.SetLevel}");
            }
        }
        /// <summary>
        /// Applies each pending hue, saturation and level that lies in 0..1; one that is not keeps
        /// its current Set* value. All three are then always sent in one message. Example: hue 0.5,
        /// saturation 0.8, level 0.46 are sent as 180, 80 and 46.
        /// </summary>
        private void HandleHueAndSaturationUpdates(EntityLightTunable device)
        {
            if (device.PendingHue >= 0 && device.PendingHue <= 1)
            {
                device.SetHue = device.PendingHue;
                device.PendingHue = -1;
                device.TriggerLightHueLevelChangedEvent();
            }
            else
            {
                LogDebug($"[NOTICE] HandleHueAndSaturationUpdates PendingHue:{device.PendingHue} Out of Bounds using SetHue {device.SetHue}");
            }

            if (device.PendingSaturation >= 0 && device.PendingSaturation <= 1)
            {
                device.SetSaturation = device.PendingSaturation;
                device.PendingSaturation = -1;
                device.TriggerLightSaturationLevelChangedEvent();
            }
            else
            {
                LogDebug($"[NOTICE] HandleHueAndSaturationUpdates PendingSaturation:{device.PendingSaturation} Out of Bounds using SetSaturation {device.SetSaturation}");
            }

            // When called from RateLimitCallback, the level has usually been consumed already by
            // HandleDimmerUpdates, so SetLevel is used here.
            if (device.PendingLevel >= 0 && device.PendingLevel <= 1)
            {
                device.SetLevel = device.PendingLevel;
                device.PendingLevel = -1;
            }
            else
            {
                LogDebug($"[NOTICE] HandleHueAndSaturationUpdates PendingLevel:{device.PendingLevel} Out of Bounds using SetLevel {device.SetLevel}");
            }

            // Scale Hue (0-1 to 0-360), Saturation (0-1 to 0-100), and Level (0-1 to 0-100) to match the driver's expected range.
            ushort hue = ScaleToRange(device.SetHue, 0, 1, 0, 360);
            ushort saturation = ScaleToRange(device.SetSaturation, 0, 1, 0, 100);
            ushort level = ScaleToRange(device.SetLevel, 0, 1, 0, 100);

            ushort[] values = { hue, saturation, level };
            LogDebug($"[COMMAND] Sending Color Values: Hue={hue}, Saturation={saturation}, Dimmer={level}");
            // Hue, saturation and level go out as one array through the transport, using the same
            // pair of numeric identifiers as the Kelvin send.
            DeviceTransport.HandleParams(device.DriverId, device.ControllerId, 768, 16128, values, true);
        }
        /// <summary>
        /// Applies a pending Kelvin only if it lies within the bounds, clears it, then lets the
        /// trigger method decide whether to send and notify.
        /// </summary>
        private void HandleKelvinUpdates(EntityLightTunable device)
        {
            if (device.PendingKelvin >= device.KelvinMin && device.PendingKelvin <= device.KelvinMax)
            {
                LogDebug($"[UPDATE] Direct Kelvin: Set {device.SetKelvin} = Pending {device.PendingKelvin}");
                device.SetKelvin = device.PendingKelvin;
                device.PendingKelvin = -1;
                TriggerLightColorTemperatureLevelChangedEvent();
            }
        }
        /// <summary>
        /// Clamps the value to the source range, then maps it linearly and rounds. Example: 0.333
        /// in 0..1 mapped to 0..360 gives 119.88, which becomes 120.
        /// </summary>
        private ushort ScaleToRange(double value, double currentMin, double currentMax, ushort targetMin, ushort targetMax)
        {
            value = Math.Max(currentMin, Math.Min(currentMax, value));
            double scaledValue = ((value - currentMin) / (currentMax - currentMin)) * (targetMax - targetMin) + targetMin;
            return (ushort)Math.Round(scaledValue);
        }

        /// <summary>
        /// Command called to set light tunable levels.
        /// </summary>
        /// <param name="hue">Value to set the Hue level to. If null Hue will be unchanged.</param>
        /// <param name="saturation">Value to set the Saturation level to. If null saturation will be unchanged.</param>
        /// <param name="intensity">Value to set the Dimmer Level to. If null Dimmer Level will be unchanged.</param>
        /// <param name="colorTemperature">Value to set the Color Temperature Level to. If null Color Temperature will be unchanged.</param>
        /// <param name="transitionTime">Time to transition to this value, in milliseconds.</param>
        [EntityCommand(Id = "lightTunable:setLevels")]
        public void LightTunableSetLevels(
            [EntityParameter(RelativeRangeProperty = "lightColor:hueRange", OptionalFeature = true, OptionalParameter = true)] double? hue,
            [EntityParameter(RelativeRangeProperty = "lightColor:saturationRange", OptionalFeature = true, OptionalParameter = true)] double? saturation,
            [EntityParameter(RelativeRangeProperty = "lightDimmer:levelRange", OptionalFeature = true, OptionalParameter = true)] double? intensity,
            [EntityParameter(RangeProperty = "lightColorTemperature:range", OptionalFeature = true, OptionalParameter = true, Units = "Kelvin")] long? colorTemperature,
            [EntityParameter(DefaultValue = 0, OptionalFeature = true, OptionalParameter = true, Units = "Milliseconds")] long transitionTime)
        {
            // Each non-null argument is clamped (0..1, or the Kelvin bounds), stored as pending,
            // switches the mode where relevant and re-arms the command timer. A null argument
            // while the light is off instead republishes the current value after one second.
            LogDebug($"SetLevels called with Hue: {hue}, Saturation: {saturation}, Intensity: {intensity}, ColorTemperature: {colorTemperature}");
            LogDebug($"SetLevels of Original Hue: {SetHue}, Saturation: {SetSaturation}, Intensity: {SetLevel}, ColorTemperature: {SetKelvin}");
            if (hue != null)
             {
                // Out-of-range input is clamped, not rejected; a hue of 1.3 becomes 1.0.
                double clampedLevel = Math.Max(0, Math.Min((double)hue, 1));
                LogDebug($"[UPDATE] setLevels Direct Hue: Level={clampedLevel}");
                PendingHue = clampedLevel;
                LightMode(ControllerId, "hs");
                RateLimitTimer();
            }
            else if (IsOn == false && SetHue >= 0 && SetHue <= 1)
            {
                // Fire-and-forget republish on a thread-pool task. It reads SetHue when the delay
                // ends, not when the command arrived.
                Task.Delay(TimeSpan.FromSeconds(1)).ContinueWith(_ =>
                {
                    NotifyPropertyChanged("lightColor:hue", new DriverEntityValue(SetHue));
                });
            }
            if (saturation != null)
            {
                double clampedLevel = Math.Max(0, Math.Min((double)saturation, 1));
                LogDebug($"[UPDATE] setLevels Direct Hue: Level={clampedLevel}");
                PendingSaturation = clampedLevel;
                LightMode(ControllerId, "hs");
                RateLimitTimer();
            }
            else if (IsOn == false && SetSaturation >= 0.0 && SetSaturation <= 1.0)
            {
                Task.Delay(TimeSpan.FromSeconds(1)).ContinueWith(_ =>
                {
                    NotifyPropertyChanged("lightColor:saturation", new DriverEntityValue(SetSaturation));
                });
            }
            if (intensity != null)
            {
                double clampedLevel = Math.Max(0, Math.Min((double)intensity, 1));
                LogDebug($"[UPDATE] setLevels Direct SetLevel: Level={clampedLevel}, TransitionTime={transitionTime}");
                PendingLevel = clampedLevel;
                RateLimitTimer();
            }
            else if (IsOn == false && SetLevel >= 0.0 && SetLevel <= 1.0)
            {
                Task.Delay(TimeSpan.FromSeconds(1)).ContinueWith(_ =>
                {
                    NotifyPropertyChanged("lightDimmer:level", new DriverEntityValue(SetLevel));
                });
            }
            if (colorTemperature != null)
            {
                // Clamped to the current bounds; 9000 with a maximum of 6500 becomes 6500.
                long clampedLevel = Math.Max(KelvinMin, Math.Min((long)colorTemperature, KelvinMax));
                LogDebug($"[UPDATE] setLevels Direct Kelvin:{clampedLevel}");
                PendingKelvin = clampedLevel;
                LightMode(ControllerId, "ct");
                RateLimitTimer();
            }
            else if (IsOn == false && (SetKelvin >= KelvinMin && SetKelvin <= KelvinMax))
            {
                Task.Delay(TimeSpan.FromSeconds(1)).ContinueWith(_ =>
                {
                    NotifyPropertyChanged("lightColorTemperature:level", new DriverEntityValue(SetKelvin));
                });
            }
        }

        /// <summary>
        /// Command called to directly set light Dimmer Level.
        /// </summary>
        /// <param name="level">Level to set.</param>
        /// <param name="transitionTime">Time to transition to this value, in milliseconds.</param>
        [EntityCommand(Id = "lightDimmer:setLevel")]
        public void LightDimmerSetLevel([EntityParameter(RelativeRangeProperty = "lightDimmer:levelRange")] double level,
            [EntityParameter(OptionalFeature = true, OptionalParameter = true, DefaultValue = 0, Units = "Milliseconds")] long? transitionTime = 0)
        {
            // Rounds to two decimals but does not clamp. RateLimitCallback only applies pending
            // levels in 0..1, so a value outside that range is left pending and never applied.
            level = Math.Round(level, 2);
            LogDebug($"[UPDATE] Direct SetLevel: Level={level}, TransitionTime={transitionTime}");
            PendingLevel = level;
            RateLimitTimer();
        }
        /// <summary>
        /// Command called to directly light Hue Level.
        /// </summary>
        /// <param name="level">Level to set.</param>
        [EntityCommand(Id = "lightColor:setHue")]
        public void LightColorSetHue([EntityParameter(RelativeRangeProperty = "lightColor:hueRange")] double level)
        {
            // Not clamped here. HandleHueAndSaturationUpdates ignores an out-of-range hue and
            // keeps the current SetHue.
            LogDebug($"[UPDATE] Direct Hue: Level={level}");
            PendingHue = level;
            LightMode(ControllerId, "hs");
            RateLimitTimer();
        }
        /// <summary>
        /// Command called to directly lights Saturation Level.
        /// </summary>
        /// <param name="level">Level to set.</param>
        [EntityCommand(Id = "lightColor:setSaturation")]
        public void LightColorSetSaturation([EntityParameter(RelativeRangeProperty = "lightColor:saturationRange")] double level)
        {
            // Not clamped here. An out-of-range saturation is ignored later, and the current
            // SetSaturation is sent instead.
            LogDebug($"[UPDATE] Direct Saturation: Level={level}");
            PendingSaturation = level;
            LightMode(ControllerId, "hs");
            RateLimitTimer();
        }

        /// <summary>
        /// Command called to directly set light Color Temperature Level.
        /// </summary>
        /// <param name="level">Level to set.</param>
        [EntityCommand(Id = "lightColorTemperature:setLevel")]
        public void LightColorTemperatureSetLevel([EntityParameter(RangeProperty = "lightColorTemperature:range", Units = "Kelvin")] long level)
        {
            // Not clamped here. RateLimitCallback only applies a pending Kelvin within the current
            // bounds.
            LogDebug($"[UPDATE] Direct Kelvin: Level={level}");
            PendingKelvin = level;
            LightMode(ControllerId, "ct");
            RateLimitTimer();
        }
        /// <summary>
        /// Maps "ct" to White and "hs" to Color. Any other string is logged and ignored. When the
        /// mode is already the target, nothing is published.
        /// </summary>
        public void LightMode(string controllerId, string mode)
        {
            var device = GetDevice(controllerId);
            if (device == null)
            {
                return;
            }

            LightTunableTuningMode? targetMode = mode switch
            {
                "ct" => LightTunableTuningMode.White,
                "hs" => LightTunableTuningMode.Color,
                _ => null
            };
            if (!targetMode.HasValue)
            {
                LogDebug($"[SKIPPED] Invalid mode received: {mode}");
                return;
            }
            if (device.LightTunableMode == targetMode)
            {
                LogDebug($"[SKIPPED] Light mode already set to {targetMode}. No change made.");
                return;
            }
            device.LightTunableMode = targetMode.Value;
            device.TriggerLightTunableModeChangedEvent();
            // This flag chooses the branch RateLimitCallback takes for the next batch.
            device.LightModeColorIsOn = targetMode == LightTunableTuningMode.Color;
            if (device.LightModeColorIsOn) device.HasConfirmedKelvin = false; // the lamp left the confirmed kelvin: the next one is sent
            LogDebug($"[UPDATE] Light mode changed to {targetMode}");
        }

        /// <summary>
        /// Command called to turn light on.
        /// </summary>
        [EntityCommand(Id = "light:on")]
        public void LightOn()
        {
            // Goes through IsOnEvent with this instance's own controller ID, so the registered
            // instance for that ID is the one changed.
            IsOnEvent(ControllerId, true);
        }

        /// <summary>
        /// Command called to turn light off.
        /// </summary>
        [EntityCommand(Id = "light:off")]
        public void LightOff()
        {
            IsOnEvent(ControllerId, false);
        }

        /// <summary>
        /// First publishes the requested state if it differs from IsOn. Separately, it sends full
        /// level (100) or zero unless the device's last reported on/off already equals the request.
        /// Example: IsOn false, reported false, LightOn → IsOn becomes true and is published,
        /// SetLevel becomes 1.0, and 100 is sent.
        /// </summary>
        public void IsOnEvent(string controllerId, bool state)
        {
            LogDebug($"[UPDATE] SetLightOn called with ControllerId: {controllerId}, State: {(state ? "On" : "Off")}");

            var device = GetDevice(controllerId);
            if (device != null)
            {
                bool stateChanged = device.IsOn != state;
                if (stateChanged)
                {
                    LogDebug($"[UPDATE] Stage 0 States Only. Previous state: {(device.IsOn ? "On" : "Off")}, New state: {(state ? "On" : "Off")}");
                    device.IsOn = state;
                    device.PreviousIsOnState = state;
                    device.NotifyPropertyChanged("light:isOn", new DriverEntityValue(device.IsOn));
                }
                // Sending does not depend on stateChanged. If the local state already matches but
                // the device reported otherwise, the command is still sent.
                bool needsSend = !device.HasIncomingIsOn || device.IncomingIsOn != state;
                if (needsSend)
                {
                    // On/off is expressed as a full or zero level. The previous dim level is
                    // overwritten, so a following raise or lower starts from 1.0 or 0.0.
                    device.SetLevel = state ? 1.0 : 0.0;
                    LogDebug($"[COMMAND][SEND] Desired=[{state}], ConfirmedKnown=[{device.HasIncomingIsOn}], Confirmed=[{device.IncomingIsOn}], Level=[{device.SetLevel}]");
                    // The level is sent as a percentage byte: level × 100, rounded.
                    DeviceTransport.HandleCommand(DriverId, ControllerId, 8, 16128, (byte)Math.Round(device.SetLevel * 100));
                    // Marks the last send as an on/off command, which LevelChangeEvent checks
                    // before resending at an edge.
                    device.WasExplicitCommand = true;
                }
                else if (!stateChanged)
                {
                    LogDebug($"[COMMAND][NOOP_CONFIRMED] Desired state [{state}] is already confirmed by WELNOLIN.");
                }
            }
            else
            {
                LogDebug($"[ERROR] Device with ID {controllerId} not found.");
            }
        }

        /// <summary>
        /// Command Raise Dimmer Level.
        /// </summary>
        /// <param name="action">CommandFunction (High to raise, other to stop).</param>
        [EntityCommand(Id = "lightDimmer:raise")]
        public void LightDimmerRaise(CommandFunction action)
        {
            // High starts raising; any other CommandFunction stops it. The command is ignored
            // while a lower is active.
            if (IsLevelLowering) return; // Prevent raising while lowering
            LogDebug($"[UPDATE] Raise command invoked with action: {action}");
            if (action == CommandFunction.High)
            {
                IsLevelRaising = true;
                StartDimmerTimer(increment: true);
            }
            else
            {
                IsLevelRaising = false;
                StopDimmerTimers();
            }
        }

        /// <summary>
        /// Command Lower Dimmer Level.
        /// </summary>
        /// <param name="action">CommandFunction (High to lower, other to stop).</param>
        [EntityCommand(Id = "lightDimmer:lower")]
        public void LightDimmerLower(CommandFunction action)
        {
            // Mirror of LightDimmerRaise for lowering. It is ignored while a raise is active.
            if (IsLevelRaising) return; // Prevent lowering while raising
            LogDebug($"[UPDATE] Lower command invoked with action: {action}");
            if (action == CommandFunction.High)
            {
                IsLevelLowering = true;
                StartDimmerTimer(increment: false);
            }
            else
            {
                IsLevelLowering = false;
                StopDimmerTimers();
            }
        }

        /// <summary>
        /// The action timer fires at once and then every 354 ms. The guard timer ends both timers
        /// and clears both flags after 10004 ms, which allows about 29 steps at most.
        /// </summary>
        private void StartDimmerTimer(bool increment)
        {
            StopDimmerTimers(); // Ensure no duplicate timers
            // The timer callback runs on a thread-pool thread, not on the caller's thread.
            _dimmerActionTimer = new Timer(_ => AdjustDimmerLevel(increment), null, 0, 354); // Invokes every 354ms
            _dimmerAutoStopTimer = new Timer(_ =>
                {
                    StopDimmerTimers();
                    IsLevelRaising = false;
                    IsLevelLowering = false;
                    LogDebug("[TIMER] Auto-stopped dimmer after timeout.");
                }, null, 10004, Timeout.Infinite); // Stops after 10 seconds
        }

        private void StopDimmerTimers()
        {
            _dimmerActionTimer?.Dispose();
            _dimmerActionTimer = null;

            _dimmerAutoStopTimer?.Dispose();
            _dimmerAutoStopTimer = null;
        }

        /// <summary>
        /// Steps the level by 0.05 and applies it through HandleDimmerUpdates directly, bypassing
        /// the 250 ms debounce. Example: 0.93 → 0.98 → 1.0, after which each tick returns early
        /// until the timers stop.
        /// </summary>
        private void AdjustDimmerLevel(bool increment)
        {
            var device = GetDevice(ControllerId);
            if (device != null)
            {
                if (increment && device.SetLevel < 1.0)
                {
                    device.PendingLevel = Math.Min(device.SetLevel + 0.05, 1.0);
                }
                else if (!increment && SetLevel > 0.0)
                {
                    device.PendingLevel = Math.Max(device.SetLevel - 0.05, 0.0);
                }
                else
                {
                    return; // No adjustment needed
                }
                // HandleDimmerUpdates rounds the stepped value to two decimals, which removes
                // floating-point drift such as 0.98000000000000009.
                device.HandleDimmerUpdates(device);
            }
        }
        /// <summary>
        /// Command Raise emulated Color Temperature Level.
        /// </summary>
        /// <param name="action">CommandFunction (High to raise, Low to stop).</param>
        [EntityCommand(Id = "lightColorTemperature:raise")]
        public void LightEmulatedColorTemperatureRaise(CommandFunction action)
        {
            // Only High starts and only Low stops. Pulse is ignored here, whereas the dimmer raise
            // and lower treat anything other than High as stop.
            if (IsTempLowering) return;
            LogDebug($"[UPDATE] Color temp raise invoked with action: {action}");
            if (action == CommandFunction.High)
            {
                IsTempRaising = true;
                StartColorTempTimer(increment: true);
            }
            else if (action == CommandFunction.Low)
            {
                IsTempRaising = false;
                StopColorTempTimer();
            }
        }

        /// <summary>
        /// Command Lower emulated Color Temperature Level.
        /// </summary>
        /// <param name="action">CommandFunction (High to lower, Low to stop).</param>
        [EntityCommand(Id = "lightColorTemperature:lower")]
        public void LightEmulatedColorTemperatureLower(CommandFunction action)
        {
            // Mirror of the colour-temperature raise for lowering. It is ignored while a
            // colour-temperature raise is active.
            if (IsTempRaising) return;
            LogDebug($"[UPDATE] Color temp lower invoked with action: {action}");
            if (action == CommandFunction.High)
            {
                IsTempLowering = true;
                StartColorTempTimer(increment: false);
            }
            else if (action == CommandFunction.Low)
            {
                IsTempLowering = false;
                StopColorTempTimer();
            }
        }
        private Timer? colorTempTimer;
        private Timer? colorTempTimeoutTimer;
        /// <summary>
        /// Tolerance used by HasChanged when comparing levels, hue and saturation.
        /// </summary>
        private const double FeedbackEpsilon = 0.001;
        const int DimmerInterval = 354;
        const int MaxDimmerDuration = 10004;
        const int ColorTempInterval = 354;
        const int MaxColorTempDuration = 10004;

        /// <summary>
        /// Same timing pattern as StartDimmerTimer: a 354 ms repeating step, and a one-shot stop
        /// after 10004 ms that also clears both direction flags.
        /// </summary>
        private void StartColorTempTimer(bool increment)
        {
            StopColorTempTimer(); // Ensure no duplicate timers
            colorTempTimer = new Timer(_ =>
            {
                AdjustColorTempLevel(increment);
            }, null, 0, 354); // Update every 354ms
            colorTempTimeoutTimer = new Timer(_ =>
             {
                 StopColorTempTimer();
                 IsTempRaising = false;
                 IsTempLowering = false;
                 LogDebug("[TIMER] Auto-stopped color temp adjustment after 10 seconds.");
             }, null, 10004, Timeout.Infinite);// Stop after 10 seconds
        }

        private void StopColorTempTimer()
        {
            colorTempTimer?.Dispose();
            colorTempTimer = null;

            colorTempTimeoutTimer?.Dispose();
            colorTempTimeoutTimer = null;
        }
        /// <summary>
        /// Steps Kelvin by 200, clamped to the bounds. Example: 6400 becomes 6500; at 6500 no new
        /// value is set. Each tick also forces White mode and runs HandleKelvinUpdates, which sends
        /// only when a pending value within the bounds exists.
        /// </summary>
        private void AdjustColorTempLevel(bool increment)
        {
            var device = GetDevice(ControllerId);
            if (device != null)
            {
                if (increment && device.SetKelvin < device.KelvinMax)
                {
                    long newKelvin = Math.Min(device.SetKelvin + 200, device.KelvinMax);
                    device.PendingKelvin = newKelvin;
                }
                else if (!increment && device.SetKelvin > device.KelvinMin)
                {
                    long newKelvin = Math.Max(device.SetKelvin - 200, device.KelvinMin);
                    device.PendingKelvin = newKelvin;
                }
                LightMode(ControllerId, "ct");
                HandleKelvinUpdates(device);
            }
        }

        /// <summary>
        /// Emulated property of Light Dimmer Level.
        /// </summary>
        [EntityProperty(Id = "lightDimmer:level", RelativeRangeProperty = "lightDimmer:levelRange")]
        public double SetLevel { get; set; }

        /// <summary>
        /// Three cases. A level of exactly 0 is an off edge and exactly 1 is an on edge. A level in
        /// between is published, marks the light on, and is sent unless it equals the confirmed
        /// level. The edge cases are then sent, with isOn, only when a condition below says the
        /// device may not already be there.
        /// </summary>
        private void LevelChangeEvent()
        {
            // Exact comparisons are reliable because HandleDimmerUpdates has already rounded the
            // level to two decimals.
            bool isFullyOff = SetLevel == 0.0;
            bool isFullyOn = SetLevel == 1.0;
            bool levelChanged = SetLevel != PreviousLevel;
            var device = GetDevice(ControllerId);
            if (device == null)
            {
                return;
            }
            LogDebug($"[UPDATE] Stage 0 SetLevel:{SetLevel}, PreviousLevel:{PreviousLevel} NewState:{ NewState}, WasExplicitCommand:{WasExplicitCommand}");
            LogDebug($"[UPDATE] Stage 0 isFullyOff:{isFullyOff}, isFullyOn:{isFullyOn}, levelChanged:{levelChanged}");
            if (isFullyOff)
            {
                PreviousLevel = 0.0;
                NewState = false;
                LogDebug($"[UPDATE] Stage 1 [TO FULLOFF] SetLevel: {SetLevel}");
                NotifyPropertyChanged("lightDimmer:level", new DriverEntityValue(SetLevel));
            }
            else if (isFullyOn)
            {
                PreviousLevel = 1.0;
                NewState = true;
                LogDebug($"[UPDATE] Stage 2 [TO FULLON] SetLevel: {SetLevel}");
                NotifyPropertyChanged("lightDimmer:level", new DriverEntityValue(SetLevel));
            }
            else
            {
                LogDebug($"[UPDATE] Stage 3 [FROM MID SLIDER] SetLevel: {SetLevel}");
                NotifyPropertyChanged("lightDimmer:level", new DriverEntityValue(SetLevel));
                PreviousLevel = SetLevel;// Update the previous level
                // A mid-range level implies the light is on. IsOn is set here without a separate
                // isOn notification.
                IsOn = true; // Ensure the light is on when dimmer is adjusted
                if (!device.HasConfirmedLevel || HasChanged(device.LastConfirmedLevel, device.SetLevel))
                {
                    LogDebug($"[UPDATE] Stage 4 [FROM MID SLIDER] SetLevel Only: {SetLevel} sending directly");
                    DeviceTransport.HandleCommand(DriverId, ControllerId, 8, 16128, (byte)Math.Round(device.SetLevel * 100));
                    // Clearing the flag means a later edge at 0 or 1 will be sent even when the
                    // on/off state looks unchanged.
                    WasExplicitCommand = false;
                }
            }
            // Example: the lamp is on at a confirmed 0.5 and the user slides to 0. NewState false
            // differs from PreviousIsOnState true, so IsOn false is published and 0 is sent. An
            // edge reached right after an explicit on/off command, with a matching confirmed
            // level, sends nothing.
            if ((isFullyOn || isFullyOff) && (NewState != PreviousIsOnState || !WasExplicitCommand || !device.HasConfirmedLevel
                || HasChanged(device.LastConfirmedLevel, device.SetLevel)))
            {
                PreviousIsOnState = NewState;
                IsOn = NewState;
                LogDebug($"[UPDATE] Stage 5 Light state changed due to dimmer edge: IsOn = {IsOn} from newState = {NewState}");
                NotifyPropertyChanged("light:isOn", new DriverEntityValue(IsOn));
                DeviceTransport.HandleCommand(DriverId, ControllerId, 8, 16128, (byte)Math.Round(device.SetLevel * 100));
            }
        }
        /// <summary>
        /// Emulated property of Light Hue Level.
        /// </summary>
        [EntityProperty(Id = "lightColor:hue", RelativeRangeProperty = "lightColor:hueRange")]
        public double SetHue { get; private set; }

        /// <summary>
        /// Publishes hue only when it is non-negative and differs from the last published value.
        /// Sending to the lamp is done in HandleHueAndSaturationUpdates, not here.
        /// </summary>
        private void TriggerLightHueLevelChangedEvent()
        {
            if (SetHue >= 0.0 && (SetHue != PreviousLightHueLevel))
            {
                LogDebug($"[UPDATE] LightHueLevel: {SetHue}");
                NotifyPropertyChanged("lightColor:hue", new DriverEntityValue(SetHue));
                PreviousLightHueLevel = SetHue;
            }
        }

        /// <summary>
        /// Emulated property of Light Saturation Level.
        /// </summary>
        [EntityProperty(Id = "lightColor:saturation", RelativeRangeProperty = "lightColor:saturationRange")]
        public double SetSaturation { get; private set; }

        /// <summary>
        /// Same duplicate suppression for saturation, against the last published saturation.
        /// </summary>
        private void TriggerLightSaturationLevelChangedEvent()
        {
            if (SetSaturation >= 0.0 && (SetSaturation != PreviousLightSaturationLevel))
            {
                LogDebug($"[UPDATE] CurrentSaturation: {SetSaturation}");
                NotifyPropertyChanged("lightColor:saturation", new DriverEntityValue(SetSaturation));
                PreviousLightSaturationLevel = SetSaturation;
            }
        }
        /// <summary>
        /// Emulated property of Light Color Temperature Level.
        /// </summary>
        [EntityProperty(Id = "lightColorTemperature:level", RangeProperty = "lightColorTemperature:range", Units = "Kelvin")]
        public long SetKelvin { get; set; }

        /// <summary>
        /// Clamps SetKelvin to the bounds first. It then sends the value when no Kelvin is
        /// confirmed or the confirmed one differs, and notifies when the value differs from the
        /// last one handled. Example: SetKelvin 3000, confirmed 3000, previous 2800 → nothing is
        /// sent, but a notification is raised.
        /// </summary>
        private void TriggerLightColorTemperatureLevelChangedEvent()
        {
            long clamped = Math.Max(KelvinMin, Math.Min(SetKelvin, KelvinMax));
            if (SetKelvin != clamped)
            {
                LogDebug($"[ADJUSTED] SetKelvin {SetKelvin} was out of range. Adjusted to {clamped}");
                SetKelvin = clamped;
            }
            bool changed = PreviousKelvin != SetKelvin;
            bool needsSend = !HasConfirmedKelvin || LastConfirmedKelvin != SetKelvin;
            if (needsSend)
            {
                // Uses the same pair of identifiers as the colour send, but with the single Kelvin
                // value as a long.
                DeviceTransport.HandleCommand(DriverId, ControllerId, 768, 16128, (long)SetKelvin);
                LogDebug($"[COMMAND][KELVIN][SEND] Desired=[{SetKelvin}], ConfirmedKnown=[{HasConfirmedKelvin}], Confirmed=[{LastConfirmedKelvin}]");
            }
            if (changed)
            {
                LogDebug($"[UPDATE] lightColorTemperature: {SetKelvin}");
                NotifyPropertyChanged("lightColorTemperature:level", new DriverEntityValue(SetKelvin));
            }
            // Recorded whether or not anything was sent, so an immediate repeat of the same value
            // raises no notification.
            PreviousKelvin = SetKelvin;
        }
    }
}
