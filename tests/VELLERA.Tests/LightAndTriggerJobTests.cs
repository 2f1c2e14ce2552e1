/*
 * Drives each kind of light, the socket, the trigger devices and a generic device through a shared
 * GatewayFixture. Commands are run on the driver, attribute values are set through the fixture,
 * and the tests wait until the gateway's callback log or the entity's properties reach the
 * expected value. A command is checked at the gateway, by a logged callback carrying the sent
 * value, and back at the entity, where a 0..1 level travels as 0..100 and kelvin passes unchanged.
 * Because the fixture and its log persist across tests, the checks count only from a mark taken in
 * the log or in the change list.
 */
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace VELLERA.Tests
{
	// Lights, socket, triggers and the generic display, run as the host runs them against the stand-in gateway.
	[Collection("gateway")]
	public class LightAndTriggerJobTests
	{
		private const string OnOff = "d9bfae21-ffec-4463-874e-d9a23ff1141a", Dim = "28c397a2-602b-4eb7-947d-8d8eccec92c8",
			CT = "be5f4a79-ed82-48fa-9136-fc06752a2fc1", Color = "29e6bb2f-dbd3-48cc-847c-b8789980df0b", Socket = "7c314e83-0d66-4b00-9d4e-b531cabdbbac",
			Push = "a4450ea9-9657-4e0a-aba2-9f2e740b640f", Pulse = "6cdf58ed-2e88-442c-a17c-33f2885e6b70", Scene = "7cca5394-32e3-46c9-a2ae-01212e953bf4",
			Generic = "a27f4b81-9c29-4000-958b-047ccc6e4416";
		private const string UiDir = "/user/Data/UsedThirdPartyDrivers/uidefinitions/";
		private readonly GatewayFixture f;

		public LightAndTriggerJobTests(GatewayFixture f)
		{
			this.f = f;
			Thread.Sleep(700); // lets the feedback of the start or of the last test settle (the lights apply it 400 ms late)
		}

		/// <summary>
		/// The mark is the gateway log's length now; later checks look only at entries after it.
		/// </summary>
		private int Mark() { return f.GatewayLog.Count; }

		// The gateway's callbacks after the mark with this value of the attribute (the command reached the gateway).
		private int Callbacks(int mark, string id, int cluster, int attribute, string value = "")
		{
			// The payload ends at "value":, so the default empty value matches a callback for this
			// attribute with any value.
			string payload = "\"deviceId\":\"" + id + "\",\"endpointId\":1,\"clusterId\":" + cluster + ",\"attributeId\":" + attribute + ",\"value\":" + value;
			return f.GatewayLog.Skip(mark).Count(l => l.StartsWith("[GATEWAY][CALLBACK] 200 ") && l.Contains(payload));
		}

		private bool Reached(int mark, string id, int cluster, int attribute, string value)
		{
			// Compares the value as compact JSON, so a string is expected with its quotes, as in
			// "hs".
			return f.WaitForCallback(id, cluster, attribute, v => v.ToString(Newtonsoft.Json.Formatting.None) == value, mark);
		}

		private int Count(string id, string evt) { return f.Events.Count(e => e.Item1 == id && e.Item2 == evt); }

		private void Settle(string id, string property, string value)
		{
			// The failure message carries the property's current value.
			Assert.True(f.WaitFor(id, property, v => v == value), id + " " + property + " != " + value + " (" + f.Get(id, property) + ")");
		}

		private void Switch(string id)
		{
			// Starting from off makes the on command a real change that must come back from the
			// gateway.
			f.Set(id, 6, 0x3F00, "false");
			Settle(id, "light:isOn", "false");
			int mark = Mark();
			f.Run(id, "light:on");
			Assert.True(Reached(mark, id, 6, 0x3F00, "true"));
			Settle(id, "light:isOn", "true");
			mark = Mark();
			f.Run(id, "light:off");
			Assert.True(Reached(mark, id, 6, 0x3F00, "false"));
			Settle(id, "light:isOn", "false");
			f.Set(id, 6, 0x3F00, "true");
			Settle(id, "light:isOn", "true");
			// Cluster 0xFC00, attribute 0xF003, drives the online indicator.
			f.Set(id, 0xFC00, 0xF003, "false");
			Settle(id, "onlineIndicator:isOnline", "false");
			f.Set(id, 0xFC00, 0xF003, "true");
			Settle(id, "onlineIndicator:isOnline", "true");
		}

		[Fact]
		public void OnOffLightSwitches() { Switch(OnOff); }

		[Fact]
		public void SocketSwitches() { Switch(Socket); }

		[Fact]
		public void DimmerSetsLevelAndSwitches()
		{
			f.Set(Dim, 8, 0x3F00, "0");
			f.Set(Dim, 6, 0x3F00, "false");
			Settle(Dim, "lightDimmer:level", "0");
			Settle(Dim, "light:isOn", "false");
			// Remembers where the change list stands, so that only the notices after the next
			// command are searched.
			int mark = Mark(), changes = f.Changes.Count;
			f.Run(Dim, "lightDimmer:setLevel", ("level", 0.37));
			Assert.True(Reached(mark, Dim, 8, 0x3F00, "37"));
			Settle(Dim, "lightDimmer:level", "0.37");
			// The level sets IsOn without a notice; the gateway's on/off feedback tells the host.
			Assert.True(DriverHarness.WaitUntil(() => f.Changes.Skip(changes).Any(c => c.Item1 == Dim && c.Item2 == "light:isOn" && c.Item3.ToString() == "true"), 5000));
			f.Run(Dim, "light:off");
			// Off and on travel as level 0 and 100 on cluster 8; on then shows at the entity as a
			// level of 1.
			Assert.True(Reached(mark, Dim, 8, 0x3F00, "0"));
			Settle(Dim, "light:isOn", "false");
			f.Run(Dim, "light:on");
			Assert.True(Reached(mark, Dim, 8, 0x3F00, "100"));
			Settle(Dim, "lightDimmer:level", "1");
			f.Set(Dim, 8, 0x3F00, "25");
			// The gateway's 25 shows at the entity as 0.25.
			Settle(Dim, "lightDimmer:level", "0.25");
			Thread.Sleep(700);
			mark = Mark();
			// The expected 29 shows that the conversion rounds rather than truncates: in double
			// arithmetic 0.29 * 100 is 28.999999999999996.
			f.Run(Dim, "lightDimmer:setLevel", ("level", 0.29)); // 0.29 * 100 is a hair under 29
			Assert.True(Reached(mark, Dim, 8, 0x3F00, "29"));
		}

		[Fact]
		public void ColourTemperatureLightSendsWhatItsTunableTwinSends()
		{
			// The colour-temperature light and the colour light must send the same level and
			// kelvin values for the same commands.
			foreach (var id in new[] { CT, Color })
			{
				f.Set(id, 6, 0x3F00, "false");
				Settle(id, "light:isOn", "false");
				int mark = Mark();
				f.Run(id, "lightDimmer:setLevel", ("level", 0.42));
				Assert.True(Reached(mark, id, 8, 0x3F00, "42"));
				Settle(id, "light:isOn", "true");
				Thread.Sleep(700);
				f.Run(id, "lightDimmer:setLevel", ("level", 0.29));
				Assert.True(Reached(mark, id, 8, 0x3F00, "29"), id);
				f.Run(id, "lightColorTemperature:setLevel", ("level", 3700L), ("transitionTime", 0L));
				Assert.True(Reached(mark, id, 0x0300, 0x3F00, "3700"), id);
				Settle(id, "lightColorTemperature:level", "3700");
			}
			f.Set(CT, 0x0300, 0x3F03, "2200");
			f.Set(CT, 0x0300, 0x3F04, "6000");
			// The range is built from attributes 0x3F03 and 0x3F04 and shown with a step of 200.
			Settle(CT, "lightColorTemperature:range", "2200..6000 step 200");
			f.Set(CT, 0x0300, 0x3F00, "4100");
			Settle(CT, "lightColorTemperature:level", "4100");
		}

		[Fact]
		public void ColourLightSetsHueSaturationAndLevels()
		{
			int mark = Mark();
			f.Run(Color, "lightDimmer:setLevel", ("level", 0.61));
			Assert.True(Reached(mark, Color, 8, 0x3F00, "61"));
			Settle(Color, "light:isOn", "true");
			f.Run(Color, "lightColor:setHue", ("level", 0.25));
			f.Run(Color, "lightColor:setSaturation", ("level", 0.5));
			// Hue 0.25 goes out as 90 and saturation 0.5 as 50 on cluster 0x0300.
			Assert.True(Reached(mark, Color, 0x0300, 0x3F01, "90") && Reached(mark, Color, 0x0300, 0x3F02, "50"));
			Settle(Color, "lightColor:hue", "0.25");
			Settle(Color, "lightColor:saturation", "0.5");
			Settle(Color, "lightTunable:mode", "Color");
			Thread.Sleep(700);
			f.Run(Color, "lightTunable:setLevels", ("colorTemperature", 3500L));
			Assert.True(Reached(mark, Color, 0x0300, 0x3F00, "3500"));
			Settle(Color, "lightTunable:mode", "White");
			Thread.Sleep(700);
			f.Run(Color, "lightTunable:setLevels", ("colorTemperature", 3000L));
			Assert.True(Reached(mark, Color, 0x0300, 0x3F00, "3000"), "a request of exactly 3000 K was dropped");
			f.Set(Color, 0x0300, 0x3F01, "120.5"); // fractional values were dropped by ushort.TryParse
			f.Set(Color, 0x0300, 0x3F02, "40.7");
			// 120.5 / 360 is about 0.335 and 40.7 / 100 is 0.407, shown as 0.33 and 0.41.
			Settle(Color, "lightColor:hue", "0.33");
			Settle(Color, "lightColor:saturation", "0.41");
			Settle(Color, "lightTunable:mode", "Color");
		}

		[Fact]
		public void ColourLightSendsTheConfirmedKelvinAgainAfterAColour()
		{
			f.Run(Color, "lightDimmer:setLevel", ("level", 0.6));
			Settle(Color, "light:isOn", "true");
			f.Set(Color, 0x0300, 0x3F00, "4500"); // the gateway confirms 4500 K
			Settle(Color, "lightTunable:mode", "White");
			int mark = Mark();
			f.Run(Color, "lightColor:setHue", ("level", 0.25));
			// A colour request puts "hs" on attribute 0x3F05.
			Assert.True(Reached(mark, Color, 0x0300, 0x3F05, "\"hs\""));
			Settle(Color, "lightTunable:mode", "Color");
			Thread.Sleep(700);
			mark = Mark();
			f.Run(Color, "lightColorTemperature:setLevel", ("level", 4500L));
			// 4500 equals the kelvin last confirmed, yet it must be sent again because the light
			// has since gone to colour.
			Assert.True(Reached(mark, Color, 0x0300, 0x3F00, "4500"), "the kelvin asked for after a colour was not sent");
			Settle(Color, "lightTunable:mode", "White");
		}

		[Fact]
		public void TriggersReachTheGatewayAndRaiseTheirEvents()
		{
			// Pulse and Scene are each triggered by two different commands, and each command must
			// raise the device's event again.
			foreach (var (id, command, evt) in new[] { (Push, "Pulse", "PushEvent"), (Pulse, "Pulse", "PulseEvent"), (Pulse, "extension:pulse", "PulseEvent"),
				(Scene, "Scene", "SceneEvent"), (Scene, "extension:push", "SceneEvent") })
			{
				int before = Count(id, evt);
				f.Run(id, command);
				Assert.True(DriverHarness.WaitUntil(() => Count(id, evt) > before, 10000), id + " " + command);
			}
			foreach (var (id, prefix) in new[] { (Push, "EntityPushButton"), (Pulse, "EntityPulse"), (Scene, "EntityScene") })
			{
				string xml = f.Get(id, "extension:uiDefinition").ToString();
				Assert.Contains("showinhomepage=\"#false\" showinroompage=\"#true\"", xml);
				// The XML must match the file written for the device in the UI definitions folder,
				// named by prefix and device id.
				Assert.Equal(File.ReadAllText(UiDir + prefix + "_" + id + ".xml"), xml);
			}
		}

		[Fact]
		public void GenericDeviceShowsTheGatewayValuesAndDescription()
		{
			Assert.NotEqual("True", f.Get(Generic, "discStatus1").ToString()); // the general F008 slot is seeded true at creation
			f.Set(Generic, 0xFC01, 0xF005, "\"Closed\"");
			f.Set(Generic, 0xFC01, 0xF006, "\"Open\"");
			f.Set(Generic, 0xFC01, 0xF001, "true");
			// Attribute 0xF001 on 0xFC01 picks which of the two texts set on 0xF005 and 0xF006 is
			// shown.
			Settle(Generic, "devicestatus", "Open");
			f.Set(Generic, 0xFC01, 0xF001, "false");
			Settle(Generic, "devicestatus", "Closed");
			f.Set(Generic, 0xFC01, 0xF007, "\"kWh\"");
			f.Set(Generic, 0xFC01, 0xF008, "2");
			f.Set(Generic, 0xFC01, 0xF003, "12.3456");
			// With two decimals from 0xF008, 12.3456 shows as 12.34: the extra digits are cut, not
			// rounded.
			Settle(Generic, "devicestatus", "12.34 kWh");
			f.Set(Generic, 0xFC01, 0xF002, "42");
			// The status follows each later value that is set: the integer on 0xF002, then the
			// text on 0xF004.
			Settle(Generic, "devicestatus", "42 kWh");
			f.Set(Generic, 0xFC01, 0xF004, "\"Running\"");
			Settle(Generic, "devicestatus", "Running");
			f.Set(Generic, 0xFC00, 0xF008, "\"Main meter in the basement, phases L1 L2 and L3\"");
			// The long description is split: the first line holds its opening words and the second
			// line is made visible.
			Settle(Generic, "discStatus1", "Main meter in the basement,");
			Settle(Generic, "discVisible2", "true");
			string xml = f.Get(Generic, "extension:uiDefinition").ToString();
			Assert.Contains("<controlgroup>", xml);
			Assert.Equal(File.ReadAllText(UiDir + "EntityGenericDevice_" + Generic + ".xml"), xml);
		}

		[Fact]
		public void DimmerRaiseStopsAtFullAndReleaseStopsLowering()
		{
			int mark = Mark();
			f.Run(Dim, "lightDimmer:setLevel", ("level", 0.8));
			Assert.True(Reached(mark, Dim, 8, 0x3F00, "80"));
			Thread.Sleep(600);
			f.Run(Dim, "lightDimmer:raise", ("action", "High"));
			// Raising ramps the level until the gateway gets 100; an unchanged callback count over
			// the next second shows that the ramp stopped at full.
			Assert.True(Reached(mark, Dim, 8, 0x3F00, "100"));
			Thread.Sleep(500);
			int sent = Callbacks(mark, Dim, 8, 0x3F00);
			Thread.Sleep(1000);
			Assert.Equal(sent, Callbacks(mark, Dim, 8, 0x3F00));
			Settle(Dim, "lightDimmer:level", "1");
			f.Run(Dim, "lightDimmer:raise", ("action", "Low"));
			f.Run(Dim, "lightDimmer:lower", ("action", "High"));
			// Lowering from full first sends 95.
			Assert.True(Reached(mark, Dim, 8, 0x3F00, "95"));
			f.Run(Dim, "lightDimmer:lower", ("action", "Low"));
			Thread.Sleep(600);
			sent = Callbacks(mark, Dim, 8, 0x3F00);
			string level = f.Get(Dim, "lightDimmer:level").ToString();
			Thread.Sleep(1000);
			Assert.Equal(sent, Callbacks(mark, Dim, 8, 0x3F00));
			// After release, neither the callback count nor the level moves for a second.
			Assert.Equal(level, f.Get(Dim, "lightDimmer:level").ToString());
		}

		[Fact]
		public void KelvinIsClampedToTheGatewayRange()
		{
			f.Set(CT, 0x0300, 0x3F03, "2000");
			f.Set(CT, 0x0300, 0x3F04, "4000");
			Settle(CT, "lightColorTemperature:range", "2000..4000 step 200");
			int mark = Mark();
			f.Run(CT, "lightDimmer:setLevel", ("level", 0.53));
			Settle(CT, "light:isOn", "true");
			f.Run(CT, "lightColorTemperature:setLevel", ("level", 3500L), ("transitionTime", 0L));
			Assert.True(Reached(mark, CT, 0x0300, 0x3F00, "3500"));
			f.Run(CT, "lightColorTemperature:raise", ("action", "High"));
			// Raising stops at the reported maximum of 4000, with no further callbacks.
			Assert.True(Reached(mark, CT, 0x0300, 0x3F00, "4000"));
			Thread.Sleep(500);
			int sent = Callbacks(mark, CT, 0x0300, 0x3F00);
			Thread.Sleep(1000);
			Assert.Equal(sent, Callbacks(mark, CT, 0x0300, 0x3F00));
			f.Run(CT, "lightColorTemperature:raise", ("action", "Low"));
			Settle(CT, "lightColorTemperature:level", "4000");

			f.Set(Color, 0x0300, 0x3F03, "2000");
			f.Set(Color, 0x0300, 0x3F04, "5000");
			Settle(Color, "lightColorTemperature:range", "2000..5000 step 200");
			f.Run(Color, "lightTunable:setLevels", ("intensity", 0.55), ("colorTemperature", 9000L));
			// A request of 9000 K is clamped to the 5000 maximum of the colour light's range.
			Assert.True(Reached(mark, Color, 0x0300, 0x3F00, "5000"));
			Settle(Color, "lightColorTemperature:level", "5000");
		}

		[Fact]
		public void ColourTemperatureRequestWhileOffRestoresThePreviousKelvin()
		{
			f.Set(CT, 0x0300, 0x3F04, "6500");
			int mark = Mark();
			f.Run(CT, "lightDimmer:setLevel", ("level", 0.47));
			Settle(CT, "light:isOn", "true");
			f.Run(CT, "lightColorTemperature:setLevel", ("level", 3300L), ("transitionTime", 0L));
			Assert.True(Reached(mark, CT, 0x0300, 0x3F00, "3300"));
			f.Set(CT, 0x0300, 0x3F00, "5100");
			Settle(CT, "lightColorTemperature:level", "5100");
			f.Run(CT, "light:off");
			Settle(CT, "light:isOn", "false");
			Thread.Sleep(700);
			mark = Mark();
			f.Run(CT, "lightColorTemperature:setLevel", ("level", 2900L), ("transitionTime", 0L)); // the restore was set on SetKelvin, never sent
			// While off, the driver sends the kelvin last requested, 3300, rather than the 2900
			// asked for or the 5100 reported, and 2900 never reaches the gateway.
			Assert.True(Reached(mark, CT, 0x0300, 0x3F00, "3300"));
			Settle(CT, "lightColorTemperature:level", "3300");
			Assert.Equal(0, Callbacks(mark, CT, 0x0300, 0x3F00, "2900"));
		}
	}
}
