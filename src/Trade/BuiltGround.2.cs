using System.Collections.Generic;
using UnityEngine;
using Innangard.UI;

namespace Innangard.Trade
{
    /// <summary>
    /// What the enclosure has been built over, read out of the scene, and the way from that to a point
    /// on the grid
    /// </summary>
    internal sealed class BuiltGround
    {
        /// <summary>
        /// Cost of crossing a doorway cell, below the 1 for open ground, so a route through a door
        /// is preferred.
        /// </summary>
        private const float ThroughADoor = 0.8f;

        /// <summary>
        /// How far above the ground a piece may begin and still stand in somebody's way
        /// </summary>
        private const float StepOver = 0.6f;

        private const float HeadHeight = 1.6f;

        /// <summary>
        /// The settlement's own ground is passable, because it is only built where somebody has chosen
        /// to, which is also where somebody has chosen to walk. Rather more than a doorway is asked of,
        /// because a threshold is not a way out and a ring of bare ground is — a detour across the
        /// whole of it is dearer than through one door
        /// </summary>
        private const float ThroughTheVillage = 8f;

        /// <summary>
        /// Farthest distance along one bearing that a way out is searched for before that bearing
        /// is given up.
        /// </summary>
        private const float WayOutReach = 160f;

        private readonly HashSet<long> _walls = new HashSet<long>();

        private readonly HashSet<long> _doors = new HashSet<long>();

        private readonly float _cell;

        /// <summary>
        /// Until Read sets it, x is at float.MaxValue, so no point is meant to count as inside the
        /// settlement's own ground.
        /// </summary>
        private Vector3 _home = new Vector3(float.MaxValue, 0f, 0f);

        private BuiltGround(float cellSize)
        {
            // Kept at least 1 so a zero or negative size cannot divide by zero in Key.
            _cell = Mathf.Max(1f, cellSize);
        }

        /// <summary>Everything of ours standing on the ground at <paramref name="cellSize"/></summary>
        internal static BuiltGround Read(float cellSize, Vector3 ownSettlement)
        {
            var ground = new BuiltGround(cellSize);
            ground._home = ownSettlement;

            foreach (Piece piece in SceneObjectCache.Get<Piece>(1f))
            {
                if (piece == null || !piece.gameObject.activeInHierarchy || !piece.IsPlacedByPlayer())
                {
                    continue;
                }

                if (piece.GetComponentInChildren<Door>() != null)
                {
                    // A door marks its cell as a doorway and clears any wall already marked there,
                    // whatever order the pieces come in.
                    ground.Mark(piece.transform.position, ThroughADoor, true);
                }
                else if (piece.gameObject.layer != LayerMask.NameToLayer("piece_nonsolid") && InTheWay(piece))
                {
                    ground.Mark(piece.transform.position, 0f, false);
                }
            }

            return ground;
        }

        /// <summary>Whether a thing built here is in somebody's way</summary>
        internal bool Blocked(Vector3 at)
        {
            return _walls.Contains(Key(at));
        }

        /// <summary>
        /// What it costs to cross the cell at a point: a doorway, the settlement's own ground, or open
        /// ground
        /// </summary>
        internal float CostAt(Vector3 at)
        {
            return _doors.Contains(Key(at))
                ? ThroughADoor
                : SettlementFootprint.ContainsPoint(_home, at) ? ThroughTheVillage : 1f;
        }

        /// <summary>
        /// A piece that reaches from near the ground to above head height, so that somebody walking
        /// there would walk into it.
        /// </summary>
        private static bool InTheWay(Piece piece)
        {
            WorldGenerator generator = WorldGenerator.instance;
            if (generator == null)
            {
                // Without a world generator the height cannot be told, so every solid piece is
                // taken to be in the way.
                return true;
            }

            Vector3 at = piece.transform.position;
            // The loaded heightmap is used when it has the point; otherwise the generated height
            // stands in.
            float ground = Heightmap.GetHeight(at, out float resolved) ? resolved : generator.GetHeight(at.x, at.z);

            bool any = false;
            Bounds body = new Bounds();

            foreach (Collider collider in piece.GetComponentsInChildren<Collider>())
            {
                if (collider == null || collider.isTrigger || !collider.enabled)
                {
                    continue;
                }

                // one bounds over them all
                if (!any)
                {
                    body = collider.bounds;
                    any = true;
                }
                else
                {
                    body.Encapsulate(collider.bounds);
                }
            }

            if (!any)
            {
                // A piece with no enabled solid collider cannot be walked into.
                return false;
            }

            // Both ends must hold: a beam overhead starts too high, a low fence never reaches 1.6
            // above the ground.
            return body.min.y <= ground + StepOver && body.max.y >= ground + HeadHeight;
        }

        private void Mark(Vector3 at, float cost, bool isDoor)
        {
            long key = Key(at);

            if (isDoor)
            {
                _doors.Add(key);
                _walls.Remove(key);
            }
            else if (!_doors.Contains(key))
            {
                _walls.Add(key);
            }
        }

        /// <summary>
        /// A point just outside the settlement, trying bearings around the one towards the target
        /// </summary>
        internal bool TryWayOut(Vector3 home, Vector3 towards, out Vector3 outside)
        {
            outside = home;

            Vector3 heading = towards - home;
            heading.y = 0f;
            // A target on top of home, or straight above it, gives no heading, so forward is used.
            heading = heading.sqrMagnitude > 0.01f ? heading.normalized : Vector3.forward;

            // fanning out from the heading, 7.5 degrees to either side at a time
            for (int step = 0; step <= 48; step++)
            {
                // Steps run 0, 7.5, -7.5, 15, -15 and so on to 180 and -180 at steps 47 and 48, so
                // the whole circle is tried, nearest the target first.
                float turn = ((step + 1) / 2) * 7.5f * (step % 2 == 0 ? 1f : -1f);
                Vector3 bearing = Quaternion.Euler(0f, turn, 0f) * heading;
                if (TryLeaveBy(home, bearing, out outside))
                {
                    return true;
                }
            }

            return false;
        }

        private bool TryLeaveBy(Vector3 home, Vector3 heading, out Vector3 outside)
        {
            outside = home;

            // a small thing may be built flush against what it connects, so the way out is not judged
            // from the ground it steps onto but from the two cells it steps through to get there
            float reach = _cell * 0.5f;
            // Steps are half a cell, so with a cell of 2 the walk goes 1, 2, 3 up to 160 and no
            // cell is skipped.
            for (float along = reach; along <= WayOutReach; along += reach)
            {
                Vector3 ground = home + heading * along;

                if (!SettlementFootprint.ContainsPoint(home, ground))
                {
                    // The first point past the footprint and the next two half-cells ahead must
                    // all be clear; any wall there gives up this bearing rather than walking on.
                    if (Blocked(ground) || Blocked(ground + heading * reach) ||
                        Blocked(ground + heading * reach * 2f))
                    {
                        return false;
                    }

                    // The point returned is one step past the first ground found outside the
                    // settlement.
                    outside = ground + heading * reach;
                    return true;
                }
            }

            return false;
        }

        private long Key(Vector3 at)
        {
            long x = Mathf.FloorToInt(at.x / _cell);
            long z = Mathf.FloorToInt(at.z / _cell);
            // x fills the upper 32 bits and z the lower 32, masked so a negative z does not
            // overwrite x; cell (1, -1) becomes 0x00000001FFFFFFFF.
            return (x << 32) ^ (z & 0xFFFFFFFFL);
        }
    }
}
