// Stand-in for TerrainComp, a type of the game: the terrain changes of one heightmap (zone), found by a point on it.
using UnityEngine;

public partial class TerrainComp : MonoBehaviour
{
    public static TerrainComp FindTerrainCompiler(Vector3 pos)
    {
        Heightmap heightmap = Heightmap.FindHeightmap(pos);
        return heightmap != null ? heightmap.GetComponent<TerrainComp>() : null;
    }
}
