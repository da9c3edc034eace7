// Stand-in for UnityEngine.AI.NavMeshData, a type of the Unity engine: baked navmesh data and where it sits; nothing is ever baked into it.
namespace UnityEngine.AI
{
    public sealed partial class NavMeshData : Object
    {
        public Vector3 position { get; set; }
        public Quaternion rotation { get; set; } = Quaternion.identity;
    }
}
