// Stand-in for UnityEngine.Collider, a type of the Unity engine: a collider's shape settings and its world bounds
// (worked out from its shape and Transform), which the physics queries and a ray against it test.
namespace UnityEngine
{
    public partial class Collider : Component
    {
        public Collider() => Physics.Add(this);

        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>(true);

        // A shapeless collider is a point at its Transform.
        public virtual Bounds bounds => new Bounds(transform.position, Vector3.zero);

        public Vector3 ClosestPoint(Vector3 position) => bounds.ClosestPoint(position);
        public Vector3 ClosestPointOnBounds(Vector3 position) => bounds.ClosestPoint(position);

        public bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance)
        {
            hitInfo = default;
            Bounds box = bounds;
            if (!Physics.Enter(box.min, box.max, ray.origin, ray.direction, maxDistance, false, out float distance, out Vector3 normal)) return false;
            hitInfo = new RaycastHit { m_Collider = this, point = ray.GetPoint(distance), normal = normal, distance = distance };
            return true;
        }

        // The world bounds of a box given in this collider's local space: its turned sides, added up on each axis.
        internal Bounds WorldBounds(Vector3 center, Vector3 size)
        {
            Transform t = transform;
            Vector3 x = t.TransformVector(new Vector3(size.x, 0f, 0f)), y = t.TransformVector(new Vector3(0f, size.y, 0f)),
                z = t.TransformVector(new Vector3(0f, 0f, size.z));
            return new Bounds(t.TransformPoint(center), Physics.Span(x, y, z));
        }
    }
}
