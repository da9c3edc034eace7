// Stand-in for UnityEngine.AI.NavMeshBuildMarkup, a type of the Unity engine: an override of how a build treats part of the scene.
namespace UnityEngine.AI
{
    public struct NavMeshBuildMarkup
    {
    }
}
