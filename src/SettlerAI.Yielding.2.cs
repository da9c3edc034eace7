/*
 * Handles how a settler copes with obstacles and fights. It keeps a per-errand budget of door
 * crossings, drops failed door routes and blocks each failed door for a while, and steps aside for
 * players and other settlers. It also picks and drops hostile targets around its post, logs
 * stalls, and runs the per-tick combat driver. Timers are mostly absolute Time.time deadlines, and
 * the "...Since" fields use 0 to mean "not running". The combat path goes DriveCombat, then
 * DriveCombatCore, then DriveCombatApproach when out of reach, and that in turn uses the door and
 * recovery routes and CommandCombatMove. The public-facing checks are wrapped in AiPhases scopes
 * so their cost is measured under a phase name.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Innangard
{
    internal sealed partial class SettlerAI : MonsterAI
    {
        /// <summary>
        /// Counts door crossings against one errand. The errand is keyed by where the settler is
        /// headed, and a new errand starts with a count of 0 when the 40 s window has run out or
        /// the site has moved more than 3 m. Each call pushes the window to 40 s from now. For
        /// example, two calls 10 s apart at the same site leave a count of 2 and a window ending 40
        /// s after the second.
        /// </summary>
        private void NoteCrossingSpent()
        {
            // With no requested target the settler's own spot stands in as the errand site, so
            // crossings made while idle still group by place.
            Vector3 site = _requestedTarget ?? transform.position;
            if (Time.time >= _crossingBudgetUntil || Utils.DistanceXZ(site, _crossingErrand) > 3f)
            {
                _crossingErrand = site;
                _crossingsSpent = 0;
            }
            _crossingsSpent++;
            _crossingBudgetUntil = Time.time + 40f;
        }

        /// <summary>
        /// True only while the window is open, at least two crossings have been spent, and the
        /// final target lies within 3 m of the errand site. For example, with the errand at
        /// (10,0,10) and a target at (11,0,11), the horizontal gap is about 1.41 m, so the budget
        /// counts as spent.
        /// </summary>
        private bool CrossingBudgetSpent(Vector3 finalTarget)
        {
            if (Time.time >= _crossingBudgetUntil || _crossingsSpent < 2)
            {
                return false;
            }
            if (Utils.DistanceXZ(finalTarget, _crossingErrand) > 3f)
            {
                return false;
            }
            // The log is throttled to once every 6 s per settler, although the result is returned
            // on every call.
            if (Time.time >= _nextCrossingBudgetReport)
            {
                _nextCrossingBudgetReport = Time.time + 6f;
                Diagnostics.Navigation(
                    "Innangard[ai]: " + NavigationActor + " has spent " +
                    _crossingsSpent + " crossings on this errand; walking it directly instead");
            }
            return true;
        }

        /// <summary>
        /// Gives up the current door route and falls back to the caller's own goal. The failing
        /// door is kept out of door searches for 15 s, and the path is flagged as failing so plain
        /// pathing retries in 2 s while a fresh door search may start in 0.5 s.
        /// </summary>
        private void FailDoorRoute(Door door, string reason)
        {
            ReleaseDoorCrossing(door);
            if (NavigationDiagnostics.Enabled)
            {
                TraceNavigation(
                    "door-route-failed",
                    "reason=" + NavigationDiagnostics.Q(reason) + " " +
                    NavigationDiagnostics.DoorInfo(door) +
                    " waypoint=" + NavigationDiagnostics.P(_moveTarget) +
                    " requested=" + NavigationDiagnostics.P(_requestedTarget));
            }
            Diagnostics.Navigation("Innangard[ai]: " + NavigationActor + " abandoned door route (" + reason + ")");
            if (door != null)
            {
                // Keyed by the Unity instance ID so the entry can be matched against any door
                // later. PruneDoorRetries removes it once the deadline passes.
                _doorRetryAfter[door.gameObject.GetInstanceID()] = Time.time + 15f;
            }
            _doorRoute = null;
            // Restores the requested target, stop distance and run flag that the door route had
            // replaced with its own waypoints.
            _moveTarget = _requestedTarget;
            _stopDistance = _requestedStopDistance;
            _run = _requestedRun;
            _pathFailing = true;
            _nextPathRetry = Time.time + 2f;
            _nextDoorRouteSearch = Time.time + 0.5f;
            ResetProgress();
        }

        /// <summary>
        /// A live door counts as a usable gateway when its stored state int is anything but 0 or
        /// when it can be interacted with right now.
        /// </summary>
        private static bool UsableGateway(Door door)
        {
            if (!LiveDoor(door))
            {
                return false;
            }
            ZDO zdo = door.m_nview.GetZDO();
            // LiveDoor has already checked the ZDO, so this null check only guards against it
            // vanishing between the two reads.
            return zdo != null && (zdo.GetInt(ZDOVars.s_state, 0) != 0 || door.CanInteract());
        }

        private static bool LiveDoor(Door door)
        {
            // The checks run in order so that m_nview is never dereferenced when missing and the
            // ZDO is only fetched from a valid view.
            return door != null && door.isActiveAndEnabled &&
                   door.m_nview != null && door.m_nview.IsValid() && door.m_nview.GetZDO() != null;
        }

        /// <summary>
        /// Drops door retry blocks whose deadline has passed.
        /// </summary>
        private void PruneDoorRetries()
        {
            // Keys are collected first and removed afterwards, because changing the dictionary
            // while enumerating it would throw.
            List<int> expired = new List<int>();
            foreach (KeyValuePair<int, float> retry in _doorRetryAfter)
            {
                if (Time.time >= retry.Value)
                {
                    expired.Add(retry.Key);
                }
            }
            foreach (int instanceId in expired)
            {
                _doorRetryAfter.Remove(instanceId);
            }
        }

        private bool TryYieldToPlayer(Vector3 finalTarget)
        {
            // Measured under the "yield.player" phase. The scope is disposed once the core call
            // returns.
            using (AiPhases.Scope phase = AiPhases.Measure("yield.player")) return TryYieldToPlayerCore(finalTarget);
        }

        /// <summary>
        /// Returns true on ticks where the settler has stopped to let a player pass. It yields for
        /// at most 2 s in a row, then returns false and takes a 2.5 s cooldown so it pushes on. For
        /// example, a player noticed at t=10 makes it wait; at t=12 it gives up, and no yield is
        /// possible until t=14.5.
        /// </summary>
        private bool TryYieldToPlayerCore(Vector3 finalTarget)
        {
            if (Time.time < _playerYieldCooldownUntil)
            {
                return false;
            }
            if (!PlayerInTheWay(finalTarget))
            {
                // A clear path ends the yield, so the next blocking player starts a fresh 2 s
                // allowance.
                _playerYieldSince = 0f;
                return false;
            }
            // A value of 0 marks "not yielding". The first blocking tick records when the wait
            // began.
            if (_playerYieldSince <= 0f)
            {
                _playerYieldSince = Time.time;
            }
            else if (Time.time - _playerYieldSince >= 2f)
            {
                _playerYieldSince = 0f;
                _playerYieldCooldownUntil = Time.time + 2.5f;
                return false;
            }

            // The deliberate halt also restarts the progress and body tracking, so the wait starts
            // them afresh.
            StopMoving();
            ResetProgress();
            ResetBodyTracking();
            return true;
        }

        /// <summary>
        /// A player counts as in the way when alive, within 1.6 m vertically, within
        /// PlayerYieldRadius horizontally and roughly ahead. The dot threshold of 0.2 allows about
        /// 78 degrees either side of the heading. For example, a player 2 m ahead and 1 m aside
        /// gives a dot of about 0.89.
        /// </summary>
        private bool PlayerInTheWay(Vector3 finalTarget)
        {
            Vector3 headed = finalTarget - transform.position;
            headed.y = 0f;
            // With the target almost straight above or below, there is no horizontal heading to be
            // in the way of.
            if (headed.sqrMagnitude <= 0.01f)
            {
                return false;
            }
            headed = headed.normalized;

            foreach (Player player in Player.GetAllPlayers())
            {
                if (player == null || player.IsDead())
                {
                    continue;
                }
                Vector3 offset = player.transform.position - transform.position;
                // Players on another floor or ledge are ignored, even when close on the map.
                if (Mathf.Abs(offset.y) > 1.6f)
                {
                    continue;
                }
                offset.y = 0f;
                float distance = offset.magnitude;
                // The 0.01 floor also keeps the division on the dot line away from zero.
                if (distance > PlayerYieldRadius || distance <= 0.01f)
                {
                    continue;
                }
                if (Vector3.Dot(headed, offset / distance) >= 0.2f)
                {
                    return true;
                }
            }
            return false;
        }

        private bool TryYieldToSettler(float dt, Vector3 finalTarget)
        {
            // Measured under the "yield.settler" phase.
            using (AiPhases.Scope phase = AiPhases.Measure("yield.settler")) return TryYieldToSettlerCore(dt, finalTarget);
        }

        /// <summary>
        /// Returns true while this settler is stepping aside for another. An active yield is walked
        /// out to the yield point at walking pace. A new yield starts only off cooldown, after at
        /// least 1.1 s without progress, away from the target, and when the tie-break picks this
        /// settler to give way.
        /// </summary>
        private bool TryYieldToSettlerCore(float dt, Vector3 finalTarget)
        {
            // With pass-through enabled, residents never yield to each other.
            if (InnConfig.ResidentsPassThrough)
            {
                return false;
            }
            if (Time.time < _yieldUntil)
            {
                MoveAndAvoid(dt, _yieldPoint, 0.25f, false);
                return true;
            }
            // Recent progress means the settler is not stuck, so a neighbour merely nearby is no
            // reason to step aside.
            if (Time.time < _yieldCooldownUntil ||
                Time.time - _progressTime < 1.1f)
            {
                return false;
            }
            if (StandingAtTarget())
            {
                return false;
            }

            SettlerController other = NearestSettlerInTheWay(finalTarget);
            if (other == null || !ShouldBeTheOneToMove(other))
            {
                return false;
            }

            StepAsideFrom(finalTarget);
            MoveAndAvoid(dt, _yieldPoint, 0.25f, false);
            return true;
        }

        /// <summary>
        /// Returns the closest other live settler within BlockingDistance that lies ahead. Distance
        /// is measured in 3D before the offset is flattened for the angle test. A dot below 0.15
        /// (beyond about 81 degrees) rules a settler out.
        /// </summary>
        private SettlerController NearestSettlerInTheWay(Vector3 finalTarget)
        {
            Vector3 headed = finalTarget - transform.position;
            headed.y = 0f;
            // When the target is within about 0.32 m, there is no usable heading, and any nearby
            // settler counts whatever its direction.
            bool hasHeading = headed.sqrMagnitude > 0.1f;

            SettlerController nearest = null;
            float nearestDistance = float.MaxValue;
            foreach (SettlerController candidate in SettlerController.Instances)
            {
                if (candidate == null || candidate == _controller) continue;
                if (!candidate.IsValidSettler || candidate.IsRespawning) continue;
                Vector3 offset = candidate.Position - transform.position;
                float distance = offset.magnitude;
                // Requiring a distance below the best so far keeps only the nearest candidate as
                // the loop goes on.
                if (distance > BlockingDistance || distance >= nearestDistance) continue;
                offset.y = 0f;
                if (hasHeading && Vector3.Dot(headed.normalized, offset.normalized) < 0.15f) continue;
                nearest = candidate; nearestDistance = distance;
            }
            return nearest;
        }

        /// <summary>
        /// Settles which of two blocked settlers steps aside. When the hashes differ, each side
        /// compares the other way round, so exactly one of them gets true. Equal hashes fall back
        /// to the instance IDs.
        /// </summary>
        private bool ShouldBeTheOneToMove(SettlerController other)
        {
            int ours = _controller.PersistentId.GetHashCode();
            int theirs = other.PersistentId.GetHashCode();
            if (ours != theirs)
            {
                return ours > theirs;
            }
            return GetInstanceID() > other.GetInstanceID();
        }

        /// <summary>
        /// Sets a yield point StepAsideDistance to one side of the heading and 0.25 m back, held
        /// for 0.75 s. The cooldown begins at the same moment, which leaves 1.05 s after the yield
        /// before another can start.
        /// </summary>
        private void StepAsideFrom(Vector3 finalTarget)
        {
            Vector3 forward = finalTarget - transform.position;
            forward.y = 0f;
            forward = forward.sqrMagnitude > 0.01f ? forward.normalized : transform.forward;

            // Step to one side and a little back.
            Vector3 side = Vector3.Cross(Vector3.up, forward);
            // Settlers with an even hash step left and odd ones step right, so each settler always
            // uses the same side.
            if ((_controller.PersistentId.GetHashCode() & 1) == 0)
            {
                side = -side;
            }

            _yieldPoint = transform.position + side * StepAsideDistance - forward * 0.25f;
            _yieldUntil = Time.time + 0.75f;
            _yieldCooldownUntil = Time.time + 1.8f;
        }

        /// <summary>
        /// With a target, drops it once it is dead, no longer a combat enemy, beyond
        /// ResidentRetainRadius, or once the settler has been drawn more than 15 m from its
        /// engagement anchor. Without a target, it scans every 0.45 s and engages the first
        /// qualifying character in enumeration order, which need not be the nearest.
        /// </summary>
        private void ApplyResidentCombatPolicy()
        {
            if (m_targetCreature != null)
            {
                float distanceFromPost = Utils.DistanceXZ(transform.position, _engagementAnchor);
                float distanceFromTarget = Utils.DistanceXZ(transform.position, m_targetCreature.transform.position);
                if (m_targetCreature.IsDead() || !IsCombatEnemy(m_targetCreature) ||
                    distanceFromPost > 15f || distanceFromTarget > ResidentRetainRadius)
                {
                    Diagnostics.Navigation(
                        "Innangard[ai]: " + NavigationActor + " disengaged " +
                        "(dragged " + distanceFromPost.ToString("0.0") +
                        "m, target " + distanceFromTarget.ToString("0.0") + "m)");
                    ClearHostileTarget();
                }
                // A held target suppresses scanning entirely, even on the tick it is dropped, so a
                // new target is picked on a later tick.
                return;
            }

            if (Time.time < _nextTargetScan)
            {
                return;
            }
            _nextTargetScan = Time.time + 0.45f;
            foreach (Character character in Character.GetAllCharacters())
            {
                if (character == null || character == m_character || character.IsDead() ||
                    !BaseAI.IsEnemy(m_character, character) ||
                    Utils.DistanceXZ(transform.position, character.transform.position) > ThreatPickRadius ||
                    !Threatens(character))
                {
                    continue;
                }
                // Creatures protected by the sanctuary at this settler's home are never picked,
                // even when hostile and close.
                if (_controller != null && TamingSanctuary.ProtectedAt(character, _controller.HomePosition))
                {
                    continue;
                }
                EngageTarget(character);
                return;
            }
        }

        internal static bool ShouldSearchVerticalRecovery(bool hasNavMeshRoute, bool submerged)
        {
            // A vertical recovery search is only worth making when the navmesh has no route and
            // the body is not submerged.
            return !hasNavMeshRoute && !submerged;
        }

        private bool CanGetToErrandBelow(Vector3 errand)
        {
            // A query per settler per tick is work that adds up on a busy server,
            // and a route answer does not have to be fresher than a second.
            if (Time.time - _climbRouteAskedAt > 1f || Utils.DistanceXZ(_climbRouteAskedFor, errand) > 1f)
            {
                _climbRouteAskedAt = Time.time;
                _climbRouteAskedFor = errand;
                _climbRouteExists = CivilPathPlanner.HasRoute(transform.position, errand, m_pathAgentType);
            }
            return _climbRouteExists;
        }

        private bool StalledAgainstStructure(Vector3 target)
        {
            // Measured under the "check.stalled" phase.
            using (AiPhases.Scope phase = AiPhases.Measure("check.stalled")) return StalledAgainstStructureCore(target);
        }

        /// <summary>
        /// Reports a stall only when body tracking is running, a move target exists, and the body
        /// has not moved for at least 0.9 s. Within 4 m of the target it never does. The final
        /// verdict comes from the structural obstruction test toward the target.
        /// </summary>
        private bool StalledAgainstStructureCore(Vector3 target)
        {
            if (!_bodyTracked || !_moveTarget.HasValue || Time.time - _bodyMovedAt < 0.9f)
            {
                return false;
            }
            if (Utils.DistanceXZ(transform.position, target) < 4f)
            {
                return false;
            }

            bool structural = HasStructuralObstructionTowards(target);
            if (structural)
            {
                ReportStall(target);
            }
            return structural;
        }

        private void ReportStall(Vector3 target)
        {
            // The report is throttled to once every 5 s. Its three planner queries below only run
            // when diagnostics are on.
            if (!Diagnostics.Enabled || Time.time < _nextStallReport)
            {
                return;
            }
            _nextStallReport = Time.time + 5f;

            // Describe how the navigator was trying to get there.
            string attempting = _doorRoute != null ? "following a door route"
                : _recoveryRoute != null ? "following a recovery route"
                : _pathFailing ? "blind steering, vanilla reported no path"
                : "blind steering, vanilla path in hand";

            // Reachability is reported both from the agent and from the post.
            Vector3 aimed = _moveTarget ?? target;
            // Without a controller the settler's own position stands in for the post, so both
            // reachability answers then ask the same question.
            Vector3 post = _controller != null ? _controller.HomePosition : transform.position;
            bool agentCanGet = CivilPathPlanner.HasRoute(transform.position, target, m_pathAgentType);
            bool postCanGet = CivilPathPlanner.HasRoute(post, target, m_pathAgentType);
            // Whether there is walkable ground to stand on at the errand at all.
            bool canStandOnIt = CivilPathPlanner.TryProjectWalkPoint(target, transform, out Vector3 standable, false) &&
                                Utils.DistanceXZ(standable, target) < 1.5f;
            Diagnostics.Log(
                "Innangard[stall]: " + NavigationActor + " has its nose on something - " + attempting + "; " +
                "aimed " + Utils.DistanceXZ(transform.position, aimed).ToString("0.0") + "m off, " +
                "errand " + Utils.DistanceXZ(transform.position, target).ToString("0.0") + "m off and " +
                Utils.DistanceXZ(target, post).ToString("0.0") + "m from the Frithstone; " +
                "errand reachable from here=" + agentCanGet +
                ", from the Frithstone=" + postCanGet +
                ", somewhere a body could stand=" + canStandOnIt +
                "; status \"" + _controller?.CurrentStatusText + "\"");
        }

        /// <summary>
        /// Returns NotNeeded when no route is active and the target is within 1.8 m or
        /// unobstructed, unless mustGoRound forces routing. Otherwise it starts a door route if
        /// gates are allowed, else a recovery route, and steers toward whatever waypoint is set. It
        /// records a reason in _approachFailure whenever it returns RoutingFailed.
        /// </summary>
        private ApproachResult DriveCombatApproach(float dt, Vector3 target, float stopDistance, bool run, bool allowDoors, bool mustGoRound = false)
        {
            _approachFailure = null;
            // Existing routes are updated first, so a route that has just finished or failed is
            // gone before the checks below decide what to do.
            MaintainDoorRoute();
            MaintainRecoveryRoute();
            if (_doorRoute != null || _recoveryRoute != null)
            {
                // While a route is being walked, the underlying combat move is kept fresh toward
                // the live target.
                CommandCombatMove(target, stopDistance, run);
            }
            if (_doorRoute == null && _recoveryRoute == null)
            {
                if (!mustGoRound && (Utils.DistanceXZ(transform.position, target) < 1.8f ||
                                     !HasStructuralObstructionTowards(target)))
                {
                    return ApproachResult.NotNeeded;
                }

                CommandCombatMove(target, stopDistance, run);
                bool gatewayRoute = allowDoors && TryBeginDoorRoute();
                // A palisade between the two of us is not worked round: the settler
                // waits for a gate instead.
                bool palisadeInWay = allowDoors && !gatewayRoute && PalisadeBetween(transform.position, target);
                // Short-circuiting means a recovery route is only attempted when no gate route
                // started and no palisade was found.
                if (!gatewayRoute && (palisadeInWay || !TryBeginRecoveryRoute()))
                {
                    _approachFailure = palisadeInWay ? "palisade between, waiting for a gate"
                        : allowDoors ? "no door route and no way round" : "gates refused and no way round";
                    return ApproachResult.RoutingFailed;
                }
            }
            if (allowDoors)
            {
                TryOpenDoorAhead();
            }
            // Starting a route is expected to set _moveTarget, and this catches the case where it
            // did not.
            if (!_moveTarget.HasValue)
            {
                _approachFailure = "a route exists but nothing was aimed at";
                return ApproachResult.RoutingFailed;
            }

            Vector3 point = _moveTarget.Value;
            if (_doorRoute != null || _recoveryRoute != null)
            {
                WalkTheRoute(dt, point, Utils.DistanceXZ(transform.position, point));
                return ApproachResult.Driving;
            }
            // The 0.15 m floor makes a stop distance of 0 still count as arrived within 0.15 m, so
            // the settler does not jitter around the point.
            if (Utils.DistanceXZ(transform.position, point) <= Mathf.Max(_stopDistance, 0.15f))
            {
                StopMoving();
            }
            else
            {
                MoveAndAvoid(dt, point, _stopDistance, run);
            }
            return ApproachResult.Driving;
        }

        private void CommandCombatMove(Vector3 target, float stopDistance, bool run)
        {
            // A goal counts as new after moving more than 1.5 m. Smaller drifts of over 0.75 m are
            // re-issued once 1.5 s have passed. For example, a target creeping 1 m is re-commanded
            // only at the 1.5 s refresh, and one staying within 0.75 m never is.
            bool newGoal = !_combatCommand.HasValue || Utils.DistanceXZ(_combatCommand.Value, target) > 1.5f;
            bool periodicRefresh = Time.time - _lastCombatCommand > 1.5f &&
                                   (!_combatCommand.HasValue || Utils.DistanceXZ(_combatCommand.Value, target) > 0.75f);

            // Re-issue a move command only when the goal has changed or the last
            // command has grown stale.
            if (newGoal || periodicRefresh)
            {
                _combatCommand = target;
                _lastCombatCommand = Time.time;
                MoveTo(target, stopDistance, run);
            }
        }

        private void ClearPhysicalRoute()
        {
            // The guard leaves _pathFailing and progress untouched when no route was active.
            if (_doorRoute != null || _recoveryRoute != null)
            {
                _doorRoute = null;
                _recoveryRoute = null;
                _pathFailing = false;
                ResetProgress();
            }
        }

        private void DriveCombat(float dt)
        {
            // Measured under the "combat" phase.
            using (AiPhases.Scope phase = AiPhases.Measure("combat")) DriveCombatCore(dt);
        }

        /// <summary>
        /// Runs one combat tick for the current target. It picks between swimming to dry ground,
        /// retreating, holding against a target in water, approaching, giving ground with a bow,
        /// and standing to fight and swing. The timers it uses (_waterHoldSince,
        /// _routingFailingSince, _noLaneSince, _corneredUntil, _backOffSince) carry its choices
        /// across ticks.
        /// </summary>
        private void DriveCombatCore(float dt)
        {
            if (_controller == null || m_targetCreature == null)
            {
                return;
            }

            Vector3 targetPosition = m_targetCreature.transform.position;

            // A body that has left the dry land - swimmer, or just out of its depth
            // - is not fought the way one standing there is.
            if (m_character != null && (m_character.IsSwimming() || m_character.InWater()))
            {
                DriveCombatSwimEscape(dt);
                return;
            }

            // Without a weapon, or while wounded, it does not close on the target.
            if (_controller.FindWeapon() == null || _controller.WoundedRetreatActive)
            {
                // Shares the 4 s throttle with the approach report further down, so only one chase
                // line appears per 4 s.
                if (Diagnostics.Enabled && Time.time >= _nextChaseReport)
                {
                    _nextChaseReport = Time.time + 4f;
                    Diagnostics.Log(
                        "Innangard[chase]: " + _controller.PanelName + " will not close on " + (m_targetCreature?.name ?? "something") + " at " +
                        Utils.DistanceXZ(transform.position, targetPosition).ToString("0.0") + "m" +
                        " (weapon " + (_controller.FindWeapon() != null) + ", wounded " + _controller.WoundedRetreatActive +
                        ", bowNoAmmo " + _controller.HasBowWithoutAmmo() + ")");
                }
                DriveUnarmedRetreat(dt, targetPosition);
                return;
            }

            ItemDrop.ItemData weapon = (m_character as Humanoid)?.GetCurrentWeapon();
            bool usingBow = weapon != null && weapon.m_shared != null &&
                            weapon.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Bow;
            // The reach comes from the weapon actually in hand, so a settler carrying a bow but
            // holding a blade uses melee reach.
            float reach = usingBow ? RangedReach(weapon) : MeleeReach();

            // When the watch post logic handles the tick, nothing below runs.
            if (DriveFromWatchPost(dt, targetPosition, usingBow, reach))
            {
                return;
            }

            // A target in the water is not followed in: out of reach, the settler holds
            // dry ground, and lets it go if it stays out there too long.
            if (m_targetCreature.IsSwimming() || m_targetCreature.InWater())
            {
                // An archer with a clear shot fights a swimmer normally. Everyone else holds dry
                // ground only while the gap exceeds reach.
                if (!usingBow || !CanFireAtTarget(m_targetCreature))
                {
                    float inWaterGap = Vector3.Distance(transform.position, targetPosition) - m_targetCreature.GetRadius();
                    if (inWaterGap > reach)
                    {
                        StopMoving();
                        _controller.SetCombatStatus("$inn_status_holding_ground");
                        FaceTowards(dt, targetPosition);
                        if (Diagnostics.Enabled && Time.time >= _nextWaterCombatReport)
                        {
                            _nextWaterCombatReport = Time.time + 5f;
                            Diagnostics.Log(
                                "Innangard[combat-water]: " + _controller.PanelName + " is holding dry ground; " +
                                (m_targetCreature?.name ?? "target") + " is swimming at " +
                                inWaterGap.ToString("0.0") + "m");
                        }
                        // The first holding tick starts the clock. After 6 s the target is set
                        // aside for 30 s and dropped.
                        if (_waterHoldSince <= 0f)
                        {
                            _waterHoldSince = Time.time;
                        }
                        else if (Time.time - _waterHoldSince > 6f)
                        {
                            Diagnostics.Log(
                                "Innangard[combat-water]: " + _controller.PanelName + " gives up on " +
                                (m_targetCreature?.name ?? "target") + " out in the water");
                            _controller.SetAsideFor(m_targetCreature.gameObject, 30f);
                            IgnoreForNow(m_targetCreature);
                            _waterHoldSince = 0f;
                            _combatCommand = null;
                            ClearHostileTarget();
                        }
                        return;
                    }
                }
            }
            // Any tick that is not holding against a swimmer restarts the 6 s allowance.
            _waterHoldSince = 0f;

            // This is the gap to the target's surface: centre distance minus its radius.
            float distance = Vector3.Distance(transform.position, targetPosition) - m_targetCreature.GetRadius();
            float gatherRadius = m_targetCreature != null ? m_targetCreature.GetRadius() : 0.5f;
            // The bow danger zone grows with the target's size and the settler's combat level. For
            // example, a radius of 0.5 at level 0 gives (4+1.5)×1.15 = 6.325 m.
            float bowDeflectionZone = (4f + gatherRadius * 3f) *
                                      Mathf.Lerp(1.15f, MaxCrowdDeflection,
                                          Mathf.Clamp01(_controller.CombatLevel / 100f));
            // While a back-off was active within the last 0.75 s, the zone is 2 m wider, so an
            // archer does not flip between backing off and standing at its edge.
            float bowBackOffZone = _backOffSince > 0f && Time.time - _backOffLastTick < 0.75f
                ? bowDeflectionZone + 2f
                : bowDeflectionZone;

            // A melee target well above or below cannot be fought from here; it is
            // approached instead.
            bool reachableByWalking = usingBow || Mathf.Abs(targetPosition.y - transform.position.y) <= 2.5f;

            // In bow range but without a clear shot: the archer needs somewhere to shoot from.
            bool bowboundInMelee = usingBow && distance <= reach && reachableByWalking &&
                                   !CanFireAtTarget(m_targetCreature);

            // A blade walled off from its target has to go round to it.
            bool bladeIntoRange = !usingBow && distance <= reach && reachableByWalking &&
                                  _controller.BladeWalledFrom(m_targetCreature);

            // The settler approaches when out of reach, when a melee target is more than 2.5 m
            // above or below, when a bow has no clear shot, or when a blade is walled off from the
            // target.
            if (distance > reach || !reachableByWalking || bowboundInMelee || bladeIntoRange)
            {
                bool sneaking = _controller != null && _controller.IsSneaking;
                m_character.SetWalk(sneaking);
                // Without a clear shot the archer stops about halfway in rather than
                // walking right up to the target.
                float closeStop = bowboundInMelee
                    ? Mathf.Clamp(distance * 0.5f, 2.5f, reach)
                    : Mathf.Max(PlayerSpacingBonus, reach * 0.7f);
                if (bowboundInMelee && m_targetCreature != null)
                {
                    // With the 6.325 m zone, crowding is 8.825 m. In the band from 6.325 m to
                    // 12.825 m the archer circles for a lane or holds, rather than approaching.
                    float crowding = bowDeflectionZone + 2f + 0.5f;
                    if (distance >= bowDeflectionZone && distance <= crowding + 4f)
                    {
                        if (NoLaneTooLong())
                        {
                            return;
                        }
                        if (SeekLaneAround(dt, targetPosition, Mathf.Max(distance, crowding), !sneaking))
                        {
                            NoteCombatBranch("circling for a lane");
                            _controller.SetCombatStatus("$inn_status_fighting");
                            return;
                        }
                        NoteCombatBranch("holding for a lane");
                        StopMoving();
                        FaceTowards(dt, targetPosition);
                        _controller.SetCombatStatus("$inn_status_holding_ground");
                        return;
                    }
                    // Outside that band the approach still stops no closer than the crowding
                    // distance.
                    closeStop = Mathf.Max(closeStop, crowding);
                }
                _controller.SetCombatStatus("$inn_status_fighting");

                // Gates are opened when sorties are allowed or the target is prey.
                bool openGates = _controller.MaySortieThroughGates ||
                                 (m_targetCreature != null && _controller.IsPreyKind(m_targetCreature));
                ApproachResult result = DriveCombatApproach(dt, targetPosition, closeStop, !sneaking, openGates, bladeIntoRange);
                if (Diagnostics.Enabled && Time.time >= _nextChaseReport)
                {
                    _nextChaseReport = Time.time + 4f;
                    Diagnostics.Log(
                        "Innangard[chase]: " + _controller.PanelName + " -> " + (m_targetCreature?.name ?? "target") + " at " +
                        distance.ToString("0.0") + "m (reach " + reach.ToString("0.0") +
                        ", bow " + usingBow + ", gates " + openGates + ") = " + result +
                        (result == ApproachResult.RoutingFailed && _approachFailure != null
                            ? " - " + _approachFailure : string.Empty));
                }
                // Only an unbroken run of routing failures counts toward the 3 s hold below.
                if (result != ApproachResult.RoutingFailed)
                {
                    _routingFailingSince = 0f;
                }
                switch (result)
                {
                    case ApproachResult.Driving:
                        return;

                    case ApproachResult.RoutingFailed:
                        // For the first 3 s of failed routing the settler just stands and faces
                        // the target. After that, HoldAgainstUnreachableTarget takes over.
                        if (_routingFailingSince <= 0f)
                        {
                            _routingFailingSince = Time.time;
                        }
                        if (Time.time - _routingFailingSince < 3f)
                        {
                            StopMoving();
                            FaceTowards(dt, targetPosition);
                            return;
                        }
                        HoldAgainstUnreachableTarget(dt, targetPosition, usingBow);
                        return;
                }

                // An archer too close to its target with no clear shot gives ground
                // for a lane; if it cannot, it stands and fights below.
                if (usingBow && m_targetCreature != null && distance < bowBackOffZone)
                {
                    if (NoLaneTooLong())
                    {
                        return;
                    }
                    if (Diagnostics.Enabled && Time.time >= _nextNoLaneReport)
                    {
                        _nextNoLaneReport = Time.time + 4f;
                        Diagnostics.Log(
                            "Innangard[combat]: " + _controller.PanelName + " has no shot at " + (m_targetCreature?.name ?? "target") + " from " +
                            distance.ToString("0.0") + "m; stepping back for a lane");
                    }
                    if (TryBackOffFromTarget(dt, targetPosition, distance))
                    {
                        NoteCombatBranch("giving ground");
                        _controller.SetCombatStatus("$inn_status_backing_off");
                        return;
                    }
                }
                else
                {
                    MoveAndAvoid(dt, targetPosition, closeStop, !sneaking);
                    return;
                }
            }

            // From here the settler is in a fighting position, so the lane, unreachable and
            // command state from approaching is reset.
            _noLaneSince = 0f;
            _unreachableSince = 0f;
            _combatCommand = null;
            ClearPhysicalRoute();

            if (usingBow && distance < bowBackOffZone && Diagnostics.Enabled)
            {
                Diagnostics.Log(
                    "Innangard[combat]: " + _controller.PanelName + " is inside the bow's danger band (" +
                    distance.ToString("0.0") + "m < " + bowBackOffZone.ToString("0.0") + "m); giving ground");
            }
            else if (!usingBow && distance < 4f && Diagnostics.Enabled && _controller.FindBow() != null)
            {
                Diagnostics.Log(
                    "Innangard[combat]: " + _controller.PanelName + " carries a bow but is fighting at " +
                    distance.ToString("0.0") + "m with something else in hand");
            }

            // An archer on prey animals does not give ground.
            bool bowOnPrey = usingBow && _controller != null &&
                             m_targetCreature != null && _controller.IsPreyKind(m_targetCreature) &&
                             m_targetCreature.m_faction == Character.Faction.AnimalsVeg;

            // In order: no back-off is needed, a 4 s cornered window suppresses backing off, a
            // mixed-mode settler swaps to melee within 5 m, or it backs off, draws a blade, or
            // finally stands cornered with the bow.
            if (!usingBow || distance >= bowBackOffZone || bowOnPrey)
            {
                _corneredUntil = 0f;
                ClearBackOff();
            }
            else if (Time.time < _corneredUntil)
            {
                ClearBackOff();
            }
            // Close in, a mixed-mode settler with a blade swaps to it.
            else if (distance <= 5f && _controller.CurrentWeaponMode == WeaponMode.Mixed &&
                     _controller.FindMeleeWeapon() != null)
            {
                NoteCombatBranch("swapping to melee");
                ClearBackOff();
                _controller.SwapToMeleeNow();
            }
            else
            {
                if (TryBackOffFromTarget(dt, targetPosition, distance))
                {
                    NoteCombatBranch("giving ground");
                    _controller.SetCombatStatus("$inn_status_backing_off");
                    return;
                }

                // Nowhere left to give ground: draw a blade if there is one.
                if (_controller.TryDrawMelee())
                {
                    NoteCombatBranch("drew a blade");
                    ClearBackOff();
                    Diagnostics.Log(
                        "Innangard[combat]: " + _controller.PanelName + " could not give ground with the bow and drew a blade at " +
                        distance.ToString("0.0") + "m");
                }
                else if (usingBow)
                {
                    // Cornered with a bow and no blade: stand here and fire for a while.
                    ClearBackOff();
                    _corneredUntil = Time.time + 4f;
                    Diagnostics.Log(
                        "Innangard[combat]: " + _controller.PanelName + " is cornered with a bow at " +
                        distance.ToString("0.0") + "m and stands to shoot");
                }
            }

            NoteCombatBranch("standing and fighting");
            // Reached only when no branch above returned, so the settler stops, faces and fights
            // here.
            StopMoving();
            FaceCombatTarget(dt, targetPosition, usingBow);
            if (!usingBow)
            {
                bool targetDrawn = m_targetCreature.InAttack();
                // A parry is tried only on the tick the target's attack begins. The previous state
                // is kept so one attack brings at most one parry attempt, with the guard raised on
                // other ticks.
                if (targetDrawn && !_targetWasAttacking)
                {
                    _controller.TryParry();
                }
                else
                {
                    _controller.Watch.RaiseGuard();
                }
                _targetWasAttacking = targetDrawn;
            }
            else
            {
                _targetWasAttacking = false;
            }

            // Still genuinely fighting, even though it has stopped to do it.
            _controller.SetCombatStatus("$inn_status_fighting");
            if (_controller.CanSwing())
            {
                // A bow is given the target so the shot can be judged against it.
                _controller.FaceAndSwing(m_targetCreature.GetCenterPoint(), true,
                    usingBow ? m_targetCreature : null);
            }
        }

        // Standing in the water is where its feet disappear and its melee reach is lost,
        // so it swims for dry ground and carries on with the fight once it has it.
        private void DriveCombatSwimEscape(float dt)
        {
            // Routes are dropped because they were planned for walking. The dry point is searched
            // again every 2 s, once it turns submerged, or once reached within 1 m.
            ClearPhysicalRoute();
            if (!_combatDryPoint.HasValue ||
                Time.time >= _nextCombatDrySearch ||
                WorkArea.Submerged(_combatDryPoint.Value) ||
                Utils.DistanceXZ(transform.position, _combatDryPoint.Value) < 1f)
            {
                _nextCombatDrySearch = Time.time + 2f;
                _combatDryPoint = FindNearbyDryCombatPoint();
            }

            // With no dry footing found, the settler stops and faces the target, or its own spot
            // when there is none.
            if (_combatDryPoint.HasValue)
            {
                _controller.SetCombatStatus("$inn_status_fighting");
                MoveTo(_combatDryPoint.Value, 0.5f, true);
                if (Diagnostics.Enabled && Time.time >= _nextWaterCombatReport)
                {
                    _nextWaterCombatReport = Time.time + 5f;
                    Diagnostics.Log(
                        "Innangard[combat-water]: " + _controller.PanelName + " is swimming; leaving combat to reach dry ground " +
                        Utils.DistanceXZ(transform.position, _combatDryPoint.Value).ToString("0.0") + "m away");
                }
                return;
            }

            StopMoving();
            FaceTowards(dt, m_targetCreature != null
                ? m_targetCreature.transform.position
                : transform.position);
        }

        /// <summary>
        /// Probes rings of 4, 8, 12, 16 and 20 m, eight directions each at 45 degree steps, for at
        /// most 40 tries. It returns the first walkable, unsubmerged projection, so nearer rings
        /// win. For example, i=2 gives angle π/2 and direction (0,0,1).
        /// </summary>
        private Vector3? FindNearbyDryCombatPoint()
        {
            Vector3 origin = transform.position;
            for (float radius = 4f; radius <= 20f; radius += 4f)
            {
                for (int i = 0; i < 8; i++)
                {
                    float angle = i * (Mathf.PI * 0.25f);
                    Vector3 candidate = origin + new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * radius;
                    if (CivilPathPlanner.TryProjectWalkPoint(candidate, transform, out Vector3 point, true) && !WorkArea.Submerged(point))
                    {
                        Diagnostics.Log(
                            "Innangard[combat-water]: " + _controller.PanelName + " found dry footing " +
                            Utils.DistanceXZ(origin, point).ToString("0.0") + "m away");
                        return point;
                    }
                }
            }
            Diagnostics.Log("Innangard[combat-water]: " + _controller.PanelName + " could not project nearby dry footing");
            return null;
        }

        /// <summary>
        /// Turns the body toward the target at up to 240 degrees a second, which at dt 0.02 is 4.8
        /// degrees a tick. The look direction uses RangedAim with a bow, so the aim can differ from
        /// where the body faces.
        /// </summary>
        private void FaceCombatTarget(float dt, Vector3 target, bool usingBow)
        {
            Vector3 toTarget = target - transform.position;
            toTarget.y = 0f;
            if (toTarget.sqrMagnitude > 0.01f)
            {
                toTarget.Normalize();
                transform.rotation = Quaternion.RotateTowards(
                    transform.rotation, Quaternion.LookRotation(toTarget), 240f * dt);
                m_character.SetLookDir(usingBow ? RangedAim() : toTarget, 0f);
            }
        }

        /// <summary>
        /// Logs only when the branch changes, so a branch repeated every tick writes one line.
        /// </summary>
        private void NoteCombatBranch(string branch)
        {
            if (!Diagnostics.Enabled || _lastCombatBranch == branch)
            {
                return;
            }
            Diagnostics.Log("Innangard[combat]: " + _controller.PanelName + " switched from " + (_lastCombatBranch ?? "nothing") + " to " + branch);
            _lastCombatBranch = branch;
        }

        // Moves towards the point and, when the regular steering has not set a move
        // direction this beat, heads straight for it instead of turning on the spot first.
        private void MoveAwayWithoutTurningFirst(float dt, Vector3 point, float dist, bool run)
        {
            MoveAndAvoid(dt, point, dist, run);
            // A move direction of at least 0.2 in length (0.04 squared) means the regular steering
            // is already moving the body.
            if (m_character.GetMoveDir().sqrMagnitude >= 0.04f)
            {
                return; // MoveToward is steering this beat
            }
            Vector3 to = point - transform.position;
            to.y = 0f;
            if (to.sqrMagnitude < 0.01f)
            {
                return; // already there
            }
            m_character.SetMoveDir(to.normalized);
            m_character.SetRun(run);
        }

        private void ClearBackOff()
        {
            _backOffSince = 0f;
            _hasBackOffPoint = false;
        }

        /// <summary>
        /// The first call starts the clock and returns false. After more than 20 s, and only with a
        /// target present, the target is set aside for 60 s and dropped, and true tells the caller
        /// to stop this tick. For example, with the clock started at t=100, it first returns true
        /// after t=120. Reaching a fighting position in DriveCombatCore resets the clock.
        /// </summary>
        private bool NoLaneTooLong()
        {
            if (_noLaneSince <= 0f)
            {
                _noLaneSince = Time.time;
                return false;
            }
            if (Time.time - _noLaneSince <= 20f || m_targetCreature == null)
            {
                return false;
            }
            Diagnostics.Log(
                "Innangard[chase]: " + _controller.PanelName + " found no shot at " + m_targetCreature.name + " from close by in " +
                20f.ToString("0") + "s; leaving it for a minute");
            _controller.SetAsideFor(m_targetCreature.gameObject, 60f);
            IgnoreForNow(m_targetCreature);
            _noLaneSince = 0f;
            _hasLaneSeekPoint = false;
            _combatCommand = null;
            ClearHostileTarget();
            return true;
        }
    }
}
