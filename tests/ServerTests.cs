/*
 * Runs the game against a local leaderboard server and checks how seeded runs are started,
 * refused, cancelled, finished and listed online. Each test starts a Server and one or more
 * Players pointed at it; changing ServerUrl between plays, to a dead address, a wrong path prefix
 * or back again, lets one test move through reachable, unreachable and refusing servers. Messages
 * that cannot be sent wait in the outbox file and go out in their original order in a later
 * session.
 */
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;

namespace DailySeeds.Tests;

public class ServerTests
{
    internal static readonly string[] Tutorial = { ":tutorial", ":seconds 1", ":leave", ":seconds 1" };
    internal static readonly string[] Panel = { ":mouse 655 859", ":frames 2", ":click", ":wait", ":screen" };
    /// <summary>Waits for the messages on their way, dies, leaves and waits for the finish's answer.</summary>
    internal static readonly string[] Die = { ":wait", ":die", ":leave", ":seconds 1", ":wait" };
    /// <summary>
    /// Today's UTC date, read once when the class loads, matched against the attempts listing.
    /// </summary>
    internal static readonly string Today = DateTime.UtcNow.ToString("yyyy-MM-dd");
    /// <summary>
    /// Nothing answers at this address, so every call made to it fails as unreachable.
    /// </summary>
    const string Dead = "http://127.0.0.1:1";

    /// <summary>The seeded-run screen's daily start on a difficulty with the first character.</summary>
    internal static string[] Start(string difficulty) =>
        [":mouse 655 859", ":frames 2", ":click", ":press Daily", ":press Start", ":press " + difficulty, ":press Start",
         ":press Character0", ":press Start"];

    internal static void Set(Player player, string key, string value)
    {
        string cfg = Path.Combine(player.Dir, "BepInEx", "config", "dailyseeds.cu.cfg");
        // Rewrites one key = value line of the config in place; (?m) makes ^ and $ match at each
        // line, so only that key's line changes, and a key not in the file leaves it as it was.
        File.WriteAllText(cfg, Regex.Replace(File.ReadAllText(cfg), $"(?m)^{key} = .*$", $"{key} = {value}"));
    }

    /// <summary>Copies the save and its sidecar between the game's data folder and the game folder.</summary>
    internal static void CopySave(Player player, bool back)
    {
        foreach (string file in new[] { "save.sv", "dailyseeds_run.json" })
        {
            string live = Path.Combine(player.Dir, "persistent", file), kept = Path.Combine(player.Dir, file);
            // With back set, the kept files overwrite the live ones; otherwise the live files are
            // copied into the game folder, replacing older copies.
            File.Copy(back ? kept : live, back ? live : kept, true);
        }
    }

    [Fact]
    public void OnlineStartArmsTheServersRunAndAUsedAttemptIsMarkedLocally()
    {
        using var server = new Server();
        using var player = new Player { ServerUrl = server.Url };
        // The second start follows dr reset daily, which clears the local attempt record only; the
        // server still refuses it, and dr attempts then lists the attempt again, marked locally
        // from that refusal.
        string output = player.Play([.. Tutorial, .. Start("normal"), ":wait", "dr status", ":leave", ":seconds 1",
            "dr reset daily", .. Start("normal"), ":wait", "dr attempts"]);
        string id = Regex.Match(output, @"Armed Daily \S+ on Tough \(normal\), seed [0-9a-f]{16} \[server run (\w+)\]").Groups[1].Value;
        Assert.NotEmpty(id);
        Assert.Contains($"Steam ok, run {id}", output);
        // The server stored the run under the persona that came with the ticket.
        Assert.Equal("Player", (string)server.Get("/v1/runs/" + id)["persona"]);
        Assert.Contains("Reset today's daily attempts (1 removed).", output);
        Assert.Contains("Seeded run not started: Today's Tough attempt is already used (server).", output);
        Assert.Contains($"> Attempts: {Today}/normal", output);
    }

    [Fact]
    public void RefusedOnlineStartsOfferOfflinePlayOnlyWhenTheServerCannotRankIt()
    {
        using var player = new Player();
        player.Play(Tutorial);
        // A server requiring a newer mod version refuses the start, and the screen still offers
        // offline play.
        using (var outdated = new Server("--min-mod-version 9.0.0"))
        {
            player.ServerUrl = outdated.Url;
            string output = player.Play([.. Start("normal"), ":wait", ":screen"]);
            Assert.Contains("Seeded run not started: The leaderboard wants Daily Seeds 9.0.0 or newer (you have 0.2.1).", output);
            Assert.Contains("[screen] Play offline", output);
        }
        // An unreachable server also offers offline play, and choosing it arms the run on the
        // chosen difficulty with no server run.
        player.ServerUrl = Dead;
        string offline = player.Play([.. Start("relaxed"), ":wait", ":screen", ":press Offline", ":seconds 1", "dr status"]);
        Assert.Contains("Seeded run not started: Leaderboard server unreachable (", offline);
        Assert.Contains("[screen] Play offline", offline);
        Assert.Contains("on Relaxed (relaxed), seed ", offline);
        Assert.Contains("Steam ok, run offline", offline);

        using var server = new Server();
        // A wrong path prefix makes the server answer with an error, which counts as a refusal and
        // offers no offline play.
        player.ServerUrl = server.Url + "/x";
        string refused = player.Play([.. Start("paradise"), ":wait", ":screen"]);
        Assert.Contains("Seeded run not started: Server refused the run: No such call: POST /x/v1/runs/start", refused);
        Assert.DoesNotContain("Play offline", refused);

        player.ServerUrl = server.Url;
        // With DAILYSEEDS_STEAM_ID set, the server reports the ticket as not valid, yet offline
        // play is still offered and arms the run.
        player.Env["DAILYSEEDS_STEAM_ID"] = "42";
        string unknown = player.Play([.. Start("desolate"), ":wait", ":press Offline", ":seconds 1"]);
        Assert.Contains("Seeded run not started: Server refused the run: The Steam ticket is not valid.", unknown);
        Assert.Contains("on Desolate (desolate), seed ", unknown);
    }

    [Fact]
    public void ServerRunStartedWhileTheMenuIsLeftIsCancelledAndItsAttemptGivenBack()
    {
        using var server = new Server();
        using var player = new Player { ServerUrl = server.Url };
        // :start just after the online start leaves the menu while the run is being started; the
        // run the server created is cancelled, and the next daily start on the same difficulty
        // succeeds because the attempt was given back.
        string output = player.Play([.. Tutorial, "dr verbose on", .. Start("normal"), ":start", ":wait", ":seconds 1",
            ":leave", ":seconds 1", .. Start("normal"), ":wait"]);
        // Verbose logging prints each server call, which is how the cancel call and its status are
        // found.
        string cancelled = Regex.Match(output, @"> Server POST /v1/runs/(\w+)/cancel: 200").Groups[1].Value;
        Assert.NotEmpty(cancelled);
        // Only one run is armed, and it is not the cancelled one.
        Assert.Single(Regex.Matches(output, @"> Armed Daily"));
        Assert.DoesNotContain($"[server run {cancelled}]", output);
        Assert.Contains("[server run ", output);
        Assert.Contains("Seeded run started: Daily", output);
    }

    [Fact]
    public void FinishWithoutAnAnswerStaysQueuedIsResentFromTheResultsAndARefusalBecomesTheVerdict()
    {
        using var server = new Server();
        using var player = new Player { ServerUrl = server.Url };
        // Starts an online run and saves; the copy taken next lets the same save be finished a
        // second time at the end.
        player.Play([.. Tutorial, .. Start("normal"), ":wait", ":seconds 1", ":wait", ":saveexit", ":seconds 1"]);
        CopySave(player, back: false);

        player.ServerUrl = Dead;
        // With the server dead the finish cannot be sent: after twelve seconds it is still in the
        // outbox with one or two tries, and the local result has no server verdict.
        string queued = player.Play(":continue", ":seconds 1", ":die", ":leave", ":seconds 12", ":wait", "dr status");
        Assert.Contains("unsent messages 1,", queued);
        string outbox = Path.Combine(player.DataDir, "outbox.json");
        var item = Assert.Single(JArray.Parse(File.ReadAllText(outbox)));
        Assert.Equal("finish", (string)item["Kind"]);
        Assert.InRange((int)item["Attempts"], 1, 2);
        Assert.Equal(JTokenType.Null, player.Result()["Server"].Type);

        // Deleting the outbox loses the queued finish, yet the next session finds the result
        // without a verdict and queues it again, so the verdict still arrives.
        File.Delete(outbox);
        player.ServerUrl = server.Url;
        string sent = player.Play(":wait", "dr status");
        Assert.Contains("1 undelivered result(s) queued for the server again.", sent);
        var verdict = player.Result()["Server"];
        // The verdict is stored in the result and logged with its score, category and ranked
        // state.
        Assert.Contains($"Server: score {verdict["Score"]}, vanilla, ranked", sent);
        Assert.True((bool)verdict["Ranked"]);
        Assert.Equal("vanilla", (string)verdict["Category"]);
        Assert.Contains("unsent messages 0,", sent);

        // Finishing the restored copy sends a second finish for the same server run; the server
        // refuses it, and the refusal becomes the stored verdict, unranked with its reason.
        CopySave(player, back: true);
        string copy = player.Play([":continue", ":seconds 1", .. Die]);
        Assert.Contains("Server refused the finish of run", copy);
        verdict = player.Result()["Server"];
        Assert.False((bool)verdict["Ranked"]);
        Assert.Equal(new[] { "refused: already_finished" }, verdict["Reasons"].ToObject<string[]>());
    }

    [Fact]
    public void OutboxKeepsItsMessagesInOrderAcrossSessionsUntilTheServerAnswers()
    {
        using var server = new Server();
        using var player = new Player { ServerUrl = server.Url };
        string started = player.Play([.. Tutorial, .. Start("normal"), ":wait", ":seconds 1", ":wait", ":saveexit", ":seconds 1"]);
        string id = Regex.Match(started, @"\[server run (\w+)\]").Groups[1].Value;

        player.ServerUrl = Dead;
        // The descent's layer and the finish are both queued while offline, in the order they
        // happened.
        player.Play(":continue", ":seconds 1", ":descend", ":seconds 2", ":die", ":leave", ":seconds 1");
        string outbox = Path.Combine(player.DataDir, "outbox.json");
        Assert.Equal(new[] { "layer", "finish" }, JArray.Parse(File.ReadAllText(outbox)).Select(i => (string)i["Kind"]));

        player.ServerUrl = server.Url;
        // In a later session the queue drains without the results resend path, and the server
        // holds both layers in order.
        string sent = player.Play(":wait", ":seconds 11", ":wait");
        Assert.DoesNotContain("queued for the server again", sent);
        Assert.Empty(JArray.Parse(File.ReadAllText(outbox)));
        Assert.Equal(new[] { 0, 1 }, server.Get("/v1/runs/" + id)["layers"].Select(l => (int)l["biome"]));
        Assert.True((bool)player.Result()["Server"]["Ranked"]);
    }

    [Fact]
    public void LeaderboardPanelListsRankedRunsPerListAndOpensARunsDetails()
    {
        using var server = new Server();
        // Two players with different personas finish ranked runs; the second one also descends
        // once and ends up ranked first.
        using var bob = new Player { ServerUrl = server.Url, Env = { ["DAILYSEEDS_STEAM_PERSONA"] = "Bob" } };
        bob.Play([.. Tutorial, .. Start("normal"), ":wait", ":seconds 1", .. Die]);
        using var alice = new Player { ServerUrl = server.Url, Env = { ["DAILYSEEDS_STEAM_PERSONA"] = "Alice" } };
        alice.Play([.. Tutorial, .. Start("normal"), ":wait", ":seconds 1", ":descend", ":seconds 2", .. Die]);
        long score = (long)alice.Result()["Server"]["Score"];

        // A player on a newer game generation (determinism 4) finishes a run on the same leaderboard.
        using (var http = new HttpClient())
        {
            // Posts a JSON body straight to the server and parses the reply, blocking on each
            // task.
            JObject Post(string path, object body) => JObject.Parse(http.PostAsync(server.Url + path,
                new StringContent(JObject.FromObject(body).ToString())).Result.Content.ReadAsStringAsync().Result);
            // A run at a higher determinism on the same board makes the panel report that the game
            // was updated this period, as part 2 of 2.
            var run = Post("/v1/runs/start", new
            {
                ticket = Convert.ToHexString(Encoding.UTF8.GetBytes("steam:76561190000000042:Carol")), mode = "Daily",
                difficulty = "normal", modVersion = "0.3.0", gameVersion = "1.0.0", determinism = 4,
            });
            Post($"/v1/runs/{run["runId"]}/finish", new { token = (string)run["token"], record = new { Outcome = "Death" } });
        }

        // Each mark line is an unknown command, so splitting on its error message cuts the output
        // into the parts checked below, one per screen step.
        string[] parts = alice.Play([
            "dr verbose on", .. Panel, "mark", ":press Tab1", ":wait", ":screen", "mark", ":press Tab0", ":press Play1", ":wait",
            ":screen", "mark", ":press Play0", ":wait", ":press Row1", ":wait", ":screen", "mark", ":press Details", ":screen",
            ":press Row1", ":wait", ":screen", "mark", ":seconds 61", ":wait"]).Split("Unknown command 'mark'");
        // parts[0] is the default board, with ranks, names and the highlighted score, plus this
        // player's own runs.
        Assert.Matches(@"\[screen\] #1\s+\[screen\] Alice\s+\[screen\] <color=#ffc300>" + score + @"</color>.*\s+\[screen\] #2\s+\[screen\] Bob", parts[0]);
        Assert.Contains("[screen] Game updated this period: part 2 of 2.", parts[0]);
        Assert.Contains($"YOUR RUNS</color> | <color=#ffc300>{score}</color>", parts[0]);
        // parts[1]: the second tab asks for the prepared category, which is empty; parts[2] is the
        // multiplayer list, also empty.
        Assert.Contains("category=prepared", parts[1]);
        Assert.Contains("[screen] No ranked runs yet. Be the first.", parts[1]);
        Assert.Contains("GET /v1/leaderboard?multiplayer=1&", parts[2]);
        Assert.Contains("[screen] No ranked runs yet. Be the first.", parts[2]);
        // parts[3]: opening a row fetches that run's details, with names and mods wrapped in
        // noparse so rich-text tags inside them are not applied.
        Assert.Contains("> Server GET /v1/runs/", parts[3]);
        Assert.Matches(@"<noparse>Bob</noparse>.*MODS</color> \| <noparse>QoL Unknown</noparse>.*LAYERS.* \| 1: 00:00:00", parts[3]);
        // parts[4]: opening the same row again shows the details without a new request.
        Assert.Contains("[screen] Bob", parts[4]);
        Assert.Contains("<noparse>Bob</noparse>", parts[4]);
        Assert.DoesNotContain("GET /v1/runs/", parts[4]);
        // parts[5]: after waiting past a minute the board is fetched again.
        Assert.Contains("> Server GET /v1/leaderboard?multiplayer=0&", parts[5]);

        // Unreachable, error and disabled servers each get their own panel text, and when disabled
        // the locally kept own runs still show.
        alice.ServerUrl = Dead;
        Assert.Contains("[screen] Leaderboard server unreachable.", alice.Play(Panel));
        alice.ServerUrl = server.Url + "/x";
        Assert.Contains("[screen] Leaderboard error: No such call: GET /x/v1/leaderboard", alice.Play(Panel));
        Set(alice, "Enabled", "false");
        string disabled = alice.Play(Panel);
        Assert.Contains("[screen] Server disabled in the config (Server.Enabled).", disabled);
        Assert.Contains($"YOUR RUNS</color> | <color=#ffc300>{score}</color>", disabled);
    }
}
