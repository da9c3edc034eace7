// Stand-in for UnityEngine.LOD, a type of the Unity engine: one detail level of a LODGroup.
namespace UnityEngine
{
    public struct LOD
    {
        public Renderer[] renderers;
    }
}
