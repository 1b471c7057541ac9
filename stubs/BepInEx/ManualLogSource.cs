// Stand-in for BepInEx's log source: writes each line to the console.
using System;

namespace BepInEx.Logging
{
    public static class Logger
    {
        public static ManualLogSource CreateLogSource(string sourceName) => new ManualLogSource(sourceName);
    }

    public class ManualLogSource
    {
        public string SourceName { get; }
        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        public void LogInfo(object data) { Write("Info", data); }
        public void LogWarning(object data) { Write("Warning", data); }
        public void LogError(object data) { Write("Error", data); }
        /// <summary>
        /// Lines go straight to the console in this stub; BepInEx passes them to its log listeners.
        /// </summary>
        private void Write(string level, object data) { System.Console.WriteLine("[" + level + ": " + SourceName + "] " + data); }
    }
}
