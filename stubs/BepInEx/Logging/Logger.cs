// Stand-in for BepInEx.Logging.Logger: hands out named log sources.
namespace BepInEx.Logging
{
    public static class Logger
    {
        public static ManualLogSource CreateLogSource(string sourceName) => new ManualLogSource(sourceName);
    }
}
