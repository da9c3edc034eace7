/*
 * Holds the navigation and combat state a settler's AI carries from tick to tick, and answers
 * questions about it. Many fields are moments compared against Time.time, as _progressTime and
 * _bodyMovedAt are in PathBlocked. Static helpers score a door crossing by how far off-centre it
 * runs, test a straight line for a stake or palisade piece, and reject target points that are not
 * finite or lie far from the world. PathBlocked, NavigationState and CollectPlannedPath read the
 * current target, door route, recovery route and vanilla path, each in a fixed order of
 * precedence. NoteDriver keeps tallies across all settlers of which driver moved the body, and
 * logs and resets them every fifteen seconds.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Innangard
{
    /// <summary>
    /// Navigation and combat brain for settlers, built on the vanilla MonsterAI.
    /// </summary>
    internal sealed partial class SettlerAI : MonsterAI
    {
        // A door crossing is scored by how far its entry and exit lie to the
        // side of the doorway's middle. Up to the comfort offset it costs
        // nothing, and past it the cost grows with the square of the excess.
        private const float DoorPortalLaneComfort = 0.45f;
        /// <summary>
        /// With the comfort of 0.45, an average offset of 0.95 m leaves 0.5 m of excess and costs
        /// 0.5 × 0.5 × 12 = 3. An offset of 0.45 m or less costs 0.
        /// </summary>
        private const float DoorPortalLaneEdgeCost = 12f;
        private const float DoorCrossingReservationSeconds = 8f;

        /// <summary>
        /// Every use below checks this for null. Without a controller, the refusal and
        /// undriven-destination checks are skipped and the actor's name falls back to the
        /// GameObject name.
        /// </summary>
        private SettlerController _controller;
        /// <summary>
        /// When set, this wins over _moveTarget as the errand that CollectPlannedPath reports.
        /// </summary>
        private Vector3? _requestedTarget;
        private float _requestedStopDistance;
        private bool _requestedRun;
        /// <summary>
        /// The point actually being steered at. When null, PathBlocked is false,
        /// DistanceToMoveTarget is -1 and TryGetMoveTarget returns false with a zero vector.
        /// </summary>
        private Vector3? _moveTarget;
        /// <summary>
        /// Read together with _run by ArrivalRadius.
        /// </summary>
        private float _stopDistance;
        private bool _run;
        /// <summary>
        /// Only decides between "held" and "loose" in NavigationState, once nothing else applies.
        /// </summary>
        private bool _holdPosition;
        /// <summary>
        /// Reported as "no-path" by NavigationState, but only when no combat, route or vanilla
        /// drive takes precedence.
        /// </summary>
        private bool _pathFailing;
        private float _nextPathRetry;
        private float _nextDoorTry;
        private float _nextDoorProbe;
        private float _nextDoorMaintenance;
        private float _progressDistance;
        /// <summary>
        /// The last moment the settler counted as getting closer. PathBlocked judges against it
        /// once the body is not physically stalled.
        /// </summary>
        private float _progressTime;
        private Vector3 _lastBodyPosition;
        /// <summary>
        /// PhysicallyStalled measures stillness from this when no door or recovery route is being
        /// walked.
        /// </summary>
        private float _bodyMovedAt;
        /// <summary>
        /// Until this is set, PhysicallyStalled stays false whatever the other stall fields hold.
        /// </summary>
        private bool _bodyTracked;
        private float _nextTargetScan;
        private float _yieldUntil;
        private float _yieldCooldownUntil;
        private Vector3 _yieldPoint;
        private float _playerYieldSince;
        private float _playerYieldCooldownUntil;
        /// <summary>
        /// Its Approach points from ApproachIndex onward, then Entry and Exit, make up the planned
        /// path. Door and Normal let ChaseStillBeyondDoor tell the two sides apart.
        /// </summary>
        private DoorRoute _doorRoute;
        private bool _doorApproachRecoveryStarted;
        private Door _partialDoor;
        private List<Vector3> _partialPoints;
        private float _partialRemaining;
        private int _lastPartialDoorId;
        private float _lastPartialAt;
        private const float PartialRepeatWindow = 40f;
        private const float PartialRepeatSetAside = 20f;
        private const float WideDoorBand = 16f;
        private const float LeavingGateRadius = 120f;
        private const float LeavingInnerDoorCost = 400f;
        private bool _doorApproachSearchPending;
        /// <summary>
        /// Points from Index onward are its remaining path. FromNavmesh decides whether it reads as
        /// "walking" or "detour" and whether CollectPlannedPath reports source 3 or 1.
        /// </summary>
        private WaypointRoute _recoveryRoute;
        private float _nextDoorRouteSearch;
        private float _nextChaseReport;
        private int _lastCrossedDoorId;
        private float _lastCrossedEntrySide;
        private float _lastCrossedAt;
        private Vector3 _crossingErrand;
        private int _crossingsSpent;
        private float _crossingBudgetUntil;
        private float _nextCrossingBudgetReport;
        private float _wanderCheckedAt;
        private Vector3 _wanderTarget;
        private bool _wanderCached;
        private float _unreachableSince;
        private float _noLaneSince;
        private float _nextNoLaneReport;
        private const float NoLanePatience = 20f;
        private bool _targetWasAttacking;
        private float _backOffSince;
        private float _backOffLastTick;
        private float _backOffStartDistance;
        private bool _hasBackOffPoint;
        private Vector3 _backOffPoint;
        private Vector3 _backOffLastPosition;
        private Vector3 _retreatLastPosition;
        private Vector3 _backOffLastForward;
        private string _lastCombatBranch;
        private string _approachFailure;
        private float _nextCrowdReport;
        private float _nextWedgeReport;
        private float _nextWedgeCheck;
        private float _nextSteepTerrainEscapeCheck;
        private float _nextStallReport;
        private float _nextLeaningReport;
        private float _crossedDoorAt;
        private string _crossedDoorName;
        private int _crossedDoorId;
        private Vector3 _crossedFrom;

        // One owner holds a door crossing at a time; a crossing that is not
        // held, or is held by the one asking, may be taken.
        internal static bool DoorCrossingLeaseAllows(bool active, bool sameOwner)
        {
            // Free (false, any) → allowed. Held by the asker (true, true) → allowed. Held by
            // another (true, false) → refused.
            return !active || sameOwner;
        }

        // How far, on average, the entry and exit of a crossing lie to the side
        // of the doorway's centre, measured across the door's normal.
        internal static float DoorPortalLaneOffset(Vector3 entry, Vector3 exit, Vector3 centre, Vector3 normal)
        {
            // A horizontal axis along the doorway, at right angles to the door's normal.
            Vector3 across = Vector3.Cross(Vector3.up, normal).normalized;
            // A vertical or zero normal gives no such axis. The offset is then 0, so the crossing
            // costs nothing.
            if (across.sqrMagnitude < 0.01f)
            {
                return 0f;
            }

            // Example: entry 0.3 m to one side and exit 0.9 m to the other give (0.3 + 0.9) / 2 =
            // 0.6. Taking the absolute value first means a crossing that cuts diagonally through
            // the middle is still charged for both ends.
            return (Mathf.Abs(Vector3.Dot(entry - centre, across)) + Mathf.Abs(Vector3.Dot(exit - centre, across))) * 0.5f;
        }

        internal static float DoorPortalLanePenalty(Vector3 entry, Vector3 exit, Vector3 centre, Vector3 normal)
        {
            float offset = DoorPortalLaneOffset(entry, exit, centre, normal);
            // Only the part past the comfort band counts, and it is squared. Small drifts stay
            // cheap, while points near the frame rise quickly in cost.
            float excess = Mathf.Max(0f, offset - DoorPortalLaneComfort);
            return excess * excess * DoorPortalLaneEdgeCost;
        }

        // True when a stake or palisade piece stands on the line between the two
        // points, tested one metre above the ground.
        internal static bool PalisadeBetween(Vector3 from, Vector3 to)
        {
            // Both ends are raised by a metre so the ray runs above the ground rather than grazing
            // it.
            Vector3 a = from + Vector3.up;
            Vector3 b = to + Vector3.up - a;
            float distance = b.magnitude;
            // Points under half a metre apart are never tested. This also keeps the division by
            // distance below away from zero.
            if (distance < 0.5f)
            {
                return false;
            }

            // Casts against the planner's obstacle mask and ignores triggers. The hits fill the
            // shared PalisadeHits buffer, so no more hits than it holds are seen, and they come
            // back in no particular order.
            int count = Physics.RaycastNonAlloc(a, b / distance, PalisadeHits, distance, CivilPathPlanner.ObstacleMask, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < count; i++)
            {
                // Hits whose collider has no Piece above it in the hierarchy are ignored.
                Piece barrier = PalisadeHits[i].collider != null ? PalisadeHits[i].collider.GetComponentInParent<Piece>() : null;
                if (barrier == null)
                {
                    continue;
                }

                string name = barrier.gameObject.name;
                // Matching is on the piece's GameObject name, case-insensitive. Any matching piece
                // anywhere along the segment answers true, whatever else the ray hit first.
                if (name.IndexOf("stake", System.StringComparison.OrdinalIgnoreCase) >= 0
                    || name.IndexOf("palisade", System.StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return true;
                }
            }

            return false;
        }

        private static bool IsOuterGate(Door door)
        {
            // Any door whose GameObject name contains "gate", in any case, counts. A null door
            // never does.
            return door != null && door.gameObject.name.IndexOf("gate", System.StringComparison.OrdinalIgnoreCase) >= 0;
        }

        // True while the settler has somewhere to be that it is not standing at:
        // a door it is hunting, a door route it is walking, a ladder leg it is
        // climbing, or a recovery search still running.
        internal bool StillFindingAWay
        {
            get { return _doorApproachSearchPending || _doorRoute != null || _onLadderLeg || Time.time < _recoverySearchingUntil; }
        }

        // What the settler is driving by, counted across all settlers as ticks
        // and metres travelled under each driver.
        private static int _driveTicksVanilla;
        private static int _driveTicksWaypoint;
        private static int _driveTicksBlind;
        private static float _driveMetresVanilla;
        private static float _driveMetresWaypoint;
        private static float _driveMetresBlind;
        private static float _nextDriveSummary;
        /// <summary>
        /// Zero means no position has been recorded yet. The first call then credits no distance.
        /// </summary>
        private Vector3 _driveLastPosition;
        // 1 vanilla, 2 following our waypoints, 3 walking blind to a destination,
        // 0 not settled yet.
        private int _driveLastKind;

        /// <summary>
        /// Runs each call only while diagnostics are on. The distance moved since the last call
        /// goes to the kind that was driving then, and this call's tick goes to the new kind.
        /// Example: a settler that drove by waypoints last call and by navmesh now adds its metres
        /// to the waypoint tally and one tick to the navmesh tally.
        /// </summary>
        private void NoteDriver(int kind)
        {
            if (!Diagnostics.Enabled)
            {
                return;
            }

            // Horizontal distance only, so climbing or falling in place counts as no travel.
            float moved = _driveLastPosition.sqrMagnitude > 0.01f ? Utils.DistanceXZ(transform.position, _driveLastPosition) : 0f;
            // A respawn or a large terrain step involves no travel. Counting it would
            // attach nearly a second of motion to whichever driver happened to own the
            // settler after the jump.
            if (moved > 8f)
            {
                moved = 0f;
            }
            // Credits the metres to the driver of the previous call, not to the one reported now.
            switch (_driveLastKind)
            {
                case 1: _driveMetresVanilla += moved; break;
                case 2: _driveMetresWaypoint += moved; break;
                case 3: _driveMetresBlind += moved; break;
            }
            _driveLastPosition = transform.position;
            _driveLastKind = kind;
            switch (kind)
            {
                case 1: _driveTicksVanilla++; break;
                case 2: _driveTicksWaypoint++; break;
                case 3: _driveTicksBlind++; break;
            }

            // The totals are static, so whichever settler's call first passes the deadline writes
            // the summary for everyone.
            if (Time.time < _nextDriveSummary)
            {
                return;
            }
            // On the very first pass the deadline is still 0. No log is written, and the counts so
            // far are dropped, so the first report covers a full fifteen-second window.
            bool emit = _nextDriveSummary > 0f;
            _nextDriveSummary = Time.time + 15f;
            if (emit)
            {
                Diagnostics.Log($"Innangard[drive]: 15s - navmesh {_driveTicksVanilla} tick(s)/{_driveMetresVanilla:0}m, " +
                    $"route waypoints {_driveTicksWaypoint} tick(s)/{_driveMetresWaypoint:0}m, " +
                    $"blind {_driveTicksBlind} tick(s)/{_driveMetresBlind:0}m");
            }
            // Every window starts from zero, whether or not it was logged.
            _driveTicksVanilla = 0;
            _driveTicksWaypoint = 0;
            _driveTicksBlind = 0;
            _driveMetresVanilla = 0f;
            _driveMetresWaypoint = 0f;
            _driveMetresBlind = 0f;
        }

        private const float WedgeStepDistance = 1.6f;
        private float _backOffBegan;
        private float _corneredUntil;
        private float _nextRecoveryRouteSearch;
        private float _nextRecoveryDoorSearch;
        // While this lies in the future a recovery search is still under way, and
        // the settler counts as still finding a way.
        private float _recoverySearchingUntil;
        // A goal whose full route search was refused, and until when that answer stands.
        private Vector3 _fullRouteRefusedGoal;
        private float _fullRouteRefusedUntil;

        private const float DefensiveThreatRadius = 10f;
        private const float DefensiveReleaseRadius = 4f;
        private const float DefensiveRetainRadius = 20f;
        private const float AggressiveAcquireRadius = 30f;
        private const float AggressiveRetainRadius = 45f;
        private const float FollowerTargetScanInterval = 0.45f;
        private const float SettlementAcquireRadius = 32f;
        private const float SettlementSelfAcquireRadius = 18f;
        private const float SettlementRetainRadius = 42f;
        private const float ResidentChaseLeash = 15f;
        private const float ResidentRetainRadius = 22f;
        private const float HunterChaseLeash = 25f;
        private const float MeleeSwapRange = 5f;
        private const float MixedNoLaneSeconds = 3f;
        private const float MixedBladeLatchSeconds = 20f;
        private float _mixedNoLaneSince;
        private const float RangedDanger = 4f;
        private const float RangedStandoff = 11f;
        private const float RangedReachFloor = 24f;
        private const float RangedReachCeiling = 40f;
        private const float BackOffStallSeconds = 1.6f;
        private const float BackOffGiveUpSeconds = 5f;
        private const float CorneredLatchSeconds = 4f;
        private const float BackOffOvershoot = 2f;
        private const float BackOffResumeGap = 0.75f;
        private const float PlayerYieldRadius = 1.3f;
        private const float PlayerYieldSeconds = 2f;
        private const float PlayerYieldCooldownSeconds = 2.5f;
        private const float PhysicalStallSeconds = 6f;
        private const float VerticalReachLimit = 2.5f;
        private const float ReverseCrossingGuardSeconds = 6f;
        private const float HostileDoorBlockRadius = 8f;
        private const float OpportunisticDoorRange = 3.2f;
        private const float AtTheDoorRange = 1.7f;
        private const float DoorChurnWindow = 4f;
        private const float DoorHeldOpen = 3f;
        private Door _lastClosed;
        private const float AlertedDoorCloseRange = 14f;
        private const float AlertedDoorHeldRadius = 1.2f;
        private const float CombatRouteFloor = 1.8f;
        private const float CombatRepathTolerance = 1.5f;
        private const float CombatRepathSeconds = 1.5f;
        private const float ChaseRouteDriftLimit = 8f;
        private const float ChaseRouteRefreshSeconds = 3f;
        private float _nextChaseRouteRefresh;
        private float _nextChaseNavReport;
        private const float CombatRepathRefreshDistance = 0.75f;
        private Vector3? _combatDryPoint;
        private float _nextCombatDrySearch;
        private float _nextWaterCombatReport;
        private float _waterHoldSince;
        private const float DoorRouteFloor = 2f;
        private const float PortalMissRetrySeconds = 3f;
        private const int MaxExitRouteChecks = 4;
        private const float DoorJudgementBudgetMilliseconds = 16f;
        private const float HuntBudgetMilliseconds = 12f;
        private const float DoorPortalWallBudgetMilliseconds = 8f;
        private const float FrameBudgetMilliseconds = 34f;
        private const float DoorApproachSearchMilliseconds = 6f;
        private const float UnreachableGiveUpSeconds = 6f;
        private const float UnreachableIgnoreSeconds = 15f;
        private const float WalledOffIgnoreSeconds = 45f;
        private bool _walledOffGateShut;
        private Character _holdCommitTarget;
        private float _holdCommitUntil;
        private float _skirmishSortieUntil;
        private const float UnarmedBreakOffRadius = 16f;
        private const float BodyMotionEpsilon = 0.3f;
        private const int CrossingBudget = 2;
        private const float CrossingBudgetSeconds = 40f;
        private const float CrossingErrandTolerance = 3f;
        private const float DefaultCrowdSpacing = 1.5f;
        private const float PlayerSpacingBonus = 0.6f;
        private const float PlayerPushWeight = 1.6f;
        private const float MaxCrowdDeflection = 0.85f;
        private const float CrowdVerticalReach = 1.6f;
        private bool _vanillaDriven;
        private bool _navigationOverride;
        private Vector3? _combatCommand;
        private float _lastCombatCommand;
        private Vector3 _engagementAnchor;
        private Vector3 _obstructionOrigin;
        private Vector3 _obstructionTarget;
        private float _obstructionCheckedAt;
        private bool _obstructionCached;
        private bool _obstructionValid;
        private float _nextPreyValidation;
        private float _nextShotSightReport;
        private const float ShotClearanceRadius = 0.045f;
        private const float RouteWanderSeconds = 12f;
        private const float RouteJitterRadius = 1f;
        private Vector3 _routeAnchor;
        private float _routeAnchorAt;
        private const float SameErrandWhileRouting = 4f;
        private const float SameErrandOtherwise = 1.25f;
        private const float ChaseThroughDoorShift = 25f;
        private float _nextInvalidTargetReport;
        private const float NoHeightGivenBelow = 20f;
        private DoorRoute _droppedDoorRoute;
        private Vector3 _droppedDoorRouteFor;
        private float _droppedDoorRouteAt;
        private const float DroppedDoorRouteSeconds = 4f;
        private const float RunsUntil = 8f;
        private const float EasesOffWithin = 2.5f;
        private const float GetsGoingOver = 0.4f;
        private const float MinimumPace = 0.55f;
        private const float LedgeDrop = 1.4f;
        private float _nextLedgeReport;
        private const float PlayerContactReach = 1.3f;
        private const float PlayerContactWidth = 1f;
        private const float PlayerPassSideLapse = 1.5f;
        private const float PlayerPassOutward = 0.3f;
        private float _playerPassSide;
        private float _nextPlayerPassReport;
        private const float LegAstray = 0.3f;
        private const float LegLookAhead = 1.2f;
        private Vector3 _unwatchedWasAt;
        private float _unwatchedStuckSince;
        private float _nextUnwatchedReport;
        private float _nextUnwatchedRouteCheck;
        private Vector3 _unwatchedRouteCheckFrom;
        private Vector3 _unwatchedRouteCheckTarget;
        private bool _unwatchedRouteCheckClear;
        private float _unwatchedBlockedSince;
        private float _nextUnwatchedBlockedRouteTry;
        private bool _walkingUnwatched;
        private const float ThroughTheGap = 3f;
        private float _nextNavRouteAsk;
        private float _navHoldUntil;
        private float _navFirstUntil;
        private float _nextNavRefusalReport;
        private float _navWarmUpSince;
        private Vector3 _navRefusedGoal;
        private Vector3 _navRefusedFrom;
        private float _navRefusedUntil;
        private Vector3 _navStallSpot;
        private int _navDoorsThisErrand;
        private Vector3 _navDoorsFor;
        private float _navDoorsSince;
        internal static int NavRoutesBegun;
        internal static int NavDoorRoutesBegun;
        internal static int NavRoutesWalked;
        internal static int NavDoorsCrossed;
        internal static int NavRoutesGivenUp;
        internal static int NavRoutesReasked;
        private const float NavRouteFloor = 2.5f;
        private const float NavStallSeconds = 4f;
        private const float NavGivenUpSeconds = 12f;
        private const int NavDoorsPerErrand = 8;
        private const float NavSweepReach = 40f;
        private float _nextShutProbe;
        internal static int NavDoorsShut;
        private const float OwnRouteFloor = 6f;
        private const float DoorApproachPendingPatience = 1.5f;
        private float _doorApproachPendingSince;
        private int _doorHuntFailures;
        private Vector3 _doorHuntFailedFor;
        private const float DoorHuntBackoffCeiling = 4.5f;
        private const int PlannerFailuresBeforeRest = 6;
        private const float PlannerFailureWindow = 20f;
        private const float PlannerRestSeconds = 6f;
        private int _plannerFailures;
        private float _plannerFailuresSince;
        private float _plannerRestUntil;
        private const float PortalMemoSeconds = 3f;
        private const float PortalMemoMove = 2f;
        private const float ProvenUnreachableSeconds = 30f;
        private const float ProvenUnreachableMove = 2.5f;
        private const float ApproachRejectedSeconds = 12f;
        private const float NavmeshApproachCeiling = 200f;
        private const float SearchTimedOutSeconds = 8f;
        private const float NavmeshApproachAskEvery = 4f;
        private const float GateNavmeshAskEvery = 2f;
        private float _nextNavmeshApproachAsk;
        private const float DoorLeafMinimumHeight = 0.75f;
        private const float TooCloseToRoute = 3f;
        private int _recoveryFailures;
        private Vector3 _recoveryFailedFor;
        private const float RecoveryBackoffCeiling = 6f;
        private const float SlotWaitSeconds = 0.5f;
        private bool _recoveryWaitedForSlot;
        private const float SomebodyNear = 128f;
        private bool _nobodyNear;
        private float _nextDeadEndReport;
        private const float DeadEndShortOf = 6f;
        private const float HopOverHeight = 0.6f;
        private float _nextAwayCrossingReport;
        private const float RoofSampleSpacing = 1f;
        private const int RoofMostSamples = 40;
        private bool _roofLineValid;
        private float _roofLineCheckedAt;
        private Vector3 _roofLineTarget;
        private Vector3 _roofLineOrigin;
        private bool _roofLineCached;
        private float _nextRoofLineReport;
        private const float WaterSampleSpacing = 2f;
        private bool _waterValid;
        private float _waterCheckedAt;
        private Vector3 _waterTarget;
        private Vector3 _waterOrigin;
        private bool _waterCached;
        internal bool MaySwim;
        private const float WetLegReach = 4f;
        private Vector3 _firstWetCorner;
        private int _firstWetIndex;
        private float _nextWetReport;
        private float _nextHeldReport;
        private float _portalCheckedAt;
        private bool _portalCached;
        private const float PortalMouth = 1.1f;
        private Vector3 _roofCachedAt;
        private Vector3 _portalCachedAt;
        private const float RoofLipHeight = 0.4f;
        private float _nextRefusedLegReport;
        private float _nextRoofCheck;
        private bool _onARoof;
        private Vector3 _roofEscapePoint;
        private bool _roofEscapeActive;
        private float _nextRoofComplaint;
        private float _roofCheckedAt;
        private bool _roofCached;
        private float _swimCheckedAt;
        private bool _swimCached;
        /// <summary>
        /// Horizontal reach that counts as standing on a route step, in StandingAtStallTarget.
        /// </summary>
        private const float ReachedWaypoint = 0.72f;
        private const float ReachedCorner = 0.55f;
        private const float CornerAlignPatience = 2.5f;
        private float _aligningSince;
        private const float WalkRoundABuilding = 30f;
        private const float DoorEntryArrivalTolerance = 0.3f;
        private const float ObstructionProbeRadius = 0.32f;
        private const float ObstructionTargetMargin = 0.75f;
        private const float LeafWaitSeconds = 1.25f;
        private const float LeafWaitLimitSeconds = 5f;
        private const float LeafReplanIntervalSeconds = 0.75f;
        private const int LeafReplanAttempts = 3;
        private const float CrossingStallSeconds = 2.5f;
        private const float LeafClearanceMargin = 0.5f;
        private const float LeafClearanceMaxDepth = 3.5f;
        private const float LeafClearanceSeconds = 3f;
        private const float BlockingDistance = 1.45f;
        private const float StuckForSeconds = 1.1f;
        private const float StepAsideDistance = 1.65f;
        private const float YieldSeconds = 0.75f;
        private const float YieldCooldownSeconds = 1.8f;
        private const float ClimbAboveErrand = 1.5f;
        private float _nextClimbReport;
        private float _climbRouteAskedAt;
        private Vector3 _climbRouteAskedFor;
        private bool _climbRouteExists;
        private const float NavmeshAnswersWithin = 32f;
        private float _nextFarClimbReport;
        private const float NoseReach = 3f;
        private bool _noseValid;
        private float _noseCheckedAt;
        private Vector3 _noseTarget;
        private Vector3 _noseOrigin;
        private bool _noseCached;
        private string _noseBlocker;
        private const float LaneSeekBand = 4f;
        private const float LaneSeekKeep = 4f;
        private const float LaneSeekRetry = 1f;
        private bool _laneSeekIsStep;
        private bool _hasLaneSeekPoint;
        private Vector3 _laneSeekPoint;
        private float _laneSeekUntil;
        private float _nextLaneSeek;
        private const float RoutingFailsAfter = 3f;
        private float _routingFailingSince;
        private const float UnreachableQuarrySetAside = 60f;
        private const float LongestQuarrySetAside = 600f;
        private Character _quarryReached;
        private Character _stallTarget;
        private float _stallClosest;
        private float _stallHealth;
        private float _stallSince;
        private const float StallGiveUpSeconds = 20f;
        private float _lastRouteProgress;
        private const float RouteProgressCounts = 8f;
        private const float WatchPostLeash = 3f;
        private const float WatchPostLevel = 1.5f;
        private const float WatchPostNoShotSeconds = 4f;
        private const float WatchPostIgnoreSeconds = 6f;
        private float _watchNoShotSince;
        private Character _anchoredTo;
        private const float HunterStandsAndFightsWithin = 15f;
        /// <summary>
        /// Height difference still accepted as arriving. StandingAtStallTarget uses it against the
        /// route step.
        /// </summary>
        internal const float ArrivalHeight = 1.9f;
        private float _nextHop;
        private const float HopAfterStill = 1f;
        private const float HopEvery = 2f;
        private const float HopAsideAfterStill = 3f;
        private float _nextSnagNote;
        private float _nextShutDoorHandOff;
        private Door _pressedAgainst;
        private float _pressedAgainstUntil;
        private float _nextDoorSkipReport;
        private const float DoorOnLegWithin = 1.2f;
        private float _fleeingUntil;
        private const float FleeLeadAtDoor = 1f;
        private float _diagNext;
        private float _diagSampleAt;
        private float _diagStillAt;
        private float _diagNextProbe;
        private Vector3 _diagPosition;
        private Vector3 _diagAnchor;
        private string _diagState;
        private bool _diagStarted;
        private bool _diagForce;
        private bool _diagProbe;
        private int _diagRequests;
        private int _diagChanges;
        private int _diagClears;
        private int _diagResets;
        private int _diagTicks;
        private int _diagCrowdTicks;
        private float _diagAiMs;
        private float _diagWorstMs;
        private bool _onLadderLeg;
        private LadderLeg _ladderLeg;
        private float _ladderLegUntil;
        private float _nextLadderSearch;
        private float _nextLadderReport;
        private const float LadderLevelGap = 2.5f;
        private const float LadderSearchRadius = 40f;
        private const float LadderWalkSeconds = 45f;
        private const float StepLadderReach = 12f;
        internal static int NavLadderRoutesBegun;

        /// <summary>
        /// Checks run in a fixed order. A refused errand blocks. An undriven destination does not.
        /// With a target, a door or recovery route in hand does not block. A physical stall always
        /// does. Otherwise the target counts as blocked once it has gone unreached past the
        /// progress allowance.
        /// </summary>
        internal bool PathBlocked
        {
            get
            {
                // A refused errand is a block at once, not after the stall timer.
                if (_controller != null && _controller.LastErrandRefused)
                {
                    return true;
                }

                // A destination the controller does not drive through us is not
                // judged here.
                if (_controller != null && _controller.HasUndrivenDestination)
                {
                    return false;
                }

                if (_moveTarget.HasValue)
                {
                    // A door or recovery route in hand beats the timer. It already cost
                    // a real search to find.
                    if (_doorRoute != null || _recoveryRoute != null)
                    {
                        return false;
                    }
                    if (!PhysicallyStalled)
                    {
                        // A searched path of more than one point gets 15 s without getting closer.
                        // A direct walk, or a path of one point, gets 4.5 s.
                        float allowance = m_path != null && m_path.Count > 1 ? 15f : 4.5f;
                        // Example: on a direct walk, with _progressTime 5 s old and the target not
                        // reached, 5 > 4.5 gives true. On a multi-point path the same 5 s gives
                        // false.
                        return !StandingAtTarget() && Time.time - _progressTime > allowance;
                    }
                    return true;
                }

                return false;
            }
        }

        // The body has not moved (on a route: the route anchor has not advanced)
        // for six seconds while it still has a target it is not standing at.
        private bool PhysicallyStalled
        {
            get
            {
                // On a route the body can keep moving while the route anchor stands still, so
                // progress is judged by the anchor. Off a route it is judged by the body's last
                // movement.
                float routeProgress = OnRoute ? _routeAnchorAt : _bodyMovedAt;
                // With a target, unmoved for more than six seconds and not standing at the aim
                // point: all three together make a stall.
                return _bodyTracked
                    && _moveTarget.HasValue
                    && Time.time - routeProgress > 6f
                    // "Stopped moving" and "finished" are not the same.
                    && !StandingAtStallTarget();
            }
        }

        // A door or recovery route is being walked.
        private bool OnRoute
        {
            get { return _doorRoute != null || _recoveryRoute != null; }
        }

        private bool StandingAtStallTarget()
        {
            // The active step is the aim point on a route. Without this, arriving ON a step
            // read as stalled, because the actor stops short of the step and the step is the
            // only thing it is aiming at.
            if ((_doorRoute != null || _recoveryRoute != null) && _moveTarget.HasValue)
            {
                // Within 0.72 m across and 1.9 m in height of the current step counts as there.
                // Example: 0.6 m away and 1 m lower is arrived; 0.8 m away is not.
                return Utils.DistanceXZ(transform.position, _moveTarget.Value) <= ReachedWaypoint
                    && Mathf.Abs(transform.position.y - _moveTarget.Value.y) <= ArrivalHeight;
            }
            return StandingAtTarget();
        }

        /// <summary>
        /// Gives a readable cause in this order: refusal, no destination, physical stall, and
        /// otherwise the time since the last progress.
        /// </summary>
        internal string PathBlockedWhy
        {
            get
            {
                if (_controller != null && _controller.LastErrandRefused)
                {
                    return "errand refused";
                }

                if (!_moveTarget.HasValue)
                {
                    return "no destination";
                }

                if (PhysicallyStalled)
                {
                    return $"body still for {Time.time - _bodyMovedAt:0.0}s";
                }

                return $"no closer for {Time.time - _progressTime:0.0}s";
            }
        }

        // How close counts as arrived: the stop distance, never less than a small
        // floor that is wider when running, plus a margin.
        private float ArrivalRadius
        {
            // Example: stop distance 0 while walking gives max(0, 0.5) + 0.35 = 0.85. Running
            // gives 1.35. A stop distance of 2 gives 2.35 either way.
            get { return Mathf.Max(_stopDistance, _run ? 1f : 0.5f) + 0.35f; }
        }

        private string NavigationActor
        {
            get
            {
                // The controller's panel name, or the GameObject name when there is no controller.
                return _controller != null ? _controller.PanelName : gameObject.name;
            }
        }

        // Horizontal distance to the hostile target, or float.MaxValue when there is none.
        internal float HostileTargetDistance
        {
            get
            {
                if (!HasHostileTarget())
                {
                    return float.MaxValue;
                }

                // Horizontal only, so a target straight above or below reads as close.
                return Utils.DistanceXZ(transform.position, m_targetCreature.transform.position);
            }
        }

        internal string NavigationState
        {
            get
            {
                // Precedence: combat, then walking unseen, door route, recovery route, vanilla
                // drive, path failure, plain walking, and lastly held or loose. The first match
                // wins.
                if (HasHostileTarget())
                {
                    return "combat";
                }

                if (_walkingUnwatched)
                {
                    return "unseen";
                }

                if (_doorRoute != null)
                {
                    return "door";
                }

                if (_recoveryRoute != null)
                {
                    // A recovery route from the navmesh reads as ordinary walking. Any other
                    // recovery route reads as a detour.
                    return _recoveryRoute.FromNavmesh ? "walking" : "detour";
                }

                if (_vanillaDriven)
                {
                    return "vanilla";
                }

                if (_pathFailing)
                {
                    return "no-path";
                }

                if (_moveTarget.HasValue)
                {
                    return "walking";
                }

                return _holdPosition ? "held" : "loose";
            }
        }

        // Fills `into` with the points the settler still means to walk and returns
        // which source they came from: 0 none, 1 exterior recovery route, 2 door
        // route, 3 planned path, 4 ship helm.
        internal int CollectPlannedPath(List<Vector3> into, out Vector3 errand, out bool hasErrand)
        {
            // The caller's list is always cleared first, so whatever it held before is lost even
            // when 0 is returned.
            into.Clear();
            // At a ship's helm the helm decides everything. With a steer target the path is ship
            // position then target (source 4). Without one the list stays empty, the errand is the
            // settler's own position, and the result is 0.
            Ship helmShip = _controller?.HelmShip;
            if (helmShip != null) {
                hasErrand = ShipHelm.TryGetSteerTarget(helmShip, out errand);
                if (hasErrand) {
                    into.Add(helmShip.transform.position);
                    into.Add(errand);
                    return 4;
                }
                errand = transform.position;
                return 0;
            }
            hasErrand = _requestedTarget.HasValue || _moveTarget.HasValue;
            // The errand is the requested target if there is one, otherwise the move target,
            // otherwise the settler's own position. hasErrand is false only in that last case.
            errand = _requestedTarget ?? _moveTarget ?? transform.position;
            if (_doorRoute != null)
            {
                if (_doorRoute.Approach != null)
                {
                    // A negative approach index is clamped to 0. The door's Entry and Exit are
                    // always added after the remaining approach points, even when Approach is
                    // null.
                    for (int i = Mathf.Max(0, _doorRoute.ApproachIndex); i < _doorRoute.Approach.Count; i++)
                    {
                        into.Add(_doorRoute.Approach[i]);
                    }
                }

                into.Add(_doorRoute.Entry);
                into.Add(_doorRoute.Exit);
                return 2;
            }

            if (_recoveryRoute != null && _recoveryRoute.Points != null)
            {
                for (int i = Mathf.Max(0, _recoveryRoute.Index); i < _recoveryRoute.Points.Count; i++)
                {
                    into.Add(_recoveryRoute.Points[i]);
                }
                // A recovery route with no Points list falls through to the checks below.
                return _recoveryRoute.FromNavmesh ? 3 : 1;
            }

            // The path preview draws what the actor would walk, and the actor walks its
            // searched route, not a straight line to its goal.
            if (hasErrand && m_path != null && m_path.Count > 0)
            {
                into.AddRange(m_path);
                return 3;
            }

            // The bare target is added so something can still be drawn, but the return stays 0,
            // meaning no planned route.
            if (_moveTarget.HasValue)
            {
                into.Add(_moveTarget.Value);
            }

            return 0;
        }

        internal bool TryGetMoveTarget(out Vector3 target)
        {
            // The out value is zero whenever there is no target, so callers must check the return.
            target = _moveTarget ?? Vector3.zero;
            return _moveTarget.HasValue;
        }

        // Horizontal distance to the point the settler is being steered at, or -1
        // when it has none.
        internal float DistanceToMoveTarget
        {
            get
            {
                if (!_moveTarget.HasValue)
                {
                    return -1f;
                }

                return Utils.DistanceXZ(transform.position, _moveTarget.Value);
            }
        }

        // The creature the body is currently committed to harming, or null.
        internal Character CurrentHostileTarget
        {
            get { return HasHostileTarget() ? m_targetCreature : null; }
        }

        internal void SetNavigationOverride(bool value)
        {
            _navigationOverride = value;
        }

        // Projects the desired point onto walkable ground for this settler.
        internal bool TryFindNavigationPoint(Vector3 desired, float radius, out Vector3 point)
        {
            return CivilPathPlanner.TryProjectWalkPoint(desired, transform, out point, false);
        }

        // True while both the previous and the new chase point lie on the exit side
        // of the door being crossed.
        private bool ChaseStillBeyondDoor(Vector3 previous, Vector3 point, float shifted)
        {
            DoorRoute door = _doorRoute;
            // Needs a door route with a door and a live target. A chase point that moved more than
            // 25 m since the last one never counts as still beyond.
            if (door == null || door.Door == null || m_targetCreature == null || shifted > ChaseThroughDoorShift)
            {
                return false;
            }

            Vector3 centre = door.Door.transform.position;
            // The exit's side of the door plane fixes which sign means "beyond". An exit within
            // 0.01 of the plane gives no usable side.
            float doorSide = Vector3.Dot(door.Normal, door.Exit - centre);
            if (Mathf.Abs(doorSide) < 0.01f)
            {
                return false;
            }

            // Both points must share the exit's sign. Example: normal along +z with the exit at z
            // +1 means the positive side is beyond. Chase points at z +3 then +5 give true, but a
            // new point at z -0.5 gives false.
            return Mathf.Sign(Vector3.Dot(door.Normal, point - centre)) == Mathf.Sign(doorSide) &&
                Mathf.Sign(Vector3.Dot(door.Normal, previous - centre)) == Mathf.Sign(doorSide);
        }

        // Refuses NaN and infinite coordinates and heights far outside the world.
        internal static bool IsPlausibleNavigationTarget(Vector3 point)
        {
            // Each axis must be finite, and the height must lie within 1024 of zero. A point at y
            // 1500 is refused even when all its values are finite.
            return !float.IsNaN(point.x) && !float.IsInfinity(point.x) &&
                !float.IsNaN(point.y) && !float.IsInfinity(point.y) &&
                !float.IsNaN(point.z) && !float.IsInfinity(point.z) &&
                Mathf.Abs(point.y) <= 1024f;
        }
    }
}
