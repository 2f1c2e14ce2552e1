/*
 * Tracks the runtime state of each (driver, device) pair in a concurrent dictionary keyed by
 * "driverId|deviceId". Each record holds references to platform objects and readiness flags that
 * callers set. IsFullyReady and GetHealthSummary read those references and flags, and the registry
 * turns them into a per-driver health report. Removing an entry also marks the record Removed, so
 * code still holding the reference can see it. RemoveIfOwned is a separate static helper that
 * works on any string-keyed concurrent dictionary.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using Crestron.DeviceDrivers.SDK.EntityModel;

namespace VELLERA
{
	/// <summary>
	/// Per-Home-child runtime ownership record. Immutable identity; aggregate state
	/// mutation is serialized by the per-instance serial callback queue.
	/// </summary>
	public sealed class RuntimeDeviceRecord
	{
		private readonly object _stateLock = new object();
		public int    RoomId   { get; private set; } = -1;
		public string RoomName { get; private set; } = string.Empty;

		public RuntimeDeviceRecord(string driverId, string deviceId, string deviceType)
		{
			DriverId = driverId ?? string.Empty;
			DeviceId = deviceId ?? string.Empty;
			DeviceType = deviceType ?? string.Empty;
			CreatedUtc = DateTime.UtcNow;
			LastUpdatedUtc = CreatedUtc;
		}

		/// <summary>
		/// Returns false and leaves LastUpdatedUtc alone when nothing changes; a null name counts
		/// as empty, so (5, null) after (5, "") is unchanged.
		/// </summary>
		public bool TrySetRoom(int roomId, string roomName)
		{
			string normalized = roomName ?? string.Empty;
			lock (_stateLock)
			{
				bool unchanged = RoomId == roomId
					&& string.Equals(RoomName, normalized, StringComparison.Ordinal);
				if (unchanged) return false;
				RoomId = roomId;
				RoomName = normalized;
				Touch("Room changed to RoomId=" + roomId +
					", RoomName=" + normalized);
				return true;
			}
		}

		public string DriverId { get; private set; }
		public string DeviceId { get; private set; }
		public string DeviceType { get; private set; }

		/// <summary>
		/// These references and the flags below are set by callers; the record only reads them in
		/// IsFullyReady and GetHealthSummary.
		/// </summary>
		public IDevice Device { get; set; }
		public IDriverEntity Entity { get; set; }
		public ConfigurableDriverEntity Subcontroller { get; set; }
		public IDriverConfigurationController ConfigController { get; set; }
		public Definitions.PlatformManagedDevice ManagedDevice { get; set; }

		public bool EntityRegistered { get; set; }
		public bool SubcontrollerQueued { get; set; }
		public bool SubcontrollerFlushed { get; set; }
		public bool ConfigReady { get; set; }
		public bool XmlReady { get; set; }
		public bool AttributesInitialized { get; set; }
		public bool Removed { get; set; }

		public DateTime CreatedUtc { get; private set; }
		public DateTime LastUpdatedUtc { get; private set; }
		public string LastUpdateReason { get; private set; }

		public void Touch(string reason)
		{
			LastUpdatedUtc = DateTime.UtcNow;
			LastUpdateReason = reason ?? string.Empty;
		}

		public bool IsFullyReady
		{
			get
			{
				// XmlReady and SubcontrollerQueued do not count toward readiness; only the
				// references and flags listed here do.
				return !Removed &&
					Device != null &&
					Entity != null &&
					ManagedDevice != null &&
					EntityRegistered &&
					SubcontrollerFlushed &&
					ConfigReady &&
					AttributesInitialized;
			}
		}

		public string GetHealthSummary()
		{
			return
				"DriverId=" + DriverId +
				", DeviceId=" + DeviceId +
				", Type=" + DeviceType +
				", Device=" + (Device != null) +
				", Entity=" + (Entity != null) +
				", Managed=" + (ManagedDevice != null) +
				", EntityRegistered=" + EntityRegistered +
				", Queued=" + SubcontrollerQueued +
				", Flushed=" + SubcontrollerFlushed +
				", ConfigReady=" + ConfigReady +
				", XmlReady=" + XmlReady +
				", AttributesInitialized=" + AttributesInitialized +
				", Removed=" + Removed +
				", LastReason=" + LastUpdateReason;
		}
	}

	/// <summary>
	/// Runtime ownership registry. Driver objects remain intentionally untouched.
	/// </summary>
	public sealed class RuntimeDeviceRegistry
	{
		private static void LogDebug(string message)
		{
			MyLogger.LogDebug("RuntimeRegistry", message);
		}

		private readonly ConcurrentDictionary<string, RuntimeDeviceRecord> _records =
			new ConcurrentDictionary<string, RuntimeDeviceRecord>();
		/// <summary>
		/// deviceType is used only when the record is first created; an existing record keeps its
		/// original type. Every call touches the record, including a plain lookup.
		/// </summary>
		public RuntimeDeviceRecord GetOrCreate(string driverId, string deviceId, string deviceType)
		{
			string key = BuildKey(driverId, deviceId);

			RuntimeDeviceRecord record = _records.GetOrAdd(
				key,
				_ => new RuntimeDeviceRecord(driverId, deviceId, deviceType)
			);

			record.Touch("GetOrCreate");
			return record;
		}

		public bool TryGet(string driverId, string deviceId, out RuntimeDeviceRecord record)
		{
			return _records.TryGetValue(BuildKey(driverId, deviceId), out record);
		}

		public bool TryRemove(string driverId, string deviceId)
		{
			RuntimeDeviceRecord removed;
			if (_records.TryRemove(BuildKey(driverId, deviceId), out removed))
			{
				// The flag is set after the entry leaves the dictionary, so the record stays
				// marked as removed for anyone still holding it.
				removed.Removed = true;
				removed.Touch("Removed from registry");
				LogDebug(
					"[NOTICE] " + driverId +
					" Removed runtime record for " + deviceId
				);
				return true;
			}
			return false;
		}

		/// <summary>
		/// Enumerating a ConcurrentDictionary does not throw on concurrent changes, so the array
		/// may miss entries added or removed during the copy.
		/// </summary>
		public RuntimeDeviceRecord[] Snapshot()
		{
			List<RuntimeDeviceRecord> list = new List<RuntimeDeviceRecord>();

			foreach (KeyValuePair<string, RuntimeDeviceRecord> kvp in _records)
			{
				list.Add(kvp.Value);
			}

			return list.ToArray();
		}

		public RuntimeDeviceRecord[] SnapshotForDriver(string driverId)
		{
			List<RuntimeDeviceRecord> list = new List<RuntimeDeviceRecord>();

			foreach (KeyValuePair<string, RuntimeDeviceRecord> kvp in _records)
			{
				RuntimeDeviceRecord record = kvp.Value;
				// This compares the normalized DriverId, so records created with a null driver id
				// match only an empty string here.
				if (record.DriverId == driverId)
					list.Add(record);
			}

			return list.ToArray();
		}

		public string[] GetHealthReport(string driverId)
		{
			List<string> lines = new List<string>();

			foreach (RuntimeDeviceRecord record in SnapshotForDriver(driverId))
			{
				lines.Add(record.GetHealthSummary());
			}

			return lines.ToArray();
		}

		/// <summary>
		/// Owner-aware registry removal. Callers that discard an existing key pair the
		/// object they observed so a concurrent replacement cannot be erased as a pair.
		/// </summary>
		public static bool RemoveIfOwned<T>(
			ConcurrentDictionary<string, T> records,
			string id,
			T owner
		)
		{
			// The ICollection of key/value pairs Remove on ConcurrentDictionary removes the entry
			// only if both key and value match. If another thread has replaced the value, the call
			// returns false and the new value stays.
			return ((ICollection<KeyValuePair<string, T>>)records).Remove(
				new KeyValuePair<string, T>(id, owner)
			);
		}

		private static string BuildKey(string driverId, string deviceId)
		{
			// Nulls become empty strings, so ("drv", null) and ("drv", "") both map to the key
			// "drv|".
			return (driverId ?? string.Empty) + "|" + (deviceId ?? string.Empty);
		}
	}
}
