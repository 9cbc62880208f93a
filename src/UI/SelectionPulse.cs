using UnityEngine;
using UnityEngine.UI;

namespace DailySeeds.UI
{
    /// <summary>
    /// The selection frame: eases each frame onto the rect of its target card and pulses softly.
    /// </summary>
    internal sealed class SelectionPulse : MonoBehaviour
    {
        /// <summary>How far the frame reaches past the card on each side.</summary>
        private const float Margin = 6f;

        public RectTransform Target;

        private Image _image;

        /// <summary>Jumps onto the target at once instead of easing there.</summary>
        public void Snap()
        {
            Follow(1f);
        }

        private void Update()
        {
            // About a fifth of the remaining distance per frame at 60 fps.
            Follow(Mathf.Clamp01(Time.unscaledDeltaTime * 12f));
            if (_image == null) _image = GetComponent<Image>();
            Color c = _image.color;
            c.a = Mathf.Lerp(0.55f, 1f, (Mathf.Sin(Time.unscaledTime * 4f) + 1f) * 0.5f);
            _image.color = c;
        }

        private void Follow(float t)
        {
            if (Target == null) return;
            var rt = (RectTransform)transform;
            // The card's centre on screen; the frame is centre-pivoted, so its position is its centre.
            Vector3 centre = Target.position + (Vector3)Target.rect.center;
            rt.position = Vector3.Lerp(rt.position, centre, t);
            rt.sizeDelta = Vector2.Lerp(rt.sizeDelta, Target.rect.size + new Vector2(Margin * 2f, Margin * 2f), t);
        }
    }
}
