using System.Collections.Generic;
using UnityEngine;

// <summary>
// Where a worker may put in its hours: the circle round its settlement, and any
// <see cref="SettlementArea"/> that permits or forbids its role.
// </summary>
namespace Innangard
{
    // <summary>
    // One place a worker is kept to.
    // </summary>
    internal readonly struct WorkAnchor
    {
        internal readonly Vector3 Position;
        internal readonly float Radius;
        internal readonly bool Forbidden;

        // <summary>
        // A point and how far around it the worker may operate.
        // </summary>
        internal WorkAnchor(Vector3 position, float radius, bool forbidden = false)
        {
            Position = position;
            Radius = radius;
            Forbidden = forbidden;
        }
    }
    internal static class WorkArea
    {
        private const float MaxWorkDepth = 1f;
        private const float SurfaceMargin = 2f;

        // <summary>
        // How far inside the edge of the simulated zones round the player the work circle stops.
        // </summary>
        private const float SimulationEdgeMargin = 16f;

        // The farthest a permitting area's centre may lie from home and still count.
        private static float MaxLeash => Mathf.Max(20f, InnConfig.AreaMaxRange.Value);
        private static float _lastReported = -1f;

        // <summary>
        // The radius of the work circle round each Frithstone: the configured work area radius if one is set,
        // otherwise the settlement's radius plus the simulated zones round the player, less a margin.
        // </summary>
        internal static float DefaultRadius
        {
            get
            {
                // The settlement radius is at least 8 m even when the config is set lower.
                float settlement = Mathf.Max(8f, InnConfig.WorkRadius.Value);
                float explicitRadius = InnConfig.WorkAreaRadius != null ? InnConfig.WorkAreaRadius.Value : 0f;
                if (explicitRadius > 0f)
                {
                    // A configured radius replaces the whole sum and is also at least 8 m.
                    return Mathf.Max(8f, explicitRadius);
                }
                float zone = ZoneSystem.instance != null ? ZoneSystem.instance.m_zoneSize : 64f;
                float zones = 1.5f;
                try
                {
                    if (ZNet.instance != null)
                    {
                        // A near simulation distance of 1 is taken as one zone; any other value,
                        // or an error reading it, keeps 1.5.
                        if (ZNet.instance.GetSyncedSimulationDistance().NearSimulationDistance == 1)
                        {
                            zones = 1f;
                        }
                    }
                }
                catch (System.Exception)
                {
                }
                // With 64 m zones and 1.5 zones that is 96 less 16, so 80 m beyond the
                // settlement's edge.
                float edge = Mathf.Max(0f, zones * zone - SimulationEdgeMargin);
                float total = settlement + edge;
                // Logged only when the total changes, since this is read often.
                if (!Mathf.Approximately(total, _lastReported))
                {
                    _lastReported = total;
                    Diagnostics.Log($"Innangard[work]: the work circle round each Frithstone is {total:0} m " +
                                    $"(the settlement's {settlement:0} m, then {edge:0} m beyond its edge: " +
                                    $"{zones:0.#} zone(s) of {zone:0} m simulated round the player, less {SimulationEdgeMargin:0} m)");
                }
                return total;
            }
        }
        // <summary>
        // The places a worker of a role is kept to.
        //
        // The circle round home, then every area that applies to the role and either
        // forbids work or permits it within reach of home, then the bad ground the settlement
        // remembers (SettlementHazards), as forbidden circles.
        // </summary>
        internal static List<WorkAnchor> Anchors(Vector3 home, long ownerId, SettlerRole role)
        {
            List<WorkAnchor> anchors = new List<WorkAnchor>
            {
                new WorkAnchor(home, DefaultRadius)
            };
            IReadOnlyList<SettlementArea> spheres = SettlementAreas.For(home, ownerId);
            for (int i = 0; i < spheres.Count; i++)
            {
                SettlementArea area = spheres[i];
                bool near = Utils.DistanceXZ(area.Center, home) <= MaxLeash;
                // Forbidding areas count at any distance, permitting ones only when their centre
                // is within the leash of home.
                if (area.AppliesTo(role) && (area.Forbidden || near))
                {
                    anchors.Add(new WorkAnchor(area.Center, area.Radius, area.Forbidden));
                }
            }
            SettlementHazards.KeepOut(anchors, home, ownerId);
            return anchors;
        }
        internal static bool Contains(Vector3 point, List<WorkAnchor> anchors)
        {
            // Water rules out a point before any area is looked at.
            if (Submerged(point))
            {
                return false;
            }
            bool permitted = false;
            for (int i = 0; i < anchors.Count; i++)
            {
                // Areas are tested on the ground plane only; height is ignored.
                if (Utils.DistanceXZ(point, anchors[i].Position) > anchors[i].Radius)
                {
                    continue;
                }
                if (anchors[i].Forbidden)
                {
                    // A forbidding area wins even where a permitting area also covers the point.
                    return false;
                }
                permitted = true;
            }
            return permitted;
        }
        internal static bool Forbidden(Vector3 point, List<WorkAnchor> anchors)
        {
            for (int i = 0; i < anchors.Count; i++)
            {
                if (anchors[i].Forbidden && Utils.DistanceXZ(point, anchors[i].Position) <= anchors[i].Radius)
                {
                    return true;
                }
            }
            return false;
        }
        internal static bool Submerged(Vector3 point)
        {
            ZoneSystem zone = ZoneSystem.instance;
            if (zone == null)
            {
                return false;
            }
            float water = zone.m_waterLevel;
            // A point well above the water is dry without sampling the ground; one more than a
            // metre below it is always submerged.
            if (point.y > water + SurfaceMargin)
            {
                return false;
            }
            if (point.y < water - MaxWorkDepth)
            {
                return true;
            }
            // Between those bounds the point is submerged when the solid ground beneath it lies
            // more than a metre under water.
            return zone.GetSolidHeight(point) < water - MaxWorkDepth;
        }
        internal static bool DryFootingNear(Vector3 target, float reach)
        {
            ZoneSystem zone = ZoneSystem.instance;
            if (zone == null)
            {
                return true;
            }
            // The target's own ground is tried first, then eight bearings at half reach, then at
            // full reach.
            if (!Submerged(new Vector3(target.x, zone.GetSolidHeight(target), target.z)))
            {
                return true;
            }
            for (int radius = 0; radius < 2; radius++)
            {
                // With a reach of 2.8 m the rings sit at 1.4 m and 2.8 m.
                float ring = reach * (radius == 0 ? 0.5f : 1f);
                for (int bearing = 0; bearing < 8; bearing++)
                {
                    float angle = bearing * 45f * Mathf.Deg2Rad;
                    Vector3 footing = target + new Vector3(Mathf.Sin(angle), 0f, Mathf.Cos(angle)) * ring;
                    footing.y = zone.GetSolidHeight(footing);
                    if (!Submerged(footing))
                    {
                        return true;
                    }
                }
            }
            return false;
        }
    }
}
