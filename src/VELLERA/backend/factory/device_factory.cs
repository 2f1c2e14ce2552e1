/*
 * Builds device objects from a type name and a set of common details, and makes sure each one
 * carries a known set of attributes. CreateDevice trims and lowercases the type name, then looks
 * up a constructor delegate in DeviceCreators. It builds that type's baseline attributes (plus
 * metadata entries), merges them into the caller's list, and adds the general 0xFC00 entries. It
 * then calls the constructor and copies any still-missing attributes into the device. Throughout,
 * an attribute is identified by its (ClusterId, AttributeId) pair, and an existing entry always
 * wins over a new one with the same pair. CreateAttribute is the shared table that maps a pair to
 * a typed attribute class; when it returns null, callers fall back to GenericDeviceAttribute.
 */
using System;
using Crestron.SimplSharp;
using System.Collections.Generic;
using System.Linq;

namespace VELLERA
{
    /// <summary>
    /// Holds no instance state; the only shared state is the read-only DeviceCreators table, which
    /// is filled once when the class is first used.
    /// </summary>
    public static class DeviceFactory
    {
        /// <summary>
        /// Routes every message through MyLogger with the fixed source tag "DeviceFactory" so that
        /// all log lines from this class can be filtered together.
        /// </summary>
        private static void LogDebug(string message)
        {
            MyLogger.LogDebug("DeviceFactory", message);
        }

        /// <summary>
        /// Reports whether CreateDevice would find a constructor for the name, using the same
        /// trim-and-lowercase normalization, so " LightDim " returns true and null or whitespace
        /// returns false.
        /// </summary>
        public static bool SupportsDeviceType(string typeName)
        {
            // The dictionary uses the default case-sensitive string comparer, so the lowercase
            // step is what lets mixed-case input match the all-lowercase keys.
            return !string.IsNullOrWhiteSpace(typeName) &&
                   DeviceCreators.ContainsKey(typeName.Trim().ToLowerInvariant());
        }

        /// <summary>
        /// Maps a normalized type name to a delegate that forwards its ten arguments unchanged to
        /// the matching device constructor. Adding a type means adding an entry here and, for
        /// baseline attributes, a case in GetBaselineAttributesForDeviceType. A key does not always
        /// match its class name: "pulsetrigger" builds Pulse, "scenetrigger" builds Scene and "fan"
        /// builds FanDevice.
        /// </summary>
        private static readonly Dictionary<string, Func<string, string, string, int, bool, string, bool, bool, List<DeviceAttribute>, Platform, IDevice>> DeviceCreators =
            new Dictionary<string, Func<string, string, string, int, bool, string, bool, bool, List<DeviceAttribute>, Platform, IDevice>>
            {
                { "lightonoff", (deviceSubType, id, name, roomId, online, backendType, bridgeToMatter, unableToLoad, attributes, platform) =>
                    new LightOnOff(deviceSubType, id, name, roomId, online, backendType, bridgeToMatter, unableToLoad, attributes, platform) },

                { "lightdim", (deviceSubType, id, name, roomId, online, backendType, bridgeToMatter, unableToLoad, attributes, platform) =>
                    new LightDim(deviceSubType, id, name, roomId, online, backendType, bridgeToMatter, unableToLoad, attributes, platform) },

                { "lightct", (deviceSubType, id, name, roomId, online, backendType, bridgeToMatter, unableToLoad, attributes, platform) =>
                    new LightCT(deviceSubType, id, name, roomId, online, backendType, bridgeToMatter, unableToLoad, attributes, platform) },

                { "lightcolor", (deviceSubType, id, name, roomId, online, backendType, bridgeToMatter, unableToLoad, attributes, platform) =>
                    new LightColor(deviceSubType, id, name, roomId, online, backendType, bridgeToMatter, unableToLoad, attributes, platform) },

                { "socketonoff", (deviceSubType, id, name, roomId, online, backendType, bridgeToMatter, unableToLoad, attributes, platform) =>
                    new SocketOnOff(deviceSubType, id, name, roomId, online, backendType, bridgeToMatter, unableToLoad, attributes, platform) },

                { "thermostat", (deviceSubType, id, name, roomId, online, backendType, bridgeToMatter, unableToLoad, attributes, platform) =>
                    new Thermostat(deviceSubType, id, name, roomId, online, backendType, bridgeToMatter, unableToLoad, attributes, platform) },

                { "roomairconditioner", (deviceSubType, id, name, roomId, online, backendType, bridgeToMatter, unableToLoad, attributes, platform) =>
                    new RoomAirConditioner(deviceSubType, id, name, roomId, online, backendType, bridgeToMatter, unableToLoad, attributes, platform) },

                { "windowcovering", (deviceSubType, id, name, roomId, online, backendType, bridgeToMatter, unableToLoad, attributes, platform) =>
                    new WindowCovering(deviceSubType, id, name, roomId, online, backendType, bridgeToMatter, unableToLoad, attributes, platform) },

                { "doorlock", (deviceSubType, id, name, roomId, online, backendType, bridgeToMatter, unableToLoad, attributes, platform) =>
                    new DoorLock(deviceSubType, id, name, roomId, online, backendType, bridgeToMatter, unableToLoad, attributes, platform) },
                    
                { "pushbutton", (deviceSubType, id, name, roomId, online, backendType, bridgeToMatter, unableToLoad, attributes, platform) =>
                    new PushButton(deviceSubType, id, name, roomId, online, backendType, bridgeToMatter, unableToLoad, attributes, platform) },
                    
                { "sensorcontact", (deviceSubType, id, name, roomId, online, backendType, bridgeToMatter, unableToLoad, attributes, platform) =>
                    new SensorContact(deviceSubType, id, name, roomId, online, backendType, bridgeToMatter, unableToLoad, attributes, platform) },
                    
                { "sensortemperature", (deviceSubType, id, name, roomId, online, backendType, bridgeToMatter, unableToLoad, attributes, platform) =>
                    new SensorTemperature(deviceSubType, id, name, roomId, online, backendType, bridgeToMatter, unableToLoad, attributes, platform) },

                { "sensorlight", (deviceSubType, id, name, roomId, online, backendType, bridgeToMatter, unableToLoad, attributes, platform) =>
                    new SensorLight(deviceSubType, id, name, roomId, online, backendType, bridgeToMatter, unableToLoad, attributes, platform) },
                    
                { "sensoroccupancy", (deviceSubType, id, name, roomId, online, backendType, bridgeToMatter, unableToLoad, attributes, platform) =>
                    new SensorOccupancy(deviceSubType, id, name, roomId, online, backendType, bridgeToMatter, unableToLoad, attributes, platform) },
                    
                { "sensorhumidity", (deviceSubType, id, name, roomId, online, backendType, bridgeToMatter, unableToLoad, attributes, platform) =>
                    new SensorHumidity(deviceSubType, id, name, roomId, online, backendType, bridgeToMatter, unableToLoad, attributes, platform) },

                { "pulsetrigger", (deviceSubType, id, name, roomId, online, backendType, bridgeToMatter, unableToLoad, attributes, platform) =>
                    new Pulse(deviceSubType, id, name, roomId, online, backendType, bridgeToMatter, unableToLoad, attributes, platform) },

                { "scenetrigger", (deviceSubType, id, name, roomId, online, backendType, bridgeToMatter, unableToLoad, attributes, platform) =>
                    new Scene(deviceSubType, id, name, roomId, online, backendType, bridgeToMatter, unableToLoad, attributes, platform) },

                { "garagedoor", (deviceSubType, id, name, roomId, online, backendType, bridgeToMatter, unableToLoad, attributes, platform) =>
                    new GarageDoor(deviceSubType, id, name, roomId, online, backendType, bridgeToMatter, unableToLoad, attributes, platform) },

                { "genericdevice", (deviceSubType, id, name, roomId, online, backendType, bridgeToMatter, unableToLoad, attributes, platform) =>
                    new GenericDevice(deviceSubType, id, name, roomId, online, backendType, bridgeToMatter, unableToLoad, attributes, platform) },

                { "fan", (deviceSubType, id, name, roomId, online, backendType, bridgeToMatter, unableToLoad, attributes, platform) =>
                    new FanDevice(deviceSubType, id, name, roomId, online, backendType, bridgeToMatter, unableToLoad, attributes, platform) },
            };
            
        /// <summary>
        /// Adds, in place, a 65529 and a 65531 entry (0xFFF9 and 0xFFFB) for every cluster already
        /// present in the list, and the same pair for cluster 0xFC00. For "lightdim" the clusters
        /// are {0x0006, 0x0008}, so 4 + 2 = 6 entries are added to the three baseline ones, giving
        /// 9.
        /// </summary>
        private static void AddMetadataAttributes(List<DeviceAttribute> attributes)
        {
            // A null list is left alone rather than created, so callers must pass an existing list
            // to receive the entries.
            if (attributes == null)
                return;

            // ToList takes a snapshot of the distinct cluster ids before anything is added.
            // Without it, the lazy Distinct query would still be enumerating the list while
            // AddMetadataAttribute appends to it, and the enumeration would fail.
            var clusterIds = attributes
                .Select(a => a.ClusterId)
                .Distinct()
                .ToList();

            foreach (var clusterId in clusterIds)
            {
                // The duplicate check in AddMetadataAttribute makes these calls idempotent, so
                // running this twice over the same list adds nothing the second time.
                AddMetadataAttribute(attributes, clusterId, 65529);
                AddMetadataAttribute(attributes, clusterId, 65531);
            }

            // None of the baseline cases adds anything to cluster 0xFC00, so the snapshot never
            // includes it and its pair has to be added explicitly here.
            AddMetadataAttribute(attributes, 0xFC00, 65529);
            AddMetadataAttribute(attributes, 0xFC00, 65531);
        }

        /// <summary>
        /// Adds a read-only GenericDeviceAttribute for the pair unless one already exists, seeded
        /// with an empty list. It does not go through CreateAttribute, so the typed mapping there
        /// for 0xFC00/0xFFF9 and 0xFFFB is not used on this path.
        /// </summary>
        private static void AddMetadataAttribute(List<DeviceAttribute> attributes, int clusterId, int attributeId)
        {
            // An existing entry with the same pair is kept untouched, whatever its type or value.
            if (attributes.Any(a => a.ClusterId == clusterId && a.AttributeId == attributeId))
                return;

            var attr = new GenericDeviceAttribute
            {
                ClusterId = clusterId,
                AttributeId = attributeId,
                CanWrite = false
            };

            // Any exception from UpdateValue is swallowed and the attribute is still added,
            // keeping whatever value it held before the call.
            try
            {
                attr.UpdateValue(new List<object>());
            }
            catch
            {
            }

            attributes.Add(attr);
        }
            
        /// <summary>
        /// Returns a new list holding the default attributes for one device type, each built by
        /// CreateBaselineAttribute, followed by the metadata entries. Every key in DeviceCreators
        /// has a case here. Any other name gives no type-specific entries, but the list still gets
        /// the two 0xFC00 metadata entries.
        /// </summary>
        private static List<DeviceAttribute> GetBaselineAttributesForDeviceType(string typeName)
        {
            var attributes = new List<DeviceAttribute>();
        
            // Null becomes an empty string before lowercasing, so a null name reaches no case
            // instead of throwing.
            switch ((typeName ?? string.Empty).ToLowerInvariant())
            {
                // Both on/off types share one case and get the same single cluster 0x0006 entry,
                // defaulting to false.
                case "lightonoff":
                case "socketonoff":
                    attributes.Add(CreateBaselineAttribute(0x0006, 0x3F00, false));
                    break;
        
                // Each light case repeats the entries of the simpler one before it: dim adds
                // cluster 0x0008, colour temperature then adds cluster 0x0300 with defaults 2700,
                // 2000 and 6500, and colour adds the 0x3F01, 0x3F02 and 0x3F05 entries on top.
                case "lightdim":
                    attributes.Add(CreateBaselineAttribute(0x0006, 0x3F00, false));
        
                    attributes.Add(CreateBaselineAttribute(0x0008, 0x3F00, 0));
                    attributes.Add(CreateBaselineAttribute(0x0008, 0x3F01, 0));
                    break;
        
                case "lightct":
                    attributes.Add(CreateBaselineAttribute(0x0006, 0x3F00, false));
        
                    attributes.Add(CreateBaselineAttribute(0x0008, 0x3F00, 0));
                    attributes.Add(CreateBaselineAttribute(0x0008, 0x3F01, 0));
        
                    attributes.Add(CreateBaselineAttribute(0x0300, 0x3F00, 2700));
                    attributes.Add(CreateBaselineAttribute(0x0300, 0x3F03, 2000));
                    attributes.Add(CreateBaselineAttribute(0x0300, 0x3F04, 6500));
                    break;
        
                case "lightcolor":
                    attributes.Add(CreateBaselineAttribute(0x0006, 0x3F00, false));
        
                    attributes.Add(CreateBaselineAttribute(0x0008, 0x3F00, 0));
                    attributes.Add(CreateBaselineAttribute(0x0008, 0x3F01, 0));
        
                    attributes.Add(CreateBaselineAttribute(0x0300, 0x3F00, 2700));
                    attributes.Add(CreateBaselineAttribute(0x0300, 0x3F01, 0)); // hue
                    attributes.Add(CreateBaselineAttribute(0x0300, 0x3F02, 0)); // saturation
                    attributes.Add(CreateBaselineAttribute(0x0300, 0x3F03, 2000));
                    attributes.Add(CreateBaselineAttribute(0x0300, 0x3F04, 6500));
                    // The string "hs" is passed to the attribute that CreateAttribute maps to
                    // ColorModeAttribute; how that value is stored depends on that class's
                    // UpdateValue.
                    attributes.Add(CreateBaselineAttribute(0x0300, 0x3F05, "hs"));
                    break;
        
                // The same three cluster 0x0202 entries, with the same defaults, are appended at
                // the end of the "roomairconditioner" case.
                case "fan":
                    attributes.Add(CreateBaselineAttribute(0x0202, 0x0002, 0));
                    attributes.Add(CreateBaselineAttribute(0x0202, 0x3F00, new List<string> { "off", "low", "medium", "high", "auto" }));
                    attributes.Add(CreateBaselineAttribute(0x0202, 0x3F01, "off"));
                    break;
        
                // The four 0x0102 position entries start at 0.0f. The fifth is seeded with a
                // dictionary whose "global", "lift" and "tilt" keys all start as "not_moving".
                case "windowcovering":
                    attributes.Add(CreateBaselineAttribute(0x0102, 0x3F00, 0.0f));
                    attributes.Add(CreateBaselineAttribute(0x0102, 0x3F01, 0.0f));
                    attributes.Add(CreateBaselineAttribute(0x0102, 0x3F02, 0.0f));
                    attributes.Add(CreateBaselineAttribute(0x0102, 0x3F03, 0.0f));
                    attributes.Add(CreateBaselineAttribute(0x0102, 0x3F04, new Dictionary<string, string>
                    {
                        { "global", "not_moving" },
                        { "lift", "not_moving" },
                        { "tilt", "not_moving" }
                    }));
                    break;
        
                // Gives 13 cluster 0x0201 entries (0x001C plus 0x3F00 through 0x3F0B). Metadata
                // adds two for 0x0201 and two for 0xFC00, giving 17.
                case "thermostat":
                    attributes.Add(CreateBaselineAttribute(0x0201, 0x001C, 0));
                    attributes.Add(CreateBaselineAttribute(0x0201, 0x3F00, 22.0f));
                    attributes.Add(CreateBaselineAttribute(0x0201, 0x3F01, 22.0f));
                    attributes.Add(CreateBaselineAttribute(0x0201, 0x3F02, 22.0f));
                    attributes.Add(CreateBaselineAttribute(0x0201, 0x3F03, 0));
                    attributes.Add(CreateBaselineAttribute(0x0201, 0x3F04, 0));
                    attributes.Add(CreateBaselineAttribute(0x0201, 0x3F05, "off"));
                    attributes.Add(CreateBaselineAttribute(0x0201, 0x3F06, new List<string> { "off", "auto", "heat", "cool" }));
                    attributes.Add(CreateBaselineAttribute(0x0201, 0x3F07, 16.0f));
                    attributes.Add(CreateBaselineAttribute(0x0201, 0x3F08, 36.0f));
                    attributes.Add(CreateBaselineAttribute(0x0201, 0x3F09, 16.0f));
                    attributes.Add(CreateBaselineAttribute(0x0201, 0x3F0A, 36.0f));
                    attributes.Add(CreateBaselineAttribute(0x0201, 0x3F0B, new List<string> { "off", "auto", "heat", "cool" }));
                    break;
        
                // Has the same cluster 0x0201 layout and defaults as "thermostat", but both mode
                // lists also contain "fan" and "dry". It then adds the cluster 0x0202 fan entries,
                // for 16 baseline entries; metadata brings the total to 22.
                case "roomairconditioner":
                    attributes.Add(CreateBaselineAttribute(0x0201, 0x001C, 0));
                    attributes.Add(CreateBaselineAttribute(0x0201, 0x3F00, 22.0f));
                    attributes.Add(CreateBaselineAttribute(0x0201, 0x3F01, 22.0f));
                    attributes.Add(CreateBaselineAttribute(0x0201, 0x3F02, 22.0f));
                    attributes.Add(CreateBaselineAttribute(0x0201, 0x3F03, 0));
                    attributes.Add(CreateBaselineAttribute(0x0201, 0x3F04, 0));
                    attributes.Add(CreateBaselineAttribute(0x0201, 0x3F05, "off"));
                    attributes.Add(CreateBaselineAttribute(0x0201, 0x3F06, new List<string> { "off", "auto", "heat", "cool", "fan", "dry" }));
                    attributes.Add(CreateBaselineAttribute(0x0201, 0x3F07, 16.0f));
                    attributes.Add(CreateBaselineAttribute(0x0201, 0x3F08, 36.0f));
                    attributes.Add(CreateBaselineAttribute(0x0201, 0x3F09, 16.0f));
                    attributes.Add(CreateBaselineAttribute(0x0201, 0x3F0A, 36.0f));
                    attributes.Add(CreateBaselineAttribute(0x0201, 0x3F0B, new List<string> { "off", "auto", "heat", "cool", "fan", "dry" }));
                    attributes.Add(CreateBaselineAttribute(0x0202, 0x0002, 0));
                    attributes.Add(CreateBaselineAttribute(0x0202, 0x3F00, new List<string> { "off", "low", "medium", "high", "auto" }));
                    attributes.Add(CreateBaselineAttribute(0x0202, 0x3F01, "off"));
                    break;
        
                case "doorlock":
                    attributes.Add(CreateBaselineAttribute(0x0101, 0x3F00, false));
                    break;
        
                // Garage door, pulse trigger and scene trigger all use the (0x0001, 0x0001) pair,
                // which CreateAttribute maps to a writable NullAttribute, seeded with true.
                case "garagedoor":
                    attributes.Add(CreateBaselineAttribute(0x0001, 0x0001, true));
                    break;
        
                case "pushbutton":
                    attributes.Add(CreateBaselineAttribute(0x003B, 0x3F00, false));
                    break;
        
                case "sensorcontact":
                    attributes.Add(CreateBaselineAttribute(0x0045, 0x0000, false));
                    break;

                case "sensortemperature":
                    attributes.Add(CreateBaselineAttribute(0x0402, 0x3F00, 0.0f));
                    break;
        
                case "sensorlight":
                    attributes.Add(CreateBaselineAttribute(0x0400, 0x3F00, 0.0f));
                    break;
        
                case "sensoroccupancy":
                    attributes.Add(CreateBaselineAttribute(0x0406, 0x3F00, false));
                    break;
        
                case "sensorhumidity":
                    attributes.Add(CreateBaselineAttribute(0x0405, 0x3F00, 0.0f));
                    break;
        
                case "pulsetrigger":
                case "scenetrigger":
                    attributes.Add(CreateBaselineAttribute(0x0001, 0x0001, true));
                    break;
        
                // Uses cluster 0xFC01, so its 0xF001 through 0xF008 ids do not collide with the
                // general 0xFC00 entries that have the same attribute ids.
                case "genericdevice":
                    attributes.Add(CreateBaselineAttribute(0xFC01, 0xF001, false));
                    attributes.Add(CreateBaselineAttribute(0xFC01, 0xF002, 0));
                    attributes.Add(CreateBaselineAttribute(0xFC01, 0xF003, 0.0f));
                    // string.Empty is non-null, so CreateBaselineAttribute still calls UpdateValue
                    // with it, unlike a null default, which skips the call.
                    attributes.Add(CreateBaselineAttribute(0xFC01, 0xF004, string.Empty));
                    attributes.Add(CreateBaselineAttribute(0xFC01, 0xF005, string.Empty));
                    attributes.Add(CreateBaselineAttribute(0xFC01, 0xF006, string.Empty));
                    attributes.Add(CreateBaselineAttribute(0xFC01, 0xF007, string.Empty));
                    attributes.Add(CreateBaselineAttribute(0xFC01, 0xF008, 0));
                    break;
            }

            // Runs after the switch so that the snapshot of cluster ids covers every cluster the
            // chosen case added.
            AddMetadataAttributes(attributes);
            return attributes;
        }

        /// <summary>
        /// Validates and normalizes the names, then builds the final attribute list in three steps:
        /// caller entries first, then missing baseline entries, then missing general 0xFC00
        /// entries. Finally it constructs the device and copies any pair it lacks. Throws
        /// ArgumentException for an empty type or id, and NotSupportedException for an unregistered
        /// type.
        /// </summary>
        public static IDevice CreateDevice(
            string deviceSubType, 
            string typeName,
            string id,
            string name,
            int roomId,
            bool online,
            string backendType,
            bool bridgeToMatter,
            bool unableToLoad,
            List<DeviceAttribute> attributes,
            Platform platform)
        {
            // Both checks run before normalization, so whitespace-only values are rejected here
            // rather than producing an empty key later.
            if (string.IsNullOrWhiteSpace(typeName))
                throw new ArgumentException("Device type cannot be empty.", nameof(typeName));
        
            if (string.IsNullOrWhiteSpace(id))
                throw new ArgumentException("Device id cannot be empty.", nameof(id));
        
            // The normalized name is used for the table lookup, the baseline switch and the log
            // lines, so all three see the same lowercase string.
            typeName = typeName.Trim().ToLowerInvariant();
            // An empty subtype falls back to the type name, so a "LightDim" device with no subtype
            // gets subtype "lightdim".
            deviceSubType = string.IsNullOrWhiteSpace(deviceSubType)
                            ? typeName
                            : deviceSubType.Trim().ToLowerInvariant();
        
            // The type is checked before any attributes are built, so an unsupported type throws
            // without changing the caller's list.
            if (!DeviceCreators.TryGetValue(typeName, out var creator))
            {
                LogDebug("[ERROR] CREATING DEVICE TYPES -- " + typeName);
                throw new NotSupportedException($"[ERROR] Device type '{typeName}' is not supported.");
            }
        
            // When the caller passes a list, that same list object is extended in place by the
            // merge and ensure steps below, so the caller sees the added entries afterwards.
            var finalAttributes = attributes ?? new List<DeviceAttribute>();

            // always ensure baseline attributes exist
            var baselineAttributes = GetBaselineAttributesForDeviceType(typeName);
            // Only baseline entries whose pair is missing are added, so caller values take
            // precedence. For example, a caller entry (0x0006, 0x3F00) holding true keeps its
            // value and the baseline false entry is dropped.
            MergeAttributes(finalAttributes, baselineAttributes);
        
            // always ensure general attributes exist
            EnsureGeneralAttribute(finalAttributes, 0xF001, name, canWrite: true);
            // Each call adds its 0xFC00 entry only if absent, so caller-provided name, room or
            // online entries are kept as they are. Name, room id and online are seeded from the
            // arguments; 0xF008 is seeded with the constant true.
            EnsureGeneralAttribute(finalAttributes, 0xF002, roomId, canWrite: true);
            EnsureGeneralAttribute(finalAttributes, 0xF003, online, canWrite: false);
            EnsureGeneralAttribute(finalAttributes, 0xF008, true, canWrite: false);
        
            // The constructor receives the merged list, but the device keeps its own Attributes
            // collection, which is why the loop below still checks every pair against it.
            var device = creator(
                deviceSubType,
                id,
                name,
                roomId,
                online,
                backendType,
                bridgeToMatter,
                unableToLoad,
                finalAttributes,
                platform
            );

            // The copy loop holds the device instance's monitor, so other code that locks the same
            // instance cannot interleave with these additions.
            lock (device)
            {
                foreach (var attribute in finalAttributes)
                {
                    if (attribute == null)
                        continue;

                    // Matching is by pair only, so an attribute the constructor already created
                    // for a pair is kept, and the merged one for that pair is not added.
                    bool exists = device.Attributes.Any(attr =>
                        attr.ClusterId == attribute.ClusterId &&
                        attr.AttributeId == attribute.AttributeId);

                    if (!exists)
                    {
                        device.Attributes.Add(attribute);
                        LogDebug(
                            $"[BASELINE][ADD] Device=[{id}], Type=[{typeName}], " +
                            $"Cluster=[{attribute.ClusterId}], Attribute=[{attribute.AttributeId}]");
                    }
                }
            }

            // The logged count is taken after the copy loop, so it includes everything the
            // constructor created plus every pair added above.
            LogDebug(
                $"[BASELINE][DONE] Device=[{id}], Type=[{typeName}], " +
                $"AttributeCount=[{device.Attributes.Count}]");

            return device;
        }

        /// <summary>
        /// Appends to target each non-null source entry whose pair is not already in target,
        /// checking against the growing target. Two source entries with the same pair therefore add
        /// only the first. Either list being null makes this a no-op.
        /// </summary>
        private static void MergeAttributes(List<DeviceAttribute> target, IEnumerable<DeviceAttribute> source)
        {
            if (target == null || source == null)
                return;

            foreach (var attribute in source)
            {
                if (attribute == null)
                    continue;

                // Each check scans target linearly, so the merge costs roughly target size times
                // source size comparisons; the lists built here hold at most a few dozen entries.
                bool exists = target.Any(a => a.ClusterId == attribute.ClusterId && a.AttributeId == attribute.AttributeId);
                if (!exists)
                    target.Add(attribute);
            }
        }
        
        /// <summary>
        /// Ensures one entry on cluster 0xFC00 for the given attribute id. It prefers the typed
        /// class from CreateAttribute, falls back to GenericDeviceAttribute, and always applies the
        /// caller's canWrite.
        /// </summary>
        private static void EnsureGeneralAttribute(List<DeviceAttribute> attributes, int attributeId, object defaultValue, bool canWrite)
        {
            if (attributes == null)
                return;

            // Only cluster 0xFC00 is checked, so an entry with the same attribute id on another
            // cluster, such as genericdevice's 0xFC01 entries, does not count.
            bool exists = attributes.Any(a => a.ClusterId == 0xFC00 && a.AttributeId == attributeId);
            if (!exists)
            {
                // For the four ids CreateDevice passes, CreateAttribute returns
                // GenericDeviceAttribute for 0xF001 to 0xF003 and NullAttribute for 0xF008.
                DeviceAttribute attribute = CreateAttribute(0xFC00, attributeId);
                if (attribute == null)
                {
                    attribute = new GenericDeviceAttribute();
                    attribute.ClusterId = 0xFC00;
                    attribute.AttributeId = attributeId;
                    attribute.CanWrite = canWrite;
                }
                // These assignments run for both branches, so the caller's canWrite replaces
                // whatever CreateAttribute set; for 0xF001 with canWrite true the result is
                // writable either way.
                attribute.ClusterId = 0xFC00;
                attribute.AttributeId = attributeId;
                attribute.CanWrite = canWrite;

                // A value the attribute rejects, such as a null name, is swallowed here, and the
                // entry is still added with its initial value.
                try
                {
                    attribute.UpdateValue(defaultValue);
                }
                catch
                {
                }

                attributes.Add(attribute);
            }
        }
        
        /// <summary>
        /// Returns a non-null attribute for any pair. The typed class from CreateAttribute keeps
        /// that table's CanWrite; the generic fallback is read-only. The default is applied when
        /// given.
        /// </summary>
        private static DeviceAttribute CreateBaselineAttribute(int clusterId, int attributeId, object defaultValue = null)
        {
            // Unknown pairs fall through to the generic slot below, so a baseline entry is never
            // lost even when CreateAttribute has no class for it.
            var attribute = CreateAttribute(clusterId, attributeId);

            // fallback: generic attribute slot
            if (attribute == null)
            {
                attribute = new GenericDeviceAttribute
                {
                    ClusterId = clusterId,
                    AttributeId = attributeId,
                    CanWrite = false
                };
            }

            try
            {
                // A null default skips UpdateValue, so the attribute keeps its constructor value.
                // A default that UpdateValue rejects is swallowed, leaving the same result.
                if (defaultValue != null)
                    attribute.UpdateValue(defaultValue);
            }
            catch
            {
            }

            return attribute;
        }

        /// <summary>
        /// Maps a (cluster, attribute) pair to a new typed attribute instance with its ClusterId,
        /// AttributeId and CanWrite already set. It returns null when no class is listed; only an
        /// unknown cluster is logged, while a known cluster with an unlisted attribute id returns
        /// null silently.
        /// </summary>
        public static DeviceAttribute CreateAttribute(int clusterId, int attributeId)
        {
            switch (clusterId)
            {
                // Cluster 0x0001 has a single entry, attribute 0x0001, a writable NullAttribute;
                // any other attribute id on this cluster returns null.
                case 0x0001:
                    switch (attributeId)
                    {
                        case 0x0001:
                            return new NullAttribute { ClusterId = clusterId, AttributeId = attributeId, CanWrite = true };
                    }
                    break;

                case 0x0006:
                    switch (attributeId)
                    {
                        case 0x3F00:
                            return new OnOffAttribute { ClusterId = clusterId, AttributeId = attributeId, CanWrite = true };
                    }
                    break;

                case 0x0008:
                    switch (attributeId)
                    {
                        case 0x3F00:
                            return new LevelControlAttribute { ClusterId = clusterId, AttributeId = attributeId, CanWrite = true };
                        case 0x3F01:
                            // Unlike 0x3F00 on this cluster, which is writable, 0x3F01 is created
                            // read-only.
                            return new SwitchOnPercentBehavior { ClusterId = clusterId, AttributeId = attributeId, CanWrite = false };
                    }
                    break;
                    
                // Both 0x003b and 0x0045 produce the same read-only StateValueAttribute class, but
                // under different attribute ids: 0x3F00 and 0x0000.
                case 0x003b:
                    switch (attributeId)
                    {
                        case 0x3F00:
                            return new StateValueAttribute { ClusterId = clusterId, AttributeId = attributeId, CanWrite = false };
                    }
                    break;
                    
                case 0x0045:
                    switch (attributeId)
                    {
                        case 0x0000:
                            return new StateValueAttribute { ClusterId = clusterId, AttributeId = attributeId, CanWrite = false };
                    }
                    break;

                case 0x0101:
                    switch (attributeId)
                    {
                        case 0x3F00:
                            return new LockedAttribute { ClusterId = clusterId, AttributeId = attributeId, CanWrite = true };
                    }
                    break;

                case 0x0102:
                    switch (attributeId)
                    {
                        case 0x3F00:
                            return new TargetPositionLiftPercentAttribute { ClusterId = clusterId, AttributeId = attributeId, CanWrite = true };
                        case 0x3F01:
                            return new CurrentPositionLiftPercentAttribute { ClusterId = clusterId, AttributeId = attributeId, CanWrite = false };
                        case 0x3F02:
                            return new TargetPositionTiltPercentAttribute { ClusterId = clusterId, AttributeId = attributeId, CanWrite = true };
                        case 0x3F03:
                            return new CurrentPositionTiltPercentAttribute { ClusterId = clusterId, AttributeId = attributeId, CanWrite = false };
                        case 0x3F04:
                            return new OperationalStatusAttribute { ClusterId = clusterId, AttributeId = attributeId, CanWrite = false };
                    }
                    break;

                // Several ids share a class: 0x3F00 to 0x3F02 are all TemperatureAttribute, and
                // 0x001C, 0x3F03 and 0x3F04 are all KNXHVACModeAttribute. Only the ids differ, so
                // a caller must use the id to tell them apart.
                case 0x0201:
                    switch (attributeId)
                    {
                        case 0x001C:
                            return new KNXHVACModeAttribute { ClusterId = clusterId, AttributeId = attributeId, CanWrite = true };
                        case 0x3F00:
                            return new TemperatureAttribute { ClusterId = clusterId, AttributeId = attributeId, CanWrite = true };
                        case 0x3F01:
                            return new TemperatureAttribute { ClusterId = clusterId, AttributeId = attributeId, CanWrite = true };
                        case 0x3F02:
                            return new TemperatureAttribute { ClusterId = clusterId, AttributeId = attributeId, CanWrite = true };
                        case 0x3F03:
                            return new KNXHVACModeAttribute { ClusterId = clusterId, AttributeId = attributeId, CanWrite = true };
                        case 0x3F04:
                            return new KNXHVACModeAttribute { ClusterId = clusterId, AttributeId = attributeId, CanWrite = true };
                        case 0x3F05:
                            return new SystemModeAttribute { ClusterId = clusterId, AttributeId = attributeId, CanWrite = true };
                        case 0x3F06:
                            return new SupportedSystemModesAttribute { ClusterId = clusterId, AttributeId = attributeId, CanWrite = false };
                        case 0x3F07:
                            return new AbsoluteMinHeatSetpointAttribute { ClusterId = clusterId, AttributeId = attributeId, CanWrite = false };
                        case 0x3F08:
                            return new AbsoluteMaxHeatSetpointAttribute { ClusterId = clusterId, AttributeId = attributeId, CanWrite = false };
                        case 0x3F09:
                            return new AbsoluteMinCoolSetpointAttribute { ClusterId = clusterId, AttributeId = attributeId, CanWrite = false };
                        case 0x3F0A:
                            return new AbsoluteMaxCoolSetpointAttribute { ClusterId = clusterId, AttributeId = attributeId, CanWrite = false };
                        case 0x3F0B:
                            return new CurrentlyAvailableSystemModes { ClusterId = clusterId, AttributeId = attributeId, CanWrite = false };
                    }
                    break;

                case 0x0202:
                    switch (attributeId)
                    {
                        case 0x0002:
                            return new FanPercentAttribute { ClusterId = clusterId, AttributeId = attributeId, CanWrite = true };
                        case 0x3F00:
                            return new SupportedFanModesAttribute { ClusterId = clusterId, AttributeId = attributeId, CanWrite = false };
                        case 0x3F01:
                            return new FanModeAttribute { ClusterId = clusterId, AttributeId = attributeId, CanWrite = true };
                    }
                    break;

                // Of the 0x0300 entries only 0x3F00 is writable; hue, saturation, the min/max
                // limits and the mode are all created read-only.
                case 0x0300:
                    switch (attributeId)
                    {
                        case 0x3F00:
                            return new ColorTemperatureKelvin { ClusterId = clusterId, AttributeId = attributeId, CanWrite = true };
                        case 0x3F01:
                            return new HueAttribute { ClusterId = clusterId, AttributeId = attributeId, CanWrite = false };
                        case 0x3F02:
                            return new SaturationAttribute { ClusterId = clusterId, AttributeId = attributeId, CanWrite = false };
                        case 0x3F03:
                            return new ColorTemperatureMin { ClusterId = clusterId, AttributeId = attributeId, CanWrite = false };
                        case 0x3F04:
                            return new ColorTemperatureMax { ClusterId = clusterId, AttributeId = attributeId, CanWrite = false };
                        case 0x3F05:
                            return new ColorModeAttribute { ClusterId = clusterId, AttributeId = attributeId, CanWrite = false };
                    }
                    break;

                case 0x0400:
                    switch (attributeId)
                    {
                        case 0x3F00:
                            return new LuxAttribute { ClusterId = clusterId, AttributeId = attributeId, CanWrite = false };
                    }
                    break;

                // This is the same TemperatureAttribute class as the thermostat setpoints, but
                // created read-only.
                case 0x0402:
                    switch (attributeId)
                    {
                        case 0x3F00:
                            return new TemperatureAttribute { ClusterId = clusterId, AttributeId = attributeId, CanWrite = false };
                    }
                    break;

                case 0x0405:
                    switch (attributeId)
                    {
                        case 0x3F00:
                            return new HumidityAttribute { ClusterId = clusterId, AttributeId = attributeId, CanWrite = false };
                    }
                    break;

                case 0x0406:
                    switch (attributeId)
                    {
                        case 0x3F00:
                            return new OccupancyAttribute { ClusterId = clusterId, AttributeId = attributeId, CanWrite = false };
                    }
                    break;
                    
                // EnsureGeneralAttribute overwrites CanWrite for the ids it passes, so the flags
                // here apply as-is only when this method is called directly.
                case 0xFC00: // generic detail
                    switch (attributeId)
                    {
                        case 0xF001: // friendly name
                            return new GenericDeviceAttribute { ClusterId = clusterId, AttributeId = attributeId, CanWrite = true };
                        case 0xF002: // RoomId
                            return new GenericDeviceAttribute { ClusterId = clusterId, AttributeId = attributeId, CanWrite = true };
                        case 0xF003: // Online
                            return new GenericDeviceAttribute { ClusterId = clusterId, AttributeId = attributeId, CanWrite = false };
                        case 0xF008: // UnableToLoad
                            return new NullAttribute { ClusterId = clusterId, AttributeId = attributeId, CanWrite = false };
                        // These two ids equal 65529 and 65531, the ids AddMetadataAttributes uses,
                        // though that path builds GenericDeviceAttribute directly instead of
                        // calling here.
                        case 0xFFF9:
                            return new GenericDeviceAttribute { ClusterId = clusterId, AttributeId = attributeId, CanWrite = false };
                        case 0xFFFB: // Attribute List
                            return new GenericDeviceAttribute { ClusterId = clusterId, AttributeId = attributeId, CanWrite = false };
                    }
                    break;

                // Except for 0xF001 (OnOffAttribute), 0xF003 (FloatAttribute) and the two
                // GenericLevelControlAttribute ids 0xF002 and 0xF008, these ids map to
                // GenericDeviceAttribute; every entry is read-only.
                case 0xFC01:
                    switch (attributeId)
                    {
                        case 0xF001: // OnOff
                            return new OnOffAttribute { ClusterId = clusterId, AttributeId = attributeId, CanWrite = false };
                        case 0xF002: // LevelControl
                            return new GenericLevelControlAttribute { ClusterId = clusterId, AttributeId = attributeId, CanWrite = false };
                        case 0xF003:
                            return new FloatAttribute { ClusterId = clusterId, AttributeId = attributeId, CanWrite = false };
                        case 0xF004:
                            return new GenericDeviceAttribute { ClusterId = clusterId, AttributeId = attributeId, CanWrite = false };
                        case 0xF005:
                            return new GenericDeviceAttribute { ClusterId = clusterId, AttributeId = attributeId, CanWrite = false };
                        case 0xF006:
                            return new GenericDeviceAttribute { ClusterId = clusterId, AttributeId = attributeId, CanWrite = false };
                        case 0xF007:
                            return new GenericDeviceAttribute { ClusterId = clusterId, AttributeId = attributeId, CanWrite = false };
                        case 0xF008:
                            return new GenericLevelControlAttribute { ClusterId = clusterId, AttributeId = attributeId, CanWrite = false };
                    }
                    break;

                // Only this branch logs, so a known cluster with an unlisted attribute id reaches
                // the final return without any log line.
                default:
                    LogDebug($"[ERROR] No matching attribute Cluster ID {clusterId} and Attribute ID {attributeId}.");
                    return null;
            }

            // Reached when a listed cluster's inner switch has no case for the attribute id;
            // callers treat null as "use a generic attribute".
            return null;
        }
    }
}
