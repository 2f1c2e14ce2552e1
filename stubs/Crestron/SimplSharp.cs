// Stand-in for the Crestron SDK (SIMPL# Crestron.SimplSharp and CrestronIO): not Crestron's code; written from VELLERA's callers.
using System;
using System.Net.NetworkInformation;
using System.Text;

namespace Crestron.SimplSharp
{
	public static class CrestronConsole
	{
		private static readonly object Sync = new object();

		public static void PrintLine(string message)
		{
			lock (Sync) Console.Out.WriteLine(message);
		}

		// No control-system console here: the command is not run.
		public static bool SendControlSystemCommand(string command, ref string response)
		{
			response = string.Empty;
			return false;
		}
	}

	public sealed class SystemInformation
	{
		/// <summary>
		/// This stub returns the host's machine name, whereas Crestron reports the control system's
		/// serial number.
		/// </summary>
		public string SerialNumber { get { return Environment.MachineName; } }
	}

	public sealed class TimeZoneInformation
	{
		public string Name { get { return TimeZoneInfo.Local.Id; } }
	}

	public static class CrestronEnvironment
	{
		/// <summary>
		/// This stub gives the host OS platform name as a string, whereas Crestron reports whether
		/// the program runs on an appliance or a server.
		/// </summary>
		public static string DevicePlatform { get { return Environment.OSVersion.Platform.ToString(); } }
		public static long TickCount { get { return Environment.TickCount64; } }
		public static SystemInformation SystemInfo { get; } = new SystemInformation();
		public static TimeZoneInformation GetTimeZone() { return new TimeZoneInformation(); }
	}
}

namespace Crestron.SimplSharp.CrestronIO
{
	public static class File
	{
		public static bool Exists(string path) { return System.IO.File.Exists(path); }
		public static void Move(string source, string destination) { System.IO.File.Move(source, destination); }
		public static void Delete(string path) { System.IO.File.Delete(path); }
	}

	public static class Directory
	{
		public static bool Exists(string path) { return System.IO.Directory.Exists(path); }
		public static string[] GetFiles(string path, string pattern) { return System.IO.Directory.GetFiles(path, pattern); }
		public static void CreateDirectory(string path) { System.IO.Directory.CreateDirectory(path); }
	}

	public class StreamReader : System.IO.StreamReader
	{
		public StreamReader(string path, Encoding encoding, bool detectEncoding) : base(path, encoding, detectEncoding) { }
	}

	public class StreamWriter : System.IO.StreamWriter
	{
		public StreamWriter(string path, bool append, Encoding encoding) : base(path, append, encoding) { }
	}

	public class StringReader : System.IO.StringReader
	{
		public StringReader(string text) : base(text) { }
	}
}

namespace Crestron.SimplSharpPro
{
	internal static class NamespacePlaceholder { }
}
