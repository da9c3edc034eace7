// Stand-in for UnityEngine.MeshFilter, a type of the Unity engine: holds the mesh a MeshRenderer uses.
namespace UnityEngine
{
    public partial class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }
}
