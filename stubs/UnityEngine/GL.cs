// Stand-in for UnityEngine.GL, a type of the Unity engine: immediate-mode drawing. Nothing is shown; in place of a
// picture the lines of the last frame are kept (LastFrameLines), each with its two points and colour.
using System.Collections.Generic;

namespace UnityEngine
{
    public static class GL
    {
        public const int LINES = 1;

        static readonly List<(Vector3 from, Vector3 to, Color color)> s_Lines = new List<(Vector3, Vector3, Color)>();
        static Color s_Color = UnityEngine.Color.white;
        static (Vector3 point, Color color)? s_Open;

        // The lines drawn in the last frame, in drawing order; a line has the colour its first point was given.
        public static IReadOnlyList<(Vector3 from, Vector3 to, Color color)> LastFrameLines => s_Lines;

        // A new frame starts with nothing drawn (EngineLoop).
        internal static void NewFrame() => s_Lines.Clear();

        // No matrix is loaded or multiplied, so points stay in world space.
        public static void PushMatrix()
        {
        }

        public static void PopMatrix()
        {
        }

        public static void Begin(int mode) => s_Open = null;

        // A point left without its pair draws nothing.
        public static void End() => s_Open = null;

        public static void Color(Color c) => s_Color = c;

        // In LINES mode every two points make one line.
        public static void Vertex(Vector3 v)
        {
            if (s_Open == null)
            {
                s_Open = (v, s_Color);
                return;
            }
            s_Lines.Add((s_Open.Value.point, v, s_Open.Value.color));
            s_Open = null;
        }
    }
}
