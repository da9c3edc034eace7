using System.Collections.Generic;
using UnityEngine;
using static Innangard.InnConfig;

namespace Innangard.Trade;

/// <summary>
///     The discs no route may run through: ground around certain locations on which nothing may be built.
///     <see cref="Radius" /> holds the radius for each known location and <see cref="CorridorHalf" /> is half the
///     road's width, which is added to a disc when the road's centre line is tested against it.
/// </summary>
internal sealed class NoBuildZones
{
    private static readonly Dictionary<string, float> Radius = new()
    {
        { "StartTemple", 25f },
        { "Vendor_BlackForest", 12f },
        { "Hildir_camp", 24f },
        { "BogWitch_Camp", 24f },
        { "FaderLocation", 32f },
        { "AncientUpgradeStation", 16f },
        { "Hildir_plainsfortress", 8.75f },
        { "DN_Bossroom", 32f },
        { "MorkBorg", 13f }
    };

    /// <summary>Half the road's width: <see cref="InnConfig.RoadCorridorHalfWidth" /> when configured, 2 m otherwise.</summary>
    internal static float CorridorHalf =>
        RoadCorridorHalfWidth == null ? 2f : RoadCorridorHalfWidth.Value;

    /// <summary>The gap kept between a road's centre line and a disc: half the road's width plus two metres.</summary>
    internal static float Clearance => CorridorHalf + 2f;

    /// <summary>
    /// Each disc is packed as (world x, world z, radius), so throughout this class .y holds the z
    /// coordinate and .z holds the radius.
    /// </summary>
    private readonly List<Vector3> _discs = new();
    /// <summary>
    /// This list runs parallel to _discs. An entry is added here only when a new disc is added, so
    /// index i always names disc i.
    /// </summary>
    private readonly List<string> _names = new();

    /// <summary>Collects the discs that reach into the given rectangle.</summary>
    internal static NoBuildZones Around(float leastX, float leastZ, float mostX, float mostZ)
    {
        NoBuildZones zones = new();
        ZoneSystem system = ZoneSystem.instance;
        if (system != null)
        {
            if (system.m_locationInstances != null)
            {
                foreach (ZoneSystem.LocationInstance instance in system.m_locationInstances.Values)
                {
                    // A location without a prefab maps to the empty name, which matches no radius
                    // entry, so it is skipped.
                    string name = instance.m_location?.m_prefabName ?? string.Empty;
                    if (Radius.TryGetValue(name, out float radius))
                    {
                        zones.Add(instance.m_position, radius, name, leastX, leastZ, mostX, mostZ);
                    }
                }
            }

            // The icon map is what the minimap draws, so it also covers locations not held as instances here.
            Dictionary<Vector3, string> icons = new();
            system.GetLocationIcons(icons);
            foreach (KeyValuePair<Vector3, string> pin in icons)
            {
                if (pin.Value != null && Radius.TryGetValue(pin.Value, out float m))
                {
                    zones.Add(pin.Key, m, pin.Value, leastX, leastZ, mostX, mostZ);
                }
            }
        }

        // The engine's own answer for any loaded location that forbids building.
        foreach (Location location in SceneObjectCache.Get<Location>(5f))
        {
            if (location != null && location.m_noBuild)
            {
                // An override of zero or less falls back to the location's own largest radius.
                float radius = location.m_noBuildRadiusOverride > 0f ? location.m_noBuildRadiusOverride : location.GetMaxRadius();
                zones.Add(location.transform.position, radius, location.gameObject.name, leastX, leastZ, mostX, mostZ);
            }
        }

        return zones;
    }

    private void Add(Vector3 at, float radius, string name, float leastX, float leastZ, float mostX, float mostZ)
    {
        // The rectangle is widened by the disc's radius, so a disc whose centre lies outside it
        // but whose edge reaches in is still kept.
        if (radius <= 0f || at.x < leastX - radius || at.x > mostX + radius || at.z < leastZ - radius || at.z > mostZ + radius)
        {
            return;
        }

        for (int i = 0; i < _discs.Count; i++)
        {
            float dx = _discs[i].x - at.x;
            float dz = _discs[i].y - at.z;
            // Centres under 2 m apart (squared distance 4) count as the same location reported by
            // another source. The larger radius wins and the first name stays.
            if (dx * dx + dz * dz < 4f)
            {
                if (radius > _discs[i].z)
                {
                    _discs[i] = new Vector3(_discs[i].x, _discs[i].y, radius);
                }
                return;
            }
        }

        _discs.Add(new Vector3(at.x, at.z, radius));
        _names.Add(name);
    }

    internal int Count => _discs.Count;
    internal Vector3 Disc(int index) => _discs[index];

    /// <summary>Whether the point lies inside any disc widened by <paramref name="extra" />.</summary>
    internal bool Inside(Vector3 at, float extra)
    {
        for (int i = 0; i < _discs.Count; i++)
        {
            Vector3 d = _discs[i];
            float dx = at.x - d.x;
            float dz = at.z - d.y;
            float reach = d.z + extra;
            if (dx * dx + dz * dz < reach * reach)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Returns the first disc in list order that contains the point, or -1 when none does.
    /// </summary>
    private int DiscAt(Vector3 at, float extra)
    {
        for (int i = 0; i < _discs.Count; i++)
        {
            Vector3 d = _discs[i];
            float dx = at.x - d.x;
            float dz = at.z - d.y;
            float reach = d.z + extra;
            if (dx * dx + dz * dz < reach * reach)
            {
                return i;
            }
        }
        return -1;
    }

    /// <summary>How many metres of a route fall over protected ground, and the first disc it falls over. The answer is
    /// cached per route for thirty seconds against the route's shape: its point count and its first and last point.
    /// </summary>
    internal static float MetresInside(TradeRoute.Record route, out string where)
    {
        where = string.Empty;
        if (route == null || route.Points.Count < 2)
        {
            return 0f;
        }
        // The shape key is count × 31, plus 17 × the first point's hash, plus the last point's
        // hash. A route changed only in its middle points keeps the same key and reuses the cached
        // answer until it expires.
        int shape = route.Points.Count * 31;
        // unchecked lets the sums wrap on overflow instead of throwing when arithmetic is checked.
        unchecked
        {
            shape += route.Points[0].GetHashCode() * 17;
            shape += route.Points[route.Points.Count - 1].GetHashCode();
        }
        if (Known.TryGetValue(route.Id, out Answer hit) && hit.Shape == shape && Time.time < hit.Until)
        {
            where = hit.Where;
            return hit.Metres;
        }

        // This is the XZ bounding rectangle of every point. Only discs that reach into it are
        // collected.
        float least = float.MaxValue;
        float leastLand = float.MaxValue;
        float most = float.MinValue;
        float mostLand = float.MinValue;
        foreach (Vector3 p in route.Points)
        {
            least = Mathf.Min(least, p.x);
            leastLand = Mathf.Min(leastLand, p.z);
            most = Mathf.Max(most, p.x);
            mostLand = Mathf.Max(mostLand, p.z);
        }
        // The route's named ends where they are set, otherwise its first and last point.
        Vector3[] ends =
        {
            route.FromWhere != Vector3.zero ? route.FromWhere : route.Points[0],
            route.ToWhere != Vector3.zero ? route.ToWhere : route.Points[route.Points.Count - 1]
        };
        float metres = Around(least, leastLand, most, mostLand)
            .MetresInside(route.Points, out where, ends);
        // The cache is not evicted one entry at a time: it is dropped whole once it holds more
        // than 256 routes.
        if (Known.Count > 256)
        {
            Known.Clear();
        }
        Known[route.Id] = new Answer { Shape = shape, Until = Time.time + 30f, Metres = metres, Where = where };
        return metres;
    }

    /// <returns>How many metres of the line fall inside a disc, and the name of the first disc it falls inside.</returns>
    internal float MetresInside(IList<Vector3> line, out string where, IList<Vector3> ends = null)
    {
        where = string.Empty;
        float total = 0f;
        if (line == null || _discs.Count == 0)
        {
            return total;
        }
        for (int i = 1; i < line.Count; i++)
        {
            float span = Utils.DistanceXZ(line[i - 1], line[i]);
            // Each segment is split into steps of at most 2 m, and each step's midpoint stands for
            // the step's length. A 5 m segment gives 3 steps, sampled at 1/6, 1/2 and 5/6 of the
            // way, each counting 5/3 ≈ 1.67 m. A zero-length segment adds nothing.
            int steps = Mathf.Max(1, Mathf.CeilToInt(span / 2f));
            for (int s = 0; s < steps; s++)
            {
                Vector3 at = Vector3.Lerp(line[i - 1], line[i], (s + 0.5f) / steps);
                // The disc is widened by half the road's width, so the road's edge counts and not
                // only its centre line.
                int disc = DiscAt(at, CorridorHalf);
                if (disc >= 0 && !Excused(at, disc, ends))
                {
                    total += span / steps;
                    // where names the first disc met while walking the line from its start.
                    if (where.Length == 0)
                    {
                        where = _names[disc];
                    }
                }
            }
        }
        return total;
    }

    /// <summary>
    ///     A point inside a disc is excused when one of the route's ends stands within <see cref="StandingAgainst" />
    ///     of the disc's edge and the point lies within <see cref="OwnGround" /> of that end.
    /// </summary>
    private bool Excused(Vector3 at, int disc, IList<Vector3> ends)
    {
        if (ends == null)
        {
            return false;
        }
        // Height is set to 0 here because DistanceXZ ignores it.
        Vector3 ground = new(_discs[disc].x, 0f, _discs[disc].y);
        foreach (Vector3 end in ends)
        {
            // For example, against a 24 m disc, an end within 72 m of the disc's centre excuses
            // samples up to 64 m from that end. This lets a road reach an end that stands beside
            // protected ground.
            if (Utils.DistanceXZ(end, ground) < _discs[disc].z + StandingAgainst && Utils.DistanceXZ(end, at) < OwnGround)
            {
                return true;
            }
        }
        return false;
    }

    private struct Answer
    {
        internal int Shape;
        internal float Until;
        internal float Metres;
        internal string Where;
    }

    /// <summary>Cached answers, keyed by route id.</summary>
    private static readonly Dictionary<ZDOID, Answer> Known = new();

    private const float StandingAgainst = 48f;
    private const float OwnGround = 64f;
    private const float Margin = 2f;
}
