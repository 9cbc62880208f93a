// Stands in for the Unity engine: UI auto layout (vertical layout groups, size fitters).
using System.Collections.Generic;
using TMPro;

namespace UnityEngine.UI
{
    /// <summary>
    /// LayoutGroup here is empty, with no padding or childAlignment as Unity's LayoutGroup has, so
    /// the layout pass always packs children flush against the top-left corner of the group's rect.
    /// </summary>
    [RequireComponent(typeof(RectTransform))]
    public abstract class LayoutGroup : MonoBehaviour
    {
    }

    public abstract class HorizontalOrVerticalLayoutGroup : LayoutGroup
    {
        [SerializeField] float m_Spacing;
        /// <summary>
        /// Neither force-expand flag is ever read by the layout pass, so children never share out
        /// spare space. In Unity, these flags make children grow to fill the group.
        /// </summary>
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
        /// <summary>
        /// Unity's FitMode also has MinSize, and its ContentSizeFitter has a horizontalFit as well.
        /// This stub can only fit height, and only to the preferred size.
        /// </summary>
        public enum FitMode
        {
            Unconstrained,
            PreferredSize,
        }

        [SerializeField] FitMode m_VerticalFit;

        public FitMode verticalFit { get => m_VerticalFit; set => m_VerticalFit = value; }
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
                if (child is RectTransform crt && child.gameObject.activeSelf)
                    list.Add(crt);
            }
            return list;
        }

        static float ChildWidth(VerticalLayoutGroup group, RectTransform child, float inner) =>
            group.childControlWidth ? inner : child.rect.width;

        static float ChildHeight(VerticalLayoutGroup group, RectTransform child, float width) =>
            group.childControlHeight ? ContentHeight(child, width) ?? child.rect.height : child.rect.height;

        static float GroupHeight(VerticalLayoutGroup group, RectTransform rt, float width)
        {
            List<RectTransform> children = LayoutChildren(rt);
            float sum = group.spacing * System.Math.Max(0, children.Count - 1);
            foreach (RectTransform child in children)
                sum += ChildHeight(group, child, ChildWidth(group, child, width));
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

        static void Arrange(VerticalLayoutGroup group, RectTransform rt)
        {
            float y = 0f;
            foreach (RectTransform child in LayoutChildren(rt))
            {
                float width = ChildWidth(group, child, rt.rect.width);
                float height = ChildHeight(group, child, width);
                child.anchorMin = child.anchorMax = new Vector2(0f, 1f);
                child.sizeDelta = new Vector2(width, height);
                child.anchoredPosition = new Vector2(width * child.pivot.x, -(y + height * (1f - child.pivot.y)));
                y += height + group.spacing;
            }
        }
    }
}
