using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;

namespace Innangard
{
    // <para>The missing ledger.</para>
    // <para>Measure what sits in each block of the AI report, so the report can say where
    // the frame's time went, block by block.</para>
    // <para>Off by default and then inert. A scope opened while diagnostics are off keeps no
    // clock and records nothing, which leaves a release with NAVDIAG off no worse for
    // instrumenting itself in.</para>
    // <para>Single game thread, like Perf: the Stopwatch here is wall time the frame has paid.</para>
    internal static class AiPhases
    {
        /// <summary>
        /// Milliseconds summed per phase name across every scope since the last Reset.
        /// </summary>
        private static readonly Dictionary<string, double> Ms = new Dictionary<string, double>();
        private static readonly Dictionary<string, int> Calls = new Dictionary<string, int>();
        /// <summary>
        /// Reused by each Report so the sort does not allocate a new list every time.
        /// </summary>
        private static readonly List<KeyValuePair<string, double>> Sorted = new List<KeyValuePair<string, double>>();

        /// <summary>
        /// Without this call, totals and counts keep growing across reports.
        /// </summary>
        internal static void Reset()
        {
            Ms.Clear();
            Calls.Clear();
        }

        internal static Scope Measure(string name)
        {
            return new Scope(name, NavigationDiagnostics.Enabled);
        }

        // <summary>The measured phases, largest first, for the end of the AIDIAG line.</summary>
        internal static string Report()
        {
            Sorted.Clear();
            Sorted.AddRange(Ms);
            // Largest total first, so the cut-offs below keep the heaviest phases.
            Sorted.Sort((a, b) => b.Value.CompareTo(a.Value));

            StringBuilder sb = new StringBuilder();
            int shown = 0;
            foreach (KeyValuePair<string, double> kv in Sorted)
            {
                // The line is read in a window; six is the most that fits.
                if (shown++ >= 6) break;
                // The list is sorted descending, so once one phase is under 0.5 ms every later one
                // is too.
                if (kv.Value < 0.5) break;
                sb.Append(' ')
                  .Append(kv.Key).Append('=')
                  .Append(kv.Value.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture))
                  .Append("ms/")
                  .Append(Calls[kv.Key]);
            }
            return sb.Length == 0 ? " phases=none" : " phases:" + sb;
        }

        // <summary>One block of the frame, recorded under its name when diagnostics are on.
        // Named rather than numbered, so a new phase cannot collide with an old one and a
        // reader of the line knows which block a figure is shown for without a map in hand.</summary>
        internal struct Scope : IDisposable
        {
            private readonly string _name;
            private readonly long _began;
            private readonly Perf.Scope _perf;

            internal Scope(string name, bool ledger)
            {
                // A null name marks the scope inert, so Dispose records nothing for it.
                _name = ledger ? name : null;
                _began = ledger ? Stopwatch.GetTimestamp() : 0;
                // Perf drives the periodic AIPERF rows; the ledger drives the AIDIAG phases=
                // breakdown.
                _perf = Perf.Phase(name);
            }

            public void Dispose()
            {
                // The Perf scope is closed whether or not the ledger is on.
                _perf.Dispose();
                if (_name == null) return;

                // Ticks to milliseconds: with a frequency of 10,000,000, an elapsed 25,000 ticks
                // gives 2.5 ms.
                double ms = (Stopwatch.GetTimestamp() - _began) * 1000.0 / Stopwatch.Frequency;
                double total;
                // On a name's first record, total stays 0, so the entry starts at this scope's
                // time.
                Ms.TryGetValue(_name, out total);
                Ms[_name] = total + ms;

                int count;
                Calls.TryGetValue(_name, out count);
                Calls[_name] = count + 1;
            }
        }
    }
}
