// Stand-in for WaterVolume, a type of the game: a body of water; the stand-in's sea has a flat surface.
using UnityEngine;

public partial class WaterVolume : MonoBehaviour
{
    public float GetWaterSurface(Vector3 point, float waveFactor = 1f) =>
        ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f;
}
