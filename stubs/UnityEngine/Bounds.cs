// Stand-in for UnityEngine.Bounds, a type of the Unity engine: only what the mod uses, with plain behaviour.
namespace UnityEngine
{
    public partial struct Bounds
    {
    }
}
