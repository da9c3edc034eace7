// Stand-in for UnityEngine.HorizontalWrapMode, a type of the Unity engine: whether text wraps at the edge of its box.
namespace UnityEngine
{
    public enum HorizontalWrapMode
    {
        Wrap = 0,
        Overflow = 1
    }
}
