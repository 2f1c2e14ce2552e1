/*
 * Represents one fan in the driver. The constructor registers an EntityFanDevice with the
 * platform, and later attribute updates are routed through UpdateAttributeCore to two handlers.
 * HandleGeneralCluster covers name, room and online changes and pushes each one to the platform or
 * the entity; online changes are also stored in Settings. HandleDeviceCluster covers the fan
 * control cluster's supported modes and current mode and forwards them to the entity. Anything it
 * does not recognise is only logged.
 */
using Crestron.DeviceDrivers.SDK.Reactor;
using Crestron.SimplSharp;
using Crestron.SimplSharpPro;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using System.Linq;

namespace VELLERA
{
    public class FanDevice : DeviceBase, IDevice
    {
        private readonly Platform _platform;
        private readonly EntityFanDevice _entity;
        private readonly string DriverID;
        private static void LogDebug(string message) => MyLogger.LogDebug("FanDevice", message);

        public FanDevice(string deviceSubType, string id, string name, int roomId, bool online,
            string backendType, bool bridgeToMatter, bool unableToLoad,
            System.Collections.Generic.List<DeviceAttribute> attributes, Platform platform)
            : base(deviceSubType, id, name, roomId, online, backendType, bridgeToMatter, unableToLoad, platform.GetDriverId())
        {
            _platform = platform;
            DriverID = _platform.GetDriverId();
            Attributes = attributes;
            // The entity is created before AddDevice because the platform registration receives
            // it. DriverID comes from the platform and is also passed to the base constructor.
            _entity = new EntityFanDevice(id, DriverID);
            _platform.AddDevice(name, Definitions.DeviceUxCategory.Fan, deviceSubType, backendType, roomId, _entity);
        }


        public override void InitializeAttributes()
        {
            base.InitializeAttributes();
        }

        public override void VirtualSetTileRoomVisibility(string deviceId) => _entity.SetTileRoomVisibility(deviceId);
        public override void VirtualSetTileHomeVisibility(string deviceId) => _entity.SetTileHomeVisibility(deviceId);

        public override void UpdateAttribute(int clusterId, int attributeId, object newValue)
        {
            // Passes the update to the base class's UpdateAttributeCore together with this
            // device's two handlers; which handler runs is decided there.
            UpdateAttributeCore(clusterId, attributeId, newValue, DriverID, HandleGeneralCluster, HandleDeviceCluster);
        }

        private void HandleGeneralCluster(string deviceId, int attributeId, object newValue)
        {
            switch (attributeId)
            {
                // ReadOnly is acknowledged and ignored, so it does not reach the
                // unsupported-attribute log.
                case 0xF008: // ReadOnly
                    LogDebug($"[NOTICE] {DriverID} Skipped for General|{AttributeClusterMapping.GetAttributeName(attributeId)}");
                    break;
                case 0xF001: // Name
                    // Empty or whitespace-only names are rejected. Name is set first so that
                    // ChangeName and UpdateStatusTitle both receive the new value.
                    if (newValue is string newName && !string.IsNullOrWhiteSpace(newName))
                    {
                        LogDebug($"[RENAME] HandleGeneralCluster newName Att:61441 {newName}");
                        Name = newName;
						_platform.ChangeName(deviceId, Name, BackendType, RoomId);
						_entity.UpdateStatusTitle(deviceId, Name);
                    }
                    else
                    {
                        LogDebug($"[ERROR] Invalid Name value for device {deviceId}. Received: {newValue}");
                    }
                    break;
                case 0xF002: // Room_Id
                    // Accepts an int, or a value whose text parses as one; for example, the string
                    // "12" becomes room 12. RoomId is assigned before the lookup because
                    // GetRoomNameById reads it.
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
                case 0xF003: // Online
                    // Accepts a bool, or text that bool.TryParse understands, such as "True" or
                    // "false". The new state goes to the local property, then to the entity
                    // status, then to Settings, in that order.
                    if (newValue is bool newOnline || bool.TryParse(newValue.ToString(), out newOnline))
                    {
                        LogDebug($"[{(newOnline == true ? "ONLINE" : "OFFLINE")}][{Name}]");
                        Online = newOnline;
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
            switch (clusterId)
            {
                // Only the fan control cluster is handled here. Each handled attribute returns;
                // unknown attributes break out, and any other cluster falls through to the
                // unsupported log at the end.
                case 0x0202: // Fan Control Cluster
                    switch (attributeId)
                    {
                        case 0x0002: // Object
                            LogDebug($"[NOTICE] Skipping Object for |{Name}| {AttributeClusterMapping.GetClusterName(clusterId)}|{AttributeClusterMapping.GetAttributeName(attributeId)} = {newValue}");
                            return;
						case 0x3F00: // SupportedFanModes
							// A List<string> or a string array matches here. A JArray does not,
							// because its items are JTokens, so it is converted in the next
							// branch. A single string is not an IEnumerable<string> and ends in
							// the warning.
							if (newValue is IEnumerable<string> modes)
							{
								LogDebug($"[SUCCESS] SupportedFanModes = {string.Join(", ", modes)}");
								_entity.UpdateSupportedFanModes(deviceId, modes);
							}
							else if (newValue is JArray jArray)
							{
								var modeList = jArray.ToObject<List<string>>();
								LogDebug($"[SUCCESS] SupportedFanModes = {string.Join(", ", modeList)}");
								_entity.UpdateSupportedFanModes(deviceId, modeList);
							}
							else
							{
								LogDebug($"[WARNING] SupportedFanModes received invalid data: {newValue?.GetType()} - Value: {newValue}");
							}
							return;

                        case 0x3F01: // FanMode
                            if (newValue is string fanMode)
                            {
                                LogDebug($"[SUCCESS] FanMode = {fanMode}");
                                // Any string is forwarded; it is not checked against the supported
                                // modes.
                                _entity.SetFanModeState(fanMode, CH: false);
                            }
                            else
                            {
                                LogDebug($"[WARNING] FanMode received invalid data: {newValue?.GetType()} - Value: {newValue}");
                            }
                            return;
                    }
                    break;
            }

			// Reached for any cluster other than 0x0202, and for attributes of 0x0202 that are not
			// listed above.
			LogDebug($"[ERROR] {DriverID} Unsupported |{Name}| {AttributeClusterMapping.GetClusterName(clusterId)}|{AttributeClusterMapping.GetAttributeName(attributeId)}");
        }
    }
}
