/*
 * Represents one contact sensor device and turns attribute updates from the driver into changes on
 * its paired EntitySensorContact. The constructor creates the entity, which registers itself under
 * the device id, and then adds it to the platform as a sensor. Updates go through
 * UpdateAttributeCore with two handlers: one for name, room and online attributes, and one for the
 * contact cluster, whose boolean state becomes the entity's open or close status. Tile visibility
 * requests are forwarded straight to the entity.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace VELLERA
{
    public class SensorContact : DeviceBase, IDevice
    {
        private readonly Platform _platform;
        /// <summary>
        /// Receives the online, label, visibility and contact updates for this device.
        /// </summary>
        private readonly EntitySensorContact _entity;
        /// <summary>
        /// Cached from the platform at construction and used for logs, settings and room lookups.
        /// </summary>
        private readonly string _driverId;

        private static void LogDebug(string message)
        {
            MyLogger.LogDebug(nameof(SensorContact), message);
        }

        // Constructor
        public SensorContact(string deviceSubType, string id, string name, int roomId, bool online, string backendType, bool bridgeToMatter, bool unableToLoad, List<DeviceAttribute> attributes, Platform platform)
            : base(deviceSubType, id, name, roomId, online, backendType, bridgeToMatter, unableToLoad, platform.GetDriverId())
        {
            // The entity is created before AddDevice because the platform is handed the finished
            // entity instance.
            _platform = platform;
            _driverId = _platform.GetDriverId();

            Attributes = attributes;

            // Initialize the entity ✅
            _entity = new EntitySensorContact(id, _driverId);

            // Add device to platform using the fully qualified DeviceUxCategory
            _platform.AddDevice(name, Definitions.DeviceUxCategory.Sensor, deviceSubType, backendType, roomId, _entity);
        }

        public override void InitializeAttributes()
        {
            // Add the attributes
            base.InitializeAttributes();
        }

        // Trigger tile visibility refresh when Room Visibility changes
        public override void VirtualSetTileRoomVisibility(string deviceId)
        {
            _entity.SetTileRoomVisibility(deviceId);
        }

        // Trigger tile visibility refresh when Home Visibility changes
        public override void VirtualSetTileHomeVisibility(string deviceId)
        {
            _entity.SetTileHomeVisibility(deviceId);
        }

        // Triggers General and Device Profile changing based on incoming packets from the Driver
        public override void UpdateAttribute(int clusterId, int attributeId, object newValue)
        {
            // The general handler receives (deviceId, attributeId, value), and the device handler
            // also receives the cluster id.
            UpdateAttributeCore(
                clusterId,
                attributeId,
                newValue,
                _driverId,
                HandleGeneralCluster,
                HandleDeviceCluster
            );
        }

        private void HandleGeneralCluster(string deviceId, int attributeId, object newValue)
        {
            switch (attributeId)
            {
                // Clear Attribute Value is noted in the log but changes nothing.
                case 0xF008: // Clear Attribute Value
                    LogDebug("[NOTICE] " + _driverId + " Skipped for General|" + AttributeClusterMapping.GetAttributeName(attributeId));
                    break;
                case 0xF001: // Name
                    // Null, empty or whitespace names are rejected. A valid name updates Name, the
                    // platform entry and the entity's dynamic label, in that order.
                    if (newValue is string newName && !string.IsNullOrWhiteSpace(newName))
                    {
                        LogDebug("[RENAME] HandleGeneralCluster newName Att:61441 " + newName);
                        Name = newName;
                        _platform.ChangeName(deviceId, Name, BackendType, RoomId); // Update platform-wide name
                        _entity.UpdateDeviceLabel(deviceId, Name); // Update entity with the new name
                    }
                    else
                    {
                        LogDebug($"[ERROR] Invalid Name value for device {deviceId}. Received: {newValue}");
                    }
                    break;
                case 0xF002: //Room ID
                    // Accepts a boxed int or any value whose text parses as an int; for example,
                    // the string "12" gives RoomId 12. The room name is then looked up for this
                    // driver and sent to the platform together with the id.
                    if (newValue is int roomId || int.TryParse(newValue.ToString(), out roomId))
                    {
                        RoomId = roomId;
                        string RoomName = BaseRooms.GetRoomNameById(_driverId, RoomId);
                        LogDebug($"[RENAME] HandleGeneralCluster newRoom[{roomId}] Name Att:61442 {RoomName}");

                        _platform.ChangeRoom(deviceId, RoomName, roomId);
                    }
                    else
                    {
                        LogDebug($"[ERROR] Invalid Room ID value for device {deviceId}. Received: {newValue}");
                    }
                    break;
                case 0xF003: // Online status
                    // bool.TryParse ignores case, so "true" and "False" both work. The entity is
                    // updated before the state is persisted through Settings.SetDeviceState.
                    if (newValue is bool isOnline || bool.TryParse(newValue.ToString(), out isOnline))
                    {
                        LogDebug("[" + (isOnline ? "ONLINE" : "OFFLINE") + "][" + Name + "]");
                        Online = isOnline;
                        _entity.ChangeStatus(deviceId, Online); // Let the entity class manage the property update
                        Settings.SetDeviceState(_driverId, deviceId, isOnline);
                    }
                    else
                    {
                        LogDebug($"[ERROR] Invalid Online state value for device {deviceId}. Received: {newValue}");
                    }
                    break;
                default:
                    LogDebug("[ERROR] " + _driverId + " Unsupported for General|" + AttributeClusterMapping.GetAttributeName(attributeId));
                    break;
            }
        }

        private void HandleDeviceCluster(string deviceId, int clusterId, int attributeId, object newValue)
        {
            switch (clusterId)
            {
                case 69: // Contact sensor cluster
                    // Only attribute 0 of cluster 69 carries the contact state, and its value is
                    // parsed from ToString. A bool true becomes "True" and parses, while text such
                    // as "1" fails and is dropped without a log entry.
                    if (attributeId == 0)
                    {
                        if (newValue != null && bool.TryParse(newValue.ToString(), out var b))
                        {
                            LogDebug($"[SUCCESS][{Name}] Contact sensor state updated to {b}");
                            _entity.UpdateContactState(deviceId, b);
                        }
                    }
                    else
                    {
                        LogDebug("[ERROR] " + _driverId + " Unsupported |" + Name + "| " + AttributeClusterMapping.GetClusterName(clusterId) + "|" + AttributeClusterMapping.GetAttributeName(attributeId));
                    }
                    break;
                default:
                    // Any other cluster is logged with its mapped names and otherwise ignored.
                    LogDebug("[ERROR] " + _driverId + " Unsupported |" + Name + "| " + AttributeClusterMapping.GetClusterName(clusterId) + "|" + AttributeClusterMapping.GetAttributeName(attributeId));
                    break;
            }
        }
    }
}
