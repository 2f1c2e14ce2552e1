/*
 * Wraps one generic device: the constructor registers an EntityGenericDevice with the platform
 * under the Scanner category, and later attribute updates are pushed to that entity.
 * UpdateAttribute hands each (cluster, attribute, value) update to the base UpdateAttributeCore
 * together with two callbacks. The general callback handles the Disc text, name, room and online
 * state. The device callback handles the proprietary cluster 64513: boolean, integer, decimal and
 * text values, plus their on/off texts, unit and decimal places. Values are accepted loosely
 * through type checks or parsing of ToString. Values that cannot be used are either logged or
 * silently dropped, and decimal values reach the entity only after a one-second background delay.
 */
using System;
using System.Threading.Tasks;
using System.Collections.Generic;
using static VELLERA.MyLogger;

namespace VELLERA
{
    /// <summary>
    /// Shared device state lives in the base properties Name, RoomId and Online, which only the
    /// general-cluster handler changes here.
    /// </summary>
    public class GenericDevice : DeviceBase, IDevice
    {
        private readonly Platform _platform;
        /// <summary>
        /// The single entity created in the constructor; every status, title and visibility change
        /// for this device goes through it.
        /// </summary>
        private readonly EntityGenericDevice _entity;
        /// <summary>
        /// Read from the platform once and also given to the base constructor; used for room-name
        /// lookups, persisted state and log text.
        /// </summary>
        private readonly string DriverID;

        /// <summary>
        /// Takes one argument and tags every message with "GenericDevice", so single-argument
        /// LogDebug calls in this class resolve here rather than to the statically imported logger.
        /// </summary>
        private static void LogDebug(string message)
        {
            MyLogger.LogDebug("GenericDevice", message);
        }

        public GenericDevice(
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
        ) : base(
            deviceSubType, 
            id, 
            name, 
            roomId, 
            online, 
            backendType, 
            bridgeToMatter,
            unableToLoad,
            platform.GetDriverId())
        {
            _platform = platform;
            DriverID = _platform.GetDriverId();
            Attributes = attributes;
            // The entity must exist before AddDevice, which receives it as the device's
            // platform-side representation.
            _entity = new EntityGenericDevice(id, DriverID);
            _platform.AddDevice(name, Definitions.DeviceUxCategory.Scanner, deviceSubType, backendType, roomId, _entity);
        }


        /// <summary>
        /// Adds nothing beyond the base behaviour.
        /// </summary>
        public override void InitializeAttributes()
        {
            base.InitializeAttributes();
        }

        public override void VirtualSetTileRoomVisibility(string deviceId)
        {
            // Visibility changes are forwarded unchanged to the entity.
            _entity.SetTileRoomVisibility(deviceId);
        }

        public override void VirtualSetTileHomeVisibility(string deviceId)
        {
            _entity.SetTileHomeVisibility(deviceId);
        }


        public override void UpdateAttribute(int clusterId, int attributeId, object newValue)
        {
            // The general handler receives no cluster id, while the device handler gets both
            // cluster and attribute ids.
            UpdateAttributeCore(clusterId, attributeId, newValue, DriverID,
                (deviceId, atId, val) => HandleGeneralCluster(deviceId, atId, val),
                (deviceId, clId, atId, val) => HandleDeviceCluster(deviceId, clId, atId, val)
            );
        }

        // General cluster (e.g., device name, room, online state)
        private void HandleGeneralCluster(string deviceId, int attributeId, object newValue)
        {
            switch (attributeId)
            {
                case 0xF008: // 61448 - Disc
                    // Null logs a warning and sends nothing. A non-string value becomes null
                    // through the "as" cast, so an int 5 is sent as empty Disc text rather than
                    // "5".
                    if (newValue != null)
                    {
                        string newStatus = newValue as string;
                        if (string.IsNullOrEmpty(newStatus))
                        {
                            _entity.UpdateStatusText(deviceId, "Disc", "");
                            LogDebug("[INFO][" + Name + "] Text device 'Disc' updated with empty value.");
                        }
                        else
                        {
                            _entity.UpdateStatusText(deviceId, "Disc", newStatus);
                            LogDebug($"[SUCCESS][" + Name + "] Text device 'Disc' (Value: " + newStatus + ")");
                        }
                    }
                    else
                    {
                        LogDebug("[WARNING][" + Name + "] newValue was null for device 'Disc'. No update sent.");
                    }
                    break;
                case 0xF001: // Name
                    // A non-string or whitespace-only name is rejected. Otherwise the platform is
                    // renamed first, then the entity title is updated.
                    if (newValue is string newEndpoint && !string.IsNullOrWhiteSpace(newEndpoint))
                    {
                        LogDebug("[RENAME] HandleGeneralCluster newName Att:61441 " + newEndpoint);
                        Name = newEndpoint;
                        _platform.ChangeName(deviceId, Name, BackendType, RoomId);
                        _entity.UpdateStatusTitle(deviceId, Name);
                    }
                    else
                        LogDebug($"[ERROR] Invalid Name value for device {deviceId}. Received: {newValue}");
                    break;

                case 0xF002: // Room
                                  // Added null and type checking for RoomId
                    int parsedRoomId;
                    // Accepts an int directly or any value whose ToString parses: "12" becomes 12.
                    // Null gives a null string, TryParse fails, and the case exits leaving RoomId
                    // unchanged.
                    if (newValue is int intValue)
                        parsedRoomId = intValue;
                    else if (!int.TryParse(newValue?.ToString(), out parsedRoomId))
                    {
                        LogDebug($"[ERROR] Invalid Room ID value for device {deviceId}. Received: {newValue}");
                        break;
                    }

                    // RoomId is assigned before the lookup because the room name is resolved from
                    // the new id.
                    RoomId = parsedRoomId;
                    var roomName = BaseRooms.GetRoomNameById(DriverID, RoomId);
                    LogDebug($"[RENAME] HandleGeneralCluster newRoom[{RoomId}] Name Att:61442 {roomName}");
                    _platform.ChangeRoom(deviceId, roomName, RoomId);
                    break;

                case 0xF003: // Online
                             // Standardized boolean parsing for Online state
                    bool parsedOnline;
                    // Accepts a bool or text that bool.TryParse accepts, which ignores case
                    // ("True", "false"). "1" or null fails and leaves Online unchanged.
                    if (newValue is bool boolValue)
                        parsedOnline = boolValue;
                    else if (!bool.TryParse(newValue?.ToString(), out parsedOnline))
                    {
                        LogDebug($"[ERROR] Invalid Online state value for device {deviceId}. Received: {newValue}");
                        break;
                    }

                    LogDebug(!parsedOnline ? "[OFFLINE][" + Name + "]" : "[ONLINE][" + Name + "]");
                    Online = parsedOnline;
                    _entity.ChangeStatus(deviceId, Online);
                    // The online state is also persisted per driver and device, apart from the
                    // entity status.
                    Settings.SetDeviceState(DriverID, deviceId, parsedOnline);
                    break;

                default:
                    // Log unsupported attributes from the General cluster
                    LogDebug("[ERROR] " + DriverID + " Unsupported for General|" + AttributeClusterMapping.GetAttributeName(attributeId));
                    break;
            }
        }


        private void HandleDeviceCluster(string deviceId, int clusterId, int attributeId, object newValue)
        {
            switch (clusterId)
            {
                // Cluster 64513 is the only cluster handled here. Each attribute case returns,
                // even when its value is rejected, so the unsupported log below is reached only
                // for other clusters or unknown attribute ids.
                case 64513: // Proprietary Cluster
                    switch (attributeId)
                    {
                        case 61441: // ValueBool
                            // A value that does not parse as a bool is dropped without any log.
                            if (newValue != null && bool.TryParse(newValue.ToString(), out bool boolValue))
                            {
                                _entity.UpdateStatusBool(deviceId, boolValue);
                                LogDebug($"[SUCCESS][{Name}] Boolean device (Value {boolValue})");
                            }
                            return;

                        case 61445: // Status Text Off
                            if (newValue != null)
                            {
                                _entity.UpdateStatusText(deviceId, "OffText", newValue.ToString());
                                LogDebug($"[SUCCESS][{Name}] Boolean device (Status Text For Off: {newValue})");
                            }
                            return;

                        case 61446: // Status Text On
                            if (newValue != null)
                            {
                                _entity.UpdateStatusText(deviceId, "OnText", newValue.ToString());
                                LogDebug($"[SUCCESS][{Name}] Boolean device (Status Text For On: {newValue})");
                            }
                            return;

                        case 61442: // ValueInt
                            // Parsed as a long, so "3.5" fails and is dropped silently.
                            if (newValue != null && long.TryParse(newValue.ToString(), out long longValue))
                            {
                                _entity.UpdateStatusLong(deviceId, "Value Int", longValue);
                                LogDebug($"[SUCCESS][{Name}] Int device (Value Int {longValue})");
                            }
                            return;

                        case 61447: // Unit
                            if (newValue != null)
                            {
                                _entity.UpdateStatusText(deviceId, "Unit", newValue.ToString());
                                LogDebug($"[SUCCESS][{Name}] Device (Numeric Unit: {newValue})");
                            }
                            return;

                        case 61443: // Decimal
                            // Parsing uses the invariant culture, so "1.5" is read with a point as
                            // the decimal separator whatever the system locale is.
                            if (newValue != null && decimal.TryParse(newValue.ToString(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out decimal decimalValue))
                            {
                                // The value is truncated, not rounded, to four places: 3.14159
                                // becomes 3.1415.
                                decimalValue = TruncateDecimal(decimalValue, 4);
                                LogDebug($"[SUCCESS][{Name}] Decimal device (Value {decimalValue})");

                                // Delay for 1 second before updating the value
                                Task.Run(async () =>
                                {
                                    // This update runs on the thread pool without being awaited,
                                    // so the method returns at once and the entity sees the value
                                    // about a second later. Each incoming decimal schedules its
                                    // own delayed update.
                                    await Task.Delay(TimeSpan.FromSeconds(1));
                                    _entity.UpdateStatusDecimal(deviceId, decimalValue);
                                });
                            }
                            return;

                        case 61448: // Decimal Places
                            // Only 0 to 4 places are accepted, matching the four-place truncation
                            // of decimal values. Out-of-range or non-numeric input is ignored.
                            if (newValue != null && int.TryParse(newValue.ToString(), out int places) && places >= 0 && places <= 4)
                            {
                                _entity.UpdateStatusLong(deviceId, "Places", places);
                                LogDebug($"[SUCCESS][{Name}] Decimal device (Decimal Places: {places})");
                            }
                            return;

                        case 61444: // ValueText
                            if (newValue != null)
                            {
                                // Unlike the Disc case, any non-null value is converted with
                                // ToString, so an int 5 is sent as "5".
                                string newStatus = newValue.ToString();
                                if (string.IsNullOrEmpty(newStatus))
                                {
                                    _entity.UpdateStatusText(deviceId, "ValueText", "");
                                    LogDebug("[INFO][" + Name + "] Text device updated with empty value.");
                                }
                                else
                                {
                                    _entity.UpdateStatusText(deviceId, "ValueText", newStatus);
                                    LogDebug($"[SUCCESS][" + Name + "] Text device (Value: " + newStatus + ")");
                                }
                            }
                            return;
                    }
                    // Reached only for an unknown attribute id in cluster 64513, falling through
                    // to the unsupported log.
                    break;     
            }

            // Log unsupported attributes or clusters
            LogDebug("[ERROR] " + DriverID + " Unsupported |" + Name + "| " + AttributeClusterMapping.GetClusterName(clusterId) + "|" + AttributeClusterMapping.GetAttributeName(attributeId));
        }

        private decimal TruncateDecimal(decimal value, int decimalPlaces)
        {
            // Math.Pow works in double. For the 4 places used here, 10000 converts exactly.
            decimal multiplier = (decimal)Math.Pow(10, decimalPlaces); // Calculate the multiplier for truncation
            // Math.Truncate goes toward zero, so negatives keep their sign: -1.23456 × 10000 =
            // -12345.6, truncated to -12345, then divided back to -1.2345.
            return Math.Truncate(value * multiplier) / multiplier; // Truncate the value
        }
    }
}
