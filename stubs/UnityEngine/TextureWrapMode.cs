// Stand-in for UnityEngine.TextureWrapMode, a type of the Unity engine: how a texture repeats past its edges.
namespace UnityEngine
{
    public enum TextureWrapMode
    {
        Repeat = 0,
        Clamp = 1,
        Mirror = 2,
        MirrorOnce = 3
    }
}
