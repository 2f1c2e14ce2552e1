/*
 * Holds the on/off state of a socket tile and keeps one instance per controller id in a static
 * registry. Tile commands and device reports both go through IsOnEvent. IsOnEvent updates and
 * publishes IsOn when it changes. It sends a command to the device only if the device has not yet
 * reported this same state. SetIncomingOnState records what the device last reported, and that
 * record is what decides whether a command is needed.
 */
using Crestron.DeviceDrivers.SDK.EntityModel.Attributes;
using Crestron.DeviceDrivers.SDK.EntityModel;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using static VELLERA.AttributeClusterMapping;

namespace VELLERA
{
    public class EntitySocketOnOff : ReflectedAttributeDriverEntity
    {
        private static void LogDebug(string message)
        {
            MyLogger.LogDebug("E.SocketOnOff", message);
        }

        #region Device Registry

        /// <summary>
        /// Keyed by controller id and shared by all socket entities. Storing under an id that is
        /// already taken disposes the earlier instance first.
        /// </summary>
        private static readonly ConcurrentDictionary<string, EntitySocketOnOff> Devices = new ConcurrentDictionary<string, EntitySocketOnOff>();

        public static void RegisterDevice(string deviceId, EntitySocketOnOff device)
        {
            if (Devices.TryGetValue(deviceId, out var existingDevice))
            {
                existingDevice.Dispose(); // Dispose the existing instance
            }
            Devices[deviceId] = device;
        }

        public static EntitySocketOnOff GetDevice(string deviceId)
        {
            return Devices.TryGetValue(deviceId, out var device) ? device : null;
        }

        public static bool RemoveDevice(string deviceId)
        {
            return Devices.TryRemove(deviceId, out _);
        }

        public static IReadOnlyCollection<EntitySocketOnOff> GetAllDevices()
        {
            return Devices.Values.ToList().AsReadOnly();
        }

        public override void Dispose()
        {
            RuntimeDeviceRegistry.RemoveIfOwned(Devices, ControllerId, this);
            LogDebug($"[DISPOSED] EntitySocketOnOff for {ControllerId}");
        }

        #endregion Device Registry

        private void TriggerOnlineIndicatorIsOnlineChangedEvent()
        {
            NotifyPropertyChanged("onlineIndicator:isOnline", new Crestron.DeviceDrivers.EntityModel.Data.DriverEntityValue(this.OnlineIndicatorIsOnline));
        }

        /// <summary>
        /// Finds the instance to update by id rather than using this instance. It does nothing if
        /// the id is not registered.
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
        private string DriverId { get; set; } = string.Empty;

        #region Driver Property

        [EntityPropertyAttribute(Id = "onlineIndicator:isOnline")]
        public bool OnlineIndicatorIsOnline { get; set; } = false;

        #endregion Driver Property
        /// <summary>
        /// Registers before publishing the offline default. A failure is logged with the driver id
        /// and rethrown.
        /// </summary>
        public EntitySocketOnOff(string controllerId, string driverId) : base(controllerId)
        {
            try
            {
                DriverId = driverId;
                RegisterDevice(controllerId, this);
                TriggerOnlineIndicatorIsOnlineChangedEvent();
            }
            catch (Exception ex)
            {
                LogDebug($"[ERROR] {DriverId} EntitySocketOnOff in constructor: {ex.Message}");
                throw;
            }
        }

        #region Root Driver Entity
        /// <summary>
        /// Gets the current on/off state.
        /// </summary>
        [EntityPropertyAttribute(Id = "light:isOn")]
        public bool IsOn { get; private set; } = false;

        /// <summary>
        /// Passes its own ControllerId, so the change goes through the registry to whichever
        /// instance is currently registered under that id.
        /// </summary>
        [EntityCommandAttribute(Id = "light:on", FriendlyName = "Socket On")]
        public void LightOn()
        {
            LogDebug($"[CH] LightOn command invoked for ControllerId: {ControllerId}");
            IsOnEvent(ControllerId, true);
        }

        [EntityCommandAttribute(Id = "light:off", FriendlyName = "Socket Off")]
        public void LightOff()
        {
            LogDebug($"[CH] LightOff command invoked for ControllerId: {ControllerId}");
            IsOnEvent(ControllerId, false);
        }
        #endregion

        #region Live Tile
        /// <summary>
        /// The last state the device reported. HasIncomingIsOn stays false until the first report,
        /// so until then every request sends a command.
        /// </summary>
        public bool IncomingIsOn { get; private set; }

        public bool HasIncomingIsOn { get; private set; }

        /// <summary>
        /// Only records the report. IsOn and the tile are updated separately, by IsOnEvent.
        /// </summary>
        public void SetIncomingOnState(string controllerId, bool state)
        {
            var device = GetDevice(controllerId);
            if (device != null)
            {
                device.IncomingIsOn = state;
                device.HasIncomingIsOn = true;
            }
        }

        /// <summary>
        /// The confirmed state is not changed when a command is sent. Example: with nothing
        /// reported yet, LightOn sets IsOn true, notifies it and sends a command. Calling LightOn
        /// again before the device reports sends the command again. Once true is reported, further
        /// on requests send nothing.
        /// </summary>
        public void IsOnEvent(string controllerId, bool state)
        {
            var device = GetDevice(controllerId);

            if (device != null)
            {
                bool localStateChanged = device.IsOn != state;
                if (localStateChanged)
                {
                    LogDebug($"[UPDATE] State change detected. Previous state: {(device.IsOn ? "On" : "Off")}, New state: {(state ? "On" : "Off")}");
                    device.IsOn = state;
                    device.NotifyPropertyChanged("light:isOn", new Crestron.DeviceDrivers.EntityModel.Data.DriverEntityValue(device.IsOn));
                }

                bool commandNeeded = !device.HasIncomingIsOn || device.IncomingIsOn != state;
                if (commandNeeded)
                {
                    LogDebug($"[COMMAND][SEND] Desired=[{state}], ConfirmedKnown=[{device.HasIncomingIsOn}], Confirmed=[{device.IncomingIsOn}]");
                    DeviceTransport.HandleCommand(device.DriverId, controllerId, (int)DeviceClusters.OnOff, (int)SOnOffAttribute.OnOff, state);
                }
                else if (!localStateChanged)
                {
                    // Logged only when neither the tile state nor the device needed a change.
                    LogDebug($"[COMMAND][NOOP_CONFIRMED] Desired state [{state}] is already confirmed by WELNOLIN.");
                }
            }
            else
            {
                LogDebug($"[ERROR] Device with ID {controllerId} not found.");
            }
        }
        #endregion
    }
}
