using System;
using System.Collections.Generic;
using System.Linq;
using DailySeeds.Core;
using DailySeeds.Integrity;

namespace DailySeeds.Run
{
    /// <summary>
    /// Checks a seeded run when its save is suspended (save-and-exit) and when it is resumed:
    /// mods and game files, cheats, the end of the seed period and the local save journal.
    /// </summary>
    internal static class ResumeIntegrity
    {
        /// <summary>
        /// The count is raised before the journal write, and RunPatches writes the sidecar after
        /// this call, so the journal and the saved record carry the same suspend count for OnResume
        /// to compare.
        /// </summary>
        public static void OnSuspend(RunRecord record)
        {
            record.Suspends++;
            RunStorage.JournalWrite(record.RunId, record.Suspends, resumed: false);
            // The deadline comes from the period the run started in, not the current one, so a run
            // started just before a period ends must be resumed within that same period.
            var period = SeedSchedule.ForInstant(record.Mode, record.StartedUtc);
            const string message = "Seeded run saved. Resume it before {0:yyyy-MM-dd HH:mm} UTC with " +
                "the same mods, otherwise the result will not count. Loading an older copy of this " +
                "save makes the run unranked.";
            string text = string.Format(message, period.EndUtc);
            DebugLog.Info(text);
            if (PlayerCamera.main != null) PlayerCamera.main.DoAlert(text);
        }

        public static void OnResume(RunRecord record)
        {
            // An entry with no notes means every check below passed.
            var entry = new ResumeEntry { Utc = DateTime.UtcNow, Suspends = record.Suspends };

            // 1) Mods and game files must not change between suspend and resume.
            var now = IntegrityScanner.Scan();
            var changes = Compare(record.Integrity, now);
            // A record with no start report gets an empty one, so the checks below can mark it.
            if (record.Integrity == null) record.Integrity = new IntegrityReport();
            if (changes.Count > 0)
            {
                record.Integrity.ModsChangedOnResume = true;
                entry.Notes.AddRange(changes);
                DebugLog.Warn("Mods or game files changed since the run started: " +
                              string.Join("; ", changes) + ". This run will not be ranked.");
            }
            // The incompatible-mod gate applies at resume too.
            if (IncompatibleMods.DetectLoaded().Count > 0)
            {
                record.Integrity.ModsChangedOnResume = true;
                entry.Notes.Add("incompatible mod loaded");
            }
            // CheatsUsed is only ever set here, never cleared, so the note is added at most once
            // per run.
            if (SteamManager.disableAchievements && !record.Integrity.CheatsUsed)
            {
                record.Integrity.CheatsUsed = true;
                entry.Notes.Add("achievements disabled at resume");
                DebugLog.Warn("Cheats were used this session: this run will not be ranked.");
            }

            // 2) Save age: period-bound seeds expire with their day.
            var period = SeedSchedule.ForInstant(record.Mode, record.StartedUtc);
            // A resume at exactly EndUtc already counts as expired.
            if (entry.Utc >= period.EndUtc)
            {
                record.Integrity.ResumedAfterPeriodEnd = true;
                entry.Notes.Add("resumed after the end of " + period.Id);
                DebugLog.Warn($"Period {period.Id} has ended ({period.EndUtc:yyyy-MM-dd HH:mm} UTC): " +
                              "this result will not count.");
            }

            // 3) Save copies / journal: a suspend the journal doesn't confirm means the save was
            //    already resumed elsewhere or replaced by an older copy.
            var journal = RunStorage.JournalRead(record.RunId);
            if (journal == null)
            {
                // No local journal (deleted, or another machine): not a detection.
                entry.Notes.Add("no local journal entry");
                DebugLog.Verbose("No local journal entry for this run (journal deleted or another machine).");
            }
            else if (journal.Value.suspends != record.Suspends || journal.Value.resumed)
            {
                // A matching journal shows this save's suspend count with resumed=false.
                // Suspends=2 in the save against 3 in the journal means an older copy, and
                // resumed=true means this suspend was already loaded.
                record.Integrity.SaveRestoreSuspected = true;
                entry.Notes.Add($"save copy: journal suspends={journal.Value.suspends} resumed={journal.Value.resumed}, " +
                                $"save suspends={record.Suspends}");
                DebugLog.Warn("This save was already loaded or is an older copy: this run will not be ranked.");
            }
            // This is written even after a detection, so loading the same save a second time is
            // caught as resumed=true.
            RunStorage.JournalWrite(record.RunId, record.Suspends, resumed: true);

            record.Resumes.Add(entry);
            if (entry.Notes.Count == 0) DebugLog.Verbose("Resume checks passed.");
        }

        /// <summary>
        /// A missing start report yields no notes. ToDictionary throws ArgumentException if two
        /// plugins in one report share a Guid.
        /// </summary>
        private static List<string> Compare(IntegrityReport start, IntegrityReport now)
        {
            var notes = new List<string>();
            if (start == null) return notes;

            if (start.GameAssemblySha256 != now.GameAssemblySha256) notes.Add("game assembly changed");

            var startPlugins = start.Plugins.ToDictionary(p => p.Guid, p => p);
            var nowPlugins = now.Plugins.ToDictionary(p => p.Guid, p => p);
            foreach (var guid in startPlugins.Keys.Where(g => !nowPlugins.ContainsKey(g)))
                notes.Add("plugin removed: " + guid);
            foreach (var guid in nowPlugins.Keys.Where(g => !startPlugins.ContainsKey(g)))
                notes.Add("plugin added: " + guid);
            foreach (var guid in startPlugins.Keys.Where(nowPlugins.ContainsKey))
            {
                if (startPlugins[guid].Sha256 != nowPlugins[guid].Sha256 ||
                    startPlugins[guid].Version != nowPlugins[guid].Version)
                    notes.Add("plugin changed: " + guid);
            }

            // The order is ignored, but duplicates still count, because both sorted sequences are
            // compared element by element.
            if (!start.PreloaderPatchers.OrderBy(x => x).SequenceEqual(now.PreloaderPatchers.OrderBy(x => x)))
                notes.Add("preloader patchers changed");

            // Only the set of owners is compared. A change in how many patches an owner applies is
            // not noted.
            var startOwners = new HashSet<string>(start.HarmonyOwners.Keys);
            var nowOwners = new HashSet<string>(now.HarmonyOwners.Keys);
            if (!startOwners.SetEquals(nowOwners)) notes.Add("Harmony patch owners changed");

            return notes;
        }
    }
}
