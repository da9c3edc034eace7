using System;
using System.Linq;
using HarmonyLib;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;
using Random = UnityEngine.Random;

namespace Innangard
{
    /// <summary>
    /// A settler's controller: ship boarding and the deck hold, facing, guarding and parrying,
    /// sneaking, swinging at foes and work, and the search for rock to mine and drops to carry.
    /// </summary>
    internal sealed partial class SettlerController : MonoBehaviour, Interactable, Hoverable
    {
        /// <summary>
        /// Puts the settler aboard a ship, standing on whatever of it is under the deck position
        /// beside the player he follows.
        /// </summary>
        /// <param name="ship">The ship under the settler.</param>
        /// <param name="target">The player the settler is to stand beside.</param>
        internal void BoardShip(Ship ship, Player target)
        {
            // Only the owner of the network object moves him; on other clients the call does
            // nothing.
            if (!Valid || !_nview.IsOwner()
                || ship == null || target == null)
            {
                return;
            }

            var local = DeckUnder(ship, SettlerFollower.DeckPosition(ship, target));
            // He is halted and stood up before he is moved, so neither an old move order nor a
            // seat carries him off the new spot.
            Hold();
            StandUpToMove();
            base.transform.position = local;
            // The position is also written to the ZDO so other clients see him at the deck spot at
            // once.
            _nview.GetZDO().SetPosition(local);
            if (_body != null && _body.m_body != null)
            {
                _body.m_body.position = local;
                if (!_body.m_body.isKinematic)
                {
                    // A dynamic body takes the ship's velocity so the physics step does not leave
                    // him behind the moving hull.
                    _body.m_body.linearVelocity =
                        ship.m_body != null ? ship.m_body.linearVelocity : Vector3.zero;
                }
            }

            _deckShip = ship;
            // The deck spot is stored relative to the ship for MaintainDeck to follow.
            _deckLocal = ship.transform.InverseTransformPoint(local);
            Diagnostics.Log("Innangard[follower]: " + PanelName + " boarded " +
                           ship.gameObject.name + " with " + target.GetPlayerName());
        }

        /// <summary>
        /// Keeps a settler on the spot of the deck he was put on, or takes him off the deck
        /// when he no longer belongs there.
        /// </summary>
        private void MaintainDeck()
        {
            if (_deckShip == null)
            {
                return;
            }

            var player = FollowedPlayer;
            // The first matching reason wins, and the helm comes first. Deck crew stay aboard
            // through a role change or an absent player; only the other reasons take them off.
            var lost = _helmShip != null ? "took the helm"
                : !Valid || IsRespawning ? "is not in the world"
                : !_deckCrew && Role != SettlerRole.Follower ? "is no longer a follower"
                : _deckShip.m_nview == null || !_deckShip.m_nview.IsValid() ? "the ship is gone"
                : !_deckCrew && (player == null || !_deckShip.IsPlayerInBoat(player))
                    ? "its player is not aboard"
                : null;
            if (lost != null)
            {
                LeaveDeck(lost);
                return;
            }

            // A settler seated at a meal keeps the seat's footing, not the deck's.
            if (Meals._mealSitting)
            {
                return;
            }

            // The spot is kept in the ship's local space, so he moves and turns with the ship
            // rather than sliding off as it sails.
            var world = _deckShip.transform.TransformPoint(_deckLocal);
            base.transform.position = world;
            if (_deckCrew)
            {
                var forward = Vector3.ProjectOnPlane(_deckShip.transform.forward, Vector3.up);
                // A ship's forward pointing almost straight up or down projects to nearly nothing,
                // so LookRotation is skipped rather than handed a near-zero vector.
                if (forward.sqrMagnitude > 0.01f)
                {
                    base.transform.rotation = Quaternion.LookRotation(forward.normalized);
                }
                _ai?.ClearMove();
            }
            var body = _body;
            if (body == null)
            {
                return;
            }
            if (body.m_body != null)
            {
                body.m_body.position = world;
                if (!body.m_body.isKinematic)
                {
                    body.m_body.linearVelocity = Vector3.zero;
                }
                // Gravity stays off while he is held on the deck; LeaveDeck turns it back on.
                body.m_body.useGravity = false;
            }
            // Movement and the animator's speeds are zeroed so he does not walk on the spot while
            // pinned to the deck.
            body.m_currentVel = Vector3.zero;
            body.m_moveDir = Vector3.zero;
            var anim = body.m_zanim;
            if (anim != null)
            {
                anim.SetFloat(ForwardSpeedHash, 0f);
                anim.SetFloat(SidewaySpeedHash, 0f);
                anim.SetFloat(TurnSpeedHash, 0f);
            }
        }

        /// <summary>
        /// Takes a settler off the ship's deck for <paramref name="why"/>. The hold has set his
        /// gravity off to keep him flat on the deck; stepping off puts it back.
        /// </summary>
        private void LeaveDeck(string why)
        {
            if (_deckShip == null)
            {
                return;
            }
            Diagnostics.Log("Innangard[follower]: " + PanelName + " left the deck of " +
                           (_deckShip != null ? _deckShip.gameObject.name : "a ship") +
                           " - " + why);
            _deckShip = null;
            _deckCrew = false;
            var body = _body;
            // While he sits at a meal gravity is left as the seat has it, and it is not turned
            // back on here.
            if (body != null && body.m_body != null && !Meals._mealSitting)
            {
                body.m_body.useGravity = true;
            }
        }

        /// <summary>
        /// The top of the nearest part of <paramref name="ship"/> under <paramref name="point"/>,
        /// or the point itself when nothing of the ship is found there.
        /// </summary>
        private static Vector3 DeckUnder(Ship ship, Vector3 point)
        {
            // The ray runs from 1.5m above the point to 2.5m below it, and trigger colliders are
            // ignored.
            var hits = Physics.RaycastAll(
                point + Vector3.up * 1.5f, Vector3.down, 4f,
                Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore);
            var best = float.MaxValue;
            var found = point;
            foreach (var hit in hits)
            {
                // Colliders of anything other than this ship, other ships included, are passed
                // over.
                if (hit.collider == null
                    || hit.collider.GetComponentInParent<Ship>() != ship)
                {
                    continue;
                }
                // The shortest hit distance is the highest surface of the ship under the point.
                // The result is lifted 0.05m so he stands on it rather than inside it.
                if (hit.distance >= best) continue;
                best = hit.distance;
                found = hit.point + Vector3.up * 0.05f;
            }
            return found;
        }

        /// <summary>
        /// Turns the settler towards <paramref name="point"/> for a second, unless he is
        /// fighting.
        /// </summary>
        internal void FaceTowards(Vector3 point)
        {
            // Facing requests are dropped while he has a hostile target, so combat keeps control
            // of where he looks.
            if (_body == null || _ai == null || _ai.HasHostileTarget())
            {
                return;
            }

            var turn = new Vector3(point.x - base.transform.position.x, 0f,
                                   point.z - base.transform.position.z);
            // A point under 0.1m away horizontally gives no usable direction, so the request is
            // ignored.
            if (turn.sqrMagnitude < 0.01f)
            {
                return;
            }
            _facing = turn.normalized;
            _facingUntil = Time.time + 1f;
        }

        /// <summary>
        /// Counts a blow taken on the guard, trains combat for it (more for a timed parry), and
        /// breaks the guard once more blows have landed on it than the settler's level holds.
        /// </summary>
        internal void NoteBlockedHit()
        {
            // A gap of more than 3s between blocked blows starts a fresh count, so only blows in
            // one close chain can break the guard.
            if (Time.time - _lastBlockedAt > 3f)
            {
                _blocksTaken = 0;
            }
            _lastBlockedAt = Time.time;
            // Combat skill for a blow landing inside the parry window is doubled, from 6 to 12.
            GainCombatSkill(Time.time < _parryUntil ? 12f : 6f);
            // The parry window is spent on the first blow it meets, so one timed guard rewards
            // only one blow.
            _parryUntil = 0f;

            var guards = SettlerSkills.GuardBlows(CombatLevel);
            // The count is raised before the compare. If the level holds 3 blows, the third in a
            // chain breaks the guard and the count starts again from zero.
            if (++_blocksTaken >= guards)
            {
                // The guard cannot hold forever: past the blows it knows, it breaks.
                _blocksTaken = 0;
                Watch._guardBrokenUntil = Time.time + SettlerSkills.GuardRecovery(CombatLevel);
                Diagnostics.Log("Innangard[block]: " + PanelName +
                               " lost its guard after " + guards + " blows");
            }
        }

        /// <summary>
        /// Raises the guard against a blow that is seen coming, once per attempt window, and
        /// with a chance that grows with combat level times it as a parry.
        /// </summary>
        internal void TryParry()
        {
            if (_body == null || !Watch.HasGuard || Time.time < Watch._guardBrokenUntil || _body.InAttack()
                || Time.time < _nextParryAttempt)
            {
                return;
            }
            // One attempt per 0.6s. The guard is raised for that time whether or not the parry
            // roll succeeds.
            _nextParryAttempt = Time.time + 0.6f;
            _blockUntil = Time.time + 0.6f;
            // A parry needs a roll at or below the level's chance, so a chance of 0 can still pass
            // only on a roll of exactly 0.
            if (Random.value > SettlerSkills.ParryChance(CombatLevel))
            {
                return;
            }
            _parryUntil = Time.time + 0.35f;
            Diagnostics.Log("Innangard[block]: " + PanelName +
                           " timed its guard against an incoming blow");
        }

        /// <summary>
        /// Each call keeps the crouch for one second only, so a caller that wants a sustained sneak
        /// must call again before the window lapses.
        /// </summary>
        internal void Sneak()
        {
            _sneakUntil = Time.time + 1f;
        }

        /// <summary>
        /// Crouches the settler while <see cref="Sneak"/>'s window runs, and lets him stand
        /// the moment it lapses, or while he sleeps or sits at a meal.
        /// </summary>
        private void MaintainSneak()
        {
            if (_body == null)
            {
                return;
            }
            // Sleeping or sitting at a meal overrides a live sneak window.
            var want = IsSneaking && !Rest._sleeping && !Meals._mealSitting;
            if (want != _body.IsCrouching())
            {
                _body.SetCrouch(want);
            }
        }

        /// <summary>
        /// Keeps the settler's body turned towards where he was told to look, for the time that
        /// was asked - written after the controller's own movement, which orients him along his
        /// path and would turn him straight back.
        /// </summary>
        private void MaintainFacing()
        {
            if (_facing == null)
            {
                return;
            }
            // The request is dropped as soon as its time runs out, he lies down or sits, or a foe
            // appears, and it does not come back afterwards.
            if (Time.time >= _facingUntil || Rest._sleeping || Meals._mealSitting
                || (_ai != null && _ai.HasHostileTarget()))
            {
                _facing = null;
                return;
            }
            var dir = _facing.Value;
            _body.SetLookDir(dir, 0f);
            // He turns at 120 degrees a second, so a half turn takes 1.5s, longer than the
            // one-second window FaceTowards sets.
            base.transform.rotation = Quaternion.RotateTowards(
                base.transform.rotation, Quaternion.LookRotation(dir),
                TurnDegreesPerSecond * Time.deltaTime);
        }

        internal bool CanSwing()
        {
            return Time.time >= _nextSwing;
        }

        /// <summary>
        /// Whether a built piece stands on the line from <paramref name="eye"/> to
        /// <paramref name="point"/>, ignoring the target's own colliders; names it in
        /// <paramref name="what"/>.
        /// </summary>
        private static bool BuiltBetween(Vector3 eye, Vector3 point, Character target, out string what)
        {
           what = null;
            var gap = point - eye;
            var length = gap.magnitude;
            // Under 0.3m there is no room for a wall, so no ray is cast.
            if (length < 0.3f)
            {
                return false;
            }
            var mask = LayerMask.GetMask("piece");
            // Only the piece layer is tested, and the hits are not sorted, so the first qualifying
            // piece in the buffer is named, not necessarily the nearest.
            var count = Physics.RaycastNonAlloc(eye, gap / length, BuiltHits, length,
                mask, QueryTriggerInteraction.Ignore);
            for (var i = 0; i < count; i++)
            {
                var hit = BuiltHits[i].collider;
                if (hit == null
                    || (target != null && hit.transform.IsChildOf(target.transform)))
                {
                    continue;
                }
                var piece = hit.GetComponentInParent<Piece>();
                // Only pieces with WearNTear count as walls.
                if (piece != null && piece.GetComponent<WearNTear>() != null)
                {
                    what = piece.gameObject.name;
                    return true;
                }
            }
            return false;
        }

        /// <summary>Whether a piece sits between this settler's eye and the foe's body.</summary>
        internal bool BladeWalledFrom(Character target)
        {
            return target != null && _body != null
                && BuiltBetween(_body.GetEyePoint(), target.GetCenterPoint(), target, out _);
        }

        /// <summary>
        /// Sets aside, for <paramref name="seconds"/>, every prey within <paramref name="radius"/>
        /// of <paramref name="centre"/> that a built piece hides from this settler's eye.
        /// </summary>
        internal void SetAsideWalledPreyNear(Vector3 centre, float radius, float seconds,
            Character except = null)
        {
            if (_body == null)
            {
                return;
            }
            foreach (var foe in SceneObjectCache.Get<Character>(0.5f))
            {
                // The radius is measured flat, so prey above or below the centre counts by its
                // horizontal distance alone.
                if (foe == null || foe.gameObject == null || foe == except || !IsPreyKind(foe)
                    || Utils.DistanceXZ(foe.transform.position, centre) > radius)
                {
                    continue;
                }
                if (BuiltBetween(_body.GetEyePoint(), foe.GetCenterPoint(), foe, out _))
                {
                    SetAsideFor(foe.gameObject, seconds, LongestSetAside);
                }
            }
        }

        /// <summary>
        /// Turns the settler to face the point and swings whatever he holds.
        /// <paramref name="allowTerrainHit"/> is false when the swing must leave the ground
        /// untouched. A melee swing at a foe behind a built piece is held back.
        /// </summary>
        internal void FaceAndSwing(Vector3 point, bool allowTerrainHit = true, Character target = null)
        {
            Hands.TakeInHand(target != null ? "a fight" : "a swing");
            // The character aims from his eye; for yaw only we also turn the model the way he faces.
            var aim = point - _body.GetEyePoint();
            if (aim.sqrMagnitude > 0.001f)
            {
                _body.SetLookDir(aim.normalized, 0f);
            }
            var turn = new Vector3(point.x - base.transform.position.x, 0f,
                                   point.z - base.transform.position.z);
            if (turn.sqrMagnitude > 0.001f)
            {
                // The model turns at most 40 degrees per swing, so a target behind him takes
                // several swings to face fully.
                base.transform.rotation = Quaternion.RotateTowards(
                    base.transform.rotation, Quaternion.LookRotation(turn), 40f);
            }

            var weapon = _body.GetCurrentWeapon();
            // Only melee is held back by a wall: a bow swing, or a swing with nothing in hand,
            // goes ahead even with a piece in the line.
            if (target != null && weapon != null && weapon.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Bow
                && BuiltBetween(_body.GetEyePoint(), point, target, out var what))
            {
                // A held blow still waits 0.5s, so a walled foe is not checked again every frame.
                _nextSwing = Time.time + 0.5f;
                if (Diagnostics.Enabled && Time.time >= _nextWallSwingReport)
                {
                    _nextWallSwingReport = Time.time + 5f;
                    Diagnostics.Log("Innangard[combat]: " + PanelName +
                                   " holds its blow at " + target.name + " - " +
                                   what + " is in the way");
                }
                return;
            }
            // Combat level speeds only fight swings. With a 1.35s interval and a multiplier of
            // 1.5, the next fight swing comes after 0.9s, while a work swing keeps 1.35s.
            _nextSwing = Time.time + SwingInterval(weapon) / (target != null ? SettlerSkills.Multiplier(CombatLevel) : 1f);
            if (target != null)
            {
                Battle.NoteBlowDealt();
                GainCombatSkill(4f);
                if (EffectiveRole == SettlerRole.Hunter && target is Character hunted && IsPreyKind(hunted))
                {
                    GainWorkSkill(1f);
                }
            }
            else
            {
                GainWorkSkill(1f);
            }

            var hand = weapon?.m_shared?.m_spawnOnHitTerrain != null;
            // Terrain is spared when the caller forbids it, or when a fight swing comes from a
            // weapon that spawns something on hitting terrain.
            var spareTerrain = !allowTerrainHit || (target != null && hand);
            var secondary = target != null && WantsSecondaryAttack(weapon, target);
            // The secondary attack is tried first; if StartAttack refuses it, the primary is
            // started in the same call, so a wanted swing is never lost to a refusal.
            var started = secondary && StartSwing(target, weapon, true, spareTerrain);
            if (secondary)
            {
                Diagnostics.Log("Innangard[battle]: " + PanelName + " secondary attack with " +
                                weapon.m_shared.m_name + " " + (started ? "started" : "refused; primary instead"));
            }
            if (!started)
            {
                started = StartSwing(target, weapon, false, spareTerrain);
            }

            if (weapon?.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Bow)
            {
                var toTarget = aim.sqrMagnitude > 0.001f ? aim.normalized : base.transform.forward;
                var look = _body.GetLookDir();
                var aimed = _body.GetAimDir(_body.GetEyePoint());
                Diagnostics.Log($"Innangard[shot]: started={started} " +
                               $"target={(target != null ? target.name : "none")} " +
                               $"dist={Vector3.Distance(_body.GetEyePoint(), point):0.0} " +
                               $"aimOff={Vector3.Angle(toTarget, look):0.0}deg " +
                               $"preReleaseOff={Vector3.Angle(toTarget, aimed):0.0}deg " +
                               $"mode={CurrentWeaponMode} " +
                               $"blade={(FindMeleeWeapon() != null ? "yes" : "none")} " +
                               $"targetHp={(target != null ? target.GetHealth() : 0f):0} " +
                               $"ammo={AmmoCount(weapon)}");
            }
            else
            {
                Diagnostics.Log("Innangard[work]: swing StartAttack=" + started +
                               " terrain=" + allowTerrainHit + " " +
                               "fighting=" + (target != null) +
                               " weapon=" + (weapon?.m_shared.m_name ?? "none") + " " +
                               "owns=" + (FindWeapon()?.m_shared.m_name ?? "none"));
            }
        }

        /// <summary>
        /// Begins one swing, primary or secondary; with <paramref name="spareTerrain"/> the
        /// attack's terrain hit is switched off for the start and put back afterwards.
        /// </summary>
        private bool StartSwing(Character target, ItemDrop.ItemData weapon, bool secondaryAttack, bool spareTerrain)
        {
            var attack = secondaryAttack ? weapon?.m_shared.m_secondaryAttack : weapon?.m_shared.m_attack;
            var hitTerrain = attack?.m_hitTerrain ?? false;
            // With no attack data to change there is nothing to restore, so the swing simply
            // starts as it is.
            var spare = attack != null && spareTerrain;
            if (spare)
            {
                attack.m_hitTerrain = false;
            }
            try
            {
                // The finally restores the attack's terrain-hit flag even if StartAttack throws,
                // so a spared swing never leaves the weapon's attack without its terrain hit.
                return _body.StartAttack(target, secondaryAttack);
            }
            finally
            {
                if (spare)
                {
                    attack.m_hitTerrain = hitTerrain;
                }
            }
        }

        /// <summary>
        /// Whether this swing should be the weapon's secondary attack: only from a combat level
        /// up, only for a share of swings, only for swords, knives, clubs, polearms and axes,
        /// and never when a player or another settler stands in its reach.
        /// </summary>
        private bool WantsSecondaryAttack(ItemDrop.ItemData weapon, Character target)
        {
            // The level check comes before the roll, so no random draw is made below the secondary
            // level.
            if (weapon?.m_shared == null || target == null
                || CombatLevel < SecondaryFromLevel || Random.value > SecondaryShare
                || !weapon.HaveSecondaryAttack())
            {
                return false;
            }
            var skill = weapon.m_shared.m_skillType;
            // Spears are left out, so they always use their primary attack.
            if (skill != Skills.SkillType.Swords
                && skill != Skills.SkillType.Knives
                && skill != Skills.SkillType.Clubs
                && skill != Skills.SkillType.Polearms
                && skill != Skills.SkillType.Axes)
            {
                return false;
            }
            // Polearms sweep all round, so for them allies behind the settler count as well.
            return !AllyInTheSwing(weapon.m_shared.m_skillType == Skills.SkillType.Polearms);
        }

        /// <summary>Whether a player or another settler stands within 3.5m - in front of the
        /// settler, or all round when <paramref name="allRound"/>.</summary>
        private bool AllyInTheSwing(bool allRound)
        {
            var at = base.transform.position;
            var forward = base.transform.forward;
            bool Near(Vector3 point)
            {
                var gap = (point - at);
                gap.y = 0f;
                // The reach is 3.5m on the ground plane, height ignored. "In front" means the
                // half-plane ahead, any angle up to 90 degrees either side.
                return gap.sqrMagnitude <= 3.5f * 3.5f && (allRound || Vector3.Dot(gap, forward) > 0f);
            }

            // Every player counts, including the one he follows.
            foreach (var player in Player.GetAllPlayers())
            {
                if (player != null && Near(player.transform.position))
                {
                    return true;
                }
            }
            foreach (var ally in Instances)
            {
                if (ally != null && ally != this && ally.Valid && Near(ally.Position))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// How long after a swing the next is worth starting: the weapon's own AI attack
        /// interval, or a pace by weapon skill when it has none, scaled by the settler's
        /// swing speed.
        /// </summary>
        internal float SwingInterval(ItemDrop.ItemData weapon)
        {
            if (weapon?.m_shared == null)
            {
                return DefaultSwingInterval;
            }
            var interval = weapon.m_shared.m_aiAttackInterval;
            // An interval of 0.05s or less is treated as unset, and the pace by weapon skill is
            // used instead.
            if (interval <= 0.05f)
            {
                interval = weapon.m_shared.m_skillType switch
                {
                    Skills.SkillType.Knives => 0.95f,
                    Skills.SkillType.Swords => 1.35f,
                    Skills.SkillType.Axes => 1.5f,
                    Skills.SkillType.Spears => 1.5f,
                    Skills.SkillType.Clubs => 1.7f,
                    Skills.SkillType.Polearms => 2.1f,
                    Skills.SkillType.Bows => 2.0f,
                    Skills.SkillType.Crossbows => 2.6f,
                    Skills.SkillType.Pickaxes => 1.8f,
                    _ => DefaultSwingInterval
                };
                // Two-handed weapons other than bows take 0.25s more. An unset polearm is 2.1 +
                // 0.25 = 2.35s.
                if (IsTwoHandedWeapon(weapon) && weapon.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Bow)
                {
                    interval += 0.25f;
                }
            }
            // The speed multiplier is floored at 0.25 and the result is held between 0.5s and 4s.
            // 2.35s at 0.5 speed would be 4.7s and comes back as 4s.
            return Mathf.Clamp(interval / Mathf.Max(0.25f, SwingSpeedMultiplier), 0.5f, 4f);
        }

        /// <summary>Current work multiplier from trait and role training.</summary>
        internal float SwingSpeedMultiplier
        {
            get { return SettlerTraits.WorkSpeed(Trait) * RoleSkillMultiplier; }
        }

        /// <summary>Equips a tool, turns towards the point and plays the tool's animation.</summary>
        internal void AnimateToolUse(ItemDrop.ItemData tool, Vector3 point, string animation = null)
        {
            // Work skill is granted before the checks, so it counts even when nothing is played.
            GainWorkSkill(1f);
            if (tool == null || _body == null)
            {
                return;
            }
            EquipTool(tool);
            var aim = point - _body.GetEyePoint();
            if (aim.sqrMagnitude > 0.001f)
            {
                _body.SetLookDir(aim.normalized, 0f);
            }
            var turn = new Vector3(point.x - base.transform.position.x, 0f,
                point.z - base.transform.position.z);
            if (turn.sqrMagnitude > 0.001f)
            {
                base.transform.rotation = Quaternion.LookRotation(turn);
            }
            // Without a named animation, the tool's primary attack animation is played.
            var name = string.IsNullOrEmpty(animation) ? tool.m_shared.m_attack?.m_attackAnimation : animation;
            if (!string.IsNullOrEmpty(name))
            {
                _body.m_zanim.SetTrigger(name);
            }
        }

        internal void SpendDurability(ItemDrop.ItemData tool)
        {
            if (tool != null && tool.m_shared.m_useDurability && _inv != null)
            {
                // Each use drains at least 0.1 and never takes durability below zero. At zero the
                // tool is unequipped.
                tool.m_durability = Mathf.Max(0f, tool.m_durability - Mathf.Max(0.1f, tool.m_shared.m_useDurabilityDrain));
                _inv.Changed(false, false);
                if (tool.m_durability <= 0f)
                {
                    _body.UnequipItem(tool, false);
                }
            }
        }

        // Returns true when the scan completed and 'target' holds the result (or is null for "nothing found").
        internal bool TryFindMineTarget(ItemDrop.ItemData pick, out MineTarget target, int preferredId = 0)
        {
            target = null;
            // Scans run at most once a second. A throttled call returns false, unlike a completed
            // scan that found nothing, which returns true with a null target.
            if (Time.time - _lastMineScan < 1f)
            {
                return false;
            }
            _lastMineScan = Time.time;
            var anchors = Anchors();
            var pickTier = pick?.m_shared.m_toolTier ?? 0;
            var best = float.MaxValue;
            int inArea = 0, withinTier = 0, loadedRock = 0, outOfArea = 0, setAside = 0, spent = 0, disallowed = 0;
            var strayDistance = float.MaxValue;
            // Veins are looked at first; loose rocks only when no vein qualifies.
            foreach (var rock5 in SceneObjectCache.Get<MineRock5>(0.75f))
            {
                if (rock5 == null || !rock5.gameObject.activeInHierarchy)
                {
                    continue;
                }
                // The counters are only for the report below. They follow the order of the
                // filters, so each skipped rock counts under the first filter that dropped it.
                loadedRock++;
                if (IsSetAside(rock5.gameObject.GetInstanceID()))
                {
                    setAside++;
                    continue;
                }
                if (!MaterialFilters.Allowed(Flags, MaterialFilters.RockFlag(rock5.gameObject)))
                {
                    disallowed++;
                    continue;
                }
                if (!WorkArea.Contains(rock5.transform.position, anchors))
                {
                    outOfArea++;
                    strayDistance = Mathf.Min(strayDistance, Utils.DistanceXZ(Home, rock5.transform.position));
                    continue;
                }
                var candidate = new MineTarget(rock5);
                if (!candidate.IsValid())
                {
                    spent++;
                    continue;
                }
                inArea++;
                if (rock5.m_minToolTier <= pickTier)
                {
                    withinTier++;
                    // The preferred rock is scored at -1, below any real distance, so it always
                    // wins while it qualifies, however far away it is.
                    var distance = preferredId != 0 && rock5.gameObject.GetInstanceID() == preferredId
                        ? -1f : Vector3.Distance(base.transform.position, rock5.transform.position);
                    if (distance < best)
                    {
                        target = candidate;
                        best = distance;
                    }
                }
            }
            // Loose rocks are scanned only when no vein was chosen, so any qualifying vein beats a
            // nearer boulder.
            if (target == null)
            {
                foreach (var rock in SceneObjectCache.Get<Destructible>(0.75f))
                {
                    if (rock == null || !rock.gameObject.activeInHierarchy || !MineTarget.IsMineableRock(rock))
                    {
                        continue;
                    }
                    loadedRock++;
                    if (IsSetAside(rock.gameObject.GetInstanceID()))
                    {
                        setAside++;
                        continue;
                    }
                    if (!MaterialFilters.Allowed(Flags, MaterialFilters.RockFlag(rock.gameObject)))
                    {
                        disallowed++;
                        continue;
                    }
                    if (!WorkArea.Contains(rock.transform.position, anchors))
                    {
                        outOfArea++;
                        strayDistance = Mathf.Min(strayDistance, Utils.DistanceXZ(Home, rock.transform.position));
                        continue;
                    }
                    var candidate = new MineTarget(rock);
                    if (!candidate.IsValid())
                    {
                        spent++;
                        continue;
                    }
                    inArea++;
                    if (rock.m_minToolTier <= pickTier)
                    {
                        withinTier++;
                        var distance = preferredId != 0 && rock.gameObject.GetInstanceID() == preferredId
                            ? -1f : Vector3.Distance(base.transform.position, rock.transform.position);
                        if (distance < best)
                        {
                            target = candidate;
                            best = distance;
                        }
                    }
                }
            }
            // The tier block is flagged only when nothing was chosen and there were workable rocks
            // in the area, all of them too hard for this pick.
            LastMineTierBlocked = target == null && withinTier == 0 && inArea > 0;
            // The "nothing found" report is limited to one every 20s. A found target is logged on
            // every completed scan.
            if (target == null && Time.time >= _nextMineWhy)
            {
                _nextMineWhy = Time.time + 20f;
                var why = $"Innangard[mine]: {PanelName} found nothing to mine - {loadedRock} rock(s) and vein(s) loaded, {outOfArea} outside the work area" +
                          (outOfArea > 0 ? $" (the nearest {strayDistance:0}m from the Frithstone)" : "") +
                          $", {disallowed} not among what this resident may mine, {setAside} set aside for now, {spent} with nothing left standing, " +
                          $"{inArea} workable in the area of which {withinTier} soft enough for a pick of tier {pickTier}" +
                          (LastMineTierBlocked ? " [TIER-BLOCKED]" : "") +
                          $"; {anchors.Count} work area(s)";
                Diagnostics.Log(why);
            }
            else if (target != null)
            {
                Diagnostics.Log($"Innangard[mine]: target {(target.IsVein ? "VEIN" : "boulder")} {MaterialFilters.PrefabName(target.GameObject)} at {best:0.0}m");
            }
            return true;
        }

        /// <summary>Forces the next settler's mine pass to look for a target regardless of the usual 1s throttle.</summary>
        internal void ForceMineScan()
        {
            // -999 puts the last scan far enough back that the next call's one-second check always
            // passes.
            _lastMineScan = -999f;
        }

        /// <summary>
        /// Applies the same direct mining hit vanilla Player.UpdateMining uses (HitData -> target.Damage).
        /// </summary>
        internal void ApplyManualPick(MineTarget target, ItemDrop.ItemData pick, Vector3 point)
        {
            if (target == null || !target.IsValid())
            {
                return;
            }

            var hitData = new HitData
            {
                m_point = point,
                m_dir = (point - base.transform.position).normalized,
                m_toolTier = (short)(pick?.m_shared.m_toolTier ?? 0)
            };
            // Damage is at least 1 before the role multiplier, however low the setting.
            hitData.m_damage.m_pickaxe = Mathf.Max(1f, InnConfig.PickDamage.Value) * RoleSkillMultiplier;
            hitData.SetAttacker(_body);
            target.Damage(hitData);
        }

        /// <summary>
        /// Applies the same direct chop hit vanilla Player.UpdateMining uses (HitData -> target.Damage).
        /// </summary>
        internal void ApplyManualChop(ChopTarget target, ItemDrop.ItemData axe, Vector3 point)
        {
            if (target == null || !target.IsValid())
            {
                return;
            }

            var hitData = new HitData
            {
                m_point = point,
                m_dir = (point - base.transform.position).normalized,
                m_toolTier = (short)(axe?.m_shared.m_toolTier ?? 0)
            };
            // Damage is at least 1 before the role multiplier, however low the setting.
            hitData.m_damage.m_chop = Mathf.Max(1f, InnConfig.ChopDamage.Value) * RoleSkillMultiplier;
            hitData.SetAttacker(_body);
            target.Damage(hitData);
        }

        /// <summary>Sets a tree aside for a while so the settler looks for another.</summary>
        internal void BlacklistTarget(ChopTarget target)
        {
            if (target != null && target.IsValid())
            {
                // Trees and rocks are set aside for 20s, ground drops for 15s.
                SetAside(target.InstanceId, TreeSetAsideSeconds, LongestSetAside);
            }
        }

        /// <summary>Sets a rock aside for a while so the settler looks for another.</summary>
        internal void BlacklistMineTarget(MineTarget target)
        {
            // A rock is set aside as long as its object exists, even when it is spent.
            if (target != null && target.GameObject != null)
            {
                SetAside(target.InstanceId, 20f, LongestSetAside);
            }
        }

        /// <summary>Sets a ground drop aside for a while so the settler looks for another.</summary>
        internal void BlacklistDrop(ItemDrop drop)
        {
            if (drop != null)
            {
                SetAside(drop.gameObject.GetInstanceID(), DropSetAsideSeconds, LongestSetAside);
            }
        }

        /// <summary>
        /// Sets aside a ground drop the settler stands over but cannot take, and notes where it
        /// lies and for how long it is left.
        /// </summary>
        internal void SetAsideOutOfReach(ItemDrop drop, string trade)
        {
            if (drop == null)
            {
                return;
            }
            // SetAsideFor returns the time actually applied, and that time is what the log
            // reports.
            var seconds = SetAsideFor(drop.gameObject, DropOutOfReachSeconds, LongestSetAside);
            var at = drop.transform.position;
            var name = drop.m_itemData?.m_shared != null ? drop.m_itemData.m_shared.m_name : drop.name;
            // The height gap is signed: a negative value means the drop lies below his feet.
            Diagnostics.Log($"Innangard[{trade}]: {PanelName} stands over {name} at {at.x:0}/{at.z:0} and cannot take it - " +
                           $"it lies {at.y - base.transform.position.y:0.0}m from its feet in height; leaving it {seconds:0}s");
        }

        /// <summary>Forces the settler to look for ground drops on its next work cycle.</summary>
        internal void ForceDropScan()
        {
            _lastDropScan = AskAgainNow;
        }

        /// <summary>Forces the settler's chop AI to scan for a new tree on its next work cycle.</summary>
        internal void ForceChopScan()
        {
            _lastTreeScan = AskAgainNow;
        }

        /// <summary>
        /// Nearest ground wood drop. Pass an additional predicate to also yield drops that aren't in IsWoodcutterDrop.
        /// </summary>
        internal ItemDrop FindNearestWoodDrop(Func<ItemDrop, bool> additionalYield = null)
        {
            return FindNearestDropWhere(
                drop => IsWoodcutterDrop(drop) || (additionalYield != null && additionalYield(drop)),
                false, LooseWoodReach, false);
        }

        /// <summary>
        /// Nearest ground drop that is ore or rock output and allowed by the settler's material filters.
        /// </summary>
        internal ItemDrop FindNearestOreDrop()
        {
            // A drop must be ore or rock output and also pass the settler's material filter.
            // Either test alone is not enough.
            return FindNearestDropWhere(drop =>
                (OreNames.Contains(drop.m_itemData.m_shared.m_name) ||
                 MineTarget.IsRockDrop(drop.m_itemData.m_shared.m_name)) &&
                MaterialFilters.Allowed(Flags, MaterialFilters.ItemFlag(drop.m_itemData.m_shared.m_name)),
                false, 0f, false);
        }
    }
}
