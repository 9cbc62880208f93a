using System.Globalization;

namespace DailySeeds.Core
{
    /// <summary>
    /// The seeded run of this session: armed (Pending), about to resume from a save (PendingResume)
    /// or in progress (Current).
    /// </summary>
    internal static class RunContext
    {
        public static RunRecord Pending;
        public static RunRecord PendingResume;
        public static RunRecord Current { get; private set; }
        public static bool Active => Current != null;

        public static bool InWorld;
        public static int WorldSceneHandle;
        /// <summary>Alert shown once the player camera exists.</summary>
        public static string PendingAlert;
        public static bool ExitSaveRequested;
        /// <summary>Set while a save-and-exit suspends the run, so leaving the world writes no result.</summary>
        public static bool Suspending;
        /// <summary>Seed of the layer being generated or played (set when its generation begins).</summary>
        public static ulong LayerSeed;

        /// <summary>
        /// Called when the world wakes; the world's first (or saved) layer began before that, so its
        /// layer seed is set here.
        /// </summary>
        public static void Activate(RunRecord record)
        {
            Current = record;
            LayerSeed = WorldGeneration.world != null ? LayerSeedOf(record, WorldGeneration.world.biomeDepth) : 0;
        }

        /// <summary>Ends the active run's context. Pending and PendingResume are left alone.</summary>
        public static void Clear()
        {
            Current = null;
            InWorld = false;
            WorldSceneHandle = 0;
            PendingAlert = null;
            ExitSaveRequested = false;
            Suspending = false;
            LayerSeed = 0;
        }

        /// <summary>Disarms the armed run, saying why.</summary>
        public static void DropPending(string reason)
        {
            if (Pending == null) return;
            Pending = null;
            DebugLog.Info("Armed seeded run dropped: " + reason + ".");
        }

        /// <summary>The world seed handed to QoL Unknown: the 64-bit run seed folded to a non-negative int.</summary>
        public static int WorldSeedOf(RunRecord record)
        {
            if (!ulong.TryParse(record.RunSeed, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out ulong seed))
                seed = SeedMath.Fnv1a64(record.RunSeed);
            return (int)((seed ^ (seed >> 32)) & 0x7fffffff);
        }

        /// <summary>Seed of the layer at this depth in the run.</summary>
        public static ulong LayerSeedOf(RunRecord record, int biomeDepth)
        {
            return SeedMath.SplitMix64(SeedMath.Fnv1a64(record.RunSeed + "|layer|" + biomeDepth.ToString(CultureInfo.InvariantCulture)));
        }
    }
}
