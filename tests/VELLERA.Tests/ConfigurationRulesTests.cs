/*
 * Checks the rules of RootConfigurationStore and Settings by calling them directly and reading
 * back what they store. The first class saves and loads records in a fresh temporary folder and
 * reads each outcome from the tags in the collected log lines. The second class calls Settings,
 * which writes a fixed file under /user. Each of its tests snapshots that folder's files when it
 * is built and puts them back in Dispose, together with the private in-memory record it added.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace VELLERA.Tests
{
	public class ConfigurationRulesTests : IDisposable
	{
		/// <summary>
		/// xUnit builds a new instance for each test, so every test gets its own empty folder,
		/// removed with all its contents in Dispose.
		/// </summary>
		private readonly string _dir = Path.Combine(Path.GetTempPath(), "vellera-rules-" + Guid.NewGuid().ToString("N"));
		private readonly List<string> _log = new List<string>();
		private string Cfg { get { return Path.Combine(_dir, "config.txt"); } }

		public ConfigurationRulesTests() { Directory.CreateDirectory(_dir); }
		public void Dispose() { Directory.Delete(_dir, true); }

		private static RootConfigurationStore.Record Root(string driverId, string host, string port, string token)
		{
			var record = new RootConfigurationStore.Record();
			record.Fields["DriverId"] = driverId; record.Fields["Host"] = host; record.Fields["Port"] = port; record.Fields["Token"] = token; record.Fields["DriverVersion"] = "1.0";
			return record;
		}

		/// <summary>
		/// Loads with a predicate that answers false for every argument and adds each log line to
		/// _log, which the tests search for tags.
		/// </summary>
		private List<RootConfigurationStore.Record> Load(string driverId) { return RootConfigurationStore.Load(Cfg, driverId, _ => false, _log.Add); }

		[Theory]
		[InlineData("192.168.1.10")]
		[InlineData("gateway.local")]
		[InlineData("[fe80::1]")]
		public void IsUsableHost_AcceptsBareHostOrIp(string host) { Assert.True(RootConfigurationStore.IsUsableHost(host)); }

		[Theory]
		[InlineData("")]
		[InlineData("gate way")]
		[InlineData("http://192.168.1.10")]
		[InlineData("192.168.1.10:8080")]
		[InlineData("fe80::1")]
		public void IsUsableHost_RefusesSchemeSpacePortOrBareIpv6(string host) { Assert.False(RootConfigurationStore.IsUsableHost(host)); }

		[Fact]
		public void Save_ThenLoad_ReturnsTheRoot()
		{
			RootConfigurationStore.Save(Cfg, new[] { Root("7", "10.0.0.5", "8080", "tok") });
			var root = Assert.Single(Load("7"));
			// Select(root.Get) maps each field name to its loaded value, so all four must come
			// back exactly as saved.
			Assert.Equal(new[] { "7", "10.0.0.5", "8080", "tok" }, new[] { "DriverId", "Host", "Port", "Token" }.Select(root.Get));
			Assert.Contains(_log, l => l.Contains("[VALID]"));
		}

		[Theory]
		[InlineData("7", "0", "tok")]
		[InlineData("7", "8080", "")]
		[InlineData("", "8080", "tok")]
		[InlineData("7", "8080", "tok\nHost=evil")]
		public void Save_RefusesIncompleteOrMultilineRoot(string driverId, string port, string token)
		{
			// Each row breaks one rule: port 0, an empty token, an empty driver id, or a token
			// with a newline that would put a Host line into the file.
			Assert.Throws<InvalidDataException>(() => RootConfigurationStore.Save(Cfg, new[] { Root(driverId, "10.0.0.5", port, token) }));
			// A refused record writes nothing, not even a partial file.
			Assert.False(File.Exists(Cfg));
		}

		[Fact]
		public void Load_MissingFile_ReturnsNothingAndStartsDegraded()
		{
			Assert.Empty(Load("7"));
			Assert.Contains(_log, l => l.Contains("[DEGRADED_START]"));
		}

		[Fact]
		public void Load_BadPrimary_TakesRootFromBak()
		{
			RootConfigurationStore.Save(Cfg, new[] { Root("7", "10.0.0.5", "8080", "tok") });
			// Only the primary file is overwritten; the backup copy that Save left stays intact
			// and supplies the root.
			File.WriteAllText(Cfg, "not a config line\n");
			Assert.Equal("10.0.0.5", Assert.Single(Load("7")).Get("Host"));
			Assert.Contains(_log, l => l.Contains("[BACKUP_READ]"));
		}

		[Fact]
		public void Load_RootBesideDeviceRecordsOfTheSameDriver_KeepsTheRoot()
		{
			// Three blank-line-separated records share DriverId 7; only the first lacks a
			// DeviceID, and it alone must come back as the root.
			File.WriteAllText(Cfg, "DriverId=7\nHost=10.0.0.5\nPort=8080\nToken=tok\n\nDriverId=7\nDeviceID=a\nDeviceType=light\n\nDriverId=7\nDeviceID=b\nDeviceType=shade\n");
			Assert.Equal("10.0.0.5", Assert.Single(Load("7")).Get("Host"));
			Assert.Contains(_log, l => l.Contains("[VALID]"));
		}

		[Fact]
		public void Load_StoredUnusableHost_KeptButDegraded()
		{
			// The host carries a scheme, which IsUsableHost refuses, yet the record is still
			// returned, with both tags logged.
			File.WriteAllText(Cfg, "DriverId=7\nHost=http://10.0.0.5\nPort=8080\nToken=tok\n");
			Assert.Single(Load("7"));
			Assert.Contains(_log, l => l.Contains("[HOST_INVALID]"));
			Assert.Contains(_log, l => l.Contains("[DEGRADED_START]"));
		}
	}

	public class SettingsConfigurationRulesTests : IDisposable
	{
		private const string Rad = "/user/ThirdPartyDrivers/Storage/Rad";
		private const string MainConfig = Rad + "/Platform_1_Home_Config.txt";
		private static readonly string[] Dirs = { "/user", "/user/ThirdPartyDrivers", "/user/ThirdPartyDrivers/Storage", Rad };
		/// <summary>
		/// The folders absent before the test, so that Dispose can remove the ones the test
		/// created.
		/// </summary>
		private readonly string[] _missingDirs = Dirs.Where(d => !Directory.Exists(d)).ToArray();
		/// <summary>
		/// Snapshot of the current bytes of each file of ours, taken when the test instance is
		/// built.
		/// </summary>
		private readonly Dictionary<string, byte[]> _files = Ours().ToDictionary(f => f, File.ReadAllBytes);
		private readonly string _id = "rules-" + Guid.NewGuid().ToString("N");
		private readonly string _before = MainText;
		/// <summary>
		/// Null when the file is absent, so comparing with _before also checks that a refused call
		/// did not create it.
		/// </summary>
		private static string MainText { get { return File.Exists(MainConfig) ? File.ReadAllText(MainConfig) : null; } }

		// The files that Settings and MyLogger write in Rad: the test leaves them as it found them.
		private static IEnumerable<string> Ours() { return Directory.Exists(Rad) ? Directory.GetFiles(Rad).Where(f => f.StartsWith(MainConfig) || f.StartsWith(Rad + "/WELNOLIN_RuntimeErrors_")) : new string[0]; }

		public void Dispose()
		{
			// Files created during the test are deleted first, then the snapshotted ones are
			// rewritten with their old bytes.
			foreach (var file in Ours().Where(f => !_files.ContainsKey(f))) File.Delete(file);
			foreach (var file in _files) File.WriteAllBytes(file.Key, file.Value);
			// Reverse order walks Dirs from the deepest folder up, so a child is removed before
			// its parent is checked for emptiness.
			foreach (var dir in _missingDirs.Reverse()) if (Directory.Exists(dir) && !Directory.EnumerateFileSystemEntries(dir).Any()) Directory.Delete(dir);
			// Forget this test's record too, so that no later save (another test's driver) writes it to the file.
			((System.Collections.IDictionary)typeof(Settings).GetField("DriverDatabaseConfigs", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).GetValue(null)).Remove(_id);
		}

		[Fact]
		public void SetDatabaseConfig_StoresTrimmedValuesAndSavesThem()
		{
			Settings.SetDatabaseConfig(_id, " 10.0.0.5 ", 8080, " tok ");
			Assert.Equal(("10.0.0.5", (ushort)8080, "tok"), Settings.GetDatabaseConfig(_id));
			Assert.True(Settings.HasDatabaseConfig(_id));
			Assert.Contains("DriverId=" + _id, File.ReadAllText(MainConfig));
		}

		[Theory]
		[InlineData(false, "10.0.0.5", 8080)]
		[InlineData(true, "http://10.0.0.5", 8080)]
		[InlineData(true, "10.0.0.5", 0)]
		public void SetDatabaseConfig_RefusesEmptyIdSchemeHostOrPortZero(bool withId, string host, int port)
		{
			string id = withId ? _id : "";
			// Unlike a blank token, these inputs are refused without an exception: nothing is
			// stored and the file stays as it was.
			Settings.SetDatabaseConfig(id, host, (ushort)port, "tok");
			Assert.Null(Settings.GetDatabaseConfig(id));
			Assert.Equal(_before, MainText);
		}

		[Fact]
		public void SetDatabaseConfig_BlankToken_NothingStoredAndHasDatabaseConfigFalse()
		{
			// A blank token throws InvalidDataException, and nothing is kept in memory either.
			Assert.Throws<InvalidDataException>(() => Settings.SetDatabaseConfig(_id, "10.0.0.5", 8080, " "));
			Assert.Null(Settings.GetDatabaseConfig(_id));
			Assert.False(Settings.HasDatabaseConfig(_id));
		}

		[Fact]
		public void SetConnectionToken_UpdatesTokenKeepsHostAndPort()
		{
			Settings.SetDatabaseConfig(_id, "10.0.0.5", 8080, "old");
			Settings.SetConnectionToken(_id, "new");
			Assert.Equal(("10.0.0.5", (ushort)8080, "new"), Settings.GetDatabaseConfig(_id));
			Assert.Contains("Token=new", File.ReadAllText(MainConfig));
		}

		[Fact]
		public void SetConnectionToken_WithoutConfig_SavesNothing()
		{
			// No config exists for this fresh id, so the token has nothing to attach to.
			Settings.SetConnectionToken(_id, "new");
			Assert.Null(Settings.GetDatabaseConfig(_id));
			Assert.Equal(_before, MainText);
		}
	}
}
