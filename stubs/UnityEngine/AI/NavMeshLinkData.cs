// Stand-in for UnityEngine.AI.NavMeshLinkData, a type of the Unity engine: a link joining two places on the navmesh.
namespace UnityEngine.AI
{
    public struct NavMeshLinkData
    {
        public Vector3 startPosition { get; set; }
        public Vector3 endPosition { get; set; }
        public float width { get; set; }
        public float costModifier { get; set; }
        public bool bidirectional { get; set; }
        public int area { get; set; }
        public int agentTypeID { get; set; }
    }
}
