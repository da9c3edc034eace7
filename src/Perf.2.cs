using System.Collections.Generic;
using System.Diagnostics;

namespace Innangard
{
    /// <summary>
    /// A stopwatch profiler for the mod's own work, driven by the "inn.perf" command.
    /// </summary>
    /// <remarks>
    /// While it is not active every entry point is a single bool test, so leaving the
    /// measuring scopes in the hot paths costs next to nothing.
    /// </remarks>
    internal static class Perf
    {
        internal static bool Active { get; private set; }

        /// <summary>
        /// Times a named section for as long as the returned scope is alive.
        /// </summary>
        internal static Scope Measure(string name)
        {
            if (!Active)
            {
                // A default Scope carries a null section, and its Dispose returns straight away,
                // so a using block costs nothing while the profiler is off.
                return default;
            }

            return new Scope(Get(name), Stopwatch.GetTimestamp());
        }

        /// <summary>
        /// The same measurement, filed under "phase/" plus the given name.  The section is
        /// cached per raw name so nothing is concatenated on repeated calls.
        /// </summary>
        internal static Scope Phase(string raw)
        {
            if (!Active)
            {
                return default;
            }

            // Phases is keyed by the bare name, so "phase/" plus the name is built once per name
            // per run rather than on every call.
            if (!Phases.TryGetValue(raw, out Section section))
            {
                section = Get("phase/" + raw);
                Phases[raw] = section;
            }

            return new Scope(section, Stopwatch.GetTimestamp());
        }

        /// <summary>
        /// A stable heading built from the prefix and the object's type name, cached per type
        /// so nothing is concatenated on a tick.  "none" stands in for a null object.
        /// </summary>
        internal static string NameOf(object o, string prefix)
        {
            if (o == null)
            {
                return prefix + "none";
            }

            System.Type type = o.GetType();
            if (!TypeNames.TryGetValue(type, out string name))
            {
                // The cached name keeps the prefix from the first call for that type; a later call
                // with the same type and a different prefix gets the first one back.
                name = prefix + type.Name;
                TypeNames[type] = name;
            }

            return name;
        }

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

        internal static void Start(float seconds)
        {
            // Every table is cleared at the start, so a new window drops the previous run's
            // sections and frames completely.
            Sections.Clear();
            Order.Clear();
            Phases.Clear();
            Frames.Clear();
            OurFrames.Clear();
            // Collections are counted as a difference from this starting figure, not as an
            // absolute count.
            _gcAtStart = System.GC.CollectionCount(0);
            _allocated = 0;
            _lastHeap = System.GC.GetTotalMemory(false);
            _startedAt = UnityEngine.Time.unscaledTime;
            _duration = seconds;
            _residentsSeen = 0;
            Active = true;
        }

        internal static void Stop()
        {
            Active = false;
        }

        /// <summary>
        /// Closes one frame's worth of measurement, and prints the report once the requested
        /// duration has passed.
        ///
        /// <para><b>Nesting.</b>  A section whose name contains a <c>/</c> is taken to run
        /// inside another one, so its time is already part of the outer total; only sections
        /// without a <c>/</c> are summed into the mod's share of the frame.</para>
        /// </summary>
        internal static void EndFrame()
        {
            if (!Active)
            {
                return;
            }

            Frames.Add(UnityEngine.Time.unscaledDeltaTime * 1000f);

            long heap = System.GC.GetTotalMemory(false);
            // Only growth is added up; a frame in which the GC shrinks the heap adds nothing, so
            // the total is a lower bound on what was allocated.
            if (heap > _lastHeap)
            {
                _allocated += heap - _lastHeap;
            }
            _lastHeap = heap;

            // The mod's total ticks for this frame, summing only top-level sections.
            long frameOurs = 0;
            for (int i = 0; i < Order.Count; i++)
            {
                Section section = Order[i];
                // Sections not touched this frame are skipped, so FramesSeen counts only frames in
                // which the section ran.
                if (section.FrameTicks > 0)
                {
                    section.FramesSeen++;
                    if (section.FrameTicks > section.WorstFrame)
                    {
                        section.WorstFrame = section.FrameTicks;
                    }
                    if (section.Name.IndexOf('/') < 0)
                    {
                        frameOurs += section.FrameTicks;
                    }
                    // FrameTicks is reset here, so any work timed after this LateUpdate is counted
                    // in the next frame.
                    section.FrameTicks = 0;
                }
            }

            OurFrames.Add((float)(frameOurs * 1000.0 / Stopwatch.Frequency));

            int residents = 0;
            // The highest number of valid settlers seen in any one frame, reported as the resident
            // count for the run.
            foreach (SettlerController controller in SettlerController.Instances)
            {
                if (controller != null && controller.IsValidSettler)
                {
                    residents++;
                }
            }
            if (residents > _residentsSeen)
            {
                _residentsSeen = residents;
            }

            if (UnityEngine.Time.unscaledTime - _startedAt >= _duration)
            {
                // Active is cleared before the report is printed, so the printing itself is not
                // measured.
                Active = false;
                foreach (string line in Report())
                {
                    Print(line);
                }
            }
        }

        private static float Ms(long ticks)
        {
            return (float)(ticks * 1000.0 / Stopwatch.Frequency);
        }

        private static float Percentile(List<float> sorted, float p)
        {
            if (sorted.Count == 0)
            {
                return 0f;
            }

            // Nearest-rank index; with 200 frames, p95 is index round(0.95 * 199) = 189.
            int index = UnityEngine.Mathf.Clamp(
                UnityEngine.Mathf.RoundToInt(p * (sorted.Count - 1)), 0, sorted.Count - 1);
            return sorted[index];
        }

        internal static List<string> Report()
        {
            var lines = new List<string>();
            int frames = Frames.Count;
            // A window stopped before its first LateUpdate has no frames, so this return also
            // avoids dividing by zero below.
            if (frames == 0)
            {
                lines.Add("nothing captured.");
                return lines;
            }

            float total = 0f, worst = 0f;
            for (int i = 0; i < frames; i++)
            {
                total += Frames[i];
                if (Frames[i] > worst)
                {
                    worst = Frames[i];
                }
            }

            var ordered = new List<float>(Frames);
            ordered.Sort();

            var ourOrdered = new List<float>(OurFrames);
            ourOrdered.Sort();

            float ourTotal = 0f, ourWorst = 0f;
            for (int i = 0; i < OurFrames.Count; i++)
            {
                ourTotal += OurFrames[i];
                if (OurFrames[i] > ourWorst)
                {
                    ourWorst = OurFrames[i];
                }
            }

            int collections = System.GC.CollectionCount(0) - _gcAtStart;
            // The duration is the sum of the recorded frame times, not wall-clock time; fps is
            // frames divided by it, so 600 frames over 10.0s gives 60.
            float seconds = total / 1000f;
            lines.Add(
                $"0.4.2; {frames} frames over {seconds:0.0}s, {_residentsSeen} residents loaded, " +
                $"{(ZNet.instance != null && ZNet.instance.IsServer() ? "host" : "client")}.");
            lines.Add(
                $"frame: avg {total / frames:0.00} ms ({frames / seconds:0} fps), p50 {Percentile(ordered, 0.50f):0.00}, " +
                $"p95 {Percentile(ordered, 0.95f):0.00}, p99 {Percentile(ordered, 0.99f):0.00}, worst {worst:0.00} ms.");
            lines.Add(
                $"innangard (top-level sections): avg {ourTotal / frames:0.000} ms/frame = {(total > 0 ? ourTotal / total * 100f : 0f):0.0}% of frame, " +
                $"p95 {Percentile(ourOrdered, 0.95f):0.00}, worst {ourWorst:0.00} ms.");
            lines.Add(
                $"gc: {collections} collection(s), ~{_allocated / 1024f / seconds:0} KB/s allocated (heap growth between frames, a floor not a total).");
            lines.Add(
                "verbose log " + (Diagnostics.Enabled ? "ON" : "off") +
                ", navigation tracing " + (NavigationDiagnostics.Enabled ? "ON" : "off") +
                (Diagnostics.Enabled || NavigationDiagnostics.Enabled
                    ? " - these inflate the figures; measure with both off (inn.navtest off, VerboseLog=false)."
                    : "."));

            // Sorting Order here changes the order of the section list, but it is cleared at the
            // next Start anyway.
            Order.Sort((a, b) => b.Ticks.CompareTo(a.Ticks));
            lines.Add("section                               total ms   ms/frame   %frame    calls   avg us  worst call  worst frame");
            for (int i = 0; i < Order.Count; i++)
            {
                Section section = Order[i];
                if (section.Calls == 0)
                {
                    continue;
                }

                float totalMs = Ms(section.Ticks);
                lines.Add(
                    $"{section.Name,-36} {totalMs,10:0.00} {totalMs / frames,10:0.000} {(total > 0 ? totalMs / total * 100f : 0f),8:0.0}% " +
                    $"{section.Calls,8} {Ms(section.Ticks) * 1000f / section.Calls,8:0} {Ms(section.WorstCall),9:0.00} {Ms(section.WorstFrame),10:0.00}");
            }

            return lines;
        }

        private static void Print(string message)
        {
            string line = "Innangard[perf]: " + message;
            global::Console.instance?.Print(line);
            Jotunn.Logger.LogInfo(line);
        }

        private static int _gcAtStart;
        private static long _allocated;
        private static long _lastHeap;
        private static float _startedAt;
        private static float _duration;
        private static int _residentsSeen;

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
                // A default Scope, handed out while the profiler is off, has no section, so there
                // is nothing to record.
                if (_section == null)
                {
                    return;
                }

                long elapsed = Stopwatch.GetTimestamp() - _began;
                _section.Ticks += elapsed;
                _section.Calls++;
                // Elapsed time goes into both the run total and this frame's total; EndFrame
                // resets the frame total.
                _section.FrameTicks += elapsed;
                if (elapsed > _section.WorstCall)
                {
                    _section.WorstCall = elapsed;
                }
            }
        }

        private static readonly Dictionary<string, Section> Sections = new Dictionary<string, Section>(64);
        private static readonly List<Section> Order = new List<Section>(64);
        private static readonly Dictionary<System.Type, string> TypeNames = new Dictionary<System.Type, string>();
        private static readonly Dictionary<string, Section> Phases = new Dictionary<string, Section>(64);

        /// <summary>
        /// Every frame's wall time, kept raw so percentiles and the worst frame can be taken.
        /// Pre-sized for a whole run so the per-frame add is an assignment, not a resize.
        /// </summary>
        private static readonly List<float> Frames = new List<float>(32768);

        /// <summary>
        /// The mod's own share of each frame, kept as a list too so p95 is over the mod's
        /// distribution rather than dragged by whole-frame outliers.
        /// </summary>
        private static readonly List<float> OurFrames = new List<float>(32768);
    }
}
