// Stand-in for UnityEngine.Material, a type of the Unity engine: only what the mod uses, with plain behaviour.
namespace UnityEngine
{
    public partial class Material : Object
    {
    }
}
