/*
 * Handles a settler's movement requests and the per-frame adjustments made to its walking. MoveTo
 * puts a target on the ground, checks it, and decides whether it repeats the previous request or
 * starts a new one. A repeat inside tolerance keeps any door or recovery route in progress; a new
 * request drops the routes and resets progress tracking. ClearMove drops everything but sets aside
 * a door route that is not mid-crossing, and the next MoveTo can pick it up again through
 * TryResumeDroppedDoorRoute. UpdateAI runs DriveAI, then rewrites the character's move direction
 * in a fixed order: pacing, crowd spacing (or passing round a player), then the ledge guard, each
 * only on the network owner.
 */
using System;
using System.Diagnostics;
using System.Linq;
using UnityEngine;

namespace Innangard
{
    internal sealed partial class SettlerAI : MonsterAI
    {
        internal void MoveTo(Vector3 point, float stopDistance, bool run)
        {
            // Low targets are lifted onto the ground. With point.y 5 and ground found at 12 the
            // target becomes 12. With no ground height and the settler at y 30, it becomes 30, the
            // larger of the two.
            if (point.y < 20f)
            {
                float g;
                point.y = ZoneSystem.instance != null
                          && ZoneSystem.instance.GetGroundHeight(point, out g)
                          && g > point.y
                    ? g
                    : Mathf.Max(point.y, this.transform.position.y);
            }

            // A rejected target ends the request through ClearMove, which also sets the body to
            // hold position and may set aside a door route for later.
            if (!IsPlausibleNavigationTarget(point))
            {
                // Rejected targets are only reported with diagnostics on, and at most once per
                // 10 seconds.
                if (NavigationDiagnostics.Enabled && Time.time >= this._nextInvalidTargetReport)
                {
                    this._nextInvalidTargetReport = Time.time + 10f;
                    var staticTarget = this.m_targetStatic == null
                        ? "none"
                        : NavigationDiagnostics.Q(this.m_targetStatic.name) + "@" + NavigationDiagnostics.V(this.m_targetStatic.transform.position);
                    var hostile = this.m_targetCreature == null
                        ? "none"
                        : NavigationDiagnostics.Q(this.m_targetCreature.name) + "@" + NavigationDiagnostics.V(this.m_targetCreature.transform.position);
                    // Skips this frame and names up to eight callers as Type.Method joined by '>',
                    // so the report shows which code asked for the bad target.
                    var origin = string.Join(">", new StackTrace(1, false).GetFrames().Take(8)
                        .Select(frame =>
                        {
                            var method = frame.GetMethod();
                            return method == null ? "?" : (method.DeclaringType?.Name ?? "?") + "." + method.Name;
                        }));
                    NavigationDiagnostics.Event("target-rejected",
                        "actor=" + NavigationDiagnostics.Q(this.NavigationActor)
                        + " current=" + NavigationDiagnostics.V(this.transform.position)
                        + " target=" + NavigationDiagnostics.V(point)
                        + " staticTarget=" + staticTarget + " hostileTarget=" + hostile
                        + " lastKnown=" + NavigationDiagnostics.V(this.m_lastKnownTargetPos)
                        + " origin=" + NavigationDiagnostics.Q(origin));
                }
                ClearMove();
                return;
            }
            // Routed means a physical door route or recovery route is being walked right now.
            bool routed = this._doorRoute != null || this._recoveryRoute != null;
            // With no earlier request the shift is float.MaxValue, so sameRequest is false and
            // everything below treats the target as new.
            float requestShift = this._requestedTarget.HasValue
                ? Vector3.Distance(this._requestedTarget.Value, point) : float.MaxValue;
            // The tolerance is wider while routed: a target that drifts 2 m keeps a door route
            // alive, but without a route it counts as a new request. ChaseStillBeyondDoor can also
            // accept a larger shift.
            bool sameRequest = this._requestedTarget.HasValue
                && (requestShift <= (routed ? 4f : 1.25f)
                    || ChaseStillBeyondDoor(this._requestedTarget.Value, point, requestShift));
            TraceNavigationRequest(point, stopDistance, run, requestShift, sameRequest, routed);
            // The requested fields are stored before any early return. The routed branch and the
            // resume path both rely on them, and TryResumeDroppedDoorRoute reads _requestedRun.
            this._requestedTarget = point;
            this._requestedStopDistance = stopDistance;
            this._requestedRun = run;
            // Resuming is only tried when no route is active. On success the resumed route has
            // already set the waypoint, stop distance and pace.
            if (!routed && this.TryResumeDroppedDoorRoute(point))
            {
                this._holdPosition = false;
                return;
            }
            // When routed and the request is the same, the route and its current waypoint are left
            // untouched; only the requested values above change.
            if (routed && sameRequest) { this._holdPosition = false; return; }
            if (routed)
                Diagnostics.Navigation($"Innangard[ai]: {this.NavigationActor} cancelled physical "
                    + $"route because target shifted {requestShift:0.0}m");
            // Every remaining case walks straight at the new point, so any route is dropped.
            this._doorRoute = null;
            this._recoveryRoute = null;
            // Progress and body tracking are reset only for a new target or when nothing was
            // moving. A nudge of the same target keeps what has been tracked so far.
            // _navFirstUntil opens a one-second window from now.
            if (!this._moveTarget.HasValue || !sameRequest)
            {
                this._pathFailing = false;
                this._onLadderLeg = false;
                ResetProgress(point);
                ResetBodyTracking();
                this._nextNavRouteAsk = 0f;
                this._navFirstUntil = Time.time + 1f;
            }
            this._moveTarget = point;
            this._stopDistance = stopDistance;
            this._run = run;
            this._holdPosition = false;
        }

        /// <summary>
        /// Reuses a door route set aside by ClearMove when the new errand lands near the old one.
        /// All of these must hold: the door still exists, the route was set aside within
        /// DroppedDoorRouteSeconds, it has not passed ExpiresAt, and it has approach points. The
        /// new point must also be within 4 m on the ground plane and within ArrivalHeight in height
        /// of the target the route served.
        /// </summary>
        private bool TryResumeDroppedDoorRoute(Vector3 point)
        {
            var route = this._droppedDoorRoute;
            // The stored route is cleared before the checks, so it can be used at most once and a
            // rejected one is not tried again.
            this._droppedDoorRoute = null;
            if (route == null || route.Door == null
                || Time.time - this._droppedDoorRouteAt > DroppedDoorRouteSeconds || Time.time > route.ExpiresAt
                || route.Approach == null
                || Utils.DistanceXZ(point, this._droppedDoorRouteFor) > 4f
                || Mathf.Abs(point.y - this._droppedDoorRouteFor.y) > ArrivalHeight) return false;
            this._doorRoute = route;
            this._recoveryRoute = null;
            this._pathFailing = false;
            // Resumes at the current approach point, or at the entry once every approach point has
            // been passed. The 0.45 m stop distance lets the route advance point by point.
            this._moveTarget = route.ApproachIndex < route.Approach.Count
                ? route.Approach[route.ApproachIndex] : route.Entry;
            this._stopDistance = 0.45f;
            this._run = this._requestedRun;
            ResetProgress(this._moveTarget.Value);
            Diagnostics.Navigation($"Innangard[ai]: {this.NavigationActor} keeps the route through "
                + $"{route.Door.name} - the errand moved "
                + $"{Utils.DistanceXZ(point, this._droppedDoorRouteFor):0.0}m to the next thing "
                + "in the same place");
            return true;
        }

        /// <summary>
        /// Ends the current movement and sets the body to hold position. Route and progress state
        /// are reset, but hostile targets are left alone.
        /// </summary>
        internal void ClearMove()
        {
            this._onLadderLeg = false;
            if (NavigationDiagnostics.Enabled && this._moveTarget.HasValue)
            {
                this._diagClears++;
                TraceNavigation("clear",
                    "requested=" + NavigationDiagnostics.P(this._requestedTarget)
                    + " waypoint=" + NavigationDiagnostics.P(this._moveTarget), 0.5f);
            }
            // Only a door route with a requested target that is not in the middle of its crossing
            // is set aside; a crossing route is simply dropped.
            if (this._doorRoute != null && this._requestedTarget.HasValue
                && !this._doorRoute.Crossing)
            {
                this._droppedDoorRoute = this._doorRoute;
                this._droppedDoorRouteFor = this._requestedTarget.Value;
                this._droppedDoorRouteAt = Time.time;
            }
            this._requestedTarget = null;
            this._moveTarget = null;
            this._doorRoute = null;
            this._recoveryRoute = null;
            this._pathFailing = false;
            this._holdPosition = true;
            ResetProgress(null);
            ResetBodyTracking();
        }

        internal Character HostileTarget => this.m_targetCreature;
        /// <summary>
        /// A dead target counts as no hostile target, though HostileTarget still returns it.
        /// </summary>
        internal bool HasHostileTarget() => this.m_targetCreature != null && !this.m_targetCreature.IsDead();

        // Handing the body to Valheim's own attacker.
        internal void DriveWithVanillaAI(GameObject followTarget, float alertRange)
        {
            // The own movement is cleared only on the first handover, so calling this every frame
            // does not keep wiping state. The follow target is reassigned only when it changes.
            if (!this._vanillaDriven)
            {
                ClearMove();
                this._vanillaDriven = true;
            }
            this._holdPosition = false;
            this.m_alertRange = alertRange;
            if (this.GetFollowTarget() != followTarget) SetFollowTarget(followTarget);
        }

        internal void StopDrivingWithVanillaAI()
        {
            // Does nothing unless control was handed over. Otherwise it drops the follow target
            // and clears movement, leaving the body holding position.
            if (!this._vanillaDriven) return;
            this._vanillaDriven = false;
            SetFollowTarget(null);
            ClearMove();
        }

        /// <summary>
        /// Phase is clamped to 0..1 and spreads the next scan over up to 0.45 s; a phase of 0.5
        /// schedules it 0.225 s from now.
        /// </summary>
        internal void StaggerTargetScan(float phase)
            => this._nextTargetScan = Time.time + Mathf.Clamp01(phase) * 0.45f;

        internal void ClearHostileTarget()
        {
            // The stack trace of whatever dropped a hunter's target is logged at most once every 4
            // s per settler.
            if (this.m_targetCreature != null && Diagnostics.Enabled && this._controller != null
                && this._controller.CurrentRole == SettlerRole.Hunter
                && Time.time >= this._nextChaseReport)
            {
                this._nextChaseReport = Time.time + 4f;
                Diagnostics.Log($"Innangard[chase]: {this._controller.PanelName} lost {this.m_targetCreature.name} to:{Environment.NewLine}{Environment.StackTrace}");
            }
            this.m_targetCreature = null;
            this.m_targetStatic = null;
            SetAlerted(false);
        }

        internal void EngageAttacker(Character attacker)
        {
            // Null and dead attackers are ignored. So are non-enemies, unless the controller
            // counts them as a raid threat, and attackers protected by the sanctuary around the
            // settler's home position.
            if (attacker == null || attacker.IsDead()) return;
            if (!BaseAI.IsEnemy(this.m_character, attacker)
                && !(this._controller != null && this._controller.IsRaidPlayerThreat(attacker))) return;
            if (this._controller != null && TamingSanctuary.ProtectedAt(attacker, this._controller.HomePosition)) return;
            EngageTarget(attacker);
            // ClearMove runs after engaging and does not touch the target fields, so the new
            // target survives while any errand movement is dropped.
            ClearMove();
        }

        // A hunter's quarry.
        internal void EngagePrey(Character prey)
        {
            if (prey == null || prey.IsDead()) return;
            if (Diagnostics.Enabled && this.m_targetCreature != prey)
                Diagnostics.Log($"Innangard[chase]: {this._controller?.PanelName ?? "?"} took {prey.name} as its quarry");
            EngageTarget(prey);
            ClearMove();
        }

        private void EngageTarget(Character target)
        {
            // The engagement anchor is taken only when the target changes; engaging the same
            // creature again keeps the first anchor.
            if (this.m_targetCreature != target)
                this._engagementAnchor = this.transform.position;
            this.m_targetCreature = target;
            this.m_targetStatic = null;
            this.m_lastKnownTargetPos = target.transform.position;
            this.m_timeSinceSensedTargetCreature = 0f;
            SetAlerted(true);
        }

        private bool TimedMoveTo(float dt, Vector3 point, float stopDistance, bool run)
        {
            // Wraps the base-class movement call so its time is measured as its own phase.
            using var scope = AiPhases.Measure("vanilla.MoveTo");
            return base.MoveTo(dt, point, stopDistance, run);
        }
        private bool VanillaUpdate(float dt)
        {
            using var scope = AiPhases.Measure("vanilla");
            return base.UpdateAI(dt);
        }

        public override bool UpdateAI(float dt)
        {
            // Timing and move-direction captures happen only with navigation diagnostics on;
            // otherwise the directions stay zero and nothing is captured.
            bool timed = NavigationDiagnostics.Enabled;
            long passStart = timed ? Stopwatch.GetTimestamp() : 0L;
            if (timed) AiPhases.Reset();
            bool previous;
            using (Perf.Measure("ai.update"))
            using (Perf.Measure("ai.update/drive")) previous = DriveAI(dt);

            Vector3 moveDir = timed && this.m_character != null ? this.m_character.GetMoveDir() : Vector3.zero;
            // Pacing runs on the direction DriveAI produced. The directions before and after it
            // are read so diagnostics can compare them.
            using (Perf.Measure("ai.update")) using (Perf.Measure("ai.update/pacing")) ApplyPacing();
            Vector3 finalDir = timed && this.m_character != null ? this.m_character.GetMoveDir() : Vector3.zero;
            using (Perf.Measure("ai.update"))
            {
                using (Perf.Measure("ai.update/crowd")) ApplyCrowdSpacing();
                // The ledge guard runs last, so its zeroed direction wins over any crowd
                // deflection made just before.
                using (Perf.Measure("ai.update/ledge")) ApplyLedgeGuard();
            }
            if (timed) CaptureNavigation(dt, moveDir, finalDir, passStart);
            return previous;
        }

        // A body that jumps straight from rest into a walk is stepping off a
        // plinth. A second or so of pickup reads as a man moving off.
        // Ordinary errands pace themselves: walk, and nearing the end walk
        // slower, so one arrives rather than skidding past. Fights, exempt
        // roles and door routes keep their own pace.
        private void ApplyPacing()
        {
            // Pacing only changes the move direction on the owning client.
            if (this.m_character == null || this.m_nview == null || !this.m_nview.IsValid()
                || !this.m_nview.IsOwner() || this._controller == null) return;
            var move = this.m_character.GetMoveDir();
            float len = move.magnitude;
            // Standing still resets the pickup clock, so the next start paces up from rest again.
            if (len < 0.05f) { this._movingSince = -1f; return; }
            if (this._movingSince < 0f) this._movingSince = Time.time;
            // Fights, pacing-exempt roles, door routes and moves with no requested target keep
            // whatever speed DriveAI gave.
            if (HasHostileTarget() || this._controller.PacingExempt || this._doorRoute != null
                || !this._requestedTarget.HasValue) return;
            float away = Utils.DistanceXZ(this.transform.position, this._requestedTarget.Value);
            if (this.m_character.IsRunning() && away < RunsUntil) this.m_character.SetRun(false);
            float scale = 1f;
            // Near the requested target the scale falls linearly toward MinimumPace. Halfway
            // inside EasesOffWithin it is the midpoint of MinimumPace and 1.
            if (away < EasesOffWithin) scale = Mathf.Min(scale, Mathf.Lerp(MinimumPace, 1f, away / EasesOffWithin));
            float since = Time.time - this._movingSince;
            // The pickup works the same way over time: GetsGoingOver after starting, the scale
            // reaches 1. The smaller of the two scales applies.
            if (since < GetsGoingOver) scale = Mathf.Min(scale, Mathf.Lerp(MinimumPace, 1f, since / GetsGoingOver));
            if (scale < 0.999f)
                this.m_character.SetMoveDir(move.normalized * Mathf.Max(Mathf.Min(len, MinimumPace), len * scale));
        }

        // Stops a body that is failing its path at a drop it has no route
        // over. A step ladder under the feet or just ahead is not a drop.
        private void ApplyLedgeGuard()
        {
            // The guard only acts when the path is failing and no route, ladder leg, fight, follow
            // or vanilla control is steering the body, and the body is on the ground.
            if (this.m_character == null || this.m_nview == null || !this.m_nview.IsValid()
                || !this.m_nview.IsOwner() || this._controller == null || HasHostileTarget()
                || this._doorRoute != null || this._recoveryRoute != null
                || !this._pathFailing || this._onLadderLeg || !this.m_character.IsOnGround()
                || this._vanillaDriven || this._controller.CurrentRole == SettlerRole.Follower
                || this._controller.ActiveFollowTarget != null) return;
            var move = this.m_character.GetMoveDir();
            move.y = 0f;
            // 0.0025 is 0.05 squared, so moves with less than 0.05 horizontal intent are ignored.
            if (move.sqrMagnitude < 0.0025f) return;
            var from = this.transform.position;
            if (CivilPathPlanner.OnStepLadder(from)) return;
            const float lookAhead = 1f;
            var ahead = from + move.normalized * lookAhead;
            if (CivilPathPlanner.OnStepLadder(ahead)) return;
            // Casts down from 0.6 m above the feet at a point 1 m ahead, over 2 m, so it finds
            // ground up to 1.4 m below the current feet level.
            int hits = Physics.RaycastNonAlloc(
                new Vector3(ahead.x, from.y + 0.6f, ahead.z), Vector3.down, LedgeHits, 2f,
                CivilPathPlanner.ObstacleMask, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < hits; i++)
            {
                var c = LedgeHits[i].collider;
                // Any collider that is not part of a character counts as footing, and the body may
                // go on.
                if (c != null && c.GetComponentInParent<Character>() == null) return;
            }
            // Only characters or nothing below means a drop, so the move direction is zeroed for
            // this frame.
            this.m_character.SetMoveDir(Vector3.zero);
            if (Diagnostics.Enabled && Time.time >= this._nextLedgeReport)
            {
                this._nextLedgeReport = Time.time + 5f;
                Diagnostics.Log($"Innangard[ai]: {this.NavigationActor} stopped at a drop of more than "
                    + $"{LedgeDrop:0.0}m with no route over it, at {from.x:0.0},{from.y:0.0},{from.z:0.0}");
            }
        }

        // Settlers keep a comfortable distance from each other and from any
        // player. What we apply is a small change of direction, never an
        // offset of position or a change of speed.
        private void ApplyCrowdSpacing()
        {
            if (this.m_character == null || this.m_nview == null || !this.m_nview.IsValid()
                || !this.m_nview.IsOwner()) return;
            // A door route is held to its legs, and a lateral shove steps it
            // off them.
            if (this._doorRoute != null) return;
            // A spacing of 0.05 m or less turns crowding off.
            float spacing = InnConfig.CrowdSpacing != null ? InnConfig.CrowdSpacing.Value : DefaultCrowdSpacing;
            if (spacing <= 0.05f || this.m_character.InAttack()) return;
            var heading = this.m_character.GetMoveDir();
            float intent = heading.magnitude;
            if (intent < 0.05f) return;
            // The direction is normalised here, and the original length is reapplied at the end so
            // speed stays the same.
            heading /= intent;

            var here = this.transform.position;
            // Passing round a player takes priority and replaces the crowd push for this frame.
            if (TryPassRoundPlayer(heading, intent, here)) return;

            var push = Vector3.zero;
            float range2 = spacing * spacing;
            // With residents passing through each other, only players add a push.
            foreach (var other in InnConfig.ResidentsPassThrough
                ? Enumerable.Empty<SettlerController>() : SettlerController.Instances)
            {
                if (other == null || other.gameObject == this.gameObject) continue;
                var p = other.Position;
                float dx = p.x - here.x, dz = p.z - here.z;
                // A cheap squared distance on the ground plane filters neighbours before the
                // validity checks.
                if (dx * dx + dz * dz >= range2) continue;
                if (!other.IsValidSettler || other.IsRespawning) continue;
                AddCrowdPush(ref push, here, p, spacing, 1f);
            }
            foreach (var player in Player.GetAllPlayers())
            {
                if (player == null || player.IsDead()) continue;
                // Players push from further away and with their own weight, on top of the settler
                // spacing.
                AddCrowdPush(ref push, here, player.transform.position, spacing + PlayerSpacingBonus, PlayerPushWeight);
            }
            if (push.sqrMagnitude < 0.0001f) return;

            // Spacing may turn a settler, never send him backwards: a push
            // from dead ahead steers him sideways instead.
            if (Vector3.Dot(push.normalized, heading) < -0.8f)
                push = Vector3.Cross(Vector3.up, heading) * push.magnitude;

            // The push is capped at MaxCrowdDeflection before being added, which limits how far
            // the heading can turn.
            var adjusted = heading + Vector3.ClampMagnitude(push, MaxCrowdDeflection);
            if (adjusted.sqrMagnitude < 0.0001f) return;

            if (Diagnostics.Enabled && Time.time >= this._nextCrowdReport)
            {
                this._nextCrowdReport = Time.time + 5f;
                Diagnostics.Log($"Innangard[crowd]: {this._controller?.PanelName} was deflected "
                    + $"{Vector3.Angle(heading, adjusted):0} degrees making room (push {push.magnitude:0.00}, cap {MaxCrowdDeflection:0.00}, spacing {spacing:0.0}m)");
            }
            this.m_character.SetMoveDir(adjusted.normalized * intent);
        }

        // Passing round the nearest player ahead rather than walking into
        // him: the settler keeps to one side until contact has lapsed.
        private bool TryPassRoundPlayer(Vector3 heading, float intent, Vector3 here)
        {
            // The chosen side is forgotten once no contact has happened for PlayerPassSideLapse,
            // so the next encounter picks a side afresh.
            if (Time.time - this._playerPassContactAt > PlayerPassSideLapse) this._playerPassSide = 0f;
            Player player = null;
            float away = PlayerContactReach;
            var awayDir = Vector3.zero;
            // Finds the nearest living player within PlayerContactReach on the ground plane and
            // within CrowdVerticalReach in height. A player closer than 0.01 m is skipped, because
            // no direction can be taken from them.
            foreach (var candidate in Player.GetAllPlayers())
            {
                if (candidate == null || candidate.IsDead()) continue;
                var to = candidate.transform.position - here;
                if (Mathf.Abs(to.y) > CrowdVerticalReach) continue;
                to.y = 0f;
                float distance = to.magnitude;
                if (distance >= away || distance < 0.01f) continue;
                player = candidate;
                away = distance;
                awayDir = to / distance;
            }
            if (player == null) return false;
            var offset = awayDir * away;
            float ahead = Vector3.Dot(offset, heading);
            // The size of the 2D cross product is the player's sideways distance from the
            // settler's line of travel.
            float bearing = Mathf.Abs(heading.x * offset.z - heading.z * offset.x);
            // Passing starts only for a player ahead and within PlayerContactWidth of the line;
            // otherwise crowd spacing runs as usual.
            if (ahead <= 0f || bearing >= PlayerContactWidth) return false;

            this._playerPassContactAt = Time.time;
            var side = Vector3.Cross(Vector3.up, awayDir);
            bool fresh = this._playerPassSide == 0f;
            if (fresh)
            {
                float lean = Vector3.Dot(heading, side);
                // A new pass keeps the side the heading already leans toward. Dead straight on, it
                // picks +1, toward Cross(up, direction to player).
                this._playerPassSide = Mathf.Abs(lean) < 0.05f ? 1f : Mathf.Sign(lean);
            }
            // The heading is replaced entirely by a sideways step that bends away from the player
            // by PlayerPassOutward. It keeps the original intent length.
            var push = side * this._playerPassSide - awayDir * PlayerPassOutward;
            this.m_character.SetMoveDir(push.normalized * intent);

            if (Diagnostics.Enabled && (fresh || Time.time >= this._nextPlayerPassReport))
            {
                this._nextPlayerPassReport = Time.time + 3f;
                Diagnostics.Log($"Innangard[crowd]: {this._controller?.PanelName} is passing round "
                    + $"{player.GetPlayerName()} on its {(this._playerPassSide > 0f ? "right" : "left")} "
                    + $"({away:0.00}m apart, {Vector3.Angle(heading, push):0} degrees off its line"
                    + $"{(this._recoveryRoute != null ? ", on a planned route" : string.Empty)})");
            }
            return true;
        }

        // Weighted so a closer neighbour shoves harder; exactly at `spacing`
        // a neighbour contributes nothing. The exact coincident case uses a
        // fixed diagonal.
        private static void AddCrowdPush(ref Vector3 push, Vector3 here, Vector3 other, float spacing, float weight)
        {
            // Neighbours more than CrowdVerticalReach above or below add nothing.
            var away = here - other;
            if (Mathf.Abs(away.y) > CrowdVerticalReach) return;
            away.y = 0f;
            float distance = away.magnitude;
            if (distance >= spacing) return;
            if (distance < 0.05f) { push += new Vector3(0.7071f, 0f, 0.7071f) * weight; return; }
            // The push falls off linearly. With spacing 2, distance 0.5 and weight 1, it adds 0.75
            // along the direction away from the neighbour.
            push += (away / distance) * (weight * (1f - distance / spacing));
        }

        private void WalkTheRoute(float dt, Vector3 goingTo, float away)
        {
            using var scope = AiPhases.Measure("walk.route");
            WalkTheRouteCore(dt, goingTo, away);
        }
        private void WalkTheRouteCore(float dt, Vector3 goingTo, float away)
        {
            // Walking a route here counts as not failing the path, which also keeps the ledge
            // guard off.
            this._pathFailing = false;
            NoteDriver(2);
            // The && is evaluated before the ||. A non-crossing door route or any recovery route
            // gets a tight 0.04 m arrival, so each leg point is reached before the route moves on;
            // everything else uses 0.4 m.
            float arrival = this._doorRoute != null && !this._doorRoute.Crossing
                || this._recoveryRoute != null ? 0.04f : 0.4f;
            // Arrival needs both the horizontal radius, the larger of stop distance and arrival,
            // and a height difference within ArrivalHeight.
            if (away <= Mathf.Max(this._stopDistance, arrival) && Mathf.Abs(goingTo.y - this.transform.position.y) <= ArrivalHeight) { this.StopMoving(); return; }
            // Planned routes and the last 3 m are steered straight; otherwise movement goes
            // through the base-class avoidance.
            if (this._doorRoute != null || this._recoveryRoute != null || away <= 3f)
            {
                // On a planned leg, steer back onto the leg rather than
                // straight at the waypoint.
                var steer = goingTo;
                // For a navmesh recovery route the leg starts at the previous point. Before the
                // first point, or past the list, it starts at From when that exists.
                if (this._doorRoute == null && this._recoveryRoute != null && this._recoveryRoute.FromNavmesh)
                {
                    var legRoute = this._recoveryRoute;
                    if (legRoute.Index > 0 && legRoute.Index <= legRoute.Points.Count)
                        steer = AlongTheLeg(legRoute.Points[legRoute.Index - 1], this.transform.position, goingTo);
                    else if (legRoute.HasFrom)
                        steer = AlongTheLeg(legRoute.From, this.transform.position, goingTo);
                }
                else if (this._doorRoute != null && this._doorRoute.FromNavmesh && !this._doorRoute.Crossing
                    && this._doorRoute.Approach != null
                    && this._doorRoute.ApproachIndex < this._doorRoute.Approach.Count
                    && Utils.DistanceXZ(this._doorRoute.Approach[this._doorRoute.ApproachIndex], goingTo) < 0.1f)
                {
                    var doorRoute = this._doorRoute;
                    if (doorRoute.ApproachIndex > 0)
                        steer = AlongTheLeg(doorRoute.Approach[doorRoute.ApproachIndex - 1], this.transform.position, goingTo);
                    else if (doorRoute.HasFrom)
                        steer = AlongTheLeg(doorRoute.From, this.transform.position, goingTo);
                }
                var direction = steer - this.transform.position;
                direction.y = 0f;
                // A zero horizontal direction falls through to MoveAndAvoid instead of moving
                // toward nothing.
                if (direction.sqrMagnitude > 0.0001f)
                {
                    this.MoveTowards(direction.normalized, this._run);
                    return;
                }
            }
            this.MoveAndAvoid(dt, goingTo, this._stopDistance, this._run);
        }

        // A point a little further along the leg from `from` to `waypoint`,
        // so a body that has drifted off the leg walks back onto it.
        private static Vector3 AlongTheLeg(Vector3 from, Vector3 here, Vector3 waypoint)
        {
            // Legs shorter than 1.5 m, bodies within LegAstray of the leg, and bodies within
            // LegLookAhead of its end all head straight for the waypoint.
            var leg = waypoint - from;
            leg.y = 0f;
            float length = leg.magnitude;
            if (length < 1.5f) return waypoint;
            var along = leg / length;
            var offset = here - from;
            offset.y = 0f;
            // The body is projected onto the leg and clamped between its ends.
            float progress = Mathf.Clamp(Vector3.Dot(offset, along), 0f, length);
            var nearest = from + along * progress;
            float drift = Utils.DistanceXZ(here, nearest);
            if (drift < LegAstray || progress >= length - LegLookAhead) return waypoint;
            // The aim is further along by LegLookAhead or twice the drift, whichever is larger, so
            // a wider drift aims further ahead. On a 10 m leg with progress 3 and drift 1, the aim
            // is 5 m along whenever LegLookAhead is at most 2. It keeps the waypoint's height.
            var target = from + along * Mathf.Min(length, progress + Mathf.Max(LegLookAhead, drift * 2f));
            target.y = waypoint.y;
            return target;
        }

        private bool CanWalkUnwatched(Vector3 goingTo)
        {
            using var scope = AiPhases.Measure("walk.canUnwatched");
            return CanWalkUnwatchedCore(goingTo);
        }
        private bool CanWalkUnwatchedCore(Vector3 goingTo)
        {
            // Direct walking is refused, and the blocked timer reset, during any route or while
            // watched. It is also refused when the body or the target is outside the settlement,
            // or the height gap exceeds ArrivalHeight.
            if (this._controller == null || this._doorRoute != null || this._recoveryRoute != null
                || SettlerSimulation.Watched(this._controller)
                || !this._controller.InSettlementArea(this.transform.position)
                || !this._controller.InSettlementArea(this._requestedTarget ?? goingTo)
                || Mathf.Abs((this._requestedTarget ?? goingTo).y - this.transform.position.y) > ArrivalHeight)
            { this._unwatchedBlockedSince = 0f; return false; }
            var target = this._requestedTarget ?? goingTo;
            if (this.m_character == null) return false;
            // The direct-path check repeats every 0.5 s, or sooner once the body has moved 0.45 m
            // or the target 0.5 m. In between, the cached answer is returned.
            if (Time.time >= this._nextUnwatchedRouteCheck
                || Utils.DistanceXZ(this.transform.position, this._unwatchedRouteCheckFrom) >= 0.45f
                || Utils.DistanceXZ(target, this._unwatchedRouteCheckTarget) >= 0.5f)
            {
                bool targetMoved = Utils.DistanceXZ(target, this._unwatchedRouteCheckTarget) >= 0.5f;
                this._nextUnwatchedRouteCheck = Time.time + 0.5f;
                this._unwatchedRouteCheckFrom = this.transform.position;
                this._unwatchedRouteCheckTarget = target;
                float away = Utils.DistanceXZ(this.transform.position, target);
                var direction = target - this.transform.position;
                direction.y = 0f;
                // The path is checked only to a point short of the target, by ArrivalRadius or
                // half the distance, whichever is smaller. At 10 m with ArrivalRadius 1 it ends 9
                // m out, at 90% of the height change.
                float ending = Mathf.Min(this.ArrivalRadius, away * 0.5f);
                var body = target - (direction.sqrMagnitude > 0.001f
                    ? direction.normalized * ending : Vector3.zero);
                body.y = away > 0.001f
                    ? Mathf.Lerp(this.transform.position.y, target.y, (away - ending) / away)
                    : this.transform.position.y;
                this._unwatchedRouteCheckClear = RouteTurn.IsPathClear(this.m_character,
                    this.transform.position, body, out var blocker);
                // The blocked time is set when blocking first appears or the target moves. It is
                // kept otherwise, so it measures how long the path to the same target has stayed
                // blocked.
                if (this._unwatchedRouteCheckClear) this._unwatchedBlockedSince = 0f;
                else if (targetMoved || this._unwatchedBlockedSince <= 0f)
                    this._unwatchedBlockedSince = Time.time;
                // Blocked checks are traced at most every 3 s per settler instance.
                if (!this._unwatchedRouteCheckClear && NavigationDiagnostics.Permit(
                    "unwatched-direct:" + GetInstanceID(), 3f))
                    TraceNavigation("unwatched-direct-blocked", "target=" + NavigationDiagnostics.V(target)
                        + " blocker=" + DoorPassage.Describe(blocker), 0f);
            }
            return this._unwatchedRouteCheckClear;
        }

        private void WalkUnwatched(float dt, Vector3 goingTo, float away)
        {
            using var scope = AiPhases.Measure("walk.unwatched");
            WalkUnwatchedCore(dt, goingTo, away);
        }
    }
}
