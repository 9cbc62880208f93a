/*
 * Drives a full game process through scripted input and checks what a seeded run leaves behind:
 * log lines, screen text, the save sidecar, the journal and the result records. Each test builds a
 * Player, plays a script, then reads the files written; later Play calls on the same Player go on
 * from those files, so the order of plays inside a test matters. Tutorial and Daily are reused
 * prefixes, because a seeded run cannot start before the tutorial is done and Daily arms an
 * offline daily run on the normal difficulty.
 */
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;

namespace DailySeeds.Tests;

public class RunTests
{
    static readonly string[] Tutorial = { ":tutorial", ":seconds 1", ":leave", ":seconds 1" };
    static readonly string[] Daily = { ":mouse 655 859", ":frames 2", ":click", ":press Daily", ":press Start", ":press normal",
        ":press Start", ":press Character0", ":press Start", ":wait", ":press Offline", ":seconds 3" };

    /// <summary>
    /// Flattens single lines and line arrays into one script; a string is IEnumerable&lt;char&gt;,
    /// not IEnumerable&lt;string&gt;, so it falls through to the cast branch.
    /// </summary>
    static string[] Lines(params object[] parts) => parts.SelectMany(p => p as IEnumerable<string> ?? new[] { (string)p }).ToArray();

    static string Persistent(Player player, string file) => Path.Combine(player.Dir, "persistent", file);

    static JObject Json(string path) => JObject.Parse(File.ReadAllText(path));

    [Fact]
    public void TrackerFollowsOptionsDepthLoadoutAndRevive()
    {
        using var player = new Player();
        // Nine quick descents and one more after a pause feed the depth stats; the death followed
        // by a revive checks that the run stays open, and the final leave ends it as Abandoned.
        string output = player.Play(Lines(Tutorial, Daily, "setting qol.game.disableradline true", ":seconds 31",
            Enumerable.Repeat(new[] { ":descend", ":frames 10" }, 9).SelectMany(x => x), ":seconds 2", ":descend", ":seconds 10",
            ":die", ":seconds 2", ":revive", ":seconds 2", ":leave", ":seconds 1"));

        // A gameplay option of the required mod switched on mid-run is logged and kept in
        // ModdedOptions.
        Assert.Contains("QoL Unknown gameplay option switched on during the seeded run (qol.game.disableradline)", output);
        Assert.Contains("[Info   :Daily Seeds] Player revived; run continues.", output);
        var r = player.Result();
        Assert.Equal("Abandoned", (string)r["Outcome"]);
        Assert.Equal(new[] { "qol.game.disableradline" }, r["Integrity"]["ModdedOptions"].ToObject<string[]>());
        // The start loadout lacks the radio while the settled loadout has it, so the two snapshots
        // come from different moments of the run.
        Assert.DoesNotContain("radio", r["StartLoadout"]["Items"].ToObject<string[]>());
        Assert.Contains("radio", r["SettledLoadout"]["Items"].ToObject<string[]>());
        // MaxDepthMeters and MaxDescentDepthMeters are separate stats, checked as ranges: 500 to
        // 550 for the first and 450 to 499 for the second.
        Assert.Equal(10, (int)r["DeepestBiome"]);
        Assert.InRange((float)r["MaxDepthMeters"], 500f, 550f);
        Assert.InRange((float)r["MaxDescentDepthMeters"], 450f, 499f);
    }

    [Fact]
    public void MultiplayerCheatRuleUnranksOnceAndTheSaveGetsItsOwnSidecar()
    {
        using var player = new Player { Switches = "--coop" };
        // Cheats go on, off and on again in one run, which shows the unranked warning is raised
        // once rather than once per toggle.
        string output = player.Play(Lines(Tutorial, ":host", Daily, ":launch", ":seconds 2", ":cheats on", ":seconds 3",
            ":cheats off", ":cheats on", ":seconds 2", ":saveexit", ":seconds 1"));

        Assert.Single(Regex.Matches(output, @"\[alert\] Multiplayer cheats were turned on: this seeded run will not be ranked\."));
        Assert.Single(Regex.Matches(output, @"\[Warning:Daily Seeds\] Multiplayer cheats were turned on"));
        // A multiplayer save gets its sidecar under its own file name, and the single-player
        // sidecar is never created.
        Assert.False(File.Exists(Persistent(player, "dailyseeds_run.json")));
        var record = Json(Persistent(player, "dailyseeds_run_mp.json"))["Record"];
        Assert.True((bool)record["Integrity"]["HostedMultiplayer"]);
        Assert.Equal(new[] { "multiplayer cheat rule on (sv_cheats / AllowClientCheatCommands)" }, record["Integrity"]["Notes"].ToObject<string[]>());

        // Hosting and continuing resumes from the multiplayer sidecar as load #1, and that sidecar
        // is removed once resumed.
        output = player.Play(":host", ":continue", ":seconds 2", ":leave", ":seconds 1");
        Assert.Contains($"Resumed seeded run {record["PeriodId"]}/normal (load #1).", output);
        Assert.False(File.Exists(Persistent(player, "dailyseeds_run_mp.json")));
        // Cheats recorded before the save carry into the finished result.
        Assert.True((bool)player.Result()["Integrity"]["CheatsUsed"]);
    }

    [Fact]
    public void HudShowsRunAndTagsUnlessSwitchedOff()
    {
        using var player = new Player();
        // god is a cheat command and the option is a modded one, so the HUD line carries the
        // OFFLINE, MODDED and UNRANKED tags together.
        string output = player.Play(Lines(Tutorial, Daily, "setting qol.game.disableradline true", "god", ":seconds 2", ":screen",
            ":saveexit", ":seconds 1"));
        string period = (string)Json(Persistent(player, "dailyseeds_run.json"))["Record"]["PeriodId"];
        Assert.Contains($"[screen] DAILY {period} · Tough <color=#9a9a9a>OFFLINE</color> <color=orange>MODDED</color> " +
                        "<color=#ff6060>UNRANKED</color>", output);

        // Flipping ShowHud in the config between plays hides the HUD for the resumed run while the
        // run itself still resumes.
        string cfg = Path.Combine(player.Dir, "BepInEx", "config", "dailyseeds.cu.cfg");
        File.WriteAllText(cfg, File.ReadAllText(cfg).Replace("ShowHud = true", "ShowHud = false"));
        output = player.Play(":continue", ":seconds 2", ":screen", ":leave", ":seconds 1");
        Assert.Contains("Resumed seeded run", output);
        Assert.DoesNotContain("[screen] DAILY " + period, output);
    }

    [Fact]
    public void RunEndsAsEndingDeathOrAbandonedAndWritesItsResult()
    {
        using var player = new Player();
        Directory.CreateDirectory(Path.Combine(player.Dir, "BepInEx", "config"));
        // IgnoreAttemptLimit lets three daily runs start in one period; otherwise a second start
        // on the same difficulty is refused as a used attempt.
        File.WriteAllText(Path.Combine(player.Dir, "BepInEx", "config", "dailyseeds.cu.cfg"), "[Debug]\nIgnoreAttemptLimit = true\n");
        string output = player.Play(Lines(Tutorial,
            Daily, ":ending 2", ":seconds 1", ":leave", ":seconds 1",
            Daily, "runsetting startingHealth 90", ":die", ":seconds 2", ":leave", ":seconds 1",
            Daily, ":quit"));

        Assert.Contains("[Info   :Daily Seeds] Ending reached: EndingEscape", output);
        // Each of the three runs logs the offline notice once, so exactly three are expected.
        Assert.Equal(3, Regex.Matches(output, @"\[Info   :Daily Seeds\] Offline run: the result stays local and is not ranked\.").Count);
        // All three runs share one seed because period, difficulty and salt stay the same, so the
        // seed is taken from the first Armed line.
        string seed = Regex.Match(output, @"Armed Daily \S+ on Tough \(normal\), seed ([0-9a-f]{16}) \[offline, unranked\]").Groups[1].Value;
        // Keying by outcome also asserts that the three outcomes differ, since ToDictionary throws
        // on a duplicate key.
        var results = player.Results().ToDictionary(r => (string)r["Outcome"]);
        Assert.Equal(new[] { "Abandoned", "Death", "EndingEscape" }, results.Keys.Order());
        foreach (var r in results.Values)
        {
            Assert.True((bool)r["Offline"]);
            Assert.Equal(JTokenType.Null, r["ServerRunId"].Type);
            Assert.Equal(seed, (string)r["RunSeed"]);
            Assert.Equal("normal", (string)r["Difficulty"]);
            Assert.NotEqual(JTokenType.Null, r["FinishedUtc"].Type);
            Assert.Single(r["Layers"]);
        }
        var death = results["Death"]["Integrity"];
        // Only the run whose startingHealth was set to 90 is marked modified, and its note carries
        // the same mismatch text that Difficulty.Detect produces.
        Assert.True((bool)death["RunSettingsModified"]);
        Assert.Equal(new[] { "settings at finish: custom (normal: startingHealth=90 (preset 100))" }, death["Notes"].ToObject<string[]>());
        Assert.False((bool)results["Abandoned"]["Integrity"]["RunSettingsModified"]);
    }

    [Fact]
    public void SaveAndExitResumesWithItsChecks()
    {
        using var player = new Player();
        // Autosave, then save and exit; the screen grabs before and after clicking the seeded-run
        // button show the saved-run labels in the menu.
        string output = player.Play(Lines(Tutorial, Daily, ":autosave", ":seconds 1", ":saveexit", ":seconds 3", ":screen",
            ":mouse 655 859", ":frames 2", ":click", ":screen"));
        string sidecar = Persistent(player, "dailyseeds_run.json"), save = Persistent(player, "save.sv");
        var record = Json(sidecar)["Record"];
        string period = (string)record["PeriodId"], runId = (string)record["RunId"];
        // The resume deadline is 00:00 UTC on the day after the start date, the end of the daily
        // period.
        DateTime deadline = ((DateTime)record["StartedUtc"]).Date.AddDays(1);
        Assert.Single(Regex.Matches(output, Regex.Escape($"[alert] Seeded run saved. Resume it before {deadline:yyyy-MM-dd} 00:00 UTC")));
        // The journal lives in the data folder, keyed by run id, and counts this suspend while
        // Resumed stays false.
        var journal = Json(Path.Combine(player.DataDir, "journal.json"))[runId];
        Assert.Equal(1, (int)journal["Suspends"]);
        Assert.False((bool)journal["Resumed"]);
        Assert.Matches($@"\[screen\] Saved run: \S+ \| <size=70%><color=#ffc300>Seeded: Daily {period} · Tough</color></size>", output);
        Assert.Contains($"[screen] Continue seeded run: <color=#ffc300>Daily {period} · Tough</color>", output);
        // Copies of the save and its sidecar are kept so the same save can be loaded a second time
        // later.
        string copy = Path.Combine(player.Dir, "copy");
        Directory.CreateDirectory(copy);
        File.Copy(save, Path.Combine(copy, "save.sv"));
        File.Copy(sidecar, Path.Combine(copy, "sidecar.json"));

        player.Switches = "--coop";
        // Resuming under the coop switch adds a plugin, so the resume notes list it, the changed
        // patch owners and the disabled achievements, and the run is flagged ModsChangedOnResume;
        // the sidecar is gone afterwards.
        output = player.Play("god", ":mouse 655 859", ":frames 2", ":click", ":press Continue", ":seconds 2", ":host", ":seconds 2", ":quit");
        Assert.Contains("Multiplayer session detected during seeded run: Multiplayer category.", output);
        var r = player.Result();
        Assert.Equal("Abandoned", (string)r["Outcome"]);
        Assert.Equal(new[] { "plugin added: CasualtiesMP", "Harmony patch owners changed", "achievements disabled at resume" },
            r["Resumes"][0]["Notes"].ToObject<string[]>());
        Assert.True((bool)r["Integrity"]["ModsChangedOnResume"]);
        Assert.False(File.Exists(sidecar));

        // The restored copy gets a sidecar whose start is three days back and whose integrity is
        // cleared, making the resume both late and a repeat load; both flags are set, while the
        // cleared integrity leaves ModsChangedOnResume false.
        File.Copy(Path.Combine(copy, "save.sv"), save, true);
        var old = Json(Path.Combine(copy, "sidecar.json"));
        old["Record"]["StartedUtc"] = DateTime.UtcNow.AddDays(-3);
        old["Record"]["Integrity"] = null;
        File.WriteAllText(sidecar, old.ToString());
        player.Switches = "";
        output = player.Play(":continue", ":seconds 2", ":leave", ":seconds 1");
        Assert.Contains($"Period {DateTime.UtcNow.AddDays(-3):yyyy-MM-dd} has ended", output);
        Assert.Contains("This save was already loaded or is an older copy: this run will not be ranked.", output);
        var integrity = player.Result()["Integrity"];
        Assert.True((bool)integrity["ResumedAfterPeriodEnd"]);
        Assert.True((bool)integrity["SaveRestoreSuspected"]);
        Assert.False((bool)integrity["ModsChangedOnResume"]);
    }

    [Fact]
    public void SidecarResumesOnlyTheSaveItWasWrittenFor()
    {
        using var player = new Player();
        string saved = player.Play(Lines(Tutorial, Daily, "dr hash", ":saveexit", ":seconds 1"));
        // One appended byte changes the save file so the sidecar no longer matches it: the save
        // still loads with the same blocks hash, but no seeded run resumes and no result is
        // written.
        File.AppendAllText(Persistent(player, "save.sv"), " ");
        string output = player.Play(":continue", ":seconds 2", "dr hash", ":leave", ":seconds 1");
        Assert.Equal(Regex.Match(saved, @"blocks=\w+").Value, Regex.Match(output, @"blocks=\w+").Value);
        Assert.DoesNotContain("Save belongs to seeded run", output);
        Assert.DoesNotContain("Resumed seeded run", output);
        Assert.Empty(player.Results());
    }
}
