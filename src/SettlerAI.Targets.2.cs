/*
 * Manages the settler's combat target: it decides when to let a target go, keeps a short list of
 * targets ignored for a time, and drives several combat moves. The target is dropped when no
 * headway is made against it, when it cannot be reached or shot, when a hunt drags the settler too
 * far, or when it is neither an enemy nor prey. The moves are shooting from the watch post,
 * fighting in place, an unarmed flight, circling for a clear shot and a bowman backing off. A shot
 * counts as clear only if nothing blocks the arrow's spawn point or a sphere swept along its
 * predicted arc. Most methods keep their timers in fields, and letting a target go usually pairs
 * IgnoreForNow with clearing _combatCommand and calling ClearHostileTarget.
 */
using System;
using UnityEngine;

namespace Innangard
{
    internal sealed partial class SettlerAI : MonsterAI
    {
        // True while a door route or recovery route exists and has made progress within the last few seconds.
        internal bool RouteMovingAlong
        {
            get
            {
                // Either route counts, but only while _lastRouteProgress is under 8 s old. A route
                // that still exists but has not moved on for 8 s no longer counts.
                return (_doorRoute != null | _recoveryRoute != null) && Time.time - _lastRouteProgress < 8f;
            }
        }

        // Lets go of a target the settler has made no headway against for a while.
        private void LetGoOfStaleTargets()
        {
            // Unity's == reports a destroyed Character as null. ReferenceEquals then tells a
            // destroyed but still held reference apart from a real null, so ClearHostileTarget
            // runs only when there is a reference or an alert to clear.
            if (m_targetCreature == null)
            {
                // The target is gone: drop the reference and any alert left over from it.
                if (!ReferenceEquals(m_targetCreature, null) || IsAlerted()) ClearHostileTarget();
                // Resetting the stall tracker means the next target is measured from scratch.
                _stallTarget = null;
                return;
            }
            // A target that is held but not hostile is never judged for stalling, and tracking
            // restarts once it turns hostile.
            if (!HasHostileTarget()) { _stallTarget = null; return; }
            // Anything the settler has worked at for a while without progress is not worth keeping: let it go for now.
            Character stuckOn = m_targetCreature;
            float gap = HostileTargetDistance;
            float stuckHealth = stuckOn.GetHealth();
            // On the first tick against a new target, its current distance and health become the
            // baselines, and nothing is judged until the next call.
            if (stuckOn != _stallTarget)
            {
                _stallTarget = stuckOn;
                _stallClosest = gap;
                _stallHealth = stuckHealth;
                _stallSince = Time.time;
                return;
            }
            // Any progress at all resets the clock: closer, or it has been hurt (the fight is on, just slower than expected).
            if (gap <= 3f || gap < _stallClosest - 0.75f || stuckHealth < _stallHealth - 0.01f)
            {
                // For example, with a baseline of 12 m, a reading of 11.2 m beats 12 - 0.75 and
                // resets the clock, but 11.5 m does not. Both baselines only shrink, so moving
                // back and forth never counts as progress.
                _stallClosest = Mathf.Min(_stallClosest, gap);
                _stallHealth = Mathf.Min(_stallHealth, stuckHealth);
                _stallSince = Time.time;
                return;
            }
            // A route still making progress counts as headway too, even while the gap reads the same.
            if (RouteMovingAlong)
            {
                // The closest gap is set to the current reading even if it is larger, so later
                // closing is measured from where the route has brought the settler. The health
                // baseline is left as it was.
                _stallClosest = gap;
                _stallSince = Time.time;
                return;
            }
            // The settler gives up after 20 s with no progress of any kind. The log message writes
            // the same 20 s out directly.
            if (Time.time - _stallSince < 20f) return;
            Diagnostics.Log("Innangard[fight]: " + _controller.PanelName + " made no headway against " + stuckOn.name + " "
                + string.Format("for {0:0} s ({1:0.0} m away) - letting it go for now", 20f, gap));
            // The target goes on the local ignore list for the default 15 s and is set aside by
            // the controller for 60 s. The command and the hostile target are then both cleared.
            IgnoreForNow(stuckOn);
            _controller?.SetAsideFor(stuckOn.gameObject, 60f);
            _stallTarget = null;
            _combatCommand = null;
            ClearHostileTarget();
        }

        // Targets let go of stay ignored until their time runs out.
        private bool IsTemporarilyIgnored(Character candidate)
        {
            // The loop walks backwards so that RemoveAt leaves the indices still to visit valid.
            // Expired or destroyed entries are pruned on the way, but the walk stops at the first
            // live match, so entries before it stay until a later call.
            for (int index = _ignoredTargets.Count - 1; index >= 0; index--)
            {
                if (Time.time >= _ignoredTargets[index].Until || _ignoredTargets[index].Target == null) _ignoredTargets.RemoveAt(index);
                else if (_ignoredTargets[index].Target == candidate) return true;
            }
            return false;
        }
        private void IgnoreForNow(Character candidate)
        {
            // The default ignore time is 15 s.
            IgnoreForNow(candidate, 15f);
        }
        private void IgnoreForNow(Character candidate, float seconds)
        {
            if (candidate == null) return;
            // Ignoring a target that is already listed replaces its deadline in place instead of
            // adding a duplicate. This can shorten the deadline as well as lengthen it: a 6 s
            // ignore over a 15 s one ends sooner.
            for (int index = 0; index < _ignoredTargets.Count; index++)
            {
                if (_ignoredTargets[index].Target == candidate)
                {
                    _ignoredTargets[index] = new IgnoredTarget(candidate, Time.time + seconds);
                    return;
                }
            }
            // The list holds at most 8 entries, and index 0 is evicted. Entries refreshed in place
            // keep their position, so index 0 is the earliest added, which is not always the one
            // that expires first.
            if (_ignoredTargets.Count >= 8) _ignoredTargets.RemoveAt(0);
            _ignoredTargets.Add(new IgnoredTarget(candidate, Time.time + seconds));
        }

        // On the watch post with a target that has not come up onto the post.
        internal bool ShootingFromWatchPost
        {
            get
            {
                // The controller is checked before OnWatchPostSpot, which reads _controller.Watch
                // without a null check of its own.
                return _controller != null && OnWatchPostSpot() && m_targetCreature != null && !UpOnThePost(m_targetCreature);
            }
        }
        private bool OnWatchPostSpot()
        {
            SettlerWatch watch = _controller.Watch;
            if (!watch.OnWatchPost) return false;
            Vector3 post = watch.WatchPostSpot;
            // The settler counts as on the spot within 3 m horizontally and 2.4 m vertically of
            // the post, even when OnWatchPost is set.
            return Utils.DistanceXZ(transform.position, post) <= 3f && Mathf.Abs(post.y - transform.position.y) <= 2.4f;
        }
        private bool UpOnThePost(Character target)
        {
            // A flying target never counts as up on the post, however close it is.
            if (target.IsFlying()) return false;
            // The gap is measured to the target's surface. For example, a target 4.5 m away with a
            // 0.8 m radius gives 3.7 m, which counts as up on the post if its height is within 1.5
            // m of the settler's.
            float gap = Vector3.Distance(transform.position, target.transform.position) - target.GetRadius();
            return gap < 4f && Mathf.Abs(target.transform.position.y - transform.position.y) <= 1.5f;
        }

        // Holds the settler on its watch post and shoots from there while it has a shot. The post is given up once the settler
        // is off the spot, has the target up on the post with it, is out of arrows or has been told to use a blade.
        private bool DriveFromWatchPost(float dt, Vector3 position, bool usingBow, float reach)
        {
            // A false return hands the tick back to the caller's ordinary combat handling.
            // _watchNoShotSince is zeroed on every path that leaves the post.
            if (_controller == null || m_targetCreature == null || !_controller.Watch.OnWatchPost) { _watchNoShotSince = 0f; return false; }
            Character target = m_targetCreature;
            // The reasons are tested in order and the first match wins: off the spot, target on
            // the post, no bow or no ammo, then melee mode. A null result means the post is kept.
            string lost = !OnWatchPostSpot() ? "is no longer at its watch post"
                : UpOnThePost(target) ? "has " + target.name + " up on the watch post with it"
                : _controller.FindBow() == null || _controller.HasBowWithoutAmmo() ? "has no arrows left on its watch post"
                : _controller.CurrentWeaponMode == ResidentWeaponMode.Melee ? "has been told to fight with a blade" : null;
            if (lost != null)
            {
                Diagnostics.Log("Innangard[combat]: " + _controller.PanelName + " " + lost + "; fighting it out as anywhere else");
                // With OnWatchPost cleared, later calls fail the first check until something sets
                // it again.
                _controller.Watch.OnWatchPost = false;
                _watchNoShotSince = 0f;
                return false;
            }

            // The settler stays put and turns at no more than 240 degrees per second. With a bow
            // drawn, the look direction comes from RangedAim, so the aim also follows the target's
            // height.
            StopMoving();
            Vector3 toward = position - transform.position;
            toward.y = 0f;
            if (toward.sqrMagnitude > 0.01f)
            {
                toward.Normalize();
                transform.rotation = Quaternion.RotateTowards(transform.rotation, Quaternion.LookRotation(toward), 240f * dt);
                m_character.SetLookDir(usingBow ? RangedAim() : toward);
            }

            if (!usingBow)
            {
                // Not holding the bow yet: draw it.
                _controller.TryDrawBow();
                // True is still returned while the bow is being drawn, so the settler keeps the
                // post on this tick.
                _controller.SetCombatStatus("$inn_status_on_watch");
                return true;
            }
            // As elsewhere, reach is compared with the distance to the target's surface rather
            // than to its centre.
            float gap = Vector3.Distance(transform.position, position) - target.GetRadius();
            if (gap <= reach && CanFireAtTarget(target))
            {
                NoteCombatBranch("shooting from the watch post");
                _watchNoShotSince = 0f;
                _controller.SetCombatStatus("$inn_status_fighting");
                // The fighting status is set even on ticks when CanSwing is false. The shot is
                // only released once the controller allows a swing.
                if (_controller.CanSwing()) _controller.FaceAndSwing(target.GetCenterPoint(), true, target);
                return true;
            }
            NoteCombatBranch("watching from the post");
            _controller.SetCombatStatus("$inn_status_on_watch");
            // Zero means the no-shot clock is not running. For example, the first tick without a
            // shot at t = 10 stores 10, and a tick at t = 14.1 passes the 4 s limit. The target is
            // then ignored for only 6 s rather than the default 15.
            if (_watchNoShotSince <= 0f) _watchNoShotSince = Time.time;
            else if (Time.time - _watchNoShotSince > 4f)
            {
                // No shot for that long (out of reach, or something in the line of fire): let it go for a while.
                Diagnostics.Log("Innangard[combat]: " + _controller.PanelName + " has no shot at " + target.name + " from its watch post "
                    + string.Format("({0:0.0}m, reach {1:0.0}); watching for it instead", gap, reach));
                IgnoreForNow(target, 6f);
                _watchNoShotSince = 0f;
                _combatCommand = null;
                ClearHostileTarget();
            }
            // True is returned even after letting the target go, because the watch post has dealt
            // with this tick.
            return true;
        }

        // A hunt is let go of when it drags the settler too far from where it began, strays out of the work area after a
        // non-enemy, or the target is neither an enemy nor prey.
        private void ApplyHunterCombatPolicy()
        {
            if (m_targetCreature == null) return;
            // A dead target is dropped on every call. The checks below run at most twice a second.
            if (m_targetCreature.IsDead())
            {
                ClearHostileTarget();
                return;
            }
            if (Time.time < _nextPreyValidation) return;
            _nextPreyValidation = Time.time + 0.5f;
            // While a door or recovery route is running, the anchor moves with the settler, so
            // distance covered along those routes never counts as being dragged.
            if (_doorRoute != null || _recoveryRoute != null) _engagementAnchor = transform.position;
            float dragged = Utils.DistanceXZ(transform.position, _engagementAnchor);
            bool enemy = IsCombatEnemy(m_targetCreature);
            // Only a target that is not an enemy can make the settler stray. The test is whether
            // the settler's own position passes IsInWorkArea with 15f.
            bool strayed = _controller != null && !enemy && !_controller.IsInWorkArea(transform.position, 15f);
            bool preyAtHome = _controller != null && m_targetCreature != null && _controller.IsPreyKind(m_targetCreature)
                && _controller.IsInWorkArea(m_targetCreature.transform.position);
            // Because && binds tighter than ||, this reads as: (dragged more than 25 m and not
            // prey inside the work area), or strayed, or neither enemy nor prey. For example, prey
            // inside the work area chased 30 m is kept unless the settler has strayed.
            if (dragged > 25f && !preyAtHome || strayed || !enemy && _controller != null && !_controller.IsPreyKind(m_targetCreature))
            {
                Diagnostics.Log(string.Format("Innangard[chase]: {0} let go of {1} (dragged {2:0.0}m of {3:0}, enemy {4}, prey {5})",
                    _controller?.PanelName, m_targetCreature?.name, dragged, 25f, enemy, _controller != null && _controller.IsPreyKind(m_targetCreature)));
                ClearHostileTarget();
            }
        }

        // Fights the current target from where the settler stands: faces it, and swings or shoots once it is in reach.
        private void FightFromTheDeck(float dt)
        {
            if (_controller == null || m_targetCreature == null || m_targetCreature.IsDead()) return;
            // A weapon counts as ranged only when its item type is Bow, and ranged weapons take
            // their reach from RangedReach rather than MeleeReach.
            ItemDrop.ItemData rifle = (m_character as Humanoid)?.GetCurrentWeapon();
            bool rifling = rifle != null && rifle.m_shared != null && rifle.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Bow;
            Vector3 position = m_targetCreature.transform.position;
            FaceCombatTarget(dt, position, rifling);
            // Swing only when ready and not already mid-attack.
            if (!_controller.CanSwing() || m_character.InAttack()) return;
            float reach = rifling ? RangedReach(rifle) : MeleeReach();
            // The swing waits until the target's surface is within reach and, for a bow, until
            // CanFireAtTarget agrees. Facing still happens on every call.
            if (Vector3.Distance(transform.position, position) - m_targetCreature.GetRadius() > reach
                || rifling && !CanFireAtTarget(m_targetCreature)) return;
            _controller.FaceAndSwing(m_targetCreature.GetCenterPoint(), true, m_targetCreature);
        }

        private float MeleeReach()
        {
            ItemDrop.ItemData weapon = (m_character as Humanoid)?.GetCurrentWeapon();
            float aiReach = weapon != null && weapon.m_shared != null ? weapon.m_shared.m_aiAttackRange : 0f;
            // Melee reach is 80% of the weapon's AI attack range, or 1.6 m when that range is 0.1
            // or less, clamped to 1.2 to 4 m. For example, a range of 2.5 gives 2.0 m, a range of
            // 6 gives 4.8 clamped to 4 m, and no weapon gives 1.6 m.
            return Mathf.Clamp(aiReach > 0.1f ? aiReach * 0.8f : 1.6f, 1.2f, 4f);
        }

        private Vector3 RangedAim()
        {
            Vector3 to = m_targetCreature.GetCenterPoint() - m_character.GetEyePoint();
            // When the target's centre sits almost exactly at the eye point, the body's forward is
            // used so the direction never comes out zero.
            return to.sqrMagnitude > 0.001f ? to.normalized : m_character.transform.forward;
        }

        private bool HasCombatLineOfSight(Character target)
        {
            if (target == null || m_character == null) return false;
            // The check uses the arrow origin at the settler's current position, with the target's
            // centre as the direction of fire.
            Vector3 shot = ArrowOrigin(transform.position, target.GetCenterPoint());
            string blocker;
            float blockerDistance;
            if (HasClearBallisticShot(shot, target, out blocker, out blockerDistance)) return true;
            // The log report is limited to once every 3 s.
            if (Diagnostics.Enabled && Time.time >= _nextShotSightReport)
            {
                _nextShotSightReport = Time.time + 3f;
                Diagnostics.Log("Innangard[shot-los]: " + _controller?.PanelName + " holds fire on " + target.name + "; "
                    + string.Format("blocked by {0} at {1:0.00}m", blocker ?? "unknown", blockerDistance));
            }
            // The navigation event is throttled separately, under a key built from this
            // character's id, to once per 3 s.
            if (NavigationDiagnostics.Permit("shot-los:" + NavigationDiagnostics.Id(m_character), 3f))
                NavigationDiagnostics.Event("shot-blocked", "npc=" + NavigationDiagnostics.Q(_controller?.PanelName)
                    + " target=" + NavigationDiagnostics.Q(target.name)
                    + " blocker=" + NavigationDiagnostics.Q(blocker ?? "unknown")
                    + " distance=" + NavigationDiagnostics.F(blockerDistance));
            return false;
        }

        // Mirrors the bow attack's own spawn placement (origin joint, height, range and side offsets) without any side effects.
        private Vector3 ArrowOrigin(Vector3 standing, Vector3 towards)
        {
            Humanoid human = m_character as Humanoid;
            ItemDrop.ItemData weapon = human != null ? human.GetCurrentWeapon() : null;
            Attack fire = weapon != null && weapon.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Bow ? weapon.m_shared.m_attack : null;
            // All offsets are taken relative to transform.position and then added to standing.
            // This lets callers such as SeekLaneAround test a spot the settler is not standing on.
            // Without a bow, the eye point is used.
            if (fire == null) return standing + (m_character.GetEyePoint() - transform.position);
            Vector3 lane = towards - standing;
            lane.y = 0f;
            // The lane is kept horizontal, and with no usable direction the body's forward stands
            // in. Cross(up, lane) points to the right of the lane.
            lane = lane.sqrMagnitude > 0.0001f ? lane.normalized : transform.forward;
            Vector3 side = Vector3.Cross(Vector3.up, lane);
            Vector3 origin = standing;
            // Start from the attack's origin joint when the rig has one.
            if (!string.IsNullOrEmpty(fire.m_attackOriginJoint) && m_character.GetVisual() != null)
            {
                Transform original = Utils.FindChild(m_character.GetVisual().transform, fire.m_attackOriginJoint);
                if (original != null) origin = standing + (original.position - transform.position);
            }
            // The attack's height is added upward, its range along the lane and its offset
            // sideways.
            return origin + Vector3.up * fire.m_attackHeight + lane * fire.m_attackRange + side * fire.m_attackOffset;
        }

        // Sweeps the arrow's expected arc (leading a moving target, with the projectile's gravity) for anything but the target in the way.
        private bool HasClearBallisticShot(Vector3 origin, Character target, out string blockerName, out float blockerDistance)
        {
            blockerName = null;
            blockerDistance = 0f;
            // Without an attack on the current weapon, the check falls back to a straight line to
            // the target's centre.
            Attack bow = (m_character as Humanoid)?.GetCurrentWeapon()?.m_shared?.m_attack;
            if (bow == null) return HasClearShotToPoint(origin, target.GetCenterPoint(), target, out blockerName, out blockerDistance);
            // Anything already overlapping the spawn point blocks the shot with distance 0. A full
            // buffer is also treated as blocked, since the overlap list may have been cut short.
            int near = Physics.OverlapSphereNonAlloc(origin, ShotClearanceRadius, ShotSightOverlaps, ShotSightMask, QueryTriggerInteraction.Ignore);
            if (near >= ShotSightOverlaps.Length) { blockerName = "crowded shot origin (32+ colliders)"; return false; }
            for (int index = 0; index < near; index++)
            {
                Collider hit = ShotSightOverlaps[index];
                if (hit == null || hit.GetComponentInParent<Character>() == m_character || hit.GetComponentInParent<Character>() == target) continue;
                // Colliders that SettlerShotReleaseGuard reports as an enemy in the lane are
                // passed over, the same as the settler and the target.
                if (SettlerShotReleaseGuard.IsEnemyInLane(hit, m_character)) continue;
                Piece blockingPiece = hit.GetComponentInParent<Piece>();
                Transform hitRoot = hit.transform;
                blockerName = blockingPiece != null ? blockingPiece.gameObject.name : hitRoot.root != null ? hitRoot.root.name : hit.name;
                blockerDistance = 0f;
                return false;
            }

            Vector3 center = target.GetCenterPoint();
            Vector3 toward = center - origin;
            ItemDrop.ItemData rounds = (m_character as Humanoid)?.GetAmmoItem();
            float speed = SettlerProjectilePatches.FullDrawSpeed(bow, rounds);
            float flight = SettlerProjectilePatches.InterceptTime(toward, target.GetVelocity(), speed);
            float gravity = SettlerProjectilePatches.ProjectileGravity(bow, rounds);
            // The aim leads the target by its velocity over the flight time and is raised by the
            // drop 0.5·g·t². For example, with gravity 10 and a flight of 0.8 s, the aim is raised
            // 3.2 m.
            Vector3 aim = center + target.GetVelocity() * flight;
            if (gravity > 0f) aim += Vector3.up * (0.5f * gravity * flight * flight);
            Vector3 lane = aim - origin;
            // If the predicted lane or flight time is degenerate, a straight line to the target's
            // centre is checked instead.
            if (lane.sqrMagnitude <= 0.001f || flight <= 0f) return HasClearShotToPoint(origin, center, target, out blockerName, out blockerDistance);
            lane.Normalize();
            // Uniform segments along the arc, at most 96 of them.
            int segments = Mathf.Clamp(Mathf.CeilToInt(speed * flight / PlayerSpacingBonus), 1, 96);
            Vector3 previous = origin;
            for (int step = 1; step <= segments; step++)
            {
                float at = flight * step / segments;
                // Each point lies along the launch direction at the arrow's speed, minus the
                // gravity drop so far. At the full flight time the drop cancels the earlier raise,
                // so the arc ends at the target's predicted position.
                Vector3 next = origin + lane * (speed * at) - Vector3.up * (0.5f * gravity * at * at);
                Vector3 delta = next - previous;
                float distance = delta.magnitude;
                if (distance > 0.001f)
                {
                    // Each segment is swept with a sphere from the previous point, and a full hit
                    // buffer is treated as blocked, just as at the origin.
                    int hits = Physics.SphereCastNonAlloc(previous, ShotClearanceRadius, delta / distance, ShotSightHits, distance, ShotSightMask, QueryTriggerInteraction.Ignore);
                    if (hits >= ShotSightHits.Length) { blockerName = "crowded shot lane (64+ colliders)"; blockerDistance = Vector3.Distance(origin, previous); return false; }
                    float nearestBlocker = float.MaxValue;
                    RaycastHit nearestHit = default(RaycastHit);
                    for (int hitIndex = 0; hitIndex < hits; hitIndex++)
                    {
                        RaycastHit candidate = ShotSightHits[hitIndex];
                        if (candidate.collider == null || candidate.collider.GetComponentInParent<Character>() == m_character) continue;
                        // Anything that is not a building piece and lies close around the target does not block the shot.
                        if (candidate.collider.GetComponentInParent<Piece>() == null && Vector3.Distance(candidate.point, center) <= target.GetRadius() + 0.5f) continue;
                        // Only the nearest remaining hit in each segment is kept.
                        if (candidate.distance < nearestBlocker) { nearestBlocker = candidate.distance; nearestHit = candidate; }
                    }
                    // Only that nearest hit can block the segment: if it is the target or an enemy
                    // in the lane, the segment passes. The reported distance is the straight-line
                    // distance to the segment's start plus the distance along the cast.
                    if (nearestBlocker != float.MaxValue && nearestHit.collider.GetComponentInParent<Character>() != target && !SettlerShotReleaseGuard.IsEnemyInLane(nearestHit.collider, m_character))
                    {
                        Piece blockingPiece = nearestHit.collider.GetComponentInParent<Piece>();
                        Transform hitRoot = nearestHit.collider.transform;
                        blockerName = blockingPiece != null ? blockingPiece.gameObject.name : hitRoot.root != null ? hitRoot.root.name : nearestHit.collider.name;
                        blockerDistance = Vector3.Distance(origin, previous) + nearestBlocker;
                        return false;
                    }
                }
                previous = next;
            }
            return true;
        }

        private void DriveUnarmedRetreat(float dt, Vector3 threat)
        {
            float distance = Utils.DistanceXZ(transform.position, threat);
            // Once the threat is more than 16 m away horizontally, the flight ends and both the
            // route and the target are dropped.
            if (distance > 16f) { ClearPhysicalRoute(); ClearHostileTarget(); return; }
            Vector3 away = transform.position - threat; away.y = 0f;
            Vector3 direction = away.sqrMagnitude > 0.01f ? away.normalized : transform.forward;
            Player player = _controller.ActiveFollowTarget;
            Vector3 goal = player != null ? player.transform.position : _controller.HomePosition;
            // The settler flees toward the followed player or, failing that, home. If that goal
            // lies within 8 m of the threat, it runs 16 m straight away instead.
            if (Utils.DistanceXZ(goal, threat) < 8f) goal = transform.position + direction * 16f;
            m_character.SetWalk(false);
            _controller.SetCombatStatus("$inn_status_fleeing");
            // _fleeingUntil is always half a second ahead, so it only stays in the future while
            // this method keeps being called.
            _fleeingUntil = Time.time + 0.5f;
            SettlerAI.ApproachResult result = DriveCombatApproach(dt, goal, 1.5f, true, true, false);
            Vector3 used = goal;
            // NotNeeded means the settler moves straight to the goal. Any other result except
            // Driving falls back to the point 16 m straight away.
            if (result == SettlerAI.ApproachResult.NotNeeded) MoveAwayWithoutTurningFirst(dt, goal, 1.5f, true);
            else if (result != SettlerAI.ApproachResult.Driving)
            {
                used = transform.position + direction * 16f;
                MoveAwayWithoutTurningFirst(dt, used, 1.5f, true);
            }
            if (Diagnostics.Enabled)
            {
                Vector3 officialForward = used - transform.position; officialForward.y = 0f;
                // For diagnostics, this measures the angle between the heading and the body's
                // facing, and the distance covered since the last call.
                float nose = officialForward.sqrMagnitude > 0.001f ? Vector3.Angle(officialForward, transform.forward) : 0f;
                float advanced = Utils.DistanceXZ(transform.position, _retreatLastPosition);
                Diagnostics.Log("Innangard[combat]: " + _controller.PanelName + " is fleeing a threat at " + distance.ToString("0.0") + "m, heading "
                    + Utils.DistanceXZ(transform.position, used).ToString("0.0") + "m away (" + result + "), "
                    + nose.ToString("0") + " degrees off the nose; travelled " + advanced.ToString("0.00") + "m since the last tick "
                    + "(inAttack=" + m_character.InAttack() + ", drawingBow=" + m_character.IsDrawingBow() + ", canMove=" + m_character.CanMove() + ", staggering=" + m_character.IsStaggering() + ")");
            }
            // The position is saved on every call, not only when diagnostics are on, so each
            // reading covers exactly one tick.
            _retreatLastPosition = transform.position;
        }

        private void FaceTowards(float dt, Vector3 position)
        {
            Vector3 to = position - transform.position;
            to.y = 0f;
            // Targets closer than 0.1 m horizontally cause no turn. The turn is capped at 240
            // degrees per second.
            if (to.sqrMagnitude > 0.01f)
            {
                transform.rotation = Quaternion.RotateTowards(transform.rotation, Quaternion.LookRotation(to.normalized), 240f * dt);
            }
        }

        private void HoldAgainstUnreachableTarget(float dt, Vector3 position, bool usingBow)
        {
            StopMoving();

            Vector3 to = position - transform.position;
            to.y = 0f;
            if (to.sqrMagnitude > 0.01f)
            {
                to.Normalize();
                transform.rotation = Quaternion.RotateTowards(transform.rotation, Quaternion.LookRotation(to), 240f * dt);
                m_character.SetLookDir(usingBow ? RangedAim() : to);
            }

            // A bow with a clear shot keeps firing, and the unreachable clock is reset so the
            // settler never gives up while it can hit the target.
            if (usingBow && m_targetCreature != null && CanFireAtTarget(m_targetCreature))
            {
                _unreachableSince = 0f;
                if (_controller.CanSwing()) _controller.FaceAndSwing(m_targetCreature.GetCenterPoint(), true, m_targetCreature);
                return;
            }

            // A target that is not a declared enemy gets a short while and is then set aside. An enemy is held against from the
            // settlement's hold point until the settler gives up on it.
            if (m_targetCreature != null && !IsCombatEnemy(m_targetCreature))
            {
                // For a target that is not an enemy, the first tick only starts the clock. After 6
                // s it is set aside for 60 s and ignored for 15 s.
                if (_unreachableSince <= 0f) { _unreachableSince = Time.time; return; }
                if (Time.time - _unreachableSince > 6f)
                {
                    Diagnostics.Log("Innangard[chase]: " + _controller.PanelName + " cannot reach " + m_targetCreature.name + "; leaving it for a minute");
                    _controller.SetAsideFor(m_targetCreature.gameObject, 60f);
                    IgnoreForNow(m_targetCreature);
                    _unreachableSince = 0f;
                    _combatCommand = null;
                    ClearHostileTarget();
                }
                return;
            }
            Vector3 holdPoint;
            // For an enemy, the settler walks to the hold point if it is more than 2 m away. The
            // unreachable clock keeps running either way.
            if (SettlementThreatMap.TryFindHoldPoint(_controller, out holdPoint) && Utils.DistanceXZ(transform.position, holdPoint) > 2f)
            {
                _controller.SetCombatStatus("$inn_status_holding_ground");
                MoveAndAvoid(dt, holdPoint, 1f, true);
            }

            if (_unreachableSince <= 0f) { _unreachableSince = Time.time; return; }
            if (Time.time - _unreachableSince > 6f)
            {
                Diagnostics.Navigation("Innangard[ai]: " + NavigationActor + " gave up on a target it cannot reach without opening the gate");
                // Here only the local 15 s ignore applies; the controller does not set the target
                // aside.
                IgnoreForNow(m_targetCreature);
                _unreachableSince = 0f;
                _combatCommand = null;
                ClearHostileTarget();
            }
        }

        // Tries points on a ring round the target for one with a clear shot and walks there, holding the point for a few seconds.
        private bool SeekLaneAround(float dt, Vector3 threat, float radius, bool run)
        {
            // A chosen point is followed until it is within 1 m or its 4 s hold runs out, and it
            // is then dropped.
            if (_hasLaneSeekPoint && Time.time < _laneSeekUntil && Utils.DistanceXZ(transform.position, _laneSeekPoint) > 1f)
            {
                MoveAndAvoid(dt, _laneSeekPoint, PlayerSpacingBonus, run);
                return true;
            }
            _hasLaneSeekPoint = false;

            // New searches happen at most once per second and need the zone system and a target.
            if (Time.time < _nextLaneSeek || ZoneSystem.instance == null || m_targetCreature == null) return false;
            _nextLaneSeek = Time.time + 1f;

            // Candidates lie on a circle of the given radius round the threat. Each is the
            // settler's direction from the threat, turned by each offset in LaneSeekAngles times
            // _laneSeekSide.
            Vector3 outwards = transform.position - threat;
            outwards.y = 0f;
            if (outwards.sqrMagnitude < 0.01f) outwards = -transform.forward;
            outwards.Normalize();
            float water = ZoneSystem.instance.m_waterLevel;
            foreach (float offset in LaneSeekAngles)
            {
                Vector3 candidate = threat + Quaternion.Euler(0f, offset * _laneSeekSide, 0f) * outwards * radius;
                float ground;
                if (!ZoneSystem.instance.GetSolidHeight(candidate, out ground)) continue;
                // Points without solid ground, or less than 0.3 m above the water level, are
                // skipped.
                if (ground < water + 0.3f) continue;
                candidate.y = ground;
                string blocker;
                float blockerDistance;
                // The shot is tested from where the arrow would spawn if the settler stood at the
                // candidate.
                if (!HasClearBallisticShot(ArrowOrigin(candidate, m_targetCreature.GetCenterPoint()), m_targetCreature, out blocker, out blockerDistance))
                    continue;
                _laneSeekPoint = candidate;
                _hasLaneSeekPoint = true;
                _laneSeekUntil = Time.time + 4f;
                // After the flip, a positive offset turns the same way that has just worked.
                if (offset < 0f) _laneSeekSide = -_laneSeekSide; // this way round turned out clear: carry on
                Diagnostics.Log("Innangard[combat]: " + _controller.PanelName + " has no shot at " + m_targetCreature.name + " "
                    + string.Format("from {0:0.0}m; moving {1:0} degrees round ", Utils.DistanceXZ(transform.position, threat), offset * _laneSeekSide)
                    + string.Format("to {0:0.0}, {1:0.0} where it has one", candidate.x, candidate.z));
                MoveAndAvoid(dt, _laneSeekPoint, PlayerSpacingBonus, run);
                return true;
            }
            if (Diagnostics.Enabled && Time.time >= _nextNoLaneReport)
            {
                _nextNoLaneReport = Time.time + 4f;
                Diagnostics.Log("Innangard[combat]: " + _controller.PanelName + " has no shot at " + m_targetCreature.name + " from anywhere round it at this distance; holding outside its reach");
            }
            return false;
        }

        // Backs a bowman away from a target that has come too close, toward a fixed point away from it.
        private bool TryBackOffFromTarget(float dt, Vector3 threat, float distance)
        {
            // A spell is a run of calls less than 0.75 s apart. A pause of 0.75 s or more starts a
            // fresh spell with a new retreat point.
            bool newSpell = Time.time - _backOffLastTick >= 0.75f;
            _backOffLastTick = Time.time;
            if (_backOffSince <= 0f || newSpell)
            {
                _backOffSince = Time.time;
                _backOffBegan = Time.time; // second clock: the whole spell
                _backOffStartDistance = distance;
                _hasBackOffPoint = false;
            }
            else if (distance > _backOffStartDistance + 0.5f)
            {
                // The gap opened: restart the clock from here.
                _backOffStartDistance = distance;
                _backOffSince = Time.time;
            }
            else if (Time.time - _backOffBegan > 5f)
            {
                return false; // the spell is out of time
            }

            // The retreat point is fixed once, away from the threat, and held until it is reached.
            if (!_hasBackOffPoint || Utils.DistanceXZ(transform.position, _backOffPoint) <= 1f)
            {
                if (!TryFindBackOffPoint(threat, out _backOffPoint)) return false;
                _hasBackOffPoint = true;
            }
            Vector3 chosen = _backOffPoint;
            Vector3 planned = chosen - transform.position;
            planned.y = 0f;
            // The comparison uses m_moveMinAngle: while the body faces further off the retreat
            // than that, the progress clock keeps restarting. Otherwise, 1.6 s without the gap
            // opening ends the back-off.
            if (planned.sqrMagnitude > 0.001f && Vector3.Angle(planned, transform.forward) > m_moveMinAngle)
            {
                // The body is still turning onto the retreat: restart the clock.
                _backOffSince = Time.time;
            }
            else if (Time.time - _backOffSince > 1.6f)
            {
                return false; // could not reach a roomier spot nor close the gap: go back to pursuing
            }

            if (Diagnostics.Enabled)
            {
                // For diagnostics only, this measures how far the facing and the look direction
                // are off the retreat, and how far the body has turned and moved since the last
                // call.
                Vector3 toPoint = _backOffPoint - transform.position;
                toPoint.y = 0f;
                float aimError = toPoint.sqrMagnitude > 0.001f ? Vector3.Angle(toPoint, transform.forward) : 0f;
                float advanced = Utils.DistanceXZ(transform.position, _backOffLastPosition);
                Vector3 look = m_character.GetLookDir();
                look.y = 0f;
                float lookError = look.sqrMagnitude > 0.001f && toPoint.sqrMagnitude > 0.001f ? Vector3.Angle(toPoint, look) : -1f;
                float turned = _backOffLastForward.sqrMagnitude > 0.001f ? Vector3.Angle(_backOffLastForward, transform.forward) : 0f;
                _backOffLastForward = transform.forward;
                Diagnostics.Log("Innangard[combat]: " + _controller.PanelName + " look is " + lookError.ToString("0") + " degrees off the retreat, body turned " + turned.ToString("0") + " degrees since the last tick");
                Diagnostics.Log("Innangard[combat]: " + _controller.PanelName + " backing off to a point " + Utils.DistanceXZ(transform.position, _backOffPoint).ToString("0.0") + "m away, "
                    + aimError.ToString("0") + " degrees off the nose; travelled " + advanced.ToString("0.00") + "m since the last tick "
                    + "(inAttack=" + m_character.InAttack() + ", drawingBow=" + m_character.IsDrawingBow() + ", canMove=" + m_character.CanMove() + ", staggering=" + m_character.IsStaggering() + ")");
            }
            _backOffLastPosition = transform.position;

            // The settler runs, not walks, and moves without first turning fully onto the point.
            m_character.SetWalk(false);
            MoveAwayWithoutTurningFirst(dt, chosen, PlayerSpacingBonus, true);
            return true;
        }

        private bool TryFindBackOffPoint(Vector3 threat, out Vector3 point)
        {
            Vector3 awayDirection = transform.position - threat;
            awayDirection.y = 0f;
            Vector3 away = awayDirection.sqrMagnitude > 0.01f ? awayDirection.normalized : -transform.forward;
            // travelled holds the current horizontal distance to the threat, not a distance
            // covered.
            float travelled = Utils.DistanceXZ(transform.position, threat);
            float radius = m_targetCreature != null ? m_targetCreature.GetRadius() : 0.5f;
            // The settler aims to end up about 2 m beyond RangedStandoff plus three target radii,
            // with a floor of 4 m. For example, if it is already at RangedStandoff + 3·radius, the
            // result is 2 m, which is raised to 4 m.
            float desired = Mathf.Max(4f, RangedStandoff + radius * 3f - travelled + 2f);

            // Straight away first, then alternately to either side.
            for (int step = 0; step < 5; step++)
            {
                // The side angles for steps 0 to 4 come out as 0, -35, 35, -70 and 70 degrees.
                float side = (step + 1) / 2 * 35f * (step % 2 == 0 ? 1f : -1f);
                Vector3 probe = transform.position + Quaternion.Euler(0f, side, 0f) * away * desired;
                // Each probe must project onto a walkable point and must not be submerged.
                if (!CivilPathPlanner.TryProjectWalkPoint(probe, transform, out point, true)) continue;
                if (WorkArea.Submerged(point)) continue;
                // The point must end up more than 1 m further from the threat than the settler is
                // now.
                if (Utils.DistanceXZ(point, threat) <= travelled + 1f) continue; // the gap must actually open
                return true;
            }
            // On failure, the out value is the settler's own position.
            point = transform.position;
            return false;
        }

    }
}
