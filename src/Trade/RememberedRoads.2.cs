/*
 * Builds a lookup of the ground that roads have left, keyed by grid cell. Read samples every built
 * or paved stretch of each trade route, then the remembered road points, and Mark files each
 * sample under its cell. At answers a point with that cell's ground, or None. A cell holding Stone
 * is never overwritten by Path.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Innangard.Trade
{
    /// <summary>
    /// The ground roads have already been laid on, read into a grid of cells: the built and paved stretches of
    /// every trade route and the remembered road points. Stone is never marked down to a plain path.
    /// </summary>
    internal sealed class RememberedRoads
    {
        private readonly float _cell;
        private readonly Dictionary<long, RoadProgress.Ground> _cells = new Dictionary<long, RoadProgress.Ground>();

        private RememberedRoads(float cellSize)
        {
            // Cells under one unit wide are raised to one, which keeps the division in Key finite.
            _cell = Mathf.Max(1f, cellSize);
        }

        internal static RememberedRoads Read(float cellSize)
        {
            RememberedRoads roads = new RememberedRoads(cellSize);
            float segment = InnConfig.RouteSegmentLength != null ? InnConfig.RouteSegmentLength.Value : 16f;
            segment = Mathf.Max(1f, segment);
            foreach (TradeRoute.Record route in TradeRoute.All())
            {
                for (int index = 0; index < route.Segments.Length; index++)
                {
                    TradeRoute.Stretch state = route.StateOf(index);
                    if (state != TradeRoute.Stretch.Built && state != TradeRoute.Stretch.Paved) continue;
                    RoadProgress.Ground ground = state == TradeRoute.Stretch.Paved ? RoadProgress.Ground.Stone : RoadProgress.Ground.Path;
                    // A stretch starts at its index times the segment length along the route, so
                    // index 3 with 16-unit segments covers 48 to 64.
                    float start = index * segment;
                    // Samples fall half a cell apart, and both ends of the stretch are included.
                    for (float along = start; along <= start + segment; along += roads._cell * 0.5f)
                    {
                        roads.Mark(CaravanCrew.At(route, along), ground);
                    }
                }
            }

            foreach (KeyValuePair<Vector3, bool> remembered in RoadMemory.ReadAll())
            {
                // A true remembered value is read as stone.
                roads.Mark(remembered.Key, remembered.Value ? RoadProgress.Ground.Stone : RoadProgress.Ground.Path);
            }

            return roads;
        }

        /// <summary>What lies at a point: None where no road was laid.</summary>
        internal RoadProgress.Ground At(Vector3 point)
        {
            RoadProgress.Ground ground;
            return _cells.TryGetValue(Key(point), out ground) ? ground : RoadProgress.Ground.None;
        }

        private void Mark(Vector3 at, RoadProgress.Ground what)
        {
            long key = Key(at);
            RoadProgress.Ground existing;
            if (_cells.TryGetValue(key, out existing) && existing == RoadProgress.Ground.Stone) return;
            _cells[key] = what;
        }

        private long Key(Vector3 at)
        {
            long x = Mathf.FloorToInt(at.x / _cell);
            long z = Mathf.FloorToInt(at.z / _cell);
            // x fills the high 32 bits and the masked z the low 32. With a 4-unit cell, the point
            // (10, -3) gives x 2 and z -1, so the key is (2 << 32) ^ 0xFFFFFFFF.
            return (x << 32) ^ (z & 0xFFFFFFFFL);
        }
    }
}
