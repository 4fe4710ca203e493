using BepInEx.Logging;

namespace EvriNia
{
    // The plug-in's log, written through the BepInEx logger that Init hands over.
    internal static class Log
    {
        private static ManualLogSource logSource;

        internal static void Init(ManualLogSource source)
        {
            logSource = source;
        }

        internal static void Debug(object data) => logSource?.LogDebug(data);
        internal static void Info(object data) => logSource?.LogInfo(data);
        internal static void Warning(object data) => logSource?.LogWarning(data);
        internal static void Error(object data) => logSource?.LogError(data);
    }
}
