// Stand-in for UnityEngine.RaycastHit, a type of the Unity engine: what a cast hit.
namespace UnityEngine
{
    public partial struct RaycastHit
    {
        internal Collider m_Collider;

        public Collider collider => m_Collider;
        public Transform transform => m_Collider?.transform;
        public Rigidbody rigidbody => m_Collider?.attachedRigidbody;
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
    }
}
