/*
 * Health helpers for GatewayTcp. They choose the single device that carries the instance
 * heartbeat, re-register the webhook callback, and pull the next rediscovery tick forward, each of
 * the last two limited by WebhookRepairCooldown. They also finish an authentication recovery on
 * the first active heartbeat, and run checks that log whether loaded devices have attributes and
 * are initialized. The repair and retry helpers record their attempt time before acting, so a
 * failed attempt still starts the cooldown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace VELLERA
{
    public partial class GatewayTcp
    {
        private const int ImmediateRediscoveryRetryDelayMs = 1000;
        /// <summary>
        /// MinValue makes the first retry always pass the cooldown check.
        /// </summary>
        private DateTime _lastImmediateRediscoveryRetryUtc = DateTime.MinValue;

        internal string StartupGateDriverId => DriverID;

        // The instance's first device (ordinal) stands for the whole gateway instance in the heartbeat poll.
        private bool IsSharedHeartbeatTarget(string deviceId)
        {
            // The comparison is ordinal, so for keys "b7", "a2" and "A9" the target is "A9". A
            // missing manager or device map gives null, which matches no device id.
            string sharedTarget = _deviceManager?.devices?.Keys.Min(StringComparer.Ordinal);
            return !string.IsNullOrWhiteSpace(deviceId) && string.Equals(deviceId, sharedTarget, StringComparison.Ordinal);
        }

        private async Task RepairWebhookRuntimeBeforeRediscoveryAsync(string reason)
        {
            if (DateTime.UtcNow - _lastWebhookRepairAttemptUtc < WebhookRepairCooldown)
            {
                LogDebug($"[WEBHOOK][REPAIR][COOLDOWN] {DriverID} Reason=[{reason}], LastAttemptUtc=[{_lastWebhookRepairAttemptUtc:O}]");
                return;
            }

            // Stamped before the call, so a failed re-registration still blocks another attempt
            // for the whole cooldown.
            _lastWebhookRepairAttemptUtc = DateTime.UtcNow;

            try
            {
                LogDebug($"[WEBHOOK][REPAIR][START] {DriverID} Reason=[{reason}] Re-registering webhook callback.");
                await _deviceTransport.RegisterWebhookNowAsync().ConfigureAwait(false);
                LogDebug($"[WEBHOOK][REPAIR][DONE] {DriverID} Webhook callback re-registered.");
            }
            catch (Exception ex)
            {
                // Failures are logged and not rethrown.
                LogDebug($"[WEBHOOK][REPAIR][FAILED] {DriverID} Reason=[{reason}], Error=[{ex.Message}]");
            }
        }

        private void ScheduleImmediateRediscoveryRetry(string reason)
        {
            lock (_deviceLock)
            {
                // Checked under _deviceLock: once the monitor timer is gone or the object is
                // disposed, no retry is scheduled.
                if (_webhookMonitorTimer == null || disposed)
                    return;

                if (DateTime.UtcNow - _lastImmediateRediscoveryRetryUtc < WebhookRepairCooldown)
                {
                    LogDebug($"[DISCOVERY][RETRY][SKIP] {DriverID} Reason=[{reason}] Immediate retry already used; keeping the {MonitorInterval} ms interval.");
                    return;
                }

                _lastImmediateRediscoveryRetryUtc = DateTime.UtcNow;
                // The first tick comes after 1000 ms, then the normal MonitorInterval period
                // resumes. At most one such retry is made per cooldown window.
                _webhookMonitorTimer.Change(ImmediateRediscoveryRetryDelayMs, MonitorInterval);
                LogDebug($"[DISCOVERY][RETRY][SCHEDULED] {DriverID} Reason=[{reason}], DelayMs=[{ImmediateRediscoveryRetryDelayMs}]");
            }
        }

        // The first active heartbeat after a token recovery or a gateway outage ends the authentication fault and reads the devices' online states again.
        private async Task CompleteAuthenticationRecoveryAsync()
        {
            if (!_awaitingHeartbeatAfterAuthRecovery)
                return;

            // The flags are cleared before the awaits. If either call throws, the exception
            // reaches the caller and the flags stay cleared.
            _awaitingHeartbeatAfterAuthRecovery = false;
            _webhookAuthBlocked = false;
            _webhookLostStateLatched = false;
            LogDebug($"[AUTH][RECOVER][HEARTBEAT] {DriverID} Active heartbeat after the token change or an outage. Registering the callback again and reconciling device online states.");
            await _deviceTransport.RegisterWebhookNowAsync().ConfigureAwait(false);
            await _deviceTransport.ReconcileOnlineStatesFromServerAsync().ConfigureAwait(false);
        }

        private bool ValidateConfigurationMatchesReality()
        {
            List<IDevice> devices = _deviceManager?.devices?.Values.ToList() ?? new List<IDevice>();
            int withoutAttributes = devices.Count(d => d == null || d.Attributes == null || d.Attributes.Count == 0);
            // Valid only with at least one device and none lacking attributes. A null device
            // counts as lacking, and an empty list is invalid.
            bool valid = devices.Count > 0 && withoutAttributes == 0;

            LogDebug($"[VALIDATE][CONFIG] {DriverID} Devices=[{devices.Count}], WithoutAttributes=[{withoutAttributes}], Valid=[{valid}]");
            return valid;
        }

        private async Task ValidateInitializedAttributesAfterDevicePairAsync()
        {
            int initialized = 0;
            int pending = 0;

            // Iterates a copy of the values, so devices added or removed meanwhile don't break the
            // loop. A null device, or one without an initialized runtime record, counts as
            // pending.
            foreach (IDevice device in _deviceManager.devices.Values.ToList())
            {
                if (device != null
                    && _platform.RuntimeRegistry.TryGet(DriverID, device.Id, out RuntimeDeviceRecord record)
                    && record.AttributesInitialized)
                {
                    initialized++;
                }
                else
                {
                    pending++;
                    LogDebug($"[VALIDATE][ATTR][PENDING] {DriverID} Device=[{device?.Name}], Id=[{device?.Id}]");
                }

                // Yields after each device so a long list doesn't hold the thread. The results are
                // only logged.
                await Task.Yield();
            }

            LogDebug($"[VALIDATE][ATTR][SUMMARY] {DriverID} Initialized=[{initialized}], Pending=[{pending}]");
        }
    }
}
