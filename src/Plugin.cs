/*
 * Boots the mod under BepInEx. Awake binds every configuration entry into static fields that the
 * rest of the mod reads, applies the Harmony patches, and creates one hidden, persistent object
 * that carries the run tracker, the HUD and the server client. Plugin.Log and Plugin.Tracker are
 * the shared static handles that other classes use, so they are only valid once Awake has run. A
 * scene-unload hook hands control to the tracker when the world scene of an active seeded run goes
 * away. The debug console command is registered here, or later by a patch.
 */
using System;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using DailySeeds.Core;
using DailySeeds.Determinism;
using DailySeeds.Integrity;
using DailySeeds.Net;
using DailySeeds.Run;
using DailySeeds.UI;
using HarmonyLib;
using UnityEngine.SceneManagement;

namespace DailySeeds
{
    /// <summary>
    /// The GUID is reused as the Harmony id in Awake. Soft dependencies make BepInEx load those
    /// plugins first when they are installed, without requiring them.
    /// </summary>
    [BepInPlugin("dailyseeds.cu", "Daily Seeds", "0.2.1")]
    [BepInDependency("CasualtiesMP", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("org.bepinex.plugins.qol_unknown", BepInDependency.DependencyFlags.SoftDependency)]
    public sealed class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Shared logger, set at the start of Awake and null before then.
        /// </summary>
        internal static ManualLogSource Log;
        /// <summary>
        /// The RunTracker component on the persistent runner object; OnSceneUnloaded calls into it.
        /// </summary>
        internal static RunTracker Tracker;

        /// <summary>
        /// Config entries are static so any class can read Plugin.X.Value; each one stays null
        /// until Awake binds it.
        /// </summary>
        internal static ConfigEntry<string> SeedSalt;
        internal static ConfigEntry<string> SeedOverride;
        internal static ConfigEntry<bool> IgnoreAttemptLimit;
        internal static ConfigEntry<bool> AllowIncompatibleMods;
        internal static ConfigEntry<bool> DumpEntities;
        internal static ConfigEntry<bool> ShowHud;
        internal static ConfigEntry<float> LoadoutGraceSeconds;
        internal static ConfigEntry<bool> VerboseLog;
        internal static ConfigEntry<bool> ConsoleOutput;
        internal static ConfigEntry<string> MenuButtonPlacement;
        internal static ConfigEntry<string> InfoButtonPlacement;

        internal static ConfigEntry<bool> ServerEnabled;
        internal static ConfigEntry<string> ServerUrl;

        private void Awake()
        {
            // Assigned first so that every step Awake triggers afterwards can already log.
            Log = Logger;

            ServerEnabled = Config.Bind("Server", "Enabled", true,
                "Use the leaderboard server for seeds and results. Off = every run is offline (local seed, unranked).");
            ServerUrl = Config.Bind("Server", "Url",
                "https://leaderboard.example",
                "Leaderboard server address.");
            SeedSalt = Config.Bind("Seeds", "LocalSalt", "dailyseeds-dev",
                "Salt for offline seeds (server unreachable or disabled). Online runs get their seed from the server.");
            SeedOverride = Config.Bind("Debug", "SeedOverride", "",
                "If not empty, this text is hashed into the run seed instead of the period id. For determinism testing.");
            IgnoreAttemptLimit = Config.Bind("Debug", "IgnoreAttemptLimit", false,
                "Allow more than one daily attempt per difficulty locally. For testing only: the server still allows one ranked attempt.");
            AllowIncompatibleMods = Config.Bind("Debug", "AllowIncompatibleMods", false,
                "Let seeded runs start while a mod known to break seeded worlds is installed, to test compatibility. " +
                "Such runs are never ranked: the server marks those mods as banned.");
            DumpEntities = Config.Bind("Debug", "DumpEntities", false,
                "Write the sorted entity list of every generated layer to BepInEx/DailySeeds for diffing.");
            LoadoutGraceSeconds = Config.Bind("Run", "LoadoutGraceSeconds", 30f,
                "In-game seconds after the first layer is generated before the settled loadout snapshot is taken.");
            VerboseLog = Config.Bind("Debug", "VerboseLog", false,
                "Detailed trace (generation stages, snapshots, storage, server calls) in the log and the in-game console.");
            ConsoleOutput = Config.Bind("Debug", "ConsoleOutput", true,
                "Mirror the mod's messages to the in-game console.");
            ShowHud = Config.Bind("UI", "ShowHud", true, "Show the seeded-run label during gameplay.");
            MenuButtonPlacement = Config.Bind("UI", "MenuButtonRect", "",
                "Seeded-runs button on the main menu panorama: 'layer;x;y;width;height' in parallax-layer units. Empty = default position.");
            InfoButtonPlacement = Config.Bind("UI", "InfoButtonRect", "",
                "Info button on the main menu panorama, same format as MenuButtonRect. Empty = default position.");

            // Patches declared by attributes across the whole assembly go in first;
            // StartMethodSeeder then adds its own patches on the same Harmony instance and id.
            Harmony harmony = new Harmony("dailyseeds.cu");
            harmony.PatchAll(typeof(Plugin).Assembly);
            StartMethodSeeder.PatchAll(harmony);

            // One object holds all three runtime components. HideAndDontSave keeps it out of the
            // hierarchy and out of scene saves, and DontDestroyOnLoad keeps it and its components
            // alive across scene loads.
            var runner = new UnityEngine.GameObject("DailySeedsRunner");
            runner.hideFlags = UnityEngine.HideFlags.HideAndDontSave;
            UnityEngine.Object.DontDestroyOnLoad(runner);
            Tracker = runner.AddComponent<RunTracker>();
            runner.AddComponent<RunHud>();
            runner.AddComponent<ServerClient>();

            SceneManager.sceneUnloaded += OnSceneUnloaded;

            // If the game console has already filled its command list, register now. Otherwise the
            // Harmony postfix on RegisterAllCommands in DebugCommands adds the command when that
            // list is built, and Register itself skips duplicates.
            if (ConsoleScript.Commands.Count > 0)
                DebugCommands.Register();

            ForeignSeedWatcher.Install();
            Log.LogInfo("Daily Seeds 0.2.1 loaded");
        }

        /// <summary>
        /// Ends tracking only when the unloaded scene is the recorded world scene of an active,
        /// in-world run; unloading any other scene leaves the run untouched.
        /// </summary>
        private static void OnSceneUnloaded(Scene scene)
        {
            if (RunContext.Active && RunContext.InWorld && scene.handle == RunContext.WorldSceneHandle)
                Tracker.OnLeavingRun();
        }
    }
}
