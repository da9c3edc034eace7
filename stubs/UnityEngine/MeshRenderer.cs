// Stand-in for UnityEngine.MeshRenderer, a type of the Unity engine: draws (nothing of) the mesh of the MeshFilter beside it.
namespace UnityEngine
{
    public partial class MeshRenderer : Renderer
    {
        internal override Bounds LocalBounds
        {
            get
            {
                Mesh mesh = GetComponent<MeshFilter>()?.sharedMesh;
                return mesh != null ? mesh.bounds : base.LocalBounds;
            }
        }
    }
}
