// Stand-in for Pathfinding, a type of the game: agent settings and navmesh tiles as records; there is no
// navmesh, so no path is ever found and nothing snaps to one.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.AI;

public partial class Pathfinding : MonoBehaviour
{
    public enum AgentType
    {
        None,
        Humanoid,
        YIsUp
    }

    public class AgentSettings
    {
        public AgentType m_agentType;
        public NavMeshBuildSettings m_build;
        public bool m_canSwim = true;
        public bool m_avoidWater;
        public int m_areaMask = -1;

        public AgentSettings(AgentType type)
        {
            m_agentType = type;
            m_build = new NavMeshBuildSettings { agentTypeID = (int)type };
        }
    }

    public class NavMeshTile
    {
        public Vector3Int m_tile;
        public Vector3 m_center;
        public float m_pokeTime = -1000f;
        public float m_buildTime = -1000f;
        public NavMeshData m_data;
        public NavMeshDataInstance m_instance;
    }

    public static Pathfinding instance;

    public LayerMask m_layers;
    public LayerMask m_waterLayers;
    public float m_tileSize = 64f;
    public float m_waterCost = 4f;
    public readonly List<AgentSettings> m_agentSettings = new List<AgentSettings>();
    public readonly Dictionary<Vector3Int, NavMeshTile> m_tiles = new Dictionary<Vector3Int, NavMeshTile>();
    public AsyncOperation m_buildOperation;
    public NavMeshTile m_buildTile;

    public void Awake()
    {
        instance = this;
        SetupAgents();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetupAgents()
    {
        AddAgent(AgentType.Humanoid);
    }

    public AgentSettings AddAgent(AgentType type, AgentSettings copy = null)
    {
        while (m_agentSettings.Count <= (int)type)
            m_agentSettings.Add(null);
        AgentSettings settings = new AgentSettings(type);
        if (copy != null)
        {
            settings.m_build = copy.m_build;
            settings.m_build.agentTypeID = (int)type;
            settings.m_canSwim = copy.m_canSwim;
            settings.m_avoidWater = copy.m_avoidWater;
            settings.m_areaMask = copy.m_areaMask;
        }
        m_agentSettings[(int)type] = settings;
        return settings;
    }

    public AgentSettings GetSettings(AgentType agentType) =>
        (int)agentType < m_agentSettings.Count ? m_agentSettings[(int)agentType] : null;

    public int GetAgentID(AgentType agentType) => GetSettings(agentType)?.m_build.agentTypeID ?? 0;

    // Tile coordinates in x and y, the agent type in z.
    public Vector3Int GetTile(Vector3 point, AgentType agentType)
    {
        int x = Mathf.FloorToInt((point.x + m_tileSize / 2f) / m_tileSize);
        int y = Mathf.FloorToInt((point.z + m_tileSize / 2f) / m_tileSize);
        return new Vector3Int(x, y, (int)agentType);
    }

    // Asks for the tile at the point to be (re)built.
    public void PokeArea(Vector3 point, AgentType agentType)
    {
        Vector3Int id = GetTile(point, agentType);
        if (!m_tiles.TryGetValue(id, out NavMeshTile tile))
        {
            tile = new NavMeshTile { m_tile = id, m_center = new Vector3(id.x * m_tileSize, 0f, id.y * m_tileSize) };
            m_tiles[id] = tile;
        }
        tile.m_pokeTime = Time.time;
    }

    // No world geometry to build from: the tile is marked built and holds no navmesh.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void BuildTile(NavMeshTile tile)
    {
        m_buildTile = tile;
        tile.m_buildTime = Time.time;
    }

    public bool SnapToNavMesh(ref Vector3 point, bool extendedSearchArea, AgentSettings settings) => false;

    public bool GetPath(Vector3 from, Vector3 to, List<Vector3> path, AgentType agentType, bool requireFullPath = false,
        bool cleanup = true, bool havePath = false)
    {
        // requireFullPath, cleanup and havePath are not read; a list that is passed in is emptied,
        // so callers never keep a stale path.
        path?.Clear();
        return false;
    }
}
