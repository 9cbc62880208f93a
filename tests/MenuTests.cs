/*
 * Plays the menu side of the mod end to end through Player and checks the printed lines. It covers
 * the panorama and info buttons, their edit mode and saved placements, and the steps of the
 * seeded-runs screen. It also covers daily attempt limits, character unlocks, the guide and the dr
 * console commands. Inputs starting with a colon act on the game itself, while the others are
 * typed into its console; :screen lines come back prefixed [screen].
 */
using System.Text.RegularExpressions;

namespace DailySeeds.Tests;

public class MenuTests
{
    /// <summary>
    /// The tutorial must be played and left first. Without it, the character step shows "Finish the
    /// basic course (tutorial) first.", as the step-through test expects.
    /// </summary>
    static readonly string[] Tutorial = { ":tutorial", ":seconds 1", ":leave", ":seconds 1" };

    /// <summary>
    /// The text is escaped so brackets and bars in it match literally. The count is of
    /// non-overlapping matches.
    /// </summary>
    static int Count(string output, string text) => Regex.Matches(output, Regex.Escape(text)).Count;

    static string Cfg(Player player) => File.ReadAllText(Path.Combine(player.Dir, "BepInEx", "config", "dailyseeds.cu.cfg"));

    [Fact]
    public void PanoramaButtonShowsItsLabelOnHoverIsLockedUnderAVanillaOverlayAndOpensTheScreen()
    {
        using var player = new Player();
        string output = player.Play(":mouse 655 859", ":frames 30", ":screen",
            ":press Run Settings", ":frames 30", ":click", ":frames 12", ":screen",
            ":press Done", ":click", ":frames 12", ":screen");
        // The hover label appears only in the first dump, taken with the mouse resting on the
        // button at 655,859.
        Assert.Equal(1, Count(output, "[screen] Seeded runs | <size=70%>Daily · Weekly · Leaderboard</size>"));
        Assert.Equal(1, Count(output, "[screen] SEEDED RUNS"));
        // There is a single SEEDED RUNS, and it comes after the last dump of the Run Settings
        // overlay. So the click made while the overlay was up did not open the screen; only the
        // click after Done did.
        Assert.True(output.IndexOf("[screen] SEEDED RUNS") > output.LastIndexOf("[screen] Done"));
    }

    [Fact]
    public void SavedPoseOnAMissingLayerFallsBackToLayer7AndEditWaitsForReleasedKeysAndClosedConsole()
    {
        using var player = new Player();
        Directory.CreateDirectory(Path.Combine(player.Dir, "BepInEx", "config"));
        // The saved pose uses layer 12. This line must still be in the config at the end, because
        // the edit below is cancelled.
        File.WriteAllText(Path.Combine(player.Dir, "BepInEx", "config", "dailyseeds.cu.cfg"), "[UI]\nMenuButtonRect = 12;0;0;50;50\n");
        string output = player.Play("dr menu layers",
            ":hold LeftShift", "dr menu edit", ":wheel 1", ":frames 1", ":release LeftShift", ":frames 1",
            ":key BackQuote", ":wheel 1", ":frames 1", ":key BackQuote", ":frames 1", "dr menu layers",
            ":wheel 1", ":frames 1", "dr menu layers", ":key Escape", "dr menu layers");
        // Three listings show the fallback pose: before editing, after the wheel turns made while
        // Shift was held and while the console was open, and after Escape. Only the one turn made
        // with keys released and the console closed grows the button to 258 by 257.4.
        Assert.Equal(3, Count(output, "> Button: 7;-289.9;297;245.8;245.2"));
        Assert.Contains("> Button: 7;-289.9;297;258;257.4", output);
        Assert.Contains("> Menu button edit cancelled.", output);
        Assert.Contains("MenuButtonRect = 12;0;0;50;50", Cfg(player));
    }

    [Fact]
    public void MenuEditDragsResizesChangesLayerSavesOnEnterAndResetRestoresTheDefault()
    {
        using var player = new Player();
        string output = player.Play("dr menu edit", ":mouse 655 859", ":frames 2",
            ":hold mouse", ":frames 1", ":mouse 755 759", ":frames 1", ":release mouse",
            ":wheel 1", ":frames 1", ":hold LeftShift", ":wheel 1", ":frames 1", ":release LeftShift",
            ":hold LeftControl", ":wheel -1", ":frames 1", ":release LeftControl",
            ":key RightBracket", ":key RightBracket", ":key LeftBracket", ":screen", ":key Return",
            "dr menu edit info", ":mouse 825 789", ":frames 2", ":hold mouse", ":frames 1", ":mouse 900 700", ":frames 1",
            ":release mouse", ":wheel 1", ":frames 1", "dr menu edit", ":key Escape");
        // Two ']' presses and one '[' move the button from layer 7 to layer 8, and the edit banner
        // shows this before Return saves.
        Assert.Contains("[screen] <color=#5ff>EDIT layer 8</color>", output);
        Assert.Contains("> Menu button placement saved: 8;-205.9;220.1;266.3;240.3", output);
        Assert.Contains("> Menu button placement saved: 7;-60.9;161.3;94.5;94.5", output);
        Assert.Contains("MenuButtonRect = 8;-205.9;220.1;266.3;240.3", Cfg(player));
        Assert.Contains("InfoButtonRect = 7;-60.9;161.3;94.5;94.5", Cfg(player));

        // This is a new session. The click at 755,759, where the drag left the button, only hits
        // it if the saved placement was read back from the config.
        output = player.Play(":click 755 759", ":frames 12", ":screen", "dr menu reset", "dr menu layers");
        Assert.Contains("[screen] SEEDED RUNS", output);
        // After the reset both config values are empty, and the button is back at its default pose
        // on layer 7.
        Assert.Contains("> Button: 7;-304.9;319.1;241.5;240.9", output);
        Assert.Matches(@"(?m)^MenuButtonRect = $", Cfg(player));
        Assert.Matches(@"(?m)^InfoButtonRect = $", Cfg(player));
    }

    [Fact]
    public void ScreenStepsThroughModeDifficultyAndCharacterAndEscapeStepsBackThenFadesOut()
    {
        using var player = new Player();
        string output = player.Play(":click 655 859", ":frames 12", ":press Start",
            ":press Daily", ":press Start", ":press normal", ":press Start", ":press Character1", ":press Start",
            ":frames 2", ":screen", ":key Escape", ":frames 2", ":screen",
            ":press Step0", ":key Escape", ":screen", ":frames 12", ":screen");
        // Two of the four Start presses find no button. Character1 is missing too, since the
        // character step stays locked for a player who never finished the tutorial.
        Assert.Equal(2, Count(output, "[start] no button Start"));
        Assert.Contains("[start] no button Character1", output);
        Assert.Contains("[screen] 3  CHARACTER:  <color=#ffc300>Ace</color>", output);
        Assert.Contains("[screen] Alex \"Ace\" Morgan", output);
        Assert.Contains("[screen] [STR] 3   [RES] 2   [INT] 2", output);
        Assert.Contains("[screen] <color=#ff6060>Finish the basic course (tutorial) first.</color>", output);
        Assert.Contains("[screen] 2  DIFFICULTY:  <color=#ffc300>Tough</color>", output);
        Assert.Matches(@"\[screen\] Ends in \d\d:\d\d:\d\d", output);
        // Three of the four dumps show the screen. The last one, taken twelve frames after Escape
        // on the first step, finds it faded out.
        Assert.Equal(3, Count(output, "[screen] SEEDED RUNS"));
    }

    [Fact]
    public void UsedDailyAttemptIsStampedAndBlockedAndAnEndingUnlocksTheNextCharacter()
    {
        using var player = new Player();
        string output = player.Play(Tutorial.Concat(new[] { ":click 655 859", ":frames 12",
            ":press Daily", ":press Start", ":press normal", ":press Start", ":press Start", ":wait", ":press Offline",
            ":seconds 1", ":ending 1", ":leave", ":seconds 1", ":click 655 859", ":frames 12", ":screen",
            ":press Daily", ":press Start", ":press normal", ":press Start", ":press Step2", ":frames 2", ":screen",
            ":press relaxed", ":press Start", ":press Character1", ":frames 2", ":screen" }).ToArray());
        // The one finished Daily run on normal counts as one of six difficulties, and its attempt
        // is stamped as used.
        Assert.Contains("[screen] 1 of 6 difficulties played today", output);
        Assert.Contains("[screen] ATTEMPT USED", output);
        Assert.Contains("[screen] <color=#ff6060>Today's Tough attempt is used. Its leaderboard stays visible.</color>", output);
        Assert.Contains("[start] no button Start", output);
        // With the used difficulty selected, neither Start nor the Step2 jump exists. After
        // switching to relaxed, Character1 can be pressed because ending 1 unlocked it.
        Assert.Contains("[start] no button Step2", output);
        Assert.Contains("[screen] Dana \"Doc\" Reyes", output);
    }

    [Fact]
    public void GuideFromTheScreenScrollsByArrowsAndWheelOpensTheWebBoardAndReturnsToTheScreen()
    {
        using var player = new Player();
        string output = player.Play("dr menu open", ":frames 12", ":press Info", ":frames 2", ":screen", ":press Up",
            ":mouse 960 540", ":wheel -1", ":frames 1", ":press Up", ":press Up", ":press Down", ":press Up",
            ":press Web", ":press Close", ":frames 2", ":screen", ":press Info", ":key Escape", ":frames 12", ":screen");
        Assert.Equal(1, Count(output, "[screen] HOW DAILY SEEDS WORKS"));
        Assert.Equal(2, Count(output, "[start] no button Up"));
        Assert.Contains("[browser] https://leaderboard.example/leaderboard", output);
        Assert.Equal(3, Count(output, "[screen] SEEDED RUNS"));
    }

    [Fact]
    public void InfoButtonOpensTheGuideStraightAwayAndClosingItClosesTheScreen()
    {
        using var player = new Player();
        string output = player.Play(":mouse 825 789", ":frames 2", ":click", ":frames 12", ":screen",
            ":press Close", ":frames 12", ":screen");
        Assert.Equal(1, Count(output, "[screen] HOW DAILY SEEDS WORKS"));
        // Each title appears once in total. A second SEEDED RUNS after Close would mean the guide
        // went back to the screen, as it does when opened from the screen.
        Assert.Equal(1, Count(output, "[screen] SEEDED RUNS"));
    }

    [Fact]
    public void DrAnswersEachSubcommandOnTheMenu()
    {
        using var player = new Player();
        string output = player.Play("dr", "dr status", "runsetting startingHealth 90", "dr status", "dr seed", "dr hash",
            "dr layers", "dr attempts", "dr cancel", "dr qol", "dr world", "dr menu", "dr verbose", "dr console maybe",
            "dr reset", "dr reset all", "dr bogus", "dr menu open", ":frames 12", ":screen");
        Assert.Contains("> dr console - console on|off: mirror the mod's messages to this console.", output);
        Assert.Contains("> Menu difficulty: Tough (normal)", output);
        // After runsetting startingHealth 90, the menu difficulty turns custom and names the
        // changed value next to its preset of 100.
        Assert.Contains("> Menu difficulty: custom - normal: startingHealth=90 (preset 100)", output);
        Assert.Contains("> Active: none", output);
        Assert.Contains("> No active seeded run.", output);
        Assert.Contains("> No world loaded.", output);
        Assert.Contains("> No layers recorded.", output);
        Assert.Contains("> No daily attempts recorded.", output);
        Assert.Contains("> Nothing armed.", output);
        Assert.Contains("> QoL settings: 13", output);
        Assert.Contains("> No CUCoreLib world settings (CUCoreLib 1.2+ not installed).", output);
        Assert.Contains("> dr menu open | layers | edit [info] | reset", output);
        Assert.Contains("> Verbose log: OFF", output);
        Assert.Contains("> Use on or off.", output);
        // dr reset with no argument prints its usage, and dr reset all with nothing stored removes
        // 0.
        Assert.Contains("> Usage: dr reset daily | dr reset all", output);
        Assert.Contains("> Reset all daily attempts (0 removed).", output);
        Assert.Contains("> Unknown subcommand 'bogus'. Try 'dr help'.", output);
        Assert.Contains("[screen] SEEDED RUNS", output);
    }

    [Fact]
    public void DrAnswersDuringASeededRunAndResetForgetsTodaysAttempt()
    {
        // The --worldsettings switch makes dr world list 3 world settings instead of reporting
        // CUCoreLib missing.
        using var player = new Player { Switches = "--worldsettings" };
        string output = player.Play(Tutorial.Concat(new[] { "dr menu open", ":frames 12",
            ":press Daily", ":press Start", ":press normal", ":press Start", ":press Start", ":wait", ":press Offline",
            ":seconds 1", "dr status", "dr seed", "dr hash", "dr layers", "dr attempts", "dr world",
            ":leave", ":seconds 1", "dr reset daily", "dr attempts" }).ToArray());
        // The run seed is read from the Armed line as 16 hex digits and then expected in the
        // status and seed replies.
        string seed = Regex.Match(output, "Armed Daily \\S+ on Tough \\(normal\\), seed ([0-9a-f]{16})").Groups[1].Value;
        Assert.Matches($"> Active: Daily \\S+/normal, seed {seed}, layers 1,", output);
        string layerSeed = Regex.Match(output, $"> run seed {seed}, layer seed ([0-9a-f]{{16}})").Groups[1].Value;
        Assert.NotEmpty(layerSeed);
        Assert.Matches("> blocks=[0-9a-f]{16} fluid=[0-9a-f]{16}", output);
        Assert.Contains($"> L0 seed={layerSeed} blocks=", output);
        Assert.Matches("> Attempts: \\d{4}-\\d\\d-\\d\\d/normal", output);
        Assert.Contains("> World settings: 3", output);
        // Only the attempt of today's Daily run is removed, so the following dr attempts finds
        // none.
        Assert.Contains("> Reset today's daily attempts (1 removed).", output);
        Assert.Contains("> No daily attempts recorded.", output);
    }

    [Fact]
    public void VerboseAndConsoleSwitchesGateTheMirroredLinesButNotTheReplies()
    {
        using var player = new Player();
        Directory.CreateDirectory(player.DataDir);
        // An unparsable attempt log makes each dr attempts call warn, while it still replies as if
        // no attempts were recorded.
        File.WriteAllText(Path.Combine(player.DataDir, "attempts.json"), "{broken");
        string output = player.Play("dr attempts", "dr verbose on", "dr menu reset", "dr verbose off", "dr menu reset",
            "dr console off", "dr attempts");
        Assert.Contains("> Warning: Attempt log unreadable: ", output);
        // Verbose is on only for the first dr menu reset, so its line is logged once with the
        // [verbose] tag and mirrored once.
        Assert.Equal(1, Count(output, "[Info   :Daily Seeds] [verbose] Menu button on parallax layer 7 at 7;-304.9;319.1;241.5;240.9"));
        Assert.Equal(1, Count(output, "> Menu button on parallax layer 7 at 7;-304.9;319.1;241.5;240.9"));
        // Both dr attempts calls write the warning to the log. The second comes after dr console
        // off, so only the first is mirrored with the > prefix, while the replies themselves
        // appear both times.
        Assert.Equal(2, Count(output, "[Warning:Daily Seeds] Attempt log unreadable: "));
        Assert.Equal(1, Count(output, "> Warning: Attempt log unreadable: "));
        Assert.Equal(2, Count(output, "> No daily attempts recorded."));
        // The console switch is saved to the config file.
        Assert.Contains("ConsoleOutput = false", Cfg(player));
    }
}
