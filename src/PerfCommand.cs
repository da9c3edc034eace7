using System;
using System.Globalization;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace Innangard
{
    /// <summary>
    /// <c>inn.perf [seconds]</c> - measure where the mod's frame time actually goes.
    ///
    /// <para>Times every named piece of work the mod does while it is on, and reports what
    /// each consumed.  The report also prints whether verbose logging and navigation
    /// tracing were on, since both inflate the numbers.</para>
    ///
    /// <para>No arguments starts a 10s window; <c>inn.perf &lt;seconds&gt;</c> asks for another
    /// length (1 to 300 seconds) and <c>inn.perf stop</c> ends it early without a report.
    /// Starting a new window discards the previous one.</para>
    /// </summary>
    internal sealed class PerfCommand : ConsoleCommand
    {
        public override string Name => "inn.perf";
        public override string Help => "[seconds|stop] - measure where the mod's frame time goes for that long (default 10) and report";
        public override bool IsCheat => false;

        public override void Run(string[] args)
        {
            // "stop" is checked before the number parse, so it never falls through to a
            // default-length start.
            if (args.Length > 0 && string.Equals(args[0], "stop", StringComparison.OrdinalIgnoreCase))
            {
                Perf.Stop();
                Print("stopped.");
                return;
            }

            const float defaultSeconds = 10f;
            float seconds = defaultSeconds;
            // Text that does not parse, read in the invariant culture, silently falls back to 10s;
            // "0" is raised to 1 and "1000" lowered to 300.
            if (args.Length > 0
                && float.TryParse(args[0], NumberStyles.Float, CultureInfo.InvariantCulture, out float requested))
            {
                seconds = Mathf.Clamp(requested, 1f, 300f);
            }

            // Start restarts even a window already running, so issuing the command again throws
            // the earlier figures away.
            Perf.Start(seconds);
            Print($"capturing for {seconds:0}s; the report follows in the console and the log.");
        }

        private static void Print(string message)
        {
            string line = "Innangard[perf]: " + message;
            global::Console.instance?.Print(line);
            Jotunn.Logger.LogInfo(line);
        }
    }
}
