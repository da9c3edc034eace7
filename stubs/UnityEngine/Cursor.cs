// Stand-in for UnityEngine.Cursor, a type of the Unity engine: the mouse cursor's visibility and lock; keeps what is set.
namespace UnityEngine
{
    public static class Cursor
    {
        public static bool visible { get; set; } = true;
        public static CursorLockMode lockState { get; set; }
    }
}
