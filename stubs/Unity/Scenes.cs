// Stands in for the Unity engine: scenes and scene loading (single mode; scenes are built by code the host registers).
using System;
using System.Collections.Generic;
using UnityEngine.Events;

namespace UnityEngine
{
    internal sealed class SceneData
    {
        internal readonly int handle;

        internal SceneData(int handle)
        {
            this.handle = handle;
        }
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene : IEquatable<Scene>
    {
        readonly SceneData _data;

        internal Scene(SceneData data)
        {
            _data = data;
        }

        public int handle => _data?.handle ?? 0;
        public bool Equals(Scene other) => handle == other.handle;
        public override bool Equals(object other) => other is Scene s && Equals(s);
        public override int GetHashCode() => handle;
    }

    public static class SceneManager
    {
        public static event UnityAction<Scene> sceneUnloaded;

        internal static readonly Dictionary<string, Action> builders = new Dictionary<string, Action>();
        static string _pending;
        static int _nextHandle;

        internal static void Reset()
        {
            sceneUnloaded = null;
            builders.Clear();
            _pending = null;
            Engine.keptScene = new SceneData(++_nextHandle);
            Engine.activeScene = new SceneData(++_nextHandle);
        }

        /// <summary>Replaces the loaded scene: at once outside a frame, else at the start of the next frame.</summary>
        public static void LoadScene(string sceneName)
        {
            // Unity never loads at once: a scene loaded this way is in place only on the next
            // frame.
            if (Engine.inFrame)
                _pending = sceneName;
            else
                Load(sceneName);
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
            Engine.Guard(() => sceneUnloaded?.Invoke(new Scene(old)));
            Engine.activeScene = new SceneData(++_nextHandle);
            Engine.Guard(build);
        }
    }
}
