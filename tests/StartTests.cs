/*
 * Checks the path from the seeded-run screen to a started run: which seed gets armed, each reason
 * a start is refused, which actions keep or drop an armed run, what is recorded when the world
 * starts, and how cheats or another mod's seed make it unranked. The static arrays are script
 * pieces: Open and Choose click through to the character step, and StartOffline starts with no
 * server given, so the offline button arms the run. Lines joins the pieces into one script for a
 * single Play.
 */
using System.Text.RegularExpressions;
using DailySeeds.Core;

namespace DailySeeds.Tests;

public class StartTests
{
    static readonly string[] Tutorial = { ":tutorial", ":seconds 1", ":leave", ":seconds 1" };
    static readonly string[] Open = { ":mouse 655 859", ":frames 2", ":click", ":seconds 1" };
    static readonly string[] Choose = { ":press Daily", ":press Start", ":press normal", ":press Start", ":press Character0" };

    /// <summary>Opens the seeded-run screen and goes to the character step of a daily run on Tough.</summary>
    static readonly string[] ToCharacter = Open.Concat(Choose).ToArray();

    /// <summary>Starts the chosen run; the server is unreachable unless one is given, so "Play offline" arms it.</summary>
    static readonly string[] StartOffline = { ":press Start", ":wait", ":press Offline", ":frames 2" };

    /// <summary>
    /// Joins script pieces, in order, into one array for Play.
    /// </summary>
    static string[] Lines(params IEnumerable<string>[] parts) => parts.SelectMany(p => p).ToArray();

    /// <summary>
    /// Today's daily period id from the current clock, so expectations match the day the test runs
    /// on.
    /// </summary>
    static string Today => SeedSchedule.Current(RunMode.Daily).Id;

    /// <summary>
    /// Counts literal occurrences; Escape stops dots, brackets and similar characters from acting
    /// as regex syntax.
    /// </summary>
    static int Count(string output, string text) => Regex.Matches(output, Regex.Escape(text)).Count;

    [Fact]
    public void OfflineStartArmsTheSeedOfPeriodDifficultyAndSaltOrOfTheOverride()
    {
        using var player = new Player();
        // The expected seed is computed the way the mod derives it: salt, period id and difficulty
        // joined by bars, hashed with FNV-1a and then mixed with SplitMix64.
        string seed = SeedMath.SplitMix64(SeedMath.Fnv1a64("dailyseeds-dev|" + Today + "|normal")).ToHex();
        string output = player.Play(Lines(Tutorial, ToCharacter, StartOffline, new[] { ":leave", ":seconds 1" }));
        Assert.Contains($"> Armed Daily {Today} on Tough (normal), seed {seed} [offline, unranked]", output);
        // The world seed handed to the required mod is the one WorldSeedOf derives from the run
        // seed.
        Assert.Contains($"> QoL Unknown seed set to {RunContext.WorldSeedOf(new RunRecord { RunSeed = seed })}.", output);
        Assert.Contains($"> Seeded run started: Daily {Today}, Tough, seed {seed}, character 0", output);
        Assert.Equal(seed, (string)player.Result()["RunSeed"]);

        string cfg = Path.Combine(player.Dir, "BepInEx", "config", "dailyseeds.cu.cfg");
        // Setting SeedOverride makes the hashed key the override and the difficulty, without salt
        // or period.
        File.WriteAllText(cfg, Regex.Replace(File.ReadAllText(cfg), "(?m)^SeedOverride = .*$", "SeedOverride = abc"));
        string over = SeedMath.SplitMix64(SeedMath.Fnv1a64("abc|relaxed")).ToHex();
        // The :screen after choosing normal shows that today's normal attempt is used, so relaxed
        // is chosen instead and starts.
        output = player.Play(Lines(Open, new[] { ":press Daily", ":press Start", ":press normal", ":screen",
            ":press relaxed", ":press Start", ":press Character0", ":press Start", ":frames 2" }));
        Assert.Contains("[screen] <color=#ff6060>Today's Tough attempt is used. Its leaderboard stays visible.", output);
        Assert.Contains("Debug seed override active.", output);
        Assert.Contains($"> Armed Daily {Today} on Relaxed (relaxed), seed {over} [offline, unranked] [seed override]", output);
        // The override run's result keeps the overridden seed.
        Assert.Contains(over, player.Results().Select(r => (string)r["RunSeed"]));
    }

    [Fact]
    public void EachRefusalOfCanStartShowsOnTheScreensNotes()
    {
        using var player = new Player { Switches = "--coop" };
        string[] refresh = { ":press Character0", ":screen" };
        // One script meets each refusal in turn: no lobby open under the coop build, tutorial not
        // done, lobby cheats on, joined as a client, then a cheat command; pressing Character0
        // again refreshes the notes on screen.
        string output = player.Play(Lines(ToCharacter, new[] { ":screen", ":host" }, refresh, Tutorial,
            ToCharacter, new[] { ":cheats on" }, refresh, new[] { ":cheats off", ":client" }, refresh,
            new[] { "god" }, refresh));
        string[] reasons =
        {
            "Casualties Together is installed: open a multiplayer lobby first.",
            "Finish the basic course (tutorial) first.",
            "Multiplayer cheats are on (lobby rule sv_cheats). Turn them off to start a seeded run.",
            "Only the host can start a seeded run.",
            "Cheats were used this session. Restart the game.",
        };
        // Each reason is searched after the previous match, so the notes must appear in this
        // order.
        int at = -1;
        foreach (string reason in reasons)
        {
            at = output.IndexOf("[screen] <color=#ff6060>" + reason, at + 1, StringComparison.Ordinal);
            Assert.True(at >= 0, reason);
        }
        Assert.DoesNotContain("Armed", output);

        // Without the required mod the screen asks for it and the start is refused.
        player.Switches = "--no-qol";
        output = player.Play(Lines(ToCharacter, new[] { ":screen", ":press Start" }));
        Assert.Contains("[screen] <color=#ff6060>QoL Unknown is required for seeded runs. Install it.", output);
        Assert.DoesNotContain("Armed", output);
    }

    [Fact]
    public void ArmedRunIsKeptByTheLobbyUntilLaunchAndDroppedByCancelVanillaStartSaveLoadOrTutorial()
    {
        using var player = new Player { Switches = "--coop" };
        string[] arm = Lines(ToCharacter, StartOffline);
        string[] rearm = Lines(Open, StartOffline);
        // Arms and loses the run in several ways (cancel button, dr cancel, a vanilla start, a
        // save load, the tutorial); the last arm is launched from the lobby and is the only run
        // that starts.
        string output = player.Play(Lines(Tutorial,
            new[] { ":host", ":start", ":launch", ":seconds 1", ":saveexit", ":seconds 1" },
            arm, Open, new[] { ":screen", ":press Cancel", ":frames 2" }, Choose, StartOffline, new[] { "dr cancel" },
            rearm, new[] { ":solo", ":start", ":host" },
            rearm, new[] { ":continue", ":seconds 1", ":leave", ":seconds 1" },
            arm, new[] { ":tutorial", ":seconds 1", ":leave", ":seconds 1" },
            arm, new[] { ":start", ":launch", ":seconds 1", ":leave", ":seconds 1" }));
        // Each of the six arms made while hosting logs that the run waits for the host's launch.
        Assert.Equal(6, Count(output, "> Multiplayer lobby: the seeded run starts when the host launches the world."));
        Assert.Contains("[screen] This seeded run is armed and starts when the world loads.", output);
        Assert.Contains("[screen] Cancel seeded run", output);
        Assert.Contains("> Armed seeded run cancelled.", output);
        int at = -1;
        foreach (string reason in new[] { "cancelled", "cancelled", "vanilla run started", "a save is loaded", "tutorial started" })
        {
            at = output.IndexOf("> Armed seeded run dropped: " + reason + ".", at + 1, StringComparison.Ordinal);
            Assert.True(at >= 0, reason);
        }
        // No drop follows the tutorial one, so the final launch keeps the run and starts it.
        Assert.DoesNotContain("dropped", output.Substring(at + 40));
        Assert.Equal(1, Count(output, "> Seeded run started: Daily"));
        Assert.True((bool)player.Result()["Integrity"]["HostedMultiplayer"]);
    }

    [Fact]
    public void ActivationRecordsTheIntegrityFlagsOfTheWorldStartAndConsumesTheDailyAttempt()
    {
        // These switches add world settings and the prepared subcategory, so each integrity flag
        // can be set before launch.
        using var player = new Player { Switches = "--coop --worldsettings --prepared" };
        // Cheat, run-setting, world-setting and option changes made between arming and launch are
        // all caught at world start, and the attempt is consumed under the multiplayer key that dr
        // attempts shows.
        string output = player.Play(Lines(Tutorial, new[] { ":host", "setting qol.game.disableradline true" },
            ToCharacter, StartOffline,
            new[] { "god", "runsetting startingHealth 90", "worldsetting cu.world.ore 3", ":launch", ":seconds 1",
                "dr attempts", ":leave", ":seconds 1" }));
        Assert.Contains("> Seeded run started: Daily", output);
        Assert.Contains($"> Attempts: {Today}/normal/mp", output);
        var result = player.Result();
        var integrity = result["Integrity"];
        Assert.Contains("org.bepinex.plugins.qol_unknown", integrity["Plugins"].Select(p => (string)p["Guid"]));
        Assert.True((bool)integrity["CheatsActiveAtStart"]);
        Assert.True((bool)integrity["HostedMultiplayer"]);
        Assert.Equal("Prepared", (string)result["Subcategory"]);
        Assert.Equal(new[] { "qol.game.disableradline" }, integrity["ModdedOptions"].Select(o => (string)o));
        Assert.True((bool)integrity["RunSettingsModified"]);
        // Notes give the settings mismatch at world start together with the armed difficulty, and
        // each world setting changed after arming as key: old -> new.
        Assert.Equal(new[]
        {
            "settings at world start: custom (normal: startingHealth=90 (preset 100)), armed as normal",
            "world settings changed after arming: cu.world.ore: 1 -> 3",
        }, integrity["Notes"].Select(n => (string)n));
    }

    [Fact]
    public void AnotherModsRandomSeedMakesTheRunUnrankedAndCancelsItsServerRun()
    {
        using var server = new Server();
        using var player = new Player { ServerUrl = server.Url };
        string[] armOnline = Lines(ToCharacter, new[] { ":press Start", ":wait", ":seconds 1" });
        // With the other mod's random seed on, the world starts on a seed not derived for the run;
        // the server run is dropped, the attempt given back, and the run goes on offline and
        // unranked.
        string output = player.Play(Lines(Tutorial, new[] { "setting qol.randomseed true" }, armOnline,
            new[] { ":wait", "dr attempts", ":leave", ":seconds 1" }));
        Assert.Contains("[server run ", output);
        Assert.Contains("[Info   :QoL Unknown] Random seeded run started", output);
        Assert.Contains("> Warning: QoL Unknown replaced the seed of this run with its own random seed, so this is not " +
                        "the seeded world. The run continues offline and unranked; your attempt was given back.", output);
        Assert.Contains("> No daily attempts recorded.", output);
        var result = player.Result();
        Assert.True((bool)result["Integrity"]["SeedOverriddenByMod"]);
        Assert.True((bool)result["Offline"]);
        Assert.Null((string)result["ServerRunId"]);

        // Because the attempt was returned, arming again gets a new server run.
        output = player.Play(armOnline);
        Assert.Contains($"> Armed Daily {Today} on Tough (normal), seed ", output);
        Assert.Contains("[server run ", output);
    }

    [Fact]
    public void CheatCommandInASeededRunMakesItUnrankedOnce()
    {
        using var player = new Player();
        // The first god turns god mode on and makes the run unranked, the second turns it off, and
        // the warning is not repeated.
        string output = player.Play(Lines(Tutorial, ToCharacter, StartOffline,
            new[] { "god", "god", ":leave", ":seconds 1" }));
        Assert.Equal(1, Count(output, "> Warning: Cheat command used: this seeded run will not be ranked."));
        Assert.Contains("> God mode off", output);
        var integrity = player.Result()["Integrity"];
        Assert.True((bool)integrity["CheatsUsed"]);
        // CheatsActiveAtStart stays false because the cheat came after the world started.
        Assert.False((bool)integrity["CheatsActiveAtStart"]);
    }
}
