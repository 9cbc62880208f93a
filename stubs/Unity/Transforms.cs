// Stands in for the Unity engine: the transform hierarchy, rect geometry and canvases.
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Transform : Component, IEnumerable
    {
        internal Transform parentInternal;
        internal readonly List<Transform> children = new List<Transform>();
        [SerializeField] internal Vector3 m_LocalPosition;
        [SerializeField] Quaternion m_LocalRotation = Quaternion.identity;
        [SerializeField] Vector3 m_LocalScale = Vector3.one;

        public Transform parent { get => parentInternal; set => SetParent(value, true); }
        public int childCount => children.Count;
        public Transform root => parentInternal == null ? this : parentInternal.root;

        public virtual Vector3 localPosition { get => m_LocalPosition; set => m_LocalPosition = value; }

        /// <summary>Position in the world: the parent's position plus the local one (rotation and scale are ignored).</summary>
        public virtual Vector3 position
        {
            get => parentInternal == null ? localPosition : parentInternal.position + localPosition;
            set => localPosition = parentInternal == null ? value : value - parentInternal.position;
        }

        public Quaternion localRotation { get => m_LocalRotation; set => m_LocalRotation = value; }
        public Vector3 localScale { get => m_LocalScale; set => m_LocalScale = value; }

        public int GetSiblingIndex() => parentInternal != null ? parentInternal.children.IndexOf(this) : Engine.roots.IndexOf(gameObject);

        public void SetSiblingIndex(int index)
        {
            if (parentInternal != null)
            {
                parentInternal.children.Remove(this);
                parentInternal.children.Insert(Mathf.Clamp(index, 0, parentInternal.children.Count), this);
            }
            else if (Engine.roots.Remove(gameObject))
            {
                Engine.roots.Insert(Mathf.Clamp(index, 0, Engine.roots.Count), gameObject);
            }
        }

        public void SetAsLastSibling() => SetSiblingIndex(int.MaxValue);

        public bool IsChildOf(Transform parent)
        {
            for (Transform t = this; t != null; t = t.parentInternal)
                if (t == parent)
                    return true;
            return false;
        }

        public void SetParent(Transform parent, bool worldPositionStays)
        {
            if (parent == parentInternal || destroyed)
                return;
            if (parent != null && parent.IsChildOf(this))
            {
                Debug.LogError("A transform can't be parented to itself or its own child.");
                return;
            }
            GameObject go = gameObject;
            SceneData scene = root.gameObject.sceneData;
            bool wasActive = go.activeInHierarchy;
            Vector3 world = position;
            if (parentInternal != null)
                parentInternal.children.Remove(this);
            else
                Engine.roots.Remove(go);
            parentInternal = parent;
            if (parent != null)
            {
                parent.children.Add(this);
            }
            else
            {
                Engine.roots.Add(go);
                go.sceneData = scene;
            }
            // Only the world position is restored here. Unity's SetParent with worldPositionStays
            // also adjusts local rotation and scale to keep the world rotation and scale, which
            // this stub leaves untouched.
            if (worldPositionStays)
                position = world;
            if (wasActive != go.activeInHierarchy)
                Engine.ActivationChanged(go, !wasActive);
        }

        /// <summary>Iterates over a copy of the children, so the loop may destroy or move them.</summary>
        public IEnumerator GetEnumerator() => children.ToArray().GetEnumerator();
    }

    public sealed class RectTransform : Transform
    {
        [SerializeField] Vector2 m_AnchorMin = new Vector2(0.5f, 0.5f);
        [SerializeField] Vector2 m_AnchorMax = new Vector2(0.5f, 0.5f);
        [SerializeField] Vector2 m_AnchoredPosition;
        [SerializeField] Vector2 m_SizeDelta = new Vector2(100f, 100f);
        [SerializeField] Vector2 m_Pivot = new Vector2(0.5f, 0.5f);

        public Vector2 anchorMin { get => m_AnchorMin; set => m_AnchorMin = value; }
        public Vector2 anchorMax { get => m_AnchorMax; set => m_AnchorMax = value; }
        public Vector2 anchoredPosition { get => m_AnchoredPosition; set => m_AnchoredPosition = value; }
        public Vector2 sizeDelta { get => m_SizeDelta; set => m_SizeDelta = value; }
        public Vector2 pivot { get => m_Pivot; set => m_Pivot = value; }

        /// <summary>Lower-left corner relative to the anchors.</summary>
        public Vector2 offsetMin
        {
            get => m_AnchoredPosition - Vector2.Scale(m_SizeDelta, m_Pivot);
            set
            {
                Vector2 shift = value - offsetMin;
                m_SizeDelta -= shift;
                m_AnchoredPosition += Vector2.Scale(shift, Vector2.one - m_Pivot);
            }
        }

        /// <summary>Upper-right corner relative to the anchors.</summary>
        public Vector2 offsetMax
        {
            get => m_AnchoredPosition + Vector2.Scale(m_SizeDelta, Vector2.one - m_Pivot);
            set
            {
                Vector2 shift = value - offsetMax;
                m_SizeDelta += shift;
                m_AnchoredPosition += Vector2.Scale(shift, m_Pivot);
            }
        }

        /// <summary>The rectangle in local space, relative to the pivot.</summary>
        public Rect rect
        {
            get
            {
                Vector2 size = Size();
                return new Rect(-m_Pivot.x * size.x, -m_Pivot.y * size.y, size.x, size.y);
            }
        }

        /// <summary>Screen pixels of the pivot (origin bottom-left); scale and rotation are ignored.</summary>
        public override Vector3 position
        {
            get
            {
                Vector2 p = ScreenPivot();
                return new Vector3(p.x, p.y, m_LocalPosition.z);
            }
            set
            {
                if (!IsScreenRoot)
                    m_AnchoredPosition += (Vector2)value - ScreenPivot();
                m_LocalPosition.z = value.z;
            }
        }

        /// <summary>The pivot relative to the parent's pivot.</summary>
        public override Vector3 localPosition
        {
            get
            {
                Vector2 p = LocalPivot();
                return new Vector3(p.x, p.y, m_LocalPosition.z);
            }
            set
            {
                if (!IsScreenRoot)
                    m_AnchoredPosition += (Vector2)value - LocalPivot();
                m_LocalPosition.z = value.z;
            }
        }

        /// <summary>A root canvas (not world space) covers the screen.</summary>
        bool IsScreenRoot
        {
            get
            {
                Canvas canvas = GetComponent<Canvas>();
                return canvas != null && canvas.renderMode != RenderMode.WorldSpace && canvas.isRootCanvas;
            }
        }

        Rect ParentRect => parentInternal is RectTransform p ? p.rect : Rect.zero;

        Vector2 Size()
        {
            if (IsScreenRoot)
                return new Vector2(Screen.width, Screen.height);
            return Vector2.Scale(ParentRect.size, m_AnchorMax - m_AnchorMin) + m_SizeDelta;
        }

        Vector2 LocalPivot()
        {
            if (IsScreenRoot)
                return Vector2.Scale(new Vector2(Screen.width, Screen.height), m_Pivot);
            Rect p = ParentRect;
            Vector2 reference = p.position + Vector2.Scale(p.size, m_AnchorMin + Vector2.Scale(m_AnchorMax - m_AnchorMin, m_Pivot));
            return reference + m_AnchoredPosition;
        }

        internal Vector2 ScreenPivot()
        {
            if (IsScreenRoot || parentInternal == null)
                return LocalPivot();
            if (parentInternal is RectTransform p)
                return p.ScreenPivot() + LocalPivot();
            return (Vector2)parentInternal.position + LocalPivot();
        }

        /// <summary>The rect in screen pixels.</summary>
        internal Rect ScreenRect
        {
            get
            {
                Rect r = rect;
                Vector2 p = ScreenPivot();
                return new Rect(p.x + r.x, p.y + r.y, r.width, r.height);
            }
        }

        /// <summary>Keeps the pivot where it is and gives the rect this height.</summary>
        internal void SetHeight(float height) =>
            m_SizeDelta.y = height - ParentRect.height * (m_AnchorMax.y - m_AnchorMin.y);
    }

    public static class RectTransformUtility
    {
        /// <summary>The screen point in the rect's local space (relative to its pivot). The camera is unused (overlay).</summary>
        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
        {
            // This stub always returns true and ignores the rect's rotation and scale. Unity maps
            // the point through the rect's full inverse transform, so for a scaled or rotated rect
            // Unity gives a different local point.
            localPoint = screenPoint - rect.ScreenPivot();
            return true;
        }

        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint, Camera cam) =>
            rect.ScreenRect.Contains(screenPoint);
    }

    /// <summary>
    /// Only two of Unity's three modes are here. ScreenSpaceCamera is missing, so WorldSpace has
    /// the value 1, where Unity gives it 2.
    /// </summary>
    public enum RenderMode
    {
        ScreenSpaceOverlay,
        WorldSpace,
    }

    [RequireComponent(typeof(RectTransform))]
    public sealed class Canvas : Behaviour
    {
        [SerializeField] RenderMode m_RenderMode = RenderMode.ScreenSpaceOverlay;
        [SerializeField] bool m_OverrideSorting;
        [SerializeField] int m_SortingOrder;

        public RenderMode renderMode { get => m_RenderMode; set => m_RenderMode = value; }
        public bool overrideSorting { get => m_OverrideSorting; set => m_OverrideSorting = value; }
        public int sortingOrder { get => m_SortingOrder; set => m_SortingOrder = value; }

        /// <summary>No canvas above this one.</summary>
        public bool isRootCanvas
        {
            get
            {
                for (Transform t = transform.parentInternal; t != null; t = t.parentInternal)
                    if (t.GetComponent<Canvas>() != null)
                        return false;
                return true;
            }
        }

        /// <summary>The topmost canvas this one sits in (itself when it is a root).</summary>
        public Canvas rootCanvas
        {
            get
            {
                Canvas top = this;
                for (Transform t = transform.parentInternal; t != null; t = t.parentInternal)
                    top = t.GetComponent<Canvas>() ?? top;
                return top;
            }
        }

        /// <summary>Brings every layout up to date now.</summary>
        public static void ForceUpdateCanvases() => UI.LayoutPass.RunAll();
    }

    /// <summary>Fades and gates everything under it.</summary>
    public sealed class CanvasGroup : Behaviour
    {
        [SerializeField] float m_Alpha = 1f;
        [SerializeField] bool m_Interactable = true;
        [SerializeField] bool m_BlocksRaycasts = true;

        public float alpha { get => m_Alpha; set => m_Alpha = Mathf.Clamp01(value); }
        public bool interactable { get => m_Interactable; set => m_Interactable = value; }
        public bool blocksRaycasts { get => m_BlocksRaycasts; set => m_BlocksRaycasts = value; }
    }
}
