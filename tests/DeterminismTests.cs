/*
 * Checks that a seeded run's layers can be reproduced. Two runs on one fixed seed must give
 * identical layer seeds and block and entity hashes, and another seed must give different ones. A
 * layer entered again from an older save must be flagged and leave the run unranked. Both tests
 * drive the game through Player, whose data folder persists across Play calls, and read its result
 * JSON per run. Start, Set, Tutorial, Die and CopySave come from ServerTests.
 */
using Newtonsoft.Json.Linq;
using static DailySeeds.Tests.ServerTests;

namespace DailySeeds.Tests;

public class DeterminismTests
{
    static readonly string[] ThreeLayers = [.. Start("normal"), ":seconds 3", ":descend", ":seconds 1", ":descend", ":seconds 1"];
    static readonly string[] End = [":die", ":leave", ":seconds 1"];

    /// <summary>
    /// Builds one fingerprint per layer and joins them in order with ';'. Equal strings therefore
    /// mean the same depth, seed and hashes for every layer, in the same order.
    /// </summary>
    static string Layers(JObject result) =>
        string.Join(";", result["Layers"].Select(l => $"{l["BiomeDepth"]} {l["LayerSeed"]} {l["BlocksHash"]} {l["EntitiesHash"]}"));

    [Fact]
    public void SameSeedGivesTheSameLayerFingerprintsAndAnotherSeedOthers()
    {
        using var player = new Player();
        player.Play(Tutorial);
        Set(player, "SeedOverride", "same");
        Set(player, "IgnoreAttemptLimit", "true");
        Set(player, "DumpEntities", "true");
        Set(player, "LoadoutGraceSeconds", "2");
        // The dr commands are typed while the first run is on its third layer, so the lines they
        // print are checked against Layers[2] below.
        string output = player.Play([.. ThreeLayers, "dr seed", "dr hash", "dr layers", .. End, .. ThreeLayers, .. End]);
        var runs = player.Results();
        Assert.Equal(2, runs.Count);
        Assert.Equal(3, runs[0]["Layers"].Count());
        Assert.Equal(Layers(runs[0]), Layers(runs[1]));

        var first = runs[0];
        var deepest = first["Layers"][2];
        Assert.Contains($"> run seed {first["RunSeed"]}, layer seed {deepest["LayerSeed"]}", output);
        Assert.Contains($"> blocks={deepest["BlocksHash"]} fluid=", output);
        Assert.Contains($"> L2 seed={deepest["LayerSeed"]} blocks={deepest["BlocksHash"]} entities={deepest["EntitiesHash"]}", output);
        Assert.Contains("    entities: blocks=", output);

        string dump = Path.Combine(player.DataDir, "entities", $"{first["PeriodId"]}_normal_{first["RunId"]}_L2.txt");
        var lines = File.ReadAllLines(dump);
        Assert.Equal((int)deepest["EntityCount"], lines.Length);
        Assert.Equal(lines.Order(StringComparer.Ordinal), lines);
        // Six dump files are expected: three layers for each of the two runs on the fixed seed.
        Assert.Equal(6, Directory.GetFiles(Path.Combine(player.DataDir, "entities")).Length);

        var start = first["StartLoadout"];
        var settled = first["SettledLoadout"];
        Assert.True((float)settled["GameTime"] - (float)start["GameTime"] >= 2f);
        Assert.Equal(start["Items"].ToString(), settled["Items"].ToString());

        Set(player, "SeedOverride", "other");
        player.Play([.. Start("normal"), ":seconds 3", .. End]);
        // Both earlier runs share the fixed seed's RunSeed, so exactly one of the three results
        // differs.
        var other = player.Results().Single(r => r["RunSeed"].ToString() != (string)first["RunSeed"]);
        Assert.NotEqual((string)first["Layers"][0]["BlocksHash"], (string)other["Layers"][0]["BlocksHash"]);
        Assert.NotEqual((string)first["Layers"][0]["EntitiesHash"], (string)other["Layers"][0]["EntitiesHash"]);
    }

    [Fact]
    public void ServerRunSendsItsLayersAndALayerReplayedFromAnOlderSaveIsFlagged()
    {
        using var server = new Server();
        using var player = new Player { ServerUrl = server.Url };
        player.Play([.. Tutorial, .. Start("normal"), ":wait", ":seconds 1", ":wait", ":saveexit", ":seconds 1"]);
        CopySave(player, back: false);
        string deeper = player.Play(":continue", ":seconds 1", ":descend", ":seconds 1", ":wait", ":saveexit", ":seconds 1");
        Assert.DoesNotContain("already played", deeper);

        CopySave(player, back: true);
        string replay = player.Play([":continue", ":seconds 1", ":descend", ":seconds 1", .. Die]);
        Assert.Contains("Warning: Server: this layer was already played in this run (older save loaded); the run is unranked.", replay);
        var result = player.Result();
        Assert.Contains("layer replayed", result["Server"]["Reasons"].ToObject<string[]>());
        var layers = server.Get($"/v1/runs/{result["ServerRunId"]}")["layers"];
        // There are two entries for biome 1: the layer played again from the older save was sent
        // as well as the first visit.
        Assert.Equal(new[] { 0, 1, 1 }, layers.Select(l => (int)l["biome"]));
    }
}
