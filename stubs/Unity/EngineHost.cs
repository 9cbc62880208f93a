// Stands in for the Unity engine: the player loop, object bookkeeping and pointer routing, plus the
// host-only driver (EngineHost) that the start program uses in place of the engine's executable.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using TMPro;
using UnityEngine.Events;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace UnityEngine
{
    /// <summary>Drives the engine: boot, frames, input, quit, and what the screen shows.</summary>
    public static class EngineHost
    {
        /// <summary>Resets all engine state and sets the game folder's paths.</summary>
        public static void Boot(string gameDir)
        {
            foreach (GameObject go in Engine.Walk(true))
            {
                foreach (Component c in go.components)
                    c.destroyed = true;
                go.destroyed = true;
            }
            Engine.roots.Clear();
            Engine.behaviours.Clear();
            Engine.requests.Clear();
            Engine.Reset();
            Coroutines.running.Clear();
            GUI.drawn.Clear();
            GUI.lastFrame = new List<string>();
            Input.Reset();
            Time.timeScale = 1f;
            Time.time = Time.unscaledTime = 0f;
            Time.frameCount = 0;
            // The screen size is fixed at 1920 by 1080 here, whereas Unity reports the real window
            // or display size.
            Screen.width = 1920;
            Screen.height = 1080;
            string root = Path.GetFullPath(gameDir);
            // Unity sets persistentDataPath to a per-user folder that the platform chooses. Here
            // it is a folder inside the given game folder, created on every boot.
            Application.persistentDataPath = Path.Combine(root, "persistent");
            Directory.CreateDirectory(Application.persistentDataPath);
            SceneManager.Reset();
            PlayerPrefs.Load();
            Random.InitState(Environment.TickCount);
            HasQuit = false;
        }

        /// <summary>How SceneManager.LoadScene(name) builds that scene's objects.</summary>
        public static void RegisterScene(string name, Action build) => SceneManager.builders[name] = build;

        /// <summary>
        /// One frame of 1/60 s: input edges, pending scene load, UI click, Start, Update, coroutines,
        /// LateUpdate, layout pass, OnGUI, deferred Destroy, time advance.
        /// </summary>
        public static void Frame()
        {
            if (Engine.inFrame)
                throw new InvalidOperationException("A frame is already running.");
            Engine.inFrame = true;
            try
            {
                Input.BeginFrame();
                SceneManager.LoadPending();
                Engine.RouteClick();
                Engine.RunStarts();
                // This frame calls no FixedUpdate, whereas Unity calls FixedUpdate on its fixed
                // time step before Update.
                Engine.Each("Update");
                foreach (UnityWebRequestAsyncOperation op in Engine.requests.ToArray())
                    _ = op.isDone;
                Coroutines.Tick();
                Engine.Each("LateUpdate");
                LayoutPass.RunAll();
                GUI.drawn.Clear();
                // OnGUI is called once per frame here. Unity calls it once per GUI event: at least
                // a Layout and a Repaint pass each frame, plus one call per input event.
                Engine.Each("OnGUI");
                GUI.lastFrame = new List<string>(GUI.drawn);
                Engine.Flush();
            }
            finally
            {
                Input.EndFrame();
                Time.time += Time.deltaTime;
                Time.unscaledTime += Time.unscaledDeltaTime;
                Time.frameCount++;
                Engine.inFrame = false;
            }
        }

        /// <summary>Screen pixels, origin bottom-left.</summary>
        public static void SetMouse(float x, float y) => Input.mousePosition = new Vector3(x, y, 0f);

        public static void SetMouseButton(int button, bool down)
        {
            if (down && !Input.buttons[button])
                Input.pendingButtonDown[button] = true;
            if (!down && Input.buttons[button])
                Input.pendingButtonUp[button] = true;
            Input.buttons[button] = down;
        }

        public static void SetKey(KeyCode key, bool down)
        {
            if (down && Input.held.Add(key))
                Input.pendingDown.Add(key);
            if (!down)
                Input.held.Remove(key);
        }

        /// <summary>Input.mouseScrollDelta.y for the next frame only.</summary>
        public static void SetWheel(float y) => Input.pendingWheel += y;

        /// <summary>OnApplicationQuit on every live behaviour, then PlayerPrefs saved (once).</summary>
        public static void Quit()
        {
            if (HasQuit)
                return;
            HasQuit = true;
            foreach (MonoBehaviour b in Engine.behaviours.ToArray())
                if (Object.Alive(b))
                    Engine.Call(b, "OnApplicationQuit");
            PlayerPrefs.Save();
        }

        /// <summary>Quit has run.</summary>
        public static bool HasQuit { get; private set; }

        /// <summary>UnityWebRequest operations not yet done.</summary>
        public static int WebRequestsInFlight => Engine.requests.Count;

        /// <summary>
        /// Texts on screen: every active text with some text and alpha over 0.05 (canvas groups
        /// included), in hierarchy order, then the GUI labels of the last frame.
        /// </summary>
        public static List<string> ActiveTexts()
        {
            var texts = new List<string>();
            foreach (GameObject go in Engine.Walk(false))
                foreach (Component c in go.components)
                    if (c is TMP_Text t && t.enabled && t.text.Length > 0 && Engine.Alpha(t) > 0.05f)
                        texts.Add(t.text);
            texts.AddRange(GUI.lastFrame);
            return texts;
        }

        /// <summary>Clicks the topmost active, interactable Button whose object has this name; false when none.</summary>
        public static bool Press(string name)
        {
            Button best = null;
            var bestKey = (Order: 0, Index: 0);
            int index = 0;
            foreach (GameObject go in Engine.Walk(false))
            {
                index++;
                if (go.name != name)
                    continue;
                Button b = go.GetComponent<Button>();
                if (b == null || !b.enabled || !b.IsInteractable())
                    continue;
                var key = (Order: Engine.SortingOrder(go) ?? int.MinValue, Index: index);
                if (best == null || key.CompareTo(bestKey) > 0)
                {
                    best = b;
                    bestKey = key;
                }
            }
            if (best == null)
                return false;
            Engine.AsEvent(() => best.onClick.Invoke());
            return true;
        }
    }

    /// <summary>The engine's bookkeeping: hierarchy roots, behaviours, lifecycle calls and destruction.</summary>
    internal static class Engine
    {
        internal static readonly List<GameObject> roots = new List<GameObject>();
        internal static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        internal static readonly List<UnityWebRequestAsyncOperation> requests = new List<UnityWebRequestAsyncOperation>();
        static readonly List<(Object Target, float Due)> Doomed = new List<(Object, float)>();
        static readonly Dictionary<(Type, string), MethodInfo> Lifecycle = new Dictionary<(Type, string), MethodInfo>();
        internal static SceneData activeScene;
        internal static SceneData keptScene;
        internal static bool inFrame;
        [ThreadStatic] internal static GameObject constructing;
        static Button _pressed;

        internal static void Reset()
        {
            Doomed.Clear();
            _pressed = null;
            inFrame = false;
        }

        internal static void Guard(Action action)
        {
            try
            {
                action();
            }
            catch (Exception e)
            {
                Debug.LogException(e);
            }
        }

        /// <summary>Runs a host event as part of a frame: scene loads wait for the next frame, destroys happen after it.</summary>
        internal static void AsEvent(Action action)
        {
            bool was = inFrame;
            inFrame = true;
            try
            {
                Guard(action);
                if (!was)
                    Flush();
            }
            finally
            {
                inFrame = was;
            }
        }

        /// <summary>Depth-first, parents before children; inactive subtrees only when asked.</summary>
        internal static List<GameObject> Walk(bool includeInactive)
        {
            var list = new List<GameObject>();
            foreach (GameObject root in roots.ToArray())
                Collect(root.transform, includeInactive, list);
            return list;
        }

        static void Collect(Transform t, bool includeInactive, List<GameObject> list)
        {
            if (!includeInactive && !t.gameObject.activeSelf)
                return;
            list.Add(t.gameObject);
            foreach (Transform child in t.children)
                Collect(child, includeInactive, list);
        }

        // ---- components and lifecycle

        internal static Component Construct(Type type, GameObject owner)
        {
            GameObject previous = constructing;
            constructing = owner;
            try
            {
                var c = (Component)Activator.CreateInstance(type, true);
                c.gameObjectInternal = owner;
                return c;
            }
            finally
            {
                constructing = previous;
            }
        }

        internal static Component AddComponent(GameObject go, Type type)
        {
            if (!typeof(Component).IsAssignableFrom(type) || type.IsAbstract)
                throw new ArgumentException("AddComponent needs a concrete component type: " + type);
            // Unity throws MissingReferenceException when a component is added to a destroyed
            // object, so a catch for that type would not see this InvalidOperationException.
            if (!Object.Alive(go))
                throw new InvalidOperationException("The object has been destroyed.");
            if (typeof(Transform).IsAssignableFrom(type))
            {
                if (type == typeof(RectTransform) && !(go.transform is RectTransform))
                    MakeRect(go);
                return go.transform;
            }
            foreach (RequireComponent req in type.GetCustomAttributes(typeof(RequireComponent), true))
                if (go.GetComponent(req.Required) == null)
                    AddComponent(go, req.Required);
            Component c = Construct(type, go);
            go.components.Add(c);
            if (c is MonoBehaviour mb)
            {
                behaviours.Add(mb);
                if (go.activeInHierarchy)
                    Awaken(mb);
            }
            return c;
        }

        /// <summary>Swaps a plain transform for a RectTransform in place.</summary>
        static void MakeRect(GameObject go)
        {
            Transform old = go.transform;
            var rt = (RectTransform)Construct(typeof(RectTransform), go);
            rt.anchoredPosition = old.m_LocalPosition;
            rt.localRotation = old.localRotation;
            rt.localScale = old.localScale;
            rt.parentInternal = old.parentInternal;
            if (old.parentInternal != null)
                old.parentInternal.children[old.parentInternal.children.IndexOf(old)] = rt;
            foreach (Transform child in old.children)
            {
                child.parentInternal = rt;
                rt.children.Add(child);
            }
            go.components[0] = rt;
            go.transformInternal = rt;
            old.destroyed = true;
        }

        static MethodInfo Lookup(Type type, string name)
        {
            if (Lifecycle.TryGetValue((type, name), out MethodInfo found))
                return found;
            const BindingFlags flags = BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
            for (Type t = type; found == null && t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                found = t.GetMethod(name, flags, null, Type.EmptyTypes, null);
            Lifecycle[(type, name)] = found;
            return found;
        }

        /// <summary>Calls a lifecycle method if the behaviour has one; an exception is logged, as the engine does.</summary>
        internal static void Call(MonoBehaviour b, string name)
        {
            MethodInfo method = Lookup(b.GetType(), name);
            if (method == null)
                return;
            try
            {
                object result = method.Invoke(b, null);
                if (result is IEnumerator routine && name == "Start")
                    b.StartCoroutine(routine);
            }
            catch (TargetInvocationException e)
            {
                Debug.LogException(e.InnerException ?? e);
            }
        }

        static void Awaken(MonoBehaviour mb)
        {
            mb.awoken = true;
            Call(mb, "Awake");
            if (Object.Alive(mb) && mb.enabled && mb.gameObject.activeInHierarchy)
                Call(mb, "OnEnable");
        }

        /// <summary>An object became active or inactive in the hierarchy: Awake/OnEnable or OnDisable below it.</summary>
        internal static void ActivationChanged(GameObject go, bool nowActive) => Propagate(go.transform, nowActive);

        static void Propagate(Transform t, bool active)
        {
            GameObject go = t.gameObject;
            if (!Object.Alive(go) || go.activeInHierarchy != active)
                return;
            foreach (Component c in go.components.ToArray())
            {
                if (!(c is MonoBehaviour mb) || !Object.Alive(mb))
                    continue;
                if (active)
                {
                    if (!mb.awoken)
                        Awaken(mb);
                    else if (mb.enabled)
                        Call(mb, "OnEnable");
                }
                else
                {
                    if (mb.awoken && mb.enabled)
                        Call(mb, "OnDisable");
                    Coroutines.Stop(mb, _ => true);
                }
            }
            foreach (Transform child in t.children.ToArray())
                if (child.gameObject.activeSelf)
                    Propagate(child, active);
        }

        static bool Runs(MonoBehaviour b) => Object.Alive(b) && b.started && b.enabled && b.gameObject.activeInHierarchy;

        internal static void RunStarts()
        {
            for (int pass = 0; pass < 10; pass++)
            {
                bool any = false;
                foreach (MonoBehaviour b in behaviours.ToArray())
                {
                    if (!Object.Alive(b) || !b.awoken || b.started || !b.enabled || !b.gameObject.activeInHierarchy)
                        continue;
                    b.started = true;
                    any = true;
                    Call(b, "Start");
                }
                if (!any)
                    return;
            }
        }

        internal static void Each(string method)
        {
            foreach (MonoBehaviour b in behaviours.ToArray())
                if (Runs(b))
                    Call(b, method);
        }

        // ---- destruction

        internal static void DestroyLater(Object obj, float delay)
        {
            if (Object.Alive(obj))
                Doomed.Add((obj, Time.time + delay));
        }

        /// <summary>The end-of-frame destruction of everything whose time has come.</summary>
        internal static void Flush()
        {
            List<(Object Target, float Due)> due = Doomed.FindAll(d => d.Due <= Time.time);
            Doomed.RemoveAll(d => d.Due <= Time.time);
            foreach ((Object target, float _) in due)
                DestroyNow(target);
            behaviours.RemoveAll(b => b.destroyed);
        }

        internal static void DestroyNow(Object obj)
        {
            if (!Object.Alive(obj))
                return;
            // Only GameObjects and components get destruction messages here; any other Object is
            // just marked destroyed. Unity would call OnDestroy on a destroyed ScriptableObject.
            if (obj is GameObject go)
                DestroyObject(go, go.activeInHierarchy);
            else if (obj is Transform)
                Debug.LogError("Destroying the transform component is not permitted; destroy the GameObject instead.");
            else if (obj is Component c)
                DestroyComponent(c, c.gameObject.activeInHierarchy);
            else
                obj.destroyed = true;
        }

        static void DestroyObject(GameObject go, bool wasActive)
        {
            foreach (Transform child in go.transform.children.ToArray())
                DestroyObject(child.gameObject, wasActive && child.gameObject.activeSelf);
            foreach (Component c in go.components.ToArray())
                if (!(c is Transform) && Object.Alive(c))
                    DestroyComponent(c, wasActive);
            Transform t = go.transform;
            if (t.parentInternal != null)
                t.parentInternal.children.Remove(t);
            else
                roots.Remove(go);
            t.destroyed = true;
            go.destroyed = true;
        }

        static void DestroyComponent(Component c, bool wasActive)
        {
            if (c is MonoBehaviour mb)
            {
                if (mb.awoken && wasActive && mb.enabled)
                    Call(mb, "OnDisable");
                Coroutines.Stop(mb, _ => true);
                if (mb.awoken)
                    Call(mb, "OnDestroy");
            }
            c.gameObject.components.Remove(c);
            c.destroyed = true;
        }

        // ---- instantiation

        /// <summary>Copies the object tree; fields are copied as the engine serializes them and references into the tree are remapped.</summary>
        internal static GameObject Clone(GameObject source, Transform parent, Dictionary<Object, Object> map)
        {
            var pairs = new List<(Component From, Component To)>();
            GameObject copy = CloneTree(source, parent, map, pairs);
            foreach ((Component from, Component to) in pairs)
                CopyFields(from, to, map);
            if (copy.activeInHierarchy)
                Propagate(copy.transform, true);
            return copy;
        }

        static GameObject CloneTree(GameObject source, Transform parent, Dictionary<Object, Object> map, List<(Component, Component)> pairs)
        {
            var go = new GameObject(source.name, source.transform is RectTransform ? new[] { typeof(RectTransform) } : Type.EmptyTypes)
            {
                layer = source.layer,
                hideFlags = source.hideFlags,
            };
            go.activeSelfInternal = source.activeSelf;
            if (parent != null)
            {
                roots.Remove(go);
                go.transform.parentInternal = parent;
                parent.children.Add(go.transform);
            }
            map[source] = go;
            map[source.transform] = go.transform;
            pairs.Add((source.transform, go.transform));
            foreach (Component c in source.components)
            {
                if (c is Transform)
                    continue;
                Component copy = Construct(c.GetType(), go);
                go.components.Add(copy);
                if (copy is MonoBehaviour mb)
                    behaviours.Add(mb);
                map[c] = copy;
                pairs.Add((c, copy));
            }
            foreach (Transform child in source.transform.children)
                CloneTree(child.gameObject, go.transform, map, pairs);
            return go;
        }

        static void CopyFields(Component from, Component to, Dictionary<Object, Object> map)
        {
            const BindingFlags flags = BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
            for (Type t = from.GetType(); t != typeof(Object); t = t.BaseType)
            {
                foreach (FieldInfo f in t.GetFields(flags))
                {
                    bool serialized = (f.IsPublic && !f.IsNotSerialized) || f.IsDefined(typeof(SerializeField), false);
                    if (!serialized || f.IsInitOnly)
                        continue;
                    // Values are copied as they are, so a list, array or plain class instance held
                    // in a field ends up shared by the original and the copy. Unity's Instantiate
                    // deep-copies serialized lists and Serializable classes, and leaves field
                    // types it cannot serialize, such as dictionaries, to the copy's own
                    // initializers.
                    object value = f.GetValue(from);
                    // In this chain a UnityEvent field gets a new empty instance. Unity's
                    // Instantiate also drops listeners added with AddListener, but it keeps
                    // persistent listeners, which this copy loses as well.
                    if (value is Object o && map.TryGetValue(o, out Object mapped))
                        value = mapped;
                    else if (value is UnityEventBase)
                        value = Activator.CreateInstance(value.GetType());
                    f.SetValue(to, value);
                }
            }
        }

        // ---- pointer routing

        /// <summary>The sorting order of the canvas the object draws in; null when it is on no canvas.</summary>
        internal static int? SortingOrder(GameObject go)
        {
            for (Transform t = go.transform; t != null; t = t.parentInternal)
            {
                Canvas c = t.GetComponent<Canvas>();
                // Only sortingOrder ranks canvases here. Unity's raycast sorting also weighs the
                // canvas's sorting layer and, for camera-space canvases, the distance to the
                // camera.
                if (c != null && (c.overrideSorting || c.isRootCanvas))
                    return c.sortingOrder;
            }
            return null;
        }

        internal static float Alpha(Graphic g)
        {
            float alpha = g.color.a;
            for (Transform t = g.transform; t != null; t = t.parentInternal)
            {
                CanvasGroup group = t.GetComponent<CanvasGroup>();
                if (group != null && group.enabled)
                    alpha *= group.alpha;
            }
            return alpha;
        }

        static bool Hit(Graphic g, Vector2 point)
        {
            if (!g.rectTransform.ScreenRect.Contains(point))
                return false;
            for (Transform t = g.transform; t != null; t = t.parentInternal)
            {
                CanvasGroup group = t.GetComponent<CanvasGroup>();
                if (group != null && group.enabled && !group.blocksRaycasts)
                    return false;
                RectMask2D mask = t.GetComponent<RectMask2D>();
                if (mask != null && mask.enabled && t is RectTransform rt && !rt.ScreenRect.Contains(point))
                    return false;
            }
            return true;
        }

        /// <summary>The Button that takes a click at this point: the topmost raycast target graphic, then up to the first enabled Button.</summary>
        internal static Button ButtonAt(Vector2 point)
        {
            Graphic top = null;
            var topKey = (Order: 0, Index: 0);
            int index = 0;
            foreach (GameObject go in Walk(false))
            {
                index++;
                int? order = SortingOrder(go);
                if (order == null)
                    continue;
                foreach (Component c in go.components)
                {
                    if (!(c is Graphic g) || !g.enabled || !g.raycastTarget || !Hit(g, point))
                        continue;
                    var key = (Order: order.Value, Index: index);
                    if (top == null || key.CompareTo(topKey) >= 0)
                    {
                        top = g;
                        topKey = key;
                    }
                }
            }
            // Only a Button up the parent chain takes the click. Unity's event system gives it to
            // the first enabled object in that chain with any pointer-click handler, so another
            // handler sitting below a Button would take it there.
            for (Transform t = top?.transform; t != null; t = t.parentInternal)
                foreach (Component c in t.gameObject.components)
                    if (c is Button b && b.enabled)
                        return b;
            return null;
        }

        /// <summary>Press and release of the left button over the same Button clicks it.</summary>
        internal static void RouteClick()
        {
            Vector2 point = Input.mousePosition;
            // Only the left mouse button is routed here. Unity's Button also fires onClick on a
            // submit event from keyboard or gamepad navigation, which this routing does not
            // produce.
            if (Input.GetMouseButtonDown(0))
                _pressed = ButtonAt(point);
            if (!Input.GetMouseButtonUp(0))
                return;
            Button pressed = _pressed;
            _pressed = null;
            Button released = ButtonAt(point);
            if (released != null && released == pressed && released.isActiveAndEnabled && released.IsInteractable())
                Guard(() => released.onClick.Invoke());
        }
    }
}
