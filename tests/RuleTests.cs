/*
 * Pins the pure rules of seeded runs with fixed examples: how an instant maps to a period id and
 * end, how a run seed is hashed, how run settings are matched to a difficulty preset, how
 * world-setting changes are listed, and what the public API reports. Each fact calls the rule
 * directly, with no game process, so a failure here points at the rule itself.
 */
using DailySeeds.Core;

namespace DailySeeds.Tests;

public class RuleTests
{
    /// <summary>
    /// Builds a UTC DateTime with optional time parts, so each case states the exact second it
    /// checks.
    /// </summary>
    static DateTime Utc(int y, int m, int d, int h = 0, int min = 0, int s = 0) => new DateTime(y, m, d, h, min, s, DateTimeKind.Utc);

    [Fact]
    public void PeriodIdsAndEndsFollowTheUtcDateAndTheIsoWeek()
    {
        // Compares id and end as one tuple, so a failure shows both values side by side.
        void Is(RunMode mode, DateTime at, string id, DateTime end)
        {
            var period = SeedSchedule.ForInstant(mode, at);
            Assert.Equal((id, end), (period.Id, period.EndUtc));
        }
        // One second before midnight still belongs to that day, and the end is the next midnight;
        // the exact midnight in the next case already has the new id, so the end is exclusive.
        Is(RunMode.Daily, Utc(2026, 3, 1, 23, 59, 59), "2026-03-01", Utc(2026, 3, 2));
        Is(RunMode.Daily, Utc(2026, 3, 2), "2026-03-02", Utc(2026, 3, 3));
        // Weekly ids use the ISO week-year, not the calendar year: late December and the first
        // days of January can both fall in week 53 of the earlier year, and that week ends at the
        // Monday 00:00 UTC that starts week 01.
        Is(RunMode.Weekly, Utc(2026, 12, 31, 12), "2026-W53", Utc(2027, 1, 4));
        Is(RunMode.Weekly, Utc(2027, 1, 3, 23, 59, 59), "2026-W53", Utc(2027, 1, 4));
        Is(RunMode.Weekly, Utc(2027, 1, 4), "2027-W01", Utc(2027, 1, 11));
    }

    [Fact]
    public void OfflineSeedHashesSaltPeriodAndDifficulty()
    {
        // Both hash primitives are pinned to fixed outputs for fixed inputs, so a change to either
        // shows here before it changes every derived seed.
        Assert.Equal(0xaf63dc4c8601ec8cUL, SeedMath.Fnv1a64("a"));
        Assert.Equal(0xe220a8397b1dcdafUL, SeedMath.SplitMix64(0));
        var period = SeedSchedule.ForInstant(RunMode.Daily, Utc(2026, 12, 16, 5));
        // The run seed is derived from period, difficulty and salt; one daily result is pinned,
        // and the next assertion shows that changing only the difficulty changes the seed, so each
        // difficulty of a period gets its own world.
        Assert.Equal("e506e78894f1db21", SeedSchedule.DeriveRunSeed(period, "normal", "dailyseeds-dev").ToHex());
        Assert.NotEqual(SeedSchedule.DeriveRunSeed(period, "relaxed", "dailyseeds-dev"),
            SeedSchedule.DeriveRunSeed(period, "normal", "dailyseeds-dev"));
        // The seed-override path hashes the override and the difficulty joined by a bar, with no
        // period, and then mixes the hash.
        Assert.Equal("1fe72cc0473c4fab", SeedMath.SplitMix64(SeedMath.Fnv1a64("abc|relaxed")).ToHex());
        // The world seed handed to the game comes from the hex run seed; pinning it keeps a saved
        // run seed mapping to the same world.
        Assert.Equal(1912028329, RunContext.WorldSeedOf(new RunRecord { RunSeed = "e506e78894f1db21" }));
    }

    [Fact]
    public void DifficultyIsThePresetWhoseValuesAllMatchElseNullWithAReadableMismatch()
    {
        // Copies the preset values so the edits below never touch the shared preset list.
        var tough = new Dictionary<string, object>(RunSettings.presets.Find(p => p.presetName == "normal").values);
        Assert.Equal("normal", Difficulty.Detect(tough, out string mismatch));
        Assert.Null(mismatch);
        // The same values with chipped set to false match another preset, so detection compares
        // every value, that flag included.
        var unchipped = new Dictionary<string, object>(tough) { ["chipped"] = false };
        Assert.Equal("unchipped", Difficulty.Detect(unchipped, out _));

        // One differing value means no preset matches; the text names the preset, the key with its
        // value and the preset's value, here 90 against 100.
        tough["startingHealth"] = 90;
        Assert.Null(Difficulty.Detect(tough, out mismatch));
        Assert.Equal("normal: startingHealth=90 (preset 100)", mismatch);

        // A key absent from the settings shows as (missing), and further differences follow,
        // separated by a comma and a space.
        Assert.Null(Difficulty.Detect(new Dictionary<string, object> { ["startingHealth"] = 100 }, out mismatch));
        Assert.StartsWith("normal: hunger=(missing) (preset 1), ", mismatch);
        // Null settings give null with a fixed message instead of throwing.
        Assert.Null(Difficulty.Detect(null, out mismatch));
        Assert.Equal("no run settings", mismatch);
    }

    [Fact]
    public void WorldSettingsDiffListsEachChangedIdInOrder()
    {
        // Removed, added and changed keys appear sorted by key (caves, lava, ore) as key: old ->
        // new, with (unset) on the side that lacks the key; unchanged water is left out.
        var before = new Dictionary<string, string> { ["ore"] = "1", ["caves"] = "false", ["water"] = "normal" };
        var after = new Dictionary<string, string> { ["ore"] = "3", ["water"] = "normal", ["lava"] = "on" };
        Assert.Equal(new[] { "caves: false -> (unset)", "lava: (unset) -> on", "ore: 1 -> 3" },
            WorldSettingsProbe.Diff(before, after));
        // A null before map counts as empty, so every key shows as newly set, and identical maps
        // give an empty list.
        Assert.Equal(new[] { "ore: (unset) -> 1" }, WorldSettingsProbe.Diff(null, new Dictionary<string, string> { ["ore"] = "1" }));
        Assert.Empty(WorldSettingsProbe.Diff(before, new Dictionary<string, string>(before)));
    }

    [Fact]
    public void ApiTellsOtherModsTheArmedRunAndItsSeed()
    {
        Assert.Equal(1, DailySeedsApi.Version);
        // Pending is shared static state, so finally clears it even when an assertion fails.
        try
        {
            RunContext.Pending = new RunRecord { RunSeed = "00000000deadbeef" };
            Assert.True(DailySeedsApi.SeededRunActive);
            Assert.Equal("00000000deadbeef", DailySeedsApi.RunSeed);
        }
        finally
        {
            RunContext.Pending = null;
        }
        // With nothing pending, the API reports no active run and a null seed.
        Assert.False(DailySeedsApi.SeededRunActive);
        Assert.Null(DailySeedsApi.RunSeed);
    }
}
