/*
 * Represents one colour-temperature light: it builds a lighting entity for the device, registers
 * it with the platform, and turns incoming cluster/attribute updates into entity feedback or
 * device metadata changes. Updates go through UpdateAttribute, which passes the driver id and two
 * handlers to the base class routine. The general handler covers name, room and online state. The
 * device handler covers on/off, level and colour temperature. The platform, entity and driver id
 * are fixed in the constructor and shared by both handlers.
 */
using System;
using System.Collections.Generic;
using Crestron.DeviceDrivers.EntityModel.Lighting;
using Helpers;

namespace VELLERA
{
    public class LightCT : DeviceBase, IDevice
    {
        private readonly Platform _platform;
        private readonly EntityLightColorTemperature _entity;
         /// <summary>
         /// Taken from the platform once in the constructor, so it matches the id given to the base
         /// class. It is used for logging, room lookup, saved device state and entity creation.
         /// </summary>
         private readonly string DriverID;

        /// <summary>
        /// CUSTOM: Helper method for logging
        /// </summary>
        private static void LogDebug(string message)
        {
            // Every message is tagged with the same fixed category, so all output from this class
            // can be filtered together.
            MyLogger.LogDebug("LightColorTemp", message);
        }

        /// <summary>
        /// Sample light action method to control the light state
        /// </summary>
        private void SetLightState(string lightId, int kelvin)
        {
        }
        /// <summary>
        /// Class constructor
        /// </summary>
        public LightCT(string deviceSubType, string id, string name, int roomId, bool online, string backendType,
            bool bridgeToMatter, bool unableToLoad, List<DeviceAttribute> attributes, Platform platform)
            : base(deviceSubType, id, name, roomId, online, backendType, bridgeToMatter, unableToLoad, platform.GetDriverId())
        {
            _platform = platform;
            DriverID = _platform.GetDriverId();
            Attributes = attributes;

            _entity = new EntityLightColorTemperature(id, SetLightState, DriverID);

            // This runs last because AddDevice receives _entity, which must already exist.
            _platform.AddDevice(name, Definitions.DeviceUxCategory.Light, deviceSubType, backendType, roomId, _entity);
        }

        public override void InitializeAttributes()
        {
            base.InitializeAttributes();
        }

        protected override bool IsOptionalNonRoutableAttribute(int clusterId, int attributeId)
        {
            // Returns true only when both the ColorControl cluster and the ColorCapabilities
            // attribute match; any other pair gives false.
            return clusterId == Routines.Dashboard.Constants.ClusterIds.ColorControl &&
                   attributeId == Routines.Dashboard.Constants.AttributeIds.Device.ClusterColorControlAttributes.ColorCapabilities_16133; // ColorCapabilities
        }

        public override void UpdateAttribute(int clusterId, int attributeId, object newValue)
        {
            // The handlers' signatures differ: the general handler gets no cluster id, while the
            // device handler gets both the cluster id and the attribute id.
            UpdateAttributeCore(
            clusterId, attributeId, newValue, DriverID,
            HandleGeneralCluster,
            HandleDeviceCluster);
        }
        private void HandleGeneralCluster(string deviceId, int attributeId, object newValue)
        {
            switch (attributeId)
            {
                // This reserved attribute is only logged as a notice, and nothing about the device
                // changes.
                case Routines.Dashboard.Constants.AttributeIds.Shared.Device.ClusterGeneralAttributes.Reserved_61448 :
                    LogDebug("[NOTICE] " + DriverID + " Skipped for General|" + AttributeClusterMapping
                                 .GetAttributeName(attributeId));
                    break;

                case Routines.Dashboard.Constants.AttributeIds.Shared.Device.ClusterGeneralAttributes.Name_61441:
                    {
                        // Non-string values and empty or whitespace-only strings are rejected, so
                        // Name never becomes blank through this path.
                        if (newValue is string newName && !string.IsNullOrWhiteSpace(newName))
                        {
                            LogDebug("[RENAME] HandleGeneralCluster newName Att:61441 " + newName);
                            Name = newName;
                            // Name is updated locally first, then the platform is told, along with
                            // the current BackendType and RoomId.
                            _platform.ChangeName(deviceId, Name, BackendType, RoomId);
                        }
                        else
                        {
                            LogDebug($"[ERROR] Invalid Name value for device {deviceId}. Received: {newValue}");
                        }

                        break;
                    }
                case Routines.Dashboard.Constants.AttributeIds.Shared.Device.ClusterGeneralAttributes.RoomID_61442:
                    {
                        // Accepts a boxed int or anything whose text parses as one. For example,
                        // "7" becomes room 7, while "seven" falls through to the error log.
                        if (newValue is int rm 
                            || int.TryParse(newValue.ToString(), out rm))
                        {
                            // RoomId is assigned before the lookup because the lookup on the next
                            // line reads RoomId, not rm.
                            RoomId = rm;
                            string roomname = VELLERA.BaseRooms.GetRoomNameById(DriverID,RoomId);
                            LogDebug($"[RENAME] HandleGeneralCluster newRoom[{rm}] Name Att:61442 {roomname}");
                            _platform.ChangeRoom(deviceId, roomname, rm);
                        }
                        else
                        {
                            LogDebug(
                                $"[ERROR] Invalid Room ID value for device {deviceId}. Received: {newValue}");
                        }

                        break;
                    }
                case Routines.Dashboard.Constants.AttributeIds.Shared.Device.ClusterGeneralAttributes.OnlineState_61443:
                    {
                        // Accepts a bool or text that bool.TryParse understands, such as "True" or
                        // "false". A value such as "1" is rejected.
                        if (newValue is bool isOnline || bool.TryParse(newValue.ToString(), out isOnline))
                        {
                            LogDebug($"[{(isOnline ? "ONLINE" : "OFFLINE")}][{Name}]");
                            // The state is updated in three places, in order: the local Online
                            // flag, the entity's status, and the stored per-driver device state.
                            Online = isOnline;
                            _entity.ChangeStatus(deviceId, Online);
                            Settings.SetDeviceState(DriverID, deviceId, isOnline);
                        }
                        else
                        {
                            LogDebug(
                                $"[ERROR] Invalid Online state value for device {deviceId}. Received: {newValue}");
                        }

                        break;
                    }
                 default: 
                     LogDebug("[ERROR] " + DriverID + " Unsupported for General|" + AttributeClusterMapping
                                  .GetAttributeName(attributeId) );
                     break;
            }

        }
        private void HandleDeviceCluster(string deviceId, int clusterId, int attributeId, object newValue)
        {
            switch (clusterId)
            {
                case Routines.Dashboard.Constants.ClusterIds.OnOff:
                    // Any other attribute in the OnOff cluster breaks out of the switch to the
                    // unsupported log at the end of the method.
                    if (attributeId != Routines.Dashboard.Constants.AttributeIds.Device.ClusterOnOffAttributes.OnOff_16128) break;
                    if (newValue != null && bool.TryParse(newValue.ToString(),
                            out bool isvalue))
                    {
                        _entity.IsonFeedback(deviceId, isvalue);
                        LogDebug($"[SUCCESS][{Name}] OnOff value received = {isvalue}");
                    }
                    // This returns even if parsing failed, so bad on/off values are dropped
                    // silently rather than reported as unsupported.
                    return;
                case Routines.Dashboard.Constants.ClusterIds.Level:
                    switch (attributeId)
                    {
                        case Routines.Dashboard.Constants.AttributeIds.Device.ClusterLevelAttributes.CurrentLevel_16128:
                            if (newValue != null && int.TryParse(newValue.ToString(), out var d))
                            {
                                // Clamps the value to 0–100 and then scales it to 0–1 with two
                                // decimals. For example, 75 gives 0.75, 150 clamps to 100 and
                                // gives 1.0, and -5 gives 0.
                                int level = Math.Max(0, Math.Min(100, d));
                                var nvalue = Math.Round(level / (double)100, 2);
                                LogDebug($"[SUCCESS][LEVEL] new = {d}, normalized = {nvalue}");
                                _entity.LevelFeedback(deviceId, nvalue);
                            }

                            return;
                        case Routines.Dashboard.Constants.AttributeIds.Device.ClusterLevelAttributes.
                            SwitchOnPercentBehavior16129:
                            if (newValue != null && int.TryParse(newValue.ToString(), out var testv))
                            {
                                // This attribute is parsed only so it can be logged, and no entity
                                // state changes.
                                LogDebug($"[INFO][SwitchOnPercentBehavior][IGNORED] Value=[{testv}]");
                            }
                            return;
                    }

                    break;
                case Routines.Dashboard.Constants.ClusterIds.ColorControl:
                    switch (attributeId)
                    {
                        case Routines.Dashboard.Constants.AttributeIds.Device.ClusterColorControlAttributes.ColorTemperature_16128:
                            {
                                if (newValue != null && ushort.TryParse(newValue.ToString(), out ushort kelvin))
                                {              
                                    LogDebug($"[SUCCESS][{Name}] ColorTemperature value received {kelvin}");
                                    _entity.KelvinFeedback(deviceId, kelvin);
                                }
                            }
                            return;
                        case Routines.Dashboard.Constants.AttributeIds.Device.ClusterColorControlAttributes
                            .ColorTemperatureKelvinMin_16131:
                            {
                                if (newValue != null && ushort.TryParse(newValue.ToString(), out ushort kelvin))
                                {
                                    LogDebug($"[SUCCESS][{Name}] ColorTemperatureKelvinMin value received= {kelvin}");
                                    // The minimum and maximum temperatures are handed to the
                                    // entity separately, each as soon as it arrives, so nothing
                                    // here checks that min is less than or equal to max.
                                    _entity.SetColorTemperatureMinRange(deviceId, kelvin);
                                }
                            }
                            return;
                        case Routines.Dashboard.Constants.AttributeIds.Device.ClusterColorControlAttributes
                            .ColorTemperatureKelvinMax_16132:
                            {
                                if (newValue != null && ushort.TryParse(newValue.ToString(), out ushort kelvin))
                                {
                                    LogDebug($"[SUCCESS][{Name}] ColorTemperatureKelvinMax value received= {kelvin}");
                                    _entity.SetColorTemperatureMaxRange(deviceId, kelvin);
                                }
                            }
                            return;
                    }
                    break;
            }
            // Logged for clusters that aren't handled and for unknown attributes within the
            // handled clusters. Cases that return earlier never reach this line.
            LogDebug("[ERROR] " + DriverID + " Unsupported |" + Name + "| " + AttributeClusterMapping.GetClusterName(clusterId) + "|" + AttributeClusterMapping.GetAttributeName(attributeId));
        }
    }
}
