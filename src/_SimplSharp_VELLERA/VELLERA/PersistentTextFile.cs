/*
 * Writes text files through a temporary file and reads them back with a fallback to a ".bak" copy.
 * Write keeps the previous content as ".bak" through File.Replace, and Read falls back to it when
 * the main file is missing or fails to parse. One lock serializes both methods within the process.
 */
using System;
using System.IO;
using System.Text;

namespace VELLERA
{
    internal static class PersistentTextFile
    {
        private static readonly object Sync = new object();

        internal static void Write(string path, string content)
        {
            lock (Sync)
            {
                string dir = Path.GetDirectoryName(path);
                if (!string.IsNullOrWhiteSpace(dir)) Directory.CreateDirectory(dir);
                // A unique temporary name keeps FileMode.CreateNew from colliding with leftovers.
                string temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
                try
                {
                    using (FileStream fs = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                    {
                        byte[] bytes = new UTF8Encoding(false).GetBytes(content);
                        fs.Write(bytes, 0, bytes.Length);
                        // Flush(true) pushes the bytes to disk before the temporary file takes the
                        // target's place.
                        fs.Flush(true);
                    }
                    // Replace moves the current file to ".bak", which is the copy Read restores
                    // from.
                    if (File.Exists(path)) File.Replace(temp, path, path + ".bak");
                    else File.Move(temp, path);
                }
                finally { if (File.Exists(temp)) File.Delete(temp); }
            }
        }

        /// <summary>
        /// If neither file exists, it returns empty(). If the backup is missing or unparsable while
        /// the main file existed, it throws InvalidDataException, carrying both errors when there
        /// are two. A parsed backup is copied over the main file, and then recovered is called.
        /// </summary>
        internal static T Read<T>(string path, Func<string,T> parse, Func<T> empty, Action<string> recovered)
        {
            lock (Sync)
            {
                Exception primary = null;
                bool absent = false;
                try { return parse(File.ReadAllText(path)); }
                catch (FileNotFoundException) { absent = true; }
                catch (DirectoryNotFoundException) { absent = true; }
                catch (Exception primaryError) { primary = primaryError; }
                T value;
                try
                {
                    value = parse(File.ReadAllText(path + ".bak"));
                }
                catch (FileNotFoundException) when (absent) { return empty(); }
                catch (DirectoryNotFoundException) when (absent) { return empty(); }
                catch (Exception backupError)
                {
                    throw new InvalidDataException("Cannot restore persistent file: " + path,
                        primary == null ? backupError : new AggregateException(primary, backupError));
                }
                try
                {
                    // The unreadable main file is kept under a unique ".bad_" name before it is
                    // overwritten.
                    if (!absent) File.Copy(path, path + ".bad_" + Guid.NewGuid().ToString("N"), false);
                    string temp = path + ".restore_" + Guid.NewGuid().ToString("N");
                    try
                    {
                        // The restore works on a copy, so ".bak" itself stays in place.
                        File.Copy(path + ".bak", temp, false);
                        if (File.Exists(path)) File.Replace(temp, path, null);
                        else File.Move(temp, path);
                    }
                    finally { if (File.Exists(temp)) File.Delete(temp); }
                    if (recovered != null) recovered(path);
                    return value;
                }
                catch (Exception replaceError)
                {
                    // Even with a parsed value in hand, a failed restore throws instead of
                    // returning it.
                    throw new IOException("Validated backup could not be restored: " + path, replaceError);
                }
            }
        }
    }
}
