// Stand-in for UnityEngine.LineAlignment, a type of the Unity engine: which way a line faces.
namespace UnityEngine
{
    public enum LineAlignment
    {
        View = 0,
        TransformZ = 1
    }
}
