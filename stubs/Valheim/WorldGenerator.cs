// Stand-in for WorldGenerator, a type of the game: the world's shape, here flat land at one height, with the
// sea below it.
public partial class WorldGenerator
{
    public static WorldGenerator instance;

    public World m_world;
    public float m_groundHeight = 40f;

    public WorldGenerator(World world)
    {
        m_world = world;
    }

    public static void Initialize(World world) => instance = new WorldGenerator(world);

    public int GetSeed() => m_world.m_seed;

    public float GetHeight(float wx, float wy) => m_groundHeight;

    public Heightmap.Biome GetBiome(float wx, float wy, float oceanLevel = 0.02f, bool waterAlwaysOcean = false)
    {
        float water = ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f;
        return GetHeight(wx, wy) <= water ? Heightmap.Biome.Ocean : Heightmap.Biome.Meadows;
    }

    public Heightmap.Biome GetBiome(UnityEngine.Vector3 point) => GetBiome(point.x, point.z);
}
