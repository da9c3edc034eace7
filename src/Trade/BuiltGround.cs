using System;
using System.Collections.Generic;
using UnityEngine;

namespace Innangard.Trade
{
    /// <summary>
    /// Reads the pieces the player has placed into a grid of walls, doors
    /// and bridge decks, so a cart can be routed around, through or over
    /// them.
    /// </summary>
    internal sealed class BuiltGround
    {
        // Travel cost through a door or over a bridge deck.
        private const float ThroughADoor = 0.8f;

        // A piece is in the way when it starts within StepOver of the
        // ground and reaches at least HeadHeight above it.
        private const float StepOver     = 0.6f;
        private const float HeadHeight   = 1.6f;

        // The thickest piece still read as a deck to drive on.
        private const float MaxDeckThickness = 1.2f;

        private readonly float _cell;
        private readonly HashSet<long> _walls = new HashSet<long>();
        private readonly HashSet<long> _doors = new HashSet<long>();

        /// <summary>Surfaces the cart can stand and move on — cell to the
        /// TOP of the deck over it.</summary>
        private readonly Dictionary<long, float> _bridges =
            new Dictionary<long, float>();

        private BuiltGround(float cellSize)
        {
            // At least 1, so Key never divides by zero or a negative; 0.5 becomes 1.
            _cell = Mathf.Max(1f, cellSize);
        }

        /// <summary>Reads the pieces the player has placed, skipping any the
        /// caller asks to skip.</summary>
        internal static BuiltGround Read(float cellSize, Func<Vector3, bool> skip)
        {
            var field = new BuiltGround(cellSize);

            foreach (Piece piece in SceneObjectCache.Get<Piece>(1f))
            {
                if (piece == null || !piece.gameObject.activeInHierarchy)
                {
                    continue;
                }
                if (!piece.IsPlacedByPlayer())
                {
                    continue;
                }
                // A null skip skips nothing.
                if (skip != null && skip(piece.transform.position))
                {
                    continue;
                }

                // Non-solid pieces never become walls or bridges, but one with a Door still marks
                // a door.
                bool nonsolid = piece.gameObject.layer ==
                    LayerMask.NameToLayer("piece_nonsolid");
                bool door = piece.GetComponentInChildren<Door>() != null;

                // A bridge before anything else, because its length is the
                // reason it is not a wall.
                float deckY;
                // Order matters: a cell that holds any bridge or door ends up never a wall,
                // whatever order the pieces arrive in, because MarkBridge and door marks clear
                // walls and Mark skips such cells.
                if (!nonsolid && !door && TryBridgeDeck(piece, out deckY))
                {
                    field.MarkBridge(piece.transform.position, deckY);
                }
                else if (door)
                {
                    field.Mark(piece.transform.position, ThroughADoor, isDoor: true);
                }
                else if (!nonsolid && InTheWay(piece))
                {
                    field.Mark(piece.transform.position, 0f, isDoor: false);
                }
            }

            return field;
        }

        internal bool Blocked(Vector3 at)
        {
            return _walls.Contains(Key(at));
        }

        /// <summary>
        /// The top of the deck over the cell at this point; false where there
        /// is none.
        /// </summary>
        internal bool BridgeHeight(Vector3 at, out float height)
        {
            return _bridges.TryGetValue(Key(at), out height);
        }

        internal float CostAt(Vector3 at)
        {
            long key = Key(at);
            // Doors and decks cost 0.8, every other cell 1; walls are not priced here, Blocked
            // decides them.
            if (_doors.Contains(key) || _bridges.ContainsKey(key))
            {
                return ThroughADoor;
            }
            return 1f;
        }

        /// <summary>
        /// A level deck to drive on: a piece over low ground whose colliders
        /// together are wide in X/Z and thin in Y; the deck is the top of
        /// those colliders.
        /// </summary>
        private static bool TryBridgeDeck(Piece piece, out float deckY)
        {
            deckY = 0f;

            WorldGenerator gen = WorldGenerator.instance;
            if (gen == null)
            {
                return false;
            }

            // Hull walkways belong to a ship and are not part of the world.
            if (piece.GetComponentInParent<Ship>() != null)
            {
                return false;
            }

            Vector3 p = piece.transform.position;

            float ground;
            // Heightmap height first; the generator's height only where no heightmap answers.
            ground = Heightmap.GetHeight(p, out ground) ? ground : gen.GetHeight(p.x, p.z);
            // Ground at or above 30.5 never yields a bridge.
            if (ground >= 30.5f)
            {
                return false;
            }

            bool found = false;
            Bounds bounds = default(Bounds);
            // The union of enabled, non-trigger colliders stands for the whole piece.
            foreach (Collider c in piece.GetComponentsInChildren<Collider>())
            {
                if (c == null || c.isTrigger || !c.enabled)
                {
                    continue;
                }
                if (!found)
                {
                    bounds = c.bounds;
                    found = true;
                }
                else
                {
                    bounds.Encapsulate(c.bounds);
                }
            }
            if (!found)
            {
                return false;
            }

            // The deck must reach 30.2, be at least 0.8 wide in X and Z, and be at most 1.2 thick;
            // a 2 x 0.2 x 2 floor topping out at 31 passes, a 3-unit-tall wall fails on thickness.
            if (bounds.max.y < 30.2f || bounds.size.x < ThroughADoor ||
                bounds.size.z < ThroughADoor || bounds.size.y > MaxDeckThickness)
            {
                return false;
            }

            deckY = bounds.max.y;
            return true;
        }

        private void MarkBridge(Vector3 at, float deckY)
        {
            long key = Key(at);
            float existing;
            // Several decks in one cell keep the highest top.
            if (!_bridges.TryGetValue(key, out existing) || deckY > existing)
            {
                _bridges[key] = deckY;
            }
            _walls.Remove(key);
        }

        private void Mark(Vector3 at, float cost, bool isDoor)
        {
            long key = Key(at);
            if (isDoor)
            {
                _doors.Add(key);
                _walls.Remove(key);
                return;
            }
            if (_doors.Contains(key) || _bridges.ContainsKey(key))
            {
                return;
            }
            _walls.Add(key);
        }

        /// <summary>
        /// A depth check against the heightmap: the piece's colliders must
        /// start near the ground and reach head height.
        /// </summary>
        internal static bool InTheWay(Piece piece)
        {
            WorldGenerator gen = WorldGenerator.instance;
            if (gen == null)
            {
                // Without a generator every solid piece counts as in the way.
                return true;
            }

            Vector3 p = piece.transform.position;
            float ground;
            ground = Heightmap.GetHeight(p, out ground) ? ground : gen.GetHeight(p.x, p.z);

            bool found = false;
            Bounds bounds = default(Bounds);
            foreach (Collider c in piece.GetComponentsInChildren<Collider>())
            {
                if (c == null || c.isTrigger || !c.enabled)
                {
                    continue;
                }
                if (!found)
                {
                    bounds = c.bounds;
                    found = true;
                }
                else
                {
                    bounds.Encapsulate(c.bounds);
                }
            }
            if (!found)
            {
                // A piece with no usable collider is never a wall.
                return false;
            }

            // With ground at 10, a piece spanning 10.3 to 12 is a wall; a beam from 11 to 13
            // starts above 10.6 and is not.
            return bounds.min.y <= ground + StepOver
                && bounds.max.y >= ground + HeadHeight;
        }

        private long Key(Vector3 at)
        {
            // Floor, not truncation, so negative coordinates land in their own cell: -0.5 with a
            // 1-unit cell goes to cell -1, not 0.
            long x = Mathf.FloorToInt(at.x / _cell);
            long z = Mathf.FloorToInt(at.z / _cell);
            // X fills the upper 32 bits and Z is masked to the lower 32, so a negative Z's sign
            // bits cannot spill into X; x = -1, z = -1 gives all ones, and x = 0, z = -1 gives
            // 0x00000000FFFFFFFF.
            return (x << 32) ^ (z & 0xFFFFFFFFL);
        }
    }
}
