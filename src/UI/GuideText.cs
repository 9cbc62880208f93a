/*
 * Holds the static text for the seeded-run screen's guide: an ordered array of heading and body
 * pairs, plus the leaderboard address. Bodies use \n for line breaks and Unity rich-text color
 * tags, which take effect only where the displaying text component has rich text enabled. Nothing
 * here enforces the attempt, scoring or ranking rules the text describes, so a change to those
 * rules elsewhere needs a matching edit to this wording.
 */
namespace DailySeeds.UI
{
    /// <summary>
    /// Guide contents for the seeded-run screen.
    /// </summary>
    internal static class GuideText
    {
        /// <summary>
        /// Declared const so the last section can splice it into its body as a compile-time
        /// constant; being public, other code can read the same address.
        /// </summary>
        public const string LeaderboardUrl = "https://leaderboard.example/leaderboard";

        /// <summary>
        /// By the Score text, a run that goes 300 m down in 1000 in-game seconds without finishing
        /// layer 10 would score 300 times 10 minus 1000, which is 2000. The Leaderboards body lists
        /// the board-selection criteria in priority order, from solo or multiplayer first to
        /// difficulty last, so any reordering there changes the stated rule. readonly fixes only
        /// the array reference; its elements can still be replaced at runtime.
        /// </summary>
        public static readonly (string Heading, string Body)[] Sections =
        {
            ("Daily Seeds",
                "Every player gets the same world and competes on one leaderboard.\n" +
                "<color=#ffc300>Daily</color>: a new world every day (UTC). One attempt per difficulty.\n" +
                "<color=#ffc300>Weekly</color>: a new world every Monday (UTC). Unlimited attempts, your best run counts."),
            ("How to play",
                "Pick a mode and a difficulty, press Next, choose your character and press Start.\n" +
                "Each difficulty (Tough, Relaxed, Paradise, Desolate, Unchipped, Endless) has its own world and its own leaderboard. You can select a difficulty you already played today to look at its leaderboard; only starting it is blocked.\n" +
                "Click a leaderboard row to see the mods and layers of that run."),
            ("Score",
                "+10 per metre on the way down (layers 1 to 10).\n" +
                "+20000 for finishing layer 10 and starting the climb back up.\n" +
                "+2000 for reaching an ending (the credits).\n" +
                "-1 per second of in-game time. The game's own time skip is allowed and counts as in-game time.\n" +
                "In Endless, depth is everything. Equal scores go to whoever finished first."),
            ("Saving and continuing",
                "Use the normal save and exit at the end of a layer to continue later, with the vanilla Continue button or the Continue card on the seeded-run screen.\n" +
                "Continue before the period ends and with the same mods. Loading an older copy of the save, or changing mods in between, makes the run unranked."),
            ("Leaderboards",
                "Every result lands on exactly one board, chosen in this order:\n" +
                "1. <color=#ffc300>Solo or Multiplayer</color>: runs played in a Casualties Together session have their own boards.\n" +
                "2. <color=#ffc300>Daily or Weekly</color>.\n" +
                "3. <color=#ffc300>Vanilla, Prepared or Modded</color>. Vanilla: no mods that change the game (libraries and approved fixes are fine). Prepared: loadout mods that change your starting gear. Modded: any other gameplay mod, even together with a loadout mod. Mods the server does not know yet count as Modded until they are reviewed.\n" +
                "4. <color=#ffc300>Difficulty</color>.\n" +
                "Daily attempts are counted separately for solo and multiplayer.\n" +
                "QoL Unknown is required: it generates the seeded world. With its default options the run stays Vanilla; its gameplay options put the run on the Modded boards."),
            ("Fair play",
                "A run is not ranked if cheats or console commands that disable achievements were used, if multiplayer cheats (the lobby rule sv_cheats) were on, if the run settings differ from the chosen preset, if an older save was loaded, or if mods or game files changed during the run. Suspicious results can be removed by moderation."),
            ("Multiplayer",
                "The host starts the seeded run from this screen, then launches it from the lobby as usual. Players who join do not need Daily Seeds. The run is recorded once, for the host."),
            ("Offline",
                "If the leaderboard server cannot be reached, you can still play the period offline. Offline runs use a local world and are never ranked."),
            ("Game updates",
                "If a game update changes how worlds are generated, the running leaderboards close and new ones start, with fresh Daily attempts. Updates that do not touch world generation change nothing."),
            ("Data sent to the server",
                "Your SteamID, to confirm the game is yours. It is never shown.\n" +
                "Your Steam name and avatar, shown on the leaderboard.\n" +
                "The list of installed mods (name, version, file hash), the game version, the run statistics and a fingerprint of each generated layer.\n" +
                "Nothing else is collected."),
            ("Leaderboard on the web", "<color=#ffc300>" + LeaderboardUrl + "</color>")
        };
    }
}
