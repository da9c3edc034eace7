/*
 * Measures how much of each frame the mod's own code takes, in named sections, and reports the
 * result. Work is charged to a section either by disposing a Scope from Measure or Phase, which
 * times the work with Stopwatch ticks, or by Add with ticks already counted. Each section keeps
 * totals for the whole capture and a per-frame sum. PerfMonitor calls EndFrame from LateUpdate.
 * EndFrame folds the per-frame sums into frame statistics, garbage-collection statistics and
 * heap-growth statistics, and prints Report once the requested seconds have passed. Independently
 * of a capture, Watch arms a short window of frames that WatchFrame inspects, logging at most once
 * per quiet period; section names containing '/' count as nested and stay out of the mod's own
 * total.
 */
using System.Collections.Generic;
using System.Diagnostics;
using Jotunn.Entities;
using UnityEngine;

namespace Innangard;

/// <summary>
/// The mod's own CPU share, measured rather than guessed.
///
/// <para>While <see cref="Active"/>, every instrumented section records its
/// wall time per frame; at the end of the stretch a report lists the frame
/// times, the garbage collections and the sections ranked by their cost.</para>
/// </summary>
internal static class Perf
{
    /// <summary>
    /// Set by Start and cleared by Stop or by EndFrame when the duration runs out; it gates all
    /// capture recording.
    /// </summary>
    internal static bool Active { get; private set; }

    /// <summary>
    /// All times are Stopwatch ticks. Ticks, Calls and WorstCall accumulate over a capture.
    /// FrameTicks gathers the current frame and is zeroed by EndFrame, or by WatchFrame outside a
    /// capture. WorstFrame and FramesSeen count only frames in which the section had time.
    /// </summary>
    internal sealed class Section
    {
        public string Name;
        public long Ticks;
        public long Calls;
        public long WorstCall;
        public long FrameTicks;
        public long WorstFrame;
        public int FramesSeen;
    }

    /// <summary>
    /// Sections finds a section by name, while Order holds the same sections once each, so the
    /// per-frame loops walk a list; Report re-sorts Order by total ticks.
    /// </summary>
    private static readonly Dictionary<string, Section> Sections = new Dictionary<string, Section>(64);
    private static readonly List<Section> Order = new List<Section>(64);

    // The name is per type, not per resident: many residents share a handful
    // of types.
    private static readonly Dictionary<System.Type, string> TypeNames = new Dictionary<System.Type, string>();

    // One section per distinct phase label.
    private static readonly Dictionary<string, Section> Phases = new Dictionary<string, Section>(64);

    internal static Scope Measure(string name)
    {
        // With nothing measuring, the default Scope has a null section and its Dispose does
        // nothing, so callers can wrap work in using unconditionally.
        return Active || _watchFrames > 0
            ? new Scope(Get(name), Stopwatch.GetTimestamp())
            : default;
    }

    /// <summary>
    /// Charge a section with time already spent, without building a
    /// <see cref="Scope"/> around the same work.
    /// </summary>
    internal static void Add(string name, long ticks)
    {
        // && binds tighter than ||, so this returns when neither a capture nor a watch is running,
        // or when ticks is negative.
        if (!Active && _watchFrames <= 0 || ticks < 0)
        {
            return;
        }

        Section section = Get(name);
        section.Ticks += ticks;
        section.Calls++;
        section.FrameTicks += ticks;
        if (ticks > section.WorstCall)
        {
            section.WorstCall = ticks;
        }
    }

    /// <summary>
    /// _watchFrames counts the frames left in the window, the worst figures cover the window so
    /// far, and _watchQuietUntil is the unscaled time before which no further watch report is
    /// logged.
    /// </summary>
    private static int _watchFrames;
    private static int _watchFramesSeen;
    private static string _watchWhat;
    private static float _watchWorstOurs;
    private static float _watchWorstWeight;
    private static float _watchLongestFrame;
    private static string _watchWorstTop;
    private static float _watchQuietUntil;

    /// <summary>
    /// A watch logs when the mod's heaviest frame exceeds 8 ms or the longest frame exceeds 50 ms,
    /// then stays silent for 10 seconds; the section list shows at most 5 entries.
    /// </summary>
    private const float WatchLimitMs = 8;
    private const float WatchLongFrameMs = 50;
    private const float WatchQuietSeconds = 10;
    private const int WatchShown = 5;

    /// <summary>
    /// Watch the next frames: the mod's own code per frame and which sections
    /// took the longest in the heaviest frame, logged when either the mod's own
    /// work or the longest frame went over its limit.
    /// </summary>
    internal static void Watch(string what, int frames)
    {
        if (!Diagnostics.Enabled || frames <= 0)
        {
            return;
        }

        // Only a fresh window resets the worst figures. A call during a running window keeps them,
        // replaces the label and takes the larger frame count, so 3 frames left and 10 requested
        // gives 10.
        if (_watchFrames <= 0)
        {
            _watchFramesSeen = 0;
            _watchWorstOurs = 0;
            _watchWorstWeight = 0;
            _watchLongestFrame = 0;
            _watchWorstTop = string.Empty;
            // Outside a capture nothing else zeroes FrameTicks, so ticks left from an earlier
            // capture would otherwise land in the first watched frame.
            if (!Active)
            {
                for (var i = 0; i < Order.Count; i++)
                {
                    Order[i].FrameTicks = 0;
                }
            }
        }

        _watchWhat = what;
        _watchFrames = System.Math.Max(_watchFrames, frames);
    }

    private static readonly List<Section> WatchTop = new List<Section>(WatchShown + 1);

    /// <summary>
    /// Runs from EndFrame before the capture's own loop, so both see the same FrameTicks.
    /// </summary>
    private static void WatchFrame()
    {
        _watchFramesSeen++;

        long frameOurs = 0;
        WatchTop.Clear();
        for (var i = 0; i < Order.Count; i++)
        {
            Section section = Order[i];
            if (section.FrameTicks <= 0)
            {
                continue;
            }

            // Top level only: child time is part of its parent's.
            if (section.Name.IndexOf('/') < 0)
            {
                frameOurs += section.FrameTicks;
            }

            // Ranked on the frame's whole, nested sections included.
            int j = WatchTop.Count;
            // Insertion keeps WatchTop in descending order. Walking back from the end finds the
            // first slot whose predecessor is not smaller, so equal values go after existing ones.
            // For example, inserting 4 into [5,3,2,1,1] gives j=1, and the list is then trimmed
            // back to five.
            while (j > 0 && WatchTop[j - 1].FrameTicks < section.FrameTicks)
            {
                j--;
            }
            if (j < WatchShown)
            {
                WatchTop.Insert(j, section);
                if (WatchTop.Count > WatchShown)
                {
                    WatchTop.RemoveAt(WatchShown);
                }
            }
        }

        // unscaledDeltaTime is in seconds and ignores time scale; multiplied by 1000 it gives
        // milliseconds.
        float longest = Time.unscaledDeltaTime * 1000f;
        if (longest > _watchLongestFrame)
        {
            _watchLongestFrame = longest;
        }

        // Stopwatch.Frequency is ticks per second, so 25,000 ticks at a frequency of 10,000,000
        // gives 2.5 ms.
        float ours = (float)(frameOurs * 1000.0 / Stopwatch.Frequency);
        if (ours > _watchWorstOurs)
        {
            _watchWorstOurs = ours;
        }

        // The heaviest frame so far keeps its list of top sections.
        float bestWeight = System.Math.Max(ours, WatchTop.Count > 0 ? Ms(WatchTop[0].FrameTicks) : 0f);
        // Weight is the larger of the top-level total and the single heaviest section, which may
        // be nested. The second test keeps a list from the first frame that has any sections even
        // if no weight beats the stored one, and the Max keeps the stored weight from falling.
        if (bestWeight > _watchWorstWeight
            || (_watchWorstTop.Length == 0 && WatchTop.Count > 0))
        {
            _watchWorstWeight = System.Math.Max(bestWeight, _watchWorstWeight);

            var top = new System.Text.StringBuilder();
            for (var i = 0; i < WatchTop.Count; i++)
            {
                if (i > 0)
                {
                    top.Append(", ");
                }
                top.Append(WatchTop[i].Name).Append(' ').Append(Ms(WatchTop[i].FrameTicks).ToString("0.00")).Append(" ms");
            }

            _watchWorstTop = top.ToString();
        }

        // During a capture, EndFrame zeroes these after recording them.
        if (!Active)
        {
            for (var i = 0; i < Order.Count; i++)
            {
                Order[i].FrameTicks = 0;
            }
        }

        // The limits are checked and the log written only after the window's last frame.
        if (--_watchFrames > 0)
        {
            return;
        }

        // && binds first: the log is skipped when both figures are within limits, inside the quiet
        // period, or with the verbose log now off.
        if (_watchWorstOurs <= WatchLimitMs && _watchLongestFrame <= WatchLongFrameMs
            || Time.unscaledTime < _watchQuietUntil
            || !Diagnostics.Enabled)
        {
            return;
        }

        _watchQuietUntil = Time.unscaledTime + WatchQuietSeconds;
        Diagnostics.Log("Innangard[perf]: " + _watchWhat + " - over its first " + _watchFramesSeen + " frames the mod's own code took "
            + _watchWorstOurs.ToString("0.00") + " ms at most in one frame, the longest frame was " + _watchLongestFrame.ToString("0.0") + " ms; "
            + "largest sections in the heaviest frame (game/ is the game's own method with every mod's patches inside it): "
            + (_watchWorstTop.Length > 0 ? _watchWorstTop : "none"));
    }

    /// <summary>
    /// Unlike Measure, this records only during a capture. Phases caches each raw label so "phase/"
    /// is concatenated once per label, and the '/' makes the section count as nested.
    /// </summary>
    internal static Scope Phase(string raw)
    {
        if (!Active)
        {
            return default;
        }

        if (!Phases.TryGetValue(raw, out Section section))
        {
            section = Get("phase/" + raw);
            Phases[raw] = section;
        }

        return new Scope(section, Stopwatch.GetTimestamp());
    }

    /// <summary>
    /// Being a readonly struct, a Scope costs no heap allocation.
    /// </summary>
    internal readonly struct Scope : System.IDisposable
    {
        private readonly Section _section;
        private readonly long _began;

        internal Scope(Section section, long began)
        {
            _section = section;
            _began = began;
        }

        public void Dispose()
        {
            if (_section == null)
            {
                return;
            }

            // Elapsed ticks go to both the capture total and the current frame's sum.
            long elapsed = Stopwatch.GetTimestamp() - _began;
            _section.Ticks += elapsed;
            _section.Calls++;
            _section.FrameTicks += elapsed;
            if (elapsed > _section.WorstCall)
            {
                _section.WorstCall = elapsed;
            }
        }
    }

    /// <summary>
    /// Creates the section on first use and appends it to Order, so every name appears once in both
    /// collections.
    /// </summary>
    private static Section Get(string name)
    {
        if (!Sections.TryGetValue(name, out Section section))
        {
            section = new Section { Name = name };
            Sections[name] = section;
            Order.Add(section);
        }

        return section;
    }

    /// <summary>
    /// A null object yields prefix plus "none"; otherwise the name is built once per runtime type
    /// and cached.
    /// </summary>
    internal static string NameOf(object o, string prefix)
    {
        if (o == null)
        {
            return prefix + "none";
        }

        if (!TypeNames.TryGetValue(o.GetType(), out string name))
        {
            name = prefix + o.GetType().Name;
            TypeNames[o.GetType()] = name;
        }

        return name;
    }

    /// <summary>
    /// Per captured frame, in milliseconds: the whole frame and the mod's top-level sections.
    /// </summary>
    private static readonly List<float> Frames = new List<float>(32768);
    private static readonly List<float> OurFrames = new List<float>(32768);

    /// <summary>
    /// _gcAtStart is the gen-0 collection count at Start. _allocated adds only heap increases
    /// between frames, so memory freed by a collection is not subtracted.
    /// </summary>
    private static int _gcAtStart;
    private static long _allocated;
    private static long _lastHeap;

    private static float _startedAt;
    private static float _duration;
    private static int _residentsSeen;

    private const float LongFrameMs = 33f;

    /// <summary>
    /// _prevCollected and _prevOursMs carry the previous frame's values into the long-frame checks.
    /// </summary>
    private static int _lastCollections;
    private static bool _prevCollected;
    private static float _prevOursMs;
    private static int _longFrames;
    private static int _veryLongFrames;
    private static int _longWithGc;
    private static int _longMostlyOurs;
    private static float _gcFrameMs;
    private static float _gcFrameWorst;

    /// <summary>
    /// Discards every section and all counters from any earlier capture, then takes fresh GC and
    /// heap baselines.
    /// </summary>
    internal static void Start(float seconds)
    {
        Sections.Clear();
        Order.Clear();
        Phases.Clear();
        Frames.Clear();
        OurFrames.Clear();
        _gcAtStart = System.GC.CollectionCount(0);
        _lastCollections = _gcAtStart;
        _prevCollected = false;
        _prevOursMs = 0;
        _longFrames = 0;
        _veryLongFrames = 0;
        _longWithGc = 0;
        _longMostlyOurs = 0;
        _gcFrameMs = 0;
        _gcFrameWorst = 0;
        _allocated = 0;
        _lastHeap = System.GC.GetTotalMemory(false);
        _startedAt = Time.unscaledTime;
        _duration = seconds;
        _residentsSeen = 0;
        Active = true;
    }

    /// <summary>
    /// Prints no report; the captured figures stay until the next Start.
    /// </summary>
    internal static void Stop()
    {
        Active = false;
    }

    internal static void EndFrame()
    {
        if (_watchFrames > 0)
        {
            WatchFrame();
        }

        if (!Active)
        {
            return;
        }

        Frames.Add(Time.unscaledDeltaTime * 1000f);

        // false means the call does not force a collection to get the figure.
        long heap = System.GC.GetTotalMemory(false);
        if (heap > _lastHeap)
        {
            _allocated += heap - _lastHeap;
        }

        _lastHeap = heap;

        // The measured top-level sections of this frame. Sections nested inside
        // another are already part of it, so they are not added again.
        long ourFrameTicks = 0;

        // For each section that had time this frame, updates its frame statistics, adds it to the
        // top-level total if it has no '/', and zeroes it for the next frame.
        for (var i = 0; i < Order.Count; i++)
        {
            Section section = Order[i];
            if (section.FrameTicks <= 0)
            {
                continue;
            }

            section.FramesSeen++;
            if (section.FrameTicks > section.WorstFrame)
            {
                section.WorstFrame = section.FrameTicks;
            }

            if (section.Name.IndexOf('/') < 0)
            {
                ourFrameTicks += section.FrameTicks;
            }

            section.FrameTicks = 0;
        }

        float ourFrameMs = (float)(ourFrameTicks * 1000.0 / Stopwatch.Frequency);
        OurFrames.Add(ourFrameMs);

        float frameMs = Time.unscaledDeltaTime * 1000f;
        // 33 ms is roughly 30 frames per second.
        if (frameMs >= LongFrameMs)
        {
            _longFrames++;
            if (frameMs >= 100f)
            {
                _veryLongFrames++;
            }

            // A collection is noticed by the frame after the one it happened in.
            if (_prevCollected)
            {
                _longWithGc++;
                _gcFrameMs += frameMs;
                if (frameMs > _gcFrameWorst)
                {
                    _gcFrameWorst = frameMs;
                }
            }

            // unscaledDeltaTime covers the interval leading up to this frame, so it is compared
            // with the previous frame's own time: a 40 ms frame counts when that was 20 ms or
            // more.
            if (_prevOursMs >= frameMs * 0.5f)
            {
                _longMostlyOurs++;
            }
        }

        int collections = System.GC.CollectionCount(0);
        // A collection seen here is attributed to the next long-frame check.
        _prevCollected = collections != _lastCollections;
        _lastCollections = collections;
        _prevOursMs = ourFrameMs;

        // Records the largest number of valid settlers seen during the capture.
        var residents = 0;
        foreach (SettlerController c in SettlerController.Instances)
        {
            if (c != null && c.IsValidSettler)
            {
                residents++;
            }
        }

        if (residents > _residentsSeen)
        {
            _residentsSeen = residents;
        }

        // The capture ends on the first EndFrame at or past the duration.
        if (Time.unscaledTime - _startedAt < _duration)
        {
            return;
        }

        // Cleared before reporting so no further frames are recorded.
        Active = false;
        foreach (string line in Report())
        {
            Print(line);
        }
    }

    private static float Ms(long ticks)
    {
        return (float)(ticks * 1000.0 / Stopwatch.Frequency);
    }

    /// <summary>
    /// Picks by rounded rank: with 200 frames, p95 takes index round(0.95×199 = 189.05) = 189 of
    /// the sorted list.
    /// </summary>
    private static float Percentile(List<float> sorted, float p)
    {
        if (sorted.Count == 0)
        {
            return 0;
        }

        int index = Mathf.Clamp(Mathf.RoundToInt(p * (sorted.Count - 1)), 0, sorted.Count - 1);
        return sorted[index];
    }

    /// <summary>
    /// Returns a single line when no frames were captured.
    /// </summary>
    internal static List<string> Report()
    {
        var report = new List<string>();
        int frames = Frames.Count;
        if (frames == 0)
        {
            report.Add("nothing captured.");
            return report;
        }

        float total = 0;
        float worst = 0;
        for (var i = 0; i < frames; i++)
        {
            total += Frames[i];
            if (Frames[i] > worst)
            {
                worst = Frames[i];
            }
        }

        var sorted = new List<float>(Frames);
        sorted.Sort();

        var ourSorted = new List<float>(OurFrames);
        ourSorted.Sort();

        float ourTotalMs = 0;
        float ourWorst = 0;
        for (var i = 0; i < OurFrames.Count; i++)
        {
            ourTotalMs += OurFrames[i];
            if (OurFrames[i] > ourWorst)
            {
                ourWorst = OurFrames[i];
            }
        }

        // Counts collections up to the moment Report runs.
        int collections = System.GC.CollectionCount(0) - _gcAtStart;
        // Seconds are the sum of captured frame times, not the wall time since Start.
        float seconds = total / 1000f;

        report.Add($"0.6.1; {frames} frames over {seconds:0.0}s, {_residentsSeen} residents loaded, "
            + (ZNet.instance != null && ZNet.instance.IsServer() ? "host" : "client") + ".");

        report.Add($"frame: avg {total / frames:0.00} ms ({frames / seconds:0} fps), p50 {Percentile(sorted, 0.5f):0.00}, "
            + $"p95 {Percentile(sorted, 0.95f):0.00}, p99 {Percentile(sorted, 0.99f):0.00}, worst {worst:0.00} ms.");

        // Example: 10 ms of the mod's time across 1000 ms of frames shows as 1.0%.
        report.Add($"innangard (top-level sections): avg {ourTotalMs / frames:0.000} ms/frame = {(total > 0 ? ourTotalMs / total * 100 : 0):0.0}% of frame, "
            + $"p95 {Percentile(ourSorted, 0.95f):0.00}, worst {ourWorst:0.00} ms.");

        // Bytes are divided by 1024 and by the captured seconds.
        report.Add($"gc: {collections} collection(s), ~{_allocated / 1024f / seconds:0} KB/s allocated (heap growth between frames, a floor not a total).");

        report.Add($"long frames (over {LongFrameMs:0} ms): {_longFrames}, of them {_veryLongFrames} over 100 ms; "
            + $"{_longWithGc} had a garbage collection in them"
            + (_longWithGc > 0 ? $" (avg {_gcFrameMs / _longWithGc:0} ms, worst {_gcFrameWorst:0} ms)" : string.Empty)
            + $", {_longMostlyOurs} were half or more the mod's own work.");

        report.Add($"verbose log " + (Diagnostics.Enabled ? "ON" : "off") + ", navigation tracing " + (NavigationDiagnostics.Enabled ? "ON" : "off")
            + (Diagnostics.Enabled || NavigationDiagnostics.Enabled
                ? " - these inflate the figures; measure with both off (inn.navtest off, VerboseLog=false)."
                : "."));

        // Ordered by total time, most expensive first.
        Order.Sort((a, b) => b.Ticks.CompareTo(a.Ticks));

        const string header = "section                               total ms   ms/frame   %frame    calls   avg us  worst call  worst frame";
        report.Add(header);
        for (var i = 0; i < Order.Count; i++)
        {
            Section s = Order[i];
            // A section created by Get but never charged is left out.
            if (s.Calls == 0)
            {
                continue;
            }

            // The avg us column is total milliseconds × 1000 divided by calls.
            report.Add($"{s.Name,-36} {Ms(s.Ticks),10:0.00} {Ms(s.Ticks) / frames,10:0.000} {(total > 0 ? Ms(s.Ticks) / total * 100 : 0),8:0.0}% {s.Calls,8} {Ms(s.Ticks) * 1000 / s.Calls,8:0} {Ms(s.WorstCall),9:0.00} {Ms(s.WorstFrame),10:0.00}");
        }

        return report;
    }

    private static void Print(string message)
    {
        string line = "Innangard[perf]: " + message;
        // Written to the in-game console when one exists, and always to the log.
        Console.instance?.Print(line);
        Jotunn.Logger.LogInfo(line);
    }
}

/// <summary>
/// Its LateUpdate drives Perf.EndFrame.
/// </summary>
internal sealed class PerfMonitor : MonoBehaviour
{
    private void LateUpdate()
    {
        Perf.EndFrame();
    }
}

// `inn.perf [seconds|stop]`: measures the mod's own frame time for a stretch and
// says where it goes. Default 10 seconds.
internal sealed class PerfCommand : ConsoleCommand
{
    public override string Name => "inn.perf";
    public override string Help => "[seconds|stop] - measure where the mod's frame time goes for that long (default 10) and report";
    public override bool IsCheat => false;
    public override bool IsSecret => true;

    public override void Run(string[] args)
    {
        // Does nothing unless DebugCommand allows this command.
        if (!DebugCommand.Allowed(Name))
        {
            return;
        }

        // "stop" matches case-insensitively and ends the capture without a report.
        if (args.Length > 0 && string.Equals(args[0], "stop", System.StringComparison.OrdinalIgnoreCase))
        {
            Perf.Stop();
            Print("stopped.");
            return;
        }

        float seconds = 10f;
        // Invariant culture parses "2.5" the same way in every locale; the value is clamped to
        // 1–300, so "0.5" becomes 1, and text that is not a number leaves the default of 10.
        if (args.Length > 0 && float.TryParse(args[0], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float parsed))
        {
            seconds = Mathf.Clamp(parsed, 1f, 300f);
        }

        // Starting again discards any capture already running.
        Perf.Start(seconds);
        Print($"capturing for {seconds:0}s; the report follows in the console and the log.");
    }

    private static void Print(string message)
    {
        string line = "Innangard[perf]: " + message;
        Console.instance?.Print(line);
        Jotunn.Logger.LogInfo(line);
    }
}
