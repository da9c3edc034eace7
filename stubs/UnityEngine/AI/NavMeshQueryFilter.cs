// Stand-in for UnityEngine.AI.NavMeshQueryFilter, a type of the Unity engine: the agent type, areas and area costs a query uses.
namespace UnityEngine.AI
{
    public partial struct NavMeshQueryFilter
    {
        private float[] _costs;

        public int agentTypeID { get; set; }
        public int areaMask { get; set; }

        public void SetAreaCost(int areaIndex, float cost)
        {
            if (_costs == null) _costs = NavMesh.NewCosts();
            _costs[areaIndex] = cost;
        }

        public float GetAreaCost(int areaIndex) => _costs != null ? _costs[areaIndex] : 1f;
    }
}
