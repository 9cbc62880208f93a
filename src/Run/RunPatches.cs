using System;
using System.Linq;
using DailySeeds.Core;
using DailySeeds.Integrity;
using DailySeeds.Net;
using HarmonyLib;
using UnityEngine;

namespace DailySeeds.Run
{
    [HarmonyPatch]
    internal static class RunPatches
    {
        // Foreign-seed message handed from WorldAwakePostfix to Activate.
        private static string _foreignSeedMessage;

        // Depth of nested SaveSystem.SaveGame() calls; the suspend fires on the outermost call
        // only, and only if a save-and-exit was actually requested.
        private static int _saveDepth;

        // Menu-side guards: a vanilla run start, a save load or the tutorial disarms the armed
        // seeded run, and the drop reasons get logged.
        [HarmonyPatch(typeof(PreRunScript), nameof(PreRunScript.StartRun))]
        [HarmonyPrefix]
        [HarmonyPriority(Priority.First)]
        private static void StartRunPrefix()
        {
            if (RunStarter.InvokingStartRun) return; // our own re-entrancy (see RunStarter.Arm)
            // This is the lobby case. The armed record must survive until the world actually
            // loads.
            if (RunContext.Pending != null && MultiplayerProbe.LobbyWaiting())
            {
                // Multiplayer lobby: StartRun launches the world, and the run stays armed.
                DebugLog.Verbose("StartRun from the multiplayer lobby: the armed seeded run is kept.");
                return;
            }
            if (RunContext.Pending != null) DebugLog.Info("Vanilla run started: armed seeded run dropped.");
            RunContext.DropPending("vanilla run started");
            // This also clears a sidecar peeked by an earlier LoadRun, so it cannot attach to the
            // vanilla run.
            RunContext.PendingResume = null;
        }

        [HarmonyPatch(typeof(PreRunScript), nameof(PreRunScript.LoadRun))]
        [HarmonyPrefix]
        [HarmonyPriority(Priority.First)]
        private static void LoadRunPrefix(PreRunScript __instance)
        {
            RunContext.DropPending("a save is loaded");
            // A repeated LoadRun while a load is already under way keeps the sidecar peeked by the
            // first call.
            if (__instance.startedLoading) return;
            RunContext.PendingResume = RunStorage.PeekSidecarForCurrentSave();
            if (RunContext.PendingResume != null)
                DebugLog.Info($"Save belongs to seeded run {RunContext.PendingResume.PeriodId}/" +
                              $"{RunContext.PendingResume.Difficulty}; it resumes on load.");
        }

        [HarmonyPatch(typeof(PreRunScript), nameof(PreRunScript.StartTutorial))]
        [HarmonyPrefix]
        private static void StartTutorialPrefix()
        {
            RunContext.DropPending("tutorial started");
            RunContext.PendingResume = null;
        }

        // --- run lifecycle -------------------------------------------------
        // One hook for start AND resume: WorldGeneration.Awake covers both the new-run and the
        // loaded-save branch. The postfix always clears RunContext first.
        [HarmonyPatch(typeof(WorldGeneration), nameof(WorldGeneration.Awake))]
        [HarmonyPostfix]
        [HarmonyPriority(Priority.First)]
        private static void WorldAwakePostfix(WorldGeneration __instance)
        {
            // Both pending records are captured before clearing, so every return below leaves
            // RunContext empty unless a run is activated.
            var pendingStart = RunContext.Pending;
            var pendingResume = RunContext.PendingResume;
            RunContext.Pending = null;
            RunContext.PendingResume = null;
            RunContext.Clear();

            // The foreign-seed flag is consumed on every world start, including vanilla and
            // tutorial ones, so a stale detection cannot mark a later seeded run.
            bool foreign = ForeignSeedWatcher.Pending;
            string foreignMessage = ForeignSeedWatcher.LastMessage;
            ForeignSeedWatcher.Consume();

            if (__instance.biomeOverride == WorldGeneration.OverrideSceneType.tutorial)
            {
                // An armed run must not bind to the tutorial world.
                if (pendingStart != null || pendingResume != null)
                    DebugLog.Info("Tutorial scene: seeded run not activated.");
                // This is put back only so that DropPending acts on the armed run. PendingResume
                // stays cleared.
                RunContext.Pending = pendingStart;
                RunContext.DropPending("tutorial scene");
                return;
            }

            if (SaveSystem.loadedRun)
            {
                if (pendingResume == null) return;       // vanilla save, not one of ours
                RunStorage.ConsumeSidecar();
                // The load counter lives in the record, so the next suspend persists it with the
                // sidecar.
                pendingResume.SaveLoads++;
                ResumeIntegrity.OnResume(pendingResume);
                // A resumed run keeps its server run. The seed was replaced after the attempt was
                // already underway, so it is only marked unranked.
                if (foreign) MarkForeignSeed(pendingResume, foreignMessage, cancelOnServer: false);
                RunContext.Activate(pendingResume);
                RunContext.InWorld = true;
                RunContext.WorldSceneHandle = __instance.gameObject.scene.handle;
                DebugLog.Info($"Resumed seeded run {pendingResume.PeriodId}/" +
                              $"{pendingResume.Difficulty} (load #{pendingResume.SaveLoads}).");
                return;
            }

            if (pendingStart == null) return;            // vanilla run
            // This is passed through a static field because Activate takes only the record.
            // "unknown" stands in when the watcher gave no message.
            _foreignSeedMessage = foreign ? (foreignMessage ?? "unknown") : null;
            Activate(pendingStart);
            RunContext.WorldSceneHandle = __instance.gameObject.scene.handle;
        }

        /// <summary>
        /// Another mod replaced the seed of the run: the run is marked unranked, and a server run is
        /// cancelled (when asked to) so it continues offline and the attempt is given back.
        /// </summary>
        internal static void MarkForeignSeed(RunRecord record, string message, bool cancelOnServer)
        {
            // Sets the flag and a note on the record's Integrity. Callers must have assigned
            // Integrity first.
            record.Integrity.SeedOverriddenByMod = true;
            record.Integrity.Notes.Add($"seed replaced by another mod: {message}");
            string text = "QoL Unknown replaced the seed of this run with its own random seed, so this " +
                          "is not the seeded world. ";
            if (cancelOnServer && record.ServerRunId != null)
            {
                ServerClient.Enqueue("cancel", record, $"/v1/runs/{record.ServerRunId}/cancel",
                                     new { token = record.ServerToken });
                // Id and token are cleared after enqueueing the cancel, so no later report can
                // target the cancelled server run.
                record.ServerRunId = null;
                record.ServerToken = null;
                record.Offline = true;
                text += "The run continues offline and unranked; your attempt was given back.";
            }
            else
                text += "This run will not be ranked.";
            DebugLog.Warn(text);
            RunContext.PendingAlert = text;
        }

        private static void Activate(RunRecord record)
        {
            // The start time is taken at world start, not at arming. ResumeIntegrity derives the
            // period deadline from it.
            record.StartedUtc = DateTime.UtcNow;
            record.Character = PreRunScript.characterSelected;
            // This replaces any earlier report and becomes the baseline OnResume compares against.
            // Every flag below must be set after this line, or the Scan would discard it.
            record.Integrity = IntegrityScanner.Scan();
            // The record keeps whether the run started with achievements disabled (cheats).
            record.Integrity.CheatsActiveAtStart = SteamManager.disableAchievements;
            // This must come after the Scan above. Marking earlier would lose SeedOverriddenByMod
            // with the replaced report.
            if (_foreignSeedMessage != null)
                MarkForeignSeed(record, _foreignSeedMessage, cancelOnServer: true);
            _foreignSeedMessage = null;
            record.Integrity.HostedMultiplayer = MultiplayerProbe.SessionRunning();
            record.Integrity.MultiplayerDetected = record.Integrity.HostedMultiplayer;
            // Prepared mods put the run into its own subcategory instead of blocking it.
            record.PreparedMods = PreparedModDetector.DetectLoaded();
            record.Subcategory = record.PreparedMods.Count > 0 ? PreparedModDetector.Subcategory : null;
            // QoL Unknown gameplay options move the run to the Modded leaderboards.
            if (QolOptions.Merge(record.Integrity))
                DebugLog.Warn("QoL Unknown gameplay options on (" +
                              string.Join(", ", record.Integrity.ModdedOptions.Concat(record.Integrity.UnrankedOptions)) +
                              "): this run goes to the Modded leaderboards" +
                              (record.Integrity.UnrankedOptions.Count > 0 ? " and is not ranked." : "."));
            // The difficulty preset the world booted with, compared with what was armed.
            string worldDifficulty = Difficulty.Detect(
                WorldGeneration.runSettings,
                out string worldMismatch);
            // CanStart refuses a null preset, so the armed difficulty is never null. A custom
            // (null) world preset therefore always counts as a change.
            if (worldDifficulty != record.Difficulty)
            {
                record.Integrity.RunSettingsModified = true;
                record.Integrity.Notes.Add("settings at world start: " + (worldDifficulty ?? "custom") +
                                           " (" + worldMismatch + "), armed as " + record.Difficulty);
                DebugLog.Warn("Run settings changed after arming (" +
                              (worldDifficulty ?? "custom") + ": " + worldMismatch +
                              "). This run will not be ranked.");
            }
            // Mod-owned world options: the snapshot taken at arm time vs what is live now.
            if (WorldSettingsProbe.Available)
            {
                // The live snapshot is stored on the record. A snapshot that is empty and
                // unchanged logs nothing.
                record.WorldSettings = WorldSettingsProbe.Snapshot();
                var changed = WorldSettingsProbe.Diff(record.WorldSettingsAtArm, record.WorldSettings);
                if (changed.Count > 0)
                {
                    record.Integrity.RunSettingsModified = true;
                    record.Integrity.Notes.Add("world settings changed after arming: " +
                                               string.Join("; ", changed));
                    DebugLog.Warn("Mod world settings changed after arming (" +
                                  string.Join("; ", changed) + "). This run will not be ranked.");
                }
                else if (record.WorldSettings.Count > 0)
                    DebugLog.Verbose($"  world settings: {record.WorldSettings.Count}, unchanged since arming");
            }
            RunContext.Activate(record);
            RunContext.InWorld = true;
            // A daily start consumes the daily attempt, unless another mod replaced the seed.
            if (record.Mode == RunMode.Daily && !record.Integrity.SeedOverriddenByMod)
                RunStorage.MarkAttempted(record.PeriodId, record.Difficulty);
            DebugLog.Info($"Seeded run started: {record.Mode} {record.PeriodId}, " +
                          $"{Difficulty.DisplayName(record.Difficulty)}, seed {record.RunSeed}, " +
                          $"character {record.Character}");
            DebugLog.Verbose($"  plugins: {record.Integrity.Plugins.Count} other, harmony owners: {record.Integrity.HarmonyOwners.Count}, " +
                             "prepared: " + (record.PreparedMods.Count > 0 ? string.Join(", ", record.PreparedMods) : "none") + ", " +
                             $"multiplayer: {record.Integrity.HostedMultiplayer}, " +
                             $"cheats at start: {record.Integrity.CheatsActiveAtStart}");
            if (record.Mode == RunMode.Daily)
                DebugLog.Verbose($"  daily attempt {record.PeriodId}/{record.Difficulty} consumed");
        }

        // --- save-and-exit tracking -----------------------------------------
        // SaveSystem.SaveGame suspends the run only when a save-and-exit was actually requested;
        // autosaves and other mods' saves are not exits.
        [HarmonyPatch(typeof(WorldGeneration), nameof(WorldGeneration.SaveAndExit))]
        [HarmonyPrefix]
        private static void SaveAndExitPrefix()
        {
            // An exit requested outside a seeded run is ignored. The flag is read only by the
            // outermost SaveGame finalizer.
            if (RunContext.Active) RunContext.ExitSaveRequested = true;
        }

        [HarmonyPatch(typeof(SaveSystem), nameof(SaveSystem.SaveGame))]
        [HarmonyPrefix]
        [HarmonyPriority(Priority.First)]
        private static void SaveGamePrefix() => _saveDepth++;

        [HarmonyPatch(typeof(SaveSystem), nameof(SaveSystem.SaveGame))]
        [HarmonyFinalizer]
        private static void SaveGameFinalizer(Exception __exception)
        {
            // The finalizer runs even when SaveGame throws. Math.Max keeps the depth from going
            // negative if a finalizer runs without its prefix having counted.
            _saveDepth = Math.Max(0, _saveDepth - 1);
            // A failed save does not suspend and leaves ExitSaveRequested set, so the next
            // successful outermost save still suspends.
            if (_saveDepth > 0 || __exception != null || !RunContext.Active) return;

            if (!RunContext.ExitSaveRequested)
            {
                // Autosave or another mod's own SaveGame call: the run continues.
                DebugLog.Verbose("SaveGame outside save-and-exit (autosave or another mod's save): the seeded run continues.");
                return;
            }
            // This is cleared before suspending, so later autosaves in the same world are not
            // taken as exits.
            RunContext.ExitSaveRequested = false;

            // OnSuspend raises the suspend count before the sidecar is written, so the sidecar and
            // journal agree.
            RunContext.Suspending = true;
            ResumeIntegrity.OnSuspend(RunContext.Current);
            RunStorage.WriteSidecar(RunContext.Current);
        }

        [HarmonyPatch(typeof(PlayerCamera), nameof(PlayerCamera.EndSequence))]
        [HarmonyPrefix]
        private static void EndSequencePrefix(int type) { if (RunContext.Active) Plugin.Tracker.OnEndSequence(type); }
    }

    /// <summary>
    /// Arming a seeded run from the menu: validation, seed derivation (offline or server-validated),
    /// and handing off to the game's own StartRun once everything is in place.
    /// </summary>
    internal static class RunStarter
    {
        public static string LastError { get; private set; }
        public static bool Connecting { get; private set; }
        public static bool OfflineOffered { get; private set; }
        /// <summary>True while RunStarter itself calls StartRun (its own Prefix must not treat that
        /// as a vanilla run start; without it ArmAndStart would disarm itself).</summary>
        public static bool InvokingStartRun { get; private set; }

        /// <summary>The difficulty preset currently selected in the main menu (null for a foreign
        /// preset → not rankable) and any mismatch flags; reads the live PreRunScript.runSettings.</summary>
        public static string MenuDifficulty(out string mismatch)
        {
            mismatch = null;
            var pre = PreRunScript.instance;
            return pre == null ? null : Difficulty.Detect(pre.runSettings, out mismatch);
        }

        public static bool CanStart(RunMode mode, out string reason)
        {
            // The mismatch detail is not needed for the yes/no answer.
            string difficulty = MenuDifficulty(out _);
            return CanStart(mode, difficulty, out reason);
        }

        /// <summary>Arm/start pre-checks for an explicit difficulty.</summary>
        public static bool CanStart(RunMode mode, string difficulty, out string reason)
        {
            reason = null;
            // Checks run in order and the first failing reason is returned. The menu-not-ready
            // check must stay first, because MenuDifficulty returns null without a menu.
            if (PreRunScript.instance == null) { reason = "Main menu not ready"; return false; }
            if (!QolSeedProbe.Present) { reason = "QoL Unknown is required for seeded runs. Install it."; return false; }
            // This refuses a second start while a server request is still in flight.
            if (Connecting) { reason = "Connecting to the server..."; return false; }
            if (SteamManager.disableAchievements)
            { reason = "Cheats were used this session. Restart the game."; return false; }
            if (MultiplayerProbe.IsClientInSession()) { reason = "Only the host can start a seeded run."; return false; }
            if (MultiplayerProbe.CheatRulesOn())
            { reason = "Multiplayer cheats are on (lobby rule sv_cheats). Turn them off to start a seeded run."; return false; }
            if (MultiplayerProbe.TogetherInstalled && !MultiplayerProbe.SessionRunning())
            { reason = "Casualties Together is installed: open a multiplayer lobby first."; return false; }
            // GetInt returns 0 for a missing key, so a profile without the key counts as not
            // having finished the course.
            if (PlayerPrefs.GetInt("didbasiccourse") == 0)
            { reason = "Finish the basic course (tutorial) first."; return false; }
            var banned = IncompatibleMods.DetectLoaded();
            if (banned.Count > 0 && !Plugin.AllowIncompatibleMods.Value)
            { reason = "Not compatible - " + banned[0]; return false; }
            if (difficulty == null) { reason = "Custom run settings are not ranked. Pick a preset."; return false; }
            // IgnoreAttemptLimit skips only this local check. A server run can still be refused
            // with attempt_used.
            if (mode == RunMode.Daily && !Plugin.IgnoreAttemptLimit.Value &&
                RunStorage.HasAttempted(SeedSchedule.Current(RunMode.Daily).Id, difficulty))
            { reason = "Today's " + Difficulty.DisplayName(difficulty) + " attempt is used."; return false; }
            return true;
        }

        public static void ClearError() { LastError = null; OfflineOffered = false; }

        /// <summary>Validates, derives the seed and hands off to the game's own StartRun — which
        /// reads the already-applied runSettings and spawns the seeded world.</summary>
        public static void Start(RunMode mode, bool offline = false)
        {
            LastError = null;
            if (!CanStart(mode, out string reason)) { Fail(reason, offerOffline: false); return; }
            string difficulty = MenuDifficulty(out _);

            // A seed override always forces the offline path, so an overridden seed is never sent
            // for a ranked server run.
            bool useServer = !offline && ServerClient.Enabled && string.IsNullOrEmpty(Plugin.SeedOverride.Value);
            if (!useServer)
            {
                OfflineOffered = false;
                var period = SeedSchedule.Current(mode);
                // The override is combined with the difficulty, so one override string gives a
                // different seed for each preset.
                ulong seed = string.IsNullOrEmpty(Plugin.SeedOverride.Value)
                    ? SeedSchedule.DeriveRunSeed(period, difficulty, Plugin.SeedSalt.Value)
                    : SeedMath.SplitMix64(SeedMath.Fnv1a64(Plugin.SeedOverride.Value + "|" + difficulty));
                Arm(new RunRecord
                {
                    Mode = mode, PeriodId = period.Id, Difficulty = difficulty,
                    RunSeed = SeedMath.ToHex(seed), Offline = true
                });
                return;
            }

            ServerClient.Instance.StartCoroutine(StartOnline(mode, difficulty));
        }

        private static System.Collections.IEnumerator StartOnline(RunMode mode, string difficulty)
        {
            Connecting = true;
            OfflineOffered = false;
            DebugLog.Verbose("Requesting a seeded run from the server...");
            string ticket = null, ticketError = null;
            yield return SteamTicket.Request((t, e) => { ticket = t; ticketError = e; });
            // The ticket is null whenever sign-in failed. An offline run is offered instead.
            if (ticket == null)
            {
                Connecting = false;
                Fail("Steam sign-in failed: " + ticketError, offerOffline: true);
                yield break;
            }
            var body = new
            {
                ticket,
                mode = mode.ToString(),
                difficulty,
                modVersion = "0.2.1",
                determinism = 3,
                gameVersion = Application.version,
                gameHash = IntegrityScanner.Scan().GameAssemblySha256,
                plugins = IntegrityScanner.Scan().Plugins,
                multiplayer = MultiplayerProbe.SessionRunning(),
                moddedOptions = ModdedOptionsNow(),
                character = PreRunScript.characterSelected
            };
            ApiResponse res = null;
            yield return ServerClient.Send("POST", "/v1/runs/start", body, r => res = r);
            SteamTicket.Release();
            Connecting = false;
            if (!res.Ok)
            {
                if (res.Error == "attempt_used")
                {
                    // The server's answer is stored locally, so CanStart refuses this preset next
                    // time without contacting the server.
                    RunStorage.MarkAttempted(SeedSchedule.Current(mode).Id, difficulty);
                    Fail("Today's " + Difficulty.DisplayName(difficulty) + " attempt is already used (server).", offerOffline: false);
                }
                else if (res.Error == "outdated_game" || res.Error == "outdated_mod")
                    Fail(res.Message, offerOffline: true); // outdated game or mod: an offline run is offered
                else if (res.Unreachable)
                    Fail("Leaderboard server unreachable (" + res.Error + ").", offerOffline: true);
                else
                    Fail("Server refused the run: " + res.Message, offerOffline: res.Status == 401);
                yield break;
            }
            // The menu may have changed while the request was pending. The server run is cancelled
            // so the attempt is returned.
            if (PreRunScript.instance == null || PreRunScript.instance.startedLoading)
            {
                // The menu changed under us: return the attempt.
                ServerClient.Enqueue("cancel", null, "/v1/runs/" + (string)res.Body["runId"] + "/cancel",
                                     new { token = (string)res.Body["token"] });
                yield break;
            }
            Arm(new RunRecord
            {
                Mode = mode,
                PeriodId = (string)res.Body["periodId"],
                Difficulty = difficulty,
                RunSeed = (string)res.Body["seed"],
                ServerRunId = (string)res.Body["runId"],
                ServerToken = (string)res.Body["token"]
            });
        }

        // QoL Unknown gameplay options enabled this session, modded and unranked together.
        private static System.Collections.Generic.List<string> ModdedOptionsNow()
        {
            QolOptions.Enabled(out var modded, out var unranked);
            // Unranked options are appended to the modded list, so the server receives both in one
            // list.
            modded.AddRange(unranked);
            return modded;
        }

        private static void Fail(string message, bool offerOffline)
        {
            LastError = message;
            OfflineOffered = offerOffline;
            DebugLog.Warn("Seeded run not started: " + message);
        }

        private static void Arm(RunRecord record)
        {
            var pre = PreRunScript.instance;
            // Mod-owned world-settings baseline, captured at arm time.
            if (WorldSettingsProbe.Available) record.WorldSettingsAtArm = WorldSettingsProbe.Snapshot();
            // Arming discards any peeked save, so a new run is never resumed from a sidecar.
            RunContext.PendingResume = null;
            RunContext.Pending = record;
            DebugLog.Info($"Armed {record.Mode} {record.PeriodId} on {Difficulty.DisplayName(record.Difficulty)} ({record.Difficulty})," +
                          $" seed {record.RunSeed}" + (record.Offline ? " [offline, unranked]" : $" [server run {record.ServerRunId}]") +
                          (string.IsNullOrEmpty(Plugin.SeedOverride.Value) ? "" : " [seed override]"));

            int worldSeed = RunContext.WorldSeedOf(record);
            // The seed must be accepted before StartRun, because the world generated by StartRun
            // uses it.
            if (!QolSeedProbe.TrySetSeed(worldSeed))
            {
                // No seed, no seeded run.
                RunContext.DropPending("QoL Unknown did not accept the seed");
                Fail("QoL Unknown did not accept the world seed. Update QoL Unknown or report this.", false);
                return;
            }
            DebugLog.Info($"QoL Unknown seed set to {worldSeed}.");

            // Hand off to the game's own StartRun; the StartRun prefix skips this re-entrant call.
            InvokingStartRun = true;
            // The finally block resets the flag even if StartRun throws, so later vanilla starts
            // are still caught by the prefix.
            try { pre.StartRun(); }
            finally { InvokingStartRun = false; }
            // startedLoading set means the game accepted the start. WorldAwakePostfix then
            // activates the armed record.
            if (pre.startedLoading)
            {
                DebugLog.Verbose("StartRun accepted; waiting for the world scene.");
            }
            else if (MultiplayerProbe.SessionRunning())
            {
                // Multiplayer lobby: the armed run comes to life when the host launches the world.
                DebugLog.Info("Multiplayer lobby: the seeded run starts when the host launches the world.");
            }
            else
            {
                // The game did not start the run: dropping Pending keeps a later vanilla run clean.
                RunContext.DropPending("the game did not start the run");
                LastError = MultiplayerProbe.TogetherInstalled
                    ? "The run did not start (Casualties Together blocks single player)."
                    : "The run did not start. Finish the basic course first.";
                DebugLog.Warn(LastError);
            }
        }

        /// <summary>Disarm what we armed (menu left before the world existed).</summary>
        public static void Cancel()
        {
            // With nothing armed, this neither logs nor drops anything.
            if (RunContext.Pending == null) return;
            DebugLog.Info("Armed seeded run cancelled.");
            RunContext.DropPending("cancelled");
        }
    }
}
