using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using UnityEngine;

namespace Innangard.Trade
{
    // Charts the sea between two stones.
    //
    // A stone sits on solid ground, so the chart opens and closes at the nearest
    // **harbour**: the deepest sailable water on the first ring around the stone that
    // has any, searched out to `HarbourReach`.
    //
    // The search runs over a grid covering both harbours with a margin. Cells too
    // shallow to sail are refused, shallow cells cost more than open sea, and a
    // diagonal step is refused when either neighbour it passes is too shallow, so
    // corners are not cut. Depth is measured lazily, the first time a cell is asked.
    //
    // It runs as a coroutine and expands a bounded number of cells per frame, and the
    // result is a straightened polyline handed to the caller.
    internal static class SeaSurveyor
    {
        // Grid cells are 16m.
        private const float CellSize = 16f;
        // How far from a stone a harbour is searched.
        internal const float HarbourReach = 220f;
        // Water a ship needs to sail.
        internal const float SailableDepth = 2.5f;
        // Above this depth a cell costs nothing extra; shallower cells cost more as they
        // near `SailableDepth` (see the cost model).
        private const float OpenSeaDepth = 8f;
        // The search gains margin past the two points by this share of the crossing, or
        // a floor, whichever is the larger.
        private const float MarginShare = 0.4f;
        private const float MarginLeast = 400f;
        // Past this many cells the survey refuses rather than exhausting the client.
        private const int MaxCells = 600000;
        // Cells expanded per frame before the search yields.
        private const int StepsPerFrame = 3000;
        // No water beyond this radius from the world centre counts as sailable.
        private const float WorldEdge = 10000f;

        private static bool _working;
        // Frame on which the running survey last made progress; it yields one frame at a time.
        private static int _tick;

        internal static bool Working => _working && Time.frameCount - _tick <= 1;

        // Surveys the sea from one stone to another and hands the route to `done`.
        internal static void Begin(MonoBehaviour host, Vector3 from, Vector3 to, string fromName, string toName, Action<Survey> done)
        {
            // A request made while a survey is running is dropped silently, and `done` is not
            // called.
            if (Working || host == null || WorldGenerator.instance == null ||
                ZoneSystem.instance == null)
            {
                return;
            }

            _tick = Time.frameCount;
            _working = true;
            host.StartCoroutine(Run(from, to, fromName, toName, done));
        }

        // Metres of water at a point, measured from the world's water level.
        internal static float Depth(float x, float z)
        {
            if (WorldGenerator.instance == null || ZoneSystem.instance == null)
            {
                return 0f;
            }

            // The value is positive below the water level and negative on land. It is 0 when the
            // world systems are not loaded, and that counts as unsailable.
            return ZoneSystem.instance.m_waterLevel - WorldGenerator.instance.GetHeight(x, z);
        }

        internal static bool Sailable(float x, float z)
        {
            return x * x + z * z < WorldEdge * WorldEdge && Depth(x, z) >= SailableDepth;
        }

        // The deepest sailable water on the nearest ring around a point that has any,
        // or zero when none lies within reach.
        internal static Vector3 HarbourNear(Vector3 at)
        {
            if (Sailable(at.x, at.z))
            {
                // The y value is dropped to zero at every harbour, so all later distances and
                // comparisons are on the horizontal plane only.
                return new Vector3(at.x, 0f, at.z);
            }

            for (float radius = CellSize * 0.5f; radius <= HarbourReach; radius += CellSize * 0.5f)
            {
                // Rays are spaced about half a cell apart along the ring, with at least 8. For
                // example, radius 8 gives 2π·8/8 ≈ 6.3, so 8 rays are used, and radius 220 gives
                // 173 rays.
                int rays = Mathf.Max(8, Mathf.CeilToInt(2f * Mathf.PI * radius / (CellSize * 0.5f)));
                Vector3 best = Vector3.zero;
                float bestDepth = 0f;
                for (int ray = 0; ray < rays; ray++)
                {
                    float angle = ray * (2f * Mathf.PI / rays);
                    float x = at.x + Mathf.Cos(angle) * radius;
                    float z = at.z + Mathf.Sin(angle) * radius;
                    if (!Sailable(x, z))
                    {
                        continue;
                    }

                    float depth = Depth(x, z);
                    if (depth > bestDepth)
                    {
                        bestDepth = depth;
                        best = new Vector3(x, 0f, z);
                    }
                }

                // The first ring with any sailable point wins. A deeper point on a wider ring is
                // never considered, which keeps the harbour close to the stone.
                if (bestDepth > 0f)
                {
                    return best;
                }
            }

            return Vector3.zero;
        }

        /// <summary>
        /// Every exit path calls Finish before `yield break`, because Finish is the only place
        /// `_working` is cleared; a path that skipped it would block every later survey.
        /// </summary>
        private static IEnumerator Run(Vector3 fromStone, Vector3 toStone, string fromName, string toName, Action<Survey> done)
        {
            Stopwatch clock = Stopwatch.StartNew();
            Survey survey = new Survey();

            // The ends of the route are harbours, not stones: a stone sits on solid ground.
            Vector3 from = HarbourNear(fromStone);
            if (from == Vector3.zero)
            {
                survey.Result = Verdict.NoHarbourHere;
                Finish(survey, clock, fromName, toName, done);
                yield break;
            }

            Vector3 to = HarbourNear(toStone);
            if (to == Vector3.zero)
            {
                survey.Result = Verdict.NoHarbourThere;
                Finish(survey, clock, fromName, toName, done);
                yield break;
            }

            float span = Utils.DistanceXZ(from, to);
            // For example, a 2000m crossing gets 800m of margin, and a 500m crossing gets the 400m
            // floor.
            float margin = Mathf.Max(MarginLeast, span * MarginShare);
            float minX = Mathf.Min(from.x, to.x) - margin;
            float minZ = Mathf.Min(from.z, to.z) - margin;
            // The +1 keeps the far edge inside the grid. For example, harbours 2000m apart in x
            // with an 800m margin give 3600/16 = 225, so the grid is 226 cells wide.
            int width = Mathf.CeilToInt((Mathf.Max(from.x, to.x) + margin - minX) / CellSize) + 1;
            int height = Mathf.CeilToInt((Mathf.Max(from.z, to.z) + margin - minZ) / CellSize) + 1;
            survey.Cells = width * height;
            // The check runs before any array is allocated, so an oversized request costs nothing.
            // Four arrays of this length are created below.
            if (survey.Cells > MaxCells)
            {
                survey.Result = Verdict.TooLarge;
                Finish(survey, clock, fromName, toName, done);
                yield break;
            }

            // NaN marks a cell as not yet measured, so `Cell` can tell it apart from a real depth
            // of zero or a negative depth.
            float[] depth = new float[survey.Cells];
            for (int i = 0; i < depth.Length; i++)
            {
                depth[i] = float.NaN;
            }

            int start = NearestCell(from, minX, minZ, width, height);
            int goal = NearestCell(to, minX, minZ, width, height);
            // The harbour itself is sailable, but its rounded grid cell may sample dry ground.
            // Raising the start and goal cells to `SailableDepth` keeps the goal from being
            // refused as a neighbour and gives both ends a valid cost.
            depth[start] = Mathf.Max(Cell(start, minX, minZ, width, depth), SailableDepth);
            depth[goal] = Mathf.Max(Cell(goal, minX, minZ, width, depth), SailableDepth);

            float[] distance = new float[survey.Cells];
            int[] previous = new int[survey.Cells];
            bool[] closed = new bool[survey.Cells];
            for (int i = 0; i < distance.Length; i++)
            {
                distance[i] = float.MaxValue;
                previous[i] = -1;
            }

            SeaHeap open = new SeaHeap(4096);
            distance[start] = 0f;
            open.Push(start, Utils.DistanceXZ(from, to));

            int[] dirX = { 1, -1, 0, 0, 1, 1, -1, -1 };
            int[] dirZ = { 0, 0, 1, -1, 1, -1, 1, -1 };
            Vector3 goalPoint = CellPoint(goal, minX, minZ, width);

            bool reached = false;
            int frameSteps = 0;
            while (open.Count > 0)
            {
                // One cell can be pushed more than once with falling keys, and older copies stay
                // in the heap. The `closed` check below discards those stale copies, so each cell
                // is expanded at most once.
                int cell = open.Pop();
                if (closed[cell])
                {
                    continue;
                }

                closed[cell] = true;
                survey.Expanded++;
                if (cell == goal)
                {
                    reached = true;
                    break;
                }

                // Cells are indexed row by row: x = cell % width, z = cell / width. `Cell`,
                // `CellPoint` and `NearestCell` all rely on this same layout.
                int cx = cell % width;
                int cz = cell / width;
                for (int dir = 0; dir < 8; dir++)
                {
                    int nx = cx + dirX[dir];
                    int nz = cz + dirZ[dir];
                    if (nx < 0 || nz < 0 || nx >= width || nz >= height)
                    {
                        continue;
                    }

                    int next = nz * width + nx;
                    if (closed[next])
                    {
                        continue;
                    }

                    float water = Cell(next, minX, minZ, width, depth);
                    if (water < SailableDepth)
                    {
                        continue;
                    }

                    // A diagonal is refused where either orthogonal neighbour it would
                    // pass is too shallow, so the route never cuts a corner of land.
                    if (dir >= 4 &&
                        (Cell(cz * width + nx, minX, minZ, width, depth) < SailableDepth ||
                         Cell(nz * width + cx, minX, minZ, width, depth) < SailableDepth))
                    {
                        continue;
                    }

                    float step = dir >= 4 ? CellSize * 1.41421356f : CellSize;
                    // Shallows are allowed, not free: at or below `OpenSeaDepth` a step costs
                    // its length, and as the water nears zero it costs up to `2.5`x as much.
                    float shallow = Mathf.Max(0f, OpenSeaDepth - water) / OpenSeaDepth;
                    float alt = distance[cell] + step * (1f + 1.5f * shallow);
                    if (alt < distance[next])
                    {
                        distance[next] = alt;
                        previous[next] = cell;
                        // The heuristic is the straight distance to the goal cell. Every step
                        // costs at least its own length, so the heuristic never overestimates the
                        // remaining cost.
                        open.Push(next, alt + Utils.DistanceXZ(CellPoint(next, minX, minZ, width), goalPoint));
                    }
                }

                // The count is per expanded cell, not per pushed neighbour. A frame can therefore
                // do up to 8 * `StepsPerFrame` neighbour checks before it yields.
                if (++frameSteps >= StepsPerFrame)
                {
                    frameSteps = 0;
                    yield return null;
                    _tick = Time.frameCount;
                }
            }

            if (!reached)
            {
                survey.Result = Verdict.NoLink;
                Finish(survey, clock, fromName, toName, done);
                yield break;
            }

            List<Vector3> line = new List<Vector3>();
            // The `cell >= 0` guard stops the walk at -1, the value left in `previous` for cells
            // that were never reached.
            for (int cell = goal; cell >= 0; cell = previous[cell])
            {
                line.Add(CellPoint(cell, minX, minZ, width));
                // Walk back from the goal and stop once the start has been added.
                if (cell == start)
                {
                    break;
                }
            }

            line.Reverse();
            // The two ends are the harbours themselves rather than their grid cells.
            line[0] = from;
            line[line.Count - 1] = to;
            Straighten(line);

            survey.Points.AddRange(line);
            for (int i = 1; i < line.Count; i++)
            {
                survey.Length += Utils.DistanceXZ(line[i - 1], line[i]);
            }

            survey.Result = Verdict.Ok;
            Finish(survey, clock, fromName, toName, done);
        }

        // A cell's water, measured whenever first asked.
        private static float Cell(int cell, float minX, float minZ, int width, float[] depth)
        {
            float value = depth[cell];
            if (!float.IsNaN(value))
            {
                return value;
            }

            float x = minX + cell % width * CellSize;
            float z = minZ + cell / width * CellSize;
            // Cells outside `WorldEdge` are stored as depth 0, which is below `SailableDepth`.
            // They are therefore never entered and block diagonals like land.
            value = x * x + z * z < WorldEdge * WorldEdge ? Depth(x, z) : 0f;
            depth[cell] = value;
            return value;
        }

        // The grid cell nearest a point, clamped to the grid.
        private static int NearestCell(Vector3 at, float minX, float minZ, int width, int height)
        {
            int x = Mathf.Clamp(Mathf.RoundToInt((at.x - minX) / CellSize), 0, width - 1);
            int z = Mathf.Clamp(Mathf.RoundToInt((at.z - minZ) / CellSize), 0, height - 1);
            return z * width + x;
        }

        private static Vector3 CellPoint(int cell, float minX, float minZ, int width)
        {
            return new Vector3(minX + cell % width * CellSize, 0f, minZ + cell / width * CellSize);
        }

        // Drops every stop a straight run of sailable water would pass over, in one
        // **greedy** forward pass: from each kept stop, take the farthest stop the line
        // can still reach over clear water and continue from there.
        private static void Straighten(List<Vector3> line)
        {
            if (line.Count < 3)
            {
                return;
            }

            List<Vector3> straight = new List<Vector3> { line[0] };
            int from = 0;
            while (from < line.Count - 1)
            {
                // The default is the next stop, so each pass always advances by at least one.
                // Consecutive path cells are adjacent and were already accepted by the search.
                int to = from + 1;
                // The scan runs from the far end backwards, so the first clear run found is the
                // longest one from this stop.
                for (int candidate = line.Count - 1; candidate > from + 1; candidate--)
                {
                    if (ClearWater(line[from], line[candidate]))
                    {
                        to = candidate;
                        break;
                    }
                }

                straight.Add(line[to]);
                from = to;
            }

            line.Clear();
            line.AddRange(straight);
        }

        // Whether a straight run between two points stays over sailable water.
        internal static bool ClearWater(Vector3 a, Vector3 b)
        {
            float length = Utils.DistanceXZ(a, b);
            // The run is sampled every 6m, which is 0.375 of a cell. For example, 60m gives 10
            // steps and tests 9 inner points. Both end points are never tested.
            int steps = Mathf.Max(1, Mathf.CeilToInt(length / (CellSize * 0.375f)));
            for (int i = 1; i < steps; i++)
            {
                Vector3 at = Vector3.Lerp(a, b, (float)i / steps);
                if (!Sailable(at.x, at.z))
                {
                    return false;
                }
            }

            return true;
        }

        private static void Finish(Survey survey, Stopwatch clock, string fromName, string toName, Action<Survey> done)
        {
            clock.Stop();
            survey.Milliseconds = clock.ElapsedMilliseconds;
            // This is cleared before `done` runs, so the callback may start a new survey.
            _working = false;

            Diagnostics.Log($"Innangard[sea]: chart {fromName}->{toName} cells={survey.Cells} expanded={survey.Expanded} " +
                            $"ms={survey.Milliseconds} result={survey.Result} length={survey.Length:0} points={survey.Points.Count}");

            if (done != null)
            {
                done(survey);
            }
        }

        internal enum Verdict
        {
            Ok,
            NoHarbourHere,
            NoHarbourThere,
            NoLink,
            TooLarge,
        }

        internal sealed class Survey
        {
            internal Verdict Result;
            internal float Length;
            internal int Cells;
            internal int Expanded;
            internal long Milliseconds;
            internal readonly List<Vector3> Points = new List<Vector3>();
        }

        // A minimal binary heap, keyed by `f`.
        private sealed class SeaHeap
        {
            private int[] _cells;
            private float[] _keys;

            internal int Count { get; private set; }

            internal SeaHeap(int capacity)
            {
                _cells = new int[capacity];
                _keys = new float[capacity];
            }

            internal void Push(int cell, float key)
            {
                // Capacity starts at 4096 and doubles whenever it is full. The doubling assumes a
                // capacity above zero.
                if (Count == _cells.Length)
                {
                    Array.Resize(ref _cells, Count * 2);
                    Array.Resize(ref _keys, Count * 2);
                }

                int i = Count++;
                while (i > 0)
                {
                    int parent = (i - 1) / 2;
                    if (_keys[parent] <= key)
                    {
                        break;
                    }

                    _cells[i] = _cells[parent];
                    _keys[i] = _keys[parent];
                    i = parent;
                }

                _cells[i] = cell;
                _keys[i] = key;
            }

            internal int Pop()
            {
                // The heap must not be empty here. The search loop checks Count first.
                int top = _cells[0];
                int last = _cells[--Count];
                float lastKey = _keys[Count];

                int i = 0;
                while (true)
                {
                    int child = i * 2 + 1;
                    if (child >= Count)
                    {
                        break;
                    }

                    // When the two children have equal keys, the left one is taken.
                    if (child + 1 < Count && _keys[child + 1] < _keys[child])
                    {
                        child++;
                    }

                    if (_keys[child] >= lastKey)
                    {
                        break;
                    }

                    _cells[i] = _cells[child];
                    _keys[i] = _keys[child];
                    i = child;
                }

                _cells[i] = last;
                _keys[i] = lastKey;
                return top;
            }
        }
    }
}
