// Stands in for the mod loader's logging: named log sources whose lines go to every listener registered on the
// global Logger, and the console listener that prints them to standard output.
using System;
using System.Collections.Generic;

namespace BepInEx.Logging
{
    /// <summary>
    /// Only four levels exist in this stub. BepInEx's LogLevel also has None, Fatal, Debug and All,
    /// and its ManualLogSource has LogFatal and LogDebug.
    /// </summary>
    [Flags]
    public enum LogLevel { Error = 2, Warning = 4, Message = 8, Info = 16 }

    public sealed class LogEventArgs : EventArgs
    {
        public object Data { get; }
        public LogLevel Level { get; }
        public ManualLogSource Source { get; }

        public LogEventArgs(object data, LogLevel level, ManualLogSource source)
        {
            Data = data;
            Level = level;
            Source = source;
        }

        public override string ToString() => $"[{Level,-7}:{Source?.SourceName}] {Data}";
    }

    public interface ILogListener : IDisposable
    {
        void LogEvent(object sender, LogEventArgs eventArgs);
    }

    public static class Logger
    {
        public static ICollection<ILogListener> Listeners { get; } = new List<ILogListener>();

        internal static void Dispatch(ManualLogSource source, LogEventArgs e)
        {
            ILogListener[] listeners;
            lock (Listeners) listeners = new List<ILogListener>(Listeners).ToArray();
            foreach (var listener in listeners)
            {
                try { listener.LogEvent(source, e); }
                catch (Exception ex) { Console.WriteLine("[log listener failed] " + ex.Message); }
            }
        }
    }

    public sealed class ManualLogSource
    {
        public string SourceName { get; }

        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        public void Log(LogLevel level, object data) => Logger.Dispatch(this, new LogEventArgs(data, level, this));
        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogMessage(object data) => Log(LogLevel.Message, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
    }

    /// <summary>Prints every log line to standard output as "[Level  :Source] text".</summary>
    public sealed class ConsoleLogListener : ILogListener
    {
        public void LogEvent(object sender, LogEventArgs eventArgs) => Console.WriteLine(eventArgs.ToString());
        public void Dispose() { }
    }
}
