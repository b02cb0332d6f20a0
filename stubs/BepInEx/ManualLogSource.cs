// Stands in for BepInEx's ManualLogSource: log lines to standard output.
using System;
using System.Collections.Generic;

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        /// <summary>stand-in only: every line logged, for the host and the tests to read.</summary>
        public static readonly List<string> History = new List<string>();

        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        public string SourceName { get; }

        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);

        private void Log(string level, object data)
        {
            string line = "[" + level.PadRight(7) + ":" + SourceName + "] " + data;
            Console.WriteLine(line);
            History.Add(line);
        }
    }
}
