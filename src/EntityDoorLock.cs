/*
 * Models a door lock as a driver entity. It publishes lock, user-management, battery, online,
 * ready and error properties, accepts lock and user commands, and forwards lock and unlock
 * requests to DeviceTransport. The constructor runs InitializeEntity, which loads a per-driver,
 * per-controller JSON state file and publishes each capability, and then stores the instance in a
 * static map keyed by controller id. DoorLockState and ChangeStatus use that map to find their
 * target. Lock state passes through Locking or Unlocking to a final state on a two-second timer,
 * and a second timer relocks after the configured delay. Each setting or user command writes the
 * file first and rolls back if the write fails, and unlock requests must first pass a gate that
 * checks enabled users' schedules.
 */
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK.EntityModel;
using Crestron.DeviceDrivers.SDK.EntityModel.Attributes;
using Crestron.DeviceDrivers.SDK.EntityModel.Services;
using Newtonsoft.Json;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using Feature = Crestron.DeviceDrivers.SDK.EntityModel.Attributes.EntityFeatureAttribute;
using Parameter = Crestron.DeviceDrivers.SDK.EntityModel.Attributes.EntityParameterAttribute;

namespace VELLERA
{
    /// <summary>
    /// Each property and command attribute maps a member to an entity-model id. The Trigger methods
    /// push the member's current value through NotifyPropertyChanged, and they are called after
    /// every change that this class makes.
    /// </summary>
    public class EntityDoorLock : ReflectedAttributeDriverEntity
    {
        /// <summary>
        /// Instance flag that starts false for each new object and is set true only by
        /// InitializeEntity.
        /// </summary>
        private bool _initialized = false;

        /// <summary>
        /// Shared by all instances and keyed by the controller id passed to the constructor. It
        /// holds at most one entity per key, because RegisterDevice disposes and replaces any
        /// earlier one.
        /// </summary>
        private static readonly ConcurrentDictionary<string, EntityDoorLock> Devices = new ConcurrentDictionary<string, EntityDoorLock>();

        private static void LogDebug(string message)
        {
            MyLogger.LogDebug("E.DoorLock", message);
        }

        /// <summary>
        /// Any instance already stored under the id is disposed while it still occupies the key, so
        /// its Dispose runs against a map that still points at it. The new instance is stored only
        /// after that. If the same object is registered twice, it is disposed and then stored
        /// again.
        /// </summary>
        public static void RegisterDevice(string deviceId, EntityDoorLock device)
        {
            if (Devices.TryGetValue(deviceId, out EntityDoorLock oldDevice))
            {
                oldDevice.Dispose();
            }

            Devices[deviceId] = device;
        }

        /// <summary>
        /// Returns null when nothing is registered for the id. ChangeStatus and DoorLockState
        /// simply return in that case.
        /// </summary>
        public static EntityDoorLock GetDevice(string deviceId)
        {
            return Devices.TryGetValue(deviceId, out EntityDoorLock device) ? device : null;
        }

        /// <summary>
        /// Removes whatever instance holds the id without disposing it. Returns false when the id
        /// was absent.
        /// </summary>
        public static bool RemoveDevice(string deviceId)
        {
            return Devices.TryRemove(deviceId, out _);
        }

        /// <summary>
        /// ToList copies the current values, so the returned collection does not follow later
        /// registrations or removals.
        /// </summary>
        public static IReadOnlyCollection<EntityDoorLock> GetAllDevices()
        {
            return Devices.Values.ToList().AsReadOnly();
        }

        // Track the driver id for logging
        private string DriverId { get; set; } = string.Empty;

        /// <summary>
        /// DriverId is stored before initialization because the persistence file name is built from
        /// it. Registration happens last, so an instance whose initialization throws is never
        /// stored. That exception is logged with the driver id and rethrown to the caller.
        /// </summary>
        public EntityDoorLock(string controllerId, string driverId) : base(controllerId)
        {
            try
            {
                DriverId = driverId;

                // _initialized is false for a freshly constructed object, so InitializeEntity runs
                // every time here.
                if (!_initialized)
                {
                    InitializeEntity();
                }

                RegisterDevice(controllerId, this);
            }
            catch (Exception ex)
            {
                LogDebug($"[ERROR] {DriverId} EntityDoorLock in constructor: {ex.Message}");
                throw;
            }
        }

        /// <summary>
        /// Both timers are disposed and their fields cleared before base.Dispose. After that, the
        /// null-conditional Change calls in Lock, LockUnlock and DoorLockState do nothing.
        /// Exceptions from timer disposal are swallowed so that the registry removal and base
        /// dispose still run.
        /// </summary>
        public override void Dispose()
        {
            try { _lockStateTimer?.Dispose(); } catch { }
            try { _lockAutoRelockTimer?.Dispose(); } catch { }
            _lockStateTimer = null;
            _lockAutoRelockTimer = null;

            RuntimeDeviceRegistry.RemoveIfOwned(Devices, ControllerId, this);

            LogDebug($"[DISPOSED] EntityDoorLock for {ControllerId}");
            base.Dispose();
        }

        /// <summary>
        /// Looks up the registered entity for controllerId instead of using this instance, so
        /// calling this on any entity can change another entity's online flag. Unknown ids are
        /// ignored.
        /// </summary>
        public void ChangeStatus(string controllerId, bool Online)
        {
            // Common method to change the online status of the relevant device
            var device = GetDevice(controllerId);
            if (device != null)
            {
                device.OnlineIndicatorIsOnline = Online;
                device.TriggerOnlineIndicatorIsOnlineChangedEvent();
            }
        }

        /// <summary>
        /// InitializeEntity sets this to true. After that, within this class, only ChangeStatus
        /// changes it and sends the matching notification.
        /// </summary>
        [EntityProperty(Id = "onlineIndicator:isOnline")]
        public bool OnlineIndicatorIsOnline { get; set; }

        void TriggerOnlineIndicatorIsOnlineChangedEvent()
        {
            NotifyPropertyChanged("onlineIndicator:isOnline", new DriverEntityValue(this.OnlineIndicatorIsOnline));
        }

        /// <summary>
        /// Runs as the last initialization step, after the lock, user and battery values have been
        /// published.
        /// </summary>
        private void InitializeReadyCapability()
        {
            ReadyIndicatorIsReady = true;
            TriggerReadyIndicatorIsReadyChangedEvent();
        }

        [EntityProperty(Id = "readyIndicator:isReady")]
        public bool ReadyIndicatorIsReady { get; set; }

        void TriggerReadyIndicatorIsReadyChangedEvent()
        {
            NotifyPropertyChanged("readyIndicator:isReady", new DriverEntityValue(this.ReadyIndicatorIsReady));
        }

        /// <summary>
        /// After InitializeEntity this is an empty, non-null list, and it is published in that
        /// state. Nothing in this class adds codes to it.
        /// </summary>
        [EntityProperty(Id = "errorIndicator:errorCodes")]
        public ICollection<ErrorIndicatorDeviceErrorCode> ErrorIndicatorErrorCodes { get; set; }

        void TriggerErrorIndicatorErrorCodesChangedEvent()
        {
            NotifyPropertyChanged("errorIndicator:errorCodes", CreateValueForObjects((IEnumerable<ErrorIndicatorDeviceErrorCode>)ErrorIndicatorErrorCodes));
        }

        /// <summary>
        /// Both timers are created disabled, with due time and period set to Timeout.Infinite, and
        /// are later armed with single-shot Change calls. State starts null, and the last line
        /// schedules OnLockStateChanged for 2000 ms later. Its null case turns State into Locked,
        /// so a new entity reports Locked about two seconds after construction unless a command or
        /// DoorLockState changes State first.
        /// </summary>
        private void InitializeLockCapability()
        {
            _lockStateTimer = new Timer(OnLockStateChanged, null, Timeout.Infinite, Timeout.Infinite);
            _lockAutoRelockTimer = new Timer(OnLockAutoRelockTimeElapsed, null, Timeout.Infinite, Timeout.Infinite);

            State = null;
            TriggerLockStateChangedEvent();
            TriggerLockSupportedLastLockEventTypesChangedEvent();

            // The initial last event is plain Locked. The first completed transition replaces it.
            LockLastLockEvent = new LockEvent(LockEventType.Locked);
            TriggerLockLastLockEventChangedEvent();

            // These settings come from _persistentState, which LoadPersistentState has just
            // filled. After a failed load they are the DoorLockPersistentState defaults.
            LockAutoLockEnabled = _persistentState.AutoLockEnabled;
            TriggerLockAutoLockEnabledChangedEvent();

            TriggerLockPinCodeSupportsAllCharactersChangedEvent();

            TriggerLockAutoLockDelayRangeChangedEvent();
            // A stored value outside the range falls back to the default rather than to the
            // nearest bound: a stored delay of 3 becomes 5, and so does 200. The corrected value
            // is not written back until the next successful save.
            LockAutoLockDelay = Clamp(_persistentState.AutoLockDelay, 4, 120, 5);
            TriggerLockAutoLockDelayChangedEvent();

            LockPrivacyModeEnabled = _persistentState.PrivacyModeEnabled;
            TriggerLockPrivacyModeEnabledChangedEvent();

            // Volume accepts 0 to 5 and otherwise falls back to 3; a stored 9 becomes 3. These
            // bounds match _driverVolumeRange.
            LockVolumeLevel = Clamp(_persistentState.VolumeLevel, 0, 5, 3);
            TriggerLockVolumeLevelChangedEvent();

            // A stored limit of 2 or 16 becomes 3. The bounds match
            // _driverWrongPinCodeAttemptsRange.
            LockWrongPinCodeEntryLimit = Clamp(_persistentState.WrongPinCodeEntryLimit, 3, 15, 3);
            TriggerLockWrongPinCodeEntryLimitChangedEvent();

            // With an infinite period the callback runs once for this call and fires again only
            // after a later Change.
            _lockStateTimer.Change(StateTransitionTimeInMilliSec, Timeout.Infinite);
        }

        #region LockCommands

        /// <summary>
        /// The lock request is sent first. If DeviceTransport throws, State stays as it was and
        /// TimedOut is returned. On success State becomes Locking and the state timer restarts, so
        /// OnLockStateChanged reports Locked 2000 ms after the most recent lock, unlock or
        /// DoorLockState transition.
        /// </summary>
        [EntityCommand(Id = "lock:lock")]
        public LockErrorCode Lock()
        {
            try
            {
                // Locking and unlocking use the same arguments except for the last flag. It is
                // true here and in the auto-relock callback, and false in LockUnlock.
                DeviceTransport.HandleCommand(DriverId, ControllerId, 257, 16128, true);
                State = LockState.Locking;
                TriggerLockStateChangedEvent();
                // Restarting the timer replaces any pending transition. A lock sent while
                // Unlocking therefore ends in Locked: State is now Locking when the reset timer
                // fires.
                _lockStateTimer?.Change(StateTransitionTimeInMilliSec, Timeout.Infinite);

                LogDebug("[COMMAND] Locking Door Lock");
                return LockErrorCode.None;
            }
            catch (Exception ex)
            {
                LogDebug($"[ERROR][LOCK] Failed to lock: {ex.Message}");
                LogDebug($"[ERROR][LOCK] Stack: {ex.StackTrace}");
                // TimedOut is returned for any exception from the transport, whatever its cause.
                return LockErrorCode.TimedOut;
            }
        }

        /// <summary>
        /// Consults the Smart Access gate before sending anything. A refused request logs the
        /// reason and returns LockErrorCode.None, with State unchanged and no command sent. An
        /// exception from either the gate or the transport lands in the catch below and is reported
        /// as TimedOut.
        /// </summary>
        [EntityCommand(Id = "lock:unlock")]
        public LockErrorCode LockUnlock()
        {
            try
            {
                if (!IsUnlockAllowedBySmartAccess(out string accessReason))
                {
                    LogDebug($"[ACCESS][BLOCKED][UNLOCK] {ControllerId} Unlock blocked. Reason=[{accessReason}]");
                    return LockErrorCode.None;
                }

                LogDebug($"[ACCESS][ALLOWED][UNLOCK] {ControllerId} Unlock allowed. Reason=[{accessReason}]");

                // From here the flow mirrors Lock. State becomes Unlocking, and the state timer
                // later turns it into Unlocked and may arm the auto relock.
                DeviceTransport.HandleCommand(DriverId, ControllerId, 257, 16128, false);
                State = LockState.Unlocking;
                TriggerLockStateChangedEvent();
                _lockStateTimer?.Change(StateTransitionTimeInMilliSec, Timeout.Infinite);

                LogDebug("[COMMAND] Unlocking Door Lock");
                return LockErrorCode.None;
            }
            catch (Exception ex)
            {
                LogDebug($"[ERROR][ACCESS][UNLOCK] Failed to validate Smart Access: {ex.Message}");
                LogDebug($"[ERROR][ACCESS][UNLOCK] Stack: {ex.StackTrace}");
                return LockErrorCode.TimedOut;
            }
        }

        /// <summary>
        /// Returns early without saving when the value is unchanged. The new value is assigned
        /// before TrySavePersistentState because the save snapshots the live properties. If the
        /// save fails, the old value is restored, TimedOut is returned and no change event is sent.
        /// An exception after the save is logged and reported as None.
        /// </summary>
        [EntityCommand(Id = "lock:setAutoLock")]
        public LockErrorCode LockSetAutoLock(bool enable)
        {
            try
            {
                if (LockAutoLockEnabled == enable)
                {
                    return LockErrorCode.None;
                }

                bool previousValue = LockAutoLockEnabled;
                LockAutoLockEnabled = enable;

                // Auto Lock is front-end automation, but it must survive restarts.
                if (!TrySavePersistentState("setAutoLock"))
                {
                    LockAutoLockEnabled = previousValue;
                    return LockErrorCode.TimedOut;
                }

                TriggerLockAutoLockEnabledChangedEvent();

                // The relock timer is armed here only when the lock is already Unlocked; while
                // Unlocking, OnLockStateChanged arms it once the transition finishes. Enabling
                // with a 30 s delay while Unlocked schedules the lock 30000 ms later. Disabling,
                // or enabling in any other state, stops any pending countdown.
                if (enable && State == LockState.Unlocked)
                {
                    _lockAutoRelockTimer?.Change(Convert.ToInt32(LockAutoLockDelay * 1000), Timeout.Infinite);
                    LogDebug($"[AUTOLOCK][ARMED] Enabled. Delay=[{LockAutoLockDelay}s]");
                }
                else
                {
                    _lockAutoRelockTimer?.Change(Timeout.Infinite, Timeout.Infinite);
                    LogDebug($"[AUTOLOCK][DISARMED] Enabled=[{enable}], State=[{State}]");
                }

                return LockErrorCode.None;
            }
            catch (Exception ex)
            {
                LogDebug($"[ERROR][AUTOLOCK] Failed to set auto-lock: {ex.Message}");
                return LockErrorCode.None;
            }
        }

        /// <summary>
        /// The method does not check the range itself; the Parameter attribute ties the argument to
        /// lock:autoLockDelayRange, which is 4 to 120 in steps of 1. It follows the same assign,
        /// save and roll-back pattern as LockSetAutoLock.
        /// </summary>
        [EntityCommand(Id = "lock:setAutoLockDelay")]
        public LockErrorCode LockSetAutoLockDelay([Parameter(RangeProperty = "lock:autoLockDelayRange", Units = "Seconds")] long delay)
        {
            try
            {
                if (LockAutoLockDelay == delay)
                {
                    return LockErrorCode.None;
                }

                long previousValue = LockAutoLockDelay;
                LockAutoLockDelay = delay;

                if (!TrySavePersistentState("setAutoLockDelay"))
                {
                    LockAutoLockDelay = previousValue;
                    return LockErrorCode.TimedOut;
                }

                TriggerLockAutoLockDelayChangedEvent();

                // A new delay takes effect at once only when the lock is Unlocked with auto lock
                // enabled. The countdown then restarts from the full new delay, not from the
                // remaining time. For example, changing from 30 to 10 s twenty seconds after
                // unlocking locks 10 s later, 30 s after the unlock in total.
                if (LockAutoLockEnabled && State == LockState.Unlocked)
                {
                    // Convert.ToInt32 throws OverflowException when delay times 1000 exceeds
                    // int.MaxValue. The catch then logs and returns None, with the new delay
                    // already saved and announced.
                    _lockAutoRelockTimer?.Change(Convert.ToInt32(LockAutoLockDelay * 1000), Timeout.Infinite);
                    LogDebug($"[AUTOLOCK][REARMED] Delay changed. Delay=[{LockAutoLockDelay}s]");
                }

                return LockErrorCode.None;
            }
            catch (Exception ex)
            {
                LogDebug($"[ERROR][AUTOLOCK] Failed to set auto-lock delay: {ex.Message}");
                return LockErrorCode.None;
            }
        }

        /// <summary>
        /// Enabling privacy mode is refused while the lock is Unlocked or Unlocking: it returns
        /// None and changes nothing. Disabling is accepted in every state. This method has no
        /// try/catch of its own, but TrySavePersistentState catches its own errors and reports them
        /// as false.
        /// </summary>
        [EntityCommand(Id = "lock:setPrivacyMode")]
        public LockErrorCode LockSetPrivacyMode(bool enable)
        {
            if (enable && (State == LockState.Unlocked || State == LockState.Unlocking))
            {
                return LockErrorCode.None;
            }

            if (LockPrivacyModeEnabled == enable)
            {
                return LockErrorCode.None;
            }

            bool previousValue = LockPrivacyModeEnabled;
            LockPrivacyModeEnabled = enable;

            if (!TrySavePersistentState("setPrivacyMode"))
            {
                LockPrivacyModeEnabled = previousValue;
                return LockErrorCode.TimedOut;
            }

            TriggerLockPrivacyModeEnabledChangedEvent();

            return LockErrorCode.None;
        }

        /// <summary>
        /// There is no range check here; the attribute points at lock:wrongPinCodeEntryLimitRange,
        /// which is 3 to 15. It uses the same save-then-announce pattern, restoring the old value
        /// when the save fails.
        /// </summary>
        [EntityCommand(Id = "lock:setWrongPinCodeEntryLimit")]
        public LockErrorCode LockSetWrongPinCodeEntryLimit([Parameter(RangeProperty = "lock:wrongPinCodeEntryLimitRange")] long limit)
        {
            if (LockWrongPinCodeEntryLimit == limit)
            {
                return LockErrorCode.None;
            }

            long previousValue = LockWrongPinCodeEntryLimit;
            LockWrongPinCodeEntryLimit = limit;

            if (!TrySavePersistentState("setWrongPinCodeEntryLimit"))
            {
                LockWrongPinCodeEntryLimit = previousValue;
                return LockErrorCode.TimedOut;
            }

            TriggerLockWrongPinCodeEntryLimitChangedEvent();

            return LockErrorCode.None;
        }

        /// <summary>
        /// Same pattern as the other setters. The published range is 0 to 5, but any value passed
        /// in is stored.
        /// </summary>
        [EntityCommand(Id = "lock:setVolumeLevel")]
        public LockErrorCode LockSetVolumeLevel([Parameter(RangeProperty = "lock:volumeLevelRange")] long level)
        {
            if (LockVolumeLevel == level)
            {
                return LockErrorCode.None;
            }

            long previousValue = LockVolumeLevel;
            LockVolumeLevel = level;

            if (!TrySavePersistentState("setVolumeLevel"))
            {
                LockVolumeLevel = previousValue;
                return LockErrorCode.TimedOut;
            }

            TriggerLockVolumeLevelChangedEvent();

            return LockErrorCode.None;
        }

        #endregion

        #region LockProperties

        /// <summary>
        /// Null until the first state-timer callback. Only this class writes it, in Lock,
        /// LockUnlock, DoorLockState and the two timer callbacks.
        /// </summary>
        [EntityProperty(Id = "lock:state")]
        public LockState? State { get; private set; }

        [EntityProperty(Id = "lock:autoLockEnabled")]
        public bool LockAutoLockEnabled { get; private set; }

        [EntityProperty(Id = "lock:privacyModeEnabled")]
        public bool LockPrivacyModeEnabled { get; private set; }

        [EntityProperty(Id = "lock:lastLockEvent")]
        public LockEvent LockLastLockEvent { get; private set; }

        /// <summary>
        /// Builds a new array on each read, so callers cannot alter _supportedLockEventTypes
        /// through the returned collection.
        /// </summary>
        [EntityProperty(Id = "lock:supportedLastLockEventTypes")]
        public ICollection<LockEventType> LockSupportedLastLockEventTypes => _supportedLockEventTypes.ToArray();

        [EntityProperty(Id = "lock:autoLockDelay", RangeProperty = "lock:autoLockDelayRange")]
        public long LockAutoLockDelay { get; private set; }
        /// <summary>
        /// 4 to 120 seconds in steps of 1; Clamp uses the same bounds when the stored value is read
        /// at startup.
        /// </summary>
        readonly DriverEntityValueRange _driverAutoLockDelayRange = new DriverEntityValueRange(4, 120, 1);

        [EntityProperty(Id = "lock:autoLockDelayRange")]
        public DriverEntityValueRange LockAutoLockDelayRange => _driverAutoLockDelayRange;

        /// <summary>
        /// Constant false; it is published once during lock initialization.
        /// </summary>
        [EntityProperty(Id = "lock:pinCodeSupportsAllCharacters")]
        public bool LockPinCodeSupportsAllCharacters => false;

        [EntityProperty(Id = "lock:wrongPinCodeEntryLimit", RangeProperty = "lock:wrongPinCodeEntryLimitRange")]
        public long LockWrongPinCodeEntryLimit { get; private set; }
        /// <summary>
        /// 3 to 15 attempts, the same bounds Clamp applies at startup.
        /// </summary>
        readonly DriverEntityValueRange _driverWrongPinCodeAttemptsRange = new DriverEntityValueRange(3, 15, 1);

        [EntityProperty(Id = "lock:wrongPinCodeEntryLimitRange")]
        public DriverEntityValueRange LockWrongPinCodeEntryLimitRange => _driverWrongPinCodeAttemptsRange;

        [EntityProperty(Id = "lock:volumeLevel", RangeProperty = "lock:volumeLevelRange")]
        public long LockVolumeLevel { get; private set; }
        readonly DriverEntityValueRange _driverVolumeRange = new DriverEntityValueRange(0, 5, 1);

        [EntityProperty(Id = "lock:volumeLevelRange")]
        public DriverEntityValueRange LockVolumeLevelRange => _driverVolumeRange;

        #endregion

        #region Lock Helpers
        // State transition timer
        private Timer _lockStateTimer;

        // Auto relock timer
        private Timer _lockAutoRelockTimer;

        // ms to wait for lock state transition (2s)
        private const int StateTransitionTimeInMilliSec = 2000;

        private const uint MaximumSupportedDeviceUsers = 50u;

        // Define all supported lock event types
        private readonly List<LockEventType> _supportedLockEventTypes = new List<LockEventType>
        {
            LockEventType.Locked,
            LockEventType.LockedRemotely,
            LockEventType.LockedByAutoRelock,
            LockEventType.LockedBySchedule,
            LockEventType.LockedManually,
            LockEventType.LockedFromKeypad,
            LockEventType.Unlocked,
            LockEventType.UnlockedBySchedule,
            LockEventType.UnlockedFromKeypad,
            LockEventType.UnlockedManually,
            LockEventType.UnlockedRemotely,
        };

        /// <summary>
        /// Called when the lock state changes (after timer expires)
        /// </summary>
        private void OnLockStateChanged(object state)
        {
            try
            {
                // Runs on a thread-pool thread when _lockStateTimer fires. Only the initial null
                // and the two transitional states are handled. A Locked or Unlocked state has no
                // case, so a late callback leaves it unchanged.
                switch (State)
                {
                    // The initial null state is treated like Locking, which is how a new entity
                    // reaches Locked. Each completed lock reports LockedRemotely here, including
                    // one started by DoorLockState or by auto relock. In the auto-relock case it
                    // replaces the LockedByAutoRelock event set when the relock began.
                    case null:
                    case LockState.Locking:
                        State = LockState.Locked;
                        TriggerLockStateChangedEvent();

                        LockLastLockEvent = new LockEvent(LockEventType.LockedRemotely);
                        TriggerLockLastLockEventChangedEvent();

                        // Once the lock is Locked, any pending relock countdown is cancelled.
                        // Errors from Change are ignored so that the switch still completes.
                        try { _lockAutoRelockTimer?.Change(Timeout.Infinite, Timeout.Infinite); } catch { }
                        break;
                    case LockState.Unlocking:
                        State = LockState.Unlocked;
                        TriggerLockStateChangedEvent();

                        LockLastLockEvent = new LockEvent(LockEventType.UnlockedRemotely);
                        TriggerLockLastLockEventChangedEvent();

                        // With auto lock on, the countdown starts only after Unlocked is reached.
                        // A delay of 5 gives a relock 5000 ms after this callback, about 7 s after
                        // the unlock command.
                        if (LockAutoLockEnabled)
                        {
                            // The field is null after Dispose, so a new disabled timer is created
                            // to give the Change below a target.
                            if (_lockAutoRelockTimer == null)
                            {
                                _lockAutoRelockTimer = new Timer(OnLockAutoRelockTimeElapsed, null, Timeout.Infinite, Timeout.Infinite);
                            }

                            _lockAutoRelockTimer.Change(Convert.ToInt32(LockAutoLockDelay * 1000), Timeout.Infinite);
                        }
                        break;
                }
            }
            catch (Exception ex)
            {
                LogDebug($"[ERROR][LOCK][TIMER] OnLockStateChanged failed for {ControllerId}: {ex.Message}");
                LogDebug($"[ERROR][LOCK][TIMER] Stack: {ex.StackTrace}");
            }
        }

        /// <summary>
        /// Called when the auto-relock timer elapses.
        /// </summary>
        private void OnLockAutoRelockTimeElapsed(object state)
        {
            try
            {
                // Acts only if the lock is still Unlocked when the timer fires. A lock or unlock
                // in the meantime leaves a different State, and the callback just logs it.
                if (State == LockState.Unlocked)
                {
                    LogDebug($"[AUTOLOCK][COMMAND] Auto-lock timer elapsed. Sending lock command for {ControllerId}");

                    // State is set to Locking before the command is sent. If the transport throws,
                    // State therefore stays Locking, the state timer is not restarted, and the
                    // catch only logs.
                    State = LockState.Locking;
                    TriggerLockStateChangedEvent();

                    DeviceTransport.HandleCommand(
                        DriverId,
                        ControllerId,
                        257,
                        16128,
                        true);

                    LockLastLockEvent = new LockEvent(LockEventType.LockedByAutoRelock);
                    TriggerLockLastLockEventChangedEvent();

                    _lockStateTimer?.Change(StateTransitionTimeInMilliSec, Timeout.Infinite);
                }
                else
                {
                    LogDebug($"[AUTOLOCK][SKIP] Auto-lock timer elapsed but state is [{State}]");
                }
            }
            catch (Exception ex)
            {
                LogDebug($"[ERROR][AUTOLOCK] Auto-lock failed for {ControllerId}: {ex.Message}");
                LogDebug($"[ERROR][AUTOLOCK] Stack: {ex.StackTrace}");
            }
        }

        /// <summary>
        /// CreateValueForObject is used because State is a nullable enum; it is null only before
        /// the first transition.
        /// </summary>
        void TriggerLockStateChangedEvent()
        {
            NotifyPropertyChanged("lock:state", CreateValueForObject(State));
        }

        void TriggerLockAutoLockEnabledChangedEvent()
        {
            NotifyPropertyChanged("lock:autoLockEnabled", new DriverEntityValue(LockAutoLockEnabled));
        }

        void TriggerLockPrivacyModeEnabledChangedEvent()
        {
            NotifyPropertyChanged("lock:privacyModeEnabled", new DriverEntityValue(LockPrivacyModeEnabled));
        }

        void TriggerLockLastLockEventChangedEvent()
        {
            NotifyPropertyChanged("lock:lastLockEvent", CreateValueForObject(LockLastLockEvent));
        }

        void TriggerLockSupportedLastLockEventTypesChangedEvent()
        {
            NotifyPropertyChanged("lock:supportedLastLockEventTypes", CreateValueForObjects((IEnumerable<LockEventType>)LockSupportedLastLockEventTypes));
        }

        void TriggerLockAutoLockDelayChangedEvent()
        {
            NotifyPropertyChanged("lock:autoLockDelay", new DriverEntityValue(LockAutoLockDelay));
        }

        void TriggerLockAutoLockDelayRangeChangedEvent()
        {
            NotifyPropertyChanged("lock:autoLockDelayRange", new DriverEntityValue(LockAutoLockDelayRange));
        }

        void TriggerLockPinCodeSupportsAllCharactersChangedEvent()
        {
            NotifyPropertyChanged("lock:pinCodeSupportsAllCharacters", new DriverEntityValue(LockPinCodeSupportsAllCharacters));
        }

        void TriggerLockWrongPinCodeEntryLimitChangedEvent()
        {
            NotifyPropertyChanged("lock:wrongPinCodeEntryLimit", new DriverEntityValue(LockWrongPinCodeEntryLimit));
        }

        void TriggerLockVolumeLevelChangedEvent()
        {
            NotifyPropertyChanged("lock:volumeLevel", new DriverEntityValue(LockVolumeLevel));
        }

        /// <summary>
        /// Bounds are inclusive, and a value outside them returns the fallback instead of the
        /// nearest bound. Clamp(121, 4, 120, 5) is 5, and Clamp(4, 4, 120, 5) is 4.
        /// </summary>
        private static long Clamp(long value, long min, long max, long fallback)
        {
            return value >= min && value <= max ? value : fallback;
        }

        #endregion

        #region Lock Persistence

        /// <summary>
        /// Written into each saved file. LoadPersistentState replaces a stored version of zero or
        /// below with this value.
        /// </summary>
        private const int PersistentStateVersion = 1;

        /// <summary>
        /// The serialized shape of the state file. The property initializers supply values for
        /// fields missing from the JSON and for the object built by the fallback factory given to
        /// PersistentTextFile.Read. Their setting values match the Clamp fallbacks used at startup.
        /// </summary>
        private sealed class DoorLockPersistentState
        {
            public int Version { get; set; } = PersistentStateVersion;

            public bool AutoLockEnabled { get; set; } = false;

            public long AutoLockDelay { get; set; } = 5;

            public bool PrivacyModeEnabled { get; set; } = false;

            public long VolumeLevel { get; set; } = 3;

            public long WrongPinCodeEntryLimit { get; set; } = 3;

            public List<PersistedUser> Users { get; set; } = new List<PersistedUser>();
        }

        /// <summary>
        /// A stored user has no PIN field. PINs set through add or modify are therefore not written
        /// to the file and are missing after a reload.
        /// </summary>
        private sealed class PersistedUser
        {
            public string UserId { get; set; }

            public string Name { get; set; }

            public bool? Enabled { get; set; }

            public PersistedSchedule Schedule { get; set; }
        }

        /// <summary>
        /// A flat copy of a schedule: the weekly days and minute bounds, plus the interval start
        /// and stop strings exactly as given.
        /// </summary>
        private sealed class PersistedSchedule
        {
            public EntryUserManagementAccessType AccessType { get; set; }

            public List<DayOfWeek> ActiveDays { get; set; }

            public long? WeeklyStartTimeInMinutes { get; set; }

            public long? WeeklyStopTimeInMinutes { get; set; }

            public string IntervalStartTime { get; set; }

            public string IntervalStopTime { get; set; }
        }

        /// <summary>
        /// Holds the last loaded or successfully saved state. InitializeLockCapability reads its
        /// settings once at startup.
        /// </summary>
        private DoorLockPersistentState _persistentState = new DoorLockPersistentState();
        /// <summary>
        /// Together with the healthy flag this drives the unlock gate, which refuses only when a
        /// load has happened and the health flag is false. Before any load the health flag cannot
        /// block.
        /// </summary>
        private bool _persistentStateLoaded = false;
        /// <summary>
        /// Starts true. Only a failed load sets it to false, and any later successful save sets it
        /// back to true.
        /// </summary>
        private bool _persistentStateHealthy = true;

        /// <summary>
        /// Each DriverId and ControllerId pair gets its own file, so controllers under one driver
        /// keep separate users and settings.
        /// </summary>
        private string GetPersistentStatePath()
        {
            return $"/user/ThirdPartyDrivers/Storage/Rad/Platform_1_Home_DoorLock_{DriverId}_{ControllerId}.json";
        }

        /// <summary>
        /// PersistentTextFile.Read receives a parser, a fallback factory and a callback that logs
        /// when a backup was used. The parser turns JSON that deserializes to null into an
        /// exception. Any exception, whether from reading or from rebuilding users, is handled by
        /// the catch below.
        /// </summary>
        private void LoadPersistentState()
        {
            try
            {
                string path = GetPersistentStatePath();
                var loadedState = PersistentTextFile.Read(
                    path,
                    json =>
                    {
                        var parsed = Newtonsoft.Json.JsonConvert.DeserializeObject<DoorLockPersistentState>(json);
                        if (parsed == null) throw new InvalidDataException("Door lock persistent state is empty.");
                        return parsed;
                    },
                    () => new DoorLockPersistentState(),
                    recoveredPath => LogDebug($"[PERSIST][RECOVERED] Restored door lock state from backup. Path=[{recoveredPath}]"));
                // A file without Version keeps the class default of 1. Only an explicit zero or
                // negative value reaches this branch.
                if (loadedState.Version <= 0)
                {
                    loadedState.Version = PersistentStateVersion;
                }

                // An explicit null Users entry in the JSON overrides the initializer, so it is
                // replaced with an empty list here.
                if (loadedState.Users == null)
                {
                    loadedState.Users = new List<PersistedUser>();
                }

                // The flags are set before users are rebuilt. If rebuilding throws, the catch
                // marks the state unhealthy and clears the users.
                _persistentState = loadedState;
                _persistentStateHealthy = true;
                _persistentStateLoaded = true;

                lock (_userLock)
                {
                    _users.Clear();

                    // Entries with a null or blank UserId are dropped. A repeated UserId keeps the
                    // last entry, because the indexer overwrites the earlier one.
                    foreach (var persistedUser in loadedState.Users)
                    {
                        if (persistedUser == null || string.IsNullOrWhiteSpace(persistedUser.UserId))
                        {
                            continue;
                        }

                        var user = new EntryUserManagementUser(
                            persistedUser.UserId,
                            persistedUser.Name,
                            persistedUser.Enabled,
                            FromPersistedSchedule(persistedUser.Schedule));

                        _users[user.UserId] = user;
                    }
                }

                LogDebug($"[PERSIST][LOAD][OK] DriverId=[{DriverId}], ControllerId=[{ControllerId}], Users=[{_users.Count}], AutoLock=[{loadedState.AutoLockEnabled}], Delay=[{loadedState.AutoLockDelay}], Privacy=[{loadedState.PrivacyModeEnabled}]");
            }
            catch (Exception ex)
            {
                // After a failed load the entity runs on defaults with no users, and the unlock
                // gate refuses every request until a later save succeeds.
                _persistentStateHealthy = false;
                _persistentStateLoaded = true;
                _persistentState = new DoorLockPersistentState();

                lock (_userLock)
                {
                    _users.Clear();
                }

                LogDebug($"[ERROR][PERSIST][LOAD] DriverId=[{DriverId}], ControllerId=[{ControllerId}], Error=[{ex.Message}]");
            }
        }

        /// <summary>
        /// Builds a fresh snapshot from the live properties and the user dictionary, so callers
        /// assign the new value first and restore it when this returns false. _persistentState and
        /// the health flag change only after the write succeeds. Any exception, from serialization
        /// or from the write, produces a log line and false, and nothing else changes.
        /// </summary>
        private bool TrySavePersistentState(string reason)
        {
            try
            {
                var state = new DoorLockPersistentState
                {
                    Version = PersistentStateVersion,
                    AutoLockEnabled = LockAutoLockEnabled,
                    AutoLockDelay = LockAutoLockDelay,
                    PrivacyModeEnabled = LockPrivacyModeEnabled,
                    VolumeLevel = LockVolumeLevel,
                    WrongPinCodeEntryLimit = LockWrongPinCodeEntryLimit,
                    Users = new List<PersistedUser>()
                };

                // The user lock is held only while users are copied; serialization and the file
                // write run outside it.
                lock (_userLock)
                {
                    foreach (var user in _users.Values)
                    {
                        // Users without an id are skipped, matching the filter applied on load.
                        if (user == null || string.IsNullOrWhiteSpace(user.UserId))
                        {
                            continue;
                        }

                        state.Users.Add(new PersistedUser
                        {
                            UserId = user.UserId,
                            Name = user.Name,
                            Enabled = user.Enabled,
                            Schedule = ToPersistedSchedule(user.AccessSchedule)
                        });
                    }
                }

                PersistentTextFile.Write(GetPersistentStatePath(), Newtonsoft.Json.JsonConvert.SerializeObject(state, Formatting.Indented));
                _persistentState = state;
                _persistentStateHealthy = true;

                LogDebug($"[PERSIST][SAVE][OK] Reason=[{reason}], Users=[{state.Users.Count}], AutoLock=[{state.AutoLockEnabled}], Delay=[{state.AutoLockDelay}]");
                return true;
            }
            catch (Exception ex)
            {
                LogDebug($"[ERROR][PERSIST][SAVE] Reason=[{reason}], DriverId=[{DriverId}], ControllerId=[{ControllerId}], Error=[{ex.Message}]");
                return false;
            }
        }

        /// <summary>
        /// A null schedule stays null, and each missing nested part becomes null fields. ActiveDays
        /// is copied with ToList, so later edits to the live schedule's days do not alter the
        /// snapshot.
        /// </summary>
        private static PersistedSchedule ToPersistedSchedule(EntryUserManagementSchedule schedule)
        {
            if (schedule == null)
            {
                return null;
            }

            return new PersistedSchedule
            {
                AccessType = schedule.AccessType,
                ActiveDays = schedule.WeeklyAccessSchedule?.ActiveDays?.ToList(),
                WeeklyStartTimeInMinutes = schedule.WeeklyAccessSchedule?.StartTimeInMinutes,
                WeeklyStopTimeInMinutes = schedule.WeeklyAccessSchedule?.StopTimeInMinutes,
                IntervalStartTime = schedule.TimeInterval?.StartTime,
                IntervalStopTime = schedule.TimeInterval?.StopTime
            };
        }

        /// <summary>
        /// Reverses ToPersistedSchedule. The weekly part is rebuilt only when the days and both
        /// minute bounds are present; otherwise it stays null, and IsWeeklyAccessActive treats that
        /// as inactive. The interval is rebuilt when at least one of its strings is non-blank, so
        /// one side may be null, and IsTimeIntervalActive then fails to parse that side and denies.
        /// </summary>
        private static EntryUserManagementSchedule FromPersistedSchedule(PersistedSchedule schedule)
        {
            if (schedule == null)
            {
                return null;
            }

            EntryUserManagementWeeklyAccessTime weekly = null;
            if (schedule.ActiveDays != null &&
                schedule.WeeklyStartTimeInMinutes.HasValue &&
                schedule.WeeklyStopTimeInMinutes.HasValue)
            {
                weekly = new EntryUserManagementWeeklyAccessTime(
                    schedule.ActiveDays,
                    schedule.WeeklyStartTimeInMinutes.Value,
                    schedule.WeeklyStopTimeInMinutes.Value);
            }

            EntryUserManagementTimeInterval interval = null;
            if (!string.IsNullOrWhiteSpace(schedule.IntervalStartTime) ||
                !string.IsNullOrWhiteSpace(schedule.IntervalStopTime))
            {
                interval = new EntryUserManagementTimeInterval(
                    schedule.IntervalStartTime,
                    schedule.IntervalStopTime);
            }

            return new EntryUserManagementSchedule(
                schedule.AccessType,
                weekly,
                interval);
        }
        #endregion

        #region Entry User Management Service

        /// <summary>
        /// Publishes the fixed PIN range, the user limit and the schedule types, then the full user
        /// list that LoadPersistentState has just rebuilt.
        /// </summary>
        private void InitializeUserManagementCapability()
        {
            TriggerEntryUserManagementPinRangeChangedEvent();
            TriggerEntryUserManagementMaxNumberOfUsersChangedEvent();
            TriggerEntryUserManagementSupportedScheduleAccessTypesChangedEvent();
            TriggerEntryUserManagementUsersChangedEvent();
        }

        #region Configuration Entity

        [EntityProperty( Id = "entryUserManagement:pinRange")]
        public DriverEntityValueRange EntryUserManagementPinRange => _pinRange;

        /// <summary>
        /// A fixed limit of 50, checked only in EntryUserManagementAddUser. Users loaded from the
        /// file are not counted against it at load time.
        /// </summary>
        [EntityProperty( Id = "entryUserManagement:maxNumberOfUsers")]
        public long EntryUserManagementMaxNumberOfUsers => 50;

        /// <summary>
        /// Returns the dictionary's own value collection rather than a copy. Its enumeration order
        /// is the dictionary order that the insert, update and delete indexes are computed from.
        /// </summary>
        [EntityProperty( Id = "entryUserManagement:users")]
        public ICollection<EntryUserManagementUser> EntryUserManagementUsers
        {
            get
            {
                lock (_userLock)
                {
                    return _users.Values;
                }
            }
        }

        // Private type range
        readonly DriverEntityValueRange _pinRange = new DriverEntityValueRange(4, 10, 1);

        #endregion

        #region User Management Entity

        /// <summary>
        /// Builds a new array on each read from _accessScheduleTypes, which lists four access
        /// types.
        /// </summary>
        [EntityProperty( Id = "entryUserManagement:supportedScheduleAccessTypes")]
        public ICollection<EntryUserManagementAccessType> EntryUserManagementSupportedScheduleAccessTypes => _accessScheduleTypes.ToArray();

        #endregion

        #region Smart Access Gate

        /// <summary>
        /// Smart Access is a software gate in front of the existing Home-Bridge Door Lock.
        /// It only decides whether an API Unlock request is allowed to reach Home-Bridge.
        ///
        /// Current policy:
        /// - If Smart Access persistent state is unhealthy, fail closed.
        /// - If no Smart Access users exist, allow Unlock so the lock is not bricked.
        /// - If at least one Smart Access user exists, require at least one enabled user
        ///   whose schedule is active now.
        /// </summary>
        private bool IsUnlockAllowedBySmartAccess(out string reason)
        {
            reason = "Allowed";

            if (_persistentStateLoaded && !_persistentStateHealthy)
            {
                reason = "Smart Access persistent state is unavailable. Failing closed.";
                return false;
            }

            // Users are copied under the lock so that the schedule checks and logging run without
            // holding it.
            List<EntryUserManagementUser> usersSnapshot;
            lock (_userLock)
            {
                usersSnapshot = _users.Values.ToList();
            }

            if (usersSnapshot.Count == 0)
            {
                reason = "No Smart Access users configured. Allowing unlock.";
                return true;
            }

            // Both clocks are read once so that every user is judged against the same instant: UTC
            // for Temporary intervals and local time for weekly windows.
            DateTime nowUtc = DateTime.UtcNow;
            DateTime nowLocal = DateTime.Now;

            // The first enabled user whose schedule is active wins, and later users are neither
            // checked nor logged. For example, with a disabled user and a Weekly user for Monday
            // from 360 to 1080 minutes, a check on Monday at 10:30 (630 minutes) allows the unlock
            // through the second user.
            foreach (var user in usersSnapshot)
            {
                if (user == null)
                {
                    continue;
                }

                // Null Enabled is treated as enabled. Only an explicit false disables the User.
                if (user.Enabled.HasValue && user.Enabled.Value == false)
                {
                    continue;
                }

                string scheduleReason;
                bool scheduleActive = IsScheduleActiveNow(user.AccessSchedule, nowUtc, nowLocal, out scheduleReason);

                LogDebug(
                    $"[ACCESS][CHECK] User=[{user.Name}], UserId=[{user.UserId}], " +
                    $"Enabled=[{user.Enabled}], Active=[{scheduleActive}], Schedule=[{scheduleReason}]");

                if (scheduleActive)
                {
                    reason = $"Allowed by user=[{user.Name}], userId=[{user.UserId}], schedule=[{scheduleReason}]";
                    return true;
                }
            }

            reason = "No enabled Smart Access user has valid access at this time.";
            return false;
        }

        /// <summary>
        /// Sends each access type to its checker: Temporary uses the UTC instant, and Weekly uses
        /// the local one. WeeklyWithDuration evaluates both parts even when the first fails, so its
        /// reason records both results.
        /// </summary>
        private bool IsScheduleActiveNow(
            EntryUserManagementSchedule schedule,
            DateTime nowUtc,
            DateTime nowLocal,
            out string reason)
        {
            reason = "No schedule";

            if (schedule == null)
            {
                // An enabled user with no explicit schedule is treated as Always.
                // Explicit Never still blocks through the AccessType switch below.
                reason = "No schedule treated as Always";
                return true;
            }

            switch (schedule.AccessType)
            {
                case EntryUserManagementAccessType.Always:
                    reason = "Always";
                    return true;

                case EntryUserManagementAccessType.Temporary:
                    return IsTimeIntervalActive(schedule.TimeInterval, nowUtc, out reason);

                case EntryUserManagementAccessType.Weekly:
                    return IsWeeklyAccessActive(schedule.WeeklyAccessSchedule, nowLocal, out reason);

                // Both parts must hold. A weekday 06:00 to 18:00 window inside a ten-day interval
                // allows a Tuesday at 09:00 on day three, but not a Saturday and not any day after
                // the interval ends.
                case EntryUserManagementAccessType.WeeklyWithDuration:
                    bool tempActive = IsTimeIntervalActive(schedule.TimeInterval, nowUtc, out string tempReason);
                    bool weeklyActive = IsWeeklyAccessActive(schedule.WeeklyAccessSchedule, nowLocal, out string weeklyReason);

                    reason = $"WeeklyWithDuration interval=[{tempReason}], weekly=[{weeklyReason}]";
                    return tempActive && weeklyActive;

                // Any other access type denies.
                default:
                    reason = $"Unsupported access type: {schedule.AccessType}";
                    return false;
            }
        }

        /// <summary>
        /// A missing interval or a bound that cannot be parsed denies access. DateTime.TryParse
        /// uses the current culture: a string ending in Z is read as UTC and returned in local
        /// time, and a string without an offset is taken as local. ToUniversalTime brings both back
        /// to UTC before the comparison. Both ends are inclusive, so a time equal to the stop
        /// instant still counts.
        /// </summary>
        private bool IsTimeIntervalActive(
            EntryUserManagementTimeInterval interval,
            DateTime nowUtc,
            out string reason)
        {
            reason = "No time interval";

            if (interval == null)
            {
                return false;
            }

            if (!DateTime.TryParse(interval.StartTime, out DateTime startUtc))
            {
                reason = $"Invalid start time: {interval.StartTime}";
                return false;
            }

            if (!DateTime.TryParse(interval.StopTime, out DateTime stopUtc))
            {
                reason = $"Invalid stop time: {interval.StopTime}";
                return false;
            }

            startUtc = startUtc.ToUniversalTime();
            stopUtc = stopUtc.ToUniversalTime();

            bool active = nowUtc >= startUtc && nowUtc <= stopUtc;
            reason = $"Temporary nowUtc=[{nowUtc:yyyy-MM-ddTHH:mm:ssZ}], " +
                     $"startUtc=[{startUtc:yyyy-MM-ddTHH:mm:ssZ}], " +
                     $"stopUtc=[{stopUtc:yyyy-MM-ddTHH:mm:ssZ}], " +
                     $"active=[{active}]";

            return active;
        }

        /// <summary>
        /// Compares the weekday by its enum name, ignoring case, and the time as minutes since
        /// local midnight, inclusive at both ends. For example, 18:00 is 1080 and passes a 360 to
        /// 1080 window, while 18:01 is 1081 and fails. A window whose start is after its stop, such
        /// as 1320 to 360, matches no minute. A null weekly schedule or a null day list denies.
        /// </summary>
        private bool IsWeeklyAccessActive(
            EntryUserManagementWeeklyAccessTime weekly,
            DateTime nowLocal,
            out string reason)
        {
            reason = "No weekly schedule";

            if (weekly == null)
            {
                return false;
            }

            string today = nowLocal.DayOfWeek.ToString();
            bool dayAllowed = weekly.ActiveDays != null &&
                              weekly.ActiveDays.Any(d => string.Equals(d.ToString(), today, StringComparison.OrdinalIgnoreCase));

            long nowMinutes = nowLocal.Hour * 60 + nowLocal.Minute;
            bool timeAllowed = nowMinutes >= weekly.StartTimeInMinutes &&
                               nowMinutes <= weekly.StopTimeInMinutes;

            bool active = dayAllowed && timeAllowed;

            reason = $"Weekly day=[{today}], " +
                     $"nowMinutes=[{nowMinutes}], " +
                     $"start=[{weekly.StartTimeInMinutes}], " +
                     $"stop=[{weekly.StopTimeInMinutes}], " +
                     $"dayAllowed=[{dayAllowed}], " +
                     $"timeAllowed=[{timeAllowed}], " +
                     $"active=[{active}]";

            return active;
        }

        #endregion

        #region User Management Commands

        /// <summary>
        /// The limit check, id creation and insert run under one lock, so each check sees every
        /// earlier insert. The name and the enabled flag are stored as given, nulls included. An
        /// insertion event is sent only after the save succeeds.
        /// </summary>
        [EntityCommand( Id = "entryUserManagement:addUser")]
        // Manual CTP users are stored locally and exposed to the Crestron IoT/Home UI.
        public EntryUserManagementAddUserResult EntryUserManagementAddUser(
            [Parameter(OptionalFeature = true)] string name,
            [Parameter( RangeProperty = "entryUserManagement:pinRange")] string pin,
            [Parameter(OptionalFeature = true, OptionalParameter = true)] EntryUserManagementSchedule schedule,
            [Parameter(OptionalFeature = true)] bool? enabled)
        {
            int index;
            EntryUserManagementUser createdUser;

            lock (_userLock)
            {
                // Counts every stored user, disabled ones included; with 50 stored, the call
                // returns MaxUserLimitReached without an id.
                if (_users.Count >= EntryUserManagementMaxNumberOfUsers)
                {
                    return new EntryUserManagementAddUserResult(null, EntryUserManagementErrorCode.MaxUserLimitReached);
                }

                var id = GetNextUserId();

                var user = new EntryUserManagementUser(id, name, enabled, schedule);
                // A null or blank PIN is not assigned, so Pin keeps whatever the constructor gave
                // it.
                if (!string.IsNullOrWhiteSpace(pin))
                {
                    user.Pin = pin;
                }

                _users.Add(id, user);

                // The user's position in the dictionary's value order becomes the list index sent
                // to clients. It has to match the order that EntryUserManagementUsers returns.
                index = _users.Values.ToList().IndexOf(user);
                createdUser = user;
            }

            // Saved outside the user lock. On failure the user is removed by id and Other is
            // returned, with no event sent.
            if (!TrySavePersistentState("addUser"))
            {
                lock (_userLock)
                {
                    _users.Remove(createdUser.UserId);
                }

                return new EntryUserManagementAddUserResult(null, EntryUserManagementErrorCode.Other);
            }

            TriggerEntryUserManagementAddUserChangedEvent(index, createdUser);
            return new EntryUserManagementAddUserResult(createdUser.UserId, EntryUserManagementErrorCode.None);
        }

        /// <summary>
        /// The index is taken from key order before removal, which is the same order clients see
        /// through EntryUserManagementUsers. A failed save puts the user back under the same id and
        /// returns Other without an event. A null userId makes the dictionary lookup throw
        /// ArgumentNullException, which this method does not catch.
        /// </summary>
        [EntityCommand( Id = "entryUserManagement:removeUser")]
        public EntryUserManagementErrorCode EntryUserManagementRemoveUser(string userId)
        {
            int index;
            EntryUserManagementUser removedUser;

            lock (_userLock)
            {
                if (!_users.TryGetValue(userId, out removedUser))
                {
                    return EntryUserManagementErrorCode.UserNotFound;
                }

                index = _users.Keys.ToList().IndexOf(userId);
                _users.Remove(userId);
            }

            if (!TrySavePersistentState("removeUser"))
            {
                lock (_userLock)
                {
                    _users[userId] = removedUser;
                }

                return EntryUserManagementErrorCode.Other;
            }

            TriggerEntryUserManagementDeleteUsersChangedEvent(index);
            return EntryUserManagementErrorCode.None;
        }

        /// <summary>
        /// Edits the stored user object in place under the lock after recording its old values,
        /// which the rollback writes back if the save fails. A null or empty name or pin leaves the
        /// old value. A null schedule keeps the existing one, so this command cannot clear a
        /// schedule. The enabled flag is applied only when supplied.
        /// </summary>
        [EntityCommand( Id = "entryUserManagement:modifyUser")]
        public EntryUserManagementErrorCode EntryUserManagementModifyUser(
            string userId,
            [Parameter(OptionalFeature = true, OptionalParameter = true)] string name,
            [Parameter( RangeProperty = "entryUserManagement:pinRange", OptionalParameter = true)] string pin,
            [Parameter(OptionalFeature = true, OptionalParameter = true)] EntryUserManagementSchedule schedule,
            [Parameter(OptionalFeature = true, OptionalParameter = true)] bool? enabled)
        {
            EntryUserManagementUser user;
            int index;
            string previousName;
            string previousPin;
            bool? previousEnabled;
            EntryUserManagementSchedule previousSchedule;

            lock (_userLock)
            {
                if (!_users.TryGetValue(userId, out user))
                {
                    return EntryUserManagementErrorCode.UserNotFound;
                }

                index = _users.Values.ToList().IndexOf(user);

                previousName = user.Name;
                previousPin = user.Pin;
                previousEnabled = user.Enabled;
                previousSchedule = user.AccessSchedule;

                if (!string.IsNullOrEmpty(name))
                {
                    user.Name = name;
                }

                if (!string.IsNullOrEmpty(pin))
                {
                    user.Pin = pin;
                }

                // The inequality check only skips a redundant assignment. The save and the update
                // event run even when nothing changed.
                if (enabled.HasValue && user.Enabled != enabled.Value)
                {
                    user.Enabled = enabled.Value;
                }

                if (schedule != null)
                {
                    user.AccessSchedule = schedule;
                }
            }

            if (!TrySavePersistentState("modifyUser"))
            {
                lock (_userLock)
                {
                    user.Name = previousName;
                    user.Pin = previousPin;
                    user.Enabled = previousEnabled;
                    user.AccessSchedule = previousSchedule;
                }

                return EntryUserManagementErrorCode.Other;
            }

            TriggerEntryUserManagementUpdateUserChangedEvent(index, user);
            return EntryUserManagementErrorCode.None;
        }

        #endregion

        #region Event Triggers

        void TriggerEntryUserManagementSupportedScheduleAccessTypesChangedEvent()
        {
            NotifyPropertyChanged("entryUserManagement:supportedScheduleAccessTypes", CreateValueForObjects((IEnumerable<EntryUserManagementAccessType>)EntryUserManagementSupportedScheduleAccessTypes));
        }

        /// <summary>
        /// Sends the whole list. The three methods below send single-item changes by index instead.
        /// </summary>
        void TriggerEntryUserManagementUsersChangedEvent()
        {
            NotifyPropertyChanged("entryUserManagement:users", CreateValueForObjects(EntryUserManagementUsers));
        }

        void TriggerEntryUserManagementAddUserChangedEvent(int index, EntryUserManagementUser user)
        {
            NotifyPropertyChanged("entryUserManagement:users", DriverEntityValueUpdate.Create(
                DriverEntityValueUpdate.CreateListInsertion(index, CreateValueForObject(user))));
        }

        void TriggerEntryUserManagementUpdateUserChangedEvent(int index, EntryUserManagementUser user)
        {
            NotifyPropertyChanged("entryUserManagement:users", DriverEntityValueUpdate.Create(
                DriverEntityValueUpdate.Create(index, CreateValueForObject(user))));
        }

        /// <summary>
        /// Only the index is sent, so it has to be the position the user held before removal.
        /// </summary>
        void TriggerEntryUserManagementDeleteUsersChangedEvent(int index)
        {
            NotifyPropertyChanged("entryUserManagement:users", DriverEntityValueUpdate.Create(
                DriverEntityValueUpdate.CreateDeletion(index)));
        }

        void TriggerEntryUserManagementMaxNumberOfUsersChangedEvent()
        {
            NotifyPropertyChanged("entryUserManagement:maxNumberOfUsers", new DriverEntityValue(EntryUserManagementMaxNumberOfUsers));
        }

        void TriggerEntryUserManagementPinRangeChangedEvent()
        {
            NotifyPropertyChanged("entryUserManagement:pinRange", new DriverEntityValue(EntryUserManagementPinRange));
        }

        #endregion

        #region EntryUserManagement Helpers

        // Storage for users
        private readonly Dictionary<string, EntryUserManagementUser> _users = new Dictionary<string, EntryUserManagementUser>();

        // Lock object for thread safety
        private readonly object _userLock = new object();

        // Define all supported access schedule types
        private readonly List<EntryUserManagementAccessType> _accessScheduleTypes = new List<EntryUserManagementAccessType>
        {
            EntryUserManagementAccessType.Always,
            EntryUserManagementAccessType.Weekly,
            EntryUserManagementAccessType.WeeklyWithDuration,
            EntryUserManagementAccessType.Temporary
        };

        /// <summary>
        /// Replaces all users with five samples: one disabled user, one with Always access, one
        /// Temporary for 20 days from local midnight, one Weekly on Monday, Wednesday and Friday
        /// from 360 to 1080 minutes (06:00 to 18:00), and one WeeklyWithDuration on weekdays over
        /// 10 days. Nothing is saved and no event is sent.
        /// </summary>
        private void AddAllUsers()
        {
            lock (_userLock)
            {
                _users.Clear();

                var id = GetNextUserId();
                var disabledUser = new EntryUserManagementUser(id, $"User #{id}", false);
                _users.Add(id, disabledUser);

                id = GetNextUserId();
                var alwaysAccessSchedule = new EntryUserManagementSchedule (accessType: EntryUserManagementAccessType.Always);
                var alwaysAccessUser = new EntryUserManagementUser(id, $"User #{id}", true, alwaysAccessSchedule);
                _users.Add(id, alwaysAccessUser);

                id = GetNextUserId();
                // Local midnight is converted to UTC and formatted with a literal trailing Z,
                // which IsTimeIntervalActive parses back to the same instant.
                var scheduleStart = DateTime.Today.ToUniversalTime().ToString("yyyy-MM-ddTHH:mmZ");
                var scheduleEnd = DateTime.Today.AddDays(20).ToUniversalTime().ToString("yyyy-MM-ddTHH:mmZ");
                var scheduleCustom = new EntryUserManagementSchedule(accessType: EntryUserManagementAccessType.Temporary, timeInterval: new EntryUserManagementTimeInterval(scheduleStart, scheduleEnd));
                var scheduleUser = new EntryUserManagementUser(id, $"User #{id}", true, scheduleCustom);
                _users.Add(id, scheduleUser);

                var weekDays = new List<DayOfWeek>() { DayOfWeek.Monday, DayOfWeek.Wednesday, DayOfWeek.Friday };
                id = GetNextUserId();
                var weeklySchedule = new EntryUserManagementSchedule (accessType: EntryUserManagementAccessType.Weekly, weeklyAccessSchedule: new EntryUserManagementWeeklyAccessTime(weekDays, 6 * 60, 18 * 60));
                var weeklyUser = new EntryUserManagementUser(id, $"User #{id}", true, weeklySchedule);
                _users.Add(id, weeklyUser);

                var businessDays = new List<DayOfWeek>() { DayOfWeek.Monday, DayOfWeek.Tuesday, DayOfWeek.Wednesday, DayOfWeek.Thursday, DayOfWeek.Friday };
                id = GetNextUserId();
                var scheduleStart2 = DateTime.Today.ToUniversalTime().ToString("yyyy-MM-ddTHH:mmZ");
                var scheduleEnd2 = DateTime.Today.AddDays(10).ToUniversalTime().ToString("yyyy-MM-ddTHH:mmZ");
                var scheduleCustom2 = new EntryUserManagementSchedule (
                    accessType: EntryUserManagementAccessType.WeeklyWithDuration,
                    weeklyAccessSchedule: new EntryUserManagementWeeklyAccessTime(businessDays, 6 * 60, 18 * 60),
                    timeInterval: new EntryUserManagementTimeInterval(scheduleStart2, scheduleEnd2)
                );
                var scheduleUser2 = new EntryUserManagementUser(id, $"User #{id}", true, scheduleCustom2);
                _users.Add(id, scheduleUser2);
            }
        }

        /// <summary>
        /// Gets the next available user ID
        /// </summary>
        private string GetNextUserId()
        {
            // Random GUIDs are unique in practice across restarts and carry no order; list
            // positions come from dictionary order instead.
            return Guid.NewGuid().ToString();
        }

        #endregion

        #endregion

        #region Battery Information Service

        /// <summary>
        /// Publishes fixed battery values. The properties have public setters, but this class sets
        /// them and sends their events only here.
        /// </summary>
        private void InitializeBatteryCapability()
        {
            BatteryInformationLevel = 70;
            TriggerBatteryInformationLevelChangedEvent();

            BatteryInformationState = BatteryInformationBatteryState.Good;
            TriggerBatteryInformationStateChangedEvent();

            BatteryInformationBatterySize = BatteryInformationBatterySize.Aaa;
            TriggerBatteryInformationBatterySizeChangedEvent();

            BatteryInformationBatteryCount = 4;
            TriggerBatteryInformationBatteryCountChangedEvent();

            BatteryInformationIsCharging = true;
            TriggerBatteryInformationIsChargingChangedEvent();
        }

        #region Battery Information properties

        [EntityProperty( Id = "batteryInformation:level", Units  = "Percentage")]
        public long BatteryInformationLevel { get; set; }

        void TriggerBatteryInformationLevelChangedEvent()
        {
            NotifyPropertyChanged("batteryInformation:level", new DriverEntityValue(this.BatteryInformationLevel));
        }

        [EntityProperty( Id = "batteryInformation:state")]
        public BatteryInformationBatteryState BatteryInformationState { get; set; }

        void TriggerBatteryInformationStateChangedEvent()
        {
            NotifyPropertyChanged("batteryInformation:state", CreateValueForObject(this.BatteryInformationState));
        }

        [EntityProperty( Id = "batteryInformation:batterySize")]
        public BatteryInformationBatterySize BatteryInformationBatterySize { get; set; }

        void TriggerBatteryInformationBatterySizeChangedEvent()
        {
            NotifyPropertyChanged("batteryInformation:batterySize", CreateValueForObject(this.BatteryInformationBatterySize));
        }

        [EntityProperty( Id = "batteryInformation:batteryCount")]
        public long BatteryInformationBatteryCount { get; set; }

        void TriggerBatteryInformationBatteryCountChangedEvent()
        {
            NotifyPropertyChanged("batteryInformation:batteryCount", new DriverEntityValue(this.BatteryInformationBatteryCount));
        }

        [EntityProperty( Id = "batteryInformation:isCharging")]
        public bool BatteryInformationIsCharging { get; set; }

        void TriggerBatteryInformationIsChargingChangedEvent()
        {
            NotifyPropertyChanged("batteryInformation:isCharging", new DriverEntityValue(this.BatteryInformationIsCharging));
        }

        #endregion
        #endregion

        /// <summary>
        /// _initialized is set first. LoadPersistentState must run before InitializeLockCapability,
        /// which reads the loaded settings, and before InitializeUserManagementCapability, which
        /// publishes the rebuilt user list. Ready is published last.
        /// </summary>
        private void InitializeEntity()
        {
            _initialized = true;
            OnlineIndicatorIsOnline = true;
            TriggerOnlineIndicatorIsOnlineChangedEvent();

            // An existing collection is cleared and reused; otherwise an empty list is created.
            // Either way, the first error-codes event carries an empty list.
            if (ErrorIndicatorErrorCodes != null) ErrorIndicatorErrorCodes.Clear();
            else ErrorIndicatorErrorCodes = new List<ErrorIndicatorDeviceErrorCode>();
            TriggerErrorIndicatorErrorCodesChangedEvent();

            LoadPersistentState();

            InitializeLockCapability();
            InitializeUserManagementCapability();
            InitializeBatteryCapability();
            InitializeReadyCapability();
        }

        /// <summary>
        /// Update lock state from upstream data
        /// </summary>
        public void DoorLockState(string controllerId, bool state)
        {
            // Looks up the registered entity by controllerId, which need not be this instance;
            // true means locked. A report that matches the current final or transitional state is
            // ignored. Otherwise the entity enters the transitional state, and the state timer
            // finishes it 2000 ms later without any command being sent. For example, true while
            // Unlocked gives Locking now and Locked two seconds later, which also cancels a
            // pending relock.
            var device = GetDevice(controllerId);
            if (device == null)
            {
                return;
            }

            if (state && device.State != LockState.Locked && device.State != LockState.Locking)
            {
                device.State = LockState.Locking;
                device.TriggerLockStateChangedEvent();
                device._lockStateTimer?.Change(StateTransitionTimeInMilliSec, Timeout.Infinite);
            }
            else if (!state && device.State != LockState.Unlocked && device.State != LockState.Unlocking)
            {
                device.State = LockState.Unlocking;
                device.TriggerLockStateChangedEvent();
                device._lockStateTimer?.Change(StateTransitionTimeInMilliSec, Timeout.Infinite);
            }
        }
    }
}
