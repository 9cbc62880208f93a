// Stand-in for the co-op mod Casualties Together: a loader plug-in with the session state (host or client), the
// character-select lobby that launches the run, the lobby's cheat rules and a copy of each save under mp_save.
using System.IO;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace Together
{
    [BepInPlugin("CasualtiesMP", "Casualties Together", "1.0.0")]
    public sealed class TogetherPlugin : BaseUnityPlugin
    {
        internal static ManualLogSource Log;

        private void Awake()
        {
            Log = Logger;
            new Harmony("CasualtiesMP").PatchAll(typeof(TogetherPlugin).Assembly);
        }
    }

    public static class Net
    {
        public static bool IsRunning { get; internal set; }
        public static bool IsClient { get; internal set; }
    }

    public static class CharacterSelectWait
    {
        public static bool Waiting { get; internal set; }
    }

    public sealed class MultiplayerRules
    {
        public bool sv_cheats;
        public bool AllowClientCheatCommands;
    }

    public static class Multiplayer
    {
        public static MultiplayerRules rules = new MultiplayerRules();
    }

    /// <summary>The session states the player's hand sets (what the mod's own menus do in the game).</summary>
    public static class Session
    {
        internal static bool Launching;

        public static void Host() => Set(true, false, "Hosting a session.");
        public static void Client() => Set(true, true, "Joined a session as a client.");

        public static void Leave()
        {
            Set(false, false, "Left the session.");
            Multiplayer.rules = new MultiplayerRules();
        }

        /// <summary>Opens character select, as the menu's StartRun does in a session.</summary>
        public static bool Lobby()
        {
            if (!Net.IsRunning) { TogetherPlugin.Log.LogWarning("No session: host or join one first."); return false; }
            CharacterSelectWait.Waiting = true;
            TogetherPlugin.Log.LogInfo("Character select: waiting for the host to launch.");
            return true;
        }

        /// <summary>The host launches the run from character select; the lobby ends after the game's StartRun.</summary>
        public static bool Launch()
        {
            if (!Net.IsRunning || Net.IsClient || !CharacterSelectWait.Waiting || PreRunScript.instance == null)
            {
                TogetherPlugin.Log.LogWarning("Only the host can launch, from character select in the main menu.");
                return false;
            }
            Launching = true;
            try { PreRunScript.instance.StartRun(); }
            finally { Launching = false; CharacterSelectWait.Waiting = false; }
            TogetherPlugin.Log.LogInfo("Run launched.");
            return true;
        }

        public static void SetCheats(bool svCheats, bool clientCheatCommands = false)
        {
            Multiplayer.rules.sv_cheats = svCheats;
            Multiplayer.rules.AllowClientCheatCommands = clientCheatCommands;
            TogetherPlugin.Log.LogInfo($"Rules: sv_cheats={svCheats}, client cheat commands={clientCheatCommands}.");
        }

        private static void Set(bool running, bool client, string text)
        {
            Net.IsRunning = running;
            Net.IsClient = client;
            CharacterSelectWait.Waiting = false;
            TogetherPlugin.Log.LogInfo(text);
        }
    }

    [HarmonyPatch]
    internal static class TogetherPatches
    {
        // No single player; in a session StartRun opens character select, and only the lobby's launch starts the run.
        [HarmonyPatch(typeof(PreRunScript), nameof(PreRunScript.StartRun))]
        [HarmonyPrefix]
        private static bool StartRunPrefix()
        {
            if (!Net.IsRunning)
            {
                TogetherPlugin.Log.LogWarning("Casualties Together blocks single player: host or join a session to start a run.");
                return false;
            }
            if (Session.Launching) return true;
            Session.Lobby();
            return false;
        }

        // Multiplayer saves are kept under mp_save as well.
        [HarmonyPatch(typeof(SaveSystem), nameof(SaveSystem.SaveGame))]
        [HarmonyPostfix]
        private static void SaveGamePostfix()
        {
            if (!Net.IsRunning) return;
            string save = Path.Combine(Application.persistentDataPath, "save.sv");
            if (!File.Exists(save)) return;
            string dir = Path.Combine(Application.persistentDataPath, "mp_save", "host");
            Directory.CreateDirectory(dir);
            File.Copy(save, Path.Combine(dir, "save.sv"), true);
        }
    }
}
