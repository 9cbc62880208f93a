using System;
using System.Collections.Generic;
using System.Globalization;

namespace DailySeeds.Core
{
    /// <summary>Which of the game's run-setting presets a set of run settings is.</summary>
    internal static class Difficulty
    {
        /// <summary>
        /// The presetName whose values all match (compared by invariant string form), else null with
        /// the closest preset's differing keys in mismatch, e.g. "normal: startingHealth=80 (preset 100)".
        /// </summary>
        public static string Detect(Dictionary<string, object> settings, out string mismatch)
        {
            mismatch = null;
            if (settings == null)
            {
                mismatch = "no run settings";
                return null;
            }
            List<string> closest = null;
            string closestName = null;
            foreach (var preset in RunSettings.presets ?? new List<RunSettingsPreset>())
            {
                if (preset?.values == null) continue;
                var diffs = new List<string>();
                foreach (var kv in preset.values)
                {
                    string want = Text(kv.Value);
                    string have = settings.TryGetValue(kv.Key, out var value) ? Text(value) : "(missing)";
                    if (have != want) diffs.Add(kv.Key + "=" + have + " (preset " + want + ")");
                }
                if (diffs.Count == 0) return preset.presetName;
                if (closest == null || diffs.Count < closest.Count)
                {
                    closest = diffs;
                    closestName = preset.presetName;
                }
            }
            mismatch = closest == null ? "no presets" : closestName + ": " + string.Join(", ", closest);
            return null;
        }

        /// <summary>The game's shown name of a preset, or the preset name when the locale has none.</summary>
        public static string DisplayName(string preset)
        {
            string key = "preset" + preset;
            string text = Locale.GetOther(key);
            return string.IsNullOrEmpty(text) || text == key ? preset : text;
        }

        static string Text(object value) => Convert.ToString(value, CultureInfo.InvariantCulture) ?? "";
    }
}
