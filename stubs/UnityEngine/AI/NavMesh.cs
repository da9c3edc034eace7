// Stand-in for UnityEngine.AI.NavMesh, a type of the Unity engine: the navmesh, with nothing baked in (queries find nothing); keeps data, links and costs added.
using System.Collections.Generic;

namespace UnityEngine.AI
{
    public static class NavMesh
    {
        public const int AllAreas = -1;

        private static readonly Dictionary<int, NavMeshLinkData> Links = new Dictionary<int, NavMeshLinkData>();
        private static readonly Dictionary<int, NavMeshData> Data = new Dictionary<int, NavMeshData>();
        private static readonly float[] AreaCosts = NewCosts();
        private static int _lastId;

        // The engine always knows agent type 0, the humanoid.
        private static readonly Dictionary<int, NavMeshBuildSettings> Settings = new Dictionary<int, NavMeshBuildSettings>
        {
            [0] = new NavMeshBuildSettings { agentTypeID = 0, agentRadius = 0.5f, agentHeight = 2f, agentSlope = 45f, agentClimb = 0.75f }
        };

        internal static float[] NewCosts()
        {
            // Every one of the 32 areas starts at cost 1 in this stub, while Unity starts from the
            // project's navigation settings, where the built-in Jump area defaults to 2.
            var costs = new float[32];
            for (int i = 0; i < costs.Length; i++) costs[i] = 1f;
            return costs;
        }

        public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, NavMeshQueryFilter filter)
        {
            hit = Missed(sourcePosition);
            return false;
        }

        public static bool FindClosestEdge(Vector3 sourcePosition, out NavMeshHit hit, NavMeshQueryFilter filter)
        {
            hit = Missed(sourcePosition);
            return false;
        }

        // With no mesh under the source there is nothing for the ray to run along.
        public static bool Raycast(Vector3 sourcePosition, Vector3 targetPosition, out NavMeshHit hit, NavMeshQueryFilter filter)
        {
            hit = Missed(sourcePosition);
            return false;
        }

        public static bool CalculatePath(Vector3 sourcePosition, Vector3 targetPosition, NavMeshQueryFilter filter, NavMeshPath path)
        {
            path.Set(NavMeshPathStatus.PathInvalid, new Vector3[0]);
            return false;
        }

        public static void SetAreaCost(int areaIndex, float cost) => AreaCosts[areaIndex] = cost;

        public static float GetAreaCost(int areaIndex) => AreaCosts[areaIndex];

        // An unknown agent type gives settings whose agentTypeID is -1.
        public static NavMeshBuildSettings GetSettingsByID(int agentTypeID)
        {
            // Only agent type 0 is listed here, so any other agent type a Unity project defines in
            // its navigation settings comes back as unknown in this stub.
            return Settings.TryGetValue(agentTypeID, out NavMeshBuildSettings settings) ? settings : new NavMeshBuildSettings { agentTypeID = -1 };
        }

        public static NavMeshDataInstance AddNavMeshData(NavMeshData navMeshData)
        {
            Data[++_lastId] = navMeshData;
            return new NavMeshDataInstance(_lastId);
        }

        public static void RemoveNavMeshData(NavMeshDataInstance handle) => Data.Remove(handle.Id);

        internal static bool HoldsData(int id) => Data.ContainsKey(id);

        public static NavMeshLinkInstance AddLink(NavMeshLinkData link)
        {
            Links[++_lastId] = link;
            return new NavMeshLinkInstance(_lastId);
        }

        public static bool IsLinkValid(NavMeshLinkInstance handle) => Links.ContainsKey(handle.Id);

        public static void RemoveLink(NavMeshLinkInstance handle) => Links.Remove(handle.Id);

        private static NavMeshHit Missed(Vector3 at) => new NavMeshHit { position = at, distance = float.PositiveInfinity };
    }
}
