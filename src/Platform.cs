/*
 * Holds back configuration change events from a managed child's configuration controller until its
 * identity is proven, and defines the wrapper that applies that gate. The wrapper forwards calls
 * to the inner controller but routes list-changed and items-updated events through the guard,
 * which drops and counts them while held. The guard releases once migration reports complete and a
 * fresh saved snapshot of the child matches the captured host and room and the canonical runtime
 * metadata. Release is a latch, so later events skip the checks. Reads are forwarded whether or
 * not the guard is held; while it is held they are only logged.
 */
using Crestron.DeviceDrivers.EntityModel;
using System.Security.Cryptography;
using System.Collections.Generic;
using System;
using System.Linq;
using System.Threading;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.EntityModel.Data.DeviceConfiguration;
using Crestron.DeviceDrivers.EntityModel.Data.DeviceDiscovery;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;
using Definitions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Crestron.SimplSharp;

using CONFIGURATIONITEMBASEATTRIBUTEID = Crestron.DeviceDrivers.EntityModel.Data.DeviceConfiguration.ConfigurationItemBaseAttributeIds;
using STRINGCONFIGURATIONITEMATTRIBUTEID = Crestron.DeviceDrivers.EntityModel.Data.DeviceConfiguration.StringConfigurationItemAttributeIds;
using LISTCONFIGURATIONITEMATTRIBUTEID = Crestron.DeviceDrivers.EntityModel.Data.DeviceConfiguration.ListConfigurationItemAttributeIds;
using BOOLEANCONFIGURATIONITEMATTRIBUTEID = Crestron.DeviceDrivers.EntityModel.Data.DeviceConfiguration.BooleanConfigurationItemAttributeIds;
using PRIMITIVECONFIGURATIONITEMATTRIBUTEID = Crestron.DeviceDrivers.EntityModel.Data.DeviceConfiguration.PrimitiveConfigurationItemAttributeIds;

using DRIVERMETHODID = Definitions.Definitions.DriverMethodIds;
using CONFIGURATIONITEMID = Definitions.Definitions.ConfigurationItemIds;
namespace VELLERA;

public partial class Platform : ReflectedAttributeDriverEntity
{
    private sealed partial class ManagedConfigurationIdentityEventGuard
    {
        /// <summary>
        /// Checks run in order, and the first failure returns its reason through Held. For example,
        /// a phase of "pending" yields the reason "MigrationPhase:pending".
        /// </summary>
        public bool CanForward()
        {
            // While _released is nonzero, none of the checks below run.
            if (Volatile.Read(ref _released) != 0) return true;
            var state = _owner.ReadManagedIdentityFastMigrationState();
            if (state == null) return Held("MigrationStateUnavailable");
            if (!string.Equals(state.Phase, "complete", StringComparison.OrdinalIgnoreCase)) return Held("MigrationPhase:" + state.Phase);
            Dictionary<string, VELLERA.SavedChildIdentityAudit.Child> children;
            if (!VELLERA.LegacyInstallerSettingsMode.TryGetFreshSavedChildMetadataSnapshot(_owner._driverId, out children)) return Held("FreshSnapshotUnavailable");
            if (children == null) return Held("FreshSnapshotNull");
            VELLERA.SavedChildIdentityAudit.Child child;
            if (!children.TryGetValue(_controller, out child) || child == null) return Held("FreshChildUnavailable");
            // Compares the snapshot against the host and room captured for this guard, so a child
            // moved to another host or room stays held.
            if (child.HostId != _host || child.RoomId != _room) return Held("OriginalHostOrRoomChanged");
            PlatformManagedDevice expected;
            if (!_owner.TryGetCanonicalManagedMetadata(_controller, out expected)) return Held("CanonicalRuntimeMetadataUnavailable");
            // Both the saved fields and the manifest value must match the canonical entry. The
            // snapshot's controller ID is compared to the expected serial number.
            if (!SavedMetadataMatchesCanonical(child, expected) || !ManifestMetadataEquals(child.ControllerId, expected.SerialNumber)) return Held("FreshIdentityNotCanonical");
            // Exchange makes the release happen once: only the caller that flips 0 to 1 logs
            // RELEASED, and concurrent callers still return true. Events suppressed before release
            // are not replayed.
            if (Interlocked.Exchange(ref _released, 1) == 0) LogDebug("[CFG-IDENTITY-GUARD][RELEASED] DriverId=[" + _owner._driverId + "], HostId=[" + _host + "], ControllerId=[" + _controller + "], " + _owner.ConfigurationGuardPairContext(_controller) + ", Evidence=[MigrationComplete+FreshCanonicalIdentity], " + CounterContext() + ", ReplayDroppedEvents=[false]");
            return true;
        }

        private string CounterContext()
        {
            return "SuppressedItemsUpdatedCount=["
                + Volatile.Read(ref _suppressedValueEvents).ToString()
                + "], SuppressedListChangedCount=["
                + Volatile.Read(ref _suppressedListEvents).ToString()
                + "]";
        }

        private bool Held(string reason)
        {
            // Logs only when the reason differs from the last one stored and the controller is in
            // a target pair, so repeated polls with the same reason stay silent. The string
            // comparison is by value.
            if (Interlocked.Exchange(ref _lastHeldReason, reason) != reason && _owner.ConfigurationGuardPairContext(_controller) != "TargetPair=[none]")
                LogDebug("[CFG-IDENTITY-GUARD][HELD] DriverId=[" + _owner._driverId + "], HostId=[" + _host + "], ControllerId=[" + _controller + "], " + _owner.ConfigurationGuardPairContext(_controller) + ", ReleaseRejectedReason=[" + reason + "], " + CounterContext());
            return false;
        }

        public bool AllowEvent(bool list, IEnumerable<string> itemIds = null, string eventControllerId = null)
        {
            if (CanForward()) return true;
            // Keeps a separate counter for each event kind, and the incremented value decides the
            // logging below.
            int count = list ? Interlocked.Increment(ref _suppressedListEvents) : Interlocked.Increment(ref _suppressedValueEvents);
            // The first suppressed event of each kind is always logged; later ones are logged only
            // when the controller is in a target pair. Suppressed events are dropped, not queued.
            if (count == 1 || _owner.ConfigurationGuardPairContext(_controller) != "TargetPair=[none]")
                LogDebug("[CFG-IDENTITY-GUARD][SUPPRESSED] DriverId=[" + _owner._driverId + "], HostId=[" + _host + "], ControllerId=[" + _controller + "], Event=["
                    + (list ? "ConfigurationListChanged" : "ConfigurationItemsUpdated")
                    + "], " + _owner.ConfigurationGuardPairContext(_controller) + ", EventControllerId=[" + eventControllerId + "], ItemIds=["
                    + string.Join(",", itemIds ?? Enumerable.Empty<string>())
                    + "], " + CounterContext() + ", QueuedForReplay=[false]");
            return false;
        }

        public void RecordCounters(string reason)
        {
            // Called when the transport is unset, so the totals are logged before the inner
            // controller's transport is unset. Nothing is logged outside a target pair.
            if (_owner.ConfigurationGuardPairContext(_controller) != "TargetPair=[none]")
                LogDebug("[CFG-IDENTITY-GUARD][COUNTERS] DriverId=[" + _owner._driverId + "], HostId=[" + _host + "], ControllerId=[" + _controller + "], " + _owner.ConfigurationGuardPairContext(_controller) + ", Reason=[" + reason + "], " + CounterContext());
        }

        public void RecordRead(bool step)
        {
            // Reads are never blocked. This method only logs, and only while the guard is held.
            if (CanForward()) return;
            // Each read kind logs at most once per guard, and only with verbose recovery logging
            // on. The flag is set even when logging is off, so enabling it later does not log that
            // first read.
            var first = step ? Interlocked.Exchange(ref _stepReadLogged, 1) : Interlocked.Exchange(ref _valuesReadLogged, 1);
            if (first == 0 && EnableManagedRecoveryVerboseLogging) LogDebug("[CFG-IDENTITY-GUARD][READ_WHILE_HELD] DriverId=[" + _owner._driverId + "], HostId=[" + _host + "], ControllerId=[" + _controller + "], Method=["
                + (step ? "GetFirstConfigurationStep" : "GetAllConfigurationValues") + "], Forwarded=[true], ReviewEffect=[requires-Home-evidence]");
        }
    }

    /// <summary>
    /// Wraps an inner configuration controller and republishes its list and item events only when
    /// the guard allows them. It subscribes in the constructor, so events the inner controller
    /// raised before the wrapper existed are not seen.
    /// </summary>
    private sealed class IdentityGuardedConfigurationController : IDriverConfigurationController
    {
        private readonly IDriverConfigurationController _inner;
        private readonly ManagedConfigurationIdentityEventGuard _guard;
        public IdentityGuardedConfigurationController(IDriverConfigurationController inner, ManagedConfigurationIdentityEventGuard guard)
        {
            _inner = inner;
            _guard = guard;
            _inner.ConfigurationListChanged += ItemsChanged;
            _inner.ConfigurationItemsUpdated += ValuesChanged;
        }
        public event EventHandler<Crestron.DeviceDrivers.EntityModel.ConfigurationListChangedEventArgs> ConfigurationListChanged;
        public event EventHandler<Crestron.DeviceDrivers.EntityModel.ConfigurationItemsUpdatedEventArgs> ConfigurationItemsUpdated;
        /// <summary>
        /// Status events bypass the guard, because their handlers attach directly to the inner
        /// controller.
        /// </summary>
        public event EventHandler<StatusChangedEventArgs> StatusChanged { add { _inner.StatusChanged += value; } remove { _inner.StatusChanged -= value; } }
        /// <summary>
        /// Apply calls pass straight through; the guard filters only notifications, not writes.
        /// </summary>
        public ApplyConfigurationResult ApplyConfiguration(IDictionary<string, string> values) => _inner.ApplyConfiguration(values);
        public ApplyConfigurationStepResult ApplyConfigurationStep(string stepId, IDictionary<string, string> values) => _inner.ApplyConfigurationStep(stepId, values);
        public ConfigurationValueCollection GetAllConfigurationValues() { _guard.RecordRead(false); return _inner.GetAllConfigurationValues(); }
        public ConfigurationStep GetFirstConfigurationStep() { _guard.RecordRead(true); return _inner.GetFirstConfigurationStep(); }
        public DriverControllerStatus GetStatus() => _inner.GetStatus();
        public void SetTransportImplementation(TransportTx tx, Action<string, Action<string>> subscribe, Action<string, Action<string>> unsubscribe) => _inner.SetTransportImplementation(tx, subscribe, unsubscribe);
        public void UnsetTransportImplementation() { _guard.RecordCounters("TransportUnset"); _inner.UnsetTransportImplementation(); }
        private void ItemsChanged(object sender, Crestron.DeviceDrivers.EntityModel.ConfigurationListChangedEventArgs args)
        {
            // Item IDs come from the added items only, with nulls skipped. A null args yields null
            // IDs, which the guard logs as an empty list. The original sender is forwarded
            // unchanged.
            if (_guard.AllowEvent(true, args?.ConfigurationItemsAdded?.Where(i => i != null).Select(i => i.Id), args?.ControllerId)) ConfigurationListChanged?.Invoke(sender, args);
        }
        private void ValuesChanged(object sender, Crestron.DeviceDrivers.EntityModel.ConfigurationItemsUpdatedEventArgs args)
        {
            // Value updates take the same path, using the updated items' IDs and the value-event
            // counter.
            if (_guard.AllowEvent(false, args?.ConfigurationItems?.Where(i => i != null).Select(i => i.Id), args?.ControllerId)) ConfigurationItemsUpdated?.Invoke(sender, args);
        }
    }

    private enum ManagedSchemaClassification
    {
        Healthy,
        IdentityUnverified,
        MissingSchemaSupported,
        MissingSchemaUnsupported,
        SchemaCompleteReviewPending,
        SchemaValueConflict
    }
}
