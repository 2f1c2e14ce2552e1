using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.EntityModel.Data;
using Gateway;
using Newtonsoft.Json.Linq;
using Xunit;

namespace VELLERA.Tests
{
	// One started driver against the stand-in gateway, as the host runs it, shared by the device-job tests.
	public sealed class GatewayFixture : IDisposable
	{
		public const string DriverId = "VELLERA-E2E";
		public const string Token = "e2e-token";

		public readonly OneHomeGateway Gateway;
		public readonly DriverController Controller;
		public readonly ConcurrentQueue<string> GatewayLog = new ConcurrentQueue<string>();
		public readonly ConcurrentQueue<Tuple<string, string>> Events = new ConcurrentQueue<Tuple<string, string>>();
		public readonly ConcurrentQueue<Tuple<string, string, DriverEntityValue>> Changes = new ConcurrentQueue<Tuple<string, string, DriverEntityValue>>();

		public GatewayFixture()
		{
			// Port 0 is passed, and the port the driver is given is read from Gateway.Port after
			// Start.
			Gateway = new OneHomeGateway(Path.Combine(AppContext.BaseDirectory, "devices.json"), Token, 0) { Log = GatewayLog.Enqueue };
			Gateway.Start();
			Controller = DriverHarness.Start(DriverId);
			// Handlers are attached before ApplyConfiguration, so events and changes raised while
			// devices are found are queued too.
			Controller.EventRaised += (id, evt) => Events.Enqueue(Tuple.Create(id, evt.Id));
			Controller.PropertyChanged += (id, property, value) => Changes.Enqueue(Tuple.Create(id, property, value));
			var result = Controller.GetConfigurationController(Controller.GetControllerIds()[0])
				.ApplyConfiguration(DriverHarness.GatewayConfig("127.0.0.1", Gateway.Port, Token));
			Assert.True(result.Success, result.ErrorMessage);
			// Ready means the transport reports ready and more than 20 controller ids are listed,
			// with up to 90 s allowed.
			Assert.True(DriverHarness.WaitUntil(() => DeviceTransport.GetReadyState(DriverId) && Controller.GetControllerIds().Count > 20, 90000), "The driver did not become ready.");
		}

		public DriverEntityValue Get(string deviceId, string propertyId) { return Controller.GetPropertyValue(deviceId, propertyId); }

		public DriverEntityCommandResult Run(string deviceId, string commandId, params (string Name, object Value)[] args)
		{
			return Controller.ExecuteCommand(deviceId, commandId, args.ToDictionary(a => a.Name, a => DriverEntityValue.FromObject(a.Value)));
		}

		public bool WaitFor(string deviceId, string propertyId, Func<string, bool> condition, int timeoutMs = 10000)
		{
			return DriverHarness.WaitUntil(() => condition(Convert.ToString(Get(deviceId, propertyId))), timeoutMs);
		}

		// True once the gateway has applied a write or command to the device and called back with this attribute
		// (only callbacks logged after the mark `since`, a count of GatewayLog, are read).
		public bool WaitForCallback(string deviceId, int clusterId, int attributeId, Func<JToken, bool> value, int since = 0, int timeoutMs = 10000)
		{
			// Substring(24) skips the prefix "[GATEWAY][CALLBACK] 200 ", which is 9 + 10 + 5 = 24
			// characters, leaving the JSON body.
			return DriverHarness.WaitUntil(() => GatewayLog.Skip(since).Where(l => l.StartsWith("[GATEWAY][CALLBACK] 200 "))
				.SelectMany(l => (JArray)JObject.Parse(l.Substring(24))["messages"])
				.Any(m => (string)m["payload"]?["deviceId"] == deviceId && (int?)m["payload"]?["clusterId"] == clusterId
					&& (int?)m["payload"]?["attributeId"] == attributeId && value(m["payload"]["value"])), timeoutMs);
		}

		public void Set(string deviceId, int clusterId, int attributeId, string json)
		{
			Gateway.ApplyConsoleLine("set " + deviceId + " " + clusterId + " " + attributeId + " " + json);
		}

		/// <summary>
		/// The driver is stopped before the gateway it talks to.
		/// </summary>
		public void Dispose()
		{
			DriverHarness.Stop(DriverId);
			Gateway.Stop();
		}
	}

	/// <summary>
	/// Test classes marked [Collection("gateway")] share one GatewayFixture, so the driver starts
	/// only once for all of them.
	/// </summary>
	[CollectionDefinition("gateway")]
	public sealed class GatewayCollection : ICollectionFixture<GatewayFixture>
	{
	}
}
