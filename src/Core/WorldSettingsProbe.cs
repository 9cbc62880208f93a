/*
 * Reads the world settings that the optional library registers, using reflection to list, snapshot
 * and compare them. Available first checks the loader's plug-in table for the library's id, then
 * looks up the static member that holds the settings and caches it in _all. Describe walks that
 * collection and reads Id, Name, Value and Default from each item by field or property name.
 * Snapshot reduces the entries to id and value, and Diff turns two snapshots into sorted change
 * lines.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using BepInEx.Bootstrap;
using HarmonyLib;

namespace DailySeeds.Core
{
    /// <summary>
    /// World settings that mods register through CUCoreLib, read by reflection: the library is
    /// optional and its types are absent without it.
    /// </summary>
    internal static class WorldSettingsProbe
    {
        /// <summary>
        /// The key looked up in Chainloader.PluginInfos; the type lookup happens only once this key
        /// is present.
        /// </summary>
        const string LibraryGuid = "cucorelib";

        /// <summary>
        /// Each value is the member's invariant string form, or null when the item has no such
        /// field or property.
        /// </summary>
        internal sealed class Entry
        {
            public string Id;
            public string Name;
            public string Value;
            public string Default;
        }

        /// <summary>Only a successful lookup is kept, so a library that loads later is still found.</summary>
        static MemberInfo _all;    // CUCoreLib.WorldSettings.All: the registered settings

        /// <summary>
        /// The plug-in check runs first, so Resolve searches for the type only while the library is
        /// loaded.
        /// </summary>
        public static bool Available { get { return Chainloader.PluginInfos.ContainsKey(LibraryGuid) && Resolve(); } }

        /// <summary>Id to current value; empty when the library is absent.</summary>
        public static Dictionary<string, string> Snapshot()
        {
            var snapshot = new Dictionary<string, string>();
            // If two entries share an id, the later one's value is kept.
            foreach (var e in Describe()) snapshot[e.Id] = e.Value;
            return snapshot;
        }

        /// <summary>"id: before -> after" for every id whose value differs; a null snapshot counts as empty.</summary>
        public static List<string> Diff(Dictionary<string, string> before, Dictionary<string, string> after)
        {
            before = before ?? new Dictionary<string, string>();
            after = after ?? new Dictionary<string, string>();
            var changes = new List<string>();
            // The ids are sorted ordinally so the change list keeps a stable order. For example,
            // before {a:1} and after {a:2, b:x} give "a: 1 -> 2" and then "b: (unset) -> x".
            foreach (var id in before.Keys.Union(after.Keys).OrderBy(k => k, StringComparer.Ordinal))
            {
                before.TryGetValue(id, out var a);
                after.TryGetValue(id, out var b);
                if (a != b) changes.Add(id + ": " + (a ?? "(unset)") + " -> " + (b ?? "(unset)"));
            }
            return changes;
        }

        public static List<Entry> Describe()
        {
            var entries = new List<Entry>();
            if (!Available) return entries;
            try
            {
                // The member is static, so it is read with a null target; a null collection gives
                // no entries.
                foreach (var item in (IEnumerable)Get(_all, null) ?? new object[0])
                {
                    if (item == null) continue;
                    var id = Text(item, "Id");
                    // Items without an Id member are skipped, because the id is the snapshot key.
                    if (id == null) continue;
                    entries.Add(new Entry { Id = id, Name = Text(item, "Name"), Value = Text(item, "Value"), Default = Text(item, "Default") });
                }
            }
            catch (Exception e) { DebugLog.Verbose("CUCoreLib world settings not readable: " + e.Message); }
            return entries;
        }

        static bool Resolve()
        {
            if (_all != null) return true;
            var type = AccessTools.TypeByName("CUCoreLib.WorldSettings");
            if (type == null) return false;
            _all = Member(type, "All");
            return _all != null;
        }

        static string Text(object item, string name)
        {
            var member = Member(item.GetType(), name);
            return member == null ? null : Convert.ToString(Get(member, item), CultureInfo.InvariantCulture);
        }

        static MemberInfo Member(Type t, string name)
        {
            // A field of that name wins over a property of the same name.
            return (MemberInfo)AccessTools.Field(t, name) ?? AccessTools.Property(t, name);
        }

        static object Get(MemberInfo m, object target)
        {
            return m is FieldInfo f ? f.GetValue(target) : ((PropertyInfo)m).GetValue(target, null);
        }
    }
}
