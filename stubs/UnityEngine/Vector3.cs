// Stand-in for UnityEngine.Vector3, a type of the Unity engine: only what the mod uses, with plain behaviour.
namespace UnityEngine
{
    public partial struct Vector3
    {
    }
}
