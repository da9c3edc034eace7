// Stand-in for UnityEngine.GUI, a type of the Unity engine: IMGUI state (colour, skin, matrix) that is kept; drawing draws nothing.
namespace UnityEngine
{
    public static class GUI
    {
        private static GUISkin _skin;

        public static Color color { get; set; } = Color.white;
        public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;

        public static GUISkin skin => _skin != null ? _skin : (_skin = new GUISkin());

        public static void Label(Rect position, string text, GUIStyle style)
        {
        }
    }
}
