// Stand-in for UnityEngine.RenderTextureFormat, a type of the Unity engine: the pixel format of a render texture.
namespace UnityEngine
{
    public enum RenderTextureFormat
    {
        ARGB32 = 0,
        Depth = 1,
        ARGBHalf = 2
    }
}
