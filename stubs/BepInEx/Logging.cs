// Stand-in for BepInEx's logging: ManualLogSource writes "[Info   :Source] text" lines to the console.
using System;

namespace BepInEx.Logging
{
    [Flags]
    public enum LogLevel { Error = 2, Warning = 4, Info = 16 }

    public static class Logger
    {
        // Stub-only: raised with every line written, so tests can read the log.
        public static event Action<string> Written;

        public static ManualLogSource CreateLogSource(string sourceName) { return new ManualLogSource(sourceName); }

        internal static void Write(string line)
        {
            System.Console.Out.WriteLine(line);
            Written?.Invoke(line);
        }
    }

    public class ManualLogSource
    {
        public string SourceName { get; }

        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        public void Log(LogLevel level, object data)
        {
            Logger.Write(string.Format("[{0,-7}:{1}] {2}", level, SourceName, data));
        }

        public void LogError(object data) { Log(LogLevel.Error, data); }
        public void LogWarning(object data) { Log(LogLevel.Warning, data); }
        public void LogInfo(object data) { Log(LogLevel.Info, data); }
    }
}
