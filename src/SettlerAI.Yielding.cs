/*
 * Holds the parts of the settler AI that give way and recover. It drops a failed door route and
 * schedules a retry or gives up on navmesh routing. It waits for players and steps aside for other
 * settlers. It picks and drops combat targets, spots stalls against structures, and drives a
 * combat approach by door route, recovery route or direct steering. These methods share
 * per-settler state: _doorRoute, _recoveryRoute, _moveTarget, _pathFailing and a set of Time.time
 * deadlines. A route is cleared by restoring the requested target fields, so callers see the
 * errand again as the thing to walk to.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Innangard
{
    internal sealed partial class SettlerAI : MonsterAI
    {
        /// <summary>
        /// Releases the door and logs the failure. For routes that came from the navmesh, it counts
        /// failures per door inside a 45s window measured from the first failure of the run. The
        /// first two failures are periodic and ask again in 2.5s; later ones give up. Example:
        /// failures at t=100, 130 and 140 give counts 1, 2 and 3, so the third gives up. A failure
        /// at t=150 is 50s after 100, so the window resets and the count becomes 1.
        /// </summary>
        private void FailDoorRoute(Door door, string reason)
        {
            ReleaseDoorCrossing(door);
            if (NavigationDiagnostics.Enabled)
            {
                TraceNavigation("door-route-failed",
                    "reason=" + NavigationDiagnostics.Q(reason) + " " + NavigationDiagnostics.DoorInfo(door) +
                    " waypoint=" + NavigationDiagnostics.P(_moveTarget) +
                    " requested=" + NavigationDiagnostics.P(_requestedTarget), 0f);
            }
            Diagnostics.Navigation("Innangard[ai]: " + NavigationActor + " abandoned door route (" + reason + ")");

            bool periodic = false;
            if (_doorRoute != null && _doorRoute.FromNavmesh && door != null)
            {
                int key = door.gameObject.GetInstanceID();
                // A door with no record reads as (0, 0), so early in a session (Time.time under
                // 45) the count simply starts from zero without a reset.
                _navDoorFailures.TryGetValue(key, out (int count, float time) rec);
                if (Time.time - rec.time > 45f) rec = (0, Time.time);
                rec.count++;
                // Clearing the whole table once it passes 32 doors bounds its size, at the cost of
                // forgetting every door's count at once.
                if (_navDoorFailures.Count > 32) _navDoorFailures.Clear();
                _navDoorFailures[key] = rec;

                periodic = rec.count <= 2;
                if (!periodic) NavRoutesGivenUp++;

                // The reason string must match exactly, and the settler must still be more than 3m
                // from the door, for the failure to mark the place ahead.
                if (reason == "blocked while approaching" && _moveTarget.HasValue
                    && Utils.DistanceXZ(transform.position, door.transform.position) > 3f)
                {
                    // A second failure on the same door closes the place ahead instead of only noting it.
                    if (rec.count >= 2) ClosePlaceAhead(transform.position, _moveTarget.Value);
                    else NoteHeldHere(transform.position, _moveTarget.Value);
                }

                Diagnostics.Log(
                    $"Innangard[nav]: {NavigationActor} {(periodic ? "lost" : "gave up")} the door on its navmesh route - " +
                    $"{reason} at {door.gameObject.name}, standing at {transform.position.x:0.0},{transform.position.y:0.0},{transform.position.z:0.0}; " +
                    (periodic ? "asking again in a moment" : "the old planners take the errand from here"));
            }

            // Keep away from this door for a while, so the next plan can route the other way round.
            if (door != null) _doorRetryAfter[door.gameObject.GetInstanceID()] = Time.time + (periodic ? 2.5f : 15f);

            // Only periodic failures schedule a quick navmesh re-ask. A failure that gave up
            // leaves _pathFailing set below, so the other planners take over.
            if (periodic)
            {
                _nextNavRouteAsk = Time.time + 2.5f;
                _navFirstUntil = Time.time + 3.5f;
            }
            // Restoring the requested target, stop distance and run flag puts the settler back on
            // its errand in place of the door waypoint.
            _doorRoute = null;
            _moveTarget = _requestedTarget;
            _stopDistance = _requestedStopDistance;
            _run = _requestedRun;
            _pathFailing = !periodic;
            _nextPathRetry = Time.time + 2f;
            _nextDoorRouteSearch = Time.time + 0.5f;
            // Door-route search may retry after 0.5s and path retry after 2s, but the door itself
            // stays in _doorRetryAfter for 2.5s or 15s.
            ResetProgress(null);
        }

        /// <summary>
        /// Whether this door is worth routing through: live, and either open or one the settler can interact with.
        /// </summary>
        private static bool UsableGateway(Door door)
        {
            // Any non-zero stored door state counts as open. A closed door is usable only if
            // CanInteract allows the settler to open it.
            if (!LiveDoor(door)) return false;
            var zdo = door.m_nview.GetZDO();
            return zdo != null && (zdo.GetInt(ZDOVars.s_state) != 0 || door.CanInteract());
        }

        /// <summary>The door exists, is enabled, and its ZNetView holds a live ZDO.</summary>
        private static bool LiveDoor(Door door)
        {
            return door != null && door.isActiveAndEnabled
                   && door.m_nview != null && door.m_nview.IsValid()
                   && door.m_nview.GetZDO() != null;
        }

        /// <summary>
        /// Expired keys are gathered first and removed afterwards, because removing entries while
        /// enumerating a Dictionary throws.
        /// </summary>
        private void PruneDoorRetries()
        {
            var expired = new List<int>();
            foreach (var kv in _doorRetryAfter)
            {
                if (Time.time >= kv.Value) expired.Add(kv.Key);
            }
            foreach (int k in expired) _doorRetryAfter.Remove(k);
        }

        /// <summary>
        /// True if a player is standing across our path and we should wait rather than
        /// walk through them.
        /// </summary>
        private bool TryYieldToPlayer(Vector3 finalTarget)
        {
            // The using block closes the "yield.player" measurement scope even though the core
            // returns from inside it.
            using (AiPhases.Scope _pt = AiPhases.Measure("yield.player"))
            {
                return TryYieldToPlayerCore(finalTarget);
            }
        }

        /// <summary>
        /// _playerYieldSince of 0 means not waiting. The first blocked call records the start and
        /// waits. Once PlayerYieldSeconds have passed, the method stops yielding for
        /// PlayerYieldCooldownSeconds so ordinary stuck handling can act. Any call with no player
        /// in the way resets the wait.
        /// </summary>
        private bool TryYieldToPlayerCore(Vector3 finalTarget)
        {
            if (Time.time < _playerYieldCooldownUntil) return false;
            if (!PlayerInTheWay(finalTarget))
            {
                _playerYieldSince = 0f;
                return false;
            }

            if (_playerYieldSince <= 0f)
            {
                _playerYieldSince = Time.time;
            }
            else if (Time.time - _playerYieldSince >= PlayerYieldSeconds)
            {
                // They have been in the way long enough - stop waiting and let the
                // normal stuck handling run.
                _playerYieldSince = 0f;
                _playerYieldCooldownUntil = Time.time + PlayerYieldCooldownSeconds;
                return false;
            }

            // Stopping also resets progress and body tracking, so both restart from the spot where
            // the settler holds.
            StopMoving();
            ResetProgress(null);
            ResetBodyTracking();
            return true;
        }

        /// <summary>
        /// Checks each live player within 1.6m vertically and PlayerYieldRadius horizontally. A
        /// player counts as in the way when the dot product of the heading and the flattened
        /// direction to the player is at least 0.2, roughly within 78 degrees of straight ahead.
        /// Example: a player 2m ahead and 1m to the side gives about 0.89 and blocks; a player
        /// straight to the side gives 0 and is ignored.
        /// </summary>
        private bool PlayerInTheWay(Vector3 finalTarget)
        {
            Vector3 toTarget = finalTarget - transform.position;
            toTarget.y = 0f;
            // A target within 0.1m gives no usable heading, so nobody counts as in the way.
            if (toTarget.sqrMagnitude <= 0.01f) return false;
            toTarget = toTarget.normalized;

            foreach (Player player in Player.GetAllPlayers())
            {
                if (player == null || player.IsDead()) continue;

                Vector3 offset = player.transform.position - transform.position;
                if (Mathf.Abs(offset.y) > 1.6f) continue;

                offset.y = 0f;
                float distance = offset.magnitude;
                // A player at essentially the same spot is skipped, which also avoids dividing by
                // zero below.
                if (distance > PlayerYieldRadius || distance <= 0.01f) continue;
                if (Vector3.Dot(toTarget, offset / distance) >= 0.2f) return true;
            }
            return false;
        }

        private bool TryYieldToSettler(float dt, Vector3 finalTarget)
        {
            using (AiPhases.Scope _pt = AiPhases.Measure("yield.settler"))
            {
                return TryYieldToSettlerCore(dt, finalTarget);
            }
        }

        /// <summary>
        /// Checks run in order. The config option to pass through turns yielding off. While a yield
        /// window is open, the settler keeps walking to the yield point. A cooldown then blocks new
        /// yields. A new yield needs StuckForSeconds without progress, the settler not already
        /// standing at its target, a nearby settler ahead, and the tie-break choosing this settler.
        /// </summary>
        private bool TryYieldToSettlerCore(float dt, Vector3 finalTarget)
        {
            if (InnConfig.ResidentsPassThrough) return false;

            // This branch returns true even if the blocker has already left; only _yieldUntil ends
            // it.
            if (Time.time < _yieldUntil)
            {
                // Keep honoring the yield spot until our blocker has moved past.
                MoveAndAvoid(dt, _yieldPoint, 0.25f, false);
                return true;
            }

            if (Time.time < _yieldCooldownUntil)
            {
                return false;
            }

            // Only a settler that has been held up for a while steps aside.
            if (Time.time - _progressTime < StuckForSeconds) return false;

            // Holding at the end of the road is not standing in anyone else's way.
            if (StandingAtTarget()) return false;

            SettlerController other = NearestSettlerInTheWay(finalTarget);
            if (other == null) return false;

            // Decide which of the two gives way, deterministically, so they cannot both try.
            if (!ShouldBeTheOneToMove(other)) return false;

            StepAsideFrom(finalTarget);
            MoveAndAvoid(dt, _yieldPoint, 0.25f, false);
            return true;
        }

        /// <summary>
        /// Returns the closest valid settler within BlockingDistance. The distance is measured in
        /// 3D, but the heading test uses flattened vectors with a 0.15 dot threshold, about 81
        /// degrees. When the target is within about 0.32m, there is no heading and any close
        /// settler qualifies.
        /// </summary>
        private SettlerController NearestSettlerInTheWay(Vector3 finalTarget)
        {
            Vector3 toTarget = finalTarget - transform.position;
            toTarget.y = 0.0f;
            bool hasDirection = toTarget.sqrMagnitude > 0.1f;

            SettlerController best = null;
            float bestDistance = float.MaxValue;
            foreach (SettlerController other in SettlerController.Instances)
            {
                if (other == null || other == _controller) continue;
                if (!other.IsValidSettler || other.IsRespawning) continue;

                Vector3 offset = other.Position - transform.position;
                float distance = offset.magnitude;
                if (distance > BlockingDistance) continue;
                // The nearer-than-best check runs before the alignment filter. A settler that is
                // closer but behind is skipped without lowering bestDistance.
                if (distance >= bestDistance) continue;

                offset.y = 0.0f;
                if (hasDirection)
                {
                    // Someone well behind us is not really in our way.
                    float alignment = Vector3.Dot(toTarget.normalized, offset.normalized);
                    if (alignment < 0.15f) continue;
                }

                best = other;
                bestDistance = distance;
            }
            return best;
        }

        /// <summary>
        /// Both settlers run the same comparison from opposite sides, so exactly one returns true:
        /// the one with the larger hash. If the hashes tie, the one with the larger Unity instance
        /// id moves.
        /// </summary>
        private bool ShouldBeTheOneToMove(SettlerController other)
        {
            int mine = _controller.PersistentId.GetHashCode();
            int theirs = other.PersistentId.GetHashCode();
            if (mine != theirs) return mine > theirs;
            // Persistent ids are unique in practice but tie on paper; fall back stably.
            return GetInstanceID() > other.GetInstanceID();
        }

        /// <summary>
        /// Cross(up, forward) points to the settler's right in Unity's left-handed axes; an even id
        /// hash flips it to the left. Example: heading +z with an odd hash and StepAsideDistance d
        /// gives a yield point at (+d, 0, -0.25) from the current position. The yield window and
        /// the cooldown both start now.
        /// </summary>
        private void StepAsideFrom(Vector3 finalTarget)
        {
            Vector3 toTarget = finalTarget - transform.position;
            toTarget.y = 0.0f;
            Vector3 forward = toTarget.sqrMagnitude > 0.01f
                ? toTarget.normalized
                : transform.forward;

            Vector3 side = Vector3.Cross(Vector3.up, forward);

            // Alternate which way people step, keyed off the id, so that two settlers
            // meeting head on do not both step the same side and recreate the problem.
            if ((_controller.PersistentId.GetHashCode() & 1) == 0) side = -side;

            _yieldPoint = transform.position + side * StepAsideDistance - forward * 0.25f;
            _yieldUntil = Time.time + YieldSeconds;
            _yieldCooldownUntil = Time.time + YieldCooldownSeconds;
        }

        // --- Combat policy ---------------------------------------------------

        private void ApplyResidentCombatPolicy()
        {
            // With a target, the settler drops it if the target died, is no longer a combat enemy,
            // or is beyond ResidentRetainRadius. A settler that fights also drops it once dragged
            // past ResidentChaseLeash from _engagementAnchor. With a target held, it never scans.
            if (m_targetCreature != null)
            {
                float dragged = Utils.DistanceXZ(transform.position, _engagementAnchor);
                float fromYou = Utils.DistanceXZ(transform.position, m_targetCreature.transform.position);

                // A guard dragged too far from where it engaged gives up the chase.
                bool garrison = dragged > ResidentChaseLeash && !FleesRatherThanFights;
                if (m_targetCreature.IsDead() || !IsCombatEnemy(m_targetCreature) || garrison || fromYou > ResidentRetainRadius)
                {
                    Diagnostics.Navigation(
                        "Innangard[ai]: " + NavigationActor + " disengaged " +
                        string.Format("(dragged {0:0.0}m, target {1:0.0}m)", dragged, fromYou));
                    ClearHostileTarget();
                }
                return;
            }

            // Scans run at most every 0.45s. The first qualifying character in GetAllCharacters
            // order is engaged, which is not necessarily the nearest.
            if (Time.time < _nextTargetScan) return;
            _nextTargetScan = Time.time + 0.45f;

            foreach (Character candidate in Character.GetAllCharacters())
            {
                if (candidate == null || candidate == m_character) continue;
                if (candidate.IsDead()) continue;
                if (!BaseAI.IsEnemy(m_character, candidate)) continue;
                if (Utils.DistanceXZ(transform.position, candidate.transform.position) > ThreatPickRadius) continue;
                // Something merely nearby is not a threat; it has to be doing something.
                if (!Threatens(candidate, null)) continue;
                // Creatures protected by the settlement's sanctuary are left alone.
                if (_controller != null && TamingSanctuary.ProtectedAt(candidate, _controller.HomePosition))
                    continue;
                EngageTarget(candidate);
                return;
            }
        }

        /// <summary>
        /// Vertical recovery is searched only when there is no navmesh route and the body is not
        /// submerged.
        /// </summary>
        internal static bool ShouldSearchVerticalRecovery(bool hasNavMeshRoute, bool submerged)
        {
            return !hasNavMeshRoute && !submerged;
        }

        // --- Climbing and stalls ---------------------------------------------

        private bool CanGetToErrandBelow(Vector3 errand)
        {
            // Too far off for the navmesh to judge; keep walking.
            float distance = Utils.DistanceXZ(transform.position, errand);
            // Past NavmeshAnswersWithin it answers true without asking the planner. The log line
            // is limited to once per 30s.
            if (distance > NavmeshAnswersWithin)
            {
                if (Diagnostics.Enabled && Time.time >= _nextFarClimbReport)
                {
                    _nextFarClimbReport = Time.time + 30f;
                    Vector3 p = transform.position;
                    Diagnostics.Log(
                        $"Innangard[stall]: {NavigationActor} is {p.y - errand.y:0.0}m above an errand {distance:0}m off " +
                        $"(at {p.x:0.0},{p.y:0.0},{p.z:0.0}, errand {errand.x:0.0},{errand.y:0.0},{errand.z:0.0}) - " +
                        $"too far for the navmesh to judge, so not read as climbing a roof; walking on");
                }
                return true;
            }

            // The answer is cached for a second, or until the errand moves more than a metre.
            if (Time.time - _climbRouteAskedAt > 1f || Utils.DistanceXZ(_climbRouteAskedFor, errand) > 1f)
            {
                _climbRouteAskedAt = Time.time;
                _climbRouteAskedFor = errand;
                // The cache key is the errand alone, so within that second the body can move
                // without forcing a new route query from its new position.
                _climbRouteExists = CivilPathPlanner.HasRoute(transform.position, errand, m_pathAgentType);
            }
            return _climbRouteExists;
        }

        /// <summary>
        /// Wraps the core in the "check.stalled" measurement scope.
        /// </summary>
        private bool StalledAgainstStructure(Vector3 target)
        {
            using (AiPhases.Scope _pt = AiPhases.Measure("check.stalled"))
            {
                return StalledAgainstStructureCore(target);
            }
        }

        /// <summary>The one blocker probe, cached while the body and the point it walks toward stay put.</summary>
        /// <remarks>Keyed on the waypoint actually being walked toward, not the errand.</remarks>
        private bool StalledAgainstStructureCore(Vector3 target)
        {
            // A stall needs a tracked body, a waypoint, and no body movement for at least 0.9s.
            // Within 4m of the target, a halt is not treated as a stall.
            if (!_bodyTracked || !_moveTarget.HasValue || Time.time - _bodyMovedAt < 0.9f)
            {
                return false;
            }
            if (Utils.DistanceXZ(transform.position, target) < 4f)
            {
                return false;
            }

            Vector3 origin = transform.position;
            Vector3 probeTarget = target;
            // When steering on a vanilla path, the probe aims at the first path corner more than
            // 0.5m away, not the target itself, so it tests the stretch actually being walked.
            if (_doorRoute == null && _recoveryRoute == null && !_pathFailing && m_path != null)
            {
                for (int i = 0; i < m_path.Count; i++)
                {
                    if (Utils.DistanceXZ(origin, m_path[i]) > 0.5f)
                    {
                        probeTarget = m_path[i];
                        break;
                    }
                }
            }

            // The probe reruns after 0.5s, or when either the origin or the probe point shifts by
            // 0.75m or more.
            if (!_noseValid || Time.time - _noseCheckedAt >= 0.5f
                || Utils.DistanceXZ(_noseTarget, probeTarget) >= 0.75f
                || Utils.DistanceXZ(_noseOrigin, origin) >= 0.75f)
            {
                _noseValid = true;
                _noseCheckedAt = Time.time;
                _noseTarget = probeTarget;
                _noseOrigin = origin;
                _noseCached = ProbeStructuralObstructionFrom(origin, probeTarget, NoseReach, false, out _noseBlocker);
            }

            if (_noseCached)
            {
                ReportStall(target, _noseBlocker);
            }
            return _noseCached;
        }

        /// <summary>
        /// Reports a suspected wall-in.
        /// </summary>
        private void ReportStall(Vector3 target, string blocker)
        {
            // Reports are limited to one every 5s, and nothing is computed while diagnostics are
            // off. This matters because the route queries below are costly.
            if (!Diagnostics.Enabled || Time.time < _nextStallReport)
            {
                return;
            }
            _nextStallReport = Time.time + 5f;

            // The mode is chosen in priority order: door route, then recovery route, then a failed
            // path, then a vanilla path.
            string mode = _doorRoute != null ? "following a door route"
                : _recoveryRoute != null ? "following a recovery route"
                : _pathFailing ? "blind steering, vanilla reported no path"
                : "blind steering, vanilla path in hand";

            // Where the vanilla path ends, not just how many corners it has.
            if (_doorRoute == null && _recoveryRoute == null && !_pathFailing
                && m_path != null && m_path.Count > 0)
            {
                Vector3 end = m_path[m_path.Count - 1];
                mode += $" ({m_path.Count} corner(s), ending {Utils.DistanceXZ(end, target):0.0}m short at {end.x:0.0},{end.y:0.0},{end.z:0.0}, on a roof={CivilPathPlanner.StandsOnARoof(end)})";
            }

            Vector3 p = transform.position;
            mode += $"; at {p.x:0.0},{p.y:0.0},{p.z:0.0} against {blocker ?? "?"}";

            // With no waypoint set, the aimed distance falls back to the errand, so it reads the
            // same as the errand distance.
            Vector3 aimed = _moveTarget.GetValueOrDefault(target);
            Vector3 home = _controller != null ? _controller.HomePosition : transform.position;
            bool reachableFromHere = CivilPathPlanner.HasRoute(transform.position, target, m_pathAgentType);
            bool reachableFromHome = CivilPathPlanner.HasRoute(home, target, m_pathAgentType);
            // A target counts as standable only if it projects to a walk point within 1.5m
            // horizontally.
            bool standable = CivilPathPlanner.TryProjectWalkPoint(target, transform, out Vector3 projected, false)
                && Utils.DistanceXZ(projected, target) < 1.5f;

            Diagnostics.Log(
                $"Innangard[stall]: {NavigationActor} has its nose on something - {mode}; " +
                $"aimed {Utils.DistanceXZ(transform.position, aimed):0.0}m off, errand {Utils.DistanceXZ(transform.position, target):0.0}m off and {Utils.DistanceXZ(target, home):0.0}m from the Frithstone; " +
                $"errand reachable from here={reachableFromHere}, from the Frithstone={reachableFromHome}, somewhere a body could stand={standable}; " +
                $"status \"{_controller?.CurrentStatusText}\"");
        }

        // --- Combat approach & chase switching ---

        private ApproachResult DriveCombatApproach(float dt, Vector3 target, float stopDistance, bool run,
            bool allowDoors, bool mustGoRound = false)
        {
            // The failure reason is cleared at the start, so it only ever describes this call's
            // RoutingFailed result.
            _approachFailure = null;

            // Route upkeep runs first, so every check below sees the routes as they stand after
            // maintenance.
            MaintainDoorRoute();
            MaintainRecoveryRoute();

            // A navmesh route whose end has fallen well behind the quarry is asked for again.
            if (_recoveryRoute != null && _recoveryRoute.FromNavmesh && _recoveryRoute.Points != null
                && _recoveryRoute.Points.Count > 0 && Time.time >= _nextChaseRouteRefresh
                && Utils.DistanceXZ(_recoveryRoute.Points[_recoveryRoute.Points.Count - 1], target) > ChaseRouteDriftLimit)
            {
                // The refresh is rate-limited by ChaseRouteRefreshSeconds. Zeroing
                // _nextNavRouteAsk lets TryBeginNavRoute ask again straight away.
                _nextChaseRouteRefresh = Time.time + ChaseRouteRefreshSeconds;
                Diagnostics.Navigation(
                    $"Innangard[chase]: {NavigationActor}'s quarry has moved " +
                    $"{Utils.DistanceXZ(_recoveryRoute.Points[_recoveryRoute.Points.Count - 1], target):0.0}m from the end of its navmesh route; asking again");
                ClearPhysicalRoute();
                _nextNavRouteAsk = 0f;
            }

            // While a route is followed, the combat MoveTo is still refreshed toward the quarry.
            if (_doorRoute != null || _recoveryRoute != null)
            {
                CommandCombatMove(target, stopDistance, run);
            }
            if (_doorRoute == null && _recoveryRoute == null)
            {
                // With no route, direct steering is declined as NotNeeded when the quarry is
                // within 1.8m or nothing structural lies between. The same happens when nobody is
                // near. mustGoRound overrides both.
                if (!mustGoRound &&
                    (Utils.DistanceXZ(transform.position, target) < 1.8f
                       || !HasStructuralObstructionTowards(target)))
                {
                    return ApproachResult.NotNeeded;
                }
                if (!mustGoRound && NobodyNear)
                {
                    return ApproachResult.NotNeeded;
                }

                CommandCombatMove(target, stopDistance, run);

                // A navmesh route is tried first, then a door route. Both need allowDoors.
                bool routing = allowDoors && TryBeginNavRoute();
                if (routing && Diagnostics.Enabled
                    && Time.time >= _nextChaseNavReport)
                {
                    _nextChaseNavReport = Time.time + 4f;
                    Diagnostics.Log(
                        $"Innangard[chase]: {_controller?.PanelName} has a navmesh route to {m_targetCreature?.name} " +
                        (_doorRoute != null ? $"through {_doorRoute.Door?.name}" : "in the open"));
                }
                bool routed = routing || (allowDoors && TryBeginDoorRoute(null));

                // A palisade with its gate shut is closed to everyone, a guard included.
                bool walled = !routed && PalisadeBetween(transform.position, target);
                // The flag is set only when gates are refused and a palisade lies between the
                // settler and the quarry.
                _walledOffGateShut = walled && !allowDoors;
                if (!routed)
                {
                    // Behind a palisade, no recovery route is tried. The result is RoutingFailed
                    // with one of four reasons, chosen by walled and allowDoors.
                    if (walled || !TryBeginRecoveryRoute(false, false))
                    {
                        _approachFailure = walled
                            ? (allowDoors ? "palisade between, waiting for a gate" : "palisade between and the gate kept shut")
                            : (allowDoors ? "no door route and no way round" : "gates refused and no way round");
                        return ApproachResult.RoutingFailed;
                    }
                }
            }

            if (allowDoors)
            {
                TryOpenDoorAhead();
            }

            // Routing can succeed without setting a waypoint; that case is reported as a failure,
            // not driven.
            if (!_moveTarget.HasValue)
            {
                _approachFailure = "a route exists but nothing was aimed at";
                return ApproachResult.RoutingFailed;
            }

            // While there is a genuine physical route, follow IT.
            Vector3 goal = _moveTarget.Value;
            // A door or recovery route is walked point by point and always reports Driving.
            if (_doorRoute != null || _recoveryRoute != null)
            {
                WalkTheRoute(dt, goal, Utils.DistanceXZ(transform.position, goal));
                return ApproachResult.Driving;
            }

            // Direct steering stops once within the stop distance, floored at 0.15m.
            if (Utils.DistanceXZ(transform.position, goal) <= Mathf.Max(_stopDistance, 0.15f))
            {
                StopMoving();
            }
            else
            {
                MoveAndAvoid(dt, goal, _stopDistance, run);
            }
            return ApproachResult.Driving;
        }

        /// <summary>
        /// Re-issues MoveTo only when the target has moved more than 1.5m, or after 1.5s
        /// when it has moved more than 0.75m; otherwise the current move is held.
        /// </summary>
        private void CommandCombatMove(Vector3 target, float stopDistance, bool run)
        {
            // Example: last command at A. If the quarry is 2m from A, MoveTo is reissued at once.
            // If it is 1m from A, it waits until 1.5s have passed since the last command. If it is
            // 0.5m from A, the old move is held indefinitely.
            bool moved = !_combatCommand.HasValue
                || Utils.DistanceXZ(_combatCommand.Value, target) > 1.5f;

            bool refresh = Time.time - _lastCombatCommand > 1.5f
                && (!_combatCommand.HasValue
                    || Utils.DistanceXZ(_combatCommand.Value, target) > 0.75f);
            if (moved || refresh)
            {
                _combatCommand = target;
                _lastCombatCommand = Time.time;
                MoveTo(target, stopDistance, run);
            }
        }

        /// <summary>
        /// Drops any door or recovery route and starts progress tracking afresh.
        /// </summary>
        private void ClearPhysicalRoute()
        {
            // With no route to clear, this does nothing; _pathFailing and progress tracking are
            // left as they are.
            if (_doorRoute == null && _recoveryRoute == null)
            {
                return;
            }
            _doorRoute = null;
            _recoveryRoute = null;
            _pathFailing = false;
            ResetProgress(null);
        }

        // --- The fight ---

        private void DriveCombat(float dt)
        {
            // Runs the combat core inside the "combat" measurement scope.
            using (AiPhases.Scope _pt = AiPhases.Measure("combat")) { DriveCombatCore(dt); }
        }
    }
}
