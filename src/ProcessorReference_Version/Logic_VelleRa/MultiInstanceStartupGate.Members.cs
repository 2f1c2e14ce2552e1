/*
 * Coordinates the startup of several driver instances under the Sync lock. Initialize counts an
 * instance in, MarkFinalizeComplete counts a finished startup, and TryPublishNextAsync consumes
 * one finished startup, queues its gateway and polls until the wave has handled it. Uninitialize
 * counts an instance out and clears finalized startups once no instances remain.
 */
using System;
using System.Threading.Tasks;

namespace VELLERA
{
    public static partial class MultiInstanceStartupGate
    {
        // Gateways between Initialize() and Uninitialize(), and finalized gateways not yet handed to the publish wave.
        private static int _initializedClaims = 0;
        private static int _finalizedClaims = 0;

        /// <summary>
        /// True while at least one finalized startup has not yet been consumed by
        /// TryPublishNextAsync.
        /// </summary>
        public static bool IsReadyForPublish
        {
            get
            {
                lock (Sync)
                {
                    return _finalizedClaims > 0;
                }
            }
        }

        /// <summary>
        /// Disables settings saving, and stamps the lifecycle lock time only when it is still
        /// unset; step and driverInstanceCount are used only in the log.
        /// </summary>
        public static void Initialize(int step, int driverInstanceCount, string reason)
        {
            lock (Sync)
            {
                ResetCycleIfIdle_NoLock("Initialize");
                Settings.DisableSettingsSave();

                if (_lifecycleLockUtc == DateTime.MinValue)
                {
                    _lifecycleLockUtc = DateTime.UtcNow;
                }

                _initializedClaims++;

                MyLogger.LogDebug("MultiGate",
                    "[MULTI][INIT] Step=[" + step.ToString()
                    + "], Claims=[" + _initializedClaims.ToString() + "/" + driverInstanceCount.ToString()
                    + "], Reason=[" + reason + "]");
            }
        }

        /// <summary>
        /// Not capped by driverInstanceCount, which only appears in the log.
        /// </summary>
        public static void MarkFinalizeComplete(int driverInstanceCount, string reason)
        {
            lock (Sync)
            {
                _finalizedClaims++;

                MyLogger.LogDebug("MultiGate",
                    "[MULTI][FINALIZE] Finalized=[" + _finalizedClaims.ToString() + "/" + driverInstanceCount.ToString()
                    + "], Reason=[" + reason + "]");
            }
        }

        // Hands the publishing gateway to the final publish wave (MarkPreReady) and waits until the wave has published or dropped it.
        public static async Task TryPublishNextAsync(Action publish)
        {
            // Only the delegate's target is used, and it must be a GatewayTcp; any other target,
            // or a static method, returns without consuming a claim. The delegate itself is never
            // invoked here.
            GatewayTcp gateway = publish?.Target as GatewayTcp;

            if (gateway == null)
                return;

            string driverId = gateway.StartupGateDriverId;

            lock (Sync)
            {
                if (_finalizedClaims <= 0)
                {
                    MyLogger.LogDebug("MultiGate",
                        "[MULTI][PUBLISH][REFUSED] DriverId=[" + driverId + "] No finalized startup to publish.");
                    return;
                }

                // Taken before waiting, so concurrent callers each consume a distinct claim.
                _finalizedClaims--;
            }

            while (true)
            {
                lock (Sync)
                {
                    if (!_finalPublishRunning)
                    {
                        // Clears any earlier published mark so the wait below only counts a result
                        // from this hand-off.
                        PublishedBuilds.Remove(driverId);
                        MarkPreReady(driverId, gateway);
                        break;
                    }
                }

                // Waits outside the lock so the running publish can take it.
                await Task.Delay(250);
            }

            // Ends when the driver is published, recorded as failed, or no longer pre-ready,
            // checking every 100 ms.
            while (true)
            {
                await Task.Delay(100);

                lock (Sync)
                {
                    bool published = PublishedBuilds.Contains(driverId);

                    if (published
                        || FailedBuilds.ContainsKey(driverId)
                        || !PreReadyGateways.ContainsKey(driverId))
                    {
                        MyLogger.LogDebug("MultiGate",
                            "[MULTI][PUBLISH][NEXT][DONE] DriverId=[" + driverId
                            + "], Published=[" + published.ToString() + "]");
                        return;
                    }
                }
            }
        }

        /// <summary>
        /// The count never goes below zero; when the last instance leaves, unconsumed finalized
        /// startups are dropped so a new cycle starts from zero.
        /// </summary>
        public static void Uninitialize()
        {
            lock (Sync)
            {
                if (_initializedClaims > 0)
                    _initializedClaims--;

                if (_initializedClaims == 0)
                    _finalizedClaims = 0;

                MyLogger.LogDebug("MultiGate",
                    "[MULTI][UNINIT] Claims=[" + _initializedClaims.ToString() + "]");
            }
        }
    }
}
