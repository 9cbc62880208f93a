// Stands in for the Unity engine: scenes and scene loading (single mode; scenes are built by code the host registers).
using System;
using System.Collections.Generic;
using UnityEngine.Events;

namespace UnityEngine
{
    internal sealed class SceneData
    {
        internal readonly int handle;
        internal readonly string name;
        internal bool loaded = true;

        internal SceneData(int handle, string name)
        {
            this.handle = handle;
            this.name = name;
        }
    }
}

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode
    {
        Single,
        Additive,
    }

    public struct Scene : IEquatable<Scene>
    {
        readonly SceneData _data;

        internal Scene(SceneData data)
        {
            _data = data;
        }

        public int handle => _data?.handle ?? 0;
        public string name => _data?.name;
        public bool isLoaded => _data != null && _data.loaded;

        public bool IsValid() => _data != null;

        public GameObject[] GetRootGameObjects()
        {
            var list = new List<GameObject>();
            foreach (GameObject go in Engine.roots)
                if (go.sceneData == _data && _data != null)
                    list.Add(go);
            return list.ToArray();
        }

        public static bool operator ==(Scene a, Scene b) => a.handle == b.handle;
        public static bool operator !=(Scene a, Scene b) => a.handle != b.handle;
        public bool Equals(Scene other) => handle == other.handle;
        public override bool Equals(object other) => other is Scene s && Equals(s);
        public override int GetHashCode() => handle;
    }

    public static class SceneManager
    {
        public static event UnityAction<Scene> sceneUnloaded;
        public static event UnityAction<Scene, LoadSceneMode> sceneLoaded;

        internal static readonly Dictionary<string, Action> builders = new Dictionary<string, Action>();
        static string _pending;
        static readonly List<AsyncOperation> _waiting = new List<AsyncOperation>();
        static int _nextHandle;

        internal static void Reset()
        {
            sceneUnloaded = null;
            sceneLoaded = null;
            builders.Clear();
            _pending = null;
            _waiting.Clear();
            Engine.keptScene = new SceneData(++_nextHandle, "DontDestroyOnLoad");
            Engine.activeScene = new SceneData(++_nextHandle, "Boot");
        }

        public static Scene GetActiveScene() => new Scene(Engine.activeScene);

        /// <summary>Replaces the loaded scene: at once outside a frame, else at the start of the next frame.</summary>
        public static void LoadScene(string sceneName) => LoadScene(sceneName, LoadSceneMode.Single);

        public static void LoadScene(string sceneName, LoadSceneMode mode)
        {
            if (mode != LoadSceneMode.Single)
                throw new NotSupportedException("Only single-mode scene loads are supported.");
            if (Engine.inFrame)
                _pending = sceneName;
            else
                Load(sceneName);
        }

        /// <summary>Loads at the start of the next frame; the operation is done once the scene is built.</summary>
        public static AsyncOperation LoadSceneAsync(string sceneName)
        {
            _pending = sceneName;
            var op = new AsyncOperation();
            _waiting.Add(op);
            return op;
        }

        internal static void LoadPending()
        {
            if (_pending == null)
                return;
            string name = _pending;
            _pending = null;
            Load(name);
        }

        static void Load(string sceneName)
        {
            if (!builders.TryGetValue(sceneName, out Action build))
            {
                Debug.LogError("Scene '" + sceneName + "' couldn't be loaded because it has not been registered.");
                return;
            }
            SceneData old = Engine.activeScene;
            foreach (GameObject root in Engine.roots.ToArray())
                if (root.sceneData != Engine.keptScene)
                    Engine.DestroyNow(root);
            old.loaded = false;
            Engine.Guard(() => sceneUnloaded?.Invoke(new Scene(old)));
            Engine.activeScene = new SceneData(++_nextHandle, sceneName);
            Engine.Guard(build);
            Engine.Guard(() => sceneLoaded?.Invoke(new Scene(Engine.activeScene), LoadSceneMode.Single));
            foreach (AsyncOperation op in _waiting)
                op.done = true;
            _waiting.Clear();
        }
    }
}
