// Stand-in for UnityEngine.Rigidbody, a type of the Unity engine: only what the mod uses, with plain behaviour.
namespace UnityEngine
{
    public partial class Rigidbody : Component
    {
    }
}
