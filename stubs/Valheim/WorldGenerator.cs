// Stand-in for WorldGenerator, a type of the game: the world's shape, in plain lines: flat meadow at one height
// round the centre; far to the south a round sea, whose ground falls from its shore below the water level; far to
// the east a swamp.
using UnityEngine;

public partial class WorldGenerator
{
    // The sea: its middle, the distance from it at which the shore begins to fall, how many metres the ground
    // falls a metre further in, and the sea floor.
    private static readonly Vector2 SeaMiddle = new Vector2(0f, -1500f);
    private const float SeaShore = 700f, ShoreFall = 0.5f, SeaFloor = 10f;
    // The swamp: its middle and its reach.
    private static readonly Vector2 SwampMiddle = new Vector2(1000f, 0f);
    private const float SwampReach = 250f;

    public static WorldGenerator instance;

    public World m_world;
    public float m_groundHeight = 40f;

    public WorldGenerator(World world)
    {
        m_world = world;
    }

    public static void Initialize(World world) => instance = new WorldGenerator(world);

    public int GetSeed() => m_world.m_seed;

    public float GetHeight(float wx, float wy)
    {
        float inside = SeaShore - Vector2.Distance(new Vector2(wx, wy), SeaMiddle);
        return Mathf.Clamp(m_groundHeight - inside * ShoreFall, SeaFloor, m_groundHeight);
    }

    // Under water it is the ocean; above it, the swamp within its reach, else meadow.
    public Heightmap.Biome GetBiome(float wx, float wy, float oceanLevel = 0.02f, bool waterAlwaysOcean = false)
    {
        float water = ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f;
        if (GetHeight(wx, wy) <= water)
            return Heightmap.Biome.Ocean;
        return Vector2.Distance(new Vector2(wx, wy), SwampMiddle) < SwampReach ? Heightmap.Biome.Swamp : Heightmap.Biome.Meadows;
    }

    public Heightmap.Biome GetBiome(UnityEngine.Vector3 point) => GetBiome(point.x, point.z);
}
