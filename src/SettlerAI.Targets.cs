/*
 * Drives a settler's combat movement and targeting: backing away while drawing a bow, fleeing when
 * unarmed, holding or giving up on targets it cannot reach, spotting fights that make no headway,
 * keeping a short timed ignore list, shooting from a watch post, hunter leash rules, and checking
 * arrow line of sight. Several timers (_backOffSince, _unreachableSince, _stallSince,
 * _watchNoShotSince) sit at zero when idle, start on the first tick that needs them, and are
 * compared with Time.time on later ticks. Giving up on a target generally pairs IgnoreForNow with
 * ClearHostileTarget and clears _combatCommand, so the same target is not picked again at once.
 */
using UnityEngine;

namespace Innangard
{
    internal sealed partial class SettlerAI : MonsterAI
    {
        // --- Bow-drawn retreat ------------------------------------------------

        private bool TryBackOffFromTarget(float dt, Vector3 threat, float distance)
        {
            // A gap of at least BackOffResumeGap since the previous call means this is a fresh
            // retreat, so a pause between retreats is not counted as stalling.
            bool firstTick = Time.time - this._backOffLastTick >= BackOffResumeGap;
            this._backOffLastTick = Time.time;

            // A new retreat resets the stall clock, the overall give-up clock and the baseline
            // distance, and forces a new back-off point to be chosen.
            if (this._backOffSince <= 0f || firstTick)
            {
                this._backOffSince = Time.time;
                this._backOffBegan = Time.time;
                this._backOffStartDistance = distance;
                this._hasBackOffPoint = false;
            }
            else if (distance > this._backOffStartDistance + 0.5f)
            {
                // Gaining more than 0.5m beyond the baseline counts as progress. For example,
                // starting at 6.0m and now at 6.6m makes 6.6m the new baseline and restarts the
                // stall clock. Because this branch comes before the give-up check, a retreat that
                // keeps gaining ground is never abandoned on total time.
                this._backOffStartDistance = distance;
                this._backOffSince = Time.time;
            }
            else if (Time.time - this._backOffBegan > BackOffGiveUpSeconds)
            {
                // Reached only on a tick with no new separation, once the whole retreat has lasted
                // longer than BackOffGiveUpSeconds since it began.
                return false;
            }

            // A point is chosen when none is held, or when the settler has come within 1m of the
            // current one horizontally.
            if (!this._hasBackOffPoint || Utils.DistanceXZ(transform.position, this._backOffPoint) <= 1f)
            {
                // On failure TryFindBackOffPoint writes the settler's own position into
                // _backOffPoint, and the method reports that no retreat is possible.
                if (!this.TryFindBackOffPoint(threat, out this._backOffPoint))
                {
                    return false;
                }

                this._hasBackOffPoint = true;
            }

            Vector3 toBackOff = this._backOffPoint - transform.position;
            toBackOff.y = 0f;
            // While the body still has to turn more than m_moveMinAngle toward the point, the
            // stall clock is held at now, so time spent turning never counts as stalling. Once it
            // roughly faces the point, BackOffStallSeconds without a 0.5m gain ends the retreat.
            if (toBackOff.sqrMagnitude > 0.001f &&
                Vector3.Angle(toBackOff, transform.forward) > this.m_moveMinAngle)
            {
                this._backOffSince = Time.time;
            }
            else if (Time.time - this._backOffSince > BackOffStallSeconds)
            {
                return false;
            }

            // Diagnostics only. lookOff is -1 when either direction is too short to measure.
            // _backOffLastForward is updated only here, so the reported turn covers the time since
            // the last logged tick.
            if (Diagnostics.Enabled)
            {
                Vector3 steering = this._backOffPoint - transform.position;
                steering.y = 0f;
                float offHeading = steering.sqrMagnitude > 0.001f
                    ? Vector3.Angle(steering, transform.forward) : 0f;
                float travelled = Utils.DistanceXZ(transform.position, this._backOffLastPosition);
                Vector3 lookDir = this.m_character.GetLookDir();
                lookDir.y = 0f;
                float lookOff = (lookDir.sqrMagnitude > 0.001f && steering.sqrMagnitude > 0.001f)
                    ? Vector3.Angle(steering, lookDir) : -1f;
                float turnedSince = this._backOffLastForward.sqrMagnitude > 0.001f
                    ? Vector3.Angle(this._backOffLastForward, transform.forward) : 0f;
                this._backOffLastForward = transform.forward;
                Diagnostics.Log(
                    $"Innangard[combat]: {this._controller.PanelName} look is {lookOff:0}" +
                    $" degrees off the retreat, body turned " +
                    $"{turnedSince:0} degrees since the last tick");
                Diagnostics.Log(
                    $"Innangard[combat]: {this._controller.PanelName} backing off to a point" +
                    $" {Utils.DistanceXZ(transform.position, this._backOffPoint):0.0}" +
                    $"m away, " + $"{offHeading:0}" +
                    $" degrees off the nose; travelled " +
                    $"{travelled:0.00}" + $"m since the last tick " +
                    $"(inAttack={this.m_character.InAttack()}" +
                    $", drawingBow={this.m_character.IsDrawingBow()}" +
                    $", canMove={this.m_character.CanMove()}" +
                    $", staggering={this.m_character.IsStaggering()})");
            }
            // Recorded on every tick so the next diagnostic can report how far the settler moved
            // between ticks.
            this._backOffLastPosition = transform.position;
            this.m_character.SetWalk(false);
            // Runs rather than walks toward the point, with a 0.6m stop distance; the caller gets
            // true to show the retreat is still in progress.
            this.MoveAwayWithoutTurningFirst(dt, this._backOffPoint, 0.6f, run: true);
            return true;
        }

        private bool TryFindBackOffPoint(Vector3 threat, out Vector3 point)
        {
            Vector3 away = transform.position - threat;
            away.y = 0f;
            // When the settler is almost on top of the threat the away direction is meaningless,
            // so it falls back to straight behind itself.
            Vector3 dir = away.sqrMagnitude > 0.01f ? away.normalized : -transform.forward;
            float distance = Utils.DistanceXZ(transform.position, threat);
            float targetRadius = this.m_targetCreature != null ? this.m_targetCreature.GetRadius() : 0.5f;
            // The step covers the shortfall to RangedStandoff plus three target radii, plus 2m,
            // and is never less than 4m. A 0.5m target already at exactly RangedStandoff gives 1.5
            // + 2 = 3.5, which is raised to 4.
            float step = Mathf.Max(4f,
                SettlerAI.RangedStandoff + targetRadius * 3f - distance + 2f);

            for (int offset = 0; offset < 5; offset++)
            {
                // Offsets 0 to 4 give angles 0, -35, +35, -70 and +70 degrees, so straight away is
                // tried first, then the directions fan out to both sides.
                float angle = ((offset + 1) / 2) * 35f * (offset % 2 == 0 ? 1f : -1f);
                // A candidate must project onto walkable ground, must not be submerged, and must
                // end up more than 1m farther from the threat than the settler is now.
                if (CivilPathPlanner.TryProjectWalkPoint(
                        transform.position + Quaternion.Euler(0f, angle, 0f) * dir * step,
                        transform,
                        out point,
                        true) &&
                    !WorkArea.Submerged(point) &&
                    Utils.DistanceXZ(point, threat) > distance + 1f)
                {
                    return true;
                }
            }

            // No better ground; stay put rather than shuffle toward the target.
            point = transform.position;
            return false;
        }

        private void DriveUnarmedRetreat(float dt, Vector3 threat)
        {
            float distance = Utils.DistanceXZ(this.transform.position, threat);
            // Beyond UnarmedBreakOffRadius the flight is over: the route and the hostile target
            // are dropped, and no movement happens this tick.
            if (distance > UnarmedBreakOffRadius)
            {
                ClearPhysicalRoute();
                ClearHostileTarget();
                return;
            }

            Vector3 away = transform.position - threat;
            away.y = 0f;
            Vector3 dir = away.sqrMagnitude > 0.01f ? away.normalized : transform.forward;
            Player follow = this._controller.ActiveFollowTarget;
            // The settler flees toward the player it follows when there is one, otherwise toward
            // its home position.
            Vector3 anchor = follow != null ? follow.transform.position : this._controller.HomePosition;
            // If the threat is within 8m of that anchor, running there would mean running toward
            // the threat, so it runs 16m straight away instead.
            bool anchorThreatened = Utils.DistanceXZ(anchor, threat) < 8f;
            Vector3 retreatPoint = anchorThreatened
                ? transform.position + dir * 16f
                : anchor;

            this.m_character.SetWalk(false);
            this._controller.SetCombatStatus("$inn_status_fleeing");
            // Marks fleeing for only half a second ahead, so the mark stays current only while
            // this method keeps being called.
            this._fleeingUntil = Time.time + 0.5f;
            var chase = DriveCombatApproach(
                dt, retreatPoint, stopDistance: 1.5f, run: true, allowDoors: false);
            Vector3 retreatApplied = retreatPoint;
            // NotNeeded means the route planner left the movement to the caller, so it is applied
            // directly. Driving means the approach is already steering. Any other result falls
            // back to running 16m straight away from the threat, and retreatApplied records that
            // for the diagnostics.
            switch (chase)
            {
                case ApproachResult.NotNeeded:
                    MoveAwayWithoutTurningFirst(dt, retreatPoint, 1.5f, run: true);
                    break;
                case ApproachResult.Driving:
                    break;
                default:
                    retreatApplied = transform.position + dir * 16f;
                    MoveAwayWithoutTurningFirst(dt, retreatApplied, 1.5f, run: true);
                    break;
            }
            if (Diagnostics.Enabled)
            {
                Vector3 steering = retreatApplied - transform.position;
                steering.y = 0f;
                float off = steering.sqrMagnitude > 0.001f
                    ? Vector3.Angle(steering, transform.forward) : 0f;
                float travelled = Utils.DistanceXZ(transform.position, this._retreatLastPosition);
                Diagnostics.Log(
                    $"Innangard[combat]: {this._controller.PanelName} is fleeing a threat at" +
                    $" {distance:0.0}m, heading " +
                    $"{Utils.DistanceXZ(transform.position, retreatApplied):0.0}m away" +
                    $" ({chase}), {off:0} degrees off the nose; travelled " +
                    $"{travelled:0.00}m since the last tick " +
                    $"(inAttack={this.m_character.InAttack()}" +
                    $", drawingBow={this.m_character.IsDrawingBow()}" +
                    $", canMove={this.m_character.CanMove()}" +
                    $", staggering={this.m_character.IsStaggering()})");
            }
            // Stored each tick so the next diagnostic can report how far the settler moved.
            this._retreatLastPosition = transform.position;
        }

        /// <summary>
        /// Turns yaw only, at no more than 240 degrees per second. Targets within about 0.1m
        /// horizontally are ignored so the rotation never uses a near-zero vector.
        /// </summary>
        private void FaceTowards(float dt, Vector3 position)
        {
            Vector3 toward = position - transform.position;
            toward.y = 0f;
            if (toward.sqrMagnitude > 0.01f)
            {
                transform.rotation = UnityEngine.Quaternion.RotateTowards(
                    transform.rotation, UnityEngine.Quaternion.LookRotation(toward.normalized), 240f * dt);
            }
        }

        /// <summary>
        /// Anything that is not a combat enemy counts as quarry. An enemy counts as quarry only for
        /// a hunter, only when it is a prey kind, and only when Threatens reports that it poses no
        /// threat.
        /// </summary>
        private bool IsQuarryRatherThanAttacker(Character target)
        {
            if (target == null)
            {
                return false;
            }

            if (!this.IsCombatEnemy(target))
            {
                return true;
            }

            return this._controller != null &&
                   this._controller.CurrentRole == SettlerRole.Hunter &&
                   this._controller.IsPreyKind(target) &&
                   !this.Threatens(target, null);
        }

        private void HoldAgainstUnreachableTarget(float dt, Vector3 position, bool usingBow)
        {
            // Stops moving first, so the settler turns in place instead of chasing.
            this.StopMoving();

            Vector3 toward = position - transform.position;
            toward.y = 0f;
            if (toward.sqrMagnitude > 0.01f)
            {
                toward.Normalize();
                transform.rotation = UnityEngine.Quaternion.RotateTowards(
                    transform.rotation, UnityEngine.Quaternion.LookRotation(toward), 240f * dt);
                // A bow aims from the eye to the target's centre, which includes height; melee
                // looks along the flat direction.
                this.m_character.SetLookDir(usingBow ? this.RangedAim() : toward, 0f);
            }

            // The body can be unreachable while the shot is still open.
            if (usingBow && this.m_targetCreature != null && this.CanFireAtTarget(this.m_targetCreature))
            {
                // An open shot counts as engagement, so the unreachable timer is cleared even when
                // the settler cannot swing this tick.
                this._unreachableSince = 0f;
                if (this._controller.CanSwing())
                {
                    this._controller.FaceAndSwing(this.m_targetCreature.GetCenterPoint(),
                        true, this.m_targetCreature);
                }
                return;
            }

            // Quarry, or prey for a hunter: the first tick only starts the timer. After
            // UnreachableGiveUpSeconds the target is set aside (SetAsideFor returns the length
            // used, which is logged), other walled prey within 25m is set aside as well, and the
            // target is ignored for the default 15s and dropped.
            if (this.m_targetCreature != null &&
                (this.IsQuarryRatherThanAttacker(this.m_targetCreature) ||
                 (this._controller.CurrentRole == SettlerRole.Hunter &&
                  this._controller.IsPreyKind(this.m_targetCreature))))
            {
                // Quarry that will not let it get close enough to shoot.
                if (this._unreachableSince <= 0f)
                {
                    this._unreachableSince = Time.time;
                    return;
                }

                if (Time.time - this._unreachableSince > UnreachableGiveUpSeconds)
                {
                    float setAside = this._controller.SetAsideFor(
                        this.m_targetCreature.gameObject,
                        SettlerAI.UnreachableQuarrySetAside,
                        SettlerAI.LongestQuarrySetAside);
                    Diagnostics.Log($"Innangard[chase]: {this._controller.PanelName} cannot reach " +
                        $"{this.m_targetCreature.name}; leaving it for {setAside:0}s");
                    this._controller.SetAsideWalledPreyNear(
                        this.m_targetCreature.transform.position,
                        25f,
                        SettlerAI.UnreachableQuarrySetAside,
                        this.m_targetCreature);
                    // Clearing this lets LetGoOfStaleTargets forget the set-aside again if the
                    // settler later reaches this target after all.
                    this._quarryReached = null;
                    this.IgnoreForNow(this.m_targetCreature);
                    this._unreachableSince = 0f;
                    this._combatCommand = null;
                    this.ClearHostileTarget();
                }
                return;
            }

            // Same timer pattern as above, but the target is ignored for WalledOffIgnoreSeconds
            // and the walled-off flag is cleared.
            if (this._walledOffGateShut)
            {
                this._controller.SetCombatStatus("$inn_status_holding_ground");
                // Stand on the wall side of the gate: the quarry is beyond it
                // and nobody opens the gate, so chasing would turn into
                // pointless pacing along the inside of the barrier.
                if (this._unreachableSince <= 0f)
                {
                    this._unreachableSince = Time.time;
                    return;
                }
                if (Time.time - this._unreachableSince > UnreachableGiveUpSeconds)
                {
                    Diagnostics.Navigation($"Innangard[ai]: {this.NavigationActor} holds the wall: " +
                        $"{m_targetCreature?.name} is beyond it and the gate stays shut; " +
                        $"leaving it for {WalledOffIgnoreSeconds}s");
                    this.IgnoreForNow(this.m_targetCreature, WalledOffIgnoreSeconds);
                    this._unreachableSince = 0f;
                    this._combatCommand = null;
                    this._walledOffGateShut = false;
                    this.ClearHostileTarget();
                }
                return;
            }

            // A hold point more than 2m away draws the settler back to it. The unreachable timer
            // below still runs either way.
            if (SettlementThreatMap.TryFindHoldPoint(this._controller, out Vector3 anchor) &&
                Utils.DistanceXZ(transform.position, anchor) > 2f)
            {
                // Holds its ground rather than following the target around.
                this._controller.SetCombatStatus("$inn_status_holding_ground");
                this.MoveAndAvoid(dt, anchor, 1f, true);
            }

            // Any other unreachable target gets the same first-tick start and a give-up after
            // UnreachableGiveUpSeconds, with the default 15s ignore.
            if (this._unreachableSince <= 0f)
            {
                this._unreachableSince = Time.time;
                return;
            }

            if (Time.time - this._unreachableSince > UnreachableGiveUpSeconds)
            {
                Diagnostics.Navigation($"Innangard[ai]: {this.NavigationActor} gave up on a target it cannot reach without opening the gate");
                this.IgnoreForNow(this.m_targetCreature);
                this._unreachableSince = 0f;
                this._combatCommand = null;
                this.ClearHostileTarget();
            }
        }

        /// <summary>
        /// True only while a door or recovery route is active and route progress was noted within
        /// the last RouteProgressCounts seconds.
        /// </summary>
        internal bool RouteMovingAlong =>
            (this._doorRoute != null || this._recoveryRoute != null) &&
            Time.time - this._lastRouteProgress < RouteProgressCounts;

        /// <summary>
        /// Same recency test without requiring an active route.
        /// </summary>
        internal bool RouteHeadwayLately => Time.time - this._lastRouteProgress < RouteProgressCounts;

        private void LetGoOfStaleTargets()
        {
            if (this.m_targetCreature == null)
            {
                // Unity's overloaded == treats a destroyed object as null; the object cast detects
                // a reference that is still held to a destroyed creature so it can be cleared. An
                // alerted state with no target is cleared too.
                if ((object)this.m_targetCreature != null || this.IsAlerted())
                {
                    this.ClearHostileTarget();
                }
                this._stallTarget = null;
                return;
            }

            if (!this.HasHostileTarget())
            {
                this._stallTarget = null;
                return;
            }

            Character target = this.m_targetCreature;
            float distance = this.HostileTargetDistance;
            float health = target.GetHealth();

            // A changed target starts a new baseline: the distance, health and clock at this tick.
            if (target != this._stallTarget)
            {
                // A changed target is not a stalled one; start timing afresh.
                this._stallTarget = target;
                this._stallClosest = distance;
                this._stallHealth = health;
                this._stallSince = Time.time;
                return;
            }

            // A target being fled never counts as a stall. Walking away is not a
            // breakdown - it is the plan.
            if (this.FleesRatherThanFights)
            {
                // While fleeing, the baseline follows the current distance so neither distance nor
                // time builds up toward a stall.
                this._stallClosest = distance;
                this._stallSince = Time.time;
                return;
            }

            // Progress means being within 3m, being more than 0.75m closer than the best so far,
            // or the target losing more than 0.01 health. With a best of 10m, 9.2m counts but 9.3m
            // does not, because the cut-off is 9.25m.
            if (distance <= 3f || distance < this._stallClosest - 0.75f || health < this._stallHealth - 0.01f)
            {
                // Getting at it, or hurting it, is progress and restarts the clock.
                if (distance <= 3f || health < this._stallHealth - 0.01f)
                {
                    // Hunters only: the first time a prey target is actually reached or hurt, any
                    // set-aside on it is forgotten.
                    if (target != this._quarryReached &&
                        this._controller != null &&
                        this._controller.CurrentRole == SettlerRole.Hunter &&
                        this._controller.IsPreyKind(target))
                    {
                        // Something the navigation could reach after all. Any
                        // set-aside it carried is wrong now.
                        this._quarryReached = target;
                        this._controller.ForgetSetAside(target.gameObject);
                    }
                }
                // The baselines keep their minimum, so small approaches that each fall short of
                // 0.75m still add up until one crosses the threshold.
                this._stallClosest = Mathf.Min(this._stallClosest, distance);
                this._stallHealth = Mathf.Min(this._stallHealth, health);
                this._stallSince = Time.time;
                return;
            }

            // A route can walk the settler away from its target for a while;
            // that is not a stall.
            if (this.RouteMovingAlong)
            {
                // While a route is making headway the baseline follows the current distance, so a
                // detour away from the target is not counted against it.
                this._stallClosest = distance;
                this._stallSince = Time.time;
                return;
            }

            if (Time.time - this._stallSince < StallGiveUpSeconds)
            {
                // No progress yet, but StallGiveUpSeconds have not passed since the last progress.
                return;
            }

            Diagnostics.Log(
                $"Innangard[fight]: {this._controller.PanelName} made no headway against " +
                $"{target.name} " +
                $"for {20f:0} s ({distance:0.0} m away) - " +
                $"letting it go for now");
            // Ignored for the default 15s, then set aside for up to 900s through the controller
            // when one exists.
            this.IgnoreForNow(target);
            this._controller?.SetAsideFor(target.gameObject,
                SettlerAI.UnreachableQuarrySetAside, 900f);
            this._stallTarget = null;
            this._combatCommand = null;
            this.ClearHostileTarget();
        }

        private bool IsTemporarilyIgnored(Character candidate)
        {
            // Walks backwards so RemoveAt does not skip entries. Expired or destroyed entries are
            // pruned as the list is searched, so lookups also clean the list.
            for (int i = this._ignoredTargets.Count - 1; i >= 0; i--)
            {
                if (Time.time >= this._ignoredTargets[i].Until ||
                    this._ignoredTargets[i].Target == null)
                {
                    this._ignoredTargets.RemoveAt(i);
                    continue;
                }

                if (this._ignoredTargets[i].Target == candidate)
                {
                    return true;
                }
            }

            return false;
        }

        private void IgnoreForNow(Character candidate)
        {
            // Default ignore length of 15 seconds.
            this.IgnoreForNow(candidate, 15f);
        }

        private void IgnoreForNow(Character candidate, float seconds)
        {
            if (candidate == null)
            {
                return;
            }

            // A target already listed keeps its slot but gets a new expiry, which can be shorter
            // than the old one.
            for (int i = 0; i < this._ignoredTargets.Count; i++)
            {
                if (this._ignoredTargets[i].Target == candidate)
                {
                    this._ignoredTargets[i] = new IgnoredTarget(candidate, Time.time + seconds);
                    return;
                }
            }

            // The list holds at most 8 entries; when full, the entry at index 0 is dropped. That
            // is the oldest one added, because refreshed entries keep their place.
            if (this._ignoredTargets.Count >= 8)
            {
                this._ignoredTargets.RemoveAt(0);
            }

            this._ignoredTargets.Add(new IgnoredTarget(candidate, Time.time + seconds));
        }

        // --- Watch post ---------------------------------------------------------

        internal bool ShootingFromWatchPost =>
            this._controller != null &&
            this.OnWatchPostSpot() &&
            this.m_targetCreature != null &&
            !this.UpOnThePost(this.m_targetCreature);

        /// <summary>
        /// True only while the post flag is set and the settler stands within WatchPostLeash
        /// horizontally and within 2.4m vertically of the post spot.
        /// </summary>
        private bool OnWatchPostSpot()
        {
            SettlerWatch watch = this._controller.Watch;
            if (!watch.OnWatchPost)
            {
                return false;
            }

            Vector3 spot = watch.WatchPostSpot;
            return Utils.DistanceXZ(transform.position, spot) <= WatchPostLeash &&
                   Mathf.Abs(spot.y - transform.position.y) <= 2.4f;
        }

        /// <summary>
        /// A flying target never counts. A walking one counts when its surface is within 4m and its
        /// height differs by no more than WatchPostLevel.
        /// </summary>
        private bool UpOnThePost(Character target)
        {
            if (target.IsFlying())
            {
                return false;
            }

            return Vector3.Distance(transform.position, target.transform.position) - target.GetRadius() < 4f &&
                   Mathf.Abs(target.transform.position.y - transform.position.y) <= WatchPostLevel;
        }

        /// <summary>
        /// Returns true when the post handled this tick. Returns false to let normal combat run,
        /// and in that case the no-shot timer is cleared.
        /// </summary>
        private bool DriveFromWatchPost(float dt, Vector3 position, bool usingBow, float reach)
        {
            if (this._controller == null || this.m_targetCreature == null || !this._controller.Watch.OnWatchPost)
            {
                this._watchNoShotSince = 0f;
                return false;
            }

            Character target = this.m_targetCreature;
            // Reasons are checked in order and the first match wins: left the spot, target up on
            // the post, no bow or no ammo, then a weapon mode left at its default value. Any
            // reason also clears OnWatchPost, so later ticks skip the post logic entirely.
            string reason = !this.OnWatchPostSpot()
                ? "is no longer at its watch post"
                : this.UpOnThePost(target)
                    ? "has " + target.name + " up on the watch post with it"
                    : this._controller.FindBow() == null || this._controller.HasBowWithoutAmmo()
                        ? "has no arrows left on its watch post"
                        : this._controller.CurrentWeaponMode == default
                            ? "has been told to fight with a blade"
                            : null;
            if (reason != null)
            {
                Diagnostics.Log($"Innangard[combat]: {this._controller.PanelName} {reason}; fighting it out as anywhere else");
                this._controller.Watch.OnWatchPost = false;
                this._watchNoShotSince = 0f;
                return false;
            }

            this.StopMoving();

            Vector3 toward = position - transform.position;
            toward.y = 0f;
            if (toward.sqrMagnitude > 0.01f)
            {
                toward.Normalize();
                transform.rotation = UnityEngine.Quaternion.RotateTowards(
                    transform.rotation, UnityEngine.Quaternion.LookRotation(toward), 240f * dt);
                this.m_character.SetLookDir(usingBow ? this.RangedAim() : toward, 0f);
            }

            // Without a bow in hand it only tries to draw one and keeps watching, without
            // attacking.
            if (!usingBow)
            {
                this._controller.TryDrawBow();
                this._controller.SetCombatStatus("$inn_status_on_watch");
                return true;
            }

            // Distance is measured to the target's surface by subtracting its radius, matching how
            // reach is measured elsewhere.
            float distance = Vector3.Distance(transform.position, position) - target.GetRadius();
            if (distance <= reach && this.CanFireAtTarget(target))
            {
                this.NoteCombatBranch("shooting from the watch post");
                this._watchNoShotSince = 0f;
                this._controller.SetCombatStatus("$inn_status_fighting");
                if (this._controller.CanSwing())
                {
                    this._controller.FaceAndSwing(target.GetCenterPoint(), true, target);
                }
                return true;
            }

            this.NoteCombatBranch("watching from the post");
            this._controller.SetCombatStatus("$inn_status_on_watch");
            // The first tick without a shot starts the timer. After WatchPostNoShotSeconds the
            // target is ignored for WatchPostIgnoreSeconds and dropped, so the settler goes back
            // to watching.
            if (this._watchNoShotSince <= 0f)
            {
                this._watchNoShotSince = Time.time;
            }
            else if (Time.time - this._watchNoShotSince > WatchPostNoShotSeconds)
            {
                Diagnostics.Log(
                    $"Innangard[combat]: {this._controller.PanelName} has no shot at {target.name} from its watch post " +
                    $"({distance:0.0}m, reach {reach:0.0}); watching for it instead");
                this.IgnoreForNow(target, WatchPostIgnoreSeconds);
                this._watchNoShotSince = 0f;
                this._combatCommand = null;
                this.ClearHostileTarget();
            }
            return true;
        }

        // --- Hunting ------------------------------------------------------------

        private void ApplyHunterCombatPolicy()
        {
            // No target also drops the anchor, so the next target starts a fresh engagement
            // anchor.
            if (this.m_targetCreature == null)
            {
                this._anchoredTo = null;
                return;
            }

            // The anchor records where the settler stood when it took up this target, and the
            // leash is measured from there.
            if (this.m_targetCreature != this._anchoredTo)
            {
                this._anchoredTo = this.m_targetCreature;
                this._engagementAnchor = transform.position;
            }

            if (this.m_targetCreature.IsDead())
            {
                this.ClearHostileTarget();
                return;
            }

            // The checks below run at most once every half second.
            if (Time.time < this._nextPreyValidation)
            {
                return;
            }

            this._nextPreyValidation = Time.time + 0.5f;
            // While following a door or recovery route the anchor moves with the settler, so
            // routed walking is not counted as being dragged off.
            if (this._doorRoute != null || this._recoveryRoute != null)
            {
                this._engagementAnchor = transform.position;
            }

            float dragged = Utils.DistanceXZ(transform.position, this._engagementAnchor);
            bool isEnemy = this.IsCombatEnemy(this.m_targetCreature);
            // Only a non-enemy pursuit counts as straying, meaning more than 15m outside the work
            // area.
            bool strayed = this._controller != null && !isEnemy &&
                           !this._controller.IsInWorkArea(transform.position, 15f);
            bool preyInArea = this._controller != null && this.m_targetCreature != null &&
                              this._controller.IsPreyKind(this.m_targetCreature) &&
                              this._controller.IsInWorkArea(this.m_targetCreature.transform.position);
            bool enemyClose = isEnemy &&
                              Utils.DistanceXZ(transform.position, this.m_targetCreature.transform.position) <= HunterStandsAndFightsWithin;

            // Let go when dragged past HunterChaseLeash unless the prey is inside the work area or
            // an enemy is close, when strayed, or when a non-enemy target is not a prey kind at
            // all.
            if ((dragged > HunterChaseLeash && !preyInArea && !enemyClose) || strayed ||
                (!isEnemy && this._controller != null && !this._controller.IsPreyKind(this.m_targetCreature)))
            {
                bool isPrey = this._controller != null && this._controller.IsPreyKind(this.m_targetCreature);
                Diagnostics.Log(
                    $"Innangard[chase]: {this._controller?.PanelName} let go of {this.m_targetCreature?.name}" +
                    $" (dragged {dragged:0.0}m of {HunterChaseLeash:0}, enemy {isEnemy}, prey {isPrey})");
                this.ClearHostileTarget();
            }
        }

        /// <summary>
        /// Faces the target on every tick, but swings only when able, not already attacking, within
        /// reach of the target's surface, and, for a bow, with a clear shot.
        /// </summary>
        private void FightFromTheDeck(float dt)
        {
            if (this._controller == null || this.m_targetCreature == null || this.m_targetCreature.IsDead())
            {
                return;
            }

            ItemDrop.ItemData weapon = (this.m_character as Humanoid)?.GetCurrentWeapon();
            bool usingBow = weapon != null && weapon.m_shared != null &&
                            weapon.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Bow;
            Vector3 position = this.m_targetCreature.transform.position;
            this.FaceCombatTarget(dt, position, usingBow);
            if (!this._controller.CanSwing() || this.m_character.InAttack())
            {
                return;
            }

            float reach = usingBow ? RangedReach(weapon) : this.MeleeReach();
            if (Vector3.Distance(transform.position, position) - this.m_targetCreature.GetRadius() > reach ||
                (usingBow && !this.CanFireAtTarget(this.m_targetCreature)))
            {
                return;
            }

            this._controller.FaceAndSwing(this.m_targetCreature.GetCenterPoint(), true, this.m_targetCreature);
        }

        private float MeleeReach()
        {
            ItemDrop.ItemData weapon = (this.m_character as Humanoid)?.GetCurrentWeapon();
            float range = weapon?.m_shared != null ? weapon.m_shared.m_aiAttackRange : 0f;
            // Uses 80% of the weapon's AI attack range, or 1.6m when there is none, clamped to
            // between 1.2m and 4m. A 2.5m range gives 2.0m, a 6m range gives 4.8m and is cut to
            // 4m, and having no weapon gives 1.6m.
            return Mathf.Clamp(range > 0.1f ? range * 0.8f : 1.6f, 1.2f, 4f);
        }

        private Vector3 RangedAim()
        {
            // Requires m_targetCreature to be set. The negated test also sends NaN to the
            // fallback, and the fallback keeps the aim usable when eye and centre coincide.
            Vector3 aim = this.m_targetCreature.GetCenterPoint() - this.m_character.GetEyePoint();
            if (!(aim.sqrMagnitude > 0.001f))
            {
                return this.m_character.transform.forward;
            }

            return aim.normalized;
        }

        private bool HasCombatLineOfSight(Character target)
        {
            if (target == null || this.m_character == null)
            {
                return false;
            }

            // The shot is tested from where an arrow would leave, not from the eye.
            Vector3 origin = this.ArrowOrigin(transform.position, target.GetCenterPoint());
            if (this.HasClearBallisticShot(origin, target, out string blocker, out float blockedAt))
            {
                return true;
            }

            // When blocked, the log and the navigation event are each limited to one every 3
            // seconds.
            if (Diagnostics.Enabled && Time.time >= this._nextShotSightReport)
            {
                this._nextShotSightReport = Time.time + 3f;
                Diagnostics.Log(
                    $"Innangard[shot-los]: {this._controller?.PanelName} holds fire on {target.name}; " +
                    $"blocked by {blocker ?? "unknown"} at {blockedAt:0.00}m");
            }

            if (NavigationDiagnostics.Permit("shot-los:" + NavigationDiagnostics.Id(this.m_character), 3f))
            {
                NavigationDiagnostics.Event("shot-blocked",
                    "npc=" + NavigationDiagnostics.Q(this._controller?.PanelName) +
                    " target=" + NavigationDiagnostics.Q(target.name) +
                    " blocker=" + NavigationDiagnostics.Q(blocker ?? "unknown") +
                    " distance=" + NavigationDiagnostics.F(blockedAt));
            }

            return false;
        }

        /// <summary>
        /// Computes the arrow start for a given standing position, so it can be evaluated away from
        /// where the settler stands now. Without a bow it falls back to the eye offset applied to
        /// that position.
        /// </summary>
        private Vector3 ArrowOrigin(Vector3 standing, Vector3 towards)
        {
            Humanoid humanoid = this.m_character as Humanoid;
            ItemDrop.ItemData weapon = humanoid != null ? humanoid.GetCurrentWeapon() : null;
            Attack attack = weapon != null && weapon.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Bow
                ? weapon.m_shared.m_attack
                : null;
            if (attack == null)
            {
                return standing + (this.m_character.GetEyePoint() - transform.position);
            }

            Vector3 forward = towards - standing;
            forward.y = 0f;
            forward = forward.sqrMagnitude > 0.0001f ? forward.normalized : transform.forward;
            // Cross(up, forward) gives the horizontal right-hand direction in Unity's coordinates,
            // so a positive m_attackOffset moves the origin to the settler's right.
            Vector3 right = Vector3.Cross(Vector3.up, forward);
            Vector3 origin = standing;
            if (!string.IsNullOrEmpty(attack.m_attackOriginJoint) && this.m_character.GetVisual() != null)
            {
                Transform joint = Utils.FindChild(this.m_character.GetVisual().transform,
                    attack.m_attackOriginJoint, Utils.IterativeSearchType.DepthFirst);
                if (joint != null)
                {
                    // The joint's offset from the body is transplanted onto the standing position.
                    origin = standing + (joint.position - transform.position);
                }
            }

            // The attack's height, forward range and side offset are applied along the flat
            // direction to the target.
            return origin + Vector3.up * attack.m_attackHeight + forward * attack.m_attackRange +
                   right * attack.m_attackOffset;
        }
    }
}
