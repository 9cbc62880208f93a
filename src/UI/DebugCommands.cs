/*
 * Adds one game-console command, dr, whose subcommands print the state of the seeded-run system
 * and change a few debug settings. Registration comes either from Plugin.Awake or from a Harmony
 * postfix on ConsoleScript.RegisterAllCommands, and Register ignores any call after the command
 * exists. Execute lowercases the subcommand and its argument and dispatches through a switch. Most
 * branches only read RunContext, storage, probes and the schedule and write lines with
 * DebugLog.Reply; reset, cancel, menu, verbose and console change state.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BepInEx.Configuration;
using DailySeeds.Core;
using DailySeeds.Determinism;
using DailySeeds.Integrity;
using DailySeeds.Net;
using DailySeeds.Run;
using HarmonyLib;

namespace DailySeeds.UI
{
    /// <summary>Console commands "dr".</summary>
    [HarmonyPatch]
    internal static class DebugCommands
    {
        /// <summary>
        /// Command name, used both for registration and in the help and usage text.
        /// </summary>
        private const string Name = "dr";

        /// <summary>
        /// Source of the 'dr help' output and of the first-position completion list in Register. A
        /// new subcommand needs an entry here and a case in Execute, or it falls to the
        /// unknown-subcommand reply.
        /// </summary>
        private static readonly (string Name, string Description)[] Subs =
        {
            ("help", "List the subcommands."),
            ("status", "Current period, menu difficulty, armed and active seeded run."),
            ("seed", "Run seed and current layer seed."),
            ("hash", "Tile hash of the current world right now."),
            ("layers", "Fingerprints and stage hashes of the layers of the active run."),
            ("attempts", "List the local daily attempts."),
            ("reset", "reset daily | reset all: forget local daily attempts (today / everything)."),
            ("cancel", "Drop an armed seeded run that has not started yet."),
            ("qol", "QoL Unknown: every qol.* game setting with its value, and its seeded-run state."),
            ("world", "Mod world settings registered through CUCoreLib, with current and default values."),
            ("menu", "menu open | layers | edit [info] | reset: seeded-run screen and the panorama button placement."),
            ("verbose", "verbose on|off: detailed trace in the console and log."),
            ("console", "console on|off: mirror the mod's messages to this console.")
        };

        /// <summary>
        /// Runs after the game registers its own commands, so dr is added even when that happens
        /// after Plugin.Awake.
        /// </summary>
        [HarmonyPatch(typeof(ConsoleScript), "RegisterAllCommands")]
        [HarmonyPostfix]
        private static void RegisterPostfix()
        {
            Register();
        }

        public static void Register()
        {
            // Prevents a second dr entry when both Awake and the postfix call this method.
            if (ConsoleScript.SearchExact(Name) != null)
                return;
            // Completion words keyed by argument position. Key 0 lists every subcommand name from
            // Subs. Key 1 lists every value word that any subcommand accepts, shared by all of
            // them.
            var subDescriptions = new Dictionary<int, List<string>>
            {
                [0] = Subs.Select(s => s.Name).ToList(),
                [1] = new List<string> { "daily", "all", "on", "off", "open", "layers", "edit", "reset" }
            };
            ConsoleScript.Commands.Add(new Command(Name, "Daily Seeds debug commands. 'dr help' lists them.",
                Execute, subDescriptions,
                ("subcommand", "help, status, seed, hash, layers, attempts, reset, cancel, menu, verbose, console"),
                ("value", "Argument of the subcommand.")));
        }

        /// <summary>
        /// args[0] is the command word, so the subcommand is args[1] and its value is args[2]. Both
        /// are lowercased, and a missing subcommand falls back to help. For example, 'dr Verbose
        /// ON' gives sub 'verbose' and arg 'on'.
        /// </summary>
        private static void Execute(string[] args)
        {
            string sub = args.Length > 1 ? args[1].ToLowerInvariant() : "help";
            string arg = args.Length > 2 ? args[2].ToLowerInvariant() : null;

            switch (sub)
            {
                case "help":
                    foreach ((string name, string description) in Subs)
                        DebugLog.Reply($"{Name} {name} - {description}");
                    break;
                case "status":
                    Status();
                    break;
                case "seed":
                    if (!RunContext.Active) DebugLog.Reply("No active seeded run.");
                    else DebugLog.Reply($"run seed {RunContext.Current.RunSeed}, layer seed {RunContext.LayerSeed.ToHex()}");
                    break;
                case "hash":
                    // Hashes the loaded world at the moment of the call, independent of any
                    // recorded layer.
                    DebugLog.Reply(WorldGeneration.world != null
                        ? $"blocks={WorldFingerprint.HashBlocks(WorldGeneration.world)} fluid={WorldFingerprint.HashFluid()}"
                        : "No world loaded.");
                    break;
                case "layers":
                    Layers();
                    break;
                case "attempts":
                    {
                        List<string> attempts = RunStorage.ListAttempts();
                        DebugLog.Reply(attempts.Count == 0 ? "No daily attempts recorded." : $"Attempts: {string.Join(", ", attempts)}");
                        break;
                    }
                case "reset":
                    Reset(arg);
                    break;
                case "menu":
                    // menu takes an optional third word, and only 'info' sets the flag passed on
                    // to the edit placement toggle.
                    Menu(arg, args.Length > 3 && args[3].ToLowerInvariant() == "info");
                    break;
                case "world":
                    // Stops when the world-settings probe reports it is unavailable, before
                    // Describe is called.
                    if (!WorldSettingsProbe.Available)
                    {
                        DebugLog.Reply("No CUCoreLib world settings (CUCoreLib 1.2+ not installed).");
                        break;
                    }
                    List<WorldSettingsProbe.Entry> entries = WorldSettingsProbe.Describe();
                    DebugLog.Reply($"World settings: {entries.Count}");
                    foreach (WorldSettingsProbe.Entry e in entries)
                        DebugLog.Reply($"  {e.Id} = {e.Value} (default {e.Default}) {e.Name}");
                    break;
                case "qol":
                    Qol();
                    break;
                case "cancel":
                    // Only an armed run, with Pending set, can be cancelled; otherwise nothing
                    // changes.
                    if (RunContext.Pending == null) DebugLog.Reply("Nothing armed.");
                    else RunStarter.Cancel();
                    break;
                case "verbose":
                    Toggle(Plugin.VerboseLog, arg, "Verbose log");
                    break;
                case "console":
                    Toggle(Plugin.ConsoleOutput, arg, "Console output");
                    break;
                default:
                    DebugLog.Reply($"Unknown subcommand '{sub}'. Try 'dr help'.");
                    break;
            }
        }

        /// <summary>QoL Unknown settings and the QoL-side seed state.</summary>
        private static void Qol()
        {
            // The seed state is read first; when TryRead returns false, a fallback line is printed
            // instead of values.
            DebugLog.Reply(QolSeedProbe.TryRead(out bool seeded, out long seed)
                ? $"QoL seed state: seeded={seeded}, seed={seed}"
                : "QoL seed state: not readable (QoL not loaded?)");
            int count = 0;
            // A null settings list is treated as empty. Null entries, unnamed entries and names
            // not starting with 'qol.' are skipped; the match is ordinal, so it is case-sensitive.
            // count tallies only the printed lines.
            foreach (Setting s in Settings.settings ?? new List<Setting>())
            {
                if (s == null || s.name == null || !s.name.StartsWith("qol.", StringComparison.Ordinal)) continue;
                // Known setting kinds print their value, and floats use the invariant culture so
                // the decimal separator is always a dot. Any other kind prints its type name in
                // parentheses.
                string value = s switch
                {
                    SettingBool b => b.value.ToString(),
                    SettingInt i => i.value.ToString(),
                    SettingDropdown d => d.value.ToString(),
                    SettingFloat f => f.value.ToString(CultureInfo.InvariantCulture),
                    _ => "(" + s.GetType().Name + ")"
                };
                DebugLog.Reply($"  {s.name} = {value}");
                count++;
            }
            DebugLog.Reply($"QoL settings: {count}");
        }

        private static void Status()
        {
            // A single UtcNow read feeds both period ids and the printed time, so they cannot fall
            // on different sides of a period boundary.
            DateTime now = DateTime.UtcNow;
            DebugLog.Reply($"Daily {SeedSchedule.ForInstant(RunMode.Daily, now).Id}, Weekly {SeedSchedule.ForInstant(RunMode.Weekly, now).Id} (UTC {now:yyyy-MM-dd HH:mm})");
            // The run and armed-run parts appear only when present, each showing 'offline' or the
            // server run id.
            DebugLog.Reply($"Server: {(ServerClient.Enabled ? Plugin.ServerUrl.Value : "disabled")}, unsent messages {ServerClient.Pending}, " +
                $"Steam {(SteamTicket.Available ? "ok" : "not running")}" +
                (RunContext.Current != null ? $", run {(RunContext.Current.Offline ? "offline" : RunContext.Current.ServerRunId)}" : "") +
                (RunContext.Pending != null ? $", armed {(RunContext.Pending.Offline ? "offline" : RunContext.Pending.ServerRunId)}" : ""));
            // Menu difficulty is read only while the pre-run screen instance exists. A null result
            // is printed as custom, together with the reason it returned.
            if (PreRunScript.instance != null)
            {
                string difficulty = RunStarter.MenuDifficulty(out string reason);
                DebugLog.Reply("Menu difficulty: " + (difficulty != null ? $"{Difficulty.DisplayName(difficulty)} ({difficulty})" : $"custom - {reason}"));
            }
            DebugLog.Reply($"Multiplayer: installed={MultiplayerProbe.TogetherInstalled}, session={MultiplayerProbe.SessionRunning()}, client={MultiplayerProbe.IsClientInSession()}");
            List<string> incompatible = IncompatibleMods.DetectLoaded();
            DebugLog.Reply("Incompatible mods: " + (incompatible.Count > 0 ? string.Join("; ", incompatible) : "none"));
            List<string> prepared = PreparedModDetector.DetectLoaded();
            DebugLog.Reply("Prepared mods: " + (prepared.Count > 0 ? string.Join(", ", prepared) : "none"));
            if (RunContext.Pending != null)
                DebugLog.Reply($"Armed: {RunContext.Pending.Mode} {RunContext.Pending.PeriodId}/{RunContext.Pending.Difficulty}, seed {RunContext.Pending.RunSeed}");
            if (RunContext.PendingResume != null)
                DebugLog.Reply($"Resume pending: {RunContext.PendingResume.PeriodId}/{RunContext.PendingResume.Difficulty}");
            // The armed and resume-pending lines print before this return, so they appear even
            // when no run is active.
            if (!RunContext.Active)
            {
                DebugLog.Reply("Active: none");
                return;
            }
            RunRecord r = RunContext.Current;
            DebugLog.Reply($"Active: {r.Mode} {r.PeriodId}/{r.Difficulty}, seed {r.RunSeed}, layers {r.Layers.Count}, max depth {r.MaxDepthMeters:0} m, outcome {r.Outcome}");
            DebugLog.Reply($"Flags: MP={r.Integrity.MultiplayerDetected} cheats={r.Integrity.CheatsUsed} settingsModified={r.Integrity.RunSettingsModified} subcategory={r.Subcategory ?? "-"}");
            DebugLog.Reply($"Saves: suspends={r.Suspends} loads={r.SaveLoads} modsChanged={r.Integrity.ModsChangedOnResume} afterPeriodEnd={r.Integrity.ResumedAfterPeriodEnd} restoredCopy={r.Integrity.SaveRestoreSuspected}");
            // Each resume prints its time and suspend count, then its notes, or 'ok' when it has
            // none.
            foreach (ResumeEntry resume in r.Resumes)
                DebugLog.Reply($"    resume {resume.Utc:yyyy-MM-dd HH:mm} #{resume.Suspends}: " + (resume.Notes.Count == 0 ? "ok" : string.Join("; ", resume.Notes)));
        }

        private static void Layers()
        {
            // For each recorded layer, prints its fingerprints and then its stage lines, indented.
            if (!RunContext.Active || RunContext.Current.Layers.Count == 0)
            {
                DebugLog.Reply("No layers recorded.");
                return;
            }
            foreach (LayerEntry l in RunContext.Current.Layers)
            {
                DebugLog.Reply($"L{l.BiomeDepth} seed={l.LayerSeed} blocks={l.BlocksHash} entities={l.EntitiesHash} names={l.EntityNamesHash} ({l.EntityCount})");
                foreach (string stage in l.Stages)
                    DebugLog.Reply($"    {stage}");
            }
        }

        /// <summary>
        /// daily limits the reset to today's daily period by passing that period's id plus a slash
        /// as the scope, and all passes null. Any other word, or none, prints usage and removes
        /// nothing.
        /// </summary>
        private static void Reset(string scope)
        {
            switch (scope)
            {
                case "daily":
                    int removed = RunStorage.ResetAttempts($"{SeedSchedule.Current(RunMode.Daily).Id}/");
                    DebugLog.Info($"Reset today's daily attempts ({removed} removed).");
                    break;
                case "all":
                    // removed was declared in the daily section; C# switch sections share one
                    // scope, so it is reused here without a new declaration.
                    removed = RunStorage.ResetAttempts(null);
                    DebugLog.Info($"Reset all daily attempts ({removed} removed).");
                    break;
                default:
                    DebugLog.Reply("Usage: dr reset daily | dr reset all");
                    break;
            }
        }

        /// <summary>
        /// Values arrive lowercased, so ON and Off work too. Null only reports the current state;
        /// on or off sets the entry and reports it; anything else prints usage and leaves the entry
        /// unchanged.
        /// </summary>
        private static void Toggle(ConfigEntry<bool> entry, string value, string label)
        {
            if (value == "on") entry.Value = true;
            else if (value == "off") entry.Value = false;
            else if (value != null)
            {
                DebugLog.Reply("Use on or off.");
                return;
            }
            DebugLog.Reply($"{label}: {(entry.Value ? "ON" : "OFF")}");
        }

        private static void Menu(string value, bool info)
        {
            // Only open needs the menu screen; layers, edit and reset run without that check, and
            // a missing value prints usage.
            if (value == "open" && SeedMenuScreen.Instance == null)
            {
                DebugLog.Reply("Open the main menu first.");
                return;
            }
            switch (value)
            {
                case "open": SeedMenuScreen.Open(); break;
                case "layers": SeedMenuButton.DumpLayers(); break;
                case "edit": SeedMenuButton.ToggleEdit(info); break;
                case "reset": SeedMenuButton.ResetPlacement(); break;
                default: DebugLog.Reply("dr menu open | layers | edit [info] | reset"); break;
            }
        }
    }
}
