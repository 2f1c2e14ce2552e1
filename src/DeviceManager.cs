/*
 * Keeps the driver's central table of loaded devices in step with JSON from the bridge. A full
 * device list goes through ProcessDeviceJsonRequest, which builds devices via DeviceFactory, files
 * them into BaseRooms and records unsupported IDs. ProcessCallbackJson routes attribute and event
 * messages to UpdateDeviceAttribute, and sends device and room add/remove messages to handlers
 * that reuse the same builder and removal paths. The list, reconcile, callback and Dispose entry
 * points share one lock, which the callback handlers re-enter on the same thread when they rebuild
 * devices or replay messages. The remaining public methods count devices and attributes and push
 * the figures into Diagnostics and the log.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace VELLERA
{
    /// <summary>
    /// Implements IDisposable so devices that hold resources are disposed and their installer
    /// settings unregistered with the instance. Once disposed, the list and reconcile entry points
    /// throw and callbacks are dropped.
    /// </summary>
    public class DeviceManager : IDisposable
    {
        // Centralized device storage (Device ID -> Device object)
        public readonly ConcurrentDictionary<string, IDevice> devices;
        /// <summary>
        /// Stopwatch timestamps of recent special callback messages (any type other than attribute
        /// or event), kept by HandleSpecialMessageType as a 0.1 second sliding window. Every
        /// special type is enqueued here, not only device adds.
        /// </summary>
        private readonly ConcurrentQueue<long> deviceAddTimestamps = new ConcurrentQueue<long>();
        /// <summary>
        /// Per-entity removal delegates that RemoveDevice tries in list order. It stops at the
        /// first one that returns true, so the order decides which collection claims an ID. The
        /// list is cleared on Dispose.
        /// </summary>
        private readonly List<Func<string, bool>> entityRemoveFunctions;
        /// <summary>
        /// Set only at the end of Dispose(bool), under the lifecycle lock. The entry points check
        /// it after taking that same lock.
        /// </summary>
        private volatile bool disposed = false;

        // Serializes device list processing, callback handling and disposal.
        private readonly object _deviceLifecycleLock = new object();

        // Device ID -> reason the device was intentionally not loaded.
        private readonly Dictionary<string, string> _excludedDevices = new Dictionary<string, string>();

        // Platform instance — provides access to the device type registry.
        // Throws immediately if null — this is a programming error at construction time.
        private readonly Platform _platform;

        // Driver instance ID for multi-instance logging.
        // Initialized after the null guard and included in every log message this instance emits.
        private readonly string DriverID;

        /// <summary>
        /// Every message goes out under the fixed DeviceManager category. Instance identity comes
        /// only from callers putting DriverID into the text, which is why nearly every call in this
        /// class includes it.
        /// </summary>
        private static void LogDebug(string message)
        {
            MyLogger.LogDebug("DeviceManager", message);
        }

        // Removes a device from both the centralized collection and the relevant entity collection
        public bool RemoveDevice(string deviceId)
        {
            // Returns true when the ID was dropped from the central dictionary, from an entity
            // collection, or from both. It returns false only when neither knew the ID, and that
            // is also the only case logged as an error.
            bool success = false;

            // Remove from the centralized collection
            if (devices.TryRemove(deviceId, out var device))
            {
                (device as DeviceBase)?.UnregisterInstallerSettings();
                LogDebug($"[NOTICE] Device with ID {deviceId} removed from central devices collection.");
                success = true;
            }

            // Works on a copy, so the loop below is not affected if the delegate list is changed
            // or cleared while it runs.
            var entityRemoveFunctionsSnapshot = entityRemoveFunctions.ToList();

            // Attempt to remove from the relevant entity collection
            foreach (var removeFunction in entityRemoveFunctionsSnapshot)
            {
                // Each delegate reports whether its own collection held the ID. The first true
                // ends the search, so an ID is removed from at most one entity collection.
                if (removeFunction(deviceId))
                {
                    LogDebug($"[NOTICE] Device with ID {deviceId} removed from its specific entity collection.");
                    success = true;
                    break; // Exit once the device is removed from the relevant collection
                }
            }

            if (!success)
            {
                LogDebug($"[ERROR] Device with ID {deviceId} not found in any collection.");
            }

            return success;
        }

        /// <summary>
        /// Builds the instance around one Platform: it reads the driver ID, wires the fixed set of
        /// entity removal delegates and creates an empty central dictionary. A null platform is
        /// logged and rejected before any field is set.
        /// </summary>
        public DeviceManager(Platform platform)
        {
            if (platform is null)
            {
                // The line is printed before the exception is thrown.
                LogDebug("[ERROR] THREAD:PLATFORM CANNOT ASSIGN");
                // Preserve argument name so stack traces remain actionable.
                throw new ArgumentNullException(nameof(platform), "DeviceManager requires a valid Platform instance.");
            }

            // DriverID is taken from the platform before the rest of the setup; the success log
            // below already uses it.
            DriverID = platform.GetDriverId();

            _platform = platform;
            // Twenty-one delegates, one per entity collection. The generic device collection is
            // last, so every more specific collection gets the first chance to claim an ID in
            // RemoveDevice.
            entityRemoveFunctions = new List<Func<string, bool>>
            {
                EntityDoorLock.RemoveDevice,
                EntityGarageDoor.RemoveDevice,
                EntityLightTunable.RemoveDevice,
                EntityLightColorTemperature.RemoveDevice,
                EntityLightDimmer.RemoveDevice,
                EntityLightOnOff.RemoveDevice,
                EntitySocketOnOff.RemoveDevice,
                EntityPulse.RemoveDevice,
                EntityPushButton.RemoveDevice,
                EntityScene.RemoveDevice,
                EntityFanDevice.RemoveDevice,
                EntityAirconditioner.RemoveDevice,
                EntityThermostat.RemoveDevice,
                EntityWindowCovering.RemoveDevice,
                EntityContainer.RemoveDevice,
                EntitySensorContact.RemoveDevice,
                EntitySensorHumidity.RemoveDevice,
                EntitySensorLight.RemoveDevice,
                EntitySensorOccupancy.RemoveDevice,
                EntitySensorTemperature.RemoveDevice,
                EntityGenericDevice.RemoveDevice
            };

            LogDebug($"[SUCCESS] {DriverID} THREAD:PLATFORM ASSIGNED");
            devices = new ConcurrentDictionary<string, IDevice>();
            LogDebug($"[SUCCESS] {DriverID} THREAD:DEVICES DICTIONARY CENTRALIZED");
        }


        // Process room-related JSON and manage rooms
        public void ProcessRoomsJsonRequest(string jsonString)
        {
            // Unlike the device list path, the rooms path takes no lock and only logs bad input:
            // nothing is thrown for empty or unparseable JSON.
            if (string.IsNullOrEmpty(jsonString))
            {
                LogDebug($"[ERROR] {DriverID} Received JSON data is null or empty.");
                return;
            }

            JObject jsonData;
            try
            {
                jsonData = JObject.Parse(jsonString);
            }
            catch (JsonReaderException ex)
            {
                LogDebug($"[ERROR] {DriverID} Failed to parse JSON: {ex.Message}");
                return;
            }

            var roomRecords = new Dictionary<int, string>(); // Temporary storage
            // Every room entry, duplicates included, produces a DeviceRoom in roomObjects, and
            // each of those is handed to BaseRooms.AddRoom below.
            var roomObjects = new List<DeviceRoom>(); // List of DeviceRoom objects

            // Parse rooms
            foreach (var room in jsonData["rooms"]?.ToList() ?? new List<JToken>())
            {
                // A missing id becomes room 0 and a missing name becomes "Unknown". A non-numeric
                // id makes ToObject throw, which is not caught here and reaches the caller.
                int id = room["id"]?.ToObject<int>() ?? 0;
                string name = room["name"]?.ToString() ?? "Unknown";

                roomRecords[id] = name;
                roomObjects.Add(new DeviceRoom(id, name));

                LogDebug($"[NOTICE] {DriverID} Room ID = {id}, Room Name = {name}");
            }

            // Rooms are registered only after the whole array has been read. A conversion failure
            // part-way through therefore registers none of them.
            foreach (var roomObj in roomObjects)
            {
                BaseRooms.AddRoom(DriverID, roomObj);
            }
        }


        // Process device JSON
        public void ProcessDeviceJsonRequest(string jsonString)
        {
            // The shared reentrant lane makes device list processing and callback
            // processing atomic against each other.
            lock (_deviceLifecycleLock)
            {
                // Disposal is checked inside the lock, so a list is never applied after Dispose
                // has released the devices; the caller gets ObjectDisposedException instead.
                if (disposed) throw new ObjectDisposedException(nameof(DeviceManager));
                // The core throws on bad input or on any failed entry (AggregateException). This
                // wrapper does not catch, so callers such as AddDevice must handle it.
                ProcessDeviceJsonRequestCore(jsonString);
            }
        }

        /// <summary>
        /// Builds devices for every supported entry of a devices array and registers each in the
        /// central dictionary, the runtime registry and its room. Whole-input problems throw at
        /// once. Per-entry failures are collected and thrown together at the end, after the
        /// successful entries have already been registered and filed into rooms, so a thrown
        /// AggregateException does not undo partial progress.
        /// </summary>
        private void ProcessDeviceJsonRequestCore(string jsonString)
        {
            if (string.IsNullOrEmpty(jsonString))
            {
                // Empty input throws here instead of being ignored, unlike the rooms and callback
                // paths.
                throw new InvalidOperationException("Devices JSON is empty.");
            }

            JObject jsonData;
            try
            {
                jsonData = JObject.Parse(jsonString);
            }
            catch (Exception ex)
            {
                // Any parse failure is wrapped, so malformed input always surfaces as
                // InvalidOperationException, with the parser's error kept as the inner exception.
                throw new InvalidOperationException("Devices JSON is invalid.", ex);
            }

            // The key must exist and hold a JSON array; a missing key, a null or an object all end
            // here. An empty array passes and simply loads nothing.
            if (!(jsonData["devices"] is JArray devicesArray))
            {
                throw new InvalidOperationException("Devices response must contain a devices array.");
            }

            // Resolve Settings before any supported device is constructed/logged.
            Settings.PrepareInstallerSettingsForLiveDevices(DriverID, devicesArray);

            // newlyAddedDevices collects this batch's created devices with their room.
            // deviceRoomMapping groups the same devices by room id for the room pass after the
            // loop. buildErrors holds one wrapped exception per failed entry.
            var newlyAddedDevices = new List<(int roomID, IDevice device)>();
            var deviceRoomMapping = new ConcurrentDictionary<int, List<IDevice>>();
            var buildErrors = new List<Exception>();

            // Each entry runs inside its own try, so one malformed device does not stop the rest
            // of the list.
            foreach (var device in devicesArray)
            {
                try
                {
                    string id = device["id"]?.ToString();
                    // Normalize type for case-insensitive matching (e.g., FanDevice vs fanDevice)
                    string type = device["type"]?["name"]?.ToString()?.Trim().ToLowerInvariant();
                    string name = device["name"]?.ToString() ?? "Unknown";
                    // When a key is absent the defaults are room 0, offline, backend "Unknown" and
                    // both flags false. A present but non-convertible value throws and is caught
                    // as a build error for this entry.
                    int roomID = device["roomId"]?.ToObject<int>() ?? 0;
                    bool online = device["online"]?.ToObject<bool>() ?? false;
                    string backendType = device["backendType"]?.ToString() ?? "Unknown";
                    bool bridgeToMatter =
                        device["bridgeToMatter"]?.Value<bool?>() ?? false;
                    bool unableToLoad =
                        device["unableToLoad"]?.ToObject<bool>() ?? false;

                    // A missing id or type is a build error, not an exclusion. It is thrown into
                    // this entry's catch and ends up in the AggregateException.
                    if (string.IsNullOrWhiteSpace(id))
                        throw new InvalidOperationException(
                            "Device response contains an empty id.");

                    if (string.IsNullOrWhiteSpace(type))
                        throw new InvalidOperationException(
                            "Device response contains no type: " + id);

                    // An unsupported type is an intentional skip, not a failure, and does not
                    // count in Failed. The reason is stored in _excludedDevices, which
                    // ReportMissingCallback later uses to log callbacks for this ID as UNSUPPORTED
                    // instead of ERROR.
                    if (!DeviceFactory.SupportsDeviceType(type))
                    {
                        _excludedDevices[id] =
                            "Unsupported type: "
                            + (type ?? "<missing>");

                        LogDebug(
                            "[BUILD][UNSUPPORTED] "
                            + DriverID
                            + " DeviceId=["
                            + id
                            + "], Type=["
                            + type
                            + "]");

                        continue;
                    }

                    // A supported entry clears any earlier exclusion, so an ID whose type became
                    // supported stops being reported as unsupported.
                    _excludedDevices.Remove(id);

                    // An already loaded device is left untouched: the name, room, online flag and
                    // flags from this entry are not applied. Only a type change is an error. The
                    // comparison is ordinal against the trimmed lower-case type, so it matches
                    // only if DeviceSubType holds that same form.
                    if (devices.TryGetValue(id, out var existingDevice))
                    {
                        if (
                            !string.Equals(
                                existingDevice.DeviceSubType,
                                type,
                                StringComparison.Ordinal
                            )
                        )
                        {
                            throw new InvalidOperationException(
                                "Device type changed during load: " + id);
                        }

                        continue;
                    }

                    // unableToLoad only adds a log line; the device is still built and the flag is
                    // passed on to the factory.
                    if (unableToLoad)
                    {
                        LogDebug(
                            "[BUILD][UPSTREAM_UNABLE_TO_LOAD] "
                            + DriverID
                            + " DeviceId=["
                            + id
                            + "], Type=["
                            + type
                            + "]");
                    }

                    // Get or create the room
                    var room = BaseRooms.GetRoomById(DriverID, roomID);
                    // Devices may point at rooms the rooms list never announced. Such rooms are
                    // created on the spot, named "Default Room" for id 0 and "Room 7" for id 7, so
                    // every loaded device has a room object.
                    if (room == null)
                    {
                        string roomName = roomID == 0
                            ? "Default Room"
                            : $"Room {roomID}";
                        room = new DeviceRoom(roomID, roomName);
                        BaseRooms.AddRoom(DriverID, room);
                        LogDebug(
                            "[ROOM][AUTO_CREATE] "
                            + DriverID
                            + " " + $"RoomId=[{roomID}], Name=[{roomName}] created during device processing.");
                    }

                    // Create a new device using the DeviceFactory
                    IDevice newDevice = DeviceFactory.CreateDevice(type, type,
                        id, name, roomID, online, backendType,
                        bridgeToMatter, unableToLoad,
                        new List<DeviceAttribute>(), _platform);

                    // A null from the factory is neither added nor reported as a failure; the
                    // entry just drops out of this load. A built device goes into the central
                    // dictionary under its own Id. If that key already exists, the current object
                    // is kept when it Equals the new one and replaced otherwise.
                    if (newDevice != null)
                    {
                        // Add the device to the centralized devices dictionary
                        devices.AddOrUpdate(
                            newDevice.Id,
                            _ => newDevice,
                            (_, current) => current.Equals(newDevice) ? current : newDevice);
                        LogDebug($"[NOTICE] {DriverID} Device with ID {newDevice.Id} added or updated successfully.");
                        newlyAddedDevices.Add((roomID, newDevice));

                        // Remove from missing-callback tracking (device is now registered)
                        _missingCallbacks.Remove(newDevice.Id);

                        // An existing runtime registry record for this ID is repointed at the new
                        // object and touched. No record is created here when none exists.
                        if (_platform.RuntimeRegistry.TryGet(DriverID, newDevice.Id, out var existing))
                        {
                            existing.Device = newDevice;
                            existing.Touch("Device construction completed.");
                        }

                        // Add the device to the grouped devices dictionary
                        deviceRoomMapping.GetOrAdd(roomID, _ => new List<IDevice>()).Add(newDevice);
                        LogDebug($"[ADDED] {DriverID} [ROOM{roomID}]<{type}> {newDevice.Name} ");
                    }
                }
                catch (Exception ex)
                {
                    // Keep per-entry resilience while returning a typed
                    // failure for this device-list generation.

                    string id =
                        device["id"]?.ToString() ?? "<missing>";

                    // The type is taken raw, without the trimming and lower-casing used above, so
                    // the failure text shows what the bridge sent. Missing values read
                    // "<missing>".
                    string type =
                        device["type"]?["name"]?.ToString() ?? "<missing>";

                    // Each failure is wrapped with the device id and type as its message and the
                    // original exception as inner. The final AggregateException therefore shows
                    // which entries failed.
                    buildErrors.Add(
                        new InvalidOperationException(
                            "DeviceId=["
                            + id
                            + "], Type=["
                            + type
                            + "]",
                            ex
                        )
                    );

                    LogDebug(
                        $"[BUILD][ERROR] {DriverID} DeviceId=[{id}], Type=[{type}], Error=[{ex}]");
                }
            }

            // Add devices to rooms efficiently
            foreach (var roomID in deviceRoomMapping.Keys.ToList())
            {
                // Room pass, run once per room that received devices in this batch. The name is
                // read back from BaseRooms and written onto the room object if the two differ.
                // Devices are added only when the room does not already list that Id, so a
                // repeated load does not duplicate room membership.
                string bridgeRoomName = BaseRooms.GetRoomNameById(DriverID, roomID);
                var existingRoom = BaseRooms.GetRoomById(DriverID, roomID);

                if (existingRoom != null)
                {
                    // Update room name if it differs from what the bridge currently reports
                    if (existingRoom.Name != bridgeRoomName)
                    {
                        existingRoom.Name = bridgeRoomName;
                        LogDebug($"[RENAME] {DriverID} Updated Room Name for Room ID = {roomID} to '{bridgeRoomName}'");
                    }

                    // Add any devices from this build batch that are not already in the room.
                    var devices = deviceRoomMapping[roomID].ToList();

                    foreach (var device in devices)
                    {
                        // Membership is checked by Id, not by object, so a replacement object for
                        // the same Id is not added a second time.
                        if (!existingRoom.Devices.Exists(d => d.Id == device.Id))
                        {
                            existingRoom.AddDevice(device);
                            LogDebug($"[NOTICE] {DriverID} Added Device ID = {device.Id} to Room ID = {roomID}");
                        }
                    }

                    LogDebug($"[UPDATE] {DriverID} Room ID = {roomID} updated successfully with {existingRoom.Devices.Count} devices.");
                }
                else
                {
                    // Create a new room if it doesn't exist
                    var room = new DeviceRoom(roomID, bridgeRoomName);

                    // A fresh room is built here only when BaseRooms has no room for the id at
                    // this point. Its devices are this batch's devices for that id, each added
                    // once.
                    if (deviceRoomMapping.TryGetValue(roomID, out var roomDevices))
                    {
                        foreach (var device in roomDevices.ToList())
                        {
                            if (!room.Devices.Exists(d => d.Id == device.Id))
                                room.AddDevice(device);
                        }
                    }

                    BaseRooms.AddRoom(DriverID, room);
                    LogDebug(
                        $"[ADD] {DriverID} New Room ID = {roomID}, Room Name = '{bridgeRoomName}' " + $"added successfully with {room.Devices.Count} devices.");
                    LogDebug($"[ADD] {DriverID} New Room ID = {roomID}, Room Name = '{bridgeRoomName}' added successfully with {devices.Count} devices.");
                }
            }


            // Final diagnostic.
            LogDebug(
                $"[BUILD][SUMMARY] {DriverID} Received=[{devicesArray.Count}], Loaded=[{devices.Count}], Unsupported=[{_excludedDevices.Count}], Failed=[{buildErrors.Count}]");

            // Loaded counts the whole central dictionary and Unsupported counts every exclusion
            // recorded so far, not just this batch; Failed counts this batch only. Example: on an
            // empty manager, 10 entries with 2 unsupported, 1 with no id and 7 built give
            // Loaded=7, Unsupported=2, Failed=1. An AggregateException with one inner exception
            // follows.
            if (buildErrors.Count > 0)
            {
                throw new AggregateException(
                    "One or more supported devices failed to load.",
                    buildErrors
                );
            }
        }


        /// <summary>
        /// Applies only the online flag from a fresh devices list to devices already loaded; it
        /// never adds, removes or rebuilds devices. It counts mismatches in both directions and
        /// logs topology drift when the list and the loaded set disagree. It uses the same lock and
        /// disposal check as the list path, and bad input throws InvalidOperationException.
        /// </summary>
        public void ReconcileOnlineStatesFromDevicesJson(string jsonString)
        {
            lock (_deviceLifecycleLock)
            {
                if (disposed) throw new ObjectDisposedException(nameof(DeviceManager));
                if (string.IsNullOrWhiteSpace(jsonString)) throw new InvalidOperationException("Recovery devices JSON is empty.");
                JObject jsonData;
                try { jsonData = JObject.Parse(jsonString); }
                catch (Exception ex) { throw new InvalidOperationException("Recovery devices JSON is invalid.", ex); }
            JArray arr = jsonData["devices"] as JArray;
            if (arr == null) throw new InvalidOperationException("Recovery devices response must contain a devices array.");

            int applied = 0, missingLoaded = 0, skipped = 0, failed = 0;
            // Ordinal set of every non-blank id in the snapshot. It is filled even for entries
            // skipped for a missing online value, so those still count as present when the loaded
            // devices are compared below.
            var snapshotIds = new HashSet<string>(StringComparer.Ordinal);

            foreach (var token in arr)
            {
                string id = token["id"]?.ToString();
                var onlineToken = token["online"];
                if (!string.IsNullOrWhiteSpace(id)) snapshotIds.Add(id);
                // Entries without an id, or whose online value is missing or JSON null, are
                // counted as Skipped and never touch a device.
                if (string.IsNullOrWhiteSpace(id) || onlineToken == null || onlineToken.Type == JTokenType.Null) { skipped++; continue; }

                // A snapshot device that is not loaded counts as Skipped when its type is known
                // and unsupported, and as MissingLoaded otherwise. A missing type also falls into
                // MissingLoaded.
                if (!devices.TryGetValue(id, out var device) || device == null)
                {
                    string type = token["type"]?["name"]?.ToString()?.Trim().ToLowerInvariant();
                    if (!string.IsNullOrWhiteSpace(type) && !DeviceFactory.SupportsDeviceType(type)) skipped++; else missingLoaded++;
                    continue;
                }

                try
                {
                    // The flag is written straight through device.UpdateAttribute on the same
                    // cluster/attribute pair that DeviceRemove uses to mark a device offline. This
                    // bypasses UpdateDeviceAttribute's validation and type checks. A non-boolean
                    // value throws and is counted in Failed.
                    bool online = onlineToken.ToObject<bool>();
                    device.UpdateAttribute(clusterId: 64512, attributeId: 61443, newValue: online);
                    applied++;
                }
                catch (Exception ex)
                {
                    failed++;
                    LogDebug("[RECOVERY][ONLINE_RECONCILE][DEVICE_ERROR] " + DriverID + " DeviceId=[" + id + "], Error=[" + ex.Message + "]");
                }
            }

            // Loaded devices whose ids never appeared in the snapshot. Example: 5 loaded devices
            // and a snapshot naming 4 of them plus one unknown supported id with an online value
            // give LoadedMissingFromSnapshot=1 and MissingLoaded=1, which triggers the drift line.
            int missingSnapshot = devices.Keys.Count(id => !snapshotIds.Contains(id));
            LogDebug("[RECOVERY][ONLINE_RECONCILE][SUMMARY] " + DriverID + " "
                + "Snapshot=[" + arr.Count + "], Applied=[" + applied + "], MissingLoaded=[" + missingLoaded + "], "
                + "LoadedMissingFromSnapshot=[" + missingSnapshot + "], "
                + "Skipped=[" + skipped + "], Failed=[" + failed + "]");

            if (missingLoaded > 0 || missingSnapshot > 0)
            {
                LogDebug(
                    "[RECOVERY][TOPOLOGY_DRIFT] " + DriverID + " "
                    + "SnapshotDevicesNotLoaded=[" + missingLoaded + "], "
                    + "LoadedDevicesNotInSnapshot=[" + missingSnapshot + "]. "
                    + "Runtime recovery will not rebuild topology implicitly.");
            }
            }
        }

        /// <summary>
        /// Entry point for bridge callback batches. It shares the lifecycle lock with Dispose and
        /// the list path. After disposal, callbacks are dropped silently instead of throwing,
        /// unlike the other entry points. AddDevice re-enters the lock on the same thread when it
        /// replays startup attributes through this method.
        /// </summary>
        public void ProcessCallbackJson(
            string callbackJsonString,
            bool isHighPriority = false)
        {
            // Hold the same lifecycle lane as Dispose so callback code cannot
            // touch devices while they are being released.
            lock (_deviceLifecycleLock)
            {
                if (disposed) return;
                ProcessCallbackJsonCore(callbackJsonString);
            }
        }

        /// <summary>
        /// Parses a batch of the form {"messages":[...]} and handles each message on its own.
        /// Special types go to HandleSpecialMessageType. Attribute and event messages are matched
        /// to a loaded device and applied through UpdateDeviceAttribute. Empty, unparseable or
        /// wrongly shaped input is logged and dropped.
        /// </summary>
        private void ProcessCallbackJsonCore(string callbackJsonString)
        {
            if (string.IsNullOrWhiteSpace(callbackJsonString))
            {
                LogDebug($"[CALLBACK][ERROR] {DriverID} Callback JSON is empty.");
                return;
            }

            JObject callbackJson;
            try
            {
                callbackJson = JObject.Parse(callbackJsonString);
            }
            catch (JsonReaderException ex)
            {
                LogDebug($"[CALLBACK][ERROR] {DriverID} Failed to parse callback JSON: {ex.Message}");
                return;
            }

            if (!(callbackJson["messages"] is JArray messagesArray))
            {
                LogDebug($"[CALLBACK][ERROR] {DriverID} No 'messages' key found in callback JSON.");
                return;
            }

            // An empty array is a normal idle poll, logged separately from the errors above.
            if (!messagesArray.HasValues)
            {
                LogDebug($"[CALLBACK][IDLE] {DriverID} Empty messages array.");
                return;
            }

            foreach (var message in messagesArray)
            {
            // Each message has its own try, so an exception in one handler or update is logged and
            // the rest of the batch still runs.
            try
            {
                string messageType = message["type"]?.ToString() ?? string.Empty;
                var payload = message["payload"];
                // deviceId is read before the type check because special messages are handed it
                // too. It is empty when the payload or the deviceId is absent.
                string deviceId = payload?["deviceId"]?.ToString() ?? string.Empty;

                // Handle special message types
                if (messageType != "attribute" && messageType != "event")
                {
                    // Special messages are passed on as the text of this single message, not the
                    // whole batch. Every type other than attribute and event goes this way,
                    // including an empty one.
                    HandleSpecialMessageType(messageType, deviceId, message.ToString());
                    continue;
                }

                // Process attribute or event messages for devices

                // Validate payload
                if (payload == null)
                {
                    LogDebug($"[CALLBACK][ERROR] {DriverID} Payload is missing.");
                    continue;
                }

                if (string.IsNullOrEmpty(deviceId))
                {
                    LogDebug($"[CALLBACK][ERROR] {DriverID} Device ID is missing.");
                    continue;
                }

                // Callbacks can name ids that were excluded or never loaded. The knx-interactor id
                // is skipped quietly and all others go through the throttled reporter.
                if (!devices.TryGetValue(deviceId, out var targetDevice))
                {
                    // Expected: knx-interactor messages arrive here on every KNX bridge and are not
                    // an error. Report only genuinely unexpected missing devices.
                    if (deviceId == "knx-interactor")
                    {
                        LogDebug($"[CALLBACK][SKIP] {DriverID} KNX interactor message skipped.");
                    }
                    else
                    {
                        ReportMissingCallback(deviceId);
                    }
                    continue;
                }

                // Event messages carry eventId instead of attributeId and reuse the same slot. A
                // missing attributeId becomes -1 and a missing clusterId 0, and IsValidForUpdate
                // rejects both. A missing endpointId becomes 1 and is accepted.
                int attributeId = ConvertValueToInt(payload["attributeId"] ?? payload["eventId"]);
                int clusterId = ConvertValueToInt(payload["clusterId"], defaultValue: 0);
                int endpointId = ConvertValueToInt(payload["endpointId"], defaultValue: 1);

                // Newtonsoft turns JSON integers into long, decimals into double and objects into
                // JObject here. IsCompatibleType later decides whether that runtime type fits the
                // attribute.
                object newValue = payload["value"]?.ToObject<object>();

                // Handle event-specific logic
                if (messageType == "event")
                {
                    // Event values sit one level deeper, in payload.value.value. Example:
                    // {"value":{"value":3}} applies 3, while an event without the inner value is
                    // logged and dropped.
                    var eventTokenLarge = payload["value"];
                    if (eventTokenLarge != null && eventTokenLarge["value"] != null)
                    {
                        newValue = eventTokenLarge["value"].ToObject<object>();
                        LogDebug($"[EVENT] {DriverID} Handling event A:{attributeId} C:{clusterId} Value={newValue}");
                    }
                    else
                    {
                        LogDebug($"[CALLBACK][EVENT][ERROR] {DriverID} Missing nested event value.");
                        continue;
                    }
                }

                // Check if the message is valid for updating
                if (IsValidForUpdate(targetDevice, attributeId, clusterId, endpointId, newValue))
                {
                    UpdateDeviceAttribute(targetDevice, attributeId, clusterId, endpointId, newValue);
                }
                else
                {
                    LogDebug($"[CALLBACK][SKIP] {DriverID} Invalid update. " + $"DeviceId=[{deviceId}], AttributeId=[{attributeId}], ClusterId=[{clusterId}], " + $"EndpointId=[{endpointId}], NewValueNull=[{newValue == null}]");
                }
                }
                catch (Exception ex)
                {
                    LogDebug($"[CALLBACK][ERROR] {DriverID} Exception while processing message: {ex}");
                }
            }
        }

        // Helper function to convert values safely
        private int ConvertValueToInt(JToken token, int defaultValue = -1)
        {
            // Returns defaultValue for a missing token, a JSON null, or a value that cannot
            // convert to int; only the last case is logged. Example: attributeId "abc" with the
            // default becomes -1.
            try
            {
                return token?.ToObject<int?>() ?? defaultValue;
            }
            catch
            {
                LogDebug($"[ERROR] {DriverID} Failed to convert token {token} to int. Using default value {defaultValue}.");
                return defaultValue;
            }
        }

        // Helper function to validate device updates
        private bool IsValidForUpdate(object device,
                                      int attributeId,
                                      int clusterId,
                                      int endpointId,
                                      object newValue)
        {
            // The same rules UpdateDeviceAttribute applies again: attribute -1, cluster 0 or
            // endpoint 0 mark an unusable id, and null values are never applied.
            return device != null &&
                   attributeId != -1 &&
                   clusterId != 0 &&
                   endpointId != 0 &&
                   newValue != null;
        }
        // Throttle tracker: tracks last log time per deviceId to avoid flooding for stale callbacks.
        // A device dead for hours generating callbacks every 1 s would produce 3600 ERRORs/hour × N devices.
        private readonly Dictionary<string, Tuple<DateTime, long>>
            _missingCallbacks =
                new Dictionary<string, Tuple<DateTime, long>>();

        /// <summary>
        /// Logs a callback for an unknown device at most once per minute per id, together with how
        /// many were suppressed. Example: a first sighting at 0 s is logged and stored as (0 s, 0).
        /// Thirty more within the minute only raise the counter. The next one at 61 s logs
        /// Repeated=[31] and restarts the window. Every caller in this class holds the lifecycle
        /// lock while touching this plain Dictionary.
        /// </summary>
        private void ReportMissingCallback(string deviceId)
        {
            var now = DateTime.UtcNow;

            // Throttle: log at most once per 60 seconds per device ID.
            if (_missingCallbacks.TryGetValue(deviceId, out var existing))
            {
                long count = existing.Item2 + 1;

                if ((now - existing.Item1) < TimeSpan.FromMinutes(1))
                {
                    _missingCallbacks[deviceId] = Tuple.Create(existing.Item1, count);
                    return;
                }

                // The window restarts with a zero counter before logging, so the next report
                // counts from here.
                _missingCallbacks[deviceId] = Tuple.Create(now, 0L);

                // Distinguish unsupported devices (expected for unsupported types)
                // from genuine missing-device bugs (ID not in _excludedDevices either).
                string level = _excludedDevices.ContainsKey(deviceId) ? "UNSUPPORTED" : "ERROR";
                LogDebug($"[CALLBACK][{level}] {DriverID} Device with ID {deviceId} not found. Repeated=[{count}], Loaded=[{devices.Count}], Phase=[{_platform.Startup?.CurrentPhase}]");
                return;
            }

            // Bound memory usage for pathological callback churn; a noisy bridge may emit many IDs.
            if (_missingCallbacks.Count >= 1024)
                _missingCallbacks.Clear();

            // A first sighting. When 1024 ids are already tracked the whole table is cleared
            // first, so every tracked id loses its window and may be logged again on its next
            // callback.
            _missingCallbacks[deviceId] = Tuple.Create(now, 0L);

            // First reports tell deliberate exclusions, logged with their stored reason, apart
            // from ids never seen in any device list.
            if (_excludedDevices.TryGetValue(
                deviceId,
                out string intentionalExclusionReason
            ))
            {
                LogDebug(
                    "[CALLBACK][UNSUPPORTED] " + DriverID +
                    " DeviceId=[" + deviceId + "], " +
                    "Reason=[" + intentionalExclusionReason + "]"
                );
            }
            else
            {
                LogDebug($"[CALLBACK][ERROR] {DriverID} Device with ID {deviceId} not found. Loaded=[{devices.Count}], Phase=[{_platform.Startup?.CurrentPhase}]");
            }
        }

        // Handle special message types
        private void HandleSpecialMessageType(
            string messageType,
            string deviceId,
            string messageJsonString
        )
        {
            // Records this message in the burst window before dispatch. Timestamps older than 0.1
            // s are dropped from the front, and 10 or more left counts as a burst. Example: the
            // 12th special message within 80 ms logs Count=[12]. A burst is only logged; every
            // message is still dispatched.
            long now = Stopwatch.GetTimestamp();

            deviceAddTimestamps.Enqueue(now);

            while (deviceAddTimestamps.Count > 0)
            {
                if (
                    !deviceAddTimestamps.TryPeek(
                        out long oldest
                    )
                )
                {
                    break;
                }

                // Ticks are divided by Stopwatch.Frequency to get seconds, so the 0.1 s window
                // does not depend on the timer's resolution.
                double elapsed =
                    (now - oldest)
                    / (double)Stopwatch.Frequency;

                if (elapsed > 0.1)
                {
                    deviceAddTimestamps.TryDequeue(
                        out _
                    );
                }
                else
                {
                    break;
                }
            }

            if (deviceAddTimestamps.Count >= 10)
            {
                LogDebug(
                    "[SPECIAL][BURST] " + DriverID + " High event burst detected: " +
                    "Count=[" + deviceAddTimestamps.Count + "] within 0.1s. " +
                    "Processing continues."
                );
            }

            // Dispatch is by exact type string. device-functionality-change is only logged, and
            // any other type is logged as unsupported and ignored.
            if (messageType == "device-remove")
            {
                LogDebug(
                    $"[SPECIAL][DEVICE_REMOVE] {DriverID} DeviceId=[{deviceId}]"
                );

                DeviceRemove(
                    deviceId,
                    messageJsonString
                );
            }
            else if (messageType == "device-add")
            {
                LogDebug(
                    $"[SPECIAL][DEVICE_ADD] {DriverID} DeviceId=[{deviceId}]"
                );

                // AddDevice receives only the message text and rereads the device id from its
                // payload; the id logged above is not passed on.
                AddDevice(messageJsonString);
            }
            else if (messageType == "room-add")
            {
                LogDebug(
                    $"[SPECIAL][ROOM_ADD] {DriverID}"
                );

                AddRoom(messageJsonString);
            }
            else if (messageType == "room-remove")
            {
                LogDebug(
                    $"[SPECIAL][ROOM_REMOVE] {DriverID}"
                );

                RemoveRoom(messageJsonString);
            }
            else if (
                messageType ==
                    "device-functionality-change"
            )
            {
                 LogDebug(
                    $"[SPECIAL][FUNCTIONALITY_CHANGE] {DriverID} {messageJsonString}"
                );
            }
            else
            {
                LogDebug(
                    "[SPECIAL][UNSUPPORTED] " + DriverID + " Unsupported message type: " + messageType +
                    ". Skipping."
                );
            }
        }

        /// <summary>
        /// Accepts either a single message ({"payload":{...}}) or a callback batch; for a batch,
        /// only the first message's payload is used. Returns null for blank or unparseable text and
        /// when the payload is missing or not an object, so callers treat null as no payload.
        /// </summary>
        private JObject ExtractPayloadFromMessageOrCallback(string jsonString)
        {
            if (string.IsNullOrWhiteSpace(jsonString)) return null;
            JObject obj;
            try { obj = JObject.Parse(jsonString); } catch { return null; }

            // Direct device-add/device-remove message.
            JObject directPayload = obj["payload"] as JObject;
            if (directPayload != null) return directPayload;

            // Callback response shape: {"messages":[{...,"payload":{...}}]}
            JArray messages = obj["messages"] as JArray;
            if (messages != null && messages.Count > 0)
            {
                JObject msgPayload = messages[0]["payload"] as JObject;
                if (msgPayload != null) return msgPayload;
            }

            return null;
        }
        /// <summary>
        /// Registers a room announced by a room-add message unless BaseRooms already has that id.
        /// Room 0 is rejected here, so the default room only comes from the list path or from
        /// device adds. Every failure is logged and swallowed.
        /// </summary>
        private void AddRoom(string callbackJsonString)
        {
            LogDebug(
                $"[ROOM][ADD][START] {DriverID}"
            );

            try
            {
                JObject payload =
                    ExtractPayloadFromMessageOrCallback(
                        callbackJsonString
                    );

                if (payload == null)
                {
                    LogDebug(
                        $"[ROOM][ADD][ERROR] {DriverID} No payload found in room-add message."
                    );
                    return;
                }

                int roomId =
                    payload["roomId"]?.ToObject<int>() ?? 0;

                if (roomId == 0)
                {
                    LogDebug("[ROOM][ADD][ERROR] " + DriverID + " Invalid or missing roomId.");
                    return;
                }

                // A blank or missing name falls back to a generic one, e.g. "Room 12" for id 12.
                string roomName =
                    payload["name"]?.ToString()?.Trim();

                if (string.IsNullOrEmpty(roomName))
                    roomName = $"Room {roomId}";

                var existingRoom =
                    BaseRooms.GetRoomById(DriverID, roomId);

                // An existing room is neither renamed nor replaced by a room-add.
                if (existingRoom != null)
                {
                    LogDebug(
                        $"[ROOM][ADD][SKIP] {DriverID} Room already exists. " +
                        $"RoomId=[{roomId}], Name=[{roomName}]"
                    );
                    return;
                }

                DeviceRoom newRoom =
                    new DeviceRoom(roomId, roomName);

                BaseRooms.AddRoom(DriverID, newRoom);

                LogDebug(
                    $"[ROOM][ADD][SUCCESS] {DriverID} Room added. " +
                    $"RoomId=[{roomId}], Name=[{roomName}]"
                );
            }
            catch (Exception ex)
            {
                LogDebug(
                    $"[ROOM][ADD][ERROR] {DriverID} Exception: {ex}"
                );
            }
        }

        /// <summary>
        /// Removes every device listed in the room through DeviceRemove, then drops the room
        /// itself. The device ids are copied into a list first because DeviceRemove takes each
        /// device out of its room while the loop runs. A failure for one device is logged, and the
        /// remaining devices and the room removal still go ahead.
        /// </summary>
        private void RemoveRoom(string callbackJsonString)
        {
            LogDebug(
                $"[ROOM][REMOVE][START] {DriverID}"
            );

            try
            {
                JObject payload =
                    ExtractPayloadFromMessageOrCallback(
                        callbackJsonString
                    );

                if (payload == null)
                {
                    LogDebug(
                        $"[ROOM][REMOVE][ERROR] {DriverID} No payload found in room-remove message."
                    );
                    return;
                }

                int roomId =
                    payload["roomId"]?.ToObject<int>() ?? 0;

                if (roomId == 0)
                {
                    LogDebug("[ROOM][REMOVE][ERROR] " + DriverID + " Invalid or missing roomId.");
                    return;
                }

                DeviceRoom room =
                    BaseRooms.GetRoomById(
                        DriverID,
                        roomId
                    );

                if (room == null)
                {
                    LogDebug(
                        $"[ROOM][REMOVE][SKIP] {DriverID} Room not found. RoomId=[{roomId}]"
                    );
                    return;
                }

                // A null device list yields no removals, and devices with blank ids are skipped;
                // for a blank id, DeviceRemove would fall back to the message payload's deviceId.
                List<string> deviceIdsInRoom =
                    room.Devices == null
                        ? new List<string>()
                        : room.Devices
                            .Select(d => d.Id)
                            .Where(id => !string.IsNullOrEmpty(id))
                            .ToList();

                foreach (string deviceId in deviceIdsInRoom)
                {
                    try
                    {
                        // The room-remove text is passed along, but DeviceRemove only reads it
                        // when the id is blank, which the filter above rules out.
                        DeviceRemove(
                            deviceId,
                            callbackJsonString
                        );
                    }
                    catch (Exception ex)
                    {
                        LogDebug(
                            $"[ROOM][REMOVE][DEVICE_ERROR] {DriverID} " +
                            $"DeviceId=[{deviceId}], Error=[{ex.Message}]"
                        );
                    }
                }

                BaseRooms.RemoveRoomById(
                    DriverID,
                    roomId
                );

                LogDebug(
                    $"[ROOM][REMOVE][SUCCESS] {DriverID} Room removed. " +
                    $"RoomId=[{roomId}], DevicesRemoved=[{deviceIdsInRoom.Count}]"
                );
            }
            catch (Exception ex)
            {
                LogDebug(
                    $"[ROOM][REMOVE][ERROR] {DriverID} Exception: {ex}"
                );
            }
        }

        /// <summary>
        /// Turns a device-add message into a one-device list and runs it through
        /// ProcessDeviceJsonRequest, so runtime adds follow the same factory, exclusion and room
        /// rules as a full load. It then replays any startup attributes through ProcessCallbackJson
        /// and initializes the device's attributes. It is reached from callback processing with the
        /// lifecycle lock already held, and both nested entry points re-enter that lock on the same
        /// thread. Every failure is logged and swallowed.
        /// </summary>
        private void AddDevice(string callbackJsonString)
        {
            LogDebug(
                $"[DEVICE][ADD][START] {DriverID}"
            );

            try
            {
                // The whole text is parsed here only to look for extra flat attribute messages
                // later. The payload itself comes from ExtractPayloadFromMessageOrCallback.
                JObject wholeMessageObj = null;

                try
                {
                    wholeMessageObj =
                        JObject.Parse(callbackJsonString);
                }
                catch (Exception ex)
                {
                    LogDebug(
                        $"[DEVICE][ADD][ERROR] {DriverID} Failed to parse JSON: {ex.Message}"
                    );
                    return;
                }

                JObject payload =
                    ExtractPayloadFromMessageOrCallback(
                        callbackJsonString
                    );

                if (payload == null)
                {
                    LogDebug(
                        $"[DEVICE][ADD][ERROR] {DriverID} No payload found in device-add message."
                    );
                    return;
                }

                string deviceId =
                    payload["deviceId"]?.ToString()
                    ?? string.Empty;

                // The type is lower-cased but not trimmed here; ProcessDeviceJsonRequestCore trims
                // and lower-cases it again. A missing type becomes "unknown", which then goes
                // through the normal supported-type check.
                string type =
                    payload["type"]?["name"]?
                        .ToString()?
                        .ToLowerInvariant()
                    ?? "unknown";

                string name =
                    payload["name"]?.ToString()
                    ?? "Unknown";

                int roomId =
                    payload["roomId"]?.ToObject<int>() ?? 0;

                bool online =
                    payload["online"]?.ToObject<bool>()
                    ?? false;

                string backendType =
                    payload["backendType"]?.ToString()
                    ?? "Unknown";

                bool bridgeToMatter =
                    payload["bridgeToMatter"]?.Value<bool?>()
                    ?? false;

                bool unableToLoad =
                    payload["unableToLoad"]?.ToObject<bool>()
                    ?? false;

                if (string.IsNullOrWhiteSpace(deviceId))
                {
                    LogDebug(
                        $"[DEVICE][ADD][ERROR] {DriverID} Missing deviceId."
                    );
                    return;
                }

                // Room 0 is allowed for devices and maps to the default room, unlike room-add,
                // which rejects it.
                if (roomId == 0)
                {
                    LogDebug(
                        $"[DEVICE][ADD][DEFAULT_ROOM] {DriverID} " +
                        $"DeviceId=[{deviceId}] has roomId=[0]. Treating as Default Room."
                    );
                }

                LogDebug(
                    "[DEVICE][ADD][PARSED] " + DriverID + " DeviceId=[" + deviceId + "], Name=[" + name + "], " +
                    $"Type=[{type}], RoomId=[{roomId}], Online=[{online}], BackendType=[{backendType}]"
                );

                // Ensure the target room exists before ProcessDeviceJsonRequest runs.
                DeviceRoom deviceRoom =
                    BaseRooms.GetRoomById(
                        DriverID,
                        roomId
                    );

                // The room is created before the build so the device lands in a room carrying the
                // payload's room name. Otherwise the list path would create it with a generic name
                // such as "Room 5".
                if (deviceRoom == null)
                {
                    string roomName =
                        payload["room"]?["name"]?.ToString();

                    if (string.IsNullOrWhiteSpace(roomName))
                        roomName = roomId == 0
                            ? "Default Room"
                            : $"Room {roomId}";

                    deviceRoom = new DeviceRoom(
                        roomId,
                        roomName
                    );

                    BaseRooms.AddRoom(
                        DriverID,
                        deviceRoom
                    );

                    LogDebug(
                        $"[DEVICE][ADD][ROOM_CREATED] {DriverID} " +
                        $"RoomId=[{roomId}], Name=[{roomName}]"
                    );
                }

                // Build a normal device payload from callback payload.
                // This keeps all normal managers/device creation rules in one place.
                JObject devicePayload =
                    new JObject
                    {
                        ["rooms"] =
                            new JArray
                            {
                                new JObject
                                {
                                    // This rooms array is not read by
                                    // ProcessDeviceJsonRequestCore, which looks only at devices;
                                    // the room was already ensured above.
                                    ["id"] =
                                        roomId,

                                    ["name"] =
                                        deviceRoom.Name
                                        ?? $"Room {roomId}"
                                }
                            },

                        ["devices"] =
                            new JArray
                            {
                                new JObject
                                {
                                    // Only these fields are forwarded to the builder. Anything
                                    // else in the add payload, attributes included, is handled
                                    // after the build.
                                    ["id"] =
                                        deviceId,

                                    ["type"] =
                                        new JObject
                                        {
                                            ["name"] =
                                                type
                                        },

                                    ["name"] =
                                        name,

                                    ["roomId"] =
                                        roomId,

                                    ["online"] =
                                        online,

                                    ["backendType"] =
                                        backendType,

                                    ["bridgeToMatter"] =
                                        bridgeToMatter,

                                    ["unableToLoad"] =
                                        unableToLoad
                                }
                            }
                    };

                // Create/register the device through the standard processor.
                ProcessDeviceJsonRequest(
                    devicePayload.ToString()
                );

                // ProcessDeviceJsonRequest throws on a failed build, and that exception lands in
                // the outer catch, skipping the attributes. Reaching this check without an entry
                // means the type was excluded or the factory returned null. An id that was already
                // loaded passes, and the startup attributes below are applied to the existing
                // object.
                if (!devices.TryGetValue(
                        deviceId,
                        out var addedDevice))
                {
                    LogDebug(
                        $"[DEVICE][ADD][ERROR] {DriverID} Device was not created. " +
                        $"DeviceId=[{deviceId}]"
                    );
                    return;
                }

                // Optional startup attributes supplied by device-add.
                // Some bridge device-add payloads include an attributes array;
                // each entry is converted into a flat attribute message.
                JArray attributesArray = new JArray();
                // Missing endpoint, cluster or attribute ids default to 1, and a missing value to
                // JSON null, which the callback path later rejects. Example: endpoint 2, cluster
                // 6, attribute 0 with value true yields a payload of deviceId, endpointId 2,
                // clusterId 6, attributeId 0 and value true.
                if (payload["attributes"] is JArray directAttributes)
                {
                    foreach (var itemToken in directAttributes)
                    {
                        int directEndpointId =
                            itemToken["endpointId"]?.ToObject<int>() ?? 1;

                        foreach (var clusterToken in itemToken["clusters"] ?? new JArray())
                        {
                            int directClusterId =
                                clusterToken["clusterId"]?.ToObject<int>() ?? 1;

                            foreach (var attributeToken in clusterToken["attributes"] ?? new JArray())
                            {
                                int directAttributeId =
                                    attributeToken["attributeId"]?.ToObject<int>() ?? 1;

                                JToken directValue =
                                    attributeToken["value"] ?? new JValue((object)null);

                                JObject attributeUpdatePayload =
                                    new JObject
                                    {
                                        ["type"] = "attribute",
                                        ["payload"] = new JObject
                                        {
                                            ["deviceId"] = deviceId,
                                            ["endpointId"] = directEndpointId,
                                            ["clusterId"] = directClusterId,
                                            ["attributeId"] = directAttributeId,
                                            ["value"] = directValue
                                        }
                                    };

                                attributesArray.Add(attributeUpdatePayload);
                            }
                        }
                    }
                }

                // Only batch-shaped text has a messages array. When the text comes from
                // HandleSpecialMessageType it is a single message, so nothing is appended.
                // Appended entries follow the nested ones, so for the same attribute their value
                // is applied last.
                var wholeMessageArray =
                    wholeMessageObj["messages"]
                    as JArray;

                if (wholeMessageArray != null)
                {
                    // Some bridge device-add messages include additional flat
                    // attribute callback messages after the first device-add message.
                    // Append only those flat attribute messages.
                    for (int i = 1; i < wholeMessageArray.Count; i++)
                    {
                        JToken attrToken = wholeMessageArray[i];
                        if (attrToken["type"]?.ToString() == "attribute")
                        {
                            attributesArray.Add(attrToken);
                            LogDebug(
                                $"[DEVICE][ADD][ATTRIBUTE_FLAT] {DriverID} " +
                                $"Appended flat attribute message."
                            );
                        }
                    }
                }

                // Apply the optional startup attributes through the callback processor.
                if (attributesArray.Count > 0)
                {
                    // Replayed through the normal callback entry point so the same validation,
                    // event handling and UpdateDeviceAttribute logic apply; the lock is re-entered
                    // on this thread.
                    JObject attributesMessage =
                        new JObject
                        {
                            ["messages"] =
                                attributesArray
                        };

                    ProcessCallbackJson(
                        attributesMessage.ToString(),
                        isHighPriority: true
                    );
                }
                else
                {
                    LogDebug(
                        $"[DEVICE][ADD][NO_ATTRIBUTES] {DriverID} " +
                        $"No startup attributes supplied for DeviceId=[{deviceId}]."
                    );
                }

                try
                {
                    // InitializeAttributes runs after the startup values have been applied. Only
                    // DeviceBase devices are initialized and get their registry record marked;
                    // other IDevice types are left as they are.
                    if (addedDevice is DeviceBase addedDeviceBase)
                    {
                        addedDeviceBase.InitializeAttributes();

                        if (_platform.RuntimeRegistry.TryGet(DriverID, deviceId, out var record))
                        {
                            record.Device = addedDevice;
                            record.AttributesInitialized = true;
                            record.Touch("Runtime device added and attributes initialized.");
                        }

                        LogDebug(
                            $"[DEVICE][ADD][INIT_SUCCESS] {DriverID} " +
                            $"Device=[{addedDevice.Name}], DeviceId=[{deviceId}]"
                        );
                    }
                }
                catch (Exception ex)
                {
                    // A failed initialization marks the registry record as not initialized but
                    // keeps the device loaded; the add is still logged as a success below.
                    if (_platform.RuntimeRegistry.TryGet(DriverID, deviceId, out var record))
                    {
                        record.AttributesInitialized = false;
                        record.Touch("Runtime add attribute initialization failed: " + ex.Message);
                    }

                    LogDebug(
                        $"[DEVICE][ADD][INIT_ERROR] {DriverID} " +
                        $"DeviceId=[{deviceId}], Error=[{ex.Message}]"
                    );
                }

                LogDebug(
                    $"[DEVICE][ADD][SUCCESS] {DriverID} Device added. " +
                    $"DeviceId=[{deviceId}], Name=[{name}]"
                );
            }
            catch (Exception ex)
            {
                LogDebug(
                    $"[DEVICE][ADD][ERROR] {DriverID} Exception: {ex}"
                );
            }
        }
        /// <summary>
        /// Handles a device leaving the bridge. An online device only gets its online attribute set
        /// to false. An offline device becomes a tombstone: its id and subtype stay intact while
        /// its name and backend type are overwritten with fixed markers. In both cases it is then
        /// removed from the platform, the central dictionary, its entity collection and its room,
        /// and its registry record is touched.
        /// </summary>
        private void DeviceRemove(
            string deviceId,
            string callbackJsonString
        )
        {
            LogDebug(
                $"[DEVICE][REMOVE][START] {DriverID} DeviceId=[{deviceId}]"
            );

            // A blank id falls back to the deviceId in the message payload; if the id is still
            // blank after that, the removal stops.
            if (string.IsNullOrWhiteSpace(deviceId))
            {
                JObject payload =
                    ExtractPayloadFromMessageOrCallback(
                        callbackJsonString
                    );

                if (payload != null)
                    deviceId =
                        payload["deviceId"]?.ToString()
                        ?? string.Empty;
            }

            if (string.IsNullOrWhiteSpace(deviceId))
            {
                LogDebug(
                    $"[DEVICE][REMOVE][ERROR] {DriverID} Missing deviceId."
                );
                return;
            }

            // An id unknown to the central dictionary is still removed from the platform, but
            // entity collections, rooms and the registry record are left alone.
            if (!devices.TryGetValue(
                    deviceId,
                    out var deviceToRemove)
            )
            {
                LogDebug(
                    $"[DEVICE][REMOVE][SKIP] {DriverID} Device not found in central dictionary. " +
                    $"DeviceId=[{deviceId}]"
                );
                _platform.RemoveDevice(deviceId);
                return;
            }

            try
            {
                // The online state is read before anything changes; the tombstone branch runs only
                // for devices that are already offline.
                if (deviceToRemove.Online)
                {
                    // This is the attribute pair ReconcileOnlineStatesFromDevicesJson uses for the
                    // online flag.
                    deviceToRemove.UpdateAttribute(
                        clusterId: 64512,
                        attributeId: 61443,
                        newValue: false
                    );
                }
                else
                {
                    // Final non-destructive tombstone.
                    // Keep DeviceId and type intact for callback retire-tracking.
                    // Do not change DeviceSubType.
                    deviceToRemove.Name =
                        $"REMOVED-IN-1HOME-{deviceToRemove.Name}";

                    deviceToRemove.BackendType =
                        "X-REBOOT-1HOME-FOR-FINAL-REMOVAL";

                    deviceToRemove.Online = false;

                    if (deviceToRemove is DeviceBase deviceBase)
                        deviceBase.InitializeAttributes();
                }
            }
            catch (Exception ex)
            {
                LogDebug(
                    $"[DEVICE][REMOVE][OFFLINE_MARK_ERROR] {DriverID} " +
                    $"DeviceId=[{deviceId}], Error=[{ex.Message}]"
                );
            }

            // Platform removal and the collection cleanup run even if marking the device above
            // failed.
            _platform.RemoveDevice(deviceId);

            bool removed = RemoveDevice(deviceId);

            // The room is found by searching every room of this driver for the id, so the device
            // leaves the first room that lists it, whatever roomId it was built with.
            var room = BaseRooms.GetAllRooms(DriverID).FirstOrDefault(r => r.Devices != null && r.Devices.Any(d => d.Id == deviceId));

            if (room != null)
            {
                room.RemoveDevice(deviceId);

                LogDebug(
                    $"[DEVICE][REMOVE][ROOM] {DriverID} DeviceId=[{deviceId}] removed from RoomId=[{room.Id}]"
                );
            }

            // The registry record, if still present after the platform removal, is only touched
            // here, not removed.
            if (_platform.RuntimeRegistry.TryGet(DriverID, deviceId, out var removedRecord))
            {
                removedRecord.Touch("Device removed from DeviceManager.");
            }

            LogDebug(
                $"[DEVICE][REMOVE][DONE] {DriverID} DeviceId=[{deviceId}], Removed=[{removed}]"
            );
        }

        /// <summary>
        /// Recognizes the cluster-wide metadata attribute ids listed below. For these,
        /// UpdateDeviceAttribute creates a plain read-only attribute when the device has none,
        /// caches the value and stops before the device-level update.
        /// </summary>
        private bool IsClusterMetadataAttribute(int attributeId)
        {
            switch (attributeId)
            {
                case 0xFFF0:
                case 0xFFFD:                          // ClusterRevision
                case 0xFFFC:                          // FeatureMap
                case 0xFFF8:                          // GeneratedCommandList
                case 0xFFF9:                          // AcceptedCommandList
                case 0xFFFA:                          // EventList
                case 0xFFFB:                          // AttributeList
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Applies one attribute value to a device. It rejects null devices, null values and
        /// invalid ids, then finds or creates the attribute object and adds it to the device's list
        /// once. It stores the value in the attribute with UpdateValue. For non-metadata attributes
        /// it checks the value's type against the attribute's Value property before calling
        /// device.UpdateAttribute. Every problem is logged rather than thrown.
        /// </summary>
        public void UpdateDeviceAttribute(
            IDevice device,
            int attributeId,
            int clusterId,
            int endpointId,
            object newValue)
        {
            // Validate device
            if (device == null)
            {
                LogDebug($"[ATTRIBUTE][ERROR] {DriverID} Device is null. Cluster=[{clusterId}], Attribute=[{attributeId}]");
                return;
            }

            // Validate identifiers
            if (attributeId == -1 || clusterId == 0 || endpointId == 0)
            {
                LogDebug(
                    "[ATTRIBUTE][SKIP] " + DriverID + " Invalid identifiers. " +
                    $"Device=[{device.Name}], Cluster=[{clusterId}], " +
                    $"Attribute=[{attributeId}], Endpoint=[{endpointId}]"
                );

                return;
            }

            // Validate value
            if (newValue == null)
            {
                LogDebug(
                    "[ATTRIBUTE][SKIP] " + DriverID + " Null value. " +
                    $"Device=[{device.Name}], Cluster=[{clusterId}], Attribute=[{attributeId}]"
                );

                return;
            }

            // The device's own attribute wins. Otherwise metadata ids get a generic attribute and
            // all other ids go to DeviceFactory.CreateAttribute, which may return null for a pair
            // it does not know.
            var attribute = device.GetAttribute(clusterId, attributeId);

            if (attribute == null)
            {
                if (IsClusterMetadataAttribute(attributeId))
                {
                    // Cluster metadata is recognized as metadata even when the
                    // factory does not know a concrete runtime wrapper class.
                    attribute = new GenericDeviceAttribute
                    {
                        ClusterId = clusterId,
                        AttributeId = attributeId,
                        CanWrite = false
                    };

                    LogDebug(
                        "[ATTRIBUTE][METADATA][CREATE] " + DriverID + " " +
                        $"Device=[{device.Name}], Cluster=[{clusterId}], Attribute=[{attributeId}]"
                    );
                }
                else
                {
                    attribute = DeviceFactory.CreateAttribute(
                        clusterId,
                        attributeId
                    );
                }
            }

            if (attribute == null)
            {
                LogDebug(
                    "[ATTRIBUTE][UNSUPPORTED][SKIP] " + DriverID + " " +
                    $"Device=[{device.Name}], Cluster=[{clusterId}], " +
                    $"Attribute=[{attributeId}], Value=[{newValue}]"
                );

                return;
            }

            // The endpoint from the message is written onto the attribute object every time,
            // whether it was found or newly created.
            attribute.EndpointId = endpointId;

            // A created attribute is added only when no entry with the same cluster and attribute
            // id is already in the list.
            if (!device.Attributes.Any(
                    a => a.ClusterId == clusterId &&
                         a.AttributeId == attributeId
                ))
            {
                device.Attributes.Add(attribute);
            }

            try
            {
                // UpdateValue runs before the type check below. The attribute's cached value
                // therefore receives every non-null value, while device.UpdateAttribute only
                // receives compatible ones. A failure here is logged and processing continues.
                attribute.UpdateValue(newValue);
            }
            catch (Exception ex)
            {
                LogDebug(
                    "[ATTRIBUTE][CACHE][ERROR] " + DriverID + " " +
                    $"Device=[{device.Name}], Cluster=[{clusterId}], " +
                    $"Attribute=[{attributeId}], Error=[{ex.Message}]"
                );
            }

            if (IsClusterMetadataAttribute(attributeId))
            {
                LogDebug(
                    "[ATTRIBUTE][METADATA][CACHED] " + DriverID + " " +
                    $"Device=[{device.Name}], Cluster=[{clusterId}], Attribute=[{attributeId}]"
                );

                return;
            }

            try
            {
                // The expected type is read by reflection from a public Value property on the
                // attribute's runtime class. When there is none, no check is made and the value
                // goes straight to the device.
                var valueProperty = attribute.GetType().GetProperty("Value");

                if (valueProperty != null)
                {
                    var expectedType = valueProperty.PropertyType;

                    if (!IsCompatibleType(newValue, expectedType))
                    {
                        LogDebug(
                            "[ATTRIBUTE][TYPE][ERROR] " + DriverID + " " +
                            $"Device=[{device.Name}], Cluster=[{clusterId}], Attribute=[{attributeId}], " +
                            $"Expected=[{expectedType.Name}], Received=[{newValue.GetType().Name}], " +
                            $"Value=[{newValue}]"
                        );

                        return;
                    }
                }

                device.UpdateAttribute(clusterId, attributeId, newValue);

                LogDebug(
                    $"[UPDATE] {DriverID} [{device.Name}] " +
                    $"{AttributeClusterMapping.GetClusterName(clusterId)} | " +
                    $"{AttributeClusterMapping.GetAttributeName(attributeId)} | " +
                    $"newValue = {newValue}."
                );
            }
            catch (ArgumentException argEx)
            {
                LogDebug(
                    "[ATTRIBUTE][UPDATE][ARG_ERROR] " + DriverID + " " +
                    $"Device=[{device.Name}], Cluster=[{clusterId}], " +
                    $"Attribute=[{attributeId}], Error=[{argEx.Message}]"
                );

                // Do not rethrow, because one bad attribute should not break all polling.
            }
            catch (Exception ex)
            {
                LogDebug(
                    "[ATTRIBUTE][UPDATE][ERROR] " + DriverID + " " +
                    $"Device=[{device.Name}], Cluster=[{clusterId}], " +
                    $"Attribute=[{attributeId}], Error=[{ex.Message}]"
                );

                // Do not rethrow here either.
            }
        }

        // Type compatibility helper
        private bool IsCompatibleType(object value, Type targetType)
        {
            // Null fits only reference types and Nullable<T>. Beyond normal assignability, float
            // accepts int, long and double; int accepts long and double; string accepts anything.
            // Example: JSON 21 arrives as long and passes for an int Value, and 21.5 arrives as
            // double and passes for a float Value.
            if (value == null) return !targetType.IsValueType || Nullable.GetUnderlyingType(targetType) != null;

            var sourceType = value.GetType();

            // Allow safe conversions (e.g., int to float or double to float)
            if (targetType == typeof(float) &&
                (sourceType == typeof(int) || sourceType == typeof(long) || sourceType == typeof(double)))
            {
                return true;
            }

            if (targetType == typeof(int) && (sourceType == typeof(long) || sourceType == typeof(double)))
            {
                return true;
            }

            if (targetType == typeof(string)) return true; // Allow anything to be converted to string.

            // Boxed values are checked by their exact runtime type, so a bool Value needs a
            // Boolean while an object Value accepts anything.
            return targetType.IsAssignableFrom(sourceType);
        }

        // Get aggregated device counts by type
        public Dictionary<string, int> GetDeviceCountsByType()
        {
            // Works on a snapshot of the dictionary's values and groups by runtime class name, so
            // subtypes built by the same class share one key. An empty manager or any exception
            // returns an empty dictionary.
            try
            {
                var currentDevices = devices.Values.ToList(); // Take a snapshot
                if (!currentDevices.Any())
                {
                    LogDebug($"[WARNING] {DriverID} No devices available to count.");
                    return new Dictionary<string, int>();
                }

                var counts = currentDevices
                    .GroupBy(device => device.GetType().Name)
                    .ToDictionary(group => group.Key, group => group.Count());

                LogDebug($"[SUCCESS] {DriverID} Device counts by type retrieved successfully.");
                return counts;
            }
            catch (Exception ex)
            {
                LogDebug($"[ERROR] {DriverID} Failed to count devices by type: {ex.Message}");
                return new Dictionary<string, int>();
            }
        }

        // Get aggregated device counts by connection
        public Dictionary<string, int> GetDeviceCountsByConnected()
        {
            // Groups by upper-cased backend type, so "knx" and "KNX" share a key and a null
            // BackendType counts as UNKNOWN. The "Unknown" default from the device list lands in
            // that same key.
            try
            {
                var currentDevices = devices.Values.ToList(); // Snapshot to avoid collection modification errors
                if (!currentDevices.Any())
                {
                    LogDebug($"[WARNING] {DriverID} No devices available to count by connection type.");
                    return new Dictionary<string, int>();
                }

                var counts = currentDevices
                    .GroupBy(device => device.BackendType?.ToUpperInvariant() ?? "UNKNOWN") // Group by "KNX" or "MATTER"
                    .ToDictionary(group => group.Key, group => group.Count());

                LogDebug($"[SUCCESS] {DriverID} Device counts by connection type retrieved successfully.");
                return counts;
            }
            catch (Exception ex)
            {
                LogDebug($"[ERROR] {DriverID} Failed to count devices by connection type: {ex.Message}");
                return new Dictionary<string, int>();
            }
        }

        // Get aggregated attribute counts by type
        public Dictionary<string, int> GetAttributeCountsByType()
        {
            try
            {
                var currentDevices = devices.Values.ToList(); // Take a snapshot
                if (!currentDevices.Any())
                {
                    LogDebug($"[WARNING] {DriverID} No devices available to count attributes.");
                    return new Dictionary<string, int>();
                }

                var counts = new Dictionary<string, int>();

                // Counts attribute objects across all devices by runtime class name; the same
                // class on ten devices adds ten.
                foreach (var device in currentDevices)
                {
                    var attributes = device.Attributes;

                    foreach (var attribute in attributes)
                    {
                        string attributeType = attribute.GetType().Name;
                        if (counts.TryGetValue(attributeType, out int currentCount))
                        {
                            counts[attributeType] = currentCount + 1;
                        }
                        else
                        {
                            counts[attributeType] = 1;
                        }
                    }
                }

                LogDebug($"[SUCCESS] {DriverID} Attribute counts by type retrieved successfully.");
                return counts;
            }
            catch (Exception ex)
            {
                LogDebug($"[ERROR] {DriverID} Failed to count attributes by type: {ex.Message}");
                return new Dictionary<string, int>();
            }
        }

        // Get shades container count
        public int GetShadesContainerCount()
        {
            // The count comes from Settings, not from the loaded devices, and any failure returns
            // 0.
            try
            {
                // Count containers from resolved Settings.
                int shadesCount = Settings.ContainerExtensionUiDefinitions.Count;
                LogDebug($"[SUCCESS] {DriverID} Found {shadesCount} active shades containers.");
                return shadesCount;
            }
            catch (Exception ex)
            {
                LogDebug($"[ERROR] {DriverID} Failed to count shades containers: {ex.Message}");
                return 0;
            }
        }

        // Print aggregated device counts by type
        public void PrintTotalAndDeviceCountsByType()
        {
            // Publishes device statistics to Diagnostics and the log: the total, counts by class
            // plus a shadescontainer entry taken from Settings, and per-subtype counts for KNX and
            // Matter backends. Backends are matched by case-insensitive substring. Nothing is
            // published when no devices are loaded.
            if (!devices.Any())
            {
                LogDebug($"[ERROR] {DriverID} No devices available.");
                return;
            }

            // Handling total devices
            int totalDevices = devices.Values.Count();
            var deviceCountsByType = GetDeviceCountsByType();

            //Handling shades containers
            int shadesCount = GetShadesContainerCount();
            deviceCountsByType["shadescontainer"] = shadesCount; // Add shades container count to the dictionary
            LogDebug($"[SUCCESS] {DriverID} --->>> Total Devices: {totalDevices}");

            // Store device types and counts in Diagnostics
            Diagnostics.SetDeviceTypesAndCount(DriverID, deviceCountsByType);

            // Print device types and counts by device type
            LogDebug($"[SUCCESS] {DriverID} --->>> Device Counts by Type:");
            foreach (var entry in deviceCountsByType)
            {
                LogDebug($"[SUCCESS] {entry.Key}: {entry.Value}");
            }

            // Get and log KNX/MATTER device counts
            var deviceCountsByConnection = GetDeviceCountsByConnected();

            // Any backend key containing KNX, in any case, adds to the KNX total; the Matter total
            // works the same way.
            var deviceCountsByKNX = deviceCountsByConnection
                .Where(kvp => kvp.Key.IndexOf("KNX", StringComparison.OrdinalIgnoreCase) >= 0)
                .ToDictionary(kvp => kvp.Key, kvp => kvp.Value);

            var deviceCountsByMATTER = deviceCountsByConnection
                .Where(kvp => kvp.Key.IndexOf("MATTER", StringComparison.OrdinalIgnoreCase) >= 0)
                .ToDictionary(kvp => kvp.Key, kvp => kvp.Value);

            int totalKNX = deviceCountsByKNX.Values.Sum();
            int totalMATTER = deviceCountsByMATTER.Values.Sum();

            // Print KNX/MATTER device types
            var deviceCountsTypeKNX = devices.Values
                .Where(d => !string.IsNullOrEmpty(d.BackendType) &&
                            d.BackendType.IndexOf("KNX", StringComparison.OrdinalIgnoreCase) >= 0)
                .GroupBy(d => $"KNX_{d.DeviceSubType}")
                .ToDictionary(g => g.Key, g => g.Count());

            // Per-subtype keys are the backend label, an underscore and DeviceSubType, counted
            // from the live dictionary rather than from the snapshot used above.
            var deviceCountsTypeMATTER = devices.Values
                .Where(d => !string.IsNullOrEmpty(d.BackendType) &&
                            d.BackendType.IndexOf("MATTER", StringComparison.OrdinalIgnoreCase) >= 0)
                .GroupBy(d => $"MATTER_{d.DeviceSubType}")
                .ToDictionary(g => g.Key, g => g.Count());

            // Ensure KNX/MATTER keys exist even if count is zero
            if (!deviceCountsTypeKNX.Any())
                deviceCountsTypeKNX["KNX"] = 0;

            if (!deviceCountsTypeMATTER.Any())
                deviceCountsTypeMATTER["MATTER"] = 0;

            // Store in Diagnostics
            Diagnostics.SetDeviceTypeKNX(DriverID, deviceCountsTypeKNX);
            Diagnostics.SetDeviceTypeMATTER(DriverID, deviceCountsTypeMATTER);
            LogDebug($"[SUCCESS] {DriverID} Set KNX={totalKNX}, MATTER={totalMATTER} in Diagnostics");

            // Console output
            LogDebug($"[SUCCESS] {DriverID} --->>> KNX Device Types:");
            foreach (var entry in deviceCountsTypeKNX)
                LogDebug($"[SUCCESS] {entry.Key}: {entry.Value}");

            LogDebug($"[SUCCESS] {DriverID} --->>> MATTER Device Types:");
            foreach (var entry in deviceCountsTypeMATTER)
                LogDebug($"[SUCCESS] {entry.Key}: {entry.Value}");
        }


        // Print aggregated attribute counts by type
        public void PrintAttributeCountsByType()
        {
            // Publishes to Diagnostics only when at least one attribute was counted. An empty or
            // failed count logs an error and returns.
            var attributeCountsByType = GetAttributeCountsByType();

            if (attributeCountsByType.Count == 0)
            {
                LogDebug($"[ERROR] {DriverID} No attributes to display counts for.");
                return;
            }

            LogDebug($"[SUCCESS] {DriverID} --->> Attribute Counts by Type:");
            Diagnostics.SetDeviceAttributeCounts(DriverID, attributeCountsByType);
            foreach (var entry in attributeCountsByType)
            {
                LogDebug($"[SUCCESS] {entry.Key}: {entry.Value}");
            }
        }

        /// <summary>
        /// Logs every room of this driver sorted by id, with its devices sorted by id. A room whose
        /// device list is null or empty gets a notice line instead.
        /// </summary>
        public void PrintAvailableRoomDeviceNameAndDeviceID()
        {
            var rooms = BaseRooms.GetAllRooms(DriverID);

            if (!rooms.Any())
            {
                LogDebug($"[ERROR] {DriverID} No room data available to display.");
                return;
            }

            LogDebug($"[SUCCESS] {DriverID} Available Rooms and Devices:");

            var sortedRooms = rooms.OrderBy(room => room.Id); // Sort rooms by ID

            foreach (var room in sortedRooms)
            {
                LogDebug($"[SUCCESS] {DriverID} Room: {room.Name} (ID: {room.Id})");

                if (room.Devices == null || !room.Devices.Any())
                {
                    LogDebug($"[NOTICE] {DriverID} No devices found in this room.");
                    continue;
                }

                var sortedDevices = room.Devices.OrderBy(device => device.Id); // Sort devices by ID

                foreach (var device in sortedDevices)
                {
                    LogDebug($"[SUCCESS] {DriverID} Device Name: {device.Name}, Device ID: {device.Id}");
                }
            }
        }


        // Dispose of resources to prevent memory leaks
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Runs once, under the lifecycle lock, so it waits for any list or callback processing in
        /// progress, and later calls see disposed. With disposing true it unregisters installer
        /// settings for each device, disposes those that implement IDisposable (logging failures
        /// without rethrowing), and clears the central dictionary and the removal delegates. From
        /// the finalizer only the flag is set.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            lock (_deviceLifecycleLock)
            {
                if (disposed)
                    return;

                if (disposing)
                {
                    // Dispose all devices in the centralized collection
                    if (devices != null)
                    {
                        // Iterates a copy of the values; the dictionary is cleared only after
                        // every device has been handled.
                        foreach (var device in devices.Values.ToList())
                        {
                            (device as DeviceBase)?.UnregisterInstallerSettings();

                            if (device is IDisposable disposableDevice)
                            {
                                try
                                {
                                    disposableDevice.Dispose();
                                    LogDebug($"[Dispose] {DriverID} Device {device.Id} disposed.");
                                }
                                catch (Exception ex)
                                {
                                    LogDebug($"[Dispose] {DriverID} Error disposing device {device.Id}: {ex.Message}");
                                }
                            }
                        }
                        devices.Clear();
                        LogDebug($"[Dispose] {DriverID} Devices dictionary cleared.");
                    }

                    // Clear all remove functions
                    entityRemoveFunctions.Clear();
                    LogDebug($"[Dispose] {DriverID} Entity removal function list cleared.");
                }

                disposed = true;
            }
        }

        // Finalizer (in case Dispose is not explicitly called)
        ~DeviceManager()
        {
            // Called with false, so devices are left alone and only the disposed flag is set.
            Dispose(false);
        }
    }
    }
