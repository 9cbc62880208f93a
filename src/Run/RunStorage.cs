/*
 * Keeps the mod's local records as JSON files: one result file per finished run, a set of
 * attempted period and tier keys, a per-run resume journal, and a sidecar that ties a suspended
 * run to the exact save it belongs to. Each store is read in full, changed in memory and rewritten
 * in full on every call; nothing is cached between calls. Most readers catch exceptions, log a
 * warning and return null or an empty collection. The sidecar follows a fixed order: WriteSidecar
 * once the save exists, PeekSidecarForCurrentSave when a save loads, then ConsumeSidecar.
 */
using System;
using System.Collections.Generic;
using System.IO;
using DailySeeds.Core;
using DailySeeds.Integrity;
using BepInEx;
using UnityEngine;
using Newtonsoft.Json;

namespace DailySeeds.Run
{
    // Everything the mod writes besides its own config: attempt log, result
    // JSONs, resume journal and save sidecars. All local files.
    internal static class RunStorage
    {
        public static string RootDir => Path.Combine(Paths.BepInExRootPath, "DailySeeds");
        public static string ResultsDir => Path.Combine(RootDir, "results");
        private static string AttemptsPath => Path.Combine(RootDir, "attempts.json");

        /// <summary>
        /// Results and sidecars use these settings, so enums are stored by name and the files are
        /// indented. The attempt log uses the default settings, and the journal asks for indenting
        /// on its own.
        /// </summary>
        private static readonly JsonSerializerSettings Json = new JsonSerializerSettings
        {
            Formatting = Formatting.Indented,
            Converters = { new Newtonsoft.Json.Converters.StringEnumConverter() }
        };

        public static string Serialize(object value) => JsonConvert.SerializeObject(value, Json);

        public static string WriteResult(RunRecord record)
        {
            Directory.CreateDirectory(ResultsDir);
            // Builds PeriodId_Difficulty_RunId.json; for example "p7", "Hard" and "abc" give
            // p7_Hard_abc.json. ListResults and UpdateServerVerdict find files by this layout, and
            // writing the same run id again overwrites the earlier file.
            string path = Path.Combine(ResultsDir,
                $"{record.PeriodId}_{record.Difficulty}_{record.RunId}.json");
            File.WriteAllText(path, Serialize(record));
            return path;
        }

        public static RunRecord LatestResult()
        {
            try
            {
                if (!Directory.Exists(ResultsDir)) return null;
                string newest = null;
                var newestTime = DateTime.MinValue;
                // Newest means the latest write time, not StartedUtc, so a result rewritten by
                // UpdateServerVerdict becomes the latest. On equal times the first file listed
                // wins.
                foreach (var f in Directory.GetFiles(ResultsDir, "*.json"))
                {
                    var t = File.GetLastWriteTimeUtc(f);
                    if (t > newestTime) { newestTime = t; newest = f; }
                }
                // If the newest file cannot be parsed, the catch returns null; older files are not
                // tried.
                return newest == null ? null : JsonConvert.DeserializeObject<RunRecord>(File.ReadAllText(newest), Json);
            }
            catch (Exception e) { DebugLog.Warn("Could not read last result: " + e.Message); return null; }
        }

        public static void UpdateServerVerdict(string runId, ServerVerdict verdict)
        {
            try
            {
                if (runId == null || !Directory.Exists(ResultsDir)) return;
                // The pattern ends in "_runId.json", so it matches that run under any period or
                // tier. Each match is read, given the verdict and rewritten in place.
                foreach (var f in Directory.GetFiles(ResultsDir, $"*_{runId}.json"))
                {
                    var record = JsonConvert.DeserializeObject<RunRecord>(File.ReadAllText(f), Json);
                    if (record == null) continue;
                    record.Server = verdict;
                    File.WriteAllText(f, Serialize(record));
                }
            }
            catch (Exception e) { DebugLog.Warn("Could not store the server result: " + e.Message); }
        }

        // Attempt log: one attempt per period and tier, kept locally; with
        // the multiplayer mod installed the key gets its own "/mp" suffix.
        public static string AttemptKey(string periodId, string difficulty) =>
            periodId + "/" + difficulty + (MultiplayerProbe.TogetherInstalled ? "/mp" : "");

        /// <summary>
        /// Reads the file on every call. The key also depends on whether the multiplayer mod is
        /// installed at the moment of the call.
        /// </summary>
        public static bool HasAttempted(string periodId, string difficulty)
            => LoadAttempts().Contains(AttemptKey(periodId, difficulty));

        public static void MarkAttempted(string periodId, string difficulty)
        {
            var attempts = LoadAttempts();
            // Add returns false for a key that is already there, which skips the write.
            if (attempts.Add(AttemptKey(periodId, difficulty))) SaveAttempts(attempts);
        }

        public static List<string> ListAttempts()
        {
            var keys = new List<string>(LoadAttempts());
            // Ordinal sort gives the same order on every machine and culture.
            keys.Sort(StringComparer.Ordinal);
            return keys;
        }

        // Returns the number of keys removed (0 = nothing matched).
        public static int ResetAttempts(string prefix)
        {
            var attempts = LoadAttempts();
            // A null prefix removes every key. Prefixes match as plain text: "p7/" removes
            // "p7/Hard" and "p7/Hard/mp", while "p7" would also remove "p70/Hard".
            int removed = attempts.RemoveWhere(k => prefix == null || k.StartsWith(prefix, StringComparison.Ordinal));
            if (removed > 0) SaveAttempts(attempts);
            return removed;
        }

        private static void SaveAttempts(HashSet<string> attempts)
        {
            Directory.CreateDirectory(RootDir);
            File.WriteAllText(AttemptsPath, JsonConvert.SerializeObject(attempts));
        }

        /// <summary>
        /// A missing or unreadable log counts as empty, so the next save writes only the keys added
        /// after that.
        /// </summary>
        private static HashSet<string> LoadAttempts()
        {
            try
            {
                if (File.Exists(AttemptsPath))
                    return JsonConvert.DeserializeObject<HashSet<string>>(File.ReadAllText(AttemptsPath)) ?? new HashSet<string>();
            }
            catch (Exception e) { DebugLog.Warn("Attempt log unreadable: " + e.Message); }
            return new HashSet<string>();
        }

        // Resume journal: per run id, how many suspends happened and whether
        // the run resumed.
        private sealed class JournalEntry
        {
            public int Suspends;
            public bool Resumed;
            public DateTime Utc;
        }

        private static string JournalPath => Path.Combine(RootDir, "journal.json");

        public static (int suspends, bool resumed)? JournalRead(string runId)
        {
            var all = LoadJournal();
            // Returns null when the run id has no entry.
            all.TryGetValue(runId, out var e);
            return e == null ? (((int, bool)?)null) : (e.Suspends, e.Resumed);
        }

        public static void JournalWrite(string runId, int suspends, bool resumed)
        {
            try
            {
                var all = LoadJournal();
                // Replaces any earlier entry for the run and stamps it with the current UTC time;
                // entries are never removed here.
                all[runId] = new JournalEntry { Suspends = suspends, Resumed = resumed, Utc = DateTime.UtcNow };
                Directory.CreateDirectory(RootDir);
                File.WriteAllText(JournalPath, JsonConvert.SerializeObject(all, Formatting.Indented));
            }
            catch (Exception e) { DebugLog.Warn("Could not write the resume journal: " + e.Message); }
        }

        /// <summary>
        /// Uses the same fallback as the attempt log: a missing or unreadable journal counts as
        /// empty.
        /// </summary>
        private static Dictionary<string, JournalEntry> LoadJournal()
        {
            try
            {
                if (File.Exists(JournalPath))
                    return JsonConvert.DeserializeObject<Dictionary<string, JournalEntry>>(File.ReadAllText(JournalPath)) ?? new Dictionary<string, JournalEntry>();
            }
            catch (Exception e) { DebugLog.Warn("Resume journal unreadable: " + e.Message); }
            return new Dictionary<string, JournalEntry>();
        }

        // Save binding for the seeded-run resume: a sidecar next to the save
        // binds the run record to a checksum of the save, so the run only
        // resumes on the save it was written for. Multiplayer saves get their
        // own sidecar (dailyseeds_run_mp.json).
        private static bool MultiplayerSaves => MultiplayerProbe.SessionRunning();
        /// <summary>
        /// The sidecar sits in Unity's persistent data folder, next to the saves it refers to.
        /// </summary>
        private static string SidecarPath(bool mp) => Path.Combine(Application.persistentDataPath,
            mp ? "dailyseeds_run_mp.json" : "dailyseeds_run.json");

        // The multiplayer checksum covers every save.sv below mp_save in a
        // fixed order (relative path + per-file hash). No save file means no
        // checksum: nothing to load from.
        private static string HashCurrentSave(bool mp)
        {
            if (!mp)
                return IntegrityScanner.HashFileUncached(Path.Combine(Application.persistentDataPath, "save.sv"));
            // Multiplayer saves are hashed from every save.sv found anywhere below mp_save.
            string sdir = Path.Combine(Application.persistentDataPath, "mp_save");
            if (!Directory.Exists(sdir)) return null;
            var files = new List<string>(Directory.GetFiles(sdir, "save.sv", SearchOption.AllDirectories));
            if (files.Count == 0) return null;
            // Sorting makes the combined text independent of the order the file system lists files
            // in.
            files.Sort(StringComparer.OrdinalIgnoreCase);
            var sb = new System.Text.StringBuilder();
            foreach (var f in files)
                sb.Append(f.Substring(sdir.Length)).Append(':').Append(IntegrityScanner.HashFileUncached(f)).Append('\n');
            // The result is the hex FNV-1a 64 of all lines plus "-" and the file count; two saves
            // end in "-2". It is stored in the SaveSha256 field even though it is not a SHA-256.
            return SeedMath.ToHex(SeedMath.Fnv1a64(sb.ToString())) + "-" + files.Count;
        }

        public static void WriteSidecar(RunRecord record)
        {
            // The mode is read when the call runs; PeekSidecarForCurrentSave must see the same
            // mode to open the same sidecar.
            bool mp = MultiplayerSaves;
            string sha = HashCurrentSave(mp);
            // Without a save there is nothing to bind, so no sidecar is written and the run cannot
            // resume.
            if (sha == null) { DebugLog.Warn("Save file not found after SaveGame; seeded run cannot be resumed."); return; }
            File.WriteAllText(SidecarPath(mp), Serialize(new Sidecar { SaveSha256 = sha, Record = record }));
            // The log shows only the first 12 characters of the checksum.
            DebugLog.Verbose($"Save bound to seeded run {record.PeriodId}/{record.Difficulty} " +
                             $"({(mp ? "multiplayer" : "vanilla")} save {sha.Substring(0, 12)})");
        }

        public static RunRecord PeekSidecarForCurrentSave()
        {
            bool mp = MultiplayerSaves;
            string path = SidecarPath(mp);
            if (!File.Exists(path)) return null;
            try
            {
                var sc = JsonConvert.DeserializeObject<Sidecar>(File.ReadAllText(path), Json);
                string sha = HashCurrentSave(mp);
                // The record comes back only when the stored checksum equals the current save's. A
                // mismatch returns null but leaves the sidecar on disk.
                return sc?.Record != null && sha != null && sha == sc.SaveSha256 ? sc.Record : null;
            }
            catch (Exception e) { DebugLog.Warn("Sidecar unreadable: " + e.Message); return null; }
        }

        /// <summary>
        /// Deletes only the sidecar for the mode that is current now.
        /// </summary>
        public static void ConsumeSidecar() => TryDelete(SidecarPath(MultiplayerSaves));

        private static void TryDelete(string path)
        {
            // Any failure to delete is ignored.
            try { File.Delete(path); }
            catch (Exception) { /* best effort */ }
        }

        private sealed class Sidecar
        {
            public string SaveSha256;
            public RunRecord Record;
        }

        // All stored results, unsorted; ListResults filters by period and
        // tier (file name prefix "PeriodId_Difficulty_") and sorts newest first.
        public static List<RunRecord> ListAllResults()
        {
            var list = new List<RunRecord>();
            try
            {
                if (!Directory.Exists(ResultsDir)) return list;
                foreach (var f in Directory.GetFiles(ResultsDir, "*.json"))
                {
                    // Each file has its own try, so one corrupt file does not drop the others from
                    // the list.
                    try
                    {
                        var r = JsonConvert.DeserializeObject<RunRecord>(File.ReadAllText(f), Json);
                        if (r != null) list.Add(r);
                    }
                    catch (Exception) { /* corrupt or foreign file: skipped */ }
                }
            }
            catch (Exception e) { DebugLog.Warn("Could not list results: " + e.Message); }
            return list;
        }

        public static List<RunRecord> ListResults(string periodId, string difficulty)
        {
            var list = new List<RunRecord>();
            try
            {
                if (!Directory.Exists(ResultsDir)) return list;
                // The file name prefix limits the search to this period and tier.
                string pattern = $"{periodId}_{difficulty}_*.json";
                foreach (var f in Directory.GetFiles(ResultsDir, pattern))
                {
                    try
                    {
                        var r = JsonConvert.DeserializeObject<RunRecord>(File.ReadAllText(f), Json);
                        if (r != null) list.Add(r);
                    }
                    catch (Exception) { /* corrupt or foreign file: skipped */ }
                }
            }
            catch (Exception e) { DebugLog.Warn("Could not list results: " + e.Message); }
            // Sorted newest start first. The sort runs after the try, so a list cut short by an
            // error is still in order.
            list.Sort((x, y) => y.StartedUtc.CompareTo(x.StartedUtc));
            return list;
        }
    }
}
