/*
 * Drives the settler's movement each frame on the instance that owns its network view. It first
 * runs body, hop, snag and door upkeep. It then chooses between fighting from a helmed ship,
 * combat, the base behaviour, and walking toward a stored move target. While walking, an active
 * door route or recovery route (a WaypointRoute of points) takes over from direct movement. Direct
 * movement falls back to these routes when the pathfinder stops short, the body stalls, or the
 * path crosses water, a roof or a portal, or wanders. Time-stamp fields space out searches and log
 * lines, and a failure counter rests the door planner after repeated misses.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Innangard
{
    /// <summary>
    /// The settler's own controller. Vanilla searches for a target inside its detection
    /// range and walks towards it; here, when there is nothing to fight, the movement
    /// is driven toward a stored point, which is what following the player and living
    /// in an assigned spot need.
    /// </summary>
    internal sealed partial class SettlerAI : MonsterAI
    {
        /// <summary>
        /// Returns true when this frame's movement was handled here. Branches that fall through
        /// return VanillaUpdate's result instead. Non-owners skip all custom logic, so only the
        /// owner steers the body.
        /// </summary>
        private bool DriveAI(float dt)
        {
            // Cleared on each call and set again only on the unwatched-walking branch, so it
            // describes this frame alone.
            _walkingUnwatched = false;
            if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner())
            {
                return VanillaUpdate(dt);
            }

            // Looked up lazily. While the field stays null, ?? runs GetComponent again on the next
            // call.
            _controller = _controller ?? GetComponent<SettlerController>();

            // These upkeep steps run before any branch, including helming and combat, so body
            // tracking and door state stay current whichever branch returns.
            TrackBodyMotion();
            TryHopStep();
            NoteSnag();
            MaintainOpenedDoors();

            // While the controller has a helmed ship, walking is cleared and the settler only
            // fights from the deck; none of the walking logic below runs.
            if (_controller != null && _controller.HelmShip != null)
            {
                ClearMove();
                ApplyCombatPolicy();
                FightFromTheDeck(dt);
                return true;
            }

            ApplyCombatPolicy();
            // A target protected by the sanctuary around the home position is dropped before
            // hostility is judged, so combat never starts against it.
            if (m_targetCreature != null && _controller != null
                && TamingSanctuary.ProtectedAt(m_targetCreature, _controller.HomePosition))
            {
                ClearHostileTarget();
            }
            // A navigation override suppresses combat even with a target. The block below only
            // logs that case for hunters, at most once every 4 seconds while diagnostics are on.
            bool hostile = HasHostileTarget() && !_navigationOverride;
            if (hostile == false && _navigationOverride && HasHostileTarget() && _controller != null
                && _controller.CurrentRole == SettlerRole.Hunter
                && Diagnostics.Enabled && Time.time >= _nextChaseReport)
            {
                _nextChaseReport = Time.time + 4f;
                Diagnostics.Log("Innangard[chase]: " + _controller.PanelName
                    + " has " + m_targetCreature?.name
                    + " but navigation is overridden; combat never runs");
            }
            // Combat also needs a controller. A hostile target without one skips the walking
            // branch and ends at VanillaUpdate.
            if (hostile && _controller != null)
            {
                DriveCombat(dt);
                return true;
            }

            // When _vanillaDriven is set, the base behaviour runs the whole non-combat frame.
            if (_vanillaDriven)
            {
                return VanillaUpdate(dt);
            }

            // Running looks as though the settler is about to hurt someone, the way it does to a
            // player. Only while nobody is being threatened.
            m_character.SetWalk((_controller != null && _controller.ShouldForceWalk) && hostile == false);
            // Walking branch. Every exit inside returns true, so the base behaviour does not run
            // while a move target is set.
            if (_moveTarget.HasValue && hostile == false)
            {
                // _moveTarget is read only after this upkeep, so any change it makes to the target
                // is picked up this same frame.
                MaintainLadderLeg();
                MaintainDoorRoute();
                MaintainRecoveryRoute();
                Vector3 target = _moveTarget.Value;
                float distance = Utils.DistanceXZ(transform.position, target);

                TrackProgress(target);

                // Steep-ground escape is tried only after the body has been still for 3 seconds.
                // It aims at the requested destination rather than an intermediate waypoint when
                // one is stored.
                if (Time.time - _bodyMovedAt >= 3f
                    && TryEscapeSteepTerrain(_requestedTarget ?? target))
                {
                    return true;
                }

                // After a handoff, target and distance are read again from _moveTarget, since the
                // door route may have changed it.
                if (_recoveryRoute != null && TryHandoffRecoveryToDoor())
                {
                    target = _moveTarget.Value;
                    distance = Utils.DistanceXZ(transform.position, target);
                }

                // Unwatched walking bypasses the rest of the pipeline. SettlerSimulation.Note
                // records which mode this frame used.
                if (CanWalkUnwatched(target))
                {
                    _walkingUnwatched = true;
                    SettlerSimulation.Note(false);
                    WalkUnwatched(dt, target, distance);
                    return true;
                }

                // From here on the settler walks watched, and doors ahead are opened before any
                // yielding or routing.
                SettlerSimulation.Note(true);
                TryOpenDoorAhead();

                // After 3 seconds blocked while walking unwatched with no route, a door route and
                // then a recovery route are tried. The 6-second retry gate is not re-armed while a
                // door-approach search is pending. The settler stands still while a route starts
                // or the search continues.
                if (_doorRoute == null && _recoveryRoute == null && _unwatchedBlockedSince > 0f
                    && Time.time - _unwatchedBlockedSince >= 3f
                    && (_doorApproachSearchPending || Time.time >= _nextUnwatchedBlockedRouteTry)
                    && _requestedTarget.HasValue)
                {
                    if (!_doorApproachSearchPending)
                    {
                        _nextUnwatchedBlockedRouteTry = Time.time + 6f;
                    }
                    bool doorRoute = TryBeginDoorRoute();
                    bool recoveryRoute = doorRoute == false && TryBeginRecoveryRoute();
                    TraceNavigation("unwatched-blocked-route",
                        "blockedFor=" + NavigationDiagnostics.F(Time.time - _unwatchedBlockedSince)
                        + " door=" + doorRoute + " recovery=" + recoveryRoute
                        + " target=" + NavigationDiagnostics.P(_requestedTarget), 1f);
                    if (doorRoute || recoveryRoute || _doorApproachSearchPending)
                    {
                        StopMoving();
                        return true;
                    }
                }

                // Giving way to a player or another settler takes precedence over route walking
                // for this frame.
                if (TryYieldToPlayer(target))
                {
                    return true;
                }

                if (TryYieldToSettler(dt, target))
                {
                    return true;
                }

                // With a route active, the route walker drives movement and the direct-path checks
                // below are skipped.
                if (_doorRoute != null || _recoveryRoute != null)
                {
                    WalkTheRoute(dt, target, distance);
                    return true;
                }

                // When progress has stalled, stepping out of a wedge is tried first. The || chain
                // stops at the first helper that begins a route.
                if (GoingNowhere(target))
                {
                    if (TryStepOutOfWedge() || TryBeginDoorRoute() || TryBeginRecoveryRoute())
                    {
                        return true;
                    }
                }

                // Example: a settler at y=10 with an errand at y=8 is 2m above it, more than 1.5m.
                // Unless it can reach the errand below, it starts a vertical recovery search or
                // stands still instead of climbing.
                Vector3 destination = _requestedTarget ?? target;
                if (_doorRoute == null && _recoveryRoute == null && transform.position.y > destination.y + 1.5f
                    && !CanGetToErrandBelow(destination))
                {
                    if (ShouldSearchVerticalRecovery(false, WorkArea.Submerged(destination))
                        && TryBeginRecoveryRoute(false, true))
                    {
                        return true;
                    }
                    if (Time.time >= _nextClimbReport && Diagnostics.Enabled)
                    {
                        _nextClimbReport = Time.time + 5f;
                        Diagnostics.Log($"Innangard[ai]: {NavigationActor} stopped climbing towards " +
                            $"an errand {(transform.position.y - destination.y):0.0}m below its feet; " +
                            "no navmesh or physical route is available yet");
                    }
                    StopMoving();
                    return true;
                }

                // The settler stands instead of pushing into a structure; the log is limited to
                // once per 5 seconds.
                if (_doorRoute == null && _recoveryRoute == null && StalledAgainstStructure(_requestedTarget ?? target))
                {
                    if (Time.time >= _nextLeaningReport && Diagnostics.Enabled)
                    {
                        _nextLeaningReport = Time.time + 5f;
                        Diagnostics.Log($"Innangard[ai]: {NavigationActor} stopped leaning on the structure " +
                            $"between it and its errand ({distance:0.0}m off)");
                    }
                    StopMoving();
                    return true;
                }

                // _pathFailing is set further down when the pathfinder claims arrival short of the
                // goal. Once its 3-second retry time passes, the normal path is tried again.
                if (_pathFailing && Time.time >= _nextPathRetry)
                {
                    _pathFailing = false;
                }

                // Failing-path mode steers directly, but only after ruling out arrival,
                // structures, water and roofs between here and the destination.
                if (_pathFailing)
                {
                    NoteDriver(3);
                    // Example: with _stopDistance 0.45 the settler stops within Mathf.Max(0.45, 1)
                    // = 1m, so direct steering does not chase sub-metre precision.
                    if (distance <= Mathf.Max(_stopDistance, 1f))
                    {
                        StopMoving();
                        return true;
                    }
                    Vector3 blockedDestination = _requestedTarget ?? target;
                    if (HasStructuralObstructionTowards(blockedDestination))
                    {
                        StopMoving();
                        return true;
                    }

                    // Water in the way starts a non-planned recovery route when one is found;
                    // otherwise the roof check runs next.
                    if (WaterBetween(blockedDestination) && TryBeginRecoveryRoute(false, false))
                    {
                        return true;
                    }

                    // Straight-line steering would climb a roof here. A recovery route is tried,
                    // otherwise the settler stops.
                    if (RoofBetween(blockedDestination))
                    {
                        if (Time.time >= _nextRoofLineReport)
                        {
                            _nextRoofLineReport = Time.time + 5f;
                            Diagnostics.Log($"Innangard[ai]: {NavigationActor} would have walked up a roof going " +
                                "straight at its errand; not walking it");
                        }
                        if (TryBeginRecoveryRoute(false, false))
                        {
                            return true;
                        }
                        StopMoving();
                        return true;
                    }

                    // Nothing blocks the straight line, so the settler steers at the current
                    // target with avoidance.
                    MoveAndAvoid(dt, target, _stopDistance, _run);
                }
                else
                {
                    // Roof standing is sampled every 0.25 seconds. Leaving the roof clears the
                    // escape flag, so a later roof gets a fresh escape point.
                    if (Time.time >= _nextRoofCheck)
                    {
                        _nextRoofCheck = Time.time + 0.25f;
                        _onARoof = CivilPathPlanner.StandsOnARoof(transform.position);
                        if (!_onARoof) _roofEscapeActive = false;
                    }
                    if (_onARoof)
                    {
                        Vector3 escape;
                        // ShouldRefreshRoofEscape decides from the distance to the old point
                        // whether to search for a new one. While the escape is active, door and
                        // recovery routes are dropped and the recovery search time is zeroed, so
                        // routing can start again once off the roof.
                        if (ShouldRefreshRoofEscape(_roofEscapeActive,
                                Utils.DistanceXZ(transform.position, _roofEscapePoint))
                            && CivilPathPlanner.TryStepOffARoof(transform.position, transform, out escape))
                        {
                            _roofEscapePoint = escape;
                            _roofEscapeActive = true;
                            if (Time.time >= _nextRoofComplaint)
                            {
                                _nextRoofComplaint = Time.time + 5f;
                                Diagnostics.Log($"Innangard[ai]: {NavigationActor} was standing on a roof; " +
                                    $"walking it off the edge {Utils.DistanceXZ(transform.position, escape):0.0}m away");
                            }
                        }
                        if (_roofEscapeActive)
                        {
                            _doorRoute = null;
                            _recoveryRoute = null;
                            _nextRecoveryRouteSearch = 0f;
                            MoveAndAvoid(dt, _roofEscapePoint, 0.15f, false);
                            return true;
                        }
                    }
                    // A planned recovery route is preferred for long or obstructed trips within
                    // the settlement, before the base pathfinder is used.
                    if (WantsOwnRoute(target, distance) && TryBeginRecoveryRoute(true))
                    {
                        return true;
                    }
                    NoteDriver(1);
                    // If TimedMoveTo reports reached while still more than 2m beyond the stop
                    // distance, the pathfinder gave up short. Example: stop 1m and distance 4m,
                    // which is above 3m, marks the path failing for 3 seconds.
                    bool reached = TimedMoveTo(dt, target, _stopDistance, _run);
                    if (reached && distance > _stopDistance + 2f)
                    {
                        _pathFailing = true;
                        _nextPathRetry = Time.time + 3f;

                        if (TryStepOutOfWedge()
                            || TryBeginRecoveryRoute()
                            || TryBeginDoorRoute())
                        {
                            return true;
                        }
                        Diagnostics.Navigation(
                            $"Innangard[ai]: {NavigationActor} no path " +
                            $"(dist={distance:0.0}); physical recovery unavailable");
                    }
                    else if (reached == false)
                    {
                        // The base route is checked for wandering, swimming, roofs and portals. A
                        // wandering route tries a recovery route first; the other cases try a door
                        // route first.
                        if (VanillaRouteWanders(_requestedTarget ?? target)
                            || VanillaRouteSwims()
                            || VanillaRouteClimbsARoof()
                            || VanillaRouteThroughAPortal())
                        {
                            Vector3 destinationPoint = _requestedTarget ?? target;
                            bool wanderingRoute = VanillaRouteWanders(destinationPoint);
                            if (wanderingRoute
                                ? TryBeginRecoveryRoute(true) || TryBeginDoorRoute()
                                : TryBeginDoorRoute() || TryBeginRecoveryRoute())
                            {
                                return true;
                            }
                            // A route that only wanders, with no alternative found, keeps the
                            // movement TimedMoveTo already issued. Roof, portal and water cases
                            // fall through to the checks below.
                            if (wanderingRoute
                                && VanillaRouteClimbsARoof() == false
                                && VanillaRouteThroughAPortal() == false)
                            {
                                return true;
                            }
                            if (MaySwim == false && WaterBetween(destinationPoint))
                            {
                                StopMoving();
                                return true;
                            }
                            // Direct steering overrides the base route only when no structure is
                            // in the way.
                            if (HasStructuralObstructionTowards(destinationPoint) == false)
                            {
                                MoveAndAvoid(dt, target, _stopDistance, _run);
                            }
                        }
                    }
                }

                return true;
            }

            // No destination yet: stand and hold rather than wander.
            if (_holdPosition && hostile == false)
            {
                StopMoving();
                return true;
            }

            // Without a move target, holding settlers and followers wait in place instead of
            // wandering. Other roles fall through to VanillaUpdate.
            if (_controller != null && _controller.CurrentRole == SettlerRole.Follower && hostile == false)
            {
                StopMoving();
                return true;
            }

            return VanillaUpdate(dt);
        }

        /// <summary>
        /// Times the wedge check under a phase label; the Core method does the work.
        /// </summary>
        private bool TryStepOutOfWedge()
        {
            using AiPhases.Scope phase = AiPhases.Measure("check.wedge");
            return TryStepOutOfWedgeCore();
        }

        private bool TryStepOutOfWedgeCore()
        {
            // Checked at most once a second, and only when the planner grants this transform frame
            // budget.
            if (Time.time < _nextWedgeCheck || !CivilPathPlanner.HasFrameBudget(transform)) return false;
            _nextWedgeCheck = Time.time + 1f;
            Vector3 towards;
            float room;
            if (!CivilPathPlanner.IsWedged(transform.position, transform, out towards, out room)) return false;
            if (Time.time >= _nextWedgeReport)
            {
                _nextWedgeReport = Time.time + 5f;
                Diagnostics.Log($"Innangard[ai]: {NavigationActor} is standing in less room than it takes up; " +
                    $"stepping out to the {towards.x:0.0}/{towards.z:0.0} side");
            }
            // Builds a one-point recovery route at least 1.6m out along the free direction: room
            // 0.9 gives 1.6m, room 2.2 gives 2.2m. The route expires after 4 seconds. Progress
            // fields are reset to that point, with a tight 0.45m stop at walking pace.
            _recoveryRoute = new WaypointRoute
            {
                Points = new List<Vector3> { transform.position + towards * Mathf.Max(1.6f, room) },
                ExpiresAt = Time.time + 4f
            };
            _moveTarget = _recoveryRoute.Points[0];
            _lastRouteProgress = Time.time;
            _lastRouteDistance = Utils.DistanceXZ(transform.position, _moveTarget.Value);
            _stopDistance = 0.45f;
            _run = false;
            _pathFailing = false;
            ResetProgress(_moveTarget);
            return true;
        }

        private bool TryEscapeSteepTerrain(Vector3 wanted)
        {
            using AiPhases.Scope phase = AiPhases.Measure("check.steep");
            return TryEscapeSteepTerrainCore(wanted);
        }

        private bool TryEscapeSteepTerrainCore(Vector3 wanted)
        {
            // Skipped unless the body is tracked, grounded, not swimming, still for 3 seconds, not
            // already on a steep-ground escape, and within frame budget. Once a search runs, the
            // next is blocked for 8 seconds whether or not it succeeds.
            if (Time.time < _nextSteepTerrainEscapeCheck || !_bodyTracked
                || m_character == null || !m_character.IsOnGround() || m_character.IsSwimming()
                || Time.time - _bodyMovedAt < 3f || _recoveryRoute?.SteepGroundEscape == true
                || !CivilPathPlanner.HasFrameBudget(transform))
            {
                return false;
            }

            _nextSteepTerrainEscapeCheck = Time.time + 8f;
            Vector3 escape;
            if (!CivilPathPlanner.TryFindSteepTerrainEscape(transform.position, wanted, transform, out escape))
            {
                return false;
            }

            // The door crossing is released before the door route is dropped, since the escape
            // replaces it.
            if (_doorRoute != null)
            {
                ReleaseDoorCrossing(_doorRoute.Door);
                _doorRoute = null;
            }

            _recoveryRoute = new WaypointRoute
            {
                Points = new List<Vector3> { escape },
                ExpiresAt = Time.time + 10f,
                SteepGroundEscape = true
            };
            _moveTarget = escape;
            _lastRouteProgress = Time.time;
            _lastRouteDistance = Utils.DistanceXZ(transform.position, escape);
            // A 0.10m stop distance makes the settler reach the escape point itself; the route
            // allows 10 seconds.
            _stopDistance = 0.10f;
            _run = false;
            _pathFailing = false;
            ResetProgress(escape);
            TraceNavigation("steep-ground-escape", "from=" + NavigationDiagnostics.V(transform.position)
                + " to=" + NavigationDiagnostics.V(escape) + " wanted=" + NavigationDiagnostics.V(wanted), 0f);
            return true;
        }

        /// <summary>
        /// Asks for a planned route only when no route is active and both ends lie inside the
        /// settlement area. The destination must also be at least 6m away or blocked by a
        /// structure.
        /// </summary>
        private bool WantsOwnRoute(Vector3 goingTo, float away)
        {
            if (_controller == null || _doorRoute != null || _recoveryRoute != null)
            {
                return false;
            }

            Vector3 wanted = _requestedTarget ?? goingTo;
            if (away < 6f && !HasStructuralObstructionTowards(wanted))
            {
                return false;
            }

            return _controller.InSettlementArea(transform.position) && _controller.InSettlementArea(wanted);
        }

        /// <summary>
        /// Example: an active recovery route, no door route and 8.0s without waypoint progress
        /// gives true; 7.9s gives false.
        /// </summary>
        internal static bool ShouldHandoffRecoveryToDoor(bool recoveryRouteActive, bool doorRouteActive,
            float secondsWithoutWaypointProgress)
        {
            return recoveryRouteActive && !doorRouteActive
                && secondsWithoutWaypointProgress >= 8f;
        }

        /// <summary>
        /// The recovery route is set aside while the door search runs and put back if it fails, so
        /// a failed handoff leaves the settler on its old route. Searches are spaced 5 seconds
        /// apart.
        /// </summary>
        private bool TryHandoffRecoveryToDoor()
        {
            if (!ShouldHandoffRecoveryToDoor(_recoveryRoute != null, _doorRoute != null,
                    Time.time - _lastRouteProgress)
                || !_requestedTarget.HasValue
                || Time.time < _nextRecoveryDoorSearch)
            {
                return false;
            }
            _nextRecoveryDoorSearch = Time.time + 5f;
            WaypointRoute keep = _recoveryRoute;
            _recoveryRoute = null;
            if (TryBeginDoorRoute())
            {
                TraceNavigation("recovery-door-handoff",
                    "requested=" + NavigationDiagnostics.P(_requestedTarget)
                    + (_doorRoute != null ? " " + NavigationDiagnostics.DoorInfo(_doorRoute.Door) : " pending=True"), 2f);
                return true;
            }
            _recoveryRoute = keep;
            return false;
        }

        /// <summary>
        /// True until the rest set by NotePlannerFailure runs out.
        /// </summary>
        private bool PlannerResting => Time.time < _plannerRestUntil;

        private void NotePlannerFailure()
        {
            // Failures are counted within a 20-second window. The sixth failure inside it rests
            // the planner for 6 seconds and starts a new window.
            if (Time.time - _plannerFailuresSince > 20f)
            {
                _plannerFailuresSince = Time.time;
                _plannerFailures = 0;
            }
            if (++_plannerFailures < 6)
            {
                return;
            }
            _plannerFailures = 0;
            _plannerFailuresSince = Time.time;
            _plannerRestUntil = Time.time + 6f;
            Diagnostics.Navigation($"Innangard[ai]: {NavigationActor} has had {6} " +
                "searches fail in a row; leaving the planner alone for a few seconds");
        }

        /// <summary>
        /// A success clears the count but leaves the window start as it was.
        /// </summary>
        private void NotePlannerSuccess()
        {
            _plannerFailures = 0;
        }

        private bool TryBeginDoorRoute(Door requiredDoor = null)
        {
            if (PlannerResting)
            {
                return false;
            }
            // TryBeginDoorRouteCore signals a failed search by moving _nextDoorRouteSearch into
            // the future. A refusal that leaves the timestamp unchanged is not counted as a
            // failure.
            float nextBefore = _nextDoorRouteSearch;
            bool began;
            using (AiPhases.Scope phase = AiPhases.Measure("hunt"))
            {
                began = TryBeginDoorRouteCore(requiredDoor);
            }
            if (began)
            {
                // began can be true while no door route exists yet; only an actual route resets
                // the failure counts.
                if (_doorRoute != null)
                {
                    _doorHuntFailures = 0;
                    NotePlannerSuccess();
                }
                return true;
            }

            if (_nextDoorRouteSearch != nextBefore && _nextDoorRouteSearch > Time.time && _requestedTarget.HasValue)
            {
                Vector3 wanted = _requestedTarget.Value;
                // A failure toward a destination more than 2m from the last failed one restarts
                // the count.
                if (Utils.DistanceXZ(wanted, _doorHuntFailedFor) > 2f)
                {
                    _doorHuntFailures = 0;
                }

                _doorHuntFailedFor = wanted;
                _doorHuntFailures++;
                NotePlannerFailure();
                if (_doorHuntFailures > 1)
                {
                    // The backoff doubles with each repeated failure: 2 failures give 0.9*2 =
                    // 1.8s, 3 give 3.6s, 4 give 7.2s, and 5 or more give 14.4s. Each value is
                    // capped at DoorHuntBackoffCeiling and never shortens a later time already
                    // set.
                    float delay = Mathf.Min(0.9f * (1 << Mathf.Min(_doorHuntFailures - 1, 4)), DoorHuntBackoffCeiling);
                    _nextDoorRouteSearch = Mathf.Max(_nextDoorRouteSearch, Time.time + delay);
                }
            }
            return false;
        }
    }
}
