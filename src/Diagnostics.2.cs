using UnityEngine;

namespace Innangard;

/// <summary>
/// The single gate for the mod's diagnostic logging: nothing is written unless debug logging is
/// switched on in the config.
/// </summary>
internal static class Diagnostics
{
    /// <summary>
    /// A null config entry counts as off, so nothing is logged if the config is not bound yet.
    /// </summary>
    internal static bool Enabled => InnConfig.DebugLog != null && InnConfig.DebugLog.Value;

    /// <summary>Ordinary traffic: ownership, respawns, recalls and fetches.</summary>
    internal static void Log(string message)
    {
        if (Enabled)
            Jotunn.Logger.LogInfo(message);
    }

    /// <summary>
    /// The detail of a journey. Many lines per journey, every settler, so kept separate from the
    /// rest.
    /// </summary>
    internal static void Navigation(string message)
    {
        // The same gate and writer as Log; only the kind of message differs.
        if (Enabled)
            Jotunn.Logger.LogInfo(message);
    }
}
