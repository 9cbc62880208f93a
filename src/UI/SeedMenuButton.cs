/*
 * Places two clickable buttons, a main one and a "?" help one, inside the main-menu panorama by
 * parenting each to a parallax layer's RectTransform, so the panorama's mouse-move parallax
 * carries them. Create builds both through Make and Build; from then on LateUpdate keeps calling
 * TryPlace until a layer is usable, then drives the hover fade, the label and the click each
 * frame. A pose is one "layer;x;y;width;height" string. It is read from a config entry, or from
 * the default if the entry is blank, and written back when an edit is saved. Console commands
 * reach the static DumpLayers, ToggleEdit and ResetPlacement, and the last two act on the Instance
 * and Info buttons. While a button is being edited, EditUpdate takes over that button's frame and
 * reads mouse, wheel and keyboard input.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using BepInEx.Configuration;
using DailySeeds.Core;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace DailySeeds.UI
{
    // A button that sits inside the real main-menu panorama. Parented to one of the
    // parallax layers' own RectTransform, so the game's mouse-move parallax slides it
    // with that layer. Without a usable saved pose it goes on layer 7, or else on the
    // layer that moves the most. The pose can be edited in place and saved.
    internal sealed class SeedMenuButton : MonoBehaviour
    {
        /// <summary>
        /// Preferred parallax layer index for the fallback placement; it is used only if the
        /// panorama has more than seven layers and that entry has a reference.
        /// </summary>
        private const int DefaultLayer = 7;

        // Default pose of the main button. Format: layer;x;y;width;height in the parallax
        // layer's own units.
        private const string DefaultPlacement = "7;-304.9;319.1;241.5;240.9";
        /// <summary>
        /// The help button's default pose, in the same five-field format, on the same layer as the
        /// main button.
        /// </summary>
        private const string DefaultInfoPlacement = "7;-134.9;249.1;90;90";

        // Per-instance construction facts.
        private string _artName;
        /// <summary>
        /// Text shown in place of art when no sprite loads.
        /// </summary>
        private string _placeholder;
        /// <summary>
        /// Pose string used when the config entry is blank, and again by ResetPlacement.
        /// </summary>
        private string _defaultPlacement;
        /// <summary>
        /// Holds the saved pose string; it is written only by EndEdit with save and by
        /// ResetPlacement.
        /// </summary>
        private ConfigEntry<string> _config;
        /// <summary>
        /// Invoked on a left click inside the rect while nothing locks the menu.
        /// </summary>
        private Action _click;
        /// <summary>
        /// Called every frame by ApplyVisuals, so the label can follow RunContext changes live.
        /// </summary>
        private Func<string> _labelText;

        /// <summary>
        /// Each Create call replaces both statics with fresh components.
        /// </summary>
        public static SeedMenuButton Instance { get; private set; }
        public static SeedMenuButton Info { get; private set; }

        /// <summary>
        /// True while either button is in edit mode.
        /// </summary>
        public static bool Editing =>
            (Instance != null && Instance._editing) || (Info != null && Info._editing);
        /// <summary>
        /// Index into the panorama's layer list, or -1 until Attach first runs.
        /// </summary>
        private int _layer = -1;
        private RectTransform _rt;
        private Image _art;
        private Image _glow;
        private TextMeshProUGUI _placeholderText;
        private TextMeshProUGUI _label;
        private Sprite _sprite;
        private Sprite _hoverSprite;

        /// <summary>
        /// False until TryPlace succeeds, and LateUpdate does nothing else until then.
        /// </summary>
        private bool _placed;
        /// <summary>
        /// Eased proximity value between 0 and 1 that drives the brightness and glow.
        /// </summary>
        private float _hover;
        private bool _editing;
        private bool _dragging;
        /// <summary>
        /// Offset from the cursor to the button's anchored position at the moment of the grab, so
        /// dragging does not snap the centre onto the cursor.
        /// </summary>
        private Vector2 _grabOffset;
        /// <summary>
        /// Pose restored by a cancelled edit.
        /// </summary>
        private string _placementBeforeEdit;

        // Edit-mode button state polled while the console reads them as keystrokes;
        // must see a fully released keyboard before acting again.
        private bool _keysLive;

        /// <summary>
        /// Default centre and size as fractions of a 16:9 area as tall as the screen; only the
        /// fallback path in TryPlace uses them.
        /// </summary>
        private static readonly Vector2 DefaultCenter = new Vector2(0.349f, 0.775f);
        private static readonly Vector2 DefaultSize = new Vector2(0.128f, 0.227f);

        /// <summary>
        /// Both buttons start on the main canvas and move onto a parallax layer only when
        /// LateUpdate places them.
        /// </summary>
        public static void Create(PreRunScript menu)
        {
            Instance = Make(menu, "DailySeedsMenuButton", "menu_button", "DAILY\nSEEDS",
                DefaultPlacement, Plugin.MenuButtonPlacement,
                SeedMenuScreen.Open, MainLabel);
            Info = Make(menu, "DailySeedsInfoButton", "info_button", "?",
                DefaultInfoPlacement, Plugin.InfoButtonPlacement,
                SeedMenuScreen.OpenGuide, () => "How it works");
        }

        /// <summary>
        /// Creates the object on the canvas's render layer and fills in every per-instance field
        /// before Build, because Build reads _artName and _placeholder.
        /// </summary>
        private static SeedMenuButton Make(
            PreRunScript menu, string name, string art, string placeholder, string defaultPlacement,
            ConfigEntry<string> config, Action click, Func<string> label)
        {
            var go = new GameObject(name, typeof(RectTransform))
            {
                layer = menu.mainCanvas.gameObject.layer
            };
            go.transform.SetParent(menu.mainCanvas.transform, false);

            var created = go.AddComponent<SeedMenuButton>();
            created._artName = art;
            created._placeholder = placeholder;
            created._defaultPlacement = defaultPlacement;
            created._config = config;
            created._click = click;
            created._labelText = label;
            created.Build();
            return created;
        }

        private void Build()
        {
            // The cast holds because the GameObject was created with a RectTransform.
            _rt = (RectTransform)transform;
            _rt.anchorMin = _rt.anchorMax = _rt.pivot = new Vector2(0.5f, 0.5f);

            // Either sprite may be null. A missing normal sprite switches to the placeholder look,
            // and a missing hover sprite keeps the normal one on hover.
            _sprite = UiKit.LoadSprite(_artName + ".png");
            _hoverSprite = UiKit.LoadSprite(_artName + "_hover.png");

            // The glow overflows the button's bounds by 40 on every side; the art fills them.
            _glow = UiKit.Image(_rt, "Glow", UiKit.Glow, new Color(1f, 1f, 1f, 0f), false);
            UiKit.Stretch(_glow.rectTransform, -40f, -40f, -40f, -40f);

            // With no art the generic frame is stretched to fill the rect, so aspect is preserved
            // only for real art.
            _art = UiKit.Image(_rt, "Art", _sprite ?? UiKit.Frame, Color.white, false);
            UiKit.Stretch(_art.rectTransform, 0f, 0f, 0f, 0f);
            _art.preserveAspect = _sprite != null;

            if (_sprite == null)
            {
                // No art shipped: show the name as text instead.
                _placeholderText = UiKit.Text(_rt, "Placeholder", _placeholder, 26f,
                    TextAlignmentOptions.Center, UiKit.Dim);
                // Inset 6 units from each edge, and auto-sized between 10 and 40 to fit the rect.
                UiKit.Stretch(_placeholderText.rectTransform, 6f, 6f, 6f, 6f);
                _placeholderText.enableAutoSizing = true;
                _placeholderText.fontSizeMin = 10f;
                _placeholderText.fontSizeMax = 40f;
            }

            // Label floats under the art: small, no backing panel. Visible only while
            // hovered or while a run is pending.
            _label = UiKit.Text(_rt, "Label", "", 30f, TextAlignmentOptions.Top);
            // Anchored at the bottom centre with a top pivot, so the label's top edge sits 8 units
            // below the button and its text hangs downward.
            _label.rectTransform.anchorMin = new Vector2(0.5f, 0f);
            _label.rectTransform.anchorMax = new Vector2(0.5f, 0f);
            _label.rectTransform.pivot = new Vector2(0.5f, 1f);
            _label.rectTransform.anchoredPosition = new Vector2(0f, -8f);
            _label.rectTransform.sizeDelta = new Vector2(520f, 120f);
            _label.enableWordWrapping = false;
            _label.overflowMode = TextOverflowModes.Overflow;
            // Starts fully transparent; ApplyVisuals fades it in.
            _label.color = new Color(1f, 1f, 1f, 0f);
        }

        /// <summary>
        /// LateUpdate runs after the other Update calls in the frame.
        /// </summary>
        private void LateUpdate()
        {
            if (!_placed)
            {
                if (_rt == null)
                {
                    return;
                }
                // A blank entry falls back to this button's default pose, so no other value is
                // needed to restore it.
                string saved = _config.Value;
                _placed = TryPlace(string.IsNullOrWhiteSpace(saved) ? _defaultPlacement : saved);
                if (!_placed)
                {
                    return; // retry next frame
                }
            }

            if (_editing)
            {
                EditUpdate();
                return;
            }

            PreRunScript menu = PreRunScript.instance;
            // Hover and click are suppressed while there is no menu, a run is loading, the seed
            // screen is open or a vanilla overlay covers the panorama.
            bool locked = menu == null || menu.startedLoading || SeedMenuScreen.IsOpen
                       || VanillaOverlayActive(menu);

            // A locked button is given a huge distance, which makes the target 0 and fades it out.
            float d = locked ? 99999f : DistanceToCursor();
            // The target is 1 inside the rect and drops 0.005 per unit outside. For example d =
            // 100 gives 0.5, and any d of 200 or more gives 0.
            float target = d <= 0f ? 1f : Mathf.Max(1f - (d * 0.005f), 0f);
            // Framerate-independent easing: at 60 fps each frame closes about a tenth of the gap
            // to the target.
            _hover = Mathf.Lerp(_hover, target, Time.unscaledDeltaTime * 6f);
            ApplyVisuals(d <= 0f);

            // GetMouseButtonDown is true only on the press frame, so holding the button fires
            // once.
            if (!locked && d <= 0f && Input.GetMouseButtonDown(0))
            {
                PlayerCamera.PlayUISound("click", 1f);
                _click();
            }
        }

        private void ApplyVisuals(bool hovered)
        {
            if (_sprite != null)
            {
                // Art buttons swap to the hover sprite and brighten on hover.
                _art.sprite = hovered && _hoverSprite != null ? _hoverSprite : _sprite;
                // Art runs from 82% brightness at rest to full brightness at _hover = 1.
                float b = Mathf.Lerp(0.82f, 1f, _hover);
                _art.color = new Color(b, b, b, 1f);
                _glow.color = new Color(1f, 1f, 1f, _hover * 0.25f);
            }
            else
            {
                _art.color = new Color(1f, 1f, 1f, Mathf.Lerp(0.12f, 0.45f, _hover));
                _glow.color = new Color(1f, 1f, 1f, _hover * 0.3f);
                _placeholderText.color = new Color(1f, 1f, 1f, Mathf.Lerp(0.35f, 1f, _hover));
            }

            // Since the lerp factor is 0 or 1, the 3% enlargement switches instantly rather than
            // easing.
            _rt.localScale = Vector3.one * Mathf.Lerp(1f, 1.03f, hovered ? 1f : 0f);

            _label.text = _labelText();
            Color c = _label.color;
            // A pending run keeps the main button's label visible, independent of the
            // Info button's own cursor proximity.
            bool pending = this == Instance && RunContext.Pending != null;
            // Alpha moves 4 per second, so a full fade in or out takes 0.25 s of unscaled time.
            c.a = Mathf.MoveTowards(c.a, (hovered || pending) ? 1f : 0f, Time.unscaledDeltaTime * 4f);
            _label.color = new Color(1f, 1f, 1f, c.a);
        }

        /// <summary>
        /// Uses TextMeshPro rich-text tags. The armed text shows the pending run's mode, period and
        /// difficulty, and the idle text advertises the menu.
        /// </summary>
        private static string MainLabel()
        {
            var run = RunContext.Pending;
            if (run != null)
            {
                return string.Format("<color=#ffc300>{0} {1} · {2}</color>\n<size=70%>armed - waiting for the world</size>",
                    run.Mode, run.PeriodId, Difficulty.DisplayName(run.Difficulty));
            }
            return "Seeded runs\n<size=70%>Daily · Weekly · Leaderboard</size>";
        }

        // Whether any vanilla overlay sits on top of this layer.
        public static bool VanillaOverlayActive(PreRunScript menu)
        {
            // Any of these being true means a vanilla screen or popup is up, and LateUpdate locks
            // the button.
            if ((menu.runSettingsScreen != null && menu.runSettingsScreen.activeSelf) ||
                (menu.contentWarning != null && menu.contentWarning.activeSelf) ||
                (menu.tutorialWarning != null && menu.tutorialWarning.activeSelf) ||
                (menu.creditsScreen != null && menu.creditsScreen.activeSelf) ||
                ScrollableText.textExists || SettingsMenu.instance != null)
            {
                return true;
            }
            return false;
        }

        // Planar distance from the cursor to the button's rect in its own (parallax)
        // space: 0 inside, growing outside. Hit targeting and the fade both use this.
        private float DistanceToCursor()
        {
            // Passing no camera treats the canvas as Screen Space - Overlay. A failed projection
            // returns the same huge distance used for the locked state.
            if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(
                    _rt, Input.mousePosition, null, out Vector2 p))
            {
                return 99999f;
            }
            Rect r = _rt.rect;
            if (r.Contains(p))
            {
                return 0f;
            }
            // The distance is measured to the nearest point of the rect. For example, with x from
            // -50 to 50 and the cursor at (80, 0), the clamp gives (50, 0) and the distance is 30.
            var clamped = new Vector2(
                Mathf.Clamp(p.x, r.xMin, r.xMax),
                Mathf.Clamp(p.y, r.yMin, r.yMax));
            return Vector2.Distance(p, clamped);
        }

        // The panorama's parallax layers.
        private static List<MenuParallax.ParallaxLayerInfo> Layers()
        {
            // Returns null when the panorama or its parallax data does not exist yet, and TryPlace
            // treats that as retry later.
            MenuParallax mp = MenuParallax.instance;
            return mp != null && mp.parallax != null ? mp.parallax.layers : null;
        }
        /// <summary>
        /// Returns false only when no layer can host the button. A bad or out-of-range pose string
        /// still succeeds through the computed fallback.
        /// </summary>
        private bool TryPlace(string placement)
        {
            List<MenuParallax.ParallaxLayerInfo> layers = Layers();
            if (layers == null || layers.Count == 0)
            {
                return false;
            }

            // Exact placement from the config. Parented to the layer's own transform it
            // slides with the parallax.
            if (TryParse(placement, out int savedLayer, out Vector2 pos, out Vector2 size)
                && savedLayer >= 0 && savedLayer < layers.Count
                && layers[savedLayer].reference != null)
            {
                // The parsed position and size are applied directly as layer-local units.
                Attach(savedLayer, layers[savedLayer].reference);
                _rt.anchoredPosition = pos;
                _rt.sizeDelta = size;
                DebugLog.Verbose($"Menu button on parallax layer {savedLayer} at {Format(savedLayer, pos, size)}");
                return true;
            }

            // Fallback: layer 7 if present, otherwise the layer that moves the most.
            int fallback = DefaultLayer < layers.Count && layers[DefaultLayer].reference != null ? DefaultLayer : -1;
            for (int i = 0; fallback != DefaultLayer && i < layers.Count; i++)
            {
                if (layers[i].reference == null)
                {
                    continue;
                }
                if (fallback < 0 ||
                    Mathf.Abs(layers[i].mouseMoveScale) > Mathf.Abs(layers[fallback].mouseMoveScale))
                {
                    fallback = i;
                }
            }
            if (fallback < 0)
            {
                return false;
            }

            // Where the default pose sits on screen, then the exact rect IN that layer's
            // coordinates: whichever single layer is used is the one the button slides with.
            float width = Screen.height * 16f / 9f;
            float inset = (Screen.width - width) * 0.5f;
            var center = new Vector2(inset + (DefaultCenter.x * width), DefaultCenter.y * Screen.height);
            var half = new Vector2(DefaultSize.x * width, DefaultSize.y * Screen.height) * 0.5f;

            RectTransform parent = layers[fallback].reference;
            Vector2 saved = parent.anchoredPosition;
            // The layer is moved to its resting position temporarily, so the screen-to-local
            // conversion ignores the current parallax offset; the next lines restore the live
            // offset.
            parent.anchoredPosition = layers[fallback].originalPos; // the resting frame
            RectTransformUtility.ScreenPointToLocalPointInRectangle(parent, center - half, null, out Vector2 bl);
            RectTransformUtility.ScreenPointToLocalPointInRectangle(parent, center + half, null, out Vector2 tr);
            parent.anchoredPosition = saved;

            Attach(fallback, parent);
            // The local points are relative to the parent's pivot, while a centre-anchored child's
            // anchoredPosition is relative to the parent's rect centre, hence the subtraction.
            _rt.anchoredPosition = ((bl + tr) * 0.5f) - parent.rect.center;
            _rt.sizeDelta = new Vector2(Mathf.Abs(tr.x - bl.x), Mathf.Abs(tr.y - bl.y));
            DebugLog.Verbose($"Menu button auto-placed on parallax layer {fallback}: {Current()} (save it with 'dr menu edit')");
            return true;
        }

        /// <summary>
        /// SetParent with false keeps local values, so anchors and pivot are reset to the centre to
        /// keep anchoredPosition meaning offset from the parent's centre.
        /// </summary>
        private void Attach(int layer, RectTransform parent)
        {
            _layer = layer;
            transform.SetParent(parent, false);
            _rt.anchorMin = _rt.anchorMax = _rt.pivot = new Vector2(0.5f, 0.5f);
            transform.SetAsLastSibling(); // above everything else on that layer
        }

        private string Current()
        {
            // Produces the same string shape that TryParse reads and the config stores.
            return Format(_layer, _rt.anchoredPosition, _rt.sizeDelta);
        }

        private static string Format(int layer, Vector2 pos, Vector2 size)
        {
            // Uses invariant culture with at most one decimal, so saved values round to 0.1. For
            // example, 241.54 is written as 241.5.
            return string.Format(CultureInfo.InvariantCulture, "{0};{1:0.#};{2:0.#};{3:0.#};{4:0.#}",
                layer, pos.x, pos.y, size.x, size.y);
        }

        /// <summary>
        /// Needs exactly five semicolon-separated fields. Sizes below 10 are raised to 10 and the
        /// position is left unclamped. The layer index is range-checked by the caller, not here.
        /// </summary>
        private static bool TryParse(string s, out int layer, out Vector2 pos, out Vector2 size)
        {
            layer = -1;
            pos = size = Vector2.zero;
            if (string.IsNullOrWhiteSpace(s))
            {
                return false;
            }
            string[] p = s.Split(';');
            if (p.Length != 5 || !int.TryParse(p[0], out layer))
            {
                return false;
            }
            var nums = new float[4];
            for (int i = 0; i < 4; i++)
            {
                if (!float.TryParse(p[i + 1], NumberStyles.Float, CultureInfo.InvariantCulture, out nums[i]))
                {
                    return false;
                }
            }
            pos = new Vector2(nums[0], nums[1]);
            size = new Vector2(Mathf.Max(nums[2], 10f), Mathf.Max(nums[3], 10f));
            return true;
        }

        /// <summary>
        /// Diagnostic listing for the console of each layer's name, parallax scale, size, sibling
        /// order, child count and sprite, then the main button's current pose.
        /// </summary>
        public static void DumpLayers()
        {
            List<MenuParallax.ParallaxLayerInfo> layers = Layers();
            if (layers == null)
            {
                DebugLog.Reply("Main menu panorama not found (open the main menu).");
                return;
            }
            for (int i = 0; i < layers.Count; i++)
            {
                RectTransform r = layers[i].reference;
                if (r == null)
                {
                    DebugLog.Reply($"  [{i}] missing");
                    continue;
                }
                Image img = r.GetComponent<Image>();
                DebugLog.Reply($"  [{i}] {r.name} scale={layers[i].mouseMoveScale:0.###} "
                    + $"size={r.rect.size.x:0}x{r.rect.size.y:0} "
                    + $"sibling={r.GetSiblingIndex()} children={r.childCount} "
                    + $"sprite={(img != null && img.sprite != null ? img.sprite.name : "-")}");
            }
            if (Instance != null && Instance._placed)
            {
                DebugLog.Reply("Button: " + Instance.Current());
            }
        }

        /// <summary>
        /// Toggles edit mode for one button. Switching buttons saves the other's edit first, and a
        /// second toggle on the same button saves and leaves.
        /// </summary>
        public static void ToggleEdit(bool info = false)
        {
            var target = info ? Info : Instance;
            if (target == null || !target._placed)
            {
                DebugLog.Reply("The menu button is not on screen (open the main menu).");
                return;
            }
            // Only one button editable at a time.
            var other = info ? Instance : Info;
            if (other != null && other._editing)
            {
                other.EndEdit(save: true);
            }
            if (target._editing)
            {
                target.EndEdit(save: true);
                return;
            }
            target.BeginEdit();
        }

        public static void ResetPlacement()
        {
            // Clears the stored pose, leaves edit mode without saving or restoring anything, and
            // places the button again from its default. If no layers exist, _placed goes false and
            // LateUpdate retries.
            foreach (var b in new[] { Instance, Info })
            {
                if (b == null)
                {
                    continue;
                }
                b._config.Value = "";
                b._editing = false;
                b._placed = b.TryPlace(b._defaultPlacement);
            }
            DebugLog.Reply("Menu button placement reset to the default.");
        }

        private void BeginEdit()
        {
            _editing = true;
            _keysLive = false; // pressing the command may still be held; wait for a release
            // Captured before any change so that Esc can restore it.
            _placementBeforeEdit = Current();
            DebugLog.Reply("Menu button edit mode. Close the console, then: drag = move, wheel = size, Shift+wheel = width, Ctrl+wheel = height, [ ] = parallax layer, Enter = save, Esc = cancel.");
        }

        private void EndEdit(bool save)
        {
            _editing = false;
            _dragging = false;
            if (save)
            {
                // The saved string is read back from the live rect, rounded as Format rounds.
                _config.Value = Current();
                DebugLog.Reply("Menu button placement saved: " + Current());
            }
            else
            {
                // Goes back through TryPlace, so the restored pose is re-parented to its saved
                // layer as well.
                TryPlace(_placementBeforeEdit);
                DebugLog.Reply("Menu button edit cancelled.");
            }
        }

        /// <summary>
        /// While this is true, edit input is ignored and _keysLive is cleared.
        /// </summary>
        private static bool ConsoleOpen =>
            ConsoleScript.instance != null && ConsoleScript.instance.active;

        /// <summary>
        /// Replaces ApplyVisuals for the duration of editing: hover, fade and click are off, and
        /// the button is tinted cyan with a label showing its layer and pose.
        /// </summary>
        private void EditUpdate()
        {
            // Visible at all times while editing, wherever it is.
            _art.color = new Color(0.3f, 1f, 1f, 0.6f);
            _glow.color = Color.clear;
            _label.text = $"<color=#5ff>EDIT layer {_layer}</color>\n<size=60%>{Current()}</size>";
            _label.color = Color.white;

            if (ConsoleOpen)
            {
                _keysLive = false;
                _dragging = false;
                return; // the console owns the keyboard and the wheel
            }

            // Wait until the whole keyboard has been seen released before reading keys.
            if (!_keysLive)
            {
                // anyKey also covers mouse buttons, so input stays ignored until every key and
                // mouse button has been released for a frame.
                _keysLive = !Input.anyKey && !Input.anyKeyDown;
                return;
            }

            var parent = (RectTransform)transform.parent;
            RectTransformUtility.ScreenPointToLocalPointInRectangle(
                parent, Input.mousePosition, null, out Vector2 cursor);
            // Converts the cursor into the same centre-relative frame as anchoredPosition,
            // matching the arithmetic in TryPlace.
            Vector2 local = cursor - parent.rect.center;

            // A drag starts only with a press inside the current rect. The release ends it even if
            // it happens outside.
            if (Input.GetMouseButtonDown(0) && DistanceToCursor() <= 0f)
            {
                _dragging = true;
                _grabOffset = _rt.anchoredPosition - local;
            }
            if (Input.GetMouseButtonUp(0))
            {
                _dragging = false;
            }
            if (_dragging)
            {
                // Frame-exact, deliberately not smoothed.
                _rt.anchoredPosition = local + _grabOffset;
            }

            float wheel = Input.mouseScrollDelta.y;
            if (wheel != 0f)
            {
                // Each wheel notch scales by 5%. For example, +1 turns 240 into 252, and -1 turns
                // it into 228.
                float factor = 1f + (wheel * 0.05f);
                Vector2 size = _rt.sizeDelta;
                if (Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift))
                {
                    size.x *= factor;
                }
                else if (Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl))
                {
                    size.y *= factor;
                }
                else
                {
                    size *= factor;
                }
                // Applies the same 10-unit minimum as TryParse, so shrinking cannot collapse the
                // rect.
                _rt.sizeDelta = new Vector2(Mathf.Max(size.x, 10f), Mathf.Max(size.y, 10f));
            }

            // Cycle through the panorama's layers to pick where the button lives.
            List<MenuParallax.ParallaxLayerInfo> layers = Layers();
            int step = Input.GetKeyDown(KeyCode.RightBracket) ? 1
                : Input.GetKeyDown(KeyCode.LeftBracket) ? -1 : 0;
            if (step != 0 && layers != null)
            {
                // Wraps both ways. For example, from layer 0 with [ and ten layers, (0 - 1 + 10) %
                // 10 gives 9. A layer with no reference is skipped without moving, so the button
                // stays where it is.
                int next = (_layer + step + layers.Count) % layers.Count;
                if (layers[next].reference != null)
                {
                    // Keep the on-screen location while changing the parent.
                    Vector3 world = _rt.position;
                    Attach(next, layers[next].reference);
                    // The world position is reapplied after the reparent. sizeDelta keeps its
                    // numbers in the new layer's units.
                    _rt.position = world;
                }
            }

            // Enter is checked first, so pressing it together with Esc saves.
            if (Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter))
            {
                EndEdit(save: true);
            }
            else if (Input.GetKeyDown(KeyCode.Escape))
            {
                EndEdit(save: false);
            }
        }
    }
}
