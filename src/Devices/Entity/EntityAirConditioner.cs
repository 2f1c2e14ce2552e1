/*
 * Adapts one backend air conditioner to an EntityAirconditioner entity: the constructor builds the
 * entity and registers it with the Platform, and later attribute changes arrive through
 * UpdateAttribute. UpdateAttribute passes each change to UpdateAttributeCore along with two
 * callbacks, which lead to HandleGeneralCluster (name, room, online state) and HandleDeviceCluster
 * (on/off, temperatures, setpoints, system and fan modes). The cluster handler parses the value,
 * rounds numbers and pushes the result to the entity, and ProcessSupportedModes reduces mode lists
 * to six flags. LastSystemMode is the only value this class keeps between calls, and it is used to
 * drop repeated system-mode strings.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;
using Crestron.DeviceDrivers.SDK.EntityModel.Attributes;
using Crestron.DeviceDrivers.EntityModel.Data;
using System.Threading.Tasks;
using Crestron.DeviceDrivers.SDK.Drivers;
namespace VELLERA
{
    /// <summary>
    /// Represents an air conditioner.
    /// </summary>
    public class RoomAirConditioner : DeviceBase, IDevice
    {
        /// <summary>
        /// Kept for registration in the constructor and for the rename and room-change calls made
        /// by HandleGeneralCluster.
        /// </summary>
        private readonly Platform _platform;
        /// <summary>
        /// Created once in the constructor. The same instance is registered with the platform and
        /// receives every later state update.
        /// </summary>
        private readonly EntityAirconditioner _entity;
        /// <summary>
        /// Read from the platform at construction. It is passed to UpdateAttributeCore, room
        /// lookups and Settings, and it prefixes several log lines.
        /// </summary>
        private readonly string DriverID;

        /// <summary>
        /// Holds the last system-mode string that was accepted, and stays null until the first one
        /// arrives. It is set only after validation, and the comparison against it is exact and
        /// case-sensitive, so "cool" followed by "Cool" is still forwarded.
        /// </summary>
        private string LastSystemMode { get; set; } = null;

        /// <summary>
        /// Static and free of instance state, so it writes every message under the "AirConditioner"
        /// category.
        /// </summary>
        static void LogDebug(string message)
        {
            MyLogger.LogDebug("AirConditioner", message);
        }

        public RoomAirConditioner(
            string deviceSubType,
            string id,
            string name,
            int roomId,
            bool online,
            string backendType,
            bool bridgeToMatter,
            bool unableToLoad,
            List<DeviceAttribute> attributes,
            Platform platform)
            : base(deviceSubType, id, name, roomId, online, backendType, bridgeToMatter, unableToLoad, platform.GetDriverId())
        {
            // _platform must be assigned before the next line, because DriverID is read through
            // it.
            _platform = platform;
            DriverID = _platform.GetDriverId();
            Attributes = attributes;

            // set entity as new instance
            _entity = new EntityAirconditioner(id, DriverID);

            _platform.AddDevice(name, Definitions.DeviceUxCategory.Hvac, deviceSubType, backendType, roomId, _entity);
        }

        public override void InitializeAttributes()
        {
            // Adds nothing beyond the base initialization.
            base.InitializeAttributes();
        }

        public override void VirtualSetTileRoomVisibility(string deviceId)
        {
            // Forwards the caller's deviceId, not this device's own id, to the entity.
            _entity.SetTileRoomVisibility(deviceId);
        }

        public override void VirtualSetTileHomeVisibility(string deviceId)
        {
            // Forwards the caller's deviceId to the entity in the same way as the room-visibility
            // call.
            _entity.SetTileHomeVisibility(deviceId);
        }

        protected override bool IsOptionalNonRoutableAttribute(int clusterId, int attributeId)
        {
            // Returns true only for attributes 28, 16131 and 16132 inside cluster 0x0201. The same
            // ids in any other cluster return false, so (0x0202, 28) gives false.
            if (clusterId == 0x0201)
            {
                switch (attributeId)
                {
                    case 28:
                    case 16131:
                    case 16132:
                        return true;
                }
            }

            return false;
        }

        public override void UpdateAttribute(int clusterId, int attributeId, object newValue)
        {
            // The lambdas adapt the two private handlers to the callback shapes. Which handler
            // runs for a given change, and with which deviceId, is decided inside
            // UpdateAttributeCore.
            UpdateAttributeCore(
                clusterId,
                attributeId,
                newValue,
                DriverID,
                (deviceId, attId, value) => HandleGeneralCluster(deviceId, attId, value),
                (deviceId, clusId, attId, value) => HandleDeviceCluster(deviceId, clusId, attId, value));
        }

        private void HandleGeneralCluster(string deviceId, int attributeId, object newValue)
        {
            // Dispatches on attribute id alone. Recognized ids update both the local properties
            // and the platform or entity, and anything else is logged.
            switch (attributeId)
            {
                // Attribute 61448 is recognized but deliberately ignored, apart from a notice in
                // the log.
                case 61448:
                    LogDebug("[NOTICE] " + DriverID + " Skipped for General|" + AttributeClusterMapping.GetAttributeName(attributeId));
                    break;

                case 61441:
                    // Null, non-string and whitespace-only names are rejected. Name is updated
                    // first so that ChangeName and UpdateDeviceLabel both receive the new value.
                    if (newValue is string newName && !string.IsNullOrWhiteSpace(newName))
                    {
                        LogDebug("[RENAME] HandleGeneralCluster newName Att:61441 " + newName); // Debugging
                        Name = newName;
                        _platform.ChangeName(deviceId, Name, BackendType, RoomId);
                        _entity.UpdateDeviceLabel(deviceId, Name);
                    }
                    else
                    {
                        LogDebug($"[ERROR] Invalid Name value for device {deviceId}. Received: {newValue}");
                    }
                    break;

                case 61442:
                    // Accepts a boxed int, or any value whose text parses as an int, so "12"
                    // becomes room 12. RoomId is set before the name lookup, and the resolved name
                    // and id then go to the platform together.
                    if (newValue is int newRoomId || int.TryParse(newValue.ToString(), out newRoomId))
                    {
                        RoomId = newRoomId;
                        string newRoom = BaseRooms.GetRoomNameById(DriverID, RoomId);
                        LogDebug($"[RENAME] HandleGeneralCluster newRoom[{newRoomId}] Name Att:61442 {newRoom}"); // Debugging
                        _platform.ChangeRoom(deviceId, newRoom, newRoomId);
                    }
                    else
                    {
                        LogDebug($"[ERROR] Invalid Room ID value for device {deviceId}. Received: {newValue}");
                    }
                    break;

                case 61443:
                    // Accepts a bool, or text that bool.TryParse understands, such as "true" or
                    // "False". The new state goes to the Online property, then to the entity and
                    // then to Settings, in that order.
                    if (newValue is bool newIsOnline || bool.TryParse(newValue.ToString(), out newIsOnline))
                    {
                        LogDebug($"[{(newIsOnline ? "ONLINE" : "OFFLINE")}][{Name}]");
                        Online = newIsOnline;
                        _entity.ChangeStatus(deviceId, Online);
                        Settings.SetDeviceState(DriverID, deviceId, newIsOnline);
                    }
                    else
                    {
                        LogDebug($"[ERROR] Invalid Online state value for device {deviceId}. Received: {newValue}");
                    }
                    break;

                default:
                    // Any other general attribute is logged as unsupported and changes nothing.
                    LogDebug("[ERROR] " + DriverID + " Unsupported for General|" + AttributeClusterMapping.GetAttributeName(attributeId));
                    break;
            }
        }

        private void HandleDeviceCluster(string deviceId, int clusterId, int attributeId, object newValue)
        {
            // Every recognized attribute returns from inside its case. Reaching the log line at
            // the end therefore means the cluster or attribute was not matched, because each inner
            // break falls through to it.
            switch (clusterId)
            {
                case 0x0006:
                    switch (attributeId)
                    {
                        case 16128:
                            // Values that fail to parse are dropped without a log. A valid value
                            // is applied one second later on a task continuation, and the method
                            // returns at once. The entity then receives "onatt" or "offatt"
                            // through UpdateSystem, the same call that system-mode updates use.
                            if (newValue != null && bool.TryParse(newValue.ToString(), out bool newIsOnState))
                            {
                                Task.Delay(TimeSpan.FromSeconds(1.0)).ContinueWith(_ =>
                                {
                                    LogDebug($"[SUCCESS][{Name}] OnOff value received = {newIsOnState}");
                                    _entity.UpdateSystem(deviceId, newIsOnState ? "onatt" : "offatt");
                                });
                            }
                            return;
                    }
                    break;
                case 0x0201:
                    switch (attributeId)
                    {
                        case 16128:
                            // Rounding to one decimal uses Math.Round's default to-even rule, so
                            // 22.46 becomes 22.5 while 22.25 becomes 22.2. Unparseable values are
                            // skipped silently.
                            if (newValue != null && float.TryParse(newValue.ToString(), out float newLocalTemperature))
                            {
                                double rounded = Math.Round(newLocalTemperature, 1);
                                LogDebug($"[SUCCESS][{Name}] newLocalTemperature = {rounded}");
                                _entity.UpdateDeviceTemperature(deviceId, rounded);
                            }
                            return;
                        case 16129:
                            // The heating and cooling setpoints share one entity method and are
                            // told apart by the "Heat" or "Cool" tag.
                            if (newValue != null && float.TryParse(newValue.ToString(), out float newHeatingSetpoint))
                            {
                                double rounded = Math.Round(newHeatingSetpoint, 1);
                                LogDebug($"[SUCCESS][{Name}] newHeatingSetpoint = {rounded}");
                                _entity.UpdateIncomingSetpoint(deviceId, rounded, "Heat");
                            }
                            return;
                        case 16130:
                            if (newValue != null && float.TryParse(newValue.ToString(), out float newCoolingSetpoint))
                            {
                                double rounded = Math.Round(newCoolingSetpoint, 1);
                                LogDebug($"[SUCCESS][{Name}] newCoolingSetpoint = {rounded}");
                                _entity.UpdateIncomingSetpoint(deviceId, rounded, "Cool");
                            }
                            return;
                        case 16133:
                            // Null, non-string, blank and unknown values are logged and rejected.
                            // Validation ignores case, but the raw string is what gets stored and
                            // sent, so "Cool" passes and is forwarded as "Cool". LastSystemMode is
                            // written before the entity calls, so if UpdateSystem throws, a repeat
                            // of the same value is still skipped.
                            try
                            {
                                if (newValue == null)
                                {
                                    LogDebug($"[ERROR][{Name}] Received null newValue for SystemMode attribute on device {deviceId}.");
                                    return;
                                }

                                if (newValue is string rawValue && !string.IsNullOrWhiteSpace(rawValue))
                                {
                                    // This is the same six-name set that ProcessSupportedModes
                                    // recognizes.
                                    var validModes = new HashSet<string> { "off", "auto", "heat", "cool", "fan", "dry" };

                                    if (validModes.Contains(rawValue.ToLower()))
                                    {
                                        if (LastSystemMode == rawValue)
                                        {
                                            LogDebug($"[SKIP][{Name}] SystemMode update skipped. Value '{rawValue}' matches the current state.");
                                            return; // Skip further processing
                                        }

                                        LastSystemMode = rawValue; // Update the last processed value
                                        _entity.SendMode = rawValue;
                                        _entity.UpdateSystem(deviceId, rawValue); // Call UpdateSystem with validated value
                                        LogDebug($"[SUCCESS][{Name}] SystemMode updated for device {deviceId} to '{rawValue}'.");
                                    }
                                    else
                                    {
                                        LogDebug($"[ERROR][{Name}] Invalid SystemMode value '{rawValue}'. Expected one of: {string.Join(", ", validModes)}.");
                                    }
                                }
                                else
                                {
                                    LogDebug($"[ERROR][{Name}] Invalid newValue for SystemMode attribute. Received type: {newValue.GetType()}, Value: {newValue}.");
                                }
                            }
                            catch (Exception ex)
                            {
                                LogDebug($"[ERROR][{Name}] Exception during SystemMode update: {ex.Message}. Stack Trace: {ex.StackTrace}");
                            }
                            return;
                        case 16134:
                            try
                            {
                                // The supported-modes list is accepted as a JArray, a string[] or
                                // a List<string>. Any other type, including null, is logged, and
                                // exceptions from conversion or from the entity are caught here.
                                if (newValue is Newtonsoft.Json.Linq.JArray jsonArray)
                                {
                                    string[] supportedModes = jsonArray.ToObject<string[]>();
                                    ProcessSupportedModes(deviceId, supportedModes, "SupportedSystemModes");
                                }
                                else if (newValue is string[] directArray)
                                {
                                    ProcessSupportedModes(deviceId, directArray, "SupportedSystemModes");
                                }
                                else if (newValue is List<string> list)
                                {
                                    ProcessSupportedModes(deviceId, list.ToArray(), "SupportedSystemModes");
                                }
                                else
                                {
                                    LogDebug($"[ERROR][{Name}] newSupportedSystemMode received in unexpected format: {newValue?.GetType()}");
                                }
                            }
                            catch (Exception ex)
                            {
                                LogDebug($"[ERROR][{Name}] Exception while processing newSupportedSystemMode: {ex.Message}");
                            }
                            return;
                        case 16139:
                            try
                            {
                                // Takes the same three shapes as 16134, but is labelled
                                // "CurrentAvailibleModes", so the flags go to
                                // UpdateUserAllowedSystem instead of UpdateSupportedSystem.
                                if (newValue is Newtonsoft.Json.Linq.JArray jsonArray)
                                {
                                    string[] currentSupportedModes = jsonArray.ToObject<string[]>();
                                    ProcessSupportedModes(deviceId, currentSupportedModes, "CurrentAvailibleModes");
                                }
                                else if (newValue is string[] directArray)
                                {
                                    ProcessSupportedModes(deviceId, directArray, "CurrentAvailibleModes");
                                }
                                else if (newValue is List<string> list)
                                {
                                    ProcessSupportedModes(deviceId, list.ToArray(), "CurrentAvailibleModes");
                                }
                                else
                                {
                                    LogDebug($"[ERROR][{Name}] newSupportedSystemMode received in unexpected format: {newValue?.GetType()}");
                                }
                            }
                            catch (Exception ex)
                            {
                                LogDebug($"[ERROR][{Name}] Exception while processing newSupportedSystemMode: {ex.Message}");
                            }
                            return;
                        case 16135:
                            // Attributes 16135 to 16138 are the four absolute limits. Each is
                            // parsed, rounded to one decimal and sent to its own entity method,
                            // and bad values are dropped silently.
                            if (newValue != null && float.TryParse(newValue.ToString(), out float newMinHeatSetpoint))
                            {
                                double rounded = Math.Round(newMinHeatSetpoint, 1);
                                LogDebug($"[SUCCESS] AbsoluteMinHeatSetpoint = {rounded}");
                                _entity.UpdateDeviceMinHeatSetPoint(deviceId, rounded);
                            }
                            return;
                        case 16136:
                            if (newValue != null && float.TryParse(newValue.ToString(), out float newMaxHeatSetpoint))
                            {
                                double rounded = Math.Round(newMaxHeatSetpoint, 1);
                                LogDebug($"[SUCCESS] AbsoluteMaxHeatSetpoint = {rounded}");
                                _entity.UpdateDeviceMaxHeatSetPoint(deviceId, rounded);
                            }
                            return;
                        case 16137:
                            if (newValue != null && float.TryParse(newValue.ToString(), out float newMinCoolSetpoint))
                            {
                                double rounded = Math.Round(newMinCoolSetpoint, 1);
                                LogDebug($"[SUCCESS] AbsoluteMinCoolSetpoint = {rounded}");
                                _entity.UpdateDeviceMinCoolSetPoint(deviceId, rounded);
                            }
                            return;
                        case 16138:
                            if (newValue != null && float.TryParse(newValue.ToString(), out float newMaxCoolSetpoint))
                            {
                                double rounded = Math.Round(newMaxCoolSetpoint, 1);
                                LogDebug($"[SUCCESS] AbsoluteMaxCoolSetpoint = {rounded}");
                                _entity.UpdateDeviceMaxCoolSetPoint(deviceId, rounded);
                            }
                            return;
                    }
                    break;
                case 0x0202:
                    switch (attributeId)
                    {
                        case 16128:
                            // The IEnumerable<string> test comes first and matches a string[] or a
                            // List<string>. A JArray enumerates JTokens, not strings, so it
                            // reaches the second branch. A single string is an IEnumerable<char>,
                            // so it ends in the warning.
                            if (newValue is IEnumerable<string> directArray)
                            {
                                LogDebug("[SUCCESS] SupportedFanModes = " + string.Join(", ", directArray));
                                _entity.UpdateSupportedFanModes(deviceId, directArray);
                            }
                            else if (newValue is Newtonsoft.Json.Linq.JArray jsonArray)
                            {
                                var list = jsonArray.ToObject<List<string>>();
                                LogDebug("[SUCCESS] SupportedFanModes = " + string.Join(", ", list));
                                _entity.UpdateSupportedFanModes(deviceId, list);
                            }
                            else
                            {
                                LogDebug($"[WARNING] SupportedFanModes received invalid data: {newValue?.GetType()} - Value: {newValue}");
                            }
                            return;
                        case 16129:
                            // Only a string is accepted. It is passed to SetFanModeState with a
                            // false flag and without a deviceId.
                            if (newValue is string newFanMode)
                            {
                                LogDebug("[SUCCESS] FanMode = " + newFanMode);
                                _entity.SetFanModeState(newFanMode, false);
                            }
                            else
                            {
                                LogDebug($"[WARNING] FanMode received invalid data: {newValue?.GetType()} - Value: {newValue}");
                            }
                            return;
                        case 2:
                            // This value is only logged and is never forwarded, so the entity's
                            // fan state comes from attribute 16129 alone.
                            if (newValue is int || int.TryParse(newValue.ToString(), out int newFanPercent))
                            {
                                LogDebug($"[SKIPPED] FanPercent received was Value: {newValue}, using ATT 16129 Instead 25.28.06");
                            }
                            else
                            {
                                LogDebug($"[ERROR] Invalid Room ID value for device {deviceId}. Received: {newValue}");
                            }
                            return;

                    }
                    break;
            }
            // Logs the cluster and attribute names for any combination that the switch above did
            // not handle.
            LogDebug("[ERROR] " + DriverID + " Unsupported |" + Name + "| " + AttributeClusterMapping.GetClusterName(clusterId) + "|" + AttributeClusterMapping.GetAttributeName(attributeId));
        }

        // CALLED BY HandleDeviceCluster()...
        private void ProcessSupportedModes(string deviceId, string[] supportedModes, string selectedFunction)
        {
            // Every flag starts false, and each recognized name sets its flag regardless of case,
            // so duplicates do no harm. For example, ["Off","COOL","fan","eco"] sets off, cool and
            // fan, and "eco" is logged. An empty array still sends six false flags. A null array
            // or a null element throws, and the caller's catch logs it.
            bool off = false, auto = false, heat = false, cool = false, dry = false, fan = false;

            foreach (var mode in supportedModes)
            {
                switch (mode.ToLower())
                {
                    case "off":
                        off = true;
                        break;
                    case "auto":
                        auto = true;
                        break;
                    case "heat":
                        heat = true;
                        break;
                    case "cool":
                        cool = true;
                        break;
                    case "fan":
                        fan = true;
                        break;
                    case "dry":
                        dry = true;
                        break;
                    default:
                        LogDebug($"[ERROR][{Name}] Unrecognized mode in newSupportedSystemMode: {mode}");
                        break;
                }
            }

            // The label passed by the caller picks the entity method. Any label other than these
            // two builds the flags but sends nothing.
            if (selectedFunction == "SupportedSystemModes")
            {
                LogDebug($"[SUCCESS][{Name}] SupportedSystemModes [Off:{off}][Auto:{auto}][Heat:{heat}][Cool:{cool}][Dry:{dry}][Fan:{fan}]");
                _entity.UpdateSupportedSystem(deviceId, off, auto, heat, cool, dry, fan);
            }
            else if (selectedFunction == "CurrentAvailibleModes")
            {
                LogDebug($"[SUCCESS][{Name}] CurrentAvailibleModes [Off:{off}][Auto:{auto}][Heat:{heat}][Cool:{cool}][Dry:{dry}][Fan:{fan}]");
                _entity.UpdateUserAllowedSystem(deviceId, off, auto, heat, cool, dry, fan);
            }
        }
    }
}
