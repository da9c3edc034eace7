/*
 * Drives a settler through doors and tests whether built or natural structures stand between it
 * and a point. A door route runs in phases: MaintainDoorRoute fails it on a lost door, a timeout
 * or a stall, and MaintainDoorApproach walks the approach waypoints onto the entry point, opens
 * the door, waits for the leaf to clear and reserves the doorway. MaintainDoorCrossing then walks
 * to the exit, and PastTheLeaves holds the body beyond the open leaf's reach until
 * FinishDoorCrossing hands movement back to the requested target. Every phase steers through the
 * shared fields _moveTarget, _stopDistance and _run, and a reservation table keyed by door
 * instance id gates crossings per doorway. Obstruction probes sphere-cast at several heights, and
 * the result from the body's own position is cached briefly.
 */
using System.Collections.Generic;
using UnityEngine;

#nullable disable
namespace Innangard;

internal sealed partial class SettlerAI : MonsterAI
{
    /// <summary>
    /// Abandons the recovery route and restores the requested target, stop distance and run flag.
    /// It marks the path as failing, allows a path retry in 2 s and holds off another recovery
    /// search for 8 s.
    /// </summary>
    private void FailRecoveryRoute()
    {
        _recoveryRoute = null;
        _moveTarget = _requestedTarget;
        _stopDistance = _requestedStopDistance;
        _run = _requestedRun;
        _pathFailing = true;
        _nextPathRetry = Time.time + 2f;
        _nextRecoveryRouteSearch = Time.time + 8f;
        ResetProgress(null);
    }
    /// <summary>
    /// Wraps the core check in a timing scope labelled "check.obstruction".
    /// </summary>
    private bool HasStructuralObstructionTowards(Vector3 target)
    {
        using (AiPhases.Measure("check.obstruction"))
            return HasStructuralObstructionTowardsCore(target);
    }

    private bool HasStructuralObstructionTowardsCore(Vector3 target)
    {
        // Reuses the cached answer when it is under 0.5 s old and both the target and the body
        // have moved less than 0.75 m in XZ since then. For example, if the body has moved 0.5 m
        // and the target is unchanged 0.3 s later, the cached result is returned.
        if (_obstructionValid
            && Time.time - _obstructionCheckedAt < 0.5f
            && Utils.DistanceXZ(_obstructionTarget, target) < 0.75f
            && Utils.DistanceXZ(_obstructionOrigin, base.transform.position) < 0.75f)
            return _obstructionCached;

        // The cache key is stored before probing, so calls inside the next window reuse this
        // probe's result.
        _obstructionValid = true;
        _obstructionCheckedAt = Time.time;
        _obstructionTarget = target;
        _obstructionOrigin = base.transform.position;
        _obstructionCached = ProbeStructuralObstruction(target);
        return _obstructionCached;
    }

    private bool ProbeStructuralObstruction(Vector3 target)
    {
        // Each configured height is probed in turn, and a hit at any one of them counts as an
        // obstruction. An empty height array yields false.
        float[] heights = ObstructionProbeHeights;
        for (int i = 0; i < heights.Length; i++)
            if (ProbeStructuralObstruction(target, heights[i])) return true;
        return false;
    }
    private bool ProbeStructuralObstructionFrom(
        Vector3 origin, Vector3 target, float reach, bool deadEnd, out string blocker)
    {
        blocker = null;
        float[] heights = ObstructionProbeHeights;
        // A dead-end probe tests only the last height in ObstructionProbeHeights; otherwise every
        // height is tested, starting from the first.
        int first = deadEnd ? heights.Length - 1 : 0;
        for (int i = first; i < heights.Length; i++)
        {
            Vector3 from = origin + Vector3.up * heights[i];
            // The height offset cancels out of ahead, so direct is the same at every height. A
            // target within 0.85 m therefore skips all heights and returns false.
            Vector3 ahead = target + Vector3.up * heights[i] - from;
            float direct = ahead.magnitude;
            if (direct <= 0.85f) continue;
            // The cast stops ObstructionTargetMargin short of the target and never goes past
            // reach. For example, a 10 m line with a 3 m reach is cast for only 3 m.
            float distance = Mathf.Min(direct - ObstructionTargetMargin, reach);
            // Hits are written into the shared ObstructionHits buffer, so n is capped by its
            // length and any extra hits are dropped. ahead / direct is the unit direction of the
            // cast.
            int n = Physics.SphereCastNonAlloc(
                from, ObstructionProbeRadius, ahead / direct,
                ObstructionHits, distance,
                Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore);
            bool obstructed = false;
            for (int j = 0; j < n && !obstructed; j++)
            {
                RaycastHit hit = ObstructionHits[j];
                // A zero-distance hit is a collider that already overlaps the sphere at its start,
                // so it is not counted as lying ahead.
                if (hit.distance <= 0.001f) continue;
                Transform what = (hit.collider != null) ? hit.collider.transform : null;
                if (what == null) continue;
                // The settler's own colliders and any character's colliders never count as
                // obstructions.
                if (what.IsChildOf(base.transform)) continue;
                if (what.GetComponentInParent<Character>() != null) continue;

                // Only colliders owned by one of the kinds in OwnerOfObstruction count. A collider
                // with no such owner is passed over.
                Component owner = OwnerOfObstruction(what);
                if (owner == null) continue;

                if (!deadEnd)
                {
                    // A surface at or below the step's own footing is ground, not a wall.
                    if (hit.collider.bounds.max.y <= origin.y + 0.6f)
                        continue;

                    // Stairs and ladders are walked, not walls.
                    if (CivilPathPlanner.IsStepLadderPart(hit.collider)) continue;
                    if (what.GetComponentInParent<Ladder>() != null) continue;
                    // A piece whose object name contains "stair", matched without regard to case,
                    // is treated as walkable.
                    Piece step = owner as Piece;
                    if (step != null
                        && step.gameObject.name.IndexOf("stair", System.StringComparison.OrdinalIgnoreCase) >= 0)
                        continue;
                }
                else
                {
                    // On the final approach a door, or a part standing at the
                    // target itself, is not in the way.
                    if (what.GetComponentInParent<Door>() != null) continue;
                    // Excuses any owner standing within 1 m of the target in XZ, or any collider
                    // whose bounds come within 0.75 m of it (0.5625 is 0.75 squared).
                    if (Utils.DistanceXZ(owner.transform.position, target) <= 1f) continue;
                    if (hit.collider.bounds.SqrDistance(target) <= 0.5625f) continue;
                }

                // The first hit that survives every filter ends the inner loop, and the method
                // returns true without testing further heights.
                obstructed = true;
                // The blocker text is built only once, and only while diagnostics are enabled;
                // otherwise it stays null even when a hit is found.
                if (blocker == null && Diagnostics.Enabled)
                {
                    Piece piece = what.GetComponentInParent<Piece>();
                    blocker = (piece != null ? piece.gameObject.name
                        : what.root != null ? what.root.name : hit.collider.name)
                        + string.Format(" {0:0.00}m ahead", hit.distance);
                }
            }
            if (obstructed) return true;
        }
        return false;
    }

    /// <summary>The component that owns an obstructing collider, if any.</summary>
    private static Component OwnerOfObstruction(Transform what)
    {
        // The order decides which owner is returned. Piece is checked first, so an object with
        // both a Piece and a Door in its parents comes back as the Piece. Returns null when none
        // of the kinds is found.
        Component owner = what.GetComponentInParent<Piece>();
        if (owner == null) owner = what.GetComponentInParent<Door>();
        if (owner == null) owner = what.GetComponentInParent<WearNTear>();
        if (owner == null) owner = what.GetComponentInParent<Destructible>();
        if (owner == null) owner = what.GetComponentInParent<MineRock5>();
        if (owner == null) owner = what.GetComponentInParent<MineRock>();
        if (owner == null) owner = what.GetComponentInParent<TreeBase>();
        if (owner == null) owner = what.GetComponentInParent<TreeLog>();
        return owner;
    }

    /// <summary>
    /// Unlike ProbeStructuralObstructionFrom, this probe runs from the body with no reach cap and
    /// no exemptions for ground, stairs, ladders or doors, so any owned collider on the line
    /// blocks.
    /// </summary>
    private bool ProbeStructuralObstruction(Vector3 target, float probeHeight)
    {
        Vector3 from = base.transform.position + Vector3.up * probeHeight;
        Vector3 ahead = target + Vector3.up * probeHeight - from;
        float direct = ahead.magnitude;
        if (direct <= 0.85f) return false;
        // The cast covers the full line minus ObstructionTargetMargin, so the target's own piece
        // near the end is not reached.
        float distance = direct - ObstructionTargetMargin;
        int n = Physics.SphereCastNonAlloc(
            from, ObstructionProbeRadius, ahead.normalized,
            ObstructionHits, distance,
            Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore);
        for (int i = 0; i < n; i++)
        {
            RaycastHit hit = ObstructionHits[i];
            if (hit.distance <= 0.001f) continue;
            Transform what = (hit.collider != null) ? hit.collider.transform : null;
            if (what == null) continue;
            if (what.IsChildOf(base.transform)) continue;
            if (what.GetComponentInParent<Character>() != null) continue;
            // The owner kinds are the same as in OwnerOfObstruction, tested inline, and the first
            // match returns true.
            if (what.GetComponentInParent<Piece>() != null) return true;
            if (what.GetComponentInParent<Door>() != null) return true;
            if (what.GetComponentInParent<WearNTear>() != null) return true;
            if (what.GetComponentInParent<Destructible>() != null) return true;
            if (what.GetComponentInParent<MineRock5>() != null) return true;
            if (what.GetComponentInParent<MineRock>() != null) return true;
            if (what.GetComponentInParent<TreeBase>() != null) return true;
            if (what.GetComponentInParent<TreeLog>() != null) return true;
        }
        return false;
    }

    private void MaintainDoorRoute()
    {
        // Wraps the route upkeep in a timing scope labelled "maintain.door".
        using (AiPhases.Measure("maintain.door")) MaintainDoorRouteCore();
    }

    private void MaintainDoorRouteCore()
    {
        DoorRoute route = _doorRoute;
        // With no active door route there is nothing to maintain.
        if (route == null)
            return;

        Door door = route.Door;
        if (!LiveDoor(door))
        {
            FailDoorRoute(door, "door unavailable");
            return;
        }

        // ExpiresAt is the route's hard deadline. Queueing, starting a crossing and lane replans
        // push it later.
        if (Time.time > route.ExpiresAt)
        {
            FailDoorRoute(door, "route timeout");
            return;
        }

        // The crossing phase has its own checks. The stall rules below apply only while the body
        // is approaching the door.
        if (route.Crossing)
        {
            MaintainDoorCrossing(route, door);
            return;
        }

        // Stalled while approaching: if another body holds the doorway and this one is within 6 m
        // of the door, the stall is treated as waiting. The progress clock and body tracking are
        // reset instead of failing the route.
        if (Time.time - _lastRouteProgress > PhysicalStallSeconds
            && PhysicallyStalled)
        {
            if (DoorwayTaken(door) && Utils.DistanceXZ(base.transform.position, door.transform.position) < 6f)
            {
                _lastRouteProgress = Time.time;
                ResetBodyTracking();
            }
            else FailDoorRoute(door, "blocked while approaching");
            return;
        }

        // Twelve seconds without progress while moving faster than 1 m/s means the body is moving
        // but getting no closer.
        if (Time.time - _lastRouteProgress > 12f
            && m_character != null
            && m_character.GetVelocity().magnitude > 1f)
        {
            FailDoorRoute(door, "moving but no nearer");
            return;
        }

        MaintainDoorApproach(route, door);
    }

    private void MaintainDoorApproach(DoorRoute route, Door door)
    {
        // The approach waypoints are walked first. WalkApproach returns true only on the tick the
        // last one is reached, so the door logic below can run in that same tick.
        if (route.Approach != null && route.ApproachIndex < route.Approach.Count)
        {
            if (!WalkApproach(route)) return;
        }

        // The body is on the door's face when it is within 0.30 m of the entry in XZ and within
        // ArrivalHeight vertically.
        bool onTheFace =
            Utils.DistanceXZ(base.transform.position, route.Entry) <= 0.30f
            && Mathf.Abs(base.transform.position.y - route.Entry.y) <= ArrivalHeight;

        // Walk onto the entry point before touching the door.
        if (!onTheFace)
        {
            // Re-aims only when the current target is more than 0.10 m from the entry.
            // AimAtDoorPoint resets the progress clock, so calling it every tick would hide a
            // stall.
            if (!_moveTarget.HasValue
                || Vector3.Distance(_moveTarget.Value, route.Entry) > 0.10f)
                AimAtDoorPoint(route.Entry);

            // Set after aiming, because AimAtDoorPoint leaves the stop distance at 0.45 m, which
            // is too loose to land on the entry.
            _stopDistance = 0.05f;
            _run = false;
            return;
        }

        if (DoorIsShut(door))
        {
            // A door that cannot be interacted with yet is waited out for a
            // short while before it is tried.
            if (!door.CanInteract() && LiveDoor(door))
            {
                // A SwingWaitUntil of 0 means no wait has started yet. The first tick that meets a
                // door which cannot be interacted with starts a 2.5 s hold.
                if (route.SwingWaitUntil <= 0f)
                    route.SwingWaitUntil = Time.time + 2.5f;
                if (Time.time < route.SwingWaitUntil)
                {
                    base.StopMoving();
                    ResetProgress(null);
                    ResetBodyTracking();
                    return;
                }
            }
            // Once the hold has expired, the door is tried whether or not it is interactable. A
            // failed open fails the whole route.
            if (!TryOpenDoor(door))
            {
                FailDoorRoute(door, "open failed");
                return;
            }
            // The open was accepted but the state has not changed yet, so the next tick checks
            // again.
            if (DoorIsShut(door))
                return;
        }

        // OpenedAt marks the first tick the door was seen open. Leaf waits and the crossing-start
        // trace measure from it.
        if (route.OpenedAt <= 0f)
            route.OpenedAt = Time.time;

        // The leaf may still be in the way while it swings.
        if (!LeafClear(route, door))
        {
            base.StopMoving();
            ResetProgress(null);
            ResetBodyTracking();

            float waited = Time.time - route.OpenedAt;
            // After a short wait, try another lane through the open door.
            if (waited >= LeafWaitSeconds
                && Time.time >= route.NextLaneReplanAt
                && route.LaneReplans < LeafReplanAttempts)
            {
                // Lane replans are spaced by LeafReplanIntervalSeconds and capped by
                // LeafReplanAttempts. TryReplanOpenDoorLane counts each attempt itself.
                route.NextLaneReplanAt = Time.time + LeafReplanIntervalSeconds;
                if (TryReplanOpenDoorLane(route, door)) return;
                TraceNavigation("door-lane-retry-wait",
                    NavigationDiagnostics.DoorInfo(door)
                    + " elapsed=" + NavigationDiagnostics.F(waited) + " attempts=" + route.LaneReplans.ToString(), 1f);
            }
            // Once the wait reaches LeafWaitLimitSeconds the route fails, even if replans are
            // still allowed.
            if (waited >= LeafWaitLimitSeconds)
                FailDoorRoute(door, "open leaf blocks passage");
            return;
        }

        // Unlike LeafClear, this test starts from where the body actually stands rather than from
        // the entry point.
        if (!DoorPassage.IsPassageClear(m_character, door, base.transform.position, route.Exit, out Collider passage))
        {
            // Re-centring on the entry point can clear a body standing off to the side.
            if (route.EntryRecentres < 2
                && Utils.DistanceXZ(base.transform.position, route.Entry) > 0.20f
                && DoorPassage.IsPassageClear(m_character, door, route.Entry, route.Exit, out _))
            {
                // At most two recentres per route. Each is tried only when the body is more than
                // 0.20 m off the entry and the line from the entry itself is clear.
                route.EntryRecentres++;
                _moveTarget = route.Entry;
                _stopDistance = 0.15f;
                _run = false;
                ResetProgress(_moveTarget.Value);
                TraceNavigation("door-entry-recentre",
                    NavigationDiagnostics.DoorInfo(door)
                    + " blocker=" + DoorPassage.Describe(passage)
                    + " entry=" + NavigationDiagnostics.V(route.Entry)
                    + " off=" + NavigationDiagnostics.F(Utils.DistanceXZ(base.transform.position, route.Entry)), 1f);
                return;
            }
            // The way from the entry point is clear: cross by walking it first.
            if (LeafClear(route, door))
            {
                // Without the reservation the body stands still and retries on the next tick; the
                // route is not failed.
                if (!TryReserveDoorCrossing(door))
                {
                    base.StopMoving();
                    ResetProgress(null);
                    return;
                }
                route.Crossing = true;
                route.CrossViaEntry = true;
                route.CrossViaEntrySince = Time.time;
                _run = false;
                TraceNavigation("crossing-via-entry",
                    "entry=" + NavigationDiagnostics.V(route.Entry) + " exit=" + NavigationDiagnostics.V(route.Exit) + " " + NavigationDiagnostics.DoorInfo(door) + " blocker=" + DoorPassage.Describe(passage), 1f);
                AimAtDoorPoint(route.Entry);
                return;
            }
            TraceNavigation("door-entry-blocked", NavigationDiagnostics.DoorInfo(door) + " blocker=" + DoorPassage.Describe(passage), 0f);
            FailDoorRoute(door, "entry line blocks passage");
            return;
        }

        // One crossing per doorway at a time.
        if (!TryReserveDoorCrossing(door))
        {
            // The queued trace is logged once per route, not on every tick spent waiting.
            if (!route.QueueReported)
            {
                route.QueueReported = true;
                TraceNavigation("door-queued", NavigationDiagnostics.DoorInfo(door) + " entry=" + NavigationDiagnostics.V(route.Entry), 0f);
            }
            // While queued, the deadline is kept at least 10 s ahead, so waiting behind another
            // body cannot time the route out.
            route.ExpiresAt = Mathf.Max(route.ExpiresAt, Time.time + 8f + 2f);
            base.StopMoving();
            ResetProgress(null);
            ResetBodyTracking();
            return;
        }

        route.Crossing = true;
        // A crossing gets at least 10 s to finish, and the run flag returns to what the caller
        // asked for.
        route.ExpiresAt = Mathf.Max(route.ExpiresAt, Time.time + 10f);
        _run = _requestedRun;
        TraceNavigation("crossing-start",
            "entry=" + NavigationDiagnostics.V(route.Entry) + " exit=" + NavigationDiagnostics.V(route.Exit) + " waited=" + NavigationDiagnostics.F(Time.time - route.OpenedAt) + " " + NavigationDiagnostics.DoorInfo(door), 0f);
        AimAtDoorPoint(route.Exit);
    }

    /// <summary>True when the passage from the route's entry to its exit is clear.</summary>
    private bool LeafClear(DoorRoute route, Door door)
    {
        // Tests the line from the route's entry, not from the body, so it reflects whether the
        // leaf blocks the lane itself.
        return DoorPassage.IsPassageClear(m_character, door, route.Entry, route.Exit, out _);
    }

    /// <summary>
    /// Plans a fresh lane through a door that is already open, keeping the
    /// cheapest portal found on either of its normals.
    /// </summary>
    private bool TryReplanOpenDoorLane(DoorRoute route, Door door)
    {
        // Refuses when the attempts are used up or the door is shut. The count rises before
        // planning, so a failed plan still uses up an attempt.
        if (route == null || door == null || route.LaneReplans >= LeafReplanAttempts || DoorIsShut(door))
            return false;
        route.LaneReplans++;

        // The lane is planned toward the requested target when there is one, otherwise toward the
        // current exit.
        Vector3 destination = _requestedTarget.HasValue ? _requestedTarget.Value : route.Exit;
        // The planner may use up to 16 ms beyond the budget already spent.
        float budgetLimit = CivilPathPlanner.BudgetUsedMilliseconds + 16f;
        float bestTotal = float.MaxValue;
        Vector3 bestNormal = default;
        float bestSide = 0f;
        Vector3 bestEntry = default, bestExit = default;
        List<Vector3> bestApproach = null;
        foreach (Vector3 normal in DoorPortalNormals(door))
        {
            // side is the sign of the body's offset along this normal, which tells the portal
            // builder which face to enter from.
            float side = Mathf.Sign(Vector3.Dot(
                normal, base.transform.position - door.transform.position));
            if (Mathf.Approximately(side, 0f)) continue;
            if (!TryBuildDoorPortal(
                door, normal, side, destination, budgetLimit,
                out Vector3 entry, out Vector3 exit, out List<Vector3> approach,
                out float total, out _, out _, false))
                continue;
            // Strictly lower cost only, so among equal-cost portals the first one found is kept.
            if (total >= bestTotal) continue;
            bestTotal = total;
            bestNormal = normal;
            bestSide = side;
            bestEntry = entry;
            bestExit = exit;
            bestApproach = approach;
        }
        // When no portal could be built, the route keeps its old lane; only the attempt count has
        // changed.
        if (bestApproach == null) return false;

        route.Normal = bestNormal;
        route.EntrySide = bestSide;
        route.Entry = bestEntry;
        route.Exit = bestExit;
        route.Approach = bestApproach;
        route.ApproachIndex = 0;
        route.OpenedAt = Time.time;
        // The deadline is 1.5 s per metre of approach plus 10 s, clamped to 14–60 s. For example,
        // a 6 m approach gets 19 s, and a 40 m approach (70 s) is capped at 60 s.
        route.ExpiresAt = Time.time + Mathf.Clamp(
            CivilPathPlanner.PathLength(bestApproach, base.transform.position) * 1.5f + 10f,
            14f, 60f);
        // An empty approach aims straight at the entry. WalkApproach is then skipped, because
        // ApproachIndex 0 is not below Count 0.
        _moveTarget = bestApproach.Count > 0 ? bestApproach[0] : bestEntry;
        _stopDistance = 0.05f;
        _run = false;
        _pathFailing = false;
        ResetProgress(_moveTarget.Value);
        TraceNavigation("door-lane-replanned",
            NavigationDiagnostics.DoorInfo(door) + " entry=" + NavigationDiagnostics.V(bestEntry)
            + " exit=" + NavigationDiagnostics.V(bestExit) + " lane=" + NavigationDiagnostics.F(DoorPortalLaneOffset(
                  bestEntry, bestExit, door.transform.position, bestNormal))
            + " points=" + NavigationDiagnostics.Route(bestApproach), 0f);
        return true;
    }

    private bool WalkApproach(DoorRoute route)
    {
        // The caller ensures ApproachIndex is below Count before this is reached.
        Vector3 waypoint = route.Approach[route.ApproachIndex];
        bool last = route.ApproachIndex == route.Approach.Count - 1;

        // Close to a point the body cannot turn at yet, it walks the point out exactly.
        bool squareUp = !last
            && Utils.DistanceXZ(base.transform.position, waypoint) <= ReachedWaypoint
            && Mathf.Abs(base.transform.position.y - waypoint.y) <= ArrivalHeight
            && !CanTurnAtWaypoint(waypoint, route.Approach[route.ApproachIndex + 1]);

        // The last waypoint uses DoorEntryArrivalTolerance; the others use ReachedWaypoint. Both
        // also require the body to be within ArrivalHeight vertically.
        bool reached =
            Utils.DistanceXZ(base.transform.position, waypoint)
                <= (last ? DoorEntryArrivalTolerance : ReachedWaypoint)
            && Mathf.Abs(base.transform.position.y - waypoint.y) <= ArrivalHeight
            && !squareUp;

        if (!reached)
        {
            if (!_moveTarget.HasValue || Vector3.Distance(_moveTarget.Value, waypoint) > 0.10f)
                AimAtDoorPoint(waypoint);

            // Walks with a 0.05 m stop for the last point or a square-up. Otherwise it uses a 0.45
            // m stop and the requested run flag.
            _stopDistance = last || squareUp ? 0.05f : 0.45f;
            _run = !(last || squareUp) && _requestedRun;
            return false;
        }

        route.ApproachIndex++;
        // Reaching a waypoint counts as route progress, which restarts the approach stall clock.
        _lastRouteProgress = Time.time;
        Diagnostics.Navigation(
            $"Innangard[ai]: {NavigationActor} reached door waypoint {route.ApproachIndex}/{route.Approach.Count}");

        if (route.ApproachIndex < route.Approach.Count)
        {
            AimAtDoorPoint(route.Approach[route.ApproachIndex]);
            return false;
        }

        // After the last waypoint, the body is aimed at the entry and true lets the caller carry
        // on in the same tick.
        AimAtDoorPoint(route.Entry);
        return true;
    }

    private void MaintainDoorCrossing(DoorRoute route, Door door)
    {
        // The reservation is renewed on every crossing tick, and losing it to another body fails
        // the route.
        if (!TryReserveDoorCrossing(door))
        {
            FailDoorRoute(door, "crossing reservation lost");
            return;
        }

        // A crossing stall means body tracking is on, the body has not moved for
        // CrossingStallSeconds, and it is still trying to move.
        if (_bodyTracked
            && Time.time - _bodyMovedAt > CrossingStallSeconds
            && m_character != null
            && m_character.GetMoveDir().sqrMagnitude > 0.01f)
        {
            FailDoorRoute(door, "blocked while crossing");
            return;
        }

        if (route.CrossViaEntry)
        {
            // First leg: reach the entry point, for a few seconds at most,
            // then head for the exit.
            if (Utils.DistanceXZ(base.transform.position, route.Entry) > 0.45f
                && Time.time - route.CrossViaEntrySince < 3f)
            {
                if (!_moveTarget.HasValue
                    || Vector3.Distance(_moveTarget.Value, route.Entry) > 0.1f)
                    AimAtDoorPoint(route.Entry);

                _stopDistance = 0.05f;
                return;
            }

            route.CrossViaEntry = false;
            _run = _requestedRun;
            AimAtDoorPoint(route.Exit);
        }

        // The body's side of the door plane is taken along route.Normal, flattened to the ground
        // plane.
        Vector3 side = base.transform.position - door.transform.position;
        side.y = 0f;
        float currentSide = Mathf.Sign(Vector3.Dot(route.Normal, side));
        float distance = Utils.DistanceXZ(
            base.transform.position, door.transform.position);

        // Through once the body is on the other side of the door plane and
        // clear of it, or standing at the exit point.
        bool swungPast = currentSide != 0f
            && currentSide != route.EntrySide
            && distance > 1.15f;
        // Standing within 0.65 m of the exit in XZ, and within ArrivalHeight vertically, also
        // counts as through.
        bool atExit =
            Utils.DistanceXZ(base.transform.position, route.Exit) <= 0.65f
            && Mathf.Abs(base.transform.position.y - route.Exit.y) <= ArrivalHeight;

        if (!swungPast && !atExit)
        {
            // Shut on the body mid-crossing: wait out a latch, then reopen.
            if (DoorIsShut(door) && distance < 2.35f)
            {
                // While the door is latched and under 3 s have passed since the shut was noted,
                // the body holds still.
                if (LiveDoor(door) && !door.CanInteract()
                    && Time.time - route.ShutMidCrossingAt < 3f)
                {
                    base.StopMoving();
                    ResetBodyTracking();
                    return;
                }
                // The shut time is renewed when it is unset or older than 6 s, so each new closing
                // gets its own hold. For example, a shut at t=10 holds until about 13; a second
                // shut at t=17 starts a new hold.
                if (route.ShutMidCrossingAt <= 0f
                    || Time.time - route.ShutMidCrossingAt > 6f)
                {
                    route.ShutMidCrossingAt = Time.time;
                    if (LiveDoor(door) && !door.CanInteract())
                    {
                        base.StopMoving();
                        ResetBodyTracking();
                        return;
                    }
                }
                // A failed reopen fails the route; a successful one lets the crossing continue on
                // the next tick.
                if (!TryOpenDoor(door))
                    FailDoorRoute(door, "reopen failed while crossing");
            }

            return;
        }

        // Past the plane or at the exit, the body still holds until it clears the leaf's reach.
        if (!PastTheLeaves(route, door))
            return;

        FinishDoorCrossing(route, door);
    }

    /// <summary>
    /// Takes this door's crossing reservation if no live one belongs to
    /// another body, renewing the one this body holds while it moves.
    /// </summary>
    private bool TryReserveDoorCrossing(Door door)
    {
        // When residents pass through each other, every crossing is allowed and no reservation is
        // recorded.
        if (InnConfig.ResidentsPassThrough)
            return true;
        if (door == null)
            return false;
        // Keyed by the door object's instance id, with the owner identified by this component's
        // instance id.
        int key = door.gameObject.GetInstanceID();
        int owner = GetInstanceID();
        if (DoorCrossingReservations.TryGetValue(key, out DoorCrossingReservation reservation))
        {
            bool live = Time.time < reservation.ExpiresAt;
            bool mine = reservation.OwnerInstanceId == owner;
            // DoorCrossingLeaseAllows decides from two facts: whether the existing lease is still
            // live, and whether it is this body's.
            if (!DoorCrossingLeaseAllows(live, mine))
                return false;
            // An expired lease, or another body's lease that is allowed to be taken, is replaced
            // by a fresh one owned by this body.
            if (!live || !mine)
            {
                DoorCrossingReservations[key] = new DoorCrossingReservation
                {
                    OwnerInstanceId = owner,
                    ExpiresAt = Time.time + DoorCrossingReservationSeconds,
                    LastPosition = base.transform.position,
                };
                return true;
            }
            // This body's own live lease is refreshed only after it has moved at least 0.15 m in
            // XZ or 0.35 m vertically since LastPosition. A body that stands still does not extend
            // it.
            if (Utils.DistanceXZ(base.transform.position, reservation.LastPosition) >= 0.15f
                || Mathf.Abs(base.transform.position.y - reservation.LastPosition.y) >= 0.35f)
            {
                reservation.LastPosition = base.transform.position;
                reservation.ExpiresAt = Time.time + DoorCrossingReservationSeconds;
            }
            return true;
        }
        // No entry yet for this door: a new lease owned by this body is created.
        DoorCrossingReservations[key] = new DoorCrossingReservation
        {
            OwnerInstanceId = owner,
            ExpiresAt = Time.time + DoorCrossingReservationSeconds,
            LastPosition = base.transform.position,
        };
        return true;
    }

    /// <summary>Releases this body's crossing reservation on a door.</summary>
    private void ReleaseDoorCrossing(Door door)
    {
        if (door == null) return;
        int key = door.gameObject.GetInstanceID();
        // Removes the entry only when this body owns it, so another body's lease is left in place.
        if (DoorCrossingReservations.TryGetValue(key, out DoorCrossingReservation reservation)
            && reservation.OwnerInstanceId == GetInstanceID())
            DoorCrossingReservations.Remove(key);
    }

    /// <summary>
    /// Walks the body to the far side of the open leaf's reach and holds until
    /// it stands there, or a few seconds have passed.
    /// </summary>
    private bool PastTheLeaves(DoorRoute route, Door door)
    {
        // outward points away from the entry side, which is the direction the body is crossing in.
        Vector3 outward = route.Normal * -route.EntrySide;
        outward.y = 0f;
        // A normal with almost no horizontal part gives no usable direction, so the check passes
        // at once.
        if (outward.sqrMagnitude < 0.01f) return true;
        outward.Normalize();

        // PastPlaneAt is stamped on the first call. After LeafClearanceSeconds the hold gives up
        // and the crossing finishes.
        if (route.PastPlaneAt <= 0f) route.PastPlaneAt = Time.time;
        if (Time.time - route.PastPlaneAt > LeafClearanceSeconds)
            return true;

        Vector3 centre = door.transform.position;
        float reach = OpenLeafReach(door, centre, outward);

        // Nothing of the door reaches out on this side.
        if (reach <= 0.3f) return true;
        // The body must stand reach plus LeafClearanceMargin beyond the door centre, capped at
        // LeafClearanceMaxDepth.
        float wantedDepth = Mathf.Min(reach + LeafClearanceMargin, LeafClearanceMaxDepth);

        Vector3 rel = base.transform.position - centre;
        rel.y = 0f;
        if (Vector3.Dot(rel, outward) >= wantedDepth)
            return true;

        // The body's sideways offset from the door centre is kept, so it walks straight out
        // instead of cutting back to the centre line.
        Vector3 lateral = rel - outward * Vector3.Dot(rel, outward);

        Vector3 point = centre + lateral + outward * wantedDepth;
        point.y = base.transform.position.y;
        // Re-aims only when the far point has shifted more than 0.6 m, so the progress clock is
        // not reset every tick.
        if (!_moveTarget.HasValue
            || Utils.DistanceXZ(_moveTarget.Value, point) > 0.6f)
        {
            // Walk the far point as projected onto walkable ground.
            if (CivilPathPlanner.TryProjectWalkPoint(point, base.transform, out Vector3 placed, false)) point = placed;
            AimAtDoorPoint(point);
        }
        return false;
    }

    /// <summary>
    /// How far the door's solid colliders reach along <paramref name="outward"/>
    /// from <paramref name="origin"/>, measured on their bounds' corners at the
    /// origin's height; 0 when none reach past it.
    /// </summary>
    private static float OpenLeafReach(Door door, Vector3 origin, Vector3 outward)
    {
        // Starts at 0, so colliders lying wholly behind the origin give 0. Trigger colliders and
        // disabled colliders are skipped.
        float reach = 0f;
        Collider[] colliders = door.GetComponentsInChildren<Collider>();
        for (int k = 0; k < colliders.Length; k++)
        {
            Collider received = colliders[k];
            if (received == null || received.isTrigger || !received.enabled) continue;
            Bounds b = received.bounds;
            for (int i = 0; i < 4; i++)
            {
                // The four horizontal corners of the bounds, placed at the origin's height. For
                // example, bounds spanning x 0..2 with outward +x from x=0 give a reach of 2.
                Vector3 corner = new Vector3(
                    (i & 1) == 0 ? b.min.x : b.max.x,
                    origin.y,
                    (i & 2) == 0 ? b.min.z : b.max.z);
                reach = Mathf.Max(reach, Vector3.Dot(corner - origin, outward));
            }
        }
        return reach;
    }

    private void FinishDoorCrossing(DoorRoute route, Door door)
    {
        // The doorway reservation is freed first, so a body waiting behind can claim it.
        ReleaseDoorCrossing(door);
        if (NavigationDiagnostics.Enabled)
            TraceNavigation("door-crossed", NavigationDiagnostics.DoorInfo(door) + " entry="
                + NavigationDiagnostics.V(route.Entry) + " exit=" + NavigationDiagnostics.V(route.Exit) + " requested=" + NavigationDiagnostics.P(_requestedTarget), 0f);

        int doorId = door.gameObject.GetInstanceID();
        // This door is held back from new plans for 1.5 s after the crossing.
        _doorRetryAfter[doorId] = Time.time + 1.5f;
        // Remembered so the next door plan knows which way this one was crossed.
        _lastCrossedDoorId = doorId;
        _lastCrossedEntrySide = route.EntrySide;
        _lastCrossedAt = Time.time;
        // The crossing counts toward this errand's crossing budget.
        NoteCrossingSpent();
        // Clearing the route and restoring the requested target, stop distance and run flag hands
        // movement back to the caller's destination.
        _doorRoute = null;
        _moveTarget = _requestedTarget;
        _stopDistance = _requestedStopDistance;
        _run = _requestedRun;
        _pathFailing = false;
        // Setting this to 0 leaves no hold-off on a new recovery route search after a successful
        // crossing.
        _nextRecoveryRouteSearch = 0f;
        ResetProgress(null);

        // Where the crossing ended.
        _crossedDoorAt = Time.time;
        _crossedDoorName = door.gameObject.name;
        _crossedDoorId = doorId;
        _crossedFrom = base.transform.position;

        _lastRouteProgress = Time.time;
        // The route from before the door is stale; ask for a fresh one.
        _nextNavRouteAsk = 0f;

        _navFirstUntil = Time.time + 2f;

        // NavDoorsCrossed counts only crossings whose route came from the navmesh.
        if (route.FromNavmesh)
            NavDoorsCrossed++;

        Diagnostics.Navigation(
            $"Innangard[ai]: {NavigationActor} crossed {door.gameObject.name}; resuming destination");
    }

    /// <summary>
    /// The door counts as shut when its networked state int is 0; an unset value defaults to 0 and
    /// so also reads as shut.
    /// </summary>
    private static bool DoorIsShut(Door door)
        => door.m_nview.GetZDO().GetInt(ZDOVars.s_state, 0) == 0;

    /// <summary>
    /// Besides setting the target, this restarts the progress clock, records the starting distance,
    /// loosens the stop distance to 0.45 m and clears the failing flag. Callers that need a tighter
    /// stop set it afterwards.
    /// </summary>
    private void AimAtDoorPoint(Vector3 point)
    {
        _moveTarget = point;
        _lastRouteProgress = Time.time;
        _lastRouteDistance = Utils.DistanceXZ(base.transform.position, point);
        _stopDistance = 0.45f;
        _pathFailing = false;
        ResetProgress(point);
    }

    /// <summary>Records a crossing that is on this errand's bill.</summary>
    private void NoteCrossingSpent()
    {
        // An errand is identified by its final target. A new errand starts when the budget window
        // has lapsed or the target lies more than CrossingErrandTolerance from the recorded errand
        // point.
        Vector3 finalTarget = _requestedTarget ?? base.transform.position;
        if (Time.time >= _crossingBudgetUntil
            || Utils.DistanceXZ(finalTarget, _crossingErrand) > CrossingErrandTolerance)
        {
            _crossingErrand = finalTarget;
            _crossingsSpent = 0;
        }
        // Each crossing adds one to the count and reopens the window for CrossingBudgetSeconds.
        _crossingsSpent++;
        _crossingBudgetUntil = Time.time + CrossingBudgetSeconds;
    }

    /// <summary>
    /// True once this errand has crossed twice, so it walks directly.
    /// </summary>
    private bool CrossingBudgetSpent(Vector3 finalTarget)
    {
        // Returns true only while the window is open, the count has reached CrossingBudget, and
        // the target is still within tolerance of the errand point.
        if (Time.time >= _crossingBudgetUntil || _crossingsSpent < CrossingBudget)
            return false;
        if (Utils.DistanceXZ(finalTarget, _crossingErrand) > CrossingErrandTolerance)
            return false;

        // The report is logged at most once every 6 s.
        if (Time.time >= _nextCrossingBudgetReport)
        {
            _nextCrossingBudgetReport = Time.time + 6f;
            Diagnostics.Navigation("Innangard[ai]: " + NavigationActor
                + " has spent "
                + string.Format("{0} crossings on this errand; walking it directly instead", _crossingsSpent));
        }
        return true;
    }
}
