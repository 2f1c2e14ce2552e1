/*
 * Formats each debug line with a timestamp, a keyword column and a fixed-width trace name, prints
 * it to the Crestron console, and keeps in-memory per-trace and per-keyword counts that
 * PrintCounts renders as a table. Lines containing "[ERROR]" are also appended to an aggregate
 * runtime-error file and copied to a per-driver file for each registered driver id or instance the
 * text mentions. The static constructor deletes those files and clears the counters before first
 * use, so they cover the current run only. RegisterRuntimeErrorDriver must be called before a
 * driver's error lines can be routed to its file. File failures are caught so logging never throws
 * from these paths.
 */
using Crestron.SimplSharp;
using System;
using System.IO;
using System.Linq;
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace VELLERA
{
    /// <summary>
    /// Console logger with per-trace and per-keyword counting.
    /// Any message containing "[ERROR]" is also written to the current-run runtime error file in
    /// /user/ThirdPartyDrivers/Storage/Rad, and copied to the file of every registered driver it mentions.
    /// </summary>
    public static class MyLogger
    {
        // Tracks total count of trace messages
        private static readonly ConcurrentDictionary<string, int> TraceCounts = new ConcurrentDictionary<string, int>();

        // Tracks keyword-specific counts
        private static readonly ConcurrentDictionary<string, ConcurrentDictionary<string, int>> KeywordCounts =
            new ConcurrentDictionary<string, ConcurrentDictionary<string, int>>();

        // Stores messages by (traceName, keyword) and allows duplicates
        private static readonly ConcurrentDictionary<(string, string), ConcurrentBag<string>> Messages =
            new ConcurrentDictionary<(string, string), ConcurrentBag<string>>();

        // Actual keywords used pr. messages
        private static readonly HashSet<string> Keywords = new HashSet<string>
        {
            "[EVENT]", "[UPDATE]", "[ERROR]", "[NOTICE]", "[ADDED]",
            "[RENAME]", "[ONLINE]", "[INFO]", "[SUCCESS]", "[SEND]"
        };

        // Set to false to disable all tracing across the driver
        public const bool GlobalEnableTrace = true;

        /// <summary>
        /// Shared by the aggregate file and every per-driver file; each write recreates it if it is
        /// missing.
        /// </summary>
        private const string RuntimeErrorDirectory = "/user/ThirdPartyDrivers/Storage/Rad";
        private const string RuntimeErrorFileName = "WELNOLIN_RuntimeErrors_CurrentRun.txt";
        /// <summary>
        /// Path of the aggregate file that every error line goes to, read back by
        /// GetRuntimeErrorText().
        /// </summary>
        private static readonly string RuntimeErrorFilePath = RuntimeErrorDirectory + "/" + RuntimeErrorFileName;
        /// <summary>
        /// A per-driver file name is this prefix, then the normalized driver id, then the suffix;
        /// the startup reset deletes files by the same pattern, so both parts must stay in step
        /// with it.
        /// </summary>
        private const string RuntimeErrorInstanceFilePrefix = "WELNOLIN_RuntimeErrors_";
        private const string RuntimeErrorInstanceFileSuffix = "_CurrentRun.txt";
        /// <summary>
        /// One lock object per trimmed driver id, so writes to different driver files do not block
        /// each other.
        /// </summary>
        private static readonly ConcurrentDictionary<string, object> RuntimeErrorFileLocksByDriver = new ConcurrentDictionary<string, object>();
        private static readonly ConcurrentDictionary<string, int> RuntimeErrorCountsByDriver = new ConcurrentDictionary<string, int>();
        /// <summary>
        /// Used as a set of registered ids; the byte value is always 0 and never read.
        /// </summary>
        private static readonly ConcurrentDictionary<string, byte> RuntimeErrorDriverIds = new ConcurrentDictionary<string, byte>();
        /// <summary>
        /// Maps a trimmed instance name to its driver id; consulted only when no registered id
        /// appears in a line.
        /// </summary>
        private static readonly ConcurrentDictionary<string, string> RuntimeErrorInstanceToDriverId = new ConcurrentDictionary<string, string>();
        /// <summary>
        /// Guards writes to the aggregate file and the RuntimeErrorCount increment.
        /// </summary>
        private static readonly object RuntimeErrorFileLock = new object();
        private static int RuntimeErrorCount = 0;

        /// <summary>
        /// A static constructor runs once, before any member is first used, so the first log call
        /// of the process starts from empty files.
        /// </summary>
        static MyLogger()
        {
            // Start each new driver runtime with clean runtime-error files.
            ResetRuntimeErrorFileForNewRun();
        }

        /// <summary>
        /// Creates the directory, then deletes the aggregate file and every per-driver file, then
        /// resets counters and registrations. A failure before the counter reset skips that reset
        /// silently.
        /// </summary>
        private static void ResetRuntimeErrorFileForNewRun()
        {
            try
            {
                if (!Directory.Exists(RuntimeErrorDirectory))
                    Directory.CreateDirectory(RuntimeErrorDirectory);

                if (File.Exists(RuntimeErrorFilePath))
                    File.Delete(RuntimeErrorFilePath);

                // Matches names of the form prefix + anything + suffix, i.e. every per-driver file
                // from an earlier run.
                foreach (string file in Directory.GetFiles(RuntimeErrorDirectory, RuntimeErrorInstanceFilePrefix + "*" + RuntimeErrorInstanceFileSuffix))
                {
                    // A file that cannot be deleted is skipped so the remaining files are still
                    // removed.
                    try { File.Delete(file); } catch { }
                }

                RuntimeErrorCount = 0;
                RuntimeErrorCountsByDriver.Clear();
                RuntimeErrorFileLocksByDriver.Clear();
                RuntimeErrorDriverIds.Clear();
                RuntimeErrorInstanceToDriverId.Clear();
            }
            catch
            {
                // Runtime logging must never crash the driver.
            }
        }

        /// <summary>
        /// Blank ids are ignored; the id is trimmed before it is stored. The instance mapping is
        /// optional and skipped when blank or "Unknown" in any case; registering the same instance
        /// again replaces its id.
        /// </summary>
        public static void RegisterRuntimeErrorDriver(string driverId, string driverInstance = null)
        {
            if (string.IsNullOrWhiteSpace(driverId))
                return;

            string normalizedDriverId = driverId.Trim();
            RuntimeErrorDriverIds[normalizedDriverId] = 0;

            if (!string.IsNullOrWhiteSpace(driverInstance) &&
                !driverInstance.Equals("Unknown", StringComparison.OrdinalIgnoreCase))
            {
                RuntimeErrorInstanceToDriverId[driverInstance.Trim()] = normalizedDriverId;
            }
        }

        /// <summary>
        /// Trims, then keeps only letters, digits, '_' and '-', e.g. " Pro Jector/2 " becomes
        /// "ProJector2". Blank input, or input with nothing left, becomes "Unknown", so "a b" and
        /// "ab" map to the same file name.
        /// </summary>
        private static string NormalizeFileToken(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return "Unknown";

            char[] safeChars = value.Trim()
                                     .Where(c => char.IsLetterOrDigit(c) || c == '_' || c == '-')
                                     .ToArray();

            return safeChars.Length == 0 ? "Unknown" : new string(safeChars);
        }

        /// <summary>
        /// Builds the path without trimming; every caller trims the id first so the path matches
        /// the lock and count keys.
        /// </summary>
        private static string GetRuntimeErrorFilePathForDriverUnsafe(string driverId)
        {
            return RuntimeErrorDirectory + "/" +
                   RuntimeErrorInstanceFilePrefix +
                   NormalizeFileToken(driverId) +
                   RuntimeErrorInstanceFileSuffix;
        }

        /// <summary>
        /// Returns true for blank lines and for the two upload diagnostics, matched
        /// case-insensitively anywhere in the line.
        /// </summary>
        private static bool ShouldSkipPerInstanceRuntimeError(string formattedMessage)
        {
            if (string.IsNullOrWhiteSpace(formattedMessage))
                return true;

            // These are central upload diagnostics. They are always recorded in the aggregate
            // runtime error file, but they are not copied into the per-driver files
            // because there is no driver id context in those calls.
            if (formattedMessage.IndexOf("VPS Logs failed", StringComparison.OrdinalIgnoreCase) >= 0)
                return true;

            if (formattedMessage.IndexOf("Exception in SendVPSLogsAsync", StringComparison.OrdinalIgnoreCase) >= 0)
                return true;

            return false;
        }

        /// <summary>
        /// Returns the distinct registered ids a line mentions, or an empty list for lines excluded
        /// by ShouldSkipPerInstanceRuntimeError.
        /// </summary>
        private static List<string> GetRuntimeErrorDriverIdsForLine(string formattedMessage)
        {
            List<string> matchedDriverIds = new List<string>();

            if (ShouldSkipPerInstanceRuntimeError(formattedMessage))
                return matchedDriverIds;

            // First pass: exact DriverId token in the log text.
            foreach (string driverId in RuntimeErrorDriverIds.Keys.OrderByDescending(k => k.Length))
            {
                if (string.IsNullOrWhiteSpace(driverId))
                    continue;

                // A case-insensitive substring test, so every id contained in the line matches; a
                // line containing "Proj2" matches both "Proj" and "Proj2", longer ids listed
                // first.
                if (formattedMessage.IndexOf(driverId, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    matchedDriverIds.Add(driverId);
                }
            }

            // Second pass: DriverInstance fallback for lines that mention only the instance.
            if (matchedDriverIds.Count == 0)
            {
                foreach (KeyValuePair<string, string> instanceToDriver in RuntimeErrorInstanceToDriverId)
                {
                    string driverInstance = instanceToDriver.Key;
                    string driverId = instanceToDriver.Value;
                    if (string.IsNullOrWhiteSpace(driverInstance) || string.IsNullOrWhiteSpace(driverId))
                        continue;

                    // An instance counts as mentioned in any of three forms: Instance=[X],
                    // "driver_instance":"X", or the unquoted "driver_instance":X.
                    if (formattedMessage.IndexOf("Instance=[" + driverInstance + "]", StringComparison.OrdinalIgnoreCase) >= 0 ||
                        formattedMessage.IndexOf("\"driver_instance\":\"" + driverInstance + "\"", StringComparison.OrdinalIgnoreCase) >= 0 ||
                        formattedMessage.IndexOf("\"driver_instance\":" + driverInstance, StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        matchedDriverIds.Add(driverId);
                    }
                }
            }

            // Distinct is needed because several instances can map to the same driver id.
            return matchedDriverIds.Distinct().ToList();
        }

        /// <summary>
        /// Appends one line to the driver's file and writes a four-line header when the file does
        /// not exist yet.
        /// </summary>
        private static void SaveRuntimeErrorForDriver(string driverId, string formattedMessage)
        {
            if (string.IsNullOrWhiteSpace(driverId) || string.IsNullOrWhiteSpace(formattedMessage))
                return;

            try
            {
                string normalizedDriverId = driverId.Trim();
                string driverPath = GetRuntimeErrorFilePathForDriverUnsafe(normalizedDriverId);
                // The same lock object is returned for every later call with this id.
                object driverFileLock = RuntimeErrorFileLocksByDriver.GetOrAdd(normalizedDriverId, _ => new object());

                lock (driverFileLock)
                {
                    if (!Directory.Exists(RuntimeErrorDirectory))
                        Directory.CreateDirectory(RuntimeErrorDirectory);

                    // The existence check runs inside the lock so that two threads cannot both
                    // decide to write the header.
                    bool isNewFile = !File.Exists(driverPath);

                    using (StreamWriter writer = new StreamWriter(driverPath, true))
                    {
                        if (isNewFile)
                        {
                            writer.WriteLine("WELNOLIN Runtime Error Log");
                            writer.WriteLine("Created: " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff"));
                            writer.WriteLine("Scope: DriverId=[" + normalizedDriverId + "] current runtime only");
                            writer.WriteLine("------------------------------------------------------------");
                        }

                        // The count only rises after the file has been opened, so a failed open
                        // leaves it unchanged; the header lines are not counted.
                        RuntimeErrorCountsByDriver.AddOrUpdate(normalizedDriverId, 1, (_, count) => count + 1);
                        writer.WriteLine(formattedMessage);
                    }
                }
            }
            catch
            {
                // Per-driver runtime logging must never crash the driver.
            }
        }

        /// <summary>
        /// Writes the aggregate file under the global lock first, then copies the line to each
        /// matched driver file after that lock is released. Copy failures are caught separately, so
        /// the aggregate line stays written and counted.
        /// </summary>
        private static void SaveRuntimeError(string formattedMessage)
        {
            try
            {
                lock (RuntimeErrorFileLock)
                {
                    if (!Directory.Exists(RuntimeErrorDirectory))
                        Directory.CreateDirectory(RuntimeErrorDirectory);

                    bool isNewFile = !File.Exists(RuntimeErrorFilePath);

                    using (StreamWriter writer = new StreamWriter(RuntimeErrorFilePath, true))
                    {
                        if (isNewFile)
                        {
                            writer.WriteLine("WELNOLIN Runtime Error Log");
                            writer.WriteLine("Created: " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff"));
                            writer.WriteLine("Scope: Current driver runtime only");
                            writer.WriteLine("------------------------------------------------------------");
                        }

                        // Counts error lines since the reset, excluding the header.
                        RuntimeErrorCount++;
                        writer.WriteLine(formattedMessage);
                    }
                }

                try
                {
                    foreach (string driverId in GetRuntimeErrorDriverIdsForLine(formattedMessage))
                    {
                        SaveRuntimeErrorForDriver(driverId, formattedMessage);
                    }
                }
                catch
                {
                    // Aggregate file is authoritative; per-instance copy failures must not crash the driver.
                }
            }
            catch
            {
                // Runtime error logging must never crash the driver.
            }
        }

        // Check runtime error log status
        public static bool HasRuntimeErrors()
        {
            // Reflects the aggregate count, not any single driver.
            return RuntimeErrorCount > 0;
        }

        // Check number of messages in runtime error log
        public static int GetRuntimeErrorCount()
        {
            return RuntimeErrorCount;
        }

        public static string GetRuntimeErrorFilePath()
        {
            return RuntimeErrorFilePath;
        }

        /// <summary>
        /// Returns the whole aggregate file including its header, or an empty string when it is
        /// missing or unreadable.
        /// </summary>
        public static string GetRuntimeErrorText()
        {
            try
            {
                if (!File.Exists(RuntimeErrorFilePath))
                    return string.Empty;

                return File.ReadAllText(RuntimeErrorFilePath);
            }
            catch
            {
                return string.Empty;
            }
        }


        /// <summary>
        /// Counts are keyed by trimmed id; an unregistered id, or one never found in an error line,
        /// gives 0 and false.
        /// </summary>
        public static bool HasRuntimeErrors(string driverId)
        {
            return GetRuntimeErrorCount(driverId) > 0;
        }

        public static int GetRuntimeErrorCount(string driverId)
        {
            if (string.IsNullOrWhiteSpace(driverId))
                return 0;

            return RuntimeErrorCountsByDriver.TryGetValue(driverId.Trim(), out int count) ? count : 0;
        }

        /// <summary>
        /// Returns the path whether or not the file exists yet.
        /// </summary>
        public static string GetRuntimeErrorFilePath(string driverId)
        {
            if (string.IsNullOrWhiteSpace(driverId))
                return string.Empty;

            return GetRuntimeErrorFilePathForDriverUnsafe(driverId.Trim());
        }

        /// <summary>
        /// Empty string for a blank id, a file not yet written, or a read failure.
        /// </summary>
        public static string GetRuntimeErrorText(string driverId)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(driverId))
                    return string.Empty;

                string driverPath = GetRuntimeErrorFilePathForDriverUnsafe(driverId.Trim());
                if (!File.Exists(driverPath))
                    return string.Empty;

                return File.ReadAllText(driverPath);
            }
            catch
            {
                return string.Empty;
            }
        }

        // Logs a debug message with a defined keyword
        public static void LogDebug(string traceName, string message)
        {
            // Messages tagged [ERROR] are also saved to the runtime error file.
            bool forceError = !string.IsNullOrEmpty(message) && message.Contains("[ERROR]");

            // The "[ERROR]" test above is case-sensitive.
            string timestamp = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff");

            // The chosen keyword is the first one found in the set's enumeration order, with
            // brackets stripped, e.g. "[SEND] x" gives "SEND"; with none found the column reads
            // "GENERAL".
            string actualKeyword = "GENERAL";
            foreach (string keyword in Keywords)
            {
                if (message.Contains(keyword))
                {
                    actualKeyword = keyword.Replace("[", "").Replace("]", "");
                    break;
                }
            }

            // Every keyword is removed from the text, e.g. "[INFO] [Framework:True] hi" becomes
            // "[Framework:True] hi".
            foreach (string keyword in Keywords)
            {
                message = message.Replace(keyword, "").Trim();
            }

            string safeTraceName = string.IsNullOrWhiteSpace(traceName) ? "Unknown" : traceName;
            // The keyword is padded to 7 characters and the trace name padded then cut to exactly
            // 15, e.g. "EntityLogger" gives "[EntityLogger   ]"; so ERROR appears as "[ERROR  ]",
            // the exact text replaced below.
            string formattedMessage = $"{timestamp} [{actualKeyword.PadRight(7)}] [{safeTraceName.PadRight(15).Substring(0, 15)}] {message}";
            string consoleMessage = formattedMessage;

            // The console line of an error is tagged with é.
            if (forceError)
            {
                // Only the console copy gets the é tag; the saved line keeps formattedMessage
                // unchanged.
                consoleMessage = consoleMessage.Replace("[ERROR  ]", "é[ERROR  ]");
            }

            CrestronConsole.PrintLine(consoleMessage);

            // Save error lines without the console tag.
            if (forceError)
                SaveRuntimeError(formattedMessage);

            // The bag and counts are keyed by the raw traceName, not the padded one, so
            // PrintCounts rows show full names.
            AddMessage(traceName, "[" + actualKeyword + "]", formattedMessage, forceError);
            IncrementKeywordCount(traceName, "[" + actualKeyword + "]", forceError);

            // Increment trace count
            TraceCounts.AddOrUpdate(traceName, 1, (_, count) => count + 1);
        }

        /// <summary>
        /// Each formatted line is kept, duplicates included, in a bag per (trace, keyword) pair.
        /// </summary>
        static void AddMessage(string traceName, string keyword, string message, bool force)
        {
            var messageKey = (traceName, keyword);

            // Always add the message, regardless of the value of 'force'
            Messages.AddOrUpdate(messageKey,
                tuple => new ConcurrentBag<string> { message },  // Add new bag if key doesn't exist
                (tuple, bag) =>
                {
                    bag.Add(message);
                    return bag;
                });
        }

        /// <summary>
        /// Each trace gets its own keyword-to-count dictionary, created with a count of 1 on its
        /// first message.
        /// </summary>
        static void IncrementKeywordCount(string traceName, string keyword, bool force)
        {
            // Always increment keyword count, regardless of the value of 'force'
            KeywordCounts.AddOrUpdate(traceName,
                _ =>
                {
                    var newDict = new ConcurrentDictionary<string, int>();   // Add new dictionary if key doesn't exist
                    newDict[keyword] = 1;
                    return newDict;
                },
                (key, existingDict) =>
                {
                    existingDict.AddOrUpdate(keyword, 1, (k, v) => v + 1);  // Increment count for keyword
                    return existingDict;
                });
        }

        // This function adapts the UI alignment, by checking the length of each attribut, before spacing it out with padding.
        public static void PrintCounts()
        {
            // Sums every trace's message count for the "T:" column of the summary row.
            int totalTraceCount = TraceCounts.Values.Sum();

            CrestronConsole.PrintLine("<--------------->");
            CrestronConsole.PrintLine($"TOTAL CLASSES: {TraceCounts.Count.ToString().PadRight(4)}");

            // Get all unique keywords currently present in any trace
            List<string> allKeywords = KeywordCounts.Values.SelectMany(dict => dict.Keys).Distinct().ToList();

            // Calculate totals per keyword
            Dictionary<string, int> keywordTotals = new Dictionary<string, int>();
            // Adds up each keyword across all traces; a trace that never used the keyword adds
            // nothing.
            foreach (var keyword in allKeywords)
            {
                keywordTotals[keyword] = 0;
                foreach (var trace in KeywordCounts.Values)
                {
                    if (trace.ContainsKey(keyword))
                    {
                        keywordTotals[keyword] += trace[keyword];
                    }
                }
            }

            // Calculate column width based on longest name
            int columnWidth = Math.Max("[Total Keyword Messages]".Length, TraceCounts.Keys.DefaultIfEmpty(string.Empty).Max(k => k.Length)) + 2;                                                    // Set the width of table
            // The column is the longer of 24 (the length of "[Total Keyword Messages]") and the
            // longest trace name, plus 2; with names up to 12 characters it is 26.
            string summaryLine = "TOTAL KEYWORD MESSAGES".PadRight(columnWidth) + $"T:{totalTraceCount.ToString().PadRight(5)}";

            foreach (var keyword in allKeywords)
            {
                int count = keywordTotals[keyword];
                // A zero count prints five spaces instead of a number, so columns stay aligned;
                // every row uses the same keyword list in the same order.
                summaryLine += $"  {keyword.Trim('[', ']')}:{(count > 0 ? count.ToString().PadRight(5) : "     ")}";
            }
            CrestronConsole.PrintLine(summaryLine);

            // === Per-trace breakdown ===
            foreach (var traceName in TraceCounts.Keys)
            {
                string line = $"{traceName.PadRight(columnWidth)}T:{TraceCounts[traceName].ToString().PadRight(5)}";

                foreach (var keyword in allKeywords)
                {
                    // A trace with no keyword entry, or lacking this keyword, shows as 0, i.e.
                    // blank.
                    int count = KeywordCounts.ContainsKey(traceName) && KeywordCounts[traceName].ContainsKey(keyword)
                        ? KeywordCounts[traceName][keyword]
                        : 0;

                    line += $"  {keyword.Trim('[', ']')}:{(count > 0 ? count.ToString().PadRight(5) : "     ")}";
                }

                CrestronConsole.PrintLine(line);
            }
            CrestronConsole.PrintLine("<--------------->");
        }
    }
}
