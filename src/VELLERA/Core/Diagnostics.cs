/*
 * Keeps per-driver diagnostic and connection values in one process-wide concurrent map, keyed by
 * driver id and value name, with typed setters and getters over it. A getter returns its default
 * when nothing is stored, or when the stored value has another type. The file also finds the local
 * IPv4 address used to reach the gateway, hands out one callback TCP port per driver id, and times
 * transport sends per device, cluster and attribute.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;

namespace VELLERA
{
	/// <summary>
	/// Per-driver-instance diagnostics and connection values (keyed by DriverId).
	/// </summary>
	public static class Diagnostics
	{
		public static string driverVersion = typeof(Diagnostics).Assembly.GetName().Version?.ToString() ?? "0.0.0.0";

		private static readonly ConcurrentDictionary<string, object> Values = new ConcurrentDictionary<string, object>(StringComparer.Ordinal);
		private static readonly ConcurrentDictionary<string, int> CallbackPorts = new ConcurrentDictionary<string, int>(StringComparer.Ordinal);
		private static string _lastDeviceIp = string.Empty;

		private static void Set(string driverId, string name, object value)
		{
			// The key is driverId|name, with a null id treated as empty, so a null id and an empty
			// id share the same entries.
			Values[(driverId ?? string.Empty) + "|" + name] = value;
		}

		private static T Get<T>(string driverId, string name, T fallback)
		{
			// The type check is exact: a stored value of another type yields the fallback, and no
			// conversion is tried.
			return Values.TryGetValue((driverId ?? string.Empty) + "|" + name, out object value) && value is T typed ? typed : fallback;
		}

		public static void SetAttributeDeviceIp(string driverId, string ip)
		{
			Set(driverId, "DeviceIp", ip);
			// Also kept in one process-wide field for GetLocalIPv4Address, so with several
			// instances the address from the most recent call is used.
			_lastDeviceIp = ip ?? string.Empty;
		}

		public static string GetAttributeDeviceIp(string driverId) => Get(driverId, "DeviceIp", string.Empty);

		/// <summary>
		/// Stored as int because GetConnectionPort reads it with Get&lt;int&gt;; a boxed ushort
		/// would fail the is-int check, and the getter would return the fallback 80.
		/// </summary>
		public static void SetConnectionPort(string driverId, ushort port) => Set(driverId, "Port", (int)port);

		public static int GetConnectionPort(string driverId) => Get(driverId, "Port", 80);

		public static void SetConnectionToken(string driverId, string token) => Set(driverId, "Token", token);

		public static string GetConnectionToken(string driverId) => Get(driverId, "Token", string.Empty);

		public static void SetOnlineState(string driverId, bool online) => Set(driverId, "Online", online);

		public static bool GetOnlineState(string driverId) => Get(driverId, "Online", false);

		public static void SetStatus(string driverId, string status) => Set(driverId, "Status", status);

		public static void SetLastHeartbeat(string driverId) => Set(driverId, "LastHeartbeatUtc", DateTime.UtcNow);

		public static void SetDeviceJsonLength(string driverId, int length) => Set(driverId, "DeviceJsonLength", length);

		public static void SetDeviceTypesAndCount(string driverId, Dictionary<string, int> counts) => Set(driverId, "DeviceTypes", counts);

		public static void SetDeviceTypeKNX(string driverId, Dictionary<string, int> counts) => Set(driverId, "DeviceTypesKNX", counts);

		public static void SetDeviceTypeMATTER(string driverId, Dictionary<string, int> counts) => Set(driverId, "DeviceTypesMATTER", counts);

		public static void SetDeviceAttributeCounts(string driverId, Dictionary<string, int> counts) => Set(driverId, "AttributeCounts", counts);

		public static string GetDriverInstance(string driverId) => "Unknown";

		// Local address this machine uses to reach the most recently configured gateway (UDP connect sends nothing).
		public static string GetLocalIPv4Address()
		{
			try
			{
				using (var socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp))
				{
					// An empty or invalid address throws here and ends in the catch, which returns
					// 127.0.0.1.
					socket.Connect(_lastDeviceIp, 80);
					return ((IPEndPoint)socket.LocalEndPoint).Address.ToString();
				}
			}
			catch
			{
				return IPAddress.Loopback.ToString();
			}
		}

		// One free TCP port per driver instance, chosen once.
		public static int GetCallbackPort(string driverId)
		{
			// Under contention GetOrAdd may run the factory more than once, but only one result is
			// kept, and later calls return that result.
			return CallbackPorts.GetOrAdd(driverId ?? string.Empty, _ =>
			{
				// Port 0 asks the OS for a free port. The listener is stopped right after the port
				// is read, so only the number is kept.
				var probe = new TcpListener(IPAddress.Any, 0);
				probe.Start();
				int port = ((IPEndPoint)probe.LocalEndpoint).Port;
				probe.Stop();
				return port;
			});
		}

		public static class TimingTracker
		{
			private static readonly ConcurrentDictionary<string, long> Sends = new ConcurrentDictionary<string, long>(StringComparer.Ordinal);

			private static string Key(string id, int clusterId, int attributeId) => id + "|" + clusterId + "|" + attributeId;

			public static void MarkTransportSend(string id, int clusterId, int attributeId)
			{
				// A second send before the elapsed time is read overwrites the start, so timing
				// restarts from the later send.
				Sends[Key(id, clusterId, attributeId)] = System.Diagnostics.Stopwatch.GetTimestamp();
			}

			// Milliseconds since the matching send, once; null when no send is pending.
			public static long? GetTransportElapsedMs(string id, int clusterId, int attributeId)
			{
				if (!Sends.TryRemove(Key(id, clusterId, attributeId), out long start))
					return null;

				// Multiplying before dividing keeps sub-second precision in integer math: with
				// Frequency 10,000,000 and a difference of 25,000,000 ticks, the result is 2,500
				// ms.
				return (System.Diagnostics.Stopwatch.GetTimestamp() - start) * 1000 / System.Diagnostics.Stopwatch.Frequency;
			}
		}
	}
}
