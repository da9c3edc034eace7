// Stand-in for UnityEngine.Application, a type of the Unity engine: the engine version, the data folder and the quit event.
using System;
using System.IO;

namespace UnityEngine
{
    public static partial class Application
    {
        public static event Action quitting;

        public static string unityVersion => "6000.0 (stand-in)";

        // Where the engine keeps the game's own files for this user; the host may point it elsewhere.
        public static string persistentDataPath { get; set; } =
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "unity3d", "IronGate", "Valheim");

        internal static void Quit() => quitting?.Invoke();
    }
}
