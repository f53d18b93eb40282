/*
 * Keeps a table that maps short text handles such as @face_3 to the live objects they stand for,
 * with a copied description of each. Register hands out a new handle or reuses an old one. Resolve
 * and Describe read a handle back, and Replace swaps the object behind it. Clear empties the table
 * and restarts the numbering.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace DrariLia.Copilot
{
    /// <summary>
    /// Stable handles (<c>@face_N</c>, <c>@edge_N</c>, ...) for entities the agent
    /// was shown, so a later verb can name them.
    /// </summary>
    public class HandleTable
    {
        private static readonly Regex HandlePattern = new Regex(@"^@[A-Za-z]+_\d+$");

        private readonly Dictionary<string, Entry> _entries = new Dictionary<string, Entry>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, int> _counters = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

        private class Entry
        {
            public string Handle;
            public string Kind;
            public object Entity;
            public Dictionary<string, object> Info;
        }

        public static bool IsHandle(string text)
        {
            return text != null && HandlePattern.IsMatch(text.Trim());
        }

        public int Count => _entries.Count;

        /// <summary>
        /// Hands out the entity's handle: the one it already has when the same object was
        /// registered before, else the next <c>@kind_N</c>. The description is kept for
        /// re-finding the entity after a rebuild.
        /// </summary>
        public string Register(object entity, string kind, Dictionary<string, object> info)
        {
            // An object already registered under the same kind keeps its handle and only its
            // description is refreshed; the search walks the whole table.
            var known = _entries.Values.FirstOrDefault(e => ReferenceEquals(e.Entity, entity)
                && string.Equals(e.Kind, kind, StringComparison.OrdinalIgnoreCase));
            if (known != null)
            {
                known.Info = Copy(info);
                return known.Handle;
            }

            // The kind is trimmed and lower-cased, and a blank kind becomes entity: registering
            // two objects as "Face" gives @face_1 and then @face_2. Numbers are not reused until
            // Clear.
            string k = string.IsNullOrWhiteSpace(kind) ? "entity" : kind.Trim().ToLowerInvariant();
            _counters.TryGetValue(k, out int n);
            _counters[k] = ++n;
            string handle = "@" + k + "_" + n;
            _entries[handle] = new Entry { Handle = handle, Kind = k, Entity = entity, Info = Copy(info) };
            return handle;
        }

        public object Resolve(string handle)
        {
            return handle != null && _entries.TryGetValue(handle.Trim(), out var e) ? e.Entity : null;
        }

        public Dictionary<string, object> Describe(string handle)
        {
            return handle != null && _entries.TryGetValue(handle.Trim(), out var e) ? Copy(e.Info) : null;
        }

        /// <summary>
        /// Keeps the handle but points it at another object, such as the one re-found after a
        /// rebuild; an unknown handle is ignored.
        /// </summary>
        public void Replace(string handle, object entity)
        {
            if (handle != null && _entries.TryGetValue(handle.Trim(), out var e))
                e.Entity = entity;
        }

        public List<Dictionary<string, object>> List()
        {
            return _entries.Values.Select(e =>
            {
                var d = Copy(e.Info);
                d["handle"] = e.Handle;
                d["entity"] = e.Kind;
                return d;
            }).ToList();
        }

        public void Clear()
        {
            _entries.Clear();
            _counters.Clear();
        }

        /// <summary>
        /// A shallow copy, so stored descriptions are separate dictionaries; any handle key is
        /// stripped so the one List adds is the only one.
        /// </summary>
        private static Dictionary<string, object> Copy(Dictionary<string, object> info)
        {
            var d = info == null ? new Dictionary<string, object>() : new Dictionary<string, object>(info);
            d.Remove("handle");
            return d;
        }
    }
}
