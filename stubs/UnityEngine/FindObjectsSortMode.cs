// Stand-in for UnityEngine.FindObjectsSortMode, a type of the Unity engine: how FindObjectsByType orders what it finds.
namespace UnityEngine
{
    public enum FindObjectsSortMode
    {
        None = 0,
        InstanceID = 1,
    }
}
