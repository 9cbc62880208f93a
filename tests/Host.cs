/*
 * Runs the game and the leaderboard server as separate dotnet processes. Run starts the built
 * example program, writes all the typed lines to its standard input in one go, closes that input,
 * and returns standard output followed by standard error. Each Play call starts a fresh process.
 * The game folder stays the same for the whole life of one Player, so config, saves and results
 * carry from one session to the next until Dispose deletes them. Server takes a free loopback
 * port, starts the server program on it, and returns only once the program reports that it is
 * listening.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using Newtonsoft.Json.Linq;

namespace DailySeeds.Tests;

/// <summary>
/// Plays the game as a player does: the README's start program with a game folder of its own, lines typed on
/// its standard input, and what it printed read back.
/// </summary>
sealed class Player : IDisposable
{
    public static readonly string Root = FindRoot();
    static readonly string Config = AppContext.BaseDirectory.Contains("/Release/") ? "Release" : "Debug";

    public readonly string Dir = Path.Combine(Path.GetTempPath(), "dailyseeds-" + Guid.NewGuid().ToString("N"));
    /// <summary>Nothing listens on port 1, so a player without a server finds it unreachable.</summary>
    public string ServerUrl = "http://127.0.0.1:1";
    public string Switches = "";
    public Dictionary<string, string> Env = new Dictionary<string, string>();

    static string FindRoot()
    {
        string dir = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(dir, "DailySeeds.sln"))) dir = Path.GetDirectoryName(dir);
        return dir;
    }

    public static string Run(string program, string args, string input, IDictionary<string, string> env = null)
    {
        var info = new ProcessStartInfo("dotnet", $"\"{program}\" {args}")
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        foreach (var pair in env ?? new Dictionary<string, string>()) info.Environment[pair.Key] = pair.Value;
        using var process = Process.Start(info);
        // Both streams are read asynchronously before any input is written. Without this, a child
        // that prints a lot could block on a full pipe while this side is still writing.
        var output = process.StandardOutput.ReadToEndAsync();
        var errors = process.StandardError.ReadToEndAsync();
        process.StandardInput.Write(input);
        process.StandardInput.Close();
        // After three minutes the whole process tree is killed, and whatever it printed up to then
        // is still returned.
        if (!process.WaitForExit(180_000)) process.Kill(true);
        return output.Result + errors.Result;
    }

    /// <summary>One session of the game: starts it, types the lines, quits when they end.</summary>
    public string Play(params string[] lines)
    {
        string program = Path.Combine(Root, "example", "bin", Config, "net10.0", "DailySeeds.Example.dll");
        // A null ServerUrl leaves out the --server switch entirely.
        string args = $"\"{Dir}\" {Switches}" + (ServerUrl != null ? " --server " + ServerUrl : "");
        return Run(program, args, string.Join("\n", lines) + "\n", Env);
    }

    public string DataDir => Path.Combine(Dir, "BepInEx", "DailySeeds");

    /// <summary>
    /// Each file in the results folder is parsed as one run's JSON. If the folder does not exist
    /// yet, the list is empty rather than an error.
    /// </summary>
    public List<JObject> Results() => Directory.Exists(Path.Combine(DataDir, "results"))
        ? Directory.GetFiles(Path.Combine(DataDir, "results")).Select(f => JObject.Parse(File.ReadAllText(f))).ToList()
        : new List<JObject>();

    public JObject Result() => Assert.Single(Results());

    public void Dispose()
    {
        try { Directory.Delete(Dir, true); } catch (IOException) { }
    }
}

/// <summary>The leaderboard server stand-in on a free loopback port.</summary>
sealed class Server : IDisposable
{
    readonly Process _process;
    public readonly string Url;

    public Server(string args = "")
    {
        // Port 0 makes the system choose a free port; it is read back and released so the server
        // can bind it.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        Url = "http://127.0.0.1:" + port;
        string program = Path.Combine(Player.Root, "stubs", "Server", "bin",
            AppContext.BaseDirectory.Contains("/Release/") ? "Release" : "Debug", "net10.0", "DailySeeds.Server.dll");
        _process = Process.Start(new ProcessStartInfo("dotnet", $"\"{program}\" {port} {args}")
        {
            RedirectStandardOutput = true,
        });
        // Blocks until the server prints a line starting with "listening". If its output ends
        // first, ReadLine gives null and the wait stops.
        while (_process.StandardOutput.ReadLine() is string line && !line.StartsWith("listening")) { }
        // The rest of the output keeps being read so the server never blocks on a full output
        // pipe.
        _process.StandardOutput.ReadToEndAsync();
    }

    public JObject Get(string path)
    {
        using var http = new HttpClient();
        return JObject.Parse(http.GetStringAsync(Url + path).Result);
    }

    public void Dispose()
    {
        _process.Kill(true);
        _process.WaitForExit();
    }
}
