/*
 * Holds the walking state of a settler built on the engine's MonsterAI: the pending errand, the
 * point actually being driven, route and stall timers, tuning constants, and a few static geometry
 * checks for doors and palisades. MoveTo is the entry point for walking. It screens the target and
 * records it as the requested errand, then either keeps an active door or recovery route, returns
 * early when a dropped door route takes the point, or replaces the drive target and resets
 * progress tracking. PathBlocked, PathBlockedWhy, NavigationState and CollectPlannedPath all read
 * the same fields, so their answers depend on which route, if any, is set. NoteDriver keeps
 * per-drive-kind tick and distance tallies in static fields shared by every settler and logs them
 * in fifteen-second windows when diagnostics are on.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace Innangard
{
    internal sealed partial class SettlerAI : MonsterAI
    {
        /// <summary>
        /// Lateral metres a door crossing may sit off the door's centre line before
        /// DoorPortalLanePenalty starts charging. Beyond that, the charge is the excess squared
        /// times DoorPortalLaneEdgeCost.
        /// </summary>
        private const float DoorPortalLaneComfort = 0.45f;
        private const float DoorPortalLaneEdgeCost = 12f;
        private const float DoorCrossingReservationSeconds = 8f;

        /// <summary>
        /// May be null. Every read in the members here checks it first, falling back to the
        /// GameObject name or treating the errand as not refused.
        /// </summary>
        private SettlerController _controller;

        /// <summary>
        /// The last errand passed to MoveTo, stored on every accepted call even when an active
        /// route is kept. MoveTo measures target shift against it, and CollectPlannedPath prefers
        /// it over _moveTarget when reporting the errand.
        /// </summary>
        private System.Nullable<UnityEngine.Vector3> _requestedTarget;
        private float _requestedStopDistance;
        private bool _requestedRun;

        /// <summary>Where the engine walks us and how close counts as arrived.</summary>
        private System.Nullable<UnityEngine.Vector3> _moveTarget;
        /// <summary>
        /// _stopDistance and _run feed ArrivalRadius. MoveTo replaces both together with
        /// _moveTarget on every accepted call.
        /// </summary>
        private float _stopDistance;
        private bool _run;

        /// <summary>
        /// Cleared by every accepted MoveTo. NavigationState reports "held" only when this is set
        /// and no earlier state applies.
        /// </summary>
        private bool _holdPosition;

        /// <summary>
        /// MoveTo resets this to false when the errand changes or no drive target existed. While it
        /// is set and no route or vanilla drive is active, NavigationState reads "no-path".
        /// </summary>
        private bool _pathFailing;
        private float _nextPathRetry;
        private float _nextDoorTry;
        private float _nextDoorProbe;
        private float _nextDoorMaintenance;

        /// <summary>
        /// _progressTime is the stamp PathBlocked and PathBlockedWhy compare against their
        /// no-progress deadlines. MoveTo resets progress only for a new errand, so nudging the same
        /// target does not restart the clock.
        /// </summary>
        private float _progressDistance;
        private float _progressTime;

        /// <summary>
        /// Body tracking behind PhysicallyStalled. _bodyMovedAt is the last time the body counted
        /// as moving, and the stall check always answers false until _bodyTracked is set.
        /// </summary>
        private UnityEngine.Vector3 _lastBodyPosition;
        private float _bodyMovedAt;
        private bool _bodyTracked;

        private float _nextTargetScan;

        private float _yieldUntil;
        private float _yieldCooldownUntil;
        private UnityEngine.Vector3 _yieldPoint;

        private float _playerYieldSince;
        private float _playerYieldCooldownUntil;

        /// <summary>
        /// A non-null _doorRoute or _recoveryRoute means the resident walks route waypoints rather
        /// than the engine path. PathBlocked then never blames lack of progress, and MoveTo keeps
        /// the route for same-errand requests.
        /// </summary>
        private SettlerAI.DoorRoute _doorRoute;
        private bool _doorApproachRecoveryStarted;

        private Door _partialDoor;
        private List<UnityEngine.Vector3> _partialPoints;
        private float _partialRemaining;
        private int _lastPartialDoorId;
        private float _lastPartialAt;
        private const float PartialRepeatWindow = 40f;
        private const float PartialRepeatSetAside = 20f;
        private const float WideDoorBand = 16f;
        private const float LeavingGateRadius = 120f;
        private const float LeavingInnerDoorCost = 400f;
        /// <summary>
        /// StillFindingAWay counts a queued search as still working out a route.
        /// </summary>
        private bool _doorApproachSearchPending;

        private SettlerAI.WaypointRoute _recoveryRoute;
        private float _nextDoorRouteSearch;
        private float _nextChaseReport;
        private int _lastCrossedDoorId;
        private float _lastCrossedEntrySide;
        private float _lastCrossedAt;
        private UnityEngine.Vector3 _crossingErrand;
        private int _crossingsSpent;
        private float _crossingBudgetUntil;
        private float _nextCrossingBudgetReport;
        private float _wanderCheckedAt;
        private UnityEngine.Vector3 _wanderTarget;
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
        private UnityEngine.Vector3 _backOffPoint;
        private UnityEngine.Vector3 _backOffLastPosition;
        private UnityEngine.Vector3 _retreatLastPosition;
        private UnityEngine.Vector3 _backOffLastForward;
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
        private UnityEngine.Vector3 _crossedFrom;
        /// <summary>
        /// The drive tallies are static, so they are summed over every settler, and one shared
        /// timer decides when the fifteen-second summary is printed.
        /// </summary>
        private static int _driveTicksVanilla;
        private static int _driveTicksWaypoint;
        private static int _driveTicksBlind;
        private static float _driveMetresVanilla;
        private static float _driveMetresWaypoint;
        private static float _driveMetresBlind;
        private static float _nextDriveSummary;
        /// <summary>
        /// Per resident: where this settler stood and which drive kind it used at its last
        /// NoteDriver call, so the distance covered since then is credited to that earlier kind.
        /// </summary>
        private UnityEngine.Vector3 _driveLastPosition;
        private int _driveLastKind;
        private const float WedgeStepDistance = 1.6f;
        private float _backOffBegan;
        private float _corneredUntil;
        private float _nextRecoveryRouteSearch;
        private float _nextRecoveryDoorSearch;
        /// <summary>
        /// StillFindingAWay stays true until Time.time passes this stamp, even with no route set.
        /// </summary>
        private float _recoverySearchingUntil;
        private UnityEngine.Vector3 _fullRouteRefusedGoal;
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

        /// <summary>The last door this resident closed behind themselves.</summary>
        private Door _lastClosed;
        private const float AlertedDoorCloseRange = 14f;
        private const float AlertedDoorHeldRadius = 1.2f;
        private const float CombatRouteFloor = 1.8f;
        private const float CombatRepathTolerance = 1.5f;
        private const float CombatRepathSeconds = 1.5f;
        private const float CombatRepathRefreshDistance = 0.75f;
        private System.Nullable<UnityEngine.Vector3> _combatDryPoint;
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
        /// <summary>
        /// NavigationState reports "vanilla" only when no hostile target, unseen walk, door route
        /// or recovery route outranks it.
        /// </summary>
        private bool _vanillaDriven;
        private bool _navigationOverride;
        private System.Nullable<UnityEngine.Vector3> _combatCommand;
        private float _lastCombatCommand;
        private UnityEngine.Vector3 _engagementAnchor;
        private UnityEngine.Vector3 _obstructionOrigin;
        private UnityEngine.Vector3 _obstructionTarget;
        private float _obstructionCheckedAt;
        private bool _obstructionCached;
        private bool _obstructionValid;
        private float _nextPreyValidation;
        private float _nextShotSightReport;
        private const float ShotClearanceRadius = 0.045f;
        private const float RouteWanderSeconds = 12f;
        private const float RouteJitterRadius = 1f;
        private UnityEngine.Vector3 _routeAnchor;
        private float _routeAnchorAt;
        private const float SameErrandWhileRouting = 4f;
        private const float SameErrandOtherwise = 1.25f;
        private const float ChaseThroughDoorShift = 25f;
        private float _nextInvalidTargetReport;
        private SettlerAI.DoorRoute _droppedDoorRoute;
        private UnityEngine.Vector3 _droppedDoorRouteFor;
        private float _droppedDoorRouteAt;
        private const float DroppedDoorRouteSeconds = 4f;
        private const float RunsUntil = 8f;
        private const float EasesOffWithin = 2.5f;
        private const float GetsGoingOver = 0.4f;
        private const float MinimumPace = 0.55f;
        private const float LedgeDrop = 1.4f;
        private float _nextLedgeReport;
        private UnityEngine.Vector3 _unwatchedWasAt;
        private float _unwatchedStuckSince;
        private float _nextUnwatchedReport;
        private float _nextUnwatchedRouteCheck;
        private UnityEngine.Vector3 _unwatchedRouteCheckFrom;
        private UnityEngine.Vector3 _unwatchedRouteCheckTarget;
        private bool _unwatchedRouteCheckClear;
        private float _unwatchedBlockedSince;
        private float _nextUnwatchedBlockedRouteTry;
        /// <summary>
        /// Ranks above door and recovery routes in NavigationState, which reports it as "unseen".
        /// </summary>
        private bool _walkingUnwatched;
        private const float ThroughTheGap = 3f;
        private const float OwnRouteFloor = 6f;
        private const float DoorApproachPendingPatience = 1.5f;
        private float _doorApproachPendingSince;
        private int _doorHuntFailures;
        private UnityEngine.Vector3 _doorHuntFailedFor;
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
        private UnityEngine.Vector3 _recoveryFailedFor;
        private const float RecoveryBackoffCeiling = 6f;
        private const float RoofSampleSpacing = 1f;
        private const int RoofMostSamples = 40;
        private bool _roofLineValid;
        private float _roofLineCheckedAt;
        private UnityEngine.Vector3 _roofLineTarget;
        private UnityEngine.Vector3 _roofLineOrigin;
        private bool _roofLineCached;
        private float _nextRoofLineReport;
        private const float WaterSampleSpacing = 2f;
        private bool _waterValid;
        private float _waterCheckedAt;
        private UnityEngine.Vector3 _waterTarget;
        private UnityEngine.Vector3 _waterOrigin;
        private bool _waterCached;
        internal bool MaySwim;
        private float _portalCheckedAt;
        private bool _portalCached;
        private const float PortalMouth = 1.1f;
        private float _nextRoofCheck;
        private bool _onARoof;
        private UnityEngine.Vector3 _roofEscapePoint;
        private bool _roofEscapeActive;
        private float _nextRoofComplaint;
        private float _roofCheckedAt;
        private bool _roofCached;
        private float _swimCheckedAt;
        private bool _swimCached;
        /// <summary>
        /// Horizontal arrival tolerance on a route waypoint, used by StandingAtStallTarget together
        /// with ArrivalHeight for the vertical gap.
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
        private UnityEngine.Vector3 _climbRouteAskedFor;
        private bool _climbRouteExists;
        private const float LaneSeekBand = 4f;
        private const float LaneSeekKeep = 4f;
        private const float LaneSeekRetry = 1f;
        private bool _hasLaneSeekPoint;
        private UnityEngine.Vector3 _laneSeekPoint;
        private float _laneSeekUntil;
        private float _nextLaneSeek;
        private const float RoutingFailsAfter = 3f;
        private float _routingFailingSince;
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
        internal const float ArrivalHeight = 1.9f;

        private float _nextHop;
        private const float HopAfterStill = 1f;
        private const float HopEvery = 2f;
        private float _nextSnagNote;
        private float _nextShutDoorHandOff;
        private Door _pressedAgainst;
        private float _pressedAgainstUntil;
        private float _nextDoorSkipReport;

        private float _fleeingUntil;
        private const float FleeLeadAtDoor = 1f;

        private float _diagNext;
        private float _diagSampleAt;
        private float _diagStillAt;
        private float _diagNextProbe;
        private UnityEngine.Vector3 _diagPosition;
        private UnityEngine.Vector3 _diagAnchor;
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

        /// <summary>
        /// StillFindingAWay counts a ladder leg as route work. MoveTo clears it on a new errand.
        /// </summary>
        private bool _onLadderLeg;
        private SettlerAI.LadderLeg _ladderLeg;
        private float _ladderLegUntil;
        private float _nextLadderSearch;
        private float _nextLadderReport;

        private const float LadderLevelGap = 2.5f;
        private const float LadderSearchRadius = 40f;
        private const float LadderWalkSeconds = 45f;
        private const float StepLadderReach = 12f;

        /// <summary>
        /// Records which drive kind moved the resident this tick: 1 engine navmesh, 2 route
        /// waypoints, 3 blind. Any other value tallies no ticks but still becomes the kind credited
        /// next time.
        /// </summary>
        private void NoteDriver(int kind)
        {
            // All bookkeeping, including the last position, is skipped when diagnostics are off.
            if (!Diagnostics.Enabled) return;
            // A step farther than a walk in one tick is a rehome or a port, not ground covered.
            float moved = _driveLastPosition.sqrMagnitude > 0.01f
                ? Utils.DistanceXZ(((Component)this).transform.position, _driveLastPosition) : 0f;
            // Because _driveLastPosition starts at the world origin, the very first call measures
            // nothing (the sqrMagnitude test above yields 0) rather than the distance from the
            // origin.
            if (moved > 8f) moved = 0f;
            // Distance goes to the kind recorded on the previous call, because that driver covered
            // it. For example, a waypoint tick followed by a navmesh tick adds the gap to the
            // waypoint total.
            switch (_driveLastKind)
            {
                case 1: _driveMetresVanilla += moved; break;
                case 2: _driveMetresWaypoint += moved; break;
                case 3: _driveMetresBlind += moved; break;
            }
            _driveLastPosition = ((Component)this).transform.position;
            _driveLastKind = kind;
            switch (kind)
            {
                case 1: _driveTicksVanilla++; break;
                case 2: _driveTicksWaypoint++; break;
                case 3: _driveTicksBlind++; break;
            }
            if (UnityEngine.Time.time < _nextDriveSummary) return;
            // The summary timer is shared. The first call to get here (timer still zero) only arms
            // it and throws away the partial counts, so the first printed window covers a full 15
            // s.
            bool first = _nextDriveSummary <= 0f;
            _nextDriveSummary = UnityEngine.Time.time + 15f;
            if (!first)
                Diagnostics.Log("Innangard[drive]: 15s - navmesh " + _driveTicksVanilla + " tick(s)/" + _driveMetresVanilla.ToString("0") + "m, "
                    + "route waypoints " + _driveTicksWaypoint + " tick(s)/" + _driveMetresWaypoint.ToString("0") + "m, "
                    + "blind " + _driveTicksBlind + " tick(s)/" + _driveMetresBlind.ToString("0") + "m");
            // Counters reset after each window, printed or not, so each log line covers only the
            // preceding interval.
            _driveTicksVanilla = 0; _driveTicksWaypoint = 0; _driveTicksBlind = 0;
            _driveMetresVanilla = 0f; _driveMetresWaypoint = 0f; _driveMetresBlind = 0f;
        }

        /// <summary>
        /// A door crossing lets this resident through when no lease is active or when it already
        /// holds that lease. Only an active lease held by someone else refuses.
        /// </summary>
        internal static bool DoorCrossingLeaseAllows(bool active, bool sameOwner)
        {
            return !active || sameOwner;
        }

        internal static float DoorPortalLaneOffset(
            UnityEngine.Vector3 entry,
            UnityEngine.Vector3 exit,
            UnityEngine.Vector3 centre,
            UnityEngine.Vector3 normal)
        {
            // The lateral axis runs across the doorway, perpendicular to its normal. A vertical
            // normal crosses with up to give a zero vector, which normalizes to zero, so the
            // offset is reported as 0.
            UnityEngine.Vector3 lateral = UnityEngine.Vector3.Cross(UnityEngine.Vector3.up, normal).normalized;
            if (lateral.sqrMagnitude < 0.01f)
                return 0f;
            // Averages how far entry and exit sit to either side of the centre, with sides folded
            // by the absolute value. For example, entry 0.3 m left and exit 0.9 m right give (0.3
            // + 0.9) / 2 = 0.6 m.
            return (UnityEngine.Mathf.Abs(UnityEngine.Vector3.Dot(entry - centre, lateral))
                + UnityEngine.Mathf.Abs(UnityEngine.Vector3.Dot(exit - centre, lateral))) * 0.5f;
        }

        internal static float DoorPortalLanePenalty(
            UnityEngine.Vector3 entry,
            UnityEngine.Vector3 exit,
            UnityEngine.Vector3 centre,
            UnityEngine.Vector3 normal)
        {
            // Offsets within the comfortable lane are free; beyond it the cost grows with the square.
            const float laneComfort = DoorPortalLaneComfort;
            const float perMetreOverComfort = DoorPortalLaneEdgeCost;
            float offset = DoorPortalLaneOffset(entry, exit, centre, normal);
            // With the 0.6 m offset above, excess is 0.6 − 0.45 = 0.15 and the penalty is 0.15² ×
            // 12 = 0.27. A 1.45 m offset costs 1² × 12 = 12.
            float excess = UnityEngine.Mathf.Max(0f, offset - laneComfort);
            return excess * excess * perMetreOverComfort;
        }

        internal static bool PalisadeBetween(UnityEngine.Vector3 from, UnityEngine.Vector3 to)
        {
            // Casts from one metre above the start point to one metre above the end, so only
            // obstacles crossing that raised line are tested.
            UnityEngine.Vector3 eye = from + UnityEngine.Vector3.up * 1.0f;
            UnityEngine.Vector3 along = (to + UnityEngine.Vector3.up) - eye;
            float length = along.magnitude;
            // Points closer than half a metre are never treated as separated, which also avoids
            // normalizing a near-zero direction.
            if (length < 0.5f)
                return false;
            // Hits go into the shared static PalisadeHits buffer, and only the first n entries are
            // read. Their order does not matter, because any qualifying hit answers true.
            int n = UnityEngine.Physics.RaycastNonAlloc(eye, along / length, PalisadeHits,
                length, CivilPathPlanner.ObstacleMask, UnityEngine.QueryTriggerInteraction.Ignore);
            for (int i = 0; i < n; i++)
            {
                // Colliders without a Piece in their parents are skipped. A piece qualifies when
                // its GameObject name contains "stake" or "palisade", ignoring case.
                Piece p = PalisadeHits[i].collider != null ? PalisadeHits[i].collider.GetComponentInParent<Piece>() : null;
                if (p == null)
                    continue;
                string name = p.gameObject.name;
                if (name.IndexOf("stake", StringComparison.OrdinalIgnoreCase) < 0
                    && name.IndexOf("palisade", StringComparison.OrdinalIgnoreCase) < 0)
                    continue;
                return true;
            }
            return false;
        }

        /// <summary>Whether a door leaf is one of the settlement's outer gates.</summary>
        private static bool IsOuterGate(Door door)
        {
            // Any door whose GameObject name contains "gate" in any case qualifies, so the answer
            // rests entirely on object naming.
            return door != null && ((Component)door).gameObject.name.IndexOf("gate", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>True while this resident is still sorting out where a missing route goes — a door
        /// search queued, a door route armed, a ladder leg under way, or inside the recovery search window.</summary>
        internal bool StillFindingAWay
        {
            get { return _doorApproachSearchPending || _doorRoute != null
                || _onLadderLeg || Time.time < _recoverySearchingUntil; }
        }

        internal bool PathBlocked
        {
            get
            {
                // Order matters. A refused errand always reads as blocked, and a destination the
                // controller has not yet driven never does, before any timing is looked at.
                if (_controller != null && _controller.LastErrandRefused) return true;
                if (_controller != null && _controller.HasUndrivenDestination) return false;
                if (_moveTarget.HasValue)
                {
                    // On a door or recovery route the engine path is deliberately null.
                    if (_doorRoute != null || _recoveryRoute != null) return false;
                    if (!PhysicallyStalled)
                    {
                        // While the engine path still has more than one point, the resident gets
                        // 15 s without getting closer before it counts as blocked; otherwise it
                        // gets 4.5 s. For example, 5 s with no progress reads blocked on a direct
                        // walk but not on a multi-point path.
                        float noProgressDeadline = m_path != null && m_path.Count > 1 ? 15f : 4.5f;
                        return !StandingAtTarget() && Time.time - _progressTime > noProgressDeadline;
                    }
                    // A physically stalled body counts as blocked even before the no-progress
                    // deadline.
                    return true;
                }
                return false;
            }
        }

        /// <summary>True when the body has not moved for
        /// <see cref="PhysicalStallSeconds"/> and is not standing at its destination.</summary>
        private bool PhysicallyStalled
        {
            get
            {
                // On a door or recovery route the stall clock is the _routeAnchorAt stamp instead
                // of _bodyMovedAt. Without a drive target, or before body tracking begins, the
                // resident is never stalled.
                float movementStamp = OnRoute ? _routeAnchorAt : _bodyMovedAt;
                return _bodyTracked && _moveTarget.HasValue
                    && Time.time - movementStamp > PhysicalStallSeconds
                    && !StandingAtStallTarget();
            }
        }

        private bool OnRoute
        {
            get { return _doorRoute != null || _recoveryRoute != null; }
        }

        private bool StandingAtStallTarget()
        {
            // On a route the arrival test is against the waypoint held in _moveTarget: within 0.72
            // m horizontally and 1.9 m vertically. With no drive target it falls through to the
            // ordinary StandingAtTarget check.
            if (_doorRoute != null || _recoveryRoute != null)
            {
                if (_moveTarget.HasValue)
                    return Utils.DistanceXZ(((Component)this).transform.position, _moveTarget.Value) <= ReachedWaypoint
                        && Mathf.Abs(((Component)this).transform.position.y - _moveTarget.Value.y) <= ArrivalHeight;
            }
            return StandingAtTarget();
        }

        /// <summary>One reason, in the resident's own words, why they might not be getting anywhere.</summary>
        internal string PathBlockedWhy
        {
            get
            {
                if (_controller != null && _controller.LastErrandRefused) return "errand refused";
                if (!_moveTarget.HasValue) return "no destination";
                // After the refusal check the tests run in a fixed order and the first match is
                // reported. The stalled reason quotes time since the body last moved.
                if (PhysicallyStalled)
                    return "body still for " + (Time.time - _bodyMovedAt).ToString("0.0") + "s";
                return "no closer for " + (Time.time - _progressTime).ToString("0.0") + "s";
            }
        }

        /// <summary>How close counts as arrived.</summary>
        private float ArrivalRadius
        {
            // The floor depends on pace. With stop distance 0, a walk arrives within 0.5 + 0.35 =
            // 0.85 m and a run within 1.35 m; a stop distance of 2 gives 2.35 m either way.
            get { return Mathf.Max(_stopDistance, _run ? 1f : 0.5f) + 0.35f; }
        }

        /// <summary>The resident's name on the walk — the settler's own panel name when there is a
        /// controller, otherwise the GameObject's.</summary>
        private string NavigationActor
        {
            get { return _controller != null ? _controller.PanelName : ((UnityEngine.Object)base.gameObject).name; }
        }

        /// <summary>Distance to the live hostile target, or
        /// <see cref="float.MaxValue"/> when there is none.</summary>
        internal float HostileTargetDistance
        {
            get
            {
                // Returning float.MaxValue makes any "closer than" comparison fail when there is
                // no live target.
                if (!HasHostileTarget())
                    return float.MaxValue;
                return Utils.DistanceXZ(((Component)this).transform.position,
                    ((Component)m_targetCreature).transform.position);
            }
        }

        /// <summary>One word for what this resident's walking driver is doing.</summary>
        internal string NavigationState
        {
            get
            {
                // First match wins, so a live hostile target reports "combat" even while a door
                // route or held position is also in force.
                if (HasHostileTarget()) return "combat";
                if (_walkingUnwatched) return "unseen";
                if (_doorRoute != null) return "door";
                if (_recoveryRoute != null) return "detour";
                if (_vanillaDriven) return "vanilla";
                if (_pathFailing) return "no-path";
                if (_moveTarget.HasValue) return "walking";
                if (!_holdPosition) return "loose";
                return "held";
            }
        }

        /// <summary>Fills <paramref name="into"/> with the path the resident is following and returns
        /// its kind: 4 a ship's steering, 2 a door route, 1 a recovery route, 3 the engine path, 0 none.</summary>
        internal int CollectPlannedPath(System.Collections.Generic.List<UnityEngine.Vector3> into,
            out UnityEngine.Vector3 errand, out bool hasErrand)
        {
            into.Clear();
            // A settler at a helm reports only the steering leg from hull to steer point, never
            // its walking route. Without a steer point it returns an empty list with its own
            // position as errand.
            Ship ship = _controller?.HelmShip;
            if (ship != null)
            {
                hasErrand = ShipHelm.TryGetSteerTarget(ship, out errand);
                if (hasErrand)
                {
                    into.Add(((Component)ship).transform.position);
                    into.Add(errand);
                    return 4;
                }
                errand = ((Component)this).transform.position;
                return 0;
            }
            // The errand prefers the last requested target over the driven point, then the body's
            // own position when neither exists.
            hasErrand = _requestedTarget.HasValue || _moveTarget.HasValue;
            errand = _requestedTarget ?? _moveTarget ?? ((Component)this).transform.position;
            // The leg in progress is the route: door first, then what is beyond it.
            if (_doorRoute != null)
            {
                // Lists only the approach waypoints from ApproachIndex on (clamped at 0), then the
                // door's entry and exit points.
                if (_doorRoute.Approach != null)
                    for (int i = Mathf.Max(0, _doorRoute.ApproachIndex); i < _doorRoute.Approach.Count; i++)
                        into.Add(_doorRoute.Approach[i]);
                into.Add(_doorRoute.Entry);
                into.Add(_doorRoute.Exit);
                return 2;
            }
            if (_recoveryRoute != null && _recoveryRoute.Points != null)
            {
                for (int i = Mathf.Max(0, _recoveryRoute.Index); i < _recoveryRoute.Points.Count; i++)
                    into.Add(_recoveryRoute.Points[i]);
                return 1;
            }
            // The engine path is reported only when there is an errand, so a leftover m_path
            // without one is not shown.
            if (hasErrand && m_path != null && m_path.Count > 0)
            {
                into.AddRange((System.Collections.Generic.IEnumerable<UnityEngine.Vector3>)m_path);
                return 3;
            }
            // With no route or path, a bare drive target is still listed as a single point, but
            // the kind stays 0.
            if (_moveTarget.HasValue)
                into.Add(_moveTarget.Value);
            return 0;
        }

        /// <summary>Where the resident is being walked, or false if they are
        /// not under the driver's hand. Diagnostics only.</summary>
        internal bool TryGetMoveTarget(out UnityEngine.Vector3 target)
        {
            // Vector3.zero is only filler here; callers must go by the return value.
            target = _moveTarget ?? UnityEngine.Vector3.zero;
            return _moveTarget.HasValue;
        }

        /// <summary>Horizontal metres from the resident's body to their walk target, or -1
        /// when there is none.</summary>
        internal float DistanceToMoveTarget
        {
            // −1 marks no target, since a real horizontal distance is never negative.
            get { return _moveTarget.HasValue
                ? Utils.DistanceXZ(((Component)this).transform.position, _moveTarget.Value)
                : -1f; }
        }

        /// <summary>The engine's current target when it is a live hostile one.</summary>
        internal Character CurrentHostileTarget
        {
            get { return HasHostileTarget() ? m_targetCreature : null; }
        }

        internal void SetNavigationOverride(bool value)
        {
            _navigationOverride = value;
        }

        /// <summary>Projects a desired point onto walkable ground for this resident. Read-only.</summary>
        internal bool TryFindNavigationPoint(Vector3 desired, float radius, out Vector3 point)
        {
            return CivilPathPlanner.TryProjectWalkPoint(desired, base.transform, out point, false);
        }

        private bool ChaseStillBeyondDoor(UnityEngine.Vector3 previous, UnityEngine.Vector3 point, float shifted)
        {
            // A chase whose old and new targets both lie on the route's exit side of the door is
            // still the same errand.
            SettlerAI.DoorRoute route = _doorRoute;
            // Applies only to a chase on a door route and only for shifts up to 25 m. A larger
            // shift always counts as a new errand.
            if (route == null || route.Door == null || m_targetCreature == null || shifted > ChaseThroughDoorShift)
                return false;
            UnityEngine.Vector3 doorAt = ((Component)route.Door).transform.position;
            // exitSide gives the exit's side of the door plane along the route normal. An exit
            // lying almost on that plane has no usable side, so the answer is no.
            float exitSide = Vector3.Dot(route.Normal, route.Exit - doorAt);
            if (Mathf.Abs(exitSide) < 0.01f)
                return false;
            // Both the old and new targets must lie on the exit's side. For example, with normal
            // (0,0,1), the door at z 0 and the exit at z 1, targets at z 6 and z 14 keep the
            // route, but a target at z −2 does not.
            return Mathf.Sign(Vector3.Dot(route.Normal, point - doorAt)) == Mathf.Sign(exitSide)
                && Mathf.Sign(Vector3.Dot(route.Normal, previous - doorAt)) == Mathf.Sign(exitSide);
        }

        /// <summary>
        /// Rejects any NaN or infinite coordinate and any height more than 1024 m up or down. For
        /// example, y = 1500 fails even with finite x and z.
        /// </summary>
        internal static bool IsPlausibleNavigationTarget(UnityEngine.Vector3 point)
        {
            // A poisoned errand target must never reach navmesh queries or door-route geometry.
            return !float.IsNaN(point.x) && !float.IsInfinity(point.x)
                && !float.IsNaN(point.y) && !float.IsInfinity(point.y)
                && !float.IsNaN(point.z) && !float.IsInfinity(point.z)
                && Mathf.Abs(point.y) <= 1024f;
        }

        internal void MoveTo(UnityEngine.Vector3 point, float stopDistance, bool run)
        {
            // A rejected target also drops the current drive through ClearMove, so a bad request
            // stops the resident instead of leaving the previous errand running.
            if (!IsPlausibleNavigationTarget(point))
            {
                // The report is throttled by _nextInvalidTargetReport and names both engine
                // targets and the calling chain.
                if (NavigationDiagnostics.Enabled && Time.time >= _nextInvalidTargetReport)
                {
                    _nextInvalidTargetReport = Time.time + DefensiveThreatRadius;
                    string staticTarget = m_targetStatic == null
                        ? "none"
                        : NavigationDiagnostics.Q(((UnityEngine.Object)m_targetStatic).name)
                            + "@" + NavigationDiagnostics.V(m_targetStatic.transform.position);
                    string hostile = m_targetCreature == null
                        ? "none"
                        : NavigationDiagnostics.Q(((UnityEngine.Object)m_targetCreature).name)
                            + "@" + NavigationDiagnostics.V(m_targetCreature.transform.position);
                    // StackTrace(1, false) skips MoveTo's own frame. The origin therefore lists up
                    // to eight callers, nearest first, joined by '>', with '?' wherever the method
                    // or type is unknown.
                    string origin = string.Join(">", new System.Diagnostics.StackTrace(1, false)
                        .GetFrames().Take(8).Select(delegate(System.Diagnostics.StackFrame frame) {
                        MethodBase method = frame.GetMethod();
                        return method == null ? "?" : (method.DeclaringType?.Name ?? "?") + "." + method.Name;
                    }));
                    NavigationDiagnostics.Event("target-rejected",
                        "actor=" + NavigationDiagnostics.Q(NavigationActor)
                        + " current=" + NavigationDiagnostics.V(((Component)this).transform.position)
                        + " target=" + NavigationDiagnostics.V(point)
                        + " staticTarget=" + staticTarget + " hostileTarget=" + hostile
                        + " lastKnown=" + NavigationDiagnostics.V(m_lastKnownTargetPos)
                        + " origin=" + NavigationDiagnostics.Q(origin));
                }
                ClearMove();
                return;
            }
            bool alreadyRouting = _doorRoute != null || _recoveryRoute != null;
            // With no earlier request the shift is float.MaxValue, so a first call never counts as
            // the same errand.
            float shifted = _requestedTarget.HasValue ? Vector3.Distance(_requestedTarget.Value, point) : float.MaxValue;
            // A request is the same errand when the target moved at most 4 m during an active
            // route or 1.25 m otherwise, or when a chase stays beyond the route's door. For
            // example, a 3 m shift keeps a door route but counts as new on open ground.
            bool sameErrand = _requestedTarget.HasValue && (shifted <= (alreadyRouting ? 4f : 1.25f)
                || ChaseStillBeyondDoor(_requestedTarget.Value, point, shifted));
            // Traced before any field changes, so the trace sees the previous request and routing
            // state.
            TraceNavigationRequest(point, stopDistance, run, shifted, sameErrand, alreadyRouting);
            // The errand is remembered on every entry.
            _requestedTarget = point; _requestedStopDistance = stopDistance; _requestedRun = run;
            // Only a genuine change of destination may cancel a route already being walked.
            if (!alreadyRouting && TryResumeDroppedDoorRoute(point))
            {
                // When TryResumeDroppedDoorRoute accepts the point, MoveTo only releases the hold
                // and returns. The drive target, progress and path-failure state below are left
                // untouched.
                _holdPosition = false;
                return;
            }
            if (alreadyRouting && sameErrand)
            {
                // A same-errand request while routing only updates the stored request. The route,
                // its waypoint in _moveTarget and all timers carry on.
                _holdPosition = false;
                return;
            }
            if (alreadyRouting)
                Diagnostics.Navigation("Innangard[ai]: " + NavigationActor + " cancelled physical "
                    + "route because target shifted " + shifted.ToString("0.0") + "m");
            // Both routes are dropped before the new target is set, so PathBlocked and
            // NavigationState go back to judging the plain drive target.
            _doorRoute = null;
            _recoveryRoute = null;
            // Path failure, ladder leg, progress and body tracking reset only for a new errand or
            // a first target. A small same-errand nudge keeps them, so the stall and no-progress
            // clocks keep running: shifting 1 m off-route keeps the timers, while 2 m resets them.
            if (!_moveTarget.HasValue || !sameErrand) { _pathFailing = false; _onLadderLeg = false;
                ResetProgress(point);
                ResetBodyTracking(); }
            // Stop distance and pace are always replaced, even for the same errand, and any hold
            // is released.
            _moveTarget = point; _stopDistance = stopDistance; _run = run; _holdPosition = false;
        }
    }
}
