/*
 * Stand-in for BepInEx's logging: a named log source that prints each line to the console with
 * its level and source, as BepInEx's console does, e.g. "[Info   :Better Hoe] ...".
 */
namespace BepInEx.Logging
{
    public class ManualLogSource
    {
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
            // The game has a Console class of its own.
            System.Console.WriteLine("[{0,-7}:{1,10}] {2}", level, SourceName, data);
        }
    }
}
