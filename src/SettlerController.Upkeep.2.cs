/*
 * Moves items between a settler's pack and storage chests, and covers the upkeep around that:
 * hauling to a chest, what happens at death, health regeneration, day counting for nightly rest,
 * and fetching gear. Every chest transfer first takes network ownership of the chest, then works
 * on a clone so that a failed add or remove leaves both inventories as they were. Stacks carried
 * for sorting are tagged with SortCargoMark in their custom data. The withdraw path sets that tag,
 * and the deposit or handover paths clear it. HaulToStorage drives DepositInto, which filters the
 * pack through IsDepositable and stores a count in _leftForAnotherChest that HaulToStorage reads
 * straight after the call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Innangard.Jobs;
using Innangard.Trade;
using UnityEngine;

namespace Innangard;

internal sealed partial class SettlerController : MonoBehaviour, Interactable, Hoverable
{
    /// <summary>
    /// Takes up to requested items from a single matching stack in the chest and returns how many
    /// moved, or 0 on any refusal. When prefabName is given, the prefab and quality must also
    /// match, and a quality of 0 is treated as 1.
    /// </summary>
    internal int WithdrawFromStorage(Container storage, string sharedName, int requested, bool sortingCargo = false, string prefabName = null, int quality = 0) {
        if (storage == null || storage.m_nview == null || !storage.m_nview.IsValid() || _inv == null || requested <= 0) {
            return 0;
        }

        int taken = 0;

        // Ownership of the chest's network object is required before its inventory is changed;
        // without it nothing is touched.
        if (!Ownership.Take(storage.m_nview)) {
            return 0;
        }

        Inventory source = storage.GetInventory();
        ItemDrop.ItemData donor = source?.GetAllItems().FirstOrDefault(i => i != null && i.m_shared.m_name == sharedName && i.m_stack > 0 &&
            (string.IsNullOrEmpty(prefabName) ||
             i.m_dropPrefab != null && i.m_dropPrefab.name == prefabName && i.m_quality == Mathf.Max(1, quality)));
        if (donor == null) {
            return taken;
        }

        // Room is the free space in existing matching stacks plus a full stack per empty slot. For
        // example, 10 free in a partial stack and 1 empty slot with max stack 50 gives 60, so a
        // request of 30 from a 50 stack moves 30.
        int room = _inv.FindFreeStackSpace(sharedName, donor.m_worldLevel) + _inv.GetEmptySlots() * donor.m_shared.m_maxStackSize;
        int n = Mathf.Min(requested, Mathf.Min(donor.m_stack, room));
        if (n <= 0) {
            return taken;
        }

        // Clone-and-remove: mutating donor.m_stack before a successful AddItem can lose the whole stack if the target
        // settler cannot accept it. Clone, add, then remove the actually transferred amount.
        ItemDrop.ItemData transfer = donor.Clone();
        transfer.m_stack = n;
        transfer.m_equipped = false;
        if (sortingCargo) {
            // Tags the moved stack as sorting cargo, which FindSortingCargoName,
            // DepositInventoryItem and HandOverSortingCargo look for later.
            transfer.m_customData[SortCargoMark] = "1";
        }

        if (!_inv.CanAddItem(transfer, n) || !_inv.AddItem(transfer)) {
            return taken;
        }

        // If the chest refuses the removal, the same count is taken back out of the pack by name,
        // so the items are not duplicated.
        if (!source.RemoveItem(donor, n)) {
            _inv.RemoveItem(sharedName, n);
            return taken;
        }

        source.Changed(false, false);
        _inv.Changed(false, false);
        taken = n;
        Diagnostics.Log($"Innangard[storage]: {PanelName} withdrew {n} x {sharedName}");
        return taken;
    }

    /// <summary>
    ///     Sorting needs one stack in full; running out of room part way should leave the rest where it was. This stays
    ///     with caretaker logistics instead of changing the shared transfer helper's all-or-nothing contract.
    /// </summary>
    internal int WithdrawAvailableFromStorage(Container storage, string sharedName, int requested, bool sortingCargo = false, string prefabName = null, int quality = 0) {
        // Each WithdrawFromStorage call draws from one stack only, so this loops across stacks
        // until a call yields nothing. For example, with stacks of 8 and 15 and a request of 20,
        // it takes 8 and then 12.
        int taken = 0;
        while (taken < requested) {
            int got = WithdrawFromStorage(storage, sharedName, requested - taken, sortingCargo, prefabName, quality);
            if (got <= 0) {
                break;
            }

            taken += got;
        }

        return taken;
    }

    /// <summary>
    ///     Removes one item from the settler's pack because something is about to be built with it.
    ///     Reports whether what was removed was a cheated item.
    /// </summary>
    internal bool ConsumeInventoryItem(string sharedName) => ConsumeInventoryItem(sharedName, out _);

    /// <summary>
    /// Only the first stack with that name is used, and the cheated flag is read from it before one
    /// unit is removed. It returns false when there is no pack or no such item.
    /// </summary>
    internal bool ConsumeInventoryItem(string sharedName, out bool cheated) {
        cheated = false;
        if (_inv == null) {
            return false;
        }

        ItemDrop.ItemData item = _inv.GetAllItems().FirstOrDefault(i => i != null && i.m_shared.m_name == sharedName && i.m_stack > 0);
        if (item != null) {
            cheated = item.m_cheated;
            return _inv.RemoveItem(item, 1);
        }

        return false;
    }

    /// <summary>
    /// Returns the name of the first tagged stack, or null when nothing carried is tagged.
    /// </summary>
    internal string FindSortingCargoName() => CarriedWithMark(SortCargoMark).FirstOrDefault()?.m_shared.m_name;

    /// <summary>
    /// A null or empty name releases every tagged stack; otherwise only stacks with that name are
    /// released. The return value is the number of stacks untagged, not the number of items.
    /// </summary>
    internal int ForgetSortingCargo(string sharedName) {
        int released = 0;
        // The matching items are snapshotted first, so the loop runs over a fixed list while their
        // custom data changes.
        foreach (ItemDrop.ItemData item in CarriedWithMark(SortCargoMark).ToList()) {
            if (string.IsNullOrEmpty(sharedName) || item.m_shared.m_name == sharedName) {
                item.m_customData.Remove(SortCargoMark);
                released++;
            }
        }

        if (released > 0) {
            _inv?.Changed(false, false);
        }

        return released;
    }

    /// <summary>
    ///     Releases the sorting mark on the carried cargo and tags each item as cargo to be stored instead.
    /// </summary>
    internal void HandOverSortingCargo() {
        bool changed = false;
        foreach (ItemDrop.ItemData item in CarriedWithMark(SortCargoMark).ToList()) {
            item.m_customData.Remove(SortCargoMark);
            MarkAsCargoToStore(item);
            changed = true;
        }

        if (changed) {
            // The pack is reported changed only when at least one stack was retagged.
            _inv.Changed(false, false);
        }
    }

    // Every carried item that bears the given mark: the mark is on the STACK, not on the settler.
    private IEnumerable<ItemDrop.ItemData> CarriedWithMark(string mark) =>
        _inv == null
            ? Enumerable.Empty<ItemDrop.ItemData>()
            : _inv.GetAllItems().Where(item => item != null && item.m_stack > 0 && item.m_customData != null && item.m_customData.ContainsKey(mark));

    /// <summary>
    /// Moves only tagged, unequipped sorting cargo into the chest and returns the count moved, or
    /// 0. Items in the chest lose both the sorting tag and the "inn_landed" entry.
    /// </summary>
    internal int DepositInventoryItem(Container storage, string sharedName, int requested) {
        if (storage == null || storage.m_nview == null || !storage.m_nview.IsValid() || _inv == null || string.IsNullOrEmpty(sharedName) || requested <= 0) {
            return 0;
        }

        ItemDrop.ItemData source = CarriedWithMark(SortCargoMark)
            .FirstOrDefault(item => !item.m_equipped && item.m_shared.m_name == sharedName);
        Inventory target = storage.GetInventory();
        if (source == null || target == null) {
            return 0;
        }

        // Room is computed exactly as in WithdrawFromStorage, but against the chest, so the move
        // is capped by free chest space.
        int room = target.FindFreeStackSpace(sharedName, source.m_worldLevel) + target.GetEmptySlots() * source.m_shared.m_maxStackSize;
        int n = Mathf.Min(requested, Mathf.Min(source.m_stack, room));
        if (n <= 0 || !Ownership.Take(storage.m_nview)) {
            return 0;
        }

        ItemDrop.ItemData transfer = source.Clone();
        transfer.m_stack = n;
        transfer.m_equipped = false;
        transfer.m_customData.Remove(SortCargoMark);
        transfer.m_customData.Remove("inn_landed");
        // The pack is reduced first. If the chest then refuses, the clone is tagged again and put
        // back into the pack, so the cargo stays marked for another attempt.
        if (!_inv.RemoveItem(source, n)) {
            return 0;
        }
        if (!target.AddItem(transfer)) {
            transfer.m_customData[SortCargoMark] = "1";
            _inv.AddItem(transfer);
            _inv.Changed(false, false);
            return 0;
        }

        target.Changed(false, false);
        _inv.Changed(false, false);
        Diagnostics.Log($"Innangard[caretaker]: sorted {n} x {sharedName}");
        return n;
    }

    /// <summary>
    /// Returns false only when no deposit chest can be found. Every other branch returns true,
    /// meaning the settler spent this pass on hauling, whether by walking, waiting or depositing.
    /// </summary>
    internal bool HaulToStorage(string walkingReason = null) {
        Container storage = ResolveDepositStorage();
        if (storage == null) {
            SetStatus("$inn_doing_no_chest");
            return false;
        }

        if (!CanReachStorage(storage.gameObject)) {
            NoteOutOfReach(storage);
            // While an earlier blocked path is still within its 6-second back-off, the settler
            // just waits instead of trying the approach again.
            if (Time.time < _storageUnreachableUntil) {
                Hold();
                SetStatus("$inn_doing_chest_out_of_reach");
                return true;
            }

            ApproachStorage(storage.gameObject, true);
            // A blocked path starts the 6-second back-off and sets this chest aside, so the next
            // passes wait instead of retrying at once.
            if (_ai.PathBlocked) {
                _storageUnreachableUntil = Time.time + 6f;
                SetAside(storage.gameObject);
                Hold();
                SetStatus("$inn_doing_chest_out_of_reach");
                return true;
            }

            SetStatus(walkingReason ?? "$inn_doing_carrying_in");
            return true;
        }

        _storageUnreachableUntil = 0f;
        // A chest counts as in use when it is open locally or when its shared inUse value is 1. It
        // is set aside for 10 seconds and the settler waits.
        if (storage.IsInUse() || storage.m_nview != null && storage.m_nview.IsValid() && storage.m_nview.GetZDO().GetInt(ZDOVars.s_inUse, 0) == 1) {
            SetAside(storage.gameObject.GetInstanceID(), 10f);
            Hold();
            SetStatus(walkingReason ?? "$inn_doing_carrying_in");
            return true;
        }

        Hold();
        // Progress is anything stored, any stack held back for a different chest, or nothing left
        // to deposit. Only when none of these holds is the chest treated as full.
        if (DepositInto(storage) != 0 || _leftForAnotherChest > 0 || DepositableCount() <= 0) {
            SetStatus("$inn_doing_putting_away");
            return true;
        }

        // Fullness is counted only when this client owns the chest, since the deposit attempt
        // could not have run otherwise.
        if (storage.m_nview == null || !storage.m_nview.IsValid() || !storage.m_nview.IsOwner()) {
            SetStatus("$inn_doing_putting_away");
            return true;
        }

        // A streak of full chests only counts when contemporaneous: a 60s gap resets it.
        if (Time.time - _fullChestStreakAt > 60f) {
            _fullChestStreak = 0;
        }
        _fullChestStreakAt = Time.time;
        // For example, three full results in a row, each within 60 s of the last, set the first
        // two chests aside for 120 s and drop the load at the third. The streak then resets.
        int full = ++_fullChestStreak;
        if (full < 3) {
            SetAside(storage.gameObject.GetInstanceID(), 120f);
            Hold();
            SetStatus(walkingReason ?? "$inn_doing_carrying_in");
            return true;
        }

        _fullChestStreak = 0;
        DropLoadAt(storage.transform.position);
        SetStatus("$inn_status_storage_full");
        return true;
    }

    /// <summary>
    /// Logs, at most once every 10 seconds and only with diagnostics on, why a chest is out of
    /// reach: distances, reach limits, standing place, sight line and path state.
    /// </summary>
    private void NoteOutOfReach(Container container) {
        if (!Diagnostics.Enabled || Time.time < _nextOutOfReachNote) {
            return;
        }

        _nextOutOfReachNote = Time.time + 10f;
        Vector3 resident = transform.position;
        Vector3 chest = container.transform.position;
        bool standingPlaceAllowed = PostAllowed(resident, chest);
        // The blocker is cleared before the sight check, so the name logged comes from this check
        // alone.
        _lastInteractBlocker = null;
        bool sightClear = CanInteractFrom(resident, container.gameObject, StorageReach, StorageVerticalReach, true);
        ZDOID id = container.m_nview != null && container.m_nview.IsValid() ? container.m_nview.GetZDO().m_uid : ZDOID.None;
        Diagnostics.Log($"Innangard[storage]: {PanelName} cannot use {container.name} {id} yet - chest at {chest.x:0.0},{chest.y:0.0},{chest.z:0.0}, " +
            $"resident at {resident.x:0.0},{resident.y:0.0},{resident.z:0.0}, {Utils.DistanceXZ(resident, chest):0.00}m across and {chest.y - resident.y:0.00}m up " +
            $"(reach {StorageReach:0.0}m/{StorageVerticalReach:0.0}m); standing place allowed={standingPlaceAllowed}, sight line={sightClear}" +
            (sightClear ? string.Empty : " blocked by " + (_lastInteractBlocker ?? "distance")) +
            (_storagePostValid && _storagePostTarget == container.gameObject
                ? $"; sent to stand at {_storagePost.x:0.0},{_storagePost.y:0.0},{_storagePost.z:0.0}, {Utils.DistanceXZ(resident, _storagePost):0.00}m from it"
                : "; no standing place chosen") +
            $"; path blocked={_ai != null && _ai.PathBlocked}");
    }

    // Last resort when every chest is full: sets the depositable part of the pack down beside the chest, on the side
    // facing home. Gear and anything else IsDepositable refuses stays in the pack.
    private void DropLoadAt(Vector3 storage) {
        // The drop point is 0.9 m from the chest towards Home. When Home is almost at the chest
        // (squared offset 0.01 or less), the settler's facing is used instead. The point is moved
        // onto walkable ground when a projection is found.
        Vector3 ground = storage;
        Vector3 awayFromHome = Home - storage;
        awayFromHome.y = 0f;
        ground += (awayFromHome.sqrMagnitude > 0.01f ? awayFromHome.normalized : transform.forward) * 0.9f;
        if (CivilPathPlanner.TryProjectWalkPoint(ground, transform, out Vector3 walkable, false)) {
            ground = walkable;
        }
        int dropped = 0;
        foreach (ItemDrop.ItemData item in _inv.GetAllItems().Where(IsDepositable).ToList()) {
            StripCargoMarks(item);
            // Stacks are dropped 0.4 m above the ground point. Each dropped object is set aside
            // for 300 seconds.
            ItemDrop drop = ItemDrop.DropItem(item, item.m_stack, ground + Vector3.up * 0.4f, Quaternion.identity);
            if (drop != null) {
                SetAside(drop.gameObject.GetInstanceID(), 300f);
            }

            _inv.RemoveItem(item);
            dropped++;
        }

        if (dropped > 0) {
            Diagnostics.Log($"Innangard[haul]: {PanelName} found every chest full and set {dropped} stack(s) down beside one");
        }
    }

    /// <summary>
    /// Returns the number of stacks moved, not items. It also records in _leftForAnotherChest how
    /// many stacks were held back for a chest better suited to them.
    /// </summary>
    internal int DepositInto(Container storage) {
        if (storage.m_nview == null || !storage.m_nview.IsValid()) {
            return 0;
        }

        // Take the chest's ownership before anything leaves the pack.
        if (!Ownership.Take(storage.m_nview)) {
            return 0;
        }

        Inventory target = storage.GetInventory();
        int deposited = 0;
        int leftForAnotherChest = 0;
        foreach (ItemDrop.ItemData item in _inv.GetAllItems().Where(IsDepositable).ToList()) {
            if (!WouldTake(storage, item)) {
                continue;
            }

            if (SomewhereFirmerWants(item, storage)) {
                leftForAnotherChest++;
                continue;
            }

            // Custom data is copied before the cargo tags are stripped, so a failed move restores
            // the tags on the item still in the pack.
            Dictionary<string, string> customData = item.m_customData != null ? new Dictionary<string, string>(item.m_customData) : null;
            StripCargoMarks(item);
            if (MoveIntoChest(storage, target, item)) {
                deposited++;
            } else {
                item.m_customData = customData ?? item.m_customData;
            }
        }

        _leftForAnotherChest = leftForAnotherChest;
        if (leftForAnotherChest > 0) {
            Diagnostics.Log($"Innangard[storage]: {PanelName} left {leftForAnotherChest} stack(s) in its pack at " + storage.name + " - another chest is for them");
        }

        // Runs after every deposit attempt that got ownership, even when nothing was stored.
        PutAwayOutgrownAt(storage);
        return deposited;
    }

    /// <summary>
    ///     Puts outgrown kit away into this chest, at most once a minute; a follower keeps what it carries.
    /// </summary>
    internal void PutAwayOutgrownAt(Container storage) {
        // Followers never put kit away. The 60-second timer is set before the attempt, so a failed
        // attempt also waits a minute.
        if (storage == null || Role == SettlerRole.Follower || Time.time < _nextOutgrownCheck) {
            return;
        }

        _nextOutgrownCheck = Time.time + 60f;
        if (PutAwayOutgrown(storage, true) > 0) {
            SyncEquipment();
        }
    }

    /// <summary>
    /// Counts any ammunition as ground litter, together with settlement litter.
    /// </summary>
    private static bool IsGroundLitter(ItemDrop.ItemData item) => IsSettlementLitter(item) || item?.m_shared?.m_itemType == ItemDrop.ItemData.ItemType.Ammo;

    // What this settler puts away: arrows without a bow to shoot them, settlement litter, borrowed road tools, and the
    // goods its trade brings in.
    private bool IsDepositable(ItemDrop.ItemData item) {
        // Equipped items never leave the pack. Ammo is deposited only while no usable bow is
        // carried, and litter and borrowed road tools are deposited by every role.
        if (item == null || item.m_equipped) {
            return false;
        }

        if (item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Ammo && FindBow() == null) {
            return true;
        }

        if (IsSettlementLitter(item)) {
            return true;
        }

        if (IsBorrowedRoadTool(item)) {
            return true;
        }

        // The remaining item types depend on role. For example, a Cook deposits consumables and
        // fish but keeps materials, and a Caretaker deposits only fish among these types.
        switch (item.m_shared.m_itemType) {
            case ItemDrop.ItemData.ItemType.Consumable:
                return Role == SettlerRole.Forager || Role == SettlerRole.Hunter || Role == SettlerRole.Fisherman || Role == SettlerRole.Cook;
            case ItemDrop.ItemData.ItemType.Fish:
                return Role == SettlerRole.Forager || Role == SettlerRole.Hunter || Role == SettlerRole.Fisherman || Role == SettlerRole.Cook ||
                       Role == SettlerRole.Caretaker;
            case ItemDrop.ItemData.ItemType.Material:
            case ItemDrop.ItemData.ItemType.Trophy:
                return Role == SettlerRole.Forager || Role == SettlerRole.Hunter || Role == SettlerRole.Fisherman ||
                       Role == SettlerRole.Guard || Role == SettlerRole.Follower || Role == SettlerRole.Smith;
            default:
                return false;
        }
    }

    /// <summary>
    /// Maps a role to its localization key, and any role not listed falls back to the idle label.
    /// </summary>
    private static string LocalizeRole(SettlerRole role) {
        Localization loc = Localization.instance;
        return loc.Localize(role switch {
            SettlerRole.Lumberjack => "$inn_trade_lumberjack",
            SettlerRole.Guard => "$inn_trade_guard",
            SettlerRole.Caretaker => "$inn_trade_caretaker",
            SettlerRole.Miner => "$inn_trade_miner",
            SettlerRole.Follower => "$inn_trade_follower",
            SettlerRole.Farmer => "$inn_trade_farmer",
            SettlerRole.Cook => "$inn_trade_cook",
            SettlerRole.Forager => "$inn_trade_forager",
            SettlerRole.Hunter => "$inn_trade_hunter",
            SettlerRole.Builder => "$inn_role_builder",
            SettlerRole.Fisherman => "$inn_role_fisherman",
            SettlerRole.Smith => "$inn_trade_smith",
            _ => "$inn_trade_idle",
        });
    }

    /// <summary>
    /// Runs once per death and only on the owning client; _deathHandled is set at once so repeated
    /// calls return early.
    /// </summary>
    private void OnSettlerDeath() {
        if (!Valid || !_nview.IsOwner() || _deathHandled || IsRespawning) {
            return;
        }

        _deathHandled = true;
        if (RoadCrewOf != 0L) {
            // A road crew member that falls frees its place on the crew.
            Diagnostics.Log("Innangard[road]: " + PanelName + " fell while out with a work party; its place is free again");
            RoadCrew.SendHome(this);
        }

        SettlementAlarm.ReportHarm(Home, 3);
        bool fellOutside = !InSettlementArea(transform.position);
        // The settler counts as fallen at the job only when it is outside the settlement and
        // inside its work area, using a 15 m allowance.
        bool fellAtTheJob = fellOutside && IsInWorkArea(transform.position, 15f);
        if (Role == SettlerRole.Guard && !fellOutside) {
            // A guard falling inside the settlement is noted on its alarm; one outside only gets a log line.
            Frithstone.FindFor(Home, OwnerId)?.Alarm.NoteGuardFell(PanelName);
        } else if (Role == SettlerRole.Guard) {
            Diagnostics.Log($"Innangard[defense]: {PanelName} fell at {transform.position.x:0}/" +
                $"{transform.position.z:0}, outside the settlement - the frith holds");
        }

        _ai?.CloseOpenedDoors();
        _current?.Exit(this);
        // Bed release and respawn setup are each wrapped in a catch, so a failure in one still
        // lets the inventory be handled.
        try {
            Rest.ReleaseBed();
        } catch (Exception ex) {
            Jotunn.Logger.LogWarning("Innangard: bed release on death failed: " + ex.Message);
        }

        int retainedEquipment = 0;
        bool respawnQueued = false;
        try {
            // Equipment kept for the replacement is serialized first. retainedEquipment reports
            // how many items were kept, even if scheduling later fails.
            string respawnEquipment = Presence.SerializeRespawnEquipment(out retainedEquipment);
            respawnQueued = Presence.TryCreateRespawnReplacement(respawnEquipment);
        } catch (Exception ex) {
            Jotunn.Logger.LogWarning("Innangard: respawn scheduling failed: " + ex.Message);
        }

        // A settler that fell at its work outside the settlement has the place it fell recorded for its replacement.
        if (respawnQueued && fellAtTheJob && Presence.PendingRespawnZdo != null) {
            SettlerPersistence.Of(Presence.PendingRespawnZdo).FellAt = transform.position;
        }

        if (_inv != null) {
            List<ItemDrop.ItemData> items = _inv.GetAllItems().Where(item => item != null).ToList();
            // Cargo is everything except respawn equipment. Its count treats a stack of 0 or less
            // as 1, so each cargo entry adds at least one.
            List<ItemDrop.ItemData> cargo = items.Where(item => !SettlerPresence.IsRespawnEquipment(item)).ToList();
            int cargoCount = cargo.Sum(item => Mathf.Max(1, item.m_stack));
            ZDOID tomb = ZDOID.None;
            Vector3 tombAt = new Vector3();
            bool tombCreated = false;
            try {
                tombCreated = Presence.TryCreateDeathCargoGrave(cargo, out tomb, out tombAt);
                // The grave id and position are stored on the pending replacement only when the
                // grave, the respawn and a valid id all exist.
                if (tombCreated && respawnQueued && Presence.PendingRespawnZdo != null && tomb != ZDOID.None) {
                    SettlerPersistence.Of(Presence.PendingRespawnZdo).Grave = tomb;
                    SettlerPersistence.Of(Presence.PendingRespawnZdo).GravePosition = tombAt;
                    Diagnostics.Log($"Innangard[grave]: {PanelName} will come back for {cargoCount} item(s) at " +
                        $"{tombAt.x:0}/{tombAt.z:0}");
                } else if (cargoCount > 0) {
                    Diagnostics.Log($"Innangard[grave]: {PanelName} left {cargoCount} item(s) behind with no way to return " +
                        $"(grave={tombCreated} respawn={respawnQueued} record={Presence.PendingRespawnZdo != null} id={tomb != ZDOID.None})");
                }

                // Without a grave the cargo is scattered on the ground. Without a respawn the kept
                // equipment is scattered as well, since no replacement will take it.
                if (!tombCreated) {
                    DropDeathItems(cargo);
                }

                if (!respawnQueued) {
                    DropDeathItems(items.Where(SettlerPresence.IsRespawnEquipment));
                }
            } catch (Exception ex) {
                Jotunn.Logger.LogWarning("Innangard: death inventory recovery failed: " + ex.Message);
            } finally {
                // The pack is emptied in finally, so nothing stays in the dead settler's inventory
                // even if recovery throws.
                _inv.RemoveAll();
            }

            string cargoSummary = cargoCount <= 0 ? "no cargo" : tombCreated
                ? $"{cargoCount} cargo items left in a tombstone"
                : $"{cargoCount} cargo items dropped without a tombstone";
            string respawnSummary = respawnQueued
                ? $"respawn queued for {InnConfig.RespawnMinutes.Value} minutes"
                : "replacement spawn failed; retained equipment dropped";
            Diagnostics.Log($"Innangard[death]: {PanelName} died; {retainedEquipment} equipment items retained, " +
                $"{cargoSummary}, {respawnSummary}");
        } else {
            string respawnSummary = respawnQueued
                ? $"respawn queued for {InnConfig.RespawnMinutes.Value} minutes"
                : "replacement spawn failed; retained equipment dropped";
            Diagnostics.Log($"Innangard[death]: {PanelName} died; {retainedEquipment} equipment items retained, {respawnSummary}");
        }
    }

    /// <summary>
    /// Each item lands at a random point within 0.5 m of the body, 0.7 m up. The catch is per item,
    /// so one failed drop does not stop the rest.
    /// </summary>
    private void DropDeathItems(IEnumerable<ItemDrop.ItemData> items) {
        foreach (ItemDrop.ItemData item in items.Where(item => item != null)) {
            try {
                Vector2 ring = UnityEngine.Random.insideUnitCircle * 0.5f;
                ItemDrop.DropItem(item, item.m_stack, transform.position + new Vector3(ring.x, 0.7f, ring.y), Quaternion.identity);
            } catch (Exception ex) {
                string name = item.m_shared != null ? item.m_shared.m_name : "unknown item";
                Jotunn.Logger.LogWarning($"Innangard: could not drop {name} from {PanelName}'s death inventory: {ex.Message}");
            }
        }
    }

    /// <summary>
    /// Clears the stored workstation and the role saved with it on the settler's shared record; it
    /// does nothing when the settler is not Valid.
    /// </summary>
    internal void ReleaseWorkstation() {
        if (!Valid) {
            return;
        }

        ZDO z = _nview.GetZDO();
        SettlerPersistence.Of(z).Workstation = ZDOID.None;
        SettlerPersistence.Of(z).WorkstationPreviousRole = 0;
    }

    // A baseline of zero or less disables it, and a health pool is granted in whole points, so the regen
    // accumulates a fraction until a point can be granted.
    private void MaintainHealthRegen() {
        // The baseline is read as health per minute.
        float baseline = InnConfig.HealthRegen != null ? InnConfig.HealthRegen.Value : 0f;
        if (baseline <= 0f || !CanHealNow()) {
            return;
        }

        float max = _body.GetMaxHealth();
        float health = _body.GetHealth();
        if (health >= max) {
            _healedFraction = 0f;
            return;
        }

        // For example, a baseline of 6 adds 0.1 per second, so one whole point is granted after 10
        // seconds. The fractional remainder carries over.
        _healedFraction += baseline * Time.deltaTime / 60f;
        if (_healedFraction < 1f) {
            return;
        }

        float awarded = Mathf.Floor(_healedFraction);
        _healedFraction -= awarded;
        _body.SetHealth(Mathf.Min(max, health + awarded));
    }

    /// <summary>
    /// Healing waits 8 seconds after the last damage, and also needs no settlement alert, no
    /// hostile target, and a living, non-respawning body.
    /// </summary>
    private bool CanHealNow() => _body != null && !IsRespawning && !_body.IsDead() && Time.time - _lastDamageTime >= 8f &&
        !SettlementAlertActive && (_ai == null || !_ai.HasHostileTarget());

    // -------------------------------------------------------------- nightly rest -----

    // Called when a night is skipped: the clock jumps past it without the intervening hours being simulated, so each
    // settler is credited with the night's sleep.
    internal static void CreditSkippedNight() {
        // The day is read once, before the loop, so every settler is credited for the same day.
        int skippedDay = SkippedNightDay();
        foreach (SettlerController settler in Instances) {
            if (settler == null) {
                continue;
            }

            settler.Rest.CreditNightSleep(skippedDay);
        }
    }

    // The day the rest will be asked for just after the clock is shifted. Read before the shift because the clock a
    // second later is another TOD at the same day number, and this must be the number of the day that just passed.
    internal static int SkippedNightDay() {
        // Outside night and afternoon, or when the clock is unavailable or the day length is not
        // positive, the normal routine day is used.
        if (EnvMan.instance == null || ZNet.instance == null || EnvMan.instance.m_dayLengthSec <= 0 || (!EnvMan.IsNight() && !EnvMan.IsAfternoon())) {
            return CurrentRoutineDay();
        }

        double day = EnvMan.instance.m_dayLengthSec;
        // For example, with a day length of 1800 s and a time of 5000 s: (5000 - 270) / 1800 =
        // 2.63, truncated to 2, plus 1, gives day 3.
        return (int)((ZNet.instance.GetTimeSeconds() - day * 0.15) / day) + 1;
    }

    // The day the standing errands count in, and the number the logs carry.
    internal int RoutineDay() => CurrentRoutineDay();

    /// <summary>
    /// Returns 0 when there is no environment manager.
    /// </summary>
    internal static int CurrentRoutineDay() {
        if (EnvMan.instance == null) {
            return 0;
        }

        int day = EnvMan.instance.GetDay();
        float visible = EnvMan.instance.GetDayFraction();
        if (ZNet.instance != null && EnvMan.instance.m_dayLengthSec > 0) {
            float server = (float)(ZNet.instance.GetTimeSeconds() % EnvMan.instance.m_dayLengthSec / EnvMan.instance.m_dayLengthSec);
            // The visible day and the server clock can fall on opposite sides of the half-cycle; correct the day
            // number when they do.
            if (visible > 0.5f && server < 0.5f) {
                day--;
            } else if (visible < 0.5f && server > 0.5f) {
                day++;
            }
        }

        // From three quarters of the visible day onward, the count moves to the next day. For
        // example, day 4 at fraction 0.8 with a matching server fraction gives 5.
        if (visible >= 0.75f) {
            day++;
        }

        return day;
    }

    /// <summary>
    /// Returns the first bow that is not load and that either ignores durability or still has some
    /// left.
    /// </summary>
    internal ItemDrop.ItemData FindBow() {
        Inventory inv = _inv;
        return inv == null ? null : inv.GetAllItems().FirstOrDefault(item => item != null && item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Bow &&
            !IsLoad(item) && (!item.m_shared.m_useDurability || item.m_durability > 0f));
    }

    // Carrying a usable bow but no arrows for it.
    internal bool HasBowWithoutAmmo() {
        ItemDrop.ItemData bow = FindBow();
        return bow != null && AmmoCount(bow) <= 0;
    }

    // After a meal the settler owes an unload of its pack, for up to two minutes.
    internal void UnloadAfterMeal() {
        // Followers, caravan members and road crew members are never put on the after-meal unload.
        if (Role == SettlerRole.Follower || CaravanOf != ZDOID.None || RoadCrewOf != 0L) {
            return;
        }

        _owesUnload = true;
        _unloadUntil = Time.time + 120f;
    }

    // Returns true while the after-meal unload is taking this pass.
    private bool TryUnloadAfterMeal() {
        if (!_owesUnload) {
            return false;
        }

        // The debt ends when the two minutes run out, when nothing depositable is left, or when
        // the settler has taken on one of the excluded roles or groups.
        if (Time.time > _unloadUntil || DepositableCount() <= 0 || Role == SettlerRole.Follower || CaravanOf != ZDOID.None || RoadCrewOf != 0L) {
            _owesUnload = false;
            return false;
        }

        // Stand up from the meal's seat before walking to the chest.
        Seats.StopWaitingSit();
        // HaulToStorage returns false only when there is no chest, so the debt is dropped rather
        // than retried.
        if (!HaulToStorage("$inn_status_unload_after_meal")) {
            _owesUnload = false;
            return false;
        }

        if (DepositableCount() <= 0) {
            _owesUnload = false;
            Diagnostics.Log("Innangard[needs]: " + PanelName + " put its pack down after the meal");
        }

        return true;
    }

    /// <summary>
    /// Returns true when the pass was spent on gear: returning a tool, walking to a chest, or
    /// collecting. Most paths that return false push the next check 45 seconds out.
    /// </summary>
    internal bool TryRestockGear() {
        if (InnConfig.AutoEquipFromStorage == null || !InnConfig.AutoEquipFromStorage.Value || Time.time < _nextGearRestock || _inv == null || _body == null) {
            return false;
        }

        if (RoadCrewOf != 0L || CaravanOf != ZDOID.None) {
            // A road crew member or a settler out with a caravan only restocks once it is back near home.
            if (DistanceTo(Home) > (InnConfig.WorkRadius != null ? InnConfig.WorkRadius.Value : 30f)) {
                _nextGearRestock = Time.time + 45f;
                return false;
            }
        }

        // First, hand back a tool that belongs to another trade.
        if (CarriesAnotherTradesTool() && ReturnAnotherTradesTool()) {
            return true;
        }

        FindGearUpgrade(out Container storage, out ItemDrop.ItemData best);
        if (storage == null || best == null) {
            _nextGearRestock = Time.time + 45f;
            return false;
        }
        if (!CanReachStorage(storage.gameObject)) {
            if (Time.time < _gearStorageGiveUpUntil) {
                _nextGearRestock = Time.time + 45f;
                return false;
            }

            ApproachStorage(storage.gameObject, false);
            // A blocked path or a set-aside chest stops gear trips for 20 seconds.
            if (_ai.PathBlocked || IsSetAside(storage.gameObject.GetInstanceID())) {
                _gearStorageGiveUpUntil = Time.time + 20f;
                _nextGearRestock = Time.time + 45f;
                // Stop rather than keep walking towards a chest that cannot be used.
                Hold();
                return false;
            }

            SetStatus("$inn_status_fetch_gear");
            return true;
        }

        _gearStorageGiveUpUntil = 0f;
        Hold();
        _nextGearRestock = Time.time + 45f;
        string sharedName = best.m_shared.m_name;
        // With no empty slot, a deposit into the same chest is tried first to make room for the
        // new piece.
        if (_inv.GetEmptySlots() <= 0) {
            DepositInto(storage);
        }

        string prefab = best.m_dropPrefab != null ? best.m_dropPrefab.name : null;
        // Exactly one item is withdrawn, matched by prefab and quality, so the chosen upgrade is
        // taken and not merely something with the same name.
        if (WithdrawFromStorage(storage, sharedName, 1, false, prefab, best.m_quality) > 0) {
            // Zeroing _nextEquip lets SyncEquipment put the new piece on at once.
            _nextEquip = 0f;
            SyncEquipment();
            Diagnostics.Log("Innangard[equip]: " + PanelName + " collected " + sharedName + " from storage");

            // The rest of the set usually sits in the same chest.
            TakeTheRestOfTheSet(storage);

            if (PutAwayOutgrown(storage, false) > 0) {
                SyncEquipment();
            }
        }

        // The status is set and true returned even when the withdrawal moved nothing; the
        // 45-second timer was already set above.
        SetStatus("$inn_status_fetch_gear");

        return true;
    }

}
