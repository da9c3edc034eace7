// Stand-in for UnityEngine.AI.NavMeshPath, a type of the Unity engine: only what the mod uses, with plain behaviour.
namespace UnityEngine.AI
{
    public sealed partial class NavMeshPath
    {
    }
}
