/*
 * Holds everything kept about one seeded run. RunRecord is the root and owns the other types
 * through its fields. Its collections start empty rather than null. The loadouts, world-setting
 * maps, server verdict and FinishedUtc stay null until something fills them. During generation,
 * LayerPatches adds the layer fingerprints and, through LoadoutSnapshot.Capture, the start
 * loadout.
 */
using System;
using System.Collections.Generic;

namespace DailySeeds.Core
{
    internal enum RunMode
    {
        Daily,
        Weekly,
    }

    /// <summary>The first four match the game's ending types (PlayerCamera.EndSequence).</summary>
    internal enum RunOutcome
    {
        /// <summary>
        /// The numbers are written out so the first four stay equal to the game's ending values.
        /// InProgress and Abandoned come after them and are not endings of the game.
        /// </summary>
        Death = 0,
        EndingResolved = 1,
        EndingEscape = 2,
        EndingMerc = 3,
        InProgress = 4,
        Abandoned = 5,
    }

    /// <summary>One seeded run: stored as the result file, bound to saves and sent to the server.</summary>
    internal sealed class RunRecord
    {
        /// <summary>
        /// Each new record gets a fresh GUID in the "N" format: 32 hex digits with no dashes.
        /// LayerPatches also puts it into entity dump file names.
        /// </summary>
        public string RunId = Guid.NewGuid().ToString("N");
        public RunMode Mode;
        public string PeriodId;
        public string Difficulty;
        public string RunSeed;
        public bool Offline;
        /// <summary>
        /// While this is null, finished layers are only recorded locally. Once it is set, each
        /// layer is queued to /v1/runs/{ServerRunId}/layer together with ServerToken.
        /// </summary>
        public string ServerRunId;
        public string ServerToken;
        public DateTime StartedUtc;
        public DateTime? FinishedUtc;
        public int Character;
        /// <summary>
        /// A new record starts as InProgress, which is not one of the game's endings.
        /// </summary>
        public RunOutcome Outcome = RunOutcome.InProgress;
        public float GameTime;
        public float RealTime;
        public float FinalDepthMeters;
        public float MaxDepthMeters;
        public float MaxDescentDepthMeters;
        public int DeepestBiome;
        public float Calories;
        public string Subcategory;
        public List<string> PreparedMods = new List<string>();
        public IntegrityReport Integrity = new IntegrityReport();
        public int Suspends;
        public int SaveLoads;
        public List<ResumeEntry> Resumes = new List<ResumeEntry>();
        public List<LayerEntry> Layers = new List<LayerEntry>();
        /// <summary>
        /// Filled once, when the first layer finishes. It stays null if there was no player body at
        /// that moment.
        /// </summary>
        public LoadoutSnapshot StartLoadout;
        public LoadoutSnapshot SettledLoadout;
        public Dictionary<string, string> WorldSettingsAtArm;
        public Dictionary<string, string> WorldSettings;
        public ServerVerdict Server;
    }

    internal sealed class IntegrityReport
    {
        public string GameAssemblySha256;
        public List<PluginEntry> Plugins = new List<PluginEntry>();
        public List<string> PreloaderPatchers = new List<string>();
        /// <summary>Harmony owner id to the game methods it patches.</summary>
        public Dictionary<string, List<string>> HarmonyOwners = new Dictionary<string, List<string>>();
        public List<string> Notes = new List<string>();
        public List<string> ModdedOptions = new List<string>();
        public List<string> UnrankedOptions = new List<string>();
        public bool CheatsUsed;
        public bool CheatsActiveAtStart;
        public bool HostedMultiplayer;
        public bool MultiplayerDetected;
        public bool ModsChangedOnResume;
        public bool ResumedAfterPeriodEnd;
        public bool RunSettingsModified;
        public bool SaveRestoreSuspected;
        public bool SeedOverriddenByMod;
    }

    internal sealed class PluginEntry
    {
        public string Guid;
        public string Name;
        public string Version;
        public string Sha256;
    }

    internal sealed class ResumeEntry
    {
        public DateTime Utc;
        public int Suspends;
        public List<string> Notes = new List<string>();
    }

    internal sealed class ServerVerdict
    {
        public int Score;
        public string Category;
        public string Subcategory;
        public bool Ranked;
        public List<string> Reasons = new List<string>();
    }

    /// <summary>Fingerprint of one generated layer.</summary>
    internal sealed class LayerEntry
    {
        public int BiomeDepth;
        /// <summary>16 hex digits.</summary>
        public string LayerSeed;
        public float GameTime;
        public string BlocksHash;
        public string EntitiesHash;
        public string EntityNamesHash;
        public int EntityCount;
        /// <summary>One line per generation stage: "name: blocks=HASH fluid=HASH".</summary>
        public List<string> Stages = new List<string>();
    }

    /// <summary>The player's inventory at one moment of the run.</summary>
    internal sealed class LoadoutSnapshot
    {
        public float GameTime;
        public List<string> Items = new List<string>();

        /// <summary>Null while there is no player body.</summary>
        public static LoadoutSnapshot Capture()
        {
            var body = PlayerCamera.main != null ? PlayerCamera.main.body : null;
            if (body == null) return null;
            // The inventory is copied into a new list, so later changes to the player's inventory
            // leave the snapshot as it was. A null inventory gives an empty list.
            return new LoadoutSnapshot
            {
                GameTime = WorldGeneration.TotalRunTime(),
                Items = new List<string>(body.inventory ?? new List<string>()),
            };
        }
    }
}
