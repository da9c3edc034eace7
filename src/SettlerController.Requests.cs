/*
 * Handles a resident's gear, the player-facing hooks, and the settlement requests sent to it. The
 * gear side finds broken items and picks a station near home that can mend them. It sets aside
 * stations it cannot reach, hands broken gear to a chest when another resident is the settlement's
 * smith, and restores durability. Hover, interact and gift hooks serve only the local player.
 * Request methods run on the asking client and send an RPC with that player's ID. The matching
 * RPC_ handlers act only on the network view's owner, after CanManageRequest, and write the result
 * into SettlerPersistence on the resident's ZDO. Status writes go through SetStatus, which defers
 * to intents or to an ongoing fight.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using Splatform;
using UnityEngine;
using UnityEngine.AI;
using Random = UnityEngine.Random;

namespace Innangard
{
    internal sealed partial class SettlerController : MonoBehaviour, Interactable, Hoverable
    {

        /// <summary>
        /// True only when three checks pass in order: sortie is not switched off in config, the
        /// resident is under alert or is a guard on shift, and FindWeapon returns a weapon.
        /// </summary>
        internal bool MaySortieThroughGates
        {
            get
            {
                // When the config entry is null the property pattern does not match, so a missing
                // entry does not forbid a sortie.
                if (InnConfig.AllowSortie is { Value: false })
                {
                    return false;
                }
                // During a settlement alert any role passes this step; without one, only a guard
                // whose watch is on shift does.
                if (!SettlementAlertActive && (Role != SettlerRole.Guard || !Watch.IsGuardOnShift))
                {
                    return false;
                }
                return FindWeapon() != null;
            }
        }

        /// <summary>
        /// Uses the same test as BrokenTools: the item uses durability and its durability is zero
        /// or less.
        /// </summary>
        internal bool HasBrokenTool()
        {
            return _inv != null && _inv.GetAllItems().Any(item => item != null && item.m_shared.m_useDurability && item.m_durability <= 0f);
        }

        /// <summary>
        /// The nearest station within 40m of home, not switched off or set
        /// aside, that can mend one of this resident's broken items (any such
        /// station when nothing is broken), else null.
        /// </summary>
        internal CraftingStation FindNearestCraftingStation()
        {
            // The broken list is built once for the whole scan; when it is empty the mend filter
            // below is skipped and any eligible station may win.
            List<ItemDrop.ItemData> broken = BrokenTools();
            Vector3 home = Home;
            CraftingStation best = null;
            float bestDistance = float.MaxValue;
            foreach (CraftingStation station in CraftingStation.m_allStations)
            {
                // The 40m-style range is measured from Home, not from where the resident stands
                // now, but the winner is then ranked by DistanceTo.
                if (station == null || Vector3.Distance(station.transform.position, home) > StationsOfTheSettlement
                    || SettlementMarks.StationOff(station) || IsSetAside(station.gameObject.GetInstanceID()))
                {
                    continue;
                }
                // A station needs to mend at least one of the broken items, not all of them.
                if (broken.Count > 0 && !broken.Any(item => StationMends(station, item)))
                {
                    continue;
                }
                float distance = DistanceTo(station.transform.position);
                // Strict less-than, so on a tie the station met first in m_allStations is kept.
                if (distance < bestDistance)
                {
                    best = station;
                    bestDistance = distance;
                }
            }
            return best;
        }

        /// <summary>
        /// Give a station up for a while and go find another, or go without:
        /// an anvil on the far side of an unbridged gorge would otherwise win
        /// every time, because nothing in the world moves to refuse it, and
        /// we would walk up to it, bump it, and turn around, forever.
        /// </summary>
        internal void StationOutOfReach(CraftingStation station)
        {
            if (station == null)
            {
                return;
            }
            // The key is the station's instance ID, which is the same key
            // FindNearestCraftingStation checks with IsSetAside. That check is what makes the next
            // search skip this station.
            SetAside(station.gameObject.GetInstanceID(), StationSetAsideSeconds, LongestSetAside);
            Diagnostics.Log($"Innangard[repair]: {PanelName} could not reach {station.m_name} "
                + $"({DistanceTo(station.transform.position):0.0}m off); "
                + $"trying another station for {60f:0}s");
        }

        /// <summary>
        /// Returns a fresh list on every call, empty when there is no inventory. Items with no
        /// shared data are skipped here rather than failing.
        /// </summary>
        private List<ItemDrop.ItemData> BrokenTools()
        {
            List<ItemDrop.ItemData> broken = new();
            if (_inv == null)
            {
                return broken;
            }
            foreach (ItemDrop.ItemData item in _inv.GetAllItems())
            {
                if (item?.m_shared != null && item.m_shared.m_useDurability && item.m_durability <= 0f)
                {
                    broken.Add(item);
                }
            }
            return broken;
        }

        /// <summary>
        /// Whether a station will repair this item, by the game's own rule:
        /// the item's recipe names a station, ours is one, and ours is of at
        /// least the recipe's level.
        ///
        /// An item without a recipe, or whose recipe names no station at all,
        /// is taken as mendable at any station.
        /// </summary>
        internal static bool StationMends(CraftingStation station, ItemDrop.ItemData item)
        {
            // An item flagged as not repairable is refused even when it has no recipe, so the
            // "mendable anywhere" rule never applies to it.
            if (station == null || item?.m_shared == null || !item.m_shared.m_canBeReparied)
            {
                return false;
            }
            // With no ObjectDB instance the recipe is null, and the item falls into the
            // mend-anywhere case.
            Recipe recipe = ObjectDB.instance?.GetRecipe(item);
            if (recipe == null || (recipe.m_craftingStation == null && recipe.m_repairStation == null))
            {
                return true;
            }
            // The bench is matched by station name against either the recipe's repair station or
            // its crafting station.
            bool atTheRightBench = (recipe.m_repairStation != null && recipe.m_repairStation.m_name == station.m_name)
                || (recipe.m_craftingStation != null && recipe.m_craftingStation.m_name == station.m_name);
            // The station level is capped at 4 before the comparison. For example, a level 5
            // station counts as 4 and passes a recipe needing 3, but a level 2 station fails it.
            int level = Mathf.Min(station.GetLevel(true), 4);
            return atTheRightBench && level >= recipe.m_minStationLevel;
        }

        /// <summary>Whether the settlement's forge is manned by someone other than this resident.</summary>
        internal bool SettlementHasSmith()
        {
            // _smithCheckedAt holds when the answer next expires, so the scan over all residents
            // runs at most once per 10 seconds and the cached flag is returned in between.
            if (Time.time < _smithCheckedAt)
            {
                return _smithHere;
            }
            _smithCheckedAt = Time.time + 10f;

            // Residents share a settlement when each one's Home and owner resolve to the same
            // frithstone object. With no stone, the answer is false.
            Frithstone mine = Frithstone.FindFor(Home, SettlementOwnerId);
            _smithHere = mine != null && Instances.Any(other =>
                other != null && !ReferenceEquals(other, this)
                && other.IsValidSettler && other.Role == SettlerRole.Smith
                && ReferenceEquals(Frithstone.FindFor(other.Home, other.SettlementOwnerId), mine));
            return _smithHere;
        }

        internal bool HandInBrokenGear()
        {
            // Refuses followers and residents with no inventory. It also refuses when auto-equip
            // is off or its config entry is null, since the pattern then fails, and during the
            // 60-second give-up window set below.
            if (Role == SettlerRole.Follower || _inv == null || InnConfig.AutoEquipFromStorage is not { Value: true } || Time.time < _handInGiveUpUntil)
            {
                return false;
            }
            // A settlement without a smith is not asked to fix what it cannot fix,
            // and does not give its tools away for it.
            if (!SettlementHasSmith())
            {
                return false;
            }

            // Only repairable items that IsLoad does not claim are handed in.
            List<ItemDrop.ItemData> broken = BrokenTools().Where(item => item.m_shared.m_canBeReparied && !IsLoad(item)).ToList();
            if (broken.Count == 0)
            {
                return false;
            }

            // Takes the first candidate that TakingWork leaves and that would accept at least one
            // of the broken items. With none, the resident gives up for 60 seconds.
            Container chest = TakingWork(ResolveRoleStorageCandidates())
                .FirstOrDefault(storage => broken.Any(item => WouldTake(storage, item)));
            if (chest == null)
            {
                _handInGiveUpUntil = Time.time + 60f;
                return false;
            }
            // Returning true while walking tells the caller this task is still under way. A
            // blocked path instead sets the 60-second give-up and stops the resident.
            if (!CanReachStorage(chest.gameObject))
            {
                ApproachStorage(chest.gameObject);
                if (_ai.PathBlocked)
                {
                    _handInGiveUpUntil = Time.time + 60f;
                    Hold();
                    return false;
                }
                SetStatus("$inn_doing_hand_in_broken");
                return true;
            }

            Hold();
            Inventory chestInventory = chest.GetInventory();
            // When the chest's inventory is missing or Ownership.Take reports false, nothing
            // moves, but true is returned so the task stays current and a later call can retry.
            if (chestInventory == null || !Ownership.Take(chest.m_nview))
            {
                return true;
            }
            int stowed = 0;
            foreach (ItemDrop.ItemData item in broken)
            {
                if (!WouldTake(chest, item))
                {
                    continue;
                }
                // Equipped items are unequipped on the body before they leave the inventory.
                if (item.m_equipped)
                {
                    _body.UnequipItem(item, false);
                }
                // The name is read before MoveIntoChest so the log line can use it afterwards.
                string itemName = item.m_shared.m_name;
                if (MoveIntoChest(chest, chestInventory, item))
                {
                    stowed++;
                    Diagnostics.Log($"Innangard[repair]: {PanelName} handed its broken {itemName} in at {chest.name} for the smith");
                }
            }
            // If the chest accepted none of the items, the same 60-second give-up applies as when
            // no chest was found.
            if (stowed == 0)
            {
                _handInGiveUpUntil = Time.time + 60f;
                return false;
            }
            // Both inventories are marked changed and equipment is resynced. Zeroing
            // _nextGearRestock makes the next restock check due at once, so replacements can be
            // fetched.
            chestInventory.Changed(false, false);
            _inv.Changed(false, false);
            SyncEquipment();
            _nextGearRestock = 0f;
            SetStatus("$inn_doing_hand_in_broken");
            return true;
        }

        /// <summary>
        /// Only items at zero durability or below are restored, to their full maximum. With no
        /// station, every such item is repaired. With a station, only items that StationMends
        /// accepts there are repaired.
        /// </summary>
        internal void RepairAllTools(CraftingStation station = null)
        {
            if (_inv == null)
            {
                return;
            }
            int repaired = 0;
            foreach (ItemDrop.ItemData item in _inv.GetAllItems())
            {
                if (item == null)
                {
                    continue;
                }
                if (item.m_shared.m_useDurability && item.m_durability <= 0f && (station == null || StationMends(station, item)))
                {
                    item.m_durability = item.GetMaxDurability();
                    repaired++;
                }
            }
            // The inventory change, the log line and the station cues happen only when at least
            // one item was restored.
            if (repaired > 0)
            {
                _inv.Changed(false, false);
                Diagnostics.Log($"Innangard[repair]: {PanelName} repaired {repaired} item(s)" + (station != null ? $" at {station.m_name}" : string.Empty));
                if (station != null)
                {
                    // Turn to the station and gesture, so the repair is seen
                    // as well as heard.
                    FaceTowards(station.transform.position);
                    Cues.Gesture(station.m_name);
                    Cues.Effect(station, SettlerWorkCues.Fx.RepairDone);
                }
            }
        }

        public string GetHoverName()
        {
            return DisplayName;
        }

        public float GetHoverOffset()
        {
            return 0f;
        }

        /// <summary>
        /// Internal wrappers that forward to the Hoverable members, so other code can read the same
        /// text.
        /// </summary>
        internal string HoverName()
        {
            return GetHoverName();
        }

        internal string HoverText()
        {
            return GetHoverText();
        }

        public string GetHoverText()
        {
            // The status line appears only when the resident is valid and has a non-empty status,
            // which is localized against its ZDO.
            string status = Valid ? SettlerPersistence.Of(_nview.GetZDO()).Status : string.Empty;
            string statusLine = string.IsNullOrEmpty(status) ? string.Empty : $"\n<color=#b6aa89>{LocalizeStatus(_nview.GetZDO(), status)}</color>";
            string followerHint = string.Empty;
            if (Role == SettlerRole.Follower)
            {
                Player local = Player.m_localPlayer;
                // This hint makes the same choice Interact does: "wait here" when the local player
                // is the one being followed, otherwise "follow me".
                followerHint = local != null && Follower.FollowerTargetId == local.GetPlayerID() && Follower.CurrentFollowerMode == FollowerMode.Following
                    ? $"\n[<color=yellow><b>{InnInput.MenuKeys}</b></color>] $inn_alongside_wait_here"
                    : $"\n[<color=yellow><b>{InnInput.MenuKeys}</b></color>] $inn_alongside_follow_me";
            }
            else if (InnInput.MarkHeld())
            {
                // With the mark key held, offer choosing a bed.
                followerHint = $"\n[<color=yellow><b>{InnInput.MarkLabel}+$KEY_Use</b></color>] $inn_bed_choose_hover";
            }
            // The manage hint and the "not yours" line depend only on LocalPlayerCanManage. The
            // follower or bed hint is appended after it.
            string hint = LocalPlayerCanManage
                ? $"\n[<color=yellow><b>$KEY_Use</b></color>] $inn_carried"
                : "\n<color=#8c8c8c>$inn_not_yours</color>";
            // Localize resolves every $ token in the assembled string, including the key labels in
            // the hints.
            return Localization.instance.Localize($"{DisplayName} — {LocalizeRole(Role)}{statusLine}{hint}{followerHint}");
        }

        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            // Held presses, non-players, remote players and invalid residents are not handled
            // here.
            if (hold || user is not Player player || player != Player.m_localPlayer || !Valid)
            {
                return false;
            }
            if (Role == SettlerRole.Follower && InnInput.ModifierHeld())
            {
                // A follower with the modifier held toggles its command: "follow me" unless it is
                // already following this player, then "wait here". This runs before the ownership
                // check.
                FollowerCommand command = Follower.FollowerTargetId != player.GetPlayerID() || Follower.CurrentFollowerMode != FollowerMode.Following
                    ? FollowerCommand.FollowMe
                    : FollowerCommand.WaitHere;
                Follower.RequestFollowerCommand(player, command);
                return true;
            }
            if (!CanManage(player.GetPlayerID()))
            {
                // Returns true after the message so the press counts as handled even though
                // nothing opened.
                player.Message(MessageHud.MessageType.Center, "$inn_not_yours", 0, null, false);
                return true;
            }
            // A manager's press opens the resident's own container.
            return _container != null && _container.Interact(user, false, false);
        }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item)
        {
            if (user is not Player player || player != Player.m_localPlayer || !Valid || item?.m_shared == null)
            {
                return false;
            }
            // Verdict 0 is the only one that takes the item from the player. If RemoveOneItem
            // fails, no RPC is sent.
            int verdict = SettlerEmotes.GiftVerdict(_nview.GetZDO(), item);
            if (verdict == 0 && !player.GetInventory().RemoveOneItem(item))
            {
                return false;
            }
            _nview.InvokeRPC("inn_Gift", player.GetPlayerID(), player.GetPlayerName(), item.m_shared.m_name, verdict);
            // The RPC goes out for every verdict, but only 0 and 1 report the use as handled;
            // other verdicts show the block message and return false.
            if (verdict == 0 || verdict == 1)
            {
                return true;
            }
            player.UseIemBlockkMessage();
            return false;
        }

        internal void RequestWeaponMode(WeaponMode mode)
        {
            Player player = Player.m_localPlayer;
            if (!Valid || player == null)
            {
                return;
            }
            // The mode travels as its integer value; RPC_SetWeaponMode stores that value plus one.
            _nview.InvokeRPC("inn_SetWeaponMode", player.GetPlayerID(), (int)mode);
        }

        /// <summary>
        /// A player ID of 0 never counts. A local Player object is checked first. Otherwise, each
        /// connected player's character ZDO is compared by stored player ID.
        /// </summary>
        internal static bool IsPlayerConnected(long playerId)
        {
            if (playerId == 0L)
            {
                return false;
            }
            if (Player.GetPlayer(playerId) != null)
            {
                return true;
            }
            if (ZNet.instance == null || ZDOMan.instance == null)
            {
                return false;
            }
            foreach (ZNet.PlayerInfo player in ZNet.instance.GetPlayerList())
            {
                ZDO zdo = ZDOMan.instance.GetZDO(player.m_characterID);
                if (zdo != null && zdo.GetLong(ZDOVars.s_playerID) == playerId)
                {
                    return true;
                }
            }
            return false;
        }

        private void OnSettlerDamaged(float damage, Character attacker)
        {
            // Zero or negative damage, an invalid resident, or one respawning changes nothing.
            if (damage <= 0f || !Valid || IsRespawning)
            {
                return;
            }
            _lastDamageTime = Time.time;
            Battle.NoteHit(attacker);
            Rest.StopSleep();
            Seats.StopWaitingSit();
            _ai?.EngageAttacker(attacker);
            // Zeroing _nextEquip makes the equipment sync below run now instead of waiting for its
            // timer.
            _nextEquip = 0f;
            SyncEquipment();
            SettlementAlarm.SettlerAttacked(Home, OwnerId, attacker);
            Emotes.Struck(attacker);
        }

        internal static string RoleLabel(SettlerRole role)
        {
            return LocalizeRole(role);
        }

        /// <summary>
        /// askerId is 0 when there is no local player, and the method then returns false.
        /// </summary>
        private bool MayAsk(out long askerId)
        {
            Player player = Player.m_localPlayer;
            askerId = player != null ? player.GetPlayerID() : 0L;
            return Valid && player != null;
        }

        internal void RequestRole(SettlerRole role)
        {
            if (!MayAsk(out long playerId))
            {
                Diagnostics.Log($"Innangard[role]: cannot ask for {role} on {PanelName} - "
                    + (Player.m_localPlayer == null ? "no local player" : "the resident's network view is not ready"));
                return;
            }
            Diagnostics.Log($"Innangard[role]: asked for {role} on {PanelName}");
            // The craft's lore line, if it has one, is told on the asking side.
            string craft = FrithLore.ForCraft(role);
            if (craft != null)
            {
                FrithLore.Tell(craft);
            }
            _nview.InvokeRPC("inn_SetRole", playerId, (int)role);
        }

        // Residents used to be tied to a building's worker marker. Unwind the
        // legacy state any resident still holds from then: a guard takes its
        // shift over from the building, and the link is cleared.
        private void MigrateLegacyWorkstation()
        {
            // Runs only on the owner, and at most once every 5 seconds.
            if (!Valid || !_nview.IsOwner() || Time.time < _nextWorkstationMigration)
            {
                return;
            }
            _nextWorkstationMigration = Time.time + 5f;
            ZDO zdo = _nview.GetZDO();
            ZDOID workstation = SettlerPersistence.Of(zdo).Workstation;
            if (workstation == ZDOID.None)
            {
                return;
            }
            // Only a guard with no shift of its own takes one over, and only when the building
            // still names this resident under one of the legacy worker keys.
            if (Role == SettlerRole.Guard && !SettlerPersistence.Of(zdo).GuardShiftSet && ZDOMan.instance != null)
            {
                ZDO station = ZDOMan.instance.GetZDO(workstation);
                if (station != null)
                {
                    for (int i = 0; i < LegacyBuildingWorkerKeys.Length; i++)
                    {
                        if (station.GetZDOID(LegacyBuildingWorkerKeys[i]) != MyZdoid)
                        {
                            continue;
                        }
                        // Each slot index i falls back to hours 6+8i to 14+8i, wrapped. For
                        // example, slot 0 gives 6 to 14, slot 1 gives 14 to 22, and a third slot
                        // gives 22 to 30, which wraps to 6.
                        SettlerPersistence.Of(zdo).GuardShiftStart = station.GetInt(SettlerWatch.LegacyGuardStartKeys[i], WrapHour(6 + i * 8));
                        SettlerPersistence.Of(zdo).GuardShiftEnd = station.GetInt(SettlerWatch.LegacyGuardEndKeys[i], WrapHour(14 + i * 8));
                        SettlerPersistence.Of(zdo).GuardShiftSet = true;
                        break;
                    }
                }
            }
            // The link is cleared whether or not a slot matched or the building's ZDO still
            // exists, and the current role is kept as the previous role.
            SettlerPersistence.Of(zdo).Workstation = ZDOID.None;
            SettlerPersistence.Of(zdo).WorkstationPreviousRole = (int)Role;
            SetStatus(string.Empty);
        }

        /// <summary>
        /// Move this resident's body to a new spot: the transform, the ZDO
        /// and the rigidbody together, so the body does not snap back to the
        /// old spot. Any pending move, approach and intents are dropped.
        /// </summary>
        internal void PlaceBodyAt(Vector3 destination)
        {
            // Deck, approach, move and intents are dropped first, so nothing steers the body back
            // toward its old target after the move.
            LeaveDeck("placed somewhere else");
            _approachTarget = null;
            _ai?.ClearMove();
            _intents.Clear();
            transform.position = destination;
            _nview.GetZDO().SetPosition(destination);
            Character body = _body;
            if (body == null || body.m_body == null)
            {
                return;
            }
            body.m_body.position = destination;
            // Velocity is zeroed only on a non-kinematic body.
            if (!body.m_body.isKinematic)
            {
                body.m_body.linearVelocity = Vector3.zero;
            }
        }

        /// <summary>
        /// Move this resident next to a newly placed frithstone and make the
        /// stone its patrol point.
        /// </summary>
        internal void PlaceAtNewFrithstone(Vector3 destination)
        {
            // A scatter around the stone, not a drop on its exact point, so
            // residents do not all land on one spot.
            Vector3 scatter = destination + (Vector3.up * 0.5f)
                + new Vector3(Random.Range(-1.6f, 1.6f), 0f, Random.Range(-1.6f, 1.6f));
            // The patrol point is the stone itself, while the body lands at the scattered spot.
            // For example, a stone at (10, 0, 5) could place the body anywhere from (8.4, 0.5,
            // 3.4) to (11.6, 0.5, 6.6).
            Hold();
            _ai?.SetPatrolPoint(destination);
            transform.position = scatter;
            _nview.GetZDO().SetPosition(scatter);
            if (_body != null && _body.m_body != null)
            {
                _body.m_body.position = scatter;
                if (!_body.m_body.isKinematic)
                {
                    _body.m_body.linearVelocity = Vector3.zero;
                }
            }
        }

        private void RPC_SetRole(long sender, long requesterId, int requestedRole)
        {
            // Checks run in order: owner, permission, a defined role, then a role that is offered.
            // Each refusal except the first is logged and leaves the stored role untouched.
            if (!_nview.IsOwner())
            {
                return;
            }
            if (!CanManageRequest(sender, requesterId, "resident role change"))
            {
                Diagnostics.Log($"Innangard[role]: refused a change to {(SettlerRole)requestedRole} on {PanelName} - player {requesterId} may not manage this settlement");
                return;
            }
            if (!Enum.IsDefined(typeof(SettlerRole), requestedRole))
            {
                Diagnostics.Log($"Innangard[role]: ignored unknown role {requestedRole} for {PanelName}");
                return;
            }
            if (!SettlerRoles.Offered((SettlerRole)requestedRole))
            {
                Diagnostics.Log($"Innangard[role]: refused {(SettlerRole)requestedRole} for {PanelName}; that trade is not offered yet");
                return;
            }
            ZDO zdo = _nview.GetZDO();
            // Any accepted request clears the legacy workstation link.
            SettlerPersistence.Of(zdo).Workstation = ZDOID.None;
            // Entering or leaving the follower role resets follower state to Returning with no
            // target. Only entering it also stops sleep.
            if (requestedRole == (int)SettlerRole.Follower)
            {
                Rest.StopSleep();
                Follower.SetFollowerState(0L, string.Empty, FollowerMode.Returning, Position);
            }
            else if (Role == SettlerRole.Follower)
            {
                Follower.SetFollowerState(0L, string.Empty, FollowerMode.Returning, Position);
            }
            // Saga records a job change only when the role really differs; re-sending the current
            // role still resets the status.
            bool changed = requestedRole != (int)Role;
            SettlerPersistence.Of(zdo).Role = requestedRole;
            if (changed)
            {
                Saga.Record(SagaKind.JobChanged, ((SettlerRole)requestedRole).ToString(), 0);
            }
            // A new guard gets the default watch only when no shift is set, so a shift chosen
            // earlier survives role changes.
            if ((SettlerRole)requestedRole == SettlerRole.Guard && !SettlerPersistence.Of(zdo).GuardShiftSet)
            {
                SettlerPersistence.Of(zdo).GuardShiftStart = DefaultWatchStart;
                SettlerPersistence.Of(zdo).GuardShiftEnd = DefaultWatchEnd;
                SettlerPersistence.Of(zdo).GuardShiftSet = true;
            }
            SetStatus(string.Empty);
        }

        private void RPC_SetWeaponMode(long sender, long requesterId, int requestedMode)
        {
            if (!_nview.IsOwner() || !CanManageRequest(sender, requesterId, "resident weapon mode change"))
            {
                return;
            }
            if (!Enum.IsDefined(typeof(WeaponMode), requestedMode))
            {
                Jotunn.Logger.LogWarning($"Innangard: refused unknown weapon mode {requestedMode}");
                return;
            }
            // Stored as the requested value plus one. For example, a mode whose value is 0 is
            // stored as 1.
            SettlerPersistence.Of(_nview.GetZDO()).WeaponMode = requestedMode + 1;
            _nextEquip = 0f;
            SyncEquipment();
        }

        internal static int WrapHour(int hour)
        {
            // C# % keeps the sign of the dividend, hence the extra +24. For example, -2 gives (-2
            // + 24) % 24 = 22, and 30 gives (6 + 24) % 24 = 6.
            return ((hour % 24) + 24) % 24;
        }

        private void RPC_SetFlags(long sender, long requesterId, int flags)
        {
            if (!_nview.IsOwner() || !CanManageRequest(sender, requesterId, "resident flag change"))
            {
                return;
            }
            // The flags are stored exactly as sent, with no mask.
            SettlerPersistence.Of(_nview.GetZDO()).Flags = flags;
        }

        private void RPC_SetCaretakerDuties(long sender, long requesterId, int tasks)
        {
            if (!_nview.IsOwner() || !CanManageRequest(sender, requesterId, "resident caretaker task change"))
            {
                return;
            }
            // Only the low six bits are kept. For example, 70 (64 + 6) is stored as 6.
            SettlerPersistence.Of(_nview.GetZDO()).CaretakerDuties = tasks & 63;
        }

        private void RPC_SetLumberjackMode(long sender, long requesterId, int requestedMode)
        {
            // Applied only while the resident is a lumberjack; an undefined mode is dropped
            // without a log.
            if (!_nview.IsOwner() || Role != SettlerRole.Lumberjack || !CanManageRequest(sender, requesterId, "resident lumberjack mode change"))
            {
                return;
            }
            if (Enum.IsDefined(typeof(LumberjackWorkMode), requestedMode))
            {
                SettlerPersistence.Of(_nview.GetZDO()).LumberjackMode = requestedMode;
            }
        }

        private void RPC_SetFarmerCrops(long sender, long requesterId, string permissions)
        {
            if (!_nview.IsOwner() || !CanManageRequest(sender, requesterId, "resident farmer crop change"))
            {
                return;
            }
            // The permission string is stored only after CropCatalog normalizes it.
            SettlerPersistence.Of(_nview.GetZDO()).FarmerCrops = CropCatalog.NormalizePermissions(permissions);
        }

        private void RPC_SetFarmerMode(long sender, long requesterId, int requestedMode)
        {
            if (!_nview.IsOwner() || Role != SettlerRole.Farmer || !CanManageRequest(sender, requesterId, "resident farmer mode change"))
            {
                return;
            }
            // Only the three listed duty values are accepted; anything else is dropped.
            if (requestedMode != (int)FarmerDuties.Both && requestedMode != (int)FarmerDuties.Sowing && requestedMode != (int)FarmerDuties.Reaping)
            {
                return;
            }
            SettlerPersistence.Of(_nview.GetZDO()).FarmerMode = requestedMode;
        }

        internal void RequestAssignBed(Bed bed)
        {
            Player player = Player.m_localPlayer;
            if (!Valid || player == null || bed == null || bed.m_nview == null || !bed.m_nview.IsValid())
            {
                return;
            }
            // The bed is sent by its ZDO uid, so the owner can resolve it on its own side.
            _nview.InvokeRPC("inn_AssignBed", player.GetPlayerID(), bed.m_nview.GetZDO().m_uid);
        }

        private void RPC_AssignBed(long sender, long requesterId, ZDOID bedId)
        {
            if (!_nview.IsOwner() || Role == SettlerRole.Follower
                || !CanManageRequest(sender, requesterId, "resident bed assignment"))
            {
                return;
            }
            // The owner resolves the bed again and checks it is within reach of this resident
            // before assigning it.
            Bed bed = SettlerRest.ResolveBed(bedId);
            if (bed == null || !SettlerRest.WithinReachOf(this, bed))
            {
                return;
            }
            Rest.AssignBed(bed);
        }

        private void RPC_SetFarmerMarkers(long sender, long requesterId, int configured, string encodedMarkers)
        {
            if (!_nview.IsOwner() || Role != SettlerRole.Farmer || !CanManageRequest(sender, requesterId, "resident farmer marker change"))
            {
                return;
            }
            ZDO zdo = _nview.GetZDO();
            // Zero turns marker selection off and empties the stored list.
            if (configured == 0)
            {
                SettlerPersistence.Of(zdo).FarmerMarkersConfigured = false;
                SettlerPersistence.Of(zdo).FarmerMarkers = string.Empty;
                return;
            }
            // Only markers belonging to this Home and owner that have a persistent ID may be
            // stored.
            HashSet<ZDOID> persistentMarkers = FarmMarker.MarkersFor(Home, OwnerId)
                .Select(marker => marker.PersistentId)
                .Where(id => id != ZDOID.None)
                .ToHashSet();
            // Requested IDs keep their order, lose duplicates and unknown markers, and stop at 64.
            // An empty result is still stored as configured.
            List<ZDOID> ids = SettlementRoutes.DecodeIds(encodedMarkers)
                .Where(persistentMarkers.Contains)
                .Distinct()
                .Take(64)
                .ToList();
            SettlerPersistence.Of(zdo).FarmerMarkers = SettlementRoutes.EncodeIds(ids);
            SettlementRoutes.StoreIdentity(zdo, "inn_farmer_markers_id", ids, FarmMarker.MarkersFor(Home, OwnerId).Select(SettlementRoutes.Of));
            SettlerPersistence.Of(zdo).FarmerMarkersConfigured = true;
            _farmerMarkerIds = null;
        }

        private void RPC_SetFarmerStockTarget(long sender, long requesterId, string cropKey, int target)
        {
            if (!_nview.IsOwner() || Role != SettlerRole.Farmer || !CanManageRequest(sender, requesterId, "resident farmer stock target change"))
            {
                return;
            }
            // The crop key must match one of the permission options, or the request is dropped.
            CropKind crop = CropCatalog.PermissionOptions().FirstOrDefault(option => CropCatalog.PermissionKey(option) == cropKey);
            if (crop == null)
            {
                return;
            }
            string targets = SettlerPersistence.Of(_nview.GetZDO()).FarmerStockTargets;
            // The target is clamped to between 0 and MostOfAnyCrop before it is merged into the
            // existing target string.
            SettlerPersistence.Of(_nview.GetZDO()).FarmerStockTargets = CropCatalog.SetStockTarget(targets, crop, Mathf.Clamp(target, 0, MostOfAnyCrop));
        }

        private void RPC_SetStorage(long sender, long requesterId, ZDOID containerId)
        {
            if (!_nview.IsOwner() || !CanManageRequest(sender, requesterId, "resident storage assignment"))
            {
                return;
            }
            // ZDOID.None clears the storage link instead of setting it.
            if (containerId == ZDOID.None)
            {
                StorageLink.Clear(_nview.GetZDO());
                return;
            }
            StorageLink.Set(_nview.GetZDO(), containerId);
        }

        private void RepairFriendlyState()
        {
            // Runs at most twice a second.
            if (_body == null || Time.time < _nextFriendlyRepair)
            {
                return;
            }
            _nextFriendlyRepair = Time.time + 0.5f;
            // Faction and name are reset on every client, but taming is set only by the owner.
            _body.m_faction = Character.Faction.Players;
            string expectedName = DisplayName;
            if (_body.m_name != expectedName)
            {
                _body.m_name = expectedName;
            }
            if (_nview.IsOwner() && !_body.IsTamed())
            {
                _body.SetTamed(true);
            }
        }

        internal void SetStatus(string statusKey)
        {
            if (IntentsEnabled)
            {
                // A producer that has yielded no longer owns DoSettlementWork,
                // so it may be overtaken at any moment and NoteProducerStatus
                // cannot detect that. Write unconditionally rather than let a
                // stale producer freeze a combat or follower status.
                if (_producerKind != IntentKind.None)
                {
                    NoteProducerStatus(statusKey);
                }
                else
                {
                    SetStatusInternal(statusKey);
                }
                return;
            }
            // A work status does not overwrite a combat status while the
            // settler still has a hostile to fight.
            if (_ai != null && _ai.HasHostileTarget() && !IsCombatStatus(statusKey))
            {
                return;
            }
            SetStatusInternal(statusKey);
        }

        /// <summary>
        /// Skips both the intent routing and the hostile-target guard in SetStatus.
        /// </summary>
        internal void SetCombatStatus(string statusKey)
        {
            SetStatusInternal(statusKey);
        }

        private static bool IsCombatStatus(string statusKey)
        {
            // These three keys are the only ones that may replace a status while the resident
            // still has a hostile target.
            return statusKey == "$inn_status_fighting" || statusKey == "$inn_status_fleeing" || statusKey == "$inn_doing_alongside_defending";
        }

        private void SetStatusInternal(string statusKey)
        {
            // Only the owner writes, and only when the value differs from the stored one.
            if (!Valid || !_nview.IsOwner())
            {
                return;
            }
            ZDO zdo = _nview.GetZDO();
            if (SettlerPersistence.Of(zdo).Status != statusKey)
            {
                SettlerPersistence.Of(zdo).Status = statusKey;
            }
        }

        private void NormalizeEquipment()
        {
            if (_inv == null)
            {
                return;
            }
            foreach (ItemDrop.ItemData item in _inv.GetAllItems())
            {
                // Each item's equipped flag is made to match what the body reports. With no body,
                // every item is marked unequipped.
                item.m_equipped = _body != null && _body.IsItemEquiped(item);
            }
            SyncEquipment();
        }

    }

}
