/*
 * Bridges an on/off light between the backend attribute feed and its platform entity. LightOnOff
 * creates an EntityLightOnOff for the device id and publishes it to the platform as a Light. It
 * applies name, room and online attributes itself, in the same way as the dimmer driver. The only
 * light attribute it accepts is the on/off value of cluster 0x0006, which it hands to the entity
 * in two calls, recording first and applying second.
 */
using System;
using System.Collections.Generic;
using Crestron.DeviceDrivers.SDK.EntityModel;
using Crestron.DeviceDrivers.SDK.EntityModel.Attributes;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK.Model;
using System.Collections.Concurrent;

namespace VELLERA
{
    // [SECTION] Driver Class
    public class LightOnOff : DeviceBase, IDevice
    {
        /// <summary>
        /// Platform used to publish the entity and to apply renames and room moves.
        /// </summary>
        private readonly Platform _platform;
        private readonly EntityLightOnOff _entity;
        private readonly string DriverID;

        // Use centralized logger

        private static void LogDebug(string message)
        {
            // Entries from this driver carry the LightOnOff category.
            MyLogger.LogDebug("LightOnOff", message);
        }
        // [HANDLES] KNOWN DEVICE CONSTRUCTORS
        public LightOnOff(
            string deviceSubType, string id, string name, int roomId, bool online,
            string backendType, bool bridgeToMatter, bool unableToLoad, List<DeviceAttribute> attributes, Platform platform)
            : base(deviceSubType, id, name, roomId, online, backendType, bridgeToMatter, unableToLoad, platform.GetDriverId())

        {
            _platform = platform;
            DriverID = _platform.GetDriverId();
            Attributes = attributes;
            // Entity for this device id; later calls pass the device id back to it together with
            // the value.
            _entity = new EntityLightOnOff(id, DriverID);
            // Published under the Light category, like the dimmer.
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
            // The shared base routine receives the update, the driver id and both handlers, and
            // chooses which handler runs.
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

            switch (attributeId)
            {
                // Acknowledged with a notice and otherwise ignored.
                case 0xF008: // 61448
                    LogDebug("[NOTICE] " + DriverID + " Skipped for General|" + AttributeClusterMapping.GetAttributeName(attributeId));
                    break;

                case 0xF001: // 61441
                    // Values that are not strings become null here, so only real, non-blank text
                    // renames the device.
                    var newName = newValue as string;
                    if (!string.IsNullOrWhiteSpace(newName))
                    {
                        LogDebug("[RENAME][" + Name + "] Calling Platform for newName : " + newName);
                        Name = newName;
                        _platform.ChangeName(deviceId, Name, BackendType, RoomId);
                    }
                    else
                    {
                        LogDebug($"[ERROR] Invalid Name value for device {deviceId}. Received: {newValue}");
                    }
                    break;

                case 0xF002: // 61442
                    // An int, or text that parses as one such as "12", is accepted; null or
                    // non-numeric input is logged and the room stays unchanged.
                    if (newValue is int newRoomId || int.TryParse(newValue?.ToString(), out newRoomId))
                    {
                        RoomId = newRoomId;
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
                    // Accepts a bool or text such as "true" or "FALSE"; the result goes to the
                    // entity and to Settings.
                    if (newValue is bool newState || bool.TryParse(newValue?.ToString(), out newState))
                    {
                        LogDebug($"[{(newState ? "ONLINE" : "OFFLINE")}][{Name}]");
                        Online = newState;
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
        // [HANDLES] Device OnOff cluster messages
        private void HandleDeviceCluster(string deviceId, int clusterId, int attributeId, object newValue)
        {
            switch (clusterId)
            {
                case 0x0006: // [Cluster] LightOnOff
                    switch (attributeId)
                    {
                        case 0x3F00: // [Attribute] on
                            // Numeric 1 or 0 turn into text that bool.TryParse rejects, so they
                            // are dropped without a log entry.
                            if (newValue != null && bool.TryParse(newValue.ToString(), out bool isOn))
                            {
                                LogDebug($"[SUCCESS][{Name}] OnOff value received = {isOn}");
                                // Records the reported state on the entity first, then passes the
                                // same value to IsOnEvent.
                                _entity.SetIncomingOnState(deviceId, isOn);
                                _entity.IsOnEvent(deviceId, isOn);
                            }
                            break;

                        default:
                            LogDebug("[ERROR] " + DriverID + " Unsupported |" + Name + "| " + AttributeClusterMapping.GetClusterName(clusterId) + "|" + AttributeClusterMapping.GetAttributeName(attributeId));
                            break;
                    }
                    break;

                default:
                    // Any other cluster, level control included, is only logged for this on/off
                    // light.
                    LogDebug("[ERROR] " + DriverID + " Unsupported |" + Name + "| " + AttributeClusterMapping.GetClusterName(clusterId) + "|" + AttributeClusterMapping.GetAttributeName(attributeId));
                    break;
            }
        }
    }
}
