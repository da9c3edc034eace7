/*
 * Chooses and equips the settler's weapons, tests whether it can reach and see a target from where
 * it stands, and turns movement requests into either proposed intents or direct moves. Weapon
 * helpers filter the inventory by type, durability, damage and ammo, then pick the strongest melee
 * item or a bow with ammo. GoTo, Approach, ApproachStorage and ApproachStation run through
 * Propose, which hands the move on as an intent when intents are enabled and a producer kind is
 * set, and otherwise through Move. Standing places for storage and stations are cached in the
 * shared _storagePost fields by TryFindPost, with expiry, deadline and grace timers, a list of
 * places that failed, and a strike count per target. _lastInteractBlocker is written only when a
 * sight line is blocked, so callers clear it before a check whose blocker they read.
 */
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Innangard
{
    internal sealed partial class SettlerController : MonoBehaviour, Interactable, Hoverable
    {
        /// <summary>
        /// Succeeds only from empty hands or a held bow, never over a melee weapon already held; it
        /// equips the strongest melee item and reports true without checking what EquipItem
        /// returned.
        /// </summary>
        internal bool TryDrawMelee()
        {
            if (_body == null || _inv == null || _body.InAttack()) return false;
            var current = _body.GetCurrentWeapon();
            if (current != null && !IsBow(current)) return false;
            var melee = FindMeleeWeapon();
            if (melee == null) return false;
            _body.EquipItem(melee, false);
            Diagnostics.Log("Innangard[combat]: " + PanelName + " drew " + melee.m_shared.m_name + " with nowhere left to back away to");
            return true;
        }

        /// <summary>
        /// A bow already held counts as success without re-equipping; otherwise it needs a bow with
        /// ammo and an EquipItem call that returns true.
        /// </summary>
        internal bool TryDrawBow()
        {
            if (_body == null || _inv == null || _body.InAttack()) return false;
            var current = _body.GetCurrentWeapon();
            if (current != null && IsBow(current)) return true;
            var bow = FindBow();
            if (bow == null || !HasAmmoFor(bow) || !_body.EquipItem(bow, false)) return false;
            Diagnostics.Log("Innangard[equip]: " + PanelName + " takes up " + bow.m_shared.m_name + " again on its watch post");
            return true;
        }

        /// <summary>
        /// Acts only in Mixed mode and only when the inventory flags an equipped bow, so a settler
        /// already holding a melee weapon is left alone.
        /// </summary>
        internal void SwapToMeleeNow()
        {
            if (_body == null || _inv == null || CurrentWeaponMode != WeaponMode.Mixed || _body.InAttack()) return;
            if (!_inv.GetAllItems().Any(item => item != null && item.m_equipped && IsBow(item))) return;
            var melee = FindMeleeWeapon();
            if (melee == null) return;
            _body.EquipItem(melee, false);
            Diagnostics.Log("Innangard[equip]: " + PanelName + " drew " + melee.m_shared.m_name + " with the enemy at close quarters");
        }

        /// <summary>
        /// _inv is dereferenced without a null check, so callers must have an inventory.
        /// OrderByDescending is stable, so between equal CombatDamage values the item earlier in
        /// the inventory wins; null when nothing qualifies.
        /// </summary>
        internal ItemDrop.ItemData FindMeleeWeapon()
        {
            return _inv.GetAllItems()
                .Where(item => IsUsableWeapon(item) && !IsLoad(item) && item.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Bow)
                .OrderByDescending(item => CombatDamage(item))
                .FirstOrDefault();
        }

        /// <summary>
        /// The tests run in order: weapon type and wear, then the tools setting, then damage, then
        /// ammo. A missing ToolsAsWeapons entry counts as off, and HasAmmoFor only affects bows.
        /// </summary>
        private bool IsUsableWeapon(ItemDrop.ItemData item)
        {
            if (item == null || !IsWeaponType(item) || (item.m_shared.m_useDurability && item.m_durability <= 0f)) return false;
            if (IsStructureDamagingTool(item) && (InnConfig.ToolsAsWeapons == null || !InnConfig.ToolsAsWeapons.Value)) return false;
            if (!IsBow(item) && item.m_shared.m_damages.GetTotalDamage() <= 0f) return false;
            return HasAmmoFor(item);
        }

        /// <summary>
        /// Any pickaxe damage above zero counts, so a weapon with a little pickaxe damage is
        /// treated as a tool too.
        /// </summary>
        private static bool IsStructureDamagingTool(ItemDrop.ItemData item)
        {
            return item?.m_shared != null && item.m_shared.m_damages.m_pickaxe > 0f;
        }

        private static bool IsWeaponType(ItemDrop.ItemData item)
        {
            return item != null && (item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.OneHandedWeapon
                || item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.TwoHandedWeapon
                || item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft
                || item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Bow);
        }

        /// <summary>
        /// The hammer is recognised by its name token rather than by item type.
        /// </summary>
        private static bool IsProfessionHeldItem(ItemDrop.ItemData item)
        {
            return IsWeaponType(item) || IsWorkTool(item) || IsRod(item)
                || item?.m_shared?.m_name == "$item_hammer"
                || CropCatalog.IsCultivatingTool(item);
        }

        /// <summary>
        /// Bows count as two-handed here alongside both two-handed weapon types.
        /// </summary>
        internal static bool IsTwoHandedWeapon(ItemDrop.ItemData item)
        {
            if (item == null) return false;
            return item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.TwoHandedWeapon
                || item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft
                || item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Bow;
        }

        /// <summary>
        /// Scores 1 when the item's bow-ness matches the mode, where Ranged and Mixed prefer bows.
        /// For example, in Mixed mode a bow with no ammo scores 0, the same as a sword, while in
        /// any other mode a sword scores 1 and a bow 0.
        /// </summary>
        private int WeaponPriority(ItemDrop.ItemData item)
        {
            var mode = CurrentWeaponMode;
            bool prefersBow = mode == WeaponMode.Ranged || mode == WeaponMode.Mixed;
            if (prefersBow && IsBow(item) && !HasAmmoFor(item)) return 0;
            return IsBow(item) == prefersBow ? 1 : 0;
        }

        /// <summary>
        /// Adds up the stacks of every non-weapon item sharing the weapon's ammo type, leaving out
        /// the weapon itself; two arrow stacks of 20 and 15 give 35. Returns 0 for a null weapon,
        /// no inventory or an empty ammo type.
        /// </summary>
        internal int AmmoCount(ItemDrop.ItemData weapon)
        {
            string ammoType = weapon?.m_shared.m_ammoType;
            if (_inv == null || string.IsNullOrEmpty(ammoType)) return 0;
            return _inv.GetAllItems()
                .Where(item => item != null && item != weapon && !IsWeaponType(item) && item.m_shared.m_ammoType == ammoType)
                .Sum(item => item.m_stack);
        }

        private bool HasAmmoFor(ItemDrop.ItemData weapon)
        {
            // Only bows are held to ammo; any other type passes even if it names an ammo type.
            return weapon.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Bow || AmmoCount(weapon) > 0;
        }

        private bool Holding(ItemDrop.ItemData item)
        {
            return item != null && _body != null && _body.IsItemEquiped(item);
        }

        /// <summary>
        /// Returns the first equipped item that still passes IsUsableWeapon, so a broken weapon or
        /// a bow with no ammo yields null here even while it is in hand.
        /// </summary>
        private ItemDrop.ItemData EquippedWeapon()
        {
            var inventory = _inv;
            if (inventory == null) return null;
            return inventory.GetAllItems().FirstOrDefault(item => item != null && item.m_equipped && IsUsableWeapon(item));
        }

        private void ExplainEquipRefusal(ItemDrop.ItemData item)
        {
            // Diagnostics only, at most once every five seconds per settler.
            if (!Diagnostics.Enabled || item == null || _body == null || Time.time < _nextEquipRefusalReport) return;
            _nextEquipRefusalReport = Time.time + 5f;
            Character character = _body;
            // Items that do not wear show a fixed phrase instead of a current/max pair.
            string durability = item.m_shared.m_useDurability ? string.Format("{0:0}/{1:0}", item.m_durability, item.GetMaxDurability()) : "does not wear";
            Diagnostics.Log("Innangard[equip]: " + PanelName + " could not equip " + item.m_shared.m_name + " - durability " + durability + ","
                + string.Format(" inInventory={0}, attacking={1}, dodging={2},", _inv != null && _inv.ContainsItem(item), _body.InAttack(), _body.InDodge())
                + string.Format(" attached={0}, swimming={1}, staggering={2},", character.IsAttached(), character.IsSwimming(), character.IsStaggering())
                + string.Format(" owner={0}", _nview != null && _nview.IsOwner()));
        }

        /// <summary>
        /// Works as a two-state latch on _emptyHandsReported: one log when the hands first go empty
        /// while something could be held, and one log with the elapsed time when a weapon is back.
        /// </summary>
        private void ReportEmptyHands(ItemDrop.ItemData intended)
        {
            if (_inv == null) return;
            // Any equipped weapon-type item ends the empty spell, even one that IsUsableWeapon
            // would reject.
            if (_inv.GetAllItems().Any(item => item != null && item.m_equipped && IsWeaponType(item)))
            {
                if (_emptyHandsReported)
                    Diagnostics.Log("Innangard[equip]: " + PanelName + " has a weapon in hand again after " + string.Format("{0:0.00}s", Time.time - _emptyHandsSince));
                _emptyHandsReported = false;
                return;
            }
            var shield = _inv.GetAllItems().FirstOrDefault(item => item != null && item.m_equipped && item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield);
            var owned = FindWeapon();
            // Empty hands are only worth reporting when there was something to hold: an intended
            // item, an owned weapon or an equipped shield.
            if ((intended != null || owned != null || shield != null) && !_emptyHandsReported)
            {
                _emptyHandsReported = true;
                _emptyHandsSince = Time.time;
                Diagnostics.Log("Innangard[equip]: " + PanelName + " has nothing in hand — intended=" + (intended != null ? intended.m_shared.m_name : "none")
                    + " owns=" + (owned != null ? owned.m_shared.m_name : "none")
                    + " shield=" + (shield != null ? "equipped" : "no") + " "
                    + string.Format("attacking={0}", _body.InAttack()));
            }
        }

        /// <summary>
        /// Measures on the ground plane only, so height differences are ignored; DistanceTo3D below
        /// includes them.
        /// </summary>
        internal float DistanceTo(Vector3 point)
        {
            return Utils.DistanceXZ(transform.position, point);
        }

        internal float DistanceTo3D(Vector3 point)
        {
            return Vector3.Distance(transform.position, point);
        }

        internal bool CanInteractWith(GameObject target, float reach)
        {
            // A zero vertical reach makes WithinArmsLength use a plain 3D distance, and containers
            // on the line count as blockers.
            return CanInteractFrom(transform.position, target, reach, 0f, false);
        }

        internal bool CanReachStorage(GameObject storage)
        {
            if (storage == null || !PostAllowed(transform.position, storage.transform.position)) return false;
            // Splits reach into horizontal and vertical limits and lets the line pass through
            // containers, so a chest behind another chest still counts as reachable.
            return CanInteractFrom(transform.position, storage, StorageReach, StorageVerticalReach, true);
        }

        /// <summary>
        /// When the normal storage check fails close by, within 2m across and 1.5m up or down, the
        /// check is rerun only to read its blocker, and the grave is accepted unless that blocker
        /// sat on the layer named piece.
        /// </summary>
        internal bool CanReachGrave(GameObject grave)
        {
            if (grave == null || grave.GetComponent<TombStone>() == null || !PostAllowed(transform.position, grave.transform.position)) return false;
            if (CanReachStorage(grave)) return true;
            if (Utils.DistanceXZ(transform.position, grave.transform.position) > 2f || Mathf.Abs(grave.transform.position.y - transform.position.y) > 1.5f) return false;
            // Cleared first because HasLineToPointFrom only writes it on a blocked ray; otherwise
            // a blocker from an earlier check would be read.
            _lastInteractBlocker = null;
            CanInteractFrom(transform.position, grave, StorageReach, StorageVerticalReach, true);
            return _lastInteractBlocker == null || !_lastInteractBlocker.Contains("[piece]");
        }

        /// <summary>
        /// The aim point is taken from chest height above the standing point before the
        /// per-eye-height checks.
        /// </summary>
        internal bool CanInteractFrom(Vector3 standingPoint, GameObject target, float reach, float verticalReach = 0f, bool ignoreContainers = false)
        {
            if (target == null) return false;
            Vector3 chest = standingPoint + Vector3.up * ChestHeight;
            Vector3 point = InteractionPoint(target, chest);
            return CanInteractWithPointFrom(standingPoint, point, target, reach, verticalReach, ignoreContainers);
        }

        /// <summary>
        /// With a target, the aim point is recomputed for each eye height and the passed point is
        /// used only when the target is null; the first clear line at any height succeeds.
        /// </summary>
        private bool CanInteractWithPointFrom(Vector3 standingPoint, Vector3 point, GameObject target, float reach, float verticalReach = 0f, bool ignoreContainers = false)
        {
            foreach (float eyeHeight in InteractEyeHeights)
            {
                Vector3 aim = target != null ? InteractionPoint(target, standingPoint + Vector3.up * eyeHeight) : point;
                if (HasLineToPointFrom(standingPoint, eyeHeight, aim, target, reach, verticalReach, ignoreContainers)) return true;
            }
            return false;
        }

        private bool HasLineToPointFrom(Vector3 standingPoint, float eyeHeight, Vector3 point, GameObject target, float reach, float verticalReach, bool ignoreContainers)
        {
            Vector3 eye = standingPoint + Vector3.up * eyeHeight;
            if (!WithinArmsLength(eye, point, reach, verticalReach)) return false;
            Vector3 line = point - eye;
            float length = line.magnitude;
            // A point within 5cm of the eye cannot be blocked, so it skips the raycast.
            if (length <= 0.05f) return true;
            // RaycastAll returns hits in no guaranteed order, so the recorded blocker is whichever
            // disqualifying hit comes first in the array, not necessarily the nearest.
            foreach (RaycastHit hit in Physics.RaycastAll(eye, line / length, length, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore))
            {
                Transform hitTransform = hit.collider != null ? hit.collider.transform : null;
                // Hits on the settler, the target, anything the target sits under, or any
                // character never block.
                if (hitTransform == null || Ours(hitTransform, target)) continue;
                if (ignoreContainers && IsContainer(hitTransform)) continue;
                // For graves, terrain and the grave ground layer are ignored, since a grave can
                // sit partly in the ground.
                bool graveGround = target != null && target.GetComponent<TombStone>() != null
                    && (hit.collider.GetComponentInParent<Heightmap>() != null || hit.collider.gameObject.layer == GraveGroundLayer);
                if (graveGround) continue;
                Piece piece = hitTransform.GetComponentInParent<Piece>();
                string blocker = piece != null ? piece.gameObject.name : hitTransform.root != null ? hitTransform.root.name : hit.collider.name;
                // The blocker text puts the layer name in brackets, which CanReachGrave searches
                // for.
                _lastInteractBlocker = blocker + " [" + LayerMask.LayerToName(hit.collider.gameObject.layer) + "] at " + hit.distance.ToString("0.00")
                    + "m, standing " + Utils.DistanceXZ(standingPoint, target.transform.position).ToString("0.00") + "m from it and "
                    + (target.transform.position.y - standingPoint.y).ToString("0.00") + "m below its lid";
                return false;
            }
            return true;
        }

        /// <summary>
        /// With a vertical reach this is a cylinder test, otherwise a sphere. For reach 2, a point
        /// 1.8m across and 1.2m up passes with vertical reach 1.5, but fails as a sphere because
        /// its distance is about 2.16m.
        /// </summary>
        private static bool WithinArmsLength(Vector3 eye, Vector3 point, float reach, float verticalReach)
        {
            if (verticalReach > 0f) return Utils.DistanceXZ(eye, point) <= reach && Mathf.Abs(point.y - eye.y) <= verticalReach;
            return Vector3.Distance(eye, point) <= reach;
        }

        private bool Ours(Transform what, GameObject target)
        {
            // Any character counts as ours, so people standing in the way never block a sight
            // line.
            return what.IsChildOf(transform) || what.IsChildOf(target.transform) || target.transform.IsChildOf(what) || what.GetComponentInParent<Character>() != null;
        }

        private static bool IsContainer(Transform what)
        {
            return what.GetComponentInParent<Container>() != null;
        }

        /// <summary>
        /// The caller attributes fill in the calling file and member, which AcceptTarget and the
        /// dither log use. The errand counts as refused when the accepted point differs from the
        /// one asked for.
        /// </summary>
        internal void GoTo(Vector3 point, float stopDistance, bool run, SettlerWork.TargetKind kind = SettlerWork.TargetKind.WorkTarget, [CallerFilePath] string callerFile = "", [CallerMemberName] string callerMember = "")
        {
            Vector3 accepted = SettlerWork.AcceptTarget(this, point, kind, callerFile, callerMember);
            _errandRefused = accepted != point;
            NoteIfDithering(accepted, callerMember);
            GoToChecked(accepted, stopDistance, run);
        }

        /// <summary>
        /// Hops under half a metre are ignored but still move _lastAsked, and calls from WalkToPost
        /// are never counted. A run starts fresh after more than ten seconds without a hop.
        /// </summary>
        private void NoteIfDithering(Vector3 point, string caller)
        {
            float hop = Utils.DistanceXZ(_lastAsked, point);
            _lastAsked = point;
            if (hop < 0.5f) return;
            if (caller == "WalkToPost") return;
            if (_ditherRun == 0 || Time.time - _lastHopAt > 10f)
            {
                _ditherRun = 0;
                _ditherFrom = string.Empty;
                _ditherRunStartedAt = Time.time;
            }
            _lastHopAt = Time.time;
            _ditherRun++;
            // Callers are joined with slashes unless the whole string already equals this caller,
            // so A, B, A builds A/B/A while A, A stays A.
            if (_ditherFrom.Length > 0 && _ditherFrom != caller) _ditherFrom = _ditherFrom + "/" + caller;
            else if (_ditherFrom.Length == 0) _ditherFrom = caller;
            // Reports at the fourth hop or later, at most once every ten seconds.
            if (_ditherRun >= 4 && Time.time >= _nextDitherReport)
            {
                _nextDitherReport = Time.time + 10f;
                Diagnostics.Log("Innangard[dither]: " + PanelName + " was sent somewhere else " + string.Format("{0} times in {1:0.0}s, last hop {2:0.0}m, by {3}", _ditherRun, Time.time - _ditherRunStartedAt, hop, _ditherFrom));
            }
        }

        internal bool LastErrandRefused => _errandRefused;

        /// <summary>
        /// A proposed intent takes precedence; when none is made, a combat-owned settler is not
        /// moved at all.
        /// </summary>
        private void GoToChecked(Vector3 point, float stopDistance, bool run)
        {
            if (Propose(point, stopDistance, run)) return;
            if (CombatOwnsMovement) return;
            Move(point, stopDistance, run);
        }

        /// <summary>
        /// Only matters while seated for a meal: social rest is stopped and the seat released
        /// before walking off.
        /// </summary>
        private void StandUpToMove()
        {
            if (!Meals._mealSitting) return;
            Company.StopSocialRest();
            Meals.ReleaseMealSeat();
        }

        /// <summary>
        /// Unlike GoToChecked, combat ownership stops this only when intents are disabled; with
        /// intents enabled the approach is noted and still proposed or moved.
        /// </summary>
        internal void Approach(GameObject target, float stopDistance, bool run)
        {
            _errandRefused = false;
            if (!IntentsEnabled && CombatOwnsMovement) return;
            if (target == null) { Hold(); return; }
            if (IntentsEnabled && CombatOwnsMovement) NoteCombatApproach(target);
            // The approach point is recomputed only when the target changes or moves more than
            // 0.25m, so repeated calls keep the same aim.
            if (_approachTarget != target || Vector3.Distance(_approachTargetPosition, target.transform.position) > 0.25f)
            {
                _approachTarget = target;
                _approachTargetPosition = target.transform.position;
                _approachPoint = InteractionPoint(target, transform.position + Vector3.up * ChestHeight);
            }
            if (!Propose(_approachPoint, stopDistance, run)) Move(_approachPoint, stopDistance, run);
        }

        /// <summary>
        /// Returns false, so the caller moves directly, when intents are off or no producer kind is
        /// set; otherwise the move becomes an intent carrying the producer's kind, status and
        /// source.
        /// </summary>
        private bool Propose(Vector3 point, float stopDistance, bool run)
        {
            if (!IntentsEnabled || _producerKind == IntentKind.None) return false;
            SettlerIntent intent = SettlerIntent.Move(_producerKind, point, stopDistance, AllowCivilRun(run, point), _producerStatus, _producerSource, 0f);
            ProposeFromJobContext(in intent);
            return true;
        }

        /// <summary>
        /// Clears any facing target and gets up from a meal seat before issuing the move.
        /// </summary>
        private void Move(Vector3 point, float stopDistance, bool run)
        {
            _facing = null;
            StandUpToMove();
            _ai.MoveTo(point, stopDistance, AllowCivilRun(run, point));
        }

        internal void ApproachStorage(GameObject storage, bool run)
        {
            _errandRefused = false;
            if (!IntentsEnabled && CombatOwnsMovement) return;
            if (storage == null) { Hold(); return; }
            // A found standing place is approached with a tight 0.45m stop, either as an intent or
            // as a direct move.
            if (TryFindStoragePost(storage, out Vector3 post, out bool searched))
            {
                _approachTarget = null;
                if (IntentsEnabled && _producerKind != IntentKind.None)
                {
                    SettlerIntent intent = SettlerIntent.Move(_producerKind, post, 0.45f, AllowCivilRun(run, post), _producerStatus, _producerSource, 0f);
                    ProposeFromJobContext(in intent);
                    return;
                }
                _facing = null;
                StandUpToMove();
                _ai.MoveTo(post, 0.45f, AllowCivilRun(run, post));
                return;
            }
            int id = storage.GetInstanceID();
            // A search that found nothing sets the storage aside for 60 seconds, logged once.
            if (searched && !IsSetAside(id))
            {
                float seconds = SetAside(id, 60f);
                Diagnostics.Log(string.Format("Innangard[storage]: {0} found nowhere to stand at {1}; setting it aside for {2:0}s rather than walking into it", PanelName, storage.name, seconds));
            }
            // No search happened this frame because the path budget was spent, so the settler
            // waits and asks again.
            if (!searched) { Hold(); return; }
            // With more than one candidate storage it waits rather than walking into this one;
            // with a single candidate it falls back to a plain approach at 85% of storage reach.
            if (ResolveRoleStorageCandidates().Count > 1) { Hold(); return; }
            Approach(storage, StorageReach * 0.85f, run);
        }

        /// <summary>
        /// Counts failed standing places per storage instance; strikes older than
        /// UnreachedPostMemory start again from zero. The first three strikes return false, and the
        /// fourth clears the count and sets the storage aside for 60 seconds.
        /// </summary>
        private bool GiveUpStorageAfterFailedPosts(GameObject storage)
        {
            int id = storage.GetInstanceID();
            int strikes = 0;
            if (_storagePostFailures.TryGetValue(id, out SetAsideStrikes previous) && Time.time - previous.Last < UnreachedPostMemory) strikes = previous.Count;
            strikes++;
            if (strikes < 4)
            {
                _storagePostFailures[id] = new SetAsideStrikes { Count = strikes, Last = Time.time };
                return false;
            }
            _storagePostFailures.Remove(id);
            float seconds = SetAside(id, 60f);
            Diagnostics.Log(string.Format("Innangard[storage]: {0} walked to {1} standing places at {2} and could use it from none; giving it up for {3:0}s", PanelName, strikes, storage.name, seconds));
            return true;
        }

        private bool WasUnreached(Vector3 point)
        {
            // Walks backwards so RemoveAt does not skip entries; expired places are pruned, and a
            // place counts as unreached within UnreachedPostRadius across and under 1m of height.
            for (int i = _unreachedPosts.Count - 1; i >= 0; i--)
            {
                if (Time.time > _unreachedPosts[i].Item2) _unreachedPosts.RemoveAt(i);
                else if (Utils.DistanceXZ(_unreachedPosts[i].Item1, point) < UnreachedPostRadius && Mathf.Abs(_unreachedPosts[i].Item1.y - point.y) < 1f) return true;
            }
            return false;
        }

        private bool TryFindStoragePost(GameObject storage, out Vector3 post, out bool searched)
        {
            return TryFindPost(storage, StorageReach, StorageVerticalReach, true, out post, out searched);
        }

        /// <summary>
        /// Within the given distance across and on the same floor, judged by SameFloor.
        /// </summary>
        private bool AtPost(Vector3 post, float across)
        {
            return Utils.DistanceXZ(transform.position, post) <= across && Mathf.Abs(transform.position.y - post.y) <= SameFloor;
        }

        private bool CanReachFrom(GameObject target, float reach, float verticalReach, bool ignoreContainers)
        {
            if (target == null || !PostAllowed(transform.position, target.transform.position)) return false;
            return CanInteractFrom(transform.position, target, reach, verticalReach, ignoreContainers);
        }

        internal bool CanReachStation(GameObject station, float reach)
        {
            return CanReachFrom(station, reach, 0f, false);
        }

        /// <summary>
        /// Diagnostics only, at most once every ten seconds. It overwrites _lastInteractBlocker and
        /// shows distance when no ray was blocked.
        /// </summary>
        private void NoteStationOutOfReach(GameObject station, float reach)
        {
            if (!Diagnostics.Enabled || Time.time < _nextStationNote) return;
            _nextStationNote = Time.time + 10f;
            Vector3 self = transform.position;
            Vector3 at = station.transform.position;
            Vector3 face = InteractionPoint(station, self + Vector3.up * ChestHeight);
            bool allowed = PostAllowed(self, at);
            _lastInteractBlocker = null;
            bool sight = CanInteractWithPointFrom(self, face, station, reach, 0f, false);
            Diagnostics.Log(string.Format("Innangard[station]: {0} cannot use {1} yet - it stands at {2:0.0},{3:0.0},{4:0.0}, ", PanelName, station.name, at.x, at.y, at.z)
                + string.Format("resident at {0:0.0},{1:0.0},{2:0.0}, nearest face {3:0.00}m from its hands ", self.x, self.y, self.z, Vector3.Distance(self + Vector3.up * ChestHeight, face))
                + string.Format("(reach {0:0.0}m), {1:0.00}m up; standing place allowed={2}, sight line={3}", reach, at.y - self.y, allowed, sight)
                + (sight ? string.Empty : " blocked by " + (_lastInteractBlocker ?? "distance"))
                + (_storagePostValid && _storagePostTarget == station
                    ? string.Format("; sent to stand at {0:0.0},{1:0.0},{2:0.0}, {3:0.00}m from it", _storagePost.x, _storagePost.y, _storagePost.z, Utils.DistanceXZ(self, _storagePost))
                    : "; no standing place chosen"));
        }

        /// <summary>
        /// Follows the same path as ApproachStorage, but uses full 3D reach, lets containers block
        /// and sets nothing aside; the fallback approach stops at 80% of reach.
        /// </summary>
        internal void ApproachStation(GameObject station, float reach, bool run)
        {
            _errandRefused = false;
            if (!IntentsEnabled && CombatOwnsMovement) return;
            if (station == null) { Hold(); return; }
            NoteStationOutOfReach(station, reach);
            if (TryFindPost(station, reach, 0f, false, out Vector3 post, out bool searched))
            {
                _approachTarget = null;
                if (IntentsEnabled && _producerKind != IntentKind.None)
                {
                    SettlerIntent intent = SettlerIntent.Move(_producerKind, post, 0.45f, AllowCivilRun(run, post), _producerStatus, _producerSource, 0f);
                    ProposeFromJobContext(in intent);
                    return;
                }
                _facing = null;
                StandUpToMove();
                _ai.MoveTo(post, 0.45f, AllowCivilRun(run, post));
                return;
            }
            if (!searched) { Hold(); return; }
            Approach(station, reach * 0.8f, run);
        }

        /// <summary>
        /// Serves storage and stations alike. A cached place is reused for up to four seconds,
        /// extended while progress is made, and dropped when the target moves more than 0.25m. A
        /// deadline limits how long the settler walks toward one place before it is tested and
        /// replaced.
        /// </summary>
        private bool TryFindPost(GameObject storage, float reach, float verticalReach, bool ignoreContainers, out Vector3 post, out bool searched)
        {
            searched = true;
            // A gap of more than three seconds since the last request counts as a fresh errand, so
            // the deadline restarts.
            if (_storagePostTarget == storage && Time.time - _storagePostAskedAt > 3f) _storagePostDeadline = Time.time + StoragePostMaxHold;
            _storagePostAskedAt = Time.time;
            // While a route is still being worked out, the deadline stays at least five seconds
            // ahead until the grace period ends.
            if (_storagePostTarget == storage && _storagePostValid && _ai != null && _ai.StillFindingAWay && Time.time < _storagePostGraceEnds)
                _storagePostDeadline = Mathf.Max(_storagePostDeadline, Time.time + 5f);
            if (_storagePostTarget == storage && Time.time < _storagePostExpires && Vector3.Distance(_storagePostTargetPosition, storage.transform.position) <= 0.25f)
            {
                post = _storagePost;
                if (_storagePostValid && Time.time < _storagePostDeadline && !AtPost(_storagePost, PostHeadroom))
                {
                    _storagePostExpires = Time.time + 4f;
                    float left = Utils.DistanceXZ(transform.position, _storagePost);
                    // Progress must beat the best distance so far by over half a metre to restart
                    // the deadline; from a best of 10m, 9.4m restarts it and 9.6m does not.
                    if (left < _storagePostBestLeft - 0.5f)
                    {
                        _storagePostBestLeft = left;
                        _storagePostDeadline = Time.time + StoragePostMaxHold;
                    }
                }
                return _storagePostValid;
            }
            // With no path budget this frame it reports no search and returns the cached place
            // only when it belongs to this target.
            if (!CivilPathPlanner.HasFrameBudget(transform))
            {
                searched = false;
                post = _storagePost;
                return _storagePostValid && _storagePostTarget == storage;
            }
            // After arriving within 1.6m, or once the deadline passes, a place that still gives no
            // reach is remembered for a while, keeping at most 16 by dropping the oldest, and
            // counts as a strike.
            if (_storagePostValid && _storagePostTarget == storage && (AtPost(_storagePost, 1.6f) || Time.time >= _storagePostDeadline) && !CanReachFrom(storage, reach, verticalReach, ignoreContainers))
            {
                if (_unreachedPosts.Count >= 16) _unreachedPosts.RemoveAt(0);
                _unreachedPosts.Add((_storagePost, Time.time + UnreachedPostMemory));
                Diagnostics.Navigation("Innangard[ai]: " + PanelName + " could not use " + storage.name + " from the place it was sent to " + string.Format("(stood {0:0.00}m from it); trying another", Utils.DistanceXZ(transform.position, _storagePost)));
                if (GiveUpStorageAfterFailedPosts(storage))
                {
                    // After giving up, an invalid place is cached for four seconds, so calls in
                    // that time return false from the cache branch without searching.
                    _storagePostTarget = storage;
                    _storagePostTargetPosition = storage.transform.position;
                    _storagePostExpires = Time.time + 4f;
                    _storagePostValid = false;
                    post = _storagePost;
                    return false;
                }
            }
            _storagePostTarget = storage;
            _storagePostTargetPosition = storage.transform.position;
            _storagePostExpires = Time.time + 4f;
            _storagePostDeadline = Time.time + StoragePostMaxHold;
            _storagePostGraceEnds = Time.time + StoragePostMaxHold + 60f;
            _storagePostBestLeft = float.MaxValue;
            // A new search restarts every timer and the best-progress mark, and SearchPost writes
            // the chosen place straight into _storagePost.
            _storagePostValid = SearchPost(storage, reach, verticalReach, ignoreContainers, out _storagePost);
            post = _storagePost;
            return _storagePostValid;
        }
    }
}
