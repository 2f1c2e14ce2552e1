/*
 * Starts and stops driver instances for the tests the way the host does, and polls conditions
 * against a deadline. Stop finds the instance through Platform by the same driver id that was
 * given to Start.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Crestron.DeviceDrivers.EntityModel;
using VELLERA;

namespace VELLERA.Tests
{
	// Does the host's part: creates the driver through EntryPoint as the Crestron processor does.
	internal static class DriverHarness
	{
		public static DriverController Start(string driverId)
		{
			// One data folder per driver id under the temp path, reused if it already exists.
			var data = Path.Combine(Path.GetTempPath(), "vellera-tests", driverId);
			Directory.CreateDirectory(data);
			return new EntryPoint().CreateDriverControllerInstance(new DriverControllerCreationArgs(driverId, data));
		}

		public static void Stop(string driverId)
		{
			Platform.GetInstance(driverId)?.Dispose();
		}

		public static Dictionary<string, string> GatewayConfig(string host, int port, string token)
		{
			return new Dictionary<string, string> { { "Host", host }, { "Port", port.ToString() }, { "Token", token } };
		}

		public static bool WaitUntil(Func<bool> condition, int timeoutMs = 30000)
		{
			var deadline = DateTime.UtcNow.AddMilliseconds(timeoutMs);
			while (DateTime.UtcNow < deadline)
			{
				if (condition()) return true;
				Thread.Sleep(100);
			}
			// One last check after the deadline, so a condition met during the final sleep still
			// counts.
			return condition();
		}
	}
}
