/*
 * Detects Casualties Together through its BepInEx GUID and reads its session state through
 * reflection, resolving the members once on first query. When the mod is installed but IsRunning
 * cannot be resolved, a session counts as running. When IsClient is missing, the player counts as
 * a client. LobbyWaiting and CheatRulesOn instead return false when their members are missing or
 * unreadable. Every query checks installation again, but the reflected members are never looked up
 * a second time.
 */
using System;
using System.Reflection;
using BepInEx.Bootstrap;
using DailySeeds.Core;
using HarmonyLib;

namespace DailySeeds.Integrity
{
    /// <summary>
    /// Casualties Together presence and session state. Its state is reflected by type name, so this type
    /// never has a hard reference to a mod that may be absent.
    /// </summary>
    internal static class MultiplayerProbe
    {
        const string TogetherGuid = "CasualtiesMP";

        static bool _resolved;
        static PropertyInfo _isRunning;        // Together.Net.IsRunning
        static PropertyInfo _isClient;         // Together.Net.IsClient
        static PropertyInfo _lobbyWaiting;     // Together.CharacterSelectWait.Waiting
        static FieldInfo _rules;               // Together.Multiplayer.rules
        static FieldInfo _svCheats;            // MultiplayerRules.sv_cheats
        static FieldInfo _clientCheats;        // MultiplayerRules.AllowClientCheatCommands

        public static bool TogetherInstalled { get { return Chainloader.PluginInfos.ContainsKey(TogetherGuid); } }

        public static bool SessionRunning()
        {
            // Resolve runs before the install check so the member fields are ready for the callers
            // that continue past SessionRunning.
            Resolve();
            if (!TogetherInstalled) return false;
            // Installed but unreadable: do not pretend there is no session.
            if (_isRunning == null) return true;
            return Read(_isRunning, true);
        }

        public static bool IsClientInSession()
        {
            if (!SessionRunning()) return false;
            // A missing IsClient member yields true, and so does a read that throws, through
            // Read's fallback.
            return _isClient == null || Read(_isClient, true);
        }

        public static bool LobbyWaiting()
        {
            if (!SessionRunning()) return false;
            // Unlike the session check, a missing or unreadable Waiting property means no lobby
            // wait.
            return _lobbyWaiting != null && Read(_lobbyWaiting, false);
        }

        /// <summary>Host-only by design; may be enabled and disabled mid-session.</summary>
        public static bool CheatRulesOn()
        {
            if (!SessionRunning() || _rules == null) return false;
            try
            {
                // The rules object comes from a static field. A null object or a non-bool value
                // throws inside the try and makes the result false.
                var rules = _rules.GetValue(null);
                return (_svCheats != null && (bool)_svCheats.GetValue(rules))
                    || (_clientCheats != null && (bool)_clientCheats.GetValue(rules));
            }
            catch (Exception) { return false; }
        }

        static void Resolve()
        {
            if (_resolved) return;
            // Set before the lookups, so a partial or failed resolution is kept as is and not
            // retried.
            _resolved = true;
            if (!TogetherInstalled) return;

            var net = AccessTools.TypeByName("Together.Net");
            _isRunning = net?.GetProperty("IsRunning", BindingFlags.Public | BindingFlags.Static | BindingFlags.NonPublic);
            _isClient = net?.GetProperty("IsClient", BindingFlags.Public | BindingFlags.Static | BindingFlags.NonPublic);

            var wait = AccessTools.TypeByName("Together.CharacterSelectWait");
            _lobbyWaiting = wait?.GetProperty("Waiting", BindingFlags.Public | BindingFlags.Static | BindingFlags.NonPublic);

            var mp = AccessTools.TypeByName("Together.Multiplayer");
            _rules = mp?.GetField("rules", BindingFlags.Public | BindingFlags.Static | BindingFlags.NonPublic);
            // The cheat flags are looked up as public fields on the declared type of the rules
            // field.
            _svCheats = _rules?.FieldType.GetField("sv_cheats");
            _clientCheats = _rules?.FieldType.GetField("AllowClientCheatCommands");

            if (_svCheats == null) DebugLog.Verbose("Together rules not resolvable; its cheat rule is not checked.");
            if (_isRunning == null) DebugLog.Verbose("Together.Net.IsRunning not resolvable; treating a present session as active.");
        }

        static bool Read(PropertyInfo p, bool fallback)
        {
            // Any exception, including a null value failing the bool cast, returns the caller's
            // fallback.
            try { return (bool)p.GetValue(null); } catch (Exception) { return fallback; }
        }
    }
}
