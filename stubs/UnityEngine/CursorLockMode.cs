// Stand-in for UnityEngine.CursorLockMode, a type of the Unity engine: how the cursor is held.
namespace UnityEngine
{
    public enum CursorLockMode
    {
        None = 0,
        Locked = 1,
        Confined = 2
    }
}
