using System.Collections.Generic;
using BepInEx.Bootstrap;

namespace DailySeeds.Integrity
{
    /// <summary>
    /// Prepared (Casualties Prepared: starter kits) gives characters a starter kit.
    /// Detection is informational only; it never changes gating, ranking, or recorded integrity.
    /// </summary>
    internal static class PreparedModDetector
    {
        /// <summary>
        /// Label for the subcategory attached to runs that use Prepared.
        /// </summary>
        public const string Subcategory = "Prepared";

        static readonly string[] KnownGuids =
        {
            "com.casprepared.loadout",
            "com.casprepared.standalone",
            "exampleauthor.casualtiesunknown.starterkits",
        };

        public static List<string> DetectLoaded()
        {
            var found = new List<string>();
            foreach (var guid in KnownGuids)
                if (Chainloader.PluginInfos.ContainsKey(guid)) found.Add(guid);
            return found;
        }
    }
}
