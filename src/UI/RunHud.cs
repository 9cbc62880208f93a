/*
 * Draws a single centred label at the top of the screen while a run is active, in the world and
 * the ShowHud setting is on: mode, period and difficulty, followed by coloured flags for
 * subcategory, multiplayer, offline, modded options, unseeded runs and ranking problems.
 */
using DailySeeds.Core;
using UnityEngine;

namespace DailySeeds.UI
{
    // Compact run labels at the top of the game screen.
    internal sealed class RunHud : MonoBehaviour
    {
        /// <summary>
        /// Built lazily inside OnGUI, since GUI.skin can only be read there.
        /// </summary>
        private GUIStyle _style;

        private void OnGUI()
        {
            if (!RunContext.Active || !RunContext.InWorld || !Plugin.ShowHud.Value)
                return;
            if (_style == null)
            {
                _style = new GUIStyle(GUI.skin.label)
                {
                    alignment = TextAnchor.UpperCenter,
                    fontSize = 13,
                    richText = true,
                };
            }
            var r = RunContext.Current;
            var sub = r.Subcategory != null ? $" <color=#80c0ff>{r.Subcategory.ToUpperInvariant()}</color>" : "";
            if (r.Integrity.MultiplayerDetected)
                sub += " <color=orange>MP</color>";
            if (r.Offline)
                sub += " <color=#9a9a9a>OFFLINE</color>";
            if (r.Integrity.ModdedOptions.Count > 0)
                sub += " <color=orange>MODDED</color>";
            // NOT SEEDED and UNRANKED can both appear; PERIOD ENDED shows only when none of the
            // UNRANKED conditions holds.
            if (r.Integrity.SeedOverriddenByMod || r.Integrity.UnrankedOptions.Count > 0)
                sub += " <color=#ff6060>NOT SEEDED</color>";
            if (r.Integrity.CheatsUsed || r.Integrity.RunSettingsModified || r.Integrity.ModsChangedOnResume
                || r.Integrity.SaveRestoreSuspected)
                sub += " <color=#ff6060>UNRANKED</color>";
            else if (r.Integrity.ResumedAfterPeriodEnd)
                sub += " <color=#ff6060>PERIOD ENDED</color>";
            // Spans the full screen width, and the style's upper-centre alignment centres the
            // text.
            GUI.Label(new Rect(0f, 4f, Screen.width, 24f),
                $"{r.Mode.ToString().ToUpperInvariant()} {r.PeriodId} · {Difficulty.DisplayName(r.Difficulty)}{sub}", _style);
        }
    }
}
