/*
 * Records, per driver, which child controller IDs have had their state read through the
 * dispatching controller. The controller subclass clears a driver's record when it is constructed
 * and adds each ID passed to GetState. Other code can take a copy of the set or drop the driver.
 * All access to the shared dictionary goes through one lock.
 */
using System;
using System.Collections.Generic;
using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;
using Crestron.SimplSharp;

internal static class ManagedChildLivenessTracker
{
    /// <summary>
    /// Guards StateRequests. Every method here takes this lock, so the dictionary and its sets are
    /// not read or changed concurrently.
    /// </summary>
    private static readonly object Sync = new object();

    // DriverId -> child IDs that Crestron has actually addressed.
    private static readonly Dictionary<string, HashSet<string>> StateRequests =
        new Dictionary<string, HashSet<string>>(StringComparer.Ordinal);

    public static void ResetDriver(string driverId)
    {
        // Blank IDs are ignored here and in the other methods, so a controller built with a null
        // driver ID records nothing.
        if (String.IsNullOrWhiteSpace(driverId)) return;
        lock (Sync)
        {
            // Replaces any earlier set with an empty one rather than removing it, so a snapshot
            // taken right after a new controller starts is empty.
            StateRequests[driverId] = new HashSet<string>(StringComparer.Ordinal);
        }
    }

    public static void MarkStateRequested(string driverId, string controllerId)
    {
        if (String.IsNullOrWhiteSpace(driverId)
            || String.IsNullOrWhiteSpace(controllerId)) return;
        lock (Sync)
        {
            HashSet<string> requested;
            if (!StateRequests.TryGetValue(driverId, out requested))
            {
                requested = new HashSet<string>(StringComparer.Ordinal);
                StateRequests[driverId] = requested;
            }
            // Adding an ID that is already present is a no-op, because the set keeps one entry per
            // ordinal string.
            requested.Add(controllerId);
        }
    }

    public static HashSet<string> SnapshotStateRequests(string driverId)
    {
        lock (Sync)
        {
            HashSet<string> requested;
            if (String.IsNullOrWhiteSpace(driverId)
                || !StateRequests.TryGetValue(driverId, out requested))
            {
                return new HashSet<string>(StringComparer.Ordinal);
            }
            // Returns a copy so callers can enumerate it outside the lock while GetState keeps
            // adding IDs.
            return new HashSet<string>(requested, StringComparer.Ordinal);
        }
    }

    public static void ForgetDriver(string driverId)
    {
        if (String.IsNullOrWhiteSpace(driverId)) return;
        lock (Sync)
        {
            StateRequests.Remove(driverId);
        }
    }
}

internal sealed class LivenessTrackingDispatchingDeviceController : DispatchingDeviceController
{
    private readonly string _driverId;

    public LivenessTrackingDispatchingDeviceController(
        ConfigurableDriverEntity rootController,
        DriverControllerCreationArgs args,
        IDriverControllerLocalization localization,
        string driverId)
        : base(rootController, args, localization)
    {
        // A null ID becomes empty, which the tracker's blank check then skips.
        _driverId = driverId ?? String.Empty;
        ManagedChildLivenessTracker.ResetDriver(_driverId);
    }

    public override DriverEntityState GetState(string controllerId)
    {
        // The ID is recorded only after the base call returns, so a GetState that throws leaves no
        // mark.
        var state = base.GetState(controllerId);
        ManagedChildLivenessTracker.MarkStateRequested(
            _driverId,
            controllerId);
        return state;
    }
}
