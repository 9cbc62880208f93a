using System;
using System.Collections.Generic;
using BepInEx.Bootstrap;

namespace DailySeeds.Integrity
{
    /// <summary>
    /// Mods this integration cannot coexist with. Detected by GUID or display name; names are matched case-insensitively.
    /// </summary>
    internal static class IncompatibleMods
    {
        // guids, display name, depends on the co-op mod being absent, reason
        static readonly (string[] guids, string name, bool paired, string reason)[] Known =
        {
        };

        public static List<string> DetectLoaded()
        {
            var found = new List<string>();
            foreach (var entry in Known)
            {
                // Entries marked paired are skipped whenever the co-op mod is installed.
                if (entry.paired && MultiplayerProbe.TogetherInstalled) continue;
                // Each entry reads "name: reason". The list is empty when none are loaded.
                if (IsLoaded(entry.guids, entry.name)) found.Add(entry.name + ": " + entry.reason);
            }
            return found;
        }

        static bool IsLoaded(string[] guids, string name)
        {
            // Exact GUID keys are checked first, then every loaded plugin's display name, ignoring
            // case.
            foreach (var guid in guids)
                if (Chainloader.PluginInfos.ContainsKey(guid)) return true;
            foreach (var info in Chainloader.PluginInfos.Values)
                if (string.Equals(info?.Metadata?.Name, name, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }
    }
}
