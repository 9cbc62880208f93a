// Stands in for the Unity engine: UI auto layout (vertical layout groups, size fitters, layout elements).
using System.Collections.Generic;
using TMPro;

namespace UnityEngine.UI
{
    [RequireComponent(typeof(RectTransform))]
    public abstract class LayoutGroup : MonoBehaviour
    {
        [SerializeField] RectOffset m_Padding = new RectOffset();
        [SerializeField] TextAnchor m_ChildAlignment = TextAnchor.UpperLeft;

        public RectOffset padding { get => m_Padding; set => m_Padding = value ?? new RectOffset(); }
        public TextAnchor childAlignment { get => m_ChildAlignment; set => m_ChildAlignment = value; }
    }

    public abstract class HorizontalOrVerticalLayoutGroup : LayoutGroup
    {
        [SerializeField] float m_Spacing;
        [SerializeField] bool m_ChildForceExpandWidth = true;
        [SerializeField] bool m_ChildForceExpandHeight = true;
        [SerializeField] bool m_ChildControlWidth = true;
        [SerializeField] bool m_ChildControlHeight = true;

        public float spacing { get => m_Spacing; set => m_Spacing = value; }
        public bool childForceExpandWidth { get => m_ChildForceExpandWidth; set => m_ChildForceExpandWidth = value; }
        public bool childForceExpandHeight { get => m_ChildForceExpandHeight; set => m_ChildForceExpandHeight = value; }
        public bool childControlWidth { get => m_ChildControlWidth; set => m_ChildControlWidth = value; }
        public bool childControlHeight { get => m_ChildControlHeight; set => m_ChildControlHeight = value; }
    }

    /// <summary>Stacks its active children top-down.</summary>
    public class VerticalLayoutGroup : HorizontalOrVerticalLayoutGroup
    {
    }

    [RequireComponent(typeof(RectTransform))]
    public class ContentSizeFitter : MonoBehaviour
    {
        public enum FitMode
        {
            Unconstrained,
            PreferredSize,
        }

        [SerializeField] FitMode m_VerticalFit;

        public FitMode verticalFit { get => m_VerticalFit; set => m_VerticalFit = value; }
    }

    [RequireComponent(typeof(RectTransform))]
    public class LayoutElement : MonoBehaviour
    {
        [SerializeField] bool m_IgnoreLayout;
        [SerializeField] float m_MinHeight = -1f;
        [SerializeField] float m_PreferredHeight = -1f;

        public bool ignoreLayout { get => m_IgnoreLayout; set => m_IgnoreLayout = value; }
        public float minHeight { get => m_MinHeight; set => m_MinHeight = value; }
        public float preferredHeight { get => m_PreferredHeight; set => m_PreferredHeight = value; }
    }

    public static class LayoutRebuilder
    {
        /// <summary>Lays out this rect and everything under it now.</summary>
        public static void ForceRebuildLayoutImmediate(RectTransform layoutRoot) => LayoutPass.Run(layoutRoot);
    }

    /// <summary>The layout pass: size fitters and vertical groups, parents before children.</summary>
    internal static class LayoutPass
    {
        internal static void RunAll()
        {
            foreach (GameObject root in Engine.roots.ToArray())
                Run(root.transform);
        }

        internal static void Run(Transform t)
        {
            if (!t.gameObject.activeInHierarchy)
                return;
            if (t is RectTransform rt)
            {
                ContentSizeFitter fitter = Enabled<ContentSizeFitter>(rt);
                if (fitter != null && fitter.verticalFit != ContentSizeFitter.FitMode.Unconstrained)
                {
                    float? content = ContentHeight(rt, rt.rect.width);
                    if (content.HasValue)
                        rt.SetHeight(content.Value);
                }
                VerticalLayoutGroup group = Enabled<VerticalLayoutGroup>(rt);
                if (group != null)
                    Arrange(group, rt);
            }
            foreach (Transform child in t.children.ToArray())
                Run(child);
        }

        static T Enabled<T>(Component c) where T : Behaviour
        {
            T found = c.GetComponent<T>();
            return found != null && found.enabled ? found : null;
        }

        static List<RectTransform> LayoutChildren(RectTransform rt)
        {
            var list = new List<RectTransform>();
            foreach (Transform child in rt.children)
            {
                if (!(child is RectTransform crt) || !child.gameObject.activeSelf)
                    continue;
                LayoutElement element = Enabled<LayoutElement>(crt);
                if (element == null || !element.ignoreLayout)
                    list.Add(crt);
            }
            return list;
        }

        static float ChildWidth(VerticalLayoutGroup group, RectTransform child, float inner) =>
            group.childControlWidth ? inner : child.rect.width;

        static float ChildHeight(VerticalLayoutGroup group, RectTransform child, float width) =>
            group.childControlHeight ? PreferredHeight(child, width) : child.rect.height;

        static float GroupHeight(VerticalLayoutGroup group, RectTransform rt, float width)
        {
            float inner = width - group.padding.horizontal;
            List<RectTransform> children = LayoutChildren(rt);
            float sum = group.padding.vertical + group.spacing * System.Math.Max(0, children.Count - 1);
            foreach (RectTransform child in children)
                sum += ChildHeight(group, child, ChildWidth(group, child, inner));
            return sum;
        }

        /// <summary>What a group or a text under this rect needs; null when it has neither.</summary>
        static float? ContentHeight(RectTransform rt, float width)
        {
            VerticalLayoutGroup group = Enabled<VerticalLayoutGroup>(rt);
            if (group != null)
                return GroupHeight(group, rt, width);
            TMP_Text text = Enabled<TMP_Text>(rt);
            if (text != null)
                return text.PreferredHeight(width);
            return null;
        }

        /// <summary>A layout element's preferred height, else its content's, else its current height.</summary>
        static float PreferredHeight(RectTransform rt, float width)
        {
            LayoutElement element = Enabled<LayoutElement>(rt);
            float min = element != null ? element.minHeight : -1f;
            if (element != null && element.preferredHeight >= 0f)
                return Mathf.Max(element.preferredHeight, min);
            return Mathf.Max(ContentHeight(rt, width) ?? rt.rect.height, min);
        }

        static void Arrange(VerticalLayoutGroup group, RectTransform rt)
        {
            Rect area = rt.rect;
            float inner = area.width - group.padding.horizontal;
            List<RectTransform> children = LayoutChildren(rt);
            var widths = new float[children.Count];
            var heights = new float[children.Count];
            float total = group.spacing * System.Math.Max(0, children.Count - 1);
            for (int i = 0; i < children.Count; i++)
            {
                widths[i] = ChildWidth(group, children[i], inner);
                heights[i] = ChildHeight(group, children[i], widths[i]);
                total += heights[i];
            }
            float free = area.height - group.padding.vertical - total;
            if (free > 0f && group.childControlHeight && group.childForceExpandHeight && children.Count > 0)
            {
                for (int i = 0; i < heights.Length; i++)
                    heights[i] += free / children.Count;
                free = 0f;
            }
            int anchor = (int)group.childAlignment;
            float y = group.padding.top + System.Math.Max(0f, free) * (anchor / 3) * 0.5f;
            for (int i = 0; i < children.Count; i++)
            {
                RectTransform child = children[i];
                float x = group.padding.left + (inner - widths[i]) * (anchor % 3) * 0.5f;
                child.anchorMin = child.anchorMax = new Vector2(0f, 1f);
                child.sizeDelta = new Vector2(widths[i], heights[i]);
                child.anchoredPosition = new Vector2(x + widths[i] * child.pivot.x, -(y + heights[i] * (1f - child.pivot.y)));
                y += heights[i] + group.spacing;
            }
        }
    }
}
