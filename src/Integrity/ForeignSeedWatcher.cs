using System;
using BepInEx.Logging;

namespace DailySeeds.Integrity
{
    /// <summary>
    /// Notices another mod's "this run is seeded" log message and remembers it until consumed.
    /// </summary>
    internal sealed class ForeignSeedWatcher : ILogListener
    {
        public static bool Pending { get; private set; }
        public static string LastMessage { get; private set; }

        const string QolSource = "QoL Unknown";
        const string QolSeedMessage = "Random seeded run started";

        public static void Install()
        {
            // Registered on BepInEx's global Logger, so it sees log events from every source, not
            // just this plugin.
            Logger.Listeners.Add(new ForeignSeedWatcher());
        }

        public static void Consume()
        {
            // This is the only place Pending is cleared; it stays true through any further
            // matching messages.
            Pending = false;
            LastMessage = null;
        }

        public void LogEvent(object sender, LogEventArgs e)
        {
            try
            {
                if (e.Source?.SourceName != QolSource) return;
                string text = e.Data?.ToString();
                // Ordinal prefix match, so a message with the seed appended after the fixed text
                // still counts.
                if (text == null || !text.StartsWith(QolSeedMessage, StringComparison.Ordinal)) return;

                // LogEvent runs on the thread that logs; Pending is read from Unity code.
                Pending = true;
                LastMessage = text;
            }
            catch { }
        }

        public void Dispose() { }
    }
}
