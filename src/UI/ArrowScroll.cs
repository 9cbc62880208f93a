/*
 * Builds a clipped viewport holding a vertically stacked, self-sizing content column and two arrow
 * buttons, and scrolls that column by a single offset. Build must run once before the first
 * Update, because Apply reads Content, the viewport and both buttons. Arrow clicks, the mouse
 * wheel and ResetToTop all change _offset and then go through Apply, which clamps the offset and
 * sets the arrows' visibility.
 */
using System.Linq;
using DailySeeds.Core;
using UnityEngine;
using UnityEngine.UI;

namespace DailySeeds.UI
{
    /// <summary>
    /// Scroll arrow at both edges of the viewport. Content in an element's Content transform is
    /// laid out vertically (ContentSizeFitter) and shifted by arrow clicks or the mouse wheel.
    /// </summary>
    internal sealed class ArrowScroll : MonoBehaviour
    {
        /// <summary>
        /// ArrowSpace is passed to the viewport stretch and also sets the arrow height. WheelStep
        /// is one wheel notch, and an arrow click moves twice that, 120 units.
        /// </summary>
        private const float ArrowSpace = 34f;
        private const float WheelStep = 60f;

        private RectTransform _viewport;
        private Button _up;
        private Button _down;
        /// <summary>
        /// How far the content is shifted upward from the top, kept between 0 and Overflow by
        /// Apply.
        /// </summary>
        private float _offset;

        public RectTransform Content { get; private set; }

        public void Build()
        {
            RectTransform container = (RectTransform)transform;
            _viewport = UiKit.Stretch(UiKit.Rect("Viewport", container), 0f, 0f, ArrowSpace, ArrowSpace);
            _viewport.gameObject.AddComponent<RectMask2D>();
            _viewport.gameObject.AddComponent<Image>().color = Color.clear;

            Content = UiKit.Rect("Content", _viewport);
            Content.anchorMin = new Vector2(0f, 1f);
            Content.anchorMax = new Vector2(1f, 1f);
            Content.pivot = new Vector2(0.5f, 1f);
            Content.offsetMin = Content.offsetMax = Vector2.zero;
            VerticalLayoutGroup layout = Content.gameObject.AddComponent<VerticalLayoutGroup>();
            layout.childControlWidth = true;
            layout.childControlHeight = true;
            layout.childForceExpandHeight = false;
            layout.childForceExpandWidth = true;
            layout.spacing = 14f;
            Content.gameObject.AddComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;

            _up = Arrow(container, "Up", new Vector2(0.5f, 1f), 0f, -1f);
            _down = Arrow(container, "Down", new Vector2(0.5f, 0f), 180f, 1f);
        }

        private Button Arrow(RectTransform parent, string name, Vector2 anchor, float rotation, float direction)
        {
            // Up gets direction -1 and Down +1, so a click changes _offset by -120 or +120; the
            // Down triangle is rotated 180 degrees.
            Button button = UiKit.Panel(parent, name, () => Scroll(direction * WheelStep * 2f), out Image _);
            UiKit.Place(button.transform as RectTransform, anchor, Vector2.zero, new Vector2(120f, ArrowSpace - 6f));
            Image arrow = UiKit.Image(button.transform, "Arrow", UiKit.Triangle, UiKit.Gold);
            UiKit.Place(arrow.rectTransform, new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(28f, 16f));
            arrow.rectTransform.pivot = new Vector2(0.5f, 0.5f);
            arrow.rectTransform.localRotation = Quaternion.Euler(0f, 0f, rotation);
            return button;
        }

        public void ResetToTop()
        {
            _offset = 0f;
            Apply();
        }

        /// <summary>
        /// Forces a layout rebuild first so the ContentSizeFitter height is current, then returns
        /// how far the content exceeds the viewport, never negative. For example, content 500 high
        /// in a viewport 300 high gives 200.
        /// </summary>
        private float Overflow
        {
            get
            {
                LayoutRebuilder.ForceRebuildLayoutImmediate(Content);
                return Mathf.Max(0f, Content.rect.height - _viewport.rect.height);
            }
        }

        private void Scroll(float delta)
        {
            _offset += delta;
            Apply();
        }

        /// <summary>
        /// Clamps before placing, so over-scrolling stops at the ends. With an overflow of 200, Up
        /// shows only above 0.5 and Down only below 199.5, so each arrow hides within half a unit
        /// of its end.
        /// </summary>
        private void Apply()
        {
            float overflow = Overflow;
            _offset = Mathf.Clamp(_offset, 0f, overflow);
            Content.anchoredPosition = new Vector2(0f, _offset);
            _up.gameObject.SetActive(_offset > 0.5f);
            _down.gameObject.SetActive(_offset < overflow - 0.5f);
        }

        /// <summary>
        /// Wheel input counts only while the mouse is over the viewport, tested with a null camera
        /// as for a screen-space overlay canvas. Scrolling up gives a positive y and lowers the
        /// offset. Apply runs every frame, so the clamp and the arrows follow changes in the
        /// content.
        /// </summary>
        private void Update()
        {
            float wheel = Input.mouseScrollDelta.y;
            if (wheel != 0f && RectTransformUtility.RectangleContainsScreenPoint(
                _viewport, Input.mousePosition, null))
                _offset -= wheel * WheelStep;
            Apply();
        }
    }
}
