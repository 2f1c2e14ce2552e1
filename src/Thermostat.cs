/*
 * Connects one thermostat device to the Crestron entity model. The constructor creates an
 * EntityThermostat and registers it with the platform. Incoming attribute changes arrive through
 * UpdateAttribute, which passes them to UpdateAttributeCore together with two handlers. General
 * attributes change the name, the room or the online state and pass each change on to the
 * platform, the entity or Settings. Cluster 513 attributes are parsed, rounded to one decimal
 * place and forwarded to the entity. LastSystemMode is shared by both mode attributes so that a
 * mode equal to the last one sent is not sent again.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using Crestron.DeviceDrivers.API;
using Crestron.DeviceDrivers.EntityModel;

namespace VELLERA
{
    /// <summary>
    /// Holds the entity that all updates go to, plus a cached driver id and the last system mode
    /// sent. Each incoming attribute ends in either one entity or platform call or a log line.
    /// </summary>
    public class Thermostat : DeviceBase, IDevice
    {
        private readonly Platform _platform;
        private readonly EntityThermostat _entity;
        /// <summary>
        /// Last mode string passed to the entity by SystemModeNum or SystemMode. It starts as null,
        /// so the first valid mode from either attribute is never treated as a repeat.
        /// </summary>
        private string LastSystemMode { get; set; } = null;
        /// <summary>
        /// Cached from the platform once, then used for log prefixes, room name lookup, Settings
        /// and UpdateAttributeCore.
        /// </summary>
        private readonly string DriverID;

        /// <summary>
        /// The base constructor gets platform.GetDriverId() directly because the base call runs
        /// before the body, while _platform is still unassigned.
        /// </summary>
        public Thermostat(string deviceSubType, string id, string name, int roomId, bool online, string backendType, bool bridgeToMatter, bool unableToLoad, List<DeviceAttribute> attributes, Platform platform) : base(deviceSubType, id, name, roomId, online, backendType, bridgeToMatter, unableToLoad, platform.GetDriverId())
        {
            _platform = platform;
            DriverID = _platform.GetDriverId();

            Attributes = attributes; // Use shared attribute list                              
            // The entity must exist before AddDevice, which receives it. The same instance then
            // gets every later update from this class.
            _entity = new EntityThermostat(id, DriverID);
            _platform.AddDevice(name, Definitions.DeviceUxCategory.Hvac, deviceSubType, backendType, roomId, _entity);
        }

        // Static logging method for the class
        private static void LogDebug(string message)
        {
            MyLogger.LogDebug("Thermostat", message);
        }

        /// <summary>
        /// Adds nothing to the base initialization. The override only delegates.
        /// </summary>
        public override void InitializeAttributes()
        {
            // Call base class method to initialize the attributes
            base.InitializeAttributes();
        }

        /// <summary>
        /// The room tile, home tile and HVAC mode tile visibility calls all forward the device id
        /// unchanged to the entity.
        /// </summary>
        public override void VirtualSetTileRoomVisibility(string deviceId)
        {
            _entity.SetTileRoomVisibility(deviceId);
        }
        public override void VirtualSetTileHomeVisibility(string deviceId)
        {
            _entity.SetTileHomeVisibility(deviceId);
        }

        public override void VirtualSetTileHVACMODESVisibility(string deviceId)
        {
            _entity.SetTileHVACMODESVisibility(deviceId);
        }

        /// <summary>
        /// Returns true only for attributes 16132 and 28 of cluster 513. Every other cluster and
        /// attribute pair gives false.
        /// </summary>
        protected override bool IsOptionalNonRoutableAttribute(int clusterId, int attributeId)
        {
            if (clusterId == 513 &&
                (attributeId == 16132 ||    // newOutdoorTemperature
                 attributeId == 28))    // ControlSequenceOfOperation
                return true;

            return false;
        }

        public override void UpdateAttribute(int clusterId, int attributeId, object newValue)
        {
            // Both handlers go in as delegates together with DriverID. Which handler receives a
            // given attribute is decided inside UpdateAttributeCore, not here.
            UpdateAttributeCore(clusterId, attributeId, newValue, DriverID, HandleGeneralCluster, HandleDeviceCluster);
        }

        private void HandleGeneralCluster(string deviceId, int attributeId, object newValue)
        {
            switch (attributeId)
            {
                // This attribute is logged as skipped and changes no state.
                case 61448:
                    LogDebug($"[NOTICE] {DriverID} Skipped for General|{AttributeClusterMapping.GetAttributeName(attributeId)}");
                    break;

                // Accepts only a non-blank string. Any other type, an empty string or whitespace
                // is logged and the current name is kept.
                case 61441:
                    // Ensure that newValue is of the expected type (string)
                    if (newValue is string newName && !string.IsNullOrWhiteSpace(newName)) // Ensure newName is a non-null and non-whitespace string
                    {
                        LogDebug("[RENAME] HandleGeneralCluster newName Att:61441 " + newName);
                        // Name is set first because the next two calls read the property rather
                        // than newName.
                        Name = newName; // Update the device name

                        _platform.ChangeName(deviceId, Name, BackendType, RoomId);
                        _entity.UpdateDeviceLabel(deviceId, Name);

                    }
                    else
                    {
                        LogDebug($"[ERROR] Invalid Name value for device {deviceId}. Received: {newValue}");
                    }
                    break;

                // Accepts a boxed int, or any value whose text parses as an int. For example, the
                // string "7" gives room 7 and "7.5" is rejected.
                case 61442:
                    // Ensure that newValue is of the expected type (integer) for RoomId
                    if (newValue is int newRoomId || int.TryParse(newValue.ToString(), out newRoomId))
                    {
                        RoomId = newRoomId; // Update the device room by ID
                        // The lookup reads RoomId after the assignment, so it resolves the name of
                        // the new room, not the old one.
                        string RoomName = BaseRooms.GetRoomNameById(DriverID, RoomId);
                        LogDebug($"[RENAME] HandleGeneralCluster newRoom[{newRoomId}] Name Att:61442 {RoomName}");

                        // Update both room id and room name
                        _platform.ChangeRoom(deviceId, RoomName, newRoomId);
                    }
                    else
                    {
                        LogDebug($"[ERROR] Invalid Room ID value for device {deviceId}. Received: {newValue}");
                    }
                    break;

                // Accepts a boxed bool or text that bool.TryParse accepts, which ignores case. For
                // example, "False" gives false and "0" is rejected.
                case 61443:
                    // Ensure that newValue is of the expected type (bool)
                    if (newValue is bool newState || bool.TryParse(newValue.ToString(), out newState))
                    {
                        LogDebug("[" + (newState ? "ONLINE" : "OFFLINE") + "][" + Name + "]");
                        // The new state is written to three places in order: this property, the
                        // entity status, then the persisted Settings entry for this driver and
                        // device.
                        this.Online = newState; // Update the device online state

                        _entity.ChangeStatus(deviceId, Online);

                        Settings.SetDeviceState(DriverID, deviceId, newState);

                    }
                    else
                    {
                        LogDebug($"[ERROR] Invalid Online state value for device {deviceId}. Received: {newValue}");
                    }

                    break;

                default:
                    LogDebug("[ERROR] " + DriverID + " Unsupported for General|" + AttributeClusterMapping.GetAttributeName(attributeId));
                    break;
            }
        }

        // Function to handle thermostat-specific device clusters
        private void HandleDeviceCluster(string deviceId, int clusterId, int attributeId, object newValue)
        {
            // Only cluster 513 is handled. Any other cluster goes to the outer default and is only
            // logged.
            switch (clusterId)
            {
                case 513: // Thermostat-related attributes
                    switch (attributeId)
                    {
                        case 16128: // newLocalTemperature
                            // Values that are null or do not parse as a float are dropped without
                            // a log line. A parsed value is rounded to one decimal place, for
                            // example 21.46 becomes 21.5.
                            if (newValue != null && float.TryParse(newValue.ToString(), out float parsedLocalTemperature))
                            {
                                double roundedLocalTemperature = Math.Round(parsedLocalTemperature, 1); // Round to 1 decimal place
                                LogDebug($"[SUCCESS][{Name}] newLocalTemperature = {roundedLocalTemperature}");
                                _entity.UpdateDeviceTemperature(deviceId, roundedLocalTemperature);
                            }
                            break;

                        case 16129: // Heating newSetpoint
                            if (newValue != null && float.TryParse(newValue.ToString(), out float parsedHeatingSetpoint))
                            {
                                double roundedHeatingSetpoint = Math.Round(parsedHeatingSetpoint, 1);
                                LogDebug($"[SUCCESS][{Name}] newHeatingSetpoint = {roundedHeatingSetpoint}");
                                // "Heat" tells the entity which setpoint this value belongs to.
                                // The cooling case passes "Cool" to the same method.
                                _entity.UpdateIncomingSetpoint(deviceId, roundedHeatingSetpoint, "Heat");
                            }
                            break;

                        case 16130: // Cooling newSetpoint
                            if (newValue != null && float.TryParse(newValue.ToString(), out float parsedCoolingSetpoint))
                            {
                                double roundedCoolingSetpoint = Math.Round(parsedCoolingSetpoint, 1);
                                LogDebug($"[SUCCESS][{Name}] newCoolingSetpoint = {roundedCoolingSetpoint}");
                                _entity.UpdateIncomingSetpoint(deviceId, roundedCoolingSetpoint, "Cool");
                            }
                            break;

                        case 16131: // SystemModeNum
                            // Maps a number to a preset name. For example, 3 becomes
                            // "hvaceconomy". Anything outside 0 to 4 becomes "Unknown", which is
                            // logged here and then skipped by the check below.
                            if (newValue != null && int.TryParse(newValue.ToString(), out int parsedSystemModeNum))
                            {
                                string systemMode = parsedSystemModeNum switch
                                {
                                    0 => "hvacauto",
                                    1 => "hvaccomfort",
                                    2 => "hvacstandby",
                                    3 => "hvaceconomy",
                                    4 => "hvacprotect",
                                    _ => "Unknown" // Default case
                                };

                                if (systemMode == "Unknown")
                                {
                                    LogDebug($"[ERROR][{Name}] Received an unrecognized SystemModeNum: {parsedSystemModeNum}");
                                }

                                // A break here leaves the whole 16131 case, so EnsureHVACModes and
                                // the preset apply do not run for a repeated or unknown mode.
                                if (LastSystemMode == systemMode || systemMode == "Unknown")
                                {
                                    LogDebug($"[SKIP][{Name}] SystemMode update skipped. Value '{systemMode}' matches the current state.");
                                    break; // Skip updating the SystemMode if the value is the same
                                }
                                else
                                {
                                    // The cache is updated before the entity calls, so a second
                                    // identical value arriving later is skipped even if those
                                    // calls fail.
                                    LastSystemMode = systemMode; // Cache the state                                    
                                    _entity.SendMode = systemMode;

                                }


                                LogDebug($"[SUCCESS][{Name}] newSystemMode = {systemMode} ({parsedSystemModeNum})");
                                // HVAC modes are ensured on the entity before the preset is
                                // applied.
                                _entity.EnsureHVACModes(deviceId);
                                _entity.ApplyIncomingHvacPresetFromBackend(deviceId, systemMode);
                            }
                            break;

                        // Handles a mode given as text. Validity is checked on the lowercased
                        // value, but the string as received is what gets cached, compared and
                        // sent. For example, "Heat" passes and is sent as "Heat".
                        case 16133: // SystemMode
                            try
                            {
                                // Ensure newValue is not null
                                if (newValue == null)
                                {
                                    LogDebug($"[ERROR][{Name}] Received null newValue for SystemMode attribute on device {deviceId}.");
                                    // A break inside the try exits the 16133 case directly, so
                                    // none of the entity calls run.
                                    break;
                                }

                                // Check if the newValue is a valid string
                                if (newValue is string systemMode && !string.IsNullOrWhiteSpace(systemMode))
                                {
                                    // A new set is built on each call. Its contents also appear in
                                    // the error message when a value is rejected.
                                    var validModes = new HashSet<string>
                            {
                                "off", "auto", "heat", "cool", "fan", "dry"
                            };

                                    // Process the system mode if it's valid
                                    if (validModes.Contains(systemMode.ToLower()))
                                    {
                                        // Reads the same cache as SystemModeNum. A preset name
                                        // stored there never equals one of these base modes, so
                                        // switching from a preset to a base mode always goes
                                        // through.
                                        if (LastSystemMode == systemMode)
                                        {
                                            LogDebug($"[SKIP][{Name}] SystemMode update skipped. Value '{systemMode}' matches the current state.");
                                            break; // Skip updating the SystemMode if the value is the same
                                        }
                                        else
                                        {
                                            LastSystemMode = systemMode; // Cache the state                                    
                                            _entity.SendMode = systemMode;

                                        }

                                        // PendingHVACMode is set before UpdateSystem, so the
                                        // entity already holds the pending mode when the system
                                        // update runs.
                                        _entity.PendingHVACMode = systemMode;
                                        LogDebug($"[STARTUP][SYSTEM_MODE][{Name}][{deviceId}] Applying base mode immediately: {systemMode}");
                                        _entity.UpdateSystem(deviceId, systemMode);
                                        LogDebug($"[SUCCESS][{Name}] SystemMode updated for device {deviceId} to '{systemMode}'.");
                                    }
                                    else
                                    {
                                        // Log invalid mode value
                                        LogDebug($"[ERROR][{Name}] Invalid SystemMode value '{systemMode}'. Expected one of: {string.Join(", ", validModes)}.");
                                    }
                                }
                                else
                                {
                                    // Log invalid type or empty string case
                                    LogDebug($"[ERROR][{Name}] Invalid newValue for SystemMode attribute. Received type: {newValue.GetType()}, Value: {newValue}.");
                                }
                            }
                            catch (Exception ex)
                            {
                                // Any exception is logged with its message and stack trace and is
                                // not rethrown, so one bad value does not stop later attribute
                                // updates.
                                LogDebug($"[ERROR][{Name}] Exception during SystemMode update: {ex.Message}. Stack Trace: {ex.StackTrace}");
                            }
                            break;

                        // Three input shapes are accepted: a Json.NET array, a string array or a
                        // list of strings. All three become a string array. A null value reaches
                        // the else branch, where newValue?.GetType() logs an empty type instead of
                        // throwing.
                        case 16134: // newSupportedSystemMode ()
                            try
                            {
                                if (newValue is Newtonsoft.Json.Linq.JArray jArray)
                                {
                                    // If the array holds elements that cannot convert to strings,
                                    // ToObject throws and the catch below logs it.
                                    var newSystems = jArray.ToObject<string[]>(); // convert JArray to string[]
                                    ProcessSupportedModes(deviceId, newSystems, "SupportedSystemModes");
                                }
                                else if (newValue is string[] newSystems)
                                {
                                    ProcessSupportedModes(deviceId, newSystems, "SupportedSystemModes");
                                }
                                else if (newValue is List<string> systemList)
                                {
                                    ProcessSupportedModes(deviceId, systemList.ToArray(), "SupportedSystemModes");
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
                            break;

                        // Parsed exactly like the supported list, but the different tag passed on
                        // makes ProcessSupportedModes update the user-allowed set instead.
                        case 16139: // CurrentAvailibleModes ()
                            try
                            {
                                if (newValue is Newtonsoft.Json.Linq.JArray jArray)
                                {
                                    var newSystems = jArray.ToObject<string[]>(); // convert JArray to string[]
                                    ProcessSupportedModes(deviceId, newSystems, "CurrentAvailibleModes");
                                }
                                else if (newValue is string[] newSystems)
                                {
                                    ProcessSupportedModes(deviceId, newSystems, "CurrentAvailibleModes");
                                }
                                else if (newValue is List<string> systemList)
                                {
                                    ProcessSupportedModes(deviceId, systemList.ToArray(), "CurrentAvailibleModes");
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
                            break;

                        case 16135: // AbsoluteMinHeatSetpoint
                            // The absolute limits follow the same rule as the setpoints: they are
                            // parsed as floats, rounded to one decimal place and sent to one
                            // entity method each. Unparsable values are ignored without a log
                            // line.
                            if (newValue != null && float.TryParse(newValue.ToString(), out float parsedMinHeatSetpoint))
                            {
                                double roundedMinHeatSetpoint = Math.Round(parsedMinHeatSetpoint, 1);
                                LogDebug($"[SUCCESS][{Name}] AbsoluteMinHeatSetpoint = {roundedMinHeatSetpoint}");
                                _entity.UpdateDeviceMinHeatSetPoint(deviceId, roundedMinHeatSetpoint);
                            }
                            break;

                        case 16136: // AbsoluteMaxHeatSetpoint
                            if (newValue != null && float.TryParse(newValue.ToString(), out float parsedMaxHeatSetpoint))
                            {
                                double roundedMaxHeatSetpoint = Math.Round(parsedMaxHeatSetpoint, 1);
                                LogDebug($"[SUCCESS][{Name}] AbsoluteMaxHeatSetpoint = {roundedMaxHeatSetpoint}");
                                _entity.UpdateDeviceMaxHeatSetPoint(deviceId, roundedMaxHeatSetpoint);
                            }
                            break;

                        // The cooling limits are handled the same way as the heating limits, each
                        // sent to its own entity method.
                        case 16137: // AbsoluteMinCoolSetpoint
                            if (newValue != null && float.TryParse(newValue.ToString(), out float parsedMinCoolSetpoint))
                            {
                                double roundedMinCoolSetpoint = Math.Round(parsedMinCoolSetpoint, 1);
                                LogDebug($"[SUCCESS][{Name}] AbsoluteMinCoolSetpoint = {roundedMinCoolSetpoint}");
                                _entity.UpdateDeviceMinCoolSetPoint(deviceId, roundedMinCoolSetpoint);
                            }
                            break;

                        case 16138: // AbsoluteMaxCoolSetpoint
                            if (newValue != null && float.TryParse(newValue.ToString(), out float parsedMaxCoolSetpoint))
                            {
                                double roundedMaxCoolSetpoint = Math.Round(parsedMaxCoolSetpoint, 1);
                                LogDebug($"[SUCCESS][{Name}] AbsoluteMaxCoolSetpoint = {roundedMaxCoolSetpoint}");
                                _entity.UpdateDeviceMaxCoolSetPoint(deviceId, roundedMaxCoolSetpoint);
                            }
                            break;


                        // Any other cluster 513 attribute, including the two reported as optional
                        // above, is logged as unsupported here.
                        default:
                            LogDebug($"[ERROR] {DriverID} Unsupported |{Name}| {AttributeClusterMapping.GetClusterName(clusterId)}|{AttributeClusterMapping.GetAttributeName(attributeId)}");
                            break;
                    }
                    break;


                default:
                    LogDebug($"[ERROR] {DriverID} Unsupported |{Name}| {AttributeClusterMapping.GetClusterName(clusterId)}|{AttributeClusterMapping.GetAttributeName(attributeId)}");
                    break;
            }
        }

        /// <summary>
        /// Reduces a mode list to four flags and sends them to the entity method chosen by
        /// selectedFunction. Every flag starts false, so a mode missing from the list is reported
        /// as unsupported. An empty array sends all four as false.
        /// </summary>
        private void ProcessSupportedModes(string deviceId, string[] supportedModes, string selectedFunction)
        {
            // Default values for each mode
            bool offSupported = false;
            bool autoSupported = false;
            bool heatSupported = false;
            bool coolSupported = false;
          
            // Matching ignores case and duplicate entries are harmless. For example, ["Heat",
            // "OFF", "heat"] gives Off true, Heat true, Auto false and Cool false. A null entry
            // throws at ToLower, and both callers catch and log that exception.
            foreach (var mode in supportedModes)
            {
                switch (mode.ToLower())
                {
                    case "off":
                        offSupported = true;
                        break;
                    case "auto":
                        autoSupported = true;
                        break;
                    case "heat":
                        heatSupported = true;
                        break;
                    case "cool":
                        coolSupported = true;
                        break;
                    // "fan" and "dry" are recognized and logged, but no flag is set for them, so
                    // they never reach the entity.
                    case "fan":
                        LogDebug($"[NOTICE][{Name}] fan Supports Removed for TH on v25.08.06");
                        break;
                    case "dry":
                        LogDebug($"[NOTICE][{Name}] dry Supports Removed for TH on v25.08.06");
                        break;

                    default:
                        // An unknown mode is logged without stopping the loop, so the remaining
                        // entries are still counted.
                        LogDebug($"[ERROR][{Name}] Unrecognized mode in newSupportedSystemMode: {mode}");
                        break;
                }
            }

            // Only these two tags send anything. Any other string would compute the flags and
            // discard them.
            if (selectedFunction == "SupportedSystemModes")
            {
                LogDebug($"[SUCCESS][{Name}] SupportedSystemModes [Off:{offSupported}][Auto:{autoSupported}][Heat:{heatSupported}][Cool:{coolSupported}]");
                _entity.UpdateSupportedSystem (deviceId, offSupported, autoSupported, heatSupported, coolSupported);
            }
            else if (selectedFunction == "CurrentAvailibleModes")
            {
                LogDebug($"[SUCCESS][{Name}] CurrentAvailibleModes [Off:{offSupported}][Auto:{autoSupported}][Heat:{heatSupported}][Cool:{coolSupported}]");
                // The same four flags go to the user-allowed set instead of the supported set.
                _entity.UpdateUserAllowedSystem (deviceId, offSupported, autoSupported, heatSupported, coolSupported);
            }
        }
    }
}
