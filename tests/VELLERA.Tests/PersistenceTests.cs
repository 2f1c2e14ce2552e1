/*
 * Tests two persistence pieces, each test in its own empty temporary directory. PersistentTextFile
 * writes a main file and keeps a ".bak" copy. On read it falls back to that backup when the main
 * file is missing or fails validation. DeviceSettingsSanitizer parses a JSON "Devices" map into
 * classified rows, resolves them against live devices into active, blocked and stale entries, and
 * reads from disk with the same backup fallback. Helpers build the JSON by string concatenation
 * and collect log lines in _log and recovery notices in _recovered, which the assertions then
 * inspect.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace VELLERA.Tests
{
	public class PersistenceTests : IDisposable
	{
		/// <summary>
		/// The device id used in every row; tests also pass its upper-case form to check that keys
		/// and ids match regardless of case and come out in this lower-case form.
		/// </summary>
		private const string G = "0f8fa0c4-3f0b-4c3e-9b8e-1a2b3c4d5e6f";
		/// <summary>
		/// xUnit builds a new instance for each test, so the random name gives each test its own
		/// empty directory, which Dispose deletes recursively.
		/// </summary>
		private readonly string _dir = Path.Combine(Path.GetTempPath(), "vellera-persist-" + Guid.NewGuid().ToString("N"));
		private readonly List<string> _log = new List<string>();
		private readonly List<string> _recovered = new List<string>();
		private string F { get { return Path.Combine(_dir, "state.json"); } }

		public PersistenceTests() { Directory.CreateDirectory(_dir); }
		public void Dispose() { Directory.Delete(_dir, true); }

		/// <summary>
		/// The validator accepts only text starting with "ok" and throws FormatException otherwise,
		/// the factory returns "empty" when neither file exists, and each recovered path is
		/// recorded; tests compare against these sentinel strings.
		/// </summary>
		private string Read() { return PersistentTextFile.Read(F, s => s.StartsWith("ok") ? s : throw new FormatException(), () => "empty", _recovered.Add); }

		private static string Row(string key, string fields) { return "\"" + key + "\":{" + fields + "}"; }
		private static string Fields(string driver, string device, string extra) { return "\"DriverID\":\"" + driver + "\",\"DeviceID\":\"" + device + "\",\"DeviceType\":\"thermostat\",\"TrustedConfigurationItemIds\":[]" + extra; }
		private static string Doc(params string[] rows) { return "{\"Devices\":{" + string.Join(",", rows) + "}}"; }
		private DeviceSettingsSanitizer.Document Parse(params string[] rows) { return DeviceSettingsSanitizer.Parse(Doc(rows), _log.Add); }
		/// <summary>
		/// Resolves for driver "7" with exactly one live device, G, of the given type; shade, when
		/// given, becomes G's persisted settings.
		/// </summary>
		private DeviceSettingsSanitizer.Resolution Resolve(DeviceSettingsSanitizer.Document doc, string type, bool singleRoot = true, JObject shade = null)
		{
			var live = new Dictionary<string, string> { { G, type } };
			var persisted = new Dictionary<string, JObject>(); if (shade != null) persisted[G] = shade;
			return DeviceSettingsSanitizer.Resolve(doc, "7", live, singleRoot, persisted, _log.Add);
		}

		[Fact]
		public void PersistentTextFile_WriteThenRead_ReturnsContentWithoutRecovery()
		{
			PersistentTextFile.Write(F, "ok 1");
			Assert.Equal("ok 1", Read());
			Assert.Empty(_recovered);
		}

		[Fact]
		public void PersistentTextFile_SecondWrite_KeepsPreviousInBak()
		{
			PersistentTextFile.Write(F, "ok 1");
			PersistentTextFile.Write(F, "ok 2");
			// The second write replaces the main file and leaves the first write's content in
			// state.json.bak.
			Assert.Equal("ok 1", File.ReadAllText(F + ".bak"));
		}

		[Theory]
		[InlineData(true)]
		[InlineData(false)]
		public void PersistentTextFile_CorruptOrMissingMain_RestoredFromBak(bool corrupt)
		{
			// Both cases start with a valid backup; corrupt adds an invalid main file, otherwise
			// the main file is absent.
			File.WriteAllText(F + ".bak", "ok bak");
			if (corrupt) File.WriteAllText(F, "garbage");
			Assert.Equal("ok bak", Read());
			// Recovery is reported once, for the main path, the main file is rewritten from the
			// backup, and only a corrupt main file is kept aside under a state.json.bad_ name.
			Assert.Equal(new[] { F }, _recovered);
			Assert.Equal("ok bak", File.ReadAllText(F));
			Assert.Equal(corrupt, Directory.GetFiles(_dir, "state.json.bad_*").Any());
		}

		[Fact]
		public void PersistentTextFile_NoMainNoBak_ReturnsEmpty() { Assert.Equal("empty", Read()); Assert.Empty(_recovered); }

		/// <summary>
		/// With an invalid main file and no backup, the read throws InvalidDataException rather
		/// than returning the empty default.
		/// </summary>
		[Fact]
		public void PersistentTextFile_CorruptMainNoBak_Throws() { File.WriteAllText(F, "garbage"); Assert.Throws<InvalidDataException>(() => Read()); }

		/// <summary>
		/// Cases are key, DriverID, extra fields and expected state: a "7::" key with a matching
		/// driver is canonical, a bare device key is legacy, a driver mismatch is ambiguous, a
		/// string TileVisible such as "yes" makes a scoped row legacy, and a suffix that is not the
		/// device id is unknown.
		/// </summary>
		[Theory]
		[InlineData("7::" + G, "7", "", "ActiveCanonical")]
		[InlineData(G, "7", "", "LegacyUnscoped")]
		[InlineData("7::" + G, "8", "", "Ambiguous")]
		[InlineData("7::" + G, "7", ",\"TileVisible\":\"yes\"", "LegacyUnscoped")]
		[InlineData("7::kitchen", "7", "", "Unknown")]
		public void Sanitizer_Parse_ClassifiesRow(string key, string driver, string extra, string expected)
		{
			Assert.Equal(expected, Assert.Single(Parse(Row(key, Fields(driver, G, extra))).Rows).State.ToString());
		}

		[Fact]
		public void Sanitizer_Parse_SameDeviceTwiceInOtherCase_BothAmbiguous()
		{
			// Two keys that differ only in case name the same device, so both rows are ambiguous,
			// and Device still comes out as the lower-case id.
			var doc = Parse(Row("7::" + G, Fields("7", G, "")), Row("7::" + G.ToUpperInvariant(), Fields("7", G, "")));
			Assert.All(doc.Rows, r => Assert.Equal(DeviceSettingsSanitizer.Classification.Ambiguous, r.State));
			Assert.All(doc.Rows, r => Assert.Equal(G, r.Device));
		}

		[Theory]
		[InlineData("{\"Devices\":{},\"Devices\":{}}")]
		[InlineData("{\"Other\":{}}")]
		public void Sanitizer_Parse_RefusesDuplicateNamesOrNoDevices(string json) { Assert.Throws<InvalidDataException>(() => DeviceSettingsSanitizer.Parse(json, _log.Add)); }

		/// <summary>
		/// TileVisible must be a JSON boolean (null and 1 fail), ContainerLevel passes at 30 and
		/// fails at 31, and a string ContainerOrder fails.
		/// </summary>
		[Theory]
		[InlineData("TileVisible", "null", false)]
		[InlineData("TileVisible", "true", true)]
		[InlineData("TileVisible", "1", false)]
		[InlineData("ContainerLevel", "30", true)]
		[InlineData("ContainerLevel", "31", false)]
		[InlineData("ContainerOrder", "\"5\"", false)]
		public void Sanitizer_ValidValue(string field, string json, bool expected) { Assert.Equal(expected, DeviceSettingsSanitizer.ValidValue(field, JToken.Parse(json))); }

		[Fact]
		public void Sanitizer_Resolve_LegacyRow_InvalidValueDroppedCanonicalIds()
		{
			var upper = G.ToUpperInvariant();
			var doc = Parse(Row(upper, "\"DriverID\":\"7\",\"DeviceID\":\"" + upper + "\",\"TileVisible\":\"yes\",\"TileHomeVisible\":true"));
			// Active is keyed by "7::" plus the lower-case id, although the row used upper case.
			var active = Resolve(doc, "thermostat").Active["7::" + G];
			// The invalid TileVisible is dropped, DeviceType is filled from the live type, and
			// TrustedConfigurationItemIds holds only VisibilityHome.
			Assert.Null(active["TileVisible"]);
			Assert.Equal(new[] { G, "thermostat", "True" }, new[] { "DeviceID", "DeviceType", "TileHomeVisible" }.Select(k => (string)active[k]));
			Assert.Equal(new[] { "VisibilityHome" }, active["TrustedConfigurationItemIds"].Select(v => (string)v));
		}

		[Fact]
		public void Sanitizer_Resolve_ScopedValueWinsConflict()
		{
			// The scoped row says false and the legacy row says true for the same device; the
			// scoped value is kept and the disagreement counts as one conflict.
			var doc = Parse(Row("7::" + G, Fields("7", G, ",\"TileVisible\":false")), Row(G, Fields("7", G, ",\"TileVisible\":true")));
			var result = Resolve(doc, "thermostat");
			Assert.False((bool)result.Active["7::" + G]["TileVisible"]);
			Assert.Equal(1, result.Conflicts);
		}

		[Fact]
		public void Sanitizer_Resolve_DeviceNotLive_Stale()
		{
			var doc = Parse(Row("7::" + G, Fields("7", G, "")));
			// With an empty live map the device is not live, so its row counts as stale and
			// nothing becomes active.
			var result = DeviceSettingsSanitizer.Resolve(doc, "7", new Dictionary<string, string>(), true, new Dictionary<string, JObject>(), _log.Add);
			Assert.Equal(1, result.Stale);
			Assert.Empty(result.Active);
		}

		[Theory]
		[InlineData(true, false)]
		[InlineData(false, true)]
		public void Sanitizer_Resolve_UnownedLegacy_BlockedUnlessSingleRoot(bool singleRoot, bool blocked)
		{
			// A row without DriverID becomes active when singleRoot is set and is blocked
			// otherwise.
			var doc = Parse(Row(G, "\"DeviceID\":\"" + G + "\",\"TileVisible\":true"));
			var result = Resolve(doc, "thermostat", singleRoot);
			Assert.Equal(blocked, result.Blocked.Contains("7::" + G));
			Assert.Equal(!blocked, result.Active.ContainsKey("7::" + G));
		}

		[Theory]
		[InlineData(false, true)]
		[InlineData(true, false)]
		public void Sanitizer_Resolve_ShadeWithoutLevelAndOrder_BlockedUnlessPersisted(bool persisted, bool blocked)
		{
			// A windowcovering row with neither ContainerLevel nor ContainerOrder is blocked
			// unless G's persisted settings supply both.
			var doc = Parse(Row(G, "\"DriverID\":\"7\",\"DeviceID\":\"" + G + "\""));
			var result = Resolve(doc, "windowcovering", true, persisted ? new JObject { ["ContainerLevel"] = 1, ["ContainerOrder"] = 2 } : null);
			Assert.Equal(blocked, result.Blocked.Contains("7::" + G));
		}

		[Fact]
		public void Sanitizer_Read_BadPrimary_UsesBak()
		{
			// The invalid main JSON is skipped in favour of the valid backup, and a
			// PRIMARY_INVALID line is logged.
			File.WriteAllText(F, "{not json");
			File.WriteAllText(F + ".bak", Doc(Row("7::" + G, Fields("7", G, ""))));
			Assert.Single(DeviceSettingsSanitizer.Read(F, _log.Add).Rows);
			Assert.Contains(_log, l => l.Contains("[PRIMARY_INVALID]"));
		}

		[Fact]
		public void Sanitizer_Read_NoFiles_EmptyDocument() { Assert.Empty(DeviceSettingsSanitizer.Read(F, _log.Add).Rows); }

		[Fact]
		public void Sanitizer_Read_BadPrimaryNoBak_Throws() { File.WriteAllText(F, "{not json"); Assert.Throws<InvalidDataException>(() => DeviceSettingsSanitizer.Read(F, _log.Add)); }
	}
}
