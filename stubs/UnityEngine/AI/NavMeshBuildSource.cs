// Stand-in for UnityEngine.AI.NavMeshBuildSource, a type of the Unity engine: only what the mod uses, with plain behaviour.
namespace UnityEngine.AI
{
    public partial struct NavMeshBuildSource
    {
    }
}
