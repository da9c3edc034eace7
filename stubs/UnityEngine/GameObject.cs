// Stand-in for UnityEngine.GameObject, a type of the Unity engine: only what the mod uses, with plain behaviour.
namespace UnityEngine
{
    public sealed partial class GameObject : Object
    {
    }
}
