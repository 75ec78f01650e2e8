// Stand-in for BepInEx's logging (BepInEx.Logging): a named log source that writes
// "[Level: Source] text" to the console and keeps each line in StandIn.BepInExHost.LogLines.
using System;

namespace BepInEx.Logging
{
    /// <summary>The level of a log line.</summary>
    public enum LogLevel
    {
        Error,
        Warning,
        Info,
    }

    /// <summary>A log source with a name; each line goes to the console and to the host's list.</summary>
    public partial class ManualLogSource
    {
        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        public string SourceName { get; }

        /// <summary>Writes "[Level: Source] data" to the console and keeps the line.</summary>
        public void Log(LogLevel level, object data)
        {
            string line = $"[{level}: {SourceName}] {data}";
            StandIn.BepInExHost.LogLines.Add(line);
            Console.WriteLine(line);
        }

        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
    }
}
