// Stand-in for BepInEx's logging (ManualLogSource, LogLevel); writes each line to the console and to listeners; not BepInEx's code.
using System;

namespace BepInEx.Logging
{
    [Flags]
    public enum LogLevel { None = 0, Fatal = 1, Error = 2, Warning = 4, Message = 8, Info = 16, Debug = 32, All = 63 }

    public sealed class ManualLogSource
    {
        /// <summary>Stand-in only: receives every line written by any source.</summary>
        public static event Action<LogLevel, string, string> LineWritten;

        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        public string SourceName { get; }

        public void Log(LogLevel level, object data)
        {
            string text = data?.ToString() ?? "";
            Console.WriteLine("[" + level + " : " + SourceName + "] " + text);
            LineWritten?.Invoke(level, SourceName, text);
        }

        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogMessage(object data) => Log(LogLevel.Message, data);
        public void LogDebug(object data) => Log(LogLevel.Debug, data);
    }
}
