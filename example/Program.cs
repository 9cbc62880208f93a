// The start: does what the mod loader and the game's executable do, and no more. It makes the game
// folder, boots the engine stand-in, shows the main menu, lets the loader stand-in load every plug-in
// in BepInEx/plugins, then reads lines from standard input: a line is typed into the game's console,
// a line starting with ':' is the player's hand on the game (":help" lists them).
using System.Globalization;
using System.Text.RegularExpressions;
using BepInEx.Bootstrap;
using UnityEngine;

static class Program
{
    /// <summary>
    /// Printed by the default case, so an unknown word or a lone ':' shows it.
    /// </summary>
    const string Help = ":frames N | :seconds N | :wait | :mouse X Y | :click [X Y] | :wheel N | :key NAME | :hold NAME|mouse | " +
        ":release NAME|mouse | :press BUTTON | :screen | :start | :continue | :tutorial | :descend | :die | :revive | :ending N | " +
        ":autosave | :saveexit | :leave | :host | :lobby | :launch | :client | :solo | :cheats on|off | :quit | :help; " +
        "any other line is typed into the game's console";

    /// <summary>
    /// Returns 2 after printing usage when no game folder is given. Otherwise it returns 0, either
    /// at the end of input or on ":quit".
    /// </summary>
    static int Main(string[] args)
    {
        if (args.Length == 0)
        {
            Console.WriteLine("usage: DailySeeds.Example GAME_DIR [--coop] [--worldsettings] [--prepared] [--no-qol] [--server URL]");
            return 2;
        }
        string gameDir = Path.GetFullPath(args[0]);
        // The flags are matched anywhere in args, so their order does not matter.
        bool coop = args.Contains("--coop");
        int serverAt = Array.IndexOf(args, "--server");
        string serverUrl = serverAt >= 0 && serverAt + 1 < args.Length ? args[serverAt + 1] : null;

        // The game folder, with the plug-ins the build put beside this program.
        string plugins = Path.Combine(gameDir, "BepInEx", "plugins");
        string config = Path.Combine(gameDir, "BepInEx", "config");
        string managed = Path.Combine(gameDir, "Game_Data", "Managed");
        foreach (string dir in new[] { plugins, config, Path.Combine(gameDir, "BepInEx", "patchers"), managed })
            Directory.CreateDirectory(dir);
        string bin = AppContext.BaseDirectory;
        // Overwriting lets repeated runs reuse the same game folder.
        File.Copy(Path.Combine(bin, "Assembly-CSharp.dll"), Path.Combine(managed, "Assembly-CSharp.dll"), true);
        // DailySeeds.dll is always installed; the flags add or leave out the others.
        var wanted = new List<string> { "DailySeeds.dll" };
        if (!args.Contains("--no-qol")) wanted.Add("QoL_Unknown.dll");
        if (args.Contains("--worldsettings")) wanted.Add("CUCoreLib.dll");
        if (args.Contains("--prepared")) wanted.Add("CasPrepared.dll");
        // Deleting every plug-in first means a DLL copied by an earlier run with other flags is
        // not loaded this time.
        foreach (string file in Directory.GetFiles(plugins, "*.dll"))
            File.Delete(file);
        foreach (string name in wanted)
            File.Copy(Path.Combine(bin, "plugins", name), Path.Combine(plugins, name), true);
        // This one is copied from the program's own folder, not from its plugins subfolder.
        if (coop) File.Copy(Path.Combine(bin, "CasualtiesMP.dll"), Path.Combine(plugins, "CasualtiesMP.dll"), true);
        // The config is written before Chainloader.Start, so the address is already in the file
        // when the plug-ins load.
        PointServerAt(Path.Combine(config, "dailyseeds.cu.cfg"), serverUrl ?? "http://127.0.0.1:5080");

        EngineHost.Boot(gameDir);
        Game.Boot();
        Chainloader.Initialize(gameDir);
        Chainloader.Start();
        // One frame runs before any input is read.
        EngineHost.Frame();

        string line;
        while ((line = Console.ReadLine()) != null)
        {
            line = line.Trim();
            // Blank lines and lines starting with '#' are skipped without running a frame.
            if (line.Length == 0 || line.StartsWith("#")) continue;
            try
            {
                // Hand gets the words after ':' with empty entries dropped. When it returns false,
                // Main returns at once, because ":quit" has already called Quit.
                if (!line.StartsWith(":")) ConsoleScript.instance.Submit(line);
                else if (!Hand(line.Substring(1).Split(' ', StringSplitOptions.RemoveEmptyEntries))) return 0;
                EngineHost.Frame();
            }
            catch (Exception e)
            {
                // A failing line skips its frame and is reported, and reading goes on with the
                // next line.
                Console.WriteLine("[start] " + line + ": " + e.Message);
            }
        }
        EngineHost.Quit();
        return 0;
    }

    /// <summary>The leaderboard server address lives in the plug-in's config; it always names this machine.</summary>
    static void PointServerAt(string cfg, string url)
    {
        // A missing config file starts as empty text.
        string text = File.Exists(cfg) ? File.ReadAllText(cfg) : "";
        // Multiline mode matches every line starting with "Url = ", in any section.
        var key = new Regex(@"(?m)^Url = .*$");
        text = key.IsMatch(text) ? key.Replace(text, "Url = " + url) : text + "\n[Server]\n\nUrl = " + url + "\n";
        File.WriteAllText(cfg, text);
    }

    /// <summary>One action of the player's hand; false ends the program.</summary>
    static bool Hand(string[] a)
    {
        // Missing arguments take the fallback. A value that is not a number throws, and Main
        // catches and reports it.
        float Arg(int i, float fallback) => a.Length > i ? float.Parse(a[i], CultureInfo.InvariantCulture) : fallback;
        switch (a.Length > 0 ? a[0] : "help")
        {
            case "frames": Frames((int)Arg(1, 1)); break;
            // Sixty frames count as one second, so ":seconds 0.5" runs 30 frames; casting to int
            // truncates ":frames 2.7" to 2.
            case "seconds": Frames((int)(Arg(1, 1) * 60)); break;
            case "wait":
                // Web requests answer in real time; frames run until they are all done.
                var until = DateTime.UtcNow.AddSeconds(Arg(1, 30));
                // At least one frame runs. The loop stops when no web request is in flight or when
                // the limit passes (30 seconds by default), and two more frames follow.
                do { EngineHost.Frame(); Thread.Sleep(5); } while (EngineHost.WebRequestsInFlight > 0 && DateTime.UtcNow < until);
                Frames(2);
                break;
            case "mouse": EngineHost.SetMouse(Arg(1, 0), Arg(2, 0)); break;
            case "click":
                // Given X and Y, the mouse moves and a frame runs before the press. The button is
                // down for one frame, and the frame that follows the release runs in Main.
                if (a.Length > 2) { EngineHost.SetMouse(Arg(1, 0), Arg(2, 0)); EngineHost.Frame(); }
                EngineHost.SetMouseButton(0, true);
                EngineHost.Frame();
                EngineHost.SetMouseButton(0, false);
                break;
            case "wheel": EngineHost.SetWheel(Arg(1, 1)); break;
            case "key":
                // A missing key name throws an index error, which Main reports.
                EngineHost.SetKey(Key(a[1]), true);
                EngineHost.Frame();
                EngineHost.SetKey(Key(a[1]), false);
                break;
            case "hold":
            case "release":
                // "mouse" is the left mouse button, held for a drag.
                if (a[1] == "mouse") EngineHost.SetMouseButton(0, a[0] == "hold");
                else EngineHost.SetKey(Key(a[1]), a[0] == "hold");
                break;
            case "press":
                // Every word after "press" is joined with single spaces to form the button's
                // label.
                if (!EngineHost.Press(string.Join(" ", a.Skip(1)))) Console.WriteLine("[start] no button " + string.Join(" ", a.Skip(1)));
                break;
            case "screen":
                // Newlines become " | " so each text prints on one line.
                foreach (string text in EngineHost.ActiveTexts())
                    Console.WriteLine("[screen] " + text.Replace("\n", " | "));
                break;
            case "start": PreRunScript.instance.StartRun(); break;
            case "continue": PreRunScript.instance.LoadRun(); break;
            case "tutorial": PreRunScript.instance.StartTutorial(); break;
            case "descend": WorldGeneration.world.Descend(); break;
            case "die": PlayerCamera.main.Die(); break;
            case "revive": PlayerCamera.main.Revive(); break;
            case "ending": PlayerCamera.main.EndSequence((int)Arg(1, 1)); break;
            case "autosave": WorldGeneration.world.Autosave(); break;
            case "saveexit":
                // The game's pause menu offers save and exit only once the layer is generated.
                if (WorldGeneration.world.generatingWorld) Console.WriteLine("[start] the layer is still generating");
                else WorldGeneration.world.SaveAndExit();
                break;
            case "leave": WorldGeneration.world.LeaveToMenu(); break;
            case "host": Together.Session.Host(); break;
            case "lobby": Together.Session.Lobby(); break;
            case "launch": Together.Session.Launch(); break;
            case "client": Together.Session.Client(); break;
            case "solo": Together.Session.Leave(); break;
            // Any word other than "on", or none at all, turns cheats off.
            case "cheats": Together.Session.SetCheats(a.Length > 1 && a[1] == "on"); break;
            case "quit":
                EngineHost.Quit();
                return false;
            default: Console.WriteLine(Help); break;
        }
        return true;
    }

    static void Frames(int n)
    {
        // A count of zero or less runs no frames.
        for (int i = 0; i < n; i++) EngineHost.Frame();
    }

    /// <summary>
    /// Key names are matched ignoring case, and an unknown name throws.
    /// </summary>
    static KeyCode Key(string name) => Enum.Parse<KeyCode>(name, true);
}
