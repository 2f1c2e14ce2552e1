/*
 * Represents a switchable outlet. The constructor creates the socket entity, which registers
 * itself under the device id, then adds that entity to the platform as an Outlet. Incoming
 * attribute changes go through UpdateAttributeCore, with two handlers: one for general attributes
 * (name, room, online state) and one for the on/off cluster. Reported on/off values are recorded
 * as the device's confirmed state before the entity's state is updated.
 */
using System.Collections.Generic;
using static VELLERA.AttributeClusterMapping;

namespace VELLERA
{
    public class SocketOnOff : DeviceBase, IDevice
    {
        private static void LogDebug(string message)
        {
            MyLogger.LogDebug("SocketOnOff", message);
        }

        #region Private Member
        private readonly Platform _platform;
        private readonly EntitySocketOnOff _entity;
        /// <summary>
        /// Taken once from the platform and used for settings, room-name lookups and log tags.
        /// </summary>
        private readonly string DriverID;
        #endregion

        public SocketOnOff(
            string deviceSubType, string id, string name, int roomId, bool online, string backendType, bool bridgeToMatter, bool unableToLoad, List<DeviceAttribute> attributes, Platform platform)
            : base(deviceSubType, id, name, roomId, online, backendType, bridgeToMatter, unableToLoad, platform.GetDriverId())
        {
            _platform = platform;
            DriverID = _platform.GetDriverId();
            Attributes = attributes;
            // The entity is created, and so registered, before AddDevice, so the platform receives
            // an instance that id-based lookups can already find.
            _entity = new EntitySocketOnOff(id, DriverID);
            _platform.AddDevice(name, Definitions.DeviceUxCategory.Outlet, deviceSubType, backendType, roomId, _entity);
        }

        public override void InitializeAttributes()
        {
            base.InitializeAttributes();
        }

        public override void UpdateAttribute(int clusterId, int attributeId, object newValue)
        {
            // This class supplies only the two handlers below. DriverID is passed along with them.
            UpdateAttributeCore(clusterId, attributeId, newValue, DriverID, HandleGeneralCluster, HandleDeviceCluster);
        }

        #region Handlers
        private void HandleGeneralCluster(string deviceId, int attributeId, object newValue)
        {
            switch (attributeId)
            {
                case (int)GeneralAttribute.PresentationURI:
                    LogDebug($"[NOTICE] {DriverID} Skipped for General|{AttributeClusterMapping.GetAttributeName(attributeId)}");
                    break;

                // Null, empty or whitespace-only names are rejected. A valid name is stored, then
                // pushed to the platform with the current backend type and room.
                case (int)GeneralAttribute.Name: // Name change
                    if (newValue is string newName && !string.IsNullOrWhiteSpace(newName))
                    {
                        LogDebug($"[RENAME] HandleGeneralCluster newName Att:61441 {newName}");
                        Name = newName;
                        _platform.ChangeName(deviceId, Name, BackendType, RoomId);
                    }
                    else
                    {
                        LogDebug($"[ERROR] Invalid Name value for device {deviceId}. Received: {newValue}");
                    }
                    break;

                case (int)GeneralAttribute.Room: // Room ID change
                    // Accepts a boxed int or any value whose text parses as one. Example: "12"
                    // gives room 12, whose name is looked up for this driver before the platform
                    // is told.
                    if (newValue is int newRoomValue || int.TryParse(newValue.ToString(), out newRoomValue))
                    {
                        RoomId = newRoomValue;
                        string newRoom = BaseRooms.GetRoomNameById(DriverID, RoomId);
                        LogDebug($"[RENAME] HandleGeneralCluster newRoom[{newRoomValue}] Name Att:61442 {newRoom}");
                        _platform.ChangeRoom(deviceId, newRoom, newRoomValue);
                    }
                    else
                    {
                        LogDebug($"[ERROR] Invalid Room ID value for device {deviceId}. Received: {newValue}");
                    }
                    break;

                case (int)GeneralAttribute.Online: // Online status change
                    // Accepts a bool or text such as "True" or "false" (parsing ignores case). The
                    // tile indicator is updated before the state is saved to settings.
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
            switch ((DeviceClusters)clusterId)
            {
                case DeviceClusters.OnOff: // OnOff cluster
                    // Any value whose text parses as a bool is accepted; other values are dropped
                    // without a log. The confirmed state must be recorded first. Example: the
                    // device reports true while the entity shows off. IsOnEvent then sets IsOn,
                    // sees the confirmed value already equal to the request, and sends no command
                    // back.
                    if (attributeId == (int)SOnOffAttribute.OnOff)
                    {
                        if (newValue != null && bool.TryParse(newValue.ToString(), out bool isOnValue))
                        {
                            LogDebug($"[SUCCESS][{Name}] OnOff value received = {isOnValue}");
                            _entity.SetIncomingOnState(deviceId, isOnValue);
                            _entity.IsOnEvent(deviceId, isOnValue);
                        }
                    }
                    else
                    {
                        LogDebug($"[ERROR] {DriverID} Unsupported |{Name}| {AttributeClusterMapping.GetClusterName(clusterId)}|{AttributeClusterMapping.GetAttributeName(attributeId)}");
                    }
                    break;

                default:
                    LogDebug($"[ERROR] {DriverID} Unsupported |{Name}| {AttributeClusterMapping.GetClusterName(clusterId)}|{AttributeClusterMapping.GetAttributeName(attributeId)}");
                    break;
            }
        }
        #endregion
    }
}
