/*
 * Links one backend pulse device to its EntityPulse. The constructor creates the entity with the
 * same id and driver id and registers it with the platform as an appliance. Backend updates enter
 * through UpdateAttribute, which hands them, together with two handlers, to the shared
 * UpdateAttributeCore. General attributes change the name, room and online state, and the OnOff
 * read-on attribute becomes a pulse event on the entity. Tile visibility requests are passed
 * straight to the entity.
 */
using System.Collections.Generic;
using Definitions;

namespace VELLERA
{
    public class Pulse : DeviceBase, IDevice
    {
        private readonly Platform _platform;
        private readonly EntityPulse _entity;
        /// <summary>
        /// Read once from the platform and reused for the entity, log lines, settings and room
        /// lookups.
        /// </summary>
        private readonly string DriverID;

        private static void LogDebug(string message) { MyLogger.LogDebug("Pulse", message); }
        /// <summary>
        /// The entity is created before AddDevice because the platform is handed that instance.
        /// Constructing it also registers it in the EntityPulse registry, replacing any earlier
        /// entity for the same id.
        /// </summary>
        public Pulse(
            string deviceSubType, string id, string name, int roomId, bool online,
            string backendType, bool bridgeToMatter, bool unableToLoad,
            List<DeviceAttribute> attributes, Platform platform)
            : base(deviceSubType, id, name, roomId, online,
                  backendType, bridgeToMatter, unableToLoad, platform.GetDriverId())
        {
            _platform = platform;
            DriverID = _platform.GetDriverId();
            Attributes = attributes;
            _entity = new EntityPulse(id, DriverID);
            _platform.AddDevice(name, DeviceUxCategory.Appliance, deviceSubType, backendType, roomId, _entity);
        }

        public override void InitializeAttributes()
        {
            base.InitializeAttributes();
        }

        /// <summary>
        /// The entity ignores any id that is not its own controller id.
        /// </summary>
        public override void VirtualSetTileRoomVisibility(string deviceId)
        {
            _entity.SetTileRoomVisibility(deviceId);
        }

        public override void VirtualSetTileHomeVisibility(string deviceId)
        {
            _entity.SetTileHomeVisibility(deviceId);
        }

        /// <summary>
        /// Returns true only for Cluster_Cluster_Id_Id combined with
        /// Cluster_Cluster_Id_Attribute_Id; every other pair gives false.
        /// </summary>
        protected override bool IsOptionalNonRoutableAttribute(int clusterId, int attributeId)
        {
            return clusterId == ClusterIds.Cluster_Cluster_Id_Id &&
                   attributeId == ClusterAttributeIds.Cluster_Cluster_Id_Attribute_Id;
        }

        /// <summary>
        /// Processes attribute updates received from the backend system.
        /// 
        /// Behavior:
        /// - Logs all incoming attribute updates.
        /// - Processes only Cluster General and Cluster Device
        /// - Ignores all other clusters.
        /// 
        /// Parameters:
        ///   clusterId  – Cluster identifier associated with the update.
        ///   attributeId – Attribute identifier being modified.
        ///   newValue   – New value received for the specified attribute.
        /// </summary>
        public override void UpdateAttribute(int clusterId, int attributeId, object newValue)
        {
            // Both handlers are passed as delegates together with DriverID. The general handler
            // receives the device id, attribute and value, and the device handler also receives
            // the cluster id.
            UpdateAttributeCore(
                clusterId,
                attributeId,
                newValue,
                DriverID,
                HandleGeneralCluster,
                HandleDeviceCluster);
        }

        private void HandleGeneralCluster(string deviceId, int attributeId, object newValue)
        {
            switch (attributeId)
            {
                // The tile room stack attribute is logged and otherwise ignored.
                case ClusterAttributeIds.General_Config_Crestron_Id_TILEROOMSTACK:
                    LogDebug($"[NOTICE] {DriverID} Skipped for General|{AttributeClusterMapping.GetAttributeName(attributeId)}");
                    break;
                case ClusterAttributeIds.General_Config_Name:
                    // Non-string, empty or whitespace-only names are rejected and logged. On
                    // success the local Name is set first, so the platform and the entity label
                    // both receive the new name.
                    if (newValue is string newName && !string.IsNullOrWhiteSpace(newName))
                    {
                        LogDebug($"[RENAME][{Name}] Calling Platform for newName : {newName}");
                        Name = newName;
                        _platform.ChangeName(deviceId, Name, BackendType, RoomId);
                        _entity.UpdateDeviceLabel(deviceId, Name);
                    }
                    else
                    {
                        LogDebug($"[ERROR] Invalid Name value for device {deviceId}. Received: {newValue}");
                    }
                    break;
                case ClusterAttributeIds.General_Config_RoomId:
                    // Accepts a boxed int or text that parses as one. "12" gives room 12, while
                    // "abc" is logged and the room stays unchanged.
                    if (newValue is int newRoom || int.TryParse(newValue.ToString(), out newRoom))
                    {
                        RoomId = newRoom;
                        // The room name is looked up by id and passed to the platform together
                        // with the numeric id.
                        var newIdName = BaseRooms.GetRoomNameById(DriverID, RoomId);
                        LogDebug($"[RENAME] HandleGeneralCluster newRoom[{newRoom}] Name Att:61442 {newIdName}");
                        _platform.ChangeRoom(deviceId, newIdName, newRoom);
                    }
                    else
                    {
                        LogDebug($"[ERROR] Invalid Room ID value for device {deviceId}. Received: {newValue}");
                    }
                    break;
                case ClusterAttributeIds.General_Standard_State_Connectivity:
                    // Accepts a boxed bool or text that bool.TryParse understands, such as "True"
                    // or "false". The state then goes to the local Online flag, the entity's
                    // online indicator and the stored device state, in that order.
                    if (newValue is bool onlineState || bool.TryParse(newValue.ToString(), out onlineState))
                    {
                        LogDebug($"[{(onlineState ? "ONLINE" : "OFFLINE")}][{Name}]");
                        Online = onlineState;
                        _entity.ChangeStatus(deviceId, Online);
                        Settings.SetDeviceState(DriverID, deviceId, onlineState);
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
                case ClusterIds.Cluster_Device_OnOff_Id:
                    switch (attributeId)
                    {
                        case ClusterAttributeIds.Cluster_Device_OnOff_Read_On:
                            // Only values whose text parses as a bool are used; anything else,
                            // including null or "1", is dropped without a log line. The entity
                            // raises its event only for true.
                            if (newValue != null && bool.TryParse(newValue.ToString(), out bool state))
                            {
                                _entity.UpdateEventStatus(deviceId, state);
                                LogDebug($"[SUCCESS][{Name}] Pulse state updated to {state}");
                            }
                            break;

                        default:
                            // Unknown attributes and clusters are logged with readable names and
                            // otherwise ignored.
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
