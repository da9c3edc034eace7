using System.Collections.Generic;
using UnityEngine;

namespace Innangard
{
    internal sealed partial class SettlerAI : MonsterAI
    {
        private void WalkUnwatchedCore(float dt, Vector3 goingTo, float away)
        {
            // Walking unwatched drops any vanilla path failure, so the watched drive does not
            // start out in the failing branch.
            _pathFailing = false;

            // Arrival is never closer than 0.5m, even with a smaller stop distance, and arriving
            // clears the stuck clock.
            if (away <= Mathf.Max(_stopDistance, 0.5f))
            {
                StopMoving();
                _unwatchedStuckSince = 0f;
                return;
            }

            Vector3 to = goingTo - transform.position;
            to.y = 0f;
            // A target almost straight above or below gives no direction to walk, so nothing is
            // done.
            if (to.sqrMagnitude < 0.0001f) return;

            // Look along the way it walks, so a watched body that comes back the way it went
            // does not turn its back first.
            MoveTowards(to.normalized, false);

            // Not moving: slide along the line instead, or the errand is never walked towards at all.
            if (Utils.DistanceXZ(transform.position, _unwatchedWasAt) > 0.4f)
            {
                _unwatchedWasAt = transform.position;
                _unwatchedStuckSince = 0f;
            }
            else if (_unwatchedStuckSince <= 0f)
            {
                _unwatchedStuckSince = Time.time;
                _unwatchedWasAt = transform.position;
            }
            else if (Time.time - _unwatchedStuckSince >= 1.5f)
            {
                // A missing character or a walk speed of zero falls back to 2.
                float speed = m_character != null && m_character.m_walkSpeed > 0f ? m_character.m_walkSpeed : 2f;
                // The slide is one frame's walk, capped by the distance left so it never passes
                // the errand. At walk speed 2 and dt 0.02 it moves 0.04m.
                Vector3 nudged = transform.position + to.normalized * Mathf.Min(speed * dt, away);

                // A slide happens only when it starts and ends inside the settlement area.
                // Anywhere else the body simply stays stuck.
                if (_controller != null && _controller.InSettlementArea(transform.position) && _controller.InSettlementArea(nudged))
                {
                    Character character = m_character;
                    Vector3 placed = nudged;
                    // The ground height only ever lifts the body; a point already above the ground
                    // keeps its height.
                    if (ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(placed, out float height) && height > placed.y)
                        // Never below the ground.
                        placed.y = height;
                    transform.position = placed;
                    // The rigidbody is moved too and its velocity cleared, so physics does not
                    // pull the body back or carry old momentum past the slide.
                    if (character != null && character.m_body != null)
                    {
                        character.m_body.position = placed;
                        character.m_body.linearVelocity = Vector3.zero;
                    }

                    // The start point moves with each slide while the stuck clock keeps running,
                    // so once held for 1.5 seconds the body slides on every frame until it is
                    // within stopping distance, where the clock is cleared.
                    _unwatchedWasAt = placed;

                    // Reported at most once every 30 seconds.
                    if (Time.time >= _nextUnwatchedReport)
                    {
                        _nextUnwatchedReport = Time.time + 30f;
                        Diagnostics.Navigation("Innangard[sim]: " + NavigationActor + " was against something out of sight; sliding it along the line");
                    }
                }
            }
        }

        private bool GoingNowhere(Vector3 goingTo)
        {
            using (AiPhases.Scope measured = AiPhases.Measure("check.goingNowhere")) return GoingNowhereCore(goingTo);
        }

        private bool GoingNowhereCore(Vector3 goingTo)
        {
            // A body standing at its target is never going nowhere.
            if (StandingAtTarget()) return false;
            // Two readings - the feet hold the same place, or the body has - because the feet can
            // wander round a block that stops the body walking.
            return Time.time - _progressTime > StuckForSeconds || StalledAgainstStructure(_requestedTarget ?? goingTo);
        }

        private void ApplyCombatPolicy()
        {
            if (_controller == null) return;

            // Stale targets are let go before any policy chooses.
            LetGoOfStaleTargets();

            // The order decides the policy. A follower always uses its own, then comes anyone who
            // may join the defence and does not flee, then hunters, and everyone else acts as a
            // resident.
            if (_controller.CurrentRole == SettlerRole.Follower)
            {
                ApplyFollowerCombatPolicy();
                return;
            }

            if (_controller.MayJoinDefence && !FleesRatherThanFights)
            {
                ApplySettlementDefensePolicy();
                return;
            }

            if (_controller.CurrentRole == SettlerRole.Hunter)
            {
                ApplyHunterCombatPolicy();
                return;
            }

            ApplyResidentCombatPolicy();
        }

        private bool DriveAI(float dt)
        {
            // Cleared every frame; only an unwatched walk below sets it again.
            _walkingUnwatched = false;
            // Only the owner of the network view steers; every other peer runs the vanilla update.
            if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner())
            {
                return VanillaUpdate(dt);
            }

            _controller = _controller ?? GetComponent<SettlerController>();

            // Refresh the vanilla agent type every owner frame so a body that may swim, or is
            // swimming, does not keep the value it arrived with.
            m_pathAgentType = SettlerNavMesh.AgentFor(MaySwim || m_character != null && m_character.IsSwimming());
            // Body motion is tracked before the steep-ground and stall checks below read it.
            TrackBodyMotion();

            TryHopStep();

            NoteSnag();
            MaintainOpenedDoors();
            if (_controller != null && _controller.HelmShip != null)
            {
                // At the helm of a ship: no walking, only fighting from the deck.
                ClearMove();
                ApplyCombatPolicy();
                FightFromTheDeck(dt);
                return true;
            }

            ApplyCombatPolicy();

            // A target protected at the home sanctuary is dropped before the fight checks.
            if (m_targetCreature != null && _controller != null && TamingSanctuary.ProtectedAt(m_targetCreature, _controller.HomePosition))
            {
                ClearHostileTarget();
            }

            // A navigation override hides any hostile target from combat. The report below says so
            // for hunters, at most every 4 seconds and only with diagnostics on.
            bool hasHostileTarget = HasHostileTarget() && !_navigationOverride;

            if (!hasHostileTarget
                && _navigationOverride
                && HasHostileTarget()
                && _controller != null
                && _controller.CurrentRole == SettlerRole.Hunter
                && Diagnostics.Enabled
                && Time.time >= _nextChaseReport)
            {
                _nextChaseReport = Time.time + 4f;
                Diagnostics.Log($"Innangard[chase]: {_controller.PanelName} has {m_targetCreature?.name} but navigation is overridden; combat never runs");
            }

            // Fighting comes before vanilla driving and errands, so a vanilla-driven body still
            // fights.
            if (hasHostileTarget && _controller != null)
            {
                DriveCombat(dt);
                return true;
            }

            if (_vanillaDriven)
            {
                return VanillaUpdate(dt);
            }

            bool forcedWalk = _controller != null && _controller.ShouldForceWalk && !hasHostileTarget;
            m_character.SetWalk(forcedWalk);

            if (_moveTarget != null && !hasHostileTarget)
            {
                // A door route takes over from a ladder leg.
                if (_onLadderLeg && _doorRoute != null)
                {
                    _onLadderLeg = false;
                    Diagnostics.Navigation($"Innangard[ai]: {NavigationActor} dropped the ladder at {_ladderLeg.Enter.x:0.0},{_ladderLeg.Enter.z:0.0} for the route through {_doorRoute.Door?.name}");
                }
                MaintainLadderLeg();

                MaintainDoorRoute();
                MaintainRecoveryRoute();

                // Read after the route upkeep above, which may change the target.
                Vector3 moveTarget = _moveTarget.Value;
                float distanceToTarget = Utils.DistanceXZ(transform.position, moveTarget);
                TrackProgress(moveTarget);

                // A body that has not moved for a while may be held by steep ground.
                if (Time.time - _bodyMovedAt >= 3f &&
                    TryEscapeSteepTerrain(_requestedTarget ?? moveTarget)) return true;

                // A physical recovery route may be handed over to a door route.
                if (_recoveryRoute != null && !_recoveryRoute.FromNavmesh && TryHandoffRecoveryToDoor())
                {
                    // The door handoff set a new target, so the target and its distance are read
                    // again.
                    moveTarget = _moveTarget.Value;
                    distanceToTarget = Utils.DistanceXZ(transform.position, moveTarget);
                }

                // Nobody is watching this settlement, so its bodies walk in a straight line between
                // the places they work (membership lives in SettlerSimulation, not here).
                if (CanWalkUnwatched(moveTarget))
                {
                    _walkingUnwatched = true;
                    SettlerSimulation.Note(false);
                    WalkUnwatched(dt, moveTarget, distanceToTarget);
                    return true;
                }

                SettlerSimulation.Note(true);
                TryOpenDoorAhead();
                TryShutDoorInTheWay();

                // Prefer the navmesh corners whenever no door or recovery route is being followed.
                if (TryBeginNavRoute())
                {
                    // The nav route has just set _moveTarget, so it is read fresh instead of using
                    // moveTarget.
                    WalkTheRoute(dt, _moveTarget.Value, Utils.DistanceXZ(transform.position, _moveTarget.Value));
                    return true;
                }

                // Between corners, hold still rather than driving straight at the real errand.
                if (Time.time < _navHoldUntil && _doorRoute == null && _recoveryRoute == null)
                {
                    StopMoving();
                    return true;
                }

                // Blocked for a while: start a door or recovery search, and only re-ask every few
                // seconds after that, not every frame.
                if (_doorRoute == null
                    && _recoveryRoute == null
                    && _unwatchedBlockedSince > 0f
                    && Time.time - _unwatchedBlockedSince >= 3f
                    && (_doorApproachSearchPending || Time.time >= _nextUnwatchedBlockedRouteTry)
                    && _requestedTarget is not null)
                {
                    // While a door approach search is pending it is asked every frame, and the
                    // 6-second clock is left alone.
                    if (!_doorApproachSearchPending) _nextUnwatchedBlockedRouteTry = Time.time + 6f;
                    bool doorRoute = TryBeginDoorRoute(null);
                    bool replace = !doorRoute && TryBeginRecoveryRoute(false, false);
                    TraceNavigation("unwatched-blocked-route",
                        "blockedFor=" + NavigationDiagnostics.F(Time.time - _unwatchedBlockedSince) +
                        " door=" + doorRoute + " recovery=" + replace + " target=" + NavigationDiagnostics.P(_requestedTarget), 1f);
                    // While a door search is still pending, the body keeps still even though
                    // neither route began.
                    if (doorRoute || replace || _doorApproachSearchPending)
                    {
                        StopMoving();
                        return true;
                    }
                }

                if (TryYieldToPlayer(moveTarget) || TryYieldToSettler(dt, moveTarget)) return true;

                if (_doorRoute != null || _recoveryRoute != null)
                {
                    WalkTheRoute(dt, moveTarget, distanceToTarget);
                    return true;
                }

                if (GoingNowhere(moveTarget))
                {
                    // Step out of a wedge first, then try a door, then a route of its own.
                    if (TryStepOutOfWedge() || TryBeginDoorRoute(null) || TryBeginRecoveryRoute(false, false)) return true;
                }

                // Above its errand with no way down, the route would walk it straight off an edge:
                // stop here, once, instead.
                Vector3 goal = _requestedTarget ?? moveTarget;

                // More than 1.5m above the goal counts as above it.
                if (_doorRoute == null && _recoveryRoute == null
                    && transform.position.y > goal.y + ClimbAboveErrand && !CanGetToErrandBelow(goal))
                {
                    if (ShouldSearchVerticalRecovery(false, WorkArea.Submerged(goal)) &&
                        TryBeginRecoveryRoute(false, true)) return true;
                    if (Time.time >= _nextClimbReport && Diagnostics.Enabled)
                    {
                        _nextClimbReport = Time.time + 5f;
                        Diagnostics.Log($"Innangard[ai]: {NavigationActor} stopped climbing towards an errand {transform.position.y - goal.y:0.0}m below its feet; no navmesh or physical route is available yet");
                    }
                    NoteHeldOnCompletePath("the climb rule (above its errand, no route down)", goal);
                    StopMoving();
                    return true;
                }

                // Stalled against the structure between it and its errand: stop, and say so.
                if (_doorRoute == null && _recoveryRoute == null
                    && StalledAgainstStructure(_requestedTarget ?? moveTarget))
                {
                    if (Time.time >= _nextLeaningReport && Diagnostics.Enabled)
                    {
                        _nextLeaningReport = Time.time + 5f;
                        Diagnostics.Log($"Innangard[ai]: {NavigationActor} stopped leaning on the structure between it and its errand ({distanceToTarget:0.0}m off)");
                    }
                    NoteHeldOnCompletePath("the leaning rule (against " + (_noseBlocker ?? "?") + ")",
                        _requestedTarget ?? moveTarget);
                    StopMoving();
                    return true;
                }

                // After the 3-second retry the failure is dropped and the vanilla path is tried
                // again.
                if (_pathFailing && Time.time >= _nextPathRetry)
                {
                    _pathFailing = false;
                }

                if (_pathFailing)
                {
                    NoteDriver(3);

                    // Stops within 1m even when the stop distance is smaller.
                    if (distanceToTarget <= Mathf.Max(_stopDistance, 1f))
                    {
                        StopMoving();
                    }
                    else
                    {
                        Vector3 structuralTarget = _requestedTarget ?? moveTarget;

                        if (HasStructuralObstructionTowards(structuralTarget))
                        {
                            StopMoving();
                        }
                        else
                        {
                            // Water or a roof on the straight line: look for a route of its own
                            // rather than walking it.
                            if (WaterBetween(structuralTarget) && TryBeginRecoveryRoute(false, false)) return true;
                            if (RoofBetween(structuralTarget))
                            {
                                if (Time.time >= _nextRoofLineReport)
                                {
                                    _nextRoofLineReport = Time.time + 5f;
                                    Diagnostics.Log($"Innangard[ai]: {NavigationActor} would have walked up a roof going straight at its errand; not walking it");
                                }
                                if (TryBeginRecoveryRoute(false, false)) return true;
                                StopMoving();

                                return true;
                            }

                            MoveAndAvoid(dt, moveTarget, _stopDistance, _run);
                        }
                    }
                }
                else
                {
                    // A body standing on a roof walks the way off it before anything else.
                    if (Time.time >= _nextRoofCheck)
                    {
                        _nextRoofCheck = Time.time + 0.25f;
                        _onARoof = CivilPathPlanner.StandsOnARoof(transform.position);
                        // Once off the roof the escape point is forgotten, so the next roof gets a
                        // fresh one.
                        if (!_onARoof) _roofEscapeActive = false;
                    }

                    if (_onARoof)
                    {
                        if (ShouldRefreshRoofEscape(_roofEscapeActive, Utils.DistanceXZ(transform.position, _roofEscapePoint)) &&
                            CivilPathPlanner.TryStepOffARoof(transform.position, transform, out Vector3 escape))
                        {
                            _roofEscapePoint = escape;
                            _roofEscapeActive = true;
                            if (Time.time >= _nextRoofComplaint)
                            {
                                _nextRoofComplaint = Time.time + 5f;
                                Diagnostics.Log($"Innangard[ai]: {NavigationActor} was standing on a roof; walking it off the edge {Utils.DistanceXZ(transform.position, escape):0.0}m away");
                            }
                        }

                        if (_roofEscapeActive)
                        {
                            // The route that had us up there is not kept: its next points are gone
                            // under our feet, and one of them was probably the way up.
                            _doorRoute = null;
                            _recoveryRoute = null;
                            // Cleared so a recovery search may run as soon as the body is off the
                            // roof.
                            _nextRecoveryRouteSearch = 0f;
                            MoveAndAvoid(dt, _roofEscapePoint, 0.15f, false);
                            return true;
                        }
                    }

                    if (WantsOwnRoute(moveTarget, distanceToTarget) && TryBeginRecoveryRoute(true, false)) return true;

                    NoteDriver(1);
                    bool stuck = TimedMoveTo(dt, moveTarget, _stopDistance, _run);

                    // A failed vanilla path only counts when the body is still well short of its target.
                    if (stuck && distanceToTarget > _stopDistance + 2f)
                    {
                        _pathFailing = true;
                        _nextPathRetry = Time.time + 3f;

                        // Here the wedge step and its own route are tried before a door, the
                        // reverse of the going-nowhere order for door and route.
                        if (TryStepOutOfWedge() || TryBeginRecoveryRoute(false, false) || TryBeginDoorRoute(null))
                        {
                            return true;
                        }
                        else
                        {
                            // Both searchers have now genuinely declined. Left unreported, that is
                            // the settler logging nothing while it stands somewhere.
                            Diagnostics.Navigation("Innangard[ai]: " + NavigationActor + " no path " + string.Format("(dist={0:0.0}); physical recovery unavailable", distanceToTarget));
                        }
                    }
                    else if (!stuck)
                    {
                        // The vanilla route wanders, swims, climbs a roof or goes through a portal.
                        if (VanillaRouteWanders(_requestedTarget ?? moveTarget) || VanillaRouteSwims() || VanillaRouteClimbsARoof() || VanillaRouteThroughAPortal())
                        {
                            Vector3 errand = _requestedTarget ?? moveTarget;

                            // A complete path that reaches the errand, does not wander and meets
                            // no refused corner is kept despite the warning sign.
                            if (!VanillaPathEndsShort(errand) && !VanillaRouteWanders(errand) && !RefusedCornerAhead())
                            {
                                NoteWalkingCompletePath(errand);
                                return true;
                            }

                            bool wanders = VanillaRouteWanders(errand);

                            // A wandering route tries its own route first; any other tries the
                            // door first.
                            if (wanders ?
                                TryBeginRecoveryRoute(true, false) || TryBeginDoorRoute(null) :
                                TryBeginDoorRoute(null) || TryBeginRecoveryRoute(false, false))
                            {
                                // A search can succeed without leaving a route. In that case the
                                // body still stops when it stands against the refused path, or
                                // when the next leg is wet and it may not swim.
                                if (_doorRoute == null && _recoveryRoute == null
                                    && (StandAgainstRefusedPath(errand, VanillaRouteClimbsARoof(), VanillaRouteThroughAPortal())
                                        || !MaySwim && VanillaRouteSwims() && WetLegNear()))
                                    StopMoving();

                                return true;
                            }

                            bool roofPath = VanillaRouteClimbsARoof();
                            bool window = VanillaRouteThroughAPortal();
                            bool hinted = roofPath || window;

                            // A wandering path with no roof or portal sign is left as TimedMoveTo
                            // set it.
                            if (wanders && !hinted) return true;

                            if (!MaySwim && VanillaRouteSwims())
                            {
                                if (WetLegNear())
                                {
                                    NoteWetStop(errand);
                                    NoteHeldOnCompletePath("the water rule (the next leg is wet)", errand);
                                    StopMoving();
                                }
                                else if (StandAgainstRefusedPath(errand, roofPath, window))
                                {
                                    NoteRefusedVanillaLeg(errand);
                                    StopMoving();
                                }
                            }
                            else if (!MaySwim && WaterBetween(errand))
                            {
                                // The straight line to the errand crosses water it may not swim.
                                NoteHeldOnCompletePath("the straight-line water rule (the line to the errand crosses water)", errand);
                                StopMoving();
                                return true;
                            }
                            else if (HasStructuralObstructionTowards(errand)
                                || (hinted && RoofBetween(errand)))
                            {
                                // A structure or a roof is in the way: stop where the refused path
                                // is stood against.
                                if (StandAgainstRefusedPath(errand, roofPath, window))
                                {
                                    NoteRefusedVanillaLeg(errand);
                                    StopMoving();
                                }
                            }
                            else
                            {
                                MoveAndAvoid(dt, moveTarget, _stopDistance, _run);
                            }
                        }
                    }
                }

                return true;
            }

            if (_holdPosition && !hasHostileTarget)
            {
                StopMoving();
                return true;
            }

            // A follower with nothing to walk to right now keeps still instead of idling about.
            if (_controller != null && _controller.CurrentRole == SettlerRole.Follower && !hasHostileTarget)
            {
                StopMoving();
                return true;
            }

            return VanillaUpdate(dt);
        }

        private bool TryStepOutOfWedge()
        {
            using (AiPhases.Scope measured = AiPhases.Measure("check.wedge")) return TryStepOutOfWedgeCore();
        }

        private bool TryStepOutOfWedgeCore()
        {
            // Checked at most once a second. When the frame budget is spent, false is returned
            // without setting the clock, so the next frame may try again.
            if (Time.time < _nextWedgeCheck || !CivilPathPlanner.HasFrameBudget(transform)) return false;
            _nextWedgeCheck = Time.time + 1f;

            if (!CivilPathPlanner.IsWedged(transform.position, transform, out Vector3 escape, out float room))
                return false;

            if (Time.time >= _nextWedgeReport)
            {
                _nextWedgeReport = Time.time + 5f;
                Diagnostics.Log($"Innangard[ai]: {NavigationActor} is standing in less room than it takes up; stepping out to the {escape.x:0.0}/{escape.z:0.0} side");
            }

            // A short step out of the place, in a direction with room for a body, then on from there.
            _recoveryRoute = new WaypointRoute
            {
                Points = new List<Vector3> { transform.position + escape * Mathf.Max(WedgeStepDistance, room) },
                ExpiresAt = Time.time + 4f,
            };
            // The step is at least 1.6m along the escape direction, longer when the room is
            // larger, and the route expires after 4 seconds.
            _moveTarget = _recoveryRoute.Points[0];
            _lastRouteProgress = Time.time;
            _lastRouteDistance = Utils.DistanceXZ(transform.position, _moveTarget.Value);
            _stopDistance = 0.45f;
            _run = false;
            _pathFailing = false;
            ResetProgress(_moveTarget.Value);
            return true;
        }

        private bool TryEscapeSteepTerrain(Vector3 wanted)
        {
            using (AiPhases.Scope measured = AiPhases.Measure("check.steep"))
                return TryEscapeSteepTerrainCore(wanted);
        }

        private bool TryEscapeSteepTerrainCore(Vector3 wanted)
        {
            // Only a body that is tracked, on the ground, not swimming, and held still for 3
            // seconds is checked. It must also not already be on a steep escape and must be within
            // the frame budget.
            if (Time.time < _nextSteepTerrainEscapeCheck || !_bodyTracked ||
                m_character == null || !m_character.IsOnGround() || m_character.IsSwimming() ||
                Time.time - _bodyMovedAt < 3f || _recoveryRoute?.SteepGroundEscape == true || !CivilPathPlanner.HasFrameBudget(transform))
                return false;

            // The 8-second clock is set only once those checks pass, and it holds even when no
            // escape is found.
            _nextSteepTerrainEscapeCheck = Time.time + 8f;
            if (!CivilPathPlanner.TryFindSteepTerrainEscape(transform.position, wanted, transform, out Vector3 escape))
                return false;

            if (_doorRoute != null)
            {
                // The door crossing is released before the door route is dropped, so the door is
                // not left held.
                ReleaseDoorCrossing(_doorRoute.Door);
                _doorRoute = null;
            }

            // SteepGroundEscape stops the check above from replacing this route while it lasts;
            // the route expires after 10 seconds.
            _recoveryRoute = new WaypointRoute
            {
                Points = new List<Vector3> { escape },
                ExpiresAt = Time.time + 10f,
                SteepGroundEscape = true,
            };
            _moveTarget = escape;
            _lastRouteProgress = Time.time;
            _lastRouteDistance = Utils.DistanceXZ(transform.position, escape);
            // A stop distance of 0.1 brings the body right onto the escape point. It walks there
            // and never runs.
            _stopDistance = 0.1f; _run = false; _pathFailing = false;
            ResetProgress(escape);
            TraceNavigation("steep-ground-escape",
                "from=" + NavigationDiagnostics.V(transform.position) +
                " to=" + NavigationDiagnostics.V(escape) + " wanted=" +
                NavigationDiagnostics.V(wanted), 0f);
            return true;
        }

        /// <summary>
        /// A short window, pushed out by warm-up refusals and pinches, in which the mesh answers
        /// first. It is never open for a body that may swim or while the mesh is not ready.
        /// </summary>
        private bool NavAnswersFirst => Time.time < _navFirstUntil && SettlerNavMesh.Ready && !MaySwim;

        /// <summary>
        ///   Walks the body along the mesh's answer: its corners as route points, by the same walk a
        ///   recovery route uses. Asked at most on a short clock, not every frame.
        /// </summary>
        private bool TryBeginNavRoute()
        {
            using (AiPhases.Scope measured = AiPhases.Measure("navroute"))
                return TryBeginNavRouteCore();
        }

        private bool TryBeginNavRouteCore()
        {
            // No mesh route is sought while another route is followed, without a requested target,
            // or for a body that swims or may swim. The same holds on a roof, on a ladder leg, or
            // before the mesh is ready.
            if (_doorRoute != null || _recoveryRoute != null || !_requestedTarget.HasValue || Time.time < _nextNavRouteAsk ||
                m_character == null || m_character.IsSwimming() || MaySwim || _onARoof || _onLadderLeg || !SettlerNavMesh.Ready)
                return false;

            if (NobodyNear)
                return false;

            Vector3 here = transform.position;
            Vector3 goal = _requestedTarget.Value;
            float straight = Utils.DistanceXZ(here, goal);

            // Close targets at about the same height are left to direct walking: within
            // ArrivalRadius, or under 2.5m with no structure in the way.
            if (Mathf.Abs(goal.y - here.y) <= ArrivalHeight && (straight <= ArrivalRadius ||
                (straight < 2.5f && !HasStructuralObstructionTowards(goal)))) return false; // direct walking has it
            // A refusal is remembered against its goal and start. The same goal within 2m, asked
            // from within 2.5m of the same start, is not asked again until _navRefusedUntil.
            if (Time.time < _navRefusedUntil && Vector3.Distance(_navRefusedGoal, goal) < 2f
                && Utils.DistanceXZ(_navRefusedFrom, here) < 2.5f) return false; // that mesh already said no

            // The mesh is asked at most every 0.75 seconds. A refusal stretches this to 1.5
            // seconds and a route at the feet to 3.
            _nextNavRouteAsk = Time.time + 0.75f;

            // How far short of the goal the route may end.
            float allowance = Mathf.Max(_requestedStopDistance, 0.9f) + 1f;
            if (!SettlerNavMesh.TryRoute(here, goal, allowance, 1.5f, _navPoints,
                out SettlerNavMesh.Gate gate, out int gateLeg, out SettlerNavMesh.Climb leg, out int climbLeg,
                out bool wetRoute))
            {
                _nextNavRouteAsk = Time.time + 1.5f; // nothing changed for at least this long
                if (SettlerNavMesh.LastRefusalIsWarmUp)
                {
                    // A warm-up refusal starts a warm-up clock, or restarts one older than
                    // 60 seconds. For its first 20 seconds the mesh is asked again
                    // after 1 second and answers first for 2 seconds.
                    if (_navWarmUpSince <= 0f || Time.time - _navWarmUpSince > 60f)
                        _navWarmUpSince = Time.time;
                    if (Time.time - _navWarmUpSince < 20f)
                    {
                        _navFirstUntil = Time.time + 2f;
                        _nextNavRouteAsk = Time.time + 1f;
                    }
                }
                if (Diagnostics.Enabled && Time.time >= _nextNavRefusalReport)
                {
                    _nextNavRefusalReport = Time.time + 10f;
                    Diagnostics.Navigation($"Innangard[nav]: {NavigationActor} has no navmesh route from {here.x:0.0},{here.y:0.0},{here.z:0.0} to {goal.x:0.0},{goal.y:0.0},{goal.z:0.0} - {SettlerNavMesh.LastRefusal}");
                }
                return false;
            }

            // A route shorter than a body's length is a goal at its feet.
            if (CivilPathPlanner.PathLength(_navPoints, here) < 1f)
            {
                _nextNavRouteAsk = Time.time + 3f; // a goal at one's feet needs no walking
                return false;
            }

            // The body sweep runs only up to the gate leg when there is one, else up to the climb
            // leg, else along the whole route.
            if (!NavRouteFitsABody(here, gate != null ? gateLeg : leg != null ? climbLeg : _navPoints.Count,
                out Vector3 pinchAt, out Collider blocker, out Door doorInTheWay, out int blockedLeg))
            {
                // Every pinch delays the next ask by 1.5 seconds. Only a pinch the mesh takes note
                // of also holds the body for 1.6 seconds and lets the mesh answer first for at
                // least 2.6.
                bool noted = SettlerNavMesh.NotePinch(pinchAt, false);
                _nextNavRouteAsk = Time.time + 1.5f;
                if (noted)
                {
                    _navHoldUntil = Time.time + 1.6f;
                    _navFirstUntil = Mathf.Max(_navFirstUntil, Time.time + 2.6f);
                    Diagnostics.Log($"Innangard[nav]: {NavigationActor}'s navmesh route does not fit a body at {pinchAt.x:0.0},{pinchAt.y:0.0},{pinchAt.z:0.0} ({DoorPassage.Describe(blocker)}); closing that place in the mesh");
                }
                return false;
            }

            if (doorInTheWay != null)
            {
                // A closed door in the way: use the door's own gate when the route crosses it.
                SettlerNavMesh.Gate onDoor = SettlerNavMesh.GateOf(doorInTheWay);
                // A door that blocks the first leg is approached from where the body stands.
                Vector3 doorApproach = blockedLeg > 0 ? _navPoints[blockedLeg - 1] : here;
                // The door's gate is used only if the blocked leg crosses it within 0.6m.
                // blockedLeg is checked against the count before it is used as an index.
                if (onDoor != null && blockedLeg < _navPoints.Count &&
                    SettlerNavMesh.Crosses(onDoor, doorApproach, _navPoints[blockedLeg], 0.6f, out _))
                {
                    gate = onDoor;
                    gateLeg = blockedLeg;
                    // The door route takes over from any climb found on the same route.
                    leg = null;
                }
            }

            // A climb is begun before a gate, so the ladder wins unless the door swap above
            // cleared it.
            if (leg != null)
            {
                return TryBeginNavLadderRoute(leg, climbLeg, wetRoute, here);
            }

            if (gate != null)
            {
                return TryBeginNavDoorRoute(gate, gateLeg, goal);
            }

            // The corners go in as the route's own points.
            List<Vector3> route = new List<Vector3>(_navPoints);
            _recoveryRoute = new WaypointRoute
            {
                Points = route,
                ExpiresAt = Time.time + NavRouteLifetime(route, here),
                FromNavmesh = true, From = here, HasFrom = true,
            };
            _moveTarget = route[0];
            _lastRouteProgress = Time.time;
            _lastRouteDistance = Utils.DistanceXZ(here, route[0]);
            _stopDistance = 0.45f;
            // The first corner is walked to with a 0.45m stop, running only if the errand asked
            // for it.
            _run = _requestedRun;
            _pathFailing = false;
            ResetProgress(_moveTarget.Value);
            NavRoutesBegun++;
            if (NavigationDiagnostics.Enabled)
            {
                TraceNavigation(
                    "nav-route",
                    "requested=" + NavigationDiagnostics.V(goal) +
                    " points=" + NavigationDiagnostics.Route(route), 0.5f);
            }
            return true;
        }

        /// <summary>
        ///   Sweeps a body along the mesh's route. A leg blocked by a door the mesh treats as
        ///   passable still fits, and that door is handed back as the door in the way.
        /// </summary>
        private bool NavRouteFitsABody(Vector3 here, int legs, out Vector3 pinchAt, out Collider blocker, out Door doorInTheWay, out int blockedLeg)
        {
            doorInTheWay = null;

            if (SettlerNavMesh.SweepFits(here, _navPoints, legs, transform, NavSweepReach, out pinchAt, out blocker, out blockedLeg))
            {
                // -1 marks a route with no blocked leg.
                blockedLeg = -1;
                return true;
            }

            // A door the mesh counts as passable does not fail the sweep. The blocker is cleared
            // and the door is handed back instead.
            Door closed = DoorKind.Of(blocker);
            if (closed != null && SettlerNavMesh.Passable(closed))
            {
                blocker = null;
                doorInTheWay = closed;
                return true;
            }

            return false;
        }
    }
}
