using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Crestron.SimplSharp;
using Crestron.SimplSharp.CrestronIO;
using Newtonsoft.Json;

namespace PririVio.Licensing
{
    /// <summary>
    /// One instance manages one package code. Every method that reads or changes _state takes _sync
    /// first, and the methods whose names end in Locked expect the caller to already hold it. The
    /// instance owns a timer and must be disposed so that the final counter values are persisted
    /// and the timer stops.
    /// </summary>
    public sealed class PririVioLicenseClient : IDisposable
    {
        /// <summary>
        /// Validation and time queries go to this host first. The secondary host is tried for
        /// validation only when name resolution fails, and for time queries whenever the primary
        /// yields no usable Date header.
        /// </summary>
        public const string PrimaryServerBaseUrl = "https://license-service.example";
        public const string SecondaryServerBaseUrl = "https://www.license-service.example";
        public const string EndpointPath = "/api/license/processor-validate";
        public const string AccountUrl = "https://license-service.example/account";
        /// <summary>
        /// Part of the canonical fingerprint string and of the request. A response must echo the
        /// same number, or ValidateSuccessfulResponseLocked rejects it.
        /// </summary>
        public const int FingerprintVersion = 1;

        /// <summary>
        /// Records are always written with this schema. Versions 1 and 2 are still accepted on
        /// load, then migrated to the counter-based layout by MigrateLoadedStateLocked.
        /// </summary>
        private const int SchemaVersion = 3;
        private const int LegacySchemaVersion1 = 1;
        private const int LegacySchemaVersion2 = 2;
        /// <summary>
        /// Holds the current receipt, its .bak copy and older per-MAC receipts. The directory is
        /// created on the first save.
        /// </summary>
        private const string StorageDirectory = "/user/ThirdPartyDrivers/Storage/PririVioLicensing";
        /// <summary>
        /// Appended to the material hashed by BuildGuard, so the stored guard depends on this
        /// constant as well as on the record fields.
        /// </summary>
        private const string GuardSalt = "PRIRIVIO_LICENSE_STORE_V1";
        /// <summary>
        /// Prefix of the material that TransformV3 and TransformLegacy hash into the keystream.
        /// Changing it makes every stored key and token unreadable, and those records then fail
        /// their hash checks on load.
        /// </summary>
        private const string CipherSalt = "PRIRIVIO_LICENSE_CIPHER_V1";

        private static readonly TimeSpan CommissioningTrialPeriod = TimeSpan.FromHours(24);
        private static readonly TimeSpan NormalValidationPeriod = TimeSpan.FromHours(12);
        /// <summary>
        /// Used both after a network or server failure in validation and after a failed
        /// trusted-time query. Either one is retried 30 minutes later.
        /// </summary>
        private static readonly TimeSpan TemporaryFailureRetry = TimeSpan.FromMinutes(30);
        private static readonly TimeSpan RejectedRetry = TimeSpan.FromHours(6);
        /// <summary>
        /// Timer period for MonitorCallback. Counters advance on that tick and on every public
        /// call, so the trial and lease are charged even when nothing calls in.
        /// </summary>
        private static readonly TimeSpan MonitorPeriod = TimeSpan.FromMinutes(5);
        /// <summary>
        /// Paid-activation counters are written to storage at most this often from the timer. A
        /// reboot can therefore lose up to an hour of charged lease and grace time since the last
        /// save, unless a later trusted-time sync charges it.
        /// </summary>
        private static readonly TimeSpan PaidCounterPersistPeriod = TimeSpan.FromHours(1);
        private static readonly TimeSpan TrustedTimeSyncPeriod = TimeSpan.FromHours(6);
        /// <summary>
        /// Trial length as a millisecond budget for TrialElapsedMs: 24 × 3,600,000 = 86,400,000.
        /// </summary>
        private static readonly long CommissioningTrialMilliseconds = (long)CommissioningTrialPeriod.TotalMilliseconds;

        private readonly string _packageCode;
        private readonly string _packageName;
        private readonly string _driverVersion;
        private readonly object _sync = new object();
        /// <summary>
        /// Static, so all instances share the cached processor model read through the console
        /// command.
        /// </summary>
        private static readonly object ProcessorDiagnosticsSync = new object();
        private static string _cachedProcessorModel = string.Empty;
        /// <summary>
        /// Identity sent to the service and used to key the stored secrets. It is set by
        /// CaptureFingerprint and may be replaced by the stored identity while a receipt loads.
        /// </summary>
        private FingerprintInfo _fingerprint;
        private RuntimeState _state;
        private Timer _timer;
        /// <summary>
        /// Countdown to the next automatic validation. long.MaxValue means none is scheduled;
        /// AdvanceCountersLocked never decrements that value, and 0 means validation is due at the
        /// next timer tick or Start.
        /// </summary>
        private long _validationRemainingMs;
        /// <summary>
        /// Countdown until the timer next persists the lease and grace counters of a usable paid
        /// activation.
        /// </summary>
        private long _paidPersistRemainingMs;
        /// <summary>
        /// Countdown to the next server Date-header query. It starts at 0, so the first Start or
        /// timer tick queues one.
        /// </summary>
        private long _trustedTimeRemainingMs;
        private bool _started;
        private bool _disposed;
        /// <summary>
        /// Set under _sync when ValidateNow begins and cleared in its finally block. It ensures
        /// that only one HTTP validation runs at a time across callers, the timer and the thread
        /// pool.
        /// </summary>
        private bool _validationInProgress;
        /// <summary>
        /// Incremented whenever the key is changed, cleared or the client is disposed. ValidateNow
        /// captures it before the request and drops the server result if the value has moved, so a
        /// stale reply never overwrites newer local data.
        /// </summary>
        private long _credentialRevision;
        /// <summary>
        /// Set before a time-sync work item is queued and cleared when that item finishes, so at
        /// most one is outstanding.
        /// </summary>
        private bool _trustedTimeSyncInProgress;

        /// <summary>
        /// Receives a full Snapshot. Each handler is invoked separately and its exceptions are
        /// swallowed, so one failing listener does not stop the others.
        /// </summary>
        public event Action<Snapshot> StateChanged;

        /// <summary>
        /// Does no I/O. Fingerprint capture, storage loading and the timer are deferred until the
        /// first call that needs them, through EnsureStartedLocked.
        /// </summary>
        public PririVioLicenseClient(string packageCode, string packageName, string driverVersion)
        {
            // NormalizePackageCode returns empty for anything invalid; for example " ab-c1 "
            // becomes "AB-C1", while "a b" or a 33-character code becomes empty and causes the
            // throw below.
            _packageCode = NormalizePackageCode(packageCode);
            if (_packageCode.Length == 0)
                throw new ArgumentException("A package code is required.", "packageCode");

            _packageName = string.IsNullOrWhiteSpace(packageName) ? _packageCode : packageName.Trim();
            _driverVersion = string.IsNullOrWhiteSpace(driverVersion) ? "unknown" : driverVersion.Trim();
            _state = NewState();
            // No validation is scheduled before startup. EnsureStartedLocked sets the real value
            // once it knows whether a key is stored.
            _validationRemainingMs = long.MaxValue;
            _paidPersistRemainingMs = (long)PaidCounterPersistPeriod.TotalMilliseconds;
            _trustedTimeRemainingMs = 0L;
        }

        public string PackageCode
        {
            get { return _packageCode; }
        }

        public string PackageName
        {
            get { return _packageName; }
        }

        public string DriverVersion
        {
            get { return _driverVersion; }
        }

        public string EndpointUrl
        {
            get { return PrimaryServerBaseUrl + EndpointPath; }
        }

        /// <summary>
        /// Every read may trigger first-time startup, which includes file I/O and can throw if no
        /// MAC address is found. It also charges elapsed time, so the result reflects the counters
        /// at this moment.
        /// </summary>
        public bool CanRun
        {
            get
            {
                lock (_sync)
                {
                    EnsureStartedLocked();
                    EvaluateLocked();
                    return _state.RuntimeLicensed;
                }
            }
        }

        public bool ShouldBlockCommands
        {
            get { return !CanRun; }
        }

        /// <summary>
        /// Optional explicit start. It also queues validation when a stored key is due, and queues
        /// a trusted-time sync, which a bare CanRun read does not do.
        /// </summary>
        public void Start()
        {
            bool queueValidation;
            bool queueTrustedTimeSync;
            lock (_sync)
            {
                ThrowIfDisposed();
                EnsureStartedLocked();
                AdvanceCountersLocked();
                // Revoked licenses are never revalidated automatically, and an in-progress
                // validation suppresses another one.
                queueValidation = HasKeyLocked() && !_state.Revoked && _validationRemainingMs <= 0L && !_validationInProgress;
                queueTrustedTimeSync = _trustedTimeRemainingMs <= 0L && !_trustedTimeSyncInProgress;
            }
            // Raised after the lock is released, because the handlers call GetSnapshot and run
            // arbitrary code.
            NotifyStateChanged();
            if (queueValidation) QueueValidation();
            if (queueTrustedTimeSync) QueueTrustedTimeSync();
        }

        /// <summary>
        /// Runs the HTTP validation on the caller's thread. A caller may therefore wait for up to
        /// two requests with ten-second timeouts, when the secondary host is tried after a
        /// name-resolution failure.
        /// </summary>
        public OperationResult SaveAndValidate(string licenseKey)
        {
            OperationResult save = SaveLicenseKey(licenseKey);
            if (!save.Success) return save;
            return ValidateNow();
        }

        /// <summary>
        /// Normalizes by trimming and uppercasing, accepts 12 to 128 letters, digits or hyphens,
        /// and persists before returning. It does not contact the service; it sets the validation
        /// countdown to zero so the next timer tick or ValidateNow does that.
        /// </summary>
        public OperationResult SaveLicenseKey(string licenseKey)
        {
            string normalized = NormalizeLicenseKey(licenseKey);
            if (!IsLicenseKeyFormatAllowed(normalized))
                return OperationResult.Fail("Enter a valid PririVio license key.");

            lock (_sync)
            {
                ThrowIfDisposed();
                EnsureStartedLocked();
                // Compares hashes of the normalized keys. Re-entering the same key keeps the
                // existing activation token and counters, while a different key discards them.
                bool keyChanged = !string.Equals(Hash(normalized), Hash(_state.LicenseKey), StringComparison.Ordinal);
                _state.LicenseKey = normalized;
                if (keyChanged)
                {
                    // Invalidates any validation already in flight for the previous key, so its
                    // result is dropped in ApplyServerResponse.
                    _credentialRevision++;
                    _state.ActivationToken = string.Empty;
                    _state.IssuedUtc = null;
                    _state.LeaseExpiresUtc = null;
                    _state.GraceExpiresUtc = null;
                    _state.LastSuccessUtc = null;
                    _state.LeaseRemainingMs = 0L;
                    _state.GraceRemainingMs = 0L;
                    _state.EntitlementStatus = "not_activated";
                    _state.ActivationStatus = "not_activated";
                    _state.Revoked = false;
                    _state.RevokedUtc = null;
                }
                _state.Status = "Checking";
                _state.Message = "License key saved. Validation is starting.";
                _validationRemainingMs = 0L;
                string error;
                // If the save fails, the new key stays in memory only. The status becomes
                // StorageError, and EvaluateLocked still decides whether a trial or cached
                // activation keeps the driver running.
                if (!TrySaveLocked(out error))
                {
                    _state.Status = "StorageError";
                    _state.Message = "The license could not be saved to processor storage. " + error;
                    EvaluateLocked();
                    return OperationResult.Fail(_state.Message);
                }
            }

            NotifyStateChanged();
            return OperationResult.Ok("License key saved.");
        }

        /// <summary>
        /// Synchronous validation. Request fields are copied under the lock, the network call runs
        /// without it, and the outcome is applied under the lock again only if no key change or
        /// disposal happened in between.
        /// </summary>
        public OperationResult ValidateNow()
        {
            ValidateRequest request;
            long requestRevision;
            lock (_sync)
            {
                ThrowIfDisposed();
                EnsureStartedLocked();
                // A concurrent call fails fast rather than waiting, so the timer and a user action
                // can never post at the same time.
                if (_validationInProgress) return OperationResult.Fail("License validation is already running.");
                if (!HasKeyLocked()) return OperationResult.Fail("Enter a license key first.");
                _validationInProgress = true;
                requestRevision = _credentialRevision;
                _state.LastCheckUtc = DateTime.UtcNow;
                _state.Status = "Checking";
                _state.ConnectivityStatus = "Checking";
                _state.Message = "Contacting the PririVio licensing service.";
                request = new ValidateRequest
                {
                    MacAddress = _fingerprint.MacAddress,
                    LicenseKey = _state.LicenseKey,
                    PackageCode = _packageCode,
                    FingerprintVersion = FingerprintVersion,
                    ProcessorFingerprint = _fingerprint.Hash,
                    ProcessorModel = _fingerprint.ProcessorModel,
                    ProcessorSerial = _fingerprint.ProcessorSerial,
                    DriverVersion = _driverVersion,
                    ActivationToken = _state.ActivationToken ?? string.Empty
                };
            }
            // Lets listeners show the Checking status before the potentially slow network call.
            NotifyStateChanged();

            try
            {
                string json = JsonConvert.SerializeObject(request, Formatting.None);
                HttpResult response = PostWithDnsFallback(json);
                ValidateResponse body = null;
                // A body that is not valid JSON leaves body null, and ApplyServerResponse treats a
                // null body as a temporary failure.
                if (!string.IsNullOrWhiteSpace(response.Body))
                {
                    try { body = JsonConvert.DeserializeObject<ValidateResponse>(response.Body); }
                    catch { }
                }
                return ApplyServerResponse(response.StatusCode, body, requestRevision);
            }
            catch (Exception ex)
            {
                lock (_sync)
                {
                    // If the key changed or the client was disposed during the request, the
                    // failure is not recorded, so it cannot mark a newer key as offline.
                    if (_disposed || requestRevision != _credentialRevision)
                        return OperationResult.Fail("Validation superseded by a local change.");
                    _state.LastCheckUtc = DateTime.UtcNow;
                    _state.ConnectivityStatus = "Offline";
                    _state.Status = "ServiceUnavailable";
                    _state.Message = "The processor cannot reach the PririVio licensing service. " + Safe(ex.Message);
                    _validationRemainingMs = (long)TemporaryFailureRetry.TotalMilliseconds;
                    EvaluateLocked();
                }
                NotifyStateChanged();
                return OperationResult.Fail(GetSnapshot().Message);
            }
            finally
            {
                // Runs on every path, including the superseded returns, so validation never stays
                // locked out.
                lock (_sync) { _validationInProgress = false; }
            }
        }

        /// <summary>
        /// Removes the key and activation but leaves TrialElapsedMs and TrialConsumed alone, so
        /// clearing a key never grants another trial. Automatic validation stays off until a new
        /// key is saved.
        /// </summary>
        public OperationResult ClearLocalLicense()
        {
            lock (_sync)
            {
                ThrowIfDisposed();
                EnsureStartedLocked();
                _credentialRevision++;
                _state.LicenseKey = string.Empty;
                _state.ActivationToken = string.Empty;
                _state.IssuedUtc = null;
                _state.LeaseExpiresUtc = null;
                _state.GraceExpiresUtc = null;
                _state.LastSuccessUtc = null;
                _state.LeaseRemainingMs = 0L;
                _state.GraceRemainingMs = 0L;
                _state.EntitlementStatus = "not_activated";
                _state.ActivationStatus = "not_activated";
                _state.Revoked = false;
                _state.RevokedUtc = null;
                _state.Status = "LicenseRequired";
                _state.Message = "The locally stored license was cleared. The commissioning-trial counter was not reset.";
                _validationRemainingMs = long.MaxValue;
                // Persistence errors are ignored here. The in-memory state is cleared either way,
                // and the receipt on disk keeps the old data until a later save succeeds.
                TrySaveLockedNoThrow();
                EvaluateLocked();
            }
            NotifyStateChanged();
            return OperationResult.Ok("Local license data cleared. The commissioning-trial counter was not reset.");
        }

        /// <summary>
        /// Starts and evaluates first, so the returned values include all time charged up to this
        /// call. The fingerprint hash is shortened and the key is masked before leaving the class.
        /// </summary>
        public Snapshot GetSnapshot()
        {
            lock (_sync)
            {
                EnsureStartedLocked();
                EvaluateLocked();
                return new Snapshot
                {
                    PackageCode = _packageCode,
                    PackageName = _packageName,
                    DriverVersion = _driverVersion,
                    Status = _state.Status,
                    ConnectivityStatus = _state.ConnectivityStatus,
                    Message = _state.Message,
                    ProcessorMac = _fingerprint.MacAddress,
                    ProcessorModel = _fingerprint.ProcessorModel,
                    ProcessorSerial = _fingerprint.ProcessorSerial,
                    ProcessorFingerprint = ShortHash(_fingerprint.Hash),
                    MaskedLicenseKey = MaskKey(_state.LicenseKey),
                    KeyConfigured = HasKeyLocked(),
                    RuntimeLicensed = _state.RuntimeLicensed,
                    CommissioningTrialActive = IsCommissioningTrialActiveLocked(),
                    CommissioningTrialStartedUtc = _state.TrialStartedUtc,
                    CommissioningTrialExpiresUtc = _state.TrialExpiresUtc,
                    CommissioningTrialRemainingMinutes = RemainingMinutesFromMilliseconds(
                        CommissioningTrialMilliseconds - _state.TrialElapsedMs),
                    CommissioningTrialElapsedMinutes = (int)Math.Floor(_state.TrialElapsedMs / 60000.0),
                    CommissioningTrialConsumed = _state.TrialConsumed,
                    CommissioningTrialClockRollbackDetected = false,
                    Revoked = _state.Revoked,
                    EntitlementStatus = _state.EntitlementStatus,
                    ActivationStatus = _state.ActivationStatus,
                    LeaseExpiresUtc = _state.LeaseExpiresUtc,
                    GraceExpiresUtc = _state.GraceExpiresUtc,
                    LeaseRemainingMinutes = RemainingMinutesFromMilliseconds(_state.LeaseRemainingMs),
                    GraceRemainingMinutes = RemainingMinutesFromMilliseconds(_state.GraceRemainingMs),
                    ClockAuthority = _state.TrustedServerUtc.HasValue
                        ? "Trusted server UTC + persistent uptime counter"
                        : "Persistent processor-uptime counter",
                    TrustedServerUtc = _state.TrustedServerUtc,
                    LastCheckUtc = _state.LastCheckUtc,
                    LastSuccessUtc = _state.LastSuccessUtc,
                    EndpointUrl = EndpointUrl,
                    AccountUrl = AccountUrl
                };
            }
        }

        /// <summary>
        /// Applies one validation result under the lock. The outcome is checked in a fixed order:
        /// superseded, temporary failure, verified revocation, rejection, malformed success,
        /// accepted success. Listeners are notified through the thread pool because this runs while
        /// holding _sync.
        /// </summary>
        private OperationResult ApplyServerResponse(int statusCode, ValidateResponse response, long revision)
        {
            lock (_sync)
            {
                if (_disposed || revision != _credentialRevision)
                    return OperationResult.Fail("Validation superseded by a local change.");

                // Charges time that passed during the request before any counters are replaced.
                AdvanceCountersLocked();
                _state.LastCheckUtc = DateTime.UtcNow;
                _state.ConnectivityStatus = "Online";

                // A null body, a redirect (redirects are not followed), 408, 425, 429 or any 5xx
                // leaves the activation untouched and retries in 30 minutes. For example, 503 with
                // a message uses that message; 302 without a body uses the default text.
                bool temporary = response == null || (statusCode >= 300 && statusCode < 400) ||
                    statusCode == 408 || statusCode == 425 || statusCode == 429 || statusCode >= 500;
                if (temporary)
                {
                    _state.Status = "ServiceUnavailable";
                    _state.Message = response != null && !string.IsNullOrWhiteSpace(response.Message)
                        ? response.Message
                        : "The licensing service is temporarily unavailable. Cached activation remains authoritative while its persisted offline counter has time remaining.";
                    _validationRemainingMs = (long)TemporaryFailureRetry.TotalMilliseconds;
                    EvaluateLocked();
                    NotifyAfterUnlock();
                    return OperationResult.Fail(_state.Message);
                }

                // A revocation is honoured only when the 410 reply names this package, this MAC
                // and status "revoked". Any other 410 falls through to the rejection branch below.
                bool revokedResponse = statusCode == 410 && response != null && response.Revoked &&
                    string.Equals(response.PackageCode, _packageCode, StringComparison.OrdinalIgnoreCase) &&
                    string.Equals(NormalizeMac(response.MacAddress), _fingerprint.MacAddress, StringComparison.OrdinalIgnoreCase) &&
                    string.Equals(response.Status, "revoked", StringComparison.OrdinalIgnoreCase);
                if (revokedResponse)
                {
                    _state.Revoked = true;
                    _state.RevokedUtc = response.RevokedAt ?? response.IssuedAt ?? DateTime.UtcNow;
                    // Revocation also marks the trial consumed, so removing the license does not
                    // bring back a trial.
                    _state.TrialConsumed = true;
                    _state.ActivationToken = string.Empty;
                    _state.LeaseRemainingMs = 0L;
                    _state.GraceRemainingMs = 0L;
                    _state.EntitlementStatus = "revoked";
                    _state.ActivationStatus = "revoked";
                    _state.Status = "Revoked";
                    _state.Message = string.IsNullOrWhiteSpace(response.Message)
                        ? "This license was released or revoked in PririVio."
                        : response.Message;
                    // Stops automatic validation. Only a manual ValidateNow or saving a different
                    // key can clear the revoked state.
                    _validationRemainingMs = long.MaxValue;
                    _state.RuntimeLicensed = false;
                    TrySaveLockedNoThrow();
                    NotifyAfterUnlock();
                    return OperationResult.Fail(_state.Message);
                }

                // Any non-2xx status that is not temporary, or a 2xx reply whose ok flag is false,
                // is a rejection.
                bool success = statusCode >= 200 && statusCode < 300 && response != null && response.Ok;
                if (!success)
                {
                    // A 409 means the activation must be rebound to this processor. The
                    // entitlement status is kept and the status becomes RebindRequired; every
                    // other rejection marks the entitlement invalid as well.
                    bool rebindRequired = statusCode == 409;
                    _state.ActivationToken = string.Empty;
                    _state.IssuedUtc = null;
                    _state.LeaseExpiresUtc = null;
                    _state.GraceExpiresUtc = null;
                    _state.LastSuccessUtc = null;
                    _state.LeaseRemainingMs = 0L;
                    _state.GraceRemainingMs = 0L;
                    _state.ActivationStatus = rebindRequired ? "rebind_required" : "invalid";
                    if (!rebindRequired) _state.EntitlementStatus = "invalid";
                    _state.Status = rebindRequired ? "RebindRequired" : "InvalidLicense";
                    string response409 = response != null && !string.IsNullOrWhiteSpace(response.Message)
                        ? response.Message
                        : rebindRequired
                            ? "The stored activation no longer matches this processor. Validate again to rebind it."
                            : "The licensing service rejected this license.";
                    _state.Message = response409;
                    _validationRemainingMs = (long)RejectedRetry.TotalMilliseconds;
                    TrySaveLockedNoThrow();
                    EvaluateLocked();
                    NotifyAfterUnlock();
                    return OperationResult.Fail(response409);
                }

                // A 2xx ok reply still has to echo this package and identity and carry a plausible
                // lease. Otherwise the activation is discarded just as for a rejection.
                if (!ValidateSuccessfulResponseLocked(response))
                {
                    _state.ActivationToken = string.Empty;
                    _state.IssuedUtc = null;
                    _state.LeaseExpiresUtc = null;
                    _state.GraceExpiresUtc = null;
                    _state.LastSuccessUtc = null;
                    _state.LeaseRemainingMs = 0L;
                    _state.GraceRemainingMs = 0L;
                    _state.EntitlementStatus = "invalid";
                    _state.ActivationStatus = "invalid";
                    _state.Status = "InvalidResponse";
                    _state.Message = "The licensing service returned an invalid package, processor identity, token, or lease.";
                    _validationRemainingMs = (long)RejectedRetry.TotalMilliseconds;
                    TrySaveLockedNoThrow();
                    EvaluateLocked();
                    NotifyAfterUnlock();
                    return OperationResult.Fail(_state.Message);
                }

                // Safe to dereference, because ValidateSuccessfulResponseLocked has already
                // required all three timestamps.
                DateTime issuedUtc = response.IssuedAt.Value.ToUniversalTime();
                DateTime leaseUtc = response.LeaseExpiresAt.Value.ToUniversalTime();
                DateTime graceUtc = response.GraceExpiresAt.Value.ToUniversalTime();
                // The issue time serves as a server clock reading. Counters still belong to the
                // previous activation at this point, so the interval since the last anchor is
                // charged to them before they are overwritten.
                ApplyTrustedServerTimeLocked(issuedUtc);

                _state.Revoked = false;
                _state.RevokedUtc = null;
                // A successful validation ends any remaining trial for good.
                _state.TrialConsumed = true;
                _state.ActivationToken = response.ActivationToken;
                _state.EntitlementStatus = response.EntitlementStatus;
                _state.ActivationStatus = response.ActivationStatus;
                _state.IssuedUtc = issuedUtc;
                _state.LeaseExpiresUtc = leaseUtc;
                _state.GraceExpiresUtc = graceUtc;
                _state.LastSuccessUtc = issuedUtc;
                // Counters start from the server's full durations rather than from the local wall
                // clock. For example, issued 10:00, lease 22:00 and grace three days after issue
                // give 43,200,000 ms of lease and 259,200,000 ms of grace.
                _state.LeaseRemainingMs = DurationMilliseconds(issuedUtc, leaseUtc);
                _state.GraceRemainingMs = DurationMilliseconds(issuedUtc, graceUtc);
                // Restarts tick accounting at this moment, so the interval spent before the reply
                // is not charged against the new lease.
                _state.CounterLastTickMs = GetMonotonicMilliseconds();
                // Records the new counters as the trusted baseline. If issuedUtc is older than the
                // stored anchor, SetTrustedAnchorLocked keeps the old anchor and its values.
                SetTrustedAnchorLocked(issuedUtc);
                _state.Status = "Licensed";
                _state.Message = _packageName + " license validated. Cached offline allowance: " +
                    FormatRemaining(_state.GraceRemainingMs) + ".";
                _validationRemainingMs = (long)NormalValidationPeriod.TotalMilliseconds;
                _paidPersistRemainingMs = (long)PaidCounterPersistPeriod.TotalMilliseconds;
                _trustedTimeRemainingMs = (long)TrustedTimeSyncPeriod.TotalMilliseconds;
                EvaluateLocked();
                string saveError;
                // The activation counts only once its receipt is on disk. If writing fails, the
                // activation is dropped from memory as well, so the state in memory never runs
                // ahead of what survives a restart.
                if (!TrySaveLocked(out saveError))
                {
                    _state.ActivationToken = string.Empty;
                    _state.IssuedUtc = null;
                    _state.LeaseExpiresUtc = null;
                    _state.GraceExpiresUtc = null;
                    _state.LastSuccessUtc = null;
                    _state.LeaseRemainingMs = 0L;
                    _state.GraceRemainingMs = 0L;
                    _state.EntitlementStatus = "not_activated";
                    _state.ActivationStatus = "not_activated";
                    _state.Status = "StorageError";
                    _state.Message = "AWS validated the license, but the local activation receipt could not be saved. " + saveError;
                    _state.RuntimeLicensed = false;
                    NotifyAfterUnlock();
                    return OperationResult.Fail(_state.Message);
                }
                NotifyAfterUnlock();
                return OperationResult.Ok(_state.Message);
            }
        }

        /// <summary>
        /// Structural checks on a success reply. The timestamps must be ordered issued &lt; lease ≤
        /// grace, the lease may run at most 365 days after issue, grace may extend at most 720
        /// hours (30 days) past the lease, and the token may be at most 1024 characters.
        /// </summary>
        private bool ValidateSuccessfulResponseLocked(ValidateResponse response)
        {
            if (response == null || response.Revoked) return false;
            if (!string.Equals(response.PackageCode, _packageCode, StringComparison.OrdinalIgnoreCase)) return false;
            if (!string.Equals(NormalizeMac(response.MacAddress), _fingerprint.MacAddress, StringComparison.OrdinalIgnoreCase)) return false;
            if (response.FingerprintVersion != FingerprintVersion) return false;
            if (!string.Equals(response.ProcessorFingerprint, _fingerprint.Hash, StringComparison.OrdinalIgnoreCase)) return false;
            if (!string.Equals(response.EntitlementStatus, "active", StringComparison.OrdinalIgnoreCase)) return false;
            if (!string.Equals(response.ActivationStatus, "active", StringComparison.OrdinalIgnoreCase)) return false;
            if (string.IsNullOrWhiteSpace(response.ActivationToken)) return false;
            if (!response.IssuedAt.HasValue || !response.LeaseExpiresAt.HasValue || !response.GraceExpiresAt.HasValue) return false;
            DateTime issuedUtc = response.IssuedAt.Value.ToUniversalTime();
            DateTime leaseUtc = response.LeaseExpiresAt.Value.ToUniversalTime();
            DateTime graceUtc = response.GraceExpiresAt.Value.ToUniversalTime();
            // For example, lease equal to issued is rejected, and grace equal to lease is
            // accepted, which means zero extra offline time.
            if (leaseUtc <= issuedUtc || graceUtc < leaseUtc) return false;
            if ((leaseUtc - issuedUtc).TotalDays > 365 || (graceUtc - leaseUtc).TotalHours > 720) return false;
            if (response.ActivationToken.Length > 1024) return false;
            return true;
        }

        /// <summary>
        /// Lazy one-time startup, run under _sync by every public entry point and the timer. If
        /// CaptureFingerprint throws because no MAC address is available, _started stays false and
        /// the next call tries again.
        /// </summary>
        private void EnsureStartedLocked()
        {
            ThrowIfDisposed();
            if (_started) return;

            // Must come first, because GetLegacyStorePath and the per-MAC file checks below build
            // their paths from _fingerprint.MacAddress.
            _fingerprint = CaptureFingerprint();

            // Existence is recorded before loading so that a receipt that exists but cannot be
            // verified never leads to a fresh trial.
            bool existingLegacyState = File.Exists(GetStorePath()) ||
                File.Exists(GetBackupPath()) ||
                File.Exists(GetLegacyStorePath()) ||
                File.Exists(GetLegacyBackupPath()) ||
                HasAnyLegacyStateFiles();
            RuntimeState loaded = TryLoadState();
            if (loaded == null)
            {
                _state = NewState();
                // Files exist but none verified, whether corrupted, from another processor or from
                // an unknown schema. The trial is treated as fully used and only online validation
                // can license the driver.
                if (existingLegacyState)
                {
                    _state.TrialConsumed = true;
                    _state.TrialElapsedMs = CommissioningTrialMilliseconds;
                    _state.RuntimeLicensed = false;
                    _state.Status = "LocalStateInvalid";
                    _state.Message = "Existing PririVio licensing state could not be verified. Online validation or service is required; no new commissioning trial was granted.";
                }
                else
                {
                    // First run on this processor for this package. A trial only counts as granted
                    // if it could be persisted; if the save fails, the trial is blocked, so an
                    // unwritable store cannot give an endless run of fresh trials.
                    InitializeCommissioningTrialLocked();
                    string saveError;
                    if (!TrySaveLocked(out saveError))
                    {
                        _state.TrialConsumed = true;
                        _state.TrialElapsedMs = CommissioningTrialMilliseconds;
                        _state.RuntimeLicensed = false;
                        _state.Status = "StorageError";
                        _state.Message = "The 24-hour commissioning trial could not be persisted. Licensing is blocked until processor storage is available. " + Safe(saveError);
                    }
                }
            }
            else
            {
                _state = loaded;
                MigrateLoadedStateLocked();
                // Rewrites the loaded receipt in the current schema, moving it to the current path
                // and removing older per-MAC files.
                TrySaveLockedNoThrow();
            }

            AdvanceCountersLocked();
            EvaluateLocked();
            // A stored, non-revoked key triggers validation at the first Start or timer tick after
            // startup.
            _validationRemainingMs = HasKeyLocked() && !_state.Revoked ? 0L : long.MaxValue;
            _paidPersistRemainingMs = (long)PaidCounterPersistPeriod.TotalMilliseconds;
            _trustedTimeRemainingMs = 0L;
            // The first callback fires one MonitorPeriod after startup, not at once.
            _timer = new Timer(MonitorCallback, null, MonitorPeriod, MonitorPeriod);
            _started = true;
        }

        /// <summary>
        /// Single place that derives RuntimeLicensed. The order of precedence is revoked, usable
        /// cached activation (grace left), expired activation, active trial, then blocked. Statuses
        /// Checking and ServiceUnavailable are kept in the licensed branches so an in-progress or
        /// offline message is not overwritten.
        /// </summary>
        private void EvaluateLocked()
        {
            AdvanceCountersLocked();

            if (_state.Revoked)
            {
                _state.RuntimeLicensed = false;
                _state.Status = "Revoked";
                return;
            }

            bool usableCachedActivation = HasUsableCachedActivationLocked();
            if (usableCachedActivation)
            {
                _state.TrialConsumed = true;
                _state.RuntimeLicensed = true;
                // A lease counter at zero with grace left still runs, as OfflineGrace. Only grace
                // reaching zero stops a cached activation.
                if (_state.LeaseRemainingMs <= 0L)
                {
                    _state.Status = "OfflineGrace";
                    _state.Message = "AWS renewal is overdue, but the persisted offline allowance still has " +
                        FormatRemaining(_state.GraceRemainingMs) + " remaining.";
                }
                else if (_state.Status != "Checking" && _state.Status != "ServiceUnavailable")
                {
                    _state.Status = "Licensed";
                    _state.Message = "License cached locally. Lease counter remaining: " +
                        FormatRemaining(_state.LeaseRemainingMs) + ".";
                }
            }
            else if (HasKeyLocked() && !string.IsNullOrWhiteSpace(_state.ActivationToken) && _state.GraceRemainingMs <= 0L)
            {
                _state.RuntimeLicensed = false;
                _state.Status = "ActivationExpired";
                _state.Message = "The cached activation offline counter has expired. Reconnect to PririVio and validate again.";
            }
            else if (IsCommissioningTrialActiveLocked())
            {
                _state.RuntimeLicensed = true;
                if (_state.Status != "Checking" && _state.Status != "ServiceUnavailable")
                {
                    _state.Status = "CommissioningTrial";
                    _state.Message = "24-hour commissioning trial active. " +
                        FormatRemaining(CommissioningTrialMilliseconds - _state.TrialElapsedMs) +
                        " remaining. Rebooting or reloading the driver does not reset the counter.";
                }
            }
            else
            {
                _state.RuntimeLicensed = false;
                // Catches a budget that was exhausted without the consumed flag being set, and
                // persists it so the trial cannot resume after reload.
                if (!_state.TrialConsumed && _state.TrialElapsedMs >= CommissioningTrialMilliseconds)
                {
                    _state.TrialConsumed = true;
                    TrySaveLockedNoThrow();
                }
                // Specific failure statuses such as InvalidLicense, RebindRequired or StorageError
                // are kept; only empty, Unknown or a leftover CommissioningTrial status is
                // replaced.
                if (string.IsNullOrWhiteSpace(_state.Status) || _state.Status == "Unknown" || _state.Status == "CommissioningTrial")
                {
                    _state.Status = HasKeyLocked() ? "AwaitingValidation" : "TrialExpired";
                }
                if (string.IsNullOrWhiteSpace(_state.Message) || _state.Status == "TrialExpired")
                {
                    _state.Message = HasKeyLocked()
                        ? "The commissioning trial has ended. The configured license must validate with PririVio."
                        : "The 24-hour commissioning trial has ended. Enter an PririVio license key to continue.";
                }
            }
        }

        /// <summary>
        /// Timer tick on a pool thread. It charges time, persists the trial counter on every tick
        /// while the trial runs (so a reboot loses at most one period), persists paid counters
        /// hourly, and queues validation and time sync when they are due. All exceptions are
        /// swallowed so the timer keeps running.
        /// </summary>
        private void MonitorCallback(object ignored)
        {
            bool queueValidation = false;
            bool queueTrustedTimeSync = false;
            try
            {
                lock (_sync)
                {
                    if (_disposed) return;
                    EnsureStartedLocked();
                    AdvanceCountersLocked();
                    EvaluateLocked();
                    if (IsCommissioningTrialActiveLocked())
                    {
                        TrySaveLockedNoThrow();
                    }
                    else if (HasUsableCachedActivationLocked() && _paidPersistRemainingMs <= 0L)
                    {
                        TrySaveLockedNoThrow();
                        _paidPersistRemainingMs = (long)PaidCounterPersistPeriod.TotalMilliseconds;
                    }
                    queueValidation = HasKeyLocked() && !_state.Revoked && _validationRemainingMs <= 0L && !_validationInProgress;
                    queueTrustedTimeSync = _trustedTimeRemainingMs <= 0L && !_trustedTimeSyncInProgress;
                }
                NotifyStateChanged();
                if (queueValidation) QueueValidation();
                if (queueTrustedTimeSync) QueueTrustedTimeSync();
            }
            catch { }
        }

        /// <summary>
        /// Runs ValidateNow on the thread pool. Its in-progress check rejects a duplicate when two
        /// queued items overlap.
        /// </summary>
        private void QueueValidation()
        {
            ThreadPool.QueueUserWorkItem(delegate(object ignored)
            {
                try { ValidateNow(); }
                catch { }
            });
        }

        /// <summary>
        /// The due and in-progress checks are repeated under the lock, and the flag is set before
        /// queuing, so concurrent callers from Start and the timer queue at most one query.
        /// </summary>
        private void QueueTrustedTimeSync()
        {
            lock (_sync)
            {
                if (_disposed || _trustedTimeSyncInProgress || _trustedTimeRemainingMs > 0L) return;
                _trustedTimeSyncInProgress = true;
            }

            ThreadPool.QueueUserWorkItem(delegate(object ignored)
            {
                DateTime? trustedUtc = null;
                try { trustedUtc = TryGetTrustedServerUtc(); }
                catch { }

                lock (_sync)
                {
                    if (_disposed)
                    {
                        _trustedTimeSyncInProgress = false;
                        return;
                    }

                    _trustedTimeSyncInProgress = false;
                    // With a server time, the interval since the last anchor is charged and the
                    // next sync is six hours away. Without one, it is retried in 30 minutes and
                    // nothing is charged.
                    if (trustedUtc.HasValue)
                    {
                        ApplyTrustedServerTimeLocked(trustedUtc.Value);
                        _trustedTimeRemainingMs = (long)TrustedTimeSyncPeriod.TotalMilliseconds;
                        TrySaveLockedNoThrow();
                    }
                    else
                    {
                        _trustedTimeRemainingMs = (long)TemporaryFailureRetry.TotalMilliseconds;
                    }
                }
                NotifyStateChanged();
            });
        }

        /// <summary>
        /// Builds the identity as SHA-256 of "version|package|MAC|serial|model". The model comes
        /// from the console when known and from the device platform otherwise, and an unreadable
        /// part becomes "UNKNOWN" rather than failing. Only a missing MAC address stops startup.
        /// </summary>
        private FingerprintInfo CaptureFingerprint()
        {
            string mac = GetProcessorMacAddress();
            if (mac == "UNKNOWN")
                throw new InvalidOperationException("Processor MAC address is unavailable.");
            string model = SafeRead(delegate
            {
                string current = GetProcessorModel();
                return !string.IsNullOrWhiteSpace(current) && current != "Unknown"
                    ? current
                    : Convert.ToString(CrestronEnvironment.DevicePlatform);
            });
            string serial = SafeRead(delegate { return GetProcessorSerial(); });
            model = NormalizeComponent(model);
            serial = NormalizeComponent(serial);

            // For example, version 1, package "ABC", MAC "00:1A:2B:3C:4D:5E", serial "123" and
            // model "CP4" hash the string "1|ABC|00:1A:2B:3C:4D:5E|123|CP4". Any change to a part
            // changes the hash, and the service and the stored receipt both compare against it.
            string canonical = FingerprintVersion + "|" + _packageCode + "|" + mac + "|" + serial + "|" + model;
            return new FingerprintInfo
            {
                Version = FingerprintVersion,
                MacAddress = mac,
                ProcessorModel = model,
                ProcessorSerial = serial,
                Hash = Hash(canonical)
            };
        }


        /// <summary>
        /// Looks for per-MAC receipts of this package left by any processor. File-system errors
        /// count as "none found".
        /// </summary>
        private bool HasAnyLegacyStateFiles()
        {
            if (!Directory.Exists(StorageDirectory)) return false;
            string prefix = SafeFile(_packageCode) + "_";
            string[] patterns = new string[] { prefix + "*.license.json", prefix + "*.license.json.bak" };
            for (int pattern = 0; pattern < patterns.Length; pattern++)
            {
                try
                {
                    string[] files = Directory.GetFiles(StorageDirectory, patterns[pattern]);
                    if (files != null && files.Length > 0) return true;
                }
                catch { }
            }
            return false;
        }

        /// <summary>
        /// Tries the current receipt, its backup, the per-MAC receipt for the current MAC and its
        /// backup, and finally any per-MAC receipt of this package. The first one that passes every
        /// check in TryLoadPath wins.
        /// </summary>
        private RuntimeState TryLoadState()
        {
            RuntimeState loaded = TryLoadPath(GetStorePath());
            if (loaded != null) return loaded;
            loaded = TryLoadPath(GetBackupPath());
            if (loaded != null) return loaded;
            loaded = TryLoadPath(GetLegacyStorePath());
            if (loaded != null) return loaded;
            loaded = TryLoadPath(GetLegacyBackupPath());
            if (loaded != null) return loaded;
            return TryLoadEnumeratedLegacyState();
        }

        /// <summary>
        /// Covers per-MAC receipts whose MAC differs from the one read now, for example after
        /// another interface was picked first. Duplicates are removed after path normalization, and
        /// candidates are tried in the order the directory listing returned them.
        /// </summary>
        private RuntimeState TryLoadEnumeratedLegacyState()
        {
            if (!Directory.Exists(StorageDirectory)) return null;
            List<string> candidates = new List<string>();
            string prefix = SafeFile(_packageCode) + "_";
            string[] patterns = new string[] { prefix + "*.license.json", prefix + "*.license.json.bak" };
            for (int pattern = 0; pattern < patterns.Length; pattern++)
            {
                string[] files;
                try { files = Directory.GetFiles(StorageDirectory, patterns[pattern]); }
                catch { continue; }
                if (files == null) continue;
                for (int i = 0; i < files.Length; i++)
                {
                    string normalized = NormalizeEnumeratedPath(files[i]);
                    if (!string.IsNullOrWhiteSpace(normalized) && !candidates.Contains(normalized))
                        candidates.Add(normalized);
                }
            }

            for (int i = 0; i < candidates.Count; i++)
            {
                RuntimeState loaded = TryLoadPath(candidates[i]);
                if (loaded != null) return loaded;
            }
            return null;
        }

        /// <summary>
        /// Turns backslashes into slashes and puts bare file names under the storage directory; for
        /// example "ABC_x.license.json" becomes StorageDirectory + "/ABC_x.license.json".
        /// </summary>
        private static string NormalizeEnumeratedPath(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return string.Empty;
            string normalized = value.Trim().Replace('\\', '/');
            if (normalized.StartsWith("/", StringComparison.Ordinal)) return normalized;
            if (normalized.IndexOf('/') >= 0) return normalized;
            return StorageDirectory + "/" + normalized;
        }

        /// <summary>
        /// Returns null for any record that fails a check, and for any exception, including
        /// unreadable, oversized or malformed JSON and bad Base64. Checks run in order: schema,
        /// package, MAC, guard, identity, then key and token hashes.
        /// </summary>
        private RuntimeState TryLoadPath(string path)
        {
            try
            {
                if (!File.Exists(path)) return null;
                StoredRecord record = JsonConvert.DeserializeObject<StoredRecord>(ReadAllText(path));
                if (record == null || (record.SchemaVersion != SchemaVersion &&
                    record.SchemaVersion != LegacySchemaVersion1 && record.SchemaVersion != LegacySchemaVersion2)) return null;
                if (!string.Equals(record.PackageCode, _packageCode, StringComparison.OrdinalIgnoreCase)) return null;

                string recordMac = NormalizeMac(record.ProcessorMac);
                if (recordMac == "UNKNOWN") return null;
                // The guard is recomputed from the stored fields with the rules for the record's
                // own schema, so any edited field rejects the record.
                if (!string.Equals(record.Guard, BuildGuard(record), StringComparison.Ordinal)) return null;

                string licenseKey;
                string activationToken;
                if (record.SchemaVersion >= SchemaVersion)
                {
                    // Schema 3 stores the durable hardware identity directly.
                    if (string.IsNullOrWhiteSpace(record.ProcessorModel) ||
                        string.IsNullOrWhiteSpace(record.ProcessorSerial) ||
                        string.IsNullOrWhiteSpace(record.ProcessorFingerprint)) return null;
                    string expectedModel = NormalizeComponent(record.ProcessorModel);
                    string expectedSerial = NormalizeComponent(record.ProcessorSerial);
                    string expectedCanonical = FingerprintVersion + "|" + _packageCode + "|" +
                        recordMac + "|" + expectedSerial + "|" + expectedModel;
                    string expectedFingerprint = Hash(expectedCanonical);
                    if (!string.Equals(expectedFingerprint, record.ProcessorFingerprint, StringComparison.OrdinalIgnoreCase))
                        return null;

                    // When a serial is available both now and in the record, they must match. When
                    // either one is UNKNOWN, the stored MAC must belong to a current interface
                    // instead.
                    string currentSerial = NormalizeComponent(GetProcessorSerial());
                    bool kernelSerialSeenNow = currentSerial != "UNKNOWN" && expectedSerial != "UNKNOWN";
                    if (kernelSerialSeenNow &&
                        !string.Equals(currentSerial, expectedSerial, StringComparison.OrdinalIgnoreCase))
                        return null;
                    if (!kernelSerialSeenNow && !IsCurrentProcessorMac(recordMac)) return null;

                    // Adopts the stored identity, so later saves and requests keep the same
                    // fingerprint even if the live model reading differs from the stored one.
                    _fingerprint = new FingerprintInfo
                    {
                        Version = FingerprintVersion,
                        MacAddress = recordMac,
                        ProcessorModel = expectedModel,
                        ProcessorSerial = expectedSerial,
                        Hash = expectedFingerprint
                    };
                }
                else
                {
                    // Older schemas keep no model or serial, so the processor is matched only by
                    // MAC. The fingerprint is replaced only if the stored hash can be rebuilt from
                    // current readings.
                    if (!IsCurrentProcessorMac(recordMac)) return null;
                    FingerprintInfo recovered;
                    if (TryRecoverLegacyFingerprint(recordMac, record.ProcessorFingerprint, out recovered))
                        _fingerprint = recovered;
                }

                if (record.SchemaVersion >= SchemaVersion)
                {
                    licenseKey = UnprotectV3(record.ProtectedLicenseKey, "KEY", recordMac);
                    activationToken = UnprotectV3(record.ProtectedActivationToken, "TOKEN", recordMac);
                }
                else
                {
                    // Legacy keystreams mix in the stored fingerprint hash instead of the schema
                    // number, so they need their own transform.
                    licenseKey = UnprotectLegacy(record.ProtectedLicenseKey, "KEY", recordMac, record.ProcessorFingerprint);
                    activationToken = UnprotectLegacy(record.ProtectedActivationToken, "TOKEN", recordMac, record.ProcessorFingerprint);
                }
                // The hashes confirm that decoding used the right keystream. A wrong MAC or
                // fingerprint yields different bytes and the record is refused.
                if (!string.Equals(record.LicenseKeyHash, Hash(licenseKey), StringComparison.Ordinal)) return null;
                if (!string.Equals(record.ActivationTokenHash, Hash(activationToken), StringComparison.Ordinal)) return null;

                return new RuntimeState
                {
                    SourceSchemaVersion = record.SchemaVersion,
                    LicenseKey = licenseKey,
                    ActivationToken = activationToken,
                    IssuedUtc = ParseUtc(record.IssuedUtc),
                    LeaseExpiresUtc = ParseUtc(record.LeaseExpiresUtc),
                    GraceExpiresUtc = ParseUtc(record.GraceExpiresUtc),
                    LastSuccessUtc = ParseUtc(record.LastSuccessUtc),
                    EntitlementStatus = SafeDefault(record.EntitlementStatus, "unknown"),
                    ActivationStatus = SafeDefault(record.ActivationStatus, "unknown"),
                    Revoked = record.Revoked,
                    RevokedUtc = ParseUtc(record.RevokedUtc),
                    TrialStartedUtc = ParseUtc(record.TrialStartedUtc),
                    TrialExpiresUtc = ParseUtc(record.TrialExpiresUtc),
                    TrialHighestObservedUtc = ParseUtc(record.TrialHighestObservedUtc),
                    TrialConsumed = record.TrialConsumed,
                    TrialClockRollbackDetected = record.TrialClockRollbackDetected,
                    TrialElapsedMs = Math.Max(0L, record.TrialElapsedMs),
                    LeaseRemainingMs = Math.Max(0L, record.LeaseRemainingMs),
                    GraceRemainingMs = Math.Max(0L, record.GraceRemainingMs),
                    CounterLastTickMs = Math.Max(0L, record.CounterLastTickMs),
                    TrustedServerUtc = ParseUtc(record.TrustedServerUtc),
                    TrustedTrialElapsedMs = Math.Max(0L, record.TrustedTrialElapsedMs),
                    TrustedLeaseRemainingMs = Math.Max(0L, record.TrustedLeaseRemainingMs),
                    TrustedGraceRemainingMs = Math.Max(0L, record.TrustedGraceRemainingMs),
                    Status = string.Empty,
                    ConnectivityStatus = "Unknown",
                    Message = string.Empty
                };
            }
            catch { return null; }
        }

        /// <summary>
        /// Charges time before writing so the receipt holds current counters. It reports failure
        /// through the out message instead of throwing.
        /// </summary>
        private bool TrySaveLocked(out string error)
        {
            try
            {
                AdvanceCountersLocked();
                SaveState(_state);
                error = string.Empty;
                return true;
            }
            catch (Exception ex)
            {
                error = ex.Message;
                return false;
            }
        }

        private void TrySaveLockedNoThrow()
        {
            try
            {
                AdvanceCountersLocked();
                SaveState(_state);
            }
            catch { }
        }

        /// <summary>
        /// Builds a schema-3 record from the current fingerprint, guards it, writes it to a unique
        /// temp file and reads it back to verify. It then keeps the previous receipt as .bak and
        /// moves the temp file into place. Per-MAC receipts are deleted once the current one is
        /// written.
        /// </summary>
        private void SaveState(RuntimeState state)
        {
            EnsureStorageDirectory();
            StoredRecord record = new StoredRecord
            {
                SchemaVersion = SchemaVersion,
                PackageCode = _packageCode,
                ProcessorMac = _fingerprint.MacAddress,
                ProcessorModel = _fingerprint.ProcessorModel,
                ProcessorSerial = _fingerprint.ProcessorSerial,
                ProcessorFingerprint = _fingerprint.Hash,
                ProtectedLicenseKey = ProtectV3(state.LicenseKey, "KEY", _fingerprint.MacAddress),
                ProtectedActivationToken = ProtectV3(state.ActivationToken, "TOKEN", _fingerprint.MacAddress),
                LicenseKeyHash = Hash(state.LicenseKey),
                ActivationTokenHash = Hash(state.ActivationToken),
                IssuedUtc = UtcText(state.IssuedUtc),
                LeaseExpiresUtc = UtcText(state.LeaseExpiresUtc),
                GraceExpiresUtc = UtcText(state.GraceExpiresUtc),
                LastSuccessUtc = UtcText(state.LastSuccessUtc),
                EntitlementStatus = SafeDefault(state.EntitlementStatus, "unknown"),
                ActivationStatus = SafeDefault(state.ActivationStatus, "unknown"),
                Revoked = state.Revoked,
                RevokedUtc = UtcText(state.RevokedUtc),
                TrialStartedUtc = UtcText(state.TrialStartedUtc),
                TrialExpiresUtc = UtcText(state.TrialExpiresUtc),
                TrialHighestObservedUtc = UtcText(state.TrialHighestObservedUtc),
                TrialConsumed = state.TrialConsumed,
                TrialClockRollbackDetected = false,
                TrialElapsedMs = Math.Max(0L, state.TrialElapsedMs),
                LeaseRemainingMs = Math.Max(0L, state.LeaseRemainingMs),
                GraceRemainingMs = Math.Max(0L, state.GraceRemainingMs),
                CounterLastTickMs = Math.Max(0L, state.CounterLastTickMs),
                TrustedServerUtc = UtcText(state.TrustedServerUtc),
                TrustedTrialElapsedMs = Math.Max(0L, state.TrustedTrialElapsedMs),
                TrustedLeaseRemainingMs = Math.Max(0L, state.TrustedLeaseRemainingMs),
                TrustedGraceRemainingMs = Math.Max(0L, state.TrustedGraceRemainingMs)
            };
            record.Guard = BuildGuard(record);
            string json = JsonConvert.SerializeObject(record, Formatting.None);
            string path = GetStorePath();
            string tempPath = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            string backupPath = GetBackupPath();
            WriteAllText(tempPath, json);
            StoredRecord reloaded = JsonConvert.DeserializeObject<StoredRecord>(ReadAllText(tempPath));
            // A temp file that does not parse or verify is deleted and the exception goes to the
            // caller, leaving the existing receipt untouched.
            if (reloaded == null || !string.Equals(reloaded.Guard, BuildGuard(reloaded), StringComparison.Ordinal))
            {
                DeleteIfExists(tempPath);
                throw new InvalidOperationException("The temporary license receipt did not verify.");
            }

            try
            {
                // Preserve the prior verified receipt as a .bak, then move the temp store into place.
                DeleteIfExists(backupPath);
                if (File.Exists(path)) File.Move(path, backupPath);
                File.Move(tempPath, path);
                string legacyStorePath = GetLegacyStorePath();
                string legacyBackupPath = GetLegacyBackupPath();
                // Skips deletion when the per-MAC path equals the current store path, which would
                // otherwise delete the file just written.
                if (!string.Equals(legacyStorePath, path, StringComparison.OrdinalIgnoreCase))
                {
                    DeleteIfExists(legacyStorePath);
                    DeleteIfExists(legacyBackupPath);
                }
            }
            finally
            {
                // After a successful move the temp file no longer exists; this only removes it
                // when a move failed.
                DeleteIfExists(tempPath);
            }
        }

        /// <summary>
        /// Encodes through TransformV3 and Base64. Null becomes an empty array, whose Base64 form
        /// is an empty string.
        /// </summary>
        private string ProtectV3(string clearText, string purpose, string processorMac)
        {
            byte[] input = Encoding.UTF8.GetBytes(clearText ?? string.Empty);
            byte[] output = TransformV3(input, purpose, processorMac);
            return Convert.ToBase64String(output);
        }

        private string UnprotectV3(string protectedText, string purpose, string processorMac)
        {
            if (string.IsNullOrWhiteSpace(protectedText)) return string.Empty;
            byte[] input = Convert.FromBase64String(protectedText);
            return Encoding.UTF8.GetString(TransformV3(input, purpose, processorMac));
        }

        /// <summary>
        /// XORs the input with SHA-256 blocks of the salt, schema, package, MAC, purpose and a
        /// block counter. Running it again with the same inputs restores the original bytes. For
        /// example, a 40-byte input uses counter 0 for bytes 0–31 and counter 1 for bytes 32–39.
        /// </summary>
        private byte[] TransformV3(byte[] input, string purpose, string processorMac)
        {
            if (input == null || input.Length == 0) return new byte[0];
            byte[] output = new byte[input.Length];
            int outputOffset = 0;
            int counter = 0;
            string normalizedMac = NormalizeMac(processorMac);
            while (outputOffset < input.Length)
            {
                // Purpose "KEY" or "TOKEN" gives the key and the token different keystreams for
                // the same processor.
                string material = CipherSalt + "|" + SchemaVersion.ToString() + "|" + _packageCode + "|" +
                    normalizedMac + "|" + purpose + "|" + counter.ToString();
                byte[] keystream;
                using (SHA256 sha = SHA256.Create())
                {
                    keystream = sha.ComputeHash(Encoding.UTF8.GetBytes(material));
                }
                for (int i = 0; i < keystream.Length && outputOffset < input.Length; i++, outputOffset++)
                {
                    output[outputOffset] = (byte)(input[outputOffset] ^ keystream[i]);
                }
                counter++;
            }
            return output;
        }

        private string UnprotectLegacy(string protectedText, string purpose, string processorMac, string processorFingerprint)
        {
            if (string.IsNullOrWhiteSpace(protectedText)) return string.Empty;
            byte[] input = Convert.FromBase64String(protectedText);
            byte[] output = TransformLegacy(input, purpose, processorMac, processorFingerprint);
            return Encoding.UTF8.GetString(output);
        }

        private byte[] TransformLegacy(byte[] input, string purpose, string processorMac, string processorFingerprint)
        {
            if (input == null || input.Length == 0) return new byte[0];
            byte[] output = new byte[input.Length];
            int outputOffset = 0;
            int counter = 0;
            while (outputOffset < input.Length)
            {
                string material = CipherSalt + "|" + _packageCode + "|" + NormalizeMac(processorMac) + "|" +
                    Safe(processorFingerprint) + "|" + purpose + "|" + counter.ToString();
                byte[] keystream;
                using (SHA256 sha = SHA256.Create())
                {
                    keystream = sha.ComputeHash(Encoding.UTF8.GetBytes(material));
                }
                for (int i = 0; i < keystream.Length && outputOffset < input.Length; i++, outputOffset++)
                {
                    output[outputOffset] = (byte)(input[outputOffset] ^ keystream[i]);
                }
                counter++;
            }
            return output;
        }

        /// <summary>
        /// SHA-256 over the fields joined with "|" plus GuardSalt. Schema 2 adds the trial
        /// timestamps and flags, and schema 3 adds identity and counters, so a record verifies only
        /// against the field set of its own version.
        /// </summary>
        private string BuildGuard(StoredRecord record)
        {
            string material = record.SchemaVersion + "|" + Safe(record.PackageCode) + "|" + Safe(record.ProcessorMac) + "|" +
                Safe(record.ProcessorFingerprint) + "|" + Safe(record.ProtectedLicenseKey) + "|" + Safe(record.ProtectedActivationToken) + "|" +
                Safe(record.LicenseKeyHash) + "|" + Safe(record.ActivationTokenHash) + "|" + Safe(record.IssuedUtc) + "|" +
                Safe(record.LeaseExpiresUtc) + "|" + Safe(record.GraceExpiresUtc) + "|" + Safe(record.LastSuccessUtc) + "|" +
                Safe(record.EntitlementStatus) + "|" + Safe(record.ActivationStatus) + "|" + record.Revoked.ToString() + "|" +
                Safe(record.RevokedUtc);
            if (record.SchemaVersion >= LegacySchemaVersion2)
            {
                material += "|" + Safe(record.TrialStartedUtc) + "|" + Safe(record.TrialExpiresUtc) + "|" +
                    Safe(record.TrialHighestObservedUtc) + "|" + record.TrialConsumed.ToString() + "|" + record.TrialClockRollbackDetected.ToString();
            }
            if (record.SchemaVersion >= SchemaVersion)
            {
                material += "|" + Safe(record.ProcessorModel) + "|" + Safe(record.ProcessorSerial) + "|" +
                    record.TrialElapsedMs.ToString() + "|" + record.LeaseRemainingMs.ToString() + "|" +
                    record.GraceRemainingMs.ToString() + "|" + record.CounterLastTickMs.ToString() + "|" +
                    Safe(record.TrustedServerUtc) + "|" + record.TrustedTrialElapsedMs.ToString() + "|" +
                    record.TrustedLeaseRemainingMs.ToString() + "|" + record.TrustedGraceRemainingMs.ToString();
            }
            return Hash(material + "|" + GuardSalt);
        }

        /// <summary>
        /// Falls back to the secondary host only on a name-resolution failure of the primary. Any
        /// other WebException, or a failure on the last URL, is rethrown at once; other exception
        /// types are not caught here.
        /// </summary>
        private HttpResult PostWithDnsFallback(string json)
        {
            string[] urls = new string[]
            {
                PrimaryServerBaseUrl + EndpointPath,
                SecondaryServerBaseUrl + EndpointPath
            };
            Exception lastError = null;
            for (int i = 0; i < urls.Length; i++)
            {
                try
                {
                    return PostJson(urls[i], json);
                }
                catch (WebException ex)
                {
                    lastError = ex;
                    if (ex.Status != WebExceptionStatus.NameResolutionFailure || i == urls.Length - 1)
                        throw;
                }
            }
            throw lastError ?? new WebException("No PririVio licensing endpoint was available.");
        }

        /// <summary>
        /// HTTP error statuses are returned as results, not thrown, so ApplyServerResponse can tell
        /// rejection apart from outage. Only failures without any HTTP response propagate.
        /// </summary>
        private HttpResult PostJson(string url, string json)
        {
            Uri uri;
            if (!Uri.TryCreate(url, UriKind.Absolute, out uri) || !string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("The licensing endpoint must use HTTPS.");

            try
            {
                // These ServicePointManager settings apply to the whole process, not just this
                // request. Errors from setting them are ignored.
                ServicePointManager.Expect100Continue = false;
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            }
            catch { }

            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(uri);
            request.Method = "POST";
            request.ContentType = "application/json";
            request.Accept = "application/json";
            request.UserAgent = "PririVio-" + _packageCode + "-Crestron/1";
            request.Timeout = 10000;
            request.ReadWriteTimeout = 10000;
            request.KeepAlive = false;
            // A redirect comes back as a 3xx result, which ApplyServerResponse treats as
            // temporary.
            request.AllowAutoRedirect = false;
            request.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
            byte[] payload = Encoding.UTF8.GetBytes(json ?? string.Empty);
            request.ContentLength = (long)payload.Length;
            using (System.IO.Stream stream = request.GetRequestStream())
            {
                stream.Write(payload, 0, payload.Length);
            }

            try
            {
                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                {
                    return new HttpResult
                    {
                        StatusCode = (int)response.StatusCode,
                        Body = ReadResponseBody(response)
                    };
                }
            }
            catch (WebException ex)
            {
                // A WebException that carries an HTTP response means the server answered with an
                // error status. Its body is still read so the server's message reaches the user.
                HttpWebResponse response = ex.Response as HttpWebResponse;
                if (response == null) throw;
                using (response)
                {
                    return new HttpResult
                    {
                        StatusCode = (int)response.StatusCode,
                        Body = ReadResponseBody(response)
                    };
                }
            }
        }

        /// <summary>
        /// Reads in 2048-character chunks and throws once more than 65,536 characters have been
        /// read. The limit counts decoded characters, not bytes.
        /// </summary>
        private static string ReadResponseBody(HttpWebResponse response)
        {
            using (System.IO.Stream stream = response.GetResponseStream())
            {
                if (stream == null) return string.Empty;
                using (System.IO.StreamReader reader = new System.IO.StreamReader(stream))
                {
                    StringBuilder sb = new StringBuilder();
                    char[] buffer = new char[2048];
                    int read;
                    while ((read = reader.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        if (sb.Length + read > 65536)
                            throw new System.IO.InvalidDataException("Licensing response exceeds 64 KiB.");
                        sb.Append(buffer, 0, read);
                    }
                    return sb.ToString();
                }
            }
        }

        /// <summary>
        /// Starting state with no key and no trial data. The tick field is set so the first
        /// AdvanceCountersLocked measures from now.
        /// </summary>
        private RuntimeState NewState()
        {
            return new RuntimeState
            {
                SourceSchemaVersion = SchemaVersion,
                LicenseKey = string.Empty,
                ActivationToken = string.Empty,
                EntitlementStatus = "not_activated",
                ActivationStatus = "not_activated",
                Status = "LicenseRequired",
                ConnectivityStatus = "Unknown",
                Message = "Enter an PririVio license key to activate this driver.",
                CounterLastTickMs = GetMonotonicMilliseconds()
            };
        }

        /// <summary>
        /// Stores wall-clock timestamps for display. The budget itself is enforced by
        /// TrialElapsedMs, so changing the system clock does not extend the trial.
        /// </summary>
        private void InitializeCommissioningTrialLocked()
        {
            DateTime nowUtc = DateTime.UtcNow;
            _state.TrialStartedUtc = nowUtc;
            _state.TrialExpiresUtc = nowUtc + CommissioningTrialPeriod;
            _state.TrialHighestObservedUtc = nowUtc;
            _state.TrialElapsedMs = 0L;
            _state.TrialConsumed = false;
            _state.TrialClockRollbackDetected = false;
            _state.CounterLastTickMs = GetMonotonicMilliseconds();
            _state.Status = "CommissioningTrial";
            _state.Message = "24-hour commissioning trial active. " +
                FormatRemaining(CommissioningTrialMilliseconds) +
                " remaining. The persisted uptime counter survives driver reloads and processor reboots.";
        }

        /// <summary>
        /// Schema-3 state only needs a tick base. Older schemas are converted from wall-clock
        /// timestamps into remaining-time counters, and the source version is raised to 3 so the
        /// next save writes the new layout.
        /// </summary>
        private void MigrateLoadedStateLocked()
        {
            if (_state.SourceSchemaVersion >= SchemaVersion)
            {
                if (_state.CounterLastTickMs <= 0L)
                {
                    _state.CounterLastTickMs = GetMonotonicMilliseconds();
                }
                return;
            }

            // An older receipt with a token, a last success and a grace time counts as paid. Its
            // trial is treated as fully used, and its counters restart from the full
            // issued-to-expiry durations. For example, issued T, lease T+12h and grace T+72h give
            // 12h and 72h, whatever the current date.
            bool hasServerActivation = !string.IsNullOrWhiteSpace(_state.ActivationToken) &&
                _state.LastSuccessUtc.HasValue && _state.GraceExpiresUtc.HasValue;
            if (hasServerActivation)
            {
                // Preserve only the remaining paid offline interval from older schemas.
                // The old wall-clock commissioning trial must not create a new trial.
                _state.TrialConsumed = true;
                _state.TrialElapsedMs = CommissioningTrialMilliseconds;
                if (_state.IssuedUtc.HasValue && _state.LeaseExpiresUtc.HasValue && _state.GraceExpiresUtc.HasValue)
                {
                    DateTime issued = _state.IssuedUtc.Value.ToUniversalTime();
                    _state.LeaseRemainingMs = DurationMilliseconds(issued, _state.LeaseExpiresUtc.Value);
                    _state.GraceRemainingMs = DurationMilliseconds(issued, _state.GraceExpiresUtc.Value);
                    SetTrustedAnchorLocked(issued);
                }
                else if (_state.LeaseExpiresUtc.HasValue && _state.GraceExpiresUtc.HasValue)
                {
                    _state.LeaseRemainingMs = 0L;
                    _state.GraceRemainingMs = Math.Max(0L,
                        DurationMilliseconds(_state.LeaseExpiresUtc.Value, _state.GraceExpiresUtc.Value));
                }
            }
            else
            {
                // Without activation, the trial elapsed time is the span from start to the highest
                // observed time. For example, started 08:00 and highest seen 14:00 give 21,600,000
                // ms.
                long elapsed = 0L;
                if (_state.TrialStartedUtc.HasValue && _state.TrialHighestObservedUtc.HasValue &&
                    _state.TrialHighestObservedUtc.Value >= _state.TrialStartedUtc.Value)
                {
                    elapsed = DurationMilliseconds(_state.TrialStartedUtc.Value, _state.TrialHighestObservedUtc.Value);
                }
                if (_state.TrialConsumed && !_state.TrialClockRollbackDetected)
                {
                    // A legacy receipt that had already consumed its trial stays fully consumed.
                    elapsed = CommissioningTrialMilliseconds;
                }
                _state.TrialElapsedMs = Clamp(elapsed, 0L, CommissioningTrialMilliseconds);
                // A trial that the old schema marked consumed because of a clock rollback, with
                // budget left, is given its remaining time back.
                if (_state.TrialClockRollbackDetected && _state.TrialElapsedMs < CommissioningTrialMilliseconds)
                {
                    _state.TrialConsumed = false;
                }
                _state.TrialClockRollbackDetected = false;
                if (_state.SourceSchemaVersion <= LegacySchemaVersion1 && !_state.TrialStartedUtc.HasValue &&
                    !_state.TrialHighestObservedUtc.HasValue)
                {
                    // A schema 1 receipt without trial timestamps is treated as an expired trial.
                    _state.TrialConsumed = true;
                    _state.TrialElapsedMs = CommissioningTrialMilliseconds;
                }
            }

            _state.CounterLastTickMs = GetMonotonicMilliseconds();
            _state.SourceSchemaVersion = SchemaVersion;
        }

        /// <summary>
        /// Charges the tick delta since the last call to the trial budget (while the trial is
        /// unused), to lease and grace (while a token exists), and to the three schedule
        /// countdowns. It returns the delta it charged. For example, a stored tick of 1,000 and a
        /// current tick of 61,000 charge 60,000 ms.
        /// </summary>
        private long AdvanceCountersLocked()
        {
            long monotonic = GetMonotonicMilliseconds();
            // A missing base, or 0 from a failed tick read, only records the current tick and
            // charges nothing.
            if (_state.CounterLastTickMs <= 0L)
            {
                _state.CounterLastTickMs = monotonic;
                return 0L;
            }

            long previous = _state.CounterLastTickMs;
            _state.CounterLastTickMs = monotonic;
            // For example, a stored tick of 5,000,000 and a current tick of 20,000 charge nothing.
            // If, after a restart, the current tick is already larger than the stored one, the
            // difference is charged as if no restart had happened.
            if (monotonic < previous)
            {
                // Tick counter wrapped or restarted. Never consume an unknown negative interval;
                // the already-persisted bounded counters remain authoritative.
                return 0L;
            }

            long elapsed = monotonic - previous;
            if (elapsed <= 0L) return 0L;

            if (!_state.TrialConsumed && _state.TrialElapsedMs < CommissioningTrialMilliseconds)
            {
                // Capped at the budget. For example, 86,000,000 plus 600,000 becomes 86,400,000
                // and marks the trial consumed.
                _state.TrialElapsedMs = Clamp(_state.TrialElapsedMs + elapsed, 0L,
                    CommissioningTrialMilliseconds);
                if (_state.TrialElapsedMs >= CommissioningTrialMilliseconds)
                {
                    _state.TrialConsumed = true;
                }
            }

            if (!string.IsNullOrWhiteSpace(_state.ActivationToken))
            {
                _state.LeaseRemainingMs = Math.Max(0L, _state.LeaseRemainingMs - elapsed);
                _state.GraceRemainingMs = Math.Max(0L, _state.GraceRemainingMs - elapsed);
            }

            if (_validationRemainingMs != long.MaxValue)
                _validationRemainingMs = Math.Max(0L, _validationRemainingMs - elapsed);
            if (_paidPersistRemainingMs != long.MaxValue)
                _paidPersistRemainingMs = Math.Max(0L, _paidPersistRemainingMs - elapsed);
            if (_trustedTimeRemainingMs != long.MaxValue)
                _trustedTimeRemainingMs = Math.Max(0L, _trustedTimeRemainingMs - elapsed);
            return elapsed;
        }

        /// <summary>
        /// Charges the interval between two server time readings against the values saved at the
        /// last anchor, and only ever moves counters toward expiry. Server times at or before the
        /// anchor are ignored. This also covers time when the tick counter charged nothing, such as
        /// while the processor was off.
        /// </summary>
        private void ApplyTrustedServerTimeLocked(DateTime trustedUtc)
        {
            DateTime normalized = trustedUtc.ToUniversalTime();
            AdvanceCountersLocked();

            if (_state.TrustedServerUtc.HasValue)
            {
                DateTime anchor = _state.TrustedServerUtc.Value.ToUniversalTime();
                if (normalized <= anchor) return;

                // Charge the elapsed interval between server anchors. Time already consumed
                // remains consumed and only later server observations can move forward.
                long deltaMs = DurationMilliseconds(anchor, normalized);
                if (!_state.TrialConsumed)
                {
                    // Takes the larger of the locally charged time and the time charged by the
                    // server clock. For example, an anchor elapsed time of 2h plus a 3h delta
                    // gives 5h, which replaces a local 4h but not a local 6h.
                    long advanced = Clamp(_state.TrustedTrialElapsedMs + deltaMs, 0L,
                        CommissioningTrialMilliseconds);
                    if (advanced > _state.TrialElapsedMs)
                    {
                        _state.TrialElapsedMs = advanced;
                    }
                    if (_state.TrialElapsedMs >= CommissioningTrialMilliseconds)
                    {
                        _state.TrialConsumed = true;
                    }
                }

                if (!string.IsNullOrWhiteSpace(_state.ActivationToken))
                {
                    // Takes the smaller of the two remaining times. For example, an anchor lease
                    // of 10h and a 3h delta give 7h, which caps a local 8h and leaves a local 6h
                    // unchanged.
                    long leaseAdvanced = Math.Max(0L, _state.TrustedLeaseRemainingMs - deltaMs);
                    long graceAdvanced = Math.Max(0L, _state.TrustedGraceRemainingMs - deltaMs);
                    _state.LeaseRemainingMs = Math.Min(_state.LeaseRemainingMs, leaseAdvanced);
                    _state.GraceRemainingMs = Math.Min(_state.GraceRemainingMs, graceAdvanced);
                }
            }

            SetTrustedAnchorLocked(normalized);
        }

        /// <summary>
        /// Saves the current counters as the baseline for the next server-time comparison, and
        /// never moves the anchor backward. Without an activation it also rebuilds the trial
        /// timestamps from the anchor; for example, an anchor at 12:00 with 3h used gives a start
        /// at 09:00 and an expiry at 09:00 the next day.
        /// </summary>
        private void SetTrustedAnchorLocked(DateTime trustedUtc)
        {
            DateTime normalized = trustedUtc.ToUniversalTime();
            if (_state.TrustedServerUtc.HasValue && normalized < _state.TrustedServerUtc.Value.ToUniversalTime())
                return;
            _state.TrustedServerUtc = normalized;
            _state.TrustedTrialElapsedMs = _state.TrialElapsedMs;
            _state.TrustedLeaseRemainingMs = _state.LeaseRemainingMs;
            _state.TrustedGraceRemainingMs = _state.GraceRemainingMs;
            if (string.IsNullOrWhiteSpace(_state.ActivationToken))
            {
                DateTime derivedStart = normalized -
                    TimeSpan.FromMilliseconds(Math.Min(CommissioningTrialMilliseconds,
                        Math.Max(0L, _state.TrialElapsedMs)));
                _state.TrialStartedUtc = derivedStart;
                _state.TrialExpiresUtc = derivedStart + CommissioningTrialPeriod;
                _state.TrialHighestObservedUtc = normalized;
            }
        }

        /// <summary>
        /// Asks each host in turn for its Date header and returns the first one that parses. Null
        /// means neither host could supply a time.
        /// </summary>
        private DateTime? TryGetTrustedServerUtc()
        {
            string[] urls = new string[] { PrimaryServerBaseUrl + "/", SecondaryServerBaseUrl + "/" };
            for (int i = 0; i < urls.Length; i++)
            {
                DateTime? trusted = TryGetServerDateHeader(urls[i]);
                if (trusted.HasValue) return trusted.Value;
            }
            return null;
        }

        /// <summary>
        /// Uses a HEAD request with a five-second timeout. Only a 2xx response with a parseable
        /// Date header yields a value, read as UTC; errors and other statuses give null, and the
        /// response is always closed.
        /// </summary>
        private static DateTime? TryGetServerDateHeader(string url)
        {
            HttpWebResponse response = null;
            try
            {
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
                request.Method = "HEAD";
                request.Timeout = 5000;
                request.ReadWriteTimeout = 5000;
                request.AllowAutoRedirect = false;
                request.KeepAlive = false;
                request.UserAgent = "PririVio-License-Time/1";
                try
                {
                    response = (HttpWebResponse)request.GetResponse();
                }
                catch (WebException ex)
                {
                    HttpWebResponse errorResponse = ex.Response as HttpWebResponse;
                    if (errorResponse == null) return null;
                    response = errorResponse;
                }

                if ((int)response.StatusCode < 200 || (int)response.StatusCode >= 300) return null;
                string dateHeader = response.Headers["Date"];
                DateTime value;
                if (!string.IsNullOrWhiteSpace(dateHeader) &&
                    DateTime.TryParse(dateHeader, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out value))
                {
                    return value.ToUniversalTime();
                }
            }
            catch { }
            finally
            {
                if (response != null)
                {
                    try { response.Close(); }
                    catch { }
                }
            }
            return null;
        }

        /// <summary>
        /// A cached activation stays usable while a key and token exist, there is no revocation and
        /// grace time is left. The lease counter does not matter here.
        /// </summary>
        private bool HasUsableCachedActivationLocked()
        {
            return HasKeyLocked() && !string.IsNullOrWhiteSpace(_state.ActivationToken) && !_state.Revoked &&
                _state.GraceRemainingMs > 0L;
        }

        private bool IsCommissioningTrialActiveLocked()
        {
            return !_state.TrialConsumed && _state.TrialElapsedMs < CommissioningTrialMilliseconds;
        }

        /// <summary>
        /// Rounds up, so any remainder counts as a full minute; for example, 60,001 ms gives 2.
        /// </summary>
        private static int RemainingMinutesFromMilliseconds(long remainingMs)
        {
            if (remainingMs <= 0L) return 0;
            return (int)Math.Ceiling(remainingMs / 60000.0);
        }

        /// <summary>
        /// Shows days, hours and minutes, and shows at least "1m" while time remains. For example,
        /// 90,061,000 ms gives "1d 1h 1m", and 30,000 ms gives "1m".
        /// </summary>
        private static string FormatRemaining(long remainingMs)
        {
            if (remainingMs <= 0L) return "0m";
            TimeSpan span = TimeSpan.FromMilliseconds(remainingMs);
            if (span.TotalDays >= 1d)
            {
                return ((int)span.TotalDays).ToString() + "d " +
                    span.Hours.ToString() + "h " + span.Minutes.ToString() + "m";
            }
            if (span.TotalHours >= 1d)
            {
                return ((int)span.TotalHours).ToString() + "h " + span.Minutes.ToString() + "m";
            }
            return Math.Max(1, span.Minutes).ToString() + "m";
        }

        /// <summary>
        /// Returns zero for negative or empty spans and caps very long spans at long.MaxValue, so
        /// the result is never negative.
        /// </summary>
        private static long DurationMilliseconds(DateTime start, DateTime end)
        {
            TimeSpan span = end.ToUniversalTime() - start.ToUniversalTime();
            if (span.TotalMilliseconds <= 0d) return 0L;
            if (span.TotalMilliseconds >= long.MaxValue) return long.MaxValue;
            return (long)span.TotalMilliseconds;
        }

        private static long Clamp(long value, long minimum, long maximum)
        {
            if (value < minimum) return minimum;
            if (value > maximum) return maximum;
            return value;
        }

        /// <summary>
        /// Uses the platform tick count as milliseconds, mapped onto 0…4,294,967,295. For example,
        /// a raw -1 becomes 4,294,967,295. Returns 0 if the tick count cannot be read, which
        /// AdvanceCountersLocked treats as "no base".
        /// </summary>
        private static long GetMonotonicMilliseconds()
        {
            try
            {
                long ticks = Convert.ToInt64(CrestronEnvironment.TickCount);
                // The tick count is an unsigned 32-bit value exposed as a signed Int32.
                // Convert its sign bit back to the unsigned base required by the wrap calculation.
                if (ticks < 0L && ticks >= -2147483648L)
                {
                    ticks += 4294967296L;
                }
                return ticks;
            }
            catch { return 0L; }
        }

        private bool HasKeyLocked() { return !string.IsNullOrWhiteSpace(_state.LicenseKey); }

        /// <summary>
        /// Used while _sync is held. The handlers, and the GetSnapshot they trigger, run on a pool
        /// thread instead of inside the caller's lock.
        /// </summary>
        private void NotifyAfterUnlock()
        {
            ThreadPool.QueueUserWorkItem(delegate(object ignored) { NotifyStateChanged(); });
        }

        /// <summary>
        /// Copies the delegate first so that it stays stable while it runs. Building the snapshot
        /// starts the client if needed, and every exception, including those from a disposed
        /// client, is swallowed.
        /// </summary>
        private void NotifyStateChanged()
        {
            try
            {
                Action<Snapshot> handler = StateChanged;
                if (handler == null) return;
                Snapshot snapshot = GetSnapshot();
                Delegate[] handlers = handler.GetInvocationList();
                for (int i = 0; i < handlers.Length; i++)
                {
                    try { ((Action<Snapshot>)handlers[i]).Invoke(snapshot); }
                    catch { }
                }
            }
            catch { }
        }

        private string GetStorePath()
        {
            return StorageDirectory + "/" + SafeFile(_packageCode) + ".license.json";
        }

        private string GetBackupPath() { return GetStorePath() + ".bak"; }

        /// <summary>
        /// Path used by older versions, with one file per package and MAC. It needs _fingerprint to
        /// be set.
        /// </summary>
        private string GetLegacyStorePath() { return StorageDirectory + "/" + SafeFile(_packageCode) + "_" + SafeFile(_fingerprint.MacAddress) + ".license.json"; }

        private string GetLegacyBackupPath() { return GetLegacyStorePath() + ".bak"; }

        private static void EnsureStorageDirectory()
        {
            if (!Directory.Exists(StorageDirectory)) Directory.CreateDirectory(StorageDirectory);
        }

        /// <summary>
        /// Shares the 65,536-character limit with response reading, so an oversized receipt throws
        /// and TryLoadPath rejects it.
        /// </summary>
        private static string ReadAllText(string path)
        {
            using (StreamReader reader = new StreamReader(path, Encoding.UTF8, true))
            {
                StringBuilder sb = new StringBuilder();
                char[] buffer = new char[2048];
                int read;
                while ((read = reader.Read(buffer, 0, buffer.Length)) > 0)
                {
                    if (sb.Length + read > 65536)
                        throw new System.IO.InvalidDataException("Licensing response exceeds 64 KiB.");
                    sb.Append(buffer, 0, read);
                }
                return sb.ToString();
            }
        }

        /// <summary>
        /// Overwrites any existing file at the path with UTF-8 text.
        /// </summary>
        private static void WriteAllText(string path, string value)
        {
            using (StreamWriter writer = new StreamWriter(path, false, Encoding.UTF8))
            {
                writer.Write(value ?? string.Empty); writer.Flush();
            }
        }

        private static void DeleteIfExists(string path)
        {
            try { if (File.Exists(path)) File.Delete(path); }
            catch { }
        }

        /// <summary>
        /// Upper-cases, trims and allows only letters, digits, "_" and "-", up to 32 characters.
        /// Any other character makes the whole result empty rather than being removed.
        /// </summary>
        private static string NormalizePackageCode(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return string.Empty;
            StringBuilder sb = new StringBuilder();
            string trimmed = value.Trim().ToUpperInvariant();
            for (int i = 0; i < trimmed.Length; i++)
            {
                char ch = trimmed[i];
                if (char.IsLetterOrDigit(ch) || ch == '_' || ch == '-') sb.Append(ch);
                else return string.Empty;
            }
            return sb.Length <= 32 ? sb.ToString() : string.Empty;
        }

        /// <summary>
        /// Returns the first IPv4 address of the first up, non-loopback interface in enumeration
        /// order, or an empty string.
        /// </summary>
        public static string GetLocalIPv4Address()
        {
            try
            {
                NetworkInterface[] interfaces = NetworkInterface.GetAllNetworkInterfaces();
                foreach (NetworkInterface networkInterface in interfaces)
                {
                    if (networkInterface == null || networkInterface.NetworkInterfaceType == NetworkInterfaceType.Loopback ||
                        networkInterface.OperationalStatus != OperationalStatus.Up) continue;
                    IPInterfaceProperties properties = networkInterface.GetIPProperties();
                    if (properties == null || properties.UnicastAddresses == null) continue;
                    foreach (UnicastIPAddressInformation address in properties.UnicastAddresses)
                    {
                        if (address != null && address.Address != null &&
                            address.Address.AddressFamily == AddressFamily.InterNetwork)
                        {
                            return address.Address.ToString();
                        }
                    }
                }
            }
            catch { }
            return string.Empty;
        }

        /// <summary>
        /// Takes the first up interface with a six-byte physical address, in enumeration order,
        /// formatted like "00:1A:2B:3C:4D:5E". Returns UNKNOWN when none qualifies or enumeration
        /// throws.
        /// </summary>
        public static string GetProcessorMacAddress()
        {
            try
            {
                NetworkInterface[] interfaces = NetworkInterface.GetAllNetworkInterfaces();
                foreach (NetworkInterface networkInterface in interfaces)
                {
                    if (networkInterface == null || networkInterface.OperationalStatus != OperationalStatus.Up) continue;
                    PhysicalAddress address = networkInterface.GetPhysicalAddress();
                    byte[] bytes = address == null ? null : address.GetAddressBytes();
                    if (bytes == null || bytes.Length != 6) continue;
                    StringBuilder sb = new StringBuilder(17);
                    for (int i = 0; i < bytes.Length; i++)
                    {
                        if (i > 0) sb.Append(':');
                        sb.Append(bytes[i].ToString("X2"));
                    }
                    string formatted = NormalizeMac(sb.ToString());
                    if (!string.Equals(formatted, "UNKNOWN", StringComparison.OrdinalIgnoreCase)) return formatted;
                }
            }
            catch { }
            return "UNKNOWN";
        }

        /// <summary>
        /// Rebuilds a legacy fingerprint by trying candidate models with the current MAC and serial
        /// until the hash matches the stored one. The current, console and platform models come
        /// first, followed by a fixed list of model names. A missing serial or stored hash gives up
        /// at once.
        /// </summary>
        private bool TryRecoverLegacyFingerprint(string processorMac, string storedHash, out FingerprintInfo recovered)
        {
            recovered = null;
            string normalizedMac = NormalizeMac(processorMac);
            string serial = NormalizeComponent(GetProcessorSerial());
            if (normalizedMac == "UNKNOWN" || serial == "UNKNOWN") return false;
            if (string.IsNullOrWhiteSpace(storedHash)) return false;

            List<string> models = new List<string>();
            AddUniqueModel(models, _fingerprint == null ? string.Empty : _fingerprint.ProcessorModel);
            AddUniqueModel(models, GetProcessorModel());
            try { AddUniqueModel(models, Convert.ToString(CrestronEnvironment.DevicePlatform)); }
            catch { }

            string[] knownModels = new string[] { "DIN-AP4-R", "MC4-R-I", "CP4-R", "MC4-R", "PC4-R", "DIN-AP4", "CP4N", "RMC4", "CP4", "MC4", "AV4", "PRO4", "CP3" };
            for (int i = 0; i < knownModels.Length; i++) AddUniqueModel(models, knownModels[i]);

            for (int i = 0; i < models.Count; i++)
            {
                string model = NormalizeComponent(models[i]);
                if (model == "UNKNOWN") continue;
                string canonical = FingerprintVersion + "|" + _packageCode + "|" + normalizedMac + "|" + serial + "|" + model;
                string candidateHash = Hash(canonical);
                if (!string.Equals(candidateHash, storedHash, StringComparison.OrdinalIgnoreCase)) continue;
                recovered = new FingerprintInfo
                {
                    Version = FingerprintVersion,
                    MacAddress = normalizedMac,
                    ProcessorModel = model,
                    ProcessorSerial = serial,
                    Hash = candidateHash
                };
                return true;
            }
            return false;
        }

        /// <summary>
        /// Adds a model in normalized form and skips UNKNOWN values and duplicates that differ only
        /// in case or surrounding spaces.
        /// </summary>
        private static void AddUniqueModel(List<string> models, string value)
        {
            if (models == null) return;
            string normalized = NormalizeComponent(value);
            if (normalized == "UNKNOWN") return;
            for (int i = 0; i < models.Count; i++)
            {
                if (string.Equals(NormalizeComponent(models[i]), normalized, StringComparison.OrdinalIgnoreCase)) return;
            }
            models.Add(normalized);
        }

        /// <summary>
        /// Checks every non-loopback interface, whether up or not, because a receipt should still
        /// match when the interface that wrote it is down.
        /// </summary>
        private static bool IsCurrentProcessorMac(string expectedMac)
        {
            string normalized = NormalizeMac(expectedMac);
            if (normalized == "UNKNOWN") return false;
            try
            {
                NetworkInterface[] interfaces = NetworkInterface.GetAllNetworkInterfaces();
                foreach (NetworkInterface networkInterface in interfaces)
                {
                    if (networkInterface == null || networkInterface.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
                    PhysicalAddress address = networkInterface.GetPhysicalAddress();
                    byte[] bytes = address == null ? null : address.GetAddressBytes();
                    if (bytes == null || bytes.Length != 6) continue;
                    StringBuilder sb = new StringBuilder(17);
                    for (int i = 0; i < bytes.Length; i++)
                    {
                        if (i > 0) sb.Append(':');
                        sb.Append(bytes[i].ToString("X2"));
                    }
                    if (string.Equals(NormalizeMac(sb.ToString()), normalized, StringComparison.OrdinalIgnoreCase))
                        return true;
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Returns the cached model if one is set. Otherwise it runs the console command "ver" and
        /// matches a known model, and falls back to the device platform name. A found value is
        /// cached for all instances; UNKNOWN is not cached, so later calls try again.
        /// </summary>
        public static string GetProcessorModel()
        {
            lock (ProcessorDiagnosticsSync)
            {
                if (!string.IsNullOrWhiteSpace(_cachedProcessorModel) &&
                    !string.Equals(_cachedProcessorModel, "UNKNOWN", StringComparison.OrdinalIgnoreCase))
                    return _cachedProcessorModel;

                string response = string.Empty;
                try
                {
                    if (CrestronConsole.SendControlSystemCommand("ver", ref response))
                    {
                        string detected = ParseProcessorModel(response);
                        if (!string.Equals(detected, "UNKNOWN", StringComparison.OrdinalIgnoreCase))
                        {
                            _cachedProcessorModel = detected;
                            return detected;
                        }
                    }
                }
                catch { }

                try
                {
                    string platform = Convert.ToString(CrestronEnvironment.DevicePlatform);
                    if (!string.IsNullOrWhiteSpace(platform))
                    {
                        _cachedProcessorModel = NormalizeComponent(platform);
                        return _cachedProcessorModel;
                    }
                }
                catch { }

                return "UNKNOWN";
            }
        }

        public static string GetProcessorSerial()
        {
            try
            {
                string serial = Convert.ToString(CrestronEnvironment.SystemInfo.SerialNumber);
                return string.IsNullOrWhiteSpace(serial) ? "UNKNOWN" : serial.Trim();
            }
            catch { return "UNKNOWN"; }
        }

        public static void ClearProcessorDiagnosticsCache()
        {
            lock (ProcessorDiagnosticsSync) { _cachedProcessorModel = string.Empty; }
        }

        /// <summary>
        /// Returns the first list entry that appears in the upper-cased console reply. Longer names
        /// come before their prefixes, so a reply containing "CP4N" yields "CP4N" and not "CP4".
        /// </summary>
        internal static string ParseProcessorModel(string response)
        {
            if (string.IsNullOrWhiteSpace(response)) return "UNKNOWN";
            string value = response.ToUpperInvariant();
            string[] models = new string[]
            {
                "DIN-AP4-R", "MC4-R-I", "CP4-R", "MC4-R", "PC4-R", "DIN-AP4",
                "CP4N", "RMC4", "CP4", "MC4", "AV4", "PRO4", "CP3"
            };
            for (int i = 0; i < models.Length; i++)
            {
                if (value.IndexOf(models[i], StringComparison.OrdinalIgnoreCase) >= 0) return models[i];
            }
            return "UNKNOWN";
        }

        /// <summary>
        /// Keeps only hex digits, upper-cases them and needs exactly 12. For example,
        /// "00-1a-2b-3c-4d-5e" gives "00:1A:2B:3C:4D:5E", while "1234" gives UNKNOWN.
        /// </summary>
        public static string NormalizeMac(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return "UNKNOWN";
            StringBuilder sb = new StringBuilder(12);
            foreach (char ch in value) if (Uri.IsHexDigit(ch)) sb.Append(char.ToUpperInvariant(ch));
            if (sb.Length != 12) return "UNKNOWN";
            return string.Format("{0}:{1}:{2}:{3}:{4}:{5}", sb.ToString(0, 2), sb.ToString(2, 2), sb.ToString(4, 2), sb.ToString(6, 2), sb.ToString(8, 2), sb.ToString(10, 2));
        }

        /// <summary>
        /// Maps blank input to UNKNOWN, upper-cases the rest and cuts it to 128 characters, so
        /// stored and live values compare the same way.
        /// </summary>
        private static string NormalizeComponent(string value)
        {
            string normalized = string.IsNullOrWhiteSpace(value) ? "UNKNOWN" : value.Trim().ToUpperInvariant();
            return normalized.Length > 128 ? normalized.Substring(0, 128) : normalized;
        }

        private static string NormalizeLicenseKey(string value)
        {
            return string.IsNullOrWhiteSpace(value) ? string.Empty : value.Trim().ToUpperInvariant();
        }

        /// <summary>
        /// Expects a key that is already trimmed and upper-cased. For example, "ABCD-EFGH-IJKL"
        /// passes, while "ABCD EFGH" (space) or an 11-character key fails.
        /// </summary>
        private static bool IsLicenseKeyFormatAllowed(string value)
        {
            if (string.IsNullOrWhiteSpace(value) || value.Length < 12 || value.Length > 128) return false;
            foreach (char ch in value)
            {
                if (!char.IsLetterOrDigit(ch) && ch != '-') return false;
            }
            return true;
        }

        /// <summary>
        /// Lowercase hex SHA-256 of the UTF-8 text, with null treated as empty.
        /// </summary>
        private static string Hash(string value)
        {
            using (SHA256 sha = SHA256.Create())
            {
                byte[] bytes = sha.ComputeHash(Encoding.UTF8.GetBytes(value ?? string.Empty));
                StringBuilder sb = new StringBuilder(bytes.Length * 2);
                foreach (byte b in bytes) sb.Append(b.ToString("x2"));
                return sb.ToString();
            }
        }

        private static string SafeRead(Func<string> reader)
        {
            try
            {
                string value = reader();
                return string.IsNullOrWhiteSpace(value) ? "UNKNOWN" : value;
            }
            catch { return "UNKNOWN"; }
        }

        /// <summary>
        /// Replaces each character other than a letter, digit, "-" or "_" with "_". For example, a
        /// MAC "00:1A" becomes "00_1A", and an empty input gives "unknown".
        /// </summary>
        private static string SafeFile(string value)
        {
            StringBuilder sb = new StringBuilder();
            string text = Safe(value);
            for (int i = 0; i < text.Length; i++)
            {
                char ch = text[i];
                sb.Append(char.IsLetterOrDigit(ch) || ch == '-' || ch == '_' ? ch : '_');
            }
            return sb.Length == 0 ? "unknown" : sb.ToString();
        }

        /// <summary>
        /// Keys of eight characters or fewer only report "Configured". Longer keys show their first
        /// 3 and last 4 characters; for example, "ABCD-EFGH-IJKL" gives "ABC••••••IJKL".
        /// </summary>
        private static string MaskKey(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return "Not configured";
            string trimmed = value.Trim();
            if (trimmed.Length <= 8) return "Configured";
            return trimmed.Substring(0, Math.Min(3, trimmed.Length)) + "••••••" + trimmed.Substring(trimmed.Length - 4);
        }

        /// <summary>
        /// Shortens a 64-character hash to its first 8 and last 8 characters around an ellipsis.
        /// Values of 16 characters or fewer are returned whole.
        /// </summary>
        private static string ShortHash(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return "Unknown";
            return value.Length <= 16 ? value : value.Substring(0, 8) + "…" + value.Substring(value.Length - 8);
        }

        private static string UtcText(DateTime? value)
        {
            return value.HasValue ? value.Value.ToUniversalTime().ToString("O") : string.Empty;
        }

        /// <summary>
        /// Parses round-trip ("O") text written by UtcText and returns it as UTC. Blank or
        /// unparseable text gives null.
        /// </summary>
        private static DateTime? ParseUtc(string value)
        {
            DateTime parsed;
            return !string.IsNullOrWhiteSpace(value) && DateTime.TryParse(value, null, DateTimeStyles.RoundtripKind, out parsed) ? parsed.ToUniversalTime() : (DateTime?)null;
        }

        private static string FormatUtc(DateTime? value)
        {
            return value.HasValue ? value.Value.ToUniversalTime().ToString("yyyy-MM-dd HH:mm 'UTC'") : "Unknown";
        }

        private static string SafeDefault(string value, string fallback)
        {
            return string.IsNullOrWhiteSpace(value) ? fallback : value.Trim();
        }

        private static string Safe(string value) { return value ?? string.Empty; }

        private void ThrowIfDisposed()
        {
            if (_disposed) throw new ObjectDisposedException("PririVioLicenseClient");
        }

        /// <summary>
        /// Charges and saves the counters once more, then marks the client disposed. Raising the
        /// revision discards any validation reply still in flight, and clearing the event stops
        /// queued notifications from reaching listeners. Later public calls throw
        /// ObjectDisposedException.
        /// </summary>
        public void Dispose()
        {
            lock (_sync)
            {
                if (_disposed) return;
                if (_started)
                {
                    AdvanceCountersLocked();
                    TrySaveLockedNoThrow();
                }
                _disposed = true;
                _credentialRevision++;
                StateChanged = null;
                if (_timer != null) _timer.Dispose();
                _timer = null;
            }
        }

        /// <summary>
        /// A detached copy of state for listeners and UI. Changing it has no effect on the client.
        /// </summary>
        public sealed class Snapshot
        {
            public string PackageCode { get; set; }
            public string PackageName { get; set; }
            public string DriverVersion { get; set; }
            public string Status { get; set; }
            public string ConnectivityStatus { get; set; }
            public string Message { get; set; }
            public string ProcessorMac { get; set; }
            public string ProcessorModel { get; set; }
            public string ProcessorSerial { get; set; }
            public string ProcessorFingerprint { get; set; }
            public string MaskedLicenseKey { get; set; }
            public bool KeyConfigured { get; set; }
            public bool RuntimeLicensed { get; set; }
            public bool CommissioningTrialActive { get; set; }
            public DateTime? CommissioningTrialStartedUtc { get; set; }
            public DateTime? CommissioningTrialExpiresUtc { get; set; }
            public int CommissioningTrialRemainingMinutes { get; set; }
            public int CommissioningTrialElapsedMinutes { get; set; }
            public bool CommissioningTrialConsumed { get; set; }
            public bool CommissioningTrialClockRollbackDetected { get; set; }
            public bool Revoked { get; set; }
            public string EntitlementStatus { get; set; }
            public string ActivationStatus { get; set; }
            public DateTime? LeaseExpiresUtc { get; set; }
            public DateTime? GraceExpiresUtc { get; set; }
            public int LeaseRemainingMinutes { get; set; }
            public int GraceRemainingMinutes { get; set; }
            public string ClockAuthority { get; set; }
            public DateTime? TrustedServerUtc { get; set; }
            public DateTime? LastCheckUtc { get; set; }
            public DateTime? LastSuccessUtc { get; set; }
            public string EndpointUrl { get; set; }
            public string AccountUrl { get; set; }
        }

        /// <summary>
        /// Result of a public operation. Message is never null.
        /// </summary>
        public sealed class OperationResult
        {
            public bool Success { get; set; }
            public string Message { get; set; }
            public static OperationResult Ok(string message) { return new OperationResult { Success = true, Message = message ?? string.Empty }; }
            public static OperationResult Fail(string message) { return new OperationResult { Success = false, Message = message ?? string.Empty }; }
        }

        /// <summary>
        /// In-memory license state, guarded by _sync. The Trusted* fields hold the counter values
        /// saved at the last server time anchor, and the others are the current counters and
        /// display texts.
        /// </summary>
        private sealed class RuntimeState
        {
            public int SourceSchemaVersion;
            public string LicenseKey;
            public string ActivationToken;
            public string Status;
            public string ConnectivityStatus;
            public string Message;
            public string EntitlementStatus;
            public string ActivationStatus;
            public DateTime? IssuedUtc;
            public DateTime? LeaseExpiresUtc;
            public DateTime? GraceExpiresUtc;
            public DateTime? LastCheckUtc;
            public DateTime? LastSuccessUtc;
            public bool Revoked;
            public DateTime? RevokedUtc;
            public DateTime? TrialStartedUtc;
            public DateTime? TrialExpiresUtc;
            public DateTime? TrialHighestObservedUtc;
            public bool TrialClockRollbackDetected;
            public long TrialElapsedMs;
            public long LeaseRemainingMs;
            public long GraceRemainingMs;
            public long CounterLastTickMs;
            public DateTime? TrustedServerUtc;
            public long TrustedTrialElapsedMs;
            public long TrustedLeaseRemainingMs;
            public long TrustedGraceRemainingMs;
            public bool TrialConsumed;
            public bool RuntimeLicensed;
        }

        private sealed class FingerprintInfo
        {
            public int Version;
            public string MacAddress;
            public string ProcessorModel;
            public string ProcessorSerial;
            public string Hash;
        }

        /// <summary>
        /// Layout of the receipt file on disk. The JSON property names must stay as they are for
        /// existing receipts to load, and every value covered by BuildGuard must round-trip
        /// unchanged for the guard to verify.
        /// </summary>
        private sealed class StoredRecord
        {
            [JsonProperty("schema_version")] public int SchemaVersion { get; set; }
            [JsonProperty("package_code")] public string PackageCode { get; set; }
            [JsonProperty("processor_mac")] public string ProcessorMac { get; set; }
            [JsonProperty("processor_fingerprint")] public string ProcessorFingerprint { get; set; }
            [JsonProperty("processor_model")] public string ProcessorModel { get; set; }
            [JsonProperty("processor_serial")] public string ProcessorSerial { get; set; }
            [JsonProperty("protected_license_key")] public string ProtectedLicenseKey { get; set; }
            [JsonProperty("protected_activation_token")] public string ProtectedActivationToken { get; set; }
            [JsonProperty("license_key_hash")] public string LicenseKeyHash { get; set; }
            [JsonProperty("activation_token_hash")] public string ActivationTokenHash { get; set; }
            [JsonProperty("issued_utc")] public string IssuedUtc { get; set; }
            [JsonProperty("lease_expires_utc")] public string LeaseExpiresUtc { get; set; }
            [JsonProperty("grace_expires_utc")] public string GraceExpiresUtc { get; set; }
            [JsonProperty("last_success_utc")] public string LastSuccessUtc { get; set; }
            [JsonProperty("entitlement_status")] public string EntitlementStatus { get; set; }
            [JsonProperty("activation_status")] public string ActivationStatus { get; set; }
            [JsonProperty("revoked")] public bool Revoked { get; set; }
            [JsonProperty("revoked_utc")] public string RevokedUtc { get; set; }
            [JsonProperty("trial_started_utc")] public string TrialStartedUtc { get; set; }
            [JsonProperty("trial_expires_utc")] public string TrialExpiresUtc { get; set; }
            [JsonProperty("trial_highest_observed_utc")] public string TrialHighestObservedUtc { get; set; }
            [JsonProperty("trial_consumed")] public bool TrialConsumed { get; set; }
            [JsonProperty("trial_clock_rollback_detected")] public bool TrialClockRollbackDetected { get; set; }
            [JsonProperty("trial_elapsed_ms")] public long TrialElapsedMs { get; set; }
            [JsonProperty("lease_remaining_ms")] public long LeaseRemainingMs { get; set; }
            [JsonProperty("grace_remaining_ms")] public long GraceRemainingMs { get; set; }
            [JsonProperty("counter_last_tick_ms")] public long CounterLastTickMs { get; set; }
            [JsonProperty("trusted_server_utc")] public string TrustedServerUtc { get; set; }
            [JsonProperty("trusted_trial_elapsed_ms")] public long TrustedTrialElapsedMs { get; set; }
            [JsonProperty("trusted_lease_remaining_ms")] public long TrustedLeaseRemainingMs { get; set; }
            [JsonProperty("trusted_grace_remaining_ms")] public long TrustedGraceRemainingMs { get; set; }
            [JsonProperty("guard")] public string Guard { get; set; }
        }

        /// <summary>
        /// Body posted to the validation endpoint, serialized with snake_case property names.
        /// </summary>
        private sealed class ValidateRequest
        {
            [JsonProperty("mac_address")] public string MacAddress { get; set; }
            [JsonProperty("license_key")] public string LicenseKey { get; set; }
            [JsonProperty("package_code")] public string PackageCode { get; set; }
            [JsonProperty("fingerprint_version")] public int FingerprintVersion { get; set; }
            [JsonProperty("processor_fingerprint")] public string ProcessorFingerprint { get; set; }
            [JsonProperty("processor_model")] public string ProcessorModel { get; set; }
            [JsonProperty("processor_serial")] public string ProcessorSerial { get; set; }
            [JsonProperty("driver_version")] public string DriverVersion { get; set; }
            [JsonProperty("activation_token")] public string ActivationToken { get; set; }
        }

        /// <summary>
        /// Fields the service reply may carry. Missing timestamps stay null and are rejected by
        /// ValidateSuccessfulResponseLocked.
        /// </summary>
        private sealed class ValidateResponse
        {
            [JsonProperty("ok")] public bool Ok { get; set; }
            [JsonProperty("message")] public string Message { get; set; }
            [JsonProperty("status")] public string Status { get; set; }
            [JsonProperty("package_code")] public string PackageCode { get; set; }
            [JsonProperty("mac_address")] public string MacAddress { get; set; }
            [JsonProperty("fingerprint_version")] public int FingerprintVersion { get; set; }
            [JsonProperty("processor_fingerprint")] public string ProcessorFingerprint { get; set; }
            [JsonProperty("activation_token")] public string ActivationToken { get; set; }
            [JsonProperty("issued_at")] public DateTime? IssuedAt { get; set; }
            [JsonProperty("lease_expires_at")] public DateTime? LeaseExpiresAt { get; set; }
            [JsonProperty("grace_expires_at")] public DateTime? GraceExpiresAt { get; set; }
            [JsonProperty("entitlement_status")] public string EntitlementStatus { get; set; }
            [JsonProperty("activation_status")] public string ActivationStatus { get; set; }
            [JsonProperty("revoked")] public bool Revoked { get; set; }
            [JsonProperty("revoked_at")] public DateTime? RevokedAt { get; set; }
        }

        /// <summary>
        /// Status code and body of one HTTP exchange, including error statuses.
        /// </summary>
        private sealed class HttpResult
        {
            public int StatusCode;
            public string Body;
        }
    }
}
