/*
 * Represents a light sensor device. The constructor builds an EntitySensorLight for the same id
 * and registers it with the platform as a sensor. Incoming attribute updates go through
 * UpdateAttributeCore to two handlers. General attributes change the name, room and online state
 * on this object and on the platform or entity. The single device attribute handled is a
 * brightness reading, passed to the entity as a whole number, and tile visibility calls go
 * straight to the entity.
 */
using System;
using System.Collections.Generic;

namespace VELLERA
{
    public class SensorLight : DeviceBase, IDevice
    {
        private readonly Platform _platform;
        private readonly EntitySensorLight _entity;
        private readonly string DriverID;
        private static void LogDebug(string message)
        {
            MyLogger.LogDebug("SensorLight", message);
        }
        public SensorLight(string deviceSubType, string id, string name, int roomId, bool online, string backendType, bool bridgeToMatter, bool unableToLoad, List<DeviceAttribute> attributes, Platform platform)
            : base(deviceSubType, id, name, roomId, online, backendType, bridgeToMatter, unableToLoad, platform.GetDriverId())
        {
            _platform = platform;
            // Fetched once and reused for the entity, room lookups, settings and log messages.
            DriverID = _platform.GetDriverId();

            Attributes = attributes;
            // The entity must exist before AddDevice, because the platform is given it directly.
            _entity = new EntitySensorLight(id,DriverID);
            _platform.AddDevice(name, Definitions.DeviceUxCategory.Sensor, deviceSubType, backendType, roomId, _entity);

        }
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
            // Passes this device's driver id and both handlers; UpdateAttributeCore decides which
            // handler receives each update.
            UpdateAttributeCore(clusterId, attributeId, newValue, DriverID, HandleGeneralCluster, HandleDeviceCluster);
        }
        private void HandleGeneralCluster(string deviceId, int attributeId, object newValue)
        {
            switch (attributeId)
            {

                // Received but deliberately ignored, and logged as skipped rather than
                // unsupported.
                case 0xF008:
                    LogDebug($"[NOTICE] {DriverID} Skipped for General|{AttributeClusterMapping.GetAttributeName(attributeId)}");
                    break;

                case 0xF001:
                    // Non-string, empty and whitespace names are rejected. An accepted name
                    // updates this object, the platform entry and the entity label, in that order.
                    if (newValue is string newName && !string.IsNullOrWhiteSpace(newName))
                    {
                        LogDebug($"[RENAME] HandleGeneralCluster newName Att:61441 {newName}");
                        Name = newName;
                        _platform.ChangeName(deviceId, Name, BackendType, RoomId);
                        _entity.UpdateDeviceLabel(deviceId, Name);
                    }
                    else
                    {
                        LogDebug($"[ERROR] Invalid Name value for device {deviceId}. Received: {newValue}");
                    }

                    break;

                case 0xF002:
                    // Accepts an int or any value whose text parses as one: "12" gives 12, and a
                    // double 12.0 prints as "12" and passes, while "12.5" fails and is logged.
                    if (newValue is int newRoomId || int.TryParse(newValue.ToString(), out newRoomId))
                    {
                        RoomId = newRoomId;
                        // The room name is looked up from the new id before the platform is told
                        // about the move.
                        string roomName = BaseRooms.GetRoomNameById(DriverID, RoomId);
                        LogDebug($"[RENAME] HandleGeneralCluster newRoom[{newRoomId}] Name Att:61442 {roomName}");
                        _platform.ChangeRoom(deviceId, roomName, newRoomId);
                    }
                    else
                    {
                        LogDebug($"[ERROR] Invalid Room ID value for device {deviceId}. Received: {newValue}");
                    }
                    break;

                case 0xF003:
                    // Accepts a bool or the text "true" or "false" in any letter case; the state
                    // goes to this object, the entity and the persisted settings.
                    if (newValue is bool isOnline || bool.TryParse(newValue.ToString(), out isOnline))
                    {
                        LogDebug($"[{(isOnline ? "ONLINE" : "OFFLINE")}][{Name}]");
                        Online = isOnline;
                        _entity.ChangeStatus(deviceId, Online);
                        Settings.SetDeviceState(DriverID, deviceId, isOnline);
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
            switch (clusterId)
            {
                case 0x0400:
                    switch (attributeId)
                    {
                        case 0x3F00:
                            // The value must be non-null and parse as a double; anything else is
                            // dropped without a log entry.
                            if (newValue != null && double.TryParse(newValue.ToString(), out double rawLux))
                            {
                                // Convert.ToInt32 rounds to the nearest integer with ties to even:
                                // 250.6 gives 251, 12.5 gives 12 and 13.5 gives 14.
                                int newValueInt = Convert.ToInt32(rawLux);
                                _entity.UpdateBrightness(deviceId, newValueInt);
                                LogDebug($"[SUCCESS][{Name}] Brightness (Lux) updated to {newValueInt}");
                            }
                            break;
                        default:
                            // Any other attribute in this cluster is logged with the cluster and
                            // attribute names and otherwise ignored.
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
