using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;
using Crestron.DeviceDrivers.SDK.EntityModel.Attributes;


namespace VELLERA
{
    /// <summary>
    /// Entity for a switched light, tracked per controller id in a static registry. Building a
    /// second instance for the same id disposes the first.
    /// </summary>
    public class EntityLightOnOff : ReflectedAttributeDriverEntity
    {
        private static void LogDebug(string message) { MyLogger.LogDebug("E.LightOnOff", message); }

        // Save the device for further processing
        private static readonly ConcurrentDictionary<string, EntityLightOnOff> Devices = new ConcurrentDictionary<string, EntityLightOnOff>();

        // Persists a registered EntityLightOnOff instance for lookup elsewhere in the application.
        public static void RegisterDevice(string deviceId, EntityLightOnOff device)
        {
            // The previous instance for this id is disposed before its slot is overwritten, so its
            // Dispose runs while it is still the stored entry.
            if (Devices.TryGetValue(deviceId, out var existingDevice))
            {
                existingDevice.Dispose();
            }
            Devices[deviceId] = device; // Save device to dictionary
        }

        // Retrieves a previously registered EntityLightOnOff instance, or null when unavailable.
        public static EntityLightOnOff GetDevice(string deviceId)
        {
            return Devices.TryGetValue(deviceId, out var device) ? device : null;
        }

        // Removes a registered EntityLightOnOff instance and indicates whether a removal occurred.
        public static bool RemoveDevice(string deviceId)
        {
            // Remove device from dictionary
            return Devices.TryRemove(deviceId, out _);
        }

        // Returns a snapshot enumeration of all registered EntityLightOnOff instances.
        public static IReadOnlyCollection<EntityLightOnOff> GetAllDevices()
        {
            // List all devices
            return Devices.Values.ToList().AsReadOnly();
        }

        //
        // ✽ Disposes shared resources owned by the entity.
        //
        public override void Dispose()
        {
            // Reached from the host and also from RegisterDevice when a newer instance takes over
            // the same controller id.
            RuntimeDeviceRegistry.RemoveIfOwned(Devices, ControllerId, this);
            LogDebug("[DISPOSED] EntityLightOnOff for " + ControllerId);
        }

        //
        // ✽ Stores the virtual driver ID from the constructor parameter.
        //
        public EntityLightOnOff(string controllerId, string driverId) : base(controllerId)
        {
            try
            {
                DriverId = driverId;
                
                // Registering inside the constructor makes this instance reachable through
                // GetDevice before construction finishes. It also disposes any earlier instance
                // for the id.
                RegisterDevice(controllerId, this);
                // Publishes the initial offline value so the host does not wait for a first status
                // change.
                TriggerOnlineIndicatorIsOnlineChangedEvent();
            }
            catch (Exception e)
            {
                LogDebug($"[ERROR] {DriverId} EntityLightOnOff in constructor: {e.Message}");
                throw;
            }
        }

        //
        // ✽ Stores the virtual driver ID token as a string.
        //
        private string DriverId { get; set; } = string.Empty;

        [EntityProperty(Id = "onlineIndicator:isOnline")]
        public bool OnlineIndicatorIsOnline { get; set; } = false;
        private void TriggerOnlineIndicatorIsOnlineChangedEvent()
        {
            NotifyPropertyChanged("onlineIndicator:isOnline", new DriverEntityValue(OnlineIndicatorIsOnline));
        }

        //
        // ✽ Begins online status change.
        //
        public void ChangeStatus(string controllerId, Boolean Online)
        {
            // This acts on whichever instance is registered for controllerId, which need not be
            // this one. Unknown ids are ignored without logging.
            var device = GetDevice(controllerId);

            if (device != null)
            {
                device.OnlineIndicatorIsOnline = Online;
                device.TriggerOnlineIndicatorIsOnlineChangedEvent();
            }

        }

        [EntityProperty(Id = "light:isOn")]
        public bool IsOn { get; private set; }

        //
        // ✽ Turns the light on.
        //
        [EntityCommand(Id = "light:on")]
        public void LightOn()
        {
            LogDebug($"[CH] LightOn command invoked for ControllerId: {ControllerId}");
            // Goes through IsOnEvent with this entity's own id, so the change lands on the
            // registered instance for that id.
            IsOnEvent(ControllerId, true);
        }

        //
        // ✽ Turns the light off.
        //
        [EntityCommand(Id = "light:off")]
        public void LightOff()
        {
            LogDebug($"[CH] LightOff command invoked for ControllerId: {ControllerId}");
            IsOnEvent(ControllerId, false);
        }

        /// <summary>
        /// IncomingIsOn only has meaning once HasIncomingIsOn is true. Before that, its default
        /// false says nothing about the device.
        /// </summary>
        public bool IncomingIsOn { get; private set; }
        public bool HasIncomingIsOn { get; private set; }

        //
        // ✽ Stores the latest incoming normal-light state without sending an outgoing command.
        //
        public void SetIncomingOnState(string controllerId, bool state)
        {
            var device = GetDevice(controllerId);

            if (device != null)
            {
                // Stores the confirmed backend light state without sending another command.
                device.IncomingIsOn = state;
                // Nothing shown resets this flag, so after the first confirmation every later
                // request is compared with the last confirmed value.
                device.HasIncomingIsOn = true;
            }

        }

        //
        // ✽ Updates the shown state and sends the outgoing on/off command.
        public void IsOnEvent(string controllerId, bool state)
        {
            var device = GetDevice(controllerId);

            if (device != null)
            {
                // Update the Room tile only when our shadow state actually changes.
                bool visibleStateChanged = device.IsOn != state;

                // Property change is raised only on a real transition, so repeated on or off
                // requests do not re-notify the tile.
                if (visibleStateChanged)
                {
                    LogDebug($"[UPDATE] State change detected. Previous state: {(device.IsOn ? "On" : "Off")}, New state: {(state ? "On" : "Off")}");
                    // Update attributes
                    device.IsOn = state;
                    device.NotifyPropertyChanged("light:isOn", new DriverEntityValue(device.IsOn));
                }

                // Commands are only sent when WELNOLIN has not already confirmed the desired state.
                bool needsCommand = !device.HasIncomingIsOn || (device.IncomingIsOn != state);

                // Example: confirmed known and on, request on, shadow off. The tile flips to on
                // and no command is sent. With no confirmation yet, every request sends a command.
                if (needsCommand)
                {
                    // Control commands use the standard device-control Output.
                    LogDebug($"[COMMAND][SEND] Desired=[{state}], ConfirmedKnown=[{device.HasIncomingIsOn}], Confirmed=[{device.IncomingIsOn}]");
                    // The driver id comes from the registered device, but the controller id is the
                    // one passed in.
                    DeviceTransport.HandleCommand(device.DriverId, controllerId, ClusterIds.Cluster_Device_OnOff_Id, ClusterAttributeIds.Cluster_Device_OnOff_Read_On, state);
                }
                else if (!visibleStateChanged)
                {
                    // Suppresses duplicate commands when nothing changed.
                    LogDebug($"[COMMAND][NOOP_CONFIRMED] Desired state [{state}] is already confirmed by WELNOLIN.");
                }
            }
            else
            {
                LogDebug($"[ERROR] Device with ID {controllerId} not found.");
            }
        }


    }
}
