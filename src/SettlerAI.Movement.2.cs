/*
 * Moves a settler each AI tick and hands him to MonsterAI's own fighting when he has a target.
 * UpdateAI runs DriveAI, then reshapes the move direction it left in three passes: pacing scales
 * it, crowd spacing bends it, and the ledge guard can zero it. ClearMove resets the walking state
 * that the route walkers and the resume check share, and it keeps an uncrossed door route so a
 * nearby new errand can pick it up. Out of sight, a settler inside the settlement walks a straight
 * line that is checked on a timer, and his body is slid by hand if it stalls.
 */
namespace Innangard
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using UnityEngine;

    internal sealed partial class SettlerAI : MonsterAI
    {
        // A door route dropped by ClearMove is picked up again when the next
        // errand lands close to where the old one was headed.
        private bool TryResumeDroppedDoorRoute(Vector3 point)
        {
            // The remembered route is taken and the field is cleared before any check, so it can
            // be resumed at most once, and every failed check below throws it away.
            DoorRoute dropped = _droppedDoorRoute;
            _droppedDoorRoute = null;
            // Rejects the route if it was dropped more than 4s ago, is past its own expiry, or has
            // no approach list, or if the new point is more than 4m across or more than
            // ArrivalHeight up or down from the old target. Example: dropped at t=10 and called at
            // t=13.5 with a point 3m away on the same level resumes; at t=14.5 it returns false.
            if (dropped == null || dropped.Door == null ||
                Time.time - _droppedDoorRouteAt > 4f || Time.time > dropped.ExpiresAt ||
                dropped.Approach == null ||
                Utils.DistanceXZ(point, _droppedDoorRouteFor) > 4f ||
                Mathf.Abs(point.y - _droppedDoorRouteFor.y) > ArrivalHeight)
            {
                return false;
            }

            _doorRoute = dropped;
            _recoveryRoute = null;
            _pathFailing = false;
            // Resumes at the approach waypoint already reached; once the index has run past the
            // list, he heads for the door's entry instead.
            _moveTarget = dropped.ApproachIndex < dropped.Approach.Count
                ? dropped.Approach[dropped.ApproachIndex]
                : dropped.Entry;
            // Door waypoints use this fixed tight stop distance rather than the errand's own.
            _stopDistance = 0.45f;
            _run = _requestedRun;
            // Progress tracking restarts against the resumed waypoint, so time spent before the
            // drop does not count as a stall.
            ResetProgress(_moveTarget.Value);
            Diagnostics.Navigation(
                "Innangard[ai]: " + NavigationActor + " keeps the route through " + dropped.Door.name +
                " - the errand moved " +
                string.Format("{0:0.0}m to the next thing in the same place", Utils.DistanceXZ(point, _droppedDoorRouteFor)));
            return true;
        }

        /// <summary>
        /// Stops all of the settler's own walking and sets _holdPosition. The Engage methods and
        /// the vanilla-drive switches call it, so a route is never left running under MonsterAI's
        /// control.
        /// </summary>
        internal void ClearMove()
        {
            _onLadderLeg = false;
            if (NavigationDiagnostics.Enabled && _moveTarget.HasValue)
            {
                _diagClears++;
                TraceNavigation(
                    "clear",
                    "requested=" + NavigationDiagnostics.P(_requestedTarget) +
                    " waypoint=" + NavigationDiagnostics.P(_moveTarget),
                    0.5f);
            }
            // A door route that has not been crossed yet is remembered, so
            // that a new errand to nearly the same place can resume it.
            if (_doorRoute != null && _requestedTarget.HasValue && !_doorRoute.Crossing)
            {
                // The requested target is stored, not the current waypoint, because
                // TryResumeDroppedDoorRoute compares the next errand's point against it.
                _droppedDoorRoute = _doorRoute;
                _droppedDoorRouteFor = _requestedTarget.Value;
                _droppedDoorRouteAt = Time.time;
            }

            // The door route must be saved above before _doorRoute is cleared here, or there would
            // be nothing to resume.
            _requestedTarget = null;
            _moveTarget = null;
            _doorRoute = null;
            _recoveryRoute = null;
            _pathFailing = false;
            // Stays set until something clears it; DriveWithVanillaAI does so straight after its
            // own ClearMove.
            _holdPosition = true;
            ResetProgress(null);
            ResetBodyTracking();
        }

        // ---- vanilla MonsterAI drive (combat only) --------------------
        //
        // While a settler has a target creature, MonsterAI's own update
        // handles the fight; otherwise this class moves him.
        //
        internal Character HostileTarget { get { return m_targetCreature; } }

        /// <summary>
        /// A dead target counts as none, even though m_targetCreature stays set until
        /// ClearHostileTarget runs.
        /// </summary>
        internal bool HasHostileTarget()
        {
            return m_targetCreature != null && !m_targetCreature.IsDead();
        }

        internal void DriveWithVanillaAI(GameObject followTarget, float alertRange)
        {
            // ClearMove runs only on the first call of a stretch; the flag keeps repeated calls
            // from wiping state every tick.
            if (!_vanillaDriven)
            {
                ClearMove();
                _vanillaDriven = true;
            }

            _holdPosition = false;
            // The alert range is refreshed on every call, so a changed range takes effect while
            // driving is already on.
            m_alertRange = alertRange;

            // Only a new target is handed to SetFollowTarget.
            if (GetFollowTarget() != followTarget)
            {
                SetFollowTarget(followTarget);
            }
        }

        internal void StopDrivingWithVanillaAI()
        {
            // Does nothing unless vanilla driving is on. The follow target is dropped before
            // ClearMove so MonsterAI stops following as his own movement resets.
            if (_vanillaDriven)
            {
                _vanillaDriven = false;
                SetFollowTarget(null);
                ClearMove();
            }
        }

        internal void StaggerTargetScan(float phase)
        {
            // Spreads target scans across settlers: the clamped phase maps to a 0 to 0.45s delay,
            // so phase 0.5 puts the next scan 0.225s from now.
            _nextTargetScan = Time.time + Mathf.Clamp01(phase) * 0.45f;
        }

        // MonsterAI keeps its target until something takes it away; this
        // drops it and the alert state with it.
        internal void ClearHostileTarget()
        {
            // Reported only for hunters and at most once every 4s; the stack trace shows which
            // caller took the target away.
            if (m_targetCreature != null && Diagnostics.Enabled &&
                _controller != null && _controller.CurrentRole == SettlerRole.Hunter &&
                Time.time >= _nextChaseReport)
            {
                _nextChaseReport = Time.time + 4f;
                Diagnostics.Log("Innangard[chase]: " + _controller.PanelName + " lost " + m_targetCreature.name +
                    " to:" + Environment.NewLine + Environment.StackTrace);
            }
            m_targetCreature = null;
            m_targetStatic = null;
            // Leaving the alert state set would keep him acting alerted without a target.
            SetAlerted(false);
        }

        // Turns on whoever is hitting him, if that is an enemy or a raiding
        // player threat.
        internal void EngageAttacker(Character attacker)
        {
            if (attacker == null || attacker.IsDead())
            {
                return;
            }

            // He fights back against an enemy by BaseAI's faction rules or a player the controller
            // treats as a raid threat; any other attacker is ignored.
            if (BaseAI.IsEnemy(m_character, attacker) ||
                (_controller != null && _controller.IsRaidPlayerThreat(attacker)))
            {
                // A creature protected at his own settlement is left alone.
                if (_controller != null && TamingSanctuary.ProtectedAt(attacker, _controller.HomePosition))
                {
                    return;
                }

                // The target is set before ClearMove. ClearMove leaves the target fields alone, so
                // the fight continues while his errand walking stops.
                EngageTarget(attacker);
                ClearMove();
            }
        }

        // An animal chosen for its quarry is not an enemy of the settlement's
        // tribe, so it is set as the target directly.
        internal void EngagePrey(Character prey)
        {
            if (prey == null || prey.IsDead())
            {
                return;
            }

            // Logged only when the quarry is new, so repeated calls for the same animal stay
            // quiet.
            if (Diagnostics.Enabled && m_targetCreature != prey)
            {
                Diagnostics.Log("Innangard[chase]: " + (_controller?.PanelName ?? "?") + " took " + prey.name + " as its quarry");
            }
            EngageTarget(prey);
            ClearMove();
        }

        private void EngageTarget(Character target)
        {
            // The anchor is recorded only when the target changes, so re-engaging the same
            // creature keeps the spot where the fight began.
            if (m_targetCreature != target)
            {
                _engagementAnchor = transform.position;
            }
            m_targetCreature = target;
            m_targetStatic = null;
            m_lastKnownTargetPos = target.transform.position;
            // Zeroing the sensed timer makes MonsterAI treat the target as just seen, at the
            // position stored above.
            m_timeSinceSensedTargetCreature = 0f;
            SetAlerted(true);
        }

        // MoveTo timed separately so the breakdown shows it apart from the
        // vanilla UpdateAI.
        private bool TimedMoveTo(float dt, Vector3 point, float stopDistance, bool run)
        {
            using (AiPhases.Scope phase = AiPhases.Measure("vanilla.MoveTo"))
            {
                return base.MoveTo(dt, point, stopDistance, run);
            }
        }

        private bool VanillaUpdate(float dt)
        {
            using (AiPhases.Scope phase = AiPhases.Measure("vanilla"))
            {
                return base.UpdateAI(dt);
            }
        }

        /// <summary>
        /// The order matters: pacing scales the direction DriveAI chose, crowd spacing bends what
        /// is left, and the ledge guard runs last so its stop cannot be undone. The direction is
        /// captured after each of the first two stages only when navigation tracing is on.
        /// </summary>
        public override bool UpdateAI(float dt)
        {
            bool tracing = NavigationDiagnostics.Enabled;
            long startedAt = tracing ? System.Diagnostics.Stopwatch.GetTimestamp() : 0;
            if (tracing)
            {
                AiPhases.Reset();
            }

            bool result;
            // Each stage is timed twice, once under the shared update bucket and once under its
            // own.
            using (Perf.Measure("ai.update")) using (Perf.Measure("ai.update/drive")) { result = DriveAI(dt); }
            Vector3 decided = tracing && m_character != null
                ? m_character.GetMoveDir()
                : Vector3.zero;
            using (Perf.Measure("ai.update")) using (Perf.Measure("ai.update/pacing")) { ApplyPacing(); }
            Vector3 slowed = tracing && m_character != null
                ? m_character.GetMoveDir()
                : Vector3.zero;
            using (Perf.Measure("ai.update")) using (Perf.Measure("ai.update/crowd")) { ApplyCrowdSpacing(); }
            using (Perf.Measure("ai.update")) using (Perf.Measure("ai.update/ledge")) { ApplyLedgeGuard(); }

            if (tracing)
            {
                CaptureNavigation(dt, decided, slowed, startedAt);
            }

            return result;
        }

        private void ApplyPacing()
        {
            // Only the owner of the network object adjusts movement.
            if (m_character == null || m_nview == null ||
                !m_nview.IsValid() || !m_nview.IsOwner() || _controller == null)
            {
                return;
            }

            Vector3 moving = m_character.GetMoveDir();
            float speed = moving.magnitude;
            if (speed < 0.05f)
            {
                // _movingSince marks when the current bout of walking began; stopping clears it so
                // the next start ramps up again.
                _movingSince = -1f;
                return;
            }
            if (_movingSince < 0f)
            {
                _movingSince = Time.time;
            }

            // These exemptions come after the _movingSince bookkeeping, so the walking timer keeps
            // running while pacing is skipped.
            if (HasHostileTarget() || _controller.PacingExempt ||
                _doorRoute != null || !_requestedTarget.HasValue)
            {
                return;
            }

            float distance = Utils.DistanceXZ(transform.position, _requestedTarget.Value);
            // Running is turned off within 8m of the errand's target.
            if (m_character.IsRunning() && distance < 8f)
            {
                m_character.SetRun(false);
            }

            // Two slow-downs, taking the smaller: near the target (within 2.5m) and just after
            // starting (within GetsGoingOver seconds), each easing from 0.55 to 1. Example: 1.25m
            // away gives Lerp(0.55, 1, 0.5) = 0.775.
            float desired = 1f;
            if (distance < 2.5f)
            {
                desired = Mathf.Min(desired, Mathf.Lerp(0.55f, 1f, distance / 2.5f));
            }
            float walking = Time.time - _movingSince;
            if (walking < GetsGoingOver)
            {
                desired = Mathf.Min(desired, Mathf.Lerp(0.55f, 1f, walking / GetsGoingOver));
            }
            if (desired >= 0.999f)
            {
                return;
            }

            // Slowing never goes below the smaller of his speed and 0.55. Example: speed 1 with
            // factor 0.775 gives 0.775; speed 0.4 with factor 0.6 gives max(0.4, 0.24) = 0.4, so
            // speeds already at or below 0.55 are not reduced.
            m_character.SetMoveDir(moving.normalized * Mathf.Max(Mathf.Min(speed, 0.55f), speed * desired));
        }

        private void ApplyCrowdSpacing()
        {
            if (m_character == null || m_nview == null ||
                !m_nview.IsValid() || !m_nview.IsOwner())
            {
                return;
            }
            // The door procedure owns direction while he is in a gate's jambs:
            // a push for the guy standing beside him would send him the wrong
            // way through the opening.
            if (_doorRoute != null)
            {
                return;
            }

            // Spacing falls back to 1.5m without the config entry; 0.05 or less turns the pass
            // off, as does being mid-attack.
            float spacing = InnConfig.CrowdSpacing != null ? InnConfig.CrowdSpacing.Value : 1.5f;
            if (spacing <= 0.05f || m_character.InAttack())
            {
                return;
            }

            Vector3 desired = m_character.GetMoveDir();
            float speed = desired.magnitude;
            if (speed < 0.05f)
            {
                return;
            }

            Vector3 heading = desired / speed;
            Vector3 here = transform.position;
            Vector3 push = Vector3.zero;
            // The squared reach lets most settlers be rejected without a square root.
            float reach = spacing * spacing;

            // The push is added to the heading rather than replacing it, so he
            // keeps making way towards his target while stepping around others.
            IEnumerable<SettlerController> others = InnConfig.ResidentsPassThrough
                ? Enumerable.Empty<SettlerController>()
                : SettlerController.Instances;
            foreach (SettlerController other in others)
            {
                if (other == null || other.gameObject == gameObject)
                {
                    continue;
                }
                Vector3 theirSpot = other.Position;
                float dx = theirSpot.x - here.x;
                float dz = theirSpot.z - here.z;
                // The cheap distance test comes before the validity checks, so far settlers cost
                // only a subtraction.
                if (dx * dx + dz * dz >= reach)
                {
                    continue;
                }
                if (!other.IsValidSettler || other.IsRespawning)
                {
                    continue;
                }
                AddCrowdPush(ref push, here, theirSpot, spacing, 1f);
            }

            // Players are given more room and a stronger push than other
            // settlers.
            foreach (Player player in Player.GetAllPlayers())
            {
                if (player == null || player.IsDead())
                {
                    continue;
                }
                AddCrowdPush(ref push, here, player.transform.position, spacing + PlayerSpacingBonus, 1.6f);
            }
            if (push.sqrMagnitude < 0.0001f)
            {
                return;
            }

            // Steering that would turn him around is never allowed.
            if (Vector3.Dot(push.normalized, heading) < -0.8f)
            {
                // Straight against him: sidestep instead.
                push = Vector3.Cross(Vector3.up, heading) * push.magnitude;
            }

            // The summed push is capped at MaxCrowdDeflection before it is added to the unit
            // heading, and the original speed is restored at the end, so crowding changes only his
            // direction.
            Vector3 steered = heading + Vector3.ClampMagnitude(push, MaxCrowdDeflection);
            if (steered.sqrMagnitude < 0.0001f)
            {
                return;
            }

            if (Diagnostics.Enabled && Time.time >= _nextCrowdReport)
            {
                _nextCrowdReport = Time.time + 5f;
                Diagnostics.Log(
                    "Innangard[crowd]: " + _controller?.PanelName + " was deflected " +
                    Vector3.Angle(heading, steered).ToString("0") + " degrees making room (push " +
                    push.magnitude.ToString("0.00") + ", cap " + MaxCrowdDeflection.ToString("0.00") +
                    ", spacing " + spacing.ToString("0.0") + "m)");
            }

            m_character.SetMoveDir(steered.normalized * speed);
        }

        // One pusher's pull on him, built up rather than overwritten; the
        // total is capped by `MaxCrowdDeflection`.
        private static void AddCrowdPush(
            ref Vector3 push, Vector3 here, Vector3 other, float spacing, float weight)
        {
            // Anyone more than 1.6m above or below is treated as being on another level and
            // ignored; the rest is measured flat.
            Vector3 away = here - other;
            if (Mathf.Abs(away.y) > 1.6f)
            {
                return;
            }
            away.y = 0f;

            float distance = away.magnitude;
            if (distance >= spacing)
            {
                return;
            }

            if (distance < 0.05f)
            {
                // Stacked almost exactly: there is no direction to be pushed
                // away along, so settle on a fixed one.
                push += new Vector3(0.7071f, 0f, 0.7071f) * weight;
                return;
            }

            // The push falls off linearly to zero at the spacing edge. Example: spacing 1.5,
            // distance 0.75, weight 1 adds 0.5 along the direction away from the other.
            push += (away / distance) * (weight * (1f - distance / spacing));
        }

        private void ApplyLedgeGuard()
        {
            // Runs only while _pathFailing is set, on the ground, and off any door, recovery or
            // ladder leg. Both walkers below clear that flag, so the guard covers only fallback
            // movement without a working route.
            if (m_character == null || m_nview == null ||
                !m_nview.IsValid() || !m_nview.IsOwner() ||
                _controller == null || HasHostileTarget() || _doorRoute != null || _recoveryRoute != null || !_pathFailing ||
                _onLadderLeg || !m_character.IsOnGround() || _vanillaDriven ||
                _controller.CurrentRole == SettlerRole.Follower ||
                _controller.ActiveFollowTarget != null)
            {
                return;
            }

            Vector3 desired = m_character.GetMoveDir();
            desired.y = 0f;
            if (desired.sqrMagnitude < 0.05f * 0.05f)
            {
                return;
            }

            Vector3 from = transform.position;
            // A ladder is how we get up and down it.
            if (CivilPathPlanner.OnStepLadder(from))
            {
                return;
            }
            // Probes 1m ahead along the flat move direction.
            Vector3 ahead = from + desired.normalized * 1f;
            if (CivilPathPlanner.OnStepLadder(ahead))
            {
                return;
            }

            // The ray starts 0.6m above his feet at the probe point and reaches LedgeDrop + 0.6
            // down, so a hit means ground no more than LedgeDrop below his current height.
            int hits = Physics.RaycastNonAlloc(
                new Vector3(ahead.x, from.y + 0.6f, ahead.z),
                Vector3.down, LedgeHits, LedgeDrop + 0.6f,
                CivilPathPlanner.ObstacleMask, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < hits; i++)
            {
                Collider hit = LedgeHits[i].collider;
                // Colliders belonging to a character do not count as ground, so a creature
                // standing at the edge cannot hide the drop.
                if (hit != null && hit.GetComponentInParent<Character>() == null)
                {
                    return;
                }
            }

            // No ground within reach, so he stops for this tick; DriveAI sets a new direction on
            // the next tick.
            m_character.SetMoveDir(Vector3.zero);
            if (Diagnostics.Enabled && Time.time >= _nextLedgeReport)
            {
                _nextLedgeReport = Time.time + 5f;
                Diagnostics.Log(
                    "Innangard[ai]: " + NavigationActor + " stopped at a drop of more than " +
                    LedgeDrop.ToString("0.0") + "m with no route over it, at " +
                    from.x.ToString("0.0") + "," + from.y.ToString("0.0") + "," + from.z.ToString("0.0"));
            }
        }

        private void WalkTheRoute(float dt, Vector3 goingTo, float away)
        {
            using (AiPhases.Scope phase = AiPhases.Measure("walk.route"))
            {
                WalkTheRouteCore(dt, goingTo, away);
            }
        }

        private void WalkTheRouteCore(float dt, Vector3 goingTo, float away)
        {
            _pathFailing = false;
            NoteDriver(2);

            // Door approaches and recovery routes have to be hit precisely;
            // anything else counts as reached within 0.4m.
            float arrivalDistance = (_doorRoute != null && !_doorRoute.Crossing) || _recoveryRoute != null ? 0.04f : 0.4f;
            // Height counts for arrival too, because people stand on things.
            if (away <= Mathf.Max(_stopDistance, arrivalDistance) &&
                Mathf.Abs(goingTo.y - transform.position.y) <= ArrivalHeight)
            {
                StopMoving();
                return;
            }

            // On door or recovery routes, or within 3m, he steers straight at the point instead of
            // avoiding obstacles. If the point is directly above or below him, he falls through to
            // MoveAndAvoid.
            if (_doorRoute != null || _recoveryRoute != null || away <= 3f)
            {
                // Level with the target for the turn too.
                Vector3 keepFacing = goingTo - transform.position;
                keepFacing.y = 0f;
                if (keepFacing.sqrMagnitude > 0.0001f)
                {
                    MoveTowards(keepFacing.normalized, _run);
                    return;
                }
            }

            MoveAndAvoid(dt, goingTo, _stopDistance, _run);
        }

        // ---- unwatched walking ----------------------------------------
        //
        // Out of sight the settler is only walked straight when the direct
        // line to the target is clear.
        private bool CanWalkUnwatched(Vector3 goingTo)
        {
            using (AiPhases.Scope phase = AiPhases.Measure("walk.canUnwatched"))
            {
                return CanWalkUnwatchedCore(goingTo);
            }
        }

        private bool CanWalkUnwatchedCore(Vector3 goingTo)
        {
            // Direct walking is refused while on a special route, while watched, when either end
            // is outside the settlement, or when the height gap exceeds ArrivalHeight; the blocked
            // timer resets so a later block starts fresh.
            if (_controller == null || _doorRoute != null || _recoveryRoute != null
                || SettlerSimulation.Watched(_controller)
                || !_controller.InSettlementArea(transform.position)
                || !_controller.InSettlementArea(_requestedTarget ?? goingTo)
                || Mathf.Abs((_requestedTarget ?? goingTo).y - transform.position.y) > ArrivalHeight)
            {
                _unwatchedBlockedSince = 0f;
                return false;
            }
            Vector3 requested = _requestedTarget ?? goingTo;
            if (m_character == null)
            {
                return false;
            }
            // The costly path check reruns every 0.5s, or sooner if he moved 0.45m or the target
            // moved 0.5m; otherwise the cached answer is returned.
            if (Time.time >= _nextUnwatchedRouteCheck ||
                Utils.DistanceXZ(transform.position, _unwatchedRouteCheckFrom) >= 0.45f ||
                Utils.DistanceXZ(requested, _unwatchedRouteCheckTarget) >= 0.5f)
            {
                bool targetChanged = Utils.DistanceXZ(requested, _unwatchedRouteCheckTarget) >= 0.5f;
                _nextUnwatchedRouteCheck = Time.time + 0.5f;
                _unwatchedRouteCheckFrom = transform.position;
                _unwatchedRouteCheckTarget = requested;
                float distance = Utils.DistanceXZ(transform.position, requested);
                Vector3 dir = requested - transform.position;
                dir.y = 0f;
                // The checked line stops short by ArrivalRadius or half the distance, whichever is
                // smaller, and its height is interpolated to match. Example: 10m away with an
                // arrival of 1 checks up to 9m, at 90% of the height change.
                float arrival = Mathf.Min(ArrivalRadius, distance * 0.5f);
                Vector3 finalPoint = requested - (dir.sqrMagnitude > 0.001f ? dir.normalized * arrival : Vector3.zero);
                finalPoint.y = distance > 0.001f
                    ? Mathf.Lerp(transform.position.y, requested.y, (distance - arrival) / distance)
                    : transform.position.y;
                Collider blocker;
                _unwatchedRouteCheckClear = RouteTurn.IsPathClear(m_character, transform.position, finalPoint, out blocker, false);
                // The blocked time is stamped on the first failure or when the target changed, and
                // cleared once the line is clear.
                if (_unwatchedRouteCheckClear)
                {
                    _unwatchedBlockedSince = 0f;
                }
                else if (targetChanged || _unwatchedBlockedSince <= 0f)
                {
                    _unwatchedBlockedSince = Time.time;
                }
                if (!_unwatchedRouteCheckClear &&
                    NavigationDiagnostics.Permit("unwatched-direct:" + GetInstanceID(), 3f))
                {
                    TraceNavigation(
                        "unwatched-direct-blocked",
                        "target=" + NavigationDiagnostics.V(requested) +
                        " blocker=" + DoorPassage.Describe(blocker),
                        0f);
                }
            }
            return _unwatchedRouteCheckClear;
        }

        private void WalkUnwatched(float dt, Vector3 goingTo, float away)
        {
            using (AiPhases.Scope phase = AiPhases.Measure("walk.unwatched"))
            {
                WalkUnwatchedCore(dt, goingTo, away);
            }
        }

        private void WalkUnwatchedCore(float dt, Vector3 goingTo, float away)
        {
            _pathFailing = false;
            // A looser 0.5m arrival than routed walking.
            if (away <= Mathf.Max(_stopDistance, 0.5f))
            {
                StopMoving();
                _unwatchedStuckSince = 0f;
                return;
            }
            Vector3 dir = goingTo - transform.position;
            dir.y = 0f;
            if (dir.sqrMagnitude < 0.0001f)
            {
                return;
            }
            MoveTowards(dir.normalized, false);
            // If the body has not moved for a while, slide it along the line
            // by hand, staying inside the settlement and above the ground.
            if (Utils.DistanceXZ(transform.position, _unwatchedWasAt) > 0.4f)
            {
                _unwatchedWasAt = transform.position;
                _unwatchedStuckSince = 0f;
                return;
            }
            // The first stalled tick only stamps the time and position.
            if (_unwatchedStuckSince <= 0f)
            {
                _unwatchedStuckSince = Time.time;
                _unwatchedWasAt = transform.position;
                return;
            }
            // He gets 1.5s of normal walking before the body is moved by hand.
            if (Time.time - _unwatchedStuckSince < 1.5f)
            {
                return;
            }
            // The step is walk speed times dt (2 when unset), capped at the remaining distance so
            // he never overshoots. Example: speed 2 and dt 0.05 give 0.1m.
            Vector3 nextPosition = transform.position + dir.normalized * Mathf.Min((m_character != null && m_character.m_walkSpeed > 0f ? m_character.m_walkSpeed : 2f) * dt, away);
            // No slide happens unless both the current and next positions lie inside the
            // settlement.
            if (_controller == null || !_controller.InSettlementArea(transform.position) || !_controller.InSettlementArea(nextPosition))
            {
                return;
            }
            Character character = m_character;
            Vector3 safe = nextPosition;
            // The ground height only raises the point, so a slide never sinks him below the
            // terrain.
            if (ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(safe, out float groundY) && groundY > safe.y)
            {
                safe.y = groundY;
            }
            transform.position = safe;
            // The rigidbody is moved and stilled too, so physics does not carry him back to where
            // he was stuck.
            if (character != null && character.m_body != null)
            {
                character.m_body.position = safe;
                character.m_body.linearVelocity = Vector3.zero;
            }
            _unwatchedWasAt = safe;
            if (Time.time >= _nextUnwatchedReport)
            {
                _nextUnwatchedReport = Time.time + 30f;
                Diagnostics.Navigation(
                    "Innangard[sim]: " + NavigationActor + " was against something out of sight; sliding it along the line");
            }
        }

        private bool GoingNowhere(Vector3 goingTo)
        {
            using (AiPhases.Scope phase = AiPhases.Measure("check.goingNowhere"))
            {
                return GoingNowhereCore(goingTo);
            }
        }

        /// <summary>
        /// Stuck means no progress for more than 1.1s or stalling against a structure near the
        /// requested target; standing at the target overrides both.
        /// </summary>
        private bool GoingNowhereCore(Vector3 goingTo)
        {
            // Standing on the target is done, not stuck.
            if (StandingAtTarget())
            {
                return false;
            }

            return Time.time - _progressTime > 1.1f || StalledAgainstStructure(_requestedTarget ?? goingTo);
        }

        private void ApplyCombatPolicy()
        {
            if (_controller == null)
            {
                return;
            }

            // Stale targets are dropped first, so whichever policy runs sees a current target. The
            // policies are tried in priority order: follower, then settlement defence, then
            // hunter, then ordinary resident, and only the first that applies runs.
            LetGoOfStaleTargets();

            if (_controller.CurrentRole == SettlerRole.Follower)
            {
                ApplyFollowerCombatPolicy();
                return;
            }
            if (_controller.MayJoinDefence)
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
    }
}
