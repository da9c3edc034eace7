/*
 * Holds the planner's tuning constants and shared state, and the entry points that decide when a
 * grid search runs. TryBuildPath and TryBuildPathInTurns go through BuildPathCore, which answers
 * first from a result Tick finished and then from recent memory. Failing both, it asks
 * HasFrameBudget for the frame's single search slot before beginning or resuming a search and
 * running it for a turn. The slot goes to whoever waited longest, and a mover served last frame
 * yields if anyone was refused. Alongside sit a cached navmesh reachability test, a per-mover
 * record of being enclosed, a cache of collider facts, and the binary min-heap that orders the
 * search.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using UnityEngine;

namespace Innangard
{
    // Moves through a dwelling the way a person would walk it: a grid search over the colliders
    // the pieces carry. Nothing is baked and nothing is put in the world.
    internal static partial class CivilPathPlanner
    {
        /// <summary>
        /// Cells are half a metre across unless BeginSearch coarsens or refines them.
        /// </summary>
        private const float BaseCellSize = 0.5f;
        private const float BaseBodyRadius = 0.34f;
        private const float BaseDoorwayRadius = 0.26f;
        private const float MaxStepHeight = 0.4f;
        /// <summary>
        /// Cos 45°: surfaces steeper than 45° are not treated as floors.
        /// </summary>
        private const float MinimumGroundUpDot = 0.70710677f;
        /// <summary>
        /// Each grid cell can hold up to three stacked floors as separate nodes.
        /// </summary>
        private const int Layers = 3;
        private const float SameSurface = 0.3f;
        /// <summary>
        /// How far apart in height two points may be and still count as the same place, at the goal
        /// and when matching ends.
        /// </summary>
        internal const float ArrivalHeightTolerance = 1.9f;
        private const float DoorCrossingCost = 4f;
        /// <summary>
        /// The node cap for one search across all its turns.
        /// </summary>
        private const int MaxExpandedNodes = 12000;
        private const float SearchCeilingMilliseconds = 30f;
        private const float HolderCeilingMilliseconds = 8f;
        private const float TurnSearchCeilingMilliseconds = 60f;
        private const int MostColliderFacts = 4096;
        private const float ColliderFactsKeptFor = 60f;
        /// <summary>
        /// The clock is read for every expanded node.
        /// </summary>
        private const int BudgetCheckInterval = 1;
        private const int MaxSmoothingLookahead = 12;
        private const float FireClearance = 1.6f;
        private const float HazardGoalExemption = 2.5f;
        private const float WaiterForgottenAfter = 0.5f;
        private const float RouteAnswerKeptFor = 1f;
        private const int MostRouteAnswers = 512;
        private const int EnclosedNodes = 60;
        private const float EnclosedSameSpot = 4f;
        private const float FinishedKeptFor = 4f;
        /// <summary>
        /// Tick runs parked searches in 2 ms slices, while BuildPath uses SliceMilliseconds.
        /// </summary>
        private const float TickSliceMilliseconds = 2f;
        private const float DiagonalCost = 1.414214f;
        private const float ClimbCost = 1.5f;
        private const float GentleGrade = 0.47f;
        private const float SteepGradeCost = 12f;
        private const float DropBelow = 1f;
        private const float RoadCost = 0.65f;
        private const float WadeCost = 5f;
        private const float MarginOfDistance = 0.58f;
        private const float LeastMargin = 8f;
        private const float MostMargin = 24f;
        private const float WidestMarginScale = 2.5f;
        /// <summary>
        /// The cell cap for one layer of the grid; BeginSearch coarsens the cells to stay near it.
        /// </summary>
        private const int MostCells = 11000;
        private const float SliceMilliseconds = 4f;
        private const float PutDownLifetime = 3f;
        private const float SameStartTolerance = 1.5f;
        private const float SameGoalTolerance = 0.5f;
        /// <summary>
        /// At most four searches are parked at once, and at most two spare buffer sets are kept.
        /// </summary>
        private const int MostPutDown = 4;
        private const int MostSpareBuffers = 2;
        private const float RecentRouteKeptFor = 5f;
        private const float RecentStartTolerance = 1.5f;
        private const int MostRecentRoutesPerMover = 6;
        private const float SlabCover = 0.6f;
        private const float RealBodyRadius = 0.49f;
        private const int RingsOut = 5;
        internal const float WedgeStep = 1.6f;
        private const float StandingBodyRadius = 0.42f;
        private const float StillEnough = 0.4f;
        private const float ClearOfTheEnds = 1.7f;
        private const float StandingBodyHeadroom = 1.6f;
        private const float StepOffLimit = 0.55f;
        private const float LedgeStepHeight = 0.8f;
        internal const float StepOntoHeight = 0.9f;
        private const float OpenLeafTurn = 30f;
        private const float ShortcutSag = 0.35f;
        private const float EdgeProbe = 0.75f;
        private const float SampleSpacing = 0.62f;
        private const float SmoothingBudgetMilliseconds = 6f;

        /// <summary>
        /// Per-collider answers about the components the planner asks about. The cache is cleared
        /// every ColliderFactsKeptFor (60 s) and whenever it reaches MostColliderFacts.
        /// </summary>
        private static readonly Dictionary<Collider, ColliderFacts> Facts = new(512);
        /// <summary>
        /// Times the current turn; it is restarted for each turn and paused while diagnostics are
        /// written.
        /// </summary>
        private static readonly Stopwatch SearchClock = new Stopwatch();
        private static readonly List<(Vector3 Position, float Radius)> Hazards = new();
        private static int _budgetFrame = -1;
        private static int _turnFrame = -1;
        /// <summary>
        /// When each refused mover first began waiting, used to choose who is served next.
        /// </summary>
        private static readonly Dictionary<Transform, float> WaitingSince = new();
        /// <summary>
        /// When each mover last asked; a waiter silent for more than WaiterForgottenAfter (0.5 s)
        /// is dropped.
        /// </summary>
        private static readonly Dictionary<Transform, float> LastAsked = new();
        private static readonly List<Transform> GoneWaiters = new();

        /// <summary>
        /// Shared raycast results; each cast overwrites them, so a caller must finish reading
        /// before the next cast into the same array.
        /// </summary>
        private static readonly RaycastHit[] GroundHits = new RaycastHit[32];

        /// <summary>
        /// The layers every probe casts against.
        /// </summary>
        internal static readonly int ObstacleMask = LayerMask.GetMask(
            "Default", "static_solid", "Default_small", "piece", "terrain", "blocker", "pathblocker", "vehicle");
        private static readonly Collider[] ClearanceHits = new Collider[32];
        private static int _summaryStarvedFrameStamp = -1;

        /// <summary>
        /// The grid buffers of the search that currently holds the field; PutDown and TakeUp swap
        /// whole sets in and out.
        /// </summary>
        private static bool[] _evaluated = Array.Empty<bool>();
        private static bool[] _walkable = Array.Empty<bool>();
        private static bool[] _doorCell = Array.Empty<bool>();

        // Set when the floor under a cell is paving rather than earth.
        private static bool[] _roadCell = Array.Empty<bool>();

        private static Vector3[] _nudge = Array.Empty<Vector3>();
        private static readonly List<Vector3> Doorways = new();
        private static bool[] _closed = Array.Empty<bool>();
        private static float[] _heights = Array.Empty<float>();
        private static float[] _costs = Array.Empty<float>();
        private static int[] _parents = Array.Empty<int>();
        private static MinHeap _heap = new MinHeap();

        /// <summary>
        /// Navmesh reachability answers, kept for RouteAnswerKeptFor (1 s).
        /// </summary>
        private static readonly Dictionary<RouteQuestion, (float At, bool Answer)> RouteAnswers = new(64);
        /// <summary>
        /// Keyed by instance id: where a mover was found enclosed, since when, and when it was last
        /// confirmed.
        /// </summary>
        private static readonly Dictionary<int, (Vector3 Spot, float Since, float Last)> Enclosures = new();
        /// <summary>
        /// Results of searches that Tick finished for movers, waiting to be collected.
        /// </summary>
        private static readonly Dictionary<Transform, (Search Search, List<Vector3> Waypoints, bool Found, float Time)> Finished = new();

        /// <summary>
        /// Cardinal steps come first, then diagonals; NextNeighbor resumes in this order.
        /// </summary>
        private static readonly Vector2Int[] EightWays =
        {
            new Vector2Int(1, 0), new Vector2Int(-1, 0), new Vector2Int(0, 1), new Vector2Int(0, -1),
            new Vector2Int(1, 1), new Vector2Int(1, -1), new Vector2Int(-1, 1), new Vector2Int(-1, -1)
        };

        // Ordered nearest first: the spot itself, then the four sides, then the diagonals.
        private static readonly Vector3[] ProjectionDirections =
        {
            Vector3.zero, Vector3.forward, Vector3.back, Vector3.right, Vector3.left,
            new Vector3(1f, 0f, 1f).normalized, new Vector3(1f, 0f, -1f).normalized,
            new Vector3(-1f, 0f, 1f).normalized, new Vector3(-1f, 0f, -1f).normalized
        };

        /// <summary>
        /// 0 tries the point itself, and the others are ring distances in metres.
        /// </summary>
        private static readonly float[] ProjectionRadii = { 0f, 0.45f, 0.85f, 1.25f };

        /// <summary>
        /// Holds at most one parked search per mover.
        /// </summary>
        private static readonly Dictionary<Transform, Search> PutDownSearches = new();
        private static readonly List<Buffers> SpareBuffers = new();
        private static readonly List<Transform> Forgotten = new();
        private static readonly Dictionary<Transform, List<RecentRoute>> RecentRoutes = new();
        private static readonly List<Transform> GoneMovers = new();
        private static readonly RaycastHit[] SteepTerrainHits = new RaycastHit[16];
        private static readonly RaycastHit[] WedgeRayHits = new RaycastHit[16];
        private static readonly int TerrainLayer = LayerMask.NameToLayer("terrain");
        private static readonly List<Vector3> StandingBodies = new(16);
        private static readonly List<Bounds> LedgeVolumes = new();
        private static readonly List<Bounds> LedgeFootprints = new();
        private static readonly HashSet<Piece> LedgePieces = new();
        /// <summary>
        /// Starts far enough in the past that the first ask reads the ledges.
        /// </summary>
        private static float _ledgesReadAt = -10f;
        private static readonly List<Bounds> StairVolumes = new();
        private static readonly Dictionary<Piece, bool> StairPieces = new();
        private static float _stairsReadAt = -10f;

        private static float _factsPurgeAt;

        // The hazards of the search that currently holds the field; cells near its goal, and near
        // its start when it began inside a lit area, are exempt.
        private static Vector3 _hazardGoal;
        private static Vector3 _hazardStart;
        private static bool _startedInHazard;
        private static float _budgetUsedMilliseconds;

        /// <summary>
        /// The frame's turn: who holds it, who was served this frame and last frame, and whether
        /// anyone was refused.
        /// </summary>
        private static Transform _turnHolder;
        private static Transform _servedLastFrame;
        private static Transform _servedThisFrame;
        private static bool _refusedAnyoneLastFrame;
        private static bool _refusedAnyoneThisFrame;

        // Why cells read untenable, by cause. Reset at search start and printed with the failure line.
        private static int _refusedNoGround;
        private static int _refusedStep;
        private static int _refusedFire;
        private static int _refusedBody;
        private static int _refusedWater;
        private static int _refusedRoof;
        private static string _refusedBodyBy;
        private static int _hazardsInBox;
        private static string _hazardNames;

        // Summary counters printed every fifteen seconds.
        private static float _directMilliseconds;
        private static float _searchMilliseconds;
        private static int _summarySearches;
        private static int _summaryFailures;
        private static int _summaryDirect;
        private static int _summaryPutDown;
        private static int _summaryRecalled;
        private static int _summaryStarvedFrames;
        private static float _summaryWorstSearchMilliseconds;
        private static float _nextSummary;

        // How many cells of the search landed in a doorway, and how many of those could not be walked.
        private static int _cellsAtDoorways;
        private static int _doorwayNoGround;
        private static int _doorwayBlocked;
        private static string _doorwayBlockedAt;
        private static Door _shutDoorInTheWay;

        private static int _diagnosticSearchId;

        /// <summary>
        /// The non-terrain surface under the start and its top height, read by NoteStandingOn and
        /// used when stepping off.
        /// </summary>
        private static Collider _standingOn;
        private static float _standingOnTop;
        /// <summary>
        /// Set when a standing resident refused any cell of the current search.
        /// </summary>
        private static bool _standingBodyMattered;

        /// <summary>
        /// A widened search uses 0.76 of the base cell size, so 0.5 m becomes 0.38 m.
        /// </summary>
        internal static float RefineCellSizeForExpandedSearch(float baseCellSize, float marginScale)
            => marginScale <= 1f ? baseCellSize : baseCellSize * 0.76f;

        /// <summary>
        /// Scaled by the configured factor, or 1 when the setting is missing; with 1.2 the body
        /// radius is 0.408 m.
        /// </summary>
        private static float BodyRadius => BaseBodyRadius * (InnConfig.PathClearanceScale?.Value ?? 1f);
        private static float ShortcutRadius => BodyRadius * (InnConfig.ShortcutClearanceScale?.Value ?? 1f);
        private static float DoorwayRadius => BaseDoorwayRadius * (InnConfig.DoorwayClearanceScale?.Value ?? 1f);

        /// <summary>
        /// The time ceiling across all turns of a search. Outside turns it is 30 ms. In turns it
        /// grows by 1 ms per metre beyond 20 m, up to 60 ms. Example: ends 35 m apart allow 45 ms,
        /// and ends 10 m apart allow 30 ms.
        /// </summary>
        private static float CeilingFor(float directDistance, bool inTurns)
        {
            if (!inTurns) return SearchCeilingMilliseconds;
            return Mathf.Clamp(SearchCeilingMilliseconds + (directDistance - 20f), SearchCeilingMilliseconds, TurnSearchCeilingMilliseconds);
        }

        /// <summary>
        /// Looks each collider up once and caches its character, heightmap, piece, door and stair
        /// facts. Stair and roof are judged by the piece's name, and roof means any named piece
        /// that is neither a stair nor a ladder. The whole cache is dropped when it reaches
        /// MostColliderFacts (4096) entries.
        /// </summary>
        private static ColliderFacts FactsOf(Collider collider)
        {
            if (Facts.TryGetValue(collider, out var facts)) return facts;
            if (Facts.Count >= MostColliderFacts) Facts.Clear();
            var piece = collider.GetComponentInParent<Piece>();
            string name = piece != null ? piece.gameObject.name : null;
            bool stair = name != null && name.IndexOf("stair", StringComparison.OrdinalIgnoreCase) >= 0;
            facts = new ColliderFacts
            {
                Character = collider.GetComponentInParent<Character>() != null,
                Heightmap = collider.GetComponentInParent<Heightmap>() != null,
                Piece = piece,
                Stair = stair,
                RoofNamed = name != null && !stair && name.IndexOf("ladder", StringComparison.OrdinalIgnoreCase) < 0,
                Door = collider.GetComponentInParent<Door>()
            };
            Facts[collider] = facts;
            return facts;
        }

        /// <summary>
        /// Clears the collider cache once a minute of unscaled time, so all facts are read afresh.
        /// </summary>
        private static void PurgeColliderFacts()
        {
            if (Time.unscaledTime < _factsPurgeAt) return;
            _factsPurgeAt = Time.unscaledTime + ColliderFactsKeptFor;
            Facts.Clear();
        }

        internal static float DirectMillisecondsUsed => _directMilliseconds;
        internal static float SearchMillisecondsUsed => _searchMilliseconds;

        /// <summary>
        /// Once 15 s have passed since the last summary, logs the counters and resets them. The
        /// first call only arms the timer, because _nextSummary starts at 0.
        /// </summary>
        internal static void TickSummary()
        {
            if (Time.time < _nextSummary) return;
            bool first = _nextSummary <= 0f;
            _nextSummary = Time.time + 15f;
            if (!first && Diagnostics.Enabled && _summarySearches + _summaryDirect > 0)
                Diagnostics.Log($"Innangard[budget]: 15s - {_summarySearches} grid search(es), {_summaryFailures} of them found nothing, " +
                    $"{_summaryDirect} straight-line test(s); {_searchMilliseconds:0}ms in searches, {_directMilliseconds:0}ms in straight lines, " +
                    $"longest single search {_summaryWorstSearchMilliseconds:0.0}ms, " +
                    $"{_summaryStarvedFrames} frame(s) where somebody had to wait their turn, " +
                    $"{_summaryPutDown} search(es) put down to finish on a later turn, {_summaryRecalled} answered from the last few seconds");
            _summarySearches = 0;
            _summaryFailures = 0;
            _summaryDirect = 0;
            _summaryStarvedFrames = 0;
            _summaryPutDown = 0;
            _summaryRecalled = 0;
            _summaryWorstSearchMilliseconds = 0f;
            _searchMilliseconds = 0f;
            _directMilliseconds = 0f;
        }

        /// <summary>
        /// Counts each frame at most once, however many movers were refused in it.
        /// </summary>
        private static void NoteStarvedFrame()
        {
            if (Time.frameCount == _summaryStarvedFrameStamp) return;
            _summaryStarvedFrameStamp = Time.frameCount;
            _summaryStarvedFrames++;
        }

        // One search per frame; whoever waited longest gets the next turn.
        internal static bool HasFrameBudget(Transform claimant)
        {
            // The first call of a frame frees the turn and shifts this frame's served mover and
            // refusal flag into last frame's.
            if (Time.frameCount != _turnFrame)
            {
                _turnFrame = Time.frameCount;
                _turnHolder = null;
                _servedLastFrame = _servedThisFrame;
                _servedThisFrame = null;
                _refusedAnyoneLastFrame = _refusedAnyoneThisFrame;
                _refusedAnyoneThisFrame = false;
                // Past 64 askers, those not waiting are forgotten.
                if (LastAsked.Count > 64)
                {
                    GoneWaiters.Clear();
                    foreach (var asker in LastAsked.Keys)
                        if (asker == null || !WaitingSince.ContainsKey(asker)) GoneWaiters.Add(asker);
                    foreach (var gone in GoneWaiters) LastAsked.Remove(gone);
                    GoneWaiters.Clear();
                }
            }
            // Every ask is stamped, which keeps a waiter from being forgotten while it keeps
            // asking.
            if (claimant != null) LastAsked[claimant] = Time.unscaledTime;
            if (_turnHolder != null)
            {
                // The holder may run again in the same frame until the time charged to the frame
                // reaches HolderCeilingMilliseconds (8 ms); everyone else waits.
                if (_turnHolder == claimant) return BudgetUsedMilliseconds < HolderCeilingMilliseconds || Refuse(claimant);
                return Refuse(claimant);
            }
            // A mover served last frame yields this frame if anyone was refused then, so two
            // movers take turns.
            if (claimant != null && claimant == _servedLastFrame && _refusedAnyoneLastFrame) return Refuse(claimant);
            // Otherwise anyone who has waited longer is served first.
            if (claimant != null && SomebodyWaitedLonger(claimant)) return Refuse(claimant);
            _turnHolder = claimant;
            _servedThisFrame = claimant;
            // Winning the turn ends the mover's wait.
            if (claimant != null) WaitingSince.Remove(claimant);
            return true;
        }

        /// <summary>
        /// True when another live waiter has waited longer than the claimant; a claimant that is
        /// not waiting counts as having waited least. Waiters that are gone or silent past
        /// WaiterForgottenAfter are removed on the way.
        /// </summary>
        private static bool SomebodyWaitedLonger(Transform claimant)
        {
            if (WaitingSince.Count == 0) return false;
            float now = Time.unscaledTime;
            float mine = WaitingSince.TryGetValue(claimant, out var since) ? since : float.MaxValue;
            bool longer = false;
            GoneWaiters.Clear();
            foreach (var waiter in WaitingSince)
            {
                if (waiter.Key == null || !LastAsked.TryGetValue(waiter.Key, out var asked) || now - asked > WaiterForgottenAfter)
                    GoneWaiters.Add(waiter.Key);
                else if (waiter.Key != claimant && waiter.Value < mine)
                    longer = true;
            }
            foreach (var gone in GoneWaiters) { WaitingSince.Remove(gone); LastAsked.Remove(gone); }
            GoneWaiters.Clear();
            return longer;
        }

        /// <summary>
        /// The claimant's wait starts only at its first refusal, so repeated refusals keep its
        /// place in line.
        /// </summary>
        private static bool Refuse(Transform claimant)
        {
            if (claimant != null && !WaitingSince.ContainsKey(claimant)) WaitingSince[claimant] = Time.unscaledTime;
            _refusedAnyoneThisFrame = true;
            NoteStarvedFrame();
            return false;
        }

        /// <summary>
        /// Milliseconds charged in the current frame, or 0 in a frame where nothing has been
        /// charged.
        /// </summary>
        internal static float BudgetUsedMilliseconds => Time.frameCount != _budgetFrame ? 0f : _budgetUsedMilliseconds;

        /// <summary>
        /// Reset by each BuildPath call and set by RunTurn, Collect and TryRecall. It is true only
        /// for a failure that proved the goal unreachable, not for one that was cut short.
        /// </summary>
        internal static bool LastSearchProvedUnreachable { get; private set; }

        // Whether the last path request went without a search because another mover held the
        // frame's search slot (a wait, not a failure).
        internal static bool LastAskWaitedForSlot { get; private set; }

        /// <summary>
        /// The first shut door the last search found in its way.
        /// </summary>
        internal static Door LastShutDoorInTheWay { get; private set; }

        /// <summary>
        /// Wraps TryNavmeshRouteCore in an AiPhases.Measure scope.
        /// </summary>
        internal static bool TryNavmeshRoute(Vector3 from, Vector3 to, Pathfinding.AgentType agentType, out List<Vector3> waypoints)
        {
            using (AiPhases.Measure("navmesh.GetPath"))
                return TryNavmeshRouteCore(from, to, agentType, out waypoints);
        }

        // A navmesh route that runs over a roof is no route for a resident.
        internal static bool TryNavmeshRouteCore(Vector3 from, Vector3 to, Pathfinding.AgentType agentType, out List<Vector3> waypoints)
        {
            waypoints = null;
            if (Pathfinding.instance == null) return false;
            var path = new List<Vector3>();
            // Fails when the navmesh gives no path or an empty one.
            if (!Pathfinding.instance.GetPath(from, to, path, agentType, true, true, false) || path.Count == 0) return false;
            for (int i = 0; i < path.Count; i++)
                if (StandsOnARoof(path[i])) return false;
            waypoints = path;
            return true;
        }

        /// <summary>
        /// Wraps HasRouteCore in an AiPhases.Measure scope.
        /// </summary>
        internal static bool HasRoute(Vector3 from, Vector3 to, Pathfinding.AgentType agentType)
        {
            using (AiPhases.Measure("navmesh.HasRoute"))
                return HasRouteCore(from, to, agentType);
        }

        /// <summary>
        /// Cached navmesh reachability. With no Pathfinding instance it answers true. Answers are
        /// keyed on rounded ends and kept for 1 s, and the whole cache is dropped at 512 entries.
        /// </summary>
        internal static bool HasRouteCore(Vector3 from, Vector3 to, Pathfinding.AgentType agentType)
        {
            if (Pathfinding.instance == null) return true;
            var question = new RouteQuestion(from, to, agentType);
            float now = Time.unscaledTime;
            if (RouteAnswers.TryGetValue(question, out var answer) && now - answer.At < RouteAnswerKeptFor) return answer.Answer;
            bool reachable = Pathfinding.instance.GetPath(from, to, null, agentType, true, false, false);
            if (RouteAnswers.Count >= MostRouteAnswers) RouteAnswers.Clear();
            RouteAnswers[question] = (now, reachable);
            return reachable;
        }

        /// <summary>
        /// The total is reset on the first charge of a new frame.
        /// </summary>
        private static void ChargeFrameBudget(float milliseconds)
        {
            if (Time.frameCount != _budgetFrame) { _budgetFrame = Time.frameCount; _budgetUsedMilliseconds = 0f; }
            _budgetUsedMilliseconds += milliseconds;
        }

        /// <summary>
        /// Grows all arrays to the next power of two when they are too small, so 3000 nodes get
        /// 4096. Otherwise it clears the first total entries of most of them. Costs and parents are
        /// left for BeginSearch to reset, and the heap is not touched.
        /// </summary>
        private static void EnsureBuffers(int total)
        {
            if (_evaluated.Length < total)
            {
                int size = Mathf.NextPowerOfTwo(total);
                _evaluated = new bool[size]; _walkable = new bool[size];
                _doorCell = new bool[size]; _roadCell = new bool[size]; _nudge = new Vector3[size];
                _closed = new bool[size]; _heights = new float[size]; _costs = new float[size]; _parents = new int[size];
                // New arrays are already zeroed, so there is nothing to clear.
                return;
            }
            Array.Clear(_evaluated, 0, total); Array.Clear(_walkable, 0, total); Array.Clear(_doorCell, 0, total);
            Array.Clear(_roadCell, 0, total); Array.Clear(_nudge, 0, total); Array.Clear(_closed, 0, total);
            Array.Clear(_heights, 0, total);
        }

        // A mover the planner has found no way out of, and since when.
        private static void NoteEnclosed(Transform mover, Vector3 start)
        {
            if (mover == null) return;
            int id = mover.GetInstanceID();
            // Within EnclosedSameSpot (4 m) of the first spot and within 15 s of the last note, it
            // is the same enclosure and its start time is kept; otherwise a new enclosure starts.
            if (Enclosures.TryGetValue(id, out var enclosure) && Utils.DistanceXZ(enclosure.Spot, start) <= EnclosedSameSpot &&
                Time.time - enclosure.Last <= 15f)
            {
                Enclosures[id] = (enclosure.Spot, enclosure.Since, Time.time);
                return;
            }
            Enclosures[id] = (start, Time.time, Time.time);
        }

        /// <summary>
        /// Forgets the enclosure only when the route starts near the spot where it was noted.
        /// </summary>
        private static void ClearEnclosed(Transform mover, Vector3 start)
        {
            if (mover != null && Enclosures.TryGetValue(mover.GetInstanceID(), out var enclosure) &&
                Utils.DistanceXZ(enclosure.Spot, start) <= EnclosedSameSpot)
                Enclosures.Remove(mover.GetInstanceID());
        }

        /// <summary>
        /// How long the mover has been enclosed, as last note minus first note. Example: noted at
        /// 10 s and again at 16 s gives 6 s. It is 0 once 15 s pass without a note, or once the
        /// mover is more than 4 m from the spot.
        /// </summary>
        internal static float EnclosedFor(Transform mover)
        {
            if (mover == null || !Enclosures.TryGetValue(mover.GetInstanceID(), out var enclosure)) return 0f;
            if (Time.time - enclosure.Last > 15f || Utils.DistanceXZ(enclosure.Spot, mover.position) > EnclosedSameSpot) return 0f;
            return enclosure.Last - enclosure.Since;
        }

        internal static void ForgetEnclosure(Transform mover)
        {
            if (mover != null) Enclosures.Remove(mover.GetInstanceID());
        }

        /// <summary>
        /// Searches in one go under the given ceiling and is never parked.
        /// </summary>
        internal static bool TryBuildPath(Vector3 start, Vector3 goal, Transform mover, string actor, out List<Vector3> waypoints,
            bool allowPartial = false, float maxMilliseconds = SearchCeilingMilliseconds)
            => BuildPath(start, goal, mover, actor, out waypoints, out _, allowPartial, maxMilliseconds, false);

        /// <summary>
        /// Searches in turns when there is a mover and the setting allows it, or when the setting
        /// is missing. pending is true when the search was parked and the caller should ask again.
        /// </summary>
        internal static bool TryBuildPathInTurns(Vector3 start, Vector3 goal, Transform mover, string actor, out List<Vector3> waypoints,
            out bool pending, bool allowPartial = false)
        {
            bool inTurns = mover != null && (InnConfig.SpreadPathSearches?.Value ?? true);
            return BuildPath(start, goal, mover, actor, out waypoints, out pending, allowPartial,
                CeilingFor(Utils.DistanceXZ(start, goal), inTurns), inTurns);
        }

        /// <summary>
        /// Wraps BuildPathCore in an AiPhases.Measure scope.
        /// </summary>
        private static bool BuildPath(Vector3 start, Vector3 goal, Transform mover, string actor, out List<Vector3> waypoints,
            out bool pending, bool allowPartial, float maxMilliseconds, bool inTurns)
        {
            using (AiPhases.Measure("planner.search"))
                return BuildPathCore(start, goal, mover, actor, out waypoints, out pending, allowPartial, maxMilliseconds, inTurns);
        }

        /// <summary>
        /// Answers a route request in order: from a result Tick finished, then from recent memory,
        /// then, if the frame's slot is won, by running a turn of a fresh search or of this mover's
        /// parked one. A refused mover gets false, with pending true when its parked search still
        /// matches. All the time the turn used is charged to the frame budget and the summary
        /// counters in the finally block.
        /// </summary>
        private static bool BuildPathCore(Vector3 start, Vector3 goal, Transform mover, string actor, out List<Vector3> waypoints,
            out bool pending, bool allowPartial, float maxMilliseconds, bool inTurns)
        {
            waypoints = null;
            pending = false;
            // The per-call results are reset first, so a caller reads only this call's answer.
            LastSearchProvedUnreachable = false;
            LastAskWaitedForSlot = false;
            LastShutDoorInTheWay = null;
            float directDistance = Utils.DistanceXZ(start, goal);
            // Expired parked searches are removed before Collect or TakeUp can find them.
            ForgetStaleSearches();
            if (inTurns && Collect(mover, start, goal, allowPartial, out waypoints, out bool collected))
            {
                LastShutDoorInTheWay = _shutDoorInTheWay;
                _shutDoorInTheWay = null;
                return collected;
            }
            if (TryRecall(mover, start, goal, allowPartial, out waypoints, out bool recalled)) return recalled;
            if (!HasFrameBudget(mover))
            {
                LastAskWaitedForSlot = true;
                if (NavigationDiagnostics.Permit("budget:" + NavigationDiagnostics.Id(mover), 2f))
                    DiagnosticLog("planner-wait", () => "actor=" + NavigationDiagnostics.Q(actor) + " moverId=" + NavigationDiagnostics.Id(mover) +
                        " inTurns=" + inTurns + " parked=" + PutDownSearches.Count + " finished=" + Finished.Count);
                // A refused mover whose matching search is parked is still waiting, not failing.
                pending = inTurns && IsPutDownFor(mover, start, goal, allowPartial);
                return false;
            }
            SearchClock.Restart();
            Search search = null;
            var perf = Perf.Measure("ai/planner.search");
            // A search in turns resumes the mover's parked search when its ends match; otherwise a
            // fresh search gathers standing residents and begins.
            if (!inTurns || !TakeUp(mover, start, goal, allowPartial, out search))
            {
                using (Perf.Measure("ai/planner.search/begin"))
                {
                    GatherStandingBodies(start, goal, mover);
                    // Reset here, after gathering, because HasBodyClearance sets it during the new
                    // search.
                    _standingBodyMattered = false;
                    search = BeginSearch(start, goal, actor, directDistance, allowPartial, false, 0f);
                }
            }
            // Outside turns there is no slice, so OverTheSlice and the slice checks in ExpandCore
            // never trigger.
            float slice = inTurns ? SliceMilliseconds : float.MaxValue;
            try
            {
                bool found = RunTurn(search, mover, maxMilliseconds, slice, out waypoints, out pending);
                // A parked search has no answer yet, so nothing is remembered.
                if (!pending) Remember(mover, search, waypoints, found);
                return found;
            }
            finally
            {
                perf.Dispose();
                // The shared per-search state is cleared for the next caller; PutDown has already
                // saved it into any parked search.
                StandingBodies.Clear();
                _standingOn = null;
                // The shut door is passed out to the caller and cleared for the next search.
                LastShutDoorInTheWay = _shutDoorInTheWay;
                _shutDoorInTheWay = null;
                SearchClock.Stop();
                float spent = (float)SearchClock.Elapsed.TotalMilliseconds;
                _searchMilliseconds += spent;
                _summarySearches++;
                if (pending) _summaryPutDown++;
                if (spent > _summaryWorstSearchMilliseconds) _summaryWorstSearchMilliseconds = spent;
                ChargeFrameBudget(spent);
            }
        }

        /// <summary>
        /// A heap entry: a node index and its score, which is the cost so far plus the heuristic.
        /// </summary>
        private readonly struct HeapEntry
        {
            internal readonly int Node;
            internal readonly float Score;

            internal HeapEntry(int node, float score)
            {
                Node = node;
                Score = score;
            }
        }

        /// <summary>
        /// A binary min-heap on Score, stored in a List with the children of i at 2i+1 and 2i+2;
        /// equal scores have no set order. Entries are never updated, so a node can appear more
        /// than once.
        /// </summary>
        private sealed class MinHeap
        {
            private readonly List<HeapEntry> _items = new();

            internal int Count => _items.Count;

            internal void Clear() => _items.Clear();

            /// <summary>
            /// Sifts up: parents with a higher score move down until the new entry's place is
            /// found, and the entry is then written once.
            /// </summary>
            internal void Push(HeapEntry entry)
            {
                _items.Add(entry);
                int index = _items.Count - 1;
                while (index > 0)
                {
                    int parent = (index - 1) / 2;
                    if (_items[parent].Score <= entry.Score) break;
                    _items[index] = _items[parent];
                    index = parent;
                }
                _items[index] = entry;
            }

            /// <summary>
            /// Takes the lowest score and sifts the last entry down from the root. Callers check
            /// Count first, because an empty heap throws on the index.
            /// </summary>
            internal HeapEntry Pop()
            {
                var top = _items[0];
                var last = _items[_items.Count - 1];
                _items.RemoveAt(_items.Count - 1);
                if (_items.Count == 0) return top;
                int index = 0;
                while (true)
                {
                    int left = index * 2 + 1;
                    if (left >= _items.Count) break;
                    int right = left + 1;
                    // The smaller child is chosen, and the left one on a tie.
                    int smaller = right < _items.Count && _items[right].Score < _items[left].Score ? right : left;
                    if (_items[smaller].Score >= last.Score) break;
                    _items[index] = _items[smaller];
                    index = smaller;
                }
                _items[index] = last;
                return top;
            }
        }

        /// <summary>
        /// Component facts read once per collider by FactsOf.
        /// </summary>
        private sealed class ColliderFacts
        {
            internal bool Character;
            internal bool Heightmap;
            internal Piece Piece;
            internal bool Stair;
            internal bool RoofNamed;
            internal Door Door;
        }

        // Route questions are compared on whole metres, so nearby askers share an answer.
        private readonly struct RouteQuestion : IEquatable<RouteQuestion>
        {
            private readonly int _fx;
            private readonly int _fy;
            private readonly int _fz;
            private readonly int _tx;
            private readonly int _ty;
            private readonly int _tz;
            private readonly int _agent;

            /// <summary>
            /// Rounds each coordinate to the nearest metre, so (3.4, 0.6, −2.5) becomes (3, 1, −2),
            /// since Mathf.RoundToInt rounds halves to even.
            /// </summary>
            internal RouteQuestion(Vector3 from, Vector3 to, Pathfinding.AgentType agent)
            {
                _fx = Mathf.RoundToInt(from.x);
                _fy = Mathf.RoundToInt(from.y);
                _fz = Mathf.RoundToInt(from.z);
                _tx = Mathf.RoundToInt(to.x);
                _ty = Mathf.RoundToInt(to.y);
                _tz = Mathf.RoundToInt(to.z);
                _agent = (int)agent;
            }

            public bool Equals(RouteQuestion other)
                => _fx == other._fx && _fy == other._fy && _fz == other._fz &&
                   _tx == other._tx && _ty == other._ty && _tz == other._tz && _agent == other._agent;

            public override bool Equals(object obj) => obj is RouteQuestion other && Equals(other);

            /// <summary>
            /// Combines the seven fields with a multiply-by-397 and XOR chain; overflow wraps, as
            /// C# arithmetic is unchecked by default.
            /// </summary>
            public override int GetHashCode()
                => (((((_fx * 397 ^ _fy) * 397 ^ _fz) * 397 ^ _tx) * 397 ^ _ty) * 397 ^ _tz) * 397 ^ _agent;
        }
    }
}
