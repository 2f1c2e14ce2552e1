/*
 * Exposes a fan as a driver entity whose supported speed modes, per-mode commands and per-mode
 * events are switched on and off at run time. A static registry maps controller ids to live
 * instances, and most public methods look the target up there rather than using the instance they
 * were called on. UpdateSupportedFanModes turns a mode list into enable flags and event
 * registrations, then starts a debounced timer that later strips the programmable commands of
 * disabled modes. Every mode command funnels into SetFanModeState, which publishes inverted
 * per-mode flags, raises the matching event and sends a transport command only when the mode
 * actually changes. Tile visibility is read from settings and re-applied to the UI XML definition
 * when it changes.
 */
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;
using Crestron.DeviceDrivers.SDK.EntityModel.Attributes;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace VELLERA
{
    public class EntityFanDevice : ReflectedAttributeDriverEntity
    {
        /// <summary>
        /// Process-wide map from controller id to the instance registered for it; shared by every
        /// instance and read by the lookup-based methods below.
        /// </summary>
        private static readonly ConcurrentDictionary<string, EntityFanDevice> Devices = new ConcurrentDictionary<string, EntityFanDevice>();
        private readonly IDriverLogger _driverLogger;
        private readonly IComponentLogger _componentLogger;
        /// <summary>
        /// Guards every read and write of _fanCommandPruneTimer, because scheduling, the timer
        /// callback and Dispose can run on different threads.
        /// </summary>
        private readonly object _fanCommandPruneLock = new object();
        /// <summary>
        /// Null whenever no prune is pending; a non-null value means a one-shot timer is armed and
        /// a new schedule request only pushes its due time back.
        /// </summary>
        private Timer _fanCommandPruneTimer;
        /// <summary>
        /// Quiet period in milliseconds: the prune runs 10 s after the most recent
        /// UpdateSupportedFanModes call, so a burst of mode updates produces a single prune.
        /// </summary>
        private const int FanCommandPruneDelayMs = 10000;
        /// <summary>
        /// Kept for settings lookups, the transport call and error logging; set first in the
        /// constructor so the constructor's catch block can log it.
        /// </summary>
        private string DriverId { get; set; } = string.Empty;
        /// <summary>
        /// Routes every message from this class through the shared logger under one fixed category.
        /// </summary>
        private static void LogDebug(string message)
        {
            MyLogger.LogDebug("E.FanDevice", message);
        }
        #region Class-Scope Variables and Functions

        /// <summary>
        /// Holds the UI XML after tile visibility has been applied; its value is what the change
        /// event below publishes.
        /// </summary>
        [EntityPropertyAttribute(Id = "extension:uiDefinition")]
        public string ExtensionUiDefinition{ get; set; }
        private void TriggerExtensionUiDefinitionChangedEvent()
        {
            NotifyPropertyChanged("extension:uiDefinition", new DriverEntityValue(ExtensionUiDefinition));
        }
        #endregion

        #region RegisterDevice
        /// <summary>
        /// Replaces any earlier instance for the same id, disposing that instance first so its
        /// timer stops; the new entry is written only after Dispose has run, so the old instance's
        /// registry cleanup happens before the new value lands.
        /// </summary>
        public static void RegisterDevice(string deviceId, EntityFanDevice device)
        {
            if (Devices.TryGetValue(deviceId, out var existing))
            {
                existing.Dispose();
            }
            Devices[deviceId] = device;
        }

        /// <summary>
        /// Returns null when nothing is registered for the id, which callers treat as "device not
        /// found".
        /// </summary>
        public static EntityFanDevice GetDevice(string deviceId)
        {
            return Devices.TryGetValue(deviceId, out var device) ? device : null;
        }

        public static bool RemoveDevice(string deviceId)
        {
            // Reports whether an entry was actually removed; removes by key regardless of which
            // instance is stored.
            return Devices.TryRemove(deviceId, out _);
        }

        public static IReadOnlyCollection<EntityFanDevice> GetAllDevices()
        {
            // Copies the values into a list so callers get a snapshot that later registrations or
            // removals do not alter.
            return Devices.Values.ToList().AsReadOnly();
        }

        /// <summary>
        /// Stops any pending prune first, so the timer callback cannot fire against a disposed
        /// entity, then drops this instance from the registry.
        /// </summary>
        public override void Dispose()
        {
            lock (_fanCommandPruneLock)
            {
                if (_fanCommandPruneTimer != null)
                {
                    // Errors from disposing the timer are swallowed so registry cleanup below
                    // still runs.
                    try
                    {
                        _fanCommandPruneTimer.Dispose();
                    }
                    catch
                    {
                    }

                    _fanCommandPruneTimer = null;
                }
            }

            // Passes the registry, this instance's id and the instance itself, so removal can be
            // tied to the entry belonging to this object.
            RuntimeDeviceRegistry.RemoveIfOwned(Devices, ControllerId, this);
            LogDebug($"[DISPOSED] EntityFanDevice for {ControllerId}");
        }
        #endregion

        #region Handle Command
        /// <summary>
        /// Raises the named event with a null payload; the name must match one registered through
        /// RegisterEvents for the event to carry a definition.
        /// </summary>
        private void FireEvent(string EventName)
        {
            LogDebug($"[EVENTS] {EventName} Evoking");
            RaiseEntityEvent(new DriverEntityEvent(EventName, null));
        }
        /// <summary>
        /// Maps each of the seven fan event names to its localization key; any other name yields
        /// null, which is then passed as the key of the display string.
        /// </summary>
        private static string GetEventLocalizationKey(string eventName)
        {
            switch (eventName)
            {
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
        #endregion

        #region Events Modules
        /// <summary>
        /// Creates and adds a parameterless event definition for one fan mode, writing the new
        /// instance back through the ref field so the caller's slot records that it is registered.
        /// </summary>
        private void RegisterEvents(string eventName, string eventDisplayName, ref CustomEventInstance eventInstance)
        {
            // A non-null slot means the event is already live, so a repeated enable does not add
            // it twice.
            if (eventInstance != null)
            {
                LogDebug($"[EVENTS] {eventName} already registered, skipping re-registration.");
                return;
            }

            // Clears any stale type entry for the name before the definition is built and added.
            RemoveTypeReference(eventName);
            // Empty property map: fan events carry no payload fields, matching FireEvent's null
            // data.
            var properties = new Dictionary<string, DriverEntityPropertyDefinition> { };

            var eventDefinition = new DriverEntityEventDefinition(properties, new DriverEntityLocalizedString(eventDisplayName, GetEventLocalizationKey(eventName)));

            var eventMetadata = new DriverEntityEventMetadata(true, new List<string>());

            eventInstance = new CustomEventInstance(eventDefinition, eventMetadata);
            // Register the event
            AddEvent(this, eventName, eventInstance);
            LogDebug($"[EVENTS] {eventName} registered successfully.");
        }
        /// <summary>
        /// Removes the event and its type entry, then nulls the slot so a later enable can register
        /// it again; does nothing if the slot is already null.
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
        /// Debounces command pruning: the first call arms a one-shot timer, and each later call
        /// before it fires resets the countdown to the full delay.
        /// </summary>
        private void ScheduleFanCommandPrune()
        {
            lock (_fanCommandPruneLock)
            {
                if (_fanCommandPruneTimer == null)
                {
                    // Timeout.Infinite as the period makes this a single-shot timer that fires
                    // once after the delay.
                    _fanCommandPruneTimer = new Timer(_ => ApplyFanCommandPrune(), null, FanCommandPruneDelayMs, Timeout.Infinite);
                }
                else
                {
                    _fanCommandPruneTimer.Change(FanCommandPruneDelayMs, Timeout.Infinite);
                }
            }

            LogDebug($"[FAN][COMMAND][PRUNE][SCHEDULED] {ControllerId} " +
                $"DelayMs=[{FanCommandPruneDelayMs}], " +
                $"Off=[{FanOffEnabled}], Low=[{FanLowEnabled}], " +
                $"MedLow=[{FanMediumLowEnabled}], Med=[{FanMediumEnabled}], " +
                $"MedHigh=[{FanMediumHighEnabled}], High=[{FanHighEnabled}], " +
                $"Auto=[{FanAutoEnabled}]");
        }

        /// <summary>
        /// Timer callback that removes the programmable command of every disabled mode and then
        /// tells the host the entity definition changed.
        /// </summary>
        private void ApplyFanCommandPrune()
        {
            try
            {
                // Forgets the timer before pruning, so a schedule request arriving during the
                // prune arms a fresh timer instead of resetting this one.
                lock (_fanCommandPruneLock)
                {
                    _fanCommandPruneTimer = null;
                }

                // Flags are read at fire time, so the prune reflects the most recent mode update
                // rather than the one that armed the timer; only the extension-prefixed commands
                // are removed, the plain UI commands stay.
                if (!FanOffEnabled) TryRemoveCommand(this, "extension:fanoffcmd");
                if (!FanLowEnabled) TryRemoveCommand(this, "extension:fanlowcmd");
                if (!FanMediumLowEnabled) TryRemoveCommand(this, "extension:fanmediumlowcmd");
                if (!FanMediumEnabled) TryRemoveCommand(this, "extension:fanmediumcmd");
                if (!FanMediumHighEnabled) TryRemoveCommand(this, "extension:fanmediumhighcmd");
                if (!FanHighEnabled) TryRemoveCommand(this, "extension:fanhighcmd");
                if (!FanAutoEnabled) TryRemoveCommand(this, "extension:fanautocmd");

                RaiseDefinitionChangedEvent();
                LogDebug($"[FAN][COMMAND][PRUNE][DONE] {ControllerId} " +
                    $"Off=[{FanOffEnabled}], Low=[{FanLowEnabled}], " +
                    $"MedLow=[{FanMediumLowEnabled}], Med=[{FanMediumEnabled}], " +
                    $"MedHigh=[{FanMediumHighEnabled}], High=[{FanHighEnabled}], " +
                    $"Auto=[{FanAutoEnabled}]");
            }
            catch (Exception ex)
            {
                LogDebug($"[FAN][COMMAND][PRUNE][ERROR] {ControllerId} {ex}");
            }
        }
        /// <summary>
        /// Each removal is isolated, so a failure on one command id does not stop the remaining
        /// ones from being removed.
        /// </summary>
        private void TryRemoveCommand(BaseDriverEntity device, string commandId)
        {
            try { device.RemoveCommand(commandId); }
            catch { LogDebug($"[ERROR] TryRemoveCommand for {commandId}"); }
        }
        /// <summary>
        /// Publishes the mode's enable flag and adds or removes its event, but only when the value
        /// actually changes, so repeated identical updates are no-ops.
        /// </summary>
        private void UpdateMode(EntityFanDevice device, string eventName, string eventDisplayName, bool currentValue, bool newValue, ref CustomEventInstance eventInstance)
        {
            if (currentValue != newValue)
            {
                // Derives the enable property id from the event name, for example
                // "FanMediumLowEvent" becomes "FanMediumLowenable" and then "fanmediumlowenable",
                // which matches the Id on FanMediumLowEnabled.
                device.NotifyPropertyChanged(eventName.Replace("Event", "enable").ToLowerInvariant(), new DriverEntityValue(newValue));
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
        #endregion
        #region Controller Status
        [EntityPropertyAttribute(Id = "onlineIndicator:isOnline")]
        public bool OnlineIndicatorIsOnline { get; set; } = false;
        private void TriggerOnlineIndicatorIsOnlineChangedEvent()
        {
            NotifyPropertyChanged("onlineIndicator:isOnline", new DriverEntityValue(OnlineIndicatorIsOnline));
        }
        /// <summary>
        /// Updates the instance registered under controllerId, which need not be the instance this
        /// is called on; unknown ids are ignored silently.
        /// </summary>
        public void ChangeStatus(string controllerId, bool Online)
        {
            var device = EntityFanDevice.GetDevice(controllerId);
            if (device != null)
            {
                device.OnlineIndicatorIsOnline = Online;
                device.TriggerOnlineIndicatorIsOnlineChangedEvent();
            }
        }
        #endregion

        #region Constructor
        /// <summary>
        /// Loads tile visibility, builds and publishes the UI definition, registers the two generic
        /// extension commands and only then enters the registry, so an instance whose construction
        /// throws never gets registered.
        /// </summary>
        public EntityFanDevice(string controllerId, string driverId) : base(controllerId)
        {
            try
            {
                DriverId = driverId;
                // Settings return a nullable value; a missing room setting defaults to visible and
                // a missing home setting to hidden.
                VisibleInRoom = Settings.GetTileRoomVisibility(DriverId, controllerId) ?? true;
                VisibleInHome = Settings.GetTileHomeVisibility(DriverId, controllerId) ?? false;
                ExtensionUiDefinition = SharedUiXmlManager.ApplyTileVisibility(
                    BaseXML.FanDeviceXML,
                    VisibleInHome,
                    VisibleInRoom);

                // Initialize the driver logger
                _driverLogger = new EntityLogger();
                _componentLogger = _driverLogger.GetComponentLogger("Entity", "EntityFanDevice");
                // The returned XML, not ExtensionUiDefinition, is what the UI definition property
                // is built from.
                string effectiveXml = SharedUiXmlManager.EnsureDeviceXmlCurrent(
                    "EntityFanDevice",
                    controllerId,
                    ExtensionUiDefinition,
                    "EntityFanDevice");

                var xmlDefinition = new UiDefinitionProperty(effectiveXml, _componentLogger);
                AddProperty(xmlDefinition, "extension:uiDefinition", xmlDefinition);

                // Add ExtensionDoCommand
                var doCommand = new ExtensionDoCommandExecutor(GetCommand, _componentLogger);
                AddCommand(this, "extension:doCommand", doCommand);

                // Add ExtensionSetPropertyValue
                var setPropertyValue = new ExtensionSetPropertyValueExecutor(GetCommand, _componentLogger);
                AddCommand(this, "extension:setPropertyValue", setPropertyValue);
                RegisterDevice(controllerId, this);
                TriggerExtensionUiDefinitionChangedEvent();
                TriggerOnlineIndicatorIsOnlineChangedEvent();
            }
            catch (Exception ex)
            {
                LogDebug($"[ERROR] {DriverId} {nameof(EntityFanDevice)} in constructor: {ex.Message}");
                throw;
            }
        }

        /// <summary>
        /// Re-applies the current visibility flags to the existing definition and republishes it;
        /// errors are logged and swallowed so a visibility change cannot throw out of the setters.
        /// </summary>
        private void RefreshTileVisibilityDefinition()
        {
            try
            {
                ExtensionUiDefinition = SharedUiXmlManager.ApplyTileVisibility(
                    ExtensionUiDefinition,
                    VisibleInHome,
                    VisibleInRoom);
                // The return value is ignored here, unlike in the constructor, so
                // ExtensionUiDefinition keeps the visibility-applied XML.
                SharedUiXmlManager.EnsureDeviceXmlCurrent(
                    "EntityFanDevice",
                    ControllerId,
                    ExtensionUiDefinition,
                    "EntityFanDevice");
                TriggerExtensionUiDefinitionChangedEvent();
                LogDebug($"[UIXML][TILE][REFRESH] ControllerId=[{ControllerId}], " +
                    $"Home=[{VisibleInHome}], Room=[{VisibleInRoom}]");
            }
            catch (Exception ex)
            {
                LogDebug($"[ERROR][UIXML][TILE] ControllerId=[{ControllerId}], Error=[{ex.Message}]");
            }
        }
        #endregion

        #region Tile Visibility

        [EntityProperty(Id = "visibleInRoom")]
        [EntityPropertyMetadata(ExtensionUiProperty = true)]
        public bool VisibleInRoom
        {
            get;
            private set;
        } = true;

        /// <summary>
        /// Acts only when deviceId matches this instance's ControllerId exactly (ordinal), so a
        /// broadcast to every instance updates just the owner.
        /// </summary>
        public void SetTileRoomVisibility(string deviceId)
        {
            var device = string.Equals(deviceId, ControllerId, StringComparison.Ordinal) ? this : null;
            if (device != null)
            {
                var oldValue = VisibleInRoom;
                VisibleInRoom = Settings.GetTileRoomVisibility(DriverId, deviceId) ?? true;
                // The property notification is sent even if the value is unchanged; the heavier
                // XML rebuild below runs only on a real change.
                NotifyPropertyChanged("visibleInRoom", new DriverEntityValue(VisibleInRoom));
                if (oldValue != VisibleInRoom)
                {
                    RefreshTileVisibilityDefinition();
                }
            }
        }

        [EntityProperty(Id = "visibleInHome")]
        [EntityPropertyMetadata(ExtensionUiProperty = true)]
        public bool VisibleInHome
        {
            get;
            private set;
        } = false;

        /// <summary>
        /// Same pattern as the room setter, but a missing setting falls back to hidden instead of
        /// visible.
        /// </summary>
        public void SetTileHomeVisibility(string deviceId)
        {
            var device = string.Equals(deviceId, ControllerId, StringComparison.Ordinal) ? this : null;
            if (device != null)
            {
                var oldValue = VisibleInHome;
                VisibleInHome = Settings.GetTileHomeVisibility(DriverId, deviceId) ?? false;
                NotifyPropertyChanged("visibleInHome", new DriverEntityValue(VisibleInHome));
                if (oldValue != VisibleInHome)
                {
                    RefreshTileVisibilityDefinition();
                }
            }
        }
        #endregion


        #region Dynamic Values Impletmentation
        [EntityProperty(Id = "dynamicLabel")]
        [EntityPropertyMetadata(ExtensionUiProperty = true)]
        public string DynamicLabel { get; private set; } = "";
        /// <summary>
        /// Looks up the target through the registry by id, so it may update an instance other than
        /// this one; an unknown id is only logged.
        /// </summary>
        public void UpdateStatusTitle(string deviceId, string statusTitle)
        {
            var device = EntityFanDevice.GetDevice(deviceId);
            if (device != null)
            {
                device.DynamicLabel = statusTitle;
                LogDebug("[UPDATE] StatusValue updated to: " + device.DynamicLabel);
                device.NotifyPropertyChanged("dynamicLabel", new DriverEntityValue(device.DynamicLabel));
            }
            else
            {
                LogDebug($"[ERROR] Device with ID {deviceId} not found.");
            }
        }

        #endregion
        #region Dynamic Values HVAC
        /// <summary>
        /// Holds the last mode passed to SetFanModeState; it starts as "Idle" so the first real
        /// mode always differs and is sent when the change flag is set.
        /// </summary>
        [EntityProperty(Id = "devicestatus")]
        [EntityPropertyMetadata(ExtensionUiProperty = true)]
        public string DeviceStatus { get; private set; } = "Idle";
        #endregion

        #region Modes Implemenation
        /// <summary>
        /// Converts a list of mode names into the seven enable flags, registering or removing
        /// events for flags that changed, then schedules the command prune and signals a definition
        /// change; a null list or unknown device leaves everything untouched.
        /// </summary>
        public void UpdateSupportedFanModes(string deviceId, IEnumerable<string> fanModes)
        {
            var device = GetDevice(deviceId);
            if (device == null || fanModes == null) return;

            // Case-insensitive set, so "Off", "OFF" and "off" all enable the off mode; modes
            // outside the seven known names are kept in the set and only appear in the log.
            var supportedModes = new HashSet<string>(fanModes, StringComparer.OrdinalIgnoreCase);

            // The old flag is captured before assignment because UpdateMode needs both values to
            // detect a change, for example input ["Off","HIGH"] leaves only FanOffEnabled and
            // FanHighEnabled true.
            bool isOffEnabled = device.FanOffEnabled;
            bool hasOff = supportedModes.Contains("off");
            UpdateMode(device, "FanOffEvent", "Fan Off", isOffEnabled, hasOff, ref device.FanOffEvent);
            device.FanOffEnabled = hasOff;

            bool isLowEnabled = device.FanLowEnabled;
            bool hasLow = supportedModes.Contains("low");
            UpdateMode(device, "FanLowEvent", "Fan Low", isLowEnabled, hasLow, ref device.FanLowEvent);
            device.FanLowEnabled = hasLow;

            bool isMediumLowEnabled = device.FanMediumLowEnabled;
            bool hasMediumLow = supportedModes.Contains("medium-low");
            UpdateMode(device, "FanMediumLowEvent", "Fan Medium-Low", isMediumLowEnabled, hasMediumLow, ref device.FanMediumLowEvent);
            device.FanMediumLowEnabled = hasMediumLow;

            bool isMediumEnabled = device.FanMediumEnabled;
            bool hasMedium = supportedModes.Contains("medium");
            UpdateMode(device, "FanMediumEvent", "Fan Medium", isMediumEnabled, hasMedium, ref device.FanMediumEvent);
            device.FanMediumEnabled = hasMedium;

            bool isMediumHighEnabled = device.FanMediumHighEnabled;
            bool hasMediumHigh = supportedModes.Contains("medium-high");
            UpdateMode(device, "FanMediumHighEvent", "Fan Medium-High", isMediumHighEnabled, hasMediumHigh, ref device.FanMediumHighEvent);
            device.FanMediumHighEnabled = hasMediumHigh;

            bool isHighEnabled = device.FanHighEnabled;
            bool hasHigh = supportedModes.Contains("high");
            UpdateMode(device, "FanHighEvent", "Fan High", isHighEnabled, hasHigh, ref device.FanHighEvent);
            device.FanHighEnabled = hasHigh;

            bool isAutoEnabled = device.FanAutoEnabled;
            bool hasAuto = supportedModes.Contains("auto");
            UpdateMode(device, "FanAutoEvent", "Fan Auto", isAutoEnabled, hasAuto, ref device.FanAutoEvent);
            device.FanAutoEnabled = hasAuto;
            // A disabled mode keeps its command until the debounced prune runs about 10 s later.
            device.ScheduleFanCommandPrune();

            RaiseDefinitionChangedEvent();
            LogDebug($"[INFO] Updated fan mode support for '{deviceId}': {string.Join(", ", supportedModes)}");
        }

        /// <summary>
        /// Marks one mode as current by publishing inverted flags, raises that mode's event and,
        /// when CH is set and the mode differs from DeviceStatus, sends a set-mode command through
        /// the transport.
        /// </summary>
        public void SetFanModeState(string mode, bool CH)
        {
            var device = GetDevice(ControllerId);
            if (device != null)
            {
                // Lower-casing makes matching case-insensitive; a null mode stays null and matches
                // no branch.
                mode = mode?.ToLowerInvariant();
                // Every flag is first set true and only the selected mode is set false, so a false
                // value marks the active mode; an unrecognised mode leaves all seven true and
                // raises no event.
                device.IsFanOff = true;
                device.IsFanLow = true;
                device.IsFanMediumLow = true;
                device.IsFanMedium = true;
                device.IsFanMediumHigh = true;
                device.IsFanHigh = true;
                device.IsFanAuto = true;

                if (mode == "off")
                {
                    device.IsFanOff = false;
                    device.FireEvent("FanOffEvent");
                }
                else if (mode == "low")
                {
                    device.IsFanLow = false;
                    device.FireEvent("FanLowEvent");
                }
                else if (mode == "medium-low")
                {
                    device.IsFanMediumLow = false;
                    device.FireEvent("FanMediumLowEvent");
                }
                else if (mode == "medium")
                {
                    device.IsFanMedium = false;
                    device.FireEvent("FanMediumEvent");
                }
                else if (mode == "medium-high")
                {
                    device.IsFanMediumHigh = false;
                    device.FireEvent("FanMediumHighEvent");
                }
                else if (mode == "high")
                {
                    device.IsFanHigh = false;
                    device.FireEvent("FanHighEvent");
                }
                else if (mode == "auto")
                {
                    device.IsFanAuto = false;
                    device.FireEvent("FanAutoEvent");
                }
                device.NotifyPropertyChanged("isfanoff", new DriverEntityValue(device.IsFanOff));
                device.NotifyPropertyChanged("isfanlow", new DriverEntityValue(device.IsFanLow));
                device.NotifyPropertyChanged("isfanmediumlow", new DriverEntityValue(device.IsFanMediumLow));
                device.NotifyPropertyChanged("isfanmedium", new DriverEntityValue(device.IsFanMedium));
                device.NotifyPropertyChanged("isfanmediumhigh", new DriverEntityValue(device.IsFanMediumHigh));
                device.NotifyPropertyChanged("isfanhigh", new DriverEntityValue(device.IsFanHigh));
                device.NotifyPropertyChanged("isfanauto", new DriverEntityValue(device.IsFanAuto));

                // Comparing with the last recorded mode suppresses duplicate sends, for example
                // calling "high" twice sends once, while a switch from "low" to "high" sends.
                if (CH && device.DeviceStatus != mode)
                {
                    LogDebug($"[DEBUG] SetFanModeState triggered with CH={CH}, DeviceStatus={device.DeviceStatus}, Mode={mode}");
                    DeviceTransport.HandleCommand(DriverId, ControllerId, OptionsType.SetMode, 0x3F01, mode);
                }
                // Recorded even when nothing was sent, and even for an unrecognised or null mode.
                device.DeviceStatus = mode;
                device.NotifyPropertyChanged("devicestatus", new DriverEntityValue(device.DeviceStatus));
            }
            else
            {
            LogDebug($"[ERROR] Device with ID {ControllerId} not found.");
            }
        }

        /// <summary>
        /// Set only by UpdateSupportedFanModes; false until a mode list containing "off" arrives,
        /// and a false value makes the prune remove the programmable off command.
        /// </summary>
        [EntityProperty(Id = "fanoffenable")]
        [EntityPropertyMetadata(ExtensionUiProperty = true)]
        public bool FanOffEnabled { get; private set; } = false;
        /// <summary>
        /// Inverted flag published by SetFanModeState: false while off is the current mode.
        /// </summary>
        [EntityProperty(Id = "isfanoff")]
        [EntityPropertyMetadata(ExtensionUiProperty = true)]
        private bool IsFanOff { get; set; }
        /// <summary>
        /// Programmable command, subject to the prune; both this and the plain command below pass
        /// the change flag, so either one can trigger a transport send.
        /// </summary>
        [EntityCommand(Id = "extension:fanoffcmd", FriendlyName = "Fan Off")]
        [EntityCommandMetadata(Programmable = true)]
        public void ExtensionFanOff()
        {
            LogDebug("[CH] Fan Mode 'Off' command invoked.");
            SetFanModeState("off", true);
        }
        /// <summary>
        /// Plain command id that the prune never removes.
        /// </summary>
        [EntityCommand(Id = "fanoffcmd")]
        public void FanOffTrigger()
        {
            LogDebug("[UI] Fan Mode 'Off' command invoked.");
            SetFanModeState("off", true);
        }
        /// <summary>
        /// Enabled by a "low" entry in the supported list.
        /// </summary>
        [EntityProperty(Id = "fanlowenable")]
        [EntityPropertyMetadata(ExtensionUiProperty = true)]
        public bool FanLowEnabled { get; private set; } = false;

        /// <summary>
        /// False while low is the current mode.
        /// </summary>
        [EntityProperty(Id = "isfanlow")]
        [EntityPropertyMetadata(ExtensionUiProperty = true)]
        private bool IsFanLow { get; set; }
        /// <summary>
        /// Programmable variant of the low command, removed by the prune when low is unsupported.
        /// </summary>
        [EntityCommand(Id = "extension:fanlowcmd", FriendlyName = "Fan Low")]
        [EntityCommandMetadata(Programmable = true)]
        public void ExtensionFanLow()
        {
            LogDebug("[CH] Fan Mode 'Low' command invoked.");
            SetFanModeState("low", true);
        }
        [EntityCommand(Id = "fanlowcmd")]
        public void FanLowTrigger()
        {
            LogDebug("[UI] Fan Mode 'Low' command invoked.");
            SetFanModeState("low", true);
        }
        /// <summary>
        /// Enabled by a "medium-low" entry, with the hyphen, in the supported list.
        /// </summary>
        [EntityProperty(Id = "fanmediumlowenable")]
        [EntityPropertyMetadata(ExtensionUiProperty = true)]
        public bool FanMediumLowEnabled { get; private set; } = false;

        /// <summary>
        /// False while medium-low is the current mode.
        /// </summary>
        [EntityProperty(Id = "isfanmediumlow")]
        [EntityPropertyMetadata(ExtensionUiProperty = true)]
        private bool IsFanMediumLow { get; set; }
        [EntityCommand(Id = "extension:fanmediumlowcmd", FriendlyName = "Fan Medium Low")]
        [EntityCommandMetadata(Programmable = true)]
        public void ExtensionFanMediumLow()
        {
            LogDebug("[CH] Fan Mode 'Medium-Low' command invoked.");
            SetFanModeState("medium-low", true);
        }
        [EntityCommand(Id = "fanmediumlowcmd")]
        public void FanMediumLowTrigger()
        {
            LogDebug("[UI] Fan Mode 'Medium-Low' command invoked.");
            SetFanModeState("medium-low", true);
        }
        /// <summary>
        /// Enabled by a "medium" entry in the supported list.
        /// </summary>
        [EntityProperty(Id = "fanmediumenable")]
        [EntityPropertyMetadata(ExtensionUiProperty = true)]
        public bool FanMediumEnabled { get; private set; } = false;

        /// <summary>
        /// False while medium is the current mode.
        /// </summary>
        [EntityProperty(Id = "isfanmedium")]
        [EntityPropertyMetadata(ExtensionUiProperty = true)]
        private bool IsFanMedium { get; set; }
        [EntityCommand(Id = "extension:fanmediumcmd", FriendlyName = "Fan Medium")]
        [EntityCommandMetadata(Programmable = true)]
        public void ExtensionFanMedium()
        {
            LogDebug("[CH] Fan Mode 'Medium' command invoked.");
            SetFanModeState("medium", true);
        }
        [EntityCommand(Id = "fanmediumcmd")]
        public void FanMediumTrigger()
        {
            LogDebug("[UI] Fan Mode 'Medium' command invoked.");
            SetFanModeState("medium", true);
        }
        /// <summary>
        /// Enabled by a "medium-high" entry, with the hyphen, in the supported list.
        /// </summary>
        [EntityProperty(Id = "fanmediumhighenable")]
        [EntityPropertyMetadata(ExtensionUiProperty = true)]
        public bool FanMediumHighEnabled { get; private set; } = false;

        /// <summary>
        /// False while medium-high is the current mode.
        /// </summary>
        [EntityProperty(Id = "isfanmediumhigh")]
        [EntityPropertyMetadata(ExtensionUiProperty = true)]
        private bool IsFanMediumHigh { get; set; }
        [EntityCommand(Id = "extension:fanmediumhighcmd", FriendlyName = "Fan Medium High")]
        [EntityCommandMetadata(Programmable = true)]
        public void ExtensionFanMediumHigh()
        {
            LogDebug("[CH] Fan Mode 'Medium-High' command invoked.");
            SetFanModeState("medium-high", true);
        }
        [EntityCommand(Id = "fanmediumhighcmd")]
        public void FanMediumHighTrigger()
        {
            LogDebug("[UI] Fan Mode 'Medium-High' command invoked.");
            SetFanModeState("medium-high", true);
        }
        /// <summary>
        /// Enabled by a "high" entry in the supported list.
        /// </summary>
        [EntityProperty(Id = "fanhighenable")]
        [EntityPropertyMetadata(ExtensionUiProperty = true)]
        public bool FanHighEnabled { get; private set; } = false;

        /// <summary>
        /// False while high is the current mode.
        /// </summary>
        [EntityProperty(Id = "isfanhigh")]
        [EntityPropertyMetadata(ExtensionUiProperty = true)]
        private bool IsFanHigh { get; set; }
        [EntityCommand(Id = "extension:fanhighcmd", FriendlyName = "Fan High")]
        [EntityCommandMetadata(Programmable = true)]
        public void ExtensionFanHigh()
        {
            LogDebug("[CH] Fan Mode 'High' command invoked.");
            SetFanModeState("high", true);
        }
        [EntityCommand(Id = "fanhighcmd")]
        public void FanHighTrigger()
        {
            LogDebug("[UI] Fan Mode 'High' command invoked.");
            SetFanModeState("high", true);
        }
        /// <summary>
        /// Enabled by an "auto" entry in the supported list.
        /// </summary>
        [EntityProperty(Id = "fanautoenable")]
        [EntityPropertyMetadata(ExtensionUiProperty = true)]
        public bool FanAutoEnabled { get; private set; } = false;

        /// <summary>
        /// False while auto is the current mode.
        /// </summary>
        [EntityProperty(Id = "isfanauto")]
        [EntityPropertyMetadata(ExtensionUiProperty = true)]
        private bool IsFanAuto { get; set; }
        [EntityCommand(Id = "extension:fanautocmd", FriendlyName = "Fan Auto")]
        [EntityCommandMetadata(Programmable = true)]
        public void ExtensionFanAuto()
        {
            LogDebug("[CH] Fan Mode 'Auto' command invoked.");
            SetFanModeState("auto", true);
        }
        [EntityCommand(Id = "fanautocmd")]
        public void FanAutoTrigger()
        {
            LogDebug("[UI] Fan Mode 'Auto' command invoked.");
            SetFanModeState("auto", true);
        }
        #endregion
        #region CustomEvents

        /// <summary>
        /// One slot per mode; null means the event is not registered, and only RegisterEvents and
        /// UnregisterEvent change it through ref.
        /// </summary>
        private CustomEventInstance FanOffEvent;
        private CustomEventInstance FanLowEvent;
        private CustomEventInstance FanMediumLowEvent;
        private CustomEventInstance FanMediumEvent;
        private CustomEventInstance FanMediumHighEvent;
        private CustomEventInstance FanHighEvent;
        private CustomEventInstance FanAutoEvent;
        /// <summary>
        /// Event instance type that carries a definition and metadata but attaches no handlers
        /// itself.
        /// </summary>
        public class CustomEventInstance : EventInstance
        {
            public CustomEventInstance(DriverEntityEventDefinition definition, DriverEntityEventMetadata metadata) : base(definition, metadata)
            {
            }

            /// <summary>
            /// Stores nothing and returns an empty unsubscribe action, so subscribing and
            /// unsubscribing have no effect on this object.
            /// </summary>
            public override Action Subscribe(object instance, Action<DriverEntityEvent> eventHandler, EntityTypeLookup typeLookup)
            {
                return () => { };
            }
        }
        #endregion
    }
}
