/*
 * Runs the whole game host through Program.Main with console input and output swapped for test
 * streams, then checks that a perf command typed at the prompt is answered after its capture. The
 * Typist hands over the typed lines first and then holds input open for a set number of frames, so
 * the host keeps running frames before it reads end of input. Main must return for the test to
 * continue, and only the printed text after the echoed command is checked.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using GameHost;
using UnityEngine;
using Xunit;

namespace Innangard.Tests
{
    [Collection("Engine loop")]
    public class HostJobTests
    {
        // The player at the keyboard: types the lines, then waits while the game runs the given frames on its own
        // (ten seconds at most) before the input ends.
        private sealed class Typist : TextReader
        {
            private readonly Queue<string> _lines;
            private readonly int _frames;

            public Typist(int frames, params string[] lines)
            {
                _frames = frames;
                _lines = new Queue<string>(lines);
            }

            public override string ReadLine()
            {
                if (_lines.Count > 0) return _lines.Dequeue();
                // The target frame is fixed on the first read after the lines run out, so the wait
                // counts from that moment: starting at frame 100 with 60 frames, it sleeps until
                // frame 160 or ten seconds, whichever comes first.
                int until = Time.frameCount + _frames;
                Stopwatch waited = Stopwatch.StartNew();
                while (Time.frameCount < until && waited.Elapsed < TimeSpan.FromSeconds(10)) Thread.Sleep(5);
                // Null is end of input for a TextReader.
                return null;
            }
        }

        [Fact]
        public void PerfTypedIntoTheRunningHostReportsAfterItsCapture()
        {
            // Console streams are process-wide, so the originals are kept and put back in finally
            // even if Main throws.
            TextReader wasIn = System.Console.In;
            TextWriter wasOut = System.Console.Out;
            var printed = new StringWriter();
            System.Console.SetIn(new Typist(60, "inn.debug on", "inn.perf 1"));
            System.Console.SetOut(printed);
            try
            {
                Program.Main(new[] { Path.Combine(Path.GetTempPath(), "innangard-host-" + Guid.NewGuid().ToString("N")) });
            }
            finally
            {
                System.Console.SetIn(wasIn);
                System.Console.SetOut(wasOut);
            }

            string output = printed.ToString();
            // The echoed prompt marks where the typed command was taken; searching only after it
            // means a report printed earlier cannot pass the asserts, and the whole output is the
            // failure message.
            int typed = output.IndexOf("> inn.perf 1", StringComparison.Ordinal);
            Assert.True(typed >= 0, output);
            string after = output.Substring(typed);
            Assert.Contains("frames over 1.0s", after);
            Assert.Contains("Innangard[perf]: section", after);
        }
    }
}
