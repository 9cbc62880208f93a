// Stand-in for the QoL Unknown mod: a loader plug-in that adds its qol.* options to the game's settings, holds the
// world seed (SeedManager) that seeds each generated layer, and can start new runs on a random seed.
using System.Globalization;
using System.Linq;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;

namespace QoL_Unknown
{
    /// <summary>The world seed. It stays set until SetSeed is called again, across restarts (kept in PlayerPrefs).</summary>
    public static class SeedManager
    {
        public static bool IsSeeded { get; private set; }
        public static int CurrentSeed { get; private set; }

        public static void SetSeed(string seed)
        {
            CurrentSeed = int.Parse(seed, NumberStyles.Integer, CultureInfo.InvariantCulture);
            IsSeeded = true;
            UnityEngine.PlayerPrefs.SetInt("qol.seed", CurrentSeed);
        }
    }

    [BepInPlugin("org.bepinex.plugins.qol_unknown", "QoL Unknown", "1.0.0")]
    public sealed class QolUnknownPlugin : BaseUnityPlugin
    {
        internal static ManualLogSource Log;
        const string RandomSeed = "qol.randomseed";

        private void Awake()
        {
            Log = Logger;
            if (UnityEngine.PlayerPrefs.HasKey("qol.seed"))
                SeedManager.SetSeed(UnityEngine.PlayerPrefs.GetInt("qol.seed").ToString(CultureInfo.InvariantCulture));
            var bools = new[]
            {
                "qol.game.disableradline", "qol.game.disablelineofsight", "qol.game.preventcreaturegriefing",
                "qol.game.nanotechrealtime", "qol.game.v6ilmenite", "qol.game.minigameqol",
                "qol.game.achievementswithcheats", "qol.game.skillallocation", RandomSeed, "qol.ui.showclock",
            };
            foreach (var name in bools)
                Settings.settings.Add(new SettingBool { name = name, value = false });
            foreach (var skill in new[] { "str", "res", "int" })
                Settings.settings.Add(new SettingInt { name = "qol.game.skillallocation." + skill, value = -1 });
            new Harmony("org.bepinex.plugins.qol_unknown").PatchAll(typeof(QolUnknownPlugin).Assembly);
        }

        internal static bool RandomSeedOn =>
            Settings.settings.OfType<SettingBool>().FirstOrDefault(s => s.name == RandomSeed)?.value == true;
    }

    [HarmonyPatch]
    internal static class SeedPatches
    {
        // A new run (not a loaded save, not the tutorial) gets a random seed when the option is on.
        [HarmonyPatch(typeof(WorldGeneration), nameof(WorldGeneration.Awake))]
        [HarmonyPrefix]
        private static void WorldAwakePrefix(WorldGeneration __instance)
        {
            if (!QolUnknownPlugin.RandomSeedOn || SaveSystem.loadedRun ||
                __instance.biomeOverride == WorldGeneration.OverrideSceneType.tutorial) return;
            int seed = new System.Random().Next();
            SeedManager.SetSeed(seed.ToString(CultureInfo.InvariantCulture));
            QolUnknownPlugin.Log.LogInfo("Random seeded run started with seed " + seed);
        }

        // Each stage of a seeded world draws from a Random state given by the seed, the layer and the stage.
        [HarmonyPatch(typeof(WorldGeneration), nameof(WorldGeneration.GenerateStage))]
        [HarmonyPrefix]
        private static void GenerateStagePrefix(WorldGeneration __instance, int stage)
        {
            if (!SeedManager.IsSeeded) return;
            UnityEngine.Random.InitState(unchecked((SeedManager.CurrentSeed * 1000003 + __instance.biomeDepth) * 1000003 + stage));
        }
    }
}
