// Stand-in for BepInEx's ManualLogSource: prints "[Level  :Source] text" lines to Console.Out.
using System;

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        public string SourceName { get; }

        public void LogInfo(object data) => Write("Info", data);
        public void LogWarning(object data) => Write("Warning", data);
        public void LogError(object data) => Write("Error", data);

        /// <summary>
        /// Prints to Console.Out directly, while BepInEx hands log entries to its registered
        /// listeners.
        /// </summary>
        void Write(string level, object data) => Console.Out.WriteLine("[" + level.PadRight(7) + ":" + SourceName + "] " + data);
    }
}
