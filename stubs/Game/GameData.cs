// Stands in for the game's data tables: the game settings list, the run-setting presets, the shown texts (Locale)
// and the characters' base skills.
using System.Collections.Generic;

/// <summary>
/// Holds the game settings list, six run-setting presets that each fill the same five keys, a text
/// lookup that returns the key itself when no text is found, and each character's base skills,
/// where any character number other than 1 or 2 gets the first set.
/// </summary>
public class Setting
{
    public string name;
}

public class SettingBool : Setting
{
    public bool value;
}

public class SettingInt : Setting
{
    public int value;
}

public class SettingFloat : Setting
{
    public float value;
}

public class SettingDropdown : Setting
{
    public int value;
}

public static class Settings
{
    public static List<Setting> settings = Defaults();

    internal static List<Setting> Defaults() => new List<Setting>
    {
        new SettingFloat { name = "volume", value = 0.8f },
        new SettingBool { name = "fullscreen", value = true },
        new SettingInt { name = "uiscale", value = 100 },
        new SettingDropdown { name = "quality", value = 2 },
    };
}

public class RunSettingsPreset
{
    public string presetName;
    public Dictionary<string, object> values;
}

public static class RunSettings
{
    // Each preset sets every run setting; no two presets are alike.
    public static List<RunSettingsPreset> presets = new List<RunSettingsPreset>
    {
        Preset("normal", 100, 1.0f, 1.0f, true, false),
        Preset("relaxed", 150, 0.6f, 0.6f, true, false),
        Preset("paradise", 200, 0.3f, 0.2f, true, false),
        Preset("desolate", 80, 1.3f, 1.6f, true, false),
        Preset("unchipped", 100, 1.0f, 1.0f, false, false),
        Preset("endless", 100, 1.0f, 1.0f, true, true),
    };

    private static RunSettingsPreset Preset(string name, int startingHealth, float hunger, float creatureDensity,
        bool chipped, bool endless) => new RunSettingsPreset
    {
        presetName = name,
        values = new Dictionary<string, object>
        {
            ["startingHealth"] = startingHealth,
            ["hunger"] = hunger,
            ["creatureDensity"] = creatureDensity,
            ["chipped"] = chipped,
            ["endless"] = endless,
        }
    };
}

public static class Locale
{
    private static readonly Dictionary<string, string> Other = new Dictionary<string, string>
    {
        ["next"] = "Next",
        ["back"] = "Back",
        ["startrun"] = "Start",
        ["char0name"] = "Alex \"Ace\" Morgan",
        ["char0desc"] = "A surveyor who knows rock by its sound.",
        ["char0quirks"] = "Starts with a rope. Eats a little less.",
        ["char1name"] = "Dana \"Doc\" Reyes",
        ["char1desc"] = "A field medic who signed up for the pay.",
        ["char1quirks"] = "Starts with a medkit. Reads every note.",
        ["char2name"] = "Sam \"Spanner\" Okafor",
        ["char2desc"] = "A mechanic who brought the wrong tools and made them work.",
        ["char2quirks"] = "Starts with a drill. Strong but slow to learn.",
        ["presetnormal"] = "Tough",
        ["presetnormaldsc"] = "The intended experience.",
        ["presetrelaxed"] = "Relaxed",
        ["presetrelaxeddsc"] = "More health, less hunger, fewer creatures.",
        ["presetparadise"] = "Paradise",
        ["presetparadisedsc"] = "Plenty of health and food, hardly any creatures.",
        ["presetdesolate"] = "Desolate",
        ["presetdesolatedsc"] = "Less health, more hunger, more creatures.",
        ["presetunchipped"] = "Unchipped",
        ["presetunchippeddsc"] = "Tough, without the chip.",
        ["presetendless"] = "Endless",
        ["presetendlessdsc"] = "Tough, and the layers never end.",
        ["characterunlock"] = "Locked",
        ["characterunlockdsc"] = "Win a run with the previous character to unlock.",
    };

    /// <summary>The shown text of a key; a missing key gives the key back.</summary>
    public static string GetOther(string key) => key != null && Other.TryGetValue(key, out string text) ? text : key;
}

public static class Skills
{
    /// <summary>Strength, resilience and intellect a character starts with.</summary>
    public static int[] BaseSkills(int character) => character switch
    {
        1 => new[] { 2, 3, 4 },
        2 => new[] { 4, 3, 1 },
        _ => new[] { 3, 2, 2 },
    };
}
