/*
 * Runs a per-driver child identity migration as a polled state machine. Each call to
 * AdvanceManagedIdentityFastMigration reads the session-held state, takes at most one step and
 * saves the state, then returns the interval before the next call. A plan built from the persisted
 * child audit is rebound one item at a time, cycling between the running and waiting-readd phases.
 * The global-persistence and global-settle phases then require every item to read canonical for
 * three consecutive polls, and replan residual mismatches for up to three passes. Each state write
 * updates an in-memory session field, which is the only source the state reader uses, and mirrors
 * the state to a per-driver key=value text file that is read back only at startup for logging. A
 * second set of paths, a reader and writers handle the legacy single-pair auto-repair state, which
 * is deleted before a fresh plan is built; file errors are caught and logged throughout.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;
namespace VELLERA;

public partial class Platform
{
    /// <summary>
    /// Advances the migration by one step and returns the interval before the next call. 10000 is
    /// returned for idle, terminal and global-verification steps, and the step or pair-gap
    /// constants while items are moving. PersistencePolls is one shared counter reused by three
    /// waits: runtime health, rebind completion and global persistence. It is reset at every phase
    /// transition so one wait never inherits another's count.
    /// </summary>
    private int AdvanceManagedIdentityFastMigration(IDictionary<string, VELLERA.SavedChildIdentityAudit.Child> persisted)
    {
        ManagedIdentityFastMigrationState state = ReadManagedIdentityFastMigrationState();
        // A null state means no plan exists yet in this session, so the legacy auto-repair file is
        // cleared and a plan is built from the persisted audit.
        if (state == null)
        {
            SupersedeLegacyManagedIdentityAutoRepairState();

            List<ManagedIdentityMigrationItem> plannedItems;
            int staticSkipped;
            int crosslinkPairs;
            int legacyNonGuid;
            int staleGuid;
            int metadataOnly;
            TryBuildManagedIdentityFastMigrationPlan(persisted,
                out plannedItems, out staticSkipped, out crosslinkPairs,
                out legacyNonGuid, out staleGuid, out metadataOnly);

            // With an empty plan the session state is never written, so it stays null and every
            // later call replans from scratch and re-runs the legacy cleanup.
            if (plannedItems.Count == 0)
            {
                // A result file is written only when children were skipped statically. An empty
                // plan with no skips returns silently and leaves no record.
                if (staticSkipped > 0)
                {
                    ManagedIdentityFastMigrationState noItems = new ManagedIdentityFastMigrationState
                    {
                        DriverId = _driverId,
                        Phase = "complete",
                        Pass = 1,
                        PlannedCount = 0,
                        CompletedCount = 0,
                        SkippedCount = staticSkipped,
                        StablePolls = 0,
                        StartedUtc = DateTime.UtcNow.ToString("o")
                    };
                    WriteManagedIdentityFastMigrationResult("complete-with-skips", noItems,
                        "No safe automatic migration items were available; ambiguous or unhealthy children remain audit-only.");
                }
                return 10000;
            }

            // CurrentIndex, Pass and the counters begin at their first-pass values. PlannedCount
            // equals the item count here but grows if retry passes append items.
            state = new ManagedIdentityFastMigrationState
            {
                DriverId = _driverId,
                Phase = "running",
                CurrentIndex = 0,
                Pass = 1,
                PersistencePolls = 0,
                StablePolls = 0,
                PlannedCount = plannedItems.Count,
                CompletedCount = 0,
                SkippedCount = staticSkipped,
                CurrentStartedUtc = string.Empty,
                StartedUtc = DateTime.UtcNow.ToString("o"),
                Items = plannedItems
            };
            // Writing the state before logging makes the next call see the running phase rather
            // than null, which would replan.
            WriteManagedIdentityFastMigrationState(state);

            LogDebug("[IDENTITY-MIGRATE][PLAN] " + _driverId + " " +
                String.Format("Items=[{0}], CrosslinkPairs=[{1}], ", plannedItems.Count, crosslinkPairs) +
                String.Format("LegacyNonGuid=[{0}], StaleGuid=[{1}], ", legacyNonGuid, staleGuid) +
                String.Format("MetadataOnly=[{0}], Skipped=[{1}], ", metadataOnly, staticSkipped) +
                "Execution=[fast-sequential-one-global-settle]");
            return ManagedIdentityFastMigrationStepPollMs;
        }

        // Terminal phases are left untouched. From then on every call returns 10000 without
        // changing the state.
        if (String.Equals(state.Phase, "aborted", StringComparison.OrdinalIgnoreCase) ||
            String.Equals(state.Phase, "complete", StringComparison.OrdinalIgnoreCase))
        {
            return 10000;
        }

        if (String.Equals(state.Phase, "running", StringComparison.OrdinalIgnoreCase))
        {
            // Once every queued item has been consumed, the per-item queue hands over to global
            // verification. Both poll counters are cleared so verification starts from zero.
            if (state.CurrentIndex >= state.Items.Count)
            {
                state.Phase = "global-persistence";
                state.PersistencePolls = 0;
                state.StablePolls = 0;
                WriteManagedIdentityFastMigrationState(state);
                LogDebug("[IDENTITY-MIGRATE][QUEUE_COMPLETE] " + _driverId + " " +
                    String.Format("Completed=[{0}], Planned=[{1}], ", state.CompletedCount, state.PlannedCount) +
                    "Next=[global-persistence-verification]");
                return 10000;
            }

            // Only avoid submitting another rebind while the driver is currently
            // inside one of its finite configure/settle transactions. Runtime
            // visibility is *not* a prerequisite here.
            if (IsManagedDeviceRebindBusy()) return ManagedIdentityFastMigrationStepPollMs;

            // CurrentIndex is only advanced after a confirmed completion, a timeout-free skip, or
            // a retry-plan reset. A failed or timed-out rebind leaves it unchanged, so the same
            // item is attempted again.
            ManagedIdentityMigrationItem item = state.Items[state.CurrentIndex];

            // A saved member may be absent when the runtime rack is offline, but it
            // may also be transiently unhealthy while the runtime PIM is restarting.
            // A D0 cross-link pair can only be repaired coherently when both sides
            // are present; otherwise one member could reload before its partner and
            // establish a genuinely wrong runtime binding. Standalone children remain
            // immediately eligible for their normal single rebuild.
            string runtimeHealth;
            if (!IsFastMigrationRuntimeCandidateHealthy(item.ControllerId, out runtimeHealth))
            {
                // The state is saved on every wait poll, so the in-memory and on-disk counts match
                // the log line.
                state.PersistencePolls++;
                int visibilityLimit = 60;
                WriteManagedIdentityFastMigrationState(state);
                if (state.PersistencePolls < visibilityLimit)
                {
                    // Logging only on the first poll and every tenth keeps a 60-poll wait to seven
                    // log lines.
                    if (state.PersistencePolls == 1 || state.PersistencePolls % 10 == 0)
                    {
                        LogDebug("[IDENTITY-MIGRATE][ITEM_WAIT_RUNTIME] " + _driverId + " " +
                            "ControllerId=[" + item.ControllerId + "], Role=[" + item.Role + "], " +
                            String.Format("Poll=[{0}/{1}], Health=[{2}]", state.PersistencePolls, visibilityLimit, runtimeHealth));
                    }
                    return ManagedIdentityFastMigrationStepPollMs;
                }

                // The wait is exhausted at 60 polls. A standalone item is skipped and the queue
                // moves on, while any other role aborts the whole migration.
                state.PersistencePolls = 0;
                if (String.Equals(item.Role, "standalone", StringComparison.OrdinalIgnoreCase))
                {
                    state.SkippedCount++;
                    // Setting the role marks the skipped item in the saved state, so the record
                    // shows which entries were never rebound.
                    item.Role = "skipped-runtime";
                    state.CurrentIndex++;
                    state.Phase = "running";
                    WriteManagedIdentityFastMigrationState(state);
                    LogDebug("[IDENTITY-MIGRATE][ITEM_SKIP_RUNTIME] " + _driverId + " " +
                        "ControllerId=[" + item.ControllerId + "], HostId=[" + item.HostId + "], " +
                        "Health=[" + runtimeHealth + "], Reason=[runtime-not-ready-after-30s]");
                    return ManagedIdentityFastMigrationStepPollMs;
                }

                AbortManagedIdentityFastMigration(state,
                    "Cross-link member did not become runtime-ready within 30 seconds. ControllerId=" +
                    item.ControllerId + ".");
                return 10000;
            }
            // A healthy candidate clears any partial wait count, so an item that recovers mid-wait
            // does not carry that count into later phases.
            state.PersistencePolls = 0;

            // Attempts counts started rebinds per item across every return to running. With a
            // limit of 3, an item gets at most three starts before the migration aborts.
            if (item.Attempts >= 3)
            {
                AbortManagedIdentityFastMigration(state,
                    "Managed rebind attempt limit reached for ControllerId=" + item.ControllerId + ".");
                return 10000;
            }

            // The attempt is counted and the phase moved to waiting-readd before the rebind is
            // submitted. The stamp recorded in CurrentStartedUtc is what the completion check
            // later receives.
            item.Attempts++;
            state.CurrentStartedUtc = DateTime.UtcNow.ToString("o");
            state.PersistencePolls = 0;
            state.Phase = "waiting-readd";
            WriteManagedIdentityFastMigrationState(state);

            LogDebug("[IDENTITY-MIGRATE][ITEM_START] " + _driverId + " " +
                String.Format("Index=[{0}/{1}], ", state.CurrentIndex + 1, state.Items.Count) +
                "ControllerId=[" + item.ControllerId + "], HostId=[" + item.HostId + "], " +
                "Role=[" + item.Role + "], Reason=[" + item.Reason + "], " +
                String.Format("Attempt=[{0}]", item.Attempts));

            // A null role is passed as "migration-child".
            bool started = TryExecuteAutomaticManagedRebind(item.ControllerId, "migration-" + (item.Role ?? "child"));
            if (!started)
            {
                // When the rebind could not be started, the phase returns to running and the start
                // stamp is cleared. Below the limit the next call retries the same item. For
                // example, a third failed start (Attempts = 3) aborts immediately.
                state.Phase = "running";
                state.CurrentStartedUtc = string.Empty;
                WriteManagedIdentityFastMigrationState(state);
                if (item.Attempts >= 3)
                {
                    AbortManagedIdentityFastMigration(state,
                        "Managed rebind could not start for ControllerId=" + item.ControllerId + ".");
                }
            }
            return ManagedIdentityFastMigrationStepPollMs;
        }

        if (String.Equals(state.Phase, "waiting-readd", StringComparison.OrdinalIgnoreCase))
        {
            // This guards against an index past the end while waiting, for example after external
            // changes to the state, by moving straight to global verification.
            if (state.CurrentIndex >= state.Items.Count)
            {
                state.Phase = "global-persistence";
                state.PersistencePolls = 0;
                WriteManagedIdentityFastMigrationState(state);
                return 10000;
            }

            // Full Device visibility can lag behind authoritative config completion.
            // Waiting for it would require a new device comparison and could
            // spuriously abort a successful rebind. Only wait while a genuinely
            // overlapping D0 transaction exists.
            if (IsManagedDeviceRebindBusy()) return ManagedIdentityFastMigrationStepPollMs;

            ManagedIdentityMigrationItem item = state.Items[state.CurrentIndex];
            bool completed;
            string status;
            // Three outcomes follow. Found and completed advances the queue. Found but not
            // completed retries the item through running. Not found keeps polling until the
            // 60-poll timeout.
            bool found = TryReadManagedRebindCompletion(item.ControllerId, state.CurrentStartedUtc, out completed, out status);

            if (found && completed)
            {
                // CompletedCount is cumulative across passes, so after a retry pass it can exceed
                // the items completed in that pass.
                state.CompletedCount++;
                state.CurrentIndex++;
                state.CurrentStartedUtc = string.Empty;
                state.PersistencePolls = 0;
                state.Phase = "running";
                WriteManagedIdentityFastMigrationState(state);
                LogDebug("[IDENTITY-MIGRATE][ITEM_COMPLETE] " + _driverId + " " +
                    String.Format("Completed=[{0}/{1}], ", state.CompletedCount, state.PlannedCount) +
                    "ControllerId=[" + item.ControllerId + "], Role=[" + item.Role + "]");

                // Linked children need a short pause between their two D0 submissions.
                if (String.Equals(item.Role, "crosslink-linked", StringComparison.OrdinalIgnoreCase))
                {
                    return ManagedIdentityFastMigrationPairGapMs;
                }
                return ManagedIdentityFastMigrationStepPollMs;
            }

            if (found && !completed)
            {
                // A completion record that reports failure sends the item back to running without
                // advancing. The attempt limit checked at the top of running bounds the retries.
                state.CurrentStartedUtc = string.Empty;
                state.PersistencePolls = 0;
                state.Phase = "running";
                WriteManagedIdentityFastMigrationState(state);
                LogDebug("[IDENTITY-MIGRATE][ITEM_RETRY] " + _driverId + " " +
                    "ControllerId=[" + item.ControllerId + "], Status=[" + status + "], " +
                    String.Format("Attempt=[{0}]", item.Attempts));
                return ManagedIdentityFastMigrationStepPollMs;
            }

            state.PersistencePolls++;
            // The completion wait is bounded at 60 polls. After that the item is retried rather
            // than aborted, with the stamp cleared so a fresh rebind is started.
            if (state.PersistencePolls >= 60)
            {
                state.CurrentStartedUtc = string.Empty;
                state.PersistencePolls = 0;
                state.Phase = "running";
                WriteManagedIdentityFastMigrationState(state);
                LogDebug("[IDENTITY-MIGRATE][ITEM_COMPLETION_TIMEOUT] " + _driverId + " " +
                    String.Format("ControllerId=[{0}], Attempt=[{1}], ", item.ControllerId, item.Attempts) +
                    "Next=[retry]");
            }
            else
            {
                // Below the limit only the incremented poll count is saved.
                WriteManagedIdentityFastMigrationState(state);
            }
            return ManagedIdentityFastMigrationStepPollMs;
        }

        if (String.Equals(state.Phase, "global-persistence", StringComparison.OrdinalIgnoreCase) ||
            String.Equals(state.Phase, "global-settle", StringComparison.OrdinalIgnoreCase))
        {
            int residual;
            // The residual count of still-mismatched items is used only for logging and the abort
            // message.
            bool canonical = AreFastMigrationItemsCanonical(state, persisted, out residual);
            if (canonical)
            {
                state.PersistencePolls = 0;
                // StablePolls counts consecutive canonical reads. Any non-canonical read resets it
                // to zero, so completion needs three canonical polls in a row.
                state.StablePolls++;
                state.Phase = "global-settle";
                WriteManagedIdentityFastMigrationState(state);
                LogDebug("[IDENTITY-MIGRATE][GLOBAL_STABLE] " + _driverId + " " +
                    String.Format("Poll=[{0}/{1}], ", state.StablePolls, 3) +
                    String.Format("Planned=[{0}], Completed=[{1}]", state.PlannedCount, state.CompletedCount));
                // On the third stable poll the migration is completed. In both cases the phase
                // stays a global one until completion changes it.
                if (state.StablePolls >= 3)
                    CompleteManagedIdentityFastMigration(state);
                return 10000;
            }

            state.StablePolls = 0;
            state.PersistencePolls++;
            WriteManagedIdentityFastMigrationState(state);
            LogDebug("[IDENTITY-MIGRATE][GLOBAL_WAIT] " + _driverId + " " +
                String.Format("Residual=[{0}], Poll=[{1}/", residual, state.PersistencePolls) +
                String.Format("{0}], Pass=[{1}]", 6, state.Pass));

            // Give the post-add runtime services a brief chance to converge. If the
            // same identity mismatch remains afterwards, retry only the exact residual
            // planner using the existing one-rebind-at-a-time barrier.
            if (state.PersistencePolls < 6) return 10000;
            // With the 6-poll wait exhausted, a third pass is the last one. For example, Pass 3
            // with residual mismatches aborts instead of replanning.
            if (state.Pass >= 3)
            {
                AbortManagedIdentityFastMigration(state,
                    "Global persistence verification still has " + residual.ToString() +
                    " residual identity mismatches after the retry limit.");
                return 10000;
            }

            List<ManagedIdentityMigrationItem> retryItems;
            int retrySkipped;
            int retryPairs;
            int retryLegacy;
            int retryStale;
            int retryMetadata;
            // The planner runs again against the same persisted audit, so it sees only the
            // children that still mismatch.
            TryBuildManagedIdentityFastMigrationPlan(persisted, out retryItems, out retrySkipped, out retryPairs,
                out retryLegacy, out retryStale, out retryMetadata);
            if (retryItems.Count == 0)
            {
                // A residual mismatch with no plannable items cannot converge, so the migration
                // aborts instead of waiting forever.
                AbortManagedIdentityFastMigration(state,
                    "Residual identity mismatches remain but no safe retry plan can be constructed.");
                return 10000;
            }

            state.Pass++;
            // Retry items are appended rather than replacing the list, which keeps earlier passes
            // in the saved record. For example, with 4 first-pass items and 2 retry items, the new
            // items sit at indices 4 and 5, CurrentIndex becomes 4, PlannedCount becomes 6 and
            // Pass becomes 2.
            int offset = state.Items.Count;
            state.Items.AddRange(retryItems);
            state.CurrentIndex = offset;
            state.PlannedCount = state.Items.Count;
            state.SkippedCount += retrySkipped;
            state.PersistencePolls = 0;
            state.StablePolls = 0;
            state.CurrentStartedUtc = string.Empty;
            state.Phase = "running";
            WriteManagedIdentityFastMigrationState(state);
            LogDebug("[IDENTITY-MIGRATE][RETRY_PLAN] " + _driverId + " " +
                String.Format("Pass=[{0}], Items=[{1}], ", state.Pass, retryItems.Count) +
                String.Format("CrosslinkPairs=[{0}], LegacyNonGuid=[{1}], ", retryPairs, retryLegacy) +
                String.Format("StaleGuid=[{0}], MetadataOnly=[{1}], ", retryStale, retryMetadata) +
                String.Format("Skipped=[{0}]", retrySkipped));
            return ManagedIdentityFastMigrationStepPollMs;
        }

        // Any other phase string, including null, aborts, so an unrecognised state never loops.
        AbortManagedIdentityFastMigration(state, "Unknown migration phase=" + (state.Phase ?? string.Empty) + ".");
        return 10000;
    }

    /// <summary>
    /// Parses a key=value text file into a case-insensitive dictionary. A missing path or missing
    /// file gives an empty dictionary, and blank lines and lines starting with # are skipped.
    /// </summary>
    private static Dictionary<string, string> ReadSimpleKeyValueFile(string path)
    {
        Dictionary<string, string> data = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (string.IsNullOrWhiteSpace(path) || !System.IO.File.Exists(path)) return data;

        foreach (string rawLine in System.IO.File.ReadAllLines(path))
        {
            string line = (rawLine ?? string.Empty).Trim();
            if (line.Length == 0 || line.StartsWith("#")) continue;
            int separator = line.IndexOf('=');
            // A separator at position 0 means an empty key, and -1 means no separator. Both lines
            // are ignored.
            if (separator <= 0) continue;
            string key = line.Substring(0, separator).Trim();
            // Only the first '=' splits the line, so "a=b=c" yields key "a" and value "b=c".
            string value = line.Substring(separator + 1).Trim();
            // A repeated key keeps the last value read.
            if (key.Length > 0) data[key] = value;
        }
        return data;
    }

    private string ManagedIdentityFastMigrationStatePath
    {
        get
        {
            // The driver id in each file name keeps separate driver instances from sharing
            // migration files.
            return "/user/Data/VELLERA/ManagedIdentityMigration." + _driverId + ".state.txt";
        }
    }

    private string ManagedIdentityFastMigrationResultPath
    {
        get
        {
            return "/user/Data/VELLERA/ManagedIdentityMigration." + _driverId + ".result.txt";
        }
    }

    /// <summary>
    /// Turns CR and LF into spaces so a value cannot break into another key=value line, and turns
    /// '|' into '/'. A null value becomes an empty string.
    /// </summary>
    private static string NormalizeMigrationStateValue(string value)
    {
        // Runtime fields and paths may contain spaces, but not the separators used
        // by this compact restart-state file.  A post-filter "/" write is harmless.
        return (value ?? string.Empty).Replace("\r", " ").Replace("\n", " ").Replace("|", "/");
    }

    /// <summary>
    /// Returns the session field that WriteManagedIdentityFastMigrationState sets. It stays null
    /// until the first state write in this session.
    /// </summary>
    private Platform.ManagedIdentityFastMigrationState ReadManagedIdentityFastMigrationState()
    {
        // The disk-backed restart reader is retained for reference but is no
        // longer authoritative. Migration progress is intentionally session-local.
        return _managedIdentityMigrationSessionState;
    }

    /// <summary>
    /// Rebuilds a state from the on-disk mirror. It returns null for a missing or empty file, a
    /// different driver id, a blank phase, an item count out of range, any item without a
    /// controller id, or any exception.
    /// </summary>
    private Platform.ManagedIdentityFastMigrationState ReadHistoricalManagedIdentityFastMigrationState()
    {
        try
        {
            Dictionary<string, string> data = ReadSimpleKeyValueFile(ManagedIdentityFastMigrationStatePath);
            if (data.Count == 0) return null;

            string stateDriver; data.TryGetValue("driverId", out stateDriver);
            string phase; data.TryGetValue("phase", out phase);
            if (!String.Equals(stateDriver, _driverId, StringComparison.OrdinalIgnoreCase) ||
                string.IsNullOrWhiteSpace(phase))
            {
                return null;
            }

            ManagedIdentityFastMigrationState state = new ManagedIdentityFastMigrationState { DriverId = stateDriver, Phase = phase };
            string temp;
            // Int32.TryParse writes 0 on a parse failure, so an unparseable number resets the
            // field to 0 rather than keeping its default.
            if (data.TryGetValue("currentIndex", out temp)) Int32.TryParse(temp, out state.CurrentIndex);
            if (data.TryGetValue("pass", out temp)) Int32.TryParse(temp, out state.Pass);
            if (data.TryGetValue("persistencePolls", out temp)) Int32.TryParse(temp, out state.PersistencePolls);
            if (data.TryGetValue("stablePolls", out temp)) Int32.TryParse(temp, out state.StablePolls);
            if (data.TryGetValue("plannedCount", out temp)) Int32.TryParse(temp, out state.PlannedCount);
            if (data.TryGetValue("completedCount", out temp)) Int32.TryParse(temp, out state.CompletedCount);
            if (data.TryGetValue("skippedCount", out temp)) Int32.TryParse(temp, out state.SkippedCount);
            // TryGetValue writes null into the field when a key is absent, so these timestamps can
            // be null.
            data.TryGetValue("currentStartedUtc", out state.CurrentStartedUtc);
            data.TryGetValue("startedUtc", out state.StartedUtc);
            data.TryGetValue("updatedUtc", out state.UpdatedUtc);

            int itemCount = 0;
            if (data.TryGetValue("itemCount", out temp)) Int32.TryParse(temp, out itemCount);
            // Bounding the count before looping keeps a corrupt or oversized file from producing
            // an unbounded item list.
            if (itemCount < 0 || itemCount > Platform.ManagedIdentityFastMigrationMaxItems) return null;
            for (int index = 0; index < itemCount; index++)
            {
                string prefix = "item." + index.ToString() + ".";
                string controllerId;
                data.TryGetValue(prefix + "controllerId", out controllerId);
                // One item without a controller id rejects the whole state instead of returning a
                // partial list.
                if (string.IsNullOrWhiteSpace(controllerId)) return null;
                ManagedIdentityMigrationItem item = new ManagedIdentityMigrationItem { ControllerId = controllerId };
                data.TryGetValue(prefix + "hostId", out item.HostId);
                data.TryGetValue(prefix + "role", out item.Role);
                data.TryGetValue(prefix + "reason", out item.Reason);
                if (data.TryGetValue(prefix + "attempts", out temp)) Int32.TryParse(temp, out item.Attempts);
                state.Items.Add(item);
            }
            return state;
        }
        catch (Exception ex)
        {
            LogDebug("[IDENTITY-MIGRATE][STATE_READ_ERROR] " + _driverId + " Error=[" + ex + "]");
            return null;
        }
    }

    /// <summary>
    /// The session field is assigned before any file I/O, so a failed write still keeps the
    /// in-memory progress that the reader returns on the next step.
    /// </summary>
    private void WriteManagedIdentityFastMigrationState(Platform.ManagedIdentityFastMigrationState state)
    {
        if (state == null) return;
        _managedIdentityMigrationSessionState = state;
        try
        {
            string dir = System.IO.Path.GetDirectoryName(ManagedIdentityFastMigrationStatePath);
            if (!string.IsNullOrWhiteSpace(dir)) System.IO.Directory.CreateDirectory(dir);
            // Every write stamps UpdatedUtc. StartedUtc is filled from that stamp only when it is
            // still blank.
            state.UpdatedUtc = DateTime.UtcNow.ToString("o");
            if (string.IsNullOrWhiteSpace(state.StartedUtc)) state.StartedUtc = state.UpdatedUtc;

            // sessionId is written here, but the historical reader does not read it back.
            List<string> lines = new List<string>
            {
                "driverId=" + NormalizeMigrationStateValue(state.DriverId),
                "sessionId=" + _managedRecoverySessionId,
                "phase=" + NormalizeMigrationStateValue(state.Phase),
                "currentIndex=" + state.CurrentIndex,
                "pass=" + state.Pass,
                "persistencePolls=" + state.PersistencePolls,
                "stablePolls=" + state.StablePolls,
                "plannedCount=" + state.PlannedCount,
                "completedCount=" + state.CompletedCount,
                "skippedCount=" + state.SkippedCount,
                "currentStartedUtc=" + NormalizeMigrationStateValue(state.CurrentStartedUtc),
                "startedUtc=" + NormalizeMigrationStateValue(state.StartedUtc),
                "updatedUtc=" + NormalizeMigrationStateValue(state.UpdatedUtc),
                "itemCount=" + state.Items.Count
            };
            for (int index = 0; index < state.Items.Count; index++)
            {
                ManagedIdentityMigrationItem item = state.Items[index];
                // Items are written with zero-based prefixes such as "item.0.controllerId", which
                // matches the keys the historical reader looks up.
                string prefix = "item." + index.ToString() + ".";
                lines.Add(prefix + "controllerId=" + NormalizeMigrationStateValue(item.ControllerId));
                lines.Add(prefix + "hostId=" + NormalizeMigrationStateValue(item.HostId));
                lines.Add(prefix + "role=" + NormalizeMigrationStateValue(item.Role));
                lines.Add(prefix + "reason=" + NormalizeMigrationStateValue(item.Reason));
                lines.Add(prefix + "attempts=" + item.Attempts);
            }
            // The whole file is rewritten on each call with CRLF line ends, so it always reflects
            // only the latest state.
            System.IO.File.WriteAllText(ManagedIdentityFastMigrationStatePath, string.Join("\r\n", lines.ToArray()) + "\r\n");
        }
        catch (Exception ex)
        {
            LogDebug("[IDENTITY-MIGRATE][STATE_WRITE_ERROR] " + _driverId + " Error=[" + ex + "]");
        }
    }

    /// <summary>
    /// A null state writes zeros and an empty phase rather than failing. The fixed mutation and
    /// reboot flags are written as literal false values.
    /// </summary>
    private void WriteManagedIdentityFastMigrationResult(string status, Platform.ManagedIdentityFastMigrationState state, string detail)
    {
        try
        {
            string dir = System.IO.Path.GetDirectoryName(ManagedIdentityFastMigrationResultPath);
            if (!string.IsNullOrWhiteSpace(dir)) System.IO.Directory.CreateDirectory(dir);
            int planned = state != null ? state.PlannedCount : 0;
            int completed = state != null ? state.CompletedCount : 0;
            int skipped = state != null ? state.SkippedCount : 0;
            int pass = state != null ? state.Pass : 0;
            int stablePolls = state != null ? state.StablePolls : 0;
            System.IO.File.WriteAllText(ManagedIdentityFastMigrationResultPath,
                "status=" + (status ?? string.Empty) + "\r\n" +
                "driverId=" + _driverId + "\r\n" +
                "sessionId=" + _managedRecoverySessionId + "\r\n" +
                "phase=" + (state != null ? state.Phase : string.Empty) + "\r\n" +
                "plannedCount=" + planned + "\r\n" +
                "completedCount=" + completed + "\r\n" +
                "skippedCount=" + skipped + "\r\n" +
                "pass=" + pass + "\r\n" +
                "stablePolls=" + stablePolls + "\r\n" +
                "manifestMutation=false\r\n" +
                "settingsMutation=false\r\n" +
                "automaticReboot=false\r\n" +
                "detail=" + NormalizeMigrationStateValue(detail) + "\r\n" +
                "updatedUtc=" + DateTime.UtcNow.ToString("o") + "\r\n");
        }
        catch (Exception ex)
        {
            LogDebug("[IDENTITY-MIGRATE][RESULT_WRITE_ERROR] " + _driverId + " Error=[" + ex + "]");
        }
    }

    /// <summary>
    /// Runs once per instance. The flag is set before the read, so a failing read is not retried on
    /// a later call.
    /// </summary>
    private void ObserveManagedRecoveryHistoryForStartup()
    {
        if (_managedRecoveryHistoryObserved) return;
        _managedRecoveryHistoryObserved = true;

        // Preserve prior state as audit history, but never resume it.
        try
        {
            // The earlier on-disk state is only logged. Nothing from it is copied into the session
            // field, so progress starts fresh.
            Platform.ManagedIdentityFastMigrationState previous = ReadHistoricalManagedIdentityFastMigrationState();
            if (previous != null)
            {
                LogDebug("[IDENTITY-MIGRATE][STARTUP_REAUDIT] " + _driverId +
                    " PreviousPhase=[" + previous.Phase + "], " +
                    "History=[retained-not-replayed], Next=[fresh-audit]");
            }
        }
        catch (Exception ex)
        {
            LogDebug("[IDENTITY-MIGRATE][STARTUP_REAUDIT_ERROR] " + _driverId + " Error=[" + ex + "]");
        }
    }

    /// <summary>
    /// Deletes the on-disk migration state if it exists. Any error is logged and swallowed.
    /// </summary>
    private void DeleteManagedIdentityFastMigrationStateBestEffort()
    {
        try
        {
            if (System.IO.File.Exists(ManagedIdentityFastMigrationStatePath))
                System.IO.File.Delete(ManagedIdentityFastMigrationStatePath);
        }
        catch (Exception ex)
        {
            LogDebug("[IDENTITY-MIGRATE][STATE_CLEANUP_ERROR] " + _driverId + " Error=[" + ex + "]");
        }
    }

    private void SupersedeLegacyManagedIdentityAutoRepairState()
    {
        // The old driver-directory single-pair auto-repair state is incompatible
        // with the global planner. It is cleared by evidence only and never
        // replayed after migration completes.
        try
        {
            // With no legacy file there is nothing to supersede and nothing is logged.
            if (!System.IO.File.Exists(ManagedIdentityAutoRepairStatePath)) return;
            Platform.ManagedIdentityAutoRepairState previous = ReadManagedIdentityAutoRepairState();
            // The legacy file is read only to name its phase in the log. An unreadable file is
            // logged as "unreadable" and still deleted.
            string previousPhase = previous == null ? "unreadable" : (previous.Phase ?? string.Empty);
            LogDebug("[IDENTITY-MIGRATE][LEGACY_STATE_SUPERSEDED] " + _driverId +
                " PreviousPhase=[" + previousPhase + "], Source=[fresh-global-migration-plan]");
            System.IO.File.Delete(ManagedIdentityAutoRepairStatePath);
        }
        catch (Exception ex)
        {
            LogDebug("[IDENTITY-MIGRATE][LEGACY_STATE_CLEANUP_ERROR] " + _driverId + " Error=[" + ex + "]");
        }
    }

    private string ManagedIdentityAutoRepairStatePath
    {
        get
        {
            return "/user/Data/VELLERA/ManagedIdentityAutoRepair." + _driverId + ".state.txt";
        }
    }

    private string ManagedIdentityAutoRepairResultPath
    {
        get
        {
            return "/user/Data/VELLERA/ManagedIdentityAutoRepair." + _driverId + ".result.txt";
        }
    }

    /// <summary>
    /// Returns null unless the driver id matches and the target controller id, linked controller id
    /// and phase are all non-blank. Exceptions also yield null.
    /// </summary>
    private ManagedIdentityAutoRepairState ReadManagedIdentityAutoRepairState()
    {
        try
        {
            Dictionary<string, string> data = ReadSimpleKeyValueFile(ManagedIdentityAutoRepairStatePath);
            if (data.Count == 0) return null;

            string stateDriver; data.TryGetValue("driverId", out stateDriver);
            string targetControllerId; data.TryGetValue("targetControllerId", out targetControllerId);
            string linkedControllerId; data.TryGetValue("linkedControllerId", out linkedControllerId);
            string phase; data.TryGetValue("phase", out phase);
            if (!String.Equals(stateDriver, _driverId, StringComparison.OrdinalIgnoreCase) ||
                string.IsNullOrWhiteSpace(targetControllerId) ||
                string.IsNullOrWhiteSpace(linkedControllerId) ||
                string.IsNullOrWhiteSpace(phase))
            {
                return null;
            }

            // The counters default to 0, and a failed TryParse also leaves them at 0.
            int linkedAttempts = 0, targetAttempts = 0, persistencePolls = 0, finalSettlePolls = 0;
            string rawInt;
            if (data.TryGetValue("linkedAttempts", out rawInt)) Int32.TryParse(rawInt, out linkedAttempts);
            if (data.TryGetValue("targetAttempts", out rawInt)) Int32.TryParse(rawInt, out targetAttempts);
            if (data.TryGetValue("persistencePolls", out rawInt)) Int32.TryParse(rawInt, out persistencePolls);
            if (data.TryGetValue("finalSettlePolls", out rawInt)) Int32.TryParse(rawInt, out finalSettlePolls);

            string targetHostId; data.TryGetValue("targetHostId", out targetHostId);
            string linkedHostId; data.TryGetValue("linkedHostId", out linkedHostId);
            string source; data.TryGetValue("source", out source);
            string startedUtc; data.TryGetValue("startedUtc", out startedUtc);
            string updatedUtc; data.TryGetValue("updatedUtc", out updatedUtc);

            // Absent optional strings are turned into empty strings here, so callers of this
            // reader see no null host ids, source or timestamps.
            return new ManagedIdentityAutoRepairState
            {
                DriverId = stateDriver,
                TargetControllerId = targetControllerId,
                LinkedControllerId = linkedControllerId,
                TargetHostId = targetHostId ?? string.Empty,
                LinkedHostId = linkedHostId ?? string.Empty,
                Phase = phase,
                LinkedAttempts = linkedAttempts,
                TargetAttempts = targetAttempts,
                PersistencePolls = persistencePolls,
                FinalSettlePolls = finalSettlePolls,
                Source = source ?? string.Empty,
                StartedUtc = startedUtc ?? string.Empty,
                UpdatedUtc = updatedUtc ?? string.Empty
            };
        }
        catch (Exception ex)
        {
            LogDebug("[IDENTITY-AUTO][STATE_READ_ERROR] " + _driverId + " Error=[" + ex + "]");
            return null;
        }
    }

    /// <summary>
    /// A null state is ignored. Otherwise the file is rewritten in full, with UpdatedUtc stamped on
    /// each write and StartedUtc set on the first.
    /// </summary>
    private void WriteManagedIdentityAutoRepairState(Platform.ManagedIdentityAutoRepairState state)
    {
        if (state == null) return;
        try
        {
            string dir = System.IO.Path.GetDirectoryName(ManagedIdentityAutoRepairStatePath);
            if (!string.IsNullOrWhiteSpace(dir)) System.IO.Directory.CreateDirectory(dir);
            state.UpdatedUtc = DateTime.UtcNow.ToString("o");
            if (string.IsNullOrWhiteSpace(state.StartedUtc)) state.StartedUtc = state.UpdatedUtc;

            System.IO.File.WriteAllText(ManagedIdentityAutoRepairStatePath,
                "driverId=" + state.DriverId + "\r\n" +
                "targetControllerId=" + state.TargetControllerId + "\r\n" +
                "linkedControllerId=" + state.LinkedControllerId + "\r\n" +
                "targetHostId=" + (state.TargetHostId ?? string.Empty) + "\r\n" +
                "linkedHostId=" + (state.LinkedHostId ?? string.Empty) + "\r\n" +
                "phase=" + state.Phase + "\r\n" +
                "linkedAttempts=" + state.LinkedAttempts + "\r\n" +
                "targetAttempts=" + state.TargetAttempts + "\r\n" +
                "persistencePolls=" + state.PersistencePolls + "\r\n" +
                "finalSettlePolls=" + state.FinalSettlePolls + "\r\n" +
                "source=" + (state.Source ?? string.Empty) + "\r\n" +
                "startedUtc=" + (state.StartedUtc ?? string.Empty) + "\r\n" +
                "updatedUtc=" + (state.UpdatedUtc ?? string.Empty) + "\r\n");
        }
        catch (Exception ex)
        {
            LogDebug("[IDENTITY-AUTO][STATE_WRITE_ERROR] " + _driverId + " Error=[" + ex + "]");
        }
    }

    /// <summary>
    /// Writes a single-outcome record for the legacy auto-repair flow. It tolerates a null state by
    /// writing empty ids and zero attempt counts.
    /// </summary>
    private void WriteManagedIdentityAutoRepairResult(string status, Platform.ManagedIdentityAutoRepairState state, string detail)
    {
        try
        {
            string dir = System.IO.Path.GetDirectoryName(ManagedIdentityAutoRepairResultPath);
            if (!string.IsNullOrWhiteSpace(dir)) System.IO.Directory.CreateDirectory(dir);
            System.IO.File.WriteAllText(ManagedIdentityAutoRepairResultPath,
                "status=" + (status ?? string.Empty) + "\r\n" +
                "driverId=" + _driverId + "\r\n" +
                "targetControllerId=" + (state != null ? state.TargetControllerId : string.Empty) + "\r\n" +
                "linkedControllerId=" + (state != null ? state.LinkedControllerId : string.Empty) + "\r\n" +
                "phase=" + (state != null ? state.Phase : string.Empty) + "\r\n" +
                "source=" + (state != null ? state.Source : string.Empty) + "\r\n" +
                "linkedAttempts=" + (state != null ? state.LinkedAttempts.ToString() : "0") + "\r\n" +
                "targetAttempts=" + (state != null ? state.TargetAttempts.ToString() : "0") + "\r\n" +
                "manifestMutation=false\r\n" +
                "settingsMutation=false\r\n" +
                "automaticReboot=false\r\n" +
                "detail=" + (detail ?? string.Empty) + "\r\n" +
                "updatedUtc=" + DateTime.UtcNow.ToString("o") + "\r\n");
        }
        catch (Exception ex)
        {
            LogDebug("[IDENTITY-AUTO][RESULT_WRITE_ERROR] " + _driverId + " Error=[" + ex + "]");
        }
    }

}
