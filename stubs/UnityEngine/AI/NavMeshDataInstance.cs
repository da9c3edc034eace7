// Stand-in for UnityEngine.AI.NavMeshDataInstance, a type of the Unity engine: a handle to navmesh data added to the navmesh.
namespace UnityEngine.AI
{
    public struct NavMeshDataInstance
    {
        internal NavMeshDataInstance(int id)
        {
            Id = id;
        }

        internal int Id { get; }

        public bool valid => NavMesh.HoldsData(Id);

        public void Remove() => NavMesh.RemoveNavMeshData(this);
    }
}
