/*
 * Reads, rewrites and deletes XML UI definition files in one fixed directory, and rewrites the
 * tile visibility attributes inside an XML string. Shared files are named by the caller, while
 * device files are named from a prefix plus a sanitized device id. File checks, writes and deletes
 * all run under one lock, and file errors are logged rather than thrown.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace VELLERA
{
    /// <summary>
    /// Keeps generic XML resources synchronized with their owning driver source.
    /// </summary>
    public static class SharedUiXmlManager
    {
        /// <summary>
        /// Guards the exists, read, write and delete steps so that two threads in this process
        /// cannot interleave them on the same file.
        /// </summary>
        private static readonly object Sync = new object();
        private const string UiDefinitionDirectory = "/user/Data/UsedThirdPartyDrivers/uidefinitions";

        private static void LogDebug(string message)
        {
            MyLogger.LogDebug("SharedUiXml", message);
        }

        /// <summary>
        /// Null or whitespace input is returned as is; otherwise the home attribute is rewritten
        /// first, then the room attribute.
        /// </summary>
        public static string ApplyTileVisibility(string xml, bool showInHome, bool showInRoom)
        {
            if (string.IsNullOrWhiteSpace(xml)) 
                return xml;

            string result = ReplaceTileBooleanAttribute(xml, "showinhomepage", showInHome);
            result = ReplaceTileBooleanAttribute(result, "showinroompage", showInRoom);
            return result;
        }

        private static string ReplaceTileBooleanAttribute(string xml, string attributeName, bool value)
        {
            // The new value is always written in double quotes as the literal text "#true" or
            // "#false", whatever quoting the input used.
            string replacement = attributeName + "=\"" + (value ? "#true" : "#false") + "\"";
            // Matches the name, optional spaces around '=', and a single- or double-quoted value;
            // Regex.Replace below rewrites every match, ignoring case.
            string pattern = attributeName + "\\s*=\\s*(?:\"[^\"]*\"|'[^']*')";
            if (Regex.IsMatch(xml, pattern, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant))
            {
                return Regex.Replace(xml, pattern, replacement, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
            }

            // A missing attribute is only logged, never added, so the XML comes back unchanged.
            LogDebug("[UIXML][TILE][ATTRIBUTE_MISSING] Attribute=[" + attributeName + "]");
            return xml;
        }

        public static string EnsureSharedXmlCurrent(string fileName, string desiredXml, string owner)
        {
            string path = Path.Combine(UiDefinitionDirectory, fileName);
            EnsureXmlCurrent(path, desiredXml, owner, "shared");
            return path;
        }

        public static string EnsureDeviceXmlCurrent(string filePrefix, string deviceId, string desiredXml, string owner)
        {
            // For example, device id " Lamp 01/a " becomes "Lamp01a", giving
            // "<prefix>_Lamp01a.xml".
            string safeId = NormalizeFileToken(deviceId);
            string path = Path.Combine(UiDefinitionDirectory, filePrefix + "_" + safeId + ".xml");
            EnsureXmlCurrent(path, desiredXml, owner, "device");
            return path;
        }

        public static void DeleteDeviceXml(string filePrefix, string deviceId, string owner)
        {
            try
            {
                string safeId = NormalizeFileToken(deviceId);
                string path = Path.Combine(UiDefinitionDirectory, filePrefix + "_" + safeId + ".xml");
                lock (Sync)
                {
                    if (File.Exists(path))
                    {
                        File.Delete(path);
                        LogDebug("[UIXML][DELETE] Owner=[" + owner + "], Path=[" + path + "]");
                    }
                }
            }
            catch (Exception ex)
            {
                // Failures are swallowed after logging, so callers cannot tell whether the file
                // was removed.
                LogDebug("[UIXML][DELETE][ERROR] Owner=[" + owner + "], Error=[" + ex.Message + "]");
            }
        }

        private static void EnsureXmlCurrent(string path, string desiredXml, string owner, string scope)
        {
            try
            {
                // Empty desired XML writes nothing and leaves any existing file in place.
                if (string.IsNullOrWhiteSpace(path) || string.IsNullOrWhiteSpace(desiredXml))
                {
                    return;
                }

                lock (Sync)
                {
                    string directory = Path.GetDirectoryName(path);
                    if (!string.IsNullOrWhiteSpace(directory) && !Directory.Exists(directory))
                    {
                        Directory.CreateDirectory(directory);
                    }

                    if (File.Exists(path))
                    {
                        string existingXml = File.ReadAllText(path);
                        // The ordinal comparison makes any difference, even in whitespace or case,
                        // trigger a full rewrite; identical content skips the write.
                        if (string.Equals(existingXml, desiredXml, StringComparison.Ordinal))
                        {
                            LogDebug("[UIXML][CURRENT] Owner=[" + owner + "], Scope=[" + scope + "]");
                            return;
                        }
                    }

                    File.WriteAllText(path, desiredXml);
                    LogDebug("[UIXML][UPDATED] Owner=[" + owner + "], Scope=[" + scope + "], Path=[" + path + "]");
                }
            }
            catch (Exception ex)
            {
                // Callers still receive the path even when this write failed.
                LogDebug("[UIXML][UPDATE][ERROR] Owner=[" + owner + "], Path=[" + path + "], Error=[" + ex.Message + "]");
            }
        }

        private static string NormalizeFileToken(string value)
        {
            // Ids that are blank or contain no allowed characters all map to "Unknown", so they
            // share one file name.
            if (string.IsNullOrWhiteSpace(value)) 
                return "Unknown";

            var safeChars = value.Trim().Where(c => char.IsLetterOrDigit(c) || c == '_' || c == '-').ToArray();
            return safeChars.Length == 0 ? "Unknown" : new string(safeChars);
        }
    }
}
