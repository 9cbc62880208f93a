namespace DailySeeds.Core
{
    /// <summary>
    /// The mod's messages: written to the plugin log and, with Debug.ConsoleOutput on, mirrored to the
    /// game console. Reply answers a console command and always reaches the console.
    /// </summary>
    internal static class DebugLog
    {
        public static void Verbose(string message)
        {
            if (Plugin.VerboseLog?.Value != true) return;
            Plugin.Log?.LogInfo("[verbose] " + message);
            Mirror(message);
        }

        public static void Info(string message)
        {
            Plugin.Log?.LogInfo(message);
            Mirror(message);
        }

        public static void Warn(string message)
        {
            Plugin.Log?.LogWarning(message);
            Mirror("Warning: " + message);
        }

        public static void Reply(string message)
        {
            if (ConsoleScript.instance != null) ConsoleScript.instance.LogToConsole(message);
            else Plugin.Log?.LogInfo(message);
        }

        static void Mirror(string message)
        {
            if (Plugin.ConsoleOutput?.Value == true && ConsoleScript.instance != null)
                ConsoleScript.instance.LogToConsole(message);
        }
    }
}
