/*
 * Runs a resumable A* search over a layered grid of probed floor cells, and supplies the ground,
 * body-room, fire, roof, stair and step-ladder probes that the search judges cells with. RunTurn
 * drives Expand, which either finishes and straightens a route, fails, or reports that its time
 * slice is used. PutDown then parks the search with its buffers and a snapshot of the shared lists
 * and counters, and TakeUp restores them before the search runs again. Tick resumes the
 * longest-parked search when its mover wins the frame's turn and leaves the result in Finished for
 * Collect. Remember keeps recent answers per mover so TryRecall can repeat them, and the static
 * buffers and counters belong to whichever search holds them at the moment.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using UnityEngine;

namespace Innangard
{
    internal static partial class CivilPathPlanner
    {
        // Puts the search down to be resumed on a later turn once this turn has used its slice.
        private static bool OverTheSlice(Search search, Transform mover, float slice, out bool pending)
        {
            // pending is cleared first, so every early return reports a search that was not
            // parked.
            pending = false;
            // A slice of float.MaxValue marks a search that is not run in turns; such a search is
            // never put down, however long it takes.
            if (slice >= float.MaxValue) return false;
            // SearchClock was restarted when this turn began, so this is the time the turn has
            // used so far.
            float spent = (float)SearchClock.Elapsed.TotalMilliseconds;
            if (spent <= slice) return false;
            // PutDown adds the time to the search's SpentBefore, so the overall ceiling keeps
            // counting across turns.
            PutDown(mover, search, spent);
            pending = true;
            return true;
        }
        /// <summary>
        /// Runs the search until it finds a route, fails for good, or has to be parked, and returns
        /// true only for a found route. A failure is retried at most twice. The first retry uses a
        /// box widened by WidestMarginScale, when the search emptied its heap after touching the
        /// edge of the box. The second runs as if standing residents were not there, when one of
        /// them refused a cell. Example: a first search with MarginScale 1 retries at 2.5, and
        /// since 2.5 is not below 2.5 it never widens again.
        /// </summary>
        private static bool RunTurn(Search search, Transform mover, float maxMilliseconds, float slice, out List<Vector3> waypoints, out bool pending)
        {
            pending = false;
            while (true)
            {
                // Expand picks up where the search left off, including a half-expanded node, and
                // may straighten a route found on an earlier turn.
                SearchOutcome outcome = Expand(search, mover, maxMilliseconds, slice, out waypoints);
                TraceSearch(search, mover, outcome, maxMilliseconds, slice, waypoints);
                if (outcome == SearchOutcome.Found) return true;
                if (outcome == SearchOutcome.PutDown)
                {
                    // The elapsed time covers the whole turn, including any BeginSearch retries,
                    // and all of it is charged to the parked search.
                    PutDown(mover, search, (float)SearchClock.Elapsed.TotalMilliseconds);
                    pending = true;
                    return false;
                }
                // A search that ran out at its edge is asked again over a wider area, once.
                if (search.Exhausted && search.HitEdge && search.MarginScale < WidestMarginScale)
                {
                    Diagnostics.Navigation($"Innangard[planner]: {search.Actor} ran out of room at the edge of its search; asking again over a wider area");
                    // The clock is not restarted and SpentBefore is carried over, so the widened
                    // search spends from the same ceiling as the one it replaces.
                    search = BeginSearch(search.Start, search.Goal, search.Actor, search.DirectDistance, search.AllowPartial,
                        search.IgnoringBodies, search.SpentBefore, search.MarginScale * WidestMarginScale);
                    // BeginSearch probes hazards and doorways and clears the buffers, which can
                    // use up the slice by itself; in that case the new search is parked before it
                    // expands a single node.
                    if (OverTheSlice(search, mover, slice, out pending)) { waypoints = null; return false; }
                    continue;
                }
                // Only when standing residents closed the way is it asked again as if they were not there.
                if (search.IgnoringBodies || !_standingBodyMattered)
                {
                    // Unreachable is only claimed when the heap ran dry; a search cut short by
                    // time or by the node cap proves nothing.
                    LastSearchProvedUnreachable = search.Exhausted;
                    return false;
                }
                Diagnostics.Navigation($"Innangard[planner]: {search.Actor} found no way round " +
                    $"{StandingBodies.Count} resident(s) standing in it; asking again as if " +
                    "they were not there");
                // Clearing the list makes StandingBodyAt find nobody. The retry keeps the current
                // margin scale, so a widened search is not narrowed again.
                StandingBodies.Clear();
                search = BeginSearch(search.Start, search.Goal, search.Actor, search.DirectDistance,
                    search.AllowPartial, true, search.SpentBefore, search.MarginScale);
                // Breaking out with pending set still returns false with no waypoints; the caller
                // learns the result on a later turn.
                if (OverTheSlice(search, mover, slice, out pending)) break;
            }
            waypoints = null;
            return false;
        }
        /// <summary>
        /// Hands over a result that Tick finished for this mover while it was parked. The entry is
        /// removed whether or not it is used, so a result is read at most once. A result older than
        /// FinishedKeptFor, or one for other ends, is thrown away.
        /// </summary>
        private static bool Collect(Transform mover, Vector3 start, Vector3 goal, bool allowPartial, out List<Vector3> waypoints, out bool found)
        {
            waypoints = null; found = false;
            if (mover == null || !Finished.TryGetValue(mover, out var held)) return false;
            Finished.Remove(mover);
            // SameSearch allows 1.5 m of drift at the start and 0.5 m at the goal, so a mover that
            // has shuffled a little still gets its answer.
            if (Time.time - held.Time > FinishedKeptFor || !SameSearch(held.Search, start, goal, allowPartial)) return false;
            waypoints = held.Waypoints; found = held.Found;
            // As in RunTurn, unreachable is reported only for a failure whose heap ran dry.
            LastSearchProvedUnreachable = !found && held.Search.Exhausted;
            return true;
        }
        /// <summary>
        /// On each call, housekeeping runs first. Then the parked search put down earliest gets one
        /// turn, if its mover wins the frame's turn. That turn uses the smaller
        /// TickSliceMilliseconds slice of 2 ms. A finished result goes into Finished for Collect
        /// and into the recent routes for TryRecall.
        /// </summary>
        internal static void Tick()
        {
            PurgeColliderFacts();
            ForgetStaleSearches();
            if (Finished.Count > 0)
            {
                GoneWaiters.Clear();
                foreach (var held in Finished)
                    if (held.Key == null || Time.time - held.Value.Time > FinishedKeptFor) GoneWaiters.Add(held.Key);
                // Removal waits until the loop ends, because a Dictionary cannot be changed while
                // it is being enumerated.
                foreach (var gone in GoneWaiters) Finished.Remove(gone);
                GoneWaiters.Clear();
            }
            if (PutDownSearches.Count == 0) return;

            // The search with the smallest PutDownAt is chosen, so parked searches are served in
            // the order they were parked.
            Transform oldest = null;
            float oldestAt = float.MaxValue;
            foreach (var held in PutDownSearches)
                if (held.Key != null && held.Value.PutDownAt < oldestAt) { oldestAt = held.Value.PutDownAt; oldest = held.Key; }
            // When the mover wins, HasFrameBudget makes it the frame's turn holder and no other
            // search runs this frame; otherwise the search stays parked.
            if (oldest == null || !HasFrameBudget(oldest)) return;

            var search = PutDownSearches[oldest];
            SearchClock.Restart();
            // Passing the search's own ends makes the sameness test in TakeUp hold, and TakeUp
            // swaps in the parked buffers and state. On the early return the clock is stopped and
            // nothing is charged.
            if (!TakeUp(oldest, search.Start, search.Goal, search.AllowPartial, out search)) { SearchClock.Stop(); return; }
            bool pending = false;
            try
            {
                // The ceiling is the in-turns one for the search's direct distance. RunTurn may
                // park the search again, and in that case nothing is recorded.
                bool found = RunTurn(search, oldest, CeilingFor(search.DirectDistance, true), TickSliceMilliseconds, out var waypoints, out pending);
                if (!pending)
                {
                    // The search object is kept with the result so Collect can check its ends and
                    // whether it was exhausted.
                    Finished[oldest] = (search, waypoints, found, Time.time);
                    Remember(oldest, search, waypoints, found);
                }
            }
            finally
            {
                // Standing residents belong to one search, and PutDown has already saved them if
                // the search was parked again, so the shared list is emptied for the next caller.
                StandingBodies.Clear();
                SearchClock.Stop();
                float spent = (float)SearchClock.Elapsed.TotalMilliseconds;
                _searchMilliseconds += spent;
                if (spent > _summaryWorstSearchMilliseconds) _summaryWorstSearchMilliseconds = spent;
                // Charging the frame budget lets HasFrameBudget refuse the holder if it asks again
                // after using HolderCeilingMilliseconds.
                ChargeFrameBudget(spent);
            }
        }
        /// <summary>
        /// True for a stone surface under the point, but only when the point lies within
        /// SameSurface of the terrain height, so a floor raised over paving is not counted as road.
        /// Road cells get the RoadCost discount in ExpandCore.
        /// </summary>
        private static bool OnPavedGround(Vector3 ground)
        {
            if (ZoneSystem.instance == null || !ZoneSystem.instance.GetGroundHeight(ground, out var floor) ||
                Mathf.Abs(floor - ground.y) > SameSurface) return false;
            return Trade.RoadProgress.Surface(ground) == Trade.RoadProgress.Ground.Stone;
        }
        /// <summary>
        /// Used by the shortcut checks: a side probe with no ground, or with ground more than
        /// DropBelow (1 m) lower, counts as a drop.
        /// </summary>
        private static bool IsDropBeside(Vector3 point, float here)
            => !TryGround(point, here, out float beside) || beside < here - DropBelow;
        /// <summary>
        /// The cost multiplier for climbing is 1 up to GentleGrade, then grows by SteepGradeCost
        /// for each unit of grade above it. Example: a rise of 0.5 over a run of 0.5 is grade 1,
        /// which gives 1 + 0.53 × 12 = 7.36; grade 0.4 gives 1. A run of almost nothing returns 1
        /// instead of dividing by it.
        /// </summary>
        internal static float SteepnessFactor(float rise, float run)
        {
            if (run <= 0.001f) return 1f;
            float grade = rise / run;
            return grade <= GentleGrade ? 1f : 1f + (grade - GentleGrade) * SteepGradeCost;
        }
        // The search clock does not run while a diagnostic line is written.
        private static void DiagnosticLog(string kind, Func<string> data)
        {
            // The data comes as a delegate, so the log text is only built when diagnostics are on.
            if (!NavigationDiagnostics.Enabled) return;
            // The clock is restarted only if it was running, so logging outside a timed search
            // does not start it.
            bool running = SearchClock.IsRunning;
            SearchClock.Stop();
            try { NavigationDiagnostics.Event(kind, data()); }
            finally { if (running) SearchClock.Start(); }
        }
        /// <summary>
        /// While diagnostics are on, every turn of a search is counted. A put-down turn is logged
        /// only when Permit allows it for the search's key, while found and failed turns are always
        /// logged. The refusal counters printed are the shared ones, which belong to this search
        /// because BeginSearch reset them or TakeUp restored them.
        /// </summary>
        private static void TraceSearch(Search s, Transform mover, SearchOutcome outcome, float budget, float slice, List<Vector3> points)
        {
            if (!NavigationDiagnostics.Enabled) return;
            s.DiagnosticTurns++;
            if (outcome == SearchOutcome.PutDown && !NavigationDiagnostics.Permit("search:" + s.DiagnosticId, 0.5f)) return;
            DiagnosticLog("search-turn", () =>
                $"search={s.DiagnosticId} actor={NavigationDiagnostics.Q(s.Actor)} moverId={NavigationDiagnostics.Id(mover)} outcome={outcome} turns={s.DiagnosticTurns} age={NavigationDiagnostics.F(Time.realtimeSinceStartup - s.DiagnosticBegan)} turnMs={NavigationDiagnostics.F((float)SearchClock.Elapsed.TotalMilliseconds)} previousMs={NavigationDiagnostics.F(s.SpentBefore)} budget={NavigationDiagnostics.F(budget)} slice={NavigationDiagnostics.F(slice)} expanded={s.Expanded} partial={s.Partial} edge={s.HitEdge} exhausted={s.Exhausted} nearest={NavigationDiagnostics.F(s.NearestDistance)} ignoredBodies={s.IgnoringBodies} refusedGround={_refusedNoGround} refusedBody={_refusedBody} refusedStep={_refusedStep} refusedFire={_refusedFire} refusedWater={_refusedWater} refusedRoof={_refusedRoof} blocker={NavigationDiagnostics.Q(_refusedBodyBy)} doorways={Doorways.Count} doorwayNoGround={_doorwayNoGround} doorwayBlocked={_doorwayBlocked} points={NavigationDiagnostics.Route(points)}");
        }
        /// <summary>
        /// Wraps BeginSearchCore in an AiPhases.Measure scope.
        /// </summary>
        private static Search BeginSearch(Vector3 start, Vector3 goal, string actor, float directDistance, bool allowPartial, bool ignoringBodies, float spentBefore, float marginScale = 1f)
        {
            using (AiPhases.Measure("planner.begin"))
                return BeginSearchCore(start, goal, actor, directDistance, allowPartial, ignoringBodies, spentBefore, marginScale);
        }
        /// <summary>
        /// Lays out the grid for a new search and seeds its heap. The box covers start and goal
        /// plus a margin of 0.58 of their distance, clamped to 8–24 m and scaled by marginScale.
        /// Example: ends 20 m apart give an 11.6 m margin and, at 0.5 m cells, an 88 × 48 grid
        /// before alignment. When the grid would exceed MostCells, cells grow by the square root of
        /// the overshoot: ends 60 m apart give about 21,000 cells at 0.5 m, so the cells grow to
        /// about 0.69 m.
        /// </summary>
        private static Search BeginSearchCore(Vector3 start, Vector3 goal, string actor, float directDistance, bool allowPartial, bool ignoringBodies, float spentBefore, float marginScale = 1f)
        {
            // BlockedOnlyByDoor records the shut door once per search, so a retry starts without
            // the previous search's door.
            _shutDoorInTheWay = null;
            var s = new Search { DiagnosticId = ++_diagnosticSearchId, DiagnosticBegan = Time.realtimeSinceStartup, Start = start, Goal = goal, Actor = actor, DirectDistance = directDistance, AllowPartial = allowPartial, IgnoringBodies = ignoringBodies, SpentBefore = spentBefore, MarginScale = marginScale };

            float margin = Mathf.Clamp(directDistance * MarginOfDistance, LeastMargin, MostMargin) * marginScale;
            float minX = Mathf.Min(start.x, goal.x) - margin;
            float maxX = Mathf.Max(start.x, goal.x) + margin;
            float minZ = Mathf.Min(start.z, goal.z) - margin;
            float maxZ = Mathf.Max(start.z, goal.z) + margin;
            // A widened search uses cells of 0.38 m instead of 0.5 m, so the retry can find gaps
            // the first grid stepped over.
            float cellSize = RefineCellSizeForExpandedSearch(BaseCellSize, marginScale);
            // The +1 keeps a cell on both edges of the box.
            int w = Mathf.CeilToInt((maxX - minX) / cellSize) + 1, h = Mathf.CeilToInt((maxZ - minZ) / cellSize) + 1;
            int total = w * h;
            if (total > MostCells)
            {
                cellSize *= Mathf.Sqrt(total / (float)MostCells);
                w = Mathf.CeilToInt((maxX - minX) / cellSize) + 1;
                h = Mathf.CeilToInt((maxZ - minZ) / cellSize) + 1;
                total = w * h;
            }

            // The box is aligned to the start so that the start lands exactly on a cell.
            minX = start.x - Mathf.Ceil((start.x - minX) / cellSize) * cellSize;
            minZ = start.z - Mathf.Ceil((start.z - minZ) / cellSize) * cellSize;
            // The minimum has moved outward by a whole number of cells so that the start sits on a
            // grid point. The box grows by up to one cell, so width and height are counted again.
            w = Mathf.CeilToInt((maxX - minX) / cellSize) + 1;
            h = Mathf.CeilToInt((maxZ - minZ) / cellSize) + 1;
            total = w * h;

            // Hazards, doorways and the start's surface must be read before the first Reach, since
            // EvaluateNode judges every cell against them.
            CollectHazards(minX, maxX, minZ, maxZ, start, goal);
            CollectDoorways(minX, maxX, minZ, maxZ, start.y);
            NoteStandingOn(start, null);
            // All refusal counters start at zero for a new search; a resumed search gets its own
            // values back from TakeUp instead.
            _cellsAtDoorways = 0; _doorwayNoGround = 0; _doorwayBlocked = 0; _doorwayBlockedAt = null;
            _refusedNoGround = 0; _refusedStep = 0; _refusedFire = 0; _refusedBody = 0; _refusedWater = 0; _refusedRoof = 0; _refusedBodyBy = null;
            _hazardsInBox = Hazards.Count;
            // A node index is layer × cells + cell, so the buffers hold total × Layers entries.
            EnsureBuffers(total * Layers);
            var costs = _costs; var parents = _parents;
            // EnsureBuffers leaves costs and parents uncleared, so they are reset here. A cost of
            // MaxValue means not yet reached, and a parent of −1 ends the walk back along a route.
            for (int i = 0; i < total * Layers; i++) { costs[i] = float.MaxValue; parents[i] = -1; }

            // The start index is on layer 0; clamping keeps it inside the grid even when rounding
            // lands on the edge.
            int sx = Mathf.Clamp(Mathf.RoundToInt((start.x - minX) / cellSize), 0, w - 1);
            int sz = Mathf.Clamp(Mathf.RoundToInt((start.z - minZ) / cellSize), 0, h - 1);
            int startNode = sz * w + sx;
            // The start node is taken as walkable at the start's own height without probing, so a
            // search can begin even where the start cell itself would be refused.
            _evaluated[startNode] = true; _walkable[startNode] = true; _heights[startNode] = start.y; costs[startNode] = 0f;
            _heap.Clear();
            // The heap is ordered by cost so far plus XZ distance to the goal, so the start's
            // score is just the direct distance.
            _heap.Push(new HeapEntry(startNode, directDistance));

            s.MinX = minX; s.MinZ = minZ; s.CellSize = cellSize; s.Width = w; s.Height = h; s.StartNode = startNode;
            if (NavigationDiagnostics.Enabled)
                DiagnosticLog("search-begin", () => $"search={s.DiagnosticId} actor={NavigationDiagnostics.Q(actor)} start={NavigationDiagnostics.V(start)} goal={NavigationDiagnostics.V(goal)} cell={NavigationDiagnostics.F(s.CellSize)} width={s.Width} height={s.Height} layers={Layers} margin={NavigationDiagnostics.F(marginScale)} partialAllowed={allowPartial} ignoredBodies={ignoringBodies} bodies={StandingBodies.Count} hazards={Hazards.Count} doors={Doorways.Count}");
            return s;
        }
        /// <summary>
        /// Wraps ExpandCore in an AiPhases.Measure scope.
        /// </summary>
        private static SearchOutcome Expand(Search s, Transform mover, float maxMilliseconds, float sliceMilliseconds, out List<Vector3> waypoints)
        {
            using (AiPhases.Measure("planner.expand"))
                return ExpandCore(s, mover, maxMilliseconds, sliceMilliseconds, out waypoints);
        }
        /// <summary>
        /// Runs one turn of A*: it pops nodes, resolves and prices their eight neighbours, and
        /// stops on reaching the goal, on running out of time, nodes or heap, or when the slice is
        /// used. Wherever it can stop mid-work it stores its place in PendingNode, NextNeighbor,
        /// PendingReachStage and PendingReachNode, so the next turn resumes at the same neighbour
        /// of the same node. It returns PutDown, Failed, or the outcome of straightening the route
        /// it built.
        /// </summary>
        private static SearchOutcome ExpandCore(Search s, Transform mover, float maxMilliseconds, float sliceMilliseconds, out List<Vector3> waypoints)
        {
            waypoints = null;
            // A route found on an earlier turn but left unstraightened goes straight to
            // straightening.
            if (s.Raw != null) return Straighten(s, mover, out waypoints);

            var start = s.Start; var goal = s.Goal; string actor = s.Actor; float directDistance = s.DirectDistance;
            float minX = s.MinX; float minZ = s.MinZ; float cellSize = s.CellSize;
            int width = s.Width, height = s.Height, startNode = s.StartNode;
            int cells = width * height;
            // Local copies of the shared buffers; they are this search's own, because BeginSearch
            // or TakeUp installed them.
            var evaluated = _evaluated; var walkable = _walkable; var closed = _closed;
            var heights = _heights; var costs = _costs; var parents = _parents;
            var heap = _heap;
            int end = -1;
            bool truncated = false;
            // A pending node is finished before another is popped, and MaxExpandedNodes (12000)
            // caps the whole search across all its turns.
            while ((s.PendingNode >= 0 || heap.Count > 0) && s.Expanded < MaxExpandedNodes)
            {
                int node = s.PendingNode;
                int x = 0, z = 0;
                if (node < 0)
                {
                    // With BudgetCheckInterval at 1, the clock is read once for each newly
                    // expanded node. CheckedAt stops a second read when stale heap entries leave
                    // Expanded unchanged.
                    if (s.Expanded > 0 && s.Expanded % BudgetCheckInterval == 0 && s.CheckedAt != s.Expanded)
                    {
                        s.CheckedAt = s.Expanded;
                        double elapsed = SearchClock.Elapsed.TotalMilliseconds;
                        // SpentBefore holds the time of earlier turns, so the ceiling applies to
                        // the search as a whole; going over it ends the search as truncated.
                        if (s.SpentBefore + elapsed > maxMilliseconds) { truncated = true; break; }
                        // Returning here leaves PendingNode at −1, so the next turn pops a fresh
                        // node.
                        if (elapsed > sliceMilliseconds) return SearchOutcome.PutDown;
                    }
                    node = heap.Pop().Node;
                    // A node is pushed again each time its cost improves. Only its first, cheapest
                    // pop is expanded, and later copies are skipped.
                    if (closed[node]) continue;
                    closed[node] = true; s.Expanded++;
                    // Recording the node before the neighbour loop lets a slice that ends partway
                    // through resume on it.
                    s.PendingNode = node; s.NextNeighbor = 0;
                    // node % cells strips the layer; the column of the remainder is x and its row
                    // is z.
                    x = node % cells % width; z = node % cells / width;
                    var nodePosition = NodePoint(node, x, z, minX, minZ, cellSize, heights[node]);
                    float heuristic = Utils.DistanceXZ(nodePosition, goal);
                    // The node nearest the goal is kept as the fallback end for a partial route.
                    if (heuristic < s.NearestDistance) { s.NearestDistance = heuristic; s.NearestNode = node; }
                    // Level with the goal as well as within reach of it, so an opening one storey
                    // down is not taken for the goal.
                    if (heuristic <= cellSize * 1.5f && Mathf.Abs(heights[node] - goal.y) <= ArrivalHeightTolerance &&
                        SegmentClear(nodePosition, goal, mover, cellSize)) { end = node; s.PendingNode = -1; break; }
                }
                // Recomputed because on a resumed turn the node came from PendingNode, and x and z
                // were not set above.
                x = node % cells % width; z = node % cells / width;
                for (int direction = s.NextNeighbor; direction < EightWays.Length; direction++)
                {
                    // The clock is read before each neighbour, because Reach can make several
                    // physics queries.
                    double elapsed = SearchClock.Elapsed.TotalMilliseconds;
                    if (s.SpentBefore + elapsed > maxMilliseconds) { truncated = true; s.PendingNode = -1; break; }
                    if (elapsed > sliceMilliseconds) { s.NextNeighbor = direction; return SearchOutcome.PutDown; }
                    var step = EightWays[direction];
                    int nx = x + step.x, nz = z + step.y;
                    // Stepping off the box sets HitEdge, which lets RunTurn widen the search once
                    // it is exhausted.
                    if (nx < 0 || nx >= width || nz < 0 || nz >= height) { s.HitEdge = true; s.NextNeighbor = direction + 1; continue; }
                    float fromHeight = heights[node];
                    bool diagonal = step.x != 0 && step.y != 0;
                    int neighbor;
                    // Stage 0 means this neighbour has not been resolved yet; later stages reuse
                    // the node found for it.
                    if (s.PendingReachStage == 0)
                    {
                        // Reach returns the neighbour node on the layer within a step of this
                        // node's height, evaluating it on first touch, or −1 when the cell is
                        // refused.
                        neighbor = Reach(nz * width + nx, cells, nx, nz, minX, minZ, cellSize, fromHeight, mover);
                        if (neighbor < 0 || closed[neighbor]) { s.NextNeighbor = direction + 1; continue; }
                        // A diagonal is refused when either cardinal beside it is unreachable; the
                        // two side probes are staged so a slice can end between them.
                        if (diagonal) { s.PendingReachNode = neighbor; s.PendingReachStage = 1; }
                    }
                    else neighbor = s.PendingReachNode;
                    if (diagonal)
                    {
                        if (s.PendingReachStage == 1)
                        {
                            double probeElapsed = SearchClock.Elapsed.TotalMilliseconds;
                            // Each side probe is preceded by the same ceiling and slice checks,
                            // because each can cost a physics probe.
                            if (s.SpentBefore + probeElapsed > maxMilliseconds)
                            {
                                truncated = true; s.PendingNode = -1; s.PendingReachStage = 0;
                                break;
                            }
                            if (probeElapsed > sliceMilliseconds) { s.NextNeighbor = direction; return SearchOutcome.PutDown; }
                            // The first side is the cell in the neighbour's column on this node's
                            // row. A refusal ends this direction and resets the stages.
                            if (Reach(z * width + nx, cells, nx, z, minX, minZ, cellSize, fromHeight, mover) < 0) { s.NextNeighbor = direction + 1; s.PendingReachStage = 0; s.PendingReachNode = -1; continue; }
                            s.PendingReachStage = 2;
                        }
                        if (s.PendingReachStage == 2)
                        {
                            double probeElapsed = SearchClock.Elapsed.TotalMilliseconds;
                            if (s.SpentBefore + probeElapsed > maxMilliseconds)
                            {
                                truncated = true; s.PendingNode = -1; s.PendingReachStage = 0;
                                break;
                            }
                            if (probeElapsed > sliceMilliseconds) { s.NextNeighbor = direction; return SearchOutcome.PutDown; }
                            // The second side is the cell in this node's column on the neighbour's
                            // row.
                            if (Reach(nz * width + x, cells, x, nz, minX, minZ, cellSize, fromHeight, mover) < 0) { s.NextNeighbor = direction + 1; s.PendingReachStage = 0; s.PendingReachNode = -1; continue; }
                            s.PendingReachStage = 3;
                        }
                    }
                    // A diagonal step costs √2 cells, a straight one a single cell.
                    float unit = diagonal ? cellSize * DiagonalCost : cellSize;
                    float rise = Mathf.Abs(heights[neighbor] - heights[node]);
                    float steepness = SteepnessFactor(rise, unit);
                    // A stair is there to be climbed, so its treads are not priced as steep ground.
                    if (steepness > 1f && OnStair(NodePoint(neighbor, nx, nz, minX, minZ, cellSize, heights[neighbor])))
                    {
                        steepness = 1f;
                    }
                    // Example: a straight 0.5 m step rising 0.2 m has grade 0.4, so steepness is 1
                    // and the slope costs 0.2 × 1.5 = 0.3, for a step of 0.8 on top of the node's
                    // cost.
                    float slope = rise * ClimbCost * steepness;
                    // Paving makes only the distance part cheaper, turning 0.5 m into 0.325; the
                    // climb cost is unchanged.
                    if (_roadCell[neighbor]) unit *= RoadCost;
                    // Ground below the water level costs more to cross.
                    float water = (ZoneSystem.instance != null && heights[neighbor] < ZoneSystem.instance.m_waterLevel) ? unit * WadeCost : 0f;
                    // Wading adds WadeCost times the distance part, after any road discount.
                    // Entering a door cell adds a flat DoorCrossingCost of 4.
                    float stepCost = costs[node] + unit + slope + water + (_doorCell[neighbor] ? DoorCrossingCost : 0f);
                    // A neighbour already reached at least as cheaply is skipped, and the stage
                    // fields are reset so the next direction starts clean.
                    if (stepCost >= costs[neighbor]) { s.NextNeighbor = direction + 1; s.PendingReachStage = 0; s.PendingReachNode = -1; continue; }
                    costs[neighbor] = stepCost; parents[neighbor] = node;
                    float heuristic = Utils.DistanceXZ(NodePoint(neighbor, nx, nz, minX, minZ, cellSize, heights[neighbor]), goal);
                    // The heuristic is the XZ distance to the goal and ignores height.
                    heap.Push(new HeapEntry(neighbor, stepCost + heuristic));
                    s.NextNeighbor = direction + 1; s.PendingReachStage = 0; s.PendingReachNode = -1;
                }
                // The ceiling was hit inside the neighbour loop, so the outer loop ends too.
                if (truncated) break;
                // Every neighbour is done, so the next iteration pops a new node.
                s.PendingNode = -1; s.NextNeighbor = 0;
            }
            int expanded = s.Expanded;
            int nearestNode = s.NearestNode;
            float nearestDistance = s.NearestDistance;

            bool outsideDwelling = false;
            if (end < 0)
            {
                // Cut short means the time ceiling or the node cap stopped the search; otherwise
                // the heap ran dry and the search is exhausted.
                bool cutShort = truncated || expanded >= MaxExpandedNodes;
                s.Exhausted = !cutShort;
                // A partial route is taken only when partial routes are allowed, the search was
                // cut short, and the nearest node gained at least max(3 m, a quarter of the direct
                // distance). Example: ends 20 m apart need the nearest node within 15 m of the
                // goal, and ends 8 m apart need it within 5 m. Such a route is marked partial and
                // leaves the goal off its end.
                if (s.AllowPartial && cutShort && nearestNode >= 0 && nearestNode != startNode &&
                    directDistance - nearestDistance >= Mathf.Max(3f, directDistance * 0.25f))
                { end = nearestNode; outsideDwelling = true; }
                else
                {
                    _summaryFailures++;
                    // An exhausted search that expanded no more than EnclosedNodes (60) nodes
                    // means the mover is boxed in, and NoteEnclosed remembers where and since
                    // when.
                    if (!cutShort && expanded <= EnclosedNodes) NoteEnclosed(mover, start);
                    Diagnostics.Navigation($"Innangard[planner]: {actor} no physical route " +
                        $"({directDistance:0.0}m, expanded={expanded}" + (truncated ? ", budget exhausted" :
                        (cutShort ? ", node cap" : ", unreachable")) +
                        $", refused ground={_refusedNoGround} body={_refusedBody} step={_refusedStep} fire={_refusedFire} water={_refusedWater} roof={_refusedRoof}, doorways={Doorways.Count} judged at one={_cellsAtDoorways} no ground in one={_doorwayNoGround} body would not fit one={_doorwayBlocked}{(_doorwayBlockedAt != null ? " at " + _doorwayBlockedAt : String.Empty)}" +
                        $", fires={_hazardsInBox} [{_hazardNames}], startedInFire={_startedInHazard}, first blocker={_refusedBodyBy ?? "none"}" +
                        (expanded <= 4 ? $", widest body at its feet={WidestBodyAt(start, mover):0.00}m, ways out {DescribeWaysOut(start, mover)}" : string.Empty) +
                        (expanded <= 40 ? ", doorway: " + DescribeNearestDoorway(start, mover, minX, minZ, cellSize, width, height, evaluated, walkable) : String.Empty) + ")");
                    // A failure leaves Raw null, with Exhausted set only when the heap ran dry;
                    // RunTurn uses both to choose a retry.
                    return SearchOutcome.Failed;
                }
            }

            // The route is read back from its end through the parents and then reversed. The start
            // is added by hand, because the walk stops on reaching the start node.
            var route = new List<Vector3>();
            if (!outsideDwelling) route.Add(goal);
            for (int node = end; node >= 0 && node != startNode;)
            {
                int x = node % cells % width, z = node % cells / width;
                route.Add(NodePoint(node, x, z, minX, minZ, cellSize, heights[node]));
                node = parents[node];
            }
            route.Add(start); route.Reverse();
            // Raw holds the unstraightened route, so a turn that must stop now can straighten it
            // on the next turn.
            s.Raw = route; s.Partial = outsideDwelling; s.Truncated = truncated;

            // Straightening is paid for out of the same slice; if too little is left it waits for the next turn.
            if (SearchClock.Elapsed.TotalMilliseconds > sliceMilliseconds * EdgeProbe) return SearchOutcome.PutDown;
            return Straighten(s, mover, out waypoints);
        }
        /// <summary>
        /// Wraps StraightenCore in an AiPhases.Measure scope.
        /// </summary>
        private static SearchOutcome Straighten(Search s, Transform mover, out List<Vector3> waypoints)
        {
            using (AiPhases.Measure("planner.straighten"))
                return StraightenCore(s, mover, out waypoints);
        }
        /// <summary>
        /// Turns the raw cell route into waypoints with Smooth, drops a first point the mover
        /// already stands on, and logs the result. Only a full route clears the enclosure note for
        /// the start, so a partial route leaves a boxed-in mover still marked.
        /// </summary>
        private static SearchOutcome StraightenCore(Search s, Transform mover, out List<Vector3> waypoints)
        {
            if (NavigationDiagnostics.Enabled)
                DiagnosticLog("search-raw", () => $"search={s.DiagnosticId} count={s.Raw.Count} points={NavigationDiagnostics.Route(s.Raw)} end={NavigationDiagnostics.V(s.Raw[s.Raw.Count - 1])}");
            waypoints = Smooth(s.Raw, mover, s.CellSize);
            // Raw is cleared so the route is not straightened a second time.
            s.Raw = null;
            // The first point is dropped when it is where the mover already stands.
            if (waypoints.Count > 0 && Utils.DistanceXZ(waypoints[0], s.Start) < 0.65f && Mathf.Abs(waypoints[0].y - s.Start.y) <= ArrivalHeightTolerance) waypoints.RemoveAt(0);

            Diagnostics.Navigation($"Innangard[planner]: {s.Actor}" + (s.Partial ? " partial route " : " physical route ") +
                $"{s.DirectDistance:0.0}m " + (s.Partial ? $"closing to {s.NearestDistance:0.0}m " : String.Empty) +
                $"with {waypoints.Count} waypoint(s), expanded={s.Expanded}" + (s.Partial && s.Truncated ? ", budget exhausted" : String.Empty));
            if (waypoints.Count > 0 && !s.Partial) ClearEnclosed(mover, s.Start);
            // Found needs at least one waypoint left after the first point is dropped.
            return waypoints.Count > 0 ? SearchOutcome.Found : SearchOutcome.Failed;
        }
        /// <summary>
        /// Parks a search. It saves the shared per-search lists and counters into the search, hands
        /// it the buffers in use, and gives the field a spare set or empty arrays. The mover's
        /// earlier parked search is replaced, and once MostPutDown (4) are parked the earliest one
        /// is evicted to make room. TakeUp is the inverse and must restore exactly what is saved
        /// here.
        /// </summary>
        private static void PutDown(Transform mover, Search s, float spentThisTurn)
        {
            // The search keeps its own buffers and everything read at its start, and the planner
            // takes a spare set for whoever searches next.
            s.SpentBefore += spentThisTurn;
            // PutDownAt decides which search Tick resumes and lets ForgetStaleSearches expire the
            // search after PutDownLifetime.
            s.PutDownAt = Time.time;
            s.Hazards.Clear(); s.Hazards.AddRange(Hazards);
            s.Doorways.Clear(); s.Doorways.AddRange(Doorways);
            s.StandingBodies.Clear(); s.StandingBodies.AddRange(StandingBodies);
            s.HazardGoal = _hazardGoal; s.HazardStart = _hazardStart; s.StartedInHazard = _startedInHazard; s.HazardNames = _hazardNames; s.HazardsInBox = _hazardsInBox;
            s.StandingBodyMattered = _standingBodyMattered;
            s.RefusedNoGround = _refusedNoGround; s.RefusedStep = _refusedStep; s.RefusedFire = _refusedFire; s.RefusedBody = _refusedBody; s.RefusedWater = _refusedWater; s.RefusedRoof = _refusedRoof; s.RefusedBodyBy = _refusedBodyBy;
            s.CellsAtDoorways = _cellsAtDoorways; s.DoorwayNoGround = _doorwayNoGround; s.DoorwayBlocked = _doorwayBlocked; s.DoorwayBlockedAt = _doorwayBlockedAt;
            s.StandingOn = _standingOn; s.StandingOnTop = _standingOnTop;
            s.ShutDoorInTheWay = _shutDoorInTheWay;
            // The arrays move with the search and are not copied, so the field must get different
            // arrays before anything else searches.
            s.Buffers = new Buffers { Evaluated = _evaluated, Walkable = _walkable, DoorCell = _doorCell, RoadCell = _roadCell, Nudge = _nudge, Closed = _closed, Heights = _heights, Costs = _costs, Parents = _parents, Heap = _heap };
            if (SpareBuffers.Count > 0) { Install(SpareBuffers[SpareBuffers.Count - 1]); SpareBuffers.RemoveAt(SpareBuffers.Count - 1); }
            else
            {
                // Empty arrays make the next EnsureBuffers allocate fresh ones, since their length
                // is below that of any grid.
                _evaluated = Array.Empty<bool>(); _walkable = Array.Empty<bool>(); _doorCell = Array.Empty<bool>(); _roadCell = Array.Empty<bool>();
                _nudge = Array.Empty<Vector3>(); _closed = Array.Empty<bool>(); _heights = Array.Empty<float>(); _costs = Array.Empty<float>(); _parents = Array.Empty<int>();
                // EnsureBuffers does not handle the heap, so a new heap is made here.
                _heap = new MinHeap();
            }
            // Only one search is parked per mover, and the older search's buffers go back to the
            // spares.
            if (PutDownSearches.TryGetValue(mover, out var superseded))
            { Release(superseded); PutDownSearches.Remove(mover); }
            // The search put down earliest is evicted, and its buffers are offered to the spares.
            if (PutDownSearches.Count >= MostPutDown)
            {
                Transform oldest = null; float oldestAt = float.MaxValue;
                foreach (var held in PutDownSearches) if (held.Value.PutDownAt < oldestAt) { oldestAt = held.Value.PutDownAt; oldest = held.Key; }
                Release(PutDownSearches[oldest]); PutDownSearches.Remove(oldest);
            }
            // Indexing adds the entry or replaces an existing one.
            PutDownSearches[mover] = s;
        }
        /// <summary>
        /// Takes back a mover's parked search if it is for the same ends. On a mismatch the parked
        /// search is discarded and false is returned, so the caller begins afresh. On a match the
        /// buffers now in the field are kept as a spare, up to MostSpareBuffers. Then the search's
        /// own buffers are installed, and every per-search list and counter that PutDown saved is
        /// restored.
        /// </summary>
        private static bool TakeUp(Transform mover, Vector3 start, Vector3 goal, bool allowPartial, out Search s)
        {
            if (!PutDownSearches.TryGetValue(mover, out s)) return false;
            // The entry is removed either way; a resumed search is parked again only by another
            // PutDown.
            PutDownSearches.Remove(mover);
            if (!SameSearch(s, start, goal, allowPartial))
            {
                var discarded = s;
                if (NavigationDiagnostics.Enabled)
                    DiagnosticLog("search-discard", () => $"search={discarded.DiagnosticId} reason=changed-target oldStart={NavigationDiagnostics.V(discarded.Start)} newStart={NavigationDiagnostics.V(start)} oldGoal={NavigationDiagnostics.V(discarded.Goal)} newGoal={NavigationDiagnostics.V(goal)}");
                Release(s); s = null; return false;
            }
            // When two spares are already kept, the field's current arrays are dropped once
            // Install replaces them.
            if (SpareBuffers.Count < MostSpareBuffers)
                SpareBuffers.Add(new Buffers { Evaluated = _evaluated, Walkable = _walkable, DoorCell = _doorCell, RoadCell = _roadCell, Nudge = _nudge, Closed = _closed, Heights = _heights, Costs = _costs, Parents = _parents, Heap = _heap });
            Install(s.Buffers);
            if (NavigationDiagnostics.Permit("resume:" + s.DiagnosticId, 1f))
            {
                var resumed = s;
                DiagnosticLog("search-resume", () => $"search={resumed.DiagnosticId} waitSeconds={NavigationDiagnostics.F(Time.time - resumed.PutDownAt)}");
            }
            // Clearing Buffers keeps a later Release from adding the arrays now in use to the
            // spares.
            s.Buffers = null;
            Hazards.Clear(); Hazards.AddRange(s.Hazards);
            Doorways.Clear(); Doorways.AddRange(s.Doorways);
            StandingBodies.Clear(); StandingBodies.AddRange(s.StandingBodies);
            _hazardGoal = s.HazardGoal; _hazardStart = s.HazardStart; _startedInHazard = s.StartedInHazard; _hazardNames = s.HazardNames; _hazardsInBox = s.HazardsInBox;
            _standingBodyMattered = s.StandingBodyMattered;
            _refusedNoGround = s.RefusedNoGround; _refusedStep = s.RefusedStep; _refusedFire = s.RefusedFire; _refusedBody = s.RefusedBody; _refusedWater = s.RefusedWater; _refusedRoof = s.RefusedRoof; _refusedBodyBy = s.RefusedBodyBy;
            _cellsAtDoorways = s.CellsAtDoorways; _doorwayNoGround = s.DoorwayNoGround; _doorwayBlocked = s.DoorwayBlocked; _doorwayBlockedAt = s.DoorwayBlockedAt;
            _standingOn = s.StandingOn; _standingOnTop = s.StandingOnTop;
            _shutDoorInTheWay = s.ShutDoorInTheWay;
            return true;
        }

        // A mover whose search is put down is still waiting, and must not open a second one.
        private static bool IsPutDownFor(Transform mover, Vector3 start, Vector3 goal, bool allowPartial)
            => mover != null && PutDownSearches.TryGetValue(mover, out var held) && SameSearch(held, start, goal, allowPartial);
        /// <summary>
        /// Keeps the last few answers for each mover: at most MostRecentRoutesPerMover (6), each
        /// for RecentRouteKeptFor (5 s). It reads LastSearchProvedUnreachable, so it must run after
        /// the search has set it. Found routes are copied, so later changes by the caller do not
        /// reach the memory.
        /// </summary>
        private static void Remember(Transform mover, Search s, List<Vector3> waypoints, bool found)
        {
            if (mover == null || s == null) return;
            if (!RecentRoutes.TryGetValue(mover, out var movedRoutes))
            {
                // The table is pruned only when a new mover is added with 64 already present.
                // Entries with no live mover, no routes, or only expired routes are removed.
                if (RecentRoutes.Count >= 64)
                {
                    GoneMovers.Clear();
                    foreach (var away in RecentRoutes)
                        if (away.Key == null || away.Value.Count == 0 || Time.time - away.Value[away.Value.Count - 1].At > RecentRouteKeptFor) GoneMovers.Add(away.Key);
                    foreach (var gone in GoneMovers) RecentRoutes.Remove(gone);
                    GoneMovers.Clear();
                }
                // The list is created with room for the per-mover limit.
                movedRoutes = new List<RecentRoute>(MostRecentRoutesPerMover); RecentRoutes[mover] = movedRoutes;
            }
            // Expired answers are removed first. Then the oldest answers, at index 0, are removed
            // until there is room for one more.
            for (int age = movedRoutes.Count - 1; age >= 0; age--)
                if (Time.time - movedRoutes[age].At > RecentRouteKeptFor) movedRoutes.RemoveAt(age);
            while (movedRoutes.Count >= MostRecentRoutesPerMover) movedRoutes.RemoveAt(0);
            movedRoutes.Add(new RecentRoute { Start = s.Start, Goal = s.Goal, AllowPartial = s.AllowPartial, Found = found,
                Exhausted = !found && LastSearchProvedUnreachable,
                Waypoints = found && waypoints != null ? new List<Vector3>(waypoints) : null, At = Time.time });
        }
        /// <summary>
        /// Answers from recent memory, newest first, when the ends match within tolerance: the goal
        /// within 0.5 m, and the start within RecentStartTolerance in XZ and ArrivalHeightTolerance
        /// in height. A found route is handed out once and removed, so the caller does not share
        /// the list with the memory. A failure stays and keeps answering until it expires.
        /// </summary>
        private static bool TryRecall(Transform mover, Vector3 start, Vector3 goal, bool allowPartial, out List<Vector3> waypoints, out bool found)
        {
            waypoints = null; found = false;
            if (mover == null || !RecentRoutes.TryGetValue(mover, out var movedRoutes)) return false;
            for (int age = movedRoutes.Count - 1; age >= 0; age--)
            {
                var prior = movedRoutes[age];
                // Expired entries are removed during the scan; walking backwards keeps the indices
                // valid.
                if (Time.time - prior.At > RecentRouteKeptFor) { movedRoutes.RemoveAt(age); continue; }
                if (prior.AllowPartial != allowPartial || Vector3.Distance(prior.Goal, goal) > 0.5f ||
                    Utils.DistanceXZ(prior.Start, start) > RecentStartTolerance || Mathf.Abs(prior.Start.y - start.y) > ArrivalHeightTolerance) continue;
                found = prior.Found;
                if (found) { waypoints = prior.Waypoints; movedRoutes.RemoveAt(age); }
                // A remembered failure repeats whether or not it had proved the goal unreachable.
                LastSearchProvedUnreachable = !found && prior.Exhausted;
                _summaryRecalled++;
                return true;
            }
            return false;
        }
        /// <summary>
        /// Requires the same partial setting, a start within SameStartTolerance (1.5 m) in XZ, and
        /// a goal within SameGoalTolerance (0.5 m) in all three axes.
        /// </summary>
        private static bool SameSearch(Search s, Vector3 start, Vector3 goal, bool allowPartial)
            => s.AllowPartial == allowPartial && Utils.DistanceXZ(s.Start, start) <= SameStartTolerance && Vector3.Distance(s.Goal, goal) <= SameGoalTolerance;
        /// <summary>
        /// Drops parked searches whose mover is gone or that have waited longer than
        /// PutDownLifetime (3 s), returning their buffers to the spares where there is room.
        /// </summary>
        private static void ForgetStaleSearches()
        {
            if (PutDownSearches.Count == 0) return;
            Forgotten.Clear();
            foreach (var held in PutDownSearches)
                if (held.Key == null || Time.time - held.Value.PutDownAt > PutDownLifetime) Forgotten.Add(held.Key);
            foreach (var transform in Forgotten) { Release(PutDownSearches[transform]); PutDownSearches.Remove(transform); }
            Forgotten.Clear();
        }
        /// <summary>
        /// Gives a dropped search's buffers back to the spares while fewer than MostSpareBuffers
        /// are kept; either way, the search no longer owns them.
        /// </summary>
        private static void Release(Search s)
        {
            if (s.Buffers != null && SpareBuffers.Count < MostSpareBuffers) SpareBuffers.Add(s.Buffers);
            s.Buffers = null;
        }
        /// <summary>
        /// Points every shared buffer field at one set; nothing is copied.
        /// </summary>
        private static void Install(Buffers b)
        {
            _evaluated = b.Evaluated; _walkable = b.Walkable; _doorCell = b.DoorCell; _roadCell = b.RoadCell;
            _nudge = b.Nudge; _closed = b.Closed; _heights = b.Heights; _costs = b.Costs; _parents = b.Parents; _heap = b.Heap;
        }
        /// <summary>
        /// Wraps TryProjectWalkPointCore in an AiPhases.Measure scope.
        /// </summary>
        internal static bool TryProjectWalkPoint(Vector3 desired, Transform mover, out Vector3 point, bool avoidFire = false)
        {
            using (AiPhases.Measure("planner.project"))
                return TryProjectWalkPointCore(desired, mover, out point, avoidFire);
        }
        /// <summary>
        /// Finds the nearest standable spot around a wanted point: the point itself first, then
        /// eight directions at 0.45, 0.85 and 1.25 m. A spot needs ground within 2.5 m of the
        /// wanted height, room for the body, and, when asked, no fire. On failure the wanted point
        /// is returned unchanged with false.
        /// </summary>
        internal static bool TryProjectWalkPointCore(Vector3 desired, Transform mover, out Vector3 point, bool avoidFire = false)
        {
            foreach (float radius in ProjectionRadii)
                foreach (var direction in ProjectionDirections)
                {
                    // At radius 0 every direction lands on the same spot, so only the zero
                    // direction is tried.
                    if (radius == 0f && direction != Vector3.zero) continue;
                    var candidate = desired + direction * radius;
                    if (!TryGround(candidate, desired.y, out float candidateHeight) || Mathf.Abs(candidateHeight - desired.y) > 2.5f) continue;
                    point = new Vector3(candidate.x, candidateHeight, candidate.z);
                    if (!HasBodyClearance(point, mover)) continue;
                    if (avoidFire && IsBurning(point)) continue;
                    return true;
                }
            point = desired;
            return false;
        }

        /// <summary>Whether a point on the map is inside a burning effect area.</summary>
        internal static bool IsBurning(Vector3 ground)
            => EffectArea.IsPointInsideArea(ground + Vector3.up * StepOntoHeight, EffectArea.Type.Burning, 0f) != null;

        // Lit fireplaces in or near the search box, recorded as centres with reach.
        private static void CollectHazards(float minX, float maxX, float minZ, float maxZ, Vector3 start, Vector3 goal)
        {
            // Wraps CollectHazardsCore in an AiPhases.Measure scope.
            using (AiPhases.Measure("planner.hazards"))
                CollectHazardsCore(minX, maxX, minZ, maxZ, start, goal);
        }
        /// <summary>
        /// Fills Hazards for the new search and sets the start and goal that the fire exemptions
        /// are measured from.
        /// </summary>
        private static void CollectHazardsCore(float minX, float maxX, float minZ, float maxZ, Vector3 start, Vector3 goal)
        {
            Hazards.Clear();
            int torches = 0, others = 0;
            _hazardGoal = goal;
            _hazardStart = start;
            foreach (var fireplace in SceneObjectCache.Get<Fireplace>(2f))
            {
                // Fireplaces without a valid network view are skipped, and so are those with no
                // fuel, which are taken as unlit.
                if (fireplace == null || fireplace.m_nview == null || !fireplace.m_nview.IsValid()) continue;
                if (fireplace.m_nview.GetZDO().GetFloat(ZDOVars.s_fuel, 0f) <= 0f) continue;
                var position = fireplace.transform.position;
                float radius = BurningRadius(fireplace);
                // A fire whose burning circle reaches into the box counts even when its centre
                // lies outside.
                if (position.x < minX - radius || position.x > maxX + radius || position.z < minZ - radius || position.z > maxZ + radius) continue;
                Hazards.Add((position, radius));
                // Torches are told apart by name, and only for the diagnostic count.
                if (fireplace.gameObject.name.IndexOf("torch", StringComparison.OrdinalIgnoreCase) >= 0) torches++;
                else others++;
            }
            _hazardNames = $"{torches} torch(es), {others} other";
            // InsideAnyHazard is used here rather than IsHazardous, because the start exemption in
            // IsHazardous depends on this flag.
            _startedInHazard = Hazards.Count > 0 && InsideAnyHazard(start);
            if (_startedInHazard)
                Diagnostics.Navigation($"Innangard[planner]: search begins inside a lit area " +
                    $"({_hazardNames}); the {HazardGoalExemption:0.0}m around the start is " +
                    "exempt so it can step out");
        }

        // A fireplace's own burning radius where it carries one.
        internal static float BurningRadius(Fireplace fireplace)
        {
            // Searches inactive children too. The first Burning area with a positive radius wins,
            // and FireClearance (1.6 m) is the fallback.
            foreach (var area in fireplace.GetComponentsInChildren<EffectArea>(true))
            {
                if (area == null) continue;
                if ((area.m_type & EffectArea.Type.Burning) == 0) continue;
                float radius = area.GetRadius();
                if (radius > 0f) return radius;
            }
            return FireClearance;
        }

        /// <summary>
        /// A point is hazardous when it is inside any recorded fire, with two exceptions. Points
        /// within HazardGoalExemption (2.5 m) of the goal are exempt, so a resident can reach a
        /// hearth. Points within the same distance of the start are exempt when the search began in
        /// a fire, so the resident can walk out.
        /// </summary>
        private static bool IsHazardous(Vector3 point)
        {
            if (Hazards.Count == 0) return false;
            if (Utils.DistanceXZ(point, _hazardGoal) <= HazardGoalExemption) return false;
            if (_startedInHazard && Utils.DistanceXZ(point, _hazardStart) <= HazardGoalExemption) return false;
            return InsideAnyHazard(point);
        }

        private static bool InsideAnyHazard(Vector3 point)
        {
            for (int i = 0; i < Hazards.Count; i++)
            {
                var hazard = Hazards[i];
                // The 2 m height limit keeps a fire on another floor from blocking this one.
                if (Utils.DistanceXZ(point, hazard.Position) <= hazard.Radius && Mathf.Abs(point.y - hazard.Position.y) <= 2f) return true;
            }
            return false;
        }

        // The node at this cell on the layer within a step of the expected height, evaluating a
        // fresh layer when none is.
        private static int Reach(int cell, int cells, int x, int z, float minX, float minZ, float cellSize, float expectedHeight, Transform mover)
        {
            // Layers are scanned in order. A node already on a surface within a step of the
            // expected height is reused, and the first unevaluated layer is kept as the slot for a
            // new surface.
            int free = -1;
            for (int layer = 0; layer < Layers; layer++)
            {
                int node = layer * cells + cell;
                if (!_evaluated[node]) { free = node; break; }
                // The reach is LedgeStepHeight (0.8 m) on a step-ladder and MaxStepHeight (0.4 m)
                // elsewhere.
                if (Mathf.Abs(_heights[node] - expectedHeight) <= StepLimitAt(GridPoint(x, z, minX, minZ, cellSize, expectedHeight)))
                {
                    // A refused node stays refused; its verdict is not probed again from this
                    // height.
                    if (!_walkable[node]) return -1;
                    return node;
                }
            }
            // Reached only when no layer matched; TryGround picks the floor nearest the expected
            // height.
            bool grounded = TryGround(GridPoint(x, z, minX, minZ, cellSize, expectedHeight), expectedHeight, out float place);
            // A surface already recorded on another layer is not recorded a second time.
            if (grounded)
                for (int layer = 0; layer < Layers; layer++)
                {
                    int node = layer * cells + cell;
                    if (!_evaluated[node]) break;
                    // Example: a layer recorded at 2.0 m, an expected height of 1.0 m, and a probe
                    // that finds 2.1 m. That surface is more than a step away and already stored,
                    // so it is refused rather than stored twice.
                    if (Mathf.Abs(_heights[node] - place) <= SameSurface) { _refusedStep++; return -1; }
                }
            // All Layers (3) slots hold other surfaces, so this one cannot be recorded.
            if (free < 0) { _refusedStep++; return -1; }
            int resolved = free;
            if (!EvaluateNode(resolved, x, z, minX, minZ, cellSize, expectedHeight, grounded, place, mover)) return -1;
            return resolved;
        }
        /// <summary>
        /// Judges a fresh node once and stores its height, walkability, and its door, road and
        /// nudge facts. The checks run in order: ground, water, fire, body room, then step height,
        /// and each refusal bumps its own counter for the failure line. The node is marked
        /// evaluated first, so Reach never probes it again, even when it is refused.
        /// </summary>
        private static bool EvaluateNode(int node, int x, int z, float minX, float minZ, float cellSize, float expectedHeight, bool grounded, float height, Transform mover)
        {
            var walkable = _walkable; var heights = _heights;
            _evaluated[node] = true;
            var point = GridPoint(x, z, minX, minZ, cellSize, expectedHeight);
            // An ungrounded node keeps the expected height, so later Reach calls at that height
            // match it and see that it is refused.
            if (!grounded) { heights[node] = expectedHeight; _refusedNoGround++; return false; }
            heights[node] = height;
            var ground = new Vector3(point.x, height, point.z);
            if (WorkArea.Submerged(ground)) { _refusedWater++; return false; }
            if (IsHazardous(ground)) { _refusedFire++; return false; }
            if (!HasBodyClearance(ground, mover))
            {
                // Where only a door is in the way the cell is a door cell; otherwise a cell beside a
                // doorway is moved onto the doorway's middle if the body fits there.
                if (!BlockedOnlyByDoor(ground, mover))
                {
                    // A cell that fails the body test with no doorway near is refused outright;
                    // DoorwayNear looks within three quarters of a cell.
                    if (!DoorwayNear(ground, cellSize, out var middle)) { _refusedBody++; return false; }
                    if (!TryGround(middle, expectedHeight, out float middleHeight)) { _doorwayNoGround++; _refusedBody++; return false; }
                    var onDoor = new Vector3(middle.x, middleHeight, middle.z);
                    // The doorway middle is tested with the narrower DoorwayRadius, or it passes
                    // when only an open door is in the way.
                    if (!HasBodyClearance(onDoor, mover, DoorwayRadius) && !BlockedOnlyByDoor(onDoor, mover))
                    {
                        _doorwayBlocked++;
                        if (_doorwayBlockedAt == null)
                            _doorwayBlockedAt = $"{middle.x:0},{middle.z:0} (widest body that fits there " +
                                $"{WidestBodyAt(onDoor, mover):0.00}m, wanted {BodyRadius:0.00}m)";
                        _refusedBody++; return false;
                    }
                    _cellsAtDoorways++;
                    // The nudge moves this node's point onto the doorway middle, and NodePoint
                    // adds it wherever the node is placed in a route.
                    _nudge[node] = new Vector3(onDoor.x - ground.x, 0f, onDoor.z - ground.z);
                    heights[node] = middleHeight; height = middleHeight;
                }
                // Both ways through this block end on a door cell, which costs DoorCrossingCost to
                // enter.
                _doorCell[node] = true;
            }
            walkable[node] = true;
            // Marked walkable before the step test, since that test applies only to this
            // particular approach.
            _roadCell[node] = OnPavedGround(new Vector3(point.x, height, point.z));
            // Example: the start stands on a bench whose top is at 0.8 m. Stepping down from a
            // node at 0.8 m then allows StepOffLimit (0.55 m) instead of 0.4 m.
            float stepSize = StepLimitAt(new Vector3(point.x, height, point.z));
            // Stepping down off the surface the start stands on allows a longer step.
            if (_standingOn != null && height < expectedHeight && expectedHeight >= _standingOnTop - 0.05f)
                stepSize = StepOffLimit;
            // The node stays walkable, so a neighbour at a closer height can still reach it
            // through Reach; only this approach is refused.
            if (Mathf.Abs(height - expectedHeight) > stepSize) { _refusedStep++; return false; }
            return true;
        }

        /// <summary>
        /// Casts down from 0.6 m above the point for 1.4 m and answers true on any roof surface
        /// among the hits, ignoring characters.
        /// </summary>
        internal static bool StandsOnARoof(Vector3 point)
        {
            int hits = Physics.RaycastNonAlloc(point + Vector3.up * SlabCover, Vector3.down, GroundHits, 1.4f,
                ObstacleMask, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < hits; i++)
            {
                var hit = GroundHits[i];
                if (hit.collider == null || FactsOf(hit.collider).Character) continue;
                if (IsRoof(hit)) return true;
            }
            return false;
        }

        // The nearest point below the roof, in rings of growing stride, that is not on a roof itself.
        internal static bool TryStepOffARoof(Vector3 from, Transform mover, out Vector3 ground)
        {
            ground = from;
            for (float stride = 1.5f; stride <= 7f; stride += 1.5f)
                for (int step = 0; step < MaxSmoothingLookahead; step++)
                {
                    // Twelve headings 30° apart, with MaxSmoothingLookahead setting the count, are
                    // tried at strides of 1.5, 3, 4.5 and 6 m.
                    float heading = step * 360f / MaxSmoothingLookahead * Mathf.Deg2Rad;
                    var offset = new Vector3(Mathf.Sin(heading), 0f, Mathf.Cos(heading)) * stride;
                    // A candidate must be projectable, must not itself be on a roof, and must lie
                    // at least 0.2 m lower than the starting point.
                    if (!TryProjectWalkPoint(from + offset, mover, out var point, avoidFire: false)
                        || StandsOnARoof(point) || point.y > from.y - 0.2f) continue;
                    ground = point; return true;
                }
            return false;
        }
        // A sloped surface of a placed piece that is neither a stair nor a ladder.
        private static bool IsRoof(RaycastHit hit)
        {
            // A surface within about 14° of level is never a roof, whatever piece it belongs to.
            if (Vector3.Dot(hit.normal, Vector3.up) > 0.97f) return false;
            var facts = FactsOf(hit.collider);
            // RoofNamed covers any named piece that is neither a stair nor a ladder, so any sloped
            // surface of such a piece counts.
            return facts.Piece != null && facts.RoofNamed;
        }
        /// <summary>
        /// Tells whether the nearest surface under a point is furniture or a container standing
        /// above another floor, and names it. The ray runs from 0.4 m above the point down 3 m and
        /// ignores characters.
        /// </summary>
        internal static bool StandsOnFurniture(Vector3 ground, out string what)
        {
            what = null;
            int hits = Physics.RaycastNonAlloc(ground + Vector3.up * 0.4f, Vector3.down, GroundHits, 3f,
                ObstacleMask, QueryTriggerInteraction.Ignore);
            int nearest = -1;
            for (int i = 0; i < hits; i++)
            {
                var hit = GroundHits[i];
                if (hit.collider == null || FactsOf(hit.collider).Character) continue;
                if (nearest < 0 || hit.distance < GroundHits[nearest].distance) nearest = i;
            }
            if (nearest < 0) return false;
            var top = GroundHits[nearest];
            var piece = FactsOf(top.collider).Piece;
            bool furniture = top.collider.GetComponentInParent<Container>() != null ||
                (piece != null && piece.m_category == Piece.PieceCategory.Furniture);
            if (!furniture) return false;
            // The highest other surface is taken as what the furniture stands on.
            float below = float.MinValue;
            for (int i = 0; i < hits; i++)
            {
                var hit = GroundHits[i];
                if (i == nearest || hit.collider == null || FactsOf(hit.collider).Character) continue;
                if (hit.point.y > below) below = hit.point.y;
            }
            // A top less than 0.25 m above the surface below is too thin to count as standing on
            // the furniture.
            if (below > float.MinValue && top.point.y - below < 0.25f) return false;
            what = piece != null ? piece.name : top.collider.name;
            return true;
        }
        /// <summary>
        /// Returns the node's grid point plus any doorway nudge stored by EvaluateNode, with the
        /// height passed in.
        /// </summary>
        private static Vector3 NodePoint(int node, int x, int z, float minX, float minZ, float cellSize, float y)
        {
            var point = GridPoint(x, z, minX, minZ, cellSize, y);
            var offset = _nudge[node];
            point.x += offset.x; point.z += offset.z;
            return point;
        }
        /// <summary>
        /// Wraps CollectDoorwaysCore in an AiPhases.Measure scope.
        /// </summary>
        private static void CollectDoorways(float minX, float maxX, float minZ, float maxZ, float aboutHeight)
        {
            using (AiPhases.Measure("planner.doorways"))
                CollectDoorwaysCore(minX, maxX, minZ, maxZ, aboutHeight);
        }
        /// <summary>
        /// Records door positions inside the box and within 4 m in height of the start, for
        /// DoorwayNear.
        /// </summary>
        private static void CollectDoorwaysCore(float minX, float maxX, float minZ, float maxZ, float aboutHeight)
        {
            Doorways.Clear();
            foreach (var door in SceneObjectCache.Get<Door>(1f))
            {
                if (door == null || door.transform == null) continue;
                var position = door.transform.position;
                if (position.x < minX || position.x > maxX || position.z < minZ || position.z > maxZ) continue;
                if (Mathf.Abs(position.y - aboutHeight) > 4f) continue;
                Doorways.Add(position);
            }
        }
        /// <summary>
        /// Finds the door nearest a point within EdgeProbe (0.75) of a cell. Example: with 0.5 m
        /// cells, a door 0.3 m away is taken and one 0.4 m away is not. middle stays at zero when
        /// no door is found.
        /// </summary>
        private static bool DoorwayNear(Vector3 point, float cellSize, out Vector3 middle)
        {
            middle = Vector3.zero;
            float reach = cellSize * EdgeProbe; float nearest = reach;
            for (int i = 0; i < Doorways.Count; i++)
            {
                float d = Utils.DistanceXZ(Doorways[i], point);
                if (d >= nearest) continue;
                nearest = d;
                middle = Doorways[i];
            }
            return nearest < reach;
        }
        /// <summary>
        /// Only x and z come from the grid; the height is passed in.
        /// </summary>
        private static Vector3 GridPoint(int x, int z, float minX, float minZ, float cellSize, float y)
            => new Vector3(minX + x * cellSize, y, minZ + z * cellSize);
        // The floor nearest the expected height: colliders first, a step-ladder tread within a
        // ledge step above over anything else, and the heightmap only when nothing is met.
        private static bool TryGround(Vector3 point, float expectedHeight, out float height)
        {
            height = 0f;
            // The ray starts 2.2 m above the expected height and runs 4.8 m, so it sees floors
            // from 2.2 m above to 2.6 m below.
            var origin = new Vector3(point.x, expectedHeight + 2.2f, point.z);
            int floors = Physics.RaycastNonAlloc(origin, Vector3.down, GroundHits, 4.8f,
                ObstacleMask, QueryTriggerInteraction.Ignore);
            float best = float.MaxValue;
            bool standable = false, steepTerrain = false;
            for (int i = 0; i < floors; i++)
            {
                var hit = GroundHits[i];
                if (hit.collider == null) continue;
                if (FactsOf(hit.collider).Character) continue;
                // Surfaces steeper than 45° are not floors, and steep terrain among them is
                // remembered.
                if (Vector3.Dot(hit.normal, Vector3.up) < MinimumGroundUpDot)
                {
                    // Remembering steep terrain keeps the heightmap fallback from standing the
                    // mover on that slope.
                    if (IsTerrainCollider(hit.collider)) steepTerrain = true;
                    continue;
                }
                // Roof hits are counted for the failure line and never stood on.
                if (IsRoof(hit)) { _refusedRoof++; continue; }
                // A surface with another floor just above it is the underside of a slab, not a
                // place to stand.
                if (CoveredBySlab(hit.point.y, floors)) continue;
                // Among the remaining hits, the floor nearest the expected height wins.
                float distance = Mathf.Abs(hit.point.y - expectedHeight);
                if (distance >= best) continue;
                height = hit.point.y;
                best = distance;
                standable = true;
            }
            // A step-ladder tread from 0.2 m below up to LedgeStepHeight above overrides that
            // choice, and the lowest such tread wins.
            float lowestTread = float.MaxValue;
            for (int i = 0; i < floors; i++)
            {
                var hit = GroundHits[i];
                if (hit.collider == null || Vector3.Dot(hit.normal, Vector3.up) < MinimumGroundUpDot) continue;
                if (!IsStepLadderPart(hit.collider)) continue;
                float rise = hit.point.y - expectedHeight;
                if (rise < -0.2f || rise > LedgeStepHeight || rise >= lowestTread) continue;
                lowestTread = rise;
                height = hit.point.y;
                standable = true;
            }
            if (standable) return true;
            // Steep terrain with nothing standable on it is refused rather than read from the
            // heightmap.
            if (steepTerrain) return false;
            return ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(point, out height);
        }

        /// <summary>
        /// True when some standable, non-roof hit lies between 0.05 m and SlabCover (0.6 m) above
        /// the surface. It reads the hits that TryGround just cast into GroundHits, so nothing may
        /// cast into that array in between.
        /// </summary>
        private static bool CoveredBySlab(float surface, int hitCount)
        {
            for (int i = 0; i < hitCount; i++)
            {
                var cover = GroundHits[i];
                if (cover.collider == null || FactsOf(cover.collider).Character) continue;
                if (Vector3.Dot(cover.normal, Vector3.up) < MinimumGroundUpDot) continue;
                if (IsRoof(cover)) continue;
                float covered = cover.point.y - surface;
                if (covered > 0.05f && covered <= SlabCover) return true;
            }
            return false;
        }

        /// <summary>
        /// Terrain is either a heightmap collider or, when that layer exists, a collider on the
        /// terrain layer.
        /// </summary>
        private static bool IsTerrainCollider(Collider collider)
        {
            if (collider == null) return false;
            if (FactsOf(collider).Heightmap) return true;
            return TerrainLayer >= 0 && collider.gameObject.layer == TerrainLayer;
        }

        /// <summary>Reads the ground the planner's own way: colliders first and the heightmap
        /// underneath only when nothing is met.</summary>
        internal static bool TestGround(Vector3 point, out float height)
        {
            // TryGround counts roof hits in the search's counter; saving and restoring that
            // counter keeps calls from outside a search from changing it.
            int refused = _refusedRoof;
            try { return TryGround(point, point.y, out height); }
            finally { _refusedRoof = refused; }
        }

        // The best nearby footing off steep terrain, preferring short strides, small drops and
        // the wanted direction.
        internal static bool TryFindSteepTerrainEscape(Vector3 start, Vector3 wanted, Transform mover, out Vector3 escape)
        {
            escape = Vector3.zero;
            if (!OnSteepTerrain(start)) return false;
            var heading = wanted - start; heading.y = 0f;
            if (heading.sqrMagnitude > 0.01f) heading.Normalize();
            float best = float.MaxValue; var found = Vector3.zero;
            // Rings run from 1 m to 6 m in half-metre steps, using the eight directions of
            // ProjectionDirections after the zero one.
            for (int ring = 2; ring <= MaxSmoothingLookahead; ring++)
            {
                float stride = 0.5f * ring;
                for (int i = 0; i < 8; i++)
                {
                    var dir = ProjectionDirections[i + 1];
                    var candidate = start + dir * stride;
                    if (!TryGround(candidate, start.y, out float height)) continue;
                    // A candidate may rise at most a step and drop at most 2.4 m, and must be dry,
                    // free of fire and roomy enough for the body.
                    if (height > start.y + MaxStepHeight) continue;
                    if (height < start.y - 2.4f) continue;
                    var walkable = new Vector3(candidate.x, height, candidate.z);
                    if (WorkArea.Submerged(walkable) || IsHazardous(walkable)) continue;
                    if (!HasBodyClearance(walkable, mover)) continue;
                    float away = heading.sqrMagnitude > 0.01f ? Vector3.Dot(dir, heading) : 0f;
                    // The lowest score wins. Example: a 1 m stride dropping 0.4 m straight toward
                    // the wanted point scores 1 + 0.1 − 0.2 = 0.9, which beats a 1 m stride
                    // sideways on level ground at 1.0.
                    float score = stride + Mathf.Max(0f, start.y - height) * 0.25f - away * 0.2f;
                    if (score >= best) continue;
                    best = score; found = walkable;
                }
            }
            if (best == float.MaxValue) return false;
            escape = found; return true;
        }

        /// <summary>
        /// Casts from 1.2 m above the feet down 3.2 m and answers true when terrain within 1.5 m of
        /// the feet is steeper than 45°.
        /// </summary>
        private static bool OnSteepTerrain(Vector3 feet)
        {
            int hits = Physics.RaycastNonAlloc(feet + Vector3.up * 1.2f, Vector3.down, SteepTerrainHits, 3.2f,
                ObstacleMask, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < hits; i++)
            {
                var hit = SteepTerrainHits[i];
                if (hit.collider != null && IsTerrainCollider(hit.collider) && Mathf.Abs(hit.point.y - feet.y) <= 1.5f &&
                    Vector3.Dot(hit.normal, Vector3.up) < MinimumGroundUpDot) return true;
            }
            return false;
        }

        /// <summary>
        /// Casts along the heading at 0.45 m and 1.25 m above the ground and answers true on the
        /// first hit that is not terrain, a step-ladder or a character.
        /// </summary>
        private static bool WallAcross(Vector3 start, Vector3 heading, float length)
        {
            foreach (float height in new[] { 0.45f, 1.25f })
            {
                int hits = Physics.RaycastNonAlloc(start + Vector3.up * height, heading, WedgeRayHits, length,
                    ObstacleMask, QueryTriggerInteraction.Ignore);
                for (int i = 0; i < hits; i++)
                {
                    var collider = WedgeRayHits[i].collider;
                    if (collider == null || FactsOf(collider).Heightmap || collider.gameObject.layer == TerrainLayer ||
                        IsStepLadderPart(collider) || FactsOf(collider).Character) continue;
                    return true;
                }
            }
            return false;
        }

        // Whether the body is squeezed where it stands, and which way out opens up the most room.
        internal static bool IsWedged(Vector3 start, Transform mover, out Vector3 escape, out float reach)
        {
            escape = Vector3.zero;
            reach = 0f;
            // If a body of RealBodyRadius (0.49 m) fits where it stands, the mover is not wedged.
            if (WidestBodyAt(start, mover) >= RealBodyRadius) return false;
            var directions = new[]
            {
                new Vector2Int(1, 0), new Vector2Int(1, 1), new Vector2Int(0, 1), new Vector2Int(-1, 1),
                new Vector2Int(-1, 0), new Vector2Int(-1, -1), new Vector2Int(0, -1), new Vector2Int(1, -1)
            };
            float widest = 0f;
            // Rings at 0.5 m steps reach out to RingsOut (2.5 m), stopping after the first ring in
            // which some direction fits the full body.
            for (int ring = 1; ring <= RingsOut && widest < RealBodyRadius; ring++)
            {
                float distance = 0.5f * ring;
                foreach (var direction in directions)
                {
                    var heading = new Vector3(direction.x, 0f, direction.y).normalized;
                    var probe = start + heading * distance;
                    if (!TryGround(probe, start.y, out float ground) || Mathf.Abs(ground - start.y) > MaxStepHeight) continue;
                    float width = WidestBodyAt(new Vector3(probe.x, ground, probe.z), mover);
                    // The direction with the widest fit wins only when no wall crosses the way to
                    // it, tested over at least WedgeStep (1.6 m).
                    if (width > widest && !WallAcross(start, heading, Mathf.Max(WedgeStep, distance)))
                    {
                        widest = width;
                        escape = heading;
                        reach = distance;
                    }
                }
            }
            // If nothing fitted at any probe, no way out is reported.
            return widest > 0f && escape.sqrMagnitude > 0.01f;
        }

        /// <summary>
        /// Builds diagnostic text about the door nearest the start within 12 m, and within 3 m in
        /// height. It says whether the door's middle is standable and what the search made of the
        /// grid cell nearest it. The cell index carries no layer offset, so only layer 0 is
        /// reported.
        /// </summary>
        internal static string DescribeNearestDoorway(Vector3 start, Transform mover, float minX, float minZ, float cellSize, int width, int height, bool[] evaluated, bool[] walkable)
        {
            Door nearestDoor = null;
            float nearest = float.MaxValue;
            foreach (var door in SceneObjectCache.Get<Door>(1f))
            {
                if (door == null || door.transform == null) continue;
                float distance = Utils.DistanceXZ(start, door.transform.position);
                if (distance < nearest && distance <= 12f && Mathf.Abs(door.transform.position.y - start.y) <= 3f)
                {
                    nearest = distance;
                    nearestDoor = door;
                }
            }
            if (nearestDoor == null) return "no doorway within twelve metres";
            var middle = nearestDoor.transform.position;
            bool standable = TryGround(middle, start.y, out float middleHeight) &&
                HasBodyClearance(new Vector3(middle.x, middleHeight, middle.z), mover);
            int cellX = Mathf.Clamp(Mathf.RoundToInt((middle.x - minX) / cellSize), 0, width - 1);
            int cellZ = Mathf.Clamp(Mathf.RoundToInt((middle.z - minZ) / cellSize), 0, height - 1);
            int cell = cellZ * width + cellX;
            var cellPoint = GridPoint(cellX, cellZ, minX, minZ, cellSize, start.y);
            float offCentre = Utils.DistanceXZ(cellPoint, middle);
            // A cell outside the evaluated range, or one never evaluated, reads as never looked
            // at.
            string verdict = cell >= 0 && cell < evaluated.Length && evaluated[cell]
                ? (walkable[cell] ? "walkable" : "refused")
                : "never looked at";
            return $"{nearestDoor.gameObject.name} {nearest:0.0}m away, its middle is " + (standable ? "standable" : "not standable") +
                ", nearest lattice cell sits " + $"{offCentre:0.00}m off its centre and was {verdict}" +
                $" [from {start.x:0.0},{start.y:0.0},{start.z:0.0}" +
                $" door {middle.x:0.0},{middle.y:0.0},{middle.z:0.0}" +
                $" cell {cellPoint.x:0.0},{cellPoint.y:0.0},{cellPoint.z:0.0}]";
        }

        /// <summary>
        /// Builds diagnostic text for eight directions at 0.25 m and 0.5 m.
        /// </summary>
        internal static string DescribeWaysOut(Vector3 start, Transform mover)
        {
            var directions = new[]
            {
                new Vector2Int(1, 0), new Vector2Int(1, 1), new Vector2Int(0, 1), new Vector2Int(-1, 1),
                new Vector2Int(-1, 0), new Vector2Int(-1, -1), new Vector2Int(0, -1), new Vector2Int(1, -1)
            };
            return Ring(start, mover, directions, 0.25f) + " | " + Ring(start, mover, directions, 0.5f);
        }

        private static string Ring(Vector3 start, Transform mover, Vector2Int[] directions, float reach)
        {
            var text = new StringBuilder();
            text.Append($"{reach:0.00}m:");
            foreach (var direction in directions)
            {
                var probe = start + new Vector3(direction.x, 0f, direction.y).normalized * reach;
                // A slash separates entries, and none follows the opening colon.
                if (text[text.Length - 1] != ':') text.Append('/');
                // Each entry is -- when there is no footing within a step; otherwise it is the
                // widest fit in centimetres, so 0.49 m prints 49 and no fit prints 00.
                if (!TryGround(probe, start.y, out float ground) || Mathf.Abs(ground - start.y) > MaxStepHeight)
                    text.Append("--");
                else
                    text.Append($"{WidestBodyAt(new Vector3(probe.x, ground, probe.z), mover) * 100f:00}");
            }
            return text.ToString();
        }

        /// <summary>
        /// Names the first collider in the body capsule that is not the mover's, a character's or
        /// terrain and that reaches more than 0.28 m above the floor, together with its height
        /// span. Unlike HasBodyClearance, it makes no exception for stairs, step-ladders or the
        /// start's surface.
        /// </summary>
        internal static string WhatCrampsAt(Vector3 ground, Transform mover)
        {
            foreach (var collider in Physics.OverlapCapsule(ground + Vector3.up * 0.48f, ground + Vector3.up * 1.55f, BodyRadius,
                ObstacleMask, QueryTriggerInteraction.Ignore))
            {
                if (collider == null) continue;
                if (mover != null && collider.transform.IsChildOf(mover)) continue;
                if (collider.GetComponentInParent<Character>() != null || collider.GetComponentInParent<Heightmap>() != null) continue;
                if (collider.bounds.max.y <= ground.y + 0.28f) continue;
                var piece = collider.GetComponentInParent<Piece>();
                return $"{(piece != null ? piece.name : collider.name)} from {collider.bounds.min.y - ground.y:0.00}m to " +
                    $"{collider.bounds.max.y - ground.y:0.00}m above the floor";
            }
            return "nothing";
        }

        /// <summary>
        /// Tries radii from 0.55 m down to 0.22 m and returns the first that fits, or 0. Each try
        /// goes through HasBodyClearance, which can set the blocker name and _standingBodyMattered
        /// just as it does during a search.
        /// </summary>
        internal static float WidestBodyAt(Vector3 ground, Transform mover)
        {
            foreach (float radius in new[] { 0.55f, RealBodyRadius, 0.45f, 0.4f, BaseBodyRadius, 0.28f, 0.22f })
                if (HasBodyClearance(ground, mover, radius)) return radius;
            return 0f;
        }

        private static void GatherStandingBodies(Vector3 start, Vector3 goal, Transform mover)
        {
            using (AiPhases.Measure("planner.bodies"))
                GatherStandingBodiesCore(start, goal, mover);
        }

        // Residents standing still between the ends count as obstacles; those at either end do not.
        private static void GatherStandingBodiesCore(Vector3 start, Vector3 goal, Transform mover)
        {
            StandingBodies.Clear();
            // When residents are set to pass through each other, no one is recorded and the search
            // ignores them.
            if (InnConfig.ResidentsPassThrough) return;
            // Only residents within the direct distance plus MostMargin of the start count;
            // example: ends 10 m apart take anyone within 34 m.
            float reach = Utils.DistanceXZ(start, goal) + MostMargin;
            foreach (var settler in SettlerController.Instances)
            {
                if (settler == null || !settler.IsValidSettler || settler.IsRespawning) continue;
                if (mover != null && settler.transform == mover) continue;
                if (mover != null && settler.transform.IsChildOf(mover)) continue;
                var position = settler.Position;
                // Residents within ClearOfTheEnds (1.7 m) of either end are left out, so one
                // standing at the goal or beside the mover does not close the route. Residents
                // that fail StandingStill(StillEnough) are left out too.
                if (Utils.DistanceXZ(position, start) < ClearOfTheEnds || Utils.DistanceXZ(position, goal) < ClearOfTheEnds ||
                    Utils.DistanceXZ(position, start) > reach || !settler.StandingStill(StillEnough)) continue;
                StandingBodies.Add(position);
            }
        }

        /// <summary>
        /// A resident blocks a point when within StandingBodyHeadroom (1.6 m) in height and closer
        /// in XZ than the body radius plus StandingBodyRadius (0.42 m).
        /// </summary>
        private static bool StandingBodyAt(Vector3 ground, float radius)
        {
            for (int i = 0; i < StandingBodies.Count; i++)
            {
                var body = StandingBodies[i];
                if (Mathf.Abs(body.y - ground.y) <= StandingBodyHeadroom && Utils.DistanceXZ(body, ground) < radius + StandingBodyRadius) return true;
            }
            return false;
        }

        /// <summary>
        /// Runs the body test at the configured BodyRadius.
        /// </summary>
        private static bool HasBodyClearance(Vector3 ground, Transform mover) => HasBodyClearance(ground, mover, BodyRadius);

        // The surface directly under the start that is not terrain, if any.
        private static void NoteStandingOn(Vector3 start, Transform mover)
        {
            _standingOn = null;
            _standingOnTop = 0f;
            // Looks from 0.3 m above the start down to 0.6 m below it, and keeps the nearest hit
            // that is neither terrain nor a character.
            int hits = Physics.RaycastNonAlloc(start + Vector3.up * 0.3f, Vector3.down, GroundHits, 0.9f,
                ObstacleMask, QueryTriggerInteraction.Ignore);
            float nearest = float.MaxValue;
            for (int i = 0; i < hits; i++)
            {
                var hit = GroundHits[i];
                var collider = hit.collider;
                if (collider == null) continue;
                if (mover != null && collider.transform.IsChildOf(mover)) continue;
                if (FactsOf(collider).Character || FactsOf(collider).Heightmap || IsTerrainCollider(collider) || hit.distance >= nearest) continue;
                nearest = hit.distance;
                _standingOn = collider;
                _standingOnTop = hit.point.y;
            }
        }

        /// <summary>
        /// The surface the start stands on does not block body room at points more than 0.1 m below
        /// its top, so the mover can step down off it.
        /// </summary>
        private static bool SteppingOff(Collider collider, Vector3 ground)
            => _standingOn != null && collider == _standingOn && ground.y < _standingOnTop - 0.1f;

        /// <summary>
        /// Reloads step-ladder pieces at most every 2 s of unscaled time. Footprints are the union
        /// of each piece's solid colliders, and volumes are those grown by 0.6 m in total width and
        /// depth and 1 m in height.
        /// </summary>
        private static void ReadLedges()
        {
            if (Time.unscaledTime - _ledgesReadAt < 2f) return;
            _ledgesReadAt = Time.unscaledTime;
            LedgeVolumes.Clear();
            LedgeFootprints.Clear();
            LedgePieces.Clear();
            foreach (var ledge in SceneObjectCache.Get<AutoJumpLedge>(2f))
            {
                var piece = ledge != null ? ledge.GetComponentInParent<Piece>() : null;
                // Several ledges on one piece are read only once, since HashSet.Add answers false
                // for a repeat.
                if (piece == null || !LedgePieces.Add(piece)) continue;
                bool any = false;
                var bounds = default(Bounds);
                foreach (var collider in piece.GetComponentsInChildren<Collider>())
                {
                    if (collider == null || collider.isTrigger) continue;
                    if (!any) { bounds = collider.bounds; any = true; }
                    else bounds.Encapsulate(collider.bounds);
                }
                if (!any) continue;
                LedgeFootprints.Add(bounds);
                bounds.Expand(new Vector3(0.6f, 1f, 0.6f));
                LedgeVolumes.Add(bounds);
            }
        }

        /// <summary>
        /// Refreshes the ledge cache first, so the set is at most 2 s old.
        /// </summary>
        internal static IReadOnlyCollection<Piece> StepLadderPieces()
        {
            ReadLedges();
            return LedgePieces;
        }

        /// <summary>
        /// True inside any grown ledge volume; StepLimitAt uses it to allow the higher ledge step.
        /// </summary>
        internal static bool OnStepLadder(Vector3 point)
        {
            ReadLedges();
            for (int i = 0; i < LedgeVolumes.Count; i++)
                if (LedgeVolumes[i].Contains(point)) return true;
            return false;
        }

        /// <summary>
        /// A step-ladder collider is ignored for body room at a point under two conditions. Its
        /// bottom must be no more than StepOntoHeight (0.9 m) above the point. The point must lie
        /// within a footprint padded 0.05 m sideways and 1 m up and down.
        /// </summary>
        internal static bool IsStepLadderPart(Collider collider, Vector3 at)
        {
            if (collider == null) return false;
            ReadLedges();
            var piece = FactsOf(collider).Piece;
            if (piece == null || !LedgePieces.Contains(piece)) return false;
            if (collider.bounds.min.y > at.y + StepOntoHeight) return false;
            for (int i = 0; i < LedgeFootprints.Count; i++)
            {
                var footprint = LedgeFootprints[i];
                if (at.x >= footprint.min.x - 0.05f && at.x <= footprint.max.x + 0.05f &&
                    at.z >= footprint.min.z - 0.05f && at.z <= footprint.max.z + 0.05f &&
                    at.y >= footprint.min.y - 1f && at.y <= footprint.max.y + 1f) return true;
            }
            return false;
        }

        /// <summary>
        /// Counts any collider of a known step-ladder piece, wherever it is hit.
        /// </summary>
        internal static bool IsStepLadderPart(Collider collider)
        {
            if (collider == null) return false;
            ReadLedges();
            var piece = FactsOf(collider).Piece;
            return piece != null && LedgePieces.Contains(piece);
        }

        /// <summary>
        /// Example: the limit is 0.8 m on a step-ladder and 0.4 m elsewhere.
        /// </summary>
        private static float StepLimitAt(Vector3 point) => OnStepLadder(point) ? LedgeStepHeight : MaxStepHeight;

        /// <summary>
        /// Rebuilds the stair volumes from all pieces at most every 2 s. It caches for each piece
        /// whether it is a stair, and clears that cache past 8192 entries.
        /// </summary>
        private static void ReadStairs()
        {
            if (Time.unscaledTime - _stairsReadAt < 2f) return;
            _stairsReadAt = Time.unscaledTime;
            StairVolumes.Clear();
            if (StairPieces.Count > 8192) StairPieces.Clear();
            var pieces = Piece.s_allPieces;
            for (int i = 0; i < pieces.Count; i++)
            {
                var piece = pieces[i];
                if (piece == null) continue;
                if (!StairPieces.TryGetValue(piece, out bool stair))
                {
                    stair = IsStair(piece);
                    StairPieces[piece] = stair;
                }
                if (!stair) continue;
                bool any = false;
                var bounds = default(Bounds);
                foreach (var collider in piece.GetComponentsInChildren<Collider>())
                {
                    if (collider == null || collider.isTrigger) continue;
                    if (!any) { bounds = collider.bounds; any = true; }
                    else bounds.Encapsulate(collider.bounds);
                }
                if (!any) continue;
                // The grown volume lets a point on or just beside the treads count as on the stair
                // when ExpandCore prices a climb.
                bounds.Expand(new Vector3(1.2f, 0.6f, 1.2f));
                StairVolumes.Add(bounds);
            }
        }

        /// <summary>
        /// True inside any stair volume; ExpandCore uses it to price stair treads as level ground.
        /// </summary>
        internal static bool OnStair(Vector3 point)
        {
            ReadStairs();
            for (int i = 0; i < StairVolumes.Count; i++)
                if (StairVolumes[i].Contains(point)) return true;
            return false;
        }

        /// <summary>
        /// Tests a capsule of the given radius from 0.48 m to 1.55 m above the point. Exempt are
        /// the mover's own colliders, characters, terrain, anything topping out within 0.28 m of
        /// the floor, the start's surface while stepping off it, step-ladder parts, and a stair
        /// whose own tread is underfoot. The first other collider fails the test. After the
        /// colliders, a standing resident also fails it and marks that residents mattered, which
        /// RunTurn uses to retry without them.
        /// </summary>
        private static bool HasBodyClearance(Vector3 ground, Transform mover, float radius)
        {
            var bottom = ground + Vector3.up * 0.48f;
            var top = ground + Vector3.up * 1.55f;
            // The non-alloc query fills at most the 32 slots of ClearanceHits.
            int hits = Physics.OverlapCapsuleNonAlloc(bottom, top, radius, ClearanceHits, ObstacleMask, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < hits; i++)
            {
                var collider = ClearanceHits[i];
                if (collider == null) continue;
                var facts = FactsOf(collider);
                if (mover != null && collider.transform.IsChildOf(mover)) continue;
                if (facts.Character || facts.Heightmap) continue;
                if (collider.bounds.max.y <= ground.y + 0.28f || SteppingOff(collider, ground) || IsStepLadderPart(collider, ground)) continue;
                var piece = facts.Piece;
                if (ShouldIgnoreStairClearance(piece != null && facts.Stair, piece != null && WalkableStairSurfaceAt(ground, piece))) continue;
                if (_refusedBodyBy == null)
                {
                    var owner = collider.GetComponentInParent<Piece>();
                    string name = owner != null ? owner.gameObject.name : collider.name;
                    if (owner == null)
                    {
                        var view = collider.GetComponentInParent<ZNetView>();
                        if (view != null) name = view.gameObject.name;
                    }
                    // Only the first blocker of a search is named.
                    _refusedBodyBy = name + " [" + LayerMask.LayerToName(collider.gameObject.layer) + "]";
                }
                return false;
            }
            if (StandingBodyAt(ground, radius))
            {
                _standingBodyMattered = true;
                if (_refusedBodyBy == null) _refusedBodyBy = "a resident standing there";
                return false;
            }
            return true;
        }

        /// <summary>
        /// Both must hold: the collider is a stair's, and a tread of that stair is under the point.
        /// </summary>
        internal static bool ShouldIgnoreStairClearance(bool stairCollider, bool walkableStairSurfaceAtGround)
            => stairCollider & walkableStairSurfaceAtGround;

        /// <summary>
        /// True when a ray finds a surface of this stair within 0.18 m of the point's height, so
        /// the body stands on its treads rather than beside them.
        /// </summary>
        private static bool WalkableStairSurfaceAt(Vector3 ground, Piece stair)
        {
            if (stair == null || !IsStair(stair)) return false;
            int hits = Physics.RaycastNonAlloc(ground + Vector3.up * SlabCover, Vector3.down, GroundHits, 1.4f,
                ObstacleMask, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < hits; i++)
            {
                var hit = GroundHits[i];
                if (hit.collider == null || Vector3.Dot(hit.normal, Vector3.up) < MinimumGroundUpDot) continue;
                if (Mathf.Abs(hit.point.y - ground.y) > 0.18f) continue;
                if (FactsOf(hit.collider).Piece == stair) return true;
            }
            return false;
        }

        /// <summary>
        /// Pieces are judged to be stairs by name alone.
        /// </summary>
        private static bool IsStair(Piece piece)
            => piece != null && piece.gameObject.name.IndexOf("stair", StringComparison.OrdinalIgnoreCase) >= 0;

        // True when the only thing in the body's way is an open door and its own frame; a shut
        // door is remembered as the one in the way.
        private static bool BlockedOnlyByDoor(Vector3 ground, Transform mover)
        {
            var bottom = ground + Vector3.up * 0.48f;
            var top = ground + Vector3.up * 1.55f;
            // Uses the same capsule as HasBodyClearance, at BodyRadius.
            int hits = Physics.OverlapCapsuleNonAlloc(bottom, top, BodyRadius, ClearanceHits, ObstacleMask, QueryTriggerInteraction.Ignore);
            bool found = false;
            bool open = false;
            Transform doorTransform = null;
            Piece doorPiece = null;
            for (int i = 0; i < hits; i++)
            {
                var collider = ClearanceHits[i];
                if (collider == null) continue;
                var door = FactsOf(collider).Door;
                // Only the first door touching the capsule is considered.
                if (door != null && door.m_nview != null && door.m_nview.IsValid())
                {
                    found = true;
                    doorTransform = door.transform;
                    // A nonzero state is read as open.
                    open = door.m_nview.GetZDO().GetInt(ZDOVars.s_state, 0) != 0;
                    doorPiece = door.GetComponentInParent<Piece>();
                    break;
                }
            }
            if (!found) return false;
            if (!open)
            {
                // Only the first shut door of the search is kept; BuildPathCore hands it out as
                // LastShutDoorInTheWay.
                if (_shutDoorInTheWay == null && doorTransform != null) _shutDoorInTheWay = doorTransform.GetComponent<Door>();
                return false;
            }
            // Every other collider with height must belong to that door's piece. A door collider
            // turned more than OpenLeafTurn (30°) from the door also fails the test.
            for (int i = 0; i < hits; i++)
            {
                var collider = ClearanceHits[i];
                if (collider == null) continue;
                if (mover != null && collider.transform.IsChildOf(mover)) continue;
                if (FactsOf(collider).Character || FactsOf(collider).Heightmap) continue;
                if (collider.bounds.max.y <= ground.y + 0.28f) continue;
                var door = FactsOf(collider).Door;
                if (door != null && door.m_nview != null && door.m_nview.IsValid())
                {
                    if (open && doorTransform != null && Quaternion.Angle(collider.transform.rotation, doorTransform.rotation) > OpenLeafTurn) return false;
                }
                else if (doorPiece == null || FactsOf(collider).Piece != doorPiece)
                    return false;
            }
            // Even a clear doorway fails when a standing resident is in it.
            return !StandingBodyAt(ground, BodyRadius);
        }

        /// <summary>
        /// Walks the line in samples, following the floor from each sample to the next, and fails
        /// on a step that is too high, on water, on fire or where the body has no room. A shortcut
        /// also fails where the floor sags or rises more than ShortcutSag from the straight line,
        /// or where either side drops away within EdgeProbe. The end must lie within
        /// ArrivalHeightTolerance of the target height.
        /// </summary>
        private static bool SegmentClear(Vector3 from, Vector3 to, Transform mover, float cellSize, bool shortcut = false)
        {
            float length = Utils.DistanceXZ(from, to);
            float radius = shortcut ? ShortcutRadius : BodyRadius;
            // Samples are spaced at the lesser of 0.62 of a cell and the radius. Example: 3 m at
            // 0.5 m cells with a 0.34 m radius gives min(0.31, 0.34) = 0.31 and so ten samples.
            int samples = Mathf.Max(1, Mathf.CeilToInt(length / Mathf.Min(cellSize * SampleSpacing, radius)));
            float lastHeight = from.y;
            for (int i = 1; i <= samples; i++)
            {
                var probe = Vector3.Lerp(from, to, (float)i / samples);
                if (!TryGround(probe, lastHeight, out float height) ||
                    Mathf.Abs(height - lastHeight) > StepLimitAt(new Vector3(probe.x, height, probe.z))) return false;
                if (shortcut && Mathf.Abs(height - Mathf.Lerp(from.y, to.y, (float)i / samples)) > ShortcutSag) return false;
                // A shortcut may not run along an edge with a drop to either side.
                if (shortcut && length > 0.01f)
                {
                    // A perpendicular of length EdgeProbe (0.75 m) in XZ, since the raw
                    // perpendicular is as long as the segment's XZ length.
                    var side = new Vector3(-(to.z - from.z), 0f, to.x - from.x) / length * EdgeProbe;
                    var here = new Vector3(probe.x, height, probe.z);
                    if (IsDropBeside(here + side, height) || IsDropBeside(here - side, height)) return false;
                }
                var ground = new Vector3(probe.x, height, probe.z);
                if (WorkArea.Submerged(ground) || IsHazardous(ground) || !HasBodyClearance(ground, mover, radius)) return false;
                // Each sample is grounded relative to the one before, so a gentle ramp passes
                // where a single long step would not.
                lastHeight = height;
            }
            return Mathf.Abs(lastHeight - to.y) <= ArrivalHeightTolerance;
        }

        /// <summary>
        /// Wraps SmoothCore in an AiPhases.Measure scope.
        /// </summary>
        private static List<Vector3> Smooth(IReadOnlyList<Vector3> raw, Transform mover, float cellSize)
        {
            using (AiPhases.Measure("planner.smooth"))
                return SmoothCore(raw, mover, cellSize);
        }

        // Skips ahead to the farthest point within the lookahead that can be walked to directly,
        // until the smoothing budget runs out.
        private static List<Vector3> SmoothCore(IReadOnlyList<Vector3> raw, Transform mover, float cellSize)
        {
            var route = new List<Vector3> { raw[0] };
            // wide turns off shortcut testing once the budget is spent; the rest of the route is
            // then copied point by point.
            int at = 0; var started = Stopwatch.GetTimestamp(); bool wide = true;
            while (at < raw.Count - 1)
            {
                int next = at + 1;
                // The farthest point is tried first, up to MaxSmoothingLookahead (12) ahead. The
                // first point that passes both tests becomes the next waypoint; when none passes,
                // the next raw point is taken.
                for (int i = Mathf.Min(raw.Count - 1, at + MaxSmoothingLookahead); wide && i > at + 1; i--)
                    if (!SteeperThanTheRoute(raw, at, i) && SegmentClear(raw[at], raw[i], mover, cellSize, shortcut: true))
                    { next = i; break; }
                // Stopwatch ticks are converted to milliseconds here, and past
                // SmoothingBudgetMilliseconds (6 ms) smoothing stops.
                if (wide && (Stopwatch.GetTimestamp() - started) * 1000.0 / Stopwatch.Frequency > SmoothingBudgetMilliseconds) wide = false;
                route.Add(raw[next]);
                at = next;
            }
            return route;
        }
        // A shortcut is refused where it climbs much more steeply than the route it replaces.
        private static bool SteeperThanTheRoute(IReadOnlyList<Vector3> raw, int from, int to)
        {
            float rise = Mathf.Abs(raw[to].y - raw[from].y);
            float direct = Utils.DistanceXZ(raw[from], raw[to]);
            // A shortcut no steeper than GentleGrade is always allowed.
            if (direct <= 0.001f || rise / direct <= GentleGrade) return false;
            float along = 0f;
            for (int i = from + 1; i <= to; i++) along += Utils.DistanceXZ(raw[i - 1], raw[i]);
            // Example: a 1 m rise over 2 m direct is grade 0.5. If the route covers 4 m, its grade
            // is 0.25, and 0.5 exceeds 0.25 × 1.25, so the shortcut is refused.
            return rise / direct > rise / Mathf.Max(along, 0.001f) * 1.25f;
        }
        /// <summary>
        /// Sums the XZ distances from start through each point; height is not counted.
        /// </summary>
        internal static float PathLength(IReadOnlyList<Vector3> path, Vector3 start)
        {
            float distance = 0f; var from = start;
            foreach (var point in path) { distance += Utils.DistanceXZ(from, point); from = point; }
            return distance;
        }
    }
}
