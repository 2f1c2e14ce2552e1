/*
 * Start-up tests that run drivers through DriverHarness, either against the shared GatewayFixture
 * or against OneHomeGateway instances of their own that serve Light and Socket from OwnDevices.
 * Every driver started through Start and every gateway made through Gateway is recorded, so
 * Dispose can stop them even when an assertion fails midway. Console output goes to a synchronized
 * StringWriter, so tests can wait for the driver's log markers. The root configuration file and
 * its .bak are shared with the driver on disk, and Dispose puts both back as they were.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK.EntityModel;
using Definitions;
using Gateway;
using Xunit;

namespace VELLERA.Tests
{
	// The start as the host runs it: EntryPoint, the root's configuration, the children it publishes.
	[Collection("gateway")]
	public class StartTests : IDisposable
	{
		/// <summary>
		/// The root configuration is persisted here as DriverId=, Host=, Port= and Token= lines,
		/// which the first test reads back directly.
		/// </summary>
		private const string ConfigFile = "/user/ThirdPartyDrivers/Storage/Rad/Platform_1_Home_Config.txt";
		/// <summary>
		/// Device ids from the fixture's devices.json: Temp is used by the visibility and attribute
		/// tests, and Camera is expected never to become a child.
		/// </summary>
		private const string Temp = "cda339fd-bd38-4d11-b5e5-9f972501c77a", Camera = "92b1730a-9297-428b-8a6d-4272e3673f1f";
		// Own gateways serve devices of their own: entities are registered by device id, so a second driver must not take the fixture's ids.
		private const string Light = "3f0e8c2a-6b1d-4e7f-9a05-c1d2e3f4a5b6", Socket = "8a7b6c5d-4e3f-4a1b-9c0d-e1f2a3b4c5d6";
		/// <summary>
		/// One room and two online devices. A driver on such a gateway ends up with three
		/// controller ids: the root, Light and Socket.
		/// </summary>
		private static readonly string OwnDevices = "{\"rooms\":[{\"id\":1,\"name\":\"Hall\"}],\"devices\":["
			+ "{\"id\":\"" + Light + "\",\"type\":{\"name\":\"lightOnOff\"},\"name\":\"Hall Light\",\"roomId\":1,\"online\":true,\"backendType\":\"KNX\"},"
			+ "{\"id\":\"" + Socket + "\",\"type\":{\"name\":\"socketOnOff\"},\"name\":\"Hall Socket\",\"roomId\":1,\"online\":true,\"backendType\":\"KNX\"}]}";
		/// <summary>
		/// The shared fixture, whose driver runs for the whole collection, so any change a test
		/// makes to it must be undone.
		/// </summary>
		private readonly GatewayFixture f;
		/// <summary>
		/// Ids of drivers started by this test. Each one is stopped in Dispose.
		/// </summary>
		private readonly List<string> _drivers = new List<string>();
		private readonly List<OneHomeGateway> _gateways = new List<OneHomeGateway>();
		private readonly StringWriter _console = new StringWriter();
		private readonly TextWriter _synchronizedConsole;
		/// <summary>
		/// Field initializers run before the constructor body, so this holds the real output before
		/// SetOut replaces it.
		/// </summary>
		private readonly TextWriter _previousOut = Console.Out;
		// The saved gateway configurations are left as the test found them.
		private readonly Dictionary<string, byte[]> _savedConfig = new[] { ConfigFile, ConfigFile + ".bak" }.Where(File.Exists).ToDictionary(p => p, File.ReadAllBytes);

		/// <summary>
		/// xUnit builds one instance per test, so each test gets its own capture. The "gateway"
		/// collection keeps these tests from running in parallel while Console.Out is redirected
		/// for the whole process.
		/// </summary>
		public StartTests(GatewayFixture f)
		{
			this.f = f;
			_synchronizedConsole = TextWriter.Synchronized(_console);
			Console.SetOut(_synchronizedConsole);
		}

		public void Dispose()
		{
			// Drivers are stopped before the gateways they talk to.
			foreach (var id in _drivers) DriverHarness.Stop(id);
			foreach (var gateway in _gateways) gateway.Stop();
			Console.SetOut(_previousOut);
			// A file that existed before the test gets its bytes back. A file the test created is
			// deleted.
			foreach (var path in new[] { ConfigFile, ConfigFile + ".bak" })
				if (_savedConfig.ContainsKey(path)) File.WriteAllBytes(path, _savedConfig[path]); else File.Delete(path);
		}

		// The synchronized writer locks itself while it writes: read the text under the same lock.
		private string ConsoleText() { lock (_synchronizedConsole) return _console.ToString(); }

		/// <summary>
		/// An id is recorded only once, even when a test starts the same driver twice, so Dispose
		/// stops it once.
		/// </summary>
		private DriverController Start(string driverId)
		{
			if (!_drivers.Contains(driverId)) _drivers.Add(driverId);
			return DriverHarness.Start(driverId);
		}

		/// <summary>
		/// The default port 0 lets the gateway pick a port. Passing an earlier gateway's port
		/// brings a gateway back where the driver's saved configuration still points. Every gateway
		/// log line is queued into log for the tests to inspect.
		/// </summary>
		private OneHomeGateway Gateway(string token, ConcurrentQueue<string> log, int port = 0)
		{
			// A unique temp name keeps gateways from sharing a data file.
			string data = Path.Combine(Path.GetTempPath(), "vellera-start-" + Guid.NewGuid().ToString("N") + ".json");
			File.WriteAllText(data, OwnDevices);
			var gateway = new OneHomeGateway(data, token, port) { Log = log.Enqueue };
			// The file is deleted right after construction and before Start, so the gateway must
			// already hold the device data by then.
			File.Delete(data);
			gateway.Start();
			_gateways.Add(gateway);
			return gateway;
		}

		// A driver of its own, configured for the gateway and ready.
		private DriverController StartReady(string id, OneHomeGateway gateway)
		{
			var controller = Start(id);
			// Points the driver at the loopback gateway with its own port and token.
			Assert.True(Root(controller).ApplyConfiguration(DriverHarness.GatewayConfig("127.0.0.1", gateway.Port, gateway.Token)).Success);
			// Readiness needs both the platform start-up and the device transport, and this waits
			// up to 90 s.
			Assert.True(DriverHarness.WaitUntil(() => Platform.GetInstance(id).Startup.IsReady && DeviceTransport.GetReadyState(id), 90000), "not ready");
			return controller;
		}

		private static IDriverConfigurationController Root(DriverController controller)
		{
			// Treats the first controller id as the root. Children added later do not take that
			// slot.
			return controller.GetConfigurationController(controller.GetControllerIds()[0]);
		}

		private static Dictionary<string, string> Step(DriverController controller)
		{
			// Maps each item Id to its Value. The first test compares Keys and Values as ordered
			// sequences.
			return Root(controller).GetFirstConfigurationStep().Items.ToDictionary(i => i.Id, i => i.Value);
		}

		private static bool Online(DriverController controller, string id)
		{
			// A missing property, a null value or any value other than boxed true all count as
			// offline.
			return Equals(controller.GetPropertyValue(id, "onlineIndicator:isOnline")?.Value, true);
		}

		[Fact]
		public void RootConfiguration_ListsHostPortToken_RefusesBadInput_SavesGoodOneForTheNextStart()
		{
			const string id = "start-config";
			var controller = Start(id);
			// A driver with no saved configuration shows the three items, all of them empty.
			Assert.Equal(new[] { "Host", "Port", "Token" }, Step(controller).Keys);
			Assert.All(Step(controller).Values, v => Assert.Equal(string.Empty, v));

			// Three refusals: a host with a scheme, port 0, and an empty token.
			foreach (var bad in new[] { DriverHarness.GatewayConfig("http://127.0.0.1", 18091, "tok"), DriverHarness.GatewayConfig("127.0.0.1", 0, "tok"), DriverHarness.GatewayConfig("127.0.0.1", 18091, "") })
			{
				var result = Root(controller).ApplyConfiguration(bad);
				Assert.False(result.Success);
				Assert.False(string.IsNullOrEmpty(result.ErrorMessage));
				// A refused configuration must leave neither a database entry nor a DriverId line
				// in the file.
				Assert.False(Settings.HasDatabaseConfig(id));
				Assert.DoesNotContain("DriverId=" + id + Environment.NewLine, File.Exists(ConfigFile) ? File.ReadAllText(ConfigFile) : string.Empty);
			}

			Assert.True(Root(controller).ApplyConfiguration(DriverHarness.GatewayConfig("127.0.0.1", 18091, "tok")).Success);
			// The four lines must be consecutive, in this order, under this driver's id.
			Assert.Contains("DriverId=" + id + Environment.NewLine + "Host=127.0.0.1" + Environment.NewLine + "Port=18091" + Environment.NewLine + "Token=tok", File.ReadAllText(ConfigFile));
			// A second start, as in a new process: the driver keeps no saved root in memory and reads the file.
			DriverHarness.Stop(id);
			// Keeping only the fixture's id drops this driver's in-memory configuration, so the
			// restart can only get it from the file.
			Settings.PruneDatabaseConfigurations(new[] { GatewayFixture.DriverId }, "second start");

			controller = Start(id);
			// The restored values come back as strings, so the port reads "18091".
			Assert.Equal(new[] { "127.0.0.1", "18091", "tok" }, Step(controller).Values);
		}

		[Fact]
		public void AddDevice_PublishesChildReachableByControllerId_ThenRenamedAndRemoved()
		{
			const string id = "start-publish", child = "0b1e6f8a-8d3c-4a55-9f0e-2d7c7d1a9b01";
			var controller = Start(id);
			var entity = new EntityLightOnOff(child, id);
			// Registers the child under the id given to the entity, and that id becomes its
			// controller id.
			Platform.GetInstance(id).AddDevice("Hall Light", DeviceUxCategory.Light, "lightonoff", "KNX", 1, entity);
			Assert.Contains(child, controller.GetControllerIds());
			// The controller returns the very entity instance that was added, not a copy.
			Assert.Same(entity, controller.GetEntity(child));
			Assert.Equal("Hall Light", ((PlatformManagedDevice)controller.GetChildMetadata(child)).Name);

			// A rename must update the child's metadata in place.
			Platform.GetInstance(id).ChangeName(child, "Porch Light", "KNX", 1);
			Assert.Equal("Porch Light", ((PlatformManagedDevice)controller.GetChildMetadata(child)).Name);

			Platform.GetInstance(id).RemoveDevice(child);
			Assert.DoesNotContain(child, controller.GetControllerIds());
			Assert.Null(controller.GetEntity(child));
		}

		[Fact]
		public void ChildConfiguration_VisibilityRoom_KeptBySettings_ReachesTheEntity()
		{
			// Works on the fixture's Temp child, so the finally block restores the default for
			// later tests.
			var configuration = f.Controller.GetConfigurationController(Temp);
			try
			{
				Assert.True(configuration.ApplyConfiguration(new Dictionary<string, string> { { "VisibilityRoom", "false" } }).Success);
				Assert.False(Settings.GetTileRoomVisibility(GatewayFixture.DriverId, Temp));
				// The same change must reach three places: Settings, the entity's visibleInRoom
				// property, and the values the configuration reports as strings.
				Assert.Equal(false, f.Get(Temp, "visibleInRoom").Value);
				Assert.Equal("false", configuration.GetAllConfigurationValues()["VisibilityRoom"]);
			}
			finally
			{
				configuration.ApplyConfiguration(new Dictionary<string, string> { { "VisibilityRoom", "true" } });
			}
		}

		[Fact]
		public void Start_EveryGatewayDeviceBecomesAChildWithNameAndRoom_UnknownTypeNone()
		{
			var platform = Platform.GetInstance(GatewayFixture.DriverId);
			// The expected devices and room names come from devices.json in the test output
			// directory.
			var data = Newtonsoft.Json.Linq.JObject.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "devices.json")));
			var rooms = data["rooms"].ToDictionary(r => (int)r["id"], r => (string)r["name"]);
			foreach (var device in data["devices"].Where(d => (string)d["id"] != Camera))
			{
				string id = (string)device["id"];
				// Using as with ?. turns a missing child into a failed comparison instead of an
				// exception.
				Assert.Equal((string)device["name"], (f.Controller.GetChildMetadata(id) as PlatformManagedDevice)?.Name);
				Assert.True(platform.RuntimeRegistry.TryGet(GatewayFixture.DriverId, id, out RuntimeDeviceRecord record), id);
				// The runtime record must hold the room name looked up through the device's
				// roomId.
				Assert.Equal(rooms[(int)device["roomId"]], record.RoomName);
			}
			// Camera is the one device in the data that must not be published.
			Assert.DoesNotContain(Camera, f.Controller.GetControllerIds());
		}

		[Fact]
		public void GatewayAttribute_ReachesTheEntityProperty()
		{
			// A post from a host other than the gateway is refused: 127.0.0.2 stands for another machine.
			var otherHost = new SocketsHttpHandler { ConnectCallback = async (context, token) =>
			{
				var socket = new Socket(SocketType.Stream, ProtocolType.Tcp);
				socket.Bind(new IPEndPoint(IPAddress.Parse("127.0.0.2"), 0));
				await socket.ConnectAsync(context.DnsEndPoint, token);
				return new NetworkStream(socket, true);
			} };
			// This message carries the same cluster and attribute as the f.Set below (1026 =
			// 0x0402, 16128 = 0x3F00).
			string message = "{\"messages\":[{\"type\":\"attribute\",\"payload\":{\"deviceId\":\"" + Temp + "\",\"endpointId\":1,\"clusterId\":1026,\"attributeId\":16128,\"value\":25}}]}";
			using (var client = new HttpClient(otherHost))
				Assert.Equal(HttpStatusCode.Forbidden, client.PostAsync(f.Gateway.CallbackUrl, new StringContent(message)).Result.StatusCode);

			f.Set(Temp, 0x0402, 0x3F00, "19.5");
			// The driver shows the value with a °C suffix on the label.
			Assert.True(f.WaitFor(Temp, "textDisplayLabel1", v => v == "19.5°C"));
		}

		[Fact]
		public void DeviceAddAndRemoveMessages_AddAndRemoveAChild()
		{
			const string id = "5d0c2b7e-7a41-4c1e-a8f2-0e6b9d3c4f12";
			// The test expects the device name Garden Light to come out of the words between the
			// type and the final 2.
			f.Gateway.ApplyConsoleLine("add-device " + id + " lightOnOff Garden Light 2");
			// Publishing happens in the background, so the test polls for up to 10 s.
			Assert.True(DriverHarness.WaitUntil(() => f.Controller.GetEntity(id) is EntityLightOnOff, 10000), "device-add did not publish a child");
			Assert.Equal("Garden Light", ((PlatformManagedDevice)f.Controller.GetChildMetadata(id)).Name);
			f.Gateway.ApplyConsoleLine("remove-device " + id);
			Assert.True(DriverHarness.WaitUntil(() => !f.Controller.GetControllerIds().Contains(id), 10000), "device-remove did not remove the child");
		}

		[Fact]
		public void WrongTokenFromTheStart_RefusedWithNoChildren_RightTokenStartsTheDriver()
		{
			const string id = "start-auth-first";
			var log = new ConcurrentQueue<string>();
			// The gateway accepts only "right", while the driver is about to be given "wrong".
			var gateway = Gateway("right", log);
			var controller = Start(id);
			Assert.True(Root(controller).ApplyConfiguration(DriverHarness.GatewayConfig("127.0.0.1", gateway.Port, "wrong")).Success);
			Assert.True(DriverHarness.WaitUntil(() => Platform.GetInstance(id).Startup.HasFailed, 30000), "pairing did not fail");
			// The gateway log must show a 401 reply.
			Assert.Contains(log, l => l.EndsWith("-> 401"));
			Assert.False(Root(controller).GetStatus().IsOnline);
			Assert.False(DeviceTransport.GetReadyState(id));
			// After the failure only the root is listed, with no children published.
			Assert.Single(controller.GetControllerIds());

			Assert.True(Root(controller).ApplyConfiguration(DriverHarness.GatewayConfig("127.0.0.1", gateway.Port, "right")).Success);
			// A working token must publish both gateway devices, giving three controller ids.
			Assert.True(DriverHarness.WaitUntil(() => DeviceTransport.GetReadyState(id) && controller.GetControllerIds().Count == 3, 90000), "no recovery");
			Assert.True(Root(controller).GetStatus().IsOnline);
		}

		[Fact]
		public void WrongTokenWhileRunning_ChildrenOfflineCommandsRefused_RightTokenRecovers()
		{
			const string id = "start-auth-later";
			var log = new ConcurrentQueue<string>();
			var gateway = Gateway("right", log);
			var controller = StartReady(id, gateway);
			Assert.True(Online(controller, Light));
			// Counts the command posts the gateway has logged.
			Func<int> posts = () => log.Count(l => l.StartsWith("[GATEWAY][HTTP] POST " + OneHomeGateway.ApiPath + "/devices "));
			Action<string> commandMeetsTheFault = device =>
			{
				controller.ExecuteCommand(device, "light:on", new Dictionary<string, DriverEntityValue>());
				// The first command triggers the authentication fault. The test waits until the
				// child, the transport and the root all show it.
				Assert.True(DriverHarness.WaitUntil(() => !Online(controller, device) && !DeviceTransport.GetReadyState(id) && !Root(controller).GetStatus().IsOnline, 10000), "no authentication fault");
				int before = posts();
				controller.ExecuteCommand(device, "light:on", new Dictionary<string, DriverEntityValue>());
				// A refused command must not reach the gateway: no new post may appear within 500
				// ms.
				System.Threading.Thread.Sleep(500);
				Assert.Equal(before, posts());
			};

			// The installer gives a wrong token: the next command meets 401; the fault takes the children offline and refuses commands.
			Assert.True(Root(controller).ApplyConfiguration(DriverHarness.GatewayConfig("127.0.0.1", gateway.Port, "wrong")).Success);
			// Waits for the driver to log that it applied the new configuration before sending
			// commands.
			Assert.True(DriverHarness.WaitUntil(() => ConsoleText().Contains("[AUTH][CONFIG][APPLY] " + id), 10000));
			commandMeetsTheFault(Light);

			// The right token: the next heartbeat ends the fault, the children come back online and commands go out again.
			Assert.True(Root(controller).ApplyConfiguration(DriverHarness.GatewayConfig("127.0.0.1", gateway.Port, "right")).Success);
			Assert.True(DriverHarness.WaitUntil(() => DeviceTransport.GetReadyState(id) && Root(controller).GetStatus().IsOnline && Online(controller, Light), 60000), "no recovery");
			int sent = posts();
			controller.ExecuteCommand(Light, "light:on", new Dictionary<string, DriverEntityValue>());
			// A new command post proves that commands go out again.
			Assert.True(DriverHarness.WaitUntil(() => posts() > sent, 5000), "commands still refused");

			// After the recovery the gateway's token changes: the fault comes again.
			gateway.ApplyConsoleLine("token rotated");
			// Uses Socket, so the fault is seen on a child other than the one that failed first.
			commandMeetsTheFault(Socket);

			// The token is put right while the gateway is down: the monitor runs again and recovers once the gateway is back.
			gateway.Stop();
			// The gateway is down when the right token is applied, so recovery can only happen
			// once it returns.
			Assert.True(Root(controller).ApplyConfiguration(DriverHarness.GatewayConfig("127.0.0.1", gateway.Port, "rotated")).Success);
			Assert.True(DriverHarness.WaitUntil(() => ConsoleText().Contains("[AUTH][RETRY][UNKNOWN] " + id), 10000));
			// Comes back on the same port with the token the driver now holds.
			gateway = Gateway("rotated", log, gateway.Port);
			Assert.True(DriverHarness.WaitUntil(() => DeviceTransport.GetReadyState(id) && Online(controller, Light), 60000), "the monitor did not run again");
		}

		[Fact]
		public void GatewayOutage_ChildrenOffline_GatewayBack_CallbackRegisteredAgainAndChildrenOnline()
		{
			const string id = "start-outage";
			var log = new ConcurrentQueue<string>();
			var gateway = Gateway("right", log);
			var controller = StartReady(id, gateway);
			// The webhook monitor's tick, run now rather than 90 s after the final publish (one runs at a time).
			var flags = System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic;
			// Reads the private _gateway field and calls MonitorWebhookStatus with a null
			// argument, so renaming either one breaks this test.
			object tcp = typeof(Platform).GetField("_gateway", flags).GetValue(Platform.GetInstance(id));
			Action tick = () => typeof(GatewayTcp).GetMethod("MonitorWebhookStatus", flags).Invoke(tcp, new object[] { null });

			gateway.Stop();
			// Each poll runs one tick before it checks the children.
			Assert.True(DriverHarness.WaitUntil(() => { tick(); return !Online(controller, Light) && !Online(controller, Socket); }, 10000), "children still online");

			gateway = Gateway("right", log, gateway.Port);
			// A non-null CallbackUrl means the driver has registered its callback with the new
			// gateway.
			Assert.True(DriverHarness.WaitUntil(() => { tick(); return gateway.CallbackUrl != null && Online(controller, Light) && Online(controller, Socket); }, 10000), "no recovery");
			bool on = Equals(controller.GetPropertyValue(Light, "light:isOn")?.Value, true);
			// Setting the opposite of the current state guarantees a visible change whatever the
			// light showed before.
			gateway.ApplyConsoleLine("set " + Light + " 6 0x3F00 " + (!on).ToString().ToLowerInvariant());
			Assert.True(DriverHarness.WaitUntil(() => Equals(controller.GetPropertyValue(Light, "light:isOn")?.Value, !on), 10000), "feedback lost");
		}
	}
}
