// Stand-in for UnityEngine.BoxCollider, a type of the Unity engine: a box shape (center and size in local space).
namespace UnityEngine
{
    public partial class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;

        public override Bounds bounds => WorldBounds(center, size);
    }
}
