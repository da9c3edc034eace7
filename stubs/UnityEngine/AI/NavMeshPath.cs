// Stand-in for UnityEngine.AI.NavMeshPath, a type of the Unity engine: the corners and status of a calculated path.
namespace UnityEngine.AI
{
    public sealed partial class NavMeshPath
    {
        private Vector3[] _corners = new Vector3[0];

        public NavMeshPathStatus status { get; private set; } = NavMeshPathStatus.PathInvalid;

        // A copy, as the engine hands out.
        public Vector3[] corners => (Vector3[])_corners.Clone();

        public void ClearCorners() => _corners = new Vector3[0];

        internal void Set(NavMeshPathStatus pathStatus, Vector3[] pathCorners)
        {
            status = pathStatus;
            _corners = pathCorners;
        }
    }
}
