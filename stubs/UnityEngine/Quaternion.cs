// Stand-in for UnityEngine.Quaternion, a type of the Unity engine: only what the mod uses, with plain behaviour.
namespace UnityEngine
{
    public partial struct Quaternion
    {
    }
}
