// Stand-in for UnityEngine.CapsuleCollider, a type of the Unity engine: a capsule shape along an axis (0 x, 1 y, 2 z).
namespace UnityEngine
{
    public partial class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        public int direction { get; set; } = 1;

        public override Bounds bounds
        {
            get
            {
                Vector3 size = Vector3.one * (radius * 2f);
                size[direction] = Mathf.Max(height, radius * 2f);
                return WorldBounds(center, size);
            }
        }
    }
}
