// Stand-in for Location, a type of the game: a placed world location (dungeon entrance, village) that may forbid
// building within its radius.
using System.Collections.Generic;
using UnityEngine;

public partial class Location : MonoBehaviour
{
    public static List<Location> s_allLocations = new List<Location>();

    public bool m_noBuild = true;
    public float m_noBuildRadiusOverride;
    public float m_exteriorRadius = 20f;
    public float m_interiorRadius = 20f;

    private void Awake() => s_allLocations.Add(this);

    private void OnDestroy() => s_allLocations.Remove(this);

    public float GetMaxRadius() => Mathf.Max(m_exteriorRadius, m_interiorRadius);

    public static bool IsInsideNoBuildLocation(Vector3 point)
    {
        foreach (Location location in s_allLocations)
        {
            if (location == null || !location.m_noBuild)
                continue;
            float radius = location.m_noBuildRadiusOverride > 0f ? location.m_noBuildRadiusOverride : location.GetMaxRadius();
            if (Utils.DistanceXZ(location.transform.position, point) < radius)
                return true;
        }
        return false;
    }
}
