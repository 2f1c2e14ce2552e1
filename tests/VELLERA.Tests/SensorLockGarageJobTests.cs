/*
 * Runs the sensor, door lock and garage door entities end to end through the shared gateway
 * fixture. Tests push attribute values into the fixture's gateway with f.Set, wait until an entity
 * property shows the expected text, and compare the events raised after a recorded mark. Commands
 * go out through f.Run. The tests confirm each command reached the gateway by watching the gateway
 * log from a mark taken just before it. Lock tests first reset the lock with LockedWithoutUsers,
 * because the fixture and the lock's storage file are shared by every test in the "gateway"
 * collection. NewStart removes and re-adds the lock so that a fresh entity reads that file back.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Crestron.DeviceDrivers.EntityModel.Data;
using Newtonsoft.Json.Linq;
using Xunit;

namespace VELLERA.Tests
{
	// Sensors, door lock with its users, garage door, run as the host runs them against the stand-in gateway.
	[Collection("gateway")]
	public sealed class SensorLockGarageJobTests
	{
		/// <summary>
		/// Device ids served by the fixture's gateway for each entity under test.
		/// </summary>
		private const string Temp = "cda339fd-bd38-4d11-b5e5-9f972501c77a", Humidity = "c919d340-b801-46d4-b0f4-93ac63732b45";
		private const string Contact = "a3ab5440-9425-485f-9528-42fe824992a6", Occupancy = "9e1e5971-1c42-4806-a06c-81735aa76e27";
		private const string Lux = "3978ada3-c115-4f53-bb70-17862cefff0d", Lock = "9dc96261-0b07-4456-b22d-c670e08bba58";
		private const string Garage = "76f7ff68-5fd9-42b4-846c-62a0b4782caf";
		/// <summary>
		/// Path of the lock's settings file; user tests read it directly to check what is saved and
		/// what is left out.
		/// </summary>
		private const string LockFile = "/user/ThirdPartyDrivers/Storage/Rad/Platform_1_Home_DoorLock_" + GatewayFixture.DriverId + "_" + Lock + ".json";
		private readonly GatewayFixture f;

		public SensorLockGarageJobTests(GatewayFixture f) { this.f = f; }

		// Posts a reading as the gateway does, waits until the property shows it, and returns the events it raised.
		private string[] Reading(string id, int cluster, string json, string property, string shown)
		{
			// Events before this mark belong to earlier readings, so only those raised by this
			// reading on this device are returned.
			int mark = f.Events.Count;
			// The contact sensor is posted under a different attribute id from the other sensors.
			f.Set(id, cluster, id == Contact ? 0 : 0x3F00, json);
			Assert.True(f.WaitFor(id, property, v => v == shown), property + " is " + f.Get(id, property) + ", not " + shown);
			// A short pause after the property settles lets events that follow the change arrive
			// before they are collected.
			System.Threading.Thread.Sleep(150);
			return f.Events.Skip(mark).Where(e => e.Item1 == id).Select(e => e.Item2).ToArray();
		}

		private string Text(string id, string property) { return Convert.ToString(f.Get(id, property)); }

		// True once the gateway has applied a write of this value to the device (after the given log mark) and called back.
		private bool Sent(int mark, string id, bool value)
		{
			// Waits up to 5 s for a gateway callback on this device, cluster 0x0101 and attribute
			// 0x3F00, carrying the expected bool, counting only log entries after mark; in these
			// tests true goes with lock and close, false with unlock and open.
			return f.WaitForCallback(id, 0x0101, 0x3F00, v => (bool?)v == value, mark, 5000);
		}

		private DriverEntityCommandResult Run(string id, string command, params (string, object)[] args) { return f.Run(id, command, args); }

		private void Await(string id, string property, string shown, int timeoutMs = 8000)
		{
			Assert.True(f.WaitFor(id, property, v => v == shown, timeoutMs), property + " is " + f.Get(id, property) + ", not " + shown);
		}

		private List<EntryUserManagementUser> Users()
		{
			// The users property holds a list of entity values, each wrapping one user record.
			return ((IEnumerable)f.Get(Lock, "entryUserManagement:users").Value).Cast<DriverEntityValue>().Select(v => (EntryUserManagementUser)v.Value).ToList();
		}

		private EntryUserManagementAddUserResult AddUser(string name, string pin, EntryUserManagementSchedule schedule, bool enabled = true)
		{
			// The command result wraps the add-user result, which carries the error code and the
			// new user id.
			return (EntryUserManagementAddUserResult)Run(Lock, "entryUserManagement:addUser", ("name", name), ("pin", pin), ("schedule", schedule), ("enabled", enabled)).Value.Value;
		}

		// Leaves the lock with no users, auto-lock off, and Locked.
		private void LockedWithoutUsers()
		{
			foreach (var user in Users()) Run(Lock, "entryUserManagement:removeUser", ("userId", user.UserId));
			Run(Lock, "lock:setAutoLock", ("enable", false));
			Run(Lock, "lock:lock");
			Await(Lock, "lock:state", "Locked");
		}

		// A new start of the lock: the gateway drops the device and adds it again, so a new EntityDoorLock reads the lock's file.
		private void NewStart()
		{
			// Keeps the old entity so the wait below can tell a newly created one from it.
			var old = f.Controller.GetEntity(Lock);
			f.Gateway.ApplyConsoleLine("remove-device " + Lock);
			// Waits until the child is gone before adding it again, so the following check cannot
			// match the old entity.
			Assert.True(DriverHarness.WaitUntil(() => f.Controller.GetEntity(Lock) == null, 10000));
			f.Gateway.ApplyConsoleLine("add-device " + Lock + " doorLock Front Door Lock 1");
			Assert.True(DriverHarness.WaitUntil(() => f.Controller.GetEntity(Lock) is EntityDoorLock e && e != old, 10000));
		}

		[Fact]
		public void TemperatureReading_ShowsGaugeLabelColour_BandCrossingRaisesItsEvent()
		{
			// Sets a known starting band, so the next reading crosses into Moderate and raises
			// exactly one event.
			Reading(Temp, 0x0402, "5", "textDisplayLabel1", "5.0°C");
			Assert.Equal(new[] { "ModerateEvent" }, Reading(Temp, 0x0402, "21.5", "textDisplayLabel1", "21.5°C"));
			Assert.Equal(new[] { "21.5", "Temperature Sensor", "Moderate", "LightBlue", "21.5°C" }, new[] { "radialGaugeValue", "radialGaugeLabel", "textDisplayLabel2", "fillcolor", "devicestatus" }.Select(p => Text(Temp, p)));
			// A reading that stays within the same band raises no event.
			Assert.Empty(Reading(Temp, 0x0402, "22", "textDisplayLabel1", "22.0°C"));
			Assert.Equal(new[] { "WarmEvent" }, Reading(Temp, 0x0402, "30", "textDisplayLabel1", "30.0°C"));
			Assert.Equal("Blue", Text(Temp, "fillcolor"));
		}

		[Fact]
		public void HumidityReading_ShowsGauge_BandCrossingRaisesPercentEvent()
		{
			Reading(Humidity, 0x0405, "5", "textDisplayLabel1", "5%");
			Assert.Equal(new[] { "Percent60Event" }, Reading(Humidity, 0x0405, "55", "textDisplayLabel1", "55%"));
			Assert.Equal(new[] { "55", "Moderately Low", "55%" }, new[] { "radialGaugeValue", "textDisplayLabel2", "devicestatus" }.Select(p => Text(Humidity, p)));
			Assert.Empty(Reading(Humidity, 0x0405, "58", "textDisplayLabel1", "58%"));
		}

		[Fact]
		public void ContactReading_ShowsCloseOpenAndIcon_RaisesContactEvents()
		{
			// A true contact shows Close with icRadioOn; false shows Open with icRadioOff.
			Assert.Equal(new[] { "IsContactEvent" }, Reading(Contact, 0x0045, "true", "devicestatus", "Close"));
			Assert.Equal("icRadioOn", Text(Contact, "icon"));
			Assert.Equal(new[] { "IsNotInContactEvent" }, Reading(Contact, 0x0045, "false", "devicestatus", "Open"));
			Assert.Equal("icRadioOff", Text(Contact, "icon"));
		}

		[Fact]
		public void OccupancyReading_RaisesOccupiedAndVacant()
		{
			Assert.Equal(new[] { "OccupiedEvent" }, Reading(Occupancy, 0x0406, "true", "devicestatus", "Occupied"));
			Assert.Equal(new[] { "VacantEvent" }, Reading(Occupancy, 0x0406, "false", "devicestatus", "Vacant"));
		}

		[Fact]
		public void LightLevelReading_ShowsLux_RaisesLuxBandEvent()
		{
			Assert.Equal(new[] { "Lux_051_300_Moderate" }, Reading(Lux, 0x0400, "250", "devicestatus", "250 Lux"));
		}

		[Fact]
		public void DoorLock_CommandsReachGateway_StateFollowsFeedback_AutoLockRelocks_SettingsAndEventsList()
		{
			LockedWithoutUsers();
			// Takes the log mark before the command, so Sent sees only the write this command
			// caused.
			int mark = f.GatewayLog.Count;
			Run(Lock, "lock:unlock");
			// The state turns to Unlocking right after the command, and Unlocked follows only when
			// the gateway's value comes back.
			Assert.Equal("Unlocking", Text(Lock, "lock:state"));
			Assert.True(Sent(mark, Lock, false));
			Await(Lock, "lock:state", "Unlocked");
			Assert.Equal(LockEventType.UnlockedRemotely, ((LockEvent)f.Get(Lock, "lock:lastLockEvent").Value).EventType);

			mark = f.GatewayLog.Count;
			Run(Lock, "lock:lock");
			Assert.Equal("Locking", Text(Lock, "lock:state"));
			Assert.True(Sent(mark, Lock, true));
			Await(Lock, "lock:state", "Locked");

			// A value pushed from the gateway side, with no command, also moves the state through
			// Unlocking to Unlocked.
			f.Set(Lock, 0x0101, 0x3F00, "false");
			Await(Lock, "lock:state", "Unlocking", 3000);
			Await(Lock, "lock:state", "Unlocked");

			// With a 4 s delay and auto-lock on, the lock relocks by itself: Locking within 6 s, a
			// lock write at the gateway, and a change carrying a LockedByAutoRelock event.
			Run(Lock, "lock:setAutoLockDelay", ("delay", 4));
			Run(Lock, "lock:setAutoLock", ("enable", true));
			mark = f.GatewayLog.Count;
			int changes = f.Changes.Count;
			Await(Lock, "lock:state", "Locking", 6000);
			Assert.True(Sent(mark, Lock, true));
			Assert.Contains(f.Changes.Skip(changes), c => c.Item1 == Lock && c.Item3?.Value is LockEvent e && e.EventType == LockEventType.LockedByAutoRelock);
			Await(Lock, "lock:state", "Locked");
			// Turns auto-lock off again so later tests get a lock that stays unlocked.
			Run(Lock, "lock:setAutoLock", ("enable", false));

			Run(Lock, "lock:setPrivacyMode", ("enable", true));
			Run(Lock, "lock:setWrongPinCodeEntryLimit", ("limit", 15));
			Run(Lock, "lock:setVolumeLevel", ("level", 0));
			// The settings read back as text, then the advertised ranges; the delay still shows
			// the 4 set earlier.
			Assert.Equal(new[] { "true", "15", "0", "4", "4..120 step 1", "3..15 step 1", "0..5 step 1" },
				new[] { "lock:privacyModeEnabled", "lock:wrongPinCodeEntryLimit", "lock:volumeLevel", "lock:autoLockDelay", "lock:autoLockDelayRange", "lock:wrongPinCodeEntryLimitRange", "lock:volumeLevelRange" }.Select(p => Text(Lock, p)));
			Run(Lock, "lock:setPrivacyMode", ("enable", false));
			// Every LockEventType name is reported as supported, in enum order.
			Assert.Equal(Enum.GetNames(typeof(LockEventType)), ((IEnumerable)f.Get(Lock, "lock:supportedLastLockEventTypes").Value).Cast<object>().Select(v => v.ToString()));
		}

		[Fact]
		public void DoorLockUsers_AddModifyRemove_GateUnlock_KeptInLockFileAndReadBackByNewStart()
		{
			LockedWithoutUsers();
			// The user is added disabled, so the unlock below is refused and the state stays
			// Locked.
			var added = AddUser("Anna", "123456", new EntryUserManagementSchedule(EntryUserManagementAccessType.Always), false);
			Assert.Equal(EntryUserManagementErrorCode.None, added.ErrorCode);
			var anna = Assert.Single(Users());
			Assert.Equal(new object[] { added.UserId, "Anna", false, EntryUserManagementAccessType.Always }, new object[] { anna.UserId, anna.Name, anna.Enabled, anna.AccessSchedule.AccessType });

			Run(Lock, "lock:unlock");
			Assert.Equal("Locked", Text(Lock, "lock:state"));

			// Renaming and enabling the user lets the next unlock go through.
			Assert.Equal(EntryUserManagementErrorCode.None, Run(Lock, "entryUserManagement:modifyUser", ("userId", added.UserId), ("name", "Anna B"), ("enabled", true)).Value.Value);
			Assert.Equal("Anna B", Users()[0].Name);
			int mark = f.GatewayLog.Count;
			Run(Lock, "lock:unlock");
			Assert.True(Sent(mark, Lock, false));
			Await(Lock, "lock:state", "Unlocked");

			// The file read after this change must hold the user's new name and must not hold the
			// PIN.
			Run(Lock, "lock:setAutoLockDelay", ("delay", 30));
			string saved = File.ReadAllText(LockFile);
			Assert.Contains("Anna B", saved);
			Assert.DoesNotContain("123456", saved);

			// After a new start, the user, its enabled flag and the 30 s delay come back from the
			// file.
			NewStart();
			var reread = Assert.Single(Users());
			Assert.Equal(new object[] { added.UserId, "Anna B", true, EntryUserManagementAccessType.Always }, new object[] { reread.UserId, reread.Name, reread.Enabled, reread.AccessSchedule.AccessType });
			Assert.Equal("30", Text(Lock, "lock:autoLockDelay"));

			// Removing the user also removes its name from the file.
			Assert.Equal(EntryUserManagementErrorCode.None, Run(Lock, "entryUserManagement:removeUser", ("userId", added.UserId)).Value.Value);
			Assert.Empty(Users());
			Assert.DoesNotContain("Anna", File.ReadAllText(LockFile));
		}

		[Fact]
		public void GarageDoor_OpenCloseToggle_ReachGateway_StateFollowsGateway()
		{
			// Brings the door to Closed first, so the open below starts from the same state each
			// time.
			if (Text(Garage, "entry:state") != "Closed") { Run(Garage, "entry:close"); Await(Garage, "entry:state", "Closed"); }
			int mark = f.GatewayLog.Count;
			Run(Garage, "entry:open");
			Assert.Equal("Opening", Text(Garage, "entry:state"));
			Assert.True(Sent(mark, Garage, false));
			Await(Garage, "entry:state", "Open");

			mark = f.GatewayLog.Count;
			Run(Garage, "entry:toggle");
			Assert.Equal("Closing", Text(Garage, "entry:state"));
			Assert.True(Sent(mark, Garage, true));
			Await(Garage, "entry:state", "Closed");

			// A false value from the gateway side takes the door through Opening to Open with no
			// command.
			f.Set(Garage, 0x0101, 0x3F00, "false");
			Await(Garage, "entry:state", "Opening", 3000);
			Await(Garage, "entry:state", "Open");

			mark = f.GatewayLog.Count;
			Run(Garage, "entry:close");
			Assert.True(Sent(mark, Garage, true));
			Await(Garage, "entry:state", "Closed");
		}

		[Fact]
		public void SensorBandEdges_TemperatureHumidityLux()
		{
			// 20 °C starts in the Moderate band, so the first entry, -10, crosses bands.
			Reading(Temp, 0x0402, "20", "textDisplayLabel1", "20.0°C");
			// Tuples are value, shown text and expected event, null for none. Each boundary value
			// (0, 10, 25, 35, 45) stays in the band below it, and the next tenth raises the upper
			// band's event; 90 is shown without a decimal.
			var temperature = new[] { ("-10", "-10.0°C", "BelowFreezingEvent"), ("-9.9", "-9.9°C", "FreezingEvent"), ("0", "0.0°C", null), ("0.1", "0.1°C", "ColdEvent"),
				("10", "10.0°C", null), ("10.1", "10.1°C", "ModerateEvent"), ("25", "25.0°C", null), ("25.1", "25.1°C", "WarmEvent"), ("35", "35.0°C", null),
				("35.1", "35.1°C", "HotEvent"), ("45", "45.0°C", null), ("45.1", "45.1°C", "ExtremeHeatEvent"), ("90", "90°C", null) };
			foreach (var (value, shown, raised) in temperature)
				Assert.Equal(raised == null ? new string[0] : new[] { raised }, Reading(Temp, 0x0402, value, "textDisplayLabel1", shown));
			// The gauge stops at 85 while the label shows 90.
			Assert.Equal("85", Text(Temp, "radialGaugeValue"));

			// 10 raises Percent10, 11 Percent20, 90 Percent90 and 91 Percent100; 101 shows as 100%
			// and -1 as 0%, with no event, and the gauge ends at 0.
			var humidity = new[] { ("50", "50%", "Percent50Event"), ("10", "10%", "Percent10Event"), ("11", "11%", "Percent20Event"), ("90", "90%", "Percent90Event"),
				("91", "91%", "Percent100Event"), ("50", "50%", "Percent50Event"), ("101", "100%", null), ("-1", "0%", null) };
			foreach (var (value, shown, raised) in humidity)
				Assert.Equal(raised == null ? new string[0] : new[] { raised }, Reading(Humidity, 0x0405, value, "textDisplayLabel1", shown));
			Assert.Equal("0", Text(Humidity, "radialGaugeValue"));

			var lux = new[] { ("10", "Lux_000_010_VeryLow"), ("11", "Lux_011_050_Low"), ("50", "Lux_011_050_Low"), ("51", "Lux_051_300_Moderate"),
				("300", "Lux_051_300_Moderate"), ("301", "Lux_301_1000_Bright"), ("1000", "Lux_301_1000_Bright"), ("1001", "Lux_1001_5000_VeryBright"),
				("5000", "Lux_1001_5000_VeryBright"), ("5001", "Lux_5001_10000_IndirectSunlight"), ("10000", "Lux_5001_10000_IndirectSunlight"),
				("10001", "Lux_10001_100000_Sunlight"), ("100000", "Lux_10001_100000_Sunlight"), ("100001", "Lux_100001_PLUS_ExtremeSunlight") };
			foreach (var (value, raised) in lux)
			{
				int v = int.Parse(value);
				// Readings above 1000 and up to 10000 also raise a wider band event after the
				// narrow one; for example, 5001 raises Lux_5001_10000_IndirectSunlight, then
				// Lux_1001_10000_VeryBright.
				var expected = v > 1000 && v <= 10000 ? new[] { raised, "Lux_1001_10000_VeryBright" } : new[] { raised };
				Assert.Equal(expected, Reading(Lux, 0x0400, value, "devicestatus", value + " Lux"));
			}
		}

		[Fact]
		public void DoorLockUsers_ErrorCodes_UnknownUser_PinOutsideRange_LimitOf50()
		{
			LockedWithoutUsers();
			Assert.Equal(EntryUserManagementErrorCode.UserNotFound, Run(Lock, "entryUserManagement:removeUser", ("userId", "no-such-user")).Value.Value);
			Assert.Equal(EntryUserManagementErrorCode.UserNotFound, Run(Lock, "entryUserManagement:modifyUser", ("userId", "no-such-user"), ("name", "X")).Value.Value);
			Assert.Equal("4..10 step 1", Text(Lock, "entryUserManagement:pinRange"));
			foreach (var pin in new[] { "123", "12345678901" })
				Assert.Equal(EntryUserManagementErrorCode.None, AddUser("Pin " + pin, pin, null).ErrorCode);
			// Fills up to 50 users, counting those already added; the 51st is refused with
			// MaxUserLimitReached and no user id, and the count stays 50.
			for (int i = Users().Count; i < 50; i++) Assert.Equal(EntryUserManagementErrorCode.None, AddUser("User " + i, "1234", null).ErrorCode);
			var refused = AddUser("User 51", "1234", null);
			Assert.Equal(new object[] { EntryUserManagementErrorCode.MaxUserLimitReached, null, 50 }, new object[] { refused.ErrorCode, refused.UserId, Users().Count });
			// Clears the 50 users so later tests start without them.
			LockedWithoutUsers();
		}

		[Fact]
		public void DoorLockUnlock_RefusedWhenTheOnlyUserIsOutsideItsSchedule()
		{
			LockedWithoutUsers();
			var now = DateTime.Now;
			// Picks a one-hour window on the other half of the day from now, in minutes from
			// midnight (1080 to 1140 before noon, 60 to 120 after), so the current time is outside
			// it on every weekday.
			long start = now.Hour < 12 ? 18 * 60 : 60;
			var outside = new[]
			{
				new EntryUserManagementSchedule(EntryUserManagementAccessType.Weekly, new EntryUserManagementWeeklyAccessTime(Enum.GetValues(typeof(DayOfWeek)).Cast<DayOfWeek>().ToList(), start, start + 60)),
				new EntryUserManagementSchedule(EntryUserManagementAccessType.Temporary, timeInterval: new EntryUserManagementTimeInterval(now.AddDays(-2).ToString("o"), now.AddDays(-1).ToString("o")))
			};
			foreach (var schedule in outside)
			{
				var user = AddUser("Outside", "1234", schedule);
				Run(Lock, "lock:unlock");
				Assert.Equal("Locked", Text(Lock, "lock:state"));
				Run(Lock, "entryUserManagement:removeUser", ("userId", user.UserId));
			}
		}

		[Fact]
		public void DoorLockUnlock_RefusedWhenTheLockFileCannotBeRead()
		{
			LockedWithoutUsers();
			try
			{
				// With a corrupt main file and no backup, the new entity cannot read its file:
				// lock still works, but unlock is refused.
				File.WriteAllText(LockFile, "not json");
				File.Delete(LockFile + ".bak");
				NewStart();
				Run(Lock, "lock:lock");
				Await(Lock, "lock:state", "Locked");
				Run(Lock, "lock:unlock");
				Assert.Equal("Locked", Text(Lock, "lock:state"));
			}
			finally
			{
				// Deleting the file and starting again leaves the lock readable for later tests.
				File.Delete(LockFile);
				NewStart();
			}
		}
	}
}
