/*
 * Represents a garage door device bridged to the Crestron platform. The constructor creates an
 * EntityGarageDoor for the same id and registers it with the platform. UpdateAttribute later
 * passes each incoming attribute change to the base class's UpdateAttributeCore, together with two
 * handlers: one for general attributes (firmware, name, room, reachability) and one for device
 * clusters. Name and room changes are forwarded to the platform, and reachability goes to the
 * entity's online indicator and to Settings. The door-lock state attribute drives the entity's
 * state machine.
 */
using System.Collections.Generic;

namespace VELLERA
{
    public class GarageDoor : DeviceBase, IDevice
    {
        private readonly Platform _platform;
        private readonly EntityGarageDoor _entity;
        /// <summary>
        /// Read once from the platform in the constructor, then passed to the entity, to
        /// UpdateAttributeCore and into every log line.
        /// </summary>
        private readonly string DriverID;

        private static void LogDebug(string message) => MyLogger.LogDebug("GarageDoor", message);

        private void SetGarageState(string GarageDoorId, bool open)
        {
        }

        public GarageDoor(
            string deviceSubType,
            string id,
            string name,
            int roomId,
            bool online,
            string backendType,
            bool bridgeToMatter,
            bool unableToLoad,
            List<DeviceAttribute> attributes,
            Platform platform
        )
            : base(deviceSubType, id, name, roomId, online, backendType, bridgeToMatter, unableToLoad, platform.GetDriverId())
        {
            // DriverID must be set before the entity is built, since the entity's constructor
            // receives it. The finished entity is then handed to AddDevice so the platform exposes
            // it under the GarageDoor category.
            _platform = platform;
            DriverID = _platform.GetDriverId();
            Attributes = attributes;
            _entity = new EntityGarageDoor(id, SetGarageState, DriverID);
            _platform.AddDevice(name, Definitions.DeviceUxCategory.GarageDoor, deviceSubType, backendType, roomId, _entity);
        }

        public override void InitializeAttributes()
        {
            base.InitializeAttributes();
        }

        /// <summary>
        /// Only the pair cluster 1, attribute 1 is reported as optional and non-routable; every
        /// other pair returns false.
        /// </summary>
        protected override bool IsOptionalNonRoutableAttribute(int clusterId, int attributeId)
        {
            return clusterId == 1 && attributeId == 1;
        }

        public override void UpdateAttribute(int clusterId, int attributeId, object newValue)
        {
            // Which handler receives a change is decided inside UpdateAttributeCore; this method
            // only supplies the driver id and the two handlers.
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
                // Firmware version updates are acknowledged in the log but not stored.
                case (int)Definitions.StandardAttributeId.FirmwareVersion:
                    LogDebug($"[NOTICE] {DriverID} Skipped for General|{AttributeClusterMapping.GetAttributeName(attributeId)}");
                    break;

                case (int)Definitions.StandardAttributeId.Name:
                    // Only a non-blank string is accepted. Null, empty or whitespace values are
                    // logged, and the current name stays.
                    if (newValue is string newName && !string.IsNullOrWhiteSpace(newName))
                    {
                        LogDebug("[RENAME] HandleGeneralCluster newName Att:61441 " + newName);
                        Name = newName;

                        _platform.ChangeName(deviceId, Name, BackendType, RoomId);
                    }
                    else
                    {
                        LogDebug($"[ERROR] Invalid Name value for device {deviceId}. Received: {newValue}");
                    }
                    break;

                case (int)Definitions.StandardAttributeId.RoomId:
                    // Accepts a boxed int or any value whose text parses as an int; for example,
                    // the string "12" gives room 12. The room name for that id is looked up before
                    // the platform is told.
                    if (newValue is int newRoomId || int.TryParse(newValue.ToString(), out newRoomId))
                    {
                        RoomId = newRoomId;
                        string roomName = BaseRooms.GetRoomNameById(DriverID, RoomId);
                        LogDebug($"[RENAME] HandleGeneralCluster newRoom[{newRoomId}] Name Att:61442 {roomName}");
                        _platform.ChangeRoom(deviceId, roomName, newRoomId);
                    }
                    else
                    {
                        LogDebug($"[ERROR] Invalid Room ID value for device {deviceId}. Received: {newValue}");
                    }
                    break;

                case (int)Definitions.StandardAttributeId.BridgedDeviceBasicInformationReachable:
                    // Accepts a bool or text that bool.TryParse understands, such as "true" or
                    // "False", case-insensitive. The new state goes to Online, then to the
                    // entity's online indicator, then to Settings.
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
                // Only GarageDoorLockState in the DoorLock cluster is handled. Other DoorLock
                // attributes break out and reach the unsupported log below, as do all other
                // clusters.
                case (int)Definitions.ClusterId.DoorLock:
                    if (attributeId == (int)Definitions.AttributeId.GarageDoorLockState)
                    {
                        // The value is parsed from its text, so true and "True" both work. True
                        // moves the entity toward Closing and false toward Opening. A null or
                        // unparseable value returns without logging.
                        if (newValue != null && bool.TryParse(newValue.ToString(), out bool state))
                        {
                            _entity.GarageDoorState(deviceId, state);
                            LogDebug($"[SUCCESS][{Name}] Garage door state updated to {state}");
                        }
                        return;
                    }
                    break;
            }
            LogDebug($"[ERROR] {DriverID} Unsupported |{Name}| {AttributeClusterMapping.GetClusterName(clusterId)}|{AttributeClusterMapping.GetAttributeName(attributeId)}");
        }

    }
}
