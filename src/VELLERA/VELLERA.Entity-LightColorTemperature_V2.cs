/*
 * Presents one tunable-white light as a driver entity with on/off, dimmer level and colour
 * temperature, and keeps every instance in a static registry keyed by controller id so that public
 * methods taking a controllerId can reach it. Requests from subscribers land in PendingLevel or
 * PendingKelvin and restart a 250 ms one-shot timer. When that timer fires, RateLimitObject
 * commits the latest pending value, and LevelChangeEvent or KelvinChangeEvent sends it through
 * DeviceTransport.HandleCommand. Reports from the device take a separate path: the feedback
 * methods record each value as confirmed and restart a 400 ms timer, whose callback updates
 * SetLevel or SetKelvin and notifies subscribers without sending anything back. The confirmed
 * values let the send paths skip commands the device already reports, and raise/lower commands
 * step level or Kelvin through the same rate limiter on repeating timers.
 */
using System; // For Action, Math
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading; // For Timer
using Crestron.DeviceDrivers.EntityModel.Data; // For DriverEntityValueRange, DriverEntityValueRelativeRange, DriverEntityValue
using Crestron.DeviceDrivers.SDK.EntityModel; // For ReflectedAttributeDriverEntity
using Crestron.DeviceDrivers.SDK.EntityModel.Attributes; // For EntityPropertyAttribute, EntityCommandAttribute, EntityParameterAttribute

namespace VELLERA
{
    /// <summary>
    /// Each instance owns its timers and its pending and confirmed state. The public methods that
    /// take a controllerId resolve their target through the static registry, so they can act on a
    /// different instance than the one they are called on.
    /// </summary>
    public class EntityLightColorTemperature : ReflectedAttributeDriverEntity
    {
        // Log helper 
        private static void LogDebug(string message)
        {
            MyLogger.LogDebug("E.LightColorTemp", message);
        }

        // Action to call to send to the driver
        private readonly Action<string, int> _setEntityState;

        // Double Timer Management for RateLimit and Feedback - 250ms, 400ms
        private System.Threading.Timer _RateLimitTimer;
        /// <summary>
        /// Guards creation and restart of _RateLimitTimer and the whole body of its callback.
        /// Re-arming therefore waits until a running commit has finished and has disposed the old
        /// timer.
        /// </summary>
        private readonly object _rateLimitLock = new object();
        /// <summary>
        /// One-shot feedback timer. It is null whenever no feedback is waiting, because
        /// FeedbackObject disposes and clears it after each run.
        /// </summary>
        private System.Threading.Timer _RateLimitFeedback;

        // Rate limiter - Time in milliseconds to avoid spamming the Virtual Light with commands that will crush the 1HOME
        private const int RateLimitDelay = 250;

        // Feedback rate limiter - delay before applying the state received
        private const int FeedbackDelay = 400;

        // Timer Management for Dimmer button how fast to dim with button
        private System.Threading.Timer _DimmerActionTimer;
        private System.Threading.Timer _DimmerAutoStopTimer;
        /// <summary>
        /// Period of the repeating raise/lower timer. It is longer than RateLimitDelay, so each
        /// step is committed to SetLevel before the next tick reads it.
        /// </summary>
        private const int DimmerInterval = 352;       // how fast to dim
        /// <summary>
        /// After this many milliseconds a held raise or lower is released automatically.
        /// </summary>
        private const int MaxDimmerDuration = 10002;  // max time to dim

        // Timer Management CT increase / decrease method
        private System.Threading.Timer _ColorTempTimer;
        private System.Threading.Timer _ColorTempTimeoutTimer;
        /// <summary>
        /// Same timing as the dimmer: a tick every 352 ms, each step committed by the 250 ms rate
        /// limiter before the next tick, and an automatic stop after 10002 ms.
        /// </summary>
        private const int ColorTempInterval = 352;       // how fast to increase/decrease
        private const int MaxColorTempDuration = 10002;  // max time to adjust

        // feedback epsilon
        private const double FeedbackEpsilon = 0.001; // difference magnitude for feedback level

        // ----------------------------------------------------------------------
        // Attributes - All Updaters are Included and supported
        // ----------------------------------------------------------------------
        #region Attributes

        #region "Attribute Properties - driver entity"

        #region "Light Dimmer - lightDimmer"

        #region "AP Level Range - levelRange"
        [EntityProperty(Id = "lightDimmer:levelRange")]
        public DriverEntityValueRelativeRange LightDimmerLevelRange { get; set; }

        /// <summary>
        /// Setting the auto-property publishes nothing by itself. Each Trigger...ChangedEvent
        /// method like this one wraps the current value and raises it under the id that the
        /// EntityProperty attribute declares, so the two ids must stay identical.
        /// </summary>
        private void TriggerLightDimmerLevelRangeChangedEvent()
        {
            NotifyPropertyChanged("lightDimmer:levelRange", new DriverEntityValue(LightDimmerLevelRange));
        }
        #endregion

        #region "AP Configuration Min Level Range -configurationMinimumLevelRange"
        [EntityProperty(Id = "lightDimmerConfiguration:minimumLevelRange")]
        public DriverEntityValueRelativeRange LightDimmerConfigurationMinimumLevelRange { get; set; }

        private void TriggerLightDimmerConfigurationMinimumLevelRangeChangedEvent()
        {
            NotifyPropertyChanged("lightDimmerConfiguration:minimumLevelRange", new DriverEntityValue(LightDimmerConfigurationMinimumLevelRange));
        }
        #endregion

        #region "AP Configuration Max Level Range - configurationMaximumLevelRange"
        [EntityProperty(Id = "lightDimmerConfiguration:maximumLevelRange")]
        public DriverEntityValueRelativeRange LightDimmerConfigurationMaximumLevelRange { get; set; }

        private void TriggerLightDimmerConfigurationMaximumLevelRangeChangedEvent()
        {
            NotifyPropertyChanged("lightDimmerConfiguration:maximumLevelRange", new DriverEntityValue(LightDimmerConfigurationMaximumLevelRange));
        }
        #endregion

        #region "AP Minimum Brightness Level - configurationMinimumLevel"
        /// <summary>
        /// The RelativeRangeProperty ties the allowed values to minimumLevelRange, which the
        /// constructor sets to 1% steps.
        /// </summary>
        [EntityProperty(Id = "lightDimmerConfiguration:minimumLevel", RelativeRangeProperty = "lightDimmerConfiguration:minimumLevelRange")]
        public double LightDimmerConfigurationMinimumLevel { get; set; }

        private void TriggerLightDimmerConfigurationMinimumLevelChangedEvent()
        {
            NotifyPropertyChanged("lightDimmerConfiguration:minimumLevel", new DriverEntityValue(LightDimmerConfigurationMinimumLevel));
        }
        #endregion

        #region "AP Maximum Brightness Level - configurationMaximumLevel"
        [EntityProperty(Id = "lightDimmerConfiguration:maximumLevel", RelativeRangeProperty = "lightDimmerConfiguration:maximumLevelRange")]
        public double LightDimmerConfigurationMaximumLevel { get; set; }

        private void TriggerLightDimmerConfigurationMaximumLevelChangedEvent()
        {
            NotifyPropertyChanged("lightDimmerConfiguration:maximumLevel", new DriverEntityValue(LightDimmerConfigurationMaximumLevel));
        }
        #endregion

        #endregion

        #region "Light Color Temperature - lightColorTemperature"
        #region "AP Kelvin Range - lightColorTemperature:range = 2000-6500K by default"
        /// <summary>
        /// Published Kelvin limits. The constructor and both range setters rebuild them from
        /// KelvinMin and KelvinMax, always with a 200 K step.
        /// </summary>
        [EntityProperty(Id = "lightColorTemperature:range", Units = "Kelvin")]
        public DriverEntityValueRange LightColorTemperatureRange { get; set; }

        private void TriggerLightColorTemperatureRangeChangedEvent()
        {
            NotifyPropertyChanged("lightColorTemperature:range", new DriverEntityValue(LightColorTemperatureRange));
        }

        /// <summary>
        /// Works on the registry entry for controllerId, not necessarily on this instance, and does
        /// nothing when no entry is registered. After storing the new minimum it swaps the pair if
        /// the minimum now exceeds the maximum, so the published range is never inverted. With a
        /// maximum of 6500, a minimum of 7000 yields the range 6500–7000.
        /// </summary>
        public void SetColorTemperatureMinRange(string controllerId, ushort colorTempMin)
        {
            EntityLightColorTemperature device = GetDevice(controllerId);

            if (device != null)
            {
                device.KelvinMin = colorTempMin;

                if (device.KelvinMax < device.KelvinMin) // sanity check that max is gte min
                {
                    ushort t = device.KelvinMin;           // swap the values
                    device.KelvinMin = device.KelvinMax;
                    device.KelvinMax = t;
                }

                double Range_Min = Math.Round((double)device.KelvinMin); // round to whole Kelvin
                double Range_Max = Math.Round((double)device.KelvinMax); // round to whole Kelvin

                LogDebug($"[UPDATE] SetColorTemperatureMinRange Updated Range: Min = {Range_Min}, Max = {Range_Max}");

                device.LightColorTemperatureRange = new DriverEntityValueRange(Range_Min, Range_Max, 200); // default step of 200K

                device.TriggerLightColorTemperatureRangeChangedEvent();
            }
        }

        /// <summary>
        /// Mirror of SetColorTemperatureMinRange for the upper bound. A maximum below the current
        /// minimum is swapped in: a maximum of 1800 against a minimum of 2000 publishes 1800–2000.
        /// </summary>
        public void SetColorTemperatureMaxRange(string controllerId, ushort colorTempMax)
        {
            EntityLightColorTemperature device = GetDevice(controllerId);

            if (device != null)
            {
                device.KelvinMax = colorTempMax;

                if (device.KelvinMax < device.KelvinMin) // sanity check that max is gte min
                {
                    ushort t = device.KelvinMin;           // swap the values
                    device.KelvinMin = device.KelvinMax;
                    device.KelvinMax = t;
                }

                double Range_Min = Math.Round((double)device.KelvinMin); // round to whole Kelvin
                double Range_Max = Math.Round((double)device.KelvinMax); // round to whole Kelvin

                LogDebug($"[UPDATE] SetColorTemperatureMaxRange Updated Range: Min = {Range_Min}, Max = {Range_Max}");

                device.LightColorTemperatureRange = new DriverEntityValueRange(Range_Min, Range_Max, 200); // default step of 200K

                device.TriggerLightColorTemperatureRangeChangedEvent();
            }
        }
        #endregion
        #endregion

        #region "Light Tunable - lightTunable"

        #region "AP Color Tuning - lightTunable:mode"
        /// <summary>
        /// The constructor fixes the mode to White, and no method in this class changes it
        /// afterwards.
        /// </summary>
        [EntityDataType(Id = "lightTunable:TuningMode")]
        public enum TuningMode
        {
            Color,
            White
        }
        [EntityProperty(Id = "lightTunable:mode")]
        public TuningMode LightTunableMode { get; set; }

        private void TriggerLightTunableModeChangedEvent()
        {
            NotifyPropertyChanged("lightTunable:mode", CreateValueForObject(LightTunableMode));
        }
        #endregion
        #endregion

        #region "Light Typing - lightType"

        #region "AP Light type- lightType:variant"
        [EntityDataType(Id = "lightType:Variant")]
        public enum Variant
        {
            Load,
            Fixture
        }
        [EntityProperty(Id = "lightType:variant")]
        public Variant LightTypeVariant { get; set; }

        private void TriggerLightTypeVariantChangedEvent()
        {
            NotifyPropertyChanged("lightType:variant", CreateValueForObject(LightTypeVariant));
        }
        #endregion
        #endregion

        #region "Command Function - crestron:CommandFunction"
        /// <summary>
        /// Button edge values taken by the raise and lower commands. High starts stepping. For the
        /// dimmer any other value stops it, while the colour temperature commands stop only on Low
        /// and ignore Pulse.
        /// </summary>
        [EntityDataType(Id = "crestron:CommandFunction")]
        public enum CommandFunction
        {
            Pulse,
            High,
            Low
        }
        #endregion

        #endregion "Attribute Properties"

        #region Static device registry

        /// <summary>
        /// Shared by all instances and threads and keyed by controller id. Every public method with
        /// a controllerId parameter acts on the entry it finds here.
        /// </summary>
        private static readonly ConcurrentDictionary<string, EntityLightColorTemperature> Devices = new ConcurrentDictionary<string, EntityLightColorTemperature>();

        /// <summary>
        /// Replacing an id disposes the entity already stored under it before the new one is
        /// written, so the earlier entity's timers are stopped before the new one takes the id.
        /// </summary>
        public static void RegisterDevice(string deviceId, EntityLightColorTemperature device)
        {
            if (Devices.TryGetValue(deviceId, out var existing))
            {
                existing.Dispose();
            }

            Devices[deviceId] = device;
        }

        public static EntityLightColorTemperature GetDevice(string deviceId)
        {
            // Returns null for an unknown id. Callers check for this and skip the update; only
            // IsOnEvent logs it.
            return Devices.TryGetValue(deviceId, out var device) ? device : null;
        }

        /// <summary>
        /// Removes the entry without disposing it, unlike the replacement path in RegisterDevice.
        /// </summary>
        public static bool RemoveDevice(string deviceId)
        {
            return Devices.TryRemove(deviceId, out _);
        }
        public static IReadOnlyCollection<EntityLightColorTemperature> GetAllDevices()
        {
            // ToList copies the values, so callers get a snapshot that later registrations or
            // removals do not change.
            return Devices.Values.ToList().AsReadOnly();
        }

        /// <summary>
        /// Each timer is disposed in its own try block, so a failure on one does not stop the rest
        /// or the registry cleanup. Nulling the fields makes the lazy-create checks in
        /// FeedbackTimer and RateLimitTimer build fresh timers.
        /// </summary>
        public override void Dispose()
        {
            // Clear timer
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
                _DimmerActionTimer?.Dispose();
                _DimmerActionTimer = null;
            }
            catch { }
            try
            {
                _DimmerAutoStopTimer?.Dispose();
                _DimmerAutoStopTimer = null;
            }
            catch { }
            try
            {
                _ColorTempTimer?.Dispose();
                _ColorTempTimer = null;
            }
            catch { }
            try
            {
                _ColorTempTimeoutTimer?.Dispose();
                _ColorTempTimeoutTimer = null;
            }
            catch { }
            // Hands over this instance together with the id, so the removal is tied to the entry
            // this object belongs to. When RegisterDevice disposes a replaced entity, the new one
            // is written to the dictionary only after this call returns.
            RuntimeDeviceRegistry.RemoveIfOwned(Devices, ControllerId, this);
            LogDebug($"[DISPOSED] EntityLightColorTemperature for {ControllerId}");
        }

        #endregion Static device registry 

        #region "Attribute Network Status - onlineIndicator"

        [EntityProperty(Id = "onlineIndicator:isOnline")]
        public bool OnlineIndicatorIsOnline { get; set; } = false; // initialize not-present/offline as it will be updated by the 1HOME to present online

        private void TriggerOnlineIndicatorIsOnlineChangedEvent()
        {
            NotifyPropertyChanged("onlineIndicator:isOnline", new DriverEntityValue(OnlineIndicatorIsOnline));
        }

        /// <summary>
        /// Looks up the entity by controllerId and publishes the new online flag; a missing entry
        /// is ignored.
        /// </summary>
        public void ChangeStatus(string controllerId, bool Online)
        {
            EntityLightColorTemperature device = GetDevice(controllerId);

            if (device != null)
            {
                device.OnlineIndicatorIsOnline = Online;
                device.TriggerOnlineIndicatorIsOnlineChangedEvent();
            }
        }
        #endregion

        #endregion "Attributes"

        #region State Variables

        // State tracking
        private string DriverId { get; set; } = string.Empty;
        /// <summary>
        /// The raise and lower flags lock each other out: while one is set, the opposite command
        /// returns at once. A flag is cleared by its own release edge or by the auto-stop timer.
        /// </summary>
        private bool IsLevelRaising { get; set; } = false;            // if this light supports a dimmer button
        private bool IsLevelLowering { get; set; } = false;           // if this light supports a dimmer button
        /// <summary>
        /// Same mutual lockout as the level flags, for the colour temperature raise/lower commands.
        /// </summary>
        private bool IsTempRaising { get; set; } = false;             // if this light supports a CT increase/decrease method
        private bool IsTempLowering { get; set; } = false;            // if this light supports a CT increase/decrease method
        /// <summary>
        /// Last on/off state pushed to subscribers by IsOnEvent or by an edge in LevelChangeEvent.
        /// It is compared with NewState to recognise a repeat of the same state.
        /// </summary>
        private bool PreviousIsOnState { get; set; } = false;         // track the last value to avoid accumlating events
        /// <summary>
        /// State implied by the latest full-off or full-on level; it is written only in
        /// LevelChangeEvent.
        /// </summary>
        private bool NewState { get; set; } = true;                   // track the new state

        // these items track the SET from subscribing systems
        private bool WasExplicitCommand { get; set; } = false;        // flag from Level / On change
        /// <summary>
        /// -1 means nothing is pending. RateLimitObject commits only levels within 0..1 and Kelvin
        /// within KelvinMin..KelvinMax, so the sentinel and any out-of-range request are dropped
        /// there.
        /// </summary>
        private double PendingLevel { get; set; } = -1;               // for rate limiting of SET
        private long PendingKelvin { get; set; } = -1;                // for rate limiting of SET 
        /// <summary>
        /// Last level and Kelvin handled by LevelChangeEvent and KelvinChangeEvent. PreviousKelvin
        /// also supplies the Kelvin that is replayed when a colour temperature is set while the
        /// light is off.
        /// </summary>
        private double PreviousLevel { get; set; } = -1;              // track the new Level SET value
        private long PreviousKelvin { get; set; } = -1;               // track the new Kelvin SET value

        // Feedback - this is level / kelvin feedback from the 1HOME - tracked separately from the Set so it is not mirrored back to the 1HOME
        private double FeedbackLevel { get; set; } = -1;              // feedback event value for rate limiting
        /// <summary>
        /// Confirmed values are what the device last reported, and the send paths skip commands
        /// whose value it already reports. The Has* flags stay false until the first report, so
        /// every command is sent until then.
        /// </summary>
        private double LastConfirmedLevel { get; set; } = -1;         // last level value returned from 1HOME
        private bool HasConfirmedLevel { get; set; } = false;          // track if the 1HOME has returned a level for this entity
        private long FeedbackKelvin { get; set; } = -1;               // feedback even value for rate limiting
        private long LastConfirmedKelvin { get; set; } = -1;          // last kelvin value returned from 1HOME
        private bool HasConfirmedKelvin { get; set; } = false;         // track if the 1HOME has returned a kelvin for this entity

        // color temp limits - initialize defaults so network does not present 0-0 as limits
        private ushort KelvinMin { get; set; } = 2000;
        /// <summary>
        /// Changed only through SetColorTemperatureMinRange and SetColorTemperatureMaxRange, which
        /// keep KelvinMin no greater than KelvinMax.
        /// </summary>
        private ushort KelvinMax { get; set; } = 6500;

        #endregion

        #region Constructor
        /// <summary>
        /// Publishes a full set of defaults before registering: 1% level steps, a 0–1 level window,
        /// the 2000–6500 K range with 200 K steps, White tuning and the Fixture type. Registering
        /// replaces and disposes any entity already stored under the same controller id. The online
        /// flag is published last, as offline. Any exception is logged and rethrown, so the caller
        /// gets the exception instead of an instance.
        /// </summary>
        public EntityLightColorTemperature(string controllerId, Action<string, int> setEntityState, string driverId)
            : base(controllerId)
        {
            try
            {
                DriverId = driverId;
                _setEntityState = setEntityState;

                // initialize defaults since Light components will fail to initialize without them
                LightDimmerLevelRange = new DriverEntityValueRelativeRange(0.01);                           // 1%  step for allowed entries
                TriggerLightDimmerLevelRangeChangedEvent();

                LightDimmerConfigurationMinimumLevelRange = new DriverEntityValueRelativeRange(0.01);       // 1%  step for allowed entries
                TriggerLightDimmerConfigurationMinimumLevelRangeChangedEvent();

                LightDimmerConfigurationMaximumLevelRange = new DriverEntityValueRelativeRange(0.01);       // 1%  step for allowed entries
                TriggerLightDimmerConfigurationMaximumLevelRangeChangedEvent();

                LightDimmerConfigurationMinimumLevel = 0;      // 0% full off
                TriggerLightDimmerConfigurationMinimumLevelChangedEvent();

                LightDimmerConfigurationMaximumLevel = 1;      // 100% full on
                TriggerLightDimmerConfigurationMaximumLevelChangedEvent();

                LightColorTemperatureRange = new DriverEntityValueRange(KelvinMin, KelvinMax, 200);           // default step of 200K
                TriggerLightColorTemperatureRangeChangedEvent();

                LightTunableMode = TuningMode.White;                                                        // Color = RGB or RGBTunable / White RGBTunable or TunableWhite Kelvin
                LightTypeVariant = Variant.Fixture;                                                         // Load, Fixture

                TriggerLightTunableModeChangedEvent();
                TriggerLightTypeVariantChangedEvent();

                RegisterDevice(controllerId, this);

                TriggerOnlineIndicatorIsOnlineChangedEvent();
            }
            catch (Exception ex)
            {
                LogDebug($"[ERROR] {DriverId} EntityLightColorTemperature in constructor: {ex.Message}");
                throw;
            }
        }
        #endregion

        #region Events ON -- "EventLevel_On_Lighting" (Brightness control: Status of individual light on/off status)  "statechange" -- "ControllerId:10n Key/Channel:4"

        /// <summary>
        /// Last on/off reported by the device. IsOn, by contrast, also follows local commands.
        /// HasIncomingIsOn stays false until the first report, so IsOnEvent sends unconditionally
        /// before then.
        /// </summary>
        public bool IncomingIsOn { get; private set; }  // this is the state the 1HOME fb tells me of the light
        public bool HasIncomingIsOn { get; private set; }

        #region Feedback methods
        /// <summary>
        /// Applies an on/off report at once, without the 400 ms delay used for level and Kelvin,
        /// and notifies subscribers. Nothing is sent back to the device.
        /// </summary>
        public void IsonFeedback(string controllerId, bool state)
        {
            EntityLightColorTemperature device = GetDevice(controllerId);

            if (device != null)
            {
                LogDebug($"[NOTICE][FEEDBACK] Ison was:{device.IsOn} now setting :{state}");

                device.IncomingIsOn = state;
                device.HasIncomingIsOn = true;
                device.IsOn = state; // this is not the same as setting sendCommand though - you are getting data back from device not sending command
                device.NotifyPropertyChanged("light:isOn", new DriverEntityValue(device.IsOn));
            }
        }

        /// <summary>
        /// The value becomes the confirmed level immediately, but SetLevel changes only when the
        /// feedback timer fires. Results outside 0..1, such as negatives or raw values above 65535,
        /// are logged and dropped.
        /// </summary>
        public void LevelFeedback(string controllerId, double level)
        {
            EntityLightColorTemperature device = GetDevice(controllerId);

            if (device != null)
            {
                // Accepts either a 0..1 fraction or a 16-bit raw value: 32768 is divided by 65535
                // to 0.50003 and rounds to 0.5, while exactly 1 stays full on.
                double realLevel = Math.Round((level > 1) ? (level / 65535) : level, 2); // scale 16-bit values down to 0.0 - 1.0 and round to 2 decimals

                if (realLevel < 0.0 || realLevel > 1.0)
                {
                    LogDebug($"[ERROR] level is out of range (0.0 - 1.0). level:{level} Operation aborted.");
                    return;
                }

                LogDebug($"[NOTICE][FEEDBACK] SetLevel:{device.SetLevel} FeedbackLevel:{device.FeedbackLevel} new level:{level}.");

                device.LastConfirmedLevel = realLevel;   // the level we think is true - trigger the dimmer control when needed
                device.HasConfirmedLevel = true;
                device.FeedbackLevel = realLevel;      // set the feedback
                device.FeedbackTimer();
            }
        }

        /// <summary>
        /// Reports outside the current KelvinMin..KelvinMax are dropped without touching the
        /// confirmed value. In-range reports are confirmed immediately and applied after the
        /// feedback delay, sharing one timer with level feedback.
        /// </summary>
        public void KelvinFeedback(string controllerId, ushort level)
        {
            EntityLightColorTemperature device = GetDevice(controllerId);

            if (device != null)
            {
                if (level < device.KelvinMin || level > device.KelvinMax)
                {
                    LogDebug($"[NOTICE][FEEDBACK] Value not in Range level:{level} KelvinMax{device.KelvinMax} KelvinMin:{device.KelvinMin}.");
                    return;
                }

                LogDebug($"[NOTICE][FEEDBACK] Set:{device.SetKelvin} FeedbackKelvin:{FeedbackKelvin} new Kelvin -> {level}.");
                device.LastConfirmedKelvin = level;
                device.HasConfirmedKelvin = true;
                device.FeedbackKelvin = level;
                device.FeedbackTimer(); // set the feedback
            }
        }
        /// <summary>
        /// Restarting the one-shot timer on each report debounces bursts. The callback runs 400 ms
        /// after the last report, and only the most recent level and Kelvin are applied.
        /// </summary>
        private void FeedbackTimer()
        {
            if (_RateLimitFeedback == null)
            {
                _RateLimitFeedback = new System.Threading.Timer(FeedbackObject, null, FeedbackDelay, Timeout.Infinite);
            }
            else
            {
                _RateLimitFeedback.Change(FeedbackDelay, Timeout.Infinite);
            }
        }
        /// <summary>
        /// True when the two levels differ by more than 0.001: 0.5 against 0.5005 counts as
        /// unchanged, and 0.5 against 0.51 as changed. This keeps rounding noise from causing
        /// notifications or resends.
        /// </summary>
        private bool HasChanged(double current, double next) => Math.Abs(current - next) > FeedbackEpsilon;

        /// <summary>
        /// Runs on a thread-pool thread. Each feedback value is consumed by resetting it to -1 so a
        /// later run does not reapply it, and the sentinel fails both range checks. SetLevel and
        /// SetKelvin are updated and notified only when they differ, and no command is sent, which
        /// keeps feedback from echoing back to the device. The timer is disposed in finally, so the
        /// next report creates a new one.
        /// </summary>
        private void FeedbackObject(object state)
        {
            try
            {
                EntityLightColorTemperature device = GetDevice(ControllerId);
                if (device == null)
                    return;

                bool anyApplied = false;
                string applied = string.Empty;

                // A FeedbackLevel of -1 means nothing is pending and fails this check.
                if (device.FeedbackLevel >= 0 && device.FeedbackLevel <= 1.0)
                {
                    double confirmedLevel = device.FeedbackLevel;
                    device.FeedbackLevel = -1;

                    if (HasChanged(device.SetLevel, confirmedLevel))
                    {
                        device.SetLevel = confirmedLevel;
                        device.NotifyPropertyChanged("lightDimmer:level", new DriverEntityValue(device.SetLevel));
                        anyApplied = true;
                        applied += $" Level=[{device.SetLevel:0.##}]";
                    }
                }
                // Checked against the Kelvin limits as they are when the timer fires, not when the
                // report arrived.
                if (device.FeedbackKelvin >= device.KelvinMin && device.FeedbackKelvin <= device.KelvinMax)
                {
                    long ConfirmedKelvin = device.FeedbackKelvin;
                    device.FeedbackKelvin = -1;

                    if (device.SetKelvin != ConfirmedKelvin)
                    {
                        device.SetKelvin = ConfirmedKelvin;
                        device.NotifyPropertyChanged("lightColorTemperature:level", new DriverEntityValue(device.SetKelvin));
                        anyApplied = true;
                        applied += $" Kelvin=[{device.SetKelvin}]";
                    }
                }
                if (anyApplied)
                    LogDebug("[FB][APPLY] " + ControllerId + applied);
            }
            catch (Exception ex)
            {
                LogDebug("[FB][ERROR] " + ControllerId + " " + ex.Message);
            }
            finally
            {
                _RateLimitFeedback?.Dispose();
                _RateLimitFeedback = null;
            }
        }
        #endregion

        #endregion

        #region Timer methods

        #region Rate limit methods
        /// <summary>
        /// Restarts the 250 ms one-shot on each request, so rapid requests collapse into one commit
        /// 250 ms after the last one. Only the latest PendingLevel and PendingKelvin survive.
        /// </summary>
        private void RateLimitTimer()
        {
            lock (_rateLimitLock)
            {
                if (_RateLimitTimer == null)
                {
                    _RateLimitTimer = new System.Threading.Timer(RateLimitObject, null, RateLimitDelay, Timeout.Infinite);
                }
                else
                {
                    _RateLimitTimer.Change(RateLimitDelay, Timeout.Infinite);
                }
            }
        }

        /// <summary>
        /// Commits pending values to the registry entry for this ControllerId. Each value is reset
        /// to -1 before its change event runs, so a later run does not resend it. Level is
        /// committed before Kelvin when both are pending. When the entry is found, the timer is
        /// disposed and cleared inside the lock, which lets RateLimitTimer build a fresh one for
        /// the next request.
        /// </summary>
        private void RateLimitObject(object state)
        {
            try
            {
                lock (_rateLimitLock)
                {
                    // update device state
                    EntityLightColorTemperature device = GetDevice(ControllerId);

                    if (device != null)
                    {
                        if (PendingLevel >= 0 && PendingLevel <= 1.0) // value needs to be rate limited to ensure that hardware receives the put values
                        {
                            device.SetLevel = PendingLevel;
                            device.PendingLevel = -1; // do not trigger another event
                            device.LevelChangeEvent();
                        }

                        if (PendingKelvin >= device.KelvinMin && PendingKelvin <= device.KelvinMax) // value needs to be rate limited to ensure that hardware receives the put values
                        {
                            device.SetKelvin = PendingKelvin;
                            device.PendingKelvin = -1; // do not trigger another event
                            device.KelvinChangeEvent();
                        }
                        _RateLimitTimer?.Dispose();
                        _RateLimitTimer = null;
                    }
                }
            }
            catch (Exception ex)
            {
                LogDebug($"[ERROR] Rate limit callback failed: {ex.Message}");
            }
        }
        #endregion

        #region On / Off
        /// <summary>
        /// The setter is private. IsOnEvent, IsonFeedback and LevelChangeEvent change the value; a
        /// mid-range level sets it true without publishing light:isOn.
        /// </summary>
        [EntityProperty(Id = "light:isOn")]
        public bool IsOn { get; private set; }

        /// <summary>
        /// Both commands go through IsOnEvent with this entity's own ControllerId, which resolves
        /// back to the registered entity.
        /// </summary>
        [EntityCommand(Id = "light:on")]
        public void LightOn()
        {
            IsOnEvent(ControllerId, true);
        }

        [EntityCommand(Id = "light:off")]
        public void LightOff()
        {
            IsOnEvent(ControllerId, false);
        }

        /// <summary>
        /// Publishes the new on/off only when it differs from IsOn, and decides separately whether
        /// to send: the command goes out unless the device has already reported this exact state.
        /// Sending sets SetLevel to 1 or 0, transmits it as the percent 100 or 0 on the ON_OFF
        /// updater, and marks WasExplicitCommand so LevelChangeEvent can avoid resending the same
        /// edge. lightDimmer:level is not republished here.
        /// </summary>
        public void IsOnEvent(string controllerId, bool state)
        {
            LogDebug($"[UPDATE] SetLightOn called with ControllerId: {controllerId}, State: {(state ? "On" : "Off")}");

            EntityLightColorTemperature device = GetDevice(controllerId);

            if (device != null)
            {
                bool isOnChanged = device.IsOn != state;

                if (isOnChanged)
                {
                    LogDebug($"[UPDATE] Stage 0 States Only. Previous state: {(device.IsOn ? "On" : "Off")}, New state: {(state ? "On" : "Off")}");

                    device.IsOn = state;
                    device.PreviousIsOnState = state;
                    device.NotifyPropertyChanged("light:isOn", new DriverEntityValue(device.IsOn));
                }

                // Example: the device has reported on and IsOn is false. Turning on publishes the
                // change but sends no command, while turning off sends 0.
                bool needsDriverSync =
                    !device.HasIncomingIsOn ||
                    device.IncomingIsOn != state;

                if (needsDriverSync)
                {
                    device.SetLevel = state ? 1 : 0;

                    LogDebug($"[COMMAND][SEND] Desired=[{state}], ConfirmedKnown=[{device.HasIncomingIsOn}], Confirmed=[{device.IncomingIsOn}], Level=[{device.SetLevel}]");

                    DeviceTransport.HandleCommand(DriverId, ControllerId, (int)UpdaterType.ON_OFF, (int)OperationId.Set, (byte)Math.Round(device.SetLevel * 100));
                    device.WasExplicitCommand = true;
                }
                else if (!isOnChanged)
                {
                    LogDebug($"[COMMAND][NOOP_CONFIRMED] Desired state [{state}] is already confirmed by 1HOME.");
                }
            }
            else
            {
                LogDebug($"[ERROR] Device with ID {controllerId} not found.");
            }
        }

        #endregion

        // dimmer buttons control Direction of Raise / Lower
        #region Raise Lower Handling methods
        [EntityCommand(Id = "lightDimmer:raise")]
        public void LightDimmerRaise(CommandFunction action)
        {
            // Ignored while lowering is active, so the two directions never run timers at once.
            // Only a release of lower or the auto-stop clears the lock.
            if (IsLevelLowering) // lock out raise call if already lowering
                return;

            LogDebug($"[UPDATE] Raise command invoked with action: {action}");

            // High starts stepping; Pulse and Low both stop it.
            if (action == CommandFunction.High) // Start raising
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

        [EntityCommand(Id = "lightDimmer:lower")]
        public void LightDimmerLower(CommandFunction action)
        {
            if (IsLevelRaising) // lock out lower call if already raising
                return;

            LogDebug($"[UPDATE] Lower command invoked with action: {action}");

            if (action == CommandFunction.High) // Start lowering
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
        /// Running dimmer timers are stopped first, so a repeated High does not stack timers. The
        /// action timer's due time of 0 makes the first step happen immediately.
        /// </summary>
        private void StartDimmerTimer(bool increment)
        {
            StopDimmerTimers(); // Clear existing timers

            // Timer to adjust level at intervals
            _DimmerActionTimer = new System.Threading.Timer(_ => AdjustDimmerLevel(increment), null, 0, DimmerInterval);

            // Timer to auto-stop adjustment after 10 seconds
            _DimmerAutoStopTimer = new System.Threading.Timer(_ =>
            {
                // The auto-stop clears both direction flags, so a held button whose release never
                // arrives does not keep locking out the other direction.
                StopDimmerTimers();
                IsLevelRaising = false;
                IsLevelLowering = false;
                LogDebug("[TIMER] Auto-stopped dimmer after timeout.");
            }, null, MaxDimmerDuration, Timeout.Infinite);
        }
        /// <summary>
        /// Called on release, on auto-stop and before a restart; both fields end null in every
        /// case.
        /// </summary>
        private void StopDimmerTimers()
        {
            _DimmerActionTimer?.Dispose();
            _DimmerActionTimer = null;

            _DimmerAutoStopTimer?.Dispose();
            _DimmerAutoStopTimer = null;
        }

        /// <summary>
        /// Steps from the committed SetLevel, not from PendingLevel, by 0.05 and clamps to exactly
        /// 0 or 1 so that the equality tests in LevelChangeEvent can match. Example: SetLevel 0.9
        /// gives 0.95, which is committed 250 ms later. The next tick gives 1.0, and after that the
        /// method returns without arming the rate limiter.
        /// </summary>
        private void AdjustDimmerLevel(bool increment)
        {
            if (increment && SetLevel < 1.0)
                PendingLevel = Math.Min(SetLevel + 0.05, 1.0);
            else if (!increment && SetLevel > 0.0)
                PendingLevel = Math.Max(SetLevel - 0.05, 0.0);
            else
                return;

            RateLimitTimer();
        }
        #endregion

        #region Raise Lower CT methods
        [EntityCommand(Id = "lightColorTemperature:raise")]
        public void LightEmulatedColorTemperatureRaise(CommandFunction action)
        {
            // Ignored while lowering Kelvin is active, the same lockout the dimmer commands use.
            if (IsTempLowering) // lock out raise call if already lowering
                return;

            LogDebug($"[UPDATE] Color temp raise invoked with action: {action}");

            // Unlike the dimmer commands, Pulse neither starts nor stops adjustment; only High and
            // Low act.
            if (action == CommandFunction.High) // Start raising kelvin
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

        [EntityCommand(Id = "lightColorTemperature:lower")]
        public void LightEmulatedColorTemperatureLower(CommandFunction action)
        {
            if (IsTempRaising) // lock out lower call if already raising
                return;

            LogDebug($"[UPDATE] Color temp lower invoked with action: {action}");

            if (action == CommandFunction.High) // Start lowering kelvin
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
        /// <summary>
        /// Same pattern as StartDimmerTimer: old timers are stopped, the first step is immediate,
        /// and adjustment stops automatically after MaxColorTempDuration.
        /// </summary>
        private void StartColorTempTimer(bool increment)
        {
            StopColorTempTimer(); // Clear existing timers

            // Timer to adjust kelvin at intervals
            _ColorTempTimer = new System.Threading.Timer(_ => AdjustColorTempLevel(increment), null, 0, ColorTempInterval);

            // Timer to auto-stop kelvin adjustment after 10 seconds
            _ColorTempTimeoutTimer = new System.Threading.Timer(_ =>
            {
                StopColorTempTimer();
                IsTempRaising = false;
                IsTempLowering = false;
                LogDebug("[TIMER] Auto-stopped color temp adjustment after 10 seconds.");
            }, null, MaxColorTempDuration, Timeout.Infinite);
        }
        private void StopColorTempTimer()
        {
            _ColorTempTimer?.Dispose();
            _ColorTempTimer = null;

            _ColorTempTimeoutTimer?.Dispose();
            _ColorTempTimeoutTimer = null;
        }

        /// <summary>
        /// Steps SetKelvin by 200 K toward the limit and clamps to it, so 6400 with a 6500 maximum
        /// becomes 6500. At a limit PendingKelvin is left as it is but the rate limiter is still
        /// armed. With no in-range value pending, that commit does nothing.
        /// </summary>
        private void AdjustColorTempLevel(bool increment)
        {
            if (increment && SetKelvin < KelvinMax)
            {
                long newval = Math.Min(SetKelvin + 200, KelvinMax);
                PendingKelvin = newval;
            }
            else if (!increment && SetKelvin > KelvinMin)
            {
                long newval = Math.Max(SetKelvin - 200, KelvinMin);
                PendingKelvin = newval;
            }

            RateLimitTimer(); // use Rate Limiter for driver control
        }
        #endregion

        #endregion

        #region Events SET -- "EventLevel_Set_Level_Lighting" (Brightness control) -- "statechange" -- "ControllerId:10n Key/Channel:16128"

        #region Level value
        /// <summary>
        /// Rounds the level to two decimals and defers to the rate limiter; the transition time is
        /// only logged. Levels outside 0..1 are not rejected here but dropped later by
        /// RateLimitObject.
        /// </summary>
        [EntityCommand(Id = "lightDimmer:setLevel")]
        public void LightDimmerSetLevel(
            [EntityParameter(RelativeRangeProperty = "lightDimmer:levelRange")] double level,
            [EntityParameter(OptionalFeature = true, OptionalParameter = true, DefaultValue = 0, Units = "Milliseconds")] long? transitionTime = 0)
        {
            level = Math.Round(level, 2);
            LogDebug($"[UPDATE] Direct SetLevel: Level={level}, TransitionTime={transitionTime}");
            PendingLevel = level;
            RateLimitTimer();
        }

        /// <summary>
        /// Committed level, written by the rate-limit commit, by feedback and by IsOnEvent. The
        /// raise/lower path reads it as the base for each step.
        /// </summary>
        [EntityProperty(Id = "lightDimmer:level", RelativeRangeProperty = "lightDimmer:levelRange")]
        public double SetLevel { get; set; }

        /// <summary>
        /// Chooses one of three cases from the committed SetLevel and republishes lightDimmer:level
        /// in each. For a mid level it also marks the light on and sends the percentage on the
        /// ON_OFF updater unless the device already confirmed that level, so 0.37 goes out as 37.
        /// For exactly 0 or 1 it records NewState, and when isStateGesture holds it publishes
        /// light:isOn and sends 0 or 100.
        /// </summary>
        private void LevelChangeEvent()
        {
            bool isFullyOff = (SetLevel == 0.0);
            bool isFullyOn = (SetLevel == 1.0);
            bool levelChanged = (SetLevel != PreviousLevel);

            // zero (0) / full-off => isFullyOff
            // full-on (1.0) => isFullyOn
            // direct slider set => neither isFullyOff nor isFullyOn

            EntityLightColorTemperature device = GetDevice(ControllerId);
            if (device != null)
            {
                LogDebug($"[UPDATE] Stage 0 SetLevel:{SetLevel}, PreviousLevel:{PreviousLevel}, NewState:{NewState}, WasExplicitCommand:{WasExplicitCommand}");
                LogDebug($"[UPDATE] Stage 0 isFullyOff:{isFullyOff}, isFullyOn:{isFullyOn}, levelChanged:{levelChanged}");

                if (isFullyOff)
                {
                    PreviousLevel = 0.0;                  // track the last value to avoid accumlating events / remove update feedback loop
                    NewState = false;                     // track the new state
                    LogDebug($"[UPDATE] Stage 1 [TO FULLOFF] SetLevel: {SetLevel}");
                    NotifyPropertyChanged("lightDimmer:level", new DriverEntityValue(SetLevel));      // this is broadcast to the Entity subscribers
                }
                else if (isFullyOn)
                {
                    PreviousLevel = 1.0;                  // track the last value to avoid accumlating events
                    NewState = true;                      // track the new value
                    LogDebug($"[UPDATE] Stage 2 [TO FULLON] SetLevel: {SetLevel}");
                    NotifyPropertyChanged("lightDimmer:level", new DriverEntityValue(SetLevel));
                }
                else
                {
                    LogDebug($"[UPDATE] Stage 3 [FROM MID SLIDER] SetLevel: {SetLevel}");
                    NotifyPropertyChanged("lightDimmer:level", new DriverEntityValue(SetLevel));

                    PreviousLevel = SetLevel;             // track the last value to avoid accumlating events
                    IsOn = true;

                    // send the level unless the 1HOME already confirmed it
                    if (!device.HasConfirmedLevel || HasChanged(device.LastConfirmedLevel, device.SetLevel))
                    {
                        LogDebug($"[UPDATE] Stage 4 [FROM MID SLIDER] SetLevel Only: {SetLevel} sending directly");
                        DeviceTransport.HandleCommand(DriverId, ControllerId, (int)UpdaterType.ON_OFF, (int)OperationId.Set, (byte)Math.Round(device.SetLevel * 100));
                        // Clearing the flag means a following full-on or full-off edge is no
                        // longer treated as a repeat of an explicit on/off command.
                        WasExplicitCommand = false;
                    }
                }

                // The edge is suppressed only when three things hold together — the state matches
                // PreviousIsOnState, an explicit on/off already sent it, and the device has
                // reported a level — and the confirmed level is also within 0.001 of SetLevel.
                // Example: after LightOn sent 100 and the device confirmed 1.0, committing 1.0
                // again sends nothing. Had it confirmed 0.8, 100 would be sent again.
                bool isStateGesture = (isFullyOn || isFullyOff) && (!(NewState == PreviousIsOnState && WasExplicitCommand && device.HasConfirmedLevel) || HasChanged(device.LastConfirmedLevel, device.SetLevel)); // this prevents feedback loop

                if ((isFullyOn || isFullyOff) && isStateGesture)
                {
                    PreviousIsOnState = NewState;         // track the last value to avoid feedback loops
                    IsOn = NewState;

                    LogDebug($"[UPDATE] Stage 5 Light state changed due to dimmer edge: IsOn = {IsOn} from newState = {NewState}");
                    NotifyPropertyChanged("light:isOn", new DriverEntityValue(IsOn));      // this is broadcast to the Entity subscribers
                    DeviceTransport.HandleCommand(DriverId, ControllerId, (int)UpdaterType.ON_OFF, (int)OperationId.Set, (byte)Math.Round(device.SetLevel * 100));
                }
            }
        }
        #endregion

        #region Color value
        /// <summary>
        /// While the light is on, the requested Kelvin is queued. While it is off, the argument is
        /// ignored: the last committed Kelvin is queued again if it is within the limits, KelvinMin
        /// is queued if none has been committed yet, and otherwise nothing happens.
        /// </summary>
        [EntityCommand(Id = "lightColorTemperature:setLevel")]
        public void LightEmulatedColorTemperatureSetLevel(
            [EntityParameter(RangeProperty = "lightColorTemperature:range", Units = "Kelvin")] long level,
            [EntityParameter(OptionalFeature = false, OptionalParameter = false, DefaultValue = 0, Units = "Milliseconds")] long? transitionTime)
        {
            if (IsOn)
            {
                LogDebug($"[UPDATE] Direct Kelvin: Level={level}, TransitionTime={transitionTime}");
                PendingKelvin = level;
                RateLimitTimer();
            }
            else
            {
                if (PreviousKelvin >= KelvinMin && PreviousKelvin <= KelvinMax)
                {
                    PendingKelvin = PreviousKelvin;
                    LogDebug($"[UPDATE] Direct Kelvin: Set {SetKelvin} = Previous {PreviousKelvin}");
                    RateLimitTimer();
                }
                else if (PreviousKelvin == -1)
                {
                    PendingKelvin = KelvinMin;
                    LogDebug($"[UPDATE] Direct Kelvin: Set {SetKelvin} = KelvinMin {KelvinMin}");
                    RateLimitTimer();
                }
            }
        }

        /// <summary>
        /// Committed Kelvin, written by the rate-limit commit and by feedback. AdjustColorTempLevel
        /// reads it as the base for each step.
        /// </summary>
        [EntityProperty(Id = "lightColorTemperature:level", RangeProperty = "lightColorTemperature:range", Units = "Kelvin")]
        public long SetKelvin { get; set; }

        /// <summary>
        /// Clamps to the limits before anything is sent, then makes two separate decisions. A
        /// CCT_MODE_VALUE command goes out unless the device already confirmed this exact Kelvin.
        /// lightColorTemperature:level is published only when the value differs from the last one
        /// handled. PreviousKelvin is updated last, so the comparison always uses the value from
        /// the previous call.
        /// </summary>
        private void KelvinChangeEvent()
        {
            // With limits of 2000–6500, 7000 becomes 6500 and 1500 becomes 2000.
            long clamped = Math.Max(KelvinMin, Math.Min(SetKelvin, KelvinMax));

            if (SetKelvin != clamped)
            {
                LogDebug($"[ADJUSTED] SetKelvin {SetKelvin} was out of range. Adjusted to {clamped}");
                SetKelvin = clamped;
            }

            bool changed =
       PreviousKelvin != SetKelvin;

            bool needsDriverSync =
                !HasConfirmedKelvin ||
                LastConfirmedKelvin != SetKelvin;

            if (needsDriverSync)
            {
                DeviceTransport.HandleCommand(DriverId, ControllerId, (int)UpdaterType.CCT_MODE_VALUE, (int)OperationId.Set, SetKelvin);

                LogDebug($"[COMMAND][KELVIN][SEND] Desired=[{SetKelvin}], ConfirmedKnown=[{HasConfirmedKelvin}], Confirmed=[{LastConfirmedKelvin}]");
            }

            if (changed)
            {
                LogDebug($"[UPDATE] lightColorTemperature: {SetKelvin}");
                NotifyPropertyChanged("lightColorTemperature:level", new DriverEntityValue(SetKelvin));
            }

            PreviousKelvin = SetKelvin;
        }
        #endregion

        #endregion
    }
}
