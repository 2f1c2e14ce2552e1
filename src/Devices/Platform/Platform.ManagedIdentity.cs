/*
 * Recovers the identities and configuration schemas of managed child devices, checking them
 * against canonical metadata held in _managedDevices. A one-shot timer drives the scans: it first
 * fires after 10000 ms, and each pass must reschedule it, while
 * DeferManagedRecoveryWithoutEvidence stops it after 60 polls that find nothing to do. Rebinds
 * remove and re-add a published child under _managedDevicesLock, and an interlocked busy flag lets
 * only one run at a time. Schema rehydration rebinds each supported candidate once and then
 * verifies the result over later polls; support requests arrive and are answered as key-value
 * files, and an audit file records the recovery state.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using Crestron.DeviceDrivers.SDK.EntityModel;
using Definitions;

namespace VELLERA
{
    public partial class Platform
    {
        private const int ManagedIdentityFastMigrationMaxItems = 64;
        private const int ManagedIdentityFastMigrationPairGapMs = 2000;
        private const int ManagedIdentityFastMigrationStepPollMs = 500;
        /// <summary>
        /// Static, so it switches trace output for every instance; while it is false,
        /// LogManagedRecoveryTrace discards its message.
        /// </summary>
        private static bool EnableManagedRecoveryVerboseLogging = false;
        private readonly bool EnableManagedChildSupportRequests = true;

        private ManagedIdentityFastMigrationState _managedIdentityMigrationSessionState;
        private bool _managedRecoveryHistoryObserved;
        /// <summary>
        /// New for each instance, in the 32-digit form without hyphens; it is written to the result
        /// and audit files so each file can be tied to one run.
        /// </summary>
        private string _managedRecoverySessionId = Guid.NewGuid().ToString("N");
        private bool _managedConfigSchemaPersistenceVerifying;
        /// <summary>
        /// Keyed by controller id, ignoring case. A key's presence marks a child already rebound
        /// for rehydration, so that child is never submitted again; the stored value is always 1.
        /// </summary>
        private readonly Dictionary<string, int> _managedConfigSchemaRehydrationAttempts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Null until verification ends, then "verified" or "unverified"; once it is set,
        /// AdvanceManagedConfigSchemaRehydration submits no further rebinds.
        /// </summary>
        private string _managedConfigSchemaRehydrationFinalStatus;
        private int _managedConfigSchemaPersistencePolls;
        private string _managedConfigSchemaAuditSummary;
        private int _managedIdentityAutoRepairScanAttempt;
        private int _managedRecoveryUnavailablePolls;
        private string _lastManagedRecoveryAudit;
        private readonly object _managedIdentityAutoRepairLock = new object();
        /// <summary>
        /// Created with an infinite period, so it fires once per Change call; a pass that does not
        /// reschedule leaves it idle.
        /// </summary>
        private Timer _managedIdentityAutoRepairTimer;
        /// <summary>
        /// 0 when free and 1 while a rebind runs; it is changed only through Interlocked and
        /// Volatile.
        /// </summary>
        private int _managedRebindBusy;
        /// <summary>
        /// When each controller's last rebind was submitted; it is written and read under
        /// _managedDevicesLock.
        /// </summary>
        private readonly Dictionary<string, DateTime> _managedRebindSubmittedUtc = new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Migration progress as returned by ReadManagedIdentityFastMigrationState; the phases
        /// tested here are "complete" and "aborted", and CurrentIndex points into Items.
        /// </summary>
        private sealed class ManagedIdentityFastMigrationState
        {
            public string DriverId, Phase, StartedUtc, UpdatedUtc, CurrentStartedUtc;
            public int Pass, PlannedCount, CompletedCount, SkippedCount, StablePolls, PersistencePolls, CurrentIndex;
            public List<ManagedIdentityMigrationItem> Items = new List<ManagedIdentityMigrationItem>();
        }

        private sealed class ManagedIdentityMigrationItem
        {
            public string ControllerId, HostId, Role, Reason;
            public int Attempts;
        }

        private sealed class ManagedIdentityAutoRepairState
        {
            public string DriverId, Phase, Source, StartedUtc, UpdatedUtc, TargetControllerId, LinkedControllerId, TargetHostId, LinkedHostId;
            public int TargetAttempts, LinkedAttempts, PersistencePolls, FinalSettlePolls;
        }

        private sealed class ManagedIdentityAutoRepairPair
        {
            public string TargetControllerId, LinkedControllerId, TargetHostId, LinkedHostId;
            public bool IsReciprocal;
        }

        private sealed partial class ManagedConfigurationIdentityEventGuard
        {
            private readonly Platform _owner;
            private readonly string _controller;
            private readonly string _host;
            private readonly string _room;
            private int _released;
            private int _suppressedValueEvents;
            private int _suppressedListEvents;
            private int _stepReadLogged;
            private int _valuesReadLogged;
            private string _lastHeldReason;

            /// <summary>
            /// Only captures the owner and the three ids; every counter and the _released flag
            /// start at zero.
            /// </summary>
            public ManagedConfigurationIdentityEventGuard(Platform owner, string controllerId, string hostId, string roomId)
            {
                _owner = owner;
                _controller = controllerId;
                _host = hostId;
                _room = roomId;
            }
        }

        /// <summary>
        /// The driver id in the file name gives each driver instance its own audit file.
        /// </summary>
        private string ManagedRecoveryAuditPath
        {
            get { return "/user/Data/VELLERA/ManagedRecoveryAudit." + _driverId + ".txt"; }
        }

        /// <summary>
        /// TryProcessManagedChildRebindRequest reads and deletes this file and answers in the
        /// result file below.
        /// </summary>
        private string ManagedChildRebindRequestPath
        {
            get { return "/user/Data/VELLERA/ManagedChildRebind." + _driverId + ".request.txt"; }
        }

        private string ManagedChildRebindResultPath
        {
            get { return "/user/Data/VELLERA/ManagedChildRebind." + _driverId + ".result.txt"; }
        }

        /// <summary>
        /// Does nothing if the platform is disposed or the timer is already running. The poll
        /// counters are reset before the timer is created, so each start gets a fresh budget of 60
        /// idle polls.
        /// </summary>
        private void StartManagedIdentityAutoRepairTimer()
        {
            lock (_managedIdentityAutoRepairLock)
            {
                if (_pririVioDisposed || _managedIdentityAutoRepairTimer != null) return;
                ObserveManagedRecoveryHistoryForStartup();
                _managedIdentityAutoRepairScanAttempt = 0;
                _managedRecoveryUnavailablePolls = 0;
                // Due after 10000 ms with an infinite period: it fires once, and later firings
                // come only through RescheduleManagedIdentityAutoRepair.
                _managedIdentityAutoRepairTimer = new Timer(RunManagedIdentityAutoRepairCore, null, 10000, Timeout.Infinite);
            }
            LogDebug("[IDENTITY-AUTO][START] " + _driverId + " SessionId=[" + _managedRecoverySessionId + "], FirstDelayMs=[10000]");
        }

        /// <summary>
        /// A no-op once the timer is stopped or the platform is disposed, so a late caller cannot
        /// revive a stopped timer.
        /// </summary>
        private void RescheduleManagedIdentityAutoRepair(int delayMs)
        {
            lock (_managedIdentityAutoRepairLock)
            {
                if (_pririVioDisposed || _managedIdentityAutoRepairTimer == null) return;
                _managedIdentityAutoRepairTimer.Change(delayMs, Timeout.Infinite);
            }
        }

        private void StopManagedIdentityAutoRepairTimer()
        {
            lock (_managedIdentityAutoRepairLock)
            {
                if (_managedIdentityAutoRepairTimer == null) return;
                _managedIdentityAutoRepairTimer.Dispose();
                // Cleared so StartManagedIdentityAutoRepairTimer can create a new timer and
                // RescheduleManagedIdentityAutoRepair sees the timer as stopped.
                _managedIdentityAutoRepairTimer = null;
            }
            LogDebug("[IDENTITY-AUTO][STOP] " + _driverId + " Scans=[" + _managedIdentityAutoRepairScanAttempt + "], UnavailablePolls=[" + _managedRecoveryUnavailablePolls + "]");
        }

        /// <summary>
        /// Counts a pass that found no recovery work. Polls 1, 10, 20, 30, 40 and 50 are logged,
        /// and each poll below 60 is rescheduled 10000 ms later; the 60th poll stops the timer,
        /// after about ten minutes of idle polling. Only StartManagedIdentityAutoRepairTimer resets
        /// the counter.
        /// </summary>
        private void DeferManagedRecoveryWithoutEvidence(string reason)
        {
            _managedRecoveryUnavailablePolls++;
            if (_managedRecoveryUnavailablePolls >= 60)
            {
                LogDebug("[IDENTITY-AUTO][IDLE_STOP] " + _driverId + " Reason=[" + reason + "], Polls=[" + _managedRecoveryUnavailablePolls + "], Evidence=[none]");
                StopManagedIdentityAutoRepairTimer();
                return;
            }
            if (_managedRecoveryUnavailablePolls == 1 || _managedRecoveryUnavailablePolls % 10 == 0)
                LogDebug("[IDENTITY-AUTO][DEFER] " + _driverId + " Reason=[" + reason + "], Poll=[" + _managedRecoveryUnavailablePolls + "/60], NextDelayMs=[10000]");
            RescheduleManagedIdentityAutoRepair(10000);
        }

        private void LogManagedRecoveryTrace(string message)
        {
            if (EnableManagedRecoveryVerboseLogging) LogDebug(message);
        }

        /// <summary>
        /// Nulls count as empty, and both sides are trimmed and compared ignoring case, so " Abc "
        /// equals "ABC" and null equals "" or whitespace.
        /// </summary>
        private static bool ManifestMetadataEquals(string a, string b)
        {
            return string.Equals((a ?? string.Empty).Trim(), (b ?? string.Empty).Trim(), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// False when either side is null; the saved make, model and serial must all match the
        /// canonical manufacturer, model and serial.
        /// </summary>
        private static bool SavedMetadataMatchesCanonical(SavedChildIdentityAudit.Child saved, PlatformManagedDevice canonical)
        {
            return saved != null && canonical != null &&
                ManifestMetadataEquals(saved.Make, canonical.Manufacturer) &&
                ManifestMetadataEquals(saved.Model, canonical.Model) &&
                ManifestMetadataEquals(saved.SerialNumber, canonical.SerialNumber);
        }

        /// <summary>
        /// Also false when the controller id maps to a null entry, so a true result always gives
        /// non-null metadata.
        /// </summary>
        private bool TryGetCanonicalManagedMetadata(string controllerId, out PlatformManagedDevice metadata)
        {
            lock (_managedDevicesLock)
            {
                return _managedDevices.TryGetValue(controllerId, out metadata) && metadata != null;
            }
        }

        /// <summary>
        /// Stricter than TryGetCanonicalManagedMetadata: the controller id must also parse as a
        /// GUID, and the canonical serial number must equal it, ignoring case and surrounding
        /// spaces.
        /// </summary>
        private bool TryGetFastMigrationCanonicalMetadata(string controllerId, out PlatformManagedDevice metadata)
        {
            Guid id;
            return TryGetCanonicalManagedMetadata(controllerId, out metadata) &&
                Guid.TryParse(controllerId, out id) && ManifestMetadataEquals(metadata.SerialNumber, controllerId);
        }

        /// <summary>
        /// Describes a controller's role in the active migration for guard logs. No state, a
        /// complete or aborted phase, or no matching item all give TargetPair=[none]. Items are
        /// searched from the end, so the last match wins; with three items and a match at index 1
        /// the text reads Item=[2/3]. A CurrentIndex past the end gives an empty
        /// CurrentControllerId.
        /// </summary>
        private string ConfigurationGuardPairContext(string controllerId)
        {
            ManagedIdentityFastMigrationState state = ReadManagedIdentityFastMigrationState();
            if (state == null || string.Equals(state.Phase, "complete", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(state.Phase, "aborted", StringComparison.OrdinalIgnoreCase)) return "TargetPair=[none]";
            List<ManagedIdentityMigrationItem> items = state.Items;
            for (int index = items.Count - 1; index >= 0; index--)
            {
                ManagedIdentityMigrationItem item = items[index];
                if (item == null || !string.Equals(item.ControllerId, controllerId, StringComparison.OrdinalIgnoreCase)) continue;
                ManagedIdentityMigrationItem current = state.CurrentIndex < items.Count ? items[state.CurrentIndex] : null;
                return "TargetPair=[" + item.Role + "], MigrationPhase=[" + state.Phase + "], Item=[" + (index + 1) + "/" + items.Count +
                    "], CurrentControllerId=[" + (current != null ? current.ControllerId : string.Empty) + "]";
            }
            return "TargetPair=[none]";
        }

        private bool IsManagedDeviceRebindBusy()
        {
            return Volatile.Read(ref _managedRebindBusy) != 0;
        }

        // Rebind: the child is removed from and re-added to Home with its canonical metadata.
        private bool TryExecuteAutomaticManagedRebind(string controllerId, string reason)
        {
            // Only one rebind runs at a time: a caller that finds the flag set returns false at
            // once instead of waiting.
            if (Interlocked.CompareExchange(ref _managedRebindBusy, 1, 0) != 0) return false;
            try
            {
                PlatformManagedDevice canonical;
                ConfigurableDriverEntity child;
                lock (_managedDevicesLock)
                {
                    // Both the canonical metadata and a published child entity are needed, because
                    // the child is re-added from them.
                    if (!_managedDevices.TryGetValue(controllerId, out canonical) || !_publishedManagedDevices.TryGetValue(controllerId, out child))
                    {
                        LogDebug("[IDENTITY-REBIND][REJECTED] " + _driverId + " ControllerId=[" + controllerId + "], Reason=[" + reason + "], Cause=[not-published]");
                        return false;
                    }
                    LogDebug("[IDENTITY-REBIND][START] " + _driverId + " ControllerId=[" + controllerId + "], Reason=[" + reason + "], SerialNumber=[" + canonical.SerialNumber + "]");
                    // Stamped before the remove and add, so TryReadManagedRebindCompletion sees
                    // the submission even if the re-add throws.
                    _managedRebindSubmittedUtc[controllerId] = DateTime.UtcNow;
                    // Removal and re-add happen under one hold of the lock, so other code that
                    // takes _managedDevicesLock never sees the child between the two steps.
                    RemoveChildController(controllerId);
                    AddChildController(child, canonical);
                }
                LogDebug("[IDENTITY-REBIND][READDED] " + _driverId + " ControllerId=[" + controllerId + "], Model=[" + canonical.Model + "]");
                return true;
            }
            catch (Exception ex)
            {
                LogDebug("[IDENTITY-REBIND][ERROR] " + _driverId + " ControllerId=[" + controllerId + "], Error=[" + ex + "]");
                return false;
            }
            finally
            {
                // Runs on every exit, including rejection and exceptions, so the flag never stays
                // set.
                Volatile.Write(ref _managedRebindBusy, 0);
            }
        }

        /// <summary>
        /// A false return means no answer yet: nothing was submitted at or after sinceUtc, or the
        /// child is not healthy. True with completed false and status "child-removed" means the
        /// canonical entry is gone; true with completed true means the child is back and healthy.
        /// </summary>
        private bool TryReadManagedRebindCompletion(string controllerId, string sinceUtc, out bool completed, out string status)
        {
            completed = false;
            status = string.Empty;
            DateTime since, submitted;
            // An unparsable time falls back to DateTime.MinValue, so any recorded submission
            // counts; RoundtripKind keeps the kind of round-trip "o" strings.
            if (!DateTime.TryParse(sinceUtc, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out since)) since = DateTime.MinValue;
            lock (_managedDevicesLock)
            {
                if (!_managedRebindSubmittedUtc.TryGetValue(controllerId, out submitted) || submitted < since) return false;
                if (!_managedDevices.ContainsKey(controllerId))
                {
                    status = "child-removed";
                    return true;
                }
            }
            string health;
            if (!IsFastMigrationRuntimeCandidateHealthy(controllerId, out health)) return false;
            completed = true;
            status = "readded";
            return true;
        }

        /// <summary>
        /// Handles one support request read from a key-value file. A missing controllerId key gives
        /// "rejected-no-controller", an unhealthy child keeps "rejected-runtime-not-ready", and
        /// otherwise the rebind's outcome gives "readded" or "failed".
        /// </summary>
        private void TryProcessManagedChildRebindRequest()
        {
            Dictionary<string, string> request = ReadSimpleKeyValueFile(ManagedChildRebindRequestPath);
            if (request.Count == 0) return;
            string controllerId;
            request.TryGetValue("controllerId", out controllerId);
            string status = "rejected-runtime-not-ready";
            string health = string.Empty;
            try
            {
                // Deleted before acting so the same request is not handled again on the next poll;
                // if the delete throws, nothing is written and the file stays for a later attempt.
                File.Delete(ManagedChildRebindRequestPath);
                if (string.IsNullOrWhiteSpace(controllerId)) status = "rejected-no-controller";
                else if (IsFastMigrationRuntimeCandidateHealthy(controllerId, out health))
                    status = TryExecuteAutomaticManagedRebind(controllerId, "support-request") ? "readded" : "failed";
                // The result file is overwritten on each request, so it holds only the latest
                // answer.
                File.WriteAllText(ManagedChildRebindResultPath,
                    "status=" + status + "\r\n" +
                    "driverId=" + _driverId + "\r\n" +
                    "sessionId=" + _managedRecoverySessionId + "\r\n" +
                    "controllerId=" + NormalizeMigrationStateValue(controllerId) + "\r\n" +
                    "health=" + NormalizeMigrationStateValue(health) + "\r\n" +
                    "manifestMutation=false\r\n" +
                    "updatedUtc=" + DateTime.UtcNow.ToString("o") + "\r\n");
            }
            catch (Exception ex)
            {
                LogDebug("[IDENTITY-REBIND][REQUEST_ERROR] " + _driverId + " Error=[" + ex + "]");
                return;
            }
            LogDebug("[IDENTITY-REBIND][SUPPORT_REQUEST] " + _driverId + " ControllerId=[" + controllerId + "], Status=[" + status + "]");
        }

        /// <summary>
        /// Checks run in order: identity first, then whether ConfigurationNeeded is 1 or 3, then
        /// user attributes, then runtime support. Example: valid evidence, matching metadata,
        /// ConfigurationNeeded 3, no user attributes and a runtime record with a ConfigController
        /// give MissingSchemaSupported.
        /// </summary>
        private ManagedSchemaClassification ClassifyManagedConfigurationSchema(SavedChildIdentityAudit.Child saved)
        {
            PlatformManagedDevice canonical;
            if (saved == null || !saved.ConfigurationEvidenceValid || !TryGetCanonicalManagedMetadata(saved.ControllerId, out canonical) ||
                !SavedMetadataMatchesCanonical(saved, canonical)) return ManagedSchemaClassification.IdentityUnverified;
            if (saved.ConfigurationNeeded != 1 && saved.ConfigurationNeeded != 3) return ManagedSchemaClassification.Healthy;
            if (saved.UserAttributeCount > 0) return ManagedSchemaClassification.SchemaCompleteReviewPending;
            RuntimeDeviceRecord record;
            return _runtimeRegistry.TryGet(_driverId, saved.ControllerId, out record) && record != null && record.ConfigController != null
                ? ManagedSchemaClassification.MissingSchemaSupported : ManagedSchemaClassification.MissingSchemaUnsupported;
        }

        /// <summary>
        /// Logs the count for each classification, ordered by the enum's value, as text such as
        /// Healthy=[4]; the log is written only when this text differs from the last one, so
        /// unchanged polls stay quiet.
        /// </summary>
        private void AuditManagedConfigurationSchemas(Dictionary<string, SavedChildIdentityAudit.Child> persisted)
        {
            string summary = string.Join(", ", persisted.Values.GroupBy(ClassifyManagedConfigurationSchema)
                .OrderBy(group => group.Key).Select(group => group.Key + "=[" + group.Count() + "]"));
            if (summary == _managedConfigSchemaAuditSummary) return;
            _managedConfigSchemaAuditSummary = summary;
            LogDebug("[CFG-SCHEMA][AUDIT] " + _driverId + " Children=[" + persisted.Count + "], " + summary);
        }

        private List<string> GetManagedConfigSchemaRehydrationCandidates(Dictionary<string, SavedChildIdentityAudit.Child> persisted)
        {
            return persisted.Values.Where(saved => ClassifyManagedConfigurationSchema(saved) == ManagedSchemaClassification.MissingSchemaSupported)
                .Select(saved => saved.ControllerId).ToList();
        }

        /// <summary>
        /// Returns the next delay, which is always 10000 ms. While verifying, each call counts a
        /// poll and ends with "verified" once no attempted child is still a supported candidate, or
        /// with "unverified" after 30 polls; a null map gives Remaining=[-1] and so can only end at
        /// 30. Otherwise it submits every new candidate once. Example: two children are submitted,
        /// both still lack a schema on poll 1, none do by poll 3, and verification ends as verified
        /// at poll 3.
        /// </summary>
        private int AdvanceManagedConfigSchemaRehydration(Dictionary<string, SavedChildIdentityAudit.Child> persisted, out bool workActive)
        {
            workActive = false;
            if (_managedConfigSchemaPersistenceVerifying)
            {
                _managedConfigSchemaPersistencePolls++;
                int remaining = persisted == null ? -1 : GetManagedConfigSchemaRehydrationCandidates(persisted)
                    .Count(id => _managedConfigSchemaRehydrationAttempts.ContainsKey(id));
                if (remaining == 0 || _managedConfigSchemaPersistencePolls >= 30)
                {
                    _managedConfigSchemaPersistenceVerifying = false;
                    _managedConfigSchemaRehydrationFinalStatus = remaining == 0 ? "verified" : "unverified";
                    LogDebug("[CFG-REHYDRATE][FINAL] " + _driverId + " Status=[" + _managedConfigSchemaRehydrationFinalStatus + "], " +
                        "Attempted=[" + _managedConfigSchemaRehydrationAttempts.Count + "], Remaining=[" + remaining + "], Polls=[" + _managedConfigSchemaPersistencePolls + "]");
                    return 10000;
                }
                workActive = true;
                return 10000;
            }
            // Nothing is submitted without saved data, after a final status is set, or while any
            // rebind runs.
            if (persisted == null || !string.IsNullOrEmpty(_managedConfigSchemaRehydrationFinalStatus) || IsManagedDeviceRebindBusy()) return 10000;
            List<string> candidates = GetManagedConfigSchemaRehydrationCandidates(persisted)
                .Where(id => !_managedConfigSchemaRehydrationAttempts.ContainsKey(id)).ToList();
            if (candidates.Count == 0) return 10000;
            foreach (string controllerId in candidates)
            {
                // Marked before the rebind and kept whatever the rebind returns, so a failed
                // rebind is not retried.
                _managedConfigSchemaRehydrationAttempts[controllerId] = 1;
                TryExecuteAutomaticManagedRebind(controllerId, "config-schema-rehydrate");
            }
            _managedConfigSchemaPersistenceVerifying = true;
            _managedConfigSchemaPersistencePolls = 0;
            LogDebug("[CFG-REHYDRATE][SUBMITTED] " + _driverId + " Candidates=[" + candidates.Count + "], Next=[persistence-verification]");
            workActive = true;
            return 10000;
        }

        /// <summary>
        /// True when a completed migration with at least one completed item still matches canonical
        /// metadata, or when rehydration made at least one attempt and was verified.
        /// </summary>
        private bool HasVerifiedLegacyRecoveryWork(Dictionary<string, SavedChildIdentityAudit.Child> persisted)
        {
            ManagedIdentityFastMigrationState state = ReadManagedIdentityFastMigrationState();
            int residual;
            bool migrated = state != null && state.CompletedCount > 0 &&
                string.Equals(state.Phase, "complete", StringComparison.OrdinalIgnoreCase) &&
                AreFastMigrationItemsCanonical(state, persisted, out residual);
            bool rehydrated = _managedConfigSchemaRehydrationAttempts.Count > 0 &&
                string.Equals(_managedConfigSchemaRehydrationFinalStatus, "verified", StringComparison.OrdinalIgnoreCase);
            return migrated || rehydrated;
        }

        /// <summary>
        /// Writes a status file for support. Only children whose canonical metadata disagrees count
        /// as non-canonical; children without canonical metadata are not counted. A null map is
        /// recorded as persistedCount=-1.
        /// </summary>
        private void RecordManagedRecoveryAudit(Dictionary<string, SavedChildIdentityAudit.Child> persisted, int schemaCandidates, string migrationPhase, string status)
        {
            int nonCanonical = 0;
            if (persisted != null)
            {
                foreach (SavedChildIdentityAudit.Child saved in persisted.Values)
                {
                    PlatformManagedDevice canonical;
                    if (saved != null && TryGetCanonicalManagedMetadata(saved.ControllerId, out canonical) && !SavedMetadataMatchesCanonical(saved, canonical)) nonCanonical++;
                }
            }
            // Nothing is written until there is something to report; after the first write, any
            // change is recorded, including a return to zero counts.
            if (_lastManagedRecoveryAudit == null && nonCanonical == 0 && schemaCandidates <= 0 && migrationPhase == "none") return;
            string body =
                "status=" + status + "\r\n" +
                "driverId=" + _driverId + "\r\n" +
                "sessionId=" + _managedRecoverySessionId + "\r\n" +
                "migrationPhase=" + migrationPhase + "\r\n" +
                "persistedCount=" + (persisted != null ? persisted.Count : -1) + "\r\n" +
                "nonCanonicalCount=" + nonCanonical + "\r\n" +
                "schemaCandidates=" + schemaCandidates + "\r\n" +
                "schemaStatus=" + (_managedConfigSchemaRehydrationFinalStatus ?? string.Empty) + "\r\n" +
                "manifestMutation=false\r\n" +
                "settingsMutation=false\r\n" +
                "automaticReboot=false\r\n";
            // Compared without the timestamp, so an unchanged state does not rewrite the file just
            // to refresh updatedUtc. The cache is set before the write, so a failed write is not
            // retried until the body changes.
            if (body == _lastManagedRecoveryAudit) return;
            _lastManagedRecoveryAudit = body;
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(ManagedRecoveryAuditPath));
                File.WriteAllText(ManagedRecoveryAuditPath, body + "updatedUtc=" + DateTime.UtcNow.ToString("o") + "\r\n");
            }
            catch (Exception ex)
            {
                LogDebug("[RECOVERY-AUDIT][WRITE_ERROR] " + _driverId + " Error=[" + ex + "]");
                return;
            }
            LogDebug("[RECOVERY-AUDIT][RECORDED] " + _driverId + " Status=[" + status + "], MigrationPhase=[" + migrationPhase + "], " +
                "NonCanonical=[" + nonCanonical + "], SchemaCandidates=[" + schemaCandidates + "]");
        }
    }
}
