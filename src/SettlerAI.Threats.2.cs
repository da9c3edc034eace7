using System;
using UnityEngine;

namespace Innangard
{
    internal sealed partial class SettlerAI : MonsterAI
    {
        private bool HasClearShotToPoint(
            Vector3 origin,
            Vector3 aim,
            Character target,
            out string blockerName,
            out float blockerDistance)
        {
            blockerName = null;
            blockerDistance = 0f;
            var toward = aim - origin;
            var dist = toward.magnitude;
            // Origin and aim almost coincide, so there is no lane to test, and dividing by the
            // tiny distance below would give an unreliable direction.
            if (dist <= 0.05f) return true;

            int count = Physics.SphereCastNonAlloc(origin, ShotClearanceRadius, toward / dist,
                ShotSightHits, dist, ShotSightMask, QueryTriggerInteraction.Ignore);
            // A full buffer means the cast may have stopped reporting hits, so the nearest real
            // blocker could be missing from the results.
            if (count >= ShotSightHits.Length)
            {
                // Refuse it. A shot through whatever truncated this cast is the settler trusting an answer
                // it was NOT given.
                blockerName = "crowded shot lane (64+ colliders)";
                blockerDistance = 0f;
                return false;
            }

            float nearest = float.MaxValue;
            RaycastHit hit = default(RaycastHit);
            for (int i = 0; i < count; i++)
            {
                var candidate = ShotSightHits[i];
                if (candidate.collider == null) continue;
                // The cast starts inside the shooter's own body, so its colliders are skipped or
                // every shot would be blocked by itself.
                if (candidate.collider.GetComponentInParent<Character>() == m_character) continue;
                if (candidate.distance < nearest)
                {
                    nearest = candidate.distance;
                    hit = candidate;
                }
            }
            // Nothing but the shooter's own colliders lay along the lane, so the shot is clear.
            if (nearest == float.MaxValue) return true;
            // The nearest hit belonging to the target itself means the shot reaches it first.
            if (hit.collider.GetComponentInParent<Character>() == target) return true;
            // A hostile in the lane is a target, not an obstacle; the normal scan owns the retarget.
            if (SettlerShotReleaseGuard.IsEnemyInLane(hit.collider, m_character)) return true;

            var piece = hit.collider.GetComponentInParent<Piece>();
            var hitTransform = hit.collider.transform;
            // A building piece is named by its prefab object, which reads better in a stall report
            // than a child collider; other hits fall back to the root, then to the collider.
            blockerName = piece != null ? piece.gameObject.name
                : hitTransform.root != null ? hitTransform.root.name : hit.collider.name;
            blockerDistance = nearest;
            return false;
        }

        private bool CanFireAtTarget(Character target)
        {
            // Cheapest checks come first, and the line-of-sight casts run only once the guard and
            // the base sight test have passed.
            return target != null
                && !SettlerShotReleaseGuard.MustReposition(m_character, target)
                && base.CanSeeTarget(target)
                && HasCombatLineOfSight(target);
        }

        /// <summary>Engagement distance for a ranged AI, derived from the weapon in hand - the body
        /// itself is unarmed, and MonsterAI otherwise falls back to the generic 2.5m attack radius.
        /// aiAttackRange is what a Valheim archer says when its AI should stop advancing.
        /// </summary>
        private static float RangedReach(ItemDrop.ItemData weapon)
        {
            if (weapon?.m_shared == null)
            {
                return RangedReachFloor;
            }

            if (Diagnostics.Enabled && DescribedBows.Add(weapon.m_shared.m_name))
            {
                var attack = weapon.m_shared.m_attack;
                Diagnostics.Log(
                    $"Innangard[equip]: bow {weapon.m_shared.m_name} says aiAttackRange={weapon.m_shared.m_aiAttackRange:0.0}, " +
                    $"aiAttackRangeMin={weapon.m_shared.m_aiAttackRangeMin:0.0}, projectileVel={attack?.m_projectileVel ?? 0f:0.0}, " +
                    $"accuracy={attack?.m_projectileAccuracy ?? 0f:0.0}");
            }

            var stated = weapon.m_shared.m_aiAttackRange;
            // The weapon's stated AI range is trimmed to 70% so the settler closes in before the
            // edge of reach, then held between RangedReachFloor and 40m; e.g. 30m states 21m, 80m
            // states 56m which clamps to 40m. A range of 0.1m or less is treated as unstated and
            // gives the floor.
            return Mathf.Clamp(stated > 0.1f ? stated * 0.7f : RangedReachFloor, RangedReachFloor, 40f);
        }

        /// <summary>The promise a follower's stance makes.</summary>
        private void ApplyFollowerCombatPolicy()
        {
            if (_controller == null || _controller.CurrentRole != SettlerRole.Follower) return;
            var stance = _controller.Follower.CurrentFollowerCombatMode;

            // Passive drops any target and never scans, whatever is attacking.
            if (stance == FollowerCombatMode.Passive)
            {
                ClearHostileTarget();
                return;
            }

            if (m_targetCreature != null)
            {
                // A held target is kept only while it lives, is still an enemy and still fits the
                // stance's retention rule; otherwise it is cleared and a rescan may pick another
                // this same tick.
                if (m_targetCreature.IsDead() || !IsCombatEnemy(m_targetCreature)
                    || !FollowerMayRetainTarget(m_targetCreature, stance))
                    ClearHostileTarget();
            }
            // The scan runs only without a target and at most every 0.45s, since it walks every
            // character in the world.
            if (m_targetCreature != null || Time.time < _nextTargetScan) return;
            _nextTargetScan = Time.time + 0.45f;

            Character best = null;
            float bestRange = float.MaxValue;
            var followedPlayer = _controller.FollowedPlayer;
            foreach (var character in Character.GetAllCharacters())
            {
                if (character == null || character == m_character || character.IsDead()) continue;
                if (!BaseAI.IsEnemy(m_character, character)) continue;
                if (_controller != null
                    && TamingSanctuary.ProtectedAt(character, _controller.HomePosition)) continue;
                var selfRange = Vector3.Distance(transform.position, character.transform.position);
                var playerRange = followedPlayer != null
                    ? Vector3.Distance(followedPlayer.transform.position, character.transform.position)
                    : float.MaxValue;
                // Aggressive picks any hostile within 30m of the settler; any other active stance
                // picks only an alerted creature aimed at this settler or the followed player.
                var acquire = stance == FollowerCombatMode.Aggressive
                    ? selfRange <= 30f && IsHostileQuarry(character, followedPlayer)
                    : IsCommittedThreat(character, followedPlayer, selfRange, playerRange);
                if (!acquire) continue;

                // Ranking uses the nearer of the two distances, so a creature close to the player
                // wins even when it is far from the settler.
                var justified = Mathf.Min(selfRange, playerRange);
                if (justified < bestRange)
                {
                    best = character;
                    bestRange = justified;
                }
            }
            if (best != null) EngageTarget(best);
        }

        /// <summary>How big a settlement is, for its defenders too.</summary>
        private static float SettlementDefenseRadius
        {
            get
            {
                // Without a configured defence radius the settlement acquire radius stands in.
                return InnConfig.DefenseRadius == null
                    ? SettlementAcquireRadius
                    : InnConfig.DefenseRadius.Value;
            }
        }

        /// <summary>Settlement defence: settlers other than guards answer only inside their work area,
        /// and every defender stays within the leash of home and of itself.</summary>
        private void ApplySettlementDefensePolicy()
        {
            // Guards are the only role that may fight outside their work area; every other role is
            // held to it both when picking and when keeping a target.
            var contained = _controller.Role != SettlerRole.Guard;
            // One knob scales every leash, so the configured defence radius is true for all of them.
            var claim = SettlementDefenseRadius;
            // At the default claim of 32m a settler answers a creature up to 18m from itself even
            // when it is outside the claim around home.
            var answered = claim * 0.5625f;   // 18/32 at default
            // At the default claim of 32m a target is dropped only once it is more than 42m from
            // home and also more than 42m from the settler.
            var home = claim * 1.3125f;       // 42/32 at default

            if (m_targetCreature != null)
            {
                if (m_targetCreature.IsDead() || !IsCombatEnemy(m_targetCreature)
                    || (contained && !_controller.IsInWorkArea(m_targetCreature.transform.position))
                    || (Utils.DistanceXZ(_controller.HomePosition, m_targetCreature.transform.position) > home
                        && Utils.DistanceXZ(transform.position, m_targetCreature.transform.position) > home))
                    ClearHostileTarget();
            }

            if (m_targetCreature != null || Time.time < _nextTargetScan) return;
            // Settlement defence rescans every 0.25s, more often than a follower's 0.45s, and only
            // while no target is held.
            _nextTargetScan = Time.time + 0.25f;

            Character best = null;
            float bestRange = float.MaxValue;
            foreach (var character in Character.GetAllCharacters())
            {
                if (character == null || character == m_character || character.IsDead()) continue;
                if (!IsCombatEnemy(character)) continue;
                if (_controller != null
                    && TamingSanctuary.ProtectedAt(character, _controller.HomePosition)) continue;
                if (!IsHostileQuarry(character, null) || IsTemporarilyIgnored(character)) continue;
                if (contained && !_controller.IsInWorkArea(character.transform.position)) continue;
                var homeRange = Utils.DistanceXZ(_controller.HomePosition, character.transform.position);
                var selfRange = Utils.DistanceXZ(transform.position, character.transform.position);
                // A candidate is skipped only when it is outside the claim from home and also
                // beyond the answering distance from the settler, so either nearness alone is
                // enough.
                if (homeRange > claim && selfRange > answered) continue;

                // By whichever is nearer, so a forward guard treats an attacker on itself as a threat.
                var justified = Mathf.Min(homeRange, selfRange);
                if (justified < bestRange) { best = character; bestRange = justified; }
            }
            if (best != null) EngageTarget(best);
        }

        private bool IsHostileQuarry(Character candidate, Player followedPlayer)
        {
            // A player named as a threat by a settlement raid counts before the ordinary rule.
            if (_controller != null && _controller.IsRaidPlayerThreat(candidate)) return true;
            return IsHostileTo(candidate, m_character, followedPlayer);
        }

        private bool IsCombatEnemy(Character candidate)
        {
            return candidate != null
                && (BaseAI.IsEnemy(m_character, candidate)
                    || (_controller != null && _controller.IsRaidPlayerThreat(candidate)));
        }

        /// <summary>
        /// The settlement's own reading of "hostile": a creature fighting the asker, the followed
        /// player, any player or a settler; or, when it has no target, an untameable monster-faction
        /// creature (if calmCounts) or one that is alerted. calmCounts defaults to true.
        /// </summary>
        internal static bool IsHostileTo(Character candidate, Character asking, Player followedPlayer,
                                         bool calmCounts = true)
        {
            if (candidate == null) return false;
            var candidateAI = candidate.GetBaseAI() as MonsterAI;
            // Only MonsterAI creatures can be hostile here, since their target and alert state are
            // read from it.
            if (candidateAI == null) return false;

            var candidateTarget = candidateAI.m_targetCreature;
            if (candidateTarget == null)
            {
                // The user's named non-threats never count.
                if (IsIgnoredCreature(candidate)) return false;
                // Nor do calm animals.
                if (candidate.m_faction == Character.Faction.AnimalsVeg) return false;
                // An untameable monster-faction creature counts as hostile while idle only when
                // calmCounts is true; tameable kinds fall through to the alert check.
                if (calmCounts && IsMonsterFaction(candidate.m_faction) && !TamingSanctuary.IsTameableKind(candidate))
                    return true;
                // Only a creature committed to a fight counts; one passing through is not threatening.
                return candidateAI.IsAlerted();
            }
            // A creature with a target is hostile when it aims at the asker, the followed player,
            // any player or a settler body, and not when it fights another creature.
            if (asking != null && candidateTarget == asking) return true;
            if (followedPlayer != null && candidateTarget == followedPlayer) return true;
            return candidateTarget.IsPlayer() || candidateTarget is SettlerBody;
        }

        private static bool IsMonsterFaction(Character.Faction faction)
        {
            return faction == Character.Faction.ForestMonsters
                || faction == Character.Faction.Undead || faction == Character.Faction.Demon
                || faction == Character.Faction.MountainMonsters
                || faction == Character.Faction.SeaMonsters
                || faction == Character.Faction.PlainsMonsters
                || faction == Character.Faction.MistlandsMonsters;
        }

        /// <summary>Is this one of the user's named non-threats?</summary>
        private static bool IsIgnoredCreature(Character candidate)
        {
            var listed = InnConfig.IgnoredCreatures == null ? null : InnConfig.IgnoredCreatures.Value;
            if (string.IsNullOrEmpty(listed) || candidate == null) return false;
            var name = candidate.m_name;
            var prefab = candidate.gameObject.name;
            // Entries may be separated by commas, semicolons or new lines; each matches a display
            // name exactly or a prefab name by prefix, both ignoring case, so a prefix entry also
            // matches longer prefab names.
            foreach (var entry in listed.Split(new[] { ',', ';', '\n' },
                StringSplitOptions.RemoveEmptyEntries))
            {
                var wanted = entry.Trim();
                if (wanted.Length == 0) continue;
                if (string.Equals(wanted, name, StringComparison.OrdinalIgnoreCase)
                    || prefab.StartsWith(wanted, StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            return false;
        }

        private bool IsCommittedThreat(Character candidate, Player player,
                                       float selfDistance, float playerDistance)
        {
            var candidateAI = candidate.GetBaseAI() as MonsterAI;
            // Only an alerted creature with this settler or the player as its target is a
            // committed threat, and only within the pick radius of either of them.
            if (candidateAI == null || !candidateAI.IsAlerted()) return false;
            var candidateTarget = candidateAI.m_targetCreature;
            if (candidateTarget != m_character && (player == null || candidateTarget != player)) return false;
            var radius = ThreatPickRadius;
            return selfDistance <= radius || playerDistance <= radius;
        }

        /// <summary>How near a committed attacker must be before a settler picks it itself.
        /// Ten unarmed; twice that with a bow.</summary>
        private float ThreatPickRadius
        {
            get
            {
                var armed = _controller != null && _controller.CurrentWeaponMode != SettlerWeaponMode.AvoidWeapons
                    && _controller.FindBow() != null;
                // A bow counts only when the weapon mode does not avoid weapons and one can be
                // found.
                return armed ? 20f : DefensiveThreatRadius;
            }
        }

        private bool Threatens(Character candidate, Player player)
        {
            if (candidate == null) return false;
            var candidateAI = candidate.GetBaseAI() as MonsterAI;
            var candidateTarget = candidateAI?.m_targetCreature;
            if (candidateTarget == null) return false;
            return candidateTarget == m_character || (player != null && candidateTarget == player);
        }

        /// <summary>
        /// Whether a standing order may still hold this target now. Retention is looser than
        /// acquisition for a reason: the order has to outlast the walking it costs.
        /// </summary>
        private bool FollowerMayRetainTarget(Character target, FollowerCombatMode stance)
        {
            var selfRange = Vector3.Distance(transform.position, target.transform.position);
            if (stance == FollowerCombatMode.Aggressive)
            {
                // Aggressive keeps a target out to 45m, past its 30m pick range, so the chase does
                // not end the moment it starts; without a followed player only the settler's own
                // distance counts.
                if (selfRange > 45f) return false;
                var onPlayer = _controller.FollowedPlayer;
                return onPlayer == null
                    || Vector3.Distance(onPlayer.transform.position, target.transform.position) <= 45f;
            }
            // Assist: defence stays a defence however it was begun.
            var player = _controller.FollowedPlayer;
            var playerRange = player != null ? Vector3.Distance(player.transform.position, target.transform.position) : float.MaxValue;
            // Once the creature no longer targets the settler or the player, it is kept only at 4m
            // or closer.
            if (!Threatens(target, player) && selfRange > 4f) return false;
            // Keeping it still needs the settler or the player within 20m, the same as the armed
            // pick radius.
            return selfRange <= 20f || playerRange <= 20f;
        }

        private void TrackProgress(Vector3 target)
        {
            using (AiPhases.Scope phase1 = AiPhases.Measure("track.progress"))
            {
                TrackProgressCore(target);
            }
        }

        private void TrackProgressCore(Vector3 target)
        {
            var distance = Utils.DistanceXZ(transform.position, target);
            // Progress counts only once the settler is 0.35m nearer the target than the best
            // distance recorded, so small jitter never resets the stall clock.
            if (_progressDistance - distance > 0.35f)
                ResetProgress(target);
        }

        private void ResetProgress(Vector3? target = null)
        {
            if (NavigationDiagnostics.Enabled) _diagResets++;
            var destination = target ?? _moveTarget;
            // With no destination the recorded distance is float.MaxValue, so any later target
            // resets progress at the next check.
            _progressDistance = destination.HasValue
                ? Utils.DistanceXZ(transform.position, destination.Value)
                : float.MaxValue;
            _progressTime = Time.time;
        }

        private void TrackBodyMotion()
        {
            using (AiPhases.Scope phase1 = AiPhases.Measure("track.body"))
            {
                TrackBodyMotionCore();
            }
        }

        private void TrackBodyMotionCore()
        {
            // The first call only sets the baseline, so stall timers start from the moment
            // tracking begins rather than from zero.
            if (!_bodyTracked)
            {
                ResetBodyTracking();
                return;
            }

            // Body movement under 0.3m on the ground plane is treated as standing still, so
            // swaying in place does not count as motion.
            var moved = Utils.DistanceXZ(transform.position, _lastBodyPosition) > 0.3f;

            // The route anchor is rebased when off route, at the stall target, or once the body has left it.
            if (!OnRoute || StandingAtStallTarget() || Utils.DistanceXZ(transform.position, _routeAnchor) > 1f)
            {
                _routeAnchor = transform.position;
                _routeAnchorAt = Time.time;
            }

            if (StandingAtStallTarget() || moved)
            {
                _lastBodyPosition = transform.position;
                _bodyMovedAt = Time.time;
                if (moved && _moveTarget.HasValue)
                {
                    // The escalation guard against a door that never loads, and against a recovery route
                    // that keeps arching without closing: those feed the same measure.
                    if (_doorRoute != null || _recoveryRoute != null)
                    {
                        var remaining = Utils.DistanceXZ(transform.position, _moveTarget.Value);
                        // Route progress is recorded only for a gain of over 0.3m, so a route that
                        // arcs around the target without closing in stops counting as progress.
                        if (remaining < _lastRouteDistance - 0.3f)
                        {
                            _lastRouteDistance = remaining;
                            _lastRouteProgress = Time.time;
                        }
                    }
                }
            }
        }

        private bool StandingAtTarget()
        {
            // Vertical as well as horizontal.
            return _moveTarget.HasValue
                && Utils.DistanceXZ(transform.position, _moveTarget.Value) <= ArrivalRadius
                && Mathf.Abs(transform.position.y - _moveTarget.Value.y) <= ArrivalHeight;
        }

        /// <summary>
        /// Hops a low step the settler has been pressing against without moving.
        /// </summary>
        private void TryHopStep()
        {
            using (AiPhases.Scope phase = AiPhases.Measure("check.hop"))
                TryHopStepCore();
        }

        private void TryHopStepCore()
        {
            if (!_moveTarget.HasValue || !_bodyTracked || m_character == null) return;
            // A hop needs the body to have stood still for at least 1s, and hops are at least 2s
            // apart.
            if (Time.time < _nextHop || Time.time - _bodyMovedAt < 1f) return;
            if (!m_character.IsOnGround() || m_character.InWater()) return;

            var dir = m_character.GetMoveDir();
            dir.y = 0f;
            // A near-zero move direction means the settler is not pressing anywhere, so there is
            // no step to hop.
            if (dir.sqrMagnitude < 0.01f) return;
            dir.Normalize();

            float rise;
            string what;
            if (!LowStepAhead(transform.position, dir, out rise, out what)) return;

            _nextHop = Time.time + 2f;
            m_character.Jump(false);
            Diagnostics.Navigation($"Innangard[ai]: {NavigationActor} hopped a {rise:0.00}m step it had caught on ({what})");
        }

        // A low step: something at the shins, nothing at head height, and a floor just past it.
        private bool LowStepAhead(Vector3 feet, Vector3 pressing, out float rise, out string what)
        {
            rise = 0f;
            what = null;

            // Something must stand in the way at all ...
            RaycastHit blocker;
            // The shin ray at 0.2m finds what is in the way within 0.7m.
            if (!ClosestAhead(feet + Vector3.up * 0.2f, pressing, 0.7f, out blocker))
                return false;

            // ... and nothing at man height - a wall is not a step.
            RaycastHit head;
            // The head ray at 1m reaches 0.5m past the blocker, so something tall just behind the
            // low part also refuses the hop.
            if (ClosestAhead(feet + Vector3.up * 1.0f, pressing, blocker.distance + 0.5f, out head))
                return false;

            // Where would the feet have to land? Straight down from a point just past the step, so
            // the hop is refused when the answer is a precipice rather than a higher floor.
            RaycastHit top;
            // The drop ray starts 1.2m up, 0.25m past the blocker, and reaches down only as far as
            // the feet, so a landing below the feet is never found.
            if (!Physics.Raycast(feet + pressing * (blocker.distance + 0.25f) + Vector3.up * 1.2f, Vector3.down,
                out top, 1.2f, CivilPathPlanner.ObstacleMask, QueryTriggerInteraction.Ignore))
                return false;

            rise = top.point.y - feet.y;
            // Only a rise from 0.1m to 0.9m counts as a step; lower is treated as flat ground and
            // higher as too tall to hop.
            if (rise < 0.1f || rise > 0.9f) return false;

            var piece = blocker.collider.GetComponentInParent<Piece>();
            what = piece != null ? piece.gameObject.name : blocker.collider.transform.root.name;
            return true;
        }

        private bool ClosestAhead(Vector3 from, Vector3 direction, float reach, out RaycastHit nearest)
        {
            nearest = default(RaycastHit);
            var found = false;
            var n = Physics.RaycastNonAlloc(from, direction, SnagHits, reach,
                CivilPathPlanner.ObstacleMask, QueryTriggerInteraction.Ignore);
            for (var i = 0; i < n; i++)
            {
                var hit = SnagHits[i];
                // Hits on the settler's own colliders and on any character are skipped, so only
                // the world can be a step or a snag.
                if (hit.collider == null || hit.collider.transform.IsChildOf(transform)) continue;
                if (hit.collider.GetComponentInParent<Character>() != null) continue;
                if (!found || hit.distance < nearest.distance)
                {
                    nearest = hit;
                    found = true;
                }
            }
            return found;
        }

        /// <summary>
        /// Hands a shut door the settler is pressed against over to a door route, then, with diagnostics
        /// on, turns a silent stall into something the player can act on: what the settler is pressing at.
        /// </summary>
        private void NoteSnag()
        {
            using (AiPhases.Scope phase = AiPhases.Measure("check.snag"))
            {
                HandShutDoorToDoorRoute();
                NoteSnagCore();
            }
        }

        private void HandShutDoorToDoorRoute()
        {
            // The hand-off applies only during a recovery route with no door route, after 2s
            // standing still, at most every 2s, and never while fighting a hostile.
            if (_doorRoute != null || _recoveryRoute == null || !_moveTarget.HasValue || !_bodyTracked
                || m_character == null || Time.time - _bodyMovedAt < 2f || Time.time < _nextShutDoorHandOff
                || HasHostileTarget()) return;

            _nextShutDoorHandOff = Time.time + 2f;

            var direction = m_character.GetMoveDir();
            direction.y = 0f;
            if (direction.sqrMagnitude < 0.01f) return;
            direction.Normalize();

            var position = transform.position;
            var hits = Physics.CapsuleCastNonAlloc(position + Vector3.up * 0.45f,
                position + Vector3.up * 1.50f, 0.30f, direction, SnagHits, 0.8f,
                CivilPathPlanner.ObstacleMask, QueryTriggerInteraction.Ignore);
            for (var i = 0; i < hits; i++)
            {
                var door = SnagHits[i].collider != null ? SnagHits[i].collider.GetComponentInParent<Door>() : null;
                if (door == null || !DoorIsShut(door)) continue;

                // The recovery route gives way to a door route across the shut door.
                _recoveryRoute = null;
                _pressedAgainst = door;
                _pressedAgainstUntil = Time.time + 5f;
                if (TryBeginDoorRoute(door))
                    Diagnostics.Navigation($"Innangard[ai]: {NavigationActor} was pressed against shut {door.name}; crossing it by a door route");
                return;
            }
        }

        private void NoteSnagCore()
        {
            // The snag report needs diagnostics on and 3s standing still, and is written at most
            // every 8s.
            if (!Diagnostics.Enabled || !_moveTarget.HasValue || !_bodyTracked || m_character == null
                || Time.time < _nextSnagNote || Time.time - _bodyMovedAt < 3f) return;
            if (HasHostileTarget()) return;

            var dir = m_character.GetMoveDir();
            dir.y = 0f;
            if (dir.sqrMagnitude < 0.01f) return;

            _nextSnagNote = Time.time + 8f;
            dir.Normalize();

            var feet = transform.position;
            var target = _moveTarget.Value;
            var ahead = "nothing within 0,8m";
            var hits = Physics.CapsuleCastNonAlloc(feet + Vector3.up * 0.45f, feet + Vector3.up * 1.50f, 0.30f,
                dir, SnagHits, 0.8f, CivilPathPlanner.ObstacleMask, QueryTriggerInteraction.Ignore);
            var nearest = float.MaxValue;
            for (var i = 0; i < hits; i++)
            {
                var hit = SnagHits[i];
                // A hit no nearer than the best so far is skipped, so the report names the nearest
                // obstacle in front.
                if (hit.collider == null || hit.collider.transform.IsChildOf(transform) || hit.distance >= nearest) continue;
                nearest = hit.distance;
                var piece = hit.collider.GetComponentInParent<Piece>();
                var name = piece != null ? piece.gameObject.name : hit.collider.transform.root.name;
                var top = hit.collider.bounds.max.y - feet.y;
                ahead = $"{name} [{LayerMask.LayerToName(hit.collider.gameObject.layer)}] {hit.distance:0.00}m ahead, top {top:0.00}m above the feet";
            }

            // What would the hop have seen where it looks?
            if (hits == 0 || nearest == float.MaxValue)
            {
                float rise;
                string what;
                if (LowStepAhead(feet, dir, out rise, out what))
                    ahead += $"; at the shins: {what}, a {rise:0.00}m step";
                else
                {
                    RaycastHit fence;
                    if (ClosestAhead(feet + Vector3.up * 0.2f, dir, 0.7f, out fence))
                    {
                        var fencePiece = fence.collider.GetComponentInParent<Piece>();
                        ahead += $"; at the shins: {(fencePiece != null ? fencePiece.gameObject.name : fence.collider.transform.root.name)} {fence.distance:0.00}m ahead";
                    }
                }
            }

            var heading = _doorRoute != null ? "door route"
                : _recoveryRoute != null ? $"recovery route waypoint {_recoveryRoute.Index + 1}/{_recoveryRoute.Points.Count}"
                : $"navmesh ({m_path?.Count ?? 0} corner(s))";
            Diagnostics.Log($"Innangard[snag]: {NavigationActor} pressing on and still for {Time.time - _bodyMovedAt:0.0}s at " +
                            $"{feet.x:0.0},{feet.y:0.0},{feet.z:0.0}, heading {Mathf.Atan2(dir.x, dir.z) * Mathf.Rad2Deg:0} deg to " +
                            $"{target.x:0.0},{target.y:0.0},{target.z:0.0} ({Utils.DistanceXZ(feet, target):0.0}m, {target.y - feet.y:0.0}m up); " +
                            $"in front: {ahead}; moving by {heading}; yielding to a player={_playerYieldSince > 0f}; path failing={_pathFailing}");
        }

        private void ResetBodyTracking()
        {
            _bodyTracked = true;
            _lastBodyPosition = transform.position;
            _bodyMovedAt = Time.time;
            _routeAnchor = transform.position;
            _routeAnchorAt = Time.time;
        }

        private void TryOpenDoorAhead()
        {
            using (AiPhases.Scope door = AiPhases.Measure("door.ahead"))
                TryOpenDoorAheadCore();
        }

        private void TryOpenDoorAheadCore()
        {
            // Door probing waits out any door-try cooldown and runs at most every 0.4s.
            if (Time.time < _nextDoorTry || Time.time < _nextDoorProbe) return;
            _nextDoorProbe = Time.time + 0.4f;
            if (!_moveTarget.HasValue) return;

            // The requested target, when set, is used for direction because it is where the errand
            // really goes.
            var destination = _requestedTarget ?? _moveTarget.Value;
            var toTarget = destination - transform.position;
            toTarget.y = 0f;
            // A destination within 0.2m horizontally gives no usable direction, so no door is
            // chosen.
            if (toTarget.sqrMagnitude < 0.04f) return;
            var toward = toTarget.normalized;
            var targetRange = toTarget.magnitude;

            // While the settlement is under attack a door is not an opportunity, it is a hazard: only the
            // door this settler is routed through is opened.
            var raid = _controller != null && _controller.SettlementAlertActive;

            // The probe sphere sits 1.35m ahead of the body at chest height, so only doors in
            // front are considered.
            var probe = transform.position + transform.forward * 1.35f + Vector3.up;
            Door chosen = null;
            float chosenRange = float.MaxValue;

            // The nearest door passed over, kept separately from the chosen one and reported rarely,
            // because it answers the question the player is actually asking - why it left the door shut.
            Door nearestStructural = null;
            var nearestStructuralAway = float.MaxValue;
            var nearestStructuralReason = (string)null;

            foreach (var hit in Physics.OverlapSphere(probe, 1.55f, DoorProbeMask))
            {
                var door = hit.GetComponentInParent<Door>();
                if (door == null || door.m_nview == null || !door.m_nview.IsValid()) continue;
                // A door state other than zero means it is already open, so only shut doors are
                // candidates.
                if (door.m_nview.GetZDO().GetInt(ZDOVars.s_state, 0) != 0) continue;  // already open

                var away = Utils.DistanceXZ(transform.position, door.transform.position);

                if (raid)
                {
                    // During a raid only the door on the settler's own door route may be opened.
                    if (_doorRoute == null || _doorRoute.Door != door)
                    {
                        NoteDoorPassedOver(door, away, "the settlement is under attack and this is not the door it is routed through",
                            ref nearestStructural, ref nearestStructuralAway, ref nearestStructuralReason);
                        continue;
                    }
                }

                // The door on the current door route skips every intent check and only competes on
                // distance.
                if (_doorRoute == null || _doorRoute.Door != door)
                {
                    // Proximity alone is not intent.
                    var offset = door.transform.position - transform.position;
                    offset.y = 0f;
                    var offsetDistance = offset.magnitude;
                    if (offsetDistance > OpportunisticDoorRange || offsetDistance <= 0.05f)
                    {
                        NoteDoorPassedOver(door, away, $"it is {offsetDistance:0.0}m off and only {OpportunisticDoorRange:0.0}m is close enough",
                            ref nearestStructural, ref nearestStructuralAway, ref nearestStructuralReason);
                        continue;
                    }

                    // If the errand is nearer than the door, choosing it would be proximity pretending
                    // to be a crossing.
                    if (offsetDistance > targetRange + 0.5f)
                    {
                        NoteDoorPassedOver(door, away, $"it is {offsetDistance:0.0}m off and the errand is only {targetRange:0.0}m - the door is past it",
                            ref nearestStructural, ref nearestStructuralAway, ref nearestStructuralReason);
                        continue;
                    }
                    // A door with no built obstruction between the settler and the destination is
                    // not across the way, so it stays shut.
                    if (!HasStructuralObstructionTowards(destination))
                    {
                        NoteDoorPassedOver(door, away, "nothing built stands between it and where it is going, so the door is beside the way rather than across it",
                            ref nearestStructural, ref nearestStructuralAway, ref nearestStructuralReason);
                        continue;
                    }

                    var along = Vector3.Dot(offset / offsetDistance, toward);
                    // Beyond AtTheDoorRange the door must lie within roughly 37 degrees of the
                    // heading, a dot of at least 0.8; nearer than that any angle is accepted.
                    if (offsetDistance > AtTheDoorRange && along < 0.8f)
                    {
                        NoteDoorPassedOver(door, away, $"it lies {along:0.00} square to the way it is going, under the 0,80 wanted, and at {offsetDistance:0.0}m it is not near enough to forgive that",
                            ref nearestStructural, ref nearestStructuralAway, ref nearestStructuralReason);
                        continue;
                    }
                }

                var distance = Utils.DistanceXZ(transform.position, door.transform.position);
                if (distance < chosenRange)
                {
                    chosen = door;
                    chosenRange = distance;
                }
            }

            // A chosen door suppresses the skip report, since only a door left shut needs
            // explaining.
            if (chosen != null) { TryOpenDoor(chosen); return; }

            // Throttled to 4s: a settler holding itself against a wall is quite common and would otherwise
            // write a line on every one of these leave-offs.
            if (nearestStructural != null && Time.time >= _nextDoorSkipReport)
            {
                _nextDoorSkipReport = Time.time + 4f;
                Diagnostics.Navigation(
                    $"Innangard[door]: {NavigationActor} left {nearestStructural.gameObject.name} shut " +
                    $"{nearestStructuralAway:0.0}m away - {nearestStructuralReason}; errand {targetRange:0.0}m off, " +
                    $"on a door route={(_doorRoute == null ? "no" : _doorRoute.Door?.gameObject.name ?? "yes")}");
            }
        }

        /// <summary>
        /// Keeps the nearest door among those passed over, for the rare diagnostic
        /// which says why a settler turned away from a door it could see.
        /// </summary>
        private static void NoteDoorPassedOver(Door door, float away, string why,
                                               ref Door nearest, ref float nearestAway, ref string reason)
        {
            // Only a strictly nearer door replaces the kept one, so on a tie the first door seen
            // keeps its reason.
            if (away < nearestAway)
            {
                nearest = door;
                nearestAway = away;
                reason = why;
            }
        }
    }
}
