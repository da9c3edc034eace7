/*
 * Lets a settler change level by ladder and records per-tick navigation diagnostics.
 * CaptureNavigationCore times each AI tick and adds to counters. At most every half second, or
 * when forced, it may write a snapshot or state-change trace and then reset the counters, and it
 * asks for a probe when the settler stays put. Ladder legs come from LadderLegs, which reads
 * Ladder components and step-ladder pieces measured by the cached TryStepLadderEnds. A leg is
 * picked by TryBeginLadderRoute or taken from a navmesh climb by TryBeginNavLadderRoute.
 * MaintainLadderLeg then steers toward the leg's entry until InLadderReach holds, and UseLadder
 * performs the climb and clears the shared route fields.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using HarmonyLib;
using Jotunn.Extensions;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.AI;

namespace Innangard
{
    internal sealed partial class SettlerAI : MonsterAI
    {
        /// <summary>
        /// Takes the tick's dt, the desired and paced movement vectors and a Stopwatch timestamp
        /// taken when the tick began, so elapsed time is measured in real ticks rather than game
        /// time.
        /// </summary>
        private void CaptureNavigationCore(
            float dt,
            Vector3 desired,
            Vector3 paced,
            long began)
        {
            // Without a character nothing is counted, so the tick is missing from every total.
            if ((UnityEngine.Object)m_character == (UnityEngine.Object)null)
            {
                return;
            }

            float now = Time.realtimeSinceStartup;
            // Converts the Stopwatch tick difference to milliseconds; for example 20,000 ticks at
            // a frequency of 10,000,000 gives 2 ms.
            float elapsedMs = (float)((System.Diagnostics.Stopwatch.GetTimestamp() - began) * 1000.0 / System.Diagnostics.Stopwatch.Frequency);
            _diagAiMs += elapsedMs;
            _diagWorstMs = Mathf.Max(_diagWorstMs, elapsedMs);
            _diagTicks++;
            Vector3 movement = m_character.GetMoveDir();
            // 0.0025 is 0.05 squared, so a tick counts as a crowd tick when the applied move
            // direction differs from the paced one by more than 0.05.
            if ((movement - paced).sqrMagnitude > 0.0025f)
            {
                _diagCrowdTicks++;
            }
            // Ticks over 40 ms are traced with the phase report and 0f as the last argument; ticks
            // from 12 to 40 ms get a short trace with 1f.
            if (elapsedMs > 40f)
            {
                TraceNavigation(
                    "slow-ai",
                    "ms=" + NavigationDiagnostics.F(elapsedMs) + AiPhases.Report(),
                    0f);
            }
            else if (elapsedMs > 12f)
            {
                TraceNavigation("slow-ai", "ms=" + NavigationDiagnostics.F(elapsedMs), 1f);
            }
            // On the first call, the anchor, sample position and both clocks start at the current
            // point, and a probe is requested straight away.
            if (!_diagStarted)
            {
                _diagStarted = true;
                _diagAnchor = _diagPosition = base.transform.position;
                _diagStillAt = _diagSampleAt = now;
                _diagProbe = true;
            }
            // The anchor only moves after more than 0.3 m of horizontal drift, so now minus
            // _diagStillAt is the time spent within 0.3 m of one spot.
            if (Utils.DistanceXZ(base.transform.position, _diagAnchor) > 0.3f)
            {
                _diagAnchor = base.transform.position;
                _diagStillAt = now;
            }
            // Samples are throttled to one every 0.5 s unless _diagForce is set.
            if (now < _diagNext && !_diagForce)
            {
                return;
            }
            _diagNext = now + 0.5f;
            string state = NavigationState;
            // Joins mode, door id, crossing, approach index, recovery index (-1 when there is
            // none) and path-failing into one string, so a change in any of them counts as a state
            // change.
            string stateSignature = state + ":" + ((_doorRoute == null)
                ? "none"
                : NavigationDiagnostics.Id(_doorRoute.Door) + ":" + _doorRoute.Crossing + ":" + _doorRoute.ApproachIndex) + ":" + ((_recoveryRoute == null)
                    ? -1
                    : _recoveryRoute.Index) + ":" + _pathFailing;
            bool stateChanged = stateSignature != _diagState;
            // A trace is written on a state change, on a forced sample, or once 2 s have passed
            // since the last one.
            if (stateChanged || _diagForce || now - _diagSampleAt >= 2f)
            {
                // The 0.001 floor keeps the division finite; moving 3 m over a 2 s sample gives
                // speedXZ 1.5.
                float sampleElapsed = Mathf.Max(0.001f, now - _diagSampleAt);
                float speed = Utils.DistanceXZ(base.transform.position, _diagPosition) / sampleElapsed;
                Rigidbody body = m_character.GetComponent<Rigidbody>();
                string door = "";
                if (_doorRoute != null)
                {
                    DoorRoute route = _doorRoute;
                    door =
                        " " +
                        NavigationDiagnostics.DoorInfo(route.Door) +
                        " entry=" +
                        NavigationDiagnostics.V(route.Entry) +
                        " exit=" +
                        NavigationDiagnostics.V(route.Exit) +
                        " crossing=" +
                        route.Crossing +
                        " approachIndex=" +
                        route.ApproachIndex +
                        " approachCount=" +
                        (route.Approach?.Count ?? 0) +
                        " expiresIn=" +
                        NavigationDiagnostics.F(route.ExpiresAt - Time.time) +
                        " openedAgo=" +
                        NavigationDiagnostics.F(Time.time - route.OpenedAt) +
                        " pastPlaneAgo=" +
                        NavigationDiagnostics.F(Time.time - route.PastPlaneAt);
                    // Full point lists are costly to log, so they go out as events only on a state
                    // change or a forced sample.
                    if (stateChanged || _diagForce)
                    {
                        NavigationDiagnostics.Event(
                            "door-route",
                            DiagnosticIdentity + door + " points=" + NavigationDiagnostics.Route(route.Approach));
                    }
                }
                // Detour fields are appended to the same string as the door text, so one trace
                // carries both routes.
                if (_recoveryRoute != null)
                {
                    door +=
                        " detourIndex=" +
                        _recoveryRoute.Index +
                        " detourCount=" +
                        (_recoveryRoute.Points?.Count ?? 0) +
                        " detourExpiresIn=" +
                        NavigationDiagnostics.F(_recoveryRoute.ExpiresAt - Time.time);
                    if (stateChanged || _diagForce)
                    {
                        NavigationDiagnostics.Event(
                            "detour-route",
                            DiagnosticIdentity + door + " points=" +
                            NavigationDiagnostics.Route(_recoveryRoute.Points));
                    }
                }
                // The counters in this trace cover only the time since the previous sample,
                // because they are zeroed just below.
                TraceNavigation(
                    stateChanged ? "state-change" : "snapshot",
                    "mode=" + state +
                    " previous=" + NavigationDiagnostics.Q(_diagState) +
                    " role=" +
                    ((UnityEngine.Object)_controller != (UnityEngine.Object)null
                        ? _controller.CurrentRole.ToString()
                        : "none") +
                    " owner=" +
                    ((UnityEngine.Object)m_nview != (UnityEngine.Object)null && m_nview.IsValid() && m_nview.IsOwner()) +
                    " watched=" +
                    ((UnityEngine.Object)_controller == (UnityEngine.Object)null || SettlerSimulation.Watched(_controller)) +
                    " lightweight=" + _walkingUnwatched +
                    " requested=" + NavigationDiagnostics.P(_requestedTarget) +
                    " waypoint=" + NavigationDiagnostics.P(_moveTarget) +
                    " dxz=" + (_moveTarget.HasValue
                        ? NavigationDiagnostics.F(Utils.DistanceXZ(base.transform.position, _moveTarget.Value))
                        : "none") +
                    " dy=" + (_moveTarget.HasValue
                        ? NavigationDiagnostics.F(_moveTarget.Value.y - base.transform.position.y)
                        : "none") +
                    " speedXZ=" + NavigationDiagnostics.F(speed) +
                    " velocity=" + ((UnityEngine.Object)body != (UnityEngine.Object)null
                        ? NavigationDiagnostics.V(body.linearVelocity)
                        : "none") +
                    " desired=" + NavigationDiagnostics.V(desired) +
                    " paced=" + NavigationDiagnostics.V(paced) +
                    " applied=" + NavigationDiagnostics.V(movement) +
                    " grounded=" + m_character.IsOnGround() +
                    " water=" + m_character.InWater() +
                    " independentStill=" + NavigationDiagnostics.F(now - _diagStillAt) +
                    " bodyStill=" + NavigationDiagnostics.F(Time.time - _bodyMovedAt) +
                    " progressAgo=" + NavigationDiagnostics.F(Time.time - _progressTime) +
                    " progressBest=" + NavigationDiagnostics.F(_progressDistance) +
                    " driver=" + _driveLastKind +
                    " stop=" + NavigationDiagnostics.F(_stopDistance) +
                    " run=" + _run +
                    " hold=" + _holdPosition +
                    " retryIn=" + NavigationDiagnostics.F(_nextPathRetry - Time.time) +
                    " doorSearchIn=" + NavigationDiagnostics.F(_nextDoorRouteSearch - Time.time) +
                    " yielding=" + (Time.time < _yieldUntil) +
                    " yieldPoint=" + NavigationDiagnostics.V(_yieldPoint) +
                    " playerYieldAgo=" + NavigationDiagnostics.F(Time.time - _playerYieldSince) +
                    " navCorners=" + (m_path?.Count ?? 0) +
                    " requests=" + _diagRequests +
                    " changes=" + _diagChanges +
                    " clears=" + _diagClears +
                    " resets=" + _diagResets +
                    " ticks=" + _diagTicks +
                    " crowdTicks=" + _diagCrowdTicks +
                    " aiMs=" + NavigationDiagnostics.F(_diagAiMs) +
                    " aiWorstMs=" + NavigationDiagnostics.F(_diagWorstMs) +
                    " dt=" + NavigationDiagnostics.F(dt) +
                    door,
                    0f);
                // The path corners are logged as an event under the same rule as the door and
                // detour routes.
                if (stateChanged || _diagForce)
                {
                    NavigationDiagnostics.Event(
                        "vanilla-route",
                        DiagnosticIdentity + " points=" + NavigationDiagnostics.Route(m_path));
                }
                // Storing the signature here makes the next call compare against this sample; the
                // counter reset starts a new interval.
                _diagState = stateSignature;
                _diagSampleAt = now;
                _diagPosition = base.transform.position;
                _diagTicks =
                    _diagCrowdTicks =
                    _diagChanges =
                    _diagClears =
                    _diagResets =
                    _diagRequests = 0;
                _diagWorstMs =
                    _diagAiMs = 0f;
            }
            // A probe is asked for once a settler with a move target has stayed within 0.3 m for 3
            // s and the 12 s cooldown has run out.
            if (_moveTarget.HasValue && now - _diagStillAt >= 3f && now >= _diagNextProbe)
            {
                _diagProbe = true;
            }
            // Only a successful Probe clears the request and starts the cooldown; if it returns
            // false, the request stays set and is tried again on the next pass past the throttle.
            if (_diagProbe && (UnityEngine.Object)_controller != (UnityEngine.Object)null &&
                NavigationDiagnostics.Probe(
                    base.transform,
                    m_character,
                    _controller.PathAgentType,
                    DiagnosticIdentity,
                    _requestedTarget,
                    _moveTarget,
                    false))
            {
                _diagProbe = false;
                _diagNextProbe = now + 12f;
            }
            // The force flag applies to one pass only.
            _diagForce = false;
        }

        /// <summary>
        /// Console test: for up to three live doors within 40 m, nearest first, it checks three
        /// lanes through each open doorway and prints and traces whether ground and clearance were
        /// found.
        /// </summary>
        internal void TestDoorPassages()
        {
            foreach (Door door in SceneObjectCache.Get<Door>(1f)
                .Where(LiveDoor)
                .Where(d => Vector3.Distance(base.transform.position, d.transform.position) < 40f)
                .OrderBy(d => Vector3.Distance(base.transform.position, d.transform.position))
                .Take(3))
            {
                // A shut door is reported and skipped, because a passage check makes no sense
                // through it.
                if (DoorIsShut(door))
                {
                    Console.instance?.Print("Passage: " + NavigationDiagnostics.DoorInfo(door) + " closed; skipped");
                    continue;
                }
                // Only the first portal normal is used; side is the horizontal vector across the
                // doorway, used to offset the lanes.
                Vector3 normal = DoorPortalNormals(door).First();
                Vector3 side = Vector3.Cross(Vector3.up, normal).normalized;
                // Checks the centre lane and lanes 0.65 m to either side of it.
                foreach (float lane in new[] { 0f, 0.65f, -0.65f })
                {
                    Vector3 mouth = door.transform.position + side * lane;
                    // Uses non-short-circuit & so both portal points are always looked for, 1.85 m
                    // out on each side, and both are reported even when one fails.
                    bool footings =
                        TryFindPortalPoint(mouth + normal * 1.85f, door.transform.position, normal, 1f, out Vector3 entry) &
                        TryFindPortalPoint(mouth - normal * 1.85f, door.transform.position, normal, -1f, out Vector3 exit);
                    Collider blocker = null;
                    // The clearance check runs only when both footings were found; otherwise clear
                    // is false and blocker stays null.
                    bool clear = footings && DoorPassage.IsClear(
                        m_character,
                        door,
                        entry,
                        exit,
                        out blocker);
                    string result =
                        NavigationDiagnostics.DoorInfo(door) +
                        " lane=" + NavigationDiagnostics.F(lane) +
                        " ground=" + footings +
                        " clear=" + clear +
                        " entry=" + NavigationDiagnostics.V(entry) +
                        " exit=" + NavigationDiagnostics.V(exit) +
                        " blocker=" + (clear ? "none" : DoorPassage.Describe(blocker));
                    Console.instance?.Print("Passage: " + result);
                    TraceNavigation("door-passage-probe", result, 0f);
                }
            }
        }

        /// <summary>
        /// Returns a step ladder's foot and top from the cache, or measures them from the piece's
        /// AutoJumpLedge children; a piece without ledges yields false.
        /// </summary>
        private static bool TryStepLadderEnds(Piece piece, out StepLadderEnds ends)
        {
            if (StepLadderGeometry.TryGetValue(piece, out ends))
            {
                return true;
            }
            AutoJumpLedge[] ledges = piece.GetComponentsInChildren<AutoJumpLedge>();
            if (ledges.Length == 0)
            {
                return false;
            }

            // The climb direction is top − foot, level.
            Vector3 foot = ledges[0].transform.position;
            Vector3 top = foot;
            // Finds the lowest and highest ledges; when heights tie, the earlier ledge is kept.
            for (int i = 1; i < ledges.Length; i++)
            {
                Vector3 at = ledges[i].transform.position;
                if (at.y < foot.y)
                {
                    foot = at;
                }
                if (at.y > top.y)
                {
                    top = at;
                }
            }
            // Only the horizontal part of foot-to-top is kept; for example, foot (0,0,0) and top
            // (0,2,1) give climb (0,0,1).
            Vector3 climb = top - foot;
            climb.y = 0f;
            // 0.01 is 0.1 m squared; below that the ledges give no usable direction, so the
            // piece's own forward is used instead.
            if (climb.sqrMagnitude < 0.01f)
            {
                // Ledges stacked on one column: nothing to measure from.
                climb = piece.transform.forward;
                climb.y = 0f;
            }
            climb = climb.normalized;

            // Foot is the piece's origin, not the lowest ledge; Top is pushed 0.5 m past the top
            // ledge and 0.35 m up, so a top ledge at (0,2,1) gives (0,2.35,1.5).
            ends = new StepLadderEnds
            {
                Foot = piece.transform.position,
                Top = top + climb * 0.5f + Vector3.up * 0.35f
            };
            // The cache is cleared completely once it holds 256 entries, which bounds its size;
            // any cleared piece is simply measured again on its next lookup.
            if (StepLadderGeometry.Count >= 256)
            {
                StepLadderGeometry.Clear();
            }
            StepLadderGeometry[piece] = ends;
            return true;
        }

        /// <summary>
        /// Lazily yields two directed legs for each usable ladder, one each way, so every call
        /// walks the scene caches again. For Ladder components, Up is decided by comparing heights.
        /// </summary>
        private static IEnumerable<LadderLeg> LadderLegs()
        {
            foreach (Ladder ladder in SceneObjectCache.Get<Ladder>(120f))
            {
                if (ladder == null || ladder.m_targetPos == null ||
                    !ladder.gameObject.activeInHierarchy)
                {
                    continue;
                }
                Vector3 foot = ladder.transform.position;
                Vector3 top = ladder.m_targetPos.position;
                yield return new LadderLeg
                {
                    Ladder = ladder,
                    Enter = foot,
                    Leave = top,
                    Up = top.y > foot.y
                };
                yield return new LadderLeg
                {
                    Ladder = ladder,
                    Enter = top,
                    Leave = foot,
                    Up = foot.y > top.y
                };
            }
            // A step ladder always gives one leg up from its foot and one leg down from its top.
            foreach (Piece piece in CivilPathPlanner.StepLadderPieces())
            {
                if (piece == null || !piece.gameObject.activeInHierarchy ||
                    !TryStepLadderEnds(piece, out StepLadderEnds ends))
                {
                    continue;
                }
                yield return new LadderLeg { Step = piece, Enter = ends.Foot, Leave = ends.Top, Up = true };
                yield return new LadderLeg { Step = piece, Enter = ends.Top, Leave = ends.Foot, Up = false };
            }
        }

        /// <summary>
        /// Replaces the contents of the caller's list with one entry per usable ladder or step
        /// ladder, using the same filters as LadderLegs.
        /// </summary>
        internal static void CollectLadders(List<LadderEnds> into)
        {
            into.Clear();
            foreach (Ladder ladder in SceneObjectCache.Get<Ladder>(120f))
            {
                if (ladder != null && ladder.m_targetPos != null && ladder.gameObject.activeInHierarchy)
                {
                    into.Add(new LadderEnds { Ladder = ladder, Foot = ladder.transform.position, Top = ladder.m_targetPos.position });
                }
            }
            // A Step Ladder has no Ladder component; its AutoJumpLedges give
            // it two usable ends.
            foreach (Piece stepLadder in CivilPathPlanner.StepLadderPieces())
            {
                if (stepLadder == null || !stepLadder.gameObject.activeInHierarchy ||
                    !TryStepLadderEnds(stepLadder, out StepLadderEnds ends))
                {
                    continue;
                }
                into.Add(new LadderEnds { Step = stepLadder, Foot = ends.Foot, Top = ends.Top });
            }
        }

        /// <summary>
        /// Picks the best ladder leg toward goal and starts walking to it. Returns true when a leg
        /// was taken, whether the climb happened at once or a walk began.
        /// </summary>
        private bool TryBeginLadderRoute(Vector3 goal)
        {
            if (_onLadderLeg || Time.time < _nextLadderSearch)
            {
                return false;
            }
            // The 4 s search cooldown is set before searching, so a failed search also waits
            // before it runs again.
            _nextLadderSearch = Time.time + 4f;
            Vector3 here = base.transform.position;
            float levelDifference = Mathf.Abs(goal.y - here.y);
            LadderLeg best = default(LadderLeg);
            bool found = false;
            float bestScore = float.MaxValue;
            foreach (LadderLeg candidate in LadderLegs())
            {
                // A leg is rejected unless its entry is within LadderLevelGap of the current
                // height and its exit brings the settler at least 1.5 m nearer the goal's level.
                // For example, at y=0 with a goal at y=6, the exit must lie between y=1.5 and
                // y=10.5. Step ladders must also be within StepLadderReach.
                if (Mathf.Abs(candidate.Enter.y - here.y) > LadderLevelGap ||
                    Mathf.Abs(candidate.Leave.y - goal.y) > levelDifference - 1.5f ||
                    Utils.DistanceXZ(here, candidate.Enter) > LadderSearchRadius ||
                    (candidate.Step != null && Utils.DistanceXZ(here, candidate.Enter) > StepLadderReach))
                {
                    continue;
                }
                // The score is the horizontal walk to the entry plus the horizontal distance from
                // the exit to the goal; on a tie, the first leg found is kept.
                float score = Utils.DistanceXZ(here, candidate.Enter) + Utils.DistanceXZ(candidate.Leave, goal);
                if (score < bestScore)
                {
                    bestScore = score;
                    best = candidate;
                    found = true;
                }
            }
            if (!found)
            {
                // When nothing fits and diagnostics are on, at most one report every 30 s
                // enumerates all legs again to describe the nearest one.
                if (Diagnostics.Enabled && Time.time >= _nextLadderReport)
                {
                    _nextLadderReport = Time.time + 30f;
                    int legs = 0;
                    string nearest = "none in the scene";
                    float nearestDistance = float.MaxValue;
                    foreach (LadderLeg candidate in LadderLegs())
                    {
                        legs++;
                        float dXZ = Utils.DistanceXZ(here, candidate.Enter);
                        if (dXZ < nearestDistance)
                        {
                            nearestDistance = dXZ;
                            nearest = $"nearest leg {candidate.Enter.x:0.0},{candidate.Enter.y:0.0},{candidate.Enter.z:0.0} -> {candidate.Leave.y:0.0} ({dXZ:0.0}m off, " +
                                $"{Mathf.Abs(candidate.Enter.y - here.y):0.0}m off this level, leaves {Mathf.Abs(candidate.Leave.y - goal.y):0.0}m from the errand's level against {levelDifference:0.0} now)";
                        }
                    }
                    Diagnostics.Log($"Innangard[ai]: {NavigationActor} found no ladder towards an errand at {goal.y:0.0} from {here.y:0.0} - {legs} ladder leg(s) loaded; {nearest}");
                }
                return false;
            }

            // The walk target snaps to projected ground only if that ground is within 2.5 m of the
            // entry's height.
            Vector3 footTarget = best.Enter;
            if (CivilPathPlanner.TryProjectWalkPoint(best.Enter, base.transform, out Vector3 projected, false) &&
                Mathf.Abs(projected.y - best.Enter.y) <= 2.5f)
            {
                footTarget = projected;
            }
            _ladderLeg = best;
            _onLadderLeg = true;
            // The leg expires after LadderWalkSeconds, and MaintainLadderLeg gives up on it after
            // that.
            _ladderLegUntil = Time.time + LadderWalkSeconds;
            Diagnostics.Log($"Innangard[ai]: {NavigationActor} takes the ladder {(best.Up ? "up" : "down")} at {best.Enter.x:0.0},{best.Enter.y:0.0},{best.Enter.z:0.0} to {best.Leave.y:0.0} for an errand at {goal.y:0.0} " +
                $"({Utils.DistanceXZ(here, best.Enter):0.0}m to its foot)");

            // If the settler is already in reach, it climbs at once and skips routing.
            if (InLadderReach())
            {
                return UseLadder();
            }
            // A found route to the foot becomes the recovery route with the same expiry; if
            // routing fails, the settler walks straight at the foot.
            if (TryRouteTo(footTarget, " (ladder)", out List<Vector3> ladderRoute, out _)
                && ladderRoute != null && ladderRoute.Count > 0)
            {
                _recoveryRoute = new WaypointRoute { Points = ladderRoute, ExpiresAt = Time.time + LadderWalkSeconds };
                _moveTarget = ladderRoute[0];
            }
            else
            {
                _moveTarget = footTarget;
            }
            _stopDistance = 0.3f;
            _pathFailing = false;
            ResetProgress(_moveTarget);
            return true;
        }

        /// <summary>
        /// Step ladders and other legs without a Ladder need to be within 1.5 m both horizontally
        /// and vertically of the entry; a Ladder uses a 3D distance under its use distance, but
        /// never less than 1 m.
        /// </summary>
        private bool InLadderReach()
        {
            if (!_ladderLeg.Alive)
            {
                return false;
            }
            Ladder ladder = _ladderLeg.Ladder;
            if (ladder == null)
            {
                return Utils.DistanceXZ(base.transform.position, _ladderLeg.Enter) < 1.5f &&
                       Mathf.Abs(base.transform.position.y - _ladderLeg.Enter.y) < 1.5f;
            }
            float reach = Mathf.Max(ladder.m_useDistance, 1f);
            return Vector3.Distance(base.transform.position, _ladderLeg.Enter) < reach;
        }

        /// <summary>
        /// Turns a climb found on the settler's navmesh route into a ladder leg. fromFoot picks
        /// Foot to RawTop or Top to RawFoot, so the entry is the adjusted end and the exit is the
        /// raw one.
        /// </summary>
        private bool TryBeginNavLadderRoute(SettlerNavMesh.Climb climb, int climbLeg, bool fromFoot, Vector3 here)
        {
            // This checks the search cooldown but does not set it, unlike TryBeginLadderRoute.
            if (climb == null || climb.Root == null || Time.time < _nextLadderSearch)
            {
                return false;
            }
            Vector3 enter = fromFoot ? climb.Foot : climb.Top;
            Vector3 leave = fromFoot ? climb.RawTop : climb.RawFoot;
            // Keeps the first climbLeg navmesh corners, the part of the route that leads up to the
            // ladder; the capacity is at least 1.
            var legPoints = new List<Vector3>(Mathf.Max(climbLeg, 1));
            for (int i = 0; i < climbLeg && i < _navPoints.Count; i++)
            {
                legPoints.Add(_navPoints[i]);
            }
            _ladderLeg = new LadderLeg { Ladder = climb.Ladder, Step = climb.Step, Enter = enter, Leave = leave, Up = leave.y > enter.y };
            _onLadderLeg = true;
            // The deadline is whichever is longer, LadderWalkSeconds or NavRouteLifetime for those
            // corners.
            _ladderLegUntil = Time.time + Mathf.Max(LadderWalkSeconds, NavRouteLifetime(legPoints, here));
            if (legPoints.Count > 0)
            {
                // Corners are followed with a 0.45 m stop distance; with no corners, the settler
                // heads straight at the entry and stops at 0.3 m.
                _recoveryRoute = new WaypointRoute { Points = legPoints, ExpiresAt = _ladderLegUntil, FromNavmesh = true };
                _moveTarget = legPoints[0];
                _stopDistance = 0.45f;
            }
            else
            {
                _moveTarget = enter;
                _stopDistance = 0.3f;
            }
            // Route-progress time and distance are measured from the first target, so the new walk
            // does not look stalled.
            _lastRouteProgress = Time.time;
            _lastRouteDistance = Utils.DistanceXZ(here, _moveTarget.Value);
            _run = _requestedRun;
            _pathFailing = false;
            ResetProgress(_moveTarget);
            NavLadderRoutesBegun++;
            Diagnostics.Navigation($"Innangard[nav]: {NavigationActor} takes the ladder {(leave.y > enter.y ? "up" : "down")} at {enter.x:0.0},{enter.y:0.0},{enter.z:0.0} to {leave.y:0.0} on its navmesh route ({legPoints.Count} corner(s) to it)");
            return true;
        }

        /// <summary>
        /// Runs while a leg is active. Returns true only when UseLadder climbs this call; otherwise
        /// it only adjusts the move target.
        /// </summary>
        private bool MaintainLadderLeg()
        {
            if (!_onLadderLeg)
            {
                return false;
            }
            // A leg that outlives its ladder (destroyed, or the wait for it
            // simply expired) must not pin the settler in place forever.
            if (!_ladderLeg.Alive || Time.time > _ladderLegUntil)
            {
                Diagnostics.Log($"Innangard[ai]: {NavigationActor} gave up on the ladder at {_ladderLeg.Enter.x:0.0},{_ladderLeg.Enter.z:0.0}");
                _onLadderLeg = false;
                // After giving up, no ladder search runs for 20 s.
                _nextLadderSearch = Time.time + 20f;
                return false;
            }
            if (InLadderReach())
            {
                return UseLadder();
            }
            // While a route owns the leg, its corners are the motion;
            // otherwise walk straight to the foot.
            if (_recoveryRoute == null)
            {
                // Each call aims at the entry again while no route corners are steering.
                _moveTarget = _ladderLeg.Enter;
                _stopDistance = 0.3f;
            }
            return false;
        }

        /// <summary>
        /// Opens every live, shut, passable door with a collider inside a 1.5 m sphere centred 1 m
        /// above point, using the shared LadderDoorHits buffer.
        /// </summary>
        private void OpenDoorBeside(Vector3 point)
        {
            int hits = Physics.OverlapSphereNonAlloc(point + Vector3.up, 1.5f, LadderDoorHits, DoorProbeMask);
            Door previous = null;
            for (int i = 0; i < hits; i++)
            {
                Door door = DoorKind.Of(LadderDoorHits[i]);
                if (door != null && door != previous && LiveDoor(door) && DoorIsShut(door) && SettlerNavMesh.Passable(door))
                {
                    // Tracking the previous door stops two colliders of the same door that come
                    // one after the other from opening it twice.
                    previous = door;
                    TryOpenDoor(door);
                }
            }
        }

        /// <summary>
        /// Performs the climb and always returns true. The leg flag is cleared first, so
        /// MaintainLadderLeg goes quiet whatever happens after.
        /// </summary>
        private bool UseLadder()
        {
            _onLadderLeg = false;
            Vector3 leave = _ladderLeg.Leave;
            Ladder ladder = _ladderLeg.Ladder;
            // Open any shut door beside either end: a teleport walks through
            // no doorway.
            Vector3 here = base.transform.position;
            OpenDoorBeside(here);
            OpenDoorBeside(leave);
            // Valheim's own climb is used only when the leg ends at the ladder's target within
            // 0.05 m and the body is Humanoid. A downward leg ends at the ladder's foot, so it
            // falls through to the teleport below.
            if (ladder != null && ladder.m_targetPos != null &&
                Vector3.Distance(_ladderLeg.Leave, ladder.m_targetPos.position) < 0.05f &&
                m_character is Humanoid body)
            {
                // An ordinary ladder carries its own far anchor: let
                // Valheim do its own climb rather than snapping there.
                ladder.Interact(body, false, false);
            }
            else
            {
                // A Step Ladder (or any other measured leg) has no Valheim
                // climb component: the landing is this leg's own far end,
                // projected back onto the ground when it falls on a rung
                // collider instead.
                Vector3 landing = leave;
                if (CivilPathPlanner.TryProjectWalkPoint(leave, base.transform, out Vector3 projected, false) &&
                    Mathf.Abs(projected.y - leave.y) <= 2.5f)
                {
                    landing = projected;
                }
                // SyncTransforms makes physics queries in this frame see the settler at the
                // landing.
                base.transform.position = landing;
                Physics.SyncTransforms();
            }
            // Routes made for the old level are dropped, and motion goes back to the errand's
            // requested target.
            _recoveryRoute = null;
            _doorRoute = null;
            _moveTarget = _requestedTarget;
            _nextRecoveryRouteSearch = 0f;
            // The landing is on a different level; nothing the stuck detector
            // learned about the body's old position applies to it.
            _nextNavRouteAsk = 0f;
            // Also opens a 2 s _navFirstUntil window.
            _navFirstUntil = Time.time + 2f;
            // Let whatever is waiting through the ladder find it now rather
            // than later, on whichever side is being asked for.
            _nextLadderSearch = 0f;
            _pathFailing = false;
            ResetProgress(_moveTarget);
            // Progress and body tracking restart from the new position.
            ResetBodyTracking();
            Diagnostics.Log($"Innangard[ai]: {NavigationActor} used the ladder from {here.y:0.0} to {base.transform.position.y:0.0}");
            return true;
        }
    }
}
