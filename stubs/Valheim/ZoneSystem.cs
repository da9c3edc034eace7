// Stand-in for ZoneSystem, a type of the game: zones of ground loaded around the reference position,
// ground heights, the sea level, locations and the world's global keys.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class ZoneSystem : MonoBehaviour
{
    public class ZoneLocation
    {
        public string m_prefabName;
    }

    public struct LocationInstance
    {
        public ZoneLocation m_location;
        public Vector3 m_position;
        public bool m_placed;
    }

    public static ZoneSystem instance;

    public float m_waterLevel = 30f;
    public float m_zoneSize = 64f;
    public int m_activeArea = 2;
    // Each key as set ("name" or "name value"), and its value by name.
    public HashSet<string> m_globalKeys = new HashSet<string>();
    public readonly Dictionary<string, string> m_globalKeysValues = new Dictionary<string, string>();
    public Dictionary<Vector2i, LocationInstance> m_locationInstances = new Dictionary<Vector2i, LocationInstance>();
    public readonly Dictionary<Vector2i, Heightmap> m_zones = new Dictionary<Vector2i, Heightmap>();

    public void Awake() => instance = this;

    public void Start()
    {
        ZRoutedRpc.instance.Register<string>("SetGlobalKey", RPC_SetGlobalKey);
        ZRoutedRpc.instance.Register<string>("RemoveGlobalKey", RPC_RemoveGlobalKey);
    }

    // Loads (makes the terrain of) every zone in the active area around the reference position.
    public void Update()
    {
        if (ZNet.instance == null)
            return;
        Vector2i center = GetZone(ZNet.instance.GetReferencePosition());
        for (int y = center.y - m_activeArea; y <= center.y + m_activeArea; y++)
        {
            for (int x = center.x - m_activeArea; x <= center.x + m_activeArea; x++)
            {
                Vector2i zone = new Vector2i(x, y);
                if (m_zones.ContainsKey(zone))
                    continue;
                // Each loaded zone is only a bare GameObject with a Heightmap. The game instead
                // places its zone prefab, whose terrain comes from the world generator, and adds
                // vegetation and locations to it.
                GameObject terrain = new GameObject("Terrain " + zone);
                terrain.transform.position = GetZonePos(zone);
                Heightmap heightmap = terrain.AddComponent<Heightmap>();
                heightmap.m_scale = m_zoneSize / heightmap.m_width;
                m_zones[zone] = heightmap;
            }
        }
    }

    public static Vector2i GetZone(Vector3 point)
    {
        float size = instance != null ? instance.m_zoneSize : 64f;
        return new Vector2i(Mathf.FloorToInt((point.x + size / 2f) / size), Mathf.FloorToInt((point.z + size / 2f) / size));
    }

    public static Vector3 GetZonePos(Vector2i id)
    {
        float size = instance != null ? instance.m_zoneSize : 64f;
        return new Vector3(id.x * size, 0f, id.y * size);
    }

    public bool IsZoneLoaded(Vector2i zoneID) => m_zones.ContainsKey(zoneID);
    public bool IsZoneLoaded(Vector3 point) => IsZoneLoaded(GetZone(point));

    public float GetGroundHeight(Vector3 p) =>
        WorldGenerator.instance != null ? WorldGenerator.instance.GetHeight(p.x, p.z) : 0f;

    // Only in a loaded zone is the ground there to be read.
    public bool GetGroundHeight(Vector3 p, out float height)
    {
        Heightmap heightmap = m_zones.TryGetValue(GetZone(p), out Heightmap loaded) ? loaded : null;
        if (heightmap != null)
            return heightmap.GetWorldHeight(p, out height);
        height = 0f;
        return false;
    }

    // The top of whatever is solid below p + heightMargin: a collider, or else the ground.
    public bool GetSolidHeight(Vector3 p, out float height, int heightMargin = 1000)
    {
        if (!GetGroundHeight(p, out height))
            return false;
        Vector3 from = new Vector3(p.x, p.y + heightMargin, p.z);
        if (Physics.Raycast(from, Vector3.down, out RaycastHit hit, heightMargin * 2f) && hit.point.y > height)
            height = hit.point.y;
        return true;
    }

    public float GetSolidHeight(Vector3 p) => GetSolidHeight(p, out float height) ? height : GetGroundHeight(p);

    public void GetLocationIcons(Dictionary<Vector3, string> icons)
    {
        foreach (LocationInstance location in m_locationInstances.Values)
        {
            if (location.m_location != null)
                icons[location.m_position] = location.m_location.m_prefabName;
        }
    }

    private static string KeyName(string keyStr)
    {
        int space = keyStr.IndexOf(' ');
        return space < 0 ? keyStr : keyStr.Substring(0, space);
    }

    public bool GetGlobalKey(string name) => m_globalKeysValues.ContainsKey(name);
    public bool GetGlobalKey(string name, out string value) => m_globalKeysValues.TryGetValue(name, out value);
    public bool GetGlobalKey(GlobalKeys key) => GetGlobalKey(key.ToString());
    public List<string> GetGlobalKeys() => new List<string>(m_globalKeys);

    public void SetGlobalKey(string name) => ZRoutedRpc.instance.InvokeRoutedRPC("SetGlobalKey", name);
    public void RemoveGlobalKey(string name) => ZRoutedRpc.instance.InvokeRoutedRPC("RemoveGlobalKey", name);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_SetGlobalKey(long sender, string name)
    {
        GlobalKeyRemove(name);
        m_globalKeys.Add(name);
        string key = KeyName(name);
        m_globalKeysValues[key] = name.Length > key.Length ? name.Substring(key.Length + 1) : string.Empty;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_RemoveGlobalKey(long sender, string name)
    {
        GlobalKeyRemove(name, true);
    }

    public void GlobalKeyRemove(string keyStr, bool canSaveToServerOptionKeys = true)
    {
        string key = KeyName(keyStr);
        m_globalKeys.RemoveWhere(set => KeyName(set) == key);
        m_globalKeysValues.Remove(key);
    }
}
