using System;
using System.IO;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace DailySeeds.UI
{
    /// <summary>
    /// Building blocks for the seeded-run UI: plain rects, anchoring helpers, panels, texts,
    /// buttons, scroll areas, tooltips and the generated sprites they draw with.
    /// </summary>
    internal static class UiKit
    {
        public static readonly Color Gold = new Color(1f, 0.765f, 0f);
        public static readonly Color Dim = new Color(0.6f, 0.6f, 0.6f);
        public static readonly Color Red = new Color(1f, 0.376f, 0.376f);

        public static Sprite White { get; private set; }
        public static Sprite Glow { get; private set; }
        public static Sprite Frame { get; private set; }
        public static Sprite Triangle { get; private set; }

        /// <summary>
        /// Makes the sprites once; later calls (every time the menu is built again) reuse them.
        /// </summary>
        public static void Init(PreRunScript menu)
        {
            if (White != null) return;
            White = MakeSprite("White", 4, 4, (x, y) => 1f);
            // Radial falloff from the centre to the edge.
            Glow = MakeSprite("Glow", 32, 32, (x, y) =>
                Mathf.Clamp01(1f - Vector2.Distance(new Vector2(x, y), new Vector2(15.5f, 15.5f)) / 16f));
            // A 3 px border with an empty middle.
            Frame = MakeSprite("Frame", 32, 32, (x, y) => x < 3 || y < 3 || x > 28 || y > 28 ? 1f : 0f);
            // Points up: each row is narrower the higher it is.
            Triangle = MakeSprite("Triangle", 32, 16, (x, y) => Mathf.Abs(x - 15.5f) <= 16f - y ? 1f : 0f);
        }

        static Sprite MakeSprite(string name, int width, int height, Func<int, int, float> alpha)
        {
            var tex = new Texture2D(width, height) { name = name };
            for (int x = 0; x < width; x++)
                for (int y = 0; y < height; y++)
                    tex.SetPixel(x, y, new Color(1f, 1f, 1f, alpha(x, y)));
            tex.Apply();
            Sprite sprite = Sprite.Create(tex, new Rect(0f, 0f, width, height), new Vector2(0.5f, 0.5f));
            sprite.name = name;
            return sprite;
        }

        /// <summary>Art shipped beside the plug-in; null when the file is not there.</summary>
        public static Sprite LoadSprite(string file)
        {
            string path = Path.Combine(Path.GetDirectoryName(typeof(UiKit).Assembly.Location) ?? "", file);
            if (!File.Exists(path)) return null;
            var tex = new Texture2D(2, 2) { name = file };
            if (!tex.LoadImage(File.ReadAllBytes(path))) return null;
            Sprite sprite = Sprite.Create(tex, new Rect(0f, 0f, tex.width, tex.height), new Vector2(0.5f, 0.5f));
            sprite.name = file;
            return sprite;
        }

        public static RectTransform Rect(string name, Transform parent)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            return (RectTransform)go.transform;
        }

        /// <summary>Fills the parent, inset by the given margins.</summary>
        public static RectTransform Stretch(RectTransform rt, float left, float right, float top, float bottom)
        {
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.offsetMin = new Vector2(left, bottom);
            rt.offsetMax = new Vector2(-right, -top);
            return rt;
        }

        /// <summary>Spans the given fraction of the parent, with no margins.</summary>
        public static RectTransform Anchor(RectTransform rt, float xMin, float yMin, float xMax, float yMax)
        {
            rt.anchorMin = new Vector2(xMin, yMin);
            rt.anchorMax = new Vector2(xMax, yMax);
            rt.offsetMin = rt.offsetMax = Vector2.zero;
            return rt;
        }

        /// <summary>A fixed size at one anchor point, which is also the pivot.</summary>
        public static RectTransform Place(RectTransform rt, Vector2 anchor, Vector2 position, Vector2 size)
        {
            rt.anchorMin = rt.anchorMax = rt.pivot = anchor;
            rt.sizeDelta = size;
            rt.anchoredPosition = position;
            return rt;
        }

        public static Image Image(Transform parent, string name, Sprite sprite, Color color, bool raycast = true)
        {
            Image image = Rect(name, parent).gameObject.AddComponent<Image>();
            image.sprite = sprite;
            image.color = color;
            image.raycastTarget = raycast;
            return image;
        }

        public static TextMeshProUGUI Text(Transform parent, string name, string text, float size,
            TextAlignmentOptions alignment = TextAlignmentOptions.TopLeft, Color? color = null)
        {
            TextMeshProUGUI label = Rect(name, parent).gameObject.AddComponent<TextMeshProUGUI>();
            label.text = text;
            label.fontSize = size;
            label.alignment = alignment;
            label.color = color ?? Color.white;
            label.richText = true;
            label.enableWordWrapping = true;
            // Texts never take clicks from the panels they sit on.
            label.raycastTarget = false;
            return label;
        }

        /// <summary>A one-line text that shrinks to fit its rect, up to the given size.</summary>
        public static TextMeshProUGUI FitText(Transform parent, string name, string text, float size,
            TextAlignmentOptions alignment = TextAlignmentOptions.Center, Color? color = null)
        {
            TextMeshProUGUI label = Text(parent, name, text, size, alignment, color);
            label.enableWordWrapping = false;
            label.enableAutoSizing = true;
            label.fontSizeMin = Mathf.Min(12f, size);
            label.fontSizeMax = size;
            return label;
        }

        /// <summary>A clickable panel; a null action gives a panel that does nothing.</summary>
        public static Button Panel(Transform parent, string name, Action onClick, out Image back)
        {
            back = Image(parent, name, White, new Color(0.12f, 0.12f, 0.16f, 0.92f));
            Button button = back.gameObject.AddComponent<Button>();
            button.targetGraphic = back;
            ColorBlock colors = ColorBlock.defaultColorBlock;
            colors.highlightedColor = new Color(1f, 0.9f, 0.6f);
            colors.disabledColor = new Color(0.6f, 0.6f, 0.6f, 0.6f);
            button.colors = colors;
            if (onClick != null) button.onClick.AddListener(() => onClick());
            return button;
        }

        public static Button TextButton(Transform parent, string name, string label, float size, Action onClick,
            out TextMeshProUGUI text)
        {
            Button button = Panel(parent, name, onClick, out _);
            text = FitText(button.transform, "Label", label, size);
            Stretch(text.rectTransform, 10f, 10f, 6f, 6f);
            return button;
        }

        /// <summary>An ArrowScroll area filling its rect; returns the content to add rows to.</summary>
        public static RectTransform ScrollArea(Transform parent, string name, out ArrowScroll scroll)
        {
            RectTransform area = Stretch(Rect(name, parent), 0f, 0f, 0f, 0f);
            scroll = area.gameObject.AddComponent<ArrowScroll>();
            scroll.Build();
            return scroll.Content;
        }

        /// <summary>Shows a title and text beside the cursor while it is over the target.</summary>
        public static void Tooltip(GameObject target, string title, string body)
        {
            var hover = target.GetComponent<TooltipHover>() ?? target.AddComponent<TooltipHover>();
            hover.Title = title;
            hover.Body = body;
        }

        /// <summary>The frame that eases onto the selected card (SelectionPulse).</summary>
        public static Image SelectionFrame(RectTransform parent)
        {
            Image frame = Image(parent, "Selection", Frame, Gold, false);
            Place(frame.rectTransform, new Vector2(0.5f, 0.5f), Vector2.zero, Vector2.zero);
            frame.gameObject.AddComponent<SelectionPulse>();
            return frame;
        }

        /// <summary>
        /// A copy of a vanilla object with its game scripts removed, so only its visuals (and UI
        /// components the caller disables) are left, centred in the parent.
        /// </summary>
        public static GameObject CloneVisual(GameObject original, RectTransform parent)
        {
            GameObject copy = UnityEngine.Object.Instantiate(original, parent);
            copy.SetActive(true);
            foreach (MonoBehaviour script in copy.GetComponentsInChildren<MonoBehaviour>(true))
            {
                string space = script.GetType().Namespace ?? "";
                if (!space.StartsWith("UnityEngine", StringComparison.Ordinal) && space != "TMPro")
                    UnityEngine.Object.DestroyImmediate(script);
            }
            var rt = (RectTransform)copy.transform;
            rt.anchorMin = rt.anchorMax = rt.pivot = new Vector2(0.5f, 0.5f);
            rt.anchoredPosition = Vector2.zero;
            return copy;
        }

        /// <summary>Scales the rect, keeping its proportions, to the largest size inside the box.</summary>
        public static void FitInto(RectTransform rt, Vector2 box)
        {
            Vector2 size = rt.rect.size;
            if (size.x <= 0f || size.y <= 0f) return;
            float scale = Mathf.Min(box.x / size.x, box.y / size.y);
            rt.localScale = new Vector3(scale, scale, 1f);
        }
    }

    /// <summary>The hover part of UiKit.Tooltip; one shared tooltip panel serves every target.</summary>
    internal sealed class TooltipHover : MonoBehaviour
    {
        public string Title;
        public string Body;

        static TooltipHover _owner;
        static RectTransform _panel;
        static TextMeshProUGUI _text;

        void Update()
        {
            bool over = RectTransformUtility.RectangleContainsScreenPoint((RectTransform)transform, Input.mousePosition, null);
            if (over && _owner != this) Show();
            else if (!over && _owner == this) Hide();
        }

        void OnDisable()
        {
            if (_owner == this) Hide();
        }

        void OnDestroy()
        {
            if (_owner == this) Hide();
        }

        void Show()
        {
            _owner = this;
            if (_panel == null)
            {
                // Its own canvas with a high order keeps it above every menu screen.
                _panel = UiKit.Rect("DailySeedsTooltip", GetComponentInParent<Canvas>().rootCanvas.transform);
                Canvas canvas = _panel.gameObject.AddComponent<Canvas>();
                canvas.overrideSorting = true;
                canvas.sortingOrder = 1000;
                UiKit.Stretch(UiKit.Image(_panel, "Back", UiKit.White, new Color(0.05f, 0.05f, 0.08f, 0.96f), false)
                    .rectTransform, 0f, 0f, 0f, 0f);
                _text = UiKit.Text(_panel, "Text", "", 20f);
                UiKit.Stretch(_text.rectTransform, 12f, 12f, 10f, 10f);
            }
            _text.text = "<color=#ffc300>" + Title + "</color>\n" + Body;
            Vector3 mouse = Input.mousePosition;
            UiKit.Place(_panel, new Vector2(0f, 0f), new Vector2(mouse.x + 16f, mouse.y - 160f), new Vector2(420f, 150f));
            _panel.SetAsLastSibling();
            _panel.gameObject.SetActive(true);
        }

        void Hide()
        {
            _owner = null;
            if (_panel != null) _panel.gameObject.SetActive(false);
        }
    }
}
