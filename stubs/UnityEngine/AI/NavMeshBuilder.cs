// Stand-in for UnityEngine.AI.NavMeshBuilder, a type of the Unity engine: collects build sources and bakes navmesh data.
// Physics has no world geometry, so nothing is collected and a build bakes nothing.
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
