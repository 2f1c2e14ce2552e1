using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace VELLERA.Tests
{
	// Shade, shade group, fan, thermostat and air conditioner, as a Crestron user gets them.
	[Collection("gateway")]
	public sealed class ShadeFanHvacJobTests
	{
		/// <summary>
		/// The device ids below must match devices the fixture's gateway serves; Shade2 is added
		/// through the gateway console when it is missing.
		/// </summary>
		private const string Shade = "b39561dc-c1f4-4efd-9363-5375a24895ec";
		private const string Shade2 = "5d0f3c2e-1111-4c4c-9a9a-000000000002";
		private const string Fan = "cc54fe16-ec4e-44f8-b23e-5a95296ae0a8";
		private const string Thermostat = "c34044a0-5f08-4d20-8604-459cf38c0a1f";
		private const string Ac = "f108b44a-3a06-45bd-996f-09791c7a6a51";
		/// <summary>
		/// Cluster numbers as the fixture's Set and WaitForCallback take them; attributes are
		/// passed as literals in each test.
		/// </summary>
		private const int Shades = 0x0102, Hvac = 0x0201, FanControl = 0x0202;
		private readonly GatewayFixture f;
		/// <summary>
		/// Counts of the fixture's log, events and changes as they stood at the last Mark().
		/// </summary>
		private int _log, _events, _changes;

		public ShadeFanHvacJobTests(GatewayFixture f) { this.f = f; }

		// Sent/Notified/Raised look only at what happened after the last Mark().
		private void Mark() { _log = f.GatewayLog.Count; _events = f.Events.Count; _changes = f.Changes.Count; }

		/// <summary>
		/// Refusal checks pass 2000 ms, so a command that never goes out costs two seconds rather
		/// than ten.
		/// </summary>
		private bool Sent(string id, int cluster, int attribute, Func<JToken, bool> value, int timeoutMs = 10000)
		{
			return f.WaitForCallback(id, cluster, attribute, value, _log, timeoutMs);
		}

		private bool Notified(string id, string propertyId, string value)
		{
			// Values are compared as strings, and only changes after Mark() count, so a property
			// that already held the value before Mark() does not satisfy this.
			return DriverHarness.WaitUntil(() => f.Changes.Skip(_changes).Any(c => c.Item1 == id && c.Item2 == propertyId && c.Item3.ToString() == value), 10000);
		}

		private bool Raised(string id, string eventId)
		{
			return DriverHarness.WaitUntil(() => f.Events.Skip(_events).Any(e => e.Item1 == id && e.Item2 == eventId), 10000);
		}

		private void Configure(string id, string key, string value)
		{
			// Fails the test at once if the driver refuses the configuration.
			Assert.True(f.Controller.GetConfigurationController(id).ApplyConfiguration(new Dictionary<string, string> { { key, value } }).Success);
		}

		private void ThermostatModes(string modes)
		{
			// The same mode list goes to both attributes so the two never disagree.
			f.Set(Thermostat, Hvac, 0x3F06, modes);
			f.Set(Thermostat, Hvac, 0x3F0B, modes);
		}

		/// <summary>
		/// Level 3 gives "A" + DriverId + "SHD3", the id of the group published for that container
		/// level.
		/// </summary>
		private static string Group(int level) { return "A" + GatewayFixture.DriverId + "SHD" + level; }

		private void AddSecondShade()
		{
			// Tests share one fixture, so the second shade may already exist from an earlier test;
			// adding it twice is avoided.
			if (!f.Controller.GetControllerIds().Contains(Shade2))
				f.Gateway.ApplyConsoleLine("add-device " + Shade2 + " windowCovering Second Blind 1");
			Assert.True(DriverHarness.WaitUntil(() => f.Controller.GetControllerIds().Contains(Shade2), 15000));
		}

		// The group's published UI: its members' names and its relayed commands, in order.
		private XDocument Ui(string group)
		{
			var xml = Convert.ToString(f.Get(group, "extension:uiDefinition"));
			// A group with no UI yet reads as an empty document, so Members gives "" and Controls
			// gives none instead of Parse throwing.
			return string.IsNullOrEmpty(xml) ? new XDocument(new XElement("none")) : XDocument.Parse(xml);
		}

		private string Members(string group) { return string.Join(",", Ui(group).Descendants("textdisplay").Select(t => (string)t.Attribute("title"))); }

		/// <summary>
		/// The first eight characters of each action are dropped; what remains is passed to Run as
		/// the command id.
		/// </summary>
		private string[] Controls(string group) { return Ui(group).Descendants("button").Select(b => ((string)b.Attribute("action")).Substring(8)).ToArray(); }

		[Fact]
		public void Shade_PresetsPercentOpenStopCloseAndToggle_MoveIt_AndFollowItsFeedback()
		{
			Mark();
			f.Run(Shade, "lift75");
			// Lift is sent as a percentage and shown as a fraction: 75 becomes targetLift "0.75",
			// and tilt 25 becomes "0.25".
			Assert.True(Sent(Shade, Shades, 0x3F01, v => (double)v == 75));
			Assert.True(f.WaitFor(Shade, "targetLift", v => v == "0.75") && Raised(Shade, "lift75event"));
			f.Run(Shade, "extension:tiltSet", ("target_Tilt", 25.0));
			Assert.True(Sent(Shade, Shades, 0x3F03, v => (double)v == 25));
			Assert.True(f.WaitFor(Shade, "targetTilt", v => v == "0.25"));

			// A fresh Mark so the earlier lift callback cannot satisfy the checks that follow.
			Mark();
			f.Run(Shade, "CloseLift");
			Assert.True(Sent(Shade, Shades, 0x3F01, v => (double)v == 100));
			Assert.True(Raised(Shade, "liftclosingevent") && Raised(Shade, "liftnotmovingevent") && Raised(Shade, "lift100event"));
			Assert.True(f.WaitFor(Shade, "targetLift", v => v == "1"));

			Mark();
			f.Run(Shade, "extension:ToggleLiftCH");
			// The shade was just closed, so the toggle opens it: it sends 0 and raises the opening
			// event.
			Assert.True(Sent(Shade, Shades, 0x3F01, v => (double)v == 0) && Raised(Shade, "liftopeningevent"));
			Mark();
			f.Run(Shade, "extension:StopLiftCH");
			Assert.True(Sent(Shade, Shades, 0x3F04, v => (string)v["lift"] == "not_moving"));

			// Gateway feedback alone moves the target: "40" reads back as "0.4".
			f.Set(Shade, Shades, 0x3F01, "40");
			Assert.True(f.WaitFor(Shade, "targetLift", v => v == "0.4"));
		}

		[Fact]
		public void ShadeGroup_ContainerLevelPublishesTheGroup_InContainerOrder_WhoseControlsMoveTheMembers()
		{
			AddSecondShade();
			Configure(Shade, "ContainerLevel", "3");
			Configure(Shade2, "ContainerLevel", "3");
			Configure(Shade, "ContainerOrder", "2");
			Configure(Shade2, "ContainerOrder", "1");
			// ContainerOrder 1 comes first, so Second Blind is listed before Window Blind.
			Assert.True(DriverHarness.WaitUntil(() => Members(Group(3)) == "Second Blind,Window Blind", 15000));

			Mark();
			f.Run(Group(3), "closeall");
			Assert.True(Sent(Shade, Shades, 0x3F01, v => (double)v == 100) && Sent(Shade2, Shades, 0x3F01, v => (double)v == 100));
			Mark();
			// The first _OpenLift control belongs to the first member, Second Blind.
			f.Run(Group(3), Controls(Group(3)).First(c => c.EndsWith("_OpenLift")));
			Assert.True(Sent(Shade2, Shades, 0x3F01, v => (double)v == 0));
		}

		[Fact]
		public void Fan_SpeedCommandsReachTheGateway_SupportedModesPruneThem_ModeFollowsFeedback()
		{
			// The full list first makes fanmediumenable true, so after Mark() only a real change
			// to false is notified.
			f.Set(Fan, FanControl, 0x3F00, "[\"off\",\"low\",\"medium\",\"high\",\"auto\"]");
			Assert.True(f.WaitFor(Fan, "fanmediumenable", v => v == "true"));
			Mark();
			f.Set(Fan, FanControl, 0x3F00, "[\"off\",\"low\",\"high\",\"auto\"]");
			Assert.True(Notified(Fan, "fanmediumenable", "false"));

			f.Run(Fan, "fanhighcmd");
			Assert.True(Sent(Fan, FanControl, 0x3F01, v => (string)v == "high"));
			Assert.True(f.WaitFor(Fan, "devicestatus", v => v == "high") && f.WaitFor(Fan, "isfanhigh", v => v == "false"));
			f.Set(Fan, FanControl, 0x3F01, "\"low\"");
			Assert.True(f.WaitFor(Fan, "devicestatus", v => v == "low") && Raised(Fan, "FanLowEvent"));

			// Dropping medium from the supported list takes its command off the entity, while low
			// stays.
			Assert.True(DriverHarness.WaitUntil(() => !f.Controller.GetEntity(Fan).CommandIds.Contains("extension:fanmediumcmd"), 15000));
			Assert.Contains("extension:fanlowcmd", f.Controller.GetEntity(Fan).CommandIds);
		}

		[Fact]
		public void Thermostat_KnxPresetsModesAndSetpoints_ReachTheGateway_AndFollowFeedback()
		{
			Configure(Thermostat, "VisibilityHVACMODES", "true");
			ThermostatModes("[\"off\",\"auto\",\"heat\",\"cool\"]");
			Mark();
			// The preset numbers seen here: 0 HVAC Auto, 1 comfort, 2 Standby, 3 economy, 4
			// Protection.
			f.Set(Thermostat, Hvac, 0x3F03, "2");
			Assert.True(f.WaitFor(Thermostat, "devicestatus", v => v == "Standby"));
			// Presets are refused while VisibilityHVACMODES is false, hence the configuration
			// above.
			f.Run(Thermostat, "hvaceconomy");
			Assert.True(Sent(Thermostat, Hvac, 0x3F03, v => (int)v == 3));
			f.Run(Thermostat, "hvacauto");
			Assert.True(Sent(Thermostat, Hvac, 0x3F03, v => (int)v == 0));
			Assert.True(f.WaitFor(Thermostat, "devicestatus", v => v == "HVAC Auto"));

			f.Run(Thermostat, "heat");
			Assert.True(Sent(Thermostat, Hvac, 0x3F05, v => (string)v == "heat"));
			Assert.True(f.WaitFor(Thermostat, "devicestatus", v => v == "Heating"));
			// The heat setpoint goes to 0x3F01; the cool setpoint uses 0x3F02, and the current
			// temperature comes from 0x3F00.
			f.Run(Thermostat, "extension:setpointheat", ("setpoint", 21.5));
			Assert.True(Sent(Thermostat, Hvac, 0x3F01, v => (double)v == 21.5));
			Assert.True(f.WaitFor(Thermostat, "setpointHeat", v => v == "21.5"));
			f.Run(Thermostat, "hvaccomfort"); // a preset after a mode was chosen
			Assert.True(Sent(Thermostat, Hvac, 0x3F03, v => (int)v == 1));

			f.Run(Thermostat, "cool");
			Assert.True(Sent(Thermostat, Hvac, 0x3F05, v => (string)v == "cool"));
			f.Set(Thermostat, Hvac, 0x3F02, "24");
			f.Set(Thermostat, Hvac, 0x3F00, "23.4");
			Assert.True(f.WaitFor(Thermostat, "setpointCool", v => v == "24") && f.WaitFor(Thermostat, "currentTemperature", v => v == "23.4"));
			f.Set(Thermostat, Hvac, 0x3F05, "\"off\"");
			Assert.True(f.WaitFor(Thermostat, "devicestatus", v => v == "Off"));
			f.Run(Thermostat, "auto");
			Assert.True(f.WaitFor(Thermostat, "autoModeEnabled", v => v == "true"));
		}

		[Fact]
		public void AirConditioner_DryFanOnlySetpointsFanSpeedsAndPower_ReachTheGateway_AndPowerOnRestoresTheLastMode()
		{
			f.Set(Ac, Hvac, 0x3F06, "[\"off\",\"auto\",\"heat\",\"cool\",\"dry\",\"fan\"]");
			f.Set(Ac, FanControl, 0x3F00, "[\"low\",\"medium\",\"high\",\"auto\"]");
			Assert.True(f.WaitFor(Ac, "fanmediumenable", v => v == "true"));
			Mark();
			f.Set(Ac, FanControl, 0x3F00, "[\"low\",\"high\",\"auto\"]");
			Assert.True(Notified(Ac, "fanmediumenable", "false"));

			f.Run(Ac, "dry");
			Assert.True(Sent(Ac, Hvac, 0x3F05, v => (string)v == "dry") && f.WaitFor(Ac, "devicestatus", v => v == "Dry Mode"));
			f.Run(Ac, "fan");
			Assert.True(Sent(Ac, Hvac, 0x3F05, v => (string)v == "fan"));
			f.Run(Ac, "extension:setpointcool", ("setpoint", 23.0));
			// A cool setpoint given in fan mode switches the mode to cool as well; the two
			// callbacks are not checked for order.
			Assert.True(Sent(Ac, Hvac, 0x3F05, v => (string)v == "cool") && Sent(Ac, Hvac, 0x3F02, v => (double)v == 23));
			Assert.True(f.WaitFor(Ac, "setpointCool", v => v == "23"));
			f.Run(Ac, "fanhighcmd");
			Assert.True(Sent(Ac, FanControl, 0x3F01, v => (string)v == "high") && f.WaitFor(Ac, "isfanhigh", v => v == "false"));

			Mark();
			f.Run(Ac, "off");
			// Off sends both the mode and the on/off cluster 0x0006.
			Assert.True(Sent(Ac, Hvac, 0x3F05, v => (string)v == "off") && Sent(Ac, 0x0006, 0x3F00, v => (bool)v == false));
			Assert.True(f.WaitFor(Ac, "devicestatus", v => v == "Off"));
			Mark();
			// Power restored from the gateway makes the driver send the last mode, cool, again.
			f.Set(Ac, 0x0006, 0x3F00, "true");
			Assert.True(Sent(Ac, Hvac, 0x3F05, v => (string)v == "cool") && f.WaitFor(Ac, "devicestatus", v => v == "Cooling"));
			f.Run(Ac, "fanlowcmd"); // the fan speed leaves the mode's status alone
			Assert.True(Sent(Ac, FanControl, 0x3F01, v => (string)v == "low") && f.WaitFor(Ac, "isfanlow", v => v == "false"));
			Assert.Equal("Cooling", f.Get(Ac, "devicestatus").ToString());
			// For the air conditioner auto shows "Auto", unlike the thermostat's "HVAC Auto"
			// preset.
			f.Run(Ac, "auto");
			Assert.True(f.WaitFor(Ac, "devicestatus", v => v == "Auto") && f.WaitFor(Ac, "autoModeEnabled", v => v == "true"));
		}

		[Fact]
		public void Setpoints_AreClampedToTheDevicesLimits()
		{
			ThermostatModes("[\"off\",\"heat\",\"cool\"]");
			f.Set(Thermostat, Hvac, 0x3F07, "10");
			f.Set(Thermostat, Hvac, 0x3F08, "28");
			// The limits 10 and 28 from 0x3F07 and 0x3F08 form the heat range "10..28".
			Assert.True(f.WaitFor(Thermostat, "setpointHeatRange", v => v.StartsWith("10..28")));
			Mark();
			// 35 is above the limit of 28, so 28 is sent and shown.
			f.Run(Thermostat, "extension:setpointheat", ("setpoint", 35.0));
			Assert.True(Sent(Thermostat, Hvac, 0x3F01, v => (double)v == 28));
			Assert.True(f.WaitFor(Thermostat, "setpointHeat", v => v == "28") && f.WaitFor(Thermostat, "currentTemperatureLabel", v => v == "Max: 28°C"));
		}

		[Fact]
		public void UnsupportedModes_AndPresetsHiddenByTheInstaller_AreRefused()
		{
			ThermostatModes("[\"off\",\"heat\"]");
			// Preset 4 reads as "Protection".
			f.Set(Thermostat, Hvac, 0x3F03, "4");
			Assert.True(f.WaitFor(Thermostat, "devicestatus", v => v == "Protection"));
			Configure(Thermostat, "VisibilityHVACMODES", "false");
			Mark();
			f.Run(Thermostat, "hvaccomfort");
			// With presets hidden, the comfort preset must not reach the gateway within two
			// seconds.
			Assert.False(Sent(Thermostat, Hvac, 0x3F03, v => (int)v == 1, 2000));
			Configure(Thermostat, "VisibilityHVACMODES", "true");
			f.Run(Thermostat, "hvaccomfort");
			Assert.True(Sent(Thermostat, Hvac, 0x3F03, v => (int)v == 1));

			f.Run(Thermostat, "heat");
			Assert.True(f.WaitFor(Thermostat, "devicestatus", v => v == "Heating"));
			Mark();
			f.Run(Thermostat, "cool");
			// Cool is missing from the supported list, so it is not sent and the status stays
			// Heating.
			Assert.False(Sent(Thermostat, Hvac, 0x3F05, v => (string)v == "cool", 2000));
			Assert.Equal("Heating", f.Get(Thermostat, "devicestatus").ToString());
		}

		[Fact]
		public void ShadeGroup_MembershipMovesFromOneGroupToAnother()
		{
			AddSecondShade();
			Configure(Shade, "ContainerLevel", "3");
			Configure(Shade2, "ContainerLevel", "3");
			Assert.True(DriverHarness.WaitUntil(() => Members(Group(3)).Contains("Second Blind") && Members(Group(3)).Contains("Window Blind"), 15000));

			// Moving Shade2 to level 4 takes it out of group 3, which keeps Window Blind alone.
			Configure(Shade2, "ContainerLevel", "4");
			Assert.True(DriverHarness.WaitUntil(() => Members(Group(4)) == "Second Blind" && Members(Group(3)) == "Window Blind", 15000));
			Mark();
			f.Run(Group(3), "openall");
			Assert.True(Sent(Shade, Shades, 0x3F01, v => (double)v == 0));
			// The group's command must no longer reach the shade that left it.
			Assert.False(Sent(Shade2, Shades, 0x3F01, v => (double)v == 0, 2000));
		}
	}
}
