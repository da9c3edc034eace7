using System.Collections.Generic;
using UnityEngine;

namespace Innangard
{
    /// <summary>
    /// What belongs to a settlement when it follows what was built (Settlement.FollowWalls):
    /// the ground its pieces stand on, a margin around them (Settlement.FootprintMargin) and any
    /// ground they enclose, as a square grid of cells around the stone.
    /// <para>
    /// Pieces within the work radius always count; past it, out to the work radius plus
    /// <see cref="Beyond"/>, only those joined to them through one another's margins, so a base
    /// running down a ridge is followed and a neighbour's across the valley stays out. No answer (false) while the setting is off or nothing but the stone
    /// stands; the callers then use the work radius circle.
    /// </para>
    /// </summary>
    internal static class SettlementFootprint
    {
        internal const float CellSize = 2f;
        /// <summary>How far past the work radius a piece may stand and still count.</summary>
        private const float Beyond = 48f;
        /// <summary>A grid is measured again after this many seconds.</summary>
        private const float Fresh = 5f;
        /// <summary>A grid nobody asked for in this long is dropped.</summary>
        private const float Forgotten = 60f;

        private sealed class Grid
        {
            internal bool Built;
            internal bool[] Inside;
            internal bool[] Core;
            internal int Side;
            internal float West;
            internal float North;
            internal float Reach;
            internal bool Capped;
            internal int Cells;
            internal string Furthest = string.Empty;
            internal Vector3 Where;
            internal float MeasuredAt;
            internal float AskedAt;
        }

        private static readonly Dictionary<long, Grid> Grids = new Dictionary<long, Grid>();

        internal static bool Enabled => InnConfig.FollowWalls != null && InnConfig.FollowWalls.Value;

        internal static bool TryContains(Vector3 home, Vector3 point, out bool inside)
        {
            inside = false;
            Grid grid = For(home);
            if (grid == null) return false;
            inside = Read(grid, grid.Inside, point);
            return true;
        }

        internal static bool ContainsPoint(Vector3 home, Vector3 point)
        {
            return TryContains(home, point, out bool inside) && inside;
        }

        /// <summary>The core: the cells the pieces themselves cover and the ground they enclose,
        /// without the margin.</summary>
        internal static bool TryContainsCore(Vector3 home, Vector3 point, out bool core)
        {
            core = false;
            Grid grid = For(home);
            if (grid == null) return false;
            core = Read(grid, grid.Core, point);
            return true;
        }

        /// <summary>The cells row-major on z (index z * side + x), from the west/north corner
        /// (the smallest x and z).</summary>
        internal static bool TryGetGrid(Vector3 home, out bool[] cells, out int side, out float west,
            out float north, out float cell)
        {
            Grid grid = For(home);
            cells = grid?.Inside;
            side = grid?.Side ?? 0;
            west = grid?.West ?? 0f;
            north = grid?.North ?? 0f;
            cell = CellSize;
            return grid != null;
        }

        internal static bool TryMeasure(Vector3 stone, out float reach, out bool capped, out int cells,
            out string furthest, out Vector3 where)
        {
            Grid grid = For(stone);
            reach = grid?.Reach ?? 0f;
            capped = grid != null && grid.Capped;
            cells = grid?.Cells ?? 0;
            furthest = grid?.Furthest ?? string.Empty;
            where = grid?.Where ?? Vector3.zero;
            return grid != null;
        }

        private static bool Read(Grid grid, bool[] cells, Vector3 point)
        {
            int x = Mathf.FloorToInt((point.x - grid.West) / CellSize);
            int z = Mathf.FloorToInt((point.z - grid.North) / CellSize);
            // Off the grid is outside.
            return x >= 0 && z >= 0 && x < grid.Side && z < grid.Side && cells[z * grid.Side + x];
        }

        /// <summary>The grid for the stone at home, measured again when stale; null when there is
        /// no answer.</summary>
        private static Grid For(Vector3 home)
        {
            if (!Enabled) return null;
            // Homes within a metre of each other share one grid.
            long key = ((long)Mathf.RoundToInt(home.x) << 32) ^ (uint)Mathf.RoundToInt(home.z);
            float now = Time.time;
            if (!Grids.TryGetValue(key, out Grid grid) || now - grid.MeasuredAt >= Fresh || now < grid.MeasuredAt)
            {
                Forget(now);
                grid = Measure(home, SceneObjectCache.Get<Piece>(1f));
                grid.MeasuredAt = now;
                Grids[key] = grid;
            }
            grid.AskedAt = now;
            return grid.Built ? grid : null;
        }

        private static void Forget(float now)
        {
            List<long> stale = null;
            foreach (KeyValuePair<long, Grid> entry in Grids)
                if (now - entry.Value.AskedAt > Forgotten) (stale ??= new List<long>()).Add(entry.Key);
            if (stale != null) foreach (long key in stale) Grids.Remove(key);
        }

        private static Grid Measure(Vector3 home, IEnumerable<Piece> pieces)
        {
            float workRadius = Mathf.Max(8f, InnConfig.WorkRadius != null ? InnConfig.WorkRadius.Value : 30f);
            float margin = InnConfig.FootprintMargin != null ? InnConfig.FootprintMargin.Value : 8f;
            float counted = workRadius + Beyond;
            float half = counted + margin;
            int side = Mathf.CeilToInt(2f * half / CellSize);
            var grid = new Grid
            {
                Side = side,
                West = home.x - half,
                North = home.z - half,
                Inside = new bool[side * side],
                Core = new bool[side * side],
            };

            // The cell of each player-built piece in counting range, the stone's own left out.
            // Pieces just past that range are kept apart: one joined to what counts means the
            // building goes on past the limit.
            var standing = new List<KeyValuePair<int, Piece>>();
            var past = new List<int>();
            var built = new bool[side * side];
            foreach (Piece piece in pieces)
            {
                if (piece == null || !piece.gameObject.activeInHierarchy || !piece.IsPlacedByPlayer()) continue;
                Vector3 at = piece.transform.position;
                float distance = Utils.DistanceXZ(home, at);
                if (distance > half || piece.GetComponent<Frithstone>() != null) continue;
                int cell = CellOf(grid, at);
                if (distance > counted)
                {
                    past.Add(cell);
                    continue;
                }
                built[cell] = true;
                standing.Add(new KeyValuePair<int, Piece>(cell, piece));
            }

            // The margin around every piece, then only what lies within the work radius or joins
            // up with it.
            bool[] covered = Grow(built, side, Mathf.CeilToInt(margin / CellSize));
            bool[] joined = Flood(grid, covered, home, workRadius);

            // The furthest piece that counts is what sets the size.
            Piece furthest = null;
            float far = -1f;
            foreach (KeyValuePair<int, Piece> each in standing)
            {
                if (!joined[each.Key]) continue;
                Vector3 at = each.Value.transform.position;
                float distance = Utils.DistanceXZ(home, at);
                if (distance > far)
                {
                    far = distance;
                    furthest = each.Value;
                }
            }
            // Nothing built beyond the stone: no answer.
            if (furthest == null) return grid;

            // The core: each counted piece's cell and its neighbours (a piece is about a cell or
            // two across, and its position is its middle), and the ground they enclose.
            var core = new bool[side * side];
            for (int i = 0; i < built.Length; i++)
                if (built[i] && joined[i]) core[i] = true;
            core = Grow(core, side, 1);
            Enclose(core, side);
            Enclose(joined, side);
            for (int i = 0; i < joined.Length; i++) joined[i] |= core[i];

            grid.Built = true;
            grid.Inside = joined;
            grid.Core = core;
            grid.Furthest = Localization.instance != null
                ? Localization.instance.Localize(furthest.m_name) : furthest.m_name;
            grid.Where = furthest.transform.position;
            grid.Capped = past.Exists(cell => joined[cell]);
            for (int z = 0; z < side; z++)
            {
                for (int x = 0; x < side; x++)
                {
                    if (!joined[z * side + x]) continue;
                    grid.Cells++;
                    grid.Reach = Mathf.Max(grid.Reach, Utils.DistanceXZ(home, Middle(grid, x, z)));
                }
            }
            return grid;
        }

        private static Vector3 Middle(Grid grid, int x, int z)
        {
            return new Vector3(grid.West + (x + 0.5f) * CellSize, 0f, grid.North + (z + 0.5f) * CellSize);
        }

        private static int CellOf(Grid grid, Vector3 at)
        {
            int x = Mathf.Clamp(Mathf.FloorToInt((at.x - grid.West) / CellSize), 0, grid.Side - 1);
            int z = Mathf.Clamp(Mathf.FloorToInt((at.z - grid.North) / CellSize), 0, grid.Side - 1);
            return z * grid.Side + x;
        }

        /// <summary>Every cell within radius cells (a disc) of a marked one.</summary>
        private static bool[] Grow(bool[] cells, int side, int radius)
        {
            var grown = new bool[cells.Length];
            for (int z = 0; z < side; z++)
            {
                for (int x = 0; x < side; x++)
                {
                    if (!cells[z * side + x]) continue;
                    for (int dz = -radius; dz <= radius; dz++)
                    {
                        for (int dx = -radius; dx <= radius; dx++)
                        {
                            int nx = x + dx, nz = z + dz;
                            if (dx * dx + dz * dz > radius * radius + radius
                                || nx < 0 || nz < 0 || nx >= side || nz >= side) continue;
                            grown[nz * side + nx] = true;
                        }
                    }
                }
            }
            return grown;
        }

        /// <summary>The marked cells within reach of home, and those joined to them through
        /// marked edge neighbours.</summary>
        private static bool[] Flood(Grid grid, bool[] cells, Vector3 home, float reach)
        {
            int side = grid.Side;
            var reached = new bool[cells.Length];
            var open = new Stack<int>();
            for (int z = 0; z < side; z++)
            {
                for (int x = 0; x < side; x++)
                {
                    if (Utils.DistanceXZ(home, Middle(grid, x, z)) <= reach) Visit(cells, reached, open, side, x, z, true);
                }
            }
            while (open.Count > 0)
            {
                int cell = open.Pop();
                int x = cell % side, z = cell / side;
                Visit(cells, reached, open, side, x - 1, z, true);
                Visit(cells, reached, open, side, x + 1, z, true);
                Visit(cells, reached, open, side, x, z - 1, true);
                Visit(cells, reached, open, side, x, z + 1, true);
            }
            return reached;
        }

        /// <summary>Marks the unmarked cells that the outside cannot reach: ground enclosed by
        /// marked cells. The outside moves only to edge neighbours, so a diagonal line of cells
        /// is a closed wall.</summary>
        private static void Enclose(bool[] cells, int side)
        {
            var outside = new bool[cells.Length];
            var open = new Stack<int>();
            for (int i = 0; i < side; i++)
            {
                Visit(cells, outside, open, side, i, 0, false);
                Visit(cells, outside, open, side, i, side - 1, false);
                Visit(cells, outside, open, side, 0, i, false);
                Visit(cells, outside, open, side, side - 1, i, false);
            }
            while (open.Count > 0)
            {
                int cell = open.Pop();
                int x = cell % side, z = cell / side;
                Visit(cells, outside, open, side, x - 1, z, false);
                Visit(cells, outside, open, side, x + 1, z, false);
                Visit(cells, outside, open, side, x, z - 1, false);
                Visit(cells, outside, open, side, x, z + 1, false);
            }
            for (int i = 0; i < cells.Length; i++)
                if (!outside[i]) cells[i] = true;
        }

        private static void Visit(bool[] cells, bool[] reached, Stack<int> open, int side, int x, int z, bool wanted)
        {
            if (x < 0 || z < 0 || x >= side || z >= side) return;
            int cell = z * side + x;
            if (reached[cell] || cells[cell] != wanted) return;
            reached[cell] = true;
            open.Push(cell);
        }
    }
}
