/*
 * Keeps a window-covering entity on the platform in step with attribute updates from the backend.
 * The constructor registers an EntityWindowCovering with the platform as a shade. UpdateAttribute
 * then passes two handlers to the base class's UpdateAttributeCore: one for general attributes
 * (name, room, online) and one for the window-covering cluster. The window-covering handler turns
 * current lift and tilt percentages into 0–1 levels and forwards operational status. Both handlers
 * write through the shared _platform and _entity fields.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;

using Crestron.DeviceDrivers.API;
using Crestron.DeviceDrivers.API.BasicTypes;
using Crestron.DeviceDrivers.API.Clusters;
using Crestron.DeviceDrivers.API.EntityFramework;
using Crestron.DeviceDrivers.API.EntityFramework.Traits;

using static VELLERA.AttributeClusterMapping;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;


namespace VELLERA
{
  /// <summary>
  /// Device wrapper whose state lives in DeviceBase properties (Name, RoomId, Online, BackendType),
  /// while the UI-facing state lives in _entity.
  /// </summary>
  public class WindowCovering : DeviceBase, IDevice 
  {
    /// <summary>
    /// General-cluster attribute IDs that HandleGeneralCluster switches on; any other general ID is
    /// logged as unsupported.
    /// </summary>
    private const int AttrNetworksInfo = 61448;
    private const int AttrName = 61441;
    private const int AttrRoom = 61442;
    private const int AttrOnline = 61443;

    /// <summary>
    /// Cluster and attribute IDs matched in HandleDeviceCluster; other clusters or attributes fall
    /// through to the unsupported log.
    /// </summary>
    private const int WindowCoveringClusterId = 258;
    private const int TargetPositionLiftPercentId = 16128;
    private const int CurrentPositionLiftPercentId = 16129;
    private const int TargetPositionTiltPercentId = 16130;
    private const int CurrentPositionTiltPercentId = 16131;
    private const int OperationalStatusId = 16132;

    /// <summary>
    /// Both fields are set once in the constructor and used by every handler, so the entity
    /// registered with the platform is the one later updated.
    /// </summary>
    private readonly Platform _platform;
    private readonly EntityWindowCovering _entity;
    private readonly string DriverID;

    /// <summary>
    /// Sends messages to MyLogger under a fixed "WindowCovering" tag, so every log line from this
    /// class carries that tag.
    /// </summary>
    private static void LogDebug(string message)
    {
        MyLogger.LogDebug("WindowCovering", message);
    }

    /// <summary>
    /// The base constructor receives platform.GetDriverId() before _platform is assigned, and
    /// DriverID is read again from the same call afterwards.
    /// </summary>
    public WindowCovering(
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
        _platform = platform;
        DriverID = _platform.GetDriverId();
        Attributes = attributes;

        // The entity is built with the device id and driver ID, then handed to AddDevice under the
        // Shade category along with the sub type, backend type and room.
        _entity = new EntityWindowCovering(id, DriverID);
        _platform.AddDevice(name, Definitions.DeviceUxCategory.Shade, deviceSubType, backendType, roomId, _entity);
    }
    
    /// <summary>
    /// Adds no attribute setup of its own beyond the base implementation.
    /// </summary>
    public override void InitializeAttributes()
    {
        base.InitializeAttributes();
    }


    /// <summary>
    /// The four Virtual* overrides below only pass the device id through to the matching tile or
    /// preset setter on _entity.
    /// </summary>
    public override void VirtualSetTileRoomVisibility(string deviceId)
    {
        _entity.SetTileRoomVisibility(deviceId);
    } 

    public override void VirtualSetTileHomeVisibility(string deviceId)
    {
        _entity.SetTileHomeVisibility(deviceId);
    } 
         
    public override void VirtualSetTileShadesAdvanced(string deviceId)
    {
        _entity.SetTileShadesAdvancedMode(deviceId);
    }

    public override void VirtualSetShadesPercentVisibility(string deviceId)
    {
        _entity.SetPercentPresetVisibility(deviceId);
    }

    /// <summary>
    /// Awaits the entity's async container call, so a fault from that call reaches the caller's
    /// await.
    /// </summary>
    public override async Task VirtualSetContainerLevel(string deviceId)
    {
        await _entity.SetContainerMethodAsync(deviceId);
    }    

    public override void VirtualSetContainerOrder(string deviceId)
    {
        _entity.SetContainerOrder(deviceId);
    }

    /// <summary>
    /// Routes every update through the base UpdateAttributeCore, passing DriverID and the two
    /// handlers below as callbacks.
    /// </summary>
    public override void UpdateAttribute(int clusterId, int attributeId, object newValue)
    {
        UpdateAttributeCore(
            clusterId,
            attributeId,
            newValue,
            DriverID,
            (deviceId, attId, val) => HandleGeneralCluster(deviceId, attId, val),
            (deviceId, cluId, attId, val) => HandleDeviceCluster(deviceId, cluId, attId, val)
        );
    }

    /// <summary>
    /// Handles name, room and online attributes by updating the local property first and then
    /// telling the platform and/or entity.
    /// </summary>
    private void HandleGeneralCluster(
        string deviceId,
        int attributeId,
        object newValue)
    {
        switch (attributeId)
        {
            // Network info is logged as skipped and changes no state.
            case AttrNetworksInfo:
                LogDebug("[NOTICE] " + DriverID + " Skipped for General|" + AttributeClusterMapping.GetAttributeName(attributeId));
                break;   
            case AttrName:
                // Only non-blank strings are accepted. Name is updated before ChangeName and
                // UpdateDeviceLabel so both receive the new value.
                if (newValue is string newName && !string.IsNullOrWhiteSpace(newName)) 
                {
                    LogDebug($"[RENAME] HandleGeneralCluster newName Att:{AttrName} {newName}");
                    Name = newName;
                    _platform.ChangeName(deviceId, Name, BackendType, RoomId);
                    _entity.UpdateDeviceLabel(deviceId, Name);
                }
                else
                {
                    LogDebug($"[ERROR] Invalid Name value for device {deviceId}. Received: {newValue}");
                }
                break;  
            case AttrRoom:
                // Accepts a boxed int or any value whose ToString parses as an int, such as the
                // string "12".
                if (newValue is int newRoom || int.TryParse(newValue.ToString(), out newRoom))
                {
                    RoomId = newRoom;
                    // The room name is looked up from the newly stored RoomId and passed to
                    // ChangeRoom together with the numeric id.
                    string name = BaseRooms.GetRoomNameById(DriverID, RoomId);
                    LogDebug($"[RENAME] HandleGeneralCluster newRoom[{newRoom}] Name Att:{AttrRoom} {name}");
                    _platform.ChangeRoom(deviceId, name, newRoom);
                }
                else
                {
                    LogDebug($"[ERROR] Invalid Room ID value for device {deviceId}. Received: {newValue}");
                }
                break;        
            case AttrOnline:
                // Accepts a boxed bool or text that bool.TryParse accepts, such as "true" or
                // "False" in any letter case.
                if (newValue is bool status || bool.TryParse(newValue.ToString(), out status))
                {
                    string statusString = status ? "ONLINE" : "OFFLINE";
                    LogDebug($"[{statusString}][{Name}]");
                    Online = status;
                    _entity.ChangeStatus(deviceId, Online);
                    // Besides updating Online and the entity, the state is also recorded per
                    // driver and device through Settings.SetDeviceState.
                    Settings.SetDeviceState(DriverID, deviceId, status);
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

    /// <summary>
    /// Handles only the window-covering cluster. Parse failures and null values leave the entity
    /// unchanged without any log.
    /// </summary>
    private void HandleDeviceCluster(string deviceId, int clusterId, int attributeId, object newValue)
    {
        switch (clusterId)
        {
            case WindowCoveringClusterId:
                switch (attributeId)
                {
                    // Target lift is parsed and logged but not sent to the entity; only the
                    // current lift position updates it.
                    case TargetPositionLiftPercentId:
                        if (newValue != null && float.TryParse(newValue.ToString(), out float liftTargetPercentage))
                        {
                            LogDebug($"[SUCCESS][{Name}] TargetPositionLiftPercent updated to {liftTargetPercentage}");
                        }
                        break;

                    case CurrentPositionLiftPercentId:
                        if (newValue != null && float.TryParse(newValue.ToString(), out float liftPercentage))
                        {
                            // Turns a percentage into a 0–1 level rounded to two places (banker's
                            // rounding by default) and clamped. For example, 45.678 → 0.45678 →
                            // 0.46; 150 → 1.5 → 1.0; -5 → 0.0.
                            double convertedLift = Math.Max(0.0, Math.Min(1.0, Math.Round(liftPercentage / 100.0, 2)));
                            // The clamped level goes to the entity's lift level, while the event
                            // below receives the raw, unclamped percentage.
                            _entity.WindowsTargetLiftLevel(deviceId, convertedLift, 777);
                            _entity.TriggerLiftPositionEvent(deviceId, liftPercentage);
                            LogDebug($"[SUCCESS][{Name}] CurrentPositionLiftPercent updated to {liftPercentage}");
                        }
                        break;

                    // As with target lift, target tilt is only logged.
                    case TargetPositionTiltPercentId:
                        if (newValue != null && float.TryParse(newValue.ToString(), out float tiltTargetPercentage))
                        {
                            LogDebug($"[SUCCESS][{Name}] TargetPositionTiltPercent updated to {tiltTargetPercentage}");
                        }
                        break;

                    case CurrentPositionTiltPercentId:
                        if (newValue != null && float.TryParse(newValue.ToString(), out float tiltPercentage))
                        {
                            // Same conversion as lift: 12.345 → 0.12345 → 0.12, and values outside
                            // 0–100 clamp to 0 or 1.
                            double convertedTilt = Math.Max(0.0, Math.Min(1.0, Math.Round(tiltPercentage / 100.0, 2)));
                            _entity.WindowsTargetTiltLevel(deviceId, convertedTilt, 777);
                            _entity.TriggerTiltPositionEvent(deviceId, tiltPercentage);
                            LogDebug($"[SUCCESS][{Name}] CurrentPositionTiltPercent updated to {tiltPercentage}");
                        }
                        break;

                    case OperationalStatusId:
                        try
                        {
                            // JSON payloads arrive as JObject and are converted to a string
                            // dictionary here. A value that cannot be converted throws and is
                            // handled by the catch below.
                            if (newValue is JObject jObject)
                            {
                                newValue = jObject.ToObject<Dictionary<string, string>>();
                            }

                            if (newValue is IDictionary<string, string> operationalStatus)
                            {
                                // Copies the dictionary, replacing null values with the text
                                // "null", so a null tilt is handled the same way as a missing one.
                                var safeDictionary = operationalStatus.ToDictionary(
                                    kvp => kvp.Key, 
                                    kvp => kvp.Value ?? "null"
                                );

                                // Check for expected keys and required values with a safe access
                                bool globalStateTviable = safeDictionary.TryGetValue("global", out string globalState) && IsValidOperationalState(globalState);
                                bool liftStateTviable = safeDictionary.TryGetValue("lift", out string liftState) && IsValidOperationalState(liftState);
                                // Tilt is optional: a missing key or a "null" value counts as
                                // viable, while global and lift must both be present and be one of
                                // the three valid states.
                                string tiltStateCandidate = safeDictionary.TryGetValue("tilt", out string tiltStateResult) ? tiltStateResult : "null";
                                bool tiltStateTviable = tiltStateCandidate == "null" || IsValidOperationalState(tiltStateCandidate);
                                
                                if (globalStateTviable && liftStateTviable && tiltStateTviable)
                                {
                                    LogDebug($"[INFO][{Name}] OperationalStatusAttribute: Global={globalState}, Lift={liftState}, Tilt={tiltStateCandidate}");
                                    
                                    // Global state is checked but not forwarded. For
                                    // {"global":"opening","lift":"opening"} the entity receives
                                    // tilt="null" and lift="opening".
                                    dynamic opState = new
                                    {
                                        tilt = tiltStateCandidate,
                                        lift = liftState
                                    };

                                    _entity.UpdateEventStatus(deviceId, opState);
                                }
                                else
                                {
                                    // Logs the raw values; a missing global or lift key shows up
                                    // here as an empty value.
                                    LogDebug($"[ERROR][{Name}] Invalid states in OperationalStatusAttribute. Values received: Global={globalState}, Lift={liftState}, Tilt={tiltStateCandidate}");
                                }
                            }
                            else
                            {
                                LogDebug($"[ERROR][{Name}] Expected a dictionary for OperationalStatusAttribute but received {newValue} of type {newValue?.GetType().Name ?? "null"}.");
                            }
                        }
                        catch (Exception ex)
                        {
                            // Any exception while converting or forwarding the status is logged
                            // with its stack trace and not rethrown, so a bad payload does not
                            // stop the update path.
                            LogDebug($"[ERROR][{Name}] Exception during OperationalStatusAttribute update: {ex.Message}. Stack Trace: {ex.StackTrace}");
                        }
                        break;
                    
                    default:
                        LogDebug($"[ERROR] " + DriverID + " Unsupported |" + Name + $"| {GetClusterName(clusterId)}|{GetAttributeName(attributeId)}");
                        break;
                }
                break;
            default:
                // Attributes from any cluster other than window covering are only logged.
                LogDebug($"[ERROR] " + DriverID + " Unsupported |" + Name + $"| {GetClusterName(clusterId)}|{GetAttributeName(attributeId)}");
                break;
        }
    }

    private string NormalizeState(string value)
    {
        return value ?? "null";
    }

    /// <summary>
    /// Only "not_moving", "opening" and "closing" pass; the comparison is case-sensitive, so
    /// "Opening" fails.
    /// </summary>
    private bool IsValidOperationalState(string state)
    {
        return state == "not_moving" || state == "opening" || state == "closing";
    }
  }
}    
