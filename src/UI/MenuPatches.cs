using System;
using DailySeeds.Core;
using DailySeeds.Run;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace DailySeeds.UI
{
    [HarmonyPatch]
    internal static class MenuPatches
    {
        // Build the seeded-run panels once, when the title screen initializes.
        [HarmonyPatch(typeof(PreRunScript), "Start"), HarmonyPostfix]
        private static void PreRunStartPostfix(PreRunScript __instance)
        {
            // Any failure is logged and swallowed, so it never propagates into the game's Start
            // and the game's own menu still works.
            try
            {
                UiKit.Init(__instance);
                SeedMenuButton.Create(__instance);
                SeedMenuScreen.Create(__instance);
                __instance.gameObject.AddComponent<ContinueMarker>();
            }
            catch (Exception e)
            {
                DebugLog.Warn("Could not build the seeded-run menu: " + e);
            }
        }

        // Report an overlay as active while one of our panels is open or the
        // seed button is being edited.
        [HarmonyPatch(typeof(AdaptiveButton), nameof(AdaptiveButton.overlayActive), MethodType.Getter), HarmonyPostfix]
        private static void OverlayActivePostfix(ref bool __result)
        {
            // Only ever forces true; a true that the game set itself is never cleared.
            if (SeedMenuScreen.IsOpen || SeedMenuButton.Editing)
                __result = true;
        }
    }

    // Appends the last seeded run's mode/period/difficulty to the CONTINUE button's
    // save-time text while a seeded save is present (re-checked every few seconds).
    internal sealed class ContinueMarker : MonoBehaviour
    {
        private TMP_Text _text;
        private string _baseText;
        private string _suffix = "";
        private float _next;

        private void Update()
        {
            if (Time.unscaledTime < _next)
                return;
            // Re-checked every 2 s of unscaled time, not every frame.
            _next = Time.unscaledTime + 2f;
            var script = PreRunScript.instance;
            if (script == null || script.saveTimeText == null)
                return;
            if (_text == null)
            {
                _text = script.saveTimeText;
                _baseText = _text.text;
            }
            else if (_text.text != _baseText + _suffix)
            {
                // The base text changed; adopt the new one.
                _baseText = _text.text;
            }
            // A seeded save is only looked up while CONTINUE is clickable; otherwise the suffix is
            // removed.
            var record = script.loadButton != null && script.loadButton.interactable
                ? RunStorage.PeekSidecarForCurrentSave()
                : null;
            _suffix = record == null
                ? ""
                : $"\n<size=70%><color=#ffc300>Seeded: {record.Mode} {record.PeriodId} · {Difficulty.DisplayName(record.Difficulty)}</color></size>";
            var desired = _baseText + _suffix;
            // Assigns only on change, so TextMeshPro is not re-laid out every check.
            if (_text.text != desired)
                _text.text = desired;
        }
    }
}
