/*
 * After the game's cheat check runs, flags the active seeded run as having used cheats and logs a
 * warning, only on the first detection per run.
 */
using DailySeeds.Core;
using HarmonyLib;

namespace DailySeeds.Integrity
{
    [HarmonyPatch]
    internal static class CheatPatches
    {
        [HarmonyPatch(typeof(ConsoleScript), "CheckForCheats")]
        [HarmonyPostfix]
        static void CheckForCheatsPostfix()
        {
            if (!RunContext.Active || RunContext.Current.Integrity.CheatsUsed) return;
            RunContext.Current.Integrity.CheatsUsed = true;
            DebugLog.Warn("Cheat command used: this seeded run will not be ranked.");
        }
    }
}
