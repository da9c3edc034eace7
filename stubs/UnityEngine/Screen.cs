// Stand-in for UnityEngine.Screen, a type of the Unity engine: the size of the screen the stand-in pretends to draw on.
namespace UnityEngine
{
    public static class Screen
    {
        public static int width => 1920;
        public static int height => 1080;
    }
}
