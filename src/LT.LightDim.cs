/*
 * Bridges a dimmable light between the backend attribute feed and the platform entity model.
 * LightDim receives cluster and attribute updates, applies name, room and online changes itself,
 * and turns on/off and 0–100 level reports into calls on EntityLightDimmer. EntityLightDimmer
 * instances live in a static registry keyed by controller id, so the driver's feedback calls and
 * the entity's own timer callbacks reach the registered instance by id. Device level reports pass
 * through a 400 ms debounce before they change the exposed level. User level commands, raise/lower
 * ramps included, pass through a 250 ms limiter and are then sent as a LevelControl currentLevel
 * value from 0 to 100.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Crestron.DeviceDrivers.SDK.EntityModel;
using Crestron.DeviceDrivers.SDK.EntityModel.Attributes;
using Crestron.DeviceDrivers.EntityModel.Data;
using System.Linq;
using System.Collections.Concurrent;

namespace VELLERA
{
    // [SECTION] Driver Class
    public class LightDim : DeviceBase, IDevice
    {
        /// <summary>
        /// Platform used to publish the entity and to push name and room changes.
        /// </summary>
        private readonly Platform _platform;
        private readonly EntityLightDimmer _entity;
        /// <summary>
        /// Driver id taken from the platform; it goes to the entity and is used for room lookup,
        /// settings and log prefixes.
        /// </summary>
        private readonly string DriverID;
        // Use centralized logger

        private static void LogDebug(string message)
        {
            // Every entry written by this driver class carries the LightDimmer category.
            MyLogger.LogDebug("LightDimmer", message);
        }

        // [NOTE] must stay here as this function is for sending CH1 which is not supported by base class

        private void SetLightState(string lightId, double level)
        {
        }

        // [HANDLES] KNOWN DEVICE CONSTRUCTORS
        public LightDim(
            string deviceSubType, string id, string name, int roomId, bool online,
            string backendType, bool bridgeToMatter, bool unableToLoad, List<DeviceAttribute> attributes, Platform platform)
            : base(deviceSubType, id, name, roomId, online, backendType, bridgeToMatter, unableToLoad, platform.GetDriverId())
        {
            _platform = platform;
            DriverID = _platform.GetDriverId();
            Attributes = attributes;
            // The entity registers itself under id in its static registry while it is built, which
            // is what lets the deviceId-based feedback calls below reach it.
            _entity = new EntityLightDimmer(id, SetLightState, DriverID);
            // Publishes the entity to the platform as a Light device in the given room.
            _platform.AddDevice(name, Definitions.DeviceUxCategory.Light, deviceSubType, backendType, roomId, _entity);
        }

        // [AUTO-DISCOVERY] Initialize attributes for this device
        public override void InitializeAttributes()
        {
            base.InitializeAttributes();
        }



        // [HANDLES] DEVICE ATTRIBUTE UPDATE FROM SUBSCRIPTION SERVICE
        public override void UpdateAttribute(int clusterId, int attributeId, object newValue)
        {
            // Hands the update, this driver id and both handlers to the shared base routine, which
            // chooses the handler; the general handler gets no cluster id, only the attribute.
            UpdateAttributeCore(
                clusterId,
                attributeId,
                newValue,
                DriverID,
                HandleGeneralCluster,           // Ready for General-specific handling
                HandleDeviceCluster             // Ready for Device-specific handling
            );
        }
        // [HANDLES] Device General cluster messages
        private void HandleGeneralCluster(string deviceId, int attributeId, object newValue)
        {

            // The handled ids update the name, the room and the online flag; 0xF008 is
            // acknowledged without action and any other id is only logged.
            switch (attributeId)
            {
                case 0xF008: // 61448
                    LogDebug("[NOTICE] " + DriverID + " Skipped for General|" + AttributeClusterMapping.GetAttributeName(attributeId));
                    break;

                case 0xF001: // 61441
                    // The as-cast yields null for anything that is not a string, so numbers and
                    // null reach the error branch, as do empty or whitespace-only names.
                    var newName = newValue as string;
                    if (!string.IsNullOrWhiteSpace(newName))
                    {
                        LogDebug("[RENAME][" + Name + "] Calling Platform for newName : " + newName);
                        // Name is updated before the platform call, so ChangeName and later log
                        // lines use the new value.
                        Name = newName;
                        _platform.ChangeName(deviceId, Name, BackendType, RoomId);
                    }
                    else
                    {
                        LogDebug($"[ERROR] Invalid Name value for device {deviceId}. Received: {newValue}");
                    }
                    break;

                case 0xF002: // 61442
                    // Accepts a boxed int directly or any value whose text parses as an int, e.g.
                    // "7" gives room 7; for null, ToString gives null, TryParse fails and the
                    // error branch logs.
                    if (newValue is int newRoomId || int.TryParse(newValue?.ToString(), out newRoomId))
                    {
                        RoomId = newRoomId;
                        // The room name is resolved from the new id for this driver, and the
                        // platform gets both the name and the id.
                        string newRoom = BaseRooms.GetRoomNameById(DriverID, RoomId);
                        LogDebug($"[RENAME] HandleGeneralCluster newRoom[{newRoomId}] Name Att:61442 {newRoom}");
                        _platform.ChangeRoom(deviceId, newRoom, newRoomId);
                    }
                    else
                    {
                        LogDebug($"[ERROR] Invalid Room ID value for device {deviceId}. Received: {newValue}");
                    }
                    break;

                case 0xF003: // 61443
                    // Accepts a boxed bool or text that bool.TryParse accepts, such as "true" or
                    // "False" in any letter case; "1" or "0" fail and are logged as invalid.
                    if (newValue is bool newState || bool.TryParse(newValue?.ToString(), out newState))
                    {
                        LogDebug($"[{(newState ? "ONLINE" : "OFFLINE")}][{Name}]");
                        Online = newState;
                        // The online flag goes to the entity's isOnline property and is also
                        // stored through Settings under this driver and device id.
                        _entity.ChangeStatus(deviceId, Online);
                        Settings.SetDeviceState(DriverID, deviceId, newState);
                    }
                    else
                    {
                        LogDebug($"[ERROR] Invalid Online state value for device {deviceId}. Received: {newValue}");
                    }
                    break;

                default:
                    LogDebug("[ERROR] " + DriverID + " Unsupported for General|" + AttributeClusterMapping.GetAttributeName(attributeId));
                    break;
            }
        }
        // [HANDLES] Device OnOff Dim Level cluster messages
        private void HandleDeviceCluster(string deviceId, int clusterId, int attributeId, object newValue)
        {

            switch (clusterId)
            {
                case 0x0006: // [Cluster] LightOnOff 6
                    switch (attributeId)
                    {
                        case 0x3F00: // [Attribute] on 16128
                            // A value is accepted only if its text is a boolean word; a numeric 1
                            // becomes "1", fails the parse and is dropped without a log entry.
                            if (newValue != null && bool.TryParse(newValue.ToString(), out bool isOn))
                            {
                                // Stores the reported state on the entity; IsOnEvent later
                                // compares commands with this confirmed state to decide whether
                                // anything must be sent.
                                _entity.IsonFeedback(deviceId, isOn);
                                LogDebug($"[SUCCESS][{Name}] OnOff value received = {isOn}");
                            }
                            break;

                        default:
                            LogDebug("[ERROR] " + DriverID + " Unsupported |" + Name + "| " + AttributeClusterMapping.GetClusterName(clusterId) + "|" + AttributeClusterMapping.GetAttributeName(attributeId));
                            break;
                    }
                    break;

                case 0x0008: // [Cluster] LevelControl 0008
                    switch (attributeId)
                    {
                        case 0x3F00: // [Attribute] currentLevel 16128
                            // The level arrives as a whole percentage; text such as "37.5" fails
                            // int parsing and is dropped silently.
                            if (newValue != null && int.TryParse(newValue.ToString(), out int levelRaw))
                            {
                                // Clamps to 0–100 and scales to 0–1 with two decimals: 37 gives
                                // 0.37, 150 gives 1.0 and -5 gives 0.0.
                                int clamped = Math.Max(0, Math.Min(100, levelRaw));
                                double levelNorm = Math.Round((double)clamped / 100.0, 2);
                                LogDebug($"[SUCCESS][LEVEL] new = {levelRaw}, normalized = {levelNorm}");
                                // The value is already within 0–1, so LevelFeedback only rounds it
                                // and does not take the divide-by-65535 path.
                                _entity.LevelFeedback(deviceId, levelNorm);
                            }
                            break;

                        case 0x3F01: // [Attribute] switchOnPercentBehavior 16129
                            if (newValue != null && int.TryParse(newValue.ToString(), out int behavior))
                            {
                                // The value is parsed only to be logged; it never reaches the
                                // entity.
                                LogDebug($"[INFO][SwitchOnPercentBehavior][IGNORED] Value=[{behavior}]");
                            }
                            break;

                        default:
                            LogDebug("[ERROR] " + DriverID + " Unsupported |" + Name + "| " + AttributeClusterMapping.GetClusterName(clusterId) + "|" + AttributeClusterMapping.GetAttributeName(attributeId));
                            break;
                    }
                    break;

                default:
                    // Clusters other than on/off and level control are logged and otherwise
                    // ignored.
                    LogDebug("[ERROR] " + DriverID + " Unsupported |" + Name + "| " + AttributeClusterMapping.GetClusterName(clusterId) + "|" + AttributeClusterMapping.GetAttributeName(attributeId));
                    break;
            }
        }
    } // [END] LightDim Class


    // [SECTION] Entity Class
    /// <summary>
    /// Represents an entity model for managing and controlling a dimmable light device.
    /// </summary>
    /// <remarks>This class encapsulates the state and behavior of a dimmable light, including its brightness
    /// level, configuration, and on/off status. It provides methods for updating the light's state, registering devices,
    /// and triggering events when properties change. The class also supports configuration of minimum and maximum light
    /// levels and limits the rate of device updates.</remarks>
    /// <param name="controllerId">The unique identifier for the light controller associated with this entity.</param>
    /// <param name="setDimLevel">A delegate that sets the dimming level of the light. The delegate takes the controller ID and a double
    /// representing the brightness level, which must be within the range of 0 to 1.</param>
    /// <param name="driverId">The unique identifier for the driver managing the light.</param>
    public class EntityLightDimmer : ReflectedAttributeDriverEntity
    {
        // ---------- Rate limit ----------
        private Timer? _RateLimitTimer;
        /// <summary>
        /// Guards the creation, rescheduling and firing of _RateLimitTimer, so a command that
        /// arrives while the callback runs cannot overlap with the disposal of the timer.
        /// </summary>
        private readonly object _rateLimitLock = new object();
        /// <summary>
        /// One-shot debounce timer for device level feedback: it is created on the first report,
        /// pushed back by each further report and disposed after it fires.
        /// </summary>
        private Timer? _RateLimitFeedback;
        /// <summary>
        /// Repeating ramp timer for raise and lower; StartDimmerTimer creates it together with the
        /// auto-stop timer, and StopDimmerTimers clears both.
        /// </summary>
        private Timer? _dimmerActionTimer;
        /// <summary>
        /// One-shot timer that ends a ramp after MaxDimmerDuration even if no release command
        /// arrives.
        /// </summary>
        private Timer? _dimmerAutoStopTimer;
        private string DriverId { get; set; } = string.Empty;
        /// <summary>
        /// While a ramp runs in one direction, a command for the other direction is ignored until
        /// the ramp is released or stopped automatically.
        /// </summary>
        private bool IsRaising { get; set; } = false;
        private bool IsLowering { get; set; } = false;
        /// <summary>
        /// Last on/off state this entity settled on; LevelChangeEvent compares it with NewState to
        /// decide whether an edge command is still needed.
        /// </summary>
        private bool PreviousIsOnState { get; set; } = false;
        /// <summary>
        /// Target on/off state implied by the latest full-on level (true) or full-off level
        /// (false).
        /// </summary>
        private bool NewState { get; set; } = true;
        /// <summary>
        /// Milliseconds that a setLevel command or ramp step waits for further commands before the
        /// level is applied and sent.
        /// </summary>
        private const int RateLimitDelay = 250;
        /// <summary>
        /// Milliseconds of quiet after the last level report before that report is applied to
        /// SetLevel.
        /// </summary>
        private const int FeedbackDelay = 400;
        /// <summary>
        /// Ramp step period; because it is longer than RateLimitDelay, each 0.05 step is applied
        /// before the next step is computed.
        /// </summary>
        private const int DimmerInterval = 350;
        /// <summary>
        /// Ten-second cap on a ramp; at one step per 350 ms that allows under 30 steps, more than
        /// the 20 steps of 0.05 needed to cross 0–1.
        /// </summary>
        private const int MaxDimmerDuration = 10000;
        /// <summary>
        /// Level differences of 0.001 or less count as no change, which absorbs floating-point
        /// noise such as 0.55 against 0.5 + 0.05.
        /// </summary>
        private const double FeedbackEpsilon = 0.001;
        /// <summary>
        /// Set to true after IsOnEvent sends a full on/off level and to false after a mid level is
        /// sent; LevelChangeEvent uses it in its edge re-send check.
        /// </summary>
        private bool WasExplicitCommand { get; set; } = false;

        /// <summary>
        /// Level waiting in the rate limiter; RateLimitObject copies it into SetLevel when the
        /// timer fires.
        /// </summary>
        private double PendingLevel { get; set; } = -1;
        /// <summary>
        /// A value of -1 means no feedback is pending; LevelFeedback fills it, and FeedbackObject
        /// consumes it and resets it to -1.
        /// </summary>
        private double FeedbackLevel { get; set; } = -1;
        private readonly Action<string, double> _setEntityState;
        /// <summary>
        /// Last level the device reported, from 0 to 1, while HasConfirmedLevel tells whether any
        /// report has arrived yet; both are used to skip sending a level the device already has.
        /// </summary>
        private double LastConfirmedLevel { get; set; } = -1;
        private bool HasConfirmedLevel { get; set; } = false;
        /// <summary>
        /// Last level handled by LevelChangeEvent: 0.0 or 1.0 at the edges, otherwise the slider
        /// value.
        /// </summary>
        private double PreviousLevel { get; set; } = -1;
        /// <summary>
        /// Exposed online flag; it starts false and changes through ChangeStatus.
        /// </summary>
        [EntityPropertyAttribute(Id = "onlineIndicator:isOnline")]
        public bool OnlineIndicatorIsOnline { get; set; } = false;

        /// <summary>
        /// Registry shared by all instances and keyed by controller id; instance methods that take
        /// a controllerId act on the instance registered for that id, which need not be this one.
        /// </summary>
        private static readonly ConcurrentDictionary<string, EntityLightDimmer> Devices =
            new ConcurrentDictionary<string, EntityLightDimmer>();
        // Use centralized logger

        private static void LogDebug(string message)
        {
            // Entries from the entity side carry the E.LightDimmer category, apart from the
            // driver's.
            MyLogger.LogDebug("E.LightDimmer", message);
        }

        // [Entities] PERSIST LightDimmerLevelRange 
        [EntityPropertyAttribute(Id = "lightDimmer:levelRange")]
        public DriverEntityValueRelativeRange LightDimmerLevelRange { get; set; } = default!;
        /// <summary>
        /// Each Trigger…ChangedEvent publishes the current value of its property under that
        /// property's attribute id, so the property must be assigned before its trigger is called.
        /// </summary>
        private void TriggerLightDimmerLevelRangeChangedEvent()
        {
            NotifyPropertyChanged("lightDimmer:levelRange", new DriverEntityValue(LightDimmerLevelRange));
        }
        [EntityPropertyAttribute(Id = "lightDimmerConfiguration:minimumLevelRange")]
        public DriverEntityValueRelativeRange LightDimmerConfigurationMinimumLevelRange { get; set; } = default!;
        private void TriggerLightDimmerConfigurationMinimumLevelRangeChangedEvent()
        {
            NotifyPropertyChanged("lightDimmerConfiguration:minimumLevelRange", new DriverEntityValue(LightDimmerConfigurationMinimumLevelRange));
        }
        [EntityPropertyAttribute(Id = "lightDimmerConfiguration:maximumLevelRange")]
        public DriverEntityValueRelativeRange LightDimmerConfigurationMaximumLevelRange { get; set; } = default!;
        private void TriggerLightDimmerConfigurationMaximumLevelRangeChangedEvent()
        {
            NotifyPropertyChanged("lightDimmerConfiguration:maximumLevelRange", new DriverEntityValue(LightDimmerConfigurationMaximumLevelRange));
        }
        [EntityPropertyAttribute(Id = "lightDimmerConfiguration:minimumLevel", RelativeRangeProperty = "lightDimmerConfiguration:minimumLevelRange")]
        public double LightDimmerConfigurationMinimumLevel { get; set; } = default!;
        private void TriggerLightDimmerConfigurationMinimumLevelChangedEvent()
        {
            NotifyPropertyChanged("lightDimmerConfiguration:minimumLevel", new DriverEntityValue(LightDimmerConfigurationMinimumLevel));
        }
        [EntityPropertyAttribute(Id = "lightDimmerConfiguration:maximumLevel", RelativeRangeProperty = "lightDimmerConfiguration:maximumLevelRange")]
        public double LightDimmerConfigurationMaximumLevel { get; set; } = default!;
        private void TriggerLightDimmerConfigurationMaximumLevelChangedEvent()
        {
            NotifyPropertyChanged("lightDimmerConfiguration:maximumLevel", new DriverEntityValue(LightDimmerConfigurationMaximumLevel));
        }



        // [SECTION] Device Registration and Management
        public static void RegisterDevice(string deviceId, EntityLightDimmer device)
        {
            // An instance already registered under the id is disposed before it is replaced, which
            // stops its timers; those callbacks look the device up by id and would otherwise act
            // on the new instance.
            if (Devices.TryGetValue(deviceId, out var existing))
            {
                existing.Dispose();
            }

            Devices[deviceId] = device;
        }

        public static EntityLightDimmer? GetDevice(string deviceId)
        {
            // Returns null for unknown ids; every caller in this class checks for null before
            // using the result.
            return Devices.TryGetValue(deviceId, out var device) ? device : null;
        }

        public static bool RemoveDevice(string deviceId)
        {
            // Returns false when the id was not registered; the removed instance is not disposed
            // here.
            return Devices.TryRemove(deviceId, out _);
        }

        public static IReadOnlyCollection<EntityLightDimmer> GetAllDevices()
        {
            // Copies the values into a new list, so the result is a snapshot that later
            // registrations or removals do not change.
            return Devices.Values.ToList().AsReadOnly();
        }

        // Cleanup method to dispose resources
        public override void Dispose()
        {
            // Each timer is disposed in its own try block, so a failure on one does not keep the
            // others from being released or the registry step from running.
            try
            {
                if (_RateLimitTimer != null)
                {
                    _RateLimitTimer.Dispose();
                    _RateLimitTimer = null;
                }
            }
            catch { }
            try
            {
                if (_RateLimitFeedback != null)
                {
                    _RateLimitFeedback.Dispose();
                    _RateLimitFeedback = null;
                }
            }
            catch { }
            try
            {
                if (_dimmerActionTimer != null)
                {
                    _dimmerActionTimer.Dispose();
                    _dimmerActionTimer = null;
                }
            }
            catch { }
            try
            {
                if (_dimmerAutoStopTimer != null)
                {
                    _dimmerAutoStopTimer.Dispose();
                    _dimmerAutoStopTimer = null;
                }
            }
            catch { }
            // Runs after all timers are stopped and passes the registry, this id and this instance
            // to RuntimeDeviceRegistry.
            RuntimeDeviceRegistry.RemoveIfOwned(Devices, ControllerId, this);

            LogDebug("[DISPOSED] EntityLightDimmer for " + ControllerId);
        }

        private void TriggerOnlineIndicatorIsOnlineChangedEvent()
        {
            NotifyPropertyChanged("onlineIndicator:isOnline", new DriverEntityValue(OnlineIndicatorIsOnline));
        }
        public void ChangeStatus(string controllerId, bool Online)
        {
            // Acts on the instance registered under controllerId; unknown ids are ignored without
            // a log entry.
            EntityLightDimmer? device = GetDevice(controllerId);
            if (device != null)
            {
                device.OnlineIndicatorIsOnline = Online;
                device.TriggerOnlineIndicatorIsOnlineChangedEvent();
            }
        }
        // LightDimmer Class

        public EntityLightDimmer(
            string controllerId,
            Action<string, double> setDimLevel,
            string driverId)
            : base(controllerId) // Pass the string ControllerId directly to the base constructor
        {
            // Any failure is logged with the driver id and rethrown, so the driver never receives
            // a half-built entity.
            try
            {
                DriverId = driverId;
                _setEntityState = setDimLevel;

                // The level range and both configuration ranges are all built with 0.01; levels
                // elsewhere are rounded to two decimals, which is steps of 0.01.
                LightDimmerLevelRange = new DriverEntityValueRelativeRange(0.01);
                TriggerLightDimmerLevelRangeChangedEvent();

                LightDimmerConfigurationMinimumLevelRange = new DriverEntityValueRelativeRange(0.01);
                TriggerLightDimmerConfigurationMinimumLevelRangeChangedEvent();

                LightDimmerConfigurationMaximumLevelRange = new DriverEntityValueRelativeRange(0.01);
                TriggerLightDimmerConfigurationMaximumLevelRangeChangedEvent();

                // The configured limits span the whole scale from 0.0 to 1.0.
                LightDimmerConfigurationMinimumLevel = 0.0;
                TriggerLightDimmerConfigurationMinimumLevelChangedEvent();

                LightDimmerConfigurationMaximumLevel = 1.0;
                TriggerLightDimmerConfigurationMaximumLevelChangedEvent();

                // All static lookups depend on this registration; an earlier instance under the
                // same id is disposed and replaced.
                RegisterDevice(controllerId, this);
                // Publishes the initial online state, which is false.
                TriggerOnlineIndicatorIsOnlineChangedEvent();
            }
            catch (Exception ex)
            {
                LogDebug("[ERROR] " + DriverId + " EntityLightDimmer in constructor: " + ex.Message);
                throw;
            }
        }

        // [SECTION] Feedback handling
        public bool IncomingIsOn { get; private set; } = false;
        /// <summary>
        /// IncomingIsOn holds the last on/off state the device reported, and HasIncomingIsOn tells
        /// whether any report has arrived; IsOnEvent uses both to skip commands for states that are
        /// already confirmed.
        /// </summary>
        public bool HasIncomingIsOn { get; private set; } = false;

        public void IsonFeedback(string controllerId, bool state)
        {
            EntityLightDimmer? device = GetDevice(controllerId);

            if (device != null)
            {
                LogDebug($"[NOTICE][FEEDBACK] Ison was:{device.IsOn} now setting :{state}");
                device.IncomingIsOn = state;
                device.HasIncomingIsOn = true;
                // On/off feedback is applied to IsOn and published at once, without the debounce
                // that level feedback goes through.
                device.IsOn = state;
                device.NotifyPropertyChanged("light:isOn", new DriverEntityValue(device.IsOn));
            }
        }



        public void LevelFeedback(string controllerId, double level)
        {
            EntityLightDimmer? device = GetDevice(controllerId);
            if (device != null)
            {

                // Values above 1 are treated as a raw 16-bit level, e.g. 32768 / 65535 ≈ 0.50001,
                // which rounds to 0.5; values up to 1 are only rounded, so 0.374 becomes 0.37.
                double normalized = Math.Round(level > 1 ? level / 65535.0 : level, 2);

                // Negative input, or a raw value above 65535, ends here and leaves all stored
                // state unchanged.
                if (normalized < 0 || normalized > 1)
                {
                    LogDebug($"[ERROR] level is out of range (0.0 - 1.0). Operation aborted.");
                    return;
                }

                LogDebug($"[NOTICE][FEEDBACK] Level:{device.SetLevel} FeedbackLevel:{device.FeedbackLevel} new level:{level}.");
                // The confirmed level is stored at once for the send checks, while FeedbackLevel
                // waits for the debounce before it changes SetLevel.
                device!.LastConfirmedLevel = normalized;
                device.HasConfirmedLevel = true;
                device!.FeedbackLevel = normalized;
                // Each report restarts the 400 ms wait, so during a burst of reports only the last
                // one reaches SetLevel.
                device.FeedbackLimiter();

            }
        }
        // [NOTE] Apply LevelFeedback to SetLevel
        private void FeedbackLimiter()
        {
            // The timer is created on first use and only rescheduled after that; FeedbackObject
            // disposes it and nulls the field once it fires.
            if (_RateLimitFeedback == null)
            {
                _RateLimitFeedback = new Timer(FeedbackObject, null, FeedbackDelay, Timeout.Infinite);
            }
            else
            {
                _RateLimitFeedback.Change(FeedbackDelay, Timeout.Infinite);
            }
        }

        private bool HasChanged(double current, double next)
        {
            // For example, 0.40 against 0.40 is no change, while 0.40 against 0.41 is a change.
            return Math.Abs(current - next) > FeedbackEpsilon;
        }

       
        private void FeedbackObject(object? state)
        {
            try
            {
                // Works on the instance registered under this entity's id, the same one in which
                // LevelFeedback stored FeedbackLevel.
                EntityLightDimmer? device = GetDevice(ControllerId);
                if (device == null) return;

                bool changed = false;
                string changeSummary = string.Empty;

                // The range check skips the -1 marker, so a timer that fires after the value was
                // consumed changes nothing.
                if (device.FeedbackLevel >= 0.0 && device.FeedbackLevel <= 1.0)
                {
                    double feedbackLevel = device.FeedbackLevel;
                    // The value is consumed before the comparison, so the same report cannot be
                    // applied twice.
                    device.FeedbackLevel = -1;

                    // For example, a command to 0.40 followed by feedback of 0.40 publishes
                    // nothing, while feedback of 0.35 updates SetLevel and publishes 0.35.
                    if (HasChanged(device.SetLevel, feedbackLevel))
                    {
                        device.SetLevel = feedbackLevel;
                        device.NotifyPropertyChanged("lightDimmer:level", new DriverEntityValue(device.SetLevel));
                        changed = true;
                        changeSummary += $" Level=[{device.SetLevel:0.##}]";
                    }
                }

                if (changed)
                    LogDebug("[FB][APPLY] " + ControllerId + changeSummary);
            }
            catch (Exception ex)
            {
                LogDebug("[FB][ERROR] " + ControllerId + " " + ex.Message);
            }
            finally
            {
                // The timer is released after every firing, whether it succeeded or failed, so the
                // next report creates a new one.
                _RateLimitFeedback?.Dispose();
                _RateLimitFeedback = null;
            }
        }

        private void RateLimitTimer()
        {
            // Shares the lock with RateLimitObject, so rescheduling and committing never
            // interleave.
            lock (_rateLimitLock)
            {
                if (_RateLimitTimer == null)
                {
                    // Because each call restarts the timer, commands less than 250 ms apart
                    // coalesce: levels 0.2, 0.3 and 0.4 sent 100 ms apart give a single commit of
                    // 0.4 about 250 ms after the last one.
                    _RateLimitTimer = new Timer(RateLimitObject, null, RateLimitDelay, Timeout.Infinite);
                }
                else
                {
                    _RateLimitTimer.Change(RateLimitDelay, Timeout.Infinite);
                }
            }
        }

        private void RateLimitObject(object? state)
        {
            try
            {
                lock (_rateLimitLock)
                {
                    EntityLightDimmer? device = GetDevice(ControllerId);
                    if (device != null)
                    {
                        // PendingLevel is read from this instance and SetLevel is set on the
                        // registered one; LevelChangeEvent then decides what to publish and send.
                        device.SetLevel = PendingLevel;
                        device.LevelChangeEvent();
                        // The timer is released after the commit, so the next command creates a
                        // new one.
                        _RateLimitTimer?.Dispose();
                        _RateLimitTimer = null;
                    }
                }
            }
            catch (Exception ex)
            {
                LogDebug($"[ERROR] RateLimitCallback failed: {ex.Message}");
            }
        }

        /// <summary>
        /// Controls the on/off state of the LightDimmer Entity.
        /// </summary>
        [EntityPropertyAttribute(Id = "light:isOn")]
        public bool IsOn { get; private set; } = false;

        /// <summary>
        /// Both commands go through IsOnEvent with this entity's own id.
        /// </summary>
        [EntityCommandAttribute(Id = "light:on")]
        public void LightOn()
        {
            LogDebug($"[UPDATE] LightOn command invoked for ControllerId: {ControllerId}");
            IsOnEvent(ControllerId, true);
        }

        [EntityCommandAttribute(Id = "light:off")]
        public void LightOff()
        {
            LogDebug($"[UPDATE] LightOff command invoked for ControllerId: {ControllerId}");
            IsOnEvent(ControllerId, false);
        }

        /// <summary>
        /// Sets the on/off state of the light associated with the specified controller.
        /// </summary>
        /// <remarks>If the specified controller ID does not correspond to a registered device, the
        /// method logs an error and performs no action. A level command is sent only if the requested state
        /// differs from the last state confirmed by the device.</remarks>
        /// <param name="controllerId">The unique identifier of the light controller whose light state is to be updated.</param>
        /// <param name="state">The desired on/off state for the light. Use <see langword="true"/> to turn the light on; <see
        /// langword="false"/> to turn it off.</param>
        public void IsOnEvent(string controllerId, bool state)
        {
            LogDebug($"[UPDATE] SetLightOn called with ControllerId: {controllerId}, State: {(state ? "On" : "Off")}");

            // Retrieve the device using the controller ID string

            EntityLightDimmer? device = GetDevice(controllerId);
            if (device != null)
            {
                // The exposed state and PreviousIsOnState change at once, before the device
                // confirms anything.
                bool isStateChanged = device.IsOn != state;
                if (isStateChanged) // Log only if the state actually changes
                {
                    LogDebug($"[UPDATE] Stage 0 States Only. Previous state: {(device.IsOn ? "On" : "Off")}, New state: {(state ? "On" : "Off")}");
                    device.IsOn = state;
                    device.PreviousIsOnState = state;
                    device.NotifyPropertyChanged("light:isOn", new DriverEntityValue(device.IsOn));
                }


                // A command is sent unless the device has already reported exactly this state;
                // e.g. if the device reported on and on is requested, nothing is sent, even when
                // IsOn was locally off.
                bool isExplicitLevelNeeded = !device.HasIncomingIsOn || device.IncomingIsOn != state;
                if (isExplicitLevelNeeded)
                {
                    // On and off are sent as a LevelControl level, 100 for on and 0 for off, not
                    // through the on/off cluster.
                    device.SetLevel = (state ? 1.0 : 0.0);
                    LogDebug($"[COMMAND][SEND] Desired=[{state}], ConfirmedKnown=[{device.HasIncomingIsOn}], Confirmed=[{device.IncomingIsOn}], Level=[{device.SetLevel}]");
                    DeviceTransport.HandleCommand(DriverId, ControllerId, 0x0008, 0x3F00, (byte)Math.Round(device.SetLevel * 100)); // Send Light Type On or Off with  Cluster=LevelControl 0x0008 Attribute currentLevel|SwitchOnPercent=0x3F00
                    // Marks the edge as already sent; together with a matching state and a
                    // confirmed level, this lets LevelChangeEvent skip a duplicate when the level
                    // later reaches the same edge.
                    device.WasExplicitCommand = true;
                }
                else if (!isStateChanged)
                {
                    // Reached only when the device has already confirmed the state and IsOn
                    // already matched, so nothing changed and nothing is sent.
                    LogDebug($"[COMMAND][NOOP_CONFIRMED] Desired state [{state}] is already confirmed by WELNOLIN.");
                }
            }
            else
            {
                LogDebug($"[ERROR] Device with ID {controllerId} not found.");
            }
        }

        /// <summary>
        /// Controls the raising adjustment of the LightDimmer Entity.
        /// </summary>
        [EntityCommandAttribute(Id = "lightDimmer:raise")]
        public void LightDimmerRaise(EntityLightTunable.CommandFunction action)
        {
            // While a lower ramp is running, raise is blocked, its release included, until the
            // lower ramp is released or stopped automatically.
            if (IsLowering) return; // Ignore incoming command when lowering is in progress

            LogDebug($"[UPDATE] Raise command invoked with action: {action}");

            // High starts or restarts the ramp; any other action value ends it.
            if (action == EntityLightTunable.CommandFunction.High)
            {
                IsRaising = true;
                StartDimmerTimer(increment: true);
            }
            else
            {
                IsRaising = false;
                StopDimmerTimers();
            }
        }

        /// <summary>
        /// Controls the lowering adjustment of the LightDimmer Entity.
        /// </summary>
        [EntityCommandAttribute(Id = "lightDimmer:lower")]
        public void LightDimmerLower(EntityLightTunable.CommandFunction action)
        {
            if (IsRaising) return; // Ignore incoming command when raising is in progress

            LogDebug($"[UPDATE] Lower command invoked with action: {action}");

            // Mirrors raise, with negative steps.
            if (action == EntityLightTunable.CommandFunction.High)
            {
                IsLowering = true;
                StartDimmerTimer(increment: false);
            }
            else
            {
                IsLowering = false;
                StopDimmerTimers();
            }
        }

        private void StartDimmerTimer(bool increment)
        {
            // Disposing first keeps only one ramp running; a restart also resets the ten-second
            // auto-stop.
            StopDimmerTimers(); // Stop existing timers before starting new ones

            // A due time of 0 makes the first step immediate; after that one step runs every 350
            // ms.
            _dimmerActionTimer = new Timer(_ => AdjustDimmerLevel(increment), null, 0, DimmerInterval);

            // Both direction flags are cleared, so either direction is accepted again after the
            // timeout.
            _dimmerAutoStopTimer = new Timer(_ =>
            {
                StopDimmerTimers();
                IsRaising = false;
                IsLowering = false;
                LogDebug("[TIMER] Auto-stopped dimmer after timeout.");
            }, null, MaxDimmerDuration, Timeout.Infinite);
        }

        private void StopDimmerTimers()
        {
            _dimmerActionTimer?.Dispose();
            _dimmerActionTimer = null;

            _dimmerAutoStopTimer?.Dispose();
            _dimmerAutoStopTimer = null;
        }

        private void AdjustDimmerLevel(bool increment)
        {
            // Steps from the current SetLevel by 0.05 and clamps: a raise at 0.97 gives 1.0, at
            // 1.0 nothing is scheduled, and a lower from 0.03 gives 0.0.
            if (increment && this.SetLevel < 1.0)
                PendingLevel = Math.Min(this.SetLevel + 0.05, 1.0);
            else if (!increment && this.SetLevel > 0.0)
                PendingLevel = Math.Max(this.SetLevel - 0.05, 0.0);
            else
                return;

            // Steps use the same 250 ms limiter as setLevel; with 350 ms between steps, each step
            // commits before the next reads SetLevel, e.g. 0.50 becomes 0.55 at about 250 ms and
            // 0.60 at about 600 ms.
            RateLimitTimer();
        }

        /// <summary>
        /// The Core function to handle setting the LightDimmer level. All commands will use this function to set the level and transition time of lights.
        /// </summary>
        [EntityCommandAttribute(Id = "lightDimmer:setLevel")]
        public void LightDimmerSetLevel(
            [EntityParameterAttribute(RelativeRangeProperty = "lightDimmer:levelRange")] double level,
            [EntityParameterAttribute(OptionalFeature = true, OptionalParameter = true, DefaultValue = (long)0, Units = "Milliseconds")] long? transitionTime = (long)0)
        {
            // For example, 0.456 becomes 0.46, so commands and rounded feedback are compared on
            // the same two-decimal grid.
            level = Math.Round(level, 2); // Round level to 2 decimal places for control symmetry
            LogDebug($"[UPDATE] Direct SetLevel: Level={level}, TransitionTime={transitionTime}");
            // The level is not applied here; it waits in PendingLevel for the rate limiter, and a
            // newer command that arrives before the timer fires replaces it.
            PendingLevel = level;
            RateLimitTimer();
        }

        /// <summary>
        /// The Property layer to provide a LightDimmer level update
        /// </summary>
        [EntityPropertyAttribute(Id = "lightDimmer:level", RelativeRangeProperty = "lightDimmer:levelRange")]
        public double SetLevel { get; set; } = default!;
        /// <summary>
        /// Runs after each rate-limited commit: 0.0 and 1.0 are edges that may send an on/off
        /// level, and any value in between is published and, if it differs from the confirmed
        /// level, sent as a plain level.
        /// </summary>
        private void LevelChangeEvent()
        {
            // Exact comparison works because the clamps and the rounding produce exactly 0.0 or
            // 1.0 at the edges; a value such as 0.99 counts as a mid level.
            bool isFullOff = (SetLevel == 0.0);
            bool isFullOn = (SetLevel == 1.0);
            bool isLevelChanged = (SetLevel != PreviousLevel);
            EntityLightDimmer? device = GetDevice(ControllerId);
            if (device != null)
            {
                //
                // State 1: Lets check if it's "To FULLOFF"
                if (isFullOff)
                {

                    PreviousLevel = 0.0;
                    // Only the target state is recorded here; IsOn is left to the edge send below
                    // or to device feedback.
                    NewState = false;
                    LogDebug($"[UPDATE] Stage 1 [TO FULLOFF] LightDimmerLevel: {SetLevel}");
                    NotifyPropertyChanged("lightDimmer:level", new DriverEntityValue(SetLevel));
                    // Don't Touch [APP UX]: do NOT set IsOn = false here! 
                    // Let Monitor sync isOn only after final level is settled
                }
                //
                // State 2: Check if it's "To FULLON"
                else if (isFullOn)
                {
                    PreviousLevel = 1.0;
                    NewState = true;
                    LogDebug($"[UPDATE] Stage 2 [TO FULLON] LightDimmerLevel: {SetLevel}");
                    NotifyPropertyChanged("lightDimmer:level", new DriverEntityValue(SetLevel));
                }
                // State 3: Mid slider level
                else
                {
                    LogDebug($"[UPDATE] Stage 3 [FROM MID SLIDER] LightDimmerLevel: {SetLevel}");
                    NotifyPropertyChanged("lightDimmer:level", new DriverEntityValue(SetLevel));
                    PreviousLevel = SetLevel;
                    // Any mid level means the light is on; IsOn is set here without a notification
                    // of its own.
                    IsOn = true;
                    // Send explicit level only when our target differs from confirmed value
                    if (!device.HasConfirmedLevel || HasChanged(device.LastConfirmedLevel, device.SetLevel))
                    {
                        LogDebug($"[UPDATE] Stage 4 [FROM MID SLIDER] LightDimmerLevel Only: {SetLevel} sending directly");
                        // The level is sent as a whole percentage, e.g. 0.37 becomes 37.
                        DeviceTransport.HandleCommand(DriverId, ControllerId, 0x0008, 0x3F00, (byte)Math.Round(device.SetLevel * 100)); // Send Level to Device Cluster |LevelControl 0x0008... Attribute= currentLevel 0x3F00
                        // Clears the explicit-edge marker, so a later return to 0 or 1 is sent
                        // again.
                        WasExplicitCommand = false;
                    }

                }
                // Send explicit state only when:
                // - Target state differs from last confirmed state, OR
                // - No explicit command was already sent, OR
                // - No confirmed level yet exists
                bool shouldSendOnState = isFullOn || isFullOff;
                // True when no level report exists yet or the report differs from the new level,
                // e.g. confirmed 0.40 with a target of 0.0.
                bool hasNoConfirmation = !device.HasConfirmedLevel || HasChanged(device.LastConfirmedLevel, device.SetLevel);
                // For example, after LightOn sends 100 and the device reports 1.0, a slider move
                // to 1.0 has NewState equal to PreviousIsOnState, WasExplicitCommand true and a
                // matching confirmation, so nothing is sent again.
                bool stateOrConfirmationChanged = NewState != PreviousIsOnState || !WasExplicitCommand || hasNoConfirmation;

                if (shouldSendOnState && stateOrConfirmationChanged)
                {
                    LogDebug("[NOTICE] Stage 5 <<------------- SUPPRESSING ALL INCOMING VALUES AFTER ISON EVENT");
                    // State 5: We want send the NEW state
                    PreviousIsOnState = NewState;
                    IsOn = NewState;
                    LogDebug($"[UPDATE] Stage 5 [REQUIRES EXPLICIT??] Light state changed due to dimmer edge: IsOn = {IsOn} from newState = {NewState}");
                    NotifyPropertyChanged("light:isOn", new DriverEntityValue(IsOn));
                    // The edge level is sent as 0 or 100.
                    DeviceTransport.HandleCommand(DriverId, ControllerId, 0x0008, 0x3F00, (byte)Math.Round(device.SetLevel * 100));// Send Level to Device Cluster=LevelControl 0x0008 Attribute currentLevel 0x3F00
                }
            }
        }
    } // [END] LightDimmer Entity Class
} // [END] VELLERA     LightDim Class
