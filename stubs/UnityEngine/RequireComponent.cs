// Stand-in for UnityEngine.RequireComponent, a type of the Unity engine: only what the mod uses, with plain behaviour.
namespace UnityEngine
{
    public sealed partial class RequireComponent : System.Attribute
    {
    }
}
