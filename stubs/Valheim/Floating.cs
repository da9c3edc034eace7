// Stand-in for Floating, a type of the game: liquid levels; the sea lies calm at the zone system's water level.
using UnityEngine;

public partial class Floating : MonoBehaviour
{
    public static float GetLiquidLevel(Vector3 p, float waveFactor = 1f, LiquidType type = LiquidType.Water)
    {
        if (type != LiquidType.Water)
            return -10000f;
        return ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f;
    }

    public static bool IsUnderWater(Vector3 p, ref WaterVolume previousAndOut) => p.y < GetLiquidLevel(p);
}
