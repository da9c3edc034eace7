// Stand-in for UnityEngine.Matrix4x4, a type of the Unity engine: only what the mod uses, with plain behaviour.
namespace UnityEngine
{
    public partial struct Matrix4x4
    {
    }
}
