// Stand-in for BepInEx.Logging: log sources that print their lines to the console, as BepInEx's console does.
using System;

namespace BepInEx.Logging
{
    /// <summary>A named log source; each line is printed with its level and source name.</summary>
    public class ManualLogSource
    {
        public string SourceName { get; }

        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        public void LogInfo(object data) => Write("Info", data);
        public void LogWarning(object data) => Write("Warning", data);
        public void LogError(object data) => Write("Error", data);
        public void LogDebug(object data) => Write("Debug", data);

        private void Write(string level, object data)
        {
            lock (Console.Out)
                Console.WriteLine($"[{level,-7}:{SourceName,10}] {data}");
        }
    }

    /// <summary>Hands out log sources.</summary>
    public static class Logger
    {
        public static ManualLogSource CreateLogSource(string sourceName) => new ManualLogSource(sourceName);
    }
}
