/*
 * Decides which gear a settler keeps and hands surplus back to settlement storage, and counts what
 * nearby residents lack and what storage can supply. PutAwayOutgrown builds a keep set with the
 * best item per armour slot, shield, axe, pick, melee weapon and bow. It then moves every carried
 * item that is out of gear class, surplus, replaced or another trade's tool into a chest. Gear
 * turns role and follow state into a gear class, which FitsGearClass and OutOfGearClass apply item
 * by item. The resident counts cover the same owner within 50 m of home on the XZ plane, and two
 * instance caches keyed on Time.time limit repeated scans.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using UnityEngine;

namespace Innangard
{
    internal sealed partial class SettlerController : MonoBehaviour, Interactable, Hoverable
    {
        /// <summary>
        /// Moves what this settler has outgrown into <paramref name="storage"/>:
        /// items outside its gear class, tools of another trade, and pieces a
        /// better kept item of the same kind replaces. Gifts from a player stay.
        /// <paramref name="logTheSet"/> logs what it kept once something moved.
        /// </summary>
        private int PutAwayOutgrown(Container storage, bool onlyWhereWelcome = false, bool logTheSet = false)
        {
            // Nothing moves unless the chest has a valid network view and Ownership.Take returns
            // true; any failed check reports 0 moved.
            Inventory chest = storage?.GetInventory();
            if (chest == null || _inv == null || storage.m_nview == null || !storage.m_nview.IsValid()
                || !Ownership.Take(storage.m_nview))
                return 0;

            // Items that IsLoad flags are left out here, so they are neither kept nor moved by
            // this sort.
            List<ItemDrop.ItemData> carried = _inv.GetAllItems()
                .Where(item => item?.m_shared != null && !IsLoad(item)).ToList();
            // The keep set holds the chosen best item of each group; Replaced, StillSurplus and
            // the move test below all consult it.
            var keep = new HashSet<ItemDrop.ItemData>();

            var armourSlots = new[]
            {
                ItemDrop.ItemData.ItemType.Helmet, ItemDrop.ItemData.ItemType.Chest,
                ItemDrop.ItemData.ItemType.Legs, ItemDrop.ItemData.ItemType.Shoulder,
            };
            // One piece per armour slot survives, scored by ArmourScore, so the gear-class bias
            // can outweigh a small armour difference.
            foreach (ItemDrop.ItemData.ItemType type in armourSlots)
                KeepBest(keep, carried.Where(item => item.m_shared.m_itemType == type), item => ArmourScore(item));

            KeepBest(keep, carried.Where(item => item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield),
                item => item.GetBaseBlockPower());
            // Tier is weighted by 1000 so it dominates: tier 2 with chop 20 scores 2020 and beats
            // tier 1 with chop 90, which scores 1090.
            KeepBest(keep, carried.Where(IsAxe),
                item => item.m_shared.m_toolTier * 1000f + item.m_shared.m_damages.m_chop);
            KeepBest(keep, carried.Where(item => item.m_shared.m_damages.m_pickaxe > 0f),
                item => item.m_shared.m_toolTier * 1000f + item.m_shared.m_damages.m_pickaxe);

            // A lumberjack's melee weapon is its best equippable axe, chosen by the same filter
            // and score as the axe KeepBest above, so it is the axe already kept.
            ItemDrop.ItemData workAxe = Role == SettlerRole.Lumberjack
                ? carried.Where(IsAxe).Where(CanEquip)
                    .OrderByDescending(item => item.m_shared.m_toolTier * 1000f + item.m_shared.m_damages.m_chop)
                    .FirstOrDefault()
                : null;
            // Melee candidates exclude bows, axes, anything with pickaxe damage, and rods.
            List<ItemDrop.ItemData> melee = carried
                .Where(item => IsWeaponType(item) && !IsBow(item) && !IsWorkTool(item) && !IsRod(item)).ToList();
            // Among equippable melee weapons a player's gift ranks first, then higher
            // CombatDamage.
            ItemDrop.ItemData keptMelee = workAxe ?? melee.Where(CanEquip)
                .OrderByDescending(item => GivenByPlayer(item) ? 1 : 0)
                .ThenByDescending(item => CombatDamage(item))
                .FirstOrDefault();
            if (keptMelee != null) keep.Add(keptMelee);

            // Hunters and fighters want a bow; anyone else keeps its best bow only when no melee
            // weapon was kept, so a settler with no melee weapon still holds one.
            bool wantsBow = Role == SettlerRole.Hunter || Gear == GearClass.Fighter;
            ItemDrop.ItemData bow = carried.Where(IsBow).Where(CanEquip)
                .OrderByDescending(item => CombatDamage(item)).FirstOrDefault();
            if (bow != null && (wantsBow || keptMelee == null)) keep.Add(bow);

            int moved = 0;
            foreach (ItemDrop.ItemData item in carried)
            {
                // Gifts are skipped before every test, so they stay even when out of gear class or
                // surplus.
                if (GivenByPlayer(item)) continue;
                bool outOfClass = OutOfGearClass(item);
                // Because && binds tighter than ||, onlyWhereWelcome gates only the last branch;
                // out-of-class and surplus items move even into a chest that refuses them. A kept
                // item that is its own tool stays; an unkept helmet moves when another helmet is
                // kept; an unkept helmet with no kept helmet and no other reason stays.
                if (!(outOfClass || StillSurplus(item, keep, keptMelee)
                      || (!keep.Contains(item) || NotItsTool(item))
                         && (Replaced(item, carried, keep) || NotItsTool(item))
                         && (!onlyWhereWelcome || !ChestSortRules.Refuses(storage, item.m_shared.m_name))))
                    continue;

                // Gear-class reports are throttled to one every five seconds per settler through
                // _nextGearClassReport.
                if (outOfClass && Diagnostics.Enabled && Time.time >= _nextGearClassReport)
                {
                    _nextGearClassReport = Time.time + 5f;
                    // The reason text covers heavy armour, then shields, and otherwise treats the
                    // item as a weapon over the civilian damage ceiling.
                    string reason = IsHeavyArmour(item) ? "heavy armour is for guards"
                        : item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield ? "a shield is for guards"
                        : $"{CombatDamage(item):0} damage is past the {CivilianWeaponCeiling:0} a {Role} carries";
                    Diagnostics.Log($"Innangard[equip]: {PanelName} ({Role}, {Gear}) gives back {item.m_shared.m_name} - " + reason);
                }
                // An equipped item is taken off the body before it is moved.
                if (item.m_equipped) _body.UnequipItem(item, false);
                string name = item.m_shared.m_name;
                if (MoveIntoChest(storage, chest, item))
                {
                    // Only successful moves are counted, and the count is what the method returns.
                    moved++;
                    Diagnostics.Log($"Innangard[equip]: {PanelName} put its old {name} into {storage.name}");
                }
            }
            // With logTheSet, a sort that moved something is followed by the set it kept.
            if (logTheSet && moved > 0)
                Diagnostics.Log($"Innangard[equip]: {PanelName} keeps " +
                    (keep.Count == 0 ? "nothing" : string.Join(", ", keep.Select(item => item.m_shared.m_name))));
            return moved;
        }

        /// <summary>
        /// Any axe, and any item with pickaxe damage, counts as a work tool.
        /// </summary>
        private static bool IsWorkTool(ItemDrop.ItemData item) =>
            item?.m_shared != null && (IsAxe(item) || item.m_shared.m_damages.m_pickaxe > 0f);

        /// <summary>
        /// A road crew member uses every work tool; otherwise axes belong to lumberjacks and
        /// pickaxe-damage items to miners. The axe test comes first, so an axe with pickaxe damage
        /// is a lumberjack's tool only.
        /// </summary>
        private bool UsesTool(ItemDrop.ItemData item)
        {
            if (RoadCrewOf != 0L) return true;
            if (IsAxe(item)) return Role == SettlerRole.Lumberjack;
            return item.m_shared.m_damages.m_pickaxe > 0f && Role == SettlerRole.Miner;
        }

        /// <summary>
        /// True for a tool that another trade should carry. Load items and a missing inventory
        /// always give false.
        /// </summary>
        private bool NotItsTool(ItemDrop.ItemData item)
        {
            if (item?.m_shared == null || _inv == null || IsLoad(item)) return false;
            // The hoe, hammer and cultivating-tool rules apply only outside a road crew: the hoe
            // is never kept, the hammer only by builders and caretakers, cultivating tools only by
            // farmers.
            if (RoadCrewOf == 0L)
            {
                string name = item.m_shared.m_name;
                if (name == "$item_hoe") return true;
                if (name == "$item_hammer") return Role != SettlerRole.Builder && Role != SettlerRole.Caretaker;
                if (CropCatalog.IsCultivatingTool(item)) return Role != SettlerRole.Farmer;
            }
            if (IsBow(item))
            {
                // Example: a guard carrying a bow and a sword while two nearby hunters go bowless
                // and one bow is stored gets wanted true (2 > 1), and HasAnotherWeapon is true, so
                // the bow counts as not its tool.
                if (Role == SettlerRole.Hunter || !ToolWantedByItsTrade(item)) return false;
                return Gear != GearClass.Fighter || HasAnotherWeapon(item);
            }
            // Remaining work tools are another trade's when UsesTool says this settler has no use
            // for them.
            return IsWorkTool(item) && !UsesTool(item);
        }

        /// <summary>
        /// Looks for any other usable weapon that is neither a work tool nor a bow, so a fighter is
        /// not left with nothing but a bow.
        /// </summary>
        private bool HasAnotherWeapon(ItemDrop.ItemData item) =>
            _inv.GetAllItems().Any(other =>
                other != item && !IsWorkTool(other) && !IsBow(other) && IsUsableWeapon(other));

        private static bool ToolOfTrade(ItemDrop.ItemData item, SettlerRole trade)
        {
            // An item with durability at zero or below is not counted as a working tool of any
            // trade.
            if (item?.m_shared == null || item.m_shared.m_useDurability && item.m_durability <= 0f) return false;
            switch (trade)
            {
                case SettlerRole.Lumberjack: return IsAxe(item);
                case SettlerRole.Miner: return item.m_shared.m_damages.m_pickaxe > 0f;
                case SettlerRole.Hunter: return IsBow(item);
                default: return false;
            }
        }

        /// <summary>
        /// True when more residents of the tool's trade go without one than
        /// settlement storage can supply. Cached for five seconds per trade.
        /// </summary>
        private bool ToolWantedByItsTrade(ItemDrop.ItemData item)
        {
            // The trade is chosen by checking bow, then axe, then pickaxe damage; anything else is
            // never wanted.
            SettlerRole trade;
            if (IsBow(item)) trade = SettlerRole.Hunter;
            else if (IsAxe(item)) trade = SettlerRole.Lumberjack;
            else if (item.m_shared.m_damages.m_pickaxe > 0f) trade = SettlerRole.Miner;
            else return false;
            // A settler of the trade itself never reports its own tool as wanted elsewhere.
            if (Role == trade) return false;

            // The answer is cached per trade for five seconds in this settler's _toolWantedSeen,
            // shared by every item of that trade.
            if (_toolWantedSeen.TryGetValue(trade, out (float until, bool wanted) seen) && Time.time < seen.until)
                return seen.wanted;

            // Counts other settlers of that trade with the same owner, home within 50 m, and no
            // working tool of the trade.
            int without = 0;
            foreach (SettlerController other in Instances)
            {
                if (other == null || other == this || !other.Valid || other.Role != trade || other.OwnerId != OwnerId
                    || Utils.DistanceXZ(other.Home, Home) > 50f || other._inv == null)
                    continue;
                if (!other._inv.GetAllItems().Any(carried => ToolOfTrade(carried, trade))) without++;
            }
            int stored = 0;
            // Storage is scanned only when someone lacks a tool; with nobody lacking, both counts
            // stay 0 and the answer is false.
            if (without > 0)
            {
                foreach (Container container in SceneObjectCache.Get<Container>(1f))
                {
                    if (!IsUsableSettlementStorage(container)) continue;
                    Inventory inventory = container.GetInventory();
                    if (inventory != null)
                        stored += inventory.GetAllItems().Count(s => ToolOfTrade(s, trade));
                }
            }
            // Three residents without and two stored gives true; two and two gives false, since
            // storage can cover them.
            bool wanted = without > stored;
            _toolWantedSeen[trade] = (Time.time + 5f, wanted);
            return wanted;
        }

        /// <summary>
        /// Reads as NotItsTool or out-of-class items whose return is not put off, or spare weapons
        /// when SpareWeaponsKey is not put off; the final &amp;&amp; binds before ||.
        /// </summary>
        internal bool CarriesAnotherTradesTool() =>
            _inv != null
            && (_inv.GetAllItems().Any(item =>
                    (NotItsTool(item) || OutOfGearClass(item)) && !ToolReturnPutOff(item.m_shared?.m_name))
                || !ToolReturnPutOff(SpareWeaponsKey) && CarriesSpareWeapons());

        /// <summary>
        /// Mirrors the keep rules by count: a lumberjack with an axe may hold no other melee
        /// weapon, anyone else one; one bow is allowed unless the settler does not want a bow and
        /// holds a melee weapon. Gifts are excluded. Example: a civilian farmer with a club and a
        /// bow has bows 1 over an allowance of 0, so this is true.
        /// </summary>
        private bool CarriesSpareWeapons()
        {
            List<ItemDrop.ItemData> carried = _inv.GetAllItems()
                .Where(item => item?.m_shared != null && !IsLoad(item) && IsSpareCandidate(item)).ToList();
            bool axeIsWeapon = Role == SettlerRole.Lumberjack && carried.Any(IsAxe);
            int melee = carried.Count(item => IsWeaponType(item) && !IsBow(item) && !IsWorkTool(item) && !IsRod(item));
            int bows = carried.Count(IsBow);
            bool wantsBow = Role == SettlerRole.Hunter || Gear == GearClass.Fighter;
            int meleeAllowed = axeIsWeapon ? 0 : 1;
            int bowsAllowed = !wantsBow && melee != 0 ? 0 : 1;
            return melee > meleeAllowed || bows > bowsAllowed;
        }

        /// <summary>
        /// An item counts as replaced when a different item of its group is in the keep set.
        /// </summary>
        private static bool Replaced(ItemDrop.ItemData item, List<ItemDrop.ItemData> carried,
            HashSet<ItemDrop.ItemData> keep)
        {
            ItemDrop.ItemData.SharedData shared = item.m_shared;
            ItemDrop.ItemData.ItemType type = shared.m_itemType;
            // For armour slots and shields, the group is the same item type.
            if (type == ItemDrop.ItemData.ItemType.Shield || type == ItemDrop.ItemData.ItemType.Helmet
                || type == ItemDrop.ItemData.ItemType.Chest || type == ItemDrop.ItemData.ItemType.Legs
                || type == ItemDrop.ItemData.ItemType.Shoulder)
                return keep.Any(kept => kept != item && kept.m_shared.m_itemType == shared.m_itemType);
            // Axes form one group and pickaxe-damage items another; the axe test runs first.
            if (IsAxe(item))
                return keep.Any(kept => kept != item && IsAxe(kept));
            if (shared.m_damages.m_pickaxe > 0f)
                return keep.Any(kept => kept != item && kept.m_shared.m_damages.m_pickaxe > 0f);
            // Other weapons are replaced by a kept non-tool weapon with the same skill type, so a
            // kept sword does not displace a carried club.
            return IsWeaponType(item) && keep.Any(kept =>
                kept != item && IsWeaponType(kept) && !IsAxe(kept) && kept.m_shared.m_damages.m_pickaxe <= 0f
                && kept.m_shared.m_skillType == shared.m_skillType);
        }

        /// <summary>
        /// Adds the highest-scoring item of the group that this settler can equip to
        /// <paramref name="keep"/>. On equal scores the first carried one wins (stable sort).
        /// </summary>
        private void KeepBest(HashSet<ItemDrop.ItemData> keep, IEnumerable<ItemDrop.ItemData> items,
            Func<ItemDrop.ItemData, float> score)
        {
            // An empty group, or one with nothing equippable, adds nothing, so Replaced finds no
            // kept rival for that group.
            ItemDrop.ItemData best = items.Where(CanEquip).OrderByDescending(score).FirstOrDefault();
            if (best != null) keep.Add(best);
        }

        /// <summary>
        /// Whether this settler can wear or wield the item: not worn out, and not outside its gear
        /// class (heavy armour it keeps as a fallback counts).
        /// </summary>
        private bool CanEquip(ItemDrop.ItemData item) =>
            item?.m_shared != null && !(item.m_shared.m_useDurability && item.m_durability <= 0f)
            && !OutOfGearClass(item);

        /// <summary>
        /// A weapon beside the kept melee weapon that nothing kept: a second arm the settler carries
        /// for no use. Nothing is surplus while no melee weapon is kept.
        /// </summary>
        private static bool StillSurplus(ItemDrop.ItemData item, HashSet<ItemDrop.ItemData> keep,
            ItemDrop.ItemData keptMelee) =>
            keptMelee != null && item != keptMelee && !keep.Contains(item)
            && IsWeaponType(item) && !IsWorkTool(item);

        /// <summary>
        /// A weapon that counts toward spare arms: gifts from a player are never put away, so
        /// they do not count.
        /// </summary>
        private static bool IsSpareCandidate(ItemDrop.ItemData item) =>
            IsWeaponType(item) && !GivenByPlayer(item);

        /// <summary>An armour piece's armour, biased by this settler's gear class.</summary>
        private float ArmourScore(ItemDrop.ItemData item) => item.GetArmor() + ClassBias(item.m_shared);

        /// <summary>
        /// Picks the stored item with the highest GearUpgradeValue across usable settlement
        /// storage. Only values above 0 qualify, so both outputs stay null when nothing helps, and
        /// on ties the first found is kept because the comparison is strict.
        /// </summary>
        private void FindGearUpgrade(out Container bestStorage, out ItemDrop.ItemData bestItem)
        {
            bestStorage = null;
            bestItem = null;
            float best = 0f;
            foreach (Container container in SceneObjectCache.Get<Container>(1f))
            {
                if (!IsUsableSettlementStorage(container)) continue;
                Inventory inventory = container.GetInventory();
                if (inventory == null) continue;
                foreach (ItemDrop.ItemData item in inventory.GetAllItems())
                {
                    float value = GearUpgradeValue(item);
                    if (value > best)
                    {
                        best = value;
                        bestStorage = container;
                        bestItem = item;
                    }
                }
            }
        }

        /// <summary>
        /// Guards, followers and any settler with an active follow target are fighters; otherwise
        /// hunters are skirmishers and every other role is civilian.
        /// </summary>
        internal GearClass Gear
        {
            get
            {
                if (Role == SettlerRole.Guard || Role == SettlerRole.Follower || ActiveFollowTarget != null)
                    return GearClass.Fighter;
                return Role != SettlerRole.Hunter ? GearClass.Civilian : GearClass.Skirmisher;
            }
        }

        /// <summary>
        /// Passing null counts residents of every gear class.
        /// </summary>
        internal int ResidentsBareIn(ItemDrop.ItemData.ItemType type) => ResidentsBareIn(type, null);

        /// <summary>Diagnostic picture of who goes bare in which armour slot, and what spare armour is stored.</summary>
        internal string ClothesPicture()
        {
            // Unlike ResidentsBareIn, every valid settler is listed, with a NOT COUNTED note for
            // another owner or a home over 50 m away. Only helmet, chest and legs are checked for
            // bareness, while the spare list includes shoulder pieces.
            var sb = new StringBuilder();
            foreach (SettlerController other in Instances)
            {
                if (other == null || !other.Valid || other._inv == null) continue;
                string notCounted = other.OwnerId != OwnerId ? $"other owner {other.OwnerId} vs {OwnerId}"
                    : Utils.DistanceXZ(other.Home, Home) > 50f ? $"home {Utils.DistanceXZ(other.Home, Home):0}m away"
                    : null;
                var bare = new List<string>();
                foreach (ItemDrop.ItemData.ItemType type in new[]
                         {
                             ItemDrop.ItemData.ItemType.Helmet, ItemDrop.ItemData.ItemType.Chest,
                             ItemDrop.ItemData.ItemType.Legs,
                         })
                {
                    // A slot is bare when no non-load item of that type has armour above 0 and
                    // durability left, or does not use durability.
                    if (!other._inv.GetAllItems().Any(item =>
                            item?.m_shared != null && item.m_shared.m_itemType == type && !IsLoad(item)
                            && item.GetArmor() > 0f && (!item.m_shared.m_useDurability || item.m_durability > 0f)))
                        bare.Add(type.ToString());
                }
                if (bare.Count > 0)
                    sb.Append($"{other.PanelName} ({other.Gear}) bare in {string.Join("/", bare)}"
                        + $"{(notCounted != null ? " NOT COUNTED: " + notCounted : string.Empty)}; ");
            }
            foreach (Container container in SceneObjectCache.Get<Container>(1f))
            {
                if (!IsUsableSettlementStorage(container) || container.GetInventory() == null) continue;
                foreach (ItemDrop.ItemData item in container.GetInventory().GetAllItems())
                {
                    if (item?.m_shared != null && IsArmourPiece(item) && item.GetArmor() > 0f)
                        sb.Append("spare " + item.m_shared.m_name + (IsHeavyArmour(item) ? " (heavy)" : string.Empty) + "; ");
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// fighters null counts every gear class, true only fighters, false only non-fighters. The
        /// calling settler itself is included.
        /// </summary>
        internal int ResidentsBareIn(ItemDrop.ItemData.ItemType type, bool? fighters)
        {
            int count = 0;
            foreach (SettlerController other in Instances)
            {
                if (other == null || !other.Valid || other._inv == null || other.OwnerId != OwnerId
                    || Utils.DistanceXZ(other.Home, Home) > 50f)
                    continue;
                if (fighters.HasValue && (other.Gear == GearClass.Fighter) != fighters.Value) continue;
                if (!other._inv.GetAllItems().Any(item =>
                        item?.m_shared != null && item.m_shared.m_itemType == type && !IsLoad(item)
                        && item.GetArmor() > 0f && (!item.m_shared.m_useDurability || item.m_durability > 0f)))
                    count++;
            }
            return count;
        }

        /// <summary>
        /// Stricter than the work-tool test: pickaxe damage alone is not enough without the
        /// Pickaxes skill type.
        /// </summary>
        internal static bool IsPickaxe(ItemDrop.ItemData item) =>
            item?.m_shared != null && item.m_shared.m_damages.m_pickaxe > 0f
            && item.m_shared.m_skillType == Skills.SkillType.Pickaxes;

        /// <summary>
        /// Filters on CurrentRole rather than Role, unlike the other resident counts here.
        /// </summary>
        internal int MinersWithoutAPick()
        {
            int count = 0;
            foreach (SettlerController other in Instances)
            {
                if (other == null || !other.Valid || other._inv == null || other.OwnerId != OwnerId
                    || Utils.DistanceXZ(other.Home, Home) > 50f || other.CurrentRole != SettlerRole.Miner)
                    continue;
                if (!other._inv.GetAllItems().Any(item => IsPickaxe(item) && !IsLoad(item))) count++;
            }
            return count;
        }

        internal int HuntersWithoutABow()
        {
            int count = 0;
            foreach (SettlerController other in Instances)
            {
                if (other == null || !other.Valid || other._inv == null || other.OwnerId != OwnerId
                    || Utils.DistanceXZ(other.Home, Home) > 50f || other.CurrentRole != SettlerRole.Hunter)
                    continue;
                if (!other._inv.GetAllItems().Any(item => IsBow(item) && !IsLoad(item))) count++;
            }
            return count;
        }

        /// <summary>
        /// Counts every stored bow with durability left, whatever the gear class of whoever might
        /// take it.
        /// </summary>
        internal int SpareBowsInStorage()
        {
            int count = 0;
            foreach (Container container in SceneObjectCache.Get<Container>(1f))
            {
                if (!IsUsableSettlementStorage(container)) continue;
                Inventory inventory = container.GetInventory();
                if (inventory != null)
                    count += inventory.GetAllItems().Count(item =>
                        IsBow(item) && (!item.m_shared.m_useDurability || item.m_durability > 0f));
            }
            return count;
        }

        internal int SparePicksInStorage()
        {
            int count = 0;
            foreach (Container container in SceneObjectCache.Get<Container>(1f))
            {
                if (!IsUsableSettlementStorage(container)) continue;
                Inventory inventory = container.GetInventory();
                if (inventory != null)
                    count += inventory.GetAllItems().Count(item =>
                        IsPickaxe(item) && (!item.m_shared.m_useDurability || item.m_durability > 0f));
            }
            return count;
        }

        internal int SpareArmourInStorage(ItemDrop.ItemData.ItemType type) => SpareArmourInStorage(type, false);

        /// <summary>
        /// With lightOnly, heavy pieces (negative movement modifier) are left out; armour must be
        /// above 0 and durability left.
        /// </summary>
        internal int SpareArmourInStorage(ItemDrop.ItemData.ItemType type, bool lightOnly)
        {
            int count = 0;
            foreach (Container container in SceneObjectCache.Get<Container>(1f))
            {
                if (!IsUsableSettlementStorage(container)) continue;
                Inventory inventory = container.GetInventory();
                if (inventory != null)
                    count += inventory.GetAllItems().Count(item =>
                        item?.m_shared != null && item.m_shared.m_itemType == type && item.GetArmor() > 0f
                        && (!item.m_shared.m_useDurability || item.m_durability > 0f)
                        && (!lightOnly || !IsHeavyArmour(item)));
            }
            return count;
        }

        /// <summary>
        /// Shields are not armour pieces here, so they can never count as heavy.
        /// </summary>
        private static bool IsArmourPiece(ItemDrop.ItemData item)
        {
            ItemDrop.ItemData.ItemType type = item.m_shared.m_itemType;
            return type == ItemDrop.ItemData.ItemType.Helmet || type == ItemDrop.ItemData.ItemType.Chest
                || type == ItemDrop.ItemData.ItemType.Legs || type == ItemDrop.ItemData.ItemType.Shoulder;
        }

        /// <summary>
        /// Example: a chest piece with movement modifier -0.05 is heavy; one at 0 is light.
        /// </summary>
        private static bool IsHeavyArmour(ItemDrop.ItemData item) =>
            item?.m_shared != null && IsArmourPiece(item) && item.m_shared.m_movementModifier < 0f;

        /// <summary>
        /// Falls back to a ceiling of 35 when the config entry is null.
        /// </summary>
        private static float CivilianWeaponCeiling =>
            InnConfig.CivilianWeaponMaxDamage == null ? 35f : InnConfig.CivilianWeaponMaxDamage.Value;

        /// <summary>
        /// Fighters fit everything and everyone else must avoid heavy armour. Civilians are also
        /// barred from shields and from non-tool weapons whose CombatDamage is above the ceiling.
        /// With a ceiling of 35, a 40-damage sword does not fit a civilian, while an axe fits at
        /// any damage as a work tool.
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
        /// Load items and fitting items are never out of class. Heavy armour that does not fit is
        /// out only when the settler already carries a working light piece for that slot or a
        /// nearby fighter would gain from it; otherwise it stays as a fallback. Any other misfit is
        /// out.
        /// </summary>
        private bool OutOfGearClass(ItemDrop.ItemData item)
        {
            if (item?.m_shared == null || IsLoad(item) || FitsGearClass(item)) return false;
            if (IsHeavyArmour(item))
                return CarriesLightOfType(item.m_shared.m_itemType) || AGuardWants(item);
            return true;
        }

        /// <summary>
        /// True only when the settler has no working light piece of the slot, storage holds none,
        /// and no nearby fighter would gain from this piece.
        /// </summary>
        private bool HeavyFallbackAllowed(ItemDrop.ItemData item)
        {
            ItemDrop.ItemData.ItemType type = item.m_shared.m_itemType;
            return !CarriesLightOfType(type) && !LightArmourInStorage(type) && !AGuardWants(item);
        }

        /// <summary>
        /// A light piece counts when it is in the same slot, not heavy, not load, and has
        /// durability left or does not use durability.
        /// </summary>
        private bool CarriesLightOfType(ItemDrop.ItemData.ItemType type) =>
            _inv != null && _inv.GetAllItems().Any(item =>
                item?.m_shared != null && item.m_shared.m_itemType == type && !IsHeavyArmour(item) && !IsLoad(item)
                && (!item.m_shared.m_useDurability || item.m_durability > 0f));

        /// <summary>Whether settlement storage holds light armour of this slot; cached for thirty seconds.</summary>
        private bool LightArmourInStorage(ItemDrop.ItemData.ItemType type)
        {
            // Cached per slot for thirty seconds in this settler's _lightArmourSeen, so repeated
            // checks skip the storage scan.
            if (_lightArmourSeen.TryGetValue(type, out (float until, bool found) seen) && Time.time < seen.until)
                return seen.found;
            bool found = false;
            foreach (Container container in SceneObjectCache.Get<Container>(1f))
            {
                if (!IsUsableSettlementStorage(container)) continue;
                Inventory inventory = container.GetInventory();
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
        /// Asks whether any other fighter-class settler of the same owner, home within 50 m, has a
        /// best piece in this slot below this item's armour. Example: an item with armour 14 and a
        /// fighter whose best helmet gives 8 yields true.
        /// </summary>
        private bool AGuardWants(ItemDrop.ItemData item)
        {
            ItemDrop.ItemData.ItemType type = item.m_shared.m_itemType;
            float armour = item.GetArmor();
            foreach (SettlerController other in Instances)
            {
                if (other != null && other != this && other.Valid && other.Gear == GearClass.Fighter
                    && other.OwnerId == OwnerId && Utils.DistanceXZ(other.Home, Home) <= 50f
                    && other.BestArmorOfType(type) < armour)
                    return true;
            }
            return false;
        }
    }
}
