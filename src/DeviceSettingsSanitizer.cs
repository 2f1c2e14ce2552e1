/*
 * Reads, classifies, merges and writes per-device settings kept as JSON under a "Devices" object.
 * Parse rejects duplicate property names, then sorts each device row by key shape and identity
 * fields, and marks it canonical only when key, DriverID, DeviceID, type and typed fields all
 * agree. Resolve takes one driver root and the live id-to-type map and builds one merged record
 * per live device, or blocks the device when the rows cannot be reconciled. Read falls back from
 * the primary file to its ".bak" copy and adds ".quarantine.json" rows as non-canonical
 * candidates. Save accepts only all-canonical text and moves replaced rows into the quarantine
 * before committing the new file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace VELLERA
{
    internal static class DeviceSettingsSanitizer
    {
        /// <summary>
        /// Maps each boolean or numeric setting to the configuration item id that Resolve adds to
        /// or removes from TrustedConfigurationItemIds; "Online" has no entry, so it never affects
        /// that list.
        /// </summary>
        internal static readonly Dictionary<string, string> FieldIds = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            { "TileVisible", "VisibilityRoom" },
            { "TileHomeVisible", "VisibilityHome" },
            { "HVACVisible", "VisibilityHVACMODES" },
            { "AdvancedShadesMode", "AdvancedShadesMode" },
            { "ShadedPercentVisibility", "ShadedPercentVisibility" },
            { "ContainerLevel", "ContainerLevel" },
            { "ContainerOrder", "ContainerOrder" }
        };

        /// <summary>
        /// Streams the tokens and keeps one name set per open object, so a repeated name inside the
        /// same object throws, while the same name in sibling or nested objects is allowed;
        /// rejecting it here means it never depends on how the later JObject.Parse treats
        /// duplicates.
        /// </summary>
        private static void CheckUniqueProperties(string json)
        {
            var stack = new Stack<HashSet<string>>();
            using (var reader = new JsonTextReader(new Crestron.SimplSharp.CrestronIO.StringReader(json)))
                while (reader.Read())
                    if (reader.TokenType == JsonToken.StartObject) stack.Push(new HashSet<string>(StringComparer.Ordinal));
                    else if (reader.TokenType == JsonToken.EndObject) stack.Pop();
                    else if (reader.TokenType == JsonToken.PropertyName && !stack.Peek().Add((string)reader.Value)) throw new InvalidDataException("Duplicate settings property name.");
        }

        /// <summary>
        /// One "Devices" entry: Device is the normalized id, Root the driver prefix from the key
        /// or, for unscoped keys, from DriverID, and RawValue a copy of the value whatever its
        /// shape.
        /// </summary>
        internal sealed class Row
        {
            internal string Key, Root, Device, Type;
            internal JObject Values;
            internal JToken RawValue;
            internal Classification State;
            internal bool Canonical, ScopedKey;
        }
        internal sealed class Document
        {
            internal readonly List<Row> Rows = new List<Row>();
            internal string Original;
            /// <summary>
            /// True as soon as any row, including Unknown or quarantined ones, fails the canonical
            /// check.
            /// </summary>
            internal bool NeedsMigration { get { return Rows.Any(r => !r.Canonical); } }
        }
        internal enum Classification { ActiveCanonical, LegacyDuplicate, LegacyUnscoped, StaleKnownDevice, Unknown, Ambiguous }

        /// <summary>
        /// Rows that cannot be classified stay Unknown with no Device, so Resolve and the duplicate
        /// checks ignore them, but they still count toward NeedsMigration.
        /// </summary>
        internal static Document Parse(string json, Action<string> log)
        {
            CheckUniqueProperties(json);
            var root = JObject.Parse(json);
            var devices = root["Devices"] as JObject;
            if (devices == null) throw new InvalidDataException("Settings JSON has no Devices object.");
            var doc = new Document { Original = json };
            foreach (var p in devices.Properties())
            {
                var row = new Row { Key = p.Name, RawValue = p.Value.DeepClone(), Values = p.Value as JObject, State = Classification.Unknown };
                doc.Rows.Add(row);
                var segments = row.Key.Split(new[] { "::" }, StringSplitOptions.None);
                // Keys with more than one "::" separator, blank segments or a non-object value are
                // left Unknown.
                if (segments.Length > 2 || segments.Any(string.IsNullOrWhiteSpace) || row.Values == null) continue;
                var id = segments.Last();
                bool ambiguous = Guid.TryParse(id, out Guid parsed);
                bool container = segments.Length == 2 && StringValue(row.Values["DeviceType"]) == "container" && StringValue(row.Values["DeviceID"]) == id && StringValue(row.Values["DriverID"]) == segments[0];
                if (!ambiguous && !container) continue;
                // A GUID id is normalized to lowercase hyphenated form, so key
                // "drv::3F2504E0-4F89-11D3-9A0C-0305E82C3301" gets Device
                // "3f2504e0-4f89-11d3-9a0c-0305e82c3301"; because the canonical check compares the
                // key with Root + "::" + Device, that uppercase key ends up LegacyUnscoped, not
                // ActiveCanonical.
                row.Device = ambiguous ? parsed.ToString("D") : id;
                row.ScopedKey = segments.Length == 2;
                row.Root = row.ScopedKey ? segments[0] : null;
                var driver = StringValue(row.Values["DriverID"]); var dev = StringValue(row.Values["DeviceID"]);
                row.Type = StringValue(row.Values["DeviceType"])?.Trim().ToLowerInvariant();
                // Because && binds tighter than ||, the row is Ambiguous when a key prefix
                // disagrees with DriverID, or when DeviceID names another device; a GUID DeviceID
                // is compared by parsed value, so only its case or format may differ from the key.
                if (row.Root != null && driver != null && row.Root != driver || (dev != null && (ambiguous ? !Guid.TryParse(dev, out Guid v) || v != parsed : dev != id))) { row.State = Classification.Ambiguous; continue; }
                // An unscoped key borrows its root from DriverID, which lets Resolve treat it as
                // that driver's legacy row.
                if (row.Root == null && !string.IsNullOrWhiteSpace(driver)) row.Root = driver;
                if (row.Root != null && row.Root.Contains("::")) { row.State = Classification.Ambiguous; continue; }
                // TrustedConfigurationItemIds must be an array here, even though ValidTypedFields
                // alone also accepts its absence.
                row.Canonical = row.ScopedKey && row.Root == driver && dev == row.Device && !string.IsNullOrWhiteSpace(row.Type) && row.Values["TrustedConfigurationItemIds"] is JArray
                    && ValidTypedFields(row.Values) && row.Key == row.Root + "::" + row.Device;
                row.State = row.Canonical ? Classification.ActiveCanonical : Classification.LegacyUnscoped;
            }
            // Two records for the same device under the same root and key form are not deterministically
            // mergeable: source order is presentation, not authority, so none of them stays canonical.
            foreach (var grp in doc.Rows.Where(r => r.Root != null && r.Device != null).GroupBy(r => r.Root + "::" + r.Device + "::" + r.ScopedKey).Where(g => g.Count() > 1))
                foreach (var row in grp) { row.Canonical = false; row.State = Classification.Ambiguous; }
            // Same device under different roots or key forms is only logged; states are left
            // unchanged.
            foreach (var grp in doc.Rows.Where(r => r.Device != null).GroupBy(r => r.Device).Where(g => g.Count() > 1))
                log("[SETTINGS-MIGRATION][DUPLICATE] DeviceId=[" + grp.Key + "] Records=[" + grp.Count() + "]");
            return doc;
        }

        private static string StringValue(JToken value) { return value != null && value.Type == JTokenType.String ? (string)value : null; }
        /// <summary>
        /// Container level and order must be JSON integers from 0 to 30 inclusive; every other
        /// field, "Online" included, must be a JSON boolean, and null or a missing token is always
        /// invalid.
        /// </summary>
        internal static bool ValidValue(string field, JToken value)
        {
            if (value == null || value.Type == JTokenType.Null) return false;
            if (field == "ContainerLevel" || field == "ContainerOrder") { int n; return value.Type == JTokenType.Integer && int.TryParse(value.ToString(), out n) && n >= 0 && n <= 30; }
            return value.Type == JTokenType.Boolean;
        }

        /// <summary>
        /// Absent or null typed fields pass; a present one must satisfy ValidValue, and any id list
        /// may hold only strings.
        /// </summary>
        private static bool ValidTypedFields(JObject value)
        {
            if (!FieldIds.Keys.Concat(new[] { "Online" }).All(k => value[k] == null || value[k].Type == JTokenType.Null || ValidValue(k, value[k]))) return false;
            var ids = value["TrustedConfigurationItemIds"] as JArray;
            return ids == null || ids.All(v => v.Type == JTokenType.String);
        }

        /// <summary>
        /// Copies only rows that are both canonical and still ActiveCanonical, so after Read the
        /// quarantined rows are excluded, and after Resolve any row it marked StaleKnownDevice is
        /// excluded too.
        /// </summary>
        internal static JObject CanonicalOnLoad(Document source)
        {
            var devices = new JObject();
            foreach (var row in source.Rows.Where(r => r.Canonical && r.State == Classification.ActiveCanonical)) devices[row.Key] = row.Values.DeepClone();
            return new JObject { ["Devices"] = devices };
        }

        /// <summary>
        /// Every type gets the three common fields; unrecognized type strings get nothing more.
        /// </summary>
        private static IEnumerable<string> FieldsFor(string model)
        {
            yield return "Online"; yield return "TileVisible"; yield return "TileHomeVisible";
            if (model == "thermostat") yield return "HVACVisible";
            if (model == "windowcovering") { yield return "AdvancedShadesMode"; yield return "ShadedPercentVisibility"; yield return "ContainerLevel"; yield return "ContainerOrder"; }
        }

        internal sealed class Resolution { internal readonly Dictionary<string, JObject> Active = new Dictionary<string, JObject>(StringComparer.Ordinal); internal readonly HashSet<string> Blocked = new HashSet<string>(StringComparer.Ordinal); internal int Stale, Conflicts, Merged; }

        /// <summary>
        /// Builds records only for the given root, keyed root + "::" + id; devices of other roots
        /// appear only as evidence that a legacy row is not owned.
        /// </summary>
        internal static Resolution Resolve(Document source, string root, IDictionary<string,string> live, bool singleRoot, IDictionary<string,JObject> persistedShadeValues, Action<string> log)
        {
            var result = new Resolution();
            foreach (var part in source.Rows.Where(r => r.Device != null).GroupBy(r => r.Device))
            {
                string id = part.Key, key = root + "::" + id;
                var root2 = part.Where(r => r.Root == root).ToList();
                var scoped = root2.Where(r => r.ScopedKey).ToList();
                // Legacy candidates are rows with no root at all, or rows carrying this root
                // through DriverID under an unscoped key.
                var unscoped = part.Where(r => r.Root == null || (r.Root == root && !r.ScopedKey)).ToList();
                bool hasTrustedContainer = scoped.Any(r => r.Canonical && r.Type == "container");
                // A trusted container record is neither rewritten, blocked nor counted.
                if (hasTrustedContainer) continue;
                // A device missing from the live map marks only this root's rows stale; rows of
                // other roots keep their state.
                string type; if (!live.TryGetValue(id, out type)) { foreach (var r in root2) { r.State = Classification.StaleKnownDevice; result.Stale++; } continue; }
                if (scoped.Count == 0 && unscoped.Count == 0) continue;
                var selected = scoped.FirstOrDefault();
                // The type comparison uses the row's trimmed lowercase DeviceType against the live
                // type as given.
                if (scoped.Count > 1 || scoped.Any(r => r.State == Classification.Ambiguous) || (selected != null && !string.IsNullOrWhiteSpace(selected.Type) && selected.Type != type))
                { result.Blocked.Add(key); log("[SETTINGS-MIGRATION][AMBIGUOUS] DriverId=[" + root + "] DeviceId=[" + id + "] Reason=[ConflictingScopedIdentityOrType]"); continue; }
                // A row with no root is owned only when singleRoot is set and no row for this
                // device names another root; for example, unscoped key "x" without DriverID
                // qualifies under singleRoot but is blocked otherwise.
                bool ownedLegacy = unscoped.Count == 1 && unscoped[0].State != Classification.Ambiguous && (unscoped[0].Root == root || (singleRoot && !part.Any(r => r.Root != null && r.Root != root)));
                if (selected == null && !ownedLegacy) { result.Blocked.Add(key); log("[SETTINGS-MIGRATION][AMBIGUOUS] DriverId=[" + root + "] DeviceId=[" + id + "] Reason=[UnownedLegacyValues]"); continue; }
                var legacy = ownedLegacy ? unscoped.Single() : null;
                // A non-canonical scoped row still supplies field values and its id list, but none
                // of its other properties are copied.
                var active = selected != null && selected.Canonical ? (JObject)selected.Values.DeepClone() : new JObject();
                var configIds = selected != null ? selected.Values["TrustedConfigurationItemIds"] as JArray : null;
                var ids = configIds != null ? new HashSet<string>(configIds.Where(v => v.Type == JTokenType.String).Select(v => (string)v), StringComparer.Ordinal) : new HashSet<string>(StringComparer.Ordinal);
                foreach (var field in FieldsFor(type))
                {
                    var scopedValue = selected != null ? selected.Values[field] : null; var legacyValue = legacy != null ? legacy.Values[field] : null;
                    bool scopedOk = ValidValue(field, scopedValue), legacyOk = ValidValue(field, legacyValue);
                    if (scopedOk && legacyOk && !JToken.DeepEquals(scopedValue, legacyValue)) { result.Conflicts++; log("[SETTINGS-MIGRATION][CONFLICT] DriverId=[" + root + "] DeviceId=[" + id + "] Field=[" + field + "] Winner=[ProvenRootScoped]"); }
                    // A valid scoped value always beats a valid legacy value; an invalid one falls
                    // through to the legacy row.
                    var chosen = scopedOk ? scopedValue : (legacyOk ? legacyValue : null);
                    // Live device info is authoritative for identity and type; for shades, a persisted
                    // container level or order fills in a value that no settings row supplies.
                    if (chosen == null && type == "windowcovering" && (field == "ContainerOrder" || field == "ContainerLevel") && persistedShadeValues.TryGetValue(id, out var persisted) && ValidValue(field, persisted[field])) chosen = persisted[field];
                    // When no source has a value the field is dropped, and its configuration id is
                    // left as it was.
                    if (chosen == null) { active.Remove(field); continue; }
                    active[field] = chosen.DeepClone();
                    string configId;
                    if (FieldIds.TryGetValue(field, out configId))
                    {
                        // The configuration id follows the row the value came from: it is added when that row
                        // lists it or has no id list (persisted shade values included), and removed otherwise.
                        var winnerArr = (scopedOk ? selected : (legacyOk ? legacy : null))?.Values["TrustedConfigurationItemIds"] as JArray;
                        if (winnerArr == null || winnerArr.Any(v => v.Type == JTokenType.String && (string)v == configId)) ids.Add(configId); else ids.Remove(configId);
                    }
                }
                // A shade without a valid container level and order is blocked rather than given defaults.
                if (type == "windowcovering" && (!ValidValue("ContainerLevel", active["ContainerLevel"]) || !ValidValue("ContainerOrder", active["ContainerOrder"])))
                { result.Blocked.Add(key); log("[SETTINGS-MIGRATION][AMBIGUOUS] DriverId=[" + root + "] DeviceId=[" + id + "] Reason=[ShadeOrderUnresolved] DefaultAssigned=[false]"); continue; }
                active["DriverID"] = root; active["DeviceID"] = id; active["DeviceType"] = type;
                // A canonical row whose id set is unchanged keeps its original array order;
                // otherwise the list is rebuilt in ordinal order.
                if (selected == null || !selected.Canonical || !ids.SetEquals(((JArray)selected.Values["TrustedConfigurationItemIds"]).Select(v => (string)v)))
                    active["TrustedConfigurationItemIds"] = new JArray(ids.OrderBy(v => v, StringComparer.Ordinal).ToArray());
                result.Active[key] = active;
                // Counted as merged when no canonical scoped record existed or a legacy row was
                // folded in.
                if (selected == null || !selected.Canonical || legacy != null) { result.Merged++; log("[SETTINGS-MIGRATION][MERGED] DriverId=[" + root + "] DeviceId=[" + id + "] DeviceType=[" + type + "]"); }
                if (legacy != null) legacy.State = Classification.LegacyDuplicate;
            }
            // Shades with order 0 are excluded; duplicate level and order pairs are only logged,
            // never renumbered.
            foreach (var grp in result.Active.Where(kv => (string)kv.Value["DeviceType"] == "windowcovering" && (int?)kv.Value["ContainerOrder"] > 0).GroupBy(kv => (string)kv.Value["ContainerLevel"] + ":" + (string)kv.Value["ContainerOrder"]).Where(g => g.Count() > 1))
                log("[SETTINGS-MIGRATION][CONFLICT] DriverId=[" + root + "] Field=[ContainerOrder] Reason=[DuplicateWithinLevel] Count=[" + grp.Count() + "] Renumbered=[false] ReviewRequired=[true]");
            return result;
        }

        /// <summary>
        /// A quarantine row is added unless the primary has the same key or a canonical row for its
        /// device under the same root, or under any root when the quarantine row has none.
        /// </summary>
        internal static Document Read(string path, Action<string> log)
        {
            var primary = ReadPrimaryOrBackup(path, log);
            if (File.Exists(path + ".quarantine.json"))
            {
                try
                {
                    var q = Parse(File.ReadAllText(path + ".quarantine.json"), _ => { });
                    foreach (var r in q.Rows)
                        if (!primary.Rows.Any(existing => existing.Key == r.Key || (existing.Canonical && existing.Device == r.Device && (r.Root == null || existing.Root == r.Root))))
                        { r.Canonical = false; if (r.State == Classification.ActiveCanonical) r.State = Classification.LegacyUnscoped; primary.Rows.Add(r); }
                }
                catch (Exception e) when (RootConfigurationStore.IsNonFatal(e)) { log("[SETTINGS-MIGRATION][QUARANTINE_UNAVAILABLE] ErrorType=[" + e.GetType().Name + "] PrimaryRetained=[true]"); }
            }
            return primary;
        }
        /// <summary>
        /// The empty document is used only when the backup is missing and the primary file does not
        /// exist either; a primary that exists but fails, with no usable backup, ends in
        /// InvalidDataException.
        /// </summary>
        private static Document ReadPrimaryOrBackup(string path, Action<string> log)
        {
            try { return Parse(File.ReadAllText(path), log); }
            catch (Exception e) when (RootConfigurationStore.IsNonFatal(e)) { log("[SETTINGS-MIGRATION][PRIMARY_INVALID] ErrorType=[" + e.GetType().Name + "] Expected=[" + RootConfigurationStore.IsExpected(e) + "]"); try { return Parse(File.ReadAllText(path + ".bak"), log); } catch (FileNotFoundException) when (!File.Exists(path)) { return Parse("{\"Devices\":{}}", log); } catch (DirectoryNotFoundException) when (!File.Exists(path)) { return Parse("{\"Devices\":{}}", log); } catch (Exception e2) when (RootConfigurationStore.IsNonFatal(e2)) { log("[SETTINGS-MIGRATION][BACKUP_UNAVAILABLE] ErrorType=[" + e2.GetType().Name + "]"); throw new InvalidDataException("Settings storage requires repair; original retained."); } }
        }

        /// <summary>
        /// Any invalid candidate throws before anything is written, and so does a previous
        /// quarantine file that fails Parse.
        /// </summary>
        internal static void Save(string path, string candidate)
        {
            var validated = Parse(candidate, _ => { }); if (validated.Rows.Any(r => !r.Canonical)) throw new InvalidDataException("Noncanonical settings save rejected.");
            // An unreadable current file counts as no current file, so its rows are not moved into
            // the quarantine.
            JObject current = null; if (File.Exists(path)) try { current = JObject.Parse(File.ReadAllText(path)); } catch (JsonReaderException) { }
            // Writing identical content is skipped, which also leaves the quarantine untouched.
            if (current != null && JToken.DeepEquals(current, JObject.Parse(candidate))) return;
            var quarantine = new JObject(); string previousQuarantine = path + ".quarantine.json";
            // Previous quarantine rows are added first and then current rows, so for a repeated
            // key the row being replaced wins.
            if (File.Exists(previousQuarantine)) { var q = Parse(File.ReadAllText(previousQuarantine), _ => { }); foreach (var r in q.Rows) quarantine[r.Key] = r.RawValue == null ? JValue.CreateNull() : r.RawValue.DeepClone(); }
            var priorDevices = current?["Devices"] as JObject;
            if (priorDevices != null) foreach (var prop in priorDevices.Properties()) quarantine[prop.Name] = prop.Value.DeepClone();
            foreach (var property in quarantine.Properties().ToList())
            {
                var parts = property.Name.Split(new[] { "::" }, StringSplitOptions.None); Guid g;
                // Non-GUID keys leave the quarantine only when the candidate has the exact same
                // key.
                if (!Guid.TryParse(parts.Last(), out g)) { if (validated.Rows.Any(r => r.Key == property.Name)) quarantine.Remove(property.Name); continue; }
                string id = g.ToString("D");
                // A GUID key leaves when the candidate has that device, normalized, either for any
                // root when the key is unscoped or under the key's prefix.
                if (validated.Rows.Any(r => r.Device == id && (parts.Length == 1 || r.Root == parts[0]))) quarantine.Remove(property.Name);
            }
            var qText = new JObject { ["Devices"] = quarantine }.ToString();
            Parse(qText, _ => { });
            // An emptied quarantine is still written when a file existed, and the quarantine is
            // committed before the primary, so replaced rows are already kept there when the new
            // primary is written.
            if (quarantine.Count > 0 || File.Exists(previousQuarantine)) RootConfigurationStore.CommitValidated(previousQuarantine, qText);
            RootConfigurationStore.CommitValidated(path, candidate);
        }
    }
}
