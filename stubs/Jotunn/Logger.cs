// Stand-in for Jotunn.Logger: writes the mod's log lines to standard output through a BepInEx log source.
using BepInEx.Logging;

namespace Jotunn
{
    public static partial class Logger
    {
        private static readonly ManualLogSource Source = BepInEx.Logging.Logger.CreateLogSource("Jotunn");

        public static void LogFatal(object data) => Source.LogFatal(data);

        public static void LogError(object data) => Source.LogError(data);

        public static void LogWarning(object data) => Source.LogWarning(data);

        public static void LogInfo(object data) => Source.LogInfo(data);

        public static void LogDebug(object data) => Source.LogDebug(data);
    }
}
