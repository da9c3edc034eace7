// Stand-in for UnityEngine.SkinnedMeshRenderer, a type of the Unity engine: a renderer with its own mesh; draws nothing.
namespace UnityEngine
{
    public partial class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get; set; }

        internal override Bounds LocalBounds => sharedMesh != null ? sharedMesh.bounds : base.LocalBounds;
    }
}
