/*
 * Handles a settler's relocation, the owner-side RPC handlers for its settings, a throttled repair
 * of its friendly state, its status key, and its gear. Every RPC_ handler returns unless this
 * client owns the network view, then passes CanManageRequest and writes the accepted value into
 * the persisted ZDO record through SettlerPersistence. SyncEquipment reads the stored role and
 * weapon mode, the AI's hostile target and the inventory finders further down, equips armour and
 * one tool or weapon, then MatchVisualHandsToRealHands copies the real hands into the networked
 * visual fields. The time gates _nextFriendlyRepair, _nextEquip, _toolInUseUntil and
 * _nextHandComplaint hold state between calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace Innangard
{
    /// <summary>
    /// Mind-and-body of one settler: role, work settings, gear and status.
    /// </summary>
    internal sealed partial class SettlerController : MonoBehaviour, Interactable, Hoverable
    {
        /// <summary>The lumberjack's posture, resolved from the shared duty flags.</summary>
        internal LumberjackWorkMode LumberjackMode => DutyModeState.ResolveLumberjack(
            DutyModeState.FellingAllowed(Home, OwnerId), Flags.MayAssistFelling);

        /// <summary>Relocate the body to a freshly raised frithstone and patrol around it.</summary>
        internal void PlaceAtNewFrithstone(Vector3 destination)
        {
            // The arrival point is half a metre above the stone plus a random horizontal offset of
            // up to 1.6 on x and z, e.g. destination (10,0,10) with offsets 1 and -0.5 gives
            // (11,0.5,9.5).
            Vector3 spot = destination + Vector3.up * 0.5f
                + new Vector3(UnityEngine.Random.Range(-1.6f, 1.6f), 0f, UnityEngine.Random.Range(-1.6f, 1.6f));
            Hold();
            // The patrol point is the stone's centre, not the scattered spot the body lands on.
            _ai?.SetPatrolPoint(destination);
            transform.position = spot;
            // The ZDO position is set as well, so the networked position agrees with the moved
            // transform.
            _nview.GetZDO().SetPosition(spot);
            // The transform alone leaves the physics body behind; move it too and stop it.
            if (_body != null && _body.m_body != null)
            {
                _body.m_body.position = spot;
                // Velocity is zeroed only on a non-kinematic body, because Unity does not simulate
                // velocity on kinematic rigidbodies.
                if (!_body.m_body.isKinematic) _body.m_body.linearVelocity = Vector3.zero;
            }
        }

        // ====================================================================
        // RPCs
        // ====================================================================

        private void RPC_SetRole(long sender, long requesterId, int requestedRole)
        {
            // A client that does not own the network view ignores the call, so only one client
            // writes the role.
            if (!_nview.IsOwner()) return;
            // Both the network sender and the player id the request claims are handed to the
            // permission check.
            if (!CanManageRequest(sender, requesterId, "resident role change"))
            {
                Diagnostics.Log($"Innangard[role]: refused a change to {(SettlerRole)requestedRole} on " +
                                $"{PanelName} - player {requesterId} may not manage this settlement");
                return;
            }
            // Raw integers outside SettlerRole are dropped here, before the value is cast and
            // used.
            if (!Enum.IsDefined(typeof(SettlerRole), requestedRole))
            {
                Diagnostics.Log($"Innangard[role]: ignored unknown role {requestedRole} for {PanelName}");
                return;
            }
            if (!SettlerRoles.Offered((SettlerRole)requestedRole))
            {
                Diagnostics.Log($"Innangard[role]: refused {(SettlerRole)requestedRole} for {PanelName}; " +
                                "that trade is not offered yet");
                return;
            }
            ZDO z = _nview.GetZDO();
            // Work in progress belongs to the trade being turned in.
            SettlerPersistence.Of(z).Workstation = ZDOID.None;
            // The workstation is cleared and any follower order cancelled before the new role is
            // written, so no state from the old trade survives the change.
            if (requestedRole == (int)SettlerRole.Sleeping)
            {
                Rest.StopSleep();
                // The follower state is reset to Returning from the settler's current position,
                // with an empty name and a zero id.
                Follower.SetFollowerState(0, string.Empty, FollowerMode.Returning, Position);
            }
            else if (Role == SettlerRole.Follower)
            {
                // Leaving the follower trade cancels that standing order.
                Follower.SetFollowerState(0, string.Empty, FollowerMode.Returning, Position);
            }
            SettlerPersistence.Of(z).Role = requestedRole;
            // A Watchman gets the default shift of hours 6 to 22 only the first time;
            // GuardShiftSet then keeps any shift chosen later when the role is given again.
            if (requestedRole == (int)SettlerRole.Watchman && !SettlerPersistence.Of(z).GuardShiftSet)
            {
                SettlerPersistence.Of(z).GuardShiftStart = 6;
                SettlerPersistence.Of(z).GuardShiftEnd = 22;
                SettlerPersistence.Of(z).GuardShiftSet = true;
            }
            // With intents disabled, an empty key is not a combat status, so this clear is skipped
            // while a hostile is targeted.
            SetStatus(string.Empty);
        }

        private void RPC_SetWeaponMode(long sender, long requesterId, int requestedMode)
        {
            if (!_nview.IsOwner() || !CanManageRequest(sender, requesterId, "resident weapon mode change"))
                return;
            if (!Enum.IsDefined(typeof(WeaponMode), requestedMode))
            {
                Jotunn.Logger.LogWarning($"Innangard: refused unknown weapon mode {requestedMode}");
                return;
            }
            // The stored value is one above the enum value, so enum value 0 is written as 1.
            SettlerPersistence.Of(_nview.GetZDO()).WeaponMode = requestedMode + 1;
            // Force a re-equip rather than waiting out the equip cooldown.
            _nextEquip = 0f;
            // Zeroing _nextEquip and calling SyncEquipment applies the new mode at once; the sync
            // still returns early while the body is mid-attack.
            SyncEquipment();
        }

        /// <summary>Whole hour inside the day; negative hours wrap back from midnight.</summary>
        internal static int WrapHour(int hour) => ((hour % 24) + 24) % 24;

        private void RPC_SetFlags(long sender, long requesterId, int flags)
        {
            if (!_nview.IsOwner() || !CanManageRequest(sender, requesterId, "resident flag change")) return;
            SettlerPersistence.Of(_nview.GetZDO()).Flags = flags;
        }

        private void RPC_SetCaretakerDuties(long sender, long requesterId, int tasks)
        {
            if (!_nview.IsOwner() || !CanManageRequest(sender, requesterId, "resident caretaker task change")) return;
            // Only the low six bits are kept, e.g. a request of 70 (64 + 6) stores 6.
            SettlerPersistence.Of(_nview.GetZDO()).CaretakerDuties = tasks & 63;
        }

        private void RPC_SetLumberjackMode(long sender, long requesterId, int requestedMode)
        {
            // A lumberjack mode is accepted only while the settler is a Lumberjack and only if it
            // is a defined LumberjackWorkMode.
            if (!_nview.IsOwner() || Role != SettlerRole.Lumberjack
                || !CanManageRequest(sender, requesterId, "resident lumberjack mode change")
                || !Enum.IsDefined(typeof(LumberjackWorkMode), requestedMode)) return;
            SettlerPersistence.Of(_nview.GetZDO()).LumberjackMode = requestedMode;
        }

        private void RPC_SetFarmerCrops(long sender, long requesterId, string permissions)
        {
            if (!_nview.IsOwner() || !CanManageRequest(sender, requesterId, "resident farmer crop change")) return;
            // The crop permission string is passed through CropCatalog before it is stored.
            SettlerPersistence.Of(_nview.GetZDO()).FarmerCrops = CropCatalog.NormalizePermissions(permissions);
        }

        private void RPC_SetFarmerMode(long sender, long requesterId, int requestedMode)
        {
            if (!_nview.IsOwner() || Role != SettlerRole.Farmer
                || !CanManageRequest(sender, requesterId, "resident farmer mode change")) return;
            // Only the Full, Harvesting and Cultivation duties are accepted; any other value is
            // dropped without a log entry.
            if (requestedMode == (int)FarmerDuties.Full
                || requestedMode == (int)FarmerDuties.Harvesting
                || requestedMode == (int)FarmerDuties.Cultivation)
                SettlerPersistence.Of(_nview.GetZDO()).FarmerMode = requestedMode;
        }

        internal void RequestAssignBed(Bed bed)
        {
            Player player = Player.m_localPlayer;
            // Runs on the asking client and needs a valid controller, a local player and a bed
            // whose network view is valid.
            if (!Valid || player == null || bed == null || bed.m_nview == null || !bed.m_nview.IsValid()) return;
            // The bed is sent as its ZDO id; RPC_AssignBed on the owner resolves it and checks it
            // again.
            _nview.InvokeRPC("inn_AssignBed", player.GetPlayerID(), bed.m_nview.GetZDO().m_uid);
        }

        private void RPC_AssignBed(long sender, long requesterId, ZDOID bedId)
        {
            // A Follower can never be given a bed.
            if (!_nview.IsOwner() || Role == SettlerRole.Follower
                || !CanManageRequest(sender, requesterId, "resident bed assignment")) return;
            Bed bed = SettlerRest.ResolveBed(bedId);
            // The bed is checked on the owner's side, and it must still resolve and be within
            // reach of the settler.
            if (bed == null || !SettlerRest.WithinReachOf(this, bed)) return;
            Rest.AssignBed(bed);
        }

        private void RPC_SetFarmerMarkers(long sender, long requesterId, int configured, string encodedMarkers)
        {
            if (!_nview.IsOwner() || Role != SettlerRole.Farmer
                || !CanManageRequest(sender, requesterId, "resident farmer marker change")) return;
            ZDO z = _nview.GetZDO();
            // A configured value of 0 resets the settler to the unconfigured state with an empty
            // marker list.
            if (configured == 0)
            {
                SettlerPersistence.Of(z).FarmerMarkersConfigured = false;
                SettlerPersistence.Of(z).FarmerMarkers = string.Empty;
                return;
            }
            // The allowed ids are those of this home's markers for this owner that have a
            // persistent id.
            HashSet<ZDOID> valid = FarmMarker.MarkersFor(Home, OwnerId)
                .Select(marker => marker.PersistentId).Where(id => id != ZDOID.None).ToHashSet();
            // The decoded ids are kept only if allowed, deduplicated and capped at 64 in their
            // original order, e.g. [A, B, A, X] with X not allowed becomes [A, B].
            List<ZDOID> chosen = SettlementRoutes.DecodeIds(encodedMarkers)
                .Where(valid.Contains).Distinct().Take(64).ToList();
            SettlerPersistence.Of(z).FarmerMarkers = SettlementRoutes.EncodeIds(chosen);
            // The chosen ids are stored again under the identity key, together with the home's
            // full marker list passed through SettlementRoutes.Of.
            SettlementRoutes.StoreIdentity(z, "inn_farmer_markers_id", chosen,
                FarmMarker.MarkersFor(Home, OwnerId).Select(SettlementRoutes.Of));
            SettlerPersistence.Of(z).FarmerMarkersConfigured = true;
            // Nulling _farmerMarkerIds drops the in-memory id list, so it no longer reflects the
            // earlier selection.
            _farmerMarkerIds = null;
        }

        private void RPC_SetFarmerStockTarget(long sender, long requesterId, string cropKey, int target)
        {
            if (!_nview.IsOwner() || Role != SettlerRole.Farmer || !CanManageRequest(sender, requesterId, "resident farmer stock target change")) return;
            // The key is matched against the permission key of every offered crop; an unknown key
            // matches none and nothing is written.
            CropKind crop = CropCatalog.PermissionOptions().FirstOrDefault(option => CropCatalog.PermissionKey(option) == cropKey);
            if (crop != null)
            {
                string archive = SettlerPersistence.Of(_nview.GetZDO()).FarmerStockTargets;
                // The target is clamped to the range 0 to MostOfAnyCrop, e.g. -5 is stored as 0.
                SettlerPersistence.Of(_nview.GetZDO()).FarmerStockTargets =
                    CropCatalog.SetStockTarget(archive, crop, Mathf.Clamp(target, 0, MostOfAnyCrop));
            }
        }

        private void RPC_SetStorage(long sender, long requesterId, ZDOID containerId)
        {
            if (!_nview.IsOwner() || !CanManageRequest(sender, requesterId, "resident storage assignment")) return;
            // ZDOID.None stands for removing the storage link rather than assigning one.
            if (containerId == ZDOID.None)
                StorageLink.Clear(_nview.GetZDO());
            else
                StorageLink.Set(_nview.GetZDO(), containerId);
        }

        // ====================================================================
        // Friendly-state maintenance (every client; safe to re-run).
        // ====================================================================

        private void RepairFriendlyState()
        {
            // Throttled to at most one run every half second per client.
            if (_body == null || Time.time < _nextFriendlyRepair) return;
            _nextFriendlyRepair = Time.time + 0.5f;

            // Keep the body on the players' side.
            _body.m_faction = Character.Faction.Players;

            // Keep the character's name in step with the settler's name.
            string name = DisplayName;
            // The name is written only when it differs, so an unchanged name is not assigned again
            // each run.
            if (_body.m_name != name) _body.m_name = name;

            // The owner keeps every settler tamed.
            if (_nview.IsOwner() && !_body.IsTamed()) _body.SetTamed(true);
        }

        // ====================================================================
        // SetStatus
        // ====================================================================

        /// <summary>
        /// Record the settler's last action as a networked text key. The
        /// nameplate component resolves the key locally each HUD frame so the
        /// status changes with the player's language without being baked into
        /// the network packet.
        /// </summary>
        internal void SetStatus(string statusKey)
        {
            // With intents enabled the hostile-target gate below is skipped: the key goes to the
            // producer while a producer kind is set, and straight to the ZDO otherwise.
            if (IntentsEnabled)
            {
                if (_producerKind != IntentKind.None) NoteProducerStatus(statusKey);
                else SetStatusInternal(statusKey);
                return;
            }
            // While a hostile is targeted, only combat states may replace the status.
            if (_ai != null && _ai.HasHostileTarget() && !IsCombatStatus(statusKey)) return;
            // Reached only when intents are disabled and either there is no hostile target or the
            // key is a combat status.
            SetStatusInternal(statusKey);
        }

        /// <summary>Writes the status even while a hostile is targeted.</summary>
        internal void SetCombatStatus(string statusKey) => SetStatusInternal(statusKey);

        /// <summary>
        /// These three keys are the only statuses that may replace the current one during a fight.
        /// </summary>
        private static bool IsCombatStatus(string statusKey) =>
            statusKey == "$inn_status_fighting" || statusKey == "$inn_status_fleeing" || statusKey == "$inn_doing_alongside_defending";

        private void SetStatusInternal(string statusKey)
        {
            // Only the owner of a valid controller writes the status; calls on other clients do
            // nothing.
            if (!Valid || !_nview.IsOwner()) return;
            ZDO z = _nview.GetZDO();
            // The key is compared first, so an unchanged status is not written again.
            if (SettlerPersistence.Of(z).Status != statusKey) SettlerPersistence.Of(z).Status = statusKey;
        }

        /// <summary>
        /// Refresh the pack's equipped markers from what the body wears, then re-sync the gear.
        /// </summary>
        private void NormalizeEquipment()
        {
            if (_inv == null) return;
            // Each pack item's equipped flag is overwritten from the body; with no body every flag
            // is cleared.
            foreach (ItemDrop.ItemData item in _inv.GetAllItems())
                item.m_equipped = _body != null && _body.IsItemEquiped(item);
            SyncEquipment();
        }

        private void SyncEquipment()
        {
            // Nothing changes while the body is mid-attack, so the held weapon is not swapped
            // during a swing.
            if (_inv == null || _body == null || _body.InAttack()) return;
            // Items the pack no longer carries are taken off before anything new is equipped.
            ReleaseMissingEquipment();

            // Wear every piece of armour carried.
            foreach (ItemDrop.ItemData item in _inv.GetAllItems())
            {
                // Items that IsLoad reports are never worn.
                if (IsLoad(item)) continue;
                switch (item.m_shared.m_itemType)
                {
                    case ItemDrop.ItemData.ItemType.Helmet:
                    case ItemDrop.ItemData.ItemType.Chest:
                    case ItemDrop.ItemData.ItemType.Legs:
                    case ItemDrop.ItemData.ItemType.Hands:
                    case ItemDrop.ItemData.ItemType.Shoulder:
                    case ItemDrop.ItemData.ItemType.Utility:
                    case ItemDrop.ItemData.ItemType.Trinket:
                        // The false argument equips the piece without its equip effects.
                        _body.EquipItem(item, false);
                        break;
                }
            }

            // During an alert or a fight everyone equips as a guard.
            SettlerRole effectiveRole = SettlementAlertActive || (_ai != null && _ai.HasHostileTarget()) ? SettlerRole.Guard : Role;

            // A rod stays equipped only for a Fisherman that is casting; otherwise any equipped
            // rod is put away.
            if (effectiveRole != SettlerRole.Fisherman || !_castingLine)
            {
                foreach (ItemDrop.ItemData item in _inv.GetAllItems())
                    if (item.m_equipped && IsRod(item)) _body.UnequipItem(item, false);
            }
            // The weapon step below won't sheathe a rod, so stow it here.

            // The tool this role should be holding, if any.
            ItemDrop.ItemData desired = effectiveRole switch
            {
                SettlerRole.Fisherman => _castingLine ? FindRod() : null,
                SettlerRole.Lumberjack => FindAxe(),
                SettlerRole.Miner => FindPickaxe(),
                SettlerRole.Caretaker or SettlerRole.Builder => FindHammer(),
                SettlerRole.Farmer => ToolInUse ? FindCultivator() : null,
                _ => null
            };

            // Trades put away any profession item in either hand that is not their own tool.
            switch (effectiveRole)
            {
                case SettlerRole.Guard:
                case SettlerRole.Follower:
                case SettlerRole.Hunter:
                    break;
                // Every non-fighter role puts away a profession item in either hand that is not
                // the tool it wants, e.g. a Miner holding an axe stows it and keeps its pickaxe.
                default:
                    foreach (ItemDrop.ItemData held in new[] { _body.m_rightItem, _body.m_leftItem })
                    {
                        if (held != null && held != desired && IsProfessionHeldItem(held))
                        {
                            _body.UnequipItem(held, false);
                            Diagnostics.Log($"Innangard[equip]: {PanelName} put away wrong-hand {held.m_shared.m_name} for {effectiveRole}");
                        }
                    }
                    break;
            }

            switch (effectiveRole)
            {
                // A Fisherman holds a rod only while casting.
                case SettlerRole.Fisherman:
                    if (_castingLine)
                    {
                        ItemDrop.ItemData rod = FindRod();
                        if (rod != null) _body.EquipItem(rod, false);
                    }
                    break;
                case SettlerRole.Lumberjack:
                {
                    ItemDrop.ItemData axe = FindAxe();
                    if (axe != null) _body.EquipItem(axe, false);
                    break;
                }
                case SettlerRole.Miner:
                {
                    ItemDrop.ItemData pickaxe = FindPickaxe();
                    if (pickaxe != null) _body.EquipItem(pickaxe, false);
                    break;
                }
                case SettlerRole.Caretaker:
                {
                    ItemDrop.ItemData hammer = FindHammer();
                    if (hammer != null) _body.EquipItem(hammer, false);
                    break;
                }
                // A Farmer holds a cultivator only while ToolInUse, that is within 6 seconds of
                // UseToolNow.
                case SettlerRole.Farmer:
                {
                    ItemDrop.ItemData cultivator = ToolInUse ? FindCultivator() : null;
                    if (cultivator != null) _body.EquipItem(cultivator, false);
                    break;
                }
                case SettlerRole.Guard:
                case SettlerRole.Follower:
                case SettlerRole.Hunter:
                {
                    // The fighter branch starts from the weapon EquippedWeapon reports and then
                    // adjusts it.
                    ItemDrop.ItemData weapon = EquippedWeapon();
                    // The pack may mark a weapon equipped that the body is not holding; treat it as unarmed so one is put back in hand.
                    if (weapon != null && !Holding(weapon))
                    {
                        Diagnostics.Log($"Innangard[fight]: {PanelName} has {weapon.m_shared.m_name} marked equipped in its pack but is not holding it; putting it back in its hand");
                        weapon = null;
                    }
                    // Outside a fight, with no AI, or with no weapon in hand, the best weapon from
                    // FindWeapon is equipped.
                    if (weapon == null || _ai == null || !_ai.HasHostileTarget())
                    {
                        // Not in combat (or bare-handed while we believe otherwise): make sure we're carrying something sensible for the role.
                        ItemDrop.ItemData found = FindWeapon();
                        if (found != null && found != weapon)
                        {
                            if (!_body.EquipItem(found, false)) ExplainEquipRefusal(found);
                            // The weapon is set to the found one even if equipping fails, so the
                            // ammo and shield steps below follow the chosen weapon.
                            weapon = found;
                        }
                    }
                    else if (CurrentWeaponMode == WeaponMode.Mixed && IsBow(weapon) &&
                        _ai.HostileTargetDistance <= 5f && !_ai.ShootingFromWatchPost)
                    {
                        // Close up in Mixed mode: swap to melee. A settler shooting from a watch post keeps the bow.
                        ItemDrop.ItemData melee = FindMeleeWeapon();
                        // The swap to melee happens only if the pack holds a melee weapon;
                        // otherwise the bow stays in hand.
                        if (melee != null)
                        {
                            _body.EquipItem(melee, false);
                            weapon = melee;
                        }
                    }
                    else if (CurrentWeaponMode == WeaponMode.Mixed || CurrentWeaponMode == WeaponMode.Ranged)
                    {
                        // Far enough away: take the bow back if there is ammo for it.
                        if (!IsBow(weapon) && _ai.HostileTargetDistance >= 9f)
                        {
                            ItemDrop.ItemData bow = FindBow();
                            // Swaps back to the bow only at 9 metres or more, while the melee swap
                            // happens at 5 metres or less, so between those distances the current
                            // weapon is kept, e.g. at 7 metres a bow stays a bow and a sword stays
                            // a sword.
                            if (bow != null && HasAmmoFor(bow) && _body.EquipItem(bow, false))
                                weapon = bow;
                        }
                    }

                    // A bow also takes its ammunition.
                    if (weapon != null && weapon.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Bow)
                    {
                        // The ammo picked is the first pack item whose ammo type matches the
                        // bow's.
                        ItemDrop.ItemData ammo = _inv.GetAllItems().FirstOrDefault(item =>
                            item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Ammo &&
                            item.m_shared.m_ammoType == weapon.m_shared.m_ammoType);
                        if (ammo != null) _body.EquipItem(ammo, false);
                    }
                    // When the weapon is not two-handed, the first shield that is not a load goes
                    // in the other hand.
                    if (!IsTwoHandedWeapon(weapon))
                    {
                        ItemDrop.ItemData shield = _inv.GetAllItems()
                            .FirstOrDefault(i => i.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield && !IsLoad(i));
                        if (shield != null) _body.EquipItem(shield, false);
                    }
                    // ReportEmptyHands receives the weapon this step settled on.
                    ReportEmptyHands(weapon);
                    break;
                }
            }

            // Only fighters carry a shield.
            switch (effectiveRole)
            {
                case SettlerRole.Guard:
                case SettlerRole.Follower:
                case SettlerRole.Hunter:
                    break;
                // Runs after the role switch, so a non-fighter keeps no shield in its left hand
                // even if an earlier step equipped one.
                default:
                    if (_body.m_leftItem != null && _body.m_leftItem.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield)
                        _body.UnequipItem(_body.m_leftItem, false);
                    break;
            }
            // Always called last, so the networked visuals follow the hands this sync has settled
            // on.
            MatchVisualHandsToRealHands();
        }

        private void MatchVisualHandsToRealHands()
        {
            // Only the owner writes the hand fields of the ZDO.
            if (!Valid || !_nview.IsOwner()) return;
            VisEquipment visual = _body.m_visEquipment;
            ZDO z = _nview.GetZDO();
            if (visual == null || z == null) return;

            // Each hand is identified by its drop prefab name, which is hashed for the ZDO; an
            // empty hand hashes to 0.
            string rightName = HandItemName(_body.m_rightItem);
            string leftName = HandItemName(_body.m_leftItem);
            int leftVariant = _body.m_leftItem != null ? _body.m_leftItem.m_variant : 0;
            bool changed = false;
            // The right hand is compared only by item hash, and the left by item hash and variant;
            // the local visual and the ZDO are both rewritten when they disagree.
            if (z.GetInt(ZDOVars.s_rightItem, 0) != HandItemHash(rightName))
            {
                visual.m_rightItem = HandItemHash(rightName);
                z.Set(ZDOVars.s_rightItem, HandItemHash(rightName), false);
                changed = true;
            }
            if (z.GetInt(ZDOVars.s_leftItem, 0) != HandItemHash(leftName) ||
                z.GetInt(ZDOVars.s_leftItemVariant, 0) != leftVariant)
            {
                visual.m_leftItem = HandItemHash(leftName);
                visual.m_leftItemVariant = leftVariant;
                z.Set(ZDOVars.s_leftItem, HandItemHash(leftName), false);
                z.Set(ZDOVars.s_leftItemVariant, leftVariant, false);
                changed = true;
            }
            // The warning is limited to one every 10 seconds, though the hands are redrawn on
            // every mismatch.
            if (changed && Time.time >= _nextHandComplaint)
            {
                _nextHandComplaint = Time.time + 10f;
                Diagnostics.Log($"Innangard[equip]: {PanelName} was being drawn holding something it is not; hands redrawn as right=" +
                    $"{(string.IsNullOrEmpty(rightName) ? "empty" : rightName)} left=" +
                    $"{(string.IsNullOrEmpty(leftName) ? "empty" : leftName)}");
            }
        }

        private static string HandItemName(ItemDrop.ItemData item)
        {
            // A null item or one without a drop prefab counts as an empty hand.
            if (item == null || item.m_dropPrefab == null) return string.Empty;
            return item.m_dropPrefab.name;
        }

        private static string HandDurability(ItemDrop.ItemData item)
        {
            if (item?.m_shared == null) return "empty";
            // Returns the current and maximum durability rounded to whole numbers, e.g. 87.6 of
            // 200 gives "88/200".
            return !item.m_shared.m_useDurability ? "unbreakable"
                : $"{item.m_durability:0}/{item.GetMaxDurability():0}";
        }

        private static int HandItemHash(string name)
        {
            // Empty names map to 0, the same default the hand fields are read with, so an empty
            // hand matches an unset field.
            return string.IsNullOrEmpty(name) ? 0 : StringExtensionMethods.GetStableHashCode(name);
        }

        private bool StillCarries(ItemDrop.ItemData held)
        {
            // A null item or a missing inventory counts as not carried, so the item gets taken
            // off.
            if (_inv == null || held?.m_shared == null) return false;
            if (_inv.ContainsItem(held)) return true;
            foreach (ItemDrop.ItemData item in _inv.GetAllItems())
                if (item?.m_shared != null && item.m_shared.m_name == held.m_shared.m_name) return true;
            return false;
        }

        /// <summary>
        /// Take off whatever the body wears or holds that its pack no longer carries.
        /// </summary>
        private void ReleaseMissingEquipment()
        {
            // Each equipped body item is checked against the pack and taken off if StillCarries is
            // false.
            foreach (ItemDrop.ItemData held in EquippedBodyItems())
                if (held != null && !StillCarries(held)) _body.UnequipItem(held, false);
        }

        /// <summary>
        /// Lists eleven slots, including ammo and both hidden hands; empty slots appear as nulls.
        /// </summary>
        private IEnumerable<ItemDrop.ItemData> EquippedBodyItems() => new[]
        {
            _body.m_helmetItem, _body.m_chestItem, _body.m_legItem, _body.m_shoulderItem,
            _body.m_utilityItem, _body.m_trinketItem, _body.m_rightItem, _body.m_leftItem,
            _body.m_ammoItem, _body.m_hiddenRightItem, _body.m_hiddenLeftItem
        };

        /// <summary>True while the resident is using a profession tool.</summary>
        internal bool ToolInUse => Time.time < _toolInUseUntil;

        /// <summary>Mark a tool as in use for a few seconds and put it in hand.</summary>
        internal void UseToolNow(ItemDrop.ItemData item)
        {
            // Opens a 6-second window in which ToolInUse is true and the gear sync keeps a
            // Farmer's cultivator in hand.
            if (item == null) return;
            _toolInUseUntil = Time.time + 6f;
            EquipTool(item);
        }

        /// <summary>Put a tool in hand so the body is drawn using it; the gear sync stands it down when the duty ends.</summary>
        internal void EquipTool(ItemDrop.ItemData item)
        {
            if (item != null) _body.EquipItem(item, false);
        }

        /// <summary>
        /// A rod is recognised only by its shared name.
        /// </summary>
        internal static bool IsRod(ItemDrop.ItemData item) => item?.m_shared != null && item.m_shared.m_name == "$item_fishingrod";

        internal ItemDrop.ItemData FindRod()
        {
            Inventory inventory = _inv;
            // Returns the first rod that is not a load and still has durability, or that does not
            // use durability.
            return inventory == null ? null : inventory.GetAllItems().FirstOrDefault(item => IsRod(item) && !IsLoad(item) &&
                (!item.m_shared.m_useDurability || item.m_durability > 0f));
        }

        internal ItemDrop.ItemData FindAxe()
        {
            // For example, a tier 2 axe with 40 chop beats a tier 1 axe with 60 chop.
            Inventory inventory = _inv;
            // Tool tier decides first, chop damage breaks ties.
            return inventory == null ? null : inventory.GetAllItems()
                .Where(item => IsAxe(item) && !IsLoad(item) &&
                    (!item.m_shared.m_useDurability || item.m_durability > 0f))
                .OrderByDescending(item => item.m_shared.m_toolTier)
                .ThenByDescending(item => item.m_shared.m_damages.m_chop)
                .FirstOrDefault();
        }

        internal static bool IsAxe(ItemDrop.ItemData item)
        {
            ItemDrop.ItemData.SharedData shared = item?.m_shared;
            // An axe here needs chop damage and the Axes skill, and must not be a bow, a torch or
            // a two-handed weapon.
            return shared != null && shared.m_damages.m_chop > 0f && shared.m_skillType == Skills.SkillType.Axes &&
                shared.m_itemType != ItemDrop.ItemData.ItemType.Bow &&
                shared.m_itemType != ItemDrop.ItemData.ItemType.Torch &&
                !IsWarAxe(shared);
        }

        private static bool IsWarAxe(ItemDrop.ItemData.SharedData shared) =>
            shared.m_itemType == ItemDrop.ItemData.ItemType.TwoHandedWeapon ||
            shared.m_itemType == ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft;

        internal ItemDrop.ItemData FindPickaxe()
        {
            Inventory inventory = _inv;
            // Returns the first item with pickaxe damage that is not a load and still has
            // durability, without ranking by tier or damage.
            return inventory == null ? null : inventory.GetAllItems().FirstOrDefault(item => item != null &&
                item.m_shared.m_damages.m_pickaxe > 0f && !IsLoad(item) &&
                (!item.m_shared.m_useDurability || item.m_durability > 0f));
        }

        internal ItemDrop.ItemData FindHammer()
        {
            Inventory inventory = _inv;
            // Hammers are recognised by their shared name and must still have durability.
            return inventory == null ? null : inventory.GetAllItems().FirstOrDefault(item => item != null &&
                item.m_shared.m_name == "$item_hammer" && !IsLoad(item) &&
                (!item.m_shared.m_useDurability || item.m_durability > 0f));
        }

        internal ItemDrop.ItemData FindCultivator()
        {
            Inventory inventory = _inv;
            return inventory == null ? null : inventory.GetAllItems().FirstOrDefault(item => item != null &&
                CropCatalog.IsCultivatingTool(item) && !IsLoad(item) && (!item.m_shared.m_useDurability || item.m_durability > 0f));
        }

        internal bool HasBrokenCultivator()
        {
            // True if any durability-using cultivator has reached 0, even when the pack also holds
            // a working one.
            return _inv != null && _inv.GetAllItems().Any(item => item != null && CropCatalog.IsCultivatingTool(item) &&
                item.m_shared.m_useDurability && item.m_durability <= 0f);
        }

        internal void PlayInteractionGesture()
        {
            // Fires the animator's interact trigger only when the body and its animator exist.
            if (_body?.m_zanim != null) _body.m_zanim.SetTrigger("interact");
        }

        internal bool HasBrokenHammer()
        {
            // True if any durability-using hammer has reached 0, even when the pack also holds a
            // working one.
            return _inv != null && _inv.GetAllItems().Any(item => item != null &&
                item.m_shared.m_name == "$item_hammer" && item.m_shared.m_useDurability && item.m_durability <= 0f);
        }

        /// <summary>
        /// Pick a weapon from inventory per CurrentWeaponMode. Under Auto the hardest non-bow weapon wins; otherwise weapon priority decides, then damage.
        /// </summary>
        internal ItemDrop.ItemData FindWeapon()
        {
            if (_inv == null) return null;
            // Work tools count as weapons only when UsesTool accepts them, and loads are left out.
            List<ItemDrop.ItemData> all = _inv.GetAllItems()
                .Where(item => IsUsableWeapon(item) && !IsLoad(item) && (!IsWorkTool(item) || UsesTool(item))).ToList();
            if (all.Count == 0) return null;

            // Auto picks by combat damage among non-bows; if every candidate is a bow, it falls
            // through to the priority order.
            if (CurrentWeaponMode == WeaponMode.Auto)
            {
                ItemDrop.ItemData hardest = Hardest(all.Where(item => !IsBow(item)));
                if (hardest != null) return hardest;
            }

            // Weapon priority ranks first and combat damage breaks ties.
            return all.OrderByDescending(WeaponPriority).ThenByDescending(TotalDamage).FirstOrDefault();
        }

        private static ItemDrop.ItemData Hardest(IEnumerable<ItemDrop.ItemData> weapons)
        {
            return weapons.OrderByDescending(TotalDamage).FirstOrDefault();
        }

        private static float TotalDamage(ItemDrop.ItemData weapon)
        {
            return CombatDamage(weapon);
        }

        /// <summary>The weapon's damage in a fight, leaving out chop and pickaxe damage.</summary>
        internal static float CombatDamage(ItemDrop.ItemData weapon)
        {
            if (weapon?.m_shared == null) return 0f;
            HitData.DamageTypes damages = weapon.m_shared.m_damages;
            // Chop and pickaxe damage are subtracted from the total, e.g. slash 20, chop 30 and
            // pickaxe 0 give a total of 50 and a result of 20.
            return damages.GetTotalDamage() - damages.m_chop - damages.m_pickaxe;
        }

        /// <summary>
        /// A null item is not a bow.
        /// </summary>
        internal static bool IsBow(ItemDrop.ItemData item) =>
            item != null && item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Bow;
    }
}
