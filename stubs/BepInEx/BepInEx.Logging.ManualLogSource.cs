// Stand-in for BepInEx (plugin loader and configuration): BepInEx.Logging.ManualLogSource, with only the members the mod uses.

namespace BepInEx.Logging
{
    // Writes BepInEx-style lines ("[Info   :TenthWorld] text") to Lines, and to the standard output unless Quiet.
    public class ManualLogSource
    {
        /// <summary>Every line logged by any source, in order.</summary>
        public static readonly List<string> Lines = new List<string>();
        /// <summary>When set, lines are only kept in Lines.</summary>
        public static bool Quiet;

        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        public string SourceName { get; }

        public void LogDebug(object data) => Write("Debug", data);
        public void LogInfo(object data) => Write("Info", data);
        public void LogWarning(object data) => Write("Warning", data);
        public void LogError(object data) => Write("Error", data);

        private void Write(string level, object data)
        {
            string line = $"[{level,-7}:{SourceName,10}] {data}";
            Lines.Add(line);
            if (!Quiet) System.Console.Out.WriteLine(line);
        }
    }
}
