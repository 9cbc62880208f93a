/*
 * Starts the game once, types help and dr help, and checks three things: the load banner, default
 * settings in the written config file, and that dr's help line appears exactly once.
 */
namespace DailySeeds.Tests;

public class LoadTests
{
    [Fact]
    public void PluginLoadsBindsItsSettingsAndRegistersDrOnce()
    {
        using var player = new Player();
        string output = player.Play("help", "dr help");
        Assert.Contains("[Info   :Daily Seeds] Daily Seeds 0.2.1 loaded", output);
        string cfg = File.ReadAllText(Path.Combine(player.Dir, "BepInEx", "config", "dailyseeds.cu.cfg"));
        Assert.Contains("LocalSalt = dailyseeds-dev", cfg);
        Assert.Contains("InfoButtonRect = ", cfg);
        Assert.Single(System.Text.RegularExpressions.Regex.Matches(output, "> dr help - List the subcommands."));
    }
}
