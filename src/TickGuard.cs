using System;
using System.Collections.Generic;
using UnityEngine;

namespace Innangard;

/// <summary>
/// Keeps one tick failing from starving the others.
///
/// Each tick runs inside its own catch. The first failure of a kind is
/// logged in full; after that a repeat is counted rather than said again,
/// and the count is reported at most every <see cref="RepeatEvery"/>
/// seconds. The tick runs again on the next call.
/// </summary>
internal static class TickGuard
{
    private const float RepeatEvery = 30f;

    private static readonly Dictionary<string, float> QuietUntil =
        new Dictionary<string, float>(StringComparer.Ordinal);

    private static readonly Dictionary<string, int> Unsaid =
        new Dictionary<string, int>(StringComparer.Ordinal);

    private static readonly HashSet<string> Seen =
        new HashSet<string>(StringComparer.Ordinal);

    internal static void Run(string name, Action tick)
    {
        // Timed under the tick's name.
        try { using (Perf.Measure(name)) tick(); }
        catch (Exception failure)
        {
            Failed(name, failure);
        }
    }

    internal static void Unmeasured(string name, Action tick)
    {
        try { tick(); }
        catch (Exception failure)
        {
            Failed(name, failure);
        }
    }

    private static void Failed(string name, Exception failure)
    {
        // Both the exception type and the throwing method are in the key, so a new kind of failure
        // in the same tick is logged in full once.
        string key = name + "|" + failure.GetType().FullName + "|"
            + (failure.TargetSite?.DeclaringType?.FullName ?? "?") + "."
            + (failure.TargetSite?.Name ?? "?");
        // Real time keeps running while game time is scaled or paused.
        float now = Time.realtimeSinceStartup;
        if (Seen.Add(key))
        {
            // The quiet window is per tick name and shared by all its kinds of failure.
            QuietUntil[name] = now + RepeatEvery;
            Jotunn.Logger.LogError("Innangard: tick " + name + " failed; the other ticks carry on: " + failure);
            return;
        }
        if (QuietUntil.TryGetValue(name, out float until) && now < until)
        {
            // The count travels to the next saying instead of being
            // written out on every failure.
            Unsaid.TryGetValue(name, out int seen);
            Unsaid[name] = seen + 1;
            return;
        }
        // The failure being said now is not in the count. For example, with a first failure at 0 s
        // and repeats at 10 s and 20 s, a failure at 31 s reports 2.
        Unsaid.TryGetValue(name, out int repeats);
        Unsaid[name] = 0;
        QuietUntil[name] = now + RepeatEvery;
        Jotunn.Logger.LogError("Innangard: tick " + name + " still failing ("
            + repeats + " more time(s) since it was last said): "
            + failure.GetType().Name + ": " + failure.Message);
    }
}
