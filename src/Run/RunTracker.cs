using System;
using DailySeeds.Core;
using DailySeeds.Integrity;
using UnityEngine;

namespace DailySeeds.Run
{
    // Rides along in the world scene to know when the run ends.
    //
    // Reviving brings the body back after a death, which is filtered out in
    // Update: a run that was revived and died again still counts only the
    // final death.
    internal sealed class RunTracker : MonoBehaviour
    {
        internal const int AscentLayer = 10;

        private float _pollTimer;
        private bool _pendingDeath;

        private void Update()
        {
            if (!RunContext.Active) return;

            // Unscaled time keeps the once-per-second poll running while the game is paused or
            // slowed.
            _pollTimer -= Time.unscaledDeltaTime;
            if (_pollTimer > 0f) return;
            _pollTimer = 1f;

            var record = RunContext.Current;

            // Alerts queued earlier are shown once the player camera exists.
            if (RunContext.PendingAlert != null && PlayerCamera.main != null)
            {
                PlayerCamera.main.DoAlert(RunContext.PendingAlert, slowdown: false);
                // Cleared once shown, so each queued alert appears only once.
                RunContext.PendingAlert = null;
            }

            // Gameplay options can be switched mid-run too; a new one sends
            // the run to the Modded leaderboards.
            if (QolOptions.Merge(record.Integrity))
                DebugLog.Warn("QoL Unknown gameplay option switched on during the seeded run (" +
                              string.Join(", ", record.Integrity.ModdedOptions) +
                              "): this run goes to the Modded leaderboards.");

            // The flag only ever goes from false to true, so the check and the warning happen at
            // most once per run.
            if (!record.Integrity.MultiplayerDetected && MultiplayerProbe.SessionRunning())
            {
                record.Integrity.MultiplayerDetected = true;
                DebugLog.Warn("Multiplayer session detected during seeded run: Multiplayer category.");
            }
            // Guarded by CheatsUsed, so the note and the alert are added only the first time.
            if (!record.Integrity.CheatsUsed && MultiplayerProbe.CheatRulesOn())
            {
                record.Integrity.CheatsUsed = true;
                record.Integrity.Notes.Add("multiplayer cheat rule on (sv_cheats / AllowClientCheatCommands)");
                DebugLog.Warn("Multiplayer cheats were turned on: this seeded run will not be ranked.");
                RunContext.PendingAlert = "Multiplayer cheats were turned on: this seeded run will not be ranked.";
            }

            // Achievements turned off by the game (cheat or cheated save)
            // make the run unranked, unless cheats were already known at start.
            if (SteamManager.disableAchievements && !record.Integrity.CheatsUsed && !record.Integrity.CheatsActiveAtStart)
            {
                record.Integrity.CheatsUsed = true;
                DebugLog.Warn("Achievements disabled (cheat or cheated save): this run will not be ranked.");
            }

            var world = WorldGeneration.world;
            var cam = PlayerCamera.main;
            // Depth and the loadout need a live world and body, so nothing below runs during
            // generation or before the player exists.
            if (world == null || cam == null || cam.body == null || world.generatingWorld) return;

            // Deepest point reached; the descent depth only counts before the
            // ascent layer.
            float depth = world.PlayerTotalDepthMeters();
            // The maxima only grow. A revive or a climb never lowers them.
            if (depth > record.MaxDepthMeters) record.MaxDepthMeters = depth;
            // Layers below AscentLayer count toward the descent depth. Layer 9 counts; layer 10
            // and deeper do not.
            if (world.biomeDepth < RunTracker.AscentLayer)
            {
                if (depth > record.MaxDescentDepthMeters) record.MaxDescentDepthMeters = depth;
            }
            if (world.biomeDepth > record.DeepestBiome) record.DeepestBiome = world.biomeDepth;

            // Settled loadout: captured once, a while after the spawn loadout
            // was handed out, so game-added items are sure to have arrived.
            if (record.StartLoadout != null && record.SettledLoadout == null &&
                WorldGeneration.TotalRunTime() - record.StartLoadout.GameTime >= Plugin.LoadoutGraceSeconds.Value)
            {
                // If Capture yields null, SettledLoadout stays null and the capture is tried again
                // on the next poll.
                record.SettledLoadout = LoadoutSnapshot.Capture();
                DebugLog.Verbose($"Settled loadout: {record.SettledLoadout?.Items.Count ?? 0} item(s)");
            }

            // Revive: a living body exists again after a death.
            if (_pendingDeath && cam.body.alive)
            {
                _pendingDeath = false;
                // Undoes the Death outcome from OnEndSequence, so leaving later records Abandoned
                // or a later ending instead.
                record.Outcome = RunOutcome.InProgress;
                DebugLog.Info("Player revived; run continues.");
            }
        }

        /// <summary>
        /// Only a quit from inside the world counts as leaving; quitting from a menu writes
        /// nothing.
        /// </summary>
        private void OnApplicationQuit()
        {
            // Closing the game from the seeded run counts as leaving it.
            if (RunContext.Active && RunContext.InWorld) OnLeavingRun();
        }

        // Called when the player leaves the world.
        public void OnLeavingRun()
        {
            if (!RunContext.Active) return;
            // A suspended run writes no result and is not sent. The context is dropped and the
            // save sidecar carries the run.
            if (RunContext.Suspending)
            {
                DebugLog.Info("Seeded run saved; it resumes when this save is loaded.");
                RunContext.Clear();
                return;
            }
            // After a death, the capture taken at the moment of death is kept instead of being
            // overwritten as Abandoned.
            if (!_pendingDeath) Capture(RunOutcome.Abandoned);
            Finish();
        }

        // Called when a run ending starts.
        public void OnEndSequence(int type)
        {
            if (!RunContext.Active) return;
            // The game's ending type is cast directly, so its values must match the RunOutcome
            // members.
            Capture((RunOutcome)type);
            if (type == (int)RunOutcome.Death)
            {
                // The death is only final once the scene is left, because a revive can still
                // follow.
                _pendingDeath = true;
                DebugLog.Info($"Death at {RunContext.Current.FinalDepthMeters:0} m (final once the scene is left).");
            }
            else
            {
                DebugLog.Info("Ending reached: " + (RunOutcome)type);
                Finish();
            }
        }

        private static void Capture(RunOutcome outcome)
        {
            var record = RunContext.Current;
            var world = WorldGeneration.world;
            var cam = PlayerCamera.main;

            record.Outcome = outcome;
            record.GameTime = WorldGeneration.TotalRunTime();
            if (world != null)
            {
                // Adds the time stored with the save to this session's elapsed time, so a resumed
                // run keeps counting from where it was saved.
                record.RealTime = SaveSystem.savedRunTime + world.realTimeElapsed;
                if (cam != null && cam.body != null)
                {
                    record.FinalDepthMeters = world.PlayerTotalDepthMeters();
                    if (record.FinalDepthMeters > record.MaxDepthMeters) record.MaxDepthMeters = record.FinalDepthMeters;
                    // Same ascent-layer rule as in Update.
                    if (world.biomeDepth < RunTracker.AscentLayer &&
                        record.FinalDepthMeters > record.MaxDescentDepthMeters)
                        record.MaxDescentDepthMeters = record.FinalDepthMeters;
                }
            }
            if (cam != null)
            {
                record.Calories = cam.caloriesConsumed;
                if (cam.body != null) record.Character = cam.body.charType;
            }
        }

        /// <summary>
        /// Clear runs in finally, so the tracker stops following the run even when writing fails.
        /// </summary>
        private void Finish()
        {
            // Even a write failure must not leave the run context alive.
            try { FinishCore(); } catch (Exception e) { DebugLog.Warn("Error while finishing the seeded run: " + e); }
            finally { RunContext.Clear(); }
        }

        private void FinishCore()
        {
            var record = RunContext.Current;
            _pendingDeath = false; // the death screen is leaving too

            // Settings that no longer match the run's difficulty make the run
            // unranked.
            record.FinishedUtc = DateTime.UtcNow;
            // A null detection means custom settings. Only the first mismatch is noted.
            string detected = Difficulty.Detect(WorldGeneration.runSettings, out var mismatch);
            if (detected != record.Difficulty && !record.Integrity.RunSettingsModified)
            {
                record.Integrity.RunSettingsModified = true;
                record.Integrity.Notes.Add("settings at finish: " + (detected ?? "custom") + " (" + mismatch + ")");
                DebugLog.Warn("Run settings changed during the run: this run will not be ranked.");
            }

            // A failed local write is only logged; the result below is still queued for the
            // server.
            try
            {
                string path = RunStorage.WriteResult(record);
                DebugLog.Info($"Seeded run finished: {record.Outcome}, {record.PeriodId}/{record.Difficulty}, depth {record.MaxDepthMeters:0} m, " +
                              $"time {TimeSpan.FromSeconds(record.GameTime):hh\\:mm\\:ss}, {record.Layers.Count} layer(s).");
                DebugLog.Verbose("Result saved to " + path);
            }
            catch (Exception e) { DebugLog.Warn("Could not write run result: " + e); }
            // Only runs that got a server id are submitted.
            if (record.ServerRunId != null) DailySeeds.Net.ServerClient.EnqueueFinish(record);
            else if (record.Offline) DebugLog.Info("Offline run: the result stays local and is not ranked.");
        }
    }
}
