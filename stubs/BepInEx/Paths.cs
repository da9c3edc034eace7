// Stand-in for BepInEx.Paths: the loader's folders, all under one game root the host may set (default: ./GameRoot).
using System.IO;

namespace BepInEx
{
    public static class Paths
    {
        private static string _gameRoot;

        public static string GameRootPath
        {
            get { return _gameRoot ?? (_gameRoot = Path.Combine(Directory.GetCurrentDirectory(), "GameRoot")); }
        }

        public static string BepInExRootPath => Path.Combine(GameRootPath, "BepInEx");

        public static string ConfigPath => Path.Combine(BepInExRootPath, "config");

        public static string PluginPath => Path.Combine(BepInExRootPath, "plugins");

        public static string CachePath => Path.Combine(BepInExRootPath, "cache");

        // The host calls this before loading plugins.
        public static void SetGameRoot(string gameRoot)
        {
            _gameRoot = Path.GetFullPath(gameRoot);
        }
    }
}
