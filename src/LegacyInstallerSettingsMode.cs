/*
 * Reads a JSON device manifest from a fixed path and, for each driver id, scans its child devices
 * once. Children with ConfigurationNeeded equal to 0 and no installer-setting UserAttributes are
 * recorded as legacy devices, along with a reason string. It also keeps a per-driver
 * SavedChildIdentityAudit that answers snapshot queries and checks live devices. Two repair paths
 * compare saved Make, Model and SerialNumber against expected values: one writes a JSON plan
 * beside the manifest and leaves the manifest alone, and the other rewrites the live manifest for
 * one cross-linked pair, guarded by SHA-256 checks and a backup. The shared caches are read and
 * written under the Sync lock, and the public query methods call ScanManifestOnce before reading
 * them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace VELLERA
{
    public static class LegacyInstallerSettingsMode
    {
        /// <summary>
        /// Lock object for every shared collection below. ScanManifestOnce takes it for the whole
        /// file read and classification, so concurrent callers for the same driver wait instead of
        /// scanning twice.
        /// </summary>
        private static readonly object Sync = new object();

        /// <summary>
        /// Keys are "driverId|deviceId", compared case-insensitively. An entry means the device was
        /// classified as legacy by TryClassifyManifestChild.
        /// </summary>
        private static readonly HashSet<string> LegacyDeviceIds =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Uses the same "driverId|deviceId" keys as LegacyDeviceIds and holds the human-readable
        /// reason logged for each legacy device. GetReason serves it, and ForgetDevice removes it
        /// together with the legacy entry.
        /// </summary>
        private static readonly Dictionary<string, string> Reasons =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Device subtypes, compared case-insensitively, for which ShouldBypassConfigController can
        /// return true. Any other subtype is never bypassed, even when its id is in
        /// LegacyDeviceIds.
        /// </summary>
        private static readonly HashSet<string> ConfigCapableTypes =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                "thermostat",
                "roomairconditioner",
                "windowcovering",
                "sensorcontact",
                "sensortemperature",
                "sensorlight",
                "sensoroccupancy",
                "sensorhumidity",
                "pulsetrigger",
                "scenetrigger",
                "container",
                "genericdevice",
                "fan",
                "pushbutton"
            };

        /// <summary>
        /// UserAttributes AttributeId values whose presence marks a child as already configured by
        /// an installer, which keeps it out of the legacy set.
        /// </summary>
        private static readonly HashSet<string> InstallerSettingAttributeIds =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                "VisibilityRoom",
                "VisibilityHome",
                "VisibilityHVACMODES",
                "AdvancedShadesMode",
                "ShadedPercentVisibility",
                "ContainerLevel",
                "ContainerOrder"
            };

        /// <summary>
        /// Driver ids whose scan reached the end of ScanManifestProjection. The comparison is
        /// ordinal and case-sensitive, so ids differing only in case are scanned separately, even
        /// though the legacy keys ignore case.
        /// </summary>
        private static readonly HashSet<string> ScannedDriverIds =
            new HashSet<string>(StringComparer.Ordinal);

        /// <summary>
        /// Identity audit per driver id, set by ScanManifestProjection and read by the snapshot
        /// methods and AuditLiveDevice. Entries are never removed here.
        /// </summary>
        private static readonly Dictionary<string, SavedChildIdentityAudit> IdentityAudits =
            new Dictionary<string, SavedChildIdentityAudit>(StringComparer.Ordinal);

        private const string ManifestPath = @"/user/Data/PyngDeviceManifest/DeviceManifest.cfg";

        private static void LogDebug(string message)
        {
            MyLogger.LogDebug("LegacyCfg", message);
        }

        /// <summary>
        /// Compares a live device's id and subtype against the saved identity audit for the driver
        /// and logs a conflict when the audit reports one. It returns silently when no audit has
        /// been stored for the driver.
        /// </summary>
        public static void AuditLiveDevice(string driverId, string deviceId, string deviceSubType)
        {
            ScanManifestOnce(driverId);
            lock (Sync)
            {
                SavedChildIdentityAudit audit;
                if (!IdentityAudits.TryGetValue(driverId, out audit) || audit == null) return;
                string issue = audit.CheckLiveDevice(deviceId, deviceSubType);
                if (issue != null) LogDebug("[IDENTITY][MODEL_CONFLICT] " + "DriverId=[" + driverId + "], " + issue);
            }
        }

        /// <summary>
        /// Returns a copy of the saved controller ids for the driver, taken from the cached audit.
        /// The out set is always non-null: on a blank driver id or a missing audit it stays an
        /// empty, case-insensitive set and the method returns false.
        /// </summary>
        internal static bool TryGetSavedChildControllerIdsSnapshot(string driverId, out HashSet<string> controllerIds)
        {
            controllerIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (string.IsNullOrWhiteSpace(driverId)) return false;
            ScanManifestOnce(driverId);
            lock (Sync)
            {
                SavedChildIdentityAudit audit;
                if (!IdentityAudits.TryGetValue(driverId, out audit) || audit == null)
                {
                    return false;
                }
                controllerIds = audit.GetControllerIdsSnapshot();
                return true;
            }
        }

        /// <summary>
        /// Same shape as the controller-id snapshot, but returns the saved child metadata keyed by
        /// controller id. It reads from the cached audit, so it reflects the manifest as it was at
        /// the first successful scan for this driver.
        /// </summary>
        internal static bool TryGetSavedChildMetadataSnapshot(string driverId, out Dictionary<string, SavedChildIdentityAudit.Child> children)
        {
            children = new Dictionary<string, SavedChildIdentityAudit.Child>(StringComparer.OrdinalIgnoreCase);
            if (string.IsNullOrWhiteSpace(driverId)) return false;
            ScanManifestOnce(driverId);
            lock (Sync)
            {
                SavedChildIdentityAudit audit;
                if (!IdentityAudits.TryGetValue(driverId, out audit) || audit == null)
                {
                    return false;
                }
                children = audit.GetChildrenSnapshot();
                return true;
            }
        }

        /// <summary>
        /// Rereads and parses the manifest on every call and builds a new audit. It bypasses the
        /// scan cache, takes no lock and does not update IdentityAudits. Any read or parse error is
        /// logged, and the method returns false with an empty dictionary.
        /// </summary>
        internal static bool TryGetFreshSavedChildMetadataSnapshot(string driverId, out Dictionary<string, SavedChildIdentityAudit.Child> children)
        {
            children = new Dictionary<string, SavedChildIdentityAudit.Child>(StringComparer.OrdinalIgnoreCase);
            if (string.IsNullOrWhiteSpace(driverId)) return false;
            try
            {
                if (!File.Exists(ManifestPath)) return false;
                JObject manifest = JObject.Parse(File.ReadAllText(ManifestPath));
                SavedChildIdentityAudit audit = SavedChildIdentityAudit.Read(manifest, driverId);
                if (audit == null) return false;
                children = audit.GetChildrenSnapshot();
                return true;
            }
            catch (Exception ex)
            {
                LogDebug("[FRESH_SNAPSHOT][ERROR] " + "DriverId=[" + driverId + "] " + ex.ToString());
                return false;
            }
        }

        /// <summary>
        /// Builds a JSON repair plan listing, for each matching child, the Make, Model and
        /// SerialNumber values that differ from expectedChildren. It writes the plan to a
        /// per-driver file and does not modify the manifest. It returns false with a message in
        /// error on bad input, a missing manifest, missing ChildDevices, a duplicate controller id,
        /// no differences, or any exception.
        /// </summary>
        internal static bool TryWriteManifestRepairPlan(
            string driverId,
            IDictionary<string, SavedChildIdentityAudit.Child> expectedChildren,
            out string planPath,
            out int changedHosts,
            out int changedFields,
            out string sourceManifestSha256,
            out string error)
        {
            planPath = string.Empty;
            changedHosts = 0;
            changedFields = 0;
            sourceManifestSha256 = string.Empty;
            error = string.Empty;

            if (string.IsNullOrWhiteSpace(driverId))
            {
                error = "DriverId is required.";
                return false;
            }
            if (expectedChildren == null || expectedChildren.Count == 0)
            {
                error = "Expected child metadata is empty.";
                return false;
            }

            try
            {
                if (!File.Exists(ManifestPath))
                {
                    error = "DeviceManifest not found.";
                    return false;
                }

                string source = File.ReadAllText(ManifestPath);
                JObject manifest = JObject.Parse(source);
                Dictionary<string, JObject> references = new Dictionary<string, JObject>(StringComparer.Ordinal);
                // Indexes every object carrying a "$id" by that id so "$ref" stubs can be
                // followed. Descendants does not include the root, so the manifest itself is
                // concatenated in. A later duplicate $id overwrites an earlier one.
                foreach (JObject item in manifest.Descendants().OfType<JObject>().Concat(new[] { manifest }))
                {
                    string id = (string)item["$id"];
                    if (!string.IsNullOrEmpty(id)) references[id] = item;
                }
                // Turns a token into an object. A "$ref" that is found in the index yields the
                // referenced object. An object without "$ref", or whose "$ref" is not found, is
                // returned as is, and non-object tokens such as strings or null yield null.
                Func<JToken, JObject> resolve = delegate(JToken token)
                {
                    JObject obj = token as JObject;
                    string refId = (string)(obj != null ? obj["$ref"] : null);
                    JObject resolved;
                    return refId != null && references.TryGetValue(refId, out resolved) ? resolved : obj;
                };
                JObject root = resolve((manifest["Devices"] != null ? manifest["Devices"][driverId] : null));
                JArray children = (root != null ? root["ChildDevices"] : null) as JArray;
                if (children == null)
                {
                    error = "ChildDevices not found for DriverId=[" + driverId + "].";
                    return false;
                }

                HashSet<string> seenControllers = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                JArray patches = new JArray();
                foreach (JToken childToken in children)
                {
                    JObject child = resolve(childToken);
                    if (child == null) continue;
                    JArray connections = child["ConnectionInfos"] as JArray;
                    if (connections == null) continue;
                    // Collects the distinct GatewayManagedDeviceId values from connections whose
                    // GatewayId matches driverId case-insensitively. For example, connections
                    // carrying "X1" and "x1" collapse to one id. A child with zero or several
                    // distinct ids is skipped by the check below.
                    string[] controllerIds = connections
                        .Select(resolve)
                        .Where(c => c != null && string.Equals((c["GatewayId"] != null ? c["GatewayId"].ToString() : string.Empty), driverId, StringComparison.OrdinalIgnoreCase))
                        .Select(c => c["GatewayManagedDeviceId"] != null ? c["GatewayManagedDeviceId"].ToString() : string.Empty)
                        .Where(id => !string.IsNullOrWhiteSpace(id))
                        .Distinct(StringComparer.OrdinalIgnoreCase)
                        .ToArray();
                    if (controllerIds.Length != 1) continue;
                    SavedChildIdentityAudit.Child expected;
                    // Children whose controller id has no expected entry are skipped before the
                    // duplicate check, so duplicates are only detected among children that do have
                    // expected metadata.
                    if (!expectedChildren.TryGetValue(controllerIds[0], out expected) || expected == null)
                    {
                        continue;
                    }
                    if (!seenControllers.Add(controllerIds[0]))
                    {
                        error = "Duplicate persisted ControllerId=[" + controllerIds[0] + "] encountered while building repair plan.";
                        return false;
                    }

                    // Each differing property adds one entry to fields and one to the count. For
                    // example, a saved SerialNumber "123" against an expected "456" gives
                    // childChanges 1 with Saved/Expected recorded, while " x100 " against "X100"
                    // counts as equal.
                    JObject fields = new JObject();
                    int childChanges = 0;
                    childChanges += AddManifestRepairPlanField(child, fields, "Make", expected.Make);
                    childChanges += AddManifestRepairPlanField(child, fields, "Model", expected.Model);
                    childChanges += AddManifestRepairPlanField(child, fields, "SerialNumber", expected.SerialNumber);
                    if (childChanges <= 0) continue;

                    JObject patch = new JObject();
                    // HostId copies the child's own Id, or JSON null when the child has none, so
                    // the plan can name the host independently of its controller id.
                    patch["HostId"] = child["Id"] != null ? child["Id"].DeepClone() : new JValue((object)null);
                    patch["ControllerId"] = controllerIds[0];
                    patch["Fields"] = fields;
                    patches.Add(patch);
                    changedHosts++;
                    changedFields += childChanges;
                }

                if (changedHosts == 0)
                {
                    error = "No metadata differences remain in the current manifest.";
                    return false;
                }

                // The hash and the FileInfo values are taken from the file on disk at this point.
                // Together they identify the manifest that the plan was computed against.
                sourceManifestSha256 = ComputeFileSha256(ManifestPath);
                FileInfo sourceInfo = new FileInfo(ManifestPath);
                JObject plan = new JObject();
                plan["PlanType"] = "VELLERA.DeviceManifestRepairPlan";
                plan["PlanVersion"] = 1;
                plan["DriverId"] = driverId;
                plan["SourceManifestPath"] = ManifestPath;
                plan["SourceManifestLengthBytes"] = sourceInfo.Length;
                plan["SourceManifestLastWriteUtc"] = sourceInfo.LastWriteTimeUtc.ToString("o");
                plan["SourceManifestSha256"] = sourceManifestSha256;
                // These flags state in the plan itself that the live manifest was not changed and
                // that the plan is not an installable manifest.
                plan["LiveManifestModified"] = false;
                plan["InstallableManifest"] = false;
                plan["RequiresFreshOfflineBase"] = true;
                plan["ChangedHosts"] = changedHosts;
                plan["ChangedFields"] = changedFields;
                plan["Patches"] = patches;

                string outputDirectory = "/user/Data/VELLERA";
                Directory.CreateDirectory(outputDirectory);
                // The file name depends only on driverId, so each run overwrites the previous plan
                // for the same driver.
                planPath = Path.Combine(outputDirectory, "DeviceManifest.REPAIR_PLAN." + driverId + ".json");
                File.WriteAllText(planPath, plan.ToString(Formatting.Indented));
                return true;
            }
            catch (Exception ex)
            {
                error = ex.ToString();
                return false;
            }
        }

        /// <summary>
        /// Compares one saved property with its expected value after trimming both and ignoring
        /// case, treating a missing property or a null expected value as empty. On a difference it
        /// records the untrimmed Saved and Expected strings under propertyName and returns 1;
        /// otherwise it returns 0 and leaves fields unchanged.
        /// </summary>
        private static int AddManifestRepairPlanField(JObject saved, JObject fields, string propertyName, string expectedValue)
        {
            string savedValue = saved[propertyName] != null ? saved[propertyName].ToString() : string.Empty;
            string expected = expectedValue ?? string.Empty;
            if (string.Equals(savedValue.Trim(), expected.Trim(), StringComparison.OrdinalIgnoreCase))
            {
                return 0;
            }
            JObject change = new JObject();
            change["Saved"] = savedValue;
            change["Expected"] = expected;
            fields[propertyName] = change;
            return 1;
        }

        /// <summary>
        /// Hashes the file contents as a stream and returns 64 lowercase hex characters, for
        /// example "ab12…" with the dashes of BitConverter removed. Callers compare these hashes
        /// ignoring case.
        /// </summary>
        private static string ComputeFileSha256(string path)
        {
            using (FileStream stream = File.OpenRead(path))
            using (SHA256 sha = SHA256.Create())
            {
                byte[] hash = sha.ComputeHash(stream);
                return BitConverter.ToString(hash).Replace("-", string.Empty).ToLowerInvariant();
            }
        }

        /// <summary>
        /// Repairs one specific manifest shape in place. The target child's saved SerialNumber is
        /// wrong, and exactly one sibling holds the target's controller id as its saved
        /// SerialNumber. The target gets all of its expected Make, Model and SerialNumber values,
        /// and the sibling gets only its SerialNumber. Every precondition failure returns false
        /// with a message and leaves the live manifest untouched.
        /// </summary>
        internal static bool TryApplyCrossLinkedPairRepairOnce(
            string driverId,
            IDictionary<string, SavedChildIdentityAudit.Child> expectedChildren,
            string targetControllerId,
            out string backupPath,
            out string sourceManifestSha256,
            out string repairedManifestSha256,
            out string linkedControllerId,
            out int changedHosts,
            out int changedFields,
            out string error)
        {
            backupPath = string.Empty;
            sourceManifestSha256 = string.Empty;
            repairedManifestSha256 = string.Empty;
            linkedControllerId = string.Empty;
            changedHosts = 0;
            changedFields = 0;
            error = string.Empty;

            if (string.IsNullOrWhiteSpace(driverId) || string.IsNullOrWhiteSpace(targetControllerId))
            {
                error = "DriverId and target ControllerId are required.";
                return false;
            }
            if (expectedChildren == null || expectedChildren.Count == 0)
            {
                error = "Expected metadata is empty.";
                return false;
            }

            try
            {
                if (!File.Exists(ManifestPath))
                {
                    error = "DeviceManifest not found.";
                    return false;
                }

                // The source hash is taken before the text is read. It is checked again just
                // before the overwrite, to detect a change made to the file meanwhile.
                sourceManifestSha256 = ComputeFileSha256(ManifestPath);
                string source = File.ReadAllText(ManifestPath);
                JObject manifest;
                // DateParseHandling.None keeps date-like strings as plain strings. The
                // reserialized manifest therefore keeps their original text instead of a
                // reformatted DateTime.
                using (JsonTextReader reader = new JsonTextReader(new StringReader(source)) { DateParseHandling = DateParseHandling.None })
                {
                    manifest = JObject.Load(reader);
                }
                Dictionary<string, JObject> references = new Dictionary<string, JObject>(StringComparer.Ordinal);
                foreach (JObject item in manifest.Descendants().OfType<JObject>().Concat(new[] { manifest }))
                {
                    string id = (string)item["$id"];
                    if (!string.IsNullOrEmpty(id)) references[id] = item;
                }
                Func<JToken, JObject> resolve = delegate(JToken token)
                {
                    JObject obj = token as JObject;
                    string refId = (string)(obj != null ? obj["$ref"] : null);
                    JObject resolved;
                    return refId != null && references.TryGetValue(refId, out resolved) ? resolved : obj;
                };
                JObject root = resolve((manifest["Devices"] != null ? manifest["Devices"][driverId] : null));
                JArray children = (root != null ? root["ChildDevices"] : null) as JArray;
                if (children == null)
                {
                    error = "ChildDevices not found for DriverId=[" + driverId + "].";
                    return false;
                }

                // Maps every child that has exactly one controller id for this driver. Unlike the
                // plan builder, any duplicate among these children aborts, whether or not it has
                // expected metadata.
                Dictionary<string, JObject> foundChildren = new Dictionary<string, JObject>(StringComparer.OrdinalIgnoreCase);
                foreach (JToken childToken in children)
                {
                    JObject child = resolve(childToken);
                    if (child == null) continue;
                    JArray connections = child["ConnectionInfos"] as JArray;
                    if (connections == null) continue;
                    string[] controllerIds = connections
                        .Select(resolve)
                        .Where(c => c != null && string.Equals((c["GatewayId"] != null ? c["GatewayId"].ToString() : string.Empty), driverId, StringComparison.OrdinalIgnoreCase))
                        .Select(c => c["GatewayManagedDeviceId"] != null ? c["GatewayManagedDeviceId"].ToString() : string.Empty)
                        .Where(id => !string.IsNullOrWhiteSpace(id))
                        .Distinct(StringComparer.OrdinalIgnoreCase)
                        .ToArray();
                    if (controllerIds.Length != 1) continue;
                    if (foundChildren.ContainsKey(controllerIds[0]))
                    {
                        error = "Duplicate persisted ControllerId=[" + controllerIds[0] + "] prevents safe repair.";
                        return false;
                    }
                    foundChildren[controllerIds[0]] = child;
                }

                JObject target;
                if (!foundChildren.TryGetValue(targetControllerId, out target))
                {
                    error = "Target ControllerId=[" + targetControllerId + "] is not a unique persisted child.";
                    return false;
                }
                SavedChildIdentityAudit.Child targetExpected;
                if (!expectedChildren.TryGetValue(targetControllerId, out targetExpected) || targetExpected == null)
                {
                    error = "Target ControllerId=[" + targetControllerId + "] has no expected metadata difference.";
                    return false;
                }
                // The repair assumes that each child's correct SerialNumber equals its own
                // controller id. For example, a target "B" must expect SerialNumber "B".
                if (!string.Equals((targetExpected.SerialNumber ?? string.Empty).Trim(), targetControllerId.Trim(), StringComparison.OrdinalIgnoreCase))
                {
                    error = "Target expected SerialNumber is not its own ControllerId.";
                    return false;
                }

                // Finds siblings whose saved SerialNumber, trimmed and compared ignoring case,
                // equals the target's controller id. For example, if sibling "A" has SerialNumber
                // "B", then A is cross-linked to target B.
                KeyValuePair<string, JObject>[] linked = foundChildren.Where(delegate(KeyValuePair<string, JObject> entry)
                {
                    return !string.Equals(entry.Key, targetControllerId, StringComparison.OrdinalIgnoreCase)
                        && string.Equals(
                            entry.Value["SerialNumber"] != null
                                ? entry.Value["SerialNumber"].ToString().Trim()
                                : string.Empty,
                            targetControllerId.Trim(),
                            StringComparison.OrdinalIgnoreCase);
                }).ToArray();
                if (linked.Length != 1)
                {
                    error = "Expected exactly one sibling whose saved SerialNumber points at target ControllerId. Found=["
                        + linked.Length.ToString() + "].";
                    return false;
                }

                linkedControllerId = linked[0].Key;
                JObject linkedChild = linked[0].Value;
                SavedChildIdentityAudit.Child linkedExpected;
                if (!expectedChildren.TryGetValue(linkedControllerId, out linkedExpected) || linkedExpected == null)
                {
                    error = "Cross-linked sibling ControllerId=[" + linkedControllerId + "] has no expected metadata difference.";
                    return false;
                }
                if (!string.Equals((linkedExpected.SerialNumber ?? string.Empty).Trim(), linkedControllerId.Trim(), StringComparison.OrdinalIgnoreCase))
                {
                    error = "Cross-linked sibling expected SerialNumber is not its own ControllerId.";
                    return false;
                }
                // The sibling's Make and Model must already match its expected values. Only its
                // SerialNumber may differ, otherwise this is not a pair-only repair.
                if (!ManifestRepairValuesEqual(linkedChild["Make"], linkedExpected.Make)
                    || !ManifestRepairValuesEqual(linkedChild["Model"], linkedExpected.Model))
                {
                    error = "Cross-linked sibling Make/Model also differ; refusing pair-only repair.";
                    return false;
                }

                int targetChanges = 0;
                targetChanges += ApplyManifestRepairValue(target, "Make", targetExpected.Make);
                targetChanges += ApplyManifestRepairValue(target, "Model", targetExpected.Model);
                targetChanges += ApplyManifestRepairValue(target, "SerialNumber", targetExpected.SerialNumber);
                int linkedSerialChanges = ApplyManifestRepairValue(linkedChild, "SerialNumber", linkedExpected.SerialNumber);
                // The target must change at least one field, and the sibling's SerialNumber must
                // change exactly once. These changes are applied only to the in-memory manifest,
                // so an abort here leaves the file as it was.
                if (targetChanges <= 0 || linkedSerialChanges != 1)
                {
                    error = "Pair no longer matches the proven repair shape. TargetChanges=["
                        + targetChanges.ToString() + "], LinkedSerialChanges=["
                        + linkedSerialChanges.ToString() + "].";
                    return false;
                }
                changedHosts = 2;
                changedFields = targetChanges + linkedSerialChanges;

                // Round-trips the compact serialization through the parser to confirm it is valid
                // JSON before anything is written. Formatting.None also means the rewritten file
                // loses the source's whitespace layout.
                string candidate = manifest.ToString(Formatting.None);
                JObject.Parse(candidate);

                string outputDirectory = "/user/Data/VELLERA";
                Directory.CreateDirectory(outputDirectory);
                // A second-resolution UTC stamp names the backup and temp files. A second run in
                // the same second finds the backup already present, and File.Copy with overwrite
                // false then throws into the catch below.
                string stamp = DateTime.UtcNow.ToString("yyyyMMdd-HHmmss");
                backupPath = Path.Combine(outputDirectory, "DeviceManifest.AUTO_REPAIR." + driverId + "." + stamp + ".bak");
                string tempPath = Path.Combine(outputDirectory, "DeviceManifest.AUTO_REPAIR." + driverId + "." + stamp + ".tmp");
                // The candidate is written to a temp file and parsed again from disk. Its hash is
                // then what the installed manifest must match after the copy.
                File.WriteAllText(tempPath, candidate);
                JObject.Parse(File.ReadAllText(tempPath));
                repairedManifestSha256 = ComputeFileSha256(tempPath);

                string preWriteSha256 = ComputeFileSha256(ManifestPath);
                if (!string.Equals(preWriteSha256, sourceManifestSha256, StringComparison.OrdinalIgnoreCase))
                {
                    error = "DeviceManifest changed during repair preparation. Initial=["
                        + sourceManifestSha256 + "], PreWrite=[" + preWriteSha256 + "].";
                    try { File.Delete(tempPath); } catch { }
                    return false;
                }

                // A backup is made only after the pre-write hash check passes, and its hash must
                // equal the source hash before the live file is overwritten.
                File.Copy(ManifestPath, backupPath, false);
                string backupSha256 = ComputeFileSha256(backupPath);
                if (!string.Equals(backupSha256, sourceManifestSha256, StringComparison.OrdinalIgnoreCase))
                {
                    error = "Backup SHA-256 verification failed. Expected=["
                        + sourceManifestSha256 + "], Actual=[" + backupSha256 + "].";
                    try { File.Delete(tempPath); } catch { }
                    return false;
                }

                // After overwriting the live manifest, its hash is compared with the temp file's
                // hash. On a mismatch, the backup is copied back, with any restore failure
                // swallowed. The backup file is kept on both success and failure.
                File.Copy(tempPath, ManifestPath, true);
                string installedSha256 = ComputeFileSha256(ManifestPath);
                if (!string.Equals(installedSha256, repairedManifestSha256, StringComparison.OrdinalIgnoreCase))
                {
                    try { File.Copy(backupPath, ManifestPath, true); } catch { }
                    error = "Live manifest verification failed after copy. Expected=["
                        + repairedManifestSha256 + "], Actual=[" + installedSha256 + "]. Backup restore attempted.";
                    return false;
                }

                try { File.Delete(tempPath); } catch { }
                return true;
            }
            catch (Exception ex)
            {
                error = ex.ToString();
                return false;
            }
        }

        /// <summary>
        /// Trimmed, case-insensitive equality between a saved token and an expected string, with
        /// null on either side treated as empty.
        /// </summary>
        private static bool ManifestRepairValuesEqual(JToken token, string expected)
        {
            string current = token != null ? token.ToString().Trim() : string.Empty;
            return string.Equals(current, (expected ?? string.Empty).Trim(), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Writes the expected value into the property when it differs from the saved value after
        /// trimming, ignoring case, and returns 1; otherwise it returns 0. The stored value is
        /// untrimmed, and a null expected value is written as an empty string.
        /// </summary>
        private static int ApplyManifestRepairValue(JObject saved, string propertyName, string expectedValue)
        {
            string expected = expectedValue ?? string.Empty;
            string current = saved[propertyName] != null ? saved[propertyName].ToString() : string.Empty;
            if (string.Equals(current.Trim(), expected.Trim(), StringComparison.OrdinalIgnoreCase))
            {
                return 0;
            }
            saved[propertyName] = expected;
            return 1;
        }

        /// <summary>
        /// Scans the manifest for a driver at most once per process. The driver is marked scanned
        /// only when ScanManifestProjection returns true. A missing file, a missing driver or
        /// ChildDevices, or any exception leaves it unmarked, so the next call retries.
        /// </summary>
        public static void ScanManifestOnce(string driverId)
        {
            lock (Sync)
            {
                if (string.IsNullOrWhiteSpace(driverId)) return;
                if (ScannedDriverIds.Contains(driverId)) return;

                try
                {
                    if (!File.Exists(ManifestPath))
                    {
                        LogDebug("[SCAN][SKIP] DeviceManifest not found.");
                        return;
                    }

                    string text = File.ReadAllText(ManifestPath);
                    JObject manifest = JObject.Parse(text);
                    if (!ScanManifestProjection(manifest, driverId)) return;
                    ScannedDriverIds.Add(driverId);

                    // The count logged is the legacy set across all drivers scanned so far, not
                    // just this one.
                    LogDebug("[SCAN][DONE] Legacy installer-settings devices=[" + LegacyDeviceIds.Count.ToString() + "]");
                }
                catch (Exception ex)
                {
                    LogDebug("[SCAN][ERROR] " + ex.ToString());
                }
            }
        }

        /// <summary>
        /// Classifies each resolved child of the driver and then stores a fresh identity audit. It
        /// returns false only when Devices, the driver root or ChildDevices is missing. A failure
        /// while building the audit is logged and still returns true, so the driver counts as
        /// scanned.
        /// </summary>
        internal static bool ScanManifestProjection(JObject manifest, string driverId)
        {
            if (manifest == null || string.IsNullOrWhiteSpace(driverId)) return false;

            // Resolves "$ref" stubs through SavedManifestReferenceResolver for the Devices object,
            // the driver root, each child, and, further down, connections and attributes.
            SavedManifestReferenceResolver resolver = new SavedManifestReferenceResolver(manifest);
            JObject devices = resolver.Resolve(manifest["Devices"]);
            if (devices == null)
            {
                LogDebug("[SCAN][SKIP] Manifest Devices object not found.");
                return false;
            }

            JObject root = resolver.Resolve(devices[driverId]);
            if (root == null)
            {
                LogDebug("[SCAN][SKIP] Root driver not found in manifest. DriverId=[" + driverId + "]");
                return false;
            }

            JArray childDevices = root["ChildDevices"] as JArray;
            if (childDevices == null)
            {
                LogDebug("[SCAN][SKIP] No ChildDevices found for DriverId=[" + driverId + "]");
                return false;
            }

            foreach (JToken childToken in childDevices)
            {
                JObject child = resolver.Resolve(childToken);
                if (child == null) continue;
                TryClassifyManifestChild(driverId, child, resolver);
            }

            try
            {
                SavedChildIdentityAudit audit = SavedChildIdentityAudit.Read(manifest, driverId);
                IdentityAudits[driverId] = audit;
                foreach (string issue in audit.Issues) LogDebug("[IDENTITY][SAVED_CONFLICT] DriverId=[" + driverId + "], " + issue);
                LogDebug("[IDENTITY][AUDIT] DriverId=[" + driverId + "], Children=[" + audit.ChildCount.ToString() +
                    "], AmbiguousControllers=[" + audit.AmbiguousControllerCount.ToString() +
                    "], Conflicts=[" + audit.Issues.Count().ToString() + "]. Manifest inspected without modification.");
            }
            catch (Exception ex)
            {
                LogDebug("[IDENTITY][AUDIT_UNAVAILABLE] DriverId=[" + driverId + "], " + ex.Message);
            }
            return true;
        }

        /// <summary>
        /// Returns true only for a device whose subtype is in ConfigCapableTypes and whose id was
        /// classified as legacy for this driver. The scan runs before the argument checks, so even
        /// a blank device id triggers the first manifest read.
        /// </summary>
        public static bool ShouldBypassConfigController(string driverId, string deviceId, string deviceSubType)
        {
            ScanManifestOnce(driverId);

            if (string.IsNullOrWhiteSpace(deviceId)) return false;
            if (string.IsNullOrWhiteSpace(deviceSubType)) return false;
            if (!ConfigCapableTypes.Contains(deviceSubType)) return false;

            lock (Sync)
            {
                return LegacyDeviceIds.Contains(driverId + "|" + deviceId);
            }
        }

        /// <summary>
        /// Does not trigger a scan. Before the driver has been scanned, or for a device that is not
        /// legacy, it returns an empty string.
        /// </summary>
        public static string GetReason(string driverId, string deviceId)
        {
            if (string.IsNullOrWhiteSpace(deviceId)) return string.Empty;

            lock (Sync)
            {
                string reason;
                return Reasons.TryGetValue(driverId + "|" + deviceId, out reason) ? reason : string.Empty;
            }
        }

        /// <summary>
        /// Adds a child to the legacy set when it has a single gateway-managed device id, a
        /// ConfigurationNeeded value that parses to 0, and no installer-setting attribute. A
        /// missing or non-numeric ConfigurationNeeded becomes -1 and is skipped.
        /// </summary>
        private static void TryClassifyManifestChild(string driverId, JObject child, SavedManifestReferenceResolver resolver)
        {
            string deviceId = GetGatewayManagedDeviceId(driverId, child, resolver);
            if (string.IsNullOrWhiteSpace(deviceId)) return;

            int configurationNeeded = GetInt(child["ConfigurationNeeded"], -1);
            if (configurationNeeded != 0) return;

            JArray userAttributes = child["UserAttributes"] as JArray;
            // A UserAttributes value that exists and is neither null nor an array makes the child
            // unclassifiable, so it is skipped. A missing or null UserAttributes is treated as
            // having no attributes, which leaves the child eligible.
            if (child["UserAttributes"] != null && child["UserAttributes"].Type != JTokenType.Null && userAttributes == null) return;
            bool hasAnyInstallerSettingAttribute = HasAnyInstallerSettingAttribute(userAttributes, resolver);

            if (hasAnyInstallerSettingAttribute) return;

            LegacyDeviceIds.Add(driverId + "|" + deviceId);

            string name = child["Name"] != null ? child["Name"].ToString() : string.Empty;
            string model = child["Model"] != null ? child["Model"].ToString() : string.Empty;

            Reasons[driverId + "|" + deviceId] =
                "Existing manifest child has ConfigurationNeeded=0 and no known installer UserAttributes. " +
                "Name=[" + name + "], Model=[" + model + "]";

            LogDebug("[SCAN][LEGACY] DeviceId=[" + deviceId + "], Name=[" + name + "], Model=[" + model + "]");
        }

        /// <summary>
        /// Returns the single distinct GatewayManagedDeviceId among connections whose GatewayId
        /// equals driverId exactly (ordinal, case-sensitive). It returns empty when there are no
        /// connections, when any connection fails to resolve to an object, or when there are zero
        /// or several candidates.
        /// </summary>
        private static string GetGatewayManagedDeviceId(string driverId, JObject child, SavedManifestReferenceResolver resolver)
        {
            JArray connections = child["ConnectionInfos"] as JArray;
            if (connections == null) return string.Empty;
            HashSet<string> candidates = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (JToken connectionToken in connections)
            {
                JObject connection = resolver.Resolve(connectionToken);
                if (connection == null) return string.Empty;
                if (connection["GatewayId"]?.ToString() != driverId) continue;
                string managedId = connection["GatewayManagedDeviceId"]?.ToString();
                if (!string.IsNullOrWhiteSpace(managedId)) candidates.Add(managedId);
            }
            return candidates.Count == 1 ? candidates.Single() : string.Empty;
        }

        /// <summary>
        /// Returns true on the first attribute that is in InstallerSettingAttributeIds, and also on
        /// the first one whose AttributeId is missing, blank or unresolvable. Any such attribute
        /// therefore keeps the child out of the legacy set.
        /// </summary>
        private static bool HasAnyInstallerSettingAttribute(JArray userAttributes, SavedManifestReferenceResolver resolver)
        {
            if (userAttributes == null) return false;
            foreach (JToken token in userAttributes)
            {
                JObject resolved = resolver.Resolve(token);
                string attributeId = resolved?["AttributeId"]?.ToString();
                if (string.IsNullOrWhiteSpace(attributeId) || InstallerSettingAttributeIds.Contains(attributeId)) return true;
            }
            return false;
        }

        /// <summary>
        /// Parses the token's string form as an int. A JSON 0 or "0" gives 0, while null, "true" or
        /// "1.5" give the fallback.
        /// </summary>
        private static int GetInt(JToken token, int fallback)
        {
            if (token == null) return fallback;

            int value;
            return int.TryParse(token.ToString(), out value) ? value : fallback;
        }

        /// <summary>
        /// Removes one device's legacy entry and reason, and returns true if either existed. The
        /// driver stays in ScannedDriverIds, so later scan calls return early and do not re-add the
        /// device in this process.
        /// </summary>
        public static bool ForgetDevice(string driverId, string deviceId)
        {
            if (string.IsNullOrWhiteSpace(deviceId)) return false;

            lock (Sync)
            {
                bool removedLegacy = LegacyDeviceIds.Remove(driverId + "|" + deviceId);
                bool removedReason = Reasons.Remove(driverId + "|" + deviceId);

                if (removedLegacy || removedReason)
                {
                    LogDebug(
                        "[FORGET] Removed device from legacy installer-settings cache. " +
                        "DeviceId=[" + deviceId + "], RemovedLegacy=[" + removedLegacy.ToString() + "], RemovedReason=[" + removedReason.ToString() + "]"
                    );
                    return true;
                }

                LogDebug(
                    "[FORGET][SKIP] Device was not in legacy installer-settings cache. " +
                    "DeviceId=[" + deviceId + "]"
                );
                return false;
            }
        }
    }
}
