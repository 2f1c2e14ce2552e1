/*
 * Represents an occupancy sensor device: the constructor creates a sensor entity and registers it
 * with the platform, and attribute updates then flow through UpdateAttribute into one of two
 * handlers. The general handler keeps Name, RoomId and Online in step with the platform, the
 * entity and Settings. The device handler turns the occupancy attribute into an event status on
 * the entity. Tile visibility calls are passed straight to the entity.
 */
using System;
using System.Collections.Generic;


namespace VELLERA
{
    public class SensorOccupancy : DeviceBase, IDevice
    {
        private readonly Platform _platform;
        private readonly EntitySensorOccupancy _entity;
        /// <summary>
        /// Read from the platform once in the constructor and used for the entity, log lines,
        /// room-name lookup and persisted device state.
        /// </summary>
        private readonly string DriverID;



        private static void LogDebug(string message)
        {
            MyLogger.LogDebug($"SensorOccupancy", message);
        }

        public SensorOccupancy(string deviceSubType, string id, string name, int roomId, bool online, string backendType, bool bridgeToMatter, bool unableToLoad, List<DeviceAttribute> attributes, Platform platform)
            : base(deviceSubType, id, name, roomId, online, backendType, bridgeToMatter, unableToLoad, platform.GetDriverId())
        {
            _platform = platform;
            DriverID = _platform.GetDriverId();
            Attributes = attributes;

            // The entity must exist before AddDevice, because the platform registration receives
            // this same instance.
            _entity = new EntitySensorOccupancy(id, DriverID);

            _platform.AddDevice(name, Definitions.DeviceUxCategory.Sensor, deviceSubType, backendType, roomId, _entity);
        }


        /// <summary>
        /// Adds nothing beyond the base initialization.
        /// </summary>
        public override void InitializeAttributes()
        {
            base.InitializeAttributes();
        }

        public override void VirtualSetTileRoomVisibility(string deviceId)
        {
            _entity.SetTileRoomVisibility(deviceId);
        }

        public override void VirtualSetTileHomeVisibility(string deviceId)
        {
            _entity.SetTileHomeVisibility(deviceId);
        }

        public override void UpdateAttribute(int clusterId, int attributeId, object newValue)
        {
            // Both handlers are passed as delegates, and UpdateAttributeCore decides which one
            // runs for a given cluster.
            UpdateAttributeCore(
                clusterId,
                attributeId,
                newValue,
                DriverID,
                this.HandleGeneralCluster,
                this.HandleDeviceCluster);
        }

        private void HandleGeneralCluster(string deviceId, int attributeId, object newValue)
        {
            switch (attributeId)
            {
                // The revision value is logged and not applied to any state.
                case 61448://ClusterRevision
                    LogDebug($"[NOTICE] {DriverID} Skipped for General|{AttributeClusterMapping.GetAttributeName(attributeId)}");
                    break;
                case 61441://Name
                    // Values that are not strings, or are empty or whitespace, leave Name
                    // unchanged and are only logged.
                    if (newValue is string newName && !string.IsNullOrWhiteSpace(newName))
                    {
                        LogDebug($"[RENAME] HandleGeneralCluster newName Att:61441 {newName}");
                        Name = newName;
                        // Name is assigned first so the platform receives the new value.
                        _platform.ChangeName(deviceId, Name, BackendType, RoomId);
                    }
                    else
                    {
                        LogDebug($"[ERROR] Invalid Name value for device {deviceId}. Received: {newValue}");
                    }
                    break;
                case 61442://RoomID
                    // Accepts a boxed int or anything whose ToString parses as one, so the string
                    // "5" yields room 5, while "5.0" is rejected and logged.
                    if (newValue is int newRoom ||  (int.TryParse(newValue.ToString(), out newRoom))) // Ensure it's an integer
                    {
                        RoomId = newRoom;
                        // The lookup runs after RoomId is assigned, so it resolves the name of the
                        // new room.
                        String _roomName = BaseRooms.GetRoomNameById(DriverID, RoomId);
                        LogDebug($"[RENAME] HandleGeneralCluster newRoom[{newRoom}] Name Att:61442 {_roomName}");
                        _platform.ChangeRoom(deviceId, _roomName, newRoom);
                    }
                    else
                    {
                        LogDebug($"[ERROR] Invalid Room ID value for device {deviceId}. Received: {newValue}");
                    }
                    break;
                case 61443://Online
                    // bool.TryParse ignores case, so "true" or "False" are accepted, while "1" or
                    // "yes" are logged as invalid.
                    if (newValue is bool newOnline || (bool.TryParse(newValue.ToString(), out newOnline))) // Ensure it's a boolean
                    {
                        LogDebug($"[{(newOnline ? "ONLINE" : "OFFLINE")}][{Name}]");
                        Online = newOnline;
                        // The new state is applied to the local field, the entity and persisted
                        // Settings in that order, all with the same value.
                        _entity.ChangeStatus(deviceId, Online);
                        Settings.SetDeviceState(DriverID, deviceId, newOnline);
                    }
                    else
                    {
                        LogDebug($"[ERROR] Invalid Online state value for device {deviceId}. Received: {newValue}");
                    }
                    break;
                default:
                    LogDebug($"[ERROR] {DriverID} Unsupported for General|{AttributeClusterMapping.GetAttributeName(attributeId)}");
                    break;
            }
        }

        private void HandleDeviceCluster(string deviceId, int clusterId, int attributeId, object newValue)
        {
            // Value representing occupancy state
            switch (clusterId)
            {
                case 1030://OccupancySensing
                    switch (attributeId)
                    {
                        case 16128://Occupancy
                            // The value goes through ToString, so a boxed true becomes "True" and
                            // parses, while an integer such as 1 fails and is dropped without a
                            // log line.
                            if (newValue != null && bool.TryParse(newValue.ToString(), out bool occupied))
                            {
                                _entity.UpdateEventStatus(deviceId, occupied);
                                LogDebug($"[SUCCESS][{Name}] Occupancy state updated to {occupied}");
                            }
                            break;
                        default:
                            // Unknown attributes inside this cluster produce the same message as
                            // unknown clusters below.
                            LogDebug($"[ERROR] {DriverID} Unsupported |{Name}| {AttributeClusterMapping.GetClusterName(clusterId)}|{AttributeClusterMapping.GetAttributeName(attributeId)}");
                            break;
                    }
                    break;
                default:
                    LogDebug($"[ERROR] {DriverID} Unsupported |{Name}| {AttributeClusterMapping.GetClusterName(clusterId)}|{AttributeClusterMapping.GetAttributeName(attributeId)}");
                    break;
            }
        }
    }
}
