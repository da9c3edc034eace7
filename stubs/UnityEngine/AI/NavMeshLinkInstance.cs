// Stand-in for UnityEngine.AI.NavMeshLinkInstance, a type of the Unity engine: a handle to a link added to the navmesh.
namespace UnityEngine.AI
{
    public partial struct NavMeshLinkInstance
    {
        internal NavMeshLinkInstance(int id)
        {
            Id = id;
        }

        internal int Id { get; }
    }
}
