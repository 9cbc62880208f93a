using DailySeeds.Core;

namespace DailySeeds
{
    /// <summary>
    /// Integration surface for other mods. Reference the Daily Seeds assembly and check
    /// Version before using it.
    /// </summary>
    public static class DailySeedsApi
    {
        /// <summary>API version.</summary>
        public const int Version = 1;

        /// <summary>True while a seeded run is armed or in progress.</summary>
        public static bool SeededRunActive =>
            RunContext.Active || RunContext.Pending != null || RunContext.PendingResume != null;

        /// <summary>Run seed of the active or armed run, null outside a seeded run.</summary>
        public static string RunSeed =>
            RunContext.Current?.RunSeed ?? RunContext.Pending?.RunSeed
                ?? RunContext.PendingResume?.RunSeed;
    }
}
