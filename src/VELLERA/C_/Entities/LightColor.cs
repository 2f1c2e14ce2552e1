/*
 * Represents a tunable colour light. It creates an EntityLightTunable for the device and registers
 * it with the platform as a Light. Incoming attribute updates are passed to UpdateAttributeCore
 * together with two handlers. General attributes update the name, room, or online state and report
 * them back to the platform and Settings. Device-cluster attributes are parsed, scaled to the
 * entity's ranges, and sent to the entity as on/off, level, colour temperature, hue, saturation,
 * temperature range, or colour mode feedback.
 */
using Crestron.DeviceDrivers.API;
using Crestron.DeviceDrivers.EntityModel.Data;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;

namespace VELLERA
{
    public class LightColor : DeviceBase, IDevice
    {
        /// <summary>
        /// Platform that owns the device; it is used for registration, renaming, moving rooms, and
        /// getting the driver id.
        /// </summary>
        private readonly Platform _platform;
        /// <summary>
        /// Entity that receives all feedback; it is created once in the constructor.
        /// </summary>
        private readonly EntityLightTunable _entity;
        /// <summary>
        /// Cached result of the platform's GetDriverId, used in log lines, room lookups, and
        /// Settings writes.
        /// </summary>
        private readonly string DriverID;      

        private static void LogDebug(string message)
        {
            MyLogger.LogDebug("LightColor", message);
        }

        #region Configuration

        private void SetColorState(string lightId,
            double hue, double saturation, double intensity, 
            long colorTemperature, long emulatedColorTemperature, bool? warmDimMode)
        {
        }

        #endregion

        /// <summary>
        /// The entity is built before AddDevice because the platform registration takes it as an
        /// argument.
        /// </summary>
        public LightColor(string deviceSubType, string id, string name, int roomId, bool online, string backendType, bool bridgeToMatter, bool unableToLoad, List<DeviceAttribute> attributes, Platform platform)
            : base(deviceSubType, id, name, roomId, online, backendType, bridgeToMatter, unableToLoad, platform.GetDriverId())
        {
            _platform = platform;
            DriverID = _platform.GetDriverId();
            Attributes = attributes;

            _entity = new EntityLightTunable(id, SetColorState, DriverID);

            _platform.AddDevice(name, Definitions.DeviceUxCategory.Light, deviceSubType, backendType, roomId, _entity);
        }

        public override void InitializeAttributes()
        {
            base.InitializeAttributes();
        }

        #region UpdateAttributes

        /// <summary>
        /// Hands the update to UpdateAttributeCore together with one handler for general attributes
        /// and one for device-cluster attributes, both tied to this driver id.
        /// </summary>
        public override void UpdateAttribute(int clusterId, int attributeId, object newValue)
        {
            UpdateAttributeCore(
                clusterId,
                attributeId,
                newValue,
                DriverID,
                (deviceId, attId, val) => HandleGeneralCluster(deviceId, attId, val),
                (deviceId, clusId, attId, val) => HandleDeviceCluster(deviceId, clusId, attId, val));
        }

        private void HandleGeneralCluster(string deviceId, int attributeId, object newValue)
        {
            switch (attributeId)
            {
                // This attribute is logged as skipped and causes no change.
                case 61448:
                    LogDebug($"[NOTICE] {DriverID} Skipped for General|{AttributeClusterMapping.GetAttributeName(attributeId)}");
                    break;

                case 61441:
                    // Accepts only a non-blank string; the local Name changes before the platform
                    // is told, so ChangeName receives the new value.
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
                    // Accepts a boxed int or any value whose text parses as an int (for example
                    // "12"). The room name is looked up by id before the platform is told.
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

                case 61443:
                    // Accepts a bool or text that bool.TryParse reads (case-insensitively
                    // "true"/"false"). The entity, the Online flag, and the saved Settings state
                    // are all updated together.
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

        /// <summary>
        /// Attributes that are handled return even when parsing fails, so only cluster/attribute
        /// pairs not listed here reach the final "Unsupported" log.
        /// </summary>
        private void HandleDeviceCluster(string deviceId, int clusterId, int attributeId, object newValue)
        {
            switch (clusterId)
            {
                case 6:
                    if (attributeId == 16128)
                    {
                        if (newValue != null && bool.TryParse(newValue.ToString(), out var isOn))
                        {
                            _entity.IsonFeedback(deviceId, isOn);
                            LogDebug($"[SUCCESS][{Name}] OnOff value received = {isOn}");
                        }
                        return;
                    }
                    break;

                case 8:
                    if (attributeId == 16128)
                    {
                        if (newValue != null && int.TryParse(newValue.ToString(), out int level))
                        {
                            // Clamps the level to 0–100 and scales it to 0–1 with two decimals;
                            // for example 57 becomes 0.57, and 150 clamps to 100 and becomes 1.0.
                            int clamped = Math.Max(0, Math.Min(100, level));
                            double normalizedLevel = Math.Round(clamped / 100.0, 2);
                            LogDebug($"[SUCCESS][LEVEL] new = {level}, normalized = {normalizedLevel}");
                            _entity.LevelFeedback(deviceId, normalizedLevel);
                        }
                        return;
                    }
                    else if (attributeId == 16129)
                    {
                        // The value is parsed only so it can be logged; nothing is sent to the
                        // entity.
                        if (newValue != null && int.TryParse(newValue.ToString(), out int switchOnPercentBehaviorAttribute))
                        {
                            LogDebug($"[INFO][SwitchOnPercentBehavior][IGNORED] Value=[{switchOnPercentBehaviorAttribute}]");
                        }
                        return;
                    }
                    break;

                case 768:
                    if (attributeId == 16128)
                    {
                        // Must parse as ushort, so negative values or values above 65535 are
                        // dropped silently.
                        if (newValue != null && ushort.TryParse(newValue.ToString(), out ushort kelvin))
                        {
                            LogDebug($"[SUCCESS][COLORTEMP] new = {kelvin}");
                            _entity.KelvinFeedback(deviceId, kelvin);
                        }
                        return;
                    }
                    else if (attributeId == 16129)
                    {
                        if (newValue != null && double.TryParse(newValue.ToString(), out double hue))
                        {
                            // Treats the raw hue as degrees: 180 becomes 0.5, and 400 gives 1.11,
                            // which is clamped to 1.0.
                            double normalizedHue = Math.Round(ClampHue(hue / 360.0), 2);
                            LogDebug($"[SUCCESS][HUE] new = {hue}, normalizedHue = {normalizedHue}");
                            _entity.HueFeedback(deviceId, normalizedHue);
                        }
                        return;
                    }
                    else if (attributeId == 16130)
                    {
                        if (newValue != null && double.TryParse(newValue.ToString(), out double sat))
                        {
                            // Treats saturation as a percentage: 50 becomes 0.5, and 254 gives
                            // 2.54, which is clamped to 1.0.
                            double normalizedSat = Math.Round(ClampSaturation(sat / 100.0), 2);
                            LogDebug($"[SUCCESS][SATURATION] new = {sat}, normalized Saturation = {normalizedSat}");
                            _entity.SatFeedback(deviceId, normalizedSat);
                        }
                        return;
                    }
                    else if (attributeId == 16131)
                    {
                        // Parse and use the color temperature range
                        if (newValue != null && ushort.TryParse(newValue.ToString(), out ushort MinTemperature))
                        {
                            LogDebug($"[SUCCESS][{Name}] ColorTemperatureKelvinMin value received= {MinTemperature}");
                            // Sets the lower end of the entity's colour temperature range; the
                            // next branch sets the upper end.
                            _entity.SetColorTemperatureMinRange(deviceId, MinTemperature);
                        }
                        return;
                    }
                    else if (attributeId == 16132)
                    {
                        // Parse and use the color temperature range
                        if (newValue != null && ushort.TryParse(newValue.ToString(), out ushort MaxTemperature))
                        {
                            LogDebug($"[SUCCESS][{Name}] ColorTemperatureKelvinMax value received= {MaxTemperature}");
                            _entity.SetColorTemperatureMaxRange(deviceId, MaxTemperature);
                        }
                        return;
                    }
                    else if (attributeId == 16133)
                    {
                        try
                        {
                            // Only the exact lower-case strings "hs" or "ct" are forwarded; any
                            // other value or type is logged and ignored.
                            if (newValue is string colorMode && (colorMode == "hs" || colorMode == "ct"))
                            {
                                LogDebug($"[SUCCESS][COLORMODE] ColorModeAttribute set to '{colorMode}'");
                                _entity.LightMode(deviceId, colorMode);
                            }
                            else
                            {
                                LogDebug($"[ERROR][{Name}] Expected 'hs' or 'ct' for ColorModeAttribute but received {newValue} of type {newValue?.GetType().Name}.");
                            }
                        }
                        catch (Exception ex)
                        {
                            LogDebug($"[ERROR][{Name}] Exception during ColorModeAttribute update: {ex.Message}. Stack Trace: {ex.StackTrace}");
                        }
                        return;
                    }
                    break;
            }

            // Reached for an unknown cluster, or for a known cluster with an attribute that is not
            // listed.
            LogDebug($"[ERROR] {DriverID} Unsupported |{Name}| {AttributeClusterMapping.GetClusterName(clusterId)}|{AttributeClusterMapping.GetAttributeName(attributeId)}");
        }

        /// <summary>
        /// Limits a normalised hue to the range 0 to 1.
        /// </summary>
        internal static double ClampHue(double value) => Math.Max(0.0, Math.Min(1.0, value));

        /// <summary>
        /// Limits a normalised saturation to the range 0 to 1.
        /// </summary>
        internal static double ClampSaturation(double value) => Math.Max(0.0, Math.Min(1.0, value));
        #endregion
    }
}
