// Stand-in for UnityEngine.Debug, a type of the Unity engine: the log, printed to standard output (errors to standard error).
using System;

namespace UnityEngine
{
    public static partial class Debug
    {
        public static void Log(object message) => Console.WriteLine(message);
        public static void LogException(Exception exception) => Console.Error.WriteLine(exception);
    }
}
