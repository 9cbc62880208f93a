// Stands in for the Unity engine's TextMeshPro text components (no glyph rendering; a simple line-count height).
using System;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    public enum TextAlignmentOptions
    {
        /// <summary>
        /// These numbers differ from TextMeshPro's, where each member combines a horizontal and a
        /// vertical flag (TopLeft is 257); only the names match.
        /// </summary>
        TopLeft,
        Top,
        Center,
        BottomLeft,
        MidlineLeft,
        MidlineRight,
    }

    public enum TextOverflowModes
    {
        Overflow,
        Ellipsis,
    }

    public class TMP_Text : MaskableGraphic
    {
        static readonly Regex Tag = new Regex("<[^<>]*>");

        [SerializeField] string m_Text = "";
        [SerializeField] float m_FontSize = 36f;
        [SerializeField] TextAlignmentOptions m_Alignment = TextAlignmentOptions.TopLeft;
        [SerializeField] bool m_EnableWordWrapping = true;
        [SerializeField] TextOverflowModes m_OverflowMode = TextOverflowModes.Overflow;
        [SerializeField] bool m_EnableAutoSizing;
        [SerializeField] float m_FontSizeMin = 18f;
        [SerializeField] float m_FontSizeMax = 72f;
        [SerializeField] bool m_RichText = true;

        public virtual string text { get => m_Text; set => m_Text = value ?? ""; }
        public float fontSize { get => m_FontSize; set => m_FontSize = value; }
        public TextAlignmentOptions alignment { get => m_Alignment; set => m_Alignment = value; }
        public bool enableWordWrapping { get => m_EnableWordWrapping; set => m_EnableWordWrapping = value; }
        public TextOverflowModes overflowMode { get => m_OverflowMode; set => m_OverflowMode = value; }
        public bool enableAutoSizing { get => m_EnableAutoSizing; set => m_EnableAutoSizing = value; }
        public float fontSizeMin { get => m_FontSizeMin; set => m_FontSizeMin = value; }
        public float fontSizeMax { get => m_FontSizeMax; set => m_FontSizeMax = value; }
        public bool richText { get => m_RichText; set => m_RichText = value; }

        /// <summary>
        /// Lines times fontSize * 1.2: each '\n' starts a line, and with wrapping on a line of n visible
        /// characters takes ceil(n * fontSize * 0.5 / width) lines. Rich-text tags are not counted.
        /// </summary>
        internal float PreferredHeight(float width)
        {
            int lines = 0;
            foreach (string line in m_Text.Split('\n'))
            {
                int chars = (m_RichText ? Tag.Replace(line, "") : line).Length;
                lines += m_EnableWordWrapping && width > 0f
                    ? Math.Max(1, (int)Math.Ceiling(chars * m_FontSize * 0.5f / width))
                    : 1;
            }
            return lines * m_FontSize * 1.2f;
        }
    }

    public class TextMeshProUGUI : TMP_Text
    {
    }
}
