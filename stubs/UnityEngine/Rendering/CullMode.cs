// Stand-in for UnityEngine.Rendering.CullMode, a type of the Unity engine: which faces a shader culls.
namespace UnityEngine.Rendering
{
    public enum CullMode
    {
        Off = 0,
        Front = 1,
        Back = 2
    }
}
