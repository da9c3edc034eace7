// Stand-in for UnityEngine.Mesh, a type of the Unity engine: a mesh asset; only its local bounds are kept.
namespace UnityEngine
{
    public partial class Mesh : Object
    {
        public Bounds bounds { get; set; }
    }
}
