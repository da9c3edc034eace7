// Stand-in for UnityEngine.GUI, a type of the Unity engine: IMGUI state (colour, skin, matrix) that is kept. Nothing is
// shown; in place of a picture the labels of the last frame are kept (LastFrameLabels), each with its place and text.
using System.Collections.Generic;

namespace UnityEngine
{
    public static class GUI
    {
        private static GUISkin _skin;
        private static readonly List<(Rect position, string text)> _labels = new List<(Rect, string)>();

        public static Color color { get; set; } = Color.white;
        public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;

        public static GUISkin skin => _skin != null ? _skin : (_skin = new GUISkin());

        // The labels drawn in the last frame, in drawing order.
        public static IReadOnlyList<(Rect position, string text)> LastFrameLabels => _labels;

        // A new frame starts with nothing drawn (EngineLoop).
        internal static void NewFrame() => _labels.Clear();

        public static void Label(Rect position, string text, GUIStyle style) => _labels.Add((position, text));
    }
}
