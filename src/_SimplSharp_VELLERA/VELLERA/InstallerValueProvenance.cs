/*
 * Tracks which field names were recorded for one model under each root and controller pair, in a
 * process-wide dictionary guarded by a single lock. Record adds fields, Snapshot reads them back
 * only when the model still matches, and Remove and Clear drop entries.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace VELLERA
{
    internal static class InstallerValueProvenance
    {
        private sealed class Entry
        {
            internal string Model;
            internal HashSet<string> Fields = new HashSet<string>(StringComparer.Ordinal);
        }

        private static readonly object Sync = new object();
        private static readonly Dictionary<string, Entry> Entries = new Dictionary<string, Entry>(StringComparer.Ordinal);

        /// <summary>
        /// Returns null when either part is blank or already contains the separator, so "a::b" with
        /// "c" and "a" with "b::c" cannot both become "a::b::c".
        /// </summary>
        private static string Key(string root, string controller)
        {
            if (string.IsNullOrWhiteSpace(root) || string.IsNullOrWhiteSpace(controller) || root.Contains("::") || controller.Contains("::")) return null;
            return root + "::" + controller;
        }

        internal static void Record(string root, string controller, string model, IEnumerable<string> fields)
        {
            string key = Key(root, controller);
            if (key == null || string.IsNullOrWhiteSpace(model)) return;
            lock (Sync)
            {
                model = model.Trim().ToLowerInvariant();
                Entry entry;
                // A different model replaces the entry and discards the earlier model's fields;
                // the same model keeps adding distinct non-blank fields.
                if (!Entries.TryGetValue(key, out entry) || entry.Model != model)
                    Entries[key] = entry = new Entry { Model = model };
                foreach (string field in fields.Where(f => !string.IsNullOrWhiteSpace(f))) entry.Fields.Add(field);
            }
        }

        internal static string[] Snapshot(string root, string controller, string model)
        {
            string key = Key(root, controller);
            lock (Sync)
            {
                Entry entry;
                return key != null
                    && Entries.TryGetValue(key, out entry)
                    && string.Equals(entry.Model, (model ?? "").Trim(), StringComparison.OrdinalIgnoreCase)
                    ? entry.Fields.OrderBy(f => f, StringComparer.Ordinal).ToArray()
                    : new string[0];
            }
        }

        /// <summary>
        /// Expects the already-built "root::controller" key, not the two parts.
        /// </summary>
        internal static void Remove(string compositeKey)
        {
            lock (Sync) Entries.Remove(compositeKey);
        }

        internal static void Clear()
        {
            lock (Sync) Entries.Clear();
        }
    }
}
