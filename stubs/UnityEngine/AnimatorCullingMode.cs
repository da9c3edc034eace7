// Stand-in for UnityEngine.AnimatorCullingMode, a type of the Unity engine: when an animator may skip work.
namespace UnityEngine
{
    public enum AnimatorCullingMode
    {
        AlwaysAnimate = 0,
        CullUpdateTransforms = 1,
        CullCompletely = 2,
    }
}
