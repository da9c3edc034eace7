// Stand-in for UnityEngine.MeshCollider, a type of the Unity engine: a collider shaped by a mesh (no mesh geometry here).
namespace UnityEngine
{
    public partial class MeshCollider : Collider
    {
        public bool convex { get; set; }
        public Mesh sharedMesh { get; set; }
    }
}
