// Stand-in for UnityEngine.AI.NavMeshBuildSource, a type of the Unity engine: one shape handed to a navmesh build.
namespace UnityEngine.AI
{
    public partial struct NavMeshBuildSource
    {
        public NavMeshBuildSourceShape shape { get; set; }
        public Matrix4x4 transform { get; set; }
        public Vector3 size { get; set; }
        public int area { get; set; }
        public Component component { get; set; }
    }
}
