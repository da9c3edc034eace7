using System.Collections.Generic;
using UnityEngine;

namespace Innangard;

/// <summary>
/// Runtime movement only.
/// </summary>
internal sealed partial class SettlerAI : MonsterAI
{
    /// <summary>
    /// Whether vanilla's own path from a steep post asks for a teleporter.
    /// </summary>
    private bool VanillaRouteThroughAPortal()
    {
        if (m_path == null || m_path.Count == 0)
            return false;

        // The result is reused for half a second so the path is not rescanned against every portal
        // each frame.
        if (Time.time - _portalCheckedAt < 0.5f)
            return _portalCached;
        _portalCheckedAt = Time.time;
        _portalCached = false;

        TeleportWorld[] portals = SceneObjectCache.Get<TeleportWorld>(2f);
        if (portals.Length == 0)
            return false;

        Vector3 from = transform.position;
        // Each path segment runs from the previous point, starting at the settler. A portal is
        // refused when its horizontal centre lies within 1.1m of any segment.
        for (int stride = 0; stride < m_path.Count && !_portalCached; stride++)
        {
            Vector3 point = m_path[stride];
            foreach (TeleportWorld portal in portals)
            {
                if (portal == null) continue;
                Vector3 at = portal.transform.position;
                // A portal is skipped only when it is more than 2.5m above or below both the point
                // and the settler. This keeps portals on other floors out of the test.
                if (Mathf.Abs(at.y - point.y) > 2.5f &&
                    Mathf.Abs(at.y - from.y) > 2.5f)
                    continue;

                Vector2 a = new(from.x, from.z);
                Vector2 b = new(point.x, point.z);
                Vector2 centre = new(at.x, at.z);
                Vector2 span = b - a;
                // A segment shorter than about a centimetre is treated as the point itself, which
                // avoids dividing by zero.
                float along = span.sqrMagnitude < 0.0001f
                    ? 0f
                    : Mathf.Clamp01(Vector2.Dot(centre - a, span) / span.sqrMagnitude);
                if (Vector2.Distance(a + span * along, centre) >= 1.1f)
                    continue;

                _portalCached = true;
                Diagnostics.Navigation("Innangard[ai]: " + NavigationActor +
                    " refused a vanilla route through a portal at " +
                    $"{at.x:0.0},{at.z:0.0}");
                break;
            }
            from = point;
        }
        return _portalCached;
    }

    /// <summary>
    /// Whether vanilla's route from a steep post is walking across a roof to
    /// reach it.
    /// </summary>
    private bool VanillaRouteClimbsARoof()
    {
        if (m_path == null || m_path.Count == 0)
            return false;

        if (Time.time - _roofCheckedAt < 0.5f)
            return _roofCached;
        _roofCheckedAt = Time.time;
        _roofCached = false;

        for (int stride = 0; stride < m_path.Count; stride++)
        {
            if (!CivilPathPlanner.StandsOnARoof(m_path[stride]))
                continue;
            _roofCached = true;
            Diagnostics.Navigation("Innangard[ai]: " + NavigationActor +
                " refused a vanilla route that went over a roof");
            break;
        }
        return _roofCached;
    }

    /// <summary>
    /// Whether the roof escape point should be chosen again: always when no
    /// escape is active, and once the settler has reached the current one.
    /// </summary>
    internal static bool ShouldRefreshRoofEscape(bool active, float distanceToEscapePoint)
    {
        return !active || distanceToEscapePoint <= 0.65f;
    }

    /// <summary>
    /// Whether vanilla's planner leaves the settlement to reach something
    /// inside it.
    /// </summary>
    private bool VanillaRouteWanders(Vector3 target)
    {
        if (_controller == null || m_path == null || m_path.Count == 0)
            return false;

        // The cache is reused only while the target stays within 0.75m of the last one checked.
        if (Time.time - _wanderCheckedAt < 0.5f &&
            Utils.DistanceXZ(_wanderTarget, target) < 0.75f)
            return _wanderCached;
        _wanderCheckedAt = Time.time;
        _wanderTarget = target;
        _wanderCached = false;

        // Leaving the area is refused only when both the settler and the target are inside it.
        // Routes out to an outside target are left alone.
        if (!_controller.InSettlementArea(transform.position) ||
            !_controller.InSettlementArea(target))
            return false;

        for (int stride = 0; stride < m_path.Count; stride++)
        {
            if (_controller.InSettlementArea(m_path[stride]))
                continue;
            _wanderCached = true;
            Diagnostics.Navigation("Innangard[ai]: " + NavigationActor +
                " refused a vanilla route that left the settlement to reach " +
                "something inside it");
            break;
        }
        return _wanderCached;
    }

    /// <summary>
    /// A sharp corner is accepted from a wider 0.55m radius; straight
    /// waypoints and the final point keep the ordinary reach radius.
    /// </summary>
    private float ReachRadius(WaypointRoute route)
    {
        int waypoint = route.Index;
        if (waypoint + 1 >= route.Points.Count)
            return ReachedWaypoint;

        // The first waypoint's incoming leg starts from the settler's current position.
        Vector3 incoming = route.Points[waypoint] -
            (waypoint > 0 ? route.Points[waypoint - 1] : transform.position);
        Vector3 outgoing = route.Points[waypoint + 1] - route.Points[waypoint];
        incoming.y = 0f;
        outgoing.y = 0f;
        // Legs under 0.1m make the angle meaningless, so the ordinary radius is used.
        if (incoming.sqrMagnitude < 0.01f || outgoing.sqrMagnitude < 0.01f)
            return ReachedWaypoint;
        return Vector3.Angle(incoming, outgoing) > 35f ? 0.55f : ReachedWaypoint;
    }

    private bool CanTurnAtWaypoint(Vector3 corner, Vector3 next)
    {
        // Within 0.08m of the corner, the turn is allowed without a clearance test.
        if (Utils.DistanceXZ(transform.position, corner) <= 0.08f)
            return true;
        if (RouteTurn.IsClear(m_character, transform.position, next, out Collider blocker))
            return true;

        // The alignment timer restarts whenever a different corner, more than 0.1m away, is being
        // aligned to.
        if (Utils.DistanceXZ(_aligningCorner, corner) > 0.1f)
        {
            _aligningCorner = corner;
            _aligningSince = Time.time;
        }
        else if (Time.time - _aligningSince > 2.5f)
        {
            // Give up after a short alignment instead of entering a movement
            // loop.
            TraceNavigation("corner-align-gave-up",
                "from=" + NavigationDiagnostics.V(transform.position) +
                " corner=" + NavigationDiagnostics.V(corner) +
                " next=" + NavigationDiagnostics.V(next) +
                " blocker=" + DoorPassage.Describe(blocker), 2f);
            return true;
        }

        TraceNavigation("corner-align",
            "from=" + NavigationDiagnostics.V(transform.position) +
            " corner=" + NavigationDiagnostics.V(corner) +
            " next=" + NavigationDiagnostics.V(next) +
            " blocker=" + DoorPassage.Describe(blocker), 2f);
        return false;
    }

    internal void MaintainRecoveryRoute()
    {
        using AiPhases.Scope phase = AiPhases.Measure("maintain.recovery");
        MaintainRecoveryRouteCore();
    }

    internal void MaintainRecoveryRouteCore()
    {
        WaypointRoute route = _recoveryRoute;
        if (route == null)
            return;
        if (Time.time > route.ExpiresAt || route.Points == null || route.Points.Count == 0)
        {
            FailRecoveryRoute();
            return;
        }

        int previous = route.Index;
        bool waitForTurnAlignment = false;
        // Several waypoints can be consumed in one frame when they lie inside the reach radius
        // together.
        while (route.Index < route.Points.Count &&
               Utils.DistanceXZ(transform.position, route.Points[route.Index]) <= ReachRadius(route) &&
               Mathf.Abs(transform.position.y - route.Points[route.Index].y) <= ArrivalHeight)
        {
            // Touch the corner first, then test the next segment before it is
            // advertised as the movement goal.
            if (route.Index + 1 < route.Points.Count &&
                !CanTurnAtWaypoint(route.Points[route.Index], route.Points[route.Index + 1]))
            {
                waitForTurnAlignment = true;
                break;
            }
            route.Index++;
        }
        if (route.Index != previous)
        {
            // Reaching a corner proves the route is progressing.
            route.ExpiresAt = Mathf.Max(route.ExpiresAt, Time.time + DefensiveThreatRadius);
            _lastRouteProgress = Time.time;
            Diagnostics.Navigation("Innangard[ai]: " + NavigationActor +
                " reached recovery " + $"waypoint {route.Index}/{route.Points.Count}");
        }
        if (route.Index >= route.Points.Count)
        {
            FinishRecoveryRoute();
            return;
        }

        AimAtWaypoint(route.Points[route.Index]);
        // While waiting to turn at a corner the settler stops close and walks.
        _stopDistance = waitForTurnAlignment ? 0.05f : 0.45f;
        _run = !waitForTurnAlignment && _requestedRun;
    }

    private void FinishRecoveryRoute()
    {
        bool steepEscape = _recoveryRoute?.SteepGroundEscape ?? false;
        _recoveryRoute = null;
        _moveTarget = _requestedTarget;
        _stopDistance = _requestedStopDistance;
        _run = _requestedRun;
        _pathFailing = false;
        // A completed steep-ground escape allows a new search after 0.5s, because the settler may
        // still be on bad ground. Other routes wait 3s.
        _nextRecoveryRouteSearch = Time.time + (steepEscape
            ? 0.5f
            : 3f);
        ResetProgress();
        Diagnostics.Navigation("Innangard[ai]: " + NavigationActor +
            " completed physical recovery route");
    }

    private void AimAtWaypoint(Vector3 waypoint)
    {
        // A waypoint within 0.10m of the current target is not retargeted, so progress tracking is
        // not reset every frame.
        if (_moveTarget.HasValue &&
            Utils.DistanceXZ(_moveTarget.Value, waypoint) <= 0.10f)
            return;
        _moveTarget = waypoint;
        _lastRouteProgress = Time.time;
        _lastRouteDistance = Utils.DistanceXZ(transform.position, waypoint);
        _stopDistance = 0.45f;
        _pathFailing = false;
        ResetProgress(waypoint);
    }

    private void FailRecoveryRoute()
    {
        _recoveryRoute = null;
        _moveTarget = _requestedTarget;
        _stopDistance = _requestedStopDistance;
        _run = _requestedRun;
        _pathFailing = true;
        // A failed route retries pathing after 2s but blocks new recovery searches for 8s.
        _nextPathRetry = Time.time + 2f;
        _nextRecoveryRouteSearch = Time.time + 8f;
        ResetProgress();
    }

    /// <summary>
    /// Whether typed colliders leave no nearby passage to the target. Terrain
    /// and the settler's own body are intentionally excluded.
    /// </summary>
    private bool HasStructuralObstructionTowards(Vector3 target)
    {
        using AiPhases.Scope phase = AiPhases.Measure("check.obstruction");
        return HasStructuralObstructionTowardsCore(target);
    }

    private bool HasStructuralObstructionTowardsCore(Vector3 target)
    {
        // The cached result holds for half a second, provided both the target and the settler stay
        // within 0.75m of where it was computed.
        if (_obstructionValid &&
            Time.time - _obstructionCheckedAt < 0.5f &&
            Utils.DistanceXZ(_obstructionTarget, target) < 0.75f &&
            Utils.DistanceXZ(_obstructionOrigin, transform.position) < 0.75f)
        {
            return _obstructionCached;
        }

        _obstructionValid = true;
        _obstructionCheckedAt = Time.time;
        _obstructionTarget = target;
        _obstructionOrigin = transform.position;
        _obstructionCached = ProbeStructuralObstruction(target);
        return _obstructionCached;
    }

    /// <summary>
    /// One sweep reaches a bannister. The walking line has a shin and a belt,
    /// so the proof casts at several heights before calling the way clear.
    /// </summary>
    private bool ProbeStructuralObstruction(Vector3 target)
    {
        float[] heights = ObstructionProbeHeights;
        for (int stride = 0; stride < heights.Length; stride++)
        {
            if (ProbeStructuralObstruction(target, heights[stride]))
                return true;
        }
        return false;
    }

    private bool ProbeStructuralObstruction(Vector3 target, float probeHeight)
    {
        Vector3 origin = transform.position + Vector3.up * probeHeight;
        Vector3 lineToTarget = target + Vector3.up * probeHeight - origin;
        float maximumDistance = lineToTarget.magnitude;
        // Within the crowd-deflection span there is nothing the sweep could
        // re-route around that the arrival window does not already absorb;
        // casting there only risks condemning a target the window covers.
        if (maximumDistance <= MaxCrowdDeflection)
            return false;
        // The last 0.75m before the target is not swept, so the target's own structure does not
        // count as an obstruction.
        maximumDistance -= 0.75f;

        int hitCount = Physics.SphereCastNonAlloc(
            origin,
            ObstructionProbeRadius,
            lineToTarget.normalized,
            ObstructionHits,
            maximumDistance,
            -5,
            QueryTriggerInteraction.Ignore);

        for (int stride = 0; stride < hitCount; stride++)
        {
            RaycastHit hit = ObstructionHits[stride];
            // Zero-distance hits are overlaps at the sweep's origin, not obstacles ahead of it.
            if (hit.distance <= 0.001f)
                continue;
            Transform hitTransform = hit.collider != null ? hit.collider.transform : null;
            if (hitTransform == null || hitTransform.IsChildOf(transform))
                continue;
            // Characters move out of the way and are never treated as obstructions.
            if (hitTransform.GetComponentInParent<Character>() != null)
                continue;
            if (hitTransform.GetComponentInParent<Piece>() != null ||
                hitTransform.GetComponentInParent<Door>() != null ||
                hitTransform.GetComponentInParent<WearNTear>() != null)
            {
                return true;
            }
            if (hitTransform.GetComponentInParent<Destructible>() != null ||
                hitTransform.GetComponentInParent<MineRock5>() != null ||
                hitTransform.GetComponentInParent<MineRock>() != null ||
                hitTransform.GetComponentInParent<TreeBase>() != null ||
                hitTransform.GetComponentInParent<TreeLog>() != null)
            {
                return true;
            }
        }
        return false;
    }

    private void MaintainDoorRoute()
    {
        using AiPhases.Scope phase = AiPhases.Measure("maintain.door");
        MaintainDoorRouteCore();
    }

    private void MaintainDoorRouteCore()
    {
        DoorRoute route = _doorRoute;
        if (route == null)
            return;
        Door door = route.Door;
        if (!LiveDoor(door))
        {
            FailDoorRoute(door, "door unavailable");
            return;
        }
        if (Time.time > route.ExpiresAt)
        {
            FailDoorRoute(door, "route timeout");
            return;
        }
        if (route.Crossing)
        {
            MaintainDoorCrossing(route, door);
            return;
        }
        // After six seconds without route progress, failure needs the body to be physically
        // stalled. After twelve, it needs the body to be moving faster than 1 m/s.
        if (Time.time - _lastRouteProgress > 6f && PhysicallyStalled)
        {
            FailDoorRoute(door, "blocked while approaching");
            return;
        }
        // Still moving after most of the budget without any route progress
        // means the approach is circling rather than getting nearer.
        if (Time.time - _lastRouteProgress > 12f && m_character != null)
        {
            if (m_character.GetVelocity().magnitude > 1f)
            {
                FailDoorRoute(door, "moving but no nearer");
                return;
            }
        }

        MaintainDoorApproach(route, door);
    }

    private void MaintainDoorApproach(DoorRoute route, Door door)
    {
        if (route.Approach != null && route.ApproachIndex < route.Approach.Count)
        {
            if (!WalkApproach(route))
                return;
        }

        // Opening and crossing only start within 0.30m horizontally of the entry and within
        // arrival height of it.
        if (!(Utils.DistanceXZ(transform.position, route.Entry) <= 0.30f &&
              Mathf.Abs(transform.position.y - route.Entry.y) <= ArrivalHeight))
        {
            // The entry profile is the safety point. Retargeting that point
            // to the crossing side shortens every corner, so the final door
            // line deliberately touches the entry before it continues.
            if (!_moveTarget.HasValue || Vector3.Distance(_moveTarget.Value, route.Entry) > 0.1f)
                AimAtDoorPoint(route.Entry);
            _stopDistance = 0.05f;
            _run = false;
            return;
        }

        if (DoorIsShut(door))
        {
            if (!TryOpenDoor(door))
            {
                FailDoorRoute(door, "open failed");
                return;
            }
            // The open request may take effect on a later frame, so the settler waits at the entry
            // until the synced state changes.
            if (DoorIsShut(door))
                return;
        }
        // OpenedAt records the first frame the door is seen open. A zero value means it has not
        // been stamped yet.
        if (route.OpenedAt <= 0f)
            route.OpenedAt = Time.time;

        // Hinge travel is never a crossing permit. Wait for the opening leaf
        // to clear the planned lane before reserving.
        if (!LeafClear(route, door))
        {
            StopMoving();
            ResetProgress();
            ResetBodyTracking();
            float elapsed = Time.time - route.OpenedAt;
            // The lane replan starts only after the leaf has had 1.25s to swing. It is tried again
            // every 0.75s, at most three times per route.
            if (elapsed >= 1.25f &&
                Time.time >= route.NextLaneReplanAt &&
                route.LaneReplans < 3)
            {
                route.NextLaneReplanAt = Time.time + 0.75f;
                if (TryReplanOpenDoorLane(route, door))
                    return;
                TraceNavigation("door-lane-retry-wait",
                    NavigationDiagnostics.DoorInfo(door) +
                    " elapsed=" + NavigationDiagnostics.F(elapsed) +
                    " attempts=" + route.LaneReplans, 1f);
            }
            // After five seconds from opening with the leaf still in the lane, the route fails
            // even if replans remain.
            if (elapsed >= 5f)
                FailDoorRoute(door, "open leaf blocks passage");
            return;
        }

        // The line from the body itself must also pass the door's colliders.
        if (!DoorPassage.IsPassageClear(m_character, door, transform.position,
                route.Exit, out Collider passageBlocker))
        {
            // Entering the proven doorway usually starts a little off its
            // centre, so a clear entry-to-exit line earns up to two
            // re-centres on the entry point before the route is condemned.
            if (route.EntryRecentres < 2 &&
                Utils.DistanceXZ(transform.position, route.Entry) > 0.2f &&
                DoorPassage.IsPassageClear(m_character, door,
                    route.Entry, route.Exit, out _))
            {
                route.EntryRecentres++;
                _moveTarget = route.Entry;
                _stopDistance = 0.15f;
                _run = false;
                ResetProgress(_moveTarget);
                TraceNavigation("door-entry-recentre",
                    NavigationDiagnostics.DoorInfo(door) +
                    " blocker=" + DoorPassage.Describe(passageBlocker) +
                    " entry=" + NavigationDiagnostics.V(route.Entry) +
                    " off=" + NavigationDiagnostics.F(
                        Utils.DistanceXZ(transform.position, route.Entry)),
                    1f);
                return;
            }

            // The body's own line is blocked but the planned lane is clear, so the crossing goes
            // through the entry point first.
            if (LeafClear(route, door))
            {
                if (!TryReserveDoorCrossing(door))
                {
                    // Another explicit passage owns the threshold. Waiting
                    // outside the mouth draws no line across the frame.
                    StopMoving();
                    ResetProgress();
                    return;
                }
                // Crossing is set only after the reservation succeeds. A settler waiting outside
                // never enters the crossing state.
                route.Crossing = true;
                route.CrossViaEntry = true;
                route.CrossViaEntrySince = Time.time;
                _run = false;
                TraceNavigation("crossing-via-entry",
                    "entry=" + NavigationDiagnostics.V(route.Entry) +
                    " exit=" + NavigationDiagnostics.V(route.Exit) + " " +
                    NavigationDiagnostics.DoorInfo(door) +
                    " blocker=" + DoorPassage.Describe(passageBlocker), 1f);
                AimAtDoorPoint(route.Entry);
                return;
            }

            // Neither the body's line nor the planned lane is clear.
            TraceNavigation("door-entry-blocked",
                NavigationDiagnostics.DoorInfo(door) +
                " blocker=" + DoorPassage.Describe(passageBlocker), 0f);
            FailDoorRoute(door, "entry line blocks passage");
            return;
        }

        if (!TryReserveDoorCrossing(door))
        {
            // The settler has reached the threshold anyway and waits here
            // for its turn. The route timeout is extended while it waits.
            if (!route.QueueReported)
            {
                route.QueueReported = true;
                TraceNavigation("door-queued", NavigationDiagnostics.DoorInfo(door) +
                    " entry=" + NavigationDiagnostics.V(route.Entry), 0f);
            }
            // While queued, the deadline keeps at least the eight-second lease plus two seconds
            // ahead. Waiting in line therefore never times the route out.
            route.ExpiresAt = Mathf.Max(route.ExpiresAt, Time.time + 8f + 2f);
            StopMoving();
            ResetProgress();
            ResetBodyTracking();
            return;
        }

        // A deliberate entrance is a single-width passage. The planner has
        // already selected a clear crossing line and minimized step-throughs,
        // so crossing the threshold does not need to flee separately.
        route.Crossing = true;
        _run = _requestedRun;
        TraceNavigation("crossing-start",
            "entry=" + NavigationDiagnostics.V(route.Entry) +
            " exit=" + NavigationDiagnostics.V(route.Exit) +
            " waited=" + NavigationDiagnostics.F(Time.time - route.OpenedAt) + " " +
            NavigationDiagnostics.DoorInfo(door), 0f);
        AimAtDoorPoint(route.Exit);
    }

    /// <summary>
    /// Whether every collider belonging to the door allows the planned
    /// straight line between the chosen entry and exit.
    /// </summary>
    private bool LeafClear(DoorRoute route, Door door)
    {
        return DoorPassage.IsPassageClear(m_character, door,
            route.Entry, route.Exit, out _);
    }

    /// <summary>
    /// Replace the lane through an already-visible open doorway with a
    /// mesh-correct portal. This is only for a leaf currently occupying the
    /// selected line, never for one that begins travel at that moment.
    /// </summary>
    private bool TryReplanOpenDoorLane(DoorRoute route, Door door)
    {
        if (route == null || door == null || route.LaneReplans >= 3 || DoorIsShut(door))
            return false;
        route.LaneReplans++;

        // New portals aim at the requested destination when one exists, otherwise at the current
        // exit.
        Vector3 goal = _requestedTarget ?? route.Exit;
        // All candidate portals share one budget of 16ms on the planner's clock, starting from
        // now.
        float deadline = CivilPathPlanner.BudgetUsedMilliseconds + 16f;
        float best = float.MaxValue;
        Vector3 bestNormal = default;
        float bestSide = 0f;
        Vector3 bestEntry = default;
        Vector3 bestExit = default;
        List<Vector3> bestApproach = null;
        foreach (Vector3 localNormal in DoorPortalNormals(door))
        {
            // The side is the sign of the settler's offset along each candidate normal. Sign never
            // returns 0, so the Approximately check only rules out NaN-free exact cases.
            float side = Mathf.Sign(Vector3.Dot(localNormal,
                transform.position - door.transform.position));
            if (Mathf.Approximately(side, 0f))
                continue;
            if (!TryBuildDoorPortal(door, localNormal, side, goal, deadline,
                    out Vector3 entry, out Vector3 exit, out List<Vector3> approach,
                    out float cost, out _, out _, false))
                continue;
            // The cheapest buildable candidate wins. Ties keep the first one found.
            if (cost >= best)
                continue;
            best = cost;
            bestNormal = localNormal;
            bestSide = side;
            bestEntry = entry;
            bestExit = exit;
            bestApproach = approach;
        }
        // A null best approach means no candidate portal could be built, and the old lane is kept.
        if (bestApproach == null)
            return false;

        route.Normal = bestNormal;
        route.EntrySide = bestSide;
        route.Entry = bestEntry;
        route.Exit = bestExit;
        route.Approach = bestApproach;
        route.ApproachIndex = 0;
        // Resetting OpenedAt gives the new lane a fresh 1.25s and 5s leaf window.
        route.OpenedAt = Time.time;
        // The new deadline is 1.5 times the approach length plus DefensiveThreatRadius, clamped
        // between AlertedDoorCloseRange and 60s. For example, a 10m approach gives 15 seconds plus
        // that radius.
        route.ExpiresAt = Time.time + Mathf.Clamp(
            CivilPathPlanner.PathLength(bestApproach, transform.position) * 1.5f
            + DefensiveThreatRadius,
            AlertedDoorCloseRange,
            60f);
        _moveTarget = bestApproach.Count > 0 ? bestApproach[0] : bestEntry;
        _stopDistance = 0.05f;
        _run = false;
        _pathFailing = false;
        ResetProgress(_moveTarget);
        TraceNavigation("door-lane-replanned",
            NavigationDiagnostics.DoorInfo(door) +
            " entry=" + NavigationDiagnostics.V(bestEntry) +
            " exit=" + NavigationDiagnostics.V(bestExit) +
            " lane=" + NavigationDiagnostics.F(DoorPortalLaneOffset(
                bestEntry, bestExit, door.transform.position, bestNormal)) +
            " points=" + NavigationDiagnostics.Route(bestApproach), 0f);
        return true;
    }

    private bool WalkApproach(DoorRoute route)
    {
        Vector3 waypoint = route.Approach[route.ApproachIndex];
        bool final = route.ApproachIndex == route.Approach.Count - 1;
        // An intermediate corner whose next leg cannot be turned into yet
        // holds the settler at the corner until it can.
        bool cornerMouth = !final &&
            Utils.DistanceXZ(transform.position, waypoint) <= ReachedWaypoint &&
            Mathf.Abs(transform.position.y - waypoint.y) <= ArrivalHeight &&
            !CanTurnAtWaypoint(waypoint, route.Approach[route.ApproachIndex + 1]);
        // The final approach point needs 0.30m, like the entry. Intermediate points use the
        // ordinary reach radius.
        bool reached = Utils.DistanceXZ(transform.position, waypoint) <= (final ? 0.30f : ReachedWaypoint) &&
                       Mathf.Abs(transform.position.y - waypoint.y) <= ArrivalHeight && !cornerMouth;
        if (!reached)
        {
            if (!_moveTarget.HasValue || Vector3.Distance(_moveTarget.Value, waypoint) > 0.1f)
                AimAtDoorPoint(waypoint);
            _stopDistance = final || cornerMouth ? 0.05f : 0.45f;
            _run = !final && !cornerMouth && _requestedRun;
            return false;
        }

        route.ApproachIndex++;
        _lastRouteProgress = Time.time;
        Diagnostics.Navigation("Innangard[ai]: " + NavigationActor +
            " reached door " + $"waypoint {route.ApproachIndex}/{route.Approach.Count}");
        if (route.ApproachIndex < route.Approach.Count)
        {
            AimAtDoorPoint(route.Approach[route.ApproachIndex]);
            return false;
        }

        AimAtDoorPoint(route.Entry);
        return true;
    }

    private void MaintainDoorCrossing(DoorRoute route, Door door)
    {
        // The reservation is checked again every frame. Losing it to expiry and another owner
        // aborts the crossing, and a kept one is renewed on progress.
        if (!TryReserveDoorCrossing(door))
        {
            FailDoorRoute(door, "crossing reservation lost");
            return;
        }

        // Success is spatial, not a timer. The capsule must first leave the
        // doorway plane on the side opposite its original approach, or reach
        // the pre-proved outside landing point. A body that still wants to
        // move but has not moved for a while is blocked.
        if (_bodyTracked && Time.time - _bodyMovedAt > 2.5f && m_character != null)
        {
            if (m_character.GetMoveDir().sqrMagnitude > 0.01f)
            {
                FailDoorRoute(door, "blocked while crossing");
                return;
            }
        }

        if (route.CrossViaEntry)
        {
            float enteringResidual = Utils.DistanceXZ(transform.position, route.Entry);
            // Via-entry crossings first return to within 0.45m of the entry point, for at most
            // three seconds. After that the settler heads for the exit whether or not it got
            // there.
            if (enteringResidual > 0.45f && Time.time - route.CrossViaEntrySince < 3f)
            {
                if (!_moveTarget.HasValue || Vector3.Distance(_moveTarget.Value, route.Entry) > 0.1f)
                    AimAtDoorPoint(route.Entry);
                _stopDistance = 0.05f;
                return;
            }
            // A proven crossing needs the whole body through its mouth.
            route.CrossViaEntry = false;
            _run = _requestedRun;
            AimAtDoorPoint(route.Exit);
        }

        // The side is measured from the door transform in the horizontal plane. Sign returns 1 for
        // zero, so a body exactly on the plane reads as the positive side.
        Vector3 from = transform.position - door.transform.position;
        from.y = 0f;
        float side = Mathf.Sign(Vector3.Dot(route.Normal, from));
        // Past the plane counts only on the far side and clear of the
        // doorway itself.
        float doorDistance = Utils.DistanceXZ(transform.position, door.transform.position);
        // Being on the opposite side alone is not enough. The body must also be more than 1.15m
        // from the door origin, so it cannot stand in the frame while straddling the plane.
        bool beyondPlane = side != 0f && side != route.EntrySide && doorDistance > 1.15f;
        bool outside = Utils.DistanceXZ(transform.position, route.Exit) <= 0.65f &&
                       Mathf.Abs(transform.position.y - route.Exit.y) <= ArrivalHeight;
        if (beyondPlane || outside)
        {
            bool past = PastTheLeaves(route, door);
            // Reaching the plane or the exit without clearing the leaves returns early. Reopening
            // the door below is then skipped for this frame.
            if (past)
                FinishDoorCrossing(route, door);
            return;
        }

        // A jammed approach can keep shutting the leaf. Reopening is only
        // protection while the body is still near the opening; farther
        // away, the leaf must be allowed to shut.
        if (DoorIsShut(door) && doorDistance < 2.35f && !TryOpenDoor(door))
            FailDoorRoute(door, "reopen failed while crossing");
    }

    private bool TryReserveDoorCrossing(Door door)
    {
        // The capability allows residents through shared doors; the physical
        // contact reaction does not. Without a reservation a moving settler
        // still yields while crossing explicit door intent.
        if (InnConfig.ResidentsPassThrough)
            return true;
        if (door == null)
            return false;
        int doorId = door.gameObject.GetInstanceID();
        int settlerId = GetInstanceID();

        if (DoorCrossingReservations.TryGetValue(doorId, out DoorCrossingReservation reservation))
        {
            bool active = Time.time < reservation.ExpiresAt;
            bool owned = reservation.OwnerInstanceId == settlerId;
            // Whether a live reservation held by another settler blocks this one is decided by
            // DoorCrossingLeaseAllows. When it allows a take-over, the entry is replaced below.
            if (!DoorCrossingLeaseAllows(active, owned))
                return false;
            // An expired or foreign reservation is replaced with a fresh eight-second lease from
            // this settler's current position.
            if (!active || !owned)
            {
                reservation = new DoorCrossingReservation
                {
                    OwnerInstanceId = settlerId,
                    ExpiresAt = Time.time + 8f,
                    LastPosition = transform.position
                };
                DoorCrossingReservations[doorId] = reservation;
            }
            else
            {
                // Progress proves the settler is still alive and waiting its
                // turn, which renews the reservation.
                if (Utils.DistanceXZ(transform.position, reservation.LastPosition) >= 0.15f ||
                    Mathf.Abs(transform.position.y - reservation.LastPosition.y) >= 0.35f)
                {
                    reservation.LastPosition = transform.position;
                    reservation.ExpiresAt = Time.time + 8f;
                }
            }
            return true;
        }

        DoorCrossingReservations[doorId] = new DoorCrossingReservation
        {
            OwnerInstanceId = settlerId,
            ExpiresAt = Time.time + 8f,
            LastPosition = transform.position
        };
        return true;
    }

    private void ReleaseDoorCrossing(Door door)
    {
        if (door == null)
            return;
        int doorId = door.gameObject.GetInstanceID();
        // Only the owner removes the entry. A settler whose lease was taken over cannot free the
        // new owner's claim.
        if (DoorCrossingReservations.TryGetValue(doorId, out DoorCrossingReservation reservation) &&
            reservation.OwnerInstanceId == GetInstanceID())
        {
            DoorCrossingReservations.Remove(doorId);
        }
    }

    /// <summary>
    /// Wait for the leaf to reach its aperture and body position to clear the
    /// door sheet on the non-entry side. A straight march toward the exit anchor
    /// is interpolation and can still straddle the still-moving leaf.
    /// </summary>
    private bool PastTheLeaves(DoorRoute route, Door door)
    {
        // The exit direction is the door normal flipped against the entry side. An entry side of
        // +1 walks out along -Normal. A zero or vertical normal gives no direction, and the
        // crossing counts as past.
        Vector3 fromExit = route.Normal * -route.EntrySide;
        fromExit.y = 0f;
        if (fromExit.sqrMagnitude < 0.01f)
            return true;
        fromExit.Normalize();
        // The three-second clock starts on the first call after the body is beyond the plane or at
        // the exit. After that the leaf check stops holding the settler back.
        if (route.PastPlaneAt <= 0f)
            route.PastPlaneAt = Time.time;
        if (Time.time - route.PastPlaneAt > 3f)
            return true;

        Vector3 hinge = door.transform.position;
        float leafReach = OpenLeafReach(door, hinge, fromExit);
        // A leaf reaching no more than 0.3m toward the exit side cannot straddle the body, so
        // there is nothing to wait for.
        if (leafReach <= 0.3f)
            return true;
        // The body must clear the leaf tip by half a metre, capped at the clearance depth. For
        // example, a leaf reach of 1.0m wants the body 1.5m out, or less if LeafClearanceMaxDepth
        // is smaller.
        float wantedReach = Mathf.Min(
            leafReach + 0.5f,
            LeafClearanceMaxDepth);

        Vector3 offset = transform.position - hinge;
        offset.y = 0f;
        if (Vector3.Dot(offset, fromExit) >= wantedReach)
            return true;

        // The settler keeps its sideways offset along the door plane and is pushed straight
        // outward. This avoids pulling it back across the leaf toward the hinge.
        Vector3 sideways = offset - fromExit * Vector3.Dot(offset, fromExit);
        Vector3 aperturePoint = hinge + sideways + fromExit * wantedReach;
        aperturePoint.y = transform.position.y;
        // Retargeting happens only when the aperture point has moved by more than the spacing
        // bonus, so small per-frame changes do not reset progress tracking.
        if (!_moveTarget.HasValue || Utils.DistanceXZ(_moveTarget.Value, aperturePoint) > PlayerSpacingBonus)
        {
            // If projection onto walkable ground fails, the raw aperture point is still used.
            if (CivilPathPlanner.TryProjectWalkPoint(
                    aperturePoint, transform, out Vector3 safe, false))
                aperturePoint = safe;
            AimAtDoorPoint(aperturePoint);
        }
        return false;
    }

    /// <summary>
    /// Farthest open-leaf geometry along the exit direction. This covers every
    /// moving collider child without relying on vanilla collider names.
    /// </summary>
    private static float OpenLeafReach(Door door, Vector3 origin, Vector3 outward)
    {
        float best = 0f;
        Collider[] colliders = door.GetComponentsInChildren<Collider>();
        for (int stride = 0; stride < colliders.Length; stride++)
        {
            // Trigger and disabled colliders are skipped, so only solid, active leaf geometry
            // counts toward the reach.
            Collider collider = colliders[stride];
            if (collider == null || collider.isTrigger || !collider.enabled)
                continue;
            Bounds bounds = collider.bounds;
            // Only the four horizontal corners of each world-space bounds box are tested, at the
            // hinge height. A rotated leaf is measured by its axis-aligned box, so the reach can
            // be larger than the leaf itself.
            for (int corner = 0; corner < 4; corner++)
            {
                Vector3 point = new(
                    (corner & 1) == 0 ? bounds.min.x : bounds.max.x,
                    origin.y,
                    (corner & 2) == 0 ? bounds.min.z : bounds.max.z);
                best = Mathf.Max(best, Vector3.Dot(point - origin, outward));
            }
        }
        return best;
    }

    private void FinishDoorCrossing(DoorRoute route, Door door)
    {
        ReleaseDoorCrossing(door);
        if (NavigationDiagnostics.Enabled)
        {
            TraceNavigation("door-crossed",
                NavigationDiagnostics.DoorInfo(door) +
                " entry=" + NavigationDiagnostics.V(route.Entry) +
                " exit=" + NavigationDiagnostics.V(route.Exit) +
                " requested=" + NavigationDiagnostics.P(_requestedTarget), 0f);
        }
        // Remember the crossing so this door is not retried at once.
        int doorId = door.gameObject.GetInstanceID();
        // This door is skipped for 1.5s, and the crossed side is remembered so the settler is not
        // sent straight back through.
        _doorRetryAfter[doorId] = Time.time + 1.5f;
        _lastCrossedDoorId = doorId;
        _lastCrossedEntrySide = route.EntrySide;
        _lastCrossedAt = Time.time;
        NoteCrossingSpent();
        _doorRoute = null;
        _moveTarget = _requestedTarget;
        _stopDistance = _requestedStopDistance;
        _run = _requestedRun;
        _pathFailing = false;
        // A zero search time lets a recovery route be sought at once after crossing.
        _nextRecoveryRouteSearch = 0f;
        ResetProgress();

        // Telemetry for the crossing just made.
        _crossedDoorAt = Time.time;
        _crossedDoorName = door.gameObject.name;
        _crossedDoorId = doorId;
        _crossedFrom = transform.position;
        _lastRouteProgress = Time.time;

        Diagnostics.Navigation("Innangard[ai]: " + NavigationActor +
            " crossed " + door.gameObject.name +
            "; resuming destination");
    }

    /// <summary>
    /// Whether the door's synced state is closed.
    /// </summary>
    private static bool DoorIsShut(Door door)
    {
        // A missing state value reads as 0, so an unsynced door counts as shut.
        return door.m_nview.GetZDO().GetInt(ZDOVars.s_state, 0) == 0;
    }

    private void AimAtDoorPoint(Vector3 point)
    {
        _moveTarget = point;
        _lastRouteProgress = Time.time;
        _lastRouteDistance = Utils.DistanceXZ(transform.position, point);
        // These waypoints are explicit spatial proofs, so the settler only
        // needs bounded geometric tolerance; precision is rechecked before
        // opening/crossing.
        _stopDistance = 0.45f;
        _pathFailing = false;
        ResetProgress(point);
    }
}
