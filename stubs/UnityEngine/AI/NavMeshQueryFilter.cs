// Stand-in for UnityEngine.AI.NavMeshQueryFilter, a type of the Unity engine: only what the mod uses, with plain behaviour.
namespace UnityEngine.AI
{
    public partial struct NavMeshQueryFilter
    {
    }
}
