/*
 * Represents a door lock that keeps its local name, room and online fields in step with the
 * platform, and passes lock-state changes to an EntityDoorLock. The constructor builds the entity
 * and registers it through the Platform; after that, each incoming attribute change goes through
 * UpdateAttribute to UpdateAttributeCore. UpdateAttributeCore is given two handlers: one for
 * general attributes (name, room, online) and one for device clusters (lock state). Both handlers
 * share the same _entity and _platform, and update the inherited Name, RoomId and Online fields.
 */
using System.Collections.Generic;

namespace VELLERA
{
    public class DoorLock : DeviceBase, IDevice
    {
        private readonly Platform _platform;
        private readonly EntityDoorLock _entity;
        /// <summary>
        /// Read once from the platform and reused in log lines, settings keys and room lookups; the
        /// base constructor gets the same value from its own GetDriverId call.
        /// </summary>
        private readonly string DriverID;

        #region Debug Method
        private static void LogDebug(string message) =>
            MyLogger.LogDebug(nameof(DoorLock), message);
        #endregion Debug Method

        public DoorLock(string deviceSubType, string id, string name, int roomId, bool online, string backendType, bool bridgeToMatter, bool unableToLoad, List<DeviceAttribute> attributes, Platform platform)
            : base(deviceSubType, id, name, roomId, online, backendType, bridgeToMatter, unableToLoad, platform.GetDriverId())
        {
            _platform = platform;
            DriverID = _platform.GetDriverId();
            // BackendType and Attributes are set here as well as being passed to the base
            // constructor; the Attributes list is the caller's own list instance.
            BackendType = backendType;
            Attributes = attributes;

            // Create entity BEFORE AddDevice() so EntityDoorLock can subscribe to StateChanged.
            _entity = new EntityDoorLock(id, DriverID);

            // Create the device and register it with Platform's DeviceManager/UiManager.
            _platform.AddDevice(name, Definitions.DeviceUxCategory.Lock, deviceSubType, backendType, roomId, _entity);
        }

        public override void InitializeAttributes()
        {
            base.InitializeAttributes();
        }

        /// <summary>
        /// Hands the change to UpdateAttributeCore with DriverID and both handlers. The general
        /// handler's signature takes no cluster id; the device handler gets one.
        /// </summary>
        public override void UpdateAttribute(int clusterId, int attributeId, object newValue)
        {
            UpdateAttributeCore(clusterId, attributeId, newValue, DriverID,
                HandleGeneralCluster,
                HandleDeviceCluster);
        }

        private void HandleGeneralCluster(string deviceId, int attributeId, object newValue)
        {
            switch (attributeId)
            {
                // This attribute is only logged and then ignored, so no state changes.
                case 61448:
                    LogDebug($"[NOTICE] {DriverID} Skipped for General|{AttributeClusterMapping.GetAttributeName(attributeId)}");
                    break;

                case 61441:
                    // Only non-blank strings are accepted, so "  " goes to the error branch. Name
                    // is set before ChangeName is called, so the platform receives the new value.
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

                case 61442:
                    // Accepts a boxed int or any value whose text parses, so "12" gives room 12.
                    // The room name is looked up from the new RoomId before the platform is
                    // notified.
                    if (newValue is int roomInt || int.TryParse(newValue.ToString(), out roomInt))
                    {
                        RoomId = roomInt;
                        string roomName = BaseRooms.GetRoomNameById(DriverID, RoomId);
                        LogDebug($"[RENAME] HandleGeneralCluster newRoom[{roomInt}] Name Att:61442 {roomName}");
                        _platform.ChangeRoom(deviceId, roomName, roomInt);
                    }
                    else
                    {
                        LogDebug($"[ERROR] Invalid Room ID value for device {deviceId}. Received: {newValue}");
                    }
                    break;

                case 61443:
                    // Accepts a bool or text that bool.TryParse reads, such as "True". The new
                    // state goes to the local field, then the entity, then persisted settings.
                    if (newValue is bool onlineBool || bool.TryParse(newValue.ToString(), out onlineBool))
                    {
                        LogDebug($"[{(onlineBool ? "ONLINE" : "OFFLINE")}][{Name}]");
                        Online = onlineBool;
                        _entity.ChangeStatus(deviceId, Online);
                        Settings.SetDeviceState(DriverID, deviceId, onlineBool);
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
                case 0x0101: // Door Lock
                    // Only this attribute changes the lock. The value is parsed from its text, so
                    // true and "true" both work; text that does not parse is dropped without a log
                    // line.
                    if (attributeId == 0x3F00)
                    {
                        if (bool.TryParse(newValue.ToString(), out bool boolState))
                        {
                            _entity.DoorLockState(deviceId, boolState);
                            LogDebug($"[SUCCESS][{Name}] Door lock state updated to {boolState}");
                        }
                    }
                    else
                    {
                        LogDebug($"[ERROR] {DriverID} Unsupported |{Name}| {AttributeClusterMapping.GetClusterName(clusterId)}|{AttributeClusterMapping.GetAttributeName(attributeId)}");
                    }
                    break;

                // Any other cluster is logged as unsupported, and no state changes.
                default:
                    LogDebug($"[ERROR] {DriverID} Unsupported |{Name}| {AttributeClusterMapping.GetClusterName(clusterId)}|{AttributeClusterMapping.GetAttributeName(attributeId)}");
                    break;
            }
        }
    }
}
