/*
 * Makes several driver instances build one at a time, then publishes their ready state together in
 * one delayed batch. A driver calls WaitForStartupTurnAsync to join the current wave and wait for
 * its turn. It then reports through CompleteStartupTurn, MarkPreReady or MarkStartupFailed, and
 * each report re-checks whether the batch can be armed. Once nothing is active or pending and
 * every participant is pre-ready or failed, a timer runs RunFinalPublishAsync. That method
 * publishes in driver order, re-enables settings saving only for a fully successful wave, and
 * resets the wave. All state is static, guarded by one lock; _NoLock methods expect the caller to
 * hold it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace VELLERA
{
    public static partial class MultiInstanceStartupGate
    {
        /// <summary>
        /// The single lock for every static collection and flag below; each public member and timer
        /// callback takes it before reading or changing state.
        /// </summary>
        private static readonly object Sync = new object();

        /// <summary>
        /// Drivers waiting for their build turn, ordered by the numeric comparer so the smallest id
        /// is always first; for example "2" comes before "10", where plain ordinal order would put
        /// "10" first.
        /// </summary>
        private static readonly SortedSet<string> PendingBuilds = new SortedSet<string>(
            new DriverIdNumericComparer());

        /// <summary>
        /// The driver currently building; empty means no build is running and the head of
        /// PendingBuilds may start.
        /// </summary>
        private static string ActiveDriverId = string.Empty;

        // Drivers participating in the current wave only
        private static readonly HashSet<string> CurrentWaveParticipants =
            new HashSet<string>(StringComparer.Ordinal);

        // Drivers that completed their startup turn
        private static readonly HashSet<string> CompletedBuilds =
            new HashSet<string>(StringComparer.Ordinal);

        // Drivers that are ready but have not been published yet
        private static readonly Dictionary<string, GatewayTcp> PreReadyGateways =
            new Dictionary<string, GatewayTcp>(StringComparer.Ordinal);

        // Drivers already published in the final batch
        private static readonly HashSet<string> PublishedBuilds =
            new HashSet<string>(StringComparer.Ordinal);

        // Drivers that failed startup
        private static readonly Dictionary<string, string> FailedBuilds =
            new Dictionary<string, string>(StringComparer.Ordinal);

        /// <summary>
        /// True from the moment RunFinalPublishAsync takes its snapshot until its finally block;
        /// while set, new drivers cannot join and another run returns at once.
        /// </summary>
        private static bool _finalPublishRunning = false;
        /// <summary>
        /// Holds at most one pending timer, either the 3 s retry or the final publish; arming a new
        /// one always cancels the previous one first.
        /// </summary>
        private static Timer _finalPublishTimer = null;

        /// <summary>
        /// Time the first driver of the wave joined, set only while it is MinValue; the 90 s
        /// stuck-participant timeout is measured from here and never fires while it stays MinValue.
        /// </summary>
        private static DateTime _lifecycleLockUtc = DateTime.MinValue;
        private const  int     StartupCollectionDelayMs = 750;
        private const  int     FinalPublishDelayMs = 7000;
        private const  int     StuckParticipantTimeoutSeconds = 90;
        /// <summary>
        /// End of the quiet period after a publish finishes; IsLifecycleLocked stays true until
        /// then even though the wave is already reset.
        /// </summary>
        private static DateTime _postPublishQuietUntilUtc = DateTime.MinValue;
        private const  int     PostPublishQuietSeconds = 90;

        /// <summary>
        /// True while a driver is active, builds are pending, a publish is running or unpublished
        /// gateways remain, and also during the post-publish quiet window.
        /// </summary>
        public static bool IsLifecycleLocked
        {
            get
            {
                lock (Sync)
                {
                    return !(string.IsNullOrWhiteSpace(ActiveDriverId)
                            && PendingBuilds.Count <= 0
                            && !_finalPublishRunning
                            && PreReadyGateways.Count <= 0)
                        || DateTime.UtcNow < _postPublishQuietUntilUtc;
                }
            }
        }

        /// <summary>
        /// Reports only the post-publish quiet window, without the busy checks that
        /// IsLifecycleLocked adds.
        /// </summary>
        public static bool IsPostPublishQuietWindow
        {
            get
            {
                lock (Sync)
                {
                    return DateTime.UtcNow < _postPublishQuietUntilUtc;
                }
            }
        }

        /// <summary>
        /// Has two phases. The first joins the wave, polling every 250 ms while a final publish
        /// runs or this id is already queued or active. The second polls every 250 ms until no
        /// driver is active and this id heads the queue, then makes it the active driver. The
        /// caller must later call CompleteStartupTurn; otherwise ActiveDriverId stays set and every
        /// later driver waits indefinitely.
        /// </summary>
        public static async Task WaitForStartupTurnAsync(
        string                 driverId,
        CancellationToken      cancellationToken = default)
        {
            // A blank id would never match ActiveDriverId and could not be ordered meaningfully in
            // the queue.
            if (string.IsNullOrWhiteSpace(driverId))
                throw new ArgumentException("DriverId is required.", nameof(driverId));

            // Let other drivers register before the first driver claims the turn.
            await Task.Delay(StartupCollectionDelayMs, cancellationToken);

            // 1) Join current startup wave
            while (true)
            {
                cancellationToken.ThrowIfCancellationRequested();

                lock (Sync)
                {
                    bool alreadyQueued = PendingBuilds.Contains(driverId);
                    bool alreadyActive = string.Equals(ActiveDriverId, driverId, StringComparison.Ordinal);

                    // Joining is refused while a publish batch is running, so a late driver waits
                    // for the next wave instead of altering the snapshot being published.
                    if (!_finalPublishRunning && !alreadyQueued && !alreadyActive)
                    {
                        // Starting a new wave. Do not destroy an active wave here.
                        ResetCycleIfIdle_NoLock("WaitForStartupTurn");
                        // Settings saving stays disabled from the first join until a fully
                        // successful publish calls EnableSettingsSave.
                        Settings.DisableSettingsSave();
                        CurrentWaveParticipants.Add(driverId);
                        // Clears any leftover result for this id so that a driver rejoining is
                        // judged only on this wave.
                        FailedBuilds.Remove(driverId);
                        CompletedBuilds.Remove(driverId);
                        PublishedBuilds.Remove(driverId);
                        PreReadyGateways.Remove(driverId);

                        if (_lifecycleLockUtc == DateTime.MinValue)
                        {
                            _lifecycleLockUtc = DateTime.UtcNow;
                        }

                        // A new participant makes any armed publish out of date; the timer is
                        // re-armed later when the wave settles again.
                        CancelFinalPublishTimer_NoLock("NewWaveParticipant");

                        PendingBuilds.Add(driverId);

                        MyLogger.LogDebug("MultiGate",
                            "[MULTI][WAVE][JOIN] DriverId=[" + driverId
                            + "], Participants=[" + GetOrderedDriverList(CurrentWaveParticipants)
                            + "], Pending=[" + GetOrderedDriverList(PendingBuilds)
                            + "], Active=[" + ActiveDriverId + "]");

                        break;
                    }
                }

                // Reached only when joining was refused; the loop retries after the delay.
                await Task.Delay(250, cancellationToken);
            }

            // 2) Wait for this driver's build turn
            try
            {
                while (true)
                {
                    lock (Sync)
                    {
                        string nextDriverId = PendingBuilds.FirstOrDefault();

                        // Both conditions are needed: the head of the queue may not start while
                        // another driver still holds the turn. For example, with Pending
                        // {"2","10"} and Active "1", "2" waits until "1" completes.
                        bool shouldStart =
                            string.IsNullOrWhiteSpace(ActiveDriverId)
                            && string.Equals(
                                nextDriverId,
                                driverId,
                                StringComparison.Ordinal);

                        if (shouldStart)
                        {
                            PendingBuilds.Remove(driverId);
                            ActiveDriverId = driverId;

                            MyLogger.LogDebug("MultiGate",
                                "[MULTI][QUEUE][START] DriverId=[" + driverId
                                + "], Participants=[" + GetOrderedDriverList(CurrentWaveParticipants)
                                + "], RemainingPending=[" + GetOrderedDriverList(PendingBuilds) + "]");

                            break;
                        }
                    }

                    await Task.Delay(250, cancellationToken);
                }
            }
            catch (OperationCanceledException)
            {
                lock (Sync)
                {
                    // Removing the id from both sets lets the wave finish without it. The re-check
                    // may then arm the publish for the remaining drivers.
                    PendingBuilds.Remove(driverId);
                    CurrentWaveParticipants.Remove(driverId);
                    TryArmFinalPublish_NoLock("QueuedStartupCancelled");
                }

                throw;
            }
        }

        /// <summary>
        /// Records a failure even for a driver that never joined, because it is added to the
        /// participants. It does not clear ActiveDriverId or remove the id from PendingBuilds, so
        /// an active driver that fails still needs CompleteStartupTurn to release the turn.
        /// </summary>
        public static void MarkStartupFailed(string driverId, string reason)
        {
            if (string.IsNullOrWhiteSpace(driverId))
                return;

            lock (Sync)
            {
                CurrentWaveParticipants.Add(driverId);

                // A blank reason becomes "Unknown" so the failure log and the FAILED_WAVE details
                // always show something.
                string normalizedReason = string.IsNullOrWhiteSpace(reason)
                    ? "Unknown"
                    : reason;

                FailedBuilds[driverId] = normalizedReason;
                // Drops any gateway stored for this driver so a failed driver is not included in
                // the publish snapshot.
                PreReadyGateways.Remove(driverId);

                MyLogger.LogDebug("MultiGate",
                    "[MULTI][STARTUP][FAILED] DriverId=[" + driverId
                    + "], Reason=[" + normalizedReason
                    + "], Failed=[" + GetOrderedDriverList(FailedBuilds.Keys)
                    + "], Participants=[" + GetOrderedDriverList(CurrentWaveParticipants) + "]");

                TryArmFinalPublish_NoLock("MarkStartupFailed");
            }
        }

        /// <summary>
        /// Releases the turn only if this id is the active driver. A mismatched call logs a warning
        /// and leaves ActiveDriverId unchanged, but still re-checks whether the publish can be
        /// armed.
        /// </summary>
        public static void CompleteStartupTurn(string driverId)
        {
            if (string.IsNullOrWhiteSpace(driverId))
                return;

            lock (Sync)
            {
                if (string.Equals(ActiveDriverId, driverId, StringComparison.Ordinal))
                {
                    ActiveDriverId = string.Empty;
                    CompletedBuilds.Add(driverId);

                    MyLogger.LogDebug("MultiGate",
                        "[MULTI][QUEUE][DONE] DriverId=[" + driverId
                        + "], Completed=[" + GetOrderedDriverList(CompletedBuilds)
                        + "], Pending=[" + GetOrderedDriverList(PendingBuilds) + "]");
                }
                else
                {
                    MyLogger.LogDebug("MultiGate",
                        "[MULTI][QUEUE][DONE][WARNING] DriverId=[" + driverId
                        + "] completed, but active=[" + ActiveDriverId + "]");
                }

                TryArmFinalPublish_NoLock("CompleteStartupTurn");
            }
        }

        /// <summary>
        /// Stores the gateway to publish later; calling it again for the same id replaces the
        /// earlier gateway. A null gateway or blank id is ignored, so such a driver stays missing
        /// until it times out.
        /// </summary>
        public static void MarkPreReady(
            string      driverId,
            GatewayTcp  gateway)
        {
            if (string.IsNullOrWhiteSpace(driverId)
                || gateway == null)
            {
                return;
            }

            lock (Sync)
            {
                CurrentWaveParticipants.Add(driverId);
                // A driver that reports ready after an earlier failure counts as ready again
                // instead of failed.
                FailedBuilds.Remove(driverId);

                PreReadyGateways[driverId] = gateway;

                MyLogger.LogDebug("MultiGate",
                    "[MULTI][PREREADY] DriverId=[" + driverId
                    + "], Participants=[" + GetOrderedDriverList(CurrentWaveParticipants)
                    + "], PreReady=[" + GetOrderedDriverList(PreReadyGateways.Keys)
                    + "], Pending=[" + GetOrderedDriverList(PendingBuilds)
                    + "], Active=[" + ActiveDriverId + "]");

                TryArmFinalPublish_NoLock("MarkPreReady");
            }
        }

        /// <summary>
        /// Returns true while a build is active, pending or being published, telling the caller to
        /// postpone its refresh. Unlike IsLifecycleLocked, unpublished gateways and the quiet
        /// window do not count. Each deferral also re-checks whether the publish can be armed.
        /// </summary>
        public static bool ShouldDeferRefresh(
            string driverId,
            string reason)
        {
            lock (Sync)
            {
                bool startupStillRunning =
                    !string.IsNullOrWhiteSpace(ActiveDriverId)
                    || PendingBuilds.Count > 0
                    || _finalPublishRunning;

                if (!startupStillRunning)
                    return false;

                MyLogger.LogDebug("MultiGate",
                    "[MULTI][REFRESH][DEFER] DriverId=[" + driverId
                    + "], Reason=[" + reason
                    + "], Active=[" + ActiveDriverId
                    + "], Pending=[" + GetOrderedDriverList(PendingBuilds)
                    + "], FinalPublishRunning=[" + _finalPublishRunning.ToString() + "]");

                TryArmFinalPublish_NoLock("ShouldDeferRefresh");

                return true;
            }
        }

        /// <summary>
        /// Clears the previous wave's bookkeeping only when nothing is in flight, so a driver
        /// joining mid-wave never wipes an active wave. It also ends the post-publish quiet window,
        /// which ResetCompletedWave_NoLock leaves running.
        /// </summary>
        private static void ResetCycleIfIdle_NoLock(string reason)
        {
            bool idle =
                string.IsNullOrWhiteSpace(ActiveDriverId)
                && PendingBuilds.Count == 0
                && PreReadyGateways.Count == 0
                && !_finalPublishRunning;

            if (!idle)
                return;

            CancelFinalPublishTimer_NoLock("ResetCycle");

            CurrentWaveParticipants.Clear();
            CompletedBuilds.Clear();
            PublishedBuilds.Clear();
            FailedBuilds.Clear();
            _lifecycleLockUtc = DateTime.MinValue;
            _postPublishQuietUntilUtc = DateTime.MinValue;

            MyLogger.LogDebug("MultiGate",
                "[MULTI][CYCLE][RESET] Reason=[" + reason + "]");
        }

        /// <summary>
        /// Decides whether the final publish may be scheduled. It waits while a driver is active,
        /// builds are pending, there are no participants, or no gateway is ready yet. A wave where
        /// every participant failed is reset instead. Otherwise it schedules the publish, or a 3 s
        /// retry while participants are still missing.
        /// </summary>
        private static void TryArmFinalPublish_NoLock(string reason)
        {
            if (!string.IsNullOrWhiteSpace(ActiveDriverId))
            {
                MyLogger.LogDebug("MultiGate",
                    "[MULTI][PUBLISH][WAIT] Reason=[" + reason
                    + "], Active=[" + ActiveDriverId + "]");

                return;
            }

            if (PendingBuilds.Count > 0)
            {
                MyLogger.LogDebug("MultiGate",
                    "[MULTI][PUBLISH][WAIT] Reason=[" + reason
                    + "], Pending=[" + GetOrderedDriverList(PendingBuilds) + "]");

                return;
            }

            if (CurrentWaveParticipants.Count == 0)
            {
                MyLogger.LogDebug("MultiGate",
                    "[MULTI][PUBLISH][WAIT] Reason=[" + reason
                    + "], No wave participants.");

                return;
            }

            if (PreReadyGateways.Count == 0)
            {
                // Reached with no ready gateway: if every participant failed there will be nothing
                // to publish, so the wave is reset rather than left waiting.
                bool allParticipantsFailed =
                    CurrentWaveParticipants.All(id => FailedBuilds.ContainsKey(id));

                if (allParticipantsFailed)
                {
                    MyLogger.LogDebug("MultiGate",
                        "[MULTI][PUBLISH][NONE] All current-wave participants failed. Participants=["
                        + GetOrderedDriverList(CurrentWaveParticipants) + "]");

                    ResetCompletedWave_NoLock(
                        "AllParticipantsFailed");

                    return;
                }

                MyLogger.LogDebug("MultiGate",
                    "[MULTI][PUBLISH][WAIT] Reason=[" + reason
                    + "], No PreReady gateways.");

                return;
            }

            if (_finalPublishRunning)
            {
                MyLogger.LogDebug("MultiGate",
                    "[MULTI][PUBLISH][WAIT] Reason=[" + reason
                    + "], Final publish already running.");

                return;
            }

            List<string> failedWaveParticipants =
                CurrentWaveParticipants
                    .Where(id => FailedBuilds.ContainsKey(id))
                    .OrderBy(id => id,
                             new DriverIdNumericComparer())
                    .ToList();

            // Missing means neither ready nor failed. For example, participants {1,2,3}, ready
            // {1,3} and failed {} leaves missing [2].
            List<string> missingWaveParticipants =
                CurrentWaveParticipants
                    .Where(id =>
                        !PreReadyGateways.ContainsKey(id)
                        && !FailedBuilds.ContainsKey(id))
                    .OrderBy(id => id,
                             new DriverIdNumericComparer())
                    .ToList();

            if (failedWaveParticipants.Count > 0)
            {
                string failureDetails =
                    string.Join(";",
                        failedWaveParticipants.Select(id =>
                            id + ":" + FailedBuilds[id]));

                MyLogger.LogDebug("MultiGate",
                    "[MULTI][PUBLISH][FAILED_WAVE] Failed=[" + string.Join(",", failedWaveParticipants)
                    + "], Reasons=[" + failureDetails + "]");
            }

            bool missingParticipantTimedOut =
                _lifecycleLockUtc != DateTime.MinValue
                && (DateTime.UtcNow - _lifecycleLockUtc).TotalSeconds
                    >= StuckParticipantTimeoutSeconds;

            // Before the 90 s timeout a missing participant delays the batch. The 3 s one-shot
            // retry takes the lock and runs this check again, since no other call may arrive to
            // trigger it.
            if (missingWaveParticipants.Count > 0
                && !missingParticipantTimedOut)
            {
                MyLogger.LogDebug("MultiGate",
                    "[MULTI][PUBLISH][WAIT_WAVE] Missing=["
                    + string.Join(",", missingWaveParticipants)
                    + "], Participants=["
                    + GetOrderedDriverList(CurrentWaveParticipants)
                    + "], PreReady=["
                    + GetOrderedDriverList(PreReadyGateways.Keys)
                    + "], Failed=["
                    + string.Join(",", failedWaveParticipants)
                    + "]");

                CancelFinalPublishTimer_NoLock(
                    "WaveParticipantMissing");

                _finalPublishTimer = new Timer(
                    _ =>
                    {
                        lock (Sync)
                        {
                            TryArmFinalPublish_NoLock(
                                "WaveParticipantRetry");
                        }
                    },
                    null,
                    3000,
                    Timeout.Infinite);

                return;
            }

            // After the timeout, missing drivers are recorded as PreReadyTimeout failures. The
            // batch goes ahead with the ready gateways, and settings saving will stay disabled
            // because FailedBuilds is not empty.
            if (missingWaveParticipants.Count > 0
                && missingParticipantTimedOut)
            {
                foreach (string missingDriverId
                    in missingWaveParticipants)
                {
                    FailedBuilds[missingDriverId] =
                        "PreReadyTimeout";
                }

                MyLogger.LogDebug("MultiGate",
                    "[MULTI][PUBLISH][WAVE_TIMEOUT] Missing=["
                    + string.Join(",", missingWaveParticipants)
                    + "]. Publishing available PreReady participants.");
            }

            CancelFinalPublishTimer_NoLock("RearmFinalPublish");

            // The timer callback does not take the lock; RunFinalPublishAsync takes it itself and
            // re-checks the wave state first.
            _finalPublishTimer = new Timer(
                _ =>
                {
                    RunFinalPublishAsync();
                },
                null,
                FinalPublishDelayMs,
                Timeout.Infinite);

            MyLogger.LogDebug("MultiGate",
                "[MULTI][PUBLISH][ARMED] Reason=[" + reason
                + "], DelayMs=[" + FinalPublishDelayMs.ToString()
                + "], Participants=["
                + GetOrderedDriverList(CurrentWaveParticipants)
                + "], PreReady=["
                + GetOrderedDriverList(PreReadyGateways.Keys)
                + "]");
        }

        /// <summary>
        /// Runs from the publish timer. It re-checks the state under the lock, because drivers may
        /// have joined or started during the 7 s delay, and re-arms the publish instead of running
        /// if so. It then snapshots the gateways in driver order and publishes them outside the
        /// lock, so reports from drivers are not blocked meanwhile. The finally block always closes
        /// the wave, even after errors.
        /// </summary>
        private static async void RunFinalPublishAsync()
        {
            List<KeyValuePair<string, GatewayTcp>> gateways;

            lock (Sync)
            {
                if (_finalPublishRunning)
                    return;

                if (!string.IsNullOrWhiteSpace(ActiveDriverId)
                    || PendingBuilds.Count > 0)
                {
                    TryArmFinalPublish_NoLock(
                        "RunFinalPublishAsyncBusy");

                    return;
                }

                // The same missing test as when arming; a driver added after arming defers the run
                // again.
                List<string> missingParticipants =
                    CurrentWaveParticipants
                        .Where(id =>
                            !PreReadyGateways.ContainsKey(id)
                            && !FailedBuilds.ContainsKey(id))
                        .ToList();

                if (missingParticipants.Count > 0)
                {
                    TryArmFinalPublish_NoLock(
                        "RunFinalPublishMissingParticipant");

                    return;
                }

                _finalPublishRunning = true;

                // Only gateways of current participants are taken, sorted with the numeric
                // comparer, so drivers publish in the same order as they built.
                gateways =
                    PreReadyGateways
                        .Where(entry =>
                            CurrentWaveParticipants
                                .Contains(entry.Key))
                        .OrderBy(entry => entry.Key,
                                 new DriverIdNumericComparer())
                        .ToList();

                MyLogger.LogDebug("MultiGate",
                    "[MULTI][PUBLISH][START] Count=["
                    + gateways.Count.ToString()
                    + "], Order=["
                    + string.Join(",",
                        gateways.Select(entry => entry.Key))
                    + "]");
            }

            try
            {
                // Give the gateways a moment to settle before the first publish.
                await Task.Delay(1000);

                foreach (var entry in gateways)
                {
                    string driverId = entry.Key;
                    GatewayTcp gateway = entry.Value;

                    try
                    {
                        lock (Sync)
                        {
                            // The check and the later Add are done under separate locks while
                            // PublishReadyAfterMultiInstanceGate runs unlocked; a driver already
                            // in PublishedBuilds is skipped.
                            if (PublishedBuilds.Contains(driverId))
                            {
                                MyLogger.LogDebug("MultiGate",
                                    "[MULTI][PUBLISH][SKIP] DriverId=[" + driverId + "] already published.");

                                continue;
                            }
                        }

                        MyLogger.LogDebug("MultiGate",
                            "[MULTI][PUBLISH][ITEM][START] DriverId=[" + driverId + "]");

                        gateway.PublishReadyAfterMultiInstanceGate();

                        lock (Sync)
                        {
                            PublishedBuilds.Add(driverId);
                        }

                        MyLogger.LogDebug("MultiGate",
                            "[MULTI][PUBLISH][ITEM][DONE] DriverId=[" + driverId + "]");

                        await Task.Delay(2000);
                    }
                    catch (Exception ex)
                    {
                        lock (Sync)
                        {
                            FailedBuilds[driverId] = "FinalPublishFailed";
                        }

                        MyLogger.LogDebug("MultiGate",
                            "[MULTI][PUBLISH][ITEM][ERROR] DriverId=[" + driverId
                            + "], Error=[" + ex + "]");
                    }
                }

                MyLogger.LogDebug("MultiGate",
                    "[MULTI][PUBLISH][DONE] Final publish completed.");
                Platform.ScheduleRootConfigurationReconciliation("FinalPublishCompleted");

                bool allPublished;
                lock (Sync)
                {
                    // Saving is re-enabled only when every participant was published and no
                    // failure of any kind was recorded; a timeout, a startup failure or a publish
                    // error keeps it disabled.
                    allPublished = CurrentWaveParticipants.All(id => PublishedBuilds.Contains(id))
                        && FailedBuilds.Count == 0;
                }
                if (allPublished) Settings.EnableSettingsSave(true);
                else MyLogger.LogDebug("MultiGate", "[SAVE-GATE][CLOSED] Startup wave was incomplete; settings were not committed.");
            }
            catch (Exception ex)
            {
                MyLogger.LogDebug("MultiGate",
                    "[MULTI][PUBLISH][ERROR] " + ex);
            }
            finally
            {
                lock (Sync)
                {
                    // Runs whether or not publishing succeeded: the quiet window starts and the
                    // running flag clears before the wave is reset.
                    _postPublishQuietUntilUtc = DateTime.UtcNow.AddSeconds(PostPublishQuietSeconds);
                    _finalPublishRunning = false;

                    // Iterates a copy because the loop body only touches other collections, while
                    // ResetCompletedWave_NoLock clears the participant set right after.
                    foreach (string driverId
                        in CurrentWaveParticipants.ToList())
                    {
                        PreReadyGateways.Remove(driverId);
                        PendingBuilds.Remove(driverId);
                    }

                    ResetCompletedWave_NoLock(
                        "FinalPublishCompleted");
                }
            }
        }

        /// <summary>
        /// Builds the comma-separated id lists used in the logs: a null input gives an empty
        /// string, and blank ids and duplicates are dropped before sorting.
        /// </summary>
        private static string GetOrderedDriverList(IEnumerable<string> driverIds)
        {
            if (driverIds == null)
                return string.Empty;

            return string.Join(
                ",",
                driverIds
                    .Where(id => !string.IsNullOrWhiteSpace(id))
                    .Distinct(StringComparer.Ordinal)
                    .OrderBy(id => id,
                             new DriverIdNumericComparer()));
        }

        /// <summary>
        /// Ends a finished wave by cancelling the timer, clearing the wave's result sets and the
        /// active driver, and resetting the lock time. PendingBuilds, PreReadyGateways and the
        /// quiet window are left as they are.
        /// </summary>
        private static void ResetCompletedWave_NoLock(
            string reason)
        {
            CancelFinalPublishTimer_NoLock(reason);

            CurrentWaveParticipants.Clear();
            CompletedBuilds.Clear();
            PublishedBuilds.Clear();
            FailedBuilds.Clear();
            ActiveDriverId = string.Empty;

            _lifecycleLockUtc = DateTime.MinValue;

            MyLogger.LogDebug("MultiGate",
                "[MULTI][WAVE][RESET] Reason=[" + reason + "]");
        }

        /// <summary>
        /// Stops and disposes the timer, ignoring any exception from either step, then clears the
        /// field so the next arm starts fresh. It does nothing when no timer is set.
        /// </summary>
        private static void CancelFinalPublishTimer_NoLock(
            string reason)
        {
            if (_finalPublishTimer == null)
                return;

            try
            {
                _finalPublishTimer.Change(
                    Timeout.Infinite,
                    Timeout.Infinite);
            }
            catch
            {
            }

            try
            {
                _finalPublishTimer.Dispose();
            }
            catch
            {
            }

            _finalPublishTimer = null;

            MyLogger.LogDebug("MultiGate",
                "[MULTI][PUBLISH][TIMER_CANCEL] Reason=[" + reason + "]");
        }

        private sealed class DriverIdNumericComparer :
            IComparer<string>
        {
            /// <summary>
            /// Two ids are compared by value when both parse as long, so "9" sorts before "10".
            /// Otherwise ordinal string order is used, so "2" sorts before "a".
            /// </summary>
            public int Compare(string x, string y)
            {
                // Identical strings return 0 at once, without parsing.
                if (string.Equals(x, y, StringComparison.Ordinal))
                    return 0;

                long parsedX;
                long parsedY;

                bool xIsInteger = long.TryParse(x, out parsedX);
                bool yIsInteger = long.TryParse(y, out parsedY);

                if (xIsInteger && yIsInteger)
                    return parsedX.CompareTo(parsedY);

                return string.Compare(x, y, StringComparison.Ordinal);
            }
        }
    }
}
