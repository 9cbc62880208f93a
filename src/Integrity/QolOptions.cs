/*
 * Classifies QoL Unknown options found in the game's Settings list by exact name. Enabled options
 * named in Modded or Unranked are collected, and names in neither list are ignored even when they
 * start with "qol.". Skill allocation counts as modded only when its toggle is on and at least one
 * of its three numeric values is zero or more. Merge adds results to a report without duplicates
 * and never removes entries, so an option turned off later stays recorded.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DailySeeds.Core;

namespace DailySeeds.Integrity
{
    internal static class QolOptions
    {
        // game-affecting
        public static readonly string[] Modded =
        {
            "qol.game.disableradline",
            "qol.game.disablelineofsight",
            "qol.game.preventcreaturegriefing",
            "qol.game.nanotechrealtime",
            "qol.game.v6ilmenite",
            "qol.game.minigameqol",
        };

        const string SkillAllocation = "qol.game.skillallocation";
        static readonly string[] SkillValues =
        {
            "qol.game.skillallocation.str",
            "qol.game.skillallocation.res",
            "qol.game.skillallocation.int",
        };

        // not yet classified; conservative default is unranked
        public static readonly string[] Unranked =
        {
            "qol.game.achievementswithcheats",
        };

        /// <summary>
        /// Enabled (and recognised) QoL options. Falls back to empty lists when Settings is unavailable.
        /// </summary>
        public static void Enabled(out List<string> modded, out List<string> unranked)
        {
            modded = new List<string>();
            unranked = new List<string>();
            var settings = Settings.settings;
            if (settings == null) return;

            // Both flags are gathered over the whole list, so the toggle may come before or after
            // its values.
            bool skillOn = false, skillModded = false;
            foreach (var s in settings)
            {
                if (s?.name == SkillAllocation) { skillOn = IsOn(s); continue; }
                // Example: str = -1 and res = 0 gives skillModded = true, because 0 >= 0. The
                // value settings then fall through, but they appear in neither list and are not
                // added themselves.
                if (s?.name != null && SkillValues.Contains(s.name) && Number(s, out var value))
                    if (value >= 0f) skillModded = true;
                if (s?.name == null || !s.name.StartsWith("qol.", StringComparison.Ordinal) || !IsOn(s)) continue;
                if (Array.IndexOf(Modded, s.name) >= 0) modded.Add(s.name);
                else if (Array.IndexOf(Unranked, s.name) >= 0) unranked.Add(s.name);
            }
            // The toggle alone, or values all below zero, leave skill allocation unreported.
            if (skillOn && skillModded) modded.Add(SkillAllocation);
        }

        static bool Number(Setting s, out float value)
        {
            switch (s)
            {
                case SettingInt i: value = i.value; return true;
                case SettingFloat f: value = f.value; return true;
                // Bool and dropdown settings give no number, so they never mark skill allocation
                // as modded.
                default: value = 0f; return false;
            }
        }

        static bool IsOn(Setting s)
        {
            switch (s)
            {
                case SettingBool b: return b.value;
                // Any nonzero number counts as on, so dropdown index 0 is the only off position.
                case SettingInt i: return i.value != 0;
                case SettingDropdown d: return d.value != 0;
                case SettingFloat f: return f.value != 0f;
                default: return false;
            }
        }

        /// <summary>Copy current enabled state into an integrity report; true if anything was added.</summary>
        public static bool Merge(IntegrityReport integrity)
        {
            // Collected fresh on each call from the current settings.
            Enabled(out var modded, out var unranked);
            bool changed = false;
            // Contains keeps each name once, even when Merge runs several times.
            foreach (var g in modded) if (!integrity.ModdedOptions.Contains(g)) { integrity.ModdedOptions.Add(g); changed = true; }
            foreach (var g in unranked) if (!integrity.UnrankedOptions.Contains(g)) { integrity.UnrankedOptions.Add(g); changed = true; }
            return changed;
        }
    }
}
