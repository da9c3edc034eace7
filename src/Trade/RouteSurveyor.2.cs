/*
 * Plans a road line between two places in the background: a Unity coroutine searches a grid laid
 * over the world generator's forecast terrain, then bends and thins the found path onto road
 * already laid. Begin claims the single survey slot. Run finds a way out of the built ground
 * around the first sign, possibly through a player's gate, sizes a Grid around both ends and runs
 * an A* search over it, yielding every few thousand expanded cells. The found cells are traced
 * into points, snapped to laid or remembered road, simplified against the grid and snapped again.
 * Finish records timings and diagnostics, frees the slot and hands the Survey to the caller's
 * callback on every verdict.
 */
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using UnityEngine;

namespace Innangard.Trade
{
    /// <summary>
    /// Finds the ground between two signs before any road is laid, on the world
    /// generator's terrain. The generator gives an answer for any pair of places
    /// regardless of what is loaded. The map is laid over the straight line
    /// between the two, with room either side, so the track can go round rather
    /// than through.
    /// </summary>
    internal static class RouteSurveyor
    {
        /// <summary>
        /// The outcome of a survey: NoStart and NoEnd when no walkable cell lies near an end,
        /// NoLink when the search runs out of cells, WalledIn when the built ground round the first
        /// sign offers no way out, and TooLarge when the grid would exceed the configured cell cap.
        /// </summary>
        internal enum Verdict { Ok, NoStart, NoEnd, NoLink, WalledIn, TooLarge }

        /// <summary>How far past the gap, as a share of it and a floor in metres, the map reaches.</summary>
        private const float MarginShare = 0.35f;
        /// <summary>
        /// Together these give margin = 0.35 × gap + 200; for two signs 1000 m apart the grid
        /// reaches 550 m beyond them on both axes.
        /// </summary>
        private const float MarginLeast = 200f;

        /// <summary>Searched cells a frame; small so the frame rate holds.</summary>
        private const int StepsPerFrame = 2000;
        /// <summary>
        /// Metres around each end searched for a walkable cell; with the default 8 m cells that is
        /// ceil(48 / 8) = 6 square rings.
        /// </summary>
        private const float StartSearch = 48f;

        /// <summary>How far above the sea's level (30) a cell's ground must stand to count as dry.</summary>
        private const float AboveWater = 0.5f;

        /// <summary>Only one survey at a time.</summary>
        private static bool _working;

        /// <summary>The behaviour running the current survey.</summary>
        private static MonoBehaviour _host;

        /// <summary>How far from the way out a gate may stand, and how much longer the plain way may be before a gate wins.</summary>
        private const float GateReach = 80f;
        /// <summary>
        /// A gate wins while its trip is shorter than the plain trip plus this allowance, so it may
        /// be chosen even when it is up to 40 m longer.
        /// </summary>
        private const float GateDetour = 40f;

        /// <summary>Spacing of the samples the line is snapped with.</summary>
        private const float SnapStep = 2f;

        /// <summary>How far either side a point is moved to centre it on laid ground.</summary>
        private const float BandHalf = 3f;

        /// <summary>A sample is dropped when it lies this close to the line between its neighbours, over no longer than the span below.</summary>
        private const float KeepWithin = 0.4f;
        /// <summary>
        /// On a straight run of 2 m samples a point is kept about every 12 m: from a kept point at
        /// 0 m, the sample at 12 m is the first whose next sample (14 m) lies more than 12 m away.
        /// </summary>
        private const float LongestKept = 12f;

        /// <summary>
        /// Configured grid cell edge in metres, 8 when the setting is absent; each user clamps it
        /// to at least 1.
        /// </summary>
        private static float CellSize => InnConfig.RouteCellSize?.Value ?? 8f;

        /// <summary>
        /// True only while a survey is claimed and its host still exists and is active; a host that
        /// is destroyed or disabled releases the claim here even if _working was never cleared, so
        /// Begin can start anew.
        /// </summary>
        internal static bool Working => _working && _host != null && _host.gameObject.activeInHierarchy;

        /// <summary>Surveys in the background, handing the answer back. Ignores a second request while one is out.</summary>
        internal static void Begin(MonoBehaviour host, Vector3 from, Vector3 to, string fromName, string toName, System.Action<Survey> done)
        {
            // A survey already out, or no host to run the coroutine, turns the request away
            // without calling done.
            if (Working || host == null) return;

            // Every cell is judged by the generator's height and biome, so nothing can be surveyed
            // without it.
            if (WorldGenerator.instance == null)
            {
                Diagnostics.Log("Innangard[route]: no world generator to ask; survey not started");

                return;
            }

            // Set before the coroutine starts and cleared in Finish, or when Run throws; a survey
            // whose host is gone or inactive no longer holds it.
            _working = true;
            // Recorded so Working can tell when the host goes away.
            _host = host;
            // Guarded wraps Run so that an exception thrown mid-search still clears _working.
            host.StartCoroutine(Guarded(Run(from, to, fromName, toName, done)));
        }

        /// <summary>
        /// Among the player-built gates near the way out, the one whose outside
        /// makes the shorter trip onward than the plain way out, and on which
        /// side of it the road starts.
        /// </summary>
        private static bool TryGateToward(Vector3 stone, Vector3 to, Vector3 plainWayOut, out Vector3 outside)
        {
            // What the plain way out costs, and the best a nearby gate can better it to.
            outside = plainWayOut;
            // Example: a plain way out 10 m from the sign and 500 m on to the target gives best =
            // 550, so a gate 30 m away whose outside is 480 m from the target (trip 510) is taken.
            float best = Utils.DistanceXZ(stone, plainWayOut) + Utils.DistanceXZ(plainWayOut, to) + GateDetour;
            bool found = false;

            // Each door must pass the name, reach and ownership tests below before its trip is
            // weighed; the cheapest passing trip wins.
            foreach (Door loaded in SceneObjectCache.Get<Door>(1f))
            {
                if (loaded == null) continue;
                // The object's name must contain "gate", in any letter case.
                if (
                    loaded.gameObject.name.IndexOf("gate", System.StringComparison.OrdinalIgnoreCase) < 0)
                    continue;

                Vector3 at = loaded.transform.position;
                if (Utils.DistanceXZ(stone, at) > GateReach) continue;

                Piece placed = loaded.GetComponentInParent<Piece>();
                // The door's piece may sit on a parent object; doors not placed by a player are
                // skipped.
                if (placed == null || !placed.IsPlacedByPlayer()) continue;

                // The door's forward, flattened; a door facing nearly straight up or down has no
                // usable horizontal direction and is skipped.
                Vector3 forward = loaded.transform.forward;
                forward.y = 0f;
                if (forward.sqrMagnitude < 0.01f) continue;
                forward.Normalize();

                // Points 2.5 m in front of and behind the gate; the one farther from the sign is
                // taken as its outer side, where the road starts.
                Vector3 outFront = loaded.transform.position + forward * 2.5f;
                Vector3 outBehind = loaded.transform.position - forward * 2.5f;
                Vector3 mine = Utils.DistanceXZ(outFront, stone) > Utils.DistanceXZ(outBehind, stone)
                    ? outFront
                    : outBehind;

                // The trip counts the walk from the sign to the gate itself plus the way from the
                // outer side on to the target.
                float trip = Utils.DistanceXZ(stone, loaded.transform.position) + Utils.DistanceXZ(mine, to);
                if (trip < best)
                {
                    best = trip;
                    outside = mine;
                    found = true;
                }
            }

            // When false, outside still holds plainWayOut.
            return found;
        }

        /// <summary>
        /// Steps the wrapped enumerator by hand because C# forbids yield return inside a try that
        /// has a catch; only MoveNext is wrapped, so a throw from Run frees the survey slot and
        /// then propagates to Unity's coroutine runner.
        /// </summary>
        private static IEnumerator Guarded(IEnumerator run)
        {
            while (true)
            {
                bool more;
                try
                {
                    more = run.MoveNext();
                }
                catch
                {
                    _working = false;
                    throw;
                }

                // A normal end yields nothing more; Run clears _working itself through Finish.
                if (!more) yield break;
                // Passes Run's yields (null, one frame each) through unchanged.
                yield return run.Current;
            }
        }

        /// <summary>
        /// Every path that ends without throwing sets a verdict and calls Finish, so the callback
        /// fires once per survey.
        /// </summary>
        private static IEnumerator Run(
            Vector3 from,
            Vector3 to,
            string fromName,
            string toName,
            System.Action<Survey> done
        )
        {
            Stopwatch clock = Stopwatch.StartNew();
            Survey survey = new();

            // Work out the way out of whatever is built around each sign.
            Vector3 sign = from;
            // BuiltGround is read once, around the first sign, and reused for the far end's way
            // out and for the grid's blocked cells and costs.
            BuiltGround built = BuiltGround.Read(Mathf.Max(1f, CellSize), sign);
            // Without a way out of the first sign's surroundings the survey stops at once as
            // WalledIn.
            if (!built.TryWayOut(sign, to, out Vector3 stone))
            {
                survey.Result = Verdict.WalledIn;
                Finish(survey, clock, fromName, toName, done);

                yield break;
            }

            // A gate nearby may make a better way out than the plain one.
            Vector3 gate = stone;
            if (TryGateToward(sign, to, stone, out Vector3 throughGate))
            {
                gate = throughGate;
            }

            // The search starts from the gate's outside when one won, otherwise from the plain way
            // out.
            from = gate;

            // A failed way out at the far end is not fatal; the search then aims at the sign
            // itself.
            if (built.TryWayOut(to, sign, out Vector3 stone2))
            {
                to = stone2;
            }

            Grid grid = new(from, to, survey, built);

            // Compared against the configured cap, 250,000 cells when the setting is absent.
            if (grid.Cells > (InnConfig.RouteMaxCells?.Value ?? 250_000))
            {
                survey.Result = Verdict.TooLarge;
                Finish(survey, clock, fromName, toName, done);

                yield break;
            }

            // NearestWalkable asks the generator about cells round each end, so these calls
            // already fill the grid's cache and refusal counters.
            int start = grid.NearestWalkable(from);
            if (start < 0)
            {
                survey.Result = Verdict.NoStart;
                Finish(survey, clock, fromName, toName, done);

                yield break;
            }

            int goal = grid.NearestWalkable(to);
            if (goal < 0)
            {
                survey.Result = Verdict.NoEnd;
                Finish(survey, clock, fromName, toName, done);

                yield break;
            }

            // A* state, one slot per cell: best known cost from the start, the predecessor for
            // tracing back (-1 for none), and whether the cell's cost is final.
            float[] cost = new float[grid.Cells];
            int[] cameFrom = new int[grid.Cells];
            bool[] settled = new bool[grid.Cells];
            for (int i = 0; i < cost.Length; i++)
            {
                cost[i] = float.MaxValue;
                cameFrom[i] = -1;
            }

            // Starts with room for up to 4096 entries and grows as needed; the start's score is
            // its straight distance to the goal.
            Heap open = new(Mathf.Min(grid.Cells, 4096));
            cost[start] = 0f;
            open.Push(start, grid.StraightTo(start, goal));

            int sinceBreath = 0;
            bool found = false;

            // A cell can sit in the heap several times with older, worse scores; the settled check
            // discards those stale copies when popped.
            while (open.Count > 0)
            {
                int from_ = open.Pop();
                if (settled[from_]) continue;

                settled[from_] = true;
                survey.Expanded++;

                // The goal is settled here before its neighbours are opened, so reaching it stops
                // the search.
                if (from_ == goal)
                {
                    found = true;
                    break;
                }

                // Tallies swamp and mist among expanded cells, not only those on the final path.
                grid.Note(from_, survey);

                // Neighbour returns -1 for cells off the grid, refused, or too steep to step to.
                for (int side = 0; side < 8; side++)
                {
                    int to_ = grid.Neighbour(from_, side, out float step);
                    if (to_ < 0 || settled[to_]) continue;

                    float through = cost[from_] + step;
                    // Only a strictly cheaper route replaces the recorded one and pushes the cell
                    // again.
                    if (through >= cost[to_]) continue;

                    cost[to_] = through;
                    cameFrom[to_] = from_;
                    open.Push(to_, through + grid.StraightTo(to_, goal));
                }

                // After 2000 expansions the coroutine yields one frame, so a large search spreads
                // over many frames.
                if (++sinceBreath >= StepsPerFrame)
                {
                    sinceBreath = 0;
                    yield return null;
                }
            }

            // The heap emptied without settling the goal: every reachable cell was expanded.
            if (!found)
            {
                survey.Result = Verdict.NoLink;
                Finish(survey, clock, fromName, toName, done);

                yield break;
            }

            // Trace writes the cell points, at generator heights, from start to goal.
            grid.Trace(cameFrom, start, goal, survey.Points);

            // The generator's ground is only a forecast: bring the line onto
            // the ground that has already been laid, before and after thinning it.
            SnapToRoad(survey.Points);
            // Simplify needs the grid, whose cache answers its straight-cut checks.
            Simplify(grid, survey.Points);
            SnapToRoad(survey.Points);
            // The gate's outside, or the plain way out, heads the line, ahead of the start cell
            // found near it.
            survey.Points.Insert(0, gate);

            // Length is measured on the ground plane only.
            survey.Length = Along(survey.Points);
            float part = InnConfig.RouteSegmentLength?.Value ?? 16f;
            // Example: a 100 m line with the default 16 m segment gives ceil(6.25) = 7 segments; a
            // zero-length line still gets one.
            survey.Segments = Mathf.Max(1, Mathf.CeilToInt(survey.Length / Mathf.Max(1f, part)));
            survey.Result = Verdict.Ok;

            Finish(survey, clock, fromName, toName, done);
        }

        /// <summary>
        /// Fills the elapsed time and frees the survey slot before logging, and invokes done last,
        /// so a callback may start another survey.
        /// </summary>
        private static void Finish(Survey survey, Stopwatch clock, string fromName, string toName, System.Action<Survey> done)
        {
            clock.Stop();
            survey.Milliseconds = clock.ElapsedMilliseconds;
            _working = false;

            Diagnostics.Log($"Innangard[route]: survey {fromName}->{toName} cells={survey.Cells} expanded={survey.Expanded} " +
                $"ms={survey.Milliseconds} result={Said(survey.Result)} length={survey.Length:0} points={survey.Points.Count} " +
                $"segments={survey.Segments}");

            Diagnostics.Log($"Innangard[route]: survey refused built={survey.RefusedBuilt} " +
                $"cells already laid={survey.OnLaidGround}");

            if (survey.Result == Verdict.Ok && survey.Points.Count > 0)
            {
                Vector3 first = survey.Points[0];
                Vector3 last = survey.Points[survey.Points.Count - 1];
                Diagnostics.Log($"Innangard[route]: line starts {first.x:0}, {first.z:0} and ends " +
                    $"{last.x:0}, {last.z:0}");

                // Walk along the line and count how much of it falls on ground
                // already laid, where the terrain is loaded to be asked.
                int on = 0;
                int sampled = 0;
                for (int i = 1; i < survey.Points.Count; i++)
                {
                    float steps = UnityEngine.Vector3.Distance(survey.Points[i - 1], survey.Points[i]);
                    // Samples every 4 m along each leg's 3D length; samples where no heightmap is
                    // loaded are left out of both counts.
                    for (float s = 0f; s < steps; s += 4f)
                    {
                        Vector3 at = UnityEngine.Vector3.Lerp(
                            survey.Points[i - 1], survey.Points[i], s / Mathf.Max(0.01f, steps)
                        );

                        if (Heightmap.FindHeightmap(at) == null) continue;

                        sampled++;
                        if (RoadProgress.Surface(at) != RoadProgress.Ground.None) on++;
                    }
                }
                Diagnostics.Log($"Innangard[route]: of the line drawn, {on} of {sampled} readable " +
                    $"samples stand on ground already laid ({survey.Points.Count} points, " +
                    $"the rest of the line was in ground nobody has loaded)");
            }

            // Why a walk resolved the way it did.
            if (survey.Result != Verdict.Ok)
            {
                Diagnostics.Log($"Innangard[route]: survey cost breakdown: water={survey.RefusedWater} " +
                    $"mountain={survey.RefusedMountain} waste={survey.RefusedWaste} slope={survey.RefusedSlope} " +
                    $"swamp={survey.CrossedSwamp} mist={survey.CrossedMist}");
            }

            done?.Invoke(survey);
        }

        /// <summary>
        /// Lowercase names for the logs; NoLink is the fallback arm.
        /// </summary>
        private static string Said(Verdict verdict) => verdict switch
        {
            Verdict.Ok => "ok",
            Verdict.NoStart => "nostart",
            Verdict.NoEnd => "noend",
            Verdict.TooLarge => "toolarge",
            Verdict.WalledIn => "walledin",
            _ => "nolink",
        };

        /// <summary>
        /// Sums the legs on the ground plane, ignoring height; 0 for fewer than two points.
        /// </summary>
        private static float Along(List<Vector3> points)
        {
            float sum = 0f;
            for (int i = 1; i < points.Count; i++)
            {
                sum += Utils.DistanceXZ(points[i - 1], points[i]);
            }

            return sum;
        }

        /// <summary>
        /// Samples the line finely, pulls each sample onto laid ground, centres
        /// it on the laid band and then drops samples that add nothing to the
        /// line's shape. The two ends stay where they were.
        /// </summary>
        private static void SnapToRoad(List<Vector3> points)
        {
            // A single point has nothing to resample and is snapped directly, so it may move,
            // unlike the ends of a longer line.
            if (points.Count < 2)
            {
                SnapPoints(points);
                return;
            }

            List<Vector3> samples = new() { points[0] };
            for (int i = 1; i < points.Count; i++)
            {
                Vector3 a = points[i - 1];
                Vector3 b = points[i];
                // Each leg is cut into equal pieces no longer than SnapStep; a 5 m leg gives
                // ceil(2.5) = 3 samples about 1.67 m apart. Each leg adds only its own far end, so
                // shared corners are not doubled.
                int span = Mathf.Max(1, Mathf.CeilToInt(Utils.DistanceXZ(a, b) / SnapStep));

                for (int s = 1; s <= span; s++)
                {
                    samples.Add(Vector3.Lerp(a, b, s / (float)span));
                }
            }

            Vector3 raw_from = samples[0];
            Vector3 raw_to = samples[samples.Count - 1];

            SnapPoints(samples);
            // Snapping may have moved the ends, so their raw positions are put back.
            samples[0] = raw_from;
            samples[samples.Count - 1] = raw_to;

            for (int i = 1; i < samples.Count - 1; i++)
            {
                // The heading runs from the previous sample, already centred in this pass, to the
                // next one, not yet centred.
                samples[i] = CentreOnBand(samples[i], samples[i + 1] - samples[i - 1]);
            }

            List<Vector3> kept = new() { samples[0] };
            for (int i = 1; i < samples.Count - 1; i++)
            {
                Vector3 previous = kept[kept.Count - 1];
                Vector3 next = samples[i + 1];

                // A sample is kept when skipping it would stretch the run from the last kept point
                // beyond LongestKept, or when it stands more than KeepWithin off that run.
                if (Utils.DistanceXZ(previous, next) > LongestKept || OffLine(samples[i], previous, next) > KeepWithin)
                {
                    kept.Add(samples[i]);
                }
            }

            kept.Add(samples[samples.Count - 1]);

            points.Clear();
            points.AddRange(kept);
        }

        /// <summary>Flat distance from a point to the segment between two others.</summary>
        private static float OffLine(Vector3 p, Vector3 a, Vector3 b)
        {
            // Clamping the share to 0..1 measures to the nearest point of the segment rather than
            // the endless line; a segment of no length measures to a.
            Vector2 along = new(b.x - a.x, b.z - a.z);
            Vector2 toPoint = new(p.x - a.x, p.z - a.z);
            float lengthSq = along.sqrMagnitude;
            if (lengthSq < 0.0001f)
            {
                return toPoint.magnitude;
            }

            float share = Mathf.Clamp01(Vector2.Dot(toPoint, along) / lengthSq);
            return (toPoint - along * share).magnitude;
        }

        /// <summary>
        /// Measures how far laid ground reaches either side of the point, across
        /// the way the line runs, and moves the point to the middle of that band.
        /// </summary>
        /// <param name="heading">Which way the line runs here, so the band is measured crosswise to it.</param>
        private static Vector3 CentreOnBand(Vector3 at, Vector3 heading)
        {
            heading.y = 0f;
            // Points with no heading, on unloaded terrain or off laid ground stay put.
            if (heading.sqrMagnitude < 0.0001f ||
                Heightmap.FindHeightmap(at) == null ||
                RoadProgress.Surface(at) == RoadProgress.Ground.None)
            {
                return at;
            }

            // A horizontal unit vector at right angles to the heading; lowside is measured along
            // its negative.
            Vector3 across = Vector3.Cross(Vector3.up, heading.normalized);

            // Measure each side on its own, rather than assuming the two match.
            float lowside = 0f;
            float highside = 0f;

            const float Step = 0.5f;

            // Walks outward in 0.5 m steps up to BandHalf, keeping the last step still on loaded
            // laid ground; the first gap ends that side.
            for (float n = Step; n <= BandHalf; n += Step)
            {
                Vector3 p = at - across * n;
                if (Heightmap.FindHeightmap(p) == null || RoadProgress.Surface(p) == RoadProgress.Ground.None)
                {
                    break;
                }

                lowside = n;
            }

            for (float n = Step; n <= BandHalf; n += Step)
            {
                Vector3 p = at + across * n;
                if (Heightmap.FindHeightmap(p) == null || RoadProgress.Surface(p) == RoadProgress.Ground.None)
                {
                    break;
                }

                highside = n;
            }

            // Example: laid ground reaching 1 m on the low side and 3 m on the high side gives
            // shift (3 - 1) / 2 = 1, so the point moves 1 m toward the high side and stands 2 m
            // from each measured edge; with each side capped at 3 m the shift stays within ±1.5 m.
            float shift = (highside - lowside) * 0.5f;
            return at + across * shift;
        }

        private static void SnapPoints(List<Vector3> points)
        {
            // The reach is one cell edge, at least 1 m.
            float snap_reach = Mathf.Max(1f, CellSize);

            // Everything anyone has laid, as remembered.
            List<KeyValuePair<Vector3, bool>> remembered = RoadMemory.ReadAll();

            // Every point that needs snapping is compared with every remembered entry, so the cost
            // grows with points times remembered entries.
            for (int i = 0; i < points.Count; i++)
            {
                Vector3 here = points[i];

                // Points already on loaded laid ground are left where they are.
                if (Heightmap.FindHeightmap(here) != null && RoadProgress.Surface(here) != RoadProgress.Ground.None)
                {
                    continue;
                }

                Vector3 snapped = here;

                // The nearest laid ground within reach, searched ring by ring
                // a metre apart.
                float nearest = snap_reach * snap_reach;
                bool found = false;

                // Rings of radius 1, 2 and so on up to the reach, each probed in 16 directions
                // 22.5° apart; candidates keep the point's height. Since nearest starts at reach²,
                // only candidates strictly nearer than the reach qualify.
                for (float reach = 1f; reach <= snap_reach; reach += 1f)
                {
                    for (int d = 0; d < 16; d++)
                    {
                        float ang = d * 22.5f;
                        Vector3 cand = here + Quaternion.Euler(0f, ang, 0f) * Vector3.forward * reach;

                        if (Heightmap.FindHeightmap(cand) == null ||
                            RoadProgress.Surface(cand) == RoadProgress.Ground.None)
                        {
                            continue;
                        }

                        float dx = cand.x - here.x;
                        float dz = cand.z - here.z;
                        float q = dx * dx + dz * dz;
                        if (q >= nearest) continue;

                        snapped = cand;
                        nearest = q;
                        found = true;
                    }
                }

                // Remembered road counts too, also where the terrain is not loaded.
                for (int r = 0; r < remembered.Count; r++)
                {
                    // Remembered road is compared by flat distance against the winner of the ring
                    // search, so the nearer of the two wins; the flag in each entry is not
                    // consulted.
                    Vector3 cand = remembered[r].Key;
                    float dx = cand.x - here.x;
                    float dz = cand.z - here.z;
                    float q = dx * dx + dz * dz;
                    if (q >= nearest) continue;

                    // Keeps the point's own height.
                    snapped = new Vector3(cand.x, here.y, cand.z);
                    nearest = q;
                    found = true;
                }

                // No laid ground within reach leaves the point unchanged.
                if (found)
                {
                    points[i] = snapped;
                }
            }
        }

        /// <summary>
        /// Thins the line, keeping the points a straight cut cannot do without:
        /// a shortcut that crosses ground the grid refuses, or leaves laid road
        /// the original stretch kept to, keeps the points it would have dropped.
        /// </summary>
        private static void Simplify(Grid grid, List<Vector3> points)
        {
            if (points.Count < 3)
            {
                return;
            }

            bool[] keep = new bool[points.Count];
            keep[0] = true;
            keep[points.Count - 1] = true;
            // Douglas–Peucker with a 2 m tolerance marks the points that hold the shape; both ends
            // are marked beforehand.
            Split(points, 0, points.Count - 1, 2f, keep);

            List<Vector3> kept = new();
            int last = 0;
            for (int i = 0; i < points.Count; i++)
            {
                if (!keep[i]) continue;

                // For each gap between consecutive marked points, a straight cut that crosses a
                // refused or off-grid cell, or leaves road the dropped points stayed on, brings
                // back every dropped point of that gap.
                if (i > last + 1 && (!grid.Clear(points[last], points[i]) || LeavesTheRoad(points, last, i)))
                {
                    for (int j = last + 1; j < i; j++)
                    {
                        kept.Add(points[j]);
                    }
                }

                kept.Add(points[i]);
                last = i;
            }

            points.Clear();
            points.AddRange(kept);
        }

        /// <summary>
        /// Whether cutting straight from one point to another leaves laid ground
        /// that every readable point in between stood on.
        /// </summary>
        private static bool LeavesTheRoad(List<Vector3> points, int from, int to)
        {
            bool read = false;
            // Checks each point from 'from' to 'to' inclusive; points on unloaded terrain are
            // skipped.
            for (int i = from; i <= to; i++)
            {
                if (Heightmap.FindHeightmap(points[i]) == null) continue;

                // Any loaded point off laid ground means the original stretch did not keep to the
                // road, so there is nothing to leave.
                if (RoadProgress.Surface(points[i]) == RoadProgress.Ground.None)
                {
                    return false;
                }

                read = true;
            }

            // With no loaded point at all nothing can be judged, and the cut is allowed.
            if (!read)
            {
                return false;
            }

            float length = Vector3.Distance(points[from], points[to]);
            // Samples the chord every 2 m of its 3D length; the first loaded sample off laid
            // ground condemns the cut.
            for (float along = 0f; along <= length; along += 2f)
            {
                Vector3 at = Vector3.Lerp(points[from], points[to], along / Mathf.Max(0.01f, length));
                if (Heightmap.FindHeightmap(at) != null && RoadProgress.Surface(at) == RoadProgress.Ground.None)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>Marks the points that stand further than the tolerance off the line between the ends, recursively.</summary>
        private static void Split(List<Vector3> points, int first, int last, float tolerance, bool[] keep)
        {
            // A span with no point between its ends needs no test.
            if (last <= first + 1)
            {
                return;
            }

            float widest = 0f;
            int at = -1;
            for (int i = first + 1; i < last; i++)
            {
                float off = FromLine(points[i], points[first], points[last]);
                if (off > widest)
                {
                    widest = off;
                    at = i;
                }
            }

            // at stays -1 when every point between lies exactly on the line.
            if (at < 0 || widest <= tolerance)
            {
                return;
            }

            // The widest point is kept, and each half is split again with it as a shared end.
            keep[at] = true;
            Split(points, first, at, tolerance, keep);
            Split(points, at, last, tolerance, keep);
        }

        /// <summary>
        /// The same measure as OffLine: flat distance to the nearest point of the segment.
        /// </summary>
        private static float FromLine(Vector3 point, Vector3 first, Vector3 last)
        {
            Vector2 p = new(point.x, point.z);
            Vector2 a = new(first.x, first.z);
            Vector2 along = new Vector2(last.x, last.z) - a;
            float lengthSq = along.sqrMagnitude;
            if (lengthSq < 0.0001f)
            {
                return Vector2.Distance(p, a);
            }

            float share = Mathf.Clamp01(Vector2.Dot(p - a, along) / lengthSq);
            return Vector2.Distance(p, a + along * share);
        }

        /// <summary>
        /// Result of one survey, filled by Run, the grid and Finish. Cells is the full grid size
        /// and Expanded the cells settled; the Refused counters count cells turned away, except
        /// RefusedSlope, which counts refused steps; CrossedSwamp and CrossedMist count expanded
        /// cells of those biomes; Points stays empty unless the result is Ok.
        /// </summary>
        internal sealed class Survey
        {
            internal Verdict Result;
            internal float Length;
            internal int Segments;
            internal int Cells;
            internal int Expanded;
            internal long Milliseconds;
            internal int RefusedWater;
            internal int RefusedMountain;
            internal int RefusedWaste;
            internal int RefusedSlope;
            internal int RefusedBuilt;
            internal int OnLaidGround;
            internal int CrossedSwamp;
            internal int CrossedMist;
            internal readonly List<Vector3> Points = new();
        }

        /// <summary>The generator's ground over the survey's area, asked cell by cell as the search reaches it.</summary>
        private sealed class Grid
        {
            /// <summary>
            /// Per-cell state in _known: Unasked until Walkable first queries the generator, then
            /// Open or Refused for the rest of the survey.
            /// </summary>
            private const byte Unasked = 0;
            private const byte Open = 1;
            private const byte Refused = 2;

            /// <summary>The eight neighbours, as pairs of x and z offsets; straight ones first.</summary>
            private static readonly int[] Sides = { 1, 0, -1, 0, 0, 1, 0, -1, 1, 1, 1, -1, -1, 1, -1, -1 };

            private readonly float _cell;
            private readonly float _originX;
            private readonly float _originZ;
            private readonly int _wide;
            private readonly int _high;
            private readonly byte[] _known;
            /// <summary>
            /// _height and _biome are filled for every asked cell, refused or not; _multiplier only
            /// for open ones.
            /// </summary>
            private readonly float[] _height;
            private readonly float[] _multiplier;
            private readonly Heightmap.Biome[] _biome;
            private readonly Survey _survey;
            private readonly BuiltGround _built;
            private readonly RememberedRoads _remembered;

            /// <summary>
            /// The full cell count, columns times rows.
            /// </summary>
            internal readonly int Cells;

            internal Grid(Vector3 from, Vector3 to, Survey survey, BuiltGround built)
            {
                _survey = survey;
                _built = built;
                _remembered = RememberedRoads.Read(Mathf.Max(1f, CellSize));
                _cell = Mathf.Max(1f, CellSize);

                float margin = MarginShare * Utils.DistanceXZ(from, to) + MarginLeast;
                float minX = Mathf.Min(from.x, to.x) - margin;
                float minZ = Mathf.Min(from.z, to.z) - margin;
                float maxX = Mathf.Max(from.x, to.x) + margin;
                float maxZ = Mathf.Max(from.z, to.z) + margin;

                _originX = minX;
                _originZ = minZ;
                // Example: ends 1000 m apart along x give a 2100 m by 1100 m box; with 8 m cells
                // that is ceil(262.5) + 1 = 264 columns by ceil(137.5) + 1 = 139 rows, 36,696
                // cells. The +1 adds the node on the far edge.
                _wide = Mathf.Max(1, Mathf.CeilToInt((maxX - minX) / _cell) + 1);
                _high = Mathf.Max(1, Mathf.CeilToInt((maxZ - minZ) / _cell) + 1);
                Cells = _wide * _high;
                survey.Cells = Cells;

                // The per-cell arrays are allocated at once, up to 4,000,000 entries each.
                int room = Mathf.Min(Cells, 4_000_000);
                _known = new byte[room];
                _height = new float[room];
                _multiplier = new float[room];
                _biome = new Heightmap.Biome[room];
            }

            /// <summary>
            /// Row-major: index = z × _wide + x; the point lies on the node itself, a whole number
            /// of cell edges from the origin, with height left 0.
            /// </summary>
            internal Vector3 Middle(int index)
            {
                int x = index % _wide;
                int z = index / _wide;
                return new Vector3(_originX + x * _cell, 0f, _originZ + z * _cell);
            }

            private int IndexOf(Vector3 world)
            {
                // Rounds to the nearest node, so each cell covers half a cell edge either side of
                // its point; anything outside the grid gives -1.
                int x = Mathf.RoundToInt((world.x - _originX) / _cell);
                int z = Mathf.RoundToInt((world.z - _originZ) / _cell);
                if (x < 0 || z < 0 || x >= _wide || z >= _high)
                {
                    return -1;
                }

                return z * _wide + x;
            }

            /// <summary>The nearest walkable cell, searched in square rings out to the start search distance.</summary>
            internal int NearestWalkable(Vector3 world)
            {
                int rings = Mathf.CeilToInt(StartSearch / _cell);
                for (int ring = 0; ring <= rings; ring++)
                {
                    for (int dz = -ring; dz <= ring; dz++)
                    {
                        for (int dx = -ring; dx <= ring; dx++)
                        {
                            // Ring 0 is the cell under the point; later rings visit only their
                            // perimeter. Cells in a ring are tried row by row, so the first
                            // walkable one is returned even if another in the same ring lies
                            // closer.
                            if (ring > 0 && Mathf.Abs(dx) != ring && Mathf.Abs(dz) != ring) continue;

                            // Offsets that fall off the grid are skipped.
                            int index = IndexOf(world + new Vector3(dx * _cell, 0f, dz * _cell));
                            if (index >= 0 && Walkable(index))
                            {
                                return index;
                            }
                        }
                    }
                }

                return -1;
            }

            internal bool Walkable(int index)
            {
                // Answers from the cache after the first query, so each cell's refusal is counted
                // once.
                if (_known[index] != Unasked)
                {
                    return _known[index] == Open;
                }

                Vector3 middle = Middle(index);
                WorldGenerator generator = WorldGenerator.instance;
                float height = generator.GetHeight(middle.x, middle.z);
                Heightmap.Biome biome = generator.GetBiome(new Vector3(middle.x, 0f, middle.z));
                _height[index] = height;
                _biome[index] = biome;

                // Water: ground below 30 + 0.5 m, or an ocean biome.
                if (height < 30f + AboveWater || biome == Heightmap.Biome.Ocean)
                {
                    _known[index] = Refused;
                    _survey.RefusedWater++;
                    return false;
                }

                if (biome == Heightmap.Biome.Mountain)
                {
                    _known[index] = Refused;
                    _survey.RefusedMountain++;
                    return false;
                }

                if (biome == Heightmap.Biome.AshLands || biome == Heightmap.Biome.DeepNorth)
                {
                    _known[index] = Refused;
                    _survey.RefusedWaste++;
                    return false;
                }

                // Built ground is tested last, after the biome checks.
                if (_built != null && _built.Blocked(middle))
                {
                    _known[index] = Refused;
                    _survey.RefusedBuilt++;
                    return false;
                }

                // Example: a plains cell (1.1) with built cost 1 and road nearby gives 1.1 × 1 ×
                // 0.3 = 0.33.
                _multiplier[index] = Cost(biome) * (_built != null ? _built.CostAt(middle) : 1f) * AlreadyRoad(middle);
                _known[index] = Open;
                return true;
            }

            /// <summary>Cheaper where road is remembered or laid around the cell.</summary>
            private float AlreadyRoad(Vector3 at)
            {
                // Remembered stone decides at once, without probing the loaded ground.
                RoadProgress.Ground remembered = _remembered.At(at);
                if (remembered == RoadProgress.Ground.Stone)
                {
                    _survey.OnLaidGround++;
                    return 0.3f;
                }

                // Probes a 5 × 5 pattern a fifth of a cell apart, spanning ±0.4 of a cell around
                // the point; the loops end early once stone is seen.
                float pitch = _cell / 5f;
                RoadProgress.Ground seen = RoadProgress.Ground.None;
                for (int dx = -2; dx <= 2 && seen != RoadProgress.Ground.Stone; dx++)
                {
                    for (int dz = -2; dz <= 2 && seen != RoadProgress.Ground.Stone; dz++)
                    {
                        seen = Better(seen, RoadProgress.Surface(at + new Vector3(dx * pitch, 0f, dz * pitch)));
                    }
                }

                seen = Better(seen, remembered);
                // Dirt and stone earn the same discount.
                if (seen == RoadProgress.Ground.Dirt || seen == RoadProgress.Ground.Stone)
                {
                    _survey.OnLaidGround++;
                    return 0.3f;
                }

                return 1f;
            }

            /// <summary>
            /// Ranks stone over dirt over none and returns the better of the two.
            /// </summary>
            private static RoadProgress.Ground Better(RoadProgress.Ground one, RoadProgress.Ground other)
            {
                if (one == RoadProgress.Ground.Stone || other == RoadProgress.Ground.Stone)
                {
                    return RoadProgress.Ground.Stone;
                }

                if (one == RoadProgress.Ground.Dirt || other == RoadProgress.Ground.Dirt)
                {
                    return RoadProgress.Ground.Dirt;
                }

                return RoadProgress.Ground.None;
            }

            /// <summary>
            /// Biome weights from config, with the defaults shown; biomes not listed cost 1.
            /// </summary>
            private static float Cost(Heightmap.Biome biome) => biome switch
            {
                Heightmap.Biome.Swamp => InnConfig.RouteCostSwamp?.Value ?? 4f,
                Heightmap.Biome.Mistlands => InnConfig.RouteCostMistlands?.Value ?? 3.5f,
                Heightmap.Biome.BlackForest => InnConfig.RouteCostBlackForest?.Value ?? 1.4f,
                Heightmap.Biome.Plains => InnConfig.RouteCostPlains?.Value ?? 1.1f,
                _ => 1f,
            };

            /// <summary>
            /// Called once for each expanded cell.
            /// </summary>
            internal void Note(int index, Survey survey)
            {
                if (_biome[index] == Heightmap.Biome.Swamp)
                {
                    survey.CrossedSwamp++;
                    return;
                }

                if (_biome[index] == Heightmap.Biome.Mistlands)
                {
                    survey.CrossedMist++;
                }
            }

            /// <summary>The neighbour on one of eight sides and the cost of stepping to it, or -1 where it cannot be walked to.</summary>
            internal int Neighbour(int at, int side, out float step)
            {
                step = 0f;
                // Splits the index into column and row and adds this side's offsets.
                int x = at % _wide + Sides[side * 2];
                int z = at / _wide + Sides[side * 2 + 1];
                if (x < 0 || z < 0 || x >= _wide || z >= _high)
                {
                    return -1;
                }

                int next = z * _wide + x;
                // Walkability is checked before the slope, so both cells' heights and the
                // neighbour's multiplier are already cached.
                if (!Walkable(next))
                {
                    return -1;
                }

                // A diagonal step runs √2 cell edges.
                float run = Sides[side * 2] != 0 && Sides[side * 2 + 1] != 0 ? _cell * 1.4142135f : _cell;
                float slope = Mathf.Abs(_height[next] - _height[at]) / run;
                float maxSlope = InnConfig.RouteMaxSlope?.Value ?? 0.7f;
                if (slope > maxSlope)
                {
                    _survey.RefusedSlope++;
                    return -1;
                }

                float slopeFactor = InnConfig.RouteSlopeFactor?.Value ?? 6f;
                // Example: a straight step across an 8 m cell with multiplier 1 and a 2 m climb
                // has slope 0.25 and costs 8 × 1 × (1 + 6 × 0.0625) = 11; slopes above 0.7 by
                // default are refused outright.
                step = run * _multiplier[next] * (1f + slopeFactor * slope * slope);
                return next;
            }

            /// <summary>
            /// The A* estimate: flat distance between the two cell points.
            /// </summary>
            internal float StraightTo(int at, int goal)
            {
                return Utils.DistanceXZ(Middle(at), Middle(goal));
            }

            internal void Trace(int[] cameFrom, int start, int goal, List<Vector3> into)
            {
                List<int> path = new();
                // Follows predecessors from the goal until the start or a -1, then reverses to run
                // start to goal.
                for (int at = goal; at >= 0; at = cameFrom[at])
                {
                    path.Add(at);
                    if (at == start)
                    {
                        break;
                    }
                }

                path.Reverse();
                foreach (int index in path)
                {
                    Vector3 point = Middle(index);
                    // Height comes from the generator value cached when the cell was asked.
                    point.y = _height[index];
                    into.Add(point);
                }
            }

            /// <summary>Whether every cell on the straight line between two points can be walked.</summary>
            internal bool Clear(Vector3 from, Vector3 to)
            {
                // Samples about every metre (the ceiling of the flat distance), both ends
                // included, each mapped to its nearest cell; only grid bounds and walkability are
                // tested, not slope.
                float distance = Utils.DistanceXZ(from, to);
                int steps = Mathf.Max(1, Mathf.CeilToInt(distance));
                for (int i = 0; i <= steps; i++)
                {
                    Vector3 at = Vector3.Lerp(from, to, i / (float)steps);
                    int index = IndexOf(at);
                    if (index < 0 || !Walkable(index))
                    {
                        return false;
                    }
                }

                return true;
            }
        }

        /// <summary>A binary min-heap of cells by score.</summary>
        private sealed class Heap
        {
            private int[] _cell;
            private float[] _score;

            /// <summary>
            /// The number of live entries; callers check it before Pop.
            /// </summary>
            internal int Count;

            internal Heap(int room)
            {
                _cell = new int[Mathf.Max(16, room)];
                _score = new float[_cell.Length];
            }

            internal void Push(int cell, float score)
            {
                // Doubles both arrays when full.
                if (Count == _cell.Length)
                {
                    System.Array.Resize(ref _cell, Count * 2);
                    System.Array.Resize(ref _score, Count * 2);
                }

                int at = Count++;
                _cell[at] = cell;
                _score[at] = score;

                // Sifts up while the parent scores higher; an equal score stops the climb.
                while (at > 0)
                {
                    int parent = (at - 1) / 2;
                    if (_score[parent] <= _score[at])
                    {
                        break;
                    }

                    Swap(parent, at);
                    at = parent;
                }
            }

            internal int Pop()
            {
                // Moves the last entry to the root and sifts it down toward the smaller child.
                int top = _cell[0];
                Count--;
                _cell[0] = _cell[Count];
                _score[0] = _score[Count];

                int at = 0;
                while (true)
                {
                    int left = at * 2 + 1;
                    int right = left + 1;
                    int least = at;

                    if (left < Count && _score[left] < _score[least])
                    {
                        least = left;
                    }

                    if (right < Count && _score[right] < _score[least])
                    {
                        least = right;
                    }

                    if (least == at)
                    {
                        break;
                    }

                    Swap(least, at);
                    at = least;
                }

                return top;
            }

            private void Swap(int one, int other)
            {
                int cell = _cell[one];
                _cell[one] = _cell[other];
                _cell[other] = cell;

                float score = _score[one];
                _score[one] = _score[other];
                _score[other] = score;
            }
        }
    }
}
