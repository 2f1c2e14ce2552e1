using System.Collections.Generic;
using Newtonsoft.Json;
using System.Xml.Serialization;
using System.Net.Http;

namespace VELLERA
{
    public class SensorTemperature : DeviceBase, IDevice
    {
        private static void LogDebug(string message)
        {
            MyLogger.LogDebug("SensorTemp", message);
        }

        private readonly Platform _platform;
        private readonly EntitySensorTemperature _entity;
        private readonly string DriverID;
        public SensorTemperature(string deviceSubType, string id, string name, int roomId, bool online, string backendType, bool bridgeToMatter, bool unableToLoad, List<DeviceAttribute> attributes, Platform platform)
            : base(deviceSubType, id, name, roomId, online, backendType, bridgeToMatter, unableToLoad, platform.GetDriverId())
        {
            _platform = platform;
            DriverID = _platform.GetDriverId();
            Attributes = attributes;
            // Instantiate the entity using its constructor (no delegate)
            _entity = new EntitySensorTemperature(id, DriverID);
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
            UpdateAttributeCore(
                clusterId,
                attributeId,
                newValue,
                DriverID,
                HandleGeneralCluster,
                HandleDeviceCluster);
        }

        /// <summary>
        /// Handles updates for attributes within the general cluster.
        /// </summary>
        /// <param name="deviceId">The unique identifier of the device.</param>
        /// <param name="attributeId">The identifier of the attribute to update.</param>
        /// <param name="newValue">The new value to assign to the specified attribute. Expected types are string, int, or bool depending on the attribute.</param>
        /// <remarks>
        /// This method processes different attribute types including name (61441), room ID (61442), and online status (61443).
        /// For the name attribute, it validates that the value is a non-empty string before updating.
        /// For the room ID attribute, it accepts both int and parseable string values.
        /// For the online status attribute, it accepts both bool and parseable string values.
        /// If the value cannot be converted to the expected type, an error is logged but no exception is thrown.
        /// </remarks>
        private void HandleGeneralCluster(string deviceId, int attributeId, object newValue)
        {
            switch (attributeId)
            {
                case 61448:
                    LogDebug($"[NOTICE] {DriverID} Skipped for General|{AttributeClusterMapping.GetAttributeName(attributeId)}");
                    break;
                case (int)Globals.SCAttributeID.Att61441:
                    if (newValue is string newName && !string.IsNullOrWhiteSpace(newName))
                    {
                        LogDebug($"[RENAME] HandleGeneralCluster newName Att:61441 {newName}");
                        // Update the device's name and notify via the event.
                        Name = newName;
                        _platform.ChangeName(deviceId, Name, this.BackendType, this.RoomId);
                        _entity.UpdateDeviceLabel(deviceId, Name);
                    }
                    else
                    {
                        LogDebug($"[ERROR] Invalid Name value for device {deviceId}. Received: {newValue}");
                    }
                    break;
                case (int)Globals.SCAttributeID.Att61442:
                    if (newValue is int newRoomId || int.TryParse(newValue.ToString(), out newRoomId))
                    {
                        RoomId = newRoomId;
                        string RoomName = BaseRooms.GetRoomNameById(DriverID, RoomId);
                        LogDebug($"[RENAME] HandleGeneralCluster newRoom[{newRoomId}] Name Att:61442 {RoomName}");
                        _platform.ChangeRoom(deviceId, RoomName, newRoomId);
                    }
                    else
                    {
                        LogDebug($"[ERROR] Invalid Room ID value for device {deviceId}. Received: {newValue}");
                    }
                    break;
                case (int)Globals.SCAttributeID.Att61443:
                    if (newValue is bool BoolOn || bool.TryParse(newValue.ToString(), out BoolOn))
                    {
                        LogDebug($"[{(BoolOn ? "ONLINE" : "OFFLINE")}][{Name}]");
                        Online = BoolOn;
                        _entity.ChangeStatus(deviceId, Online);
                        Settings.SetDeviceState(DriverID, deviceId, BoolOn);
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

        /// <summary>
        /// Handles attribute updates for device-specific clusters, processing temperature measurement data.
        /// </summary>
        /// <param name="deviceId">The unique identifier of the device whose attribute is being updated.</param>
        /// <param name="clusterId">The cluster identifier that determines which device cluster is being processed.</param>
        /// <param name="attributeId">The attribute identifier specifying which property within the cluster to update.</param>
        /// <param name="newValue">The new value to assign to the specified attribute.</param>
        private void HandleDeviceCluster(string deviceId, int clusterId, int attributeId, object newValue)
        {
            switch (clusterId)
            {
                case 1026:
                    if (attributeId == (int)Globals.DCAttributeID.Att16128)
                    {
                        if (newValue != null && float.TryParse(newValue.ToString(), out float newTempVal))
                        {
                            _entity.UpdateEventStatus(deviceId, newTempVal);
                            LogDebug($"[SUCCESS][{Name}] Temperature updated to {newTempVal}C");
                        }
                        break;
                    }
                    else
                    {
                        LogDebug($"[ERROR] {DriverID} Unsupported |{Name}| {AttributeClusterMapping.GetClusterName(clusterId)}|{AttributeClusterMapping.GetAttributeName(attributeId)}");
                        break;
                    }
                default:
                    LogDebug($"[ERROR] {DriverID} Unsupported |{Name}| {AttributeClusterMapping.GetClusterName(clusterId)}|{AttributeClusterMapping.GetAttributeName(attributeId)}");
                    break;
            }
        }

    }
}
