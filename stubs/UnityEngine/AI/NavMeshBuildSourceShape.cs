// Stand-in for UnityEngine.AI.NavMeshBuildSourceShape, a type of the Unity engine: the kind of shape a build source is.
namespace UnityEngine.AI
{
    public enum NavMeshBuildSourceShape
    {
        Mesh = 0,
        Terrain = 1,
        Box = 2,
        Sphere = 3,
        Capsule = 4,
        ModifierBox = 5
    }
}
