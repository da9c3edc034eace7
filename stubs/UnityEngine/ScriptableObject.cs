// Stand-in for UnityEngine.ScriptableObject, a type of the Unity engine: only what the mod uses, with plain behaviour.
namespace UnityEngine
{
    public partial class ScriptableObject : Object
    {
    }
}
