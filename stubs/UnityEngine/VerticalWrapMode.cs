// Stand-in for UnityEngine.VerticalWrapMode, a type of the Unity engine: whether text past the bottom of its box is cut.
namespace UnityEngine
{
    public enum VerticalWrapMode
    {
        Truncate = 0,
        Overflow = 1
    }
}
