// Stand-in for BepInEx.Logging.LogLevel: the severity of a log line.
namespace BepInEx.Logging
{
    public enum LogLevel
    {
        Fatal = 1,
        Error = 2,
        Warning = 4,
        Message = 8,
        Info = 16,
        Debug = 32,
    }
}
