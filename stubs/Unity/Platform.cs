// Stands in for the Unity engine: application, log, time, input, screen and player preferences.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization.Json;

namespace UnityEngine
{
    public static class Application
    {
        /// <summary>
        /// A fixed string; Unity returns the version set in the project's player settings.
        /// </summary>
        public static string version => "1.0.0";
        public static string persistentDataPath { get; internal set; } = "";

        /// <summary>No browser here: the address is printed.</summary>
        public static void OpenURL(string url)
        {
            Console.WriteLine("[browser] " + url);
        }
    }

    /// <summary>The engine log, printed to standard output.</summary>
    public static class Debug
    {
        public static void LogWarning(object message) => Console.WriteLine("[Warning] " + message);
        public static void LogError(object message) => Console.WriteLine("[Error] " + message);
        public static void LogException(Exception exception) => Console.WriteLine("[Exception] " + exception);
    }

    public static class Time
    {
        internal const float FrameSeconds = 1f / 60f;

        public static float timeScale { get; set; } = 1f;
        public static float time { get; internal set; }
        public static float unscaledTime { get; internal set; }
        /// <summary>
        /// Every frame counts as exactly 1/60 s here, times timeScale (at 0.5 that is about 0.0083
        /// s); Unity measures the real time since the last frame.
        /// </summary>
        public static float deltaTime => FrameSeconds * timeScale;
        public static float unscaledDeltaTime => FrameSeconds;
        public static int frameCount { get; internal set; }
    }

    public static class Screen
    {
        public static int width { get; internal set; } = 1920;
        public static int height { get; internal set; } = 1080;
    }

    public enum KeyCode
    {
        None = 0,
        Backspace = 8,
        Tab = 9,
        Return = 13,
        Escape = 27,
        Space = 32,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        LeftBracket = 91,
        RightBracket = 93,
        BackQuote = 96,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Delete = 127,
        /// <summary>
        /// From here on the numbers differ from Unity's, where KeypadEnter is 271, the arrows 273
        /// to 276, F1 282 and the shift and control keys 303 to 306, so casting these keys to int
        /// gives other values than in the engine.
        /// </summary>
        KeypadEnter = 256,
        UpArrow, DownArrow, RightArrow, LeftArrow,
        F1,
        RightShift, LeftShift, RightControl, LeftControl,
    }

    /// <summary>Input state is set by the host (EngineHost); a press or release counts in the next frame only.</summary>
    public static class Input
    {
        internal static readonly HashSet<KeyCode> held = new HashSet<KeyCode>();
        internal static readonly HashSet<KeyCode> pendingDown = new HashSet<KeyCode>();
        internal static readonly HashSet<KeyCode> down = new HashSet<KeyCode>();
        internal static readonly bool[] buttons = new bool[3];
        internal static readonly bool[] pendingButtonDown = new bool[3], pendingButtonUp = new bool[3];
        internal static readonly bool[] buttonDown = new bool[3], buttonUp = new bool[3];
        internal static float pendingWheel;

        public static Vector3 mousePosition { get; internal set; }
        public static Vector2 mouseScrollDelta { get; internal set; }

        public static bool GetKey(KeyCode key) => held.Contains(key);
        public static bool GetKeyDown(KeyCode key) => down.Contains(key);
        public static bool GetMouseButtonDown(int button) => button >= 0 && button < 3 && buttonDown[button];
        public static bool GetMouseButtonUp(int button) => button >= 0 && button < 3 && buttonUp[button];
        public static bool anyKey => held.Count > 0 || Array.IndexOf(buttons, true) >= 0;
        public static bool anyKeyDown => down.Count > 0 || Array.IndexOf(buttonDown, true) >= 0;

        internal static void Reset()
        {
            held.Clear();
            pendingDown.Clear();
            Array.Clear(buttons, 0, 3);
            Array.Clear(pendingButtonDown, 0, 3);
            Array.Clear(pendingButtonUp, 0, 3);
            pendingWheel = 0f;
            mousePosition = Vector3.zero;
            EndFrame();
        }

        /// <summary>The presses and releases since the last frame become this frame's.</summary>
        internal static void BeginFrame()
        {
            down.UnionWith(pendingDown);
            pendingDown.Clear();
            for (int i = 0; i < 3; i++)
            {
                buttonDown[i] = pendingButtonDown[i];
                buttonUp[i] = pendingButtonUp[i];
                pendingButtonDown[i] = pendingButtonUp[i] = false;
            }
            mouseScrollDelta = new Vector2(0f, pendingWheel);
            pendingWheel = 0f;
        }

        internal static void EndFrame()
        {
            down.Clear();
            Array.Clear(buttonDown, 0, 3);
            Array.Clear(buttonUp, 0, 3);
            mouseScrollDelta = Vector2.zero;
        }
    }

    /// <summary>Small saved settings (whole numbers), kept in persistent/prefs.json.</summary>
    public static class PlayerPrefs
    {
        static readonly Dictionary<string, int> Values = new Dictionary<string, int>();

        static string FilePath => Path.Combine(Application.persistentDataPath, "prefs.json");

        static DataContractJsonSerializer Serializer => new DataContractJsonSerializer(typeof(Dictionary<string, int>),
            new DataContractJsonSerializerSettings { UseSimpleDictionaryFormat = true });

        internal static void Load()
        {
            Values.Clear();
            if (!File.Exists(FilePath))
                return;
            using (FileStream file = File.OpenRead(FilePath))
                foreach (var pair in (Dictionary<string, int>)Serializer.ReadObject(file))
                    Values[pair.Key] = pair.Value;
        }

        public static void Save()
        {
            Directory.CreateDirectory(Application.persistentDataPath);
            using (FileStream file = File.Create(FilePath))
                Serializer.WriteObject(file, Values);
        }

        public static int GetInt(string key, int defaultValue = 0) => Values.TryGetValue(key, out int i) ? i : defaultValue;
        public static void SetInt(string key, int value) => Values[key] = value;
        public static bool HasKey(string key) => Values.ContainsKey(key);
    }
}
