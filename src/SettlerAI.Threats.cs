/*
 * Chooses which hostile creatures a settler engages, checks whether a ranged release has an
 * unobstructed path, and watches the body's movement for stalls and small obstacles. Follower and
 * settlement-defence policies both filter Character.GetAllCharacters() through IsCombatEnemy,
 * IsHostileQuarry and IsHostileTo, throttle scans with the shared _nextTargetScan, and hand the
 * best candidate to EngageTarget. The shot checks share the ShotSightOverlaps and ShotSightHits
 * buffers and refuse a release when a buffer is full. Movement tracking keeps progress distances
 * and timestamps (_progressDistance, _bodyMovedAt, _routeAnchor) that the hop and shut-door checks
 * read to decide when a still body hops a low step or leaves a recovery route for a door route.
 */
using System;
using UnityEngine;

namespace Innangard
{
    internal sealed partial class SettlerAI : MonsterAI
    {
        /// <summary>
        /// Whether a ranged release can actually reach what the body is aimed at, investigated
        /// the same way an arrow is: from the launch point, along the gravity-curved path.
        /// A Piece before the target is reported, not skipped.
        /// </summary>
        private bool HasClearBallisticShot(Vector3 origin, Character target, out string blockerName, out float blockerDistance)
        {
            blockerName = null;
            blockerDistance = 0f;
            // The equipped weapon's attack supplies projectile speed and gravity; with no attack,
            // including a body that is not a Humanoid, the check falls back to a straight line to
            // the target's centre.
            ItemDrop.ItemData bow = (m_character as Humanoid)?.GetCurrentWeapon();
            Attack attack = bow?.m_shared?.m_attack;
            if (attack == null)
            {
                return HasClearShotToPoint(origin, target.GetCenterPoint(), target, out blockerName, out blockerDistance);
            }

            // Releasing from inside a collider is a hard stop.
            int overlaps = Physics.OverlapSphereNonAlloc(
                origin, ShotClearanceRadius, ShotSightOverlaps, ShotSightMask, QueryTriggerInteraction.Ignore);
            // A full buffer may have cut the answer off; refuse it rather than release uninvestigated.
            if (overlaps >= ShotSightOverlaps.Length)
            {
                blockerName = $"crowded shot origin ({ShotSightOverlaps.Length}+ colliders)";
                return false;
            }
            // Any overlapping collider other than the settler, the target or an enemy in the lane
            // blocks the release. The first one found is reported, at distance zero, because the
            // obstruction sits at the launch point.
            for (int i = 0; i < overlaps; i++)
            {
                var collider = ShotSightOverlaps[i];
                if (!collider
                    || collider.GetComponentInParent<Character>() == m_character
                    || collider.GetComponentInParent<Character>() == target
                    || SettlerShotReleaseGuard.IsEnemyInLane(collider, m_character))
                {
                    continue;
                }
                Piece piece = collider.GetComponentInParent<Piece>();
                Transform hit = collider.transform;
                // The blocker is named after its building piece if it has one, otherwise after its
                // root object, so diagnostics name the whole structure rather than a child
                // collider.
                blockerName = piece != null ? piece.gameObject.name
                    : (hit.root != null ? hit.root.name : collider.name);
                blockerDistance = 0f;
                return false;
            }

            Vector3 aim = target.GetCenterPoint();
            Vector3 baseAim = aim - origin;
            ItemDrop.ItemData ammo = (m_character as Humanoid)?.GetAmmoItem();
            float speed = SettlerProjectilePatches.FullDrawSpeed(attack, ammo);
            // travel is the flight time at full-draw speed toward the target's current motion. It
            // both leads the target and sets how far gravity will drop the arrow.
            float travel = SettlerProjectilePatches.InterceptTime(baseAim, target.GetVelocity(), speed);
            float gravity = SettlerProjectilePatches.ProjectileGravity(attack, ammo);
            // The aim point moves ahead by velocity times flight time and is raised by the drop
            // 0.5·g·t². Example: g = 10 and t = 0.8s lift it 3.2m.
            Vector3 lead = aim + target.GetVelocity() * travel;
            if (gravity > 0f)
            {
                lead += Vector3.up * (0.5f * gravity * travel * travel);
            }
            Vector3 leadDir = lead - origin;
            // A target already past the muzzle, or a launch too slow to beat the cap, has
            // no meaningful arc to trace; the line test is the honest answer there.
            if (leadDir.sqrMagnitude <= 1e-3f || travel <= 0f)
            {
                return HasClearShotToPoint(origin, aim, target, out blockerName, out blockerDistance);
            }
            // From here on leadDir is a unit launch direction, so speed * t is the distance flown
            // along it.
            leadDir.Normalize();

            // Trace the gravity-curved arrow in short segments; the straight chord can pass
            // clean over a wall the real arrow curves into.
            int steps = Mathf.Clamp(Mathf.CeilToInt(speed * travel / 0.6f), 1, 96);
            // steps cuts the flight into pieces of about 0.6m of launch travel, clamped to 1–96.
            // Example: speed 50 and travel 0.5s give ceil(25 / 0.6) = 42 segments.
            Vector3 priorPoint = origin;
            for (int step = 1; step <= steps; step++)
            {
                float t = travel * step / steps;
                // Each sample is the straight launch along leadDir minus gravity's drop at time t.
                // The last sample, at t = travel, is where the arrow should be at intercept.
                Vector3 point = origin + leadDir * (speed * t) - Vector3.up * (0.5f * gravity * t * t);
                Vector3 segment = point - priorPoint;
                float length = segment.magnitude;
                // A near-zero segment is skipped, because dividing by its length would give no
                // usable direction; priorPoint still advances to the new sample.
                if (length > 1e-3f)
                {
                    int hits = Physics.SphereCastNonAlloc(
                        priorPoint, ShotClearanceRadius, segment / length, ShotSightHits,
                        length, ShotSightMask, QueryTriggerInteraction.Ignore);
                    // Same hazard for each segment: a full buffer fails closed.
                    if (hits >= ShotSightHits.Length)
                    {
                        blockerName = $"crowded shot lane ({ShotSightHits.Length}+ colliders)";
                        blockerDistance = Vector3.Distance(origin, priorPoint);
                        return false;
                    }
                    // SphereCastNonAlloc does not sort its results, so the nearest hit in the
                    // segment is found by scanning.
                    float nearest = float.MaxValue;
                    RaycastHit nearestHit = default;
                    for (int i = 0; i < hits; i++)
                    {
                        RaycastHit hit = ShotSightHits[i];
                        if (!hit.collider
                            || hit.collider.GetComponentInParent<Character>() == m_character)
                        {
                            continue;
                        }
                        // Non-piece geometry right at the target is part of it; a building
                        // piece stays an obstruction.
                        if (hit.collider.GetComponentInParent<Piece>() == null
                            && Vector3.Distance(hit.point, aim) <= target.GetRadius() + 0.5f)
                        {
                            continue;
                        }
                        if (hit.distance < nearest)
                        {
                            nearest = hit.distance;
                            nearestHit = hit;
                        }
                    }
                    // Only the segment's nearest remaining hit decides. If it is the target or an
                    // enemy in the lane, this segment passes and tracing goes on; anything else
                    // blocks the shot.
                    if (nearest != float.MaxValue
                        && nearestHit.collider.GetComponentInParent<Character>() != target
                        && !SettlerShotReleaseGuard.IsEnemyInLane(
                            nearestHit.collider, m_character))
                    {
                        Piece piece = nearestHit.collider.GetComponentInParent<Piece>();
                        Transform hit = nearestHit.collider.transform;
                        blockerName = piece != null ? piece.gameObject.name
                            : (hit.root != null ? hit.root.name : nearestHit.collider.name);
                        // The reported distance is the straight distance from the origin to the
                        // segment's start plus the hit's distance along the segment, not the arc
                        // length.
                        blockerDistance = Vector3.Distance(origin, priorPoint) + nearest;
                        return false;
                    }
                }
                priorPoint = point;
            }
            // Reached only when every segment was clear or held nothing but excused hits.
            return true;
        }

        /// <summary>
        /// A straight sphere cast along the chord, with the same radius and mask as the arc trace.
        /// Unlike the arc trace, geometry near the target is not excused here.
        /// </summary>
        private bool HasClearShotToPoint(Vector3 origin, Vector3 aim, Character target, out string blockerName, out float blockerDistance)
        {
            blockerName = null;
            blockerDistance = 0f;
            Vector3 toAim = aim - origin;
            float distance = toAim.magnitude;
            // An aim within 5cm of the origin leaves nothing to cast along, so it counts as clear.
            if (distance <= 0.05f)
            {
                return true;
            }

            int hits = Physics.SphereCastNonAlloc(
                origin, ShotClearanceRadius, toAim / distance, ShotSightHits, distance,
                ShotSightMask, QueryTriggerInteraction.Ignore);
            // Full buffer: the lane may be cut off, so fail closed (no release).
            if (hits >= ShotSightHits.Length)
            {
                blockerName = $"crowded shot lane ({ShotSightHits.Length}+ colliders)";
                blockerDistance = 0f;
                return false;
            }
            float nearest = float.MaxValue;
            RaycastHit nearestHit = default;
            for (int i = 0; i < hits; i++)
            {
                RaycastHit hit = ShotSightHits[i];
                // Every hit except the settler's own body competes for nearest.
                if (hit.collider && hit.collider.GetComponentInParent<Character>() != m_character
                    && hit.distance < nearest)
                {
                    nearest = hit.distance;
                    nearestHit = hit;
                }
            }
            // The lane is clear when nothing was hit, or when the nearest hit is the target or an
            // enemy in the lane.
            if (nearest == float.MaxValue
                || nearestHit.collider.GetComponentInParent<Character>() == target
                || SettlerShotReleaseGuard.IsEnemyInLane(nearestHit.collider, m_character))
            {
                return true;
            }
            Piece piece = nearestHit.collider.GetComponentInParent<Piece>();
            Transform hitTransform = nearestHit.collider.transform;
            blockerName = piece != null ? piece.gameObject.name
                : (hitTransform.root != null ? hitTransform.root.name : nearestHit.collider.name);
            blockerDistance = nearest;
            return false;
        }

        private bool CanFireAtTarget(Character target)
        {
            // The checks run from cheap to costly and stop at the first failure: null, then the
            // reposition guard, then base visibility, then combat line of sight.
            return target != null
                && !SettlerShotReleaseGuard.MustReposition(m_character, target)
                && base.CanSeeTarget(target)
                && HasCombatLineOfSight(target);
        }

        /// <summary>
        /// Effective reach is 70% of the weapon's stated AI range, clamped to [RangedReachFloor,
        /// RangedReachCeiling]; a stated range of 0.1 or less uses the floor. Example: a stated 40
        /// gives 28 before clamping.
        /// </summary>
        private static float RangedReach(ItemDrop.ItemData weapon)
        {
            if (weapon?.m_shared == null)
            {
                return RangedReachFloor;
            }
            // DescribedBows.Add is false for a name already in the set, so each bow name is logged
            // once while diagnostics are on.
            if (Diagnostics.Enabled && DescribedBows.Add(weapon.m_shared.m_name))
            {
                Attack attack = weapon.m_shared.m_attack;
                Diagnostics.Log(
                    $"Innangard[equip]: bow {weapon.m_shared.m_name} says "
                    + $"aiAttackRange={weapon.m_shared.m_aiAttackRange:0.0}, "
                    + $"aiAttackRangeMin={weapon.m_shared.m_aiAttackRangeMin:0.0}, "
                    + $"projectileVel={attack?.m_projectileVel ?? 0f:0.0}, "
                    + $"accuracy={attack?.m_projectileAccuracy ?? 0f:0.0}");
            }
            float stated = weapon.m_shared.m_aiAttackRange;
            return Mathf.Clamp(stated > 0.1f ? stated * 0.7f : RangedReachFloor, RangedReachFloor, RangedReachCeiling);
        }

        private void ApplyFollowerCombatPolicy()
        {
            // Only the Follower role applies this policy.
            if (_controller == null || _controller.CurrentRole != SettlerRole.Follower)
            {
                return;
            }
            FollowerCombatMode followerCombatMode = _controller.Follower.CurrentFollowerCombatMode;
            // Passive stance clears any target and never scans, so a passive follower does not
            // pick new fights.
            if (followerCombatMode == FollowerCombatMode.Passive)
            {
                ClearHostileTarget();
                return;
            }

            // A held target is dropped when it is dead, no longer an enemy, or outside the range
            // the current stance allows. A target dropped here can be replaced by a scan in the
            // same call.
            if (m_targetCreature
                && (m_targetCreature.IsDead()
                    || !IsCombatEnemy(m_targetCreature)
                    || !FollowerMayRetainTarget(m_targetCreature, followerCombatMode)))
            {
                ClearHostileTarget();
            }

            // A live target, or a scan that is not yet due, ends the call; the throttle is shared
            // with the settlement-defence scan.
            if (m_targetCreature || Time.time < _nextTargetScan)
            {
                return;
            }
            _nextTargetScan = Time.time + FollowerTargetScanInterval;

            Character ambusher = null;
            float nearest = float.MaxValue;
            Player player = _controller.FollowedPlayer;
            foreach (var c in Character.GetAllCharacters())
            {
                // BaseAI.IsEnemy filters first by faction hostility; IsHostileQuarry and
                // IsCommittedThreat then narrow by behaviour.
                if (!c || c == m_character || c.IsDead() || !BaseAI.IsEnemy(m_character, c))
                {
                    continue;
                }

                if (_controller != null && TamingSanctuary.ProtectedAt(c, _controller.HomePosition))
                {
                    continue;
                }
                float distance = Vector3.Distance(base.transform.position, c.transform.position);
                float playerDistance = player == null
                    ? float.MaxValue
                    : Vector3.Distance(player.transform.position, c.transform.position);
                // Aggressive stance accepts any hostile quarry within AggressiveAcquireRadius of
                // the settler. Other non-passive stances accept only creatures already committed
                // to the settler or the followed player.
                bool eligible = followerCombatMode == FollowerCombatMode.Aggressive
                    ? distance <= AggressiveAcquireRadius && IsHostileQuarry(c, player)
                    : IsCommittedThreat(c, player, distance, playerDistance);
                if (!eligible)
                {
                    continue;
                }

                // A candidate ranks by its distance to whichever is closer, the settler or the
                // player. Example: a creature 30m from the settler but 5m from the player ranks as
                // 5.
                float nearestThreat = Mathf.Min(distance, playerDistance);
                if (nearestThreat < nearest)
                {
                    nearest = nearestThreat;
                    ambusher = c;
                }
            }

            if (ambusher)
            {
                EngageTarget(ambusher);
            }
        }

        /// <summary>
        /// The configured radius is used when the config entry exists, otherwise
        /// SettlementAcquireRadius.
        /// </summary>
        private static float SettlementDefenseRadius =>
            InnConfig.DefenseRadius == null ? SettlementAcquireRadius : InnConfig.DefenseRadius.Value;

        private void ApplySettlementDefensePolicy()
        {
            // Guards defend the whole settlement; other residents keep to their own work area.
            bool respectResidentWorkClaim = _controller.Role != SettlerRole.Guard;
            float defenseRadius = SettlementDefenseRadius;
            // Both radii scale with the defence radius. Example: 32m gives a resume radius of 18m
            // and a release radius of 42m.
            float resumeRadius = defenseRadius * 0.5625f;
            float releaseRadius = defenseRadius * 1.3125f;

            // A held target is released when dead, no longer an enemy, outside a non-guard's work
            // area, or beyond the release radius of both home and settler. Because release uses a
            // larger radius than acquisition, a target chased just past the edge is not dropped
            // and picked again.
            if (m_targetCreature
                && (m_targetCreature.IsDead()
                    || !IsCombatEnemy(m_targetCreature)
                    || (respectResidentWorkClaim && !_controller.IsInWorkArea(m_targetCreature.transform.position))
                    || (Utils.DistanceXZ(_controller.HomePosition, m_targetCreature.transform.position) > releaseRadius
                        && Utils.DistanceXZ(base.transform.position, m_targetCreature.transform.position) > releaseRadius)))
            {
                ClearHostileTarget();
            }

            if (m_targetCreature || Time.time < _nextTargetScan)
            {
                return;
            }
            // Defence scans recur every 0.25s, a fixed interval unlike the follower's
            // FollowerTargetScanInterval.
            _nextTargetScan = Time.time + 0.25f;

            Character defenseTarget = null;
            float nearest = float.MaxValue;
            foreach (var c in Character.GetAllCharacters())
            {
                if (!c || c == m_character || c.IsDead() || !IsCombatEnemy(c))
                {
                    continue;
                }
                if (_controller != null && TamingSanctuary.ProtectedAt(c, _controller.HomePosition))
                {
                    continue;
                }
                // With no player passed, only raid threats and creatures hostile to this settler
                // qualify.
                if (!IsHostileQuarry(c, null) || IsTemporarilyIgnored(c))
                {
                    continue;
                }
                if (respectResidentWorkClaim && !_controller.IsInWorkArea(c.transform.position))
                {
                    // Another settler owns that district. Let that resident approach/attack it.
                    continue;
                }

                float targetSettlementDistance = Utils.DistanceXZ(_controller.HomePosition, c.transform.position);
                float selfDistance = Utils.DistanceXZ(base.transform.position, c.transform.position);
                // alreadyEngaged holds when the creature is within the defence radius of this
                // settler and its AI targets any settler body, not necessarily this one.
                bool alreadyEngaged = selfDistance <= defenseRadius
                    && (c.GetBaseAI() as MonsterAI)?.m_targetCreature is SettlerBody;
                // A creature beyond the defence radius from home and beyond the resume radius from
                // the settler is skipped unless already engaged. Example with 32m: one 40m from
                // home and 20m from the settler is skipped, but at 15m from the settler it is
                // kept.
                if ((targetSettlementDistance > defenseRadius && selfDistance > resumeRadius)
                    && !alreadyEngaged)
                {
                    continue;
                }
                // Pick the nearest threat to either the settlement or this settler.
                float threat = Mathf.Min(targetSettlementDistance, selfDistance);
                if (threat < nearest)
                {
                    defenseTarget = c;
                    nearest = threat;
                }
            }

            if (defenseTarget)
            {
                EngageTarget(defenseTarget);
            }
        }

        /// <summary>Everything that may be engaged: raid threats and creatures hostile to
        /// the settler or the followed player.</summary>
        private bool IsHostileQuarry(Character candidate, Player followedPlayer)
        {
            // && binds tighter than ||, so this reads as (controller present and a raid threat) or
            // hostile to the settler or player.
            return _controller != null && _controller.IsRaidPlayerThreat(candidate)
                || IsHostileTo(candidate, m_character, followedPlayer);
        }

        /// <summary>
        /// True for faction enemies and raid threats; false for null.
        /// </summary>
        private bool IsCombatEnemy(Character candidate) =>
            candidate != null
            && (BaseAI.IsEnemy(m_character, candidate)
                || _controller != null && _controller.IsRaidPlayerThreat(candidate));

        internal static bool IsHostileTo(Character candidate, Character asking, Player followedPlayer, bool calmCounts = true)
        {
            if (candidate == null)
            {
                return false;
            }
            // Only MonsterAI-driven characters can count as hostile here.
            var monsterAi = candidate.GetBaseAI() as MonsterAI;
            if (monsterAi == null)
            {
                return false;
            }
            Character foe = monsterAi.m_targetCreature;
            if (foe == null)
            {
                // With no current target, creatures on the ignore list and the AnimalsVeg faction
                // never count.
                if (IsIgnoredCreature(candidate) || candidate.m_faction == Character.Faction.AnimalsVeg)
                {
                    return false;
                }
                // When calmCounts is set, creatures of a monster faction that are not a tameable
                // kind count as hostile even while calm; any other creature counts only once
                // alerted.
                if (calmCounts
                    && IsMonsterFaction(candidate.m_faction)
                    && !TamingSanctuary.IsTameableKind(candidate))
                {
                    return true;
                }
                return ((BaseAI)monsterAi).IsAlerted();
            }
            // Monsters only go after things that can be threats to a settler or the
            // followed player. A Boar fighting a Greyling is not a relationship the
            // settler should join. Player and settler fights remain engaged.
            if (asking != null && foe == asking || followedPlayer != null && foe == followedPlayer)
            {
                return true;
            }
            return foe.IsPlayer() || foe is SettlerBody;
        }

        /// <summary>
        /// The range test relies on the enum's numeric order from ForestMonsters to
        /// MistlandsMonsters, plus one value named only by its number.
        /// </summary>
        private static bool IsMonsterFaction(Character.Faction faction) =>
            faction >= Character.Faction.ForestMonsters && faction <= Character.Faction.MistlandsMonsters
            || faction == (Character.Faction)13;

        private static bool IsIgnoredCreature(Character candidate)
        {
            string configured = InnConfig.IgnoredCreatures?.Value;
            if (string.IsNullOrEmpty(configured) || candidate == null)
            {
                return false;
            }
            string name = candidate.m_name;
            string prefabName = candidate.gameObject.name;
            // Entries may be split by commas, semicolons or newlines, and the list is split again
            // on every call. An entry matches the display name exactly or is a prefix of the
            // prefab name, both ignoring case; for example, "Boar" matches a prefab named
            // "Boar(Clone)".
            foreach (string entry in configured.Split(new[] { ',', ';', '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string trimmed = entry.Trim();
                if (trimmed.Length > 0
                    && (string.Equals(trimmed, name, StringComparison.OrdinalIgnoreCase)
                        || prefabName.StartsWith(trimmed, StringComparison.OrdinalIgnoreCase)))
                {
                    return true;
                }
            }
            return false;
        }

        private bool IsCommittedThreat(Character candidate, Player player, float selfDistance, float playerDistance)
        {
            MonsterAI monsterAi = candidate.GetBaseAI() as MonsterAI;
            // A creature counts only while alerted, targeting this settler or the followed player,
            // and within ThreatPickRadius of either one.
            if (monsterAi == null || !monsterAi.IsAlerted())
            {
                return false;
            }
            Character foe = monsterAi.m_targetCreature;
            if (foe != m_character && (player == null || foe != player))
            {
                return false;
            }
            float radius = ThreatPickRadius;
            return selfDistance <= radius || playerDistance <= radius;
        }

        /// <summary>
        /// Radius is 20m when the settler is not in melee mode and has a bow, otherwise
        /// DefensiveThreatRadius.
        /// </summary>
        private float ThreatPickRadius =>
            _controller != null && _controller.CurrentWeaponMode != WeaponMode.Melee
                && _controller.FindBow() != null
                ? 20f : DefensiveThreatRadius;

        /// <summary>
        /// True when the candidate's AI targets this settler or the given player; unlike
        /// IsCommittedThreat, alert state and distance are not checked.
        /// </summary>
        private bool Threatens(Character candidate, Player player)
        {
            if (candidate == null)
            {
                return false;
            }
            var ai = candidate.GetBaseAI() as MonsterAI;
            Character currentTarget = ai?.m_targetCreature;
            if (currentTarget == null)
            {
                return false;
            }
            return currentTarget == m_character || (player != null && currentTarget == player);
        }

        private bool FollowerMayRetainTarget(Character target, FollowerCombatMode stance)
        {
            // _controller is dereferenced without a null check; the follower policy checks it
            // before reaching here.
            float distance = Vector3.Distance(base.transform.position, target.transform.position);
            if (stance == FollowerCombatMode.Aggressive)
            {
                // Aggressive stance keeps a target only while it is within AggressiveRetainRadius
                // of the settler and, when there is a followed player, of that player too.
                if (distance > AggressiveRetainRadius)
                {
                    return false;
                }
                Player player = _controller.FollowedPlayer;
                return player == null || Vector3.Distance(player.transform.position, target.transform.position) <= AggressiveRetainRadius;
            }

            Player followedPlayer = _controller.FollowedPlayer;
            float playerDistance = followedPlayer != null
                ? Vector3.Distance(followedPlayer.transform.position, target.transform.position)
                : float.MaxValue;
            bool threatensOwner = Threatens(target, followedPlayer);
            // In other stances, a target that threatens neither the settler nor the player is
            // dropped beyond DefensiveReleaseRadius. Any target is then kept only within
            // DefensiveRetainRadius of the settler or the player.
            if (!threatensOwner && distance > DefensiveReleaseRadius)
            {
                return false;
            }
            return distance <= DefensiveRetainRadius || playerDistance <= DefensiveRetainRadius;
        }

        private void TrackProgress(Vector3 target)
        {
            // The using scope times this phase under its name and ends when the method returns.
            using var _ = AiPhases.Measure("track.progress");
            TrackProgressCore(target);
        }

        private void TrackProgressCore(Vector3 target)
        {
            float distance = Utils.DistanceXZ(base.transform.position, target);
            // Progress counts only when the distance has shrunk by more than 0.35m since the last
            // reset. Example: a reset at 10m, then 9.6m, restarts the clock; 9.7m does not.
            if (_progressDistance - distance > 0.35f)
            {
                ResetProgress(target);
            }
        }

        /// <summary>Restarts the progress clock, measured against the given target or the
        /// current move goal.</summary>
        private void ResetProgress(Vector3? target = null)
        {
            if (NavigationDiagnostics.Enabled)
            {
                // The reset counter is kept only while navigation diagnostics are on.
                _diagResets++;
            }
            // An explicit target wins over _moveTarget. With neither, the distance becomes
            // float.MaxValue, so the next tracked distance always counts as progress.
            Vector3? referenceTarget = target ?? _moveTarget;
            _progressDistance = referenceTarget.HasValue
                ? Utils.DistanceXZ(base.transform.position, referenceTarget.Value)
                : float.MaxValue;
            _progressTime = Time.time;
        }

        private void TrackBodyMotion()
        {
            using var _ = AiPhases.Measure("track.body");
            TrackBodyMotionCore();
        }

        private void TrackBodyMotionCore()
        {
            // The first call only seeds the tracking state; motion is measured from the next call
            // on.
            if (!_bodyTracked)
            {
                ResetBodyTracking();
                return;
            }
            bool moved = Utils.DistanceXZ(base.transform.position, _lastBodyPosition) > BodyMotionEpsilon;
            // The route anchor moves whenever the body is off route, at its stall target, or has
            // drifted past RouteJitterRadius. _routeAnchorAt therefore records since when an
            // on-route body has stayed within that small circle.
            if (!OnRoute || StandingAtStallTarget() || Utils.DistanceXZ(base.transform.position, _routeAnchor) > RouteJitterRadius)
            {
                _routeAnchor = base.transform.position;
                _routeAnchorAt = Time.time;
            }
            // Standing at the stall target refreshes the movement time like real motion does, so
            // arriving and waiting is not read as being stuck.
            if (StandingAtStallTarget() || moved)
            {
                _lastBodyPosition = base.transform.position;
                _bodyMovedAt = Time.time;
                // Only the waypoint's own lead counts as route progress.
                if (moved && _moveTarget.HasValue && OnRoute)
                {
                    float distance = Utils.DistanceXZ(base.transform.position, _moveTarget.Value);
                    // Route progress is recorded only when the waypoint distance beats the best so
                    // far by more than 0.3m, so small shuffles do not count.
                    if (distance < _lastRouteDistance - 0.3f)
                    {
                        _lastRouteDistance = distance;
                        _lastRouteProgress = Time.time;
                    }
                }
            }
        }

        private bool StandingAtTarget()
        {
            // Arrival needs both horizontal closeness and a small height difference, so standing
            // on a floor above or below the goal does not count.
            return _moveTarget.HasValue
                && Utils.DistanceXZ(base.transform.position, _moveTarget.Value) <= ArrivalRadius
                && Mathf.Abs(base.transform.position.y - _moveTarget.Value.y) <= ArrivalHeight;
        }

        /// <summary>
        /// A body pressing against a low step it cannot walk over takes one small hop.
        /// </summary>
        private void TryHopStep()
        {
            using var _ = AiPhases.Measure("check.hop");
            TryHopStepCore();
        }

        private void TryHopStepCore()
        {
            // A hop needs a move target, tracked motion, an expired cooldown, at least
            // HopAfterStill seconds without moving, ground underfoot and no water.
            if (!_moveTarget.HasValue || !_bodyTracked || Time.time < _nextHop
                || m_character == null || Time.time - _bodyMovedAt < HopAfterStill
                || !m_character.IsOnGround() || m_character.InWater())
            {
                return;
            }
            Vector3 pressing = m_character.GetMoveDir();
            pressing.y = 0f;
            // A near-zero move direction means the body is not pressing anywhere, so there is no
            // step to test.
            if (pressing.sqrMagnitude < 0.01f)
            {
                return;
            }
            pressing.Normalize();
            Vector3 feet = base.transform.position;
            // Forward: a manageable step in the body's own path.
            if (!LowStepAhead(feet, pressing, out float rise, out string what))
            {
                // Aside, only after a longer stall.
                if (Time.time - _bodyMovedAt < HopAsideAfterStill
                    || !LowStepToOneSide(pressing, out rise, out what))
                {
                    return;
                }
            }
            // The cooldown is set before jumping, so a hop that does not clear the step is not
            // retried until HopEvery has passed.
            _nextHop = Time.time + HopEvery;
            m_character.Jump(false);
            Diagnostics.Navigation($"Innangard[ai]: {NavigationActor} hopped a "
                + $"{rise:0.00}m step it had caught on ({what})");
        }

        private bool LowStepToOneSide(Vector3 pressing, out float rise, out string what)
        {
            rise = 0f;
            what = null;
            // Directions are tried in HopAsideAngles order, rotated about the vertical from the
            // pressing direction, and the first low step found wins.
            foreach (float angle in HopAsideAngles)
            {
                Vector3 side = Quaternion.Euler(0f, angle, 0f) * pressing;
                if (LowStepAhead(base.transform.position, side, out rise, out what))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// A low step: something close ahead at leg height, nothing ahead a stride higher,
        /// and a top surface 0.1 to 0.9m above the feet.
        /// </summary>
        private bool LowStepAhead(Vector3 feet, Vector3 pressing, out float rise, out string what)
        {
            rise = 0f;
            what = null;
            // Probe 1: something within 0.7m ahead at 0.2m above the feet.
            if (!ClosestAhead(feet + Vector3.up * 0.2f, pressing, 0.7f, out RaycastHit step))
            {
                return false;
            }
            // Probe 2: nothing at 1m height up to 0.5m past the face, otherwise the obstacle is a
            // wall rather than a step.
            if (ClosestAhead(feet + Vector3.up * 1f, pressing, step.distance + 0.5f, out _))
            {
                return false;
            }
            // Probe 3: a downward ray from 1.2m up, 0.25m beyond the face, finds the step's top;
            // it reaches no lower than the feet.
            if (!Physics.Raycast(feet + pressing * (step.distance + 0.25f) + Vector3.up * 1.2f,
                Vector3.down, out RaycastHit top, 1.2f,
                CivilPathPlanner.ObstacleMask, QueryTriggerInteraction.Ignore))
            {
                return false;
            }
            // Example: a top 0.45m above the feet is accepted; 0.05m or 1.0m is rejected.
            rise = top.point.y - feet.y;
            if (rise < 0.1f || rise > 0.9f)
            {
                return false;
            }
            Piece piece = step.collider.GetComponentInParent<Piece>();
            what = piece != null ? piece.gameObject.name : step.collider.transform.root.name;
            return true;
        }

        private bool ClosestAhead(Vector3 from, Vector3 direction, float reach, out RaycastHit nearest)
        {
            nearest = default;
            bool any = false;
            // RaycastNonAlloc writes into the shared SnagHits buffer, and its results are not
            // sorted.
            int hits = Physics.RaycastNonAlloc(
                from, direction, SnagHits, reach, CivilPathPlanner.ObstacleMask,
                QueryTriggerInteraction.Ignore);
            for (int i = 0; i < hits; i++)
            {
                RaycastHit hit = SnagHits[i];
                // The settler's own colliders and any character are ignored, so only static
                // obstacles count.
                if (!hit.collider
                    || hit.collider.transform.IsChildOf(base.transform)
                    || hit.collider.GetComponentInParent<Character>() != null)
                {
                    continue;
                }
                if (!any || hit.distance < nearest.distance)
                {
                    nearest = hit;
                    any = true;
                }
            }
            return any;
        }

        private void NoteSnag()
        {
            using var _ = AiPhases.Measure("check.snag");
            // The shut-door hand-off runs before the core snag bookkeeping, so a route switched
            // here is already in place when that bookkeeping runs.
            HandShutDoorToDoorRoute();
            NoteSnagCore();
        }

        /// <summary>
        /// A settler on a recovery route that is pressed against a shut door hands
        /// over to a door route that crosses it.
        /// </summary>
        private void HandShutDoorToDoorRoute()
        {
            // The hand-off applies only on a recovery route with no door route yet, after at least
            // 2s without moving, outside the cooldown, and with no hostile target.
            if (_doorRoute != null || _recoveryRoute == null || !_moveTarget.HasValue
                || !_bodyTracked || m_character == null
                || Time.time - _bodyMovedAt < 2f || Time.time < _nextShutDoorHandOff
                || HasHostileTarget())
            {
                return;
            }
            // The cooldown is set before the probe, so it limits attempts to one every 2s even
            // when no door is found.
            _nextShutDoorHandOff = Time.time + 2f;
            Vector3 pressing = m_character.GetMoveDir();
            pressing.y = 0f;
            if (pressing.sqrMagnitude < 0.01f)
            {
                return;
            }
            pressing.Normalize();
            Vector3 origin = base.transform.position;
            // The capsule spans about 0.45–1.5m above the feet with a 0.3m radius and reaches 0.8m
            // ahead, roughly the body's own volume.
            int faces = Physics.CapsuleCastNonAlloc(
                origin + Vector3.up * 0.45f, origin + Vector3.up * 1.5f, 0.3f,
                pressing, SnagHits, 0.8f, CivilPathPlanner.ObstacleMask,
                QueryTriggerInteraction.Ignore);
            for (int i = 0; i < faces; i++)
            {
                Door door = DoorKind.Of(SnagHits[i].collider);
                if (door == null || !DoorIsShut(door))
                {
                    continue;
                }
                // The first shut door found ends the search. The recovery route is dropped and the
                // door remembered for 5s whether or not a door route begins.
                _recoveryRoute = null;
                _pressedAgainst = door;
                _pressedAgainstUntil = Time.time + 5f;
                if (TryBeginDoorRoute(door))
                {
                    Diagnostics.Navigation($"Innangard[ai]: {NavigationActor} was pressed"
                        + $" against shut {door.name}; crossing it by a door route");
                }
                return;
            }
        }
    }
}
