/*
 * Implements one window covering (shade) as a reflection-driven driver entity, exposing lift and
 * tilt targets, UI definition XML, visibility flags, a status text, commands and sixteen motion
 * and position events. Percent requests pass through
 * WindowsTargetLiftLevel/WindowsTargetTiltLevel, which park a pending level and restart a 400 ms
 * one-shot timer so a burst yields one transport command. Device feedback takes a separate 1000 ms
 * path that only updates properties. Open, close and stop cancel pending percent work and raise
 * SuppressCommand until a 1200 ms debounce timer recomputes DeviceStatus and clears it. Most
 * public methods act on the instance held in the static Devices registry for the given id.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;
using Crestron.DeviceDrivers.SDK.EntityModel.Attributes;

namespace VELLERA
{
    /// <summary>
    /// Each instance keeps its own timers, pending levels, event instances and command/property
    /// maps, while the static registry ties controller ids to instances for code that only knows an
    /// id.
    /// </summary>
    public class EntityWindowCovering : ReflectedAttributeDriverEntity
    {
        /// <summary>
        /// Result codes carried by ExtensionOperationResult; Uninitialized is the zero value an
        /// unassigned code would take, and this file returns only Success or Error.
        /// </summary>
        [EntityDataType(Id = "extension:OperationResultCode")]
        public enum OperationResultCode
        {
            Uninitialized = 0,
            Success = 1,
            Error = 2
        }

        /// <summary>
        /// Immutable code-plus-message pair returned by SetTargetLift, SetTargetTilt and
        /// AllPropertyValue, so callers get a readable message instead of an exception.
        /// </summary>
        [EntityDataType(Id = "extension:OperationResult")]
        public class ExtensionOperationResult
        {
            [EntityProperty]
            public OperationResultCode ResultCode { get; }

            [EntityProperty]
            public string UserMessage { get; }

            public ExtensionOperationResult(OperationResultCode resultCode, string userMessage)
            {
                ResultCode = resultCode;
                UserMessage = userMessage;
            }

            /// <summary>
            /// One shared instance serves every successful call; sharing works because both
            /// properties are get-only and set once in the constructor.
            /// </summary>
            public static readonly ExtensionOperationResult Success =
                new ExtensionOperationResult(OperationResultCode.Success, "Operation completed successfully.");
        }

        /// <summary>
        /// Registry of live instances keyed by controller id, shared by all instances; GetDevice,
        /// ChangeStatus, the Windows*Level methods and the timer callbacks resolve their target
        /// here, so an instance that is no longer registered ignores those calls.
        /// </summary>
        private static readonly ConcurrentDictionary<string, EntityWindowCovering> Devices = new ConcurrentDictionary<string, EntityWindowCovering>();
        /// <summary>
        /// All log lines from this class go through one helper with a fixed component tag, which is
        /// why the nested classes can log without an instance.
        /// </summary>
        private static void LogDebug(string message) => MyLogger.LogDebug("E.WindowCovering", message);

        private readonly IDriverLogger _driverLogger;
        private readonly IComponentLogger _componentLogger;

        /// <summary>
        /// Lock used only inside StartSuppressionDebounce so that disposing the old debounce timer
        /// and storing the new one happen as one step when several threads restart it.
        /// </summary>
        private readonly object _debounceLock = new object();
        private Timer _debounceTimer;
        
        /// <summary>
        /// Holds "advancedLayout" or "basicLayout" once SetTileShadesAdvancedMode has run, and null
        /// before that; it is compared with the desired mode to decide whether listeners are
        /// notified.
        /// </summary>
        public string AdvancedMode;
        
        /// <summary>
        /// One-shot timer for outgoing percent commands: created on first need, restarted by each
        /// new request, and disposed and nulled once it has sent, or when a discrete command
        /// cancels pending work.
        /// </summary>
        private Timer _RateLimitTimer;
        /// <summary>
        /// One-shot timer for incoming level feedback; it follows the same lifecycle as the command
        /// timer but never sends anything to the device.
        /// </summary>
        private Timer _RateLimitFeedback;

        /// <summary>
        /// Delays in milliseconds: 1200 for the status debounce, 400 for coalescing percent
        /// commands, 1000 for coalescing feedback.
        /// </summary>
        private const int DebounceWaitms = 1200;
        private const int RateLimitDelay = 400;
        private const int FeedbackDelay = 1000;

        /// <summary>
        /// Maps a command id (attribute Id or method name) to its entry; filled by
        /// AutoRegisterEntityCommandsAndProperties and read by ExecuteCommandById.
        /// </summary>
        private readonly ConcurrentDictionary<string, CommandEntry> _commands = new ConcurrentDictionary<string, CommandEntry>();
        /// <summary>
        /// Maps a property id to the reflected property; read by TryGetPropertyDefinition and
        /// TryGetPropertyValue.
        /// </summary>
        private readonly ConcurrentDictionary<string, PropertyEntry> _properties = new ConcurrentDictionary<string, PropertyEntry>();
        /// <summary>
        /// Last container level seen by SetContainerMethodAsync, where 0 means standalone;
        /// comparing it with the current level selects the grouping action.
        /// </summary>
        private int _previousContainerNum = 0;
        /// <summary>
        /// Becomes true after the first SetContainerMethodAsync completes; until then,
        /// SetTileShadesAdvancedMode does not ask the container manager to regroup.
        /// </summary>
        private bool _Startup;

        /// <summary>
        /// Event fields stay null while an event is not registered; RegisterEvents and
        /// UnregisterEvent take them by ref so null marks the registered state throughout the
        /// class.
        /// </summary>
        private CustomEventInstance LiftNotMovingEvent;
        private CustomEventInstance LiftOpeningEvent;
        private CustomEventInstance LiftClosingEvent;
        private CustomEventInstance Lift0Event;
        private CustomEventInstance Lift25Event;
        private CustomEventInstance Lift50Event;
        private CustomEventInstance Lift75Event;
        private CustomEventInstance Lift100Event;
        private CustomEventInstance TiltNotMovingEvent;
        private CustomEventInstance TiltOpeningEvent;
        private CustomEventInstance TiltClosingEvent;
        private CustomEventInstance Tilt0Event;
        private CustomEventInstance Tilt25Event;
        private CustomEventInstance Tilt50Event;
        private CustomEventInstance Tilt75Event;
        private CustomEventInstance Tilt100Event;

        /// <summary>
        /// Each holds "Enabled" or "Disabled" as set by UpdateEventStatus, and null before the
        /// first report; the debounce callback builds DeviceStatus from this pair.
        /// </summary>
        private string LiftObject;
        private string TiltObject;

        /// <summary>
        /// Driver id used as the first key for every Settings lookup and every transport call.
        /// </summary>
        private string DriverId { get; set; } = string.Empty;

        /// <summary>
        /// Last motion state string reported for each axis, used to skip repeated identical reports
        /// so events fire only on a change.
        /// </summary>
        private string CurrentTiltState { get; set; } = string.Empty;
        private string CurrentLiftState { get; set; } = string.Empty;

        /// <summary>
        /// Current UI definition XML text, rebuilt from a base template on mode changes and
        /// re-filtered on visibility changes.
        /// </summary>
        [EntityProperty(Id = "extension:uiDefinition")]
        public string ExtensionUiDefinition { get; set; }

        /// <summary>
        /// Pushes the current XML text to listeners under the same id the property is registered
        /// with.
        /// </summary>
        private void TriggerExtensionUiDefinitionChangedEvent()
        {
            NotifyPropertyChanged("extension:uiDefinition", new DriverEntityValue(ExtensionUiDefinition));
        }

        /// <summary>
        /// Replacing an id disposes the earlier instance's timers first; because the constructor
        /// calls this, creating a second entity for the same controller id shuts down the first
        /// one's pending sends and debounce.
        /// </summary>
        public static void RegisterDevice(string deviceId, EntityWindowCovering device)
        {
            if (Devices.TryGetValue(deviceId, out var existing))
            {
                existing.Dispose();
            }

            Devices[deviceId] = device;
        }

        /// <summary>
        /// Returns null for an unknown id, and every caller in this file checks for null before
        /// using the result.
        /// </summary>
        public static EntityWindowCovering GetDevice(string deviceId)
        {
            return Devices.TryGetValue(deviceId, out var device) ? device : null;
        }

        /// <summary>
        /// Removes whatever instance is stored under the id, whichever instance calls it.
        /// </summary>
        public static bool RemoveDevice(string deviceId)
        {
            return Devices.TryRemove(deviceId, out _);
        }

        /// <summary>
        /// Each timer is disposed in its own try so a failure on one does not leave the others
        /// running; the fields are nulled so a late RateLimitTimer or FeedbackLimiter call creates
        /// a fresh timer.
        /// </summary>
        public override void Dispose()
        {
            try
            {
                if (_RateLimitTimer != null)
                {
                    _RateLimitTimer.Dispose();
                    _RateLimitTimer = null;
                }
            }
            catch { /* swallow */ }
            
            try
            {
                if (_debounceTimer != null)
                {
                    _debounceTimer.Dispose();
                    _debounceTimer = null;
                }
            }
            catch { /* swallow */ }
            
            try
            {
                if (_RateLimitFeedback != null)
                {
                    _RateLimitFeedback.Dispose();
                    _RateLimitFeedback = null;
                }
            }
            catch { /* swallow */ }
            
            // Passes the registry, this id and this instance to
            // RuntimeDeviceRegistry.RemoveIfOwned, unlike RemoveDevice, which removes by id alone.
            RuntimeDeviceRegistry.RemoveIfOwned(Devices, ControllerId, this);
            LogDebug($"[DISPOSED] EntityWindowCovering for {ControllerId}");
        }

        public string InstanceDriverId => DriverId;

        /// <summary>
        /// Resolves the registered instance for deviceId, which may differ from this object, and
        /// runs its command only when the entry was recorded for that same id. No arguments are
        /// passed, and the outcome only reaches the log.
        /// </summary>
        public void ExecuteCommandById(string deviceId, string commandId)
        {
            var device = GetDevice(deviceId);
            
            if (device == null) return;

            if (device._commands.TryGetValue(commandId, out var entry) && entry.DeviceId == deviceId)
            {
                entry.Command.Execute(device, new Dictionary<string, DriverEntityValue>(), null, result =>
                {
                    LogDebug($"[SUCCESS] Command '{commandId}' result: {result}");
                });
            }
            else
            {
                LogDebug($"[ERROR] Command '{commandId}' for controller '{deviceId}' not found.");
            }
        }

        /// <summary>
        /// Scans public and non-public instance methods and properties by reflection. When two
        /// members share a key the later one overwrites the earlier. VisibleInRoom and
        /// VisibleInHome are fields, so GetProperties does not return them and they never appear in
        /// _properties.
        /// </summary>
        private void AutoRegisterEntityCommandsAndProperties()
        {
            var type = GetType();

            foreach (var method in type.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
            {
                var cmdAttr = method.GetCustomAttribute<EntityCommandAttribute>();
                if (cmdAttr != null)
                {
                    var key = cmdAttr.Id ?? method.Name;
                    // The entry records ControllerId and wraps the method with this instance as
                    // its fixed invocation target.
                    _commands[key] = new CommandEntry(ControllerId, new ReflectionCommandInstance(method, this));
                }
            }

            foreach (var prop in type.GetProperties(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
            {
                var propAttr = prop.GetCustomAttribute<EntityPropertyAttribute>();
                if (propAttr != null)
                {
                    try
                    {
                        // A property attribute without an Id falls back to the property name as
                        // the lookup key.
                        var key = propAttr.Id ?? prop.Name;
                        _properties[key] = new PropertyEntry(ControllerId, prop);
                        var access = (prop.CanRead ? "get;" : "") + (prop.CanWrite ? " set;" : "");
                    }
                    catch (Exception ex)
                    {
                        // A failure for one property is logged and the loop continues with the
                        // rest.
                        LogDebug($"[ERROR] Failed to register '{prop.Name}': {ex.Message}");
                    }
                }
            }
        }

        /// <summary>
        /// Reads the configured container level (missing setting counts as 0, standalone) and
        /// enqueues grouping actions that match the transition. For example, moving from container
        /// 2 to 3 enqueues "leave" and then "new", both with current 3 and previous 2. Staying in 2
        /// only logs.
        /// </summary>
        public async Task SetContainerMethodAsync(string deviceId)
        {
            // The level is read before the delay, so a setting that changes during the delay is
            // picked up only on the next call.
            int ContainerNum = Settings.GetContainerLevel(DriverId, deviceId)??0;
            
            // Delay Added
            await Task.Delay(10);

            // Standalone -> Container
            if (_previousContainerNum == 0 && ContainerNum > 0)
            {
                // Standalone to container: one "new" grouping with the previous level 0.
                LogDebug($"[Container] Device '{deviceId}' moved from standalone to container {ContainerNum}");
                ContainerManager.EnqueueDeviceGrouping(ContainerNum, _previousContainerNum, DriverId, "new");
            }
            // Container -> Standalone
            else if (_previousContainerNum > 0 && ContainerNum == 0)
            {
                // Container to standalone: a "standalone" grouping with current level 0 and the
                // container being left.
                LogDebug($"[Container] Device '{deviceId}' is leaving container {_previousContainerNum} and becoming standalone");
                ContainerManager.EnqueueDeviceGrouping(ContainerNum, _previousContainerNum, DriverId, "standalone");                
            }
            // Container A -> Container B
            else if (_previousContainerNum > 0 && ContainerNum > 0 && _previousContainerNum != ContainerNum)
            {
                // Both levels positive and different: "leave" is enqueued before "new", so the
                // queue processes leaving the old container before joining the new one.
                LogDebug($"[Container] Device '{deviceId}' moved from container {_previousContainerNum} to container {ContainerNum}");
                ContainerManager.EnqueueDeviceGrouping(ContainerNum, _previousContainerNum, DriverId, "leave");
                ContainerManager.EnqueueDeviceGrouping(ContainerNum, _previousContainerNum, DriverId, "new");
            }
            // No container change
            else if (_previousContainerNum == ContainerNum)
            {
                // Covers both unchanged standalone (0 to 0) and unchanged membership.
                LogDebug($"[Container] No container change for device '{deviceId}' (still in container {ContainerNum})");
            }
            else
            {
                // Reached only when a level is negative, since every non-negative combination is
                // handled above.
                LogDebug($"[Container] Unhandled container state for device '{deviceId}' (from {_previousContainerNum} to {ContainerNum})");
            }

            // The new level becomes the baseline for the next call, and _Startup lets
            // SetTileShadesAdvancedMode regroup from now on.
            _previousContainerNum = ContainerNum;
            _Startup = true;
        }

        /// <summary>
        /// Together these track the last container order so an unchanged order does not requeue a
        /// grouping; the flag makes the first call in a container always enqueue.
        /// </summary>
        private bool _containerOrderInitialized;
        private int _previousContainerOrder;

        /// <summary>
        /// Standalone devices only record their order. In a container, an "order" grouping is
        /// enqueued when the order differs from the recorded one or nothing was recorded yet. For
        /// example, the first call with order 5 in container 2 enqueues; a second call with 5 only
        /// logs.
        /// </summary>
        public void SetContainerOrder(string deviceId)
        {
            int ContainerNum = Settings.GetContainerLevel(DriverId, deviceId)??0;
            int ContainerOrder = Settings.GetContainerOrder(DriverId, deviceId)??0;

            if (ContainerNum <= 0)
            {
                _previousContainerOrder = ContainerOrder;
                _containerOrderInitialized = true;
                LogDebug($"[Container][Order][SKIP_STANDALONE] Device='{deviceId}', Order={ContainerOrder}");
                return;
            }

            if (_containerOrderInitialized && _previousContainerOrder == ContainerOrder)
            {
                LogDebug($"[Container][Order][UNCHANGED] Device='{deviceId}', Container={ContainerNum}, Order={ContainerOrder}");
                return;
            }

            LogDebug($"[Container] Device '{deviceId}' to reorder container {ContainerNum} with Order: {ContainerOrder}");
            _previousContainerOrder = ContainerOrder;
            _containerOrderInitialized = true;
            // Current and previous container are both ContainerNum here, because only the position
            // inside the same container changed.
            ContainerManager.EnqueueDeviceGrouping(ContainerNum, ContainerNum, DriverId, "order");
        }

        private bool _advancedModeInitialized;

        /// <summary>
        /// Acts only when deviceId matches this instance's own ControllerId. A missing setting
        /// means advanced layout. The XML is rebuilt and written every call, but listeners are
        /// notified only on the first call or when the layout actually switches.
        /// </summary>
        public void SetTileShadesAdvancedMode(string deviceId)
        {
            var device = string.Equals(deviceId, ControllerId, StringComparison.Ordinal) ? this : null;

            if (device != null)
            {
                bool SetAdvancedMode  = Settings.GetAdvancedShadesMode(DriverId, deviceId)??true;
                int ContainerNum = Settings.GetContainerLevel(DriverId, deviceId)??0;

                string DesiredMode = SetAdvancedMode ? "advancedLayout" : "basicLayout";
                // The first call always counts as a change, so listeners get the initial layout
                // even if AdvancedMode already matched.
                bool ModeChanged = !_advancedModeInitialized ||
                                   !string.Equals(AdvancedMode, DesiredMode, StringComparison.Ordinal);

                AdvancedMode = DesiredMode;
                // Starting from the base template discards earlier visibility filtering, and the
                // current VisibleInHome/VisibleInRoom flags are applied again.
                ExtensionUiDefinition = SharedUiXmlManager.ApplyTileVisibility((SetAdvancedMode ? BaseXML.WindowCoveringXMLAdvanced : BaseXML.WindowCoveringXMLBasic), VisibleInHome, VisibleInRoom);
                SharedUiXmlManager.EnsureDeviceXmlCurrent("EntityWindowCovering", ControllerId, ExtensionUiDefinition, "EntityWindowCovering");                

                if (ModeChanged)
                {
                    LogDebug("[UPDATE] Setting property: advancedMode to value: " + AdvancedMode);
                    TriggerExtensionUiDefinitionChangedEvent();
                    
                        // Container Work
                        if (_Startup && ContainerNum != 0)
                        {
                            // Regrouping after a layout switch happens only once container
                            // tracking has started and the device sits in a container.
                            ContainerManager.EnqueueDeviceGrouping(ContainerNum, _previousContainerNum, DriverId, "new");
                        }
                }
                else
                {
                    LogDebug($"[Container][AdvancedMode][UNCHANGED] Device='{deviceId}', Mode={AdvancedMode}");
                }

                // Set after the comparison so only the very first call is treated as a forced
                // change.
                _advancedModeInitialized = true;
            }
        }

        /// <summary>
        /// Copies the registry values into a new list, so later registrations or removals do not
        /// alter the returned collection.
        /// </summary>
        public static IReadOnlyCollection<EntityWindowCovering> GetAllDevices()
        {
            return (new List<EntityWindowCovering>(Devices.Values)).AsReadOnly();
        }

        // Used by EntityContainer to mirror and set this shade's properties.
        public bool TryGetPropertyDefinition(string deviceId, string propertyId, out DriverEntityPropertyDefinition definition)
        {
            // The out definition is always null; the return value only says whether the id matches
            // this instance and the property was registered.
            definition = null;
            return deviceId == ControllerId && _properties.ContainsKey(propertyId);
        }

        public object TryGetPropertyValue(string deviceId, string propertyId)
        {
            // Reads the property through reflection and returns it boxed; an id mismatch or
            // unknown property gives null.
            return deviceId == ControllerId && _properties.TryGetValue(propertyId, out var entry) ? entry.Property.GetValue(this) : null;
        }

        public ExtensionOperationResult AllPropertyValue(string propertyId, string value)
        {
            // Only the two target ids can be written through this entry point, and both go to the
            // string-parsing setters; any other id returns an Error result without touching state.
            switch (propertyId)
            {
                case "targetLift": return SetTargetLift(value);
                case "targetTilt": return SetTargetTilt(value);
                default: return new ExtensionOperationResult(OperationResultCode.Error, $"Property '{propertyId}' cannot be set.");
            }
        }
        
        /// <summary>
        /// Raises the event with no payload; the name must match one registered by RegisterEvents.
        /// </summary>
        private void FireEvent(string EventName)
        {
            LogDebug($"[EVENTS] {EventName} Evoking");
            RaiseEntityEvent(new DriverEntityEvent(EventName, null));
        }

        /// <summary>
        /// Maps each of the sixteen event names to its localization key; any other name yields
        /// null, and that null is then passed into the localized display string.
        /// </summary>
        private static string GetEventLocalizationKey(string eventName)
        {
            switch (eventName)
            {
                case "liftnotmovingevent": return "eventLiftStopped";
                case "liftopeningevent": return "eventLiftOpening";
                case "liftclosingevent": return "eventLiftClosing";
                case "lift0event": return "eventLift0";
                case "lift25event": return "eventLift25";
                case "lift50event": return "eventLift50";
                case "lift75event": return "eventLift75";
                case "lift100event": return "eventLift100";
                case "tiltnotmovingevent": return "eventTiltStopped";
                case "tiltopeningevent": return "eventTiltOpening";
                case "tiltclosingevent": return "eventTiltClosing";
                case "tilt0event": return "eventTilt0";
                case "tilt25event": return "eventTilt25";
                case "tilt50event": return "eventTilt50";
                case "tilt75event": return "eventTilt75";
                case "tilt100event": return "eventTilt100";
                default: return null;
            }
        }

        /// <summary>
        /// Does nothing when the ref field already holds an instance. Otherwise it clears any stale
        /// type reference for the name, builds a definition with no properties, stores the new
        /// instance in the caller's field and adds it to the entity.
        /// </summary>
        private void RegisterEvents(string eventName, string eventDisplayName, ref CustomEventInstance eventInstance)
        {
            if (eventInstance != null)
            {
                LogDebug($"[EVENTS] {eventName} already registered, skipping re-registration.");
                return;
            }

            RemoveTypeReference(eventName);
            var definition = new DriverEntityEventDefinition(new Dictionary<string, DriverEntityPropertyDefinition>(), new DriverEntityLocalizedString(eventDisplayName, GetEventLocalizationKey(eventName)));
            var metadata = new DriverEntityEventMetadata(true, new List<string>());
            eventInstance = new CustomEventInstance(definition, metadata);
            AddEvent(this, eventName, eventInstance);
            LogDebug($"[EVENTS] {eventName} registered successfully.");
        }

        /// <summary>
        /// A null field means nothing is registered, so repeated unregister calls are harmless;
        /// removing both the event and its type reference lets a later RegisterEvents add it again
        /// cleanly.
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
        /// Lift target on a 0.0 to 1.0 scale in 0.01 steps; written by RateLimitObject when a
        /// command is sent and by FeedbackObject when the device reports a level.
        /// </summary>
        [EntityProperty(Id = "targetLift", RangeMinimum = 0, RangeMaximum = 1, RangeStepSize = 0.01)]
        [EntityPropertyMetadata(ExtensionUiProperty = true)]
        public double TargetLiftValue { get; set; }

        /// <summary>
        /// Tilt target on the same 0.0 to 1.0 scale, updated through the same two timer callbacks.
        /// </summary>
        [EntityProperty(Id = "targetTilt", RangeMinimum = 0, RangeMaximum = 1, RangeStepSize = 0.01)]
        [EntityPropertyMetadata(ExtensionUiProperty = true)]
        public double TargetTiltValue { get; set; }

        /// <summary>
        /// Online flag, starting false and changed only through ChangeStatus.
        /// </summary>
        [EntityProperty(Id = "onlineIndicator:isOnline")]
        public bool OnlineIndicatorIsOnline { get; set; } = false;

        private void TriggerOnlineIndicatorIsOnlineChangedEvent()
        {
            NotifyPropertyChanged("onlineIndicator:isOnline", new DriverEntityValue(OnlineIndicatorIsOnline));
        }

        /// <summary>
        /// Updates and announces the online flag on the registered instance for the id, not
        /// necessarily this object; an unknown id is ignored silently.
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
        /// Fixed 0 to 100 range in steps of 1, referenced as the parameter range of the
        /// extension:liftset and extension:tiltSet commands.
        /// </summary>
        [EntityProperty(Id = "windowSetpointRange", Units = "Percent")]
        public DriverEntityValueRange WindowSetpointRange { get; set; }

        private void TriggerWindowSetpointRangeChangedEvent()
        {
            NotifyPropertyChanged("windowSetpointRange", new DriverEntityValue(WindowSetpointRange));
        }

        /// <summary>
        /// The order matters: visibility settings are read before the XML is filtered, the XML path
        /// exists before the UI property wraps it, and the instance is registered before the
        /// reflection scan and notifications. Any exception is logged with the driver id and
        /// rethrown, so a failed device is not silently half built.
        /// </summary>
        public EntityWindowCovering(string controllerId, string driverId) : base(controllerId)
        {
            try
            {
                DriverId = driverId;
                // Missing settings default to visible in room and hidden on home.
                VisibleInRoom = Settings.GetTileRoomVisibility(DriverId, controllerId) ?? true;
                VisibleInHome = Settings.GetTileHomeVisibility(DriverId, controllerId) ?? false;
                bool UseAdvancedUi = Settings.GetAdvancedShadesMode(DriverId, controllerId) ?? true;
                ExtensionUiDefinition = SharedUiXmlManager.ApplyTileVisibility((UseAdvancedUi ? BaseXML.WindowCoveringXMLAdvanced : BaseXML.WindowCoveringXMLBasic), VisibleInHome, VisibleInRoom);

                _driverLogger = new EntityLogger();
                _componentLogger = _driverLogger.GetComponentLogger("Entity", "EntityWindowCovering");
                // Returns the path of the per-device XML file, which the UI definition property
                // reads instead of the in-memory string.
                var SharedUiXmlPath = SharedUiXmlManager.EnsureDeviceXmlCurrent("EntityWindowCovering", controllerId, ExtensionUiDefinition, "EntityWindowCovering");
                var uiDefinition = new UiDefinitionProperty(SharedUiXmlPath,_componentLogger);
                AddProperty(uiDefinition, "extension:uiDefinition", uiDefinition);

                // All sixteen events are registered up front; the lazy checks in UpdateEventStatus
                // and the position triggers only re-add events that were unregistered later.
                RegisterEvents("liftnotmovingevent", "Lift Stopped", ref LiftNotMovingEvent);
                RegisterEvents("liftopeningevent", "Lift Opening", ref LiftOpeningEvent);
                RegisterEvents("liftclosingevent", "Lift Closing", ref LiftClosingEvent);
                RegisterEvents("lift0event", "Lift 0%", ref Lift0Event);
                RegisterEvents("lift25event", "Lift 25%", ref Lift25Event);
                RegisterEvents("lift50event", "Lift 50%", ref Lift50Event);
                RegisterEvents("lift75event", "Lift 75%", ref Lift75Event);
                RegisterEvents("lift100event", "Lift 100%", ref Lift100Event);
                RegisterEvents("tiltnotmovingevent", "Tilt Stopped", ref TiltNotMovingEvent);
                RegisterEvents("tiltopeningevent", "Tilt Opening", ref TiltOpeningEvent);
                RegisterEvents("tiltclosingevent", "Tilt Closing", ref TiltClosingEvent);
                RegisterEvents("tilt0event", "Tilt 0%", ref Tilt0Event);
                RegisterEvents("tilt25event", "Tilt 25%", ref Tilt25Event);
                RegisterEvents("tilt50event", "Tilt 50%", ref Tilt50Event);
                RegisterEvents("tilt75event", "Tilt 75%", ref Tilt75Event);
                RegisterEvents("tilt100event", "Tilt 100%", ref Tilt100Event);
            
                // Both extension executors receive GetCommand, so they can dispatch to commands
                // registered on this entity by id.
                var extDoCommnads = new ExtensionDoCommandExecutor(GetCommand, _componentLogger);
                AddCommand(this, "extension:doCommand", extDoCommnads);
                                
                var extSetPropertyValue = new ExtensionSetPropertyValueExecutor(GetCommand, _componentLogger);
                AddCommand(this, "extension:setPropertyValue", extSetPropertyValue);

                // Registering here disposes any older instance stored under the same id before the
                // new one becomes visible to id-based callers.
                RegisterDevice(controllerId, this);
                TriggerExtensionUiDefinitionChangedEvent();
                TriggerOnlineIndicatorIsOnlineChangedEvent();
                // Runs after the extension commands were added to the entity; it fills only the
                // private command and property maps.
                AutoRegisterEntityCommandsAndProperties();

                WindowSetpointRange = new DriverEntityValueRange(0, 100, 1);
                TriggerWindowSetpointRangeChangedEvent();
            }
            catch (Exception ex)
            {
                LogDebug($"[ERROR] {DriverId} EntityWindowCovering in constructor: {ex.Message}");
                throw;
            }
        }

        /// <summary>
        /// Filters the current XML rather than a base template, so the active basic or advanced
        /// layout is kept. The result is persisted and announced, and errors are logged without
        /// rethrowing so a visibility change cannot fail the caller.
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
                    "EntityWindowCovering",
                    ControllerId,
                    ExtensionUiDefinition,
                    "EntityWindowCovering");
                TriggerExtensionUiDefinitionChangedEvent();

                LogDebug(
                    "[UIXML][TILE][REFRESH] ControllerId=[" + ControllerId + "], " +
                    $"Home=[{VisibleInHome}], Room=[{VisibleInRoom}]");
            }
            catch (Exception ex)
            {
                LogDebug("[ERROR][UIXML][TILE] ControllerId=[" + ControllerId + "], Error=[" + ex.Message + "]");
            }
        }

        /// <summary>
        /// Always announces visibleInRoom, but rewrites the XML only when the stored value actually
        /// changed; a missing setting means visible.
        /// </summary>
        public void SetTileRoomVisibility(string deviceId)
        {
            var device = string.Equals(deviceId, ControllerId, StringComparison.Ordinal) ? this : null;
            if (device != null)
            {
                bool previousVisibleInRoom = device.VisibleInRoom;
                device.VisibleInRoom = Settings.GetTileRoomVisibility(DriverId, deviceId) ?? true;
                NotifyPropertyChanged("visibleInRoom", new DriverEntityValue(device.VisibleInRoom));
                if (previousVisibleInRoom != device.VisibleInRoom)
                {
                    device.RefreshTileVisibilityDefinition();
                }
            }
        }

        /// <summary>
        /// Same pattern for the home tile, except that a missing setting means hidden.
        /// </summary>
        public void SetTileHomeVisibility(string deviceId)
        {
            var device = string.Equals(deviceId, ControllerId, StringComparison.Ordinal) ? this : null;
            if (device != null)
            {
                bool previousVisibleInHome = device.VisibleInHome;
                device.VisibleInHome = Settings.GetTileHomeVisibility(DriverId, deviceId) ?? false;
                NotifyPropertyChanged("visibleInHome", new DriverEntityValue(device.VisibleInHome));
                if (previousVisibleInHome != device.VisibleInHome)
                {
                    device.RefreshTileVisibilityDefinition();
                }
            }
        }

        /// <summary>
        /// Only updates and announces the flag; unlike the visibility setters, it does not touch
        /// the XML.
        /// </summary>
        public void SetPercentPresetVisibility(string deviceId)
        {
            var device = string.Equals(deviceId, ControllerId, StringComparison.Ordinal) ? this : null;
            if (device != null)
            {
                device.PercentEnabled = Settings.GetShadesPercentVisibility(DriverId, deviceId) ?? true;
                NotifyPropertyChanged("percentenabled", new DriverEntityValue(device.PercentEnabled));
            }
        }


        /// <summary>
        /// Parses with double.TryParse under the current culture, rounds to two decimals and clamps
        /// to 0..1. For example "0.456" gives 0.46, "1.7" gives 1 and "-3" gives 0. It then queues
        /// a rate-limited lift command. Success means the request was accepted, even if suppression
        /// later drops it.
        /// </summary>
        [EntityCommand("setTargetLift", FriendlyName = "Set Target Lift")]
        [EntityCommandMetadata(Programmable = true)]
        public ExtensionOperationResult SetTargetLift(string value)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(value))
                {
                    LogDebug("[ERROR] setTargetLift received empty value.");
                    return new ExtensionOperationResult(OperationResultCode.Error, "Target lift value is empty.");
                }

                if (!double.TryParse(value, out var level))
                {
                    LogDebug($"[ERROR] setTargetLift invalid value: {value}");
                    return new ExtensionOperationResult(OperationResultCode.Error, $"Invalid target lift value: {value}");
                }

                // Rounding happens before clamping, so 0.996 rounds to 1.0 and stays 1.0.
                var normalized = Math.Max(0, Math.Min(1, Math.Round(level, 2)));
                LogDebug($"[CH][SET_PROPERTY][{ControllerId}] setTargetLift value={level}, target={normalized}");
                // Transition time 250 selects the rate-limited send path in
                // WindowsTargetLiftLevel.
                WindowsTargetLiftLevel(ControllerId, normalized, 250);
                return ExtensionOperationResult.Success;
            }
            catch (Exception ex)
            {
                LogDebug($"[ERROR] setTargetLift failed: {ex.Message}");
                return new ExtensionOperationResult(OperationResultCode.Error, $"Failed to set target lift: {ex.Message}");
            }
        }

        /// <summary>
        /// Same parsing, rounding, clamping and result handling as SetTargetLift, applied to tilt
        /// through WindowsTargetTiltLevel.
        /// </summary>
        [EntityCommand("setTargetTilt", FriendlyName = "Set Target Tilt")]
        [EntityCommandMetadata(Programmable = true)]
        public ExtensionOperationResult SetTargetTilt(string value)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(value))
                {
                    LogDebug("[ERROR] setTargetTilt received empty value.");
                    return new ExtensionOperationResult(OperationResultCode.Error, "Target tilt value is empty.");
                }

                if (!double.TryParse(value, out var level))
                {
                    LogDebug($"[ERROR] setTargetTilt invalid value: {value}");
                    return new ExtensionOperationResult(OperationResultCode.Error, $"Invalid target tilt value: {value}");
                }

                var normalized = Math.Max(0, Math.Min(1, Math.Round(level, 2)));
                LogDebug($"[CH][SET_PROPERTY][{ControllerId}] setTargetTilt value={level}, target={normalized}");
                WindowsTargetTiltLevel(ControllerId, normalized, 250);
                return ExtensionOperationResult.Success;
            }
            catch (Exception ex)
            {
                LogDebug($"[ERROR] setTargetTilt failed: {ex.Message}");
                return new ExtensionOperationResult(OperationResultCode.Error, $"Failed to set target tilt: {ex.Message}");
            }
        }

        /// <summary>
        /// -1 marks "nothing pending"; the timer callbacks act only on values from 0 to 1 and reset
        /// the field to -1 after consuming it.
        /// </summary>
        private double PendingLiftLevel { get; set; } = -1;
        private double PendingTiltLevel { get; set; } = -1;
        private double FeedbackLiftLevel { get; set; } = -1;
        private double FeedbackTiltLevel { get; set; } = -1;

        /// <summary>
        /// The transition argument selects the path: 777 stores device feedback and starts the
        /// feedback timer, 250 stores a pending command and restarts the 400 ms send timer, and
        /// other values only clamp and log. Percent commands are dropped while SuppressCommand is
        /// set, but feedback is checked first and passes through.
        /// </summary>
        public void WindowsTargetLiftLevel(string controllerId, double level, int transitionTime)
        {
            var device = GetDevice(controllerId);

            if (device != null)
            {
                LogDebug($"[UPDATE] level is {device.TargetLiftValue} then targetLevel {level}");

                if (level < 0 || level > 1)
                {
                    // Out-of-range input is clamped and then rounded, for example -0.2 becomes 0
                    // and 1.3 becomes 1.
                    var clampedLevel = Math.Round(level < 0 ? 0 : (level > 1 ? 1 : level), 2);
                    LogDebug($"[ERROR] level was out of range (0.0 - 1.0). Clamped to {clampedLevel}.");
                    level = clampedLevel;
                }

                if (transitionTime == 777)
                {
                    LogDebug($"[NOTICE][FEEDBACK] LiftLevel:{device.TargetLiftValue} FeedbackLiftLevel:{device.FeedbackLiftLevel} new level:{level}.");
                    device.FeedbackLiftLevel = level;
                    device.FeedbackLimiter();
                }
                else if (SuppressCommand)
                {
                    // A suppressed request also clears any level still pending, so nothing from
                    // before the discrete command is sent when the timer fires.
                    PendingLiftLevel = -1;
                    LogDebug($"[NOTICE][BLOCKING][LIFT] Suppressed percentage command while discrete command is active. Requested={level}");
                }
                else if (transitionTime == 250)
                {
                    // Each call overwrites the pending level and restarts the timer, so only the
                    // last level in a burst is sent. For example, 0.3 at 0 ms and 0.6 at 100 ms
                    // produce one send of 0.6 at about 500 ms.
                    device.PendingLiftLevel = level;
                    device.RateLimitTimer();
                }
            }
        }

        /// <summary>
        /// Tilt counterpart with the same clamping and path selection; lift and tilt share the one
        /// send timer, so a lift and a tilt request close together go out in the same callback.
        /// </summary>
        public void WindowsTargetTiltLevel(string controllerId, double level, int transitionTime)
        {
            var device = GetDevice(controllerId);

            if (device != null)
            {
                LogDebug($"[UPDATE] level is {device.TargetTiltValue} then targetLevel {level}");

                if (level < 0 || level > 1)
                {
                    var clampedLevel = Math.Round(level < 0 ? 0 : (level > 1 ? 1 : level), 2);
                    LogDebug($"[ERROR] level was out of range (0.0 - 1.0). Clamped to {clampedLevel}.");
                    level = clampedLevel;
                }

                if (transitionTime == 777)
                {
                    LogDebug($"[NOTICE][FEEDBACK] TiltLevel:{device.TargetTiltValue} FeedbackTiltLevel:{device.FeedbackTiltLevel} new level:{level}.");
                    device.FeedbackTiltLevel = level;
                    device.FeedbackLimiter();
                }
                else if (SuppressCommand)
                {
                    device.PendingTiltLevel = -1;
                    LogDebug($"[NOTICE][BLOCKING][TILT] Suppressed percentage command while discrete command is active. Requested={level}");
                }
                else if (transitionTime == 250)
                {
                    device.PendingTiltLevel = level;
                    device.RateLimitTimer();
                }
            }
        }

        /// <summary>
        /// The first request creates the timer and later ones call Change, which restarts the
        /// countdown; period Infinite keeps it one-shot.
        /// </summary>
        private void RateLimitTimer()
        {
            if (_RateLimitTimer == null)
            {
                _RateLimitTimer = new Timer(RateLimitObject, null, RateLimitDelay, Timeout.Infinite);
            }
            else
            {
                _RateLimitTimer.Change(RateLimitDelay, Timeout.Infinite);
            }
        }

        /// <summary>
        /// Same create-or-restart pattern with the 1000 ms feedback delay, so rapid reports
        /// collapse into one property update.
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
        /// Applies the latest reported lift and tilt levels to the properties without commanding
        /// the device. Each consumed level is reset to -1, and the timer is disposed in finally so
        /// the next feedback report starts a new one.
        /// </summary>
        private void FeedbackObject(object state)
        {
            try
            {
                var device = GetDevice(ControllerId);
                if (device == null) return;
                bool changed = false;
                
                if (device.FeedbackLiftLevel >= 0 && device.FeedbackLiftLevel <= 1)
                {
                    double lv = device.FeedbackLiftLevel;
                    device.FeedbackLiftLevel = -1;

                    // Differences of 0.001 or less are not announced, for example 0.5 against
                    // 0.5004, which avoids echoing a value the property already holds.
                    if (System.Math.Abs(device.TargetLiftValue - lv) > 0.001)
                    {
                        device.TargetLiftValue = lv;
                        device.NotifyPropertyChanged("targetLift", new DriverEntityValue(device.TargetLiftValue));
                        changed = true;
                    }
                }

                if (device.FeedbackTiltLevel >= 0 && device.FeedbackTiltLevel <= 1)
                {
                    double tv = device.FeedbackTiltLevel;
                    device.FeedbackTiltLevel = -1;

                    if (System.Math.Abs(device.TargetTiltValue - tv) > 0.001)
                    {
                        device.TargetTiltValue = tv;
                        device.NotifyPropertyChanged("targetTilt", new DriverEntityValue(device.TargetTiltValue));
                        changed = true;
                    }
                }
                
                if (changed)
                {
                    LogDebug(
                    "[SHD][FB][APPLY] " + ControllerId +
                    " " + string.Format("Lift=[{0:0.##}] ", device.TargetLiftValue) +
                    string.Format("Tilt=[{0:0.##}]", device.TargetTiltValue));
                }
            }
            catch (Exception ex)
            {
                LogDebug($"[SHD][FB][ERROR] {ControllerId} {ex.Message}");
            }
            finally
            {
                try { _RateLimitFeedback?.Dispose(); } catch { }
                _RateLimitFeedback = null;
            }
        }

        /// <summary>
        /// Sends whatever lift and tilt levels are pending. It updates and announces each target
        /// property before the transport call, so the UI reflects the request at once. Each level
        /// is scaled to 0..100 as a float, then the timer is released.
        /// </summary>
        private void RateLimitObject(object state)
        {
            try
            {
                var device = GetDevice(ControllerId);
                if (device == null) return;
                
                if (device.PendingLiftLevel >= 0 && device.PendingLiftLevel <= 1)
                {
                    double lv = device.PendingLiftLevel;
                    device.PendingLiftLevel = -1;

                    LogDebug($"[SHD][RL][SEND] {ControllerId} Lift=[{lv:0.##}]");

                    device.TargetLiftValue = lv;
                    device.NotifyPropertyChanged("targetLift", new DriverEntityValue(device.TargetLiftValue));
                    // The 0..1 level is scaled by 100 before sending, for example 0.46 becomes
                    // 46.0f.
                    DeviceTransport.HandleCommand(device.DriverId, ControllerId, 0x0102, 0x3F00, System.Convert.ToSingle(lv * 100.0));
                }

                if (device.PendingTiltLevel >= 0 && device.PendingTiltLevel <= 1)
                {
                    double tv = device.PendingTiltLevel;
                    device.PendingTiltLevel = -1;

                    LogDebug($"[SHD][RL][SEND] {ControllerId} Tilt=[{tv:0.##}]");

                    device.TargetTiltValue = tv;
                    device.NotifyPropertyChanged("targetTilt", new DriverEntityValue(device.TargetTiltValue));
                    // Tilt is sent with its own command code and the same scaling as lift.
                    DeviceTransport.HandleCommand(device.DriverId, ControllerId, 0x0102, 0x3F02, System.Convert.ToSingle(tv * 100.0));
                }

                // Disposing and nulling here makes the next RateLimitTimer call create a fresh
                // timer.
                _RateLimitTimer?.Dispose();
                _RateLimitTimer = null;
            }
            catch (Exception ex)
            {
                LogDebug($"[SHD][RL][ERROR] {ControllerId} {ex.Message}");
            }
        }

        /// <summary>
        /// Display label shown on the tile; changed only through UpdateDeviceLabel.
        /// </summary>
        [EntityProperty(Id = "dynamicLabel1")]
        [EntityPropertyMetadata(ExtensionUiProperty = true)]
        public string DynamicLabelLift { get; private set; } = "Window Covering";

        /// <summary>
        /// Updates the label on the registered instance for deviceId and announces it; an unknown
        /// id only logs.
        /// </summary>
        public void UpdateDeviceLabel(string deviceId, string newLabel)
        {
            var device = GetDevice(deviceId);
            if (device != null)
            {
                device.DynamicLabelLift = newLabel;
                LogDebug($"[UPDATE] DynamicLabel1 updated to: {device.DynamicLabelLift}");
                device.NotifyPropertyChanged("dynamicLabel1", new DriverEntityValue(device.DynamicLabelLift));
            }
            else
            {
                LogDebug($"[ERROR] Device with ID {deviceId} not found.");
            }
        }

        [EntityProperty(Id = "targetLiftLabel")]
        [EntityPropertyMetadata(ExtensionUiProperty = true)]
        public string TargetLiftLabel { get; private set; } = "Lift";

        [EntityProperty(Id = "targetTiltLabel")]
        [EntityPropertyMetadata(ExtensionUiProperty = true)]
        public string TargetTiltLabel { get; private set; } = "Tilt";

        /// <summary>
        /// Lift starts enabled and tilt disabled; UpdateEventStatus switches each axis on or off
        /// from device reports.
        /// </summary>
        [EntityProperty(Id = "liftenabled")]
        [EntityPropertyMetadata(ExtensionUiProperty = true)]
        public bool LiftEnabled { get; private set; } = true;

        [EntityProperty(Id = "tiltenabled")]
        [EntityPropertyMetadata(ExtensionUiProperty = true)]
        public bool TiltEnabled { get; private set; } = false;

        /// <summary>
        /// Preset visibility flag, refreshed from settings by SetPercentPresetVisibility.
        /// </summary>
        [EntityProperty(Id = "percentenabled")]
        [EntityPropertyMetadata(ExtensionUiProperty = true)]
        public bool PercentEnabled { get; private set; } = true;

        /// <summary>
        /// Public fields rather than properties, set in the constructor and by the visibility
        /// setters; they also drive the XML tile filtering.
        /// </summary>
        [EntityProperty(Id = "visibleInRoom")]
        [EntityPropertyMetadata(ExtensionUiProperty = true)]
        public bool VisibleInRoom = default(bool);

        [EntityProperty(Id = "visibleInHome")]
        [EntityPropertyMetadata(ExtensionUiProperty = true)]
        public bool VisibleInHome = default(bool);

        /// <summary>
        /// Status text shown on the tile: set to a provisional "Opening..."-style value by discrete
        /// commands and replaced when the debounce timer computes the final status.
        /// </summary>
        [EntityProperty(Id = "devicestatus")]
        [EntityPropertyMetadata(ExtensionUiProperty = true)]
        public string DeviceStatus { get; private set; } = "";

        /// <summary>
        /// Preset commands restart the status debounce and then queue a rate-limited level. The
        /// debounce does not set SuppressCommand, so presets are dropped only while an open, close
        /// or stop is still settling.
        /// </summary>
        [EntityCommand(Id = "lift0")]
        public void Lift0Command()
        {
            StartSuppressionDebounce();
            WindowsTargetLiftLevel(ControllerId, 0.0, 250);
        }

        [EntityCommand(Id = "lift25")]
        public void Lift25Command()
        {
            StartSuppressionDebounce();
            WindowsTargetLiftLevel(ControllerId, 0.25, 250);
        }

        [EntityCommand(Id = "lift50")]
        public void Lift50Command()
        {
            StartSuppressionDebounce();
            WindowsTargetLiftLevel(ControllerId, 0.50, 250);
        }

        [EntityCommand(Id = "lift75")]
        public void Lift75Command()
        {
            StartSuppressionDebounce();
            WindowsTargetLiftLevel(ControllerId, 0.75, 250);
        }

        [EntityCommand(Id = "lift100")]
        public void Lift100Command()
        {
            StartSuppressionDebounce();
            WindowsTargetLiftLevel(ControllerId, 1.0, 250);
        }

        /// <summary>
        /// Tilt presets follow the same pattern with the tilt level methods.
        /// </summary>
        [EntityCommand(Id = "tilt0")]
        public void Tilt0Command()
        {
            StartSuppressionDebounce();
            WindowsTargetTiltLevel(ControllerId, 0.0, 250);
        }

        [EntityCommand(Id = "tilt25")]
        public void Tilt25Command()
        {
            StartSuppressionDebounce();
            WindowsTargetTiltLevel(ControllerId, 0.25, 250);
        }
        
        [EntityCommand(Id = "tilt50")]
        public void Tilt50Command()
        {
            StartSuppressionDebounce();
            WindowsTargetTiltLevel(ControllerId, 0.50, 250);
        }
        
        [EntityCommand(Id = "tilt75")]
        public void Tilt75Command()
        {
            StartSuppressionDebounce();
            WindowsTargetTiltLevel(ControllerId, 0.75, 250);
        }       

        [EntityCommand(Id = "tilt100")]
        public void Tilt100Command()
        {
            StartSuppressionDebounce();
            WindowsTargetTiltLevel(ControllerId, 1.0, 250);
        }

        // Double Button Commands
        [EntityCommand(Id = "OpenLift")]
        public void OpenLiftCommand()
        {
            // The double-button commands and the single-button extension commands call the same
            // discrete helpers, so both routes behave identically.
            OpeningCall();
        }

        [EntityCommand(Id = "StopLift")]
        public void StopLiftCommand()
        {
            StopCall();
        }

        [EntityCommand(Id = "CloseLift")]
        public void CloseLiftCommand()
        {
            ClosingCall();
        }

        [EntityCommand(Id = "extension:liftset", FriendlyName = "Lift Set")]
        [EntityCommandMetadata(Programmable = true)]
        public void ExtensionSetLiftPoint([EntityParameter(RangeProperty = "windowSetpointRange")] double target_Lift)
        {
            // Normalize UI value (0-100) to shade value (0.00-1.00)
            var normalized = System.Math.Max(0.0, System.Math.Min(100.0, System.Math.Round(target_Lift, 0)));
            // The 0..100 input is rounded to a whole number and clamped, then divided by 100 and
            // clamped again. For example 45.6 becomes 46 and then 0.46, and 150 becomes 100 and
            // then 1.0.
            var targetValue = System.Math.Max(0.0, System.Math.Min(1.0, System.Math.Round(normalized / 100.0, 2)));
            LogDebug($"[PROGRAM][LIFT_SET][{ControllerId}] target_Lift={target_Lift}, normalized={targetValue}");
            WindowsTargetLiftLevel(ControllerId, targetValue, 250);
        }

        [EntityCommand(Id = "extension:tiltSet", FriendlyName = "Tilt Set")]
        [EntityCommandMetadata(Programmable = true)]
        public void ExtensionSetTiltPoint([EntityParameter(RangeProperty = "windowSetpointRange")] double target_Tilt)
        {
            // Normalize UI value (0-100) to shade value (0.00-1.00)
            var normalized = System.Math.Max(0.0, System.Math.Min(100.0, System.Math.Round(target_Tilt, 0)));
            // Same conversion for tilt, for example 12.4 becomes 12 and then 0.12.
            var targetValue = System.Math.Max(0.0, System.Math.Min(1.0, System.Math.Round(normalized / 100.0, 2)));
            LogDebug($"[PROGRAM][TILT_SET][{ControllerId}] target_Tilt={target_Tilt}, normalized={targetValue}");
            WindowsTargetTiltLevel(ControllerId, targetValue, 250);
        }

        // The Single Button Commands
        [EntityCommand(Id = "extension:OpenLiftCH", FriendlyName = "Open")]
        [EntityCommandMetadata(Programmable = true)]
        public void OpenLiftCH()
        {
            // Single-button open, usable in programming because the command metadata marks it
            // programmable.
            OpeningCall();
        }

        [EntityCommand(Id = "extension:StopLiftCH", FriendlyName = "Stop")]
        [EntityCommandMetadata(Programmable = true)]
        public void StopLiftCH()
        {
            StopCall();
        }

        [EntityCommand(Id = "extension:CloseLiftCH", FriendlyName = "Close")]
        [EntityCommandMetadata(Programmable = true)]
        public void CloseLiftCH()
        {
            ClosingCall();
        }

        /// <summary>
        /// Holds "opening", "closing" or "not_moving", set by the discrete helpers and by tilt
        /// "not_moving" reports; it stays null until one of those runs, and the toggles do nothing
        /// while it is null.
        /// </summary>
        private string ToggleLiftLastState { get; set; }

        [EntityCommand(Id = "extension:ToggleLiftCH", FriendlyName = "Toggle Open/Close")]
        [EntityCommandMetadata(Programmable = true)]
        public void ToggleLiftCH()
        {
            // While moving, this reverses direction. When stopped, it reverses the last discrete
            // direction: after Open and Stop, BasicToggle is true, so the toggle closes.
            if (ToggleLiftLastState == "opening")
            {
                ClosingCall();
            }
            else if (ToggleLiftLastState == "closing")
            {
                OpeningCall();
            }
            else if (ToggleLiftLastState == "not_moving"&&!BasicToggle)
            {
                OpeningCall();
            }
            else if (ToggleLiftLastState == "not_moving" && BasicToggle)
            {
                ClosingCall();
            }
        }

        /// <summary>
        /// True after OpeningCall, false after ClosingCall and false at start; StopCall leaves it
        /// unchanged so the stopped state remembers the last direction.
        /// </summary>
        private bool BasicToggle { get; set; }

        [EntityCommand(Id = "extension:ToggleLiftAddCH", FriendlyName = "Toggle Open/Stop/Close")]
        [EntityCommandMetadata(Programmable = true)]
        public void ToggleLiftAddCH()
        {
            // Three-state cycle: any movement stops, and a stop moves opposite to the last
            // discrete direction. For example Open, then Toggle (stop), then Toggle closes.
            if (ToggleLiftLastState == "opening")
            {
                StopCall();
            }
            else if (ToggleLiftLastState == "closing")
            {
                StopCall();
            }
            else if (ToggleLiftLastState == "not_moving")
            {
                if (BasicToggle)
                {
                    ClosingCall();
                }
                else
                {
                    OpeningCall();
                }
            }
        }

        /// <summary>
        /// Replaces any running debounce timer under the lock, so status is computed 1200 ms after
        /// the most recent restart. The callback derives DeviceStatus from which axes are enabled
        /// and their exact target values, announces it, and clears SuppressCommand.
        /// </summary>
        private void StartSuppressionDebounce()
        {
            lock (_debounceLock)
            {
                _debounceTimer?.Dispose();

                // Allow lift and tilt breakdown packets to fully settle before sending device status !!
                _debounceTimer = new Timer(_ =>
                {
                    LogDebug($"[NOTICE] -->> Status Update LiftObject[{LiftObject}] TiltObject[{TiltObject}] TargetLiftValue[{TargetLiftValue}] TargetTiltValue[{TargetTiltValue}]");
                    
                    // If either axis state is still null, no branch matches, and the previous
                    // DeviceStatus is announced again unchanged.
                    if (LiftObject == "Disabled" && TiltObject == "Disabled")
                    {
                        DeviceStatus = "Unavailable";
                    }
                    else if (LiftObject == "Enabled" && TiltObject == "Disabled")
                    {
                        // Comparisons are exact: lift 1 gives "Closed", 0 gives "Open", and 0.46
                        // gives "46%".
                        if (TargetLiftValue == 1)
                            DeviceStatus = "Closed";
                        else if (TargetLiftValue == 0)
                            DeviceStatus = "Open";
                        else
                            DeviceStatus = $"{(int)Math.Round(TargetLiftValue * 100)}%";
                    }
                    else if (LiftObject == "Disabled" && TiltObject == "Enabled")
                    {
                        if (TargetTiltValue == 1)
                            DeviceStatus = "Closed";
                        else if (TargetTiltValue == 0)
                            DeviceStatus = "Open";
                        else
                            DeviceStatus = $"{(int)Math.Round(TargetTiltValue * 100)}%";
                    }
                    else if (LiftObject == "Enabled" && TiltObject == "Enabled")
                    {
                        // With both axes present, "Closed" and "Open" need both targets at the
                        // extreme; any mix shows the lift percentage, for example lift 0.3 with
                        // tilt 1 gives "30%".
                        if (TargetLiftValue == 1 && TargetTiltValue == 1)
                            DeviceStatus = "Closed";
                        else if (TargetLiftValue == 0 && TargetTiltValue == 0)
                            DeviceStatus = "Open";
                        else
                            DeviceStatus = $"{(int)Math.Round(TargetLiftValue * 100)}%";
                    }

                    NotifyPropertyChanged("devicestatus", new DriverEntityValue(DeviceStatus));
                    // This callback is where suppression ends after a discrete command, so percent
                    // requests are accepted again only once the status has settled.
                    SuppressCommand = false;
                }, null, TimeSpan.FromMilliseconds(DebounceWaitms), Timeout.InfiniteTimeSpan);
            }
        }

        /// <summary>
        /// True from a discrete command until the next debounce callback; while true, the
        /// Windows*Level methods drop percent requests but still accept feedback.
        /// </summary>
        private bool SuppressCommand { get; set; } = false;

        /// <summary>
        /// Drops the send timer and both pending levels so no percent command queued before a
        /// discrete action reaches the device afterwards; errors are logged, not thrown.
        /// </summary>
        private void CancelPendingPercentCommands(string reason)
        {
            try
            {
                _RateLimitTimer?.Dispose();
                _RateLimitTimer = null;

                PendingLiftLevel = -1;
                PendingTiltLevel = -1;

                LogDebug($"[DISCRETE][CANCEL_PENDING] {reason}. Pending lift/tilt commands cleared.");
            }
            catch (Exception ex)
            {
                LogDebug($"[ERROR][DISCRETE][CANCEL_PENDING] {ex.Message}");
            }
        }

        /// <summary>
        /// Pending percent work is cancelled and suppression raised before the transport call, so
        /// no queued or newly arriving percent level can follow the open. The toggle state,
        /// provisional status text and debounce restart then follow.
        /// </summary>
        private void OpeningCall()
        {
            LogDebug("[DISCRETE][OPEN] Open command pressed from CH.");

            // Open is discrete: clear pending percent commands.
            CancelPendingPercentCommands("Open command requested");
            SuppressCommand = true;
            DeviceTransport.HandleEmptyParams(DriverId, ControllerId, 0x0102, 0x3F00, "[]");
            ToggleLiftLastState = "opening";
            BasicToggle = true;
            DeviceStatus = "Opening...";
            NotifyPropertyChanged("devicestatus", new DriverEntityValue(DeviceStatus));
            StartSuppressionDebounce();

        }

        private string PreviousTiltEnabled { get; set; }
        private string PreviousLiftEnabled { get; set; }

        /// <summary>
        /// Same sequence as OpeningCall with its own command code; it sets BasicToggle false so a
        /// later toggle from the stopped state opens.
        /// </summary>
        private void ClosingCall()
        {
            LogDebug("[DISCRETE][CLOSE] Close command pressed from CH.");

            // Close is discrete: clear pending percent commands.
            CancelPendingPercentCommands("Close command requested");
            SuppressCommand = true;
            DeviceTransport.HandleEmptyParams(DriverId, ControllerId, 0x0102, 0x3F01, "[]");
            ToggleLiftLastState = "closing";
            BasicToggle = false;
            DeviceStatus = "Closing...";
            NotifyPropertyChanged("devicestatus", new DriverEntityValue(DeviceStatus));
            StartSuppressionDebounce();
        }

        /// <summary>
        /// Same sequence with the stop code; it marks the state stopped and leaves BasicToggle
        /// alone so the toggles remember the last direction.
        /// </summary>
        private void StopCall()
        {
            LogDebug("[DISCRETE][STOP] Stop command pressed from CH.");

            // Stop is discrete: clear pending percent commands.
            CancelPendingPercentCommands("Stop command requested");
            SuppressCommand = true;
            DeviceTransport.HandleEmptyParams(DriverId, ControllerId, 0x0102, 0x3F02, "[]");
            ToggleLiftLastState = "not_moving";
            DeviceStatus = "Stopping...";
            NotifyPropertyChanged("devicestatus", new DriverEntityValue(DeviceStatus));
            StartSuppressionDebounce();
        }

        /// <summary>
        /// Reads tilt and lift from stateObject through dynamic binding, so a missing member throws
        /// at runtime. A C# null means no news for that axis, while the literal string "null" means
        /// the axis is absent and its events are removed. The debounce restarts before any checks,
        /// so status is recomputed even when the report is skipped.
        /// </summary>
        public void UpdateEventStatus(string deviceId, object stateObject)
        {
            var device = GetDevice(deviceId);
            if (device == null)
            {
                LogDebug($"[ERROR] Device with ID {deviceId} not found.");
                return;
            }

            StartSuppressionDebounce();

            // The dynamic member is cast to string, so a non-string value fails here instead of
            // being treated as a state.
            string tiltAction = (string)((dynamic)stateObject).tilt;
            string liftAction = (string)((dynamic)stateObject).lift;

            // Nothing usable on either axis; the debounce already restarted, so only the status
            // refresh results from this report.
            if ((tiltAction == null || tiltAction == "null") && (liftAction == null || liftAction == "null"))
            {
                LogDebug($"[INFO] No valid states provided for device {deviceId}. Skipping update.");
                return;
            }

            // Only a state different from the last recorded one enables the axis and fires events;
            // for example "opening" after "not_moving" fires tiltopeningevent, while a second
            // "opening" is ignored.
            if (!string.IsNullOrEmpty(tiltAction) && tiltAction != "null" && device.CurrentTiltState != tiltAction)
            {
                device.TiltObject = "Enabled";
                device.TiltEnabled = true;
                device.CurrentTiltState = tiltAction;
                NotifyPropertyChanged("tiltenabled", new DriverEntityValue(device.TiltEnabled));

                switch (tiltAction)
                {
                    case "not_moving":
                        if (device.TiltNotMovingEvent == null)
                            RegisterEvents("tiltnotmovingevent", "Tilt Stopped", ref device.TiltNotMovingEvent);
                        device.FireEvent("tiltnotmovingevent");
                        // A tilt stop also marks the toggle state as stopped, so the toggle
                        // commands treat the covering as idle.
                        device.ToggleLiftLastState = "not_moving";
                        break;
                    case "opening":
                        if (device.TiltOpeningEvent == null)
                            RegisterEvents("tiltopeningevent", "Tilt Opening", ref device.TiltOpeningEvent);
                        device.FireEvent("tiltopeningevent");
                        break;
                    case "closing":
                        if (device.TiltClosingEvent == null)
                            RegisterEvents("tiltclosingevent", "Tilt Closing", ref device.TiltClosingEvent);
                        device.FireEvent("tiltclosingevent");
                        break;
                }
            }
            else if (tiltAction == "null")
            {
                // An absent tilt axis removes all eight tilt events and disables the tilt section;
                // UnregisterEvent skips any event that is already gone.
                UnregisterEvent("tiltnotmovingevent", ref TiltNotMovingEvent);
                UnregisterEvent("tiltopeningevent", ref TiltOpeningEvent);
                UnregisterEvent("tiltclosingevent", ref TiltClosingEvent);
                UnregisterEvent("tilt0event", ref Tilt0Event);
                UnregisterEvent("tilt25event", ref Tilt25Event);
                UnregisterEvent("tilt50event", ref Tilt50Event);
                UnregisterEvent("tilt75event", ref Tilt75Event);
                UnregisterEvent("tilt100event", ref Tilt100Event);

                // Device only supports Lift - Tilt Section needs to be removed !! 
                
                device.TiltObject = "Disabled";
                device.TiltEnabled = false;
                NotifyPropertyChanged("tiltenabled", new DriverEntityValue(device.TiltEnabled));
            }

            // Lift follows the same change-only rule; unlike tilt, a lift "not_moving" report does
            // not change ToggleLiftLastState.
            if (!string.IsNullOrEmpty(liftAction) && liftAction != "null" && device.CurrentLiftState != liftAction)
            {
                device.LiftObject = "Enabled";
                device.LiftEnabled = true;
                device.CurrentLiftState = liftAction;
                NotifyPropertyChanged("liftenabled",new DriverEntityValue(device.LiftEnabled));

                switch (liftAction)
                {
                    case "not_moving":
                        if (device.LiftNotMovingEvent == null)
                            RegisterEvents("liftnotmovingevent", "Lift Stopped", ref device.LiftNotMovingEvent);
                        device.FireEvent("liftnotmovingevent");
                        break;
                    case "opening":
                        if (device.LiftOpeningEvent == null)
                            RegisterEvents("liftopeningevent", "Lift Opening", ref device.LiftOpeningEvent);
                        device.FireEvent("liftopeningevent");
                        break;
                    case "closing":
                        if (device.LiftClosingEvent == null)
                            RegisterEvents("liftclosingevent", "Lift Closing", ref device.LiftClosingEvent);
                        device.FireEvent("liftclosingevent");
                        break;
                }
            }
            else if (liftAction == "null")
            {
                // An absent lift axis removes all eight lift events and disables the lift section,
                // the same way tilt is handled.
                UnregisterEvent("liftnotmovingevent", ref LiftNotMovingEvent);
                UnregisterEvent("liftopeningevent", ref LiftOpeningEvent);
                UnregisterEvent("liftclosingevent", ref LiftClosingEvent);
                UnregisterEvent("lift0event", ref Lift0Event);
                UnregisterEvent("lift25event", ref Lift25Event);
                UnregisterEvent("lift50event", ref Lift50Event);
                UnregisterEvent("lift75event", ref Lift75Event);
                UnregisterEvent("lift100event", ref Lift100Event);
                
                device.LiftObject = "Disabled";
                device.LiftEnabled = false;
                NotifyPropertyChanged("liftenabled",new DriverEntityValue(device.LiftEnabled));
            }
        }

        /// <summary>
        /// -1 never equals a real bucket, so the first valid position after start always fires an
        /// event.
        /// </summary>
        private int CurrentLiftPositionRange { get; set; } = -1;
        private int CurrentTiltPositionRange { get; set; } = -1;

        /// <summary>
        /// Maps the 0..100 position to a bucket and fires that bucket's event only when the bucket
        /// changes. For example 30 fires tilt25event, 35 stays in 25 and fires nothing, and 40
        /// moves to 50 and fires tilt50event.
        /// </summary>
        public void TriggerTiltPositionEvent(string deviceId, float tiltPosition)
        {
            var device = GetDevice(deviceId);
            if (device == null)
            {
                LogDebug($"[ERROR] Device with ID {deviceId} not found.");
                return;
            }

            int positionRange = GetPositionRange(tiltPosition);
            if (positionRange == -1)
            {
                LogDebug($"[ERROR] Invalid tilt position {tiltPosition} for device {deviceId}");
                return;
            }

            // The bucket is stored before firing, so a repeated position in the same bucket
            // returns here.
            if (device.CurrentTiltPositionRange == positionRange) return;
            device.CurrentTiltPositionRange = positionRange;

            switch (positionRange)
            {
                case 0:
                    if (device.Tilt0Event == null) RegisterEvents("tilt0event", "Tilt 0%", ref device.Tilt0Event);
                    device.FireEvent("tilt0event");
                    break;
                case 25:
                    if (device.Tilt25Event == null) RegisterEvents("tilt25event", "Tilt 25%", ref device.Tilt25Event);
                    device.FireEvent("tilt25event");
                    break;
                case 50:
                    if (device.Tilt50Event == null) RegisterEvents("tilt50event", "Tilt 50%", ref device.Tilt50Event);
                    device.FireEvent("tilt50event");
                    break;
                case 75:
                    if (device.Tilt75Event == null) RegisterEvents("tilt75event", "Tilt 75%", ref device.Tilt75Event);
                    device.FireEvent("tilt75event");
                    break;
                case 100:
                    if (device.Tilt100Event == null) RegisterEvents("tilt100event", "Tilt 100%", ref device.Tilt100Event);
                    device.FireEvent("tilt100event");
                    break;
            }
        }

        /// <summary>
        /// Lift counterpart with the same bucketing and change-only firing, tracked in its own
        /// field so lift and tilt buckets are independent.
        /// </summary>
        public void TriggerLiftPositionEvent(string deviceId, float liftPosition)
        {
            var device = GetDevice(deviceId);
            if (device == null)
            {
                LogDebug($"[ERROR] Device with ID {deviceId} not found.");
                return;
            }

            int positionRange = GetPositionRange(liftPosition);
            if (positionRange == -1)
            {
                LogDebug($"[ERROR] Invalid lift position {liftPosition} for device {deviceId}");
                return;
            }

            if (device.CurrentLiftPositionRange == positionRange) return;
            device.CurrentLiftPositionRange = positionRange;

            switch (positionRange)
            {
                case 0:
                    if (device.Lift0Event == null) RegisterEvents("lift0event", "Lift 0%", ref device.Lift0Event);
                    device.FireEvent("lift0event");
                    break;
                case 25:
                    if (device.Lift25Event == null) RegisterEvents("lift25event", "Lift 25%", ref device.Lift25Event);
                    device.FireEvent("lift25event");
                    break;
                case 50:
                    if (device.Lift50Event == null) RegisterEvents("lift50event", "Lift 50%", ref device.Lift50Event);
                    device.FireEvent("lift50event");
                    break;
                case 75:
                    if (device.Lift75Event == null) RegisterEvents("lift75event", "Lift 75%", ref device.Lift75Event);
                    device.FireEvent("lift75event");
                    break;
                case 100:
                    if (device.Lift100Event == null) RegisterEvents("lift100event", "Lift 100%", ref device.Lift100Event);
                    device.FireEvent("lift100event");
                    break;
            }
        }

        /// <summary>
        /// Buckets a 0..100 position to the nearest quarter, with boundaries that round down. For
        /// example 12.5 gives 0, 12.6 gives 25, 87.5 gives 75 and 87.6 gives 100. Values below 0 or
        /// above 100 give -1, which callers treat as invalid.
        /// </summary>
        private int GetPositionRange(float position)
        {
            if (position < 0 || position > 100) return -1;
            if (position <= 12.5f) return 0;
            if (position <= 37.5f) return 25;
            if (position <= 62.5f) return 50;
            if (position <= 87.5f) return 75;
            return 100;
        }

        /// <summary>
        /// Pairs a reflected command with the controller id it was registered for;
        /// ExecuteCommandById checks that id before running it.
        /// </summary>
        public class CommandEntry
        {
            public string DeviceId { get; }
            public CommandInstance Command { get; }

            public CommandEntry(string controllerId, CommandInstance command)
            {
                DeviceId = controllerId;
                Command = command;
            }
        }

        /// <summary>
        /// Pairs a reflected property with its controller id; lookups read Property through
        /// reflection against the owning instance.
        /// </summary>
        public class PropertyEntry
        {
            public string DeviceId { get; }
            public PropertyInfo Property { get; }

            public PropertyEntry(string controllerId, PropertyInfo property)
            {
                DeviceId = controllerId;
                Property = property;
            }
        }

        /// <summary>
        /// Command wrapper named after its method. Execute ignores the passed instance and
        /// arguments and invokes the method on the captured target with no arguments, so methods
        /// that take parameters fail inside Invoke and are reported through the error result.
        /// </summary>
        public class ReflectionCommandInstance : CommandInstance
        {
            private readonly MethodInfo _method;
            private readonly object _target;

            public ReflectionCommandInstance(MethodInfo method, object target) : base(method.Name, null, null, null)
            {
                _method = method;
                _target = target;
            }

            public override void Execute(object instance, IDictionary<string, DriverEntityValue> args,
                EntityTypeLookup typeLookup, Action<DriverEntityCommandResult> resultCallback)
            {
                try
                {
                    _method.Invoke(_target, null);
                    // The completion callback runs before the success log line, so callers are
                    // answered even if logging is slow.
                    resultCallback?.Invoke(DriverEntityCommandResult.Completed);
                    LogDebug($"[SUCCESS] Invoing '{_method.Name}'");
                }
                catch (Exception ex)
                {
                    LogDebug($"[ERROR] Failed to invoke '{_method.Name}': {ex.Message}");
                    // Any invocation exception becomes a failure result carrying the exception
                    // message instead of propagating.
                    resultCallback?.Invoke(new DriverEntityCommandResult(true, new DriverEntityValue(ex.Message)));
                }
            }
        }

        /// <summary>
        /// Property wrapper that reads through reflection and casts the value to string; a value of
        /// another type fails the cast, and the catch turns that into a null result.
        /// </summary>
        public class ReflectionPropertyInstance : PropertyInstance
        {
            private readonly PropertyInfo _property;
            private readonly object _target;

            public ReflectionPropertyInstance(DriverEntityPropertyDefinition definition, DriverEntityPropertyMetadata metadata, PropertyInfo property, object target)
                : base(definition, metadata)
            {
                _property = property;
                _target = target;
            }

            public override DriverEntityValue? GetValue(object instance, EntityTypeLookup typeLookup)
            {
                try
                {
                    var value = _property.GetValue(_target);
                    return new DriverEntityValue((string)value);
                }
                catch (Exception ex)
                {
                    LogDebug($"[ERROR] DriverEntityValue Ex: {ex}");
                    return default(DriverEntityValue?);
                }
            }
        }

        /// <summary>
        /// Event definition holder for this entity. Subscribe keeps no handler and returns an
        /// unsubscribe action that does nothing.
        /// </summary>
        public class CustomEventInstance : EventInstance
        {
            public CustomEventInstance(DriverEntityEventDefinition definition, DriverEntityEventMetadata metadata)
                : base(definition, metadata)
            {
            }

            public override Action Subscribe(object instance,
                Action<DriverEntityEvent> eventHandler, EntityTypeLookup typeLookup)
            {
                return () => { };
            }
        }


    }
}
