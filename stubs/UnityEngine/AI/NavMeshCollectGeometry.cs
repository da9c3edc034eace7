// Stand-in for UnityEngine.AI.NavMeshCollectGeometry, a type of the Unity engine: what a navmesh build collects from the scene.
namespace UnityEngine.AI
{
    public enum NavMeshCollectGeometry
    {
        RenderMeshes = 0,
        PhysicsColliders = 1
    }
}
