/*
 * Passes info and warning messages to the BepInEx log source given to Init. Before Init, or with a
 * null source, messages are dropped.
 */
using BepInEx.Logging;

namespace LetsBuild
{
    internal static class Log
    {
        private static ManualLogSource _source;

        public static void Init(ManualLogSource source)
        {
            _source = source;
        }

        public static void Info(string message)
        {
            _source?.LogInfo(message);
        }

        public static void Warning(string message)
        {
            _source?.LogWarning(message);
        }
    }
}
