/*
 * Decides what gear a settler keeps, returns to storage and fetches, based on its role's gear
 * class and on what nearby settlers and settlement chests hold. The Gear property sets the class,
 * and FitsGearClass and OutOfGearClass use it to limit armour weight and weapon strength.
 * GearUpgradeValue scores a stored item as its gain over carried gear; FindGearUpgrade picks the
 * best one across chests, and TakeTheRestOfTheSet collects more from the same chest.
 * PutAwayOutgrown builds a keep set and moves everything else into a chest, and
 * ReturnAnotherTradesTool walks there first, using shared give-up and restock timers. Neighbour
 * checks look only at same-owner settlers whose homes are within 50 units, with per-trade results
 * cached for 5 seconds and per-slot storage results for 30 seconds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Innangard;

internal sealed partial class SettlerController : MonoBehaviour, Interactable, Hoverable
{
    /// <summary>
    /// Walks the settler to its storage and, once in reach, hands gear back through
    /// PutAwayOutgrown. Returns true while still walking or when something was put away. Returns
    /// false when there is no storage, the trip is given up, or nothing needed returning.
    /// </summary>
    private bool ReturnAnotherTradesTool()
    {
        Container storage = ResolveStorage();
        if (storage == null) return false;
        if (!CanReachStorage(storage.gameObject))
        {
            // After a blocked trip, the walk is not retried until the give-up time has passed.
            if (Time.time < _gearStorageGiveUpUntil) return false;
            ApproachStorage(storage.gameObject, false);
            // A blocked path or a set-aside storage ends the attempt: walking pauses for 20
            // seconds and the next restock is put back 45 seconds.
            if (_ai.PathBlocked || IsSetAside(storage.gameObject.GetInstanceID()))
            {
                _gearStorageGiveUpUntil = Time.time + 20f;
                _nextGearRestock = Time.time + 45f;
                Hold();
                return false;
            }
            SetStatus("$inn_status_return_tool");
            return true;
        }
        // Being in reach clears the give-up time, so a later unreachable check starts walking
        // again at once.
        _gearStorageGiveUpUntil = 0f;
        Hold();
        int gearPutAway = PutAwayOutgrown(storage);
        if (gearPutAway > 0)
        {
            // Equipment is resynced because PutAwayOutgrown may have unequipped or removed worn
            // items.
            SyncEquipment();
            Diagnostics.Log("Innangard[equip]: " + PanelName + " put back a tool its trade does not use, for the trade that does");
        }
        else
        {
            // With nothing to return, the next restock is postponed by 45 seconds.
            _nextGearRestock = Time.time + 45f;
        }
        return gearPutAway > 0;
    }

    // The chest holds a whole set, not just the piece that beat what was
    // worn: take up to eight of the settler's slots from the same chest so
    // a full set is one journey, not one per piece.
    private void TakeTheRestOfTheSet(Container storage)
    {
        // Each pass rescans the whole chest because, after SyncEquipment, GearUpgradeValue is
        // measured against the piece just taken; only items scoring above zero are picked.
        Inventory inventory = storage?.GetInventory();
        if (inventory == null) return;
        for (int i = 0; i < 8 && _inv.GetEmptySlots() > 0; i++)
        {
            ItemDrop.ItemData best = null;
            float bestValue = 0f;
            foreach (ItemDrop.ItemData item in inventory.GetAllItems())
            {
                float value = GearUpgradeValue(item);
                if (value > bestValue) { bestValue = value; best = item; }
            }
            if (best == null) break;
            string name = best.m_shared.m_name;
            string prefab = best.m_dropPrefab != null ? best.m_dropPrefab.name : null;
            // A failed withdrawal ends the loop, since the next scan would pick the same item
            // again.
            if (WithdrawFromStorage(storage, name, 1, false, prefab, best.m_quality) <= 0) break;
            SyncEquipment();
            Diagnostics.Log("Innangard[equip]: " + PanelName + " also collected " + name + " from the same chest");
        }
    }

    /// <summary>
    /// Keeps the best piece per armour slot, shield, axe and pickaxe, one melee weapon and possibly
    /// a bow, then moves other carried items into the chest when they are replaced, out of class,
    /// spare arms or another trade's tool. Returns how many moved, or zero if the chest, its
    /// network view or ownership is unavailable.
    /// </summary>
    private int PutAwayOutgrown(Container storage, bool onlyWhereWelcome = false)
    {
        Inventory inventory = storage?.GetInventory();
        if (inventory == null || _inv == null || storage.m_nview == null || !storage.m_nview.IsValid() || !Ownership.Take(storage.m_nview))
            return 0;

        // Load items are left out of every keep and put-away decision.
        List<ItemDrop.ItemData> carried = _inv.GetAllItems()
            .Where(item => item?.m_shared != null && !IsLoad(item))
            .ToList();
        HashSet<ItemDrop.ItemData> keep = new HashSet<ItemDrop.ItemData>();
        ItemDrop.ItemData keptMelee = null;

        // Ties go to the earliest item in carried order, because OrderByDescending keeps equal
        // items in their original order.
        void KeepBest(IEnumerable<ItemDrop.ItemData> items, Func<ItemDrop.ItemData, float> score)
        {
            ItemDrop.ItemData best = items.Where(IsKeepable).OrderByDescending(score).FirstOrDefault();
            if (best != null) keep.Add(best);
        }

        // Once a melee weapon is kept, any other unkept non-tool, non-rod weapon counts as spare;
        // with no melee kept, nothing counts as spare.
        bool IsSpareArm(ItemDrop.ItemData item) =>
            keptMelee != null && item != keptMelee && !keep.Contains(item)
            && IsWeaponType(item) && !IsWorkTool(item) && !IsRod(item);

        ItemDrop.ItemData.ItemType[] armourSlots =
        {
            ItemDrop.ItemData.ItemType.Helmet,
            ItemDrop.ItemData.ItemType.Chest,
            ItemDrop.ItemData.ItemType.Legs,
            ItemDrop.ItemData.ItemType.Shoulder
        };
        // Armour scores add ClassBias, so at similar armour a fighter keeps the heavier piece and
        // a skirmisher the lighter one.
        foreach (ItemDrop.ItemData.ItemType type in armourSlots)
            KeepBest(carried.Where(item => item.m_shared.m_itemType == type), item => item.GetArmor() + ClassBias(item.m_shared));
        KeepBest(carried.Where(item => item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield), item => item.GetBaseBlockPower());
        // Tier dominates damage: tier 2 with 30 chop scores 2030 and beats tier 1 with 90 chop at
        // 1090.
        KeepBest(carried.Where(IsAxe), item => item.m_shared.m_toolTier * 1000f + item.m_shared.m_damages.m_chop);
        KeepBest(carried.Where(item => item.m_shared.m_damages.m_pickaxe > 0f), item => item.m_shared.m_toolTier * 1000f + item.m_shared.m_damages.m_pickaxe);

        // For a lumberjack the best axe doubles as its melee weapon, so every other melee weapon
        // becomes a spare arm.
        ItemDrop.ItemData workingAxe = Role == SettlerRole.Lumberjack
            ? carried.Where(IsAxe).Where(IsKeepable)
                .OrderByDescending(item => item.m_shared.m_toolTier * 1000f + item.m_shared.m_damages.m_chop)
                .FirstOrDefault()
            : null;
        List<ItemDrop.ItemData> melee = carried
            .Where(item => IsWeaponType(item) && !IsBow(item) && !IsWorkTool(item) && !IsRod(item))
            .ToList();
        keptMelee = workingAxe ?? melee.Where(IsKeepable).OrderByDescending(item => CombatDamage(item)).FirstOrDefault();
        if (keptMelee != null) keep.Add(keptMelee);

        // A bow is kept for hunters and fighters, or for anyone left without a melee weapon.
        bool keepsBow = Role == SettlerRole.Hunter || Gear == GearClass.Fighter;
        ItemDrop.ItemData bow = carried.Where(IsBow).Where(IsKeepable).OrderByDescending(item => CombatDamage(item)).FirstOrDefault();
        if (bow != null && (keepsBow || keptMelee == null))
            keep.Add(bow);

        int putAway = 0;
        foreach (ItemDrop.ItemData item in carried)
        {
            bool outOfClass = OutOfGearClass(item);
            // Because && binds tighter than ||, out-of-class items and spare arms always move,
            // whatever the chest's sort rules. Other items move only when unkept or not their
            // trade's tool, and also replaced or not their tool, and welcome in the chest if
            // onlyWhereWelcome is set. So a kept axe still goes from a non-lumberjack.
            if (outOfClass || IsSpareArm(item)
                || (!keep.Contains(item) || NotItsTool(item))
                && (Replaced(item, carried, keep) || NotItsTool(item))
                && (!onlyWhereWelcome || !ChestSortRules.Refuses(storage, item.m_shared.m_name)))
            {
                // The reason is logged at most once every five seconds per settler.
                if (outOfClass && Diagnostics.Enabled && Time.time >= _nextGearClassReport)
                {
                    _nextGearClassReport = Time.time + 5f;
                    string reason = IsHeavyArmour(item)
                        ? "heavy armour is for guards"
                        : item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield
                            ? "a shield is for guards"
                            : string.Format("{0:0} damage is past the {1:0} a {2} carries", CombatDamage(item), CivilianWeaponCeiling, Role);
                    Diagnostics.Log(string.Format("Innangard[equip]: {0} ({1}, {2}) gives back {3} - ", PanelName, Role, Gear, item.m_shared.m_name) + reason);
                }
                // Worn items are unequipped before they leave the inventory.
                if (item.m_equipped)
                    _body.UnequipItem(item, false);
                string name = item.m_shared.m_name;
                if (MoveIntoChest(storage, inventory, item))
                {
                    putAway++;
                    Diagnostics.Log("Innangard[equip]: " + PanelName + " put its old " + name + " into " + storage.name);
                }
            }
        }
        return putAway;
    }

    /// <summary>
    /// Work tools are axes or anything with pickaxe damage.
    /// </summary>
    private static bool IsWorkTool(ItemDrop.ItemData item) =>
        item?.m_shared != null && (IsAxe(item) || item.m_shared.m_damages.m_pickaxe > 0f);

    /// <summary>
    /// Road crew members use every work tool. Otherwise an axe belongs to lumberjacks and a pickaxe
    /// to miners, and any other item gives false.
    /// </summary>
    private bool UsesTool(ItemDrop.ItemData item)
    {
        if (RoadCrewOf != 0L) return true;
        if (IsAxe(item)) return Role == SettlerRole.Lumberjack;
        return item.m_shared.m_damages.m_pickaxe > 0f && Role == SettlerRole.Miner;
    }

    /// <summary>
    /// True for gear belonging to another trade. Outside a road crew, the hoe is never kept, the
    /// hammer only by builders and caretakers, and cultivating tools only by farmers.
    /// </summary>
    private bool NotItsTool(ItemDrop.ItemData item)
    {
        if (item?.m_shared == null || _inv == null) return false;
        if (RoadCrewOf == 0L)
        {
            string name = item.m_shared.m_name;
            if (name == "$item_hoe") return true;
            if (name == "$item_hammer") return Role != SettlerRole.Builder && Role != SettlerRole.Caretaker;
            if (CropCatalog.IsCultivatingTool(item)) return Role != SettlerRole.Farmer;
        }
        // A hunter keeps its bow, and so does anyone while no settler of the hunter trade is
        // waiting for one. Otherwise a non-fighter gives it up, and a fighter does so only when it
        // carries another usable weapon.
        if (IsBow(item))
        {
            if (Role == SettlerRole.Hunter || !ToolWantedByItsTrade(item)) return false;
            return Gear != GearClass.Fighter || HasAnotherWeapon(item);
        }
        // For road crew members this is false, since UsesTool is then true for every work tool.
        return IsWorkTool(item) && !UsesTool(item);
    }

    private bool HasAnotherWeapon(ItemDrop.ItemData item) =>
        _inv.GetAllItems().Any(other => other != item && !IsWorkTool(other) && !IsBow(other) && IsUsableWeapon(other));

    private static bool ToolOfTrade(ItemDrop.ItemData item, SettlerRole trade)
    {
        // Tools with durability at or below zero are not counted as a working tool of the trade.
        if (item?.m_shared == null || item.m_shared.m_useDurability && item.m_durability <= 0f) return false;
        switch (trade)
        {
            case SettlerRole.Lumberjack: return IsAxe(item);
            case SettlerRole.Miner: return item.m_shared.m_damages.m_pickaxe > 0f;
            case SettlerRole.Hunter: return IsBow(item);
            default: return false;
        }
    }

    // The tool's way home: which trade owns it, according to the trades
    // standing within walking range. The inventory check is re-read every
    // few seconds rather than every frame.
    private bool ToolWantedByItsTrade(ItemDrop.ItemData item)
    {
        // Only bows, axes and pickaxes have an owning trade; the bow test comes first, so an item
        // matching both counts as a bow.
        SettlerRole trade;
        if (IsBow(item)) trade = SettlerRole.Hunter;
        else if (IsAxe(item)) trade = SettlerRole.Lumberjack;
        else if (item.m_shared.m_damages.m_pickaxe > 0f) trade = SettlerRole.Miner;
        else return false;
        // A settler never gives up its own trade's tool through this check.
        if (Role == trade) return false;
        // The cache is keyed by trade, so bows, axes and pickaxes expire separately.
        if (_toolWantedSeen.TryGetValue(trade, out var cached) && Time.time < cached.Item1)
            return cached.Item2;

        // Counts same-owner settlers of the trade whose homes are within 50 units on the ground
        // plane and who carry no working tool of it.
        int settlers = 0;
        foreach (SettlerController other in Instances)
        {
            if (other == null || other == this || !other.Valid) continue;
            if (other.Role != trade || other.OwnerId != OwnerId) continue;
            if (Utils.DistanceXZ(other.Home, Home) > 50f) continue;
            if (other._inv == null) continue;
            bool carriesOne = other._inv.GetAllItems().Any(carried =>
                ToolOfTrade(carried, trade));
            if (!carriesOne) settlers++;
        }
        int kept = 0;
        // Chest stock is scanned only when some settler is without the tool.
        if (settlers > 0)
        {
            foreach (Container storage in SceneObjectCache.Get<Container>(1f))
            {
                if (!IsUsableSettlementStorage(storage)) continue;
                Inventory inventory = storage.GetInventory();
                if (inventory == null) continue;
                kept += inventory.GetAllItems().Count(stored => ToolOfTrade(stored, trade));
            }
        }
        // True while bare settlers outnumber stored tools: two bare lumberjacks and one stored axe
        // give true, one and one give false.
        bool wants = settlers > kept;
        _toolWantedSeen[trade] = (Time.time + 5f, wants);
        return wants;
    }

    /// <summary>
    /// Checks the inventory for another trade's tool, a piece outside the gear class, or more
    /// weapons than allowed.
    /// </summary>
    internal bool CarriesAnotherTradesTool() =>
        _inv != null && (_inv.GetAllItems().Any(item => NotItsTool(item) || OutOfGearClass(item)) || CarriesSpareWeapons());

    /// <summary>
    /// Applies the limits PutAwayOutgrown keeps: one melee weapon, or none for a lumberjack whose
    /// axe is its weapon, and one bow for hunters, fighters or anyone without melee. Example: a
    /// civilian farmer with a sword and a bow has 1 of 1 melee allowed but 1 of 0 bows, so this
    /// returns true.
    /// </summary>
    private bool CarriesSpareWeapons()
    {
        List<ItemDrop.ItemData> arms = _inv.GetAllItems()
            .Where(item => item?.m_shared != null && !IsLoad(item) && CountsAsArm(item))
            .ToList();
        bool axeIsItsWeapon = Role == SettlerRole.Lumberjack && arms.Any(IsAxe);
        int melee = arms.Count(item => IsWeaponType(item) && !IsBow(item) && !IsWorkTool(item) && !IsRod(item));
        int bows = arms.Count(IsBow);
        bool keepsBow = Role == SettlerRole.Hunter || Gear == GearClass.Fighter;
        int meleeAllowed = axeIsItsWeapon ? 0 : 1;
        int bowsAllowed = keepsBow || melee == 0 ? 1 : 0;
        return melee > meleeAllowed || bows > bowsAllowed;
    }

    /// <summary>
    /// True when the keep set holds a different item in the same role: the same armour or shield
    /// slot, another axe, another pickaxe, or a non-tool weapon of the same skill type. Items
    /// matching none of these are never replaced.
    /// </summary>
    private static bool Replaced(ItemDrop.ItemData item, List<ItemDrop.ItemData> carried, HashSet<ItemDrop.ItemData> keep)
    {
        ItemDrop.ItemData.SharedData shared = item.m_shared;
        switch (shared.m_itemType)
        {
            case ItemDrop.ItemData.ItemType.Shield:
            case ItemDrop.ItemData.ItemType.Helmet:
            case ItemDrop.ItemData.ItemType.Chest:
            case ItemDrop.ItemData.ItemType.Legs:
            case ItemDrop.ItemData.ItemType.Shoulder:
                return keep.Any(kept => kept != item && kept.m_shared.m_itemType == shared.m_itemType);
        }
        // Axes are tested before pickaxe damage, so an item with both counts as an axe.
        if (IsAxe(item))
            return keep.Any(kept => kept != item && IsAxe(kept));
        if (shared.m_damages.m_pickaxe > 0f)
            return keep.Any(kept => kept != item && kept.m_shared.m_damages.m_pickaxe > 0f);
        return IsWeaponType(item) && keep.Any(kept =>
            kept != item && IsWeaponType(kept) && !IsAxe(kept)
            && kept.m_shared.m_damages.m_pickaxe <= 0f
            && kept.m_shared.m_skillType == shared.m_skillType);
    }

    /// <summary>
    /// Scans every usable settlement container for the item with the highest positive
    /// GearUpgradeValue. Both outputs stay null when nothing scores above zero, and on ties the
    /// first item scanned wins.
    /// </summary>
    private void FindGearUpgrade(out Container bestStorage, out ItemDrop.ItemData bestItem)
    {
        bestStorage = null;
        bestItem = null;
        float bestValue = 0f;
        foreach (Container storage in SceneObjectCache.Get<Container>(1f))
        {
            if (!IsUsableSettlementStorage(storage)) continue;
            Inventory inventory = storage.GetInventory();
            if (inventory == null) continue;
            foreach (ItemDrop.ItemData item in inventory.GetAllItems())
            {
                float value = GearUpgradeValue(item);
                if (value > bestValue)
                {
                    bestValue = value;
                    bestStorage = storage;
                    bestItem = item;
                }
            }
        }
    }

    /// <summary>
    /// Guards, followers and any settler currently following a target are fighters, hunters are
    /// skirmishers, and every other role is civilian.
    /// </summary>
    internal GearClass Gear
    {
        get
        {
            if (Role == SettlerRole.Guard || Role == SettlerRole.Follower || ActiveFollowTarget != null)
                return GearClass.Fighter;
            return Role == SettlerRole.Hunter ? GearClass.Skirmisher : GearClass.Civilian;
        }
    }

    /// <summary>
    /// Counts same-owner settlers, this one included, whose homes are within 50 units and who carry
    /// no working armour piece of the type, equipped or not.
    /// </summary>
    internal int ResidentsBareIn(ItemDrop.ItemData.ItemType type)
    {
        int bare = 0;
        foreach (SettlerController other in Instances)
        {
            if (other == null || !other.Valid || other._inv == null) continue;
            if (other.OwnerId != OwnerId || Utils.DistanceXZ(other.Home, Home) > 50f) continue;
            bool wearsOne = other._inv.GetAllItems().Any(item =>
                item?.m_shared != null && item.m_shared.m_itemType == type && !IsLoad(item)
                && item.GetArmor() > 0f && (!item.m_shared.m_useDurability || item.m_durability > 0f));
            if (!wearsOne) bare++;
        }
        return bare;
    }

    /// <summary>
    /// Counts item entries, not stack sizes, of working armour of the type across usable settlement
    /// containers.
    /// </summary>
    internal int SpareArmourInStorage(ItemDrop.ItemData.ItemType type)
    {
        int spare = 0;
        foreach (Container storage in SceneObjectCache.Get<Container>(1f))
        {
            if (!IsUsableSettlementStorage(storage)) continue;
            Inventory inventory = storage.GetInventory();
            if (inventory == null) continue;
            spare += inventory.GetAllItems().Count(item =>
                item?.m_shared != null && item.m_shared.m_itemType == type
                && item.GetArmor() > 0f && (!item.m_shared.m_useDurability || item.m_durability > 0f));
        }
        return spare;
    }

    /// <summary>
    /// Shields do not count as armour pieces here.
    /// </summary>
    private static bool IsArmourPiece(ItemDrop.ItemData item)
    {
        ItemDrop.ItemData.ItemType type = item.m_shared.m_itemType;
        return type == ItemDrop.ItemData.ItemType.Helmet
            || type == ItemDrop.ItemData.ItemType.Chest
            || type == ItemDrop.ItemData.ItemType.Legs
            || type == ItemDrop.ItemData.ItemType.Shoulder;
    }

    /// <summary>
    /// Heavy means a negative movement modifier.
    /// </summary>
    private static bool IsHeavyArmour(ItemDrop.ItemData item) =>
        item?.m_shared != null && IsArmourPiece(item) && item.m_shared.m_movementModifier < 0f;

    /// <summary>
    /// Falls back to 35 when the config entry is missing.
    /// </summary>
    private static float CivilianWeaponCeiling
    {
        get
        {
            if (InnConfig.CivilianWeaponMaxDamage == null) return 35f;
            return InnConfig.CivilianWeaponMaxDamage.Value;
        }
    }

    /// <summary>
    /// Fighters may carry anything, and skirmishers anything but heavy armour. Civilians also may
    /// not carry shields or a non-tool weapon above the ceiling: with the default 35, a 40-damage
    /// sword is out of class but a 40-damage axe is not.
    /// </summary>
    private bool FitsGearClass(ItemDrop.ItemData item)
    {
        if (item?.m_shared == null) return true;
        GearClass gear = Gear;
        if (gear == GearClass.Fighter) return true;
        if (IsHeavyArmour(item)) return false;
        if (gear == GearClass.Civilian)
        {
            if (item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield) return false;
            if (IsWeaponType(item) && !IsWorkTool(item) && CombatDamage(item) > CivilianWeaponCeiling) return false;
        }
        return true;
    }

    /// <summary>
    /// Load items never count. A heavy piece must go only if a working light piece of that slot is
    /// also carried or a nearby fighter would gain from it; otherwise it stays as that slot's
    /// armour.
    /// </summary>
    private bool OutOfGearClass(ItemDrop.ItemData item)
    {
        if (item?.m_shared == null || IsLoad(item) || FitsGearClass(item)) return false;
        if (IsHeavyArmour(item))
            return CarriesLightOfType(item.m_shared.m_itemType) || AGuardWants(item);
        return true;
    }

    /// <summary>
    /// Matches OutOfGearClass, so a settler only takes heavy armour it would not at once have to
    /// give back.
    /// </summary>
    private bool HeavyFallbackAllowed(ItemDrop.ItemData item)
    {
        ItemDrop.ItemData.ItemType type = item.m_shared.m_itemType;
        return !CarriesLightOfType(type) && !LightArmourInStorage(type) && !AGuardWants(item);
    }

    private bool CarriesLightOfType(ItemDrop.ItemData.ItemType type) =>
        _inv != null && _inv.GetAllItems().Any(item =>
            item?.m_shared != null && item.m_shared.m_itemType == type && !IsHeavyArmour(item) && !IsLoad(item)
            && (!item.m_shared.m_useDurability || item.m_durability > 0f));

    /// <summary>
    /// Cached per armour type for 30 seconds, including a false result.
    /// </summary>
    private bool LightArmourInStorage(ItemDrop.ItemData.ItemType type)
    {
        if (_lightArmourSeen.TryGetValue(type, out var cached) && Time.time < cached.Item1)
            return cached.Item2;
        bool found = false;
        foreach (Container storage in SceneObjectCache.Get<Container>(1f))
        {
            if (!IsUsableSettlementStorage(storage)) continue;
            Inventory inventory = storage.GetInventory();
            if (inventory == null) continue;
            if (inventory.GetAllItems().Any(item =>
                item?.m_shared != null && item.m_shared.m_itemType == type && !IsHeavyArmour(item)
                && item.GetArmor() > 0f && (!item.m_shared.m_useDurability || item.m_durability > 0f)))
            {
                found = true;
                break;
            }
        }
        _lightArmourSeen[type] = (Time.time + 30f, found);
        return found;
    }

    /// <summary>
    /// True when any same-owner fighter with a home within 50 units has a best piece of that slot
    /// below this item's armour. Fighters include followers and anyone following a target.
    /// </summary>
    private bool AGuardWants(ItemDrop.ItemData item)
    {
        ItemDrop.ItemData.ItemType type = item.m_shared.m_itemType;
        float armour = item.GetArmor();
        foreach (SettlerController other in Instances)
        {
            if (other == null || other == this || !other.Valid) continue;
            if (other.Gear != GearClass.Fighter || other.OwnerId != OwnerId) continue;
            if (Utils.DistanceXZ(other.Home, Home) > 50f) continue;
            if (other.BestArmorOfType(type) < armour) return true;
        }
        return false;
    }

    /// <summary>
    /// Scores a candidate as its gain over carried gear, with zero meaning not worth fetching.
    /// Empty stacks and broken items score zero.
    /// </summary>
    private float GearUpgradeValue(ItemDrop.ItemData candidate)
    {
        if (candidate?.m_shared == null || candidate.m_stack <= 0
            || candidate.m_shared.m_useDurability && candidate.m_durability <= 0f)
            return 0f;
        ItemDrop.ItemData.SharedData shared = candidate.m_shared;
        // Items outside the gear class score zero, except heavy armour allowed as a fallback,
        // which is measured against the best heavy piece of its slot.
        if (!FitsGearClass(candidate))
        {
            if (!IsHeavyArmour(candidate) || !HeavyFallbackAllowed(candidate)) return 0f;
            return Mathf.Max(0f, candidate.GetArmor() - BestHeavyOfType(shared.m_itemType));
        }
        switch (shared.m_itemType)
        {
            case ItemDrop.ItemData.ItemType.Helmet:
            case ItemDrop.ItemData.ItemType.Chest:
            case ItemDrop.ItemData.ItemType.Legs:
            case ItemDrop.ItemData.ItemType.Shoulder:
                // Example: for a skirmisher, a chest piece with armour 20 and movement modifier
                // -0.05 scores 20 - 5 = 15, a gain of 3 over a worn 12.
                return Mathf.Max(0f, candidate.GetArmor() + ClassBias(shared) - BestArmorOfType(shared.m_itemType));
            case ItemDrop.ItemData.ItemType.Shield:
                // Block power gained by a shield counts at half.
                return Mathf.Max(0f, candidate.GetBaseBlockPower() - BestBlockPower()) * 0.5f;
        }

        // Axes and pickaxes for their own trade or a road crew are scored by tier through
        // ToolUpgrade.
        if (IsAxe(candidate) && (Role == SettlerRole.Lumberjack || RoadCrewOf != 0L))
            return ToolUpgrade(candidate, FindAxe());
        if (shared.m_damages.m_pickaxe > 0f && (Role == SettlerRole.Miner || RoadCrewOf != 0L))
            return ToolUpgrade(candidate, FindPickaxe());
        // Hammer, cultivator and rod score a flat 25, but only for the trade that uses them and
        // only when it has none; caretakers get nothing for a hammer here.
        if (shared.m_name == "$item_hammer")
            return Role == SettlerRole.Builder && FindHammer() == null ? 25f : 0f;
        if (CropCatalog.IsCultivatingTool(candidate))
            return Role == SettlerRole.Farmer && FindCultivator() == null ? 25f : 0f;
        if (IsRod(candidate))
            return Role == SettlerRole.Fisherman && FindRod() == null ? 25f : 0f;
        if (!IsWeaponType(candidate) || !IsUsableWeapon(candidate)) return 0f;

        if (IsBow(candidate) && Role == SettlerRole.Hunter)
        {
            ItemDrop.ItemData heldBow = FindBow();
            // A hunter without a bow values any usable bow at 40, not by its
            // damage.
            if (heldBow == null) return 40f;
            return Mathf.Max(0f, CombatDamage(candidate) - CombatDamage(heldBow));
        }
        // A bow or work tool that settlers of its own trade are short of stays in storage for
        // them.
        if ((IsBow(candidate) || IsWorkTool(candidate)) && ToolWantedByItsTrade(candidate)) return 0f;
        // A civilian who is not a hunter and has a melee weapon takes no bow, and a lumberjack
        // holding an axe takes no other melee weapon, matching CarriesSpareWeapons.
        if (IsBow(candidate) && Role != SettlerRole.Hunter && Gear != GearClass.Fighter && FindMeleeWeapon() != null) return 0f;
        if (!IsBow(candidate) && Role == SettlerRole.Lumberjack && FindAxe() != null) return 0f;
        if (IsBow(candidate) && AmmoCount(candidate) <= 0) return 0f;

        // The candidate is compared bow to bow, or otherwise with the strongest carried non-tool,
        // non-load weapon.
        ItemDrop.ItemData current = IsBow(candidate)
            ? FindBow()
            : _inv.GetAllItems()
                .Where(item => IsUsableWeapon(item) && !IsBow(item) && !IsWorkTool(item) && !IsLoad(item))
                .OrderByDescending(item => CombatDamage(item))
                .FirstOrDefault();
        // Work tools that did not score in their own trade's branch above never score as weapons.
        if (IsWorkTool(candidate)) return 0f;
        float held = CombatDamage(current);
        float offered = CombatDamage(candidate);
        // Example: an offered 52 against a held 40 gives 12; an equal or weaker weapon gives zero.
        return offered > held ? offered - held : 0f;
    }

    /// <summary>
    /// With no tool held the score is 30. A higher tier scores 10 plus 5 per tier gained, so tier 3
    /// over tier 1 gives 20. An equal or lower tier scores zero whatever its damage.
    /// </summary>
    private float ToolUpgrade(ItemDrop.ItemData candidate, ItemDrop.ItemData held)
    {
        if (held == null) return 30f;
        int offeredTier = candidate.m_shared.m_toolTier;
        int heldTier = held.m_shared.m_toolTier;
        return offeredTier > heldTier ? 10f + (offeredTier - heldTier) * 5f : 0f;
    }

    /// <summary>
    /// Example: a movement modifier of -0.05 adds 3 for a fighter and subtracts 5 for a skirmisher;
    /// civilians get no bias.
    /// </summary>
    private float ClassBias(ItemDrop.ItemData.SharedData shared)
    {
        switch (Gear)
        {
            case GearClass.Fighter: return -shared.m_movementModifier * 60f;
            case GearClass.Skirmisher: return shared.m_movementModifier * 100f;
            default: return 0f;
        }
    }
}
