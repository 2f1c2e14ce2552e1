/*
 * Models a garage door for the Crestron entity model as an optimistic state machine over
 * EntryState. The open, close and toggle commands set Opening or Closing at once and send the
 * request through DeviceTransport.HandleCommand (false to open, true to close). They then start a
 * one-shot timer; when it fires, the transitional state becomes Open or Closed and the error is
 * cleared. Device reports arrive through GarageDoorState, which starts the same transition without
 * sending a command, and ChangeStatus drives the online indicator. Every instance registers itself
 * in a static dictionary keyed by controller id, and both of those methods act on the registered
 * instance for the id they are given.
 */
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK.EntityModel.Attributes;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Timer = System.Threading.Timer;
using static VELLERA.Entry;

namespace VELLERA
{
    public class EntityGarageDoor : Crestron.DeviceDrivers.SDK.EntityModel.ReflectedAttributeDriverEntity
    {
        #region Properties

        /// <summary>
        /// Registry shared by all instances and keyed by controller id. It holds at most one entity
        /// per id, because RegisterDevice replaces and disposes any earlier one.
        /// </summary>
        private static readonly ConcurrentDictionary<string, EntityGarageDoor> Devices = new();

        private string DriverId { get; set; } = string.Empty;
        /// <summary>
        /// Delay in milliseconds before a transition completes. Each Change call restarts the
        /// countdown, so a second command within the window pushes completion back by a full
        /// interval.
        /// </summary>
        private const int StateChangeInterval = 5002;
        private readonly Timer _garageDoorStateChangeTimer;
        private readonly Action<string, bool> _setEntityState;


        private static void LogDebug(string message) => MyLogger.LogDebug("E.GarageDoor", message);

        /// <summary>
        /// Disposes the previous entity for the same id before overwriting it, which stops that
        /// instance's timer.
        /// </summary>
        public static void RegisterDevice(string deviceId, EntityGarageDoor device)
        {
            if (Devices.TryGetValue(deviceId, out var existing))
            {
                existing.Dispose();
            }

            Devices[deviceId] = device;
        }

        public static EntityGarageDoor? GetDevice(string deviceId)
        {
            return Devices.TryGetValue(deviceId, out var device) ? device : null;
        }

        public static bool RemoveDevice(string deviceId)
        {
            return Devices.TryRemove(deviceId, out _);
        }

        public static IReadOnlyCollection<EntityGarageDoor> GetAllDevices()
        {
            // ToList takes a snapshot, so later registrations or removals do not alter the
            // returned collection.
            return Devices.Values.ToList().AsReadOnly();
        }

        /// <summary>
        /// Disposes the timer first so no further completion is scheduled. It then passes the
        /// registry and this instance to RuntimeDeviceRegistry.RemoveIfOwned.
        /// </summary>
        public override void Dispose()
        {
            _garageDoorStateChangeTimer?.Dispose();
            RuntimeDeviceRegistry.RemoveIfOwned(Devices, ControllerId, this);
            LogDebug("[DISPOSED] EntityGarageDoor for " + ControllerId);
            base.Dispose();
        }

        [EntityProperty(Id = "onlineIndicator:isOnline")]
        public bool OnlineIndicatorIsOnline { get; set; } = false;

        private void TriggerOnlineIndicatorIsOnlineChangedEvent() => NotifyPropertyChanged("onlineIndicator:isOnline", new DriverEntityValue(OnlineIndicatorIsOnline));

        /// <summary>
        /// Looks the target up by controllerId in the registry rather than using this instance; an
        /// unknown id is ignored.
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

        #endregion Properties

        #region Constructor

        public EntityGarageDoor(string controllerId, Action<string, bool> setState, string driverId)
        : base(controllerId)
        {
            try
            {
                DriverId = driverId;
                _setEntityState = setState;
                // Created with infinite due time and period, so it stays idle until a command or
                // device report calls Change. After that it fires once per Change.
                _garageDoorStateChangeTimer = new Timer(state => OnStateChangeTriggered(state), null, Timeout.Infinite, Timeout.Infinite);

                // Publishes the default false online state. The door then starts as Closed with no
                // error, so the first open command is accepted.
                TriggerOnlineIndicatorIsOnlineChangedEvent();

                RegisterDevice(controllerId, this);

                State = EntryState.Closed;
                TriggerEntryStateChangedEvent();

                Error = null;
                TriggerEntryErrorChangedEvent();
            }
            catch (Exception ex)
            {
                LogDebug($"[ERROR] {DriverId} EntityGarageDoor in constructor: {ex.Message}");
                // Rethrows after logging so a half-built entity never reaches GarageDoor.
                throw;
            }
        }

        #endregion Constructor

        #region Command

        [EntityCommand(Id = "entry:open", FriendlyName = "Open")]
        [EntityCommandMetadata(Programmable = true)]
        public void EntryOpen()
        {
            // Acts only from Closing or Closed. While the door is Opening or Open, a repeated open
            // is ignored and the timer is not restarted.
            if (State == EntryState.Closing || State == EntryState.Closed)
            {
                State = EntryState.Opening;
                TriggerEntryStateChangedEvent();

                _garageDoorStateChangeTimer.Change(StateChangeInterval, Timeout.Infinite);
                DeviceTransport.HandleCommand(DriverId, ControllerId, (int)Definitions.ClusterId.DoorLock, (int)Definitions.AttributeId.GarageDoorLockState, false); // Open Garage
                LogDebug("[UPDATE] Opening Garage Door");
            }
        }

        [EntityCommand(Id = "entry:close", FriendlyName = "Close")]
        [EntityCommandMetadata(Programmable = true)]
        public void EntryClose()
        {
            // Acts from any state other than Closing or Closed, including a null State. For
            // example, from Opening it reverses to Closing and restarts the countdown.
            if (State != EntryState.Closing && State != EntryState.Closed)
            {
                State = EntryState.Closing;
                TriggerEntryStateChangedEvent();

                _garageDoorStateChangeTimer.Change(StateChangeInterval, Timeout.Infinite);
                DeviceTransport.HandleCommand(DriverId, ControllerId, (int)Definitions.ClusterId.DoorLock, (int)Definitions.AttributeId.GarageDoorLockState, true); // Close Garage
                LogDebug("[UPDATE] Closing Garage Door");
            }
        }

        [EntityCommand(Id = "entry:toggle", FriendlyName = "Toggle")]
        [EntityCommandMetadata(Programmable = true)]
        public void EntryToggle()
        {
            // Picks the opposite of the current or pending motion. When State is null, neither
            // branch runs and nothing is sent.
            if (State == EntryState.Opening || State == EntryState.Open)
            {
                State = EntryState.Closing;
                TriggerEntryStateChangedEvent();


                _garageDoorStateChangeTimer.Change(StateChangeInterval, Timeout.Infinite);
                DeviceTransport.HandleCommand(DriverId, ControllerId, (int)Definitions.ClusterId.DoorLock, (int)Definitions.AttributeId.GarageDoorLockState, true); // Close Garage
                LogDebug("[UPDATE] Closing Garage Door");
            }
            else if (State == EntryState.Closing || State == EntryState.Closed)
            {
                State = EntryState.Opening;
                TriggerEntryStateChangedEvent();

                _garageDoorStateChangeTimer.Change(StateChangeInterval, Timeout.Infinite);
                DeviceTransport.HandleCommand(DriverId, ControllerId, (int)Definitions.ClusterId.DoorLock, (int)Definitions.AttributeId.GarageDoorLockState, false); // Open Garage
                LogDebug("[UPDATE] Opening Garage Door");
            }
        }

        #endregion Command

        #region Properties

        [EntityProperty(Id = "entry:state", FriendlyName = "State")]
        public EntryState? State { get; private set; }

        [EntityProperty(Id = "entry:error", FriendlyName = "Error")]
        public EntryError? Error { get; private set; }

        /// <summary>
        /// Applies a state reported by the device, where true means closing and false means
        /// opening, matching the values the commands send. It starts a transition only when the
        /// door is moving or resting the other way: Closed plus true is ignored, while Closed plus
        /// false gives Opening and then Open 5002 ms later. No command is sent back.
        /// </summary>
        public void GarageDoorState(string controllerId, bool state)
        {
            var device = GetDevice(controllerId);
            if (device != null)
            {
                if (state)
                {
                    if (device.State == EntryState.Opening || device.State == EntryState.Open)
                    {
                        device.State = EntryState.Closing;
                        device.TriggerEntryStateChangedEvent();
                        device._garageDoorStateChangeTimer.Change(StateChangeInterval, Timeout.Infinite);
                    }
                }
                else
                {
                    if (device.State == EntryState.Closing || device.State == EntryState.Closed)
                    {
                        device.State = EntryState.Opening;
                        device.TriggerEntryStateChangedEvent();
                        device._garageDoorStateChangeTimer.Change(StateChangeInterval, Timeout.Infinite);
                    }
                }
            }
        }

        private void TriggerEntryStateChangedEvent() => NotifyPropertyChanged("entry:state", CreateValueForObject(State));

        private void TriggerEntryErrorChangedEvent() => NotifyPropertyChanged("entry:error", CreateValueForObject(Error));

        /// <summary>
        /// Runs on a thread-pool thread when the timer fires. Only Opening and Closing are
        /// advanced; Open, Closed or null are left alone. Exceptions are caught and logged because
        /// an unhandled exception on a timer thread would end the process.
        /// </summary>
        private void OnStateChangeTriggered(object? userSpecific)
        {
            try
            {
                switch (this.State)
                {
                    case EntryState.Opening:
                        this.State = EntryState.Open;
                        this.TriggerEntryStateChangedEvent();
                        this.ClearErrorState();
                        break;

                    case EntryState.Closing:
                        this.State = EntryState.Closed;
                        this.TriggerEntryStateChangedEvent();
                        this.ClearErrorState();
                        break;
                }
            }
            catch (Exception ex)
            {
                LogDebug($"[ERROR][GARAGE][TIMER] OnStateChangeTriggered failed for {ControllerId}: {ex.Message}");
                LogDebug($"[ERROR][GARAGE][TIMER] Stack: {ex.StackTrace}");
            }
        }

        /// <summary>
        /// Called after each completed transition, so a finished move always publishes a null
        /// error.
        /// </summary>
        private void ClearErrorState()
        {
            Error = null;
            TriggerEntryErrorChangedEvent();
            LogDebug("[UPDATE] Cleared error state: No active errors.");
        }

        #endregion Properties
    }
}
