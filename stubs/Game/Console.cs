// Stands in for the game's developer console: commands typed as lines (args[0] is the command name), the built-in
// commands (help, god, setting, runsetting), the cheat check that turns achievements off, and the console's lines
// (printed to standard output as "> text"). BackQuote opens and closes its panel.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;

public class Command
{
    public string name;
    public string description;
    public Action<string[]> execute;

    public Command(string name, string description, Action<string[]> execute,
        Dictionary<int, List<string>> subDescriptions, params (string Name, string Description)[] parameters)
    {
        this.name = name;
        this.description = description;
        this.execute = execute;
    }
}

public class ConsoleScript : MonoBehaviour
{
    public static ConsoleScript instance;
    public static List<Command> Commands = new List<Command>();

    public bool active;
    public Canvas consoleCanvas;
    public readonly List<string> lines = new List<string>();
    private TextMeshProUGUI _view;

    private void Awake()
    {
        instance = this;
        consoleCanvas = Game.RootCanvas("ConsoleCanvas", 200);
        consoleCanvas.transform.SetParent(transform, false);
        _view = Game.Text(consoleCanvas.transform, "Lines", "", 20f);
        _view.alignment = TextAlignmentOptions.BottomLeft;
        consoleCanvas.gameObject.SetActive(false);
        Commands = new List<Command>();
        RegisterAllCommands();
    }

    private void Update()
    {
        if (!Input.GetKeyDown(KeyCode.BackQuote)) return;
        active = !active;
        consoleCanvas.gameObject.SetActive(active);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RegisterAllCommands()
    {
        Commands.Add(new Command("help", "List the commands.", a =>
        {
            foreach (var c in Commands) LogToConsole(c.name + " - " + c.description);
        }, null));
        Commands.Add(new Command("god", "Toggle god mode (a cheat).", a =>
        {
            CheckForCheats();
            var body = PlayerCamera.main != null ? PlayerCamera.main.body : null;
            if (body == null) { LogToConsole("No player."); return; }
            body.invulnerable = !body.invulnerable;
            LogToConsole("God mode " + (body.invulnerable ? "on" : "off"));
        }, null));
        Commands.Add(new Command("setting", "Set a game setting: setting NAME VALUE.", a =>
        {
            var setting = a.Length > 2 ? Settings.settings.FirstOrDefault(s => s.name == a[1]) : null;
            if (setting == null) { LogToConsole(a.Length > 2 ? "No setting " + a[1] : "Usage: setting NAME VALUE"); return; }
            bool ok = setting switch
            {
                SettingBool b => Set(a[2], "bool", v => b.value = (bool)v),
                SettingInt i => Set(a[2], "int", v => i.value = (int)v),
                SettingFloat f => Set(a[2], "float", v => f.value = (float)v),
                SettingDropdown d => Set(a[2], "int", v => d.value = (int)v),
                _ => false
            };
            LogToConsole(ok ? setting.name + " = " + a[2] : "Bad value " + a[2]);
        }, null, ("name", "Setting name."), ("value", "New value.")));
        Commands.Add(new Command("runsetting", "Change a run setting: runsetting KEY VALUE.", a =>
        {
            var live = WorldGeneration.world != null ? WorldGeneration.runSettings
                : PreRunScript.instance != null ? PreRunScript.instance.runSettings : null;
            if (live == null || a.Length < 3 || !live.TryGetValue(a[1], out object old))
            {
                LogToConsole(a.Length < 3 ? "Usage: runsetting KEY VALUE" : "No run setting " + a[1]);
                return;
            }
            string type = old is bool ? "bool" : old is int ? "int" : old is float ? "float" : "string";
            bool ok = Set(a[2], type, v => live[a[1]] = v);
            LogToConsole(ok ? a[1] + " = " + a[2] : "Bad value " + a[2]);
        }, null, ("key", "Run setting."), ("value", "New value.")));
    }

    private static bool Set(string text, string type, Action<object> apply)
    {
        if (!TryParse(type, text, out object value)) return false;
        apply(value);
        return true;
    }

    internal static bool TryParse(string type, string text, out object value)
    {
        value = null;
        switch (type)
        {
            case "bool":
                if (text == "1" || text == "0") value = text == "1";
                else if (bool.TryParse(text, out bool b)) value = b;
                break;
            case "int":
                if (int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out int i)) value = i;
                break;
            case "float":
                if (float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out float f)) value = f;
                break;
            case "string":
                value = text;
                break;
        }
        return value != null;
    }

    /// <summary>Using a cheat turns achievements off for the rest of the session.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void CheckForCheats()
    {
        SteamManager.disableAchievements = true;
    }

    public static Command SearchExact(string name) => Commands.FirstOrDefault(c => c.name == name);

    /// <summary>Runs one typed line: split on spaces, args[0] names the command.</summary>
    public void Submit(string line)
    {
        string[] args = (line ?? "").Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        if (args.Length == 0) return;
        var command = Commands.FirstOrDefault(c => string.Equals(c.name, args[0], StringComparison.OrdinalIgnoreCase));
        if (command == null)
        {
            LogToConsole("Unknown command '" + args[0] + "'. Type 'help'.");
            return;
        }
        try { command.execute(args); }
        catch (Exception e) { LogToConsole("Command failed: " + e); }
    }

    public void LogToConsole(string text)
    {
        lines.Add(text);
        Console.WriteLine("> " + text);
        _view.text = string.Join("\n", lines.Skip(Math.Max(0, lines.Count - 12)));
    }
}
