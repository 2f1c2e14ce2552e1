/*
 * Tests the managed identity migration by writing a device manifest in which the driver's children
 * carry cross-linked or matching serial numbers. The test starts the driver, then calls the
 * private auto-repair scan by reflection, one scan at a time. After each scan it reads the phase
 * and counts that the driver writes to its state and result files under /user/Data/VELLERA.
 * Configuration events raised through the controller check that a guard holds them while the
 * migration runs. All of /user/Data is snapshotted in the constructor and restored in Dispose.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Crestron.DeviceDrivers.EntityModel;
using Definitions;
using Newtonsoft.Json.Linq;
using Xunit;

namespace VELLERA.Tests
{
	// Drives the identity migration through a Platform started as the host does, one scan at a time.
	public class ManagedIdentityTests : IDisposable
	{
		private const string Data = "/user/Data", Manifest = Data + "/PyngDeviceManifest/DeviceManifest.cfg";
		/// <summary>
		/// Binding flags for the private instance members reached by reflection.
		/// </summary>
		private static readonly BindingFlags Any = BindingFlags.Instance | BindingFlags.NonPublic;
		private readonly string _driverId = "idtest-" + Guid.NewGuid().ToString("N").Substring(0, 8);
		/// <summary>
		/// Fresh ids for each test, used both as controller ids and as serials.
		/// </summary>
		private readonly string A = Guid.NewGuid().ToString(), B = Guid.NewGuid().ToString(), C = Guid.NewGuid().ToString();
		private readonly bool _dataExisted = Directory.Exists(Data);
		private readonly Dictionary<string, byte[]> _savedFiles;
		private readonly HashSet<string> _savedDirs;
		private DriverController _controller;
		private Platform _platform;

		public ManagedIdentityTests()
		{
			// Every file's bytes and every folder under /user/Data, so that Dispose can undo all
			// the test wrote.
			_savedFiles = _dataExisted ? Directory.GetFiles(Data, "*", SearchOption.AllDirectories).ToDictionary(f => f, File.ReadAllBytes) : new Dictionary<string, byte[]>();
			_savedDirs = new HashSet<string>(_dataExisted ? Directory.GetDirectories(Data, "*", SearchOption.AllDirectories) : new string[0]);
		}

		public void Dispose()
		{
			DriverHarness.Stop(_driverId);
			Directory.Delete(Path.Combine(Path.GetTempPath(), "vellera-tests", _driverId), true);
			if (!Directory.Exists(Data)) return;
			foreach (string file in Directory.GetFiles(Data, "*", SearchOption.AllDirectories).Where(f => !_savedFiles.ContainsKey(f))) File.Delete(file);
			foreach (KeyValuePair<string, byte[]> file in _savedFiles) { Directory.CreateDirectory(Path.GetDirectoryName(file.Key)); File.WriteAllBytes(file.Key, file.Value); }
			// New folders are removed longest path first, so children go before their parents, and
			// only when they are empty.
			foreach (string dir in Directory.GetDirectories(Data, "*", SearchOption.AllDirectories).Where(d => !_savedDirs.Contains(d)).OrderByDescending(d => d.Length))
				if (!Directory.EnumerateFileSystemEntries(dir).Any()) Directory.Delete(dir);
			if (!_dataExisted && !Directory.EnumerateFileSystemEntries(Data).Any()) Directory.Delete(Data);
		}

		private string StatePath { get { return Data + "/VELLERA/ManagedIdentityMigration." + _driverId + ".state.txt"; } }
		private string ResultPath { get { return Data + "/VELLERA/ManagedIdentityMigration." + _driverId + ".result.txt"; } }

		/// <summary>
		/// One child entry of the manifest: its host id and serial, plus the driver id and
		/// controller id under ConnectionInfos.
		/// </summary>
		private static JObject Child(string driverId, string host, string controllerId, string serial) => new JObject
		{
			["Id"] = host, ["Make"] = "TIG", ["Model"] = "thermostat", ["SerialNumber"] = serial, ["RoomId"] = "R1", ["ConfigurationNeeded"] = 0,
			["UserAttributes"] = new JArray(new JObject { ["AttributeId"] = "VisibilityRoom" }),
			["ConnectionInfos"] = new JArray(new JObject { ["GatewayId"] = driverId, ["GatewayManagedDeviceId"] = controllerId })
		};

		// What Crestron Home saves: H1/H2 cross-linked (each with the other's id as its serial) unless canonical; H3 always canonical.
		private void WriteManifest(bool crossLinked)
		{
			Directory.CreateDirectory(Path.GetDirectoryName(Manifest));
			var children = new JArray(Child(_driverId, "H1", A, crossLinked ? B : A), Child(_driverId, "H2", B, crossLinked ? A : B), Child(_driverId, "H3", C, C));
			File.WriteAllText(Manifest, new JObject { ["Devices"] = new JObject { [_driverId] = new JObject { ["ChildDevices"] = children } } }.ToString());
		}

		// Starts the driver as the host does, publishes A, B, C as real thermostats, reaches Ready and takes over the auto-repair timer.
		private void Start()
		{
			_controller = DriverHarness.Start(_driverId);
			_platform = Platform.GetInstance(_driverId);
			foreach (string id in new[] { A, B, C })
				_platform.AddDevice("Thermostat " + id.Substring(0, 4), DeviceUxCategory.Hvac, "thermostat", "KNX", 1, new EntityThermostat(id, _driverId));
			_platform.Startup.MoveTo(StartupCoordinator.StartupPhase.Ready, "test");
			_platform.MarkFinalPublishCompleted();
			_platform.ScheduleManagedChildLivenessAudit();
			// The audit must have created the auto-repair timer; stopping it leaves Scan as the
			// only way a scan runs.
			Assert.NotNull(typeof(Platform).GetField("_managedIdentityAutoRepairTimer", Any).GetValue(_platform));
			typeof(Platform).GetMethod("StopManagedIdentityAutoRepairTimer", Any).Invoke(_platform, null);
		}

		/// <summary>
		/// Calls the private scan core directly, with a null argument.
		/// </summary>
		private void Scan() { typeof(Platform).GetMethod("RunManagedIdentityAutoRepairCore", Any).Invoke(_platform, new object[] { null }); }

		/// <summary>
		/// Value of the first key=value line for the key, or null when the file or the key is
		/// missing.
		/// </summary>
		private static string Field(string path, string key) => File.Exists(path) ? File.ReadAllLines(path).Where(l => l.StartsWith(key + "=")).Select(l => l.Substring(key.Length + 1)).FirstOrDefault() : null;

		// Scans until complete, returning the phase after each scan. Home rewrites the manifest canonically
		// only after the driver has waited one scan for it in global-persistence.
		private List<string> Migrate(Action<string> afterScan = null)
		{
			var phases = new List<string>();
			// At most 30 scans, so a migration that never completes ends the loop.
			for (int i = 0; i < 30 && Field(StatePath, "phase") != "complete"; i++)
			{
				Scan();
				phases.Add(Field(StatePath, "phase") ?? "none");
				// This matches only on the scan that records the second global-persistence, so the
				// manifest is rewritten canonically once.
				if (phases.Count(p => p == "global-persistence") == 2 && phases.Last() == "global-persistence") WriteManifest(false);
				afterScan?.Invoke(phases.Last());
			}
			return phases;
		}

		private Func<int> CountForwarded(string controllerId)
		{
			int forwarded = 0;
			// Counts each ConfigurationItemsUpdated event that the controller forwards for this
			// child.
			_controller.GetConfigurationController(controllerId).ConfigurationItemsUpdated += (s, e) => forwarded++;
			return () => forwarded;
		}

		private void RaiseConfigurationEvent(string controllerId)
		{
			Assert.True(_controller.GetConfigurationController(controllerId).ApplyConfiguration(new Dictionary<string, string> { { "VisibilityRoom", "true" } }).Success);
		}

		[Fact]
		public void ManagedIdentity_SavedChildrenMatchLive_NothingChanges()
		{
			WriteManifest(false);
			byte[] manifest = File.ReadAllBytes(Manifest);
			Start();
			Func<int> forwarded = CountForwarded(A);
			// Five scans with matching serials must start no migration.
			for (int i = 0; i < 5; i++) Scan();
			RaiseConfigurationEvent(A);

			Assert.Equal(1, forwarded());
			Assert.DoesNotContain("IdentityGuarded", _controller.GetConfigurationController(A).GetType().Name);
			// No state or result file exists for this driver, and the manifest is unchanged byte
			// for byte.
			Assert.False(Directory.Exists(Data + "/VELLERA") && Directory.GetFiles(Data + "/VELLERA", "*" + _driverId + "*").Any());
			Assert.Equal(manifest, File.ReadAllBytes(Manifest));
		}

		[Fact]
		public void ManagedIdentity_CrossLinkedPair_PlannedSteppedAndCompleted()
		{
			WriteManifest(true);
			Start();
			int childrenChanged = 0;
			_platform.ChildrenChanged += () => childrenChanged++;
			List<string> phases = Migrate();

			// Running and waiting-readd alternate twice, then comes a last running, then two scans
			// each of global-persistence and global-settle, then complete.
			Assert.Equal(new[] { "running", "waiting-readd", "running", "waiting-readd", "running",
				"global-persistence", "global-persistence", "global-settle", "global-settle", "complete" }, phases);
			Assert.Equal(new[] { "2", "2", "0" }, new[] { "plannedCount", "completedCount", "skippedCount" }.Select(k => Field(StatePath, k)));
			// A is planned as the linked item and B as its target; C, already canonical, is not
			// among the two planned.
			Assert.Equal(new[] { A, "crosslink-linked", B, "crosslink-target" },
				new[] { "item.0.controllerId", "item.0.role", "item.1.controllerId", "item.1.role" }.Select(k => Field(StatePath, k)));
			Assert.Equal("complete-no-reboot", Field(ResultPath, "status"));
			Assert.Equal(4, childrenChanged);
			// After the migration A's metadata carries its own id as its serial again, and C is
			// still a controller.
			Assert.Equal(A, ((PlatformManagedDevice)_controller.GetChildMetadata(A)).SerialNumber);
			Assert.Contains(C, _controller.GetControllerIds());
		}

		[Fact]
		public void ManagedIdentity_Guard_HoldsConfigurationEventsUntilComplete()
		{
			WriteManifest(true);
			Start();
			Assert.Contains("IdentityGuarded", _controller.GetConfigurationController(A).GetType().Name);
			// Only the cross-linked child A is wrapped in the guard; the canonical C is not.
			Assert.DoesNotContain("IdentityGuarded", _controller.GetConfigurationController(C).GetType().Name);
			Func<int> forwarded = CountForwarded(A);
			RaiseConfigurationEvent(A);
			Migrate(phase => { if (phase != "complete") RaiseConfigurationEvent(A); });
			// Events raised before and during the migration are not forwarded.
			Assert.Equal(0, forwarded());

			RaiseConfigurationEvent(A);
			RaiseConfigurationEvent(A);
			// After completion each event is forwarded.
			Assert.Equal(2, forwarded());
		}
	}
}
