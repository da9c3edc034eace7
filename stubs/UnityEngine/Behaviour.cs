// Stand-in for UnityEngine.Behaviour, a type of the Unity engine: only what the mod uses, with plain behaviour.
namespace UnityEngine
{
    public partial class Behaviour : Component
    {
    }
}
