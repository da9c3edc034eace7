// Stand-in for UnityEngine.Collider, a type of the Unity engine: only what the mod uses, with plain behaviour.
namespace UnityEngine
{
    public partial class Collider : Component
    {
    }
}
