using System.Collections.Generic;
using UnityEngine;

namespace Innangard.Trade;

/// <summary>
/// The ground Innangard has worked, as a reader sees it.
///
/// <para>
/// The road tool keeps its truth as terrain ops: one stroke carries a path and
/// the ground state it left, and the ground stays where it was put. The surface
/// of a route without a stone on it is not kept anywhere as a surface - the
/// engine owns everything between stones. What settlers have graded of it is
/// remembered, as bounded records, under a budget (<see cref="RoadMemory"/>).
/// </para>
///
/// <para>
/// Both are made good here, into one read-only map of the state of a place, and
/// <see cref="RoadProgress"/> asks only this:
/// where the ground is paved, gravel, or still rough between stones.
/// </para>
/// </summary>
internal sealed class RememberedRoads
{
    private readonly float _cell;
    private readonly Dictionary<long, RoadProgress.Ground> _cells = new Dictionary<long, RoadProgress.Ground>();

    private RememberedRoads(float cellSize)
    {
        // The cell is at least 1, so Key never divides by zero or by a tiny size that would
        // scatter one place over many cells.
        _cell = Mathf.Max(1f, cellSize);
    }

    internal static RememberedRoads Read(float cellSize)
    {
        RememberedRoads map = new RememberedRoads(cellSize);
        // Falls back to 16 when the setting is not bound; the clamp keeps a zero or negative
        // length from stalling the sampling loop.
        float length = InnConfig.RouteSegmentLength != null ? InnConfig.RouteSegmentLength.Value : 16f;
        length = Mathf.Max(1f, length);

        // Ground made good along a route. Sampled densely enough that a long
        // stretch cannot hide its middle between two coarse samples.
        foreach (TradeRoute.Record record in TradeRoute.All())
        {
            for (int i = 0; i < record.Segments.Length; i++)
            {
                TradeRoute.Stretch state = record.StateOf(i);
                if (state != TradeRoute.Stretch.Built && state != TradeRoute.Stretch.Paved)
                {
                    continue;
                }

                RoadProgress.Ground ground = state == TradeRoute.Stretch.Paved
                    ? RoadProgress.Ground.Stone
                    : RoadProgress.Ground.Built;
                float start = i * length;
                // Steps of half a cell keep samples no more than half a cell apart. With a cell of
                // 4 and a length of 16, samples fall at 0, 2, 4 … 16, nine in all.
                for (float at = start; at <= start + length; at += map._cell * 0.5f)
                {
                    map.Mark(CaravanCrew.At(record, at), ground);
                }
            }
        }

        // Ground made good between stones, as remembered.
        foreach (KeyValuePair<Vector3, bool> mark in RoadMemory.ReadAll())
        {
            // Remembered marks come after the route marks, but Mark never lowers a Stone cell, so
            // the order cannot undo paving.
            map.Mark(mark.Key, mark.Value ? RoadProgress.Ground.Stone : RoadProgress.Ground.Built);
        }

        return map;
    }

    /// <summary>How far Innangard has gone on the ground at this point.</summary>
    internal RoadProgress.Ground At(Vector3 point)
    {
        return _cells.TryGetValue(Key(point), out RoadProgress.Ground ground) ? ground : RoadProgress.Ground.None;
    }

    /// <summary>
    /// Never downgrade paving that is already made: the best of what was done
    /// here is what the cell says, so worn-out fill cannot erase a paved road.
    /// </summary>
    private void Mark(Vector3 at, RoadProgress.Ground what)
    {
        long key = Key(at);
        if (!_cells.TryGetValue(key, out RoadProgress.Ground already) || already != RoadProgress.Ground.Stone)
        {
            _cells[key] = what;
        }
    }

    private long Key(Vector3 at)
    {
        long gx = Mathf.FloorToInt(at.x / _cell);
        long gz = Mathf.FloorToInt(at.z / _cell);
        // gx fills the high 32 bits and gz the low 32. The mask stops a negative gz from
        // sign-extending into gx's half, so gz = -1 adds only 0xFFFFFFFF.
        return gx << 32 ^ (gz & 0xFFFFFFFFL);
    }
}
