// Stand-in for UnityEngine.Collision, a type of the Unity engine: what an OnCollision message reports.
namespace UnityEngine
{
    public partial class Collision
    {
        Collider m_Collider;

        public Vector3 relativeVelocity;
        public Collider collider => m_Collider;
        public GameObject gameObject => m_Collider?.gameObject;
        public Transform transform => m_Collider?.transform;
    }
}
