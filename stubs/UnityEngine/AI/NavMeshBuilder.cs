// Stand-in for UnityEngine.AI.NavMeshBuilder, a type of the Unity engine: collects sources and bakes; with no world geometry, both find nothing.
using System.Collections.Generic;

namespace UnityEngine.AI
{
    public static class NavMeshBuilder
    {
        public static void CollectSources(Bounds includedWorldBounds, int includedLayerMask, NavMeshCollectGeometry geometry, int defaultArea,
            List<NavMeshBuildMarkup> markups, List<NavMeshBuildSource> results)
        {
            results.Clear();
        }

        // Finished at once: there is nothing to bake.
        public static AsyncOperation UpdateNavMeshDataAsync(NavMeshData data, NavMeshBuildSettings buildSettings, List<NavMeshBuildSource> sources, Bounds localBounds)
        {
            return new AsyncOperation(true);
        }
    }
}
