// Stand-in for UnityEngine.Time, a type of the Unity engine: the clocks, advanced by the frame loop (EngineLoop.Step).
using System;
using System.Diagnostics;

namespace UnityEngine
{
    public static partial class Time
    {
        static readonly Stopwatch s_FrameClock = Stopwatch.StartNew();
        static double s_RealAtFrame;

        public static float time { get; private set; }
        public static float deltaTime { get; private set; }
        public static float unscaledTime { get; private set; }
        public static float unscaledDeltaTime { get; private set; }
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float timeScale { get; set; } = 1f;
        public static int frameCount { get; private set; }

        // Real time runs on within a frame and is at least the stepped time between frames.
        public static double realtimeSinceStartupAsDouble => s_RealAtFrame + s_FrameClock.Elapsed.TotalSeconds;
        public static float realtimeSinceStartup => (float)realtimeSinceStartupAsDouble;

        internal static void Advance(float step)
        {
            s_RealAtFrame = Math.Max(s_RealAtFrame + step, realtimeSinceStartupAsDouble);
            s_FrameClock.Restart();
            unscaledDeltaTime = step;
            unscaledTime += step;
            deltaTime = step * timeScale;
            time += deltaTime;
            frameCount++;
        }
    }
}
