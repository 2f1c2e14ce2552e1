/*
 * Runs one tick of a periodic repair loop that reads a fresh snapshot of saved child metadata. The
 * tick advances a stored identity migration and a configuration schema rehydration from that
 * snapshot, then stops its timer or reschedules itself. The migration's phase is read back each
 * tick: any phase other than "complete" or "aborted" counts as active and holds back rebind
 * requests, idle stopping and the schema gate. The plan builder pairs children whose serial names
 * another persisted child, keeps each two-way cycle once and drops endpoints shared by several
 * pairs. It then adds standalone mismatches, capped at ManagedIdentityFastMigrationMaxItems. The
 * completion and abort helpers set that phase, and completion resets the scan counter that drives
 * the idle stop.
 */
namespace VELLERA
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Crestron.DeviceDrivers.SDK.EntityModel;
    using Definitions;

    public partial class Platform : ReflectedAttributeDriverEntity
    {
        /// <summary>
        /// Gates the tick first: it does nothing once disposed, and defers when startup is not
        /// ready. It then counts the scan, works from the snapshot, and picks the next delay. That
        /// delay starts at 10000 ms and is replaced by the migration's delay, then by the schema
        /// delay while schema work is active. Only the final line reschedules. The early returns
        /// (disposed, not ready, no fresh snapshot outside persistence-only mode, finished legacy
        /// work, idle stop, exception) never reach it.
        /// </summary>
        private void RunManagedIdentityAutoRepairCore(object state)
        {
            if (_pririVioDisposed) return;
            if (_startup == null || !_startup.IsReady)
            {
                DeferManagedRecoveryWithoutEvidence("startup-not-ready");
                return;
            }

            int nextDelayMs = 10000;
            string observedMigrationPhase = "unknown";
            bool observedMigrationActive = false;
            // Starts as "busy" while persistence verification runs, or while rehydration attempts
            // exist without a final status. AdvanceManagedConfigSchemaRehydration overwrites it
            // whenever that method runs.
            bool observedSchemaWorkActive = _managedConfigSchemaPersistenceVerifying ||
                (_managedConfigSchemaRehydrationAttempts.Count > 0 && string.IsNullOrEmpty(_managedConfigSchemaRehydrationFinalStatus));
            // The value -1 marks "no fresh snapshot" in the trace and audit output. Both counts
            // stay -1 when the snapshot is stale.
            int observedPersistedCount = -1;
            int observedRehydrationCandidates = -1;
            // Logs attempt + 1 because the counter is incremented inside the try, so this entry
            // line shows the same number the scan will use.
            LogManagedRecoveryTrace(
                "[IDENTITY-AUTO][TICK_ENTER] " + _driverId +
                " Scan=[" + (_managedIdentityAutoRepairScanAttempt + 1) + "]");
            try
            {
                _managedIdentityAutoRepairScanAttempt++;
                Dictionary<string, SavedChildIdentityAudit.Child> persisted = null;
                bool freshSnapshot = LegacyInstallerSettingsMode.TryGetFreshSavedChildMetadataSnapshot(_driverId, out persisted);

                // Without a fresh snapshot, the tick continues only in persistence-only
                // verification mode; otherwise it defers and returns without rescheduling here.
                if (!freshSnapshot && !_managedConfigSchemaPersistenceVerifying)
                {
                    DeferManagedRecoveryWithoutEvidence("fresh-manifest-unavailable");
                    return;
                }
                // Discards whatever the failed read put in the out value, so later steps never see
                // stale data and receive null instead.
                if (!freshSnapshot) persisted = null;

                observedPersistedCount = freshSnapshot ? persisted.Count : -1;
                if (freshSnapshot) AuditManagedConfigurationSchemas(persisted);
                observedRehydrationCandidates = freshSnapshot ? GetManagedConfigSchemaRehydrationCandidates(persisted).Count : -1;

                LogManagedRecoveryTrace(
                    "[IDENTITY-AUTO][SNAPSHOT] " + _driverId +
                    " Fresh=[" + freshSnapshot + "], PersistedCount=[" + observedPersistedCount + "]");
                LogManagedRecoveryTrace(
                    "[CFG-REHYDRATE][AUDIT] " + _driverId +
                    " Candidates=[" + observedRehydrationCandidates + "], States=[1,3], " +
                    "PersistenceOnly=[" + _managedConfigSchemaPersistenceVerifying + "]");

                // The migration advances only from a fresh snapshot and never during
                // persistence-only verification, and its return value becomes the next delay.
                if (freshSnapshot && !_managedConfigSchemaPersistenceVerifying)
                {
                    nextDelayMs = AdvanceManagedIdentityFastMigration(persisted);
                }
                else if (!freshSnapshot)
                {
                    LogDebug("[IDENTITY-MIGRATE][FRESH_SNAPSHOT_UNAVAILABLE] " + _driverId);
                }

                ManagedIdentityFastMigrationState migrationStatus = ReadManagedIdentityFastMigrationState();
                observedMigrationPhase = migrationStatus != null ? migrationStatus.Phase : "none";
                // The migration is active when a state exists and its phase, compared ignoring
                // case, is neither "complete" nor "aborted". For example, no state gives phase
                // "none" and inactive, while phase "running" gives active.
                observedMigrationActive = migrationStatus != null &&
                    !string.Equals(migrationStatus.Phase, "complete", StringComparison.OrdinalIgnoreCase) &&
                    !string.Equals(migrationStatus.Phase, "aborted", StringComparison.OrdinalIgnoreCase);
                RecordManagedRecoveryAudit(persisted, observedRehydrationCandidates,
                    observedMigrationActive ? "active" : observedMigrationPhase,
                    "auditing");
                LogManagedRecoveryTrace("[IDENTITY-AUTO][GATE] " + _driverId + " MigrationPhase=[" + observedMigrationPhase + "], " +
                    "MigrationActive=[" + observedMigrationActive + "], PersistenceOnly=[" + _managedConfigSchemaPersistenceVerifying + "]");

                // The gate is open only when there is no migration state or its phase is
                // "complete". An "aborted" migration keeps it closed, so schema work then runs
                // only in persistence-only mode.
                bool schemaMigrationGateOpen = migrationStatus == null ||
                    string.Equals(migrationStatus.Phase, "complete", StringComparison.OrdinalIgnoreCase);

                if ((schemaMigrationGateOpen && freshSnapshot) || _managedConfigSchemaPersistenceVerifying)
                {
                    // The out argument replaces observedSchemaWorkActive, and the schema delay is
                    // used only while that work reports itself active.
                    int schemaNextDelayMs = AdvanceManagedConfigSchemaRehydration(freshSnapshot ? persisted : null, out observedSchemaWorkActive);
                    if (observedSchemaWorkActive)
                    {
                        nextDelayMs = schemaNextDelayMs;
                    }
                }

                // A queued child rebind request is handled only when the feature is on, the
                // snapshot is fresh, neither migration nor schema work is active, and no device
                // rebind is already busy.
                if (EnableManagedChildSupportRequests &&
                    freshSnapshot &&
                    !observedMigrationActive &&
                    !observedSchemaWorkActive &&
                    !IsManagedDeviceRebindBusy())
                {
                    TryProcessManagedChildRebindRequest();
                }
                // A fresh read clears the count of polls that found the snapshot unavailable.
                if (freshSnapshot) _managedRecoveryUnavailablePolls = 0;

                // With no active work and verified legacy recovery work in a fresh snapshot, the
                // loop records the audit and logs a reboot recommendation (no automatic reboot).
                // It then stops the timer for good.
                if (!observedMigrationActive && !observedSchemaWorkActive && freshSnapshot && HasVerifiedLegacyRecoveryWork(persisted))
                {
                    RecordManagedRecoveryAudit(persisted, observedRehydrationCandidates, observedMigrationPhase, "migration-complete-reboot-recommended");
                    LogDebug("[RECOVERY-AUDIT][MIGRATION_COMPLETE] DriverId=[" + _driverId + "], " +
                        "AutomaticReboot=[false], Legacy recovery completed successfully. A normal processor reboot is recommended " +
                        "to finalize Crestron Home wrapper registration.");
                    StopManagedIdentityAutoRepairTimer();
                    return;
                }

                // Stops after 60 scans in a row with no active migration or schema work. At the
                // default 10000 ms delay that is about ten minutes.
                if (!observedMigrationActive && !observedSchemaWorkActive && _managedIdentityAutoRepairScanAttempt >= 60)
                {
                    LogDebug("[IDENTITY-MIGRATE][IDLE_STOP] " + _driverId + " " +
                        "Scans=[" + _managedIdentityAutoRepairScanAttempt + "]");
                    LogManagedRecoveryTrace(
                        "[IDENTITY-AUTO][TICK_EXIT] " + _driverId + " MigrationPhase=[" + observedMigrationPhase + "], " +
                        "MigrationActive=[false], PersistedCount=[" + observedPersistedCount + "], SchemaCandidates=[" + observedRehydrationCandidates + "], " +
                        "NextDelayMs=[0], Stopped=[true]");
                    RecordManagedRecoveryAudit(persisted, observedRehydrationCandidates, observedMigrationPhase, "idle-stopped");
                    StopManagedIdentityAutoRepairTimer();
                    return;
                }

                // Any active work restarts the idle countdown, so the 60-scan limit only counts
                // quiet scans after work ends.
                if (observedMigrationActive || observedSchemaWorkActive) _managedIdentityAutoRepairScanAttempt = 0;
            }
            catch (Exception authorityException)
            {
                // On any exception the tick logs it, defers with "scheduler-error" and returns
                // without rescheduling from this method.
                LogDebug("[IDENTITY-MIGRATE][ERROR] " + _driverId + " Error=[" + authorityException + "]");
                nextDelayMs = 10000;
                DeferManagedRecoveryWithoutEvidence("scheduler-error");
                return;
            }
            LogManagedRecoveryTrace("[IDENTITY-AUTO][TICK_EXIT] " + _driverId + " MigrationPhase=[" + observedMigrationPhase + "], " +
                "MigrationActive=[" + observedMigrationActive + "], PersistedCount=[" + observedPersistedCount + "], " +
                "SchemaCandidates=[" + observedRehydrationCandidates + "], ConfigActive=[" + observedSchemaWorkActive + "], NextDelayMs=[" + nextDelayMs + "]");

            // Checks disposal again because it may have happened during the tick; a disposed
            // driver is never rescheduled.
            if (!_pririVioDisposed) RescheduleManagedIdentityAutoRepair(nextDelayMs);
        }

        /// <summary>
        /// Healthy means a runtime record exists and is not removed, and has a flushed
        /// subcontroller and ready config. The id must also appear in both the managed and the
        /// published device dictionaries. The health text is set even when the result is false, and
        /// "&lt;no-runtime-record&gt;" means the lookup failed. All checks run under
        /// _managedDevicesLock, so they see one consistent view.
        /// </summary>
        private bool IsFastMigrationRuntimeCandidateHealthy(string controllerId, out string health)
        {
            health = string.Empty;
            lock (_managedDevicesLock)
            {
                RuntimeDeviceRecord record;
                if (!_runtimeRegistry.TryGet(_driverId, controllerId, out record) || record == null)
                {
                    health = "<no-runtime-record>";
                    return false;
                }
                health = record.GetHealthSummary();
                return !record.Removed && record.Subcontroller != null && record.SubcontrollerFlushed &&
                    record.ConfigReady && _managedDevices.ContainsKey(controllerId) &&
                    _publishedManagedDevices.ContainsKey(controllerId);
            }
        }

        /// <summary>
        /// Checks in order: a null entry gives "unknown", a blank serial gives "empty-serial", and
        /// a non-GUID serial gives "legacy-non-guid". A GUID serial that differs from the
        /// controller id gives "sibling-uuid-crosslink" when the serial is itself a persisted key,
        /// else "stale-guid". An equal serial gives "metadata-only". For example, controller A with
        /// serial B, where B is persisted, is a crosslink.
        /// </summary>
        private static string ClassifyManagedIdentityMismatch(SavedChildIdentityAudit.Child saved,
            IDictionary<string, SavedChildIdentityAudit.Child> persisted)
        {
            if (saved == null) return "unknown";
            string serial = (saved.SerialNumber ?? string.Empty).Trim();
            string controllerId = (saved.ControllerId ?? string.Empty).Trim();
            if (serial.Length == 0) return "empty-serial";
            Guid anyGuid;
            if (!Guid.TryParse(serial, out anyGuid)) return "legacy-non-guid";
            if (!string.Equals(serial, controllerId, StringComparison.OrdinalIgnoreCase))
            {
                SavedChildIdentityAudit.Child owner;
                if (persisted != null && persisted.TryGetValue(serial, out owner)) return "sibling-uuid-crosslink";
                return "stale-guid";
            }
            return "metadata-only";
        }

        /// <summary>
        /// Ignores null collections, blank ids and ids already added, and silently drops items once
        /// the cap is reached. New items start at zero attempts, with the saved host id or an empty
        /// string.
        /// </summary>
        private void AddFastMigrationItem(List<ManagedIdentityMigrationItem> items,
            HashSet<string> added, SavedChildIdentityAudit.Child saved, string controllerId, string role, string reason)
        {
            if (items == null || added == null || string.IsNullOrWhiteSpace(controllerId) || added.Contains(controllerId)) return;
            if (items.Count >= ManagedIdentityFastMigrationMaxItems) return;
            items.Add(new ManagedIdentityMigrationItem {
                ControllerId = controllerId,
                HostId = saved != null ? saved.HostId ?? string.Empty : string.Empty,
                Role = role ?? string.Empty,
                Reason = reason ?? string.Empty,
                Attempts = 0,
            });
            added.Add(controllerId);
        }

        /// <summary>
        /// Always returns true and fills the plan and counters. A null or empty snapshot yields an
        /// empty plan with all counts zero.
        /// </summary>
        private bool TryBuildManagedIdentityFastMigrationPlan(IDictionary<string, SavedChildIdentityAudit.Child> persisted,
            out List<ManagedIdentityMigrationItem> items, out int skippedCount, out int crosslinkPairs,
            out int legacyCount, out int staleGuidCount, out int metadataOnlyCount)
        {
            items = new List<ManagedIdentityMigrationItem>();
            skippedCount = 0;
            crosslinkPairs = 0;
            legacyCount = 0;
            staleGuidCount = 0;
            metadataOnlyCount = 0;
            if (persisted == null || persisted.Count == 0) return true;

            List<ManagedIdentityAutoRepairPair> pairs = new List<ManagedIdentityAutoRepairPair>();
            Dictionary<string, int> endpointCounts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            // Builds a directed edge for each entry whose controller id and serial are different
            // GUIDs, where the serial is also a persisted key. Both ends must also have
            // fast-migration canonical metadata.
            foreach (KeyValuePair<string, SavedChildIdentityAudit.Child> entry in persisted)
            {
                SavedChildIdentityAudit.Child saved = entry.Value;
                if (saved == null) continue;
                string controllerId = (saved.ControllerId ?? string.Empty).Trim();
                string serial = (saved.SerialNumber ?? string.Empty).Trim();
                Guid left, right;
                if (!Guid.TryParse(controllerId, out left) || !Guid.TryParse(serial, out right) ||
                    string.Equals(controllerId, serial, StringComparison.OrdinalIgnoreCase) ||
                    !persisted.ContainsKey(serial)) continue;
                PlatformManagedDevice linkedCanonical; if (!TryGetFastMigrationCanonicalMetadata(controllerId, out linkedCanonical)) continue;
                PlatformManagedDevice targetCanonical;
                if (!TryGetFastMigrationCanonicalMetadata(serial, out targetCanonical)) continue;
                SavedChildIdentityAudit.Child target = persisted[serial];
                pairs.Add(new ManagedIdentityAutoRepairPair {
                    LinkedControllerId = controllerId,
                    LinkedHostId = saved.HostId ?? string.Empty,
                    TargetControllerId = serial,
                    TargetHostId = target != null ? target.HostId ?? string.Empty : string.Empty,
                });
            }

            // Indexes edges by their linked id, ignoring case. Two edges whose linked ids differ
            // only by case would make ToDictionary throw.
            Dictionary<string, ManagedIdentityAutoRepairPair> outgoing = pairs.ToDictionary(
                edge => edge.LinkedControllerId, StringComparer.OrdinalIgnoreCase);
            List<ManagedIdentityAutoRepairPair> reciprocalPairs = new List<ManagedIdentityAutoRepairPair>();
            HashSet<string> consumedReciprocal = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Sorts by host id, then controller id, so each cycle is reduced the same way on every
            // run. For A→B and B→A, the first one seen marks A and B as consumed and is flagged
            // reciprocal, and the second is then dropped. One-way edges pass through unchanged.
            foreach (ManagedIdentityAutoRepairPair candidate in pairs
                .OrderBy(value => value.LinkedHostId, StringComparer.Ordinal)
                .ThenBy(value => value.LinkedControllerId, StringComparer.OrdinalIgnoreCase))
            {
                ManagedIdentityAutoRepairPair reverse;
                bool reciprocal = outgoing.TryGetValue(candidate.TargetControllerId, out reverse) &&
                    string.Equals(reverse.TargetControllerId, candidate.LinkedControllerId, StringComparison.OrdinalIgnoreCase);
                if (reciprocal)
                {
                    if (consumedReciprocal.Contains(candidate.LinkedControllerId)) continue;
                    consumedReciprocal.Add(candidate.LinkedControllerId);
                    consumedReciprocal.Add(candidate.TargetControllerId);
                    candidate.IsReciprocal = true;
                }
                reciprocalPairs.Add(candidate);
            }
            pairs = reciprocalPairs;

            endpointCounts.Clear();
            // Counts how many kept edges touch each id. For example, A→B and C→B give B a count of
            // 2, which makes both edges ambiguous.
            foreach (ManagedIdentityAutoRepairPair pair in pairs)
            {
                int count;
                endpointCounts.TryGetValue(pair.LinkedControllerId, out count);
                endpointCounts[pair.LinkedControllerId] = count + 1;
                endpointCounts.TryGetValue(pair.TargetControllerId, out count);
                endpointCounts[pair.TargetControllerId] = count + 1;
            }

            HashSet<string> ambiguous = new HashSet<string>(endpointCounts
                .Where(value => value.Value > 1).Select(value => value.Key), StringComparer.OrdinalIgnoreCase);
            HashSet<string> added = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            HashSet<string> skipped = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (ManagedIdentityAutoRepairPair pair in pairs.OrderBy(value => value.LinkedHostId, StringComparer.Ordinal))
            {
                // An edge touching any shared endpoint is skipped whole, and both of its ids are
                // marked skipped so the standalone pass leaves them alone too.
                if (ambiguous.Contains(pair.LinkedControllerId) || ambiguous.Contains(pair.TargetControllerId))
                {
                    skipped.Add(pair.LinkedControllerId);
                    skipped.Add(pair.TargetControllerId);
                    LogDebug("[IDENTITY-MIGRATE][SKIP_AMBIGUOUS_GRAPH] " + _driverId +
                             " LinkedControllerId=[" + pair.LinkedControllerId + "], TargetControllerId=[" + pair.TargetControllerId + "]");
                    continue;
                }
                // A pair needs two free slots. If fewer remain, both ends are skipped rather than
                // migrating only half of the pair.
                if (items.Count + 2 > ManagedIdentityFastMigrationMaxItems)
                {
                    skipped.Add(pair.LinkedControllerId);
                    skipped.Add(pair.TargetControllerId);
                    LogDebug("[IDENTITY-MIGRATE][SKIP_PAIR_GATE] " + _driverId +
                             " Reciprocal=[" + pair.IsReciprocal + "], " +
                             "CapacityRemaining=[" + (ManagedIdentityFastMigrationMaxItems - items.Count) + "]");
                    continue;
                }

                if (pair.IsReciprocal)
                {
                    LogManagedRecoveryTrace(
                        "[IDENTITY-MIGRATE][RECIPROCAL_PAIR] " + _driverId +
                        " ControllerA=[" + pair.LinkedControllerId + "], " +
                        "ControllerB=[" + pair.TargetControllerId + "], Graph=[exact-two-node-cycle]");
                }
                // A missing entry leaves the out value null, and the item then gets an empty host
                // id.
                SavedChildIdentityAudit.Child linkedSaved; persisted.TryGetValue(pair.LinkedControllerId, out linkedSaved);
                SavedChildIdentityAudit.Child targetSaved; persisted.TryGetValue(pair.TargetControllerId, out targetSaved);
                AddFastMigrationItem(items, added, linkedSaved, pair.LinkedControllerId,
                    "crosslink-linked", "sibling-uuid-crosslink");
                AddFastMigrationItem(items, added, targetSaved, pair.TargetControllerId,
                    "crosslink-target", "wrapper-instantiation-and-canonical-identity");
                crosslinkPairs++;
            }

            // The standalone pass takes the remaining entries in host id order. An entry without
            // fast-migration metadata is ignored if it already matches local canonical metadata,
            // and otherwise recorded as skipped. Entries that match fast-migration metadata need
            // no work.
            foreach (KeyValuePair<string, SavedChildIdentityAudit.Child> entry in persisted.OrderBy(
                value => value.Value != null ? value.Value.HostId : string.Empty, StringComparer.Ordinal))
            {
                SavedChildIdentityAudit.Child saved = entry.Value;
                if (saved == null) continue;
                string controllerId = (saved.ControllerId ?? string.Empty).Trim();
                if (added.Contains(controllerId) || skipped.Contains(controllerId)) continue;
                PlatformManagedDevice canonical;
                if (!TryGetFastMigrationCanonicalMetadata(controllerId, out canonical))
                {
                    PlatformManagedDevice localOnly;
                    if (TryGetCanonicalManagedMetadata(controllerId, out localOnly) && SavedMetadataMatchesCanonical(saved, localOnly)) continue;
                    if (!string.IsNullOrWhiteSpace(controllerId)) skipped.Add(controllerId);
                    continue;
                }
                if (SavedMetadataMatchesCanonical(saved, canonical)) continue;
                string classification = ClassifyManagedIdentityMismatch(saved, persisted);
                // Counts the classification before adding, so the counters include entries later
                // dropped by the cap. "Metadata-only" also absorbs "unknown" and
                // "sibling-uuid-crosslink".
                if (string.Equals(classification, "legacy-non-guid", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(classification, "empty-serial", StringComparison.OrdinalIgnoreCase)) legacyCount++;
                else if (string.Equals(classification, "stale-guid", StringComparison.OrdinalIgnoreCase)) staleGuidCount++;
                else metadataOnlyCount++;
                AddFastMigrationItem(items, added, saved, controllerId, "standalone", classification);
            }
            // The skipped count holds distinct ids from ambiguous pairs, capacity limits and
            // missing metadata.
            skippedCount = skipped.Count;
            return true;
        }

        /// <summary>
        /// Returns false with zero residuals when the state or snapshot is null. For each distinct
        /// item id, ignoring blank ids and roles starting with "skipped-", it counts a residual if
        /// the id is absent from the snapshot, lacks canonical metadata, or still mismatches. An
        /// empty item list counts as canonical.
        /// </summary>
        private bool AreFastMigrationItemsCanonical(ManagedIdentityFastMigrationState state,
            IDictionary<string, SavedChildIdentityAudit.Child> persisted, out int residualCount)
        {
            residualCount = 0;
            if (state == null || persisted == null) return false;
            HashSet<string> checkedIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (ManagedIdentityMigrationItem item in state.Items)
            {
                if (item == null || string.IsNullOrWhiteSpace(item.ControllerId) ||
                    (item.Role ?? string.Empty).StartsWith("skipped-", StringComparison.OrdinalIgnoreCase) ||
                    !checkedIds.Add(item.ControllerId)) continue;
                SavedChildIdentityAudit.Child saved;
                PlatformManagedDevice canonical;
                if (!persisted.TryGetValue(item.ControllerId, out saved) || !TryGetFastMigrationCanonicalMetadata(item.ControllerId, out canonical) ||
                    !SavedMetadataMatchesCanonical(saved, canonical)) residualCount++;
            }
            return residualCount == 0;
        }

        /// <summary>
        /// Writes the "complete" phase before the result, so the next tick sees the migration as
        /// inactive and opens the schema gate. The outcome is "complete-with-skips" when any id was
        /// skipped. Resetting the scan counter restarts the 60-scan idle countdown.
        /// </summary>
        private void CompleteManagedIdentityFastMigration(ManagedIdentityFastMigrationState state)
        {
            if (state == null) return;
            state.Phase = "complete";
            WriteManagedIdentityFastMigrationState(state);
            string outcome = state.SkippedCount > 0 ? "complete-with-skips" : "complete-no-reboot";
            WriteManagedIdentityFastMigrationResult(outcome, state,
                state.SkippedCount > 0 ? "All safe planned identities are canonical; ambiguous or unhealthy children were skipped." :
                "All planned identities are canonical after global persistence verification.");
            LogDebug("[IDENTITY-MIGRATE][COMPLETE] " + _driverId + " " +
                     "Planned=[" + state.PlannedCount + "], Completed=[" + state.CompletedCount + "], " +
                     "Skipped=[" + state.SkippedCount + "], Pass=[" + state.Pass + "], " +
                     "StablePolls=[" + state.StablePolls + "], ManifestMutation=[false], " +
                     "SettingsMutation=[false], AutomaticReboot=[false]");
            _managedIdentityAutoRepairScanAttempt = 0;
        }

        /// <summary>
        /// Stores the "aborted" phase and then the result with the given reason. Unlike completion
        /// it leaves the scan counter alone, and the tick keeps the schema gate closed for an
        /// aborted migration.
        /// </summary>
        private void AbortManagedIdentityFastMigration(ManagedIdentityFastMigrationState state, string reason)
        {
            if (state == null) return;
            state.Phase = "aborted";
            WriteManagedIdentityFastMigrationState(state);
            WriteManagedIdentityFastMigrationResult("aborted", state, reason);
            LogDebug("[IDENTITY-MIGRATE][ABORT] " + _driverId + " " +
                     "CurrentIndex=[" + state.CurrentIndex + "], Pass=[" + state.Pass + "], " +
                     "Reason=[" + reason + "], AutomaticReboot=[false]");
        }
    }
}
