// Stand-in for Heightmap, a type of the game: the terrain of one zone, at the heights of the world generator,
// with a paint mask that starts bare.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class Heightmap : MonoBehaviour
{
    [Flags]
    public enum Biome
    {
        None = 0,
        Meadows = 1,
        Swamp = 2,
        Mountain = 4,
        BlackForest = 8,
        Plains = 16,
        AshLands = 32,
        DeepNorth = 64,
        Ocean = 256,
        Mistlands = 512,
        All = 895
    }

    public static readonly List<Heightmap> s_heightmaps = new List<Heightmap>();

    public int m_width = 32;
    public float m_scale = 2f;
    public Color[] m_paintMask;

    public void Awake() => s_heightmaps.Add(this);
    public void OnDestroy() => s_heightmaps.Remove(this);

    public static Heightmap FindHeightmap(Vector3 point)
    {
        foreach (Heightmap heightmap in s_heightmaps)
        {
            if (heightmap != null && heightmap.IsPointInside(point))
                return heightmap;
        }
        return null;
    }

    public static bool GetHeight(Vector3 p, out float height)
    {
        Heightmap heightmap = FindHeightmap(p);
        if (heightmap != null)
            return heightmap.GetWorldHeight(p, out height);
        height = 0f;
        return false;
    }

    public static Biome FindBiome(Vector3 point)
    {
        Heightmap heightmap = FindHeightmap(point);
        return heightmap != null ? heightmap.GetBiome(point) : Biome.None;
    }

    public bool IsPointInside(Vector3 point, float radius = 0f)
    {
        float half = m_width * m_scale * 0.5f;
        Vector3 center = transform.position;
        return point.x + radius >= center.x - half && point.x - radius <= center.x + half
            && point.z + radius >= center.z - half && point.z - radius <= center.z + half;
    }

    public bool GetWorldHeight(Vector3 worldPos, out float height)
    {
        if (!IsPointInside(worldPos) || WorldGenerator.instance == null)
        {
            height = 0f;
            return false;
        }
        // Height comes straight from the world generator here, so terrain edits never show, unlike
        // the game, whose heightmap keeps its own heights.
        height = WorldGenerator.instance.GetHeight(worldPos.x, worldPos.z);
        return true;
    }

    public Biome GetBiome(Vector3 point, float oceanLevel = 0.02f, bool waterAlwaysOcean = false) =>
        WorldGenerator.instance != null ? WorldGenerator.instance.GetBiome(point.x, point.z, oceanLevel, waterAlwaysOcean) : Biome.None;

    public Color GetPaintMask(Vector3 worldPos)
    {
        int size = m_width + 1;
        if (m_paintMask == null)
            m_paintMask = new Color[size * size];
        float half = m_width * m_scale * 0.5f;
        Vector3 local = worldPos - transform.position;
        int x = Mathf.Clamp(Mathf.RoundToInt((local.x + half) / m_scale), 0, m_width);
        int y = Mathf.Clamp(Mathf.RoundToInt((local.z + half) / m_scale), 0, m_width);
        return m_paintMask[y * size + x];
    }

    public bool IsCultivated(Vector3 worldPos) => GetPaintMask(worldPos).g > 0.5f;

    // Lava lies only in the Ashlands, where the paint's alpha marks it.
    public bool IsLava(Vector3 worldPos, float lavaValue = 0.6f) =>
        GetBiome(worldPos) == Biome.AshLands && GetPaintMask(worldPos).a > lavaValue;
}
