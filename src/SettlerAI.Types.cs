/*
 * Holds the state and helper types of the settler AI, a MonsterAI subclass whose class is split
 * across partial files. Per-instance collections remember ignored targets, opened doors, door
 * retry times and navigation caches keyed by gate id and side. Static fields give every settler
 * one shared set of raycast and overlap buffers, layer masks, probe-angle tables, door crossing
 * reservations and step-ladder geometry. Nested classes carry door and waypoint routes, ladder
 * legs and portal memos. DoorSearch and WideDoorSearch bundle the inputs of one door search behind
 * filter and scoring methods that read the owning settler's retry table.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace Innangard
{
    internal sealed partial class SettlerAI : MonsterAI
    {
        public SettlerAI()
        {
        }

        private readonly List<IgnoredTarget> _ignoredTargets = new List<IgnoredTarget>();
        private readonly List<OpenedDoor> _openedDoors = new List<OpenedDoor>();
        /// <summary>
        /// Maps a door's GameObject instance id to the Time.time before which it is not retried; a
        /// door with no entry counts as ready at once (see DoorSearch.RetryElapsed).
        /// </summary>
        private readonly Dictionary<int, float> _doorRetryAfter = new Dictionary<int, float>();

        /// <summary>
        /// Negative infinity marks "never", so Time.time minus this value is infinite and any
        /// elapsed-time check against it passes from the start; the other NegativeInfinity fields
        /// below start the same way.
        /// </summary>
        private float _lastClosedAt = float.NegativeInfinity;

        /// <summary>
        /// -1 lies outside the range of Time.time, which starts at zero, so it can serve as a
        /// not-set value.
        /// </summary>
        private float _movingSince = -1f;

        private float _playerPassContactAt = float.NegativeInfinity;

        /// <summary>
        /// An immutable pair of a character and the Time.time until which it is ignored; being a
        /// readonly struct, an entry is replaced rather than edited.
        /// </summary>
        private readonly struct IgnoredTarget
        {
            internal readonly Character Target;
            internal readonly float Until;

            internal IgnoredTarget(Character target, float until)
            {
                Target = target;
                Until = until;
            }
        }

        /// <summary>
        /// Static, so one table is shared by every settler instance: a reservation made by one
        /// settler is visible to all others, with OwnerInstanceId recording which instance holds
        /// it.
        /// </summary>
        private static readonly Dictionary<int, DoorCrossingReservation>
            DoorCrossingReservations = new Dictionary<int, DoorCrossingReservation>();

        /// <summary>
        /// Preallocated buffers for the non-allocating Physics queries; being static they are
        /// shared by all settlers, so a caller must read the results before any other query fills
        /// the same array.
        /// </summary>
        private static readonly RaycastHit[] PalisadeHits = new RaycastHit[32];

        private static readonly RaycastHit[] ObstructionHits = new RaycastHit[32];

        private static readonly RaycastHit[] ShotSightHits = new RaycastHit[64];

        private static readonly Collider[] ShotSightOverlaps = new Collider[32];

        /// <summary>
        /// Covers every layer except layer 2, Unity's built-in Ignore Raycast layer.
        /// </summary>
        private static readonly int ShotSightMask =
            ~(1 << 2)
            | LayerMask.GetMask("piece", "piece_nonsolid", "static_solid", "terrain", "vehicle",
                "blocker", "pathblocker");

        private static readonly int DoorProbeMask =
            LayerMask.GetMask("piece", "piece_nonsolid", "Default");

        private static readonly RaycastHit[] LedgeHits = new RaycastHit[16];

        private static readonly float[] NavPortalReaches = { 1.35f, 1.85f, 1.05f };

        /// <summary>
        /// Symmetric around zero: straight ahead first, then 0.35 to one side, then 0.35 to the
        /// other.
        /// </summary>
        private static readonly float[] NavPortalSideways = { 0f, 0.35f, -0.35f };
        private readonly List<Vector3> _navPoints = new List<Vector3>(32);

        private float _navStallAt = float.NegativeInfinity;

        /// <summary>
        /// Per gate id and side, the time a portal was probed and the entry and exit points found;
        /// the side in the key keeps the two faces of one gate apart.
        /// </summary>
        private readonly Dictionary<(int GateId, int Side), (float Probed, Vector3 Entry, Vector3 Exit)>
            _navPortals = new Dictionary<(int, int), (float, Vector3, Vector3)>();

        /// <summary>
        /// Per door id, a failure count and the time stored with that count.
        /// </summary>
        private readonly Dictionary<int, (int Failures, float At)> _navDoorFailures =
            new Dictionary<int, (int, float)>();

        private readonly Dictionary<(int GateId, int Side), PortalMemo> _portalMemo =
            new Dictionary<(int, int), PortalMemo>();

        private readonly Dictionary<(int GateId, int Side), (Vector3 At, float When)> _portalSideUnreachable =
            new Dictionary<(int, int), (Vector3, float)>();

        private readonly Dictionary<int, float> _gateNavmeshAskedAt = new Dictionary<int, float>();

        private float _nobodyNearCheckedAt = float.NegativeInfinity;

        /// <summary>
        /// x = float.MaxValue puts this at a point no real corner occupies, so it starts out
        /// matching none.
        /// </summary>
        private Vector3 _aligningCorner = new Vector3(float.MaxValue, 0f, 0f);

        private float _laneSeekArrive = 1f;

        private float _laneSeekSide = 1f;

        /// <summary>
        /// Starts at float.MaxValue so the first measured route distance is smaller than it.
        /// </summary>
        private float _lastRouteDistance = float.MaxValue;

        private static readonly UnityEngine.Collider[] ShutProbeHits = new UnityEngine.Collider[24];

        /// <summary>
        /// Static per-door times shared by all settlers, so a time recorded by one settler is seen
        /// by the rest.
        /// </summary>
        private static readonly Dictionary<int, float> DoorTouchedAt = new Dictionary<int, float>();

        private static readonly RaycastHit[] TiltHits = new RaycastHit[16];

        private static readonly float[] ObstructionProbeHeights = { 0.6f, 1.3f };

        /// <summary>
        /// Angles alternate sign so each magnitude is tried on one side and then the other,
        /// narrower before wider; HopAsideAngles below follow the same pattern.
        /// </summary>
        private static readonly float[] LaneSeekAngles = { 40f, -40f, 75f, -75f };

        private static readonly float[] LaneStepDistances = { 1.6f, 3f };

        /// <summary>
        /// In degrees: ±90 first, then ±135, then 180, and ±45 last.
        /// </summary>
        private static readonly float[] LaneStepAngles =
            { 90f, -90f, 135f, -135f, 180f, 45f, -45f };

        /// <summary>
        /// Static, so a bow name recorded by one settler counts as recorded for all.
        /// </summary>
        private static readonly HashSet<string> DescribedBows = new HashSet<string>();

        private static readonly float[] HopAsideAngles = { 15f, -15f, 30f, -30f, 45f, -45f };

        private static readonly RaycastHit[] SnagHits = new RaycastHit[16];

        /// <summary>
        /// Static cache of foot and top points per step-ladder piece, shared by all settlers.
        /// </summary>
        private static readonly Dictionary<Piece, StepLadderEnds> StepLadderGeometry =
            new Dictionary<Piece, StepLadderEnds>();

        private static readonly Collider[] LadderDoorHits = new Collider[16];

        /// <summary>
        /// Records a door this settler opened: when, the side value at which the settler started,
        /// and a time to hold it until.
        /// </summary>
        private sealed class OpenedDoor
        {
            internal Door Door;
            internal float OpenedAt;
            internal float StartingSide;
            internal float HoldUntil;
        }

        /// <summary>
        /// One planned passage through a door: entry and exit points, the door normal, approach
        /// points walked in order via ApproachIndex, and the timers and counters used while
        /// crossing, replanning and waiting.
        /// </summary>
        private sealed class DoorRoute
        {
            internal Door Door;
            internal Vector3 Entry;
            internal Vector3 Exit;
            internal Vector3 Normal;
            internal float EntrySide;
            internal List<Vector3> Approach;
            internal int ApproachIndex;
            internal bool Crossing;
            internal float ExpiresAt;
            internal float OpenedAt;

            internal float PastPlaneAt;
            internal bool QueueReported;
            internal int LaneReplans;

            internal int EntryRecentres;
            internal bool CrossViaEntry;
            internal float CrossViaEntrySince;

            internal float NextLaneReplanAt;
            internal bool FromNavmesh;
            internal Vector3 From;
            internal bool HasFrom;
            internal float SwingWaitUntil;
            internal float ShutMidCrossingAt;
        }

        private sealed class DoorCrossingReservation
        {
            internal int OwnerInstanceId;
            internal float ExpiresAt;
            internal Vector3 LastPosition;
        }

        private sealed class PortalCandidate
        {
            internal Vector3 Entry;
            internal Vector3 Exit;
            internal float Estimate;
        }

        /// <summary>
        /// Points walked in order from Index, valid until ExpiresAt; From is meaningful only while
        /// HasFrom is set.
        /// </summary>
        private sealed class WaypointRoute
        {
            internal List<Vector3> Points;
            internal int Index;
            internal float ExpiresAt;
            internal bool SteepGroundEscape;
            internal bool FromNavmesh;
            internal Vector3 From;
            internal bool HasFrom;
        }

        /// <summary>
        /// Orders hits by ascending distance; Unity's non-allocating raycasts fill buffers in no
        /// set order, so this shared comparer gives them a nearest-first order.
        /// </summary>
        private sealed class RaycastHitDistance : IComparer<RaycastHit>
        {
            internal static readonly RaycastHitDistance Instance = new RaycastHitDistance();

            public int Compare(RaycastHit a, RaycastHit b) => a.distance.CompareTo(b.distance);
        }
        /// <summary>
        /// Root prefers the Ladder and falls back to the step Piece; Unity's overloaded == makes a
        /// destroyed object read as null, so Alive turns false once the root is destroyed or
        /// deactivated.
        /// </summary>
        private struct LadderLeg
        {
            internal Ladder Ladder;
            internal Piece Step;
            internal Vector3 Enter;
            internal Vector3 Leave;
            internal bool Up;

            internal Transform Root => Ladder != null ? Ladder.transform : Step != null ? Step.transform : null;
            internal bool Alive => Root != null && Root.gameObject.activeInHierarchy;
        }

        /// <summary>
        /// Uses the same Ladder-before-Step choice of root as LadderLeg, with the bottom and top
        /// points of the climb.
        /// </summary>
        internal struct LadderEnds
        {
            internal Ladder Ladder;
            internal Piece Step;
            internal Vector3 Foot;
            internal Vector3 Top;

            internal Transform Root => Ladder != null ? Ladder.transform : Step != null ? Step.transform : null;
        }

        /// <summary>
        /// Carries one door search's inputs; settler supplies the position and the _doorRetryAfter
        /// table, and configuredIds lists the door ZDO ids that take part in the frithstone
        /// boundary checks.
        /// </summary>
        private sealed class DoorSearch
        {
            public bool leaving;
            public Vector3 here;
            public SettlerAI settler;
            public Door requiredDoor;
            public float searchRadius;
            public float doorBand;
            public HashSet<ZDOID> configuredIds;
            public Frithstone frithstone;
            public Vector3 finalTarget;
            public Func<Door, float> scoreDoor;

            /// <summary>
            /// Applies only while leaving: an outer gate within LeavingGateRadius on the ground
            /// plane, with height ignored.
            /// </summary>
            internal bool IsLeavingGateNearby(Door door)
            {
                return leaving && IsOuterGate(door)
                       && Utils.DistanceXZ(here, door.transform.position) <= LeavingGateRadius;
            }

            /// <summary>
            /// A door with no retry entry is ready at once; otherwise it becomes ready when
            /// Time.time reaches the stored time.
            /// </summary>
            internal bool RetryElapsed(Door door)
            {
                int doorId = door.gameObject.GetInstanceID();

                return !settler._doorRetryAfter.TryGetValue(doorId, out float retryAt) || Time.time >= retryAt;
            }

            /// <summary>
            /// The required door and a nearby leaving gate pass regardless of distance; any other
            /// door must lie within searchRadius on the ground plane and within doorBand
            /// vertically. Example: with radius 10 and band 2.5, a door 8 m away but 3 m above
            /// fails on height.
            /// </summary>
            internal bool IsWithinSearch(Door door)
            {
                return door == requiredDoor || IsLeavingGateNearby(door)
                       || (Utils.DistanceXZ(settler.transform.position, door.transform.position) <= searchRadius
                           && Mathf.Abs(door.transform.position.y - settler.transform.position.y) <= doorBand);
            }

            /// <summary>
            /// Same test as RetryElapsed.
            /// </summary>
            internal bool RetryElapsedForWideSearch(Door door)
            {
                int doorId = door.gameObject.GetInstanceID();

                return !settler._doorRetryAfter.TryGetValue(doorId, out float retryAt) || Time.time >= retryAt;
            }

            /// <summary>
            /// A door whose view has no ZDO never counts as crossing the boundary.
            /// </summary>
            internal bool CrossesBoundary(Door door)
            {
                ZDO zdo = door.m_nview.GetZDO();

                return zdo != null && configuredIds.Contains(zdo.m_uid)
                                   && settler.CrossesSettlementBoundary(frithstone, door.transform.position, finalTarget);
            }

            /// <summary>
            /// Score is the XZ length of the path settler → door → final target, minus 14 when the
            /// door is configured and crosses the boundary, and minus 200 for a nearby leaving
            /// gate. Example: 10 m to the door plus 20 m on gives 30; as a configured boundary door
            /// it gives 16, and as a leaving gate −170.
            /// </summary>
            internal float Score(Door door)
            {
                ZDO zdo = door.m_nview.GetZDO();
                bool forSettlement = zdo != null && configuredIds.Contains(zdo.m_uid);
                float score = Utils.DistanceXZ(settler.transform.position, door.transform.position)
                              + Utils.DistanceXZ(door.transform.position, finalTarget);

                if (forSettlement && settler.CrossesSettlementBoundary(frithstone, door.transform.position, finalTarget))
                {
                    score -= 14f;
                }

                if (IsLeavingGateNearby(door))
                {
                    score -= 200f;
                }

                return score;
            }
        }

        /// <summary>
        /// Replaces the vertical limit with wideBand; unlike IsWithinSearch, the required door gets
        /// no automatic pass here.
        /// </summary>
        private sealed class WideDoorSearch
        {
            public float wideBand;
            public DoorSearch search;

            internal bool IsWithinWideSearch(Door door)
            {
                return search.IsLeavingGateNearby(door)
                       || (Utils.DistanceXZ(search.settler.transform.position, door.transform.position) <= search.searchRadius
                           && Mathf.Abs(door.transform.position.y - search.settler.transform.position.y) <= wideBand);
            }
        }
        private enum ApproachResult
        {
            NotNeeded,
            Driving,
            RoutingFailed,
        }
        private struct PortalMemo
        {
            internal float At;
            internal Vector3 From;
            internal bool Built;
            internal Vector3 Entry;
            internal Vector3 Exit;
            internal List<Vector3> Approach;
            internal float Score;
            internal bool ViaNavmesh;
        }

        private struct StepLadderEnds
        {
            internal Vector3 Foot;
            internal Vector3 Top;
        }
    }
}
