/*
 * Drives a settler's fight against its current target on each call. DriveCombatCore picks one
 * branch, in a fixed order where most branches return early: get out of water, retreat when
 * unarmed or wounded, act from a watch post, swap weapons, hold dry ground against a swimming
 * quarry, close in, circle or step aside for a bow lane, back off, or stand and strike. Timestamp
 * fields on the instance carry each choice across frames. A zero means a clock has not started,
 * and each clock is cleared when its condition lapses. DriveCombatSwimEscape and
 * FindNearbyDryCombatPoint handle water, SeekLaneAround and NoLaneTooLong handle a bow with no
 * line of fire, and NoteCombatBranch logs changes of branch.
 */
using UnityEngine;

namespace Innangard
{
    internal sealed partial class SettlerAI : MonsterAI
    {
        /// <summary>
        /// Called with the frame delta dt. Only when the target is within reach and no back-off
        /// succeeds does control fall through to the end, where the settler faces the target,
        /// guards or parries, and swings.
        /// </summary>
        private void DriveCombatCore(float dt)
        {
            // Returns without touching any timer, so every clock keeps its value until a later
            // tick reaches it.
            if (_controller == null || m_targetCreature == null) return;

            // tpos is read once, and every branch below works from this snapshot.
            Vector3 tpos = m_targetCreature.transform.position;

            // Swimming is not a fight we can win: head for dry ground first.
            if (m_character != null)
            {
                // Checks the settler itself. Any of these three states hands the tick to the
                // dry-ground escape before weapons are looked at.
                if (m_character.IsSwimming() || m_character.InWater() || m_character.InLava())
                {
                    DriveCombatSwimEscape(dt);
                    return;
                }
            }

            // Having no weapon, or a wounded retreat being active, overrides every later branch.
            bool armed = _controller.FindWeapon() != null;
            if (!armed || _controller.WoundedRetreatActive)
            {
                // Shares _nextChaseReport with the approach log further down, so the two chase
                // reports together come at most once every four seconds.
                if (Diagnostics.Enabled && Time.time >= _nextChaseReport)
                {
                    _nextChaseReport = Time.time + 4f;
                    Diagnostics.Log($"Innangard[chase]: {_controller.PanelName} will not close on {m_targetCreature?.name} at {Utils.DistanceXZ(transform.position, tpos):0.0}m "
                        + $"(weapon {_controller.FindWeapon() != null}, wounded {_controller.WoundedRetreatActive}, bowNoAmmo {_controller.HasBowWithoutAmmo()})");
                }
                DriveUnarmedRetreat(dt, tpos);
                return;
            }

            // If the character is not a Humanoid, weapon is null, usingBow is false and melee
            // reach is used.
            ItemDrop.ItemData weapon = (m_character as Humanoid)?.GetCurrentWeapon();
            bool usingBow = weapon != null && weapon.m_shared != null && weapon.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Bow;
            // combatReach is measured from the target's edge. Closer than this, the settler stops
            // closing in.
            float combatReach = usingBow ? RangedReach(weapon) : MeleeReach();

            // A true result means the watch-post logic has handled this tick.
            if (DriveFromWatchPost(dt, tpos, usingBow, combatReach)) return;

            // A Mixed settler that prefers the blade swaps to it before anything else.
            if (usingBow && _controller.MixedPrefersBlade && _controller.SwapToMeleeNow())
            {
                // The tick ends on the swap, so the next tick reads the new weapon from the top.
                NoteCombatBranch("swapping to melee");
                ClearBackOff();
                StopMoving();
                return;
            }

            // A swimming quarry is not followed into the water: a bow with a shot and a
            // blade within reach fight on; otherwise the settler holds dry ground and,
            // after a while, gives up on the quarry.
            if (m_targetCreature.IsSwimming() || m_targetCreature.InWater())
            {
                // gap is a 3D distance minus the quarry's radius. closeallowed is true only for a
                // bow that has a shot.
                bool closeallowed = usingBow && CanFireAtTarget(m_targetCreature);
                float gap = Vector3.Distance(transform.position, tpos) - m_targetCreature.GetRadius();
                // Worked cases: a blade with reach 2 against a quarry 5 m off holds; a blade
                // within reach fights on; a bow with no shot holds at any distance; a bow with a
                // shot skips this block.
                if (!closeallowed && (gap > combatReach || usingBow))
                {
                    StopMoving();
                    _controller.SetCombatStatus("$inn_status_holding_ground");
                    FaceTowards(dt, tpos);
                    if (Diagnostics.Enabled && Time.time >= _nextWaterCombatReport)
                    {
                        _nextWaterCombatReport = Time.time + 5f; Diagnostics.Log(
                                $"Innangard[combat-water]: {_controller.PanelName} is holding dry ground; {m_targetCreature.name} is swimming at {gap:0.0}m");
                    }
                    // The first holding tick only starts the clock. After more than six seconds of
                    // unbroken holding, the quarry is set aside, ignored, and both the command and
                    // the hostile target are cleared.
                    if (_waterHoldSince <= 0f)
                    {
                        _waterHoldSince = Time.time;
                        return;
                    }
                    if (Time.time - _waterHoldSince > 6f)
                    {
                        Diagnostics.Log(
                            $"Innangard[combat-water]: {_controller.PanelName} gives up on {m_targetCreature.name} out in the water");
                        _controller.SetAsideFor(m_targetCreature.gameObject, 30f, 900f); IgnoreForNow(m_targetCreature); _waterHoldSince = 0f; _combatCommand = null; ClearHostileTarget();
                    }
                    return;
                }
            }
            // Any tick that gets past the water check clears the hold clock, so the six seconds
            // count only continuous holding.
            _waterHoldSince = 0f;

            // dist is the distance to the target's edge and drives every range test below.
            float dist = Vector3.Distance(transform.position, tpos) - m_targetCreature.GetRadius();
            // FirstSight runs when the battle state reports a new fight. WarCryStands can then
            // keep the settler standing and facing for as long as it returns true.
            if (_controller.Battle.NewFight())
            {
                _controller.Battle.FirstSight(m_targetCreature, dist, usingBow, IsQuarryRatherThanAttacker(m_targetCreature));
            }
            if (_controller.Battle.WarCryStands(dist))
            {
                StopMoving();
                FaceTowards(dt, tpos);
                return;
            }

            float tgtRadiusPhys = m_targetCreature != null ? m_targetCreature.GetRadius() : 0.5f;
            // Safe distance for a bow, measured from the target's edge. For example, a 0.5 m
            // target at combat level 0 gives (4 + 1.5) × 1.15 ≈ 6.3 m. Levels above 100 clamp to
            // 0.85.
            float noBackoffDanger = (RangedDanger + tgtRadiusPhys * 3f)
                * Mathf.Lerp(1.15f, 0.85f, Mathf.Clamp01(_controller.CombatLevel / 100f));
            // While a back-off is under way and its last tick was within BackOffResumeGap, the
            // band grows by 2 m. For example, 6.3 m becomes 8.3 m, so a settler already giving
            // ground keeps going further before it stops.
            float backoffBoostedDanger = _backOffSince > 0.0f
                && Time.time - _backOffLastTick < BackOffResumeGap
                ? noBackoffDanger + 2f
                : noBackoffDanger;
            // Applies to non-bow weapons only. A height difference over 2.5 m forces the move
            // branch even inside reach, for example against a target 3 m up a ledge.
            bool targetLevelAimGap = !usingBow
                && Mathf.Abs(tpos.y - transform.position.y) > 2.5f;

            // A bow within reach, with no height gap, that has no clear shot. When this is false
            // the Mixed no-lane clock is cleared.
            bool noLaneShooterClose = usingBow && dist <= combatReach && !targetLevelAimGap
                && !CanFireAtTarget(m_targetCreature);
            if (!noLaneShooterClose) _mixedNoLaneSince = 0.0f;
            else if (_controller.CurrentWeaponMode == WeaponMode.Mixed)
            {
                // Only a Mixed settler carrying a melee weapon starts the no-lane clock. After
                // MixedNoLaneSeconds it latches and draws the blade. If the swap fails, the tick
                // carries on into the move branch.
                ItemDrop.ItemData blade = _controller.FindMeleeWeapon();
                if (blade != null)
                {
                    if (_mixedNoLaneSince <= 0.0f) _mixedNoLaneSince = Time.time;
                    else if (Time.time - _mixedNoLaneSince > MixedNoLaneSeconds)
                    {
                        // Cleared before the swap, so a failed swap starts a fresh count on the
                        // next tick.
                        _mixedNoLaneSince = 0.0f;
                        // Keep the blade for twenty seconds so the bow is not drawn again at once.
                        _controller.LatchBlade(MixedBladeLatchSeconds);
                        if (_controller.SwapToMeleeNow())
                        {
                            Diagnostics.Log(
                                $"Innangard[combat]: {_controller.PanelName} has had no shot at {m_targetCreature.name} for {MixedNoLaneSeconds:0}s; drew a blade instead of holding for a lane");
                            NoteCombatBranch("swapping to melee");
                            ClearBackOff();
                            StopMoving();
                            return;
                        }
                    }
                }
            }

            // A blade within reach but walled off counts as a reason to move. The bow flag stops
            // circling for a lane, and both flags are passed to the approach.
            bool wallOccludedMelee = !usingBow && dist <= combatReach
                && !targetLevelAimGap && _controller.BladeWalledFrom(m_targetCreature);
            bool wallOccludedBow = noLaneShooterClose
                && _controller.BladeWalledFrom(m_targetCreature);

            // Within reach, on level terrain, with a lane and no wall, the move block is skipped
            // and control goes straight to fighting.
            bool move = dist > combatReach || targetLevelAimGap || noLaneShooterClose
                || wallOccludedMelee;
            if (move)
            {
                // A sneaking settler walks. The run flags passed below are the inverse of this.
                bool walking = _controller != null && _controller.IsSneaking;
                m_character.SetWalk(walking);
                // For no lane, half the distance is clamped between 2.5 m and reach: 10 m at reach
                // 15 gives 5 m. Otherwise it is 70% of reach, but never under 0.6 m: reach 2 gives
                // 1.4 m.
                float desired = noLaneShooterClose
                    ? Mathf.Clamp(dist * 0.5f, 2.5f, combatReach)
                    : Mathf.Max(0.6f, combatReach * 0.7f);

                if (noLaneShooterClose && m_targetCreature != null)
                {
                    // With noBackoffDanger 6.3, startFloor is 8.3 and gateTarget 8.8. Circling
                    // happens from 6.3 m out to 8.8 m plus LaneSeekBand, unless a wall is in the
                    // way.
                    float startFloor = noBackoffDanger + 2f;
                    float gateTarget = startFloor + 0.5f;
                    if (!wallOccludedBow && dist >= noBackoffDanger && dist <= gateTarget + LaneSeekBand)
                    {
                        // The first call starts the patience clock. A true result means the target
                        // was dropped and the tick must end.
                        if (NoLaneTooLong()) return;
                        // Close with no lane and the clock under its limit: keep the bow up
                        // and circle the target until a shot opens.
                        if (SeekLaneAround(dt, tpos, Mathf.Max(dist, gateTarget), !walking))
                        {
                            NoteCombatBranch("circling for a lane");
                            _controller.SetCombatStatus("$inn_status_fighting");
                            return;
                        }
                        // Nowhere round it has a shot: hold the ground and wait.
                        NoteCombatBranch("holding for a lane");
                        StopMoving();
                        FaceTowards(dt, tpos);
                        _controller.SetCombatStatus("$inn_status_holding_ground");
                        return;                    }

                    // Outside the circling band, the approach never aims closer than gateTarget.
                    desired = Mathf.Max(desired, gateTarget);
                }

                _controller.SetCombatStatus("$inn_status_fighting");
                // Each tick a sortie is allowed pushes _skirmishSortieUntil two seconds ahead.
                // skirmishGates is passed to the approach as its gates flag.
                bool skirmishSortie = m_targetCreature != null
                    && _controller.MaySortieAgainst(m_targetCreature);
                if (skirmishSortie)
                {
                    _skirmishSortieUntil = Time.time + 2f;
                }
                bool skirmishGates = _controller.MaySortieThroughGates
                    || skirmishSortie || (m_targetCreature != null && _controller.IsPreyKind(m_targetCreature));
                // While the hold commitment for this same target runs and the target is more than
                // 1 m beyond reach, the settler holds instead of trying to route again.
                if (_holdCommitTarget == m_targetCreature
                    && Time.time < _holdCommitUntil
                    && dist > combatReach + 1f)
                {
                    HoldAgainstUnreachableTarget(dt, tpos, usingBow);
                    return;
                }
                // Driving ends the tick, and RoutingFailed is handled in the switch. Any other
                // result falls through to the back-off or MoveAndAvoid step below.
                ApproachResult approach = DriveCombatApproach(dt, tpos, desired, !walking, skirmishGates, wallOccludedMelee || wallOccludedBow);
                if (Diagnostics.Enabled && Time.time >= _nextChaseReport)
                {
                    _nextChaseReport = Time.time + 4f;
                    Diagnostics.Log(
                        $"Innangard[chase]: {_controller.PanelName} -> {m_targetCreature?.name} at {dist:0.0}m "
                        + $"(reach {combatReach:0.0}, bow {usingBow}, gates {skirmishGates}) = {approach}"
                        + (approach == ApproachResult.RoutingFailed && _approachFailure != null ? $" - {_approachFailure}" : ""));
                }
                // Any result other than a routing failure clears the failure clock and
                // _walledOffGateShut.
                if (approach != ApproachResult.RoutingFailed) { _routingFailingSince = 0; _walledOffGateShut = false; }
                switch (approach)
                {
                    case ApproachResult.Driving: return;
                    case ApproachResult.RoutingFailed:
                        // For the first RoutingFailsAfter seconds of failing, the settler only
                        // stops and faces. After that it commits to holding for seven seconds,
                        // renewed only when the commitment has expired or the target has changed.
                        if (_routingFailingSince <= 0)
                        {
                            _routingFailingSince = Time.time;
                        }
                        if (Time.time - _routingFailingSince < RoutingFailsAfter)
                        {
                            StopMoving();
                            FaceTowards(dt, tpos);
                            return;
                        }
                        if (_holdCommitTarget != m_targetCreature || Time.time >= _holdCommitUntil)
                        {
                            _holdCommitTarget = m_targetCreature;
                            _holdCommitUntil = Time.time + 6f + 1f;
                        }
                        HoldAgainstUnreachableTarget(dt, tpos, usingBow);
                        return;
                }

                // A bow inside the danger band counts toward no-lane patience and tries to give
                // ground. If backing off fails, control leaves the move block and runs the
                // within-reach code.
                if (usingBow && m_targetCreature != null && dist < backoffBoostedDanger)
                {
                    if (NoLaneTooLong()) return;
                    if (Diagnostics.Enabled && Time.time >= _nextNoLaneReport)
                    {
                        _nextNoLaneReport = Time.time + 4f;
                        Diagnostics.Log(
                            $"Innangard[combat]: {_controller.PanelName} has no shot at {m_targetCreature.name} from {dist:0.0}m; stepping back for a lane");
                    }
                    if (TryBackOffFromTarget(dt, tpos, dist))
                    {
                        NoteCombatBranch("giving ground");
                        _controller.SetCombatStatus("$inn_status_backing_off");
                        return;
                    }
                }
                else
                {
                    // MoveAndAvoid is given desired as its distance argument.
                    MoveAndAvoid(dt, tpos, desired, !walking);
                    return;
                }

            }
            // Within weapon reach.
            _noLaneSince = 0;
            // Reaching this point clears the no-lane and unreachable clocks, along with the
            // command and the physical route, even when it comes from a failed back-off.
            _unreachableSince = 0;
            _combatCommand = null; ClearPhysicalRoute();

            // Both messages are diagnostic only and change no state.
            if (usingBow && dist < backoffBoostedDanger && Diagnostics.Enabled)
            {
                Diagnostics.Log($"Innangard[combat]: {_controller.PanelName} is inside the bow's danger band ({dist:0.0}m < {backoffBoostedDanger:0.0}m); giving ground");
            }
            else if (!usingBow && dist < 4f && Diagnostics.Enabled && _controller.FindBow() != null)
            {
                Diagnostics.Log($"Innangard[combat]: {_controller.PanelName} carries a bow but is fighting at {dist:0.0}m with something else in hand");
            }

            // A bow against a prey-kind AnimalsVeg target never backs off. The settler stands and
            // shoots even inside the band.
            bool promisedDraw = usingBow && _controller != null && m_targetCreature != null
                && _controller.IsPreyKind(m_targetCreature)
                && m_targetCreature.m_faction == Character.Faction.AnimalsVeg;
            // First case: out of the band or a promised draw clears the cornered latch and the
            // back-off. Otherwise the order is: a live cornered latch keeps standing; Mixed within
            // MeleeSwapRange swaps; else back off, then draw a blade, then latch cornered.
            if (!usingBow || dist >= backoffBoostedDanger || promisedDraw)
            {
                _corneredUntil = 0f;
                ClearBackOff();
            }
            else if (Time.time < _corneredUntil)
            { ClearBackOff(); }
            else if (dist <= MeleeSwapRange && _controller.CurrentWeaponMode == WeaponMode.Mixed && _controller.FindMeleeWeapon() != null)
            {
                NoteCombatBranch("swapping to melee");
                ClearBackOff();
                // The tick does not return here. The rest of it still uses the usingBow value read
                // at the top.
                _controller.SwapToMeleeNow();
            }
            else
            {
                if (TryBackOffFromTarget(dt, tpos, dist))
                {
                    NoteCombatBranch("giving ground");
                    _controller.SetCombatStatus("$inn_status_backing_off");
                    return;
                }

                // No room to give ground with the bow: draw a blade if there is one.
                if (_controller.TryDrawMelee())
                {
                    // After drawing a blade the settler stands and fights this tick.
                    NoteCombatBranch("drew a blade");
                    ClearBackOff();
                    Diagnostics.Log(
                        $"Innangard[combat]: {_controller.PanelName} could not give ground with the bow and drew a blade at {dist:0.0}m");
                }
                else if (usingBow)
                {
                    // No blade and nowhere to give ground: stand and shoot for a short
                    // while before trying to back off again.
                    ClearBackOff();
                    // Until this time passes, the cornered branch above skips back-off attempts.
                    _corneredUntil = Time.time + CorneredLatchSeconds;
                    Diagnostics.Log(
                        $"Innangard[combat]: {_controller.PanelName} is cornered with a bow at {dist:0.0}m and stands to shoot");
                }
            }

            // Every path that reaches here stops, faces and attacks.
            NoteCombatBranch("standing and fighting");
            StopMoving();
            FaceCombatTarget(dt, tpos, usingBow);

            // Parry only a fresh wind-up; otherwise keep the guard up.
            if (!usingBow)
            {
                // A parry fires only when InAttack turns from false to true. With a bow the flag
                // is cleared, so a wind-up already under way when a blade comes out still counts
                // as fresh.
                bool winding = m_targetCreature.InAttack();
                if (winding && !_targetWasAttacking) { _controller.TryParry(); }
                else                { _controller.Watch.RaiseGuard(); }
                _targetWasAttacking = winding;
            }
            else { _targetWasAttacking = false; }

            _controller.SetCombatStatus("$inn_status_fighting");
            // CanSwing decides whether a swing goes out this tick. It aims at the target's centre,
            // with terrain hits allowed.
            if (_controller.CanSwing())
            {
                _controller.FaceAndSwing(m_targetCreature.GetCenterPoint(), allowTerrainHit: true, target: m_targetCreature);
            }
        }

        /// <summary>
        /// Clears the route, then reuses the held dry point. A new one is searched for when two
        /// seconds have passed, when the point has gone under water or is lava, or when the settler
        /// is within 1 m of it.
        /// </summary>
        private void DriveCombatSwimEscape(float dt)
        {
            ClearPhysicalRoute();
            if (_combatDryPoint == null || Time.time >= _nextCombatDrySearch
                || WorkArea.Submerged(_combatDryPoint.Value) || IsLavaAt(_combatDryPoint.Value)
                || Utils.DistanceXZ(transform.position, _combatDryPoint.Value) < 1f)
            {
                // While no point is held, the null check above makes this search run again on
                // every tick.
                _nextCombatDrySearch = Time.time + 2f; _combatDryPoint = FindNearbyDryCombatPoint();
            }
            if (_combatDryPoint != null)
            {
                _controller.SetCombatStatus("$inn_status_fighting");
                MoveTo(_combatDryPoint.Value, 0.5f, true);
                if (Diagnostics.Enabled && Time.time >= _nextWaterCombatReport)
                {
                    _nextWaterCombatReport = Time.time + 5f; Diagnostics.Log($"Innangard[combat-water]: {_controller.PanelName} is swimming; leaving combat to reach dry ground {Utils.DistanceXZ(transform.position, _combatDryPoint.Value):0.0}m away");
                }
                return;
            }
            StopMoving();
            // With no target, the settler faces its own position.
            FaceTowards(dt, m_targetCreature != null ? m_targetCreature.transform.position : transform.position);
        }

        /// <summary>
        /// Returns false wherever no heightmap covers the point. The 0.6 is passed through to
        /// IsLava.
        /// </summary>
        private static bool IsLavaAt(Vector3 point)
        {
            Heightmap heightmap = Heightmap.FindHeightmap(point);
            return heightmap != null && heightmap.IsLava(point, 0.6f);
        }
        /// <summary>
        /// Searches rings of 4, 8, 12, 16 and 20 m, each with 8 directions 45° apart starting along
        /// +x, so up to 40 candidates, nearest ring first. The first projected point that is
        /// neither submerged nor lava wins.
        /// </summary>
        private Vector3? FindNearbyDryCombatPoint()
        {
            Vector3 @base = transform.position;
            for (float radius = 4f; radius <= 20f;
                radius += 4f)
            {
                for (int i = 0; i < 8; i++)
                {
                    float angle = i * (Mathf.PI / 4f);
                    if (!CivilPathPlanner.TryProjectWalkPoint(@base + new Vector3(
                        Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * radius,
                        transform, out Vector3 candidate, avoidFire: true)
                        || WorkArea.Submerged(candidate) || IsLavaAt(candidate))
                    {
                        continue;
                    }

                    if (Diagnostics.Enabled)
                    {
                        Diagnostics.Log(
                            $"Innangard[combat-water]: {_controller.PanelName} found dry footing {Utils.DistanceXZ(@base, candidate):0.0}m away");
                    }
                    return candidate;
                }
            }
            Diagnostics.Log(
                $"Innangard[combat-water]: {_controller.PanelName} could not project nearby dry footing");
            return null;
        }

        /// <summary>
        /// Turns at most 240° per second on the horizontal plane. It does nothing when the target
        /// is within 0.1 m horizontally.
        /// </summary>
        private void FaceCombatTarget(float dt, Vector3 target, bool usingBow)
        {
            Vector3 to = target - transform.position; to.y = 0f;
            if (to.sqrMagnitude > 0.01f)
            {
                to.Normalize();
                transform.rotation = Quaternion.RotateTowards(transform.rotation, Quaternion.LookRotation(to), 240f * dt);
                // With a bow the look direction comes from RangedAim; otherwise the flat direction
                // to the target is used.
                m_character.SetLookDir(usingBow ? RangedAim() : to, 0f);
            }
        }

        /// <summary>
        /// _lastCombatBranch only updates while diagnostics are enabled, so only changes of branch
        /// are logged.
        /// </summary>
        private void NoteCombatBranch(string branch)
        {
            if (Diagnostics.Enabled && _lastCombatBranch != branch)
            {
                Diagnostics.Log($"Innangard[combat]: {_controller.PanelName} switched from {_lastCombatBranch ?? "nothing"} to {branch}");
                _lastCombatBranch = branch;
            }
        }

        /// <summary>
        /// After MoveAndAvoid, if the move direction is shorter than 0.2 m, it sets a straight move
        /// direction toward point, unless point is within 0.1 m horizontally.
        /// </summary>
        private void MoveAwayWithoutTurningFirst(float dt, Vector3 point, float dist, bool run)
        {
            MoveAndAvoid(dt, point, dist, run);
            if (m_character.GetMoveDir().sqrMagnitude >= 0.04f) return;
            Vector3 away = point - transform.position; away.y = 0f;
            if (away.sqrMagnitude < 0.01f) return;
            m_character.SetMoveDir(away.normalized);
            m_character.SetRun(run);
        }

        /// <summary>
        /// Zeroing _backOffSince also drops the 2 m boost on the danger band.
        /// </summary>
        private void ClearBackOff()
        { _backOffSince = 0; _hasBackOffPoint = false; }

        // Gives up on the target after twenty seconds without a shot from close by.
        private bool NoLaneTooLong()
        {
            // The first call starts the clock and returns false. Once NoLanePatience has passed,
            // the target is set aside, ignored and cleared, along with the lane-seek point and the
            // command.
            if (_noLaneSince <= 0f) { _noLaneSince = Time.time; return false; }
            if (Time.time - _noLaneSince <= NoLanePatience || m_targetCreature == null)
            { return false; }

            Diagnostics.Log(
                $"Innangard[chase]: {_controller.PanelName} found no shot at {m_targetCreature.name} from close by in {NoLanePatience:0}s; leaving it for a minute");
            _controller.SetAsideFor(m_targetCreature.gameObject, UnreachableQuarrySetAside, 900f); IgnoreForNow(m_targetCreature); _noLaneSince = 0f; _hasLaneSeekPoint = false; _combatCommand = null; ClearHostileTarget();
            return true;
        }

        /// <summary>
        /// Returns true while moving to a lane point. A held point is followed until the settler
        /// arrives or LaneSeekKeep runs out. New searches run at most once per LaneSeekRetry.
        /// </summary>
        private bool SeekLaneAround(float dt, Vector3 threat, float radius, bool run)
        {
            if (_hasLaneSeekPoint && Time.time < _laneSeekUntil && Utils.DistanceXZ(transform.position, _laneSeekPoint) > _laneSeekArrive)
            {
                // Step moves to a nearby point are always walked.
                MoveAndAvoid(dt, _laneSeekPoint, Mathf.Min(0.6f, _laneSeekArrive), run && !_laneSeekIsStep);
                return true;
            }
            _hasLaneSeekPoint = false;
            _laneSeekArrive = 1f;
            _laneSeekIsStep = false;
            // Between searches this returns false, so the caller holds ground and waits.
            if (Time.time < _nextLaneSeek || ZoneSystem.instance == null || m_targetCreature == null) { return false; }
            _nextLaneSeek = Time.time + LaneSeekRetry;

            Vector3 away = transform.position - threat; away.y = 0f;
            // When the settler stands on the threat, it uses its own backward direction.
            if (away.sqrMagnitude < 0.01f) away = -transform.forward;
            away.Normalize();
            float water = ZoneSystem.instance.m_waterLevel;
            foreach (float angle in LaneSeekAngles)
            {
                // Rotates the settler's bearing from the threat by angle times side. Angle 90 at
                // radius 8 gives a point 8 m from the threat, a quarter turn round.
                Vector3 candidate = threat + Quaternion.Euler(0, angle * _laneSeekSide, 0) * away * radius;
                // Rejects points with no solid ground or less than 0.3 m above the water level. A
                // shot is then tested from the arrow origin at that spot.
                if (!ZoneSystem.instance.GetSolidHeight(candidate, out float h, 1000) || h < water + 0.3f) continue;
                candidate.y = h;
                if (!HasClearBallisticShot(ArrowOrigin(candidate, m_targetCreature.GetCenterPoint()), m_targetCreature, out _, out _)) continue;
                _laneSeekPoint = candidate; _hasLaneSeekPoint = true;
                _laneSeekUntil = Time.time + LaneSeekKeep;
                // After picking a negative angle the side flips, so later searches try first the
                // direction just taken.
                if (angle < 0) _laneSeekSide = -_laneSeekSide;
                if (Diagnostics.Enabled)
                {
                    Diagnostics.Log($"Innangard[combat]: {_controller.PanelName} has no shot at {m_targetCreature.name} "
                        + $"from {Utils.DistanceXZ(transform.position, threat):0.0}m; moving {angle * _laneSeekSide:0} degrees round "
                        + $"to {candidate.x:0.0}, {candidate.z:0.0} where it has one");
                }
                MoveAndAvoid(dt, _laneSeekPoint, 0.6f, run);
                return true;
            }

            // No spot on the ring has a shot: try a few steps aside from where the
            // settler stands.
            Vector3 here = transform.position;
            foreach (float step in LaneStepDistances)
            {
                foreach (float angle in LaneStepAngles)
                {
                    // Steps from the settler toward the threat's side, rotated, keeping within 1.2
                    // m of its current height. Such a point counts as reached at 0.45 m.
                    Vector3 candidate = here + Quaternion.Euler(0, angle * _laneSeekSide, 0) * -away * step;
                    if (!ZoneSystem.instance.GetSolidHeight(candidate, out float h, 1000)
                        || h < water + 0.3f || Mathf.Abs(h - here.y) > 1.2f) continue;
                    candidate.y = h;
                    if (!HasClearBallisticShot(ArrowOrigin(candidate, m_targetCreature.GetCenterPoint()), m_targetCreature, out _, out _)) continue;
                    _laneSeekPoint = candidate; _hasLaneSeekPoint = true;
                    _laneSeekUntil = Time.time + LaneSeekKeep;
                    _laneSeekArrive = 0.45f;
                    _laneSeekIsStep = true;
                    if (angle < 0) { _laneSeekSide = -_laneSeekSide; }
                    if (Diagnostics.Enabled)
                    {
                        Diagnostics.Log($"Innangard[combat]: {_controller.PanelName} has no shot at {m_targetCreature.name} "
                            + $"from where it stands; stepping {step:0.0}m aside to {candidate.x:0.0}, {candidate.z:0.0} where it has one");
                    }
                    MoveAndAvoid(dt, _laneSeekPoint, 0.45f, false);
                    return true;
                }
            }

            // Shares _nextNoLaneReport with the back-off log, so these reports come at most once
            // every four seconds.
            if (Diagnostics.Enabled && Time.time >= _nextNoLaneReport)
            {
                _nextNoLaneReport = Time.time + 4f;
                Diagnostics.Log(
                    $"Innangard[combat]: {_controller.PanelName} has no shot at {m_targetCreature.name} from anywhere round it at this distance; holding outside its reach");
            }
            return false;
        }
    }
}
