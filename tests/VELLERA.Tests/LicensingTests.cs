/*
 * Tests licensing end to end. Drivers are started through DriverHarness, the licence page that the
 * driver serves on a fixed local port is fetched and posted to, and the licence file on disk is
 * read or edited. One test follows a first start through a refused key and an accepted key while
 * the licensing service cannot be reached. The other tampers with the file and checks that
 * commands are dropped while gateway feedback still updates the entity. Every started driver id is
 * recorded so that Dispose stops it before the licence folder is restored.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Crestron.DeviceDrivers.EntityModel.Data;
using Gateway;
using Xunit;

namespace VELLERA.Tests
{
	// Each test moves the licence folder aside, works on its own files and restores the folder exactly in Dispose.
	public class LicensingTests : IDisposable
	{
		private const string LicenseDir = "/user/ThirdPartyDrivers/Storage/PririVioLicensing";
		private const string LicenseFile = LicenseDir + "/VELLERA.license.json";
		private const string Page = "http://127.0.0.1:41730/";
		private const string Light = "d9bfae21-ffec-4463-874e-d9a23ff1141a";
		private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(60) };
		private readonly string _aside = Path.Combine(Path.GetTempPath(), "vellera-licence-aside-" + Guid.NewGuid().ToString("N"));
		private readonly bool _existed = Directory.Exists(LicenseDir);
		private readonly List<string> _drivers = new List<string>();

		public LicensingTests()
		{
			Directory.CreateDirectory(_aside);
			if (_existed)
				foreach (var file in Directory.GetFiles(LicenseDir))
					File.Move(file, Path.Combine(_aside, Path.GetFileName(file)));
		}

		public void Dispose()
		{
			foreach (var id in _drivers) DriverHarness.Stop(id);
			if (Directory.Exists(LicenseDir))
				foreach (var file in Directory.GetFiles(LicenseDir)) File.Delete(file);
			if (_existed)
				foreach (var file in Directory.GetFiles(_aside)) File.Move(file, Path.Combine(LicenseDir, Path.GetFileName(file)));
			else if (Directory.Exists(LicenseDir))
				Directory.Delete(LicenseDir, true);
			Directory.Delete(_aside, true);
		}

		private Crestron.DeviceDrivers.EntityModel.DriverController Start(string name)
		{
			_drivers.Add(name);
			return DriverHarness.Start(name);
		}

		private static async Task<string> Post(string path, string body)
		{
			var content = new StringContent(body, System.Text.Encoding.UTF8, "application/x-www-form-urlencoded");
			return await (await Http.PostAsync(Page + path, content)).Content.ReadAsStringAsync();
		}

		private static string Row(string html, string name)
		{
			// Returns the cell beside the named header, or an empty string when the page has no
			// such row.
			return Regex.Match(html, "<tr><th>" + name + "</th><td>(.*?)</td></tr>").Groups[1].Value;
		}

		private static string StoredKey()
		{
			return Regex.Match(File.ReadAllText(LicenseFile), "\"protected_license_key\":\"(.*?)\"").Groups[1].Value;
		}

		[Fact]
		public async Task Page_FirstStart_ShowsTrial_RefusesMalformedKey_SavedKeyEndsUnavailable()
		{
			Start("lic-page");

			var html = await Http.GetStringAsync(Page);
			Assert.Equal("CommissioningTrial", Row(html, "Status"));
			// Accepting 1439 as well as 1440 covers a minute boundary passing between the start
			// and the request.
			Assert.Matches("^Active, 14(39|40) minutes left$", Row(html, "Commissioning trial"));
			Assert.Equal("Not set", Row(html, "License key"));
			Assert.True(File.Exists(LicenseFile));

			// The body is the form-encoded key "bad key!", which is refused: the key row stays
			// unset and the file stores an empty key.
			html = await Post("save", "licenseKey=bad%20key!");
			Assert.Contains("<p id=\"result\" class=\"fail\">Enter a valid PririVio license key.</p>", html);
			Assert.Equal("Not set", Row(html, "License key"));
			Assert.Equal(string.Empty, StoredKey());

			// A well-formed key is stored even though the service cannot be reached, and the
			// runtime stays licensed because the trial is still running.
			html = await Post("save", "licenseKey=ABCD-1234-EFGH-5678");
			Assert.Contains("<p id=\"result\" class=\"fail\">The processor cannot reach the PririVio licensing service.", html);
			Assert.Equal("ServiceUnavailable", Row(html, "Status"));
			Assert.Equal("Offline", Row(html, "Connectivity"));
			Assert.NotEqual("Not set", Row(html, "License key"));
			Assert.NotEqual(string.Empty, StoredKey());
			Assert.Equal("Yes", Row(html, "Runtime licensed"));
			Assert.StartsWith("Active, ", Row(html, "Commissioning trial"));
		}

		[Fact]
		public async Task Gate_TamperedLicenceFile_NoTrial_CommandDropped_FeedbackStillReachesEntity()
		{
			// A valid file from a first start, then the trial expiry pushed out by hand: the guard no longer matches.
			Start("lic-seed");
			DriverHarness.Stop(_drivers[0]);
			var tampered = Regex.Replace(File.ReadAllText(LicenseFile), "\"trial_expires_utc\":\"[^\"]*\"", "\"trial_expires_utc\":\"2099-01-01T00:00:00.0000000Z\"");
			File.WriteAllText(LicenseFile, tampered);
			// The file and its .bak both carry the edited expiry.
			File.WriteAllText(LicenseFile + ".bak", tampered);

			var gatewayLog = new ConcurrentQueue<string>();
			// Port 0 is passed and the port actually used is read back through gateway.Port; a
			// concurrent queue collects the gateway's log lines.
			var gateway = new OneHomeGateway(Path.Combine(AppContext.BaseDirectory, "devices.json"), "tok", 0) { Log = gatewayLog.Enqueue };
			var console = new StringWriter();
			var previousOut = Console.Out;
			gateway.Start();
			try
			{
				var controller = Start("lic-gate");
				// _drivers[1] is "lic-gate", the driver started under the tampered file.
				var id = _drivers[1];
				Assert.False(Platform.GetInstance(id).LicenseAllowsRuntimeInternal);
				var html = await Http.GetStringAsync(Page);
				Assert.Equal("LocalStateInvalid", Row(html, "Status"));
				Assert.Equal("Used", Row(html, "Commissioning trial"));

				var root = controller.GetControllerIds()[0];
				Assert.True(controller.GetConfigurationController(root).ApplyConfiguration(DriverHarness.GatewayConfig("127.0.0.1", gateway.Port, "tok")).Success);
				// Waits up to two minutes for the transport to be ready and for the gateway to
				// hold the driver's callback URL.
				Assert.True(DriverHarness.WaitUntil(() => DeviceTransport.GetReadyState(id) && gateway.CallbackUrl != null, 120000), "driver not ready");

				var synchronized = TextWriter.Synchronized(console);
				// Console output is captured only from here on, around the command.
				Console.SetOut(synchronized);
				controller.ExecuteCommand(Light, "light:on", new Dictionary<string, DriverEntityValue>());
				string text;
				lock (synchronized) text = console.ToString(); // the synchronized writer locks itself while it writes
				Assert.Contains(text.Split('\n'), l => l.Contains("[ERROR") && l.Contains("[LICENSE] " + id + " Command blocked. VELLERA license/trial required for HandleCommand."));

				// The tile shows "on" at once (the entity's own echo); only the gateway's feedback can turn it off again.
				Assert.Equal(true, controller.GetPropertyValue(Light, "light:isOn").Value);
				gateway.ApplyConsoleLine("set " + Light + " 6 0x3F00 false");
				Assert.True(DriverHarness.WaitUntil(() => Equals(controller.GetPropertyValue(Light, "light:isOn").Value, false), 10000), "feedback did not reach the entity");
				// No device POST in the gateway log shows that the blocked command never left the
				// driver.
				Assert.DoesNotContain(gatewayLog, l => l.Contains("POST " + OneHomeGateway.ApiPath + "/devices "));
			}
			finally
			{
				Console.SetOut(previousOut);
				gateway.Stop();
			}
		}
	}
}
