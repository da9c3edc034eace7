/*
 * Handles caravan goods as loads that map a prefab name to a count. It weighs loads from each
 * prefab's item weight, kept in a shared cache, and fits an offer into a weight budget. Loads
 * travel as text in the form "prefab:count;prefab:count" between Write and Read. Deliver turns
 * that text into fresh stacks in chests whose network object this peer wins, and returns whatever
 * stays owing. Collect takes plain stacks back out of chests. A "#n" mark under "inn_landed"
 * records how many units of a stack in a trade chest have landed, and SettleLanded, AssignLanded
 * and MergeLanded keep those marks matching the real stacks.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace Innangard.Trade
{
    // What the caravan trade carries: how a load is weighed, fitted to a weight, written down, collected
    // out of chests and delivered into them, and how landed stacks in a trade chest are marked.
    internal static class TradeGoods
    {
        // The least weight an item counts at, and the weight of an item with no name.
        private const float LeastWeight = 0.1f;

        /// <summary>
        /// The capacity each settler adds, read from the config entry, or 200 while that entry is
        /// null.
        /// </summary>
        internal static float PerSettler =>
            InnConfig.CaravanCapacityPerSettler == null ? 200f : InnConfig.CaravanCapacityPerSettler.Value;

        /// <summary>
        /// The weight of one unit of a prefab, read from its ItemDrop and cached by name.
        /// </summary>
        internal static float WeightOf(string prefabName)
        {
            if (string.IsNullOrEmpty(prefabName)) return LeastWeight;
            // A cached weight is returned without touching ObjectDB, so each prefab is looked up
            // there only once it resolves.
            if (WeightByPrefab.TryGetValue(prefabName, out float known)) return known;
            GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefabName) : null;
            ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            // A missing ObjectDB, prefab or ItemDrop weighs 1 and is not cached, so a later call
            // can still find the real weight.
            if (drop == null) return 1f;
            // Weights below the floor are raised to it, so an item of weight 0 counts as 0.1, and
            // FitByWeight never divides by zero.
            float weight = Mathf.Max(LeastWeight, drop.m_itemData.m_shared.m_weight);
            WeightByPrefab[prefabName] = weight;
            return weight;
        }

        // The weight of a whole load of goods.
        internal static float WeightOf(Dictionary<string, int> load)
        {
            float weight = 0f;
            if (load == null) return weight;
            // Negative counts add nothing and a null load weighs 0; for example, 3 of a prefab
            // weighing 2 plus 5 of one weighing 0.5 gives 8.5.
            foreach (KeyValuePair<string, int> entry in load) weight += WeightOf(entry.Key) * Mathf.Max(0, entry.Value);
            return weight;
        }

        // The most of the offered goods that fits within a weight, the largest counts first.
        internal static Dictionary<string, int> FitByWeight(Dictionary<string, int> offered, float kilograms)
        {
            Dictionary<string, int> fitted = new Dictionary<string, int>();
            // A null offer or a budget of zero or less fits nothing and gives an empty load.
            if (offered == null || kilograms <= 0f) return fitted;
            List<KeyValuePair<string, int>> order = new List<KeyValuePair<string, int>>(offered);
            // Sorts by count, largest first, so the biggest offers claim the weight before smaller
            // ones; the order among equal counts is not fixed.
            order.Sort((one, other) => other.Value.CompareTo(one.Value));
            float left = kilograms;
            foreach (KeyValuePair<string, int> entry in order)
            {
                if (entry.Value <= 0) continue;
                float each = WeightOf(entry.Key);
                // The small epsilon stops float rounding from losing a whole unit, as when 1.0 /
                // 0.1 comes out just under 10. For example, with 10 kg left and 3 kg each,
                // floor(3.3334) gives 3 and leaves 1 kg for later entries.
                int take = Mathf.Min(entry.Value, Mathf.FloorToInt(left / each + 0.0001f));
                // An entry too heavy for what is left is skipped, and lighter entries after it may
                // still fit.
                if (take <= 0) continue;
                fitted[entry.Key] = take;
                left -= take * each;
            }
            return fitted;
        }

        // "prefab:count;prefab:count".
        internal static string Write(IEnumerable<KeyValuePair<string, int>> load)
        {
            // Entries with an empty name or a count of zero or less are dropped, so an empty load
            // writes as the empty string.
            List<string> written = new List<string>();
            foreach (KeyValuePair<string, int> entry in load)
                if (!string.IsNullOrEmpty(entry.Key) && entry.Value > 0) written.Add(entry.Key + ":" + entry.Value);
            return string.Join(";", written);
        }

        /// <summary>
        /// Parses the text Write produces back into a load.
        /// </summary>
        internal static Dictionary<string, int> Read(string written)
        {
            Dictionary<string, int> load = new Dictionary<string, int>();
            if (string.IsNullOrEmpty(written)) return load;
            foreach (string leg in written.Split(';'))
            {
                // The split is at the last colon, so a prefab name that contains a colon still
                // reads back whole.
                int at = leg.LastIndexOf(':');
                // Malformed legs are skipped, as are an empty name (colon at 0), a count that does
                // not parse, and a count of zero or less.
                if (at <= 0 || !int.TryParse(leg.Substring(at + 1), out int count) || count <= 0) continue;
                string prefab = leg.Substring(0, at);
                load.TryGetValue(prefab, out int accumulated);
                // Repeated names are summed, so "Wood:5;Wood:3" reads as Wood 8.
                load[prefab] = accumulated + count;
            }
            return load;
        }

        /// <summary>
        /// Adds the counts as they stand, with no clamping. Unlike WeightOf, it needs a non-null
        /// load.
        /// </summary>
        internal static int Total(Dictionary<string, int> load)
        {
            int total = 0;
            foreach (int count in load.Values) total += count;
            return total;
        }

        // Writes the goods into the given chests and returns what did not fit, in the same written form —
        // nothing is written into a chest's inventory without that chest's NetView having been won first.
        // Goods land in full stacks; in a trade chest they are marked as landed when asked.
        internal static string Deliver(string written, List<Container> chests, bool landed = true)
        {
            Dictionary<string, int> load = Read(written);
            // With nothing to do, the text passed in comes back untouched, so the caller keeps its
            // whole load owing.
            if (load.Count == 0 || chests == null || chests.Count == 0 || ObjectDB.instance == null) return written;
            Dictionary<string, int> owing = new Dictionary<string, int>();
            foreach (KeyValuePair<string, int> entry in load)
            {
                int remaining = entry.Value;
                GameObject prefab = ObjectDB.instance.GetItemPrefab(entry.Key);
                ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
                if (drop == null)
                {
                    // A name that no longer resolves to an ItemDrop stays owing in full instead of
                    // being dropped.
                    owing[entry.Key] = remaining;
                    continue;
                }
                string sharedName = drop.m_itemData.m_shared.m_name;
                List<Container> order = new List<Container>(chests);
                // Chests are ordered again for each kind, lowest Welcome rank first, so sort rules
                // steer each kind on its own.
                order.Sort((one, other) => Welcome(one, sharedName).CompareTo(Welcome(other, sharedName)));
                foreach (Container container in order)
                {
                    Inventory inventory = container != null ? container.GetInventory() : null;
                    if (inventory == null || remaining <= 0) continue;
                    // A chest this peer cannot win is passed over, and the next chest in the order
                    // gets the goods.
                    if (container.m_nview == null || !Ownership.Take(container.m_nview))
                    {
                        Diagnostics.Log("Innangard[caravan]: " + container.name + " would not come into this peer's hands; " + remaining +
                                        " x " + entry.Key + " is kept on the books rather than written into a chest that will not keep it");
                        continue;
                    }
                    bool added = false;
                    bool marking = landed && TradeChest.Is(container);
                    // Counts the units of this kind already landed in the chest before adding, so
                    // the total can be spread afterwards.
                    int alreadyLanded = marking ? LandedUnits(inventory, sharedName) : 0;
                    int delivered = 0;
                    while (remaining > 0)
                    {
                        // Fills full stacks until the last partial one, and a max stack size of 0
                        // is treated as 1; for example, 120 with a max of 50 lands as 50, 50 and
                        // 20.
                        int stack = Mathf.Min(remaining, Mathf.Max(1, drop.m_itemData.m_shared.m_maxStackSize));
                        ItemDrop.ItemData item = NewItem(prefab, stack, 1);
                        // Each new stack is marked as wholly landed; AssignLanded later sets the
                        // marks right if the inventory merges stacks.
                        if (marking) item.m_customData["inn_landed"] = LandedMark(stack);
                        bool fitted;
                        // AddItem runs inside the scope ChestRefusals.Hush opens, which is
                        // disposed right after the call.
                        using (ChestRefusals.Hush())
                            fitted = inventory.AddItem(item);
                        // The first refused stack ends this chest, and the rest goes on to the
                        // next chest in the order.
                        if (!fitted) break;
                        remaining -= stack;
                        delivered += stack;
                        added = true;
                    }
                    // Re-spreads the earlier landed count plus this delivery over every stack of
                    // the kind in the chest.
                    if (marking && delivered > 0) AssignLanded(inventory, sharedName, alreadyLanded + delivered);
                    if (added)
                    {
                        // The change notice, save and log happen only for a chest that actually
                        // took something.
                        inventory.Changed(false, false);
                        container.Save();
                        Diagnostics.Log($"Innangard[caravan]: {entry.Value - remaining} x {entry.Key} unloaded into " +
                                        $"{container.name} {container.m_nview.GetZDO().m_uid} (now holding " +
                                        $"{inventory.NrOfItems()} stack(s))" +
                                        (remaining > 0 ? $", {remaining} still owing" : string.Empty));
                    }
                }
                // Whatever no chest took is owed, and Write turns an empty owing set into the
                // empty string.
                if (remaining > 0) owing[entry.Key] = remaining;
            }
            return Write(owing);
        }

        // Which chest a goods send goes into first: one whose sort rule accepts the kind, then one with no
        // rule at all, then a trade chest, and last one whose rule does not accept it.
        private static int Welcome(Container container, string sharedName)
        {
            // Checked before the sort rules, so a trade chest ranks 2 even when its rule would
            // accept the kind.
            if (TradeChest.Is(container)) return 2;
            if (ChestSortRules.Accepts(container, sharedName)) return 0;
            if (!ChestSortRules.IsConfigured(container)) return 1;
            return 3;
        }

        /// <summary>
        /// Builds a fresh item from a prefab's item data, or returns null when the prefab has no
        /// ItemDrop.
        /// </summary>
        internal static ItemDrop.ItemData NewItem(GameObject prefab, int stack, int quality = 1)
        {
            ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            if (drop == null) return null;
            ItemDrop.ItemData item = drop.m_itemData.Clone();
            item.m_dropPrefab = prefab;
            // A stack below 1 becomes 1.
            item.m_stack = Mathf.Max(1, stack);
            // Kept within the levels the prefab allows.
            item.m_quality = Mathf.Clamp(quality, 1, Mathf.Max(1, item.m_shared.m_maxQuality));
            item.m_variant = 0;
            // Set after the quality, so the durability is full for the quality just chosen.
            item.m_durability = item.GetMaxDurability();
            // The world's tier at the moment it enters this world.
            item.m_worldLevel = Game.m_worldLevel;
            item.m_crafterID = 0L;
            item.m_crafterName = string.Empty;
            // Starts with empty custom data, so the only marks are those the caller adds.
            item.m_customData = new Dictionary<string, string>();
            item.m_equipped = false;
            return item;
        }

        // The rule that decides whether a thing may be carried at all: only plain items go — anything
        // upgraded, a variant, or carrying custom data other than the trade's own marks is refused.
        internal static bool Travels(ItemDrop.ItemData item)
        {
            // An item with no shared data or drop prefab cannot be named in a load, so it never
            // travels.
            if (item?.m_shared == null || item.m_dropPrefab == null) return false;
            if (item.m_quality > 1 || item.m_variant != 0) return false;
            // Null custom data counts as plain. Only the three trade keys are allowed, whatever
            // their values.
            if (item.m_customData != null)
                foreach (string key in item.m_customData.Keys)
                    if (key != "inn_landed" && key != "inn_sort_cargo" && key != "inn_farm_cargo") return false;
            return true;
        }

        // Folds the marked stacks sitting in a chest back into normal reach, clearing every trade mark.
        internal static int Restack(Container container)
        {
            // Returns the number of marked stacks handled, or 0 when the container has no
            // inventory.
            Inventory inventory = container != null ? container.GetInventory() : null;
            if (inventory == null) return 0;
            // A trade chest keeps its landed marks; those are settled rather than cleared.
            if (TradeChest.Is(container)) return SettleLanded(inventory) ? 1 : 0;
            List<ItemDrop.ItemData> marked = null;
            foreach (ItemDrop.ItemData item in inventory.GetAllItems())
                if (item?.m_customData != null && !item.m_equipped &&
                    (item.m_customData.ContainsKey("inn_landed") ||
                     item.m_customData.ContainsKey("inn_sort_cargo") ||
                     item.m_customData.ContainsKey("inn_farm_cargo")))
                    (marked ??= new List<ItemDrop.ItemData>()).Add(item);
            if (marked == null) return 0;
            foreach (ItemDrop.ItemData item in marked)
            {
                item.m_customData.Remove("inn_landed");
                item.m_customData.Remove("inn_sort_cargo");
                item.m_customData.Remove("inn_farm_cargo");
                // Stacks that cannot grow, because they are unstackable or already full, only lose
                // their marks and stay in place.
                if (item.m_shared.m_maxStackSize <= 1 || item.m_stack >= item.m_shared.m_maxStackSize) continue;
                // A partial stack is taken out and added back as a clone, so the inventory can
                // place it again now that its marks are gone. A refused re-add is only logged.
                ItemDrop.ItemData copy = item.Clone();
                inventory.RemoveItem(item);
                if (!inventory.AddItem(copy))
                    Diagnostics.Log(
                        $"Innangard[caravan]: {container.name} would not take back {copy.m_stack} x {copy.m_shared.m_name} while restacking");
            }
            inventory.Changed(false, false);
            Diagnostics.Log($"Innangard[caravan]: restacked {marked.Count} marked stack(s) in {container.name}");
            return marked.Count;
        }

        // How many units of a stack are landed: "#n" names a part of the stack, any other mark all of it.
        private static int LandedUnitsOf(ItemDrop.ItemData item)
        {
            // An item with no "inn_landed" key has no landed units.
            if (item?.m_customData == null || !item.m_customData.TryGetValue("inn_landed", out string mark)) return 0;
            // NumberStyles.None rejects signs and spaces, so "#-3" or "# 3" falls through to the
            // whole stack. A valid count is clamped to the stack, so "#30" on a stack of 20 counts
            // 20.
            if (mark != null && mark.Length > 1 && mark[0] == '#' &&
                int.TryParse(mark.Substring(1), NumberStyles.None, CultureInfo.InvariantCulture, out int units))
                return Mathf.Clamp(units, 0, item.m_stack);
            return item.m_stack;
        }

        /// <summary>
        /// Uses the invariant culture, so LandedUnitsOf always parses the mark back.
        /// </summary>
        private static string LandedMark(int units)
        {
            return "#" + units.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Sums the landed units of every stack with this shared name, equipped ones included.
        /// </summary>
        private static int LandedUnits(Inventory inside, string sharedName)
        {
            int units = 0;
            foreach (ItemDrop.ItemData item in inside.GetAllItems())
                if (item?.m_shared != null && item.m_shared.m_name == sharedName) units += LandedUnitsOf(item);
            return units;
        }

        // Re-marks every landed kind in an inventory so each stack carries exactly its landed share.
        internal static bool SettleLanded(Inventory inside)
        {
            // Gathers each shared name that has at least one landed mark, so kinds with no marks
            // are left alone.
            HashSet<string> kinds = null;
            foreach (ItemDrop.ItemData item in inside.GetAllItems())
                if (item?.m_shared != null && item.m_customData != null && item.m_customData.ContainsKey("inn_landed"))
                    (kinds ??= new HashSet<string>()).Add(item.m_shared.m_name);
            if (kinds == null) return false;
            bool changed = false;
            // Each kind's total is kept and only redistributed, and the result tells whether any
            // stack or mark changed.
            foreach (string kind in kinds) changed |= AssignLanded(inside, kind, LandedUnits(inside, kind));
            return changed;
        }

        // Spreads a number of landed units over the stacks of one kind, the most landed first, splitting a
        // stack that is only partly landed where there is a free slot for the rest.
        private static bool AssignLanded(Inventory inside, string sharedName, int units)
        {
            // Only unequipped stacks of the kind take part.
            List<ItemDrop.ItemData> stacks = new List<ItemDrop.ItemData>();
            foreach (ItemDrop.ItemData item in inside.GetAllItems())
                if (item?.m_shared != null && item.m_shared.m_name == sharedName && !item.m_equipped) stacks.Add(item);
            // Most landed first, so the units stay on the stacks that already carried marks.
            stacks.Sort((one, other) => LandedUnitsOf(other).CompareTo(LandedUnitsOf(one)));
            bool changed = false;
            foreach (ItemDrop.ItemData item in stacks)
            {
                // Gives each stack as much of the remaining total as it holds. For example, 70
                // units over stacks of 50 and 40 gives 50 and then 20.
                int share = Mathf.Min(units, item.m_stack);
                units -= share;
                if (share <= 0)
                {
                    // Once the total runs out, later stacks lose their mark, and that counts as a
                    // change only if a mark was removed.
                    changed |= item.m_customData != null && item.m_customData.Remove("inn_landed");
                    continue;
                }
                if (share < item.m_stack)
                {
                    // With no free slot, the stack stays whole and carries a "#share" mark naming
                    // only part of it.
                    Vector2i slot = inside.FindEmptySlot(false);
                    if (slot.x >= 0)
                    {
                        ItemDrop.ItemData rest = item.Clone();
                        rest.m_stack = item.m_stack - share;
                        rest.m_customData.Remove("inn_landed");
                        rest.m_gridPos = slot;
                        rest.m_equipped = false;
                        item.m_stack = share;
                        // The rest is placed straight at the found slot, as its own stack with no
                        // mark.
                        inside.m_inventory.Add(rest);
                        changed = true;
                        Diagnostics.Log($"Innangard[caravan]: split {rest.m_stack} x {sharedName} off a landed stack of {share} on the dock");
                    }
                }
                string mark = LandedMark(share);
                if (item.m_customData == null) item.m_customData = new Dictionary<string, string>();
                // The mark is rewritten only when it differs, so "changed" reports real edits.
                if (!item.m_customData.TryGetValue("inn_landed", out string was) || was != mark)
                {
                    item.m_customData["inn_landed"] = mark;
                    changed = true;
                }
            }
            // Merging runs after every stack has its share, and Changed is called once at the end
            // for both.
            changed |= MergeLanded(inside, sharedName);
            if (changed) inside.Changed(false, false);
            return changed;
        }

        // Folds wholly landed stacks of one kind together where they differ in nothing but the mark.
        private static bool MergeLanded(Inventory inside, string sharedName)
        {
            // Only stackable, unequipped stacks that are wholly landed can merge.
            List<ItemDrop.ItemData> whole = new List<ItemDrop.ItemData>();
            foreach (ItemDrop.ItemData item in inside.GetAllItems())
                if (item?.m_shared != null && item.m_shared.m_name == sharedName && !item.m_equipped &&
                    item.m_shared.m_maxStackSize > 1 && LandedUnitsOf(item) > 0 && LandedUnitsOf(item) == item.m_stack)
                    whole.Add(item);
            bool merged = false;
            // Each earlier stack fills from later ones up to the max stack size. For example, with
            // a max of 50, stacks of 30 and 30 become 50 ("#50") and 10 ("#10").
            for (int into = 0; into < whole.Count; into++)
            {
                ItemDrop.ItemData target = whole[into];
                // Skips a stack that was emptied as a source on an earlier pass and is already out
                // of the inventory.
                if (target.m_stack <= 0) continue;
                for (int from = into + 1; from < whole.Count && target.m_stack < target.m_shared.m_maxStackSize; from++)
                {
                    ItemDrop.ItemData source = whole[from];
                    if (source.m_stack <= 0 || !SameButLanded(target, source)) continue;
                    int moved = Mathf.Min(source.m_stack, target.m_shared.m_maxStackSize - target.m_stack);
                    target.m_stack += moved;
                    source.m_stack -= moved;
                    target.m_customData["inn_landed"] = LandedMark(target.m_stack);
                    if (source.m_stack > 0) source.m_customData["inn_landed"] = LandedMark(source.m_stack);
                    else inside.m_inventory.Remove(source);
                    merged = true;
                }
            }
            if (merged) Diagnostics.Log($"Innangard[caravan]: merged landed stacks of {sharedName} on the dock");
            return merged;
        }

        /// <summary>
        /// Both items come from MergeLanded with landed marks, so both have custom data; the shared
        /// name already matched there.
        /// </summary>
        private static bool SameButLanded(ItemDrop.ItemData one, ItemDrop.ItemData other)
        {
            if (one.m_quality != other.m_quality || one.m_variant != other.m_variant ||
                !Mathf.Approximately(one.m_worldLevel, other.m_worldLevel))
                return false;
            int matched = 0;
            foreach (KeyValuePair<string, string> entry in one.m_customData)
            {
                if (entry.Key == "inn_landed") continue;
                // Every key of the first item other than the mark must appear in the second with
                // the same value.
                if (!other.m_customData.TryGetValue(entry.Key, out string value) || value != entry.Value) return false;
                matched++;
            }
            // The count check stops the second item from having extra keys that the first lacks.
            return matched == other.m_customData.Count - (other.m_customData.ContainsKey("inn_landed") ? 1 : 0);
        }

        // Takes the wanted goods out of the chests this peer can win, and returns how much of each was taken.
        // Landed units are only taken when asked.
        internal static Dictionary<string, int> Collect(
            Dictionary<string, int> wanted, List<Container> chests, bool landedToo = false)
        {
            // A null wanted set or chest list gives an empty result.
            Dictionary<string, int> collected = new Dictionary<string, int>();
            if (wanted == null || chests == null) return collected;
            foreach (KeyValuePair<string, int> need in wanted)
            {
                // Chests are tried in the given order, and a want of zero or less takes nothing.
                int remaining = need.Value;
                foreach (Container container in chests)
                {
                    Inventory inventory = container != null ? container.GetInventory() : null;
                    // Chests this peer cannot win are skipped, so the result can fall short of the
                    // want.
                    if (inventory == null || remaining <= 0 || container.m_nview == null || !Ownership.Take(container.m_nview)) continue;
                    // A trade chest's landed marks are settled before anything is taken out of it.
                    bool changed = TradeChest.Is(container) && SettleLanded(inventory);
                    // Iterates over a copy, since RemoveItem changes the inventory's own list.
                    foreach (ItemDrop.ItemData item in new List<ItemDrop.ItemData>(inventory.GetAllItems()))
                    {
                        if (remaining <= 0) break;
                        // Matches by drop prefab name, the same key that loads use.
                        if (item?.m_dropPrefab == null || item.m_dropPrefab.name != need.Key) continue;
                        // Stacks that Caravan.IsLanded judges landed are left unless the caller
                        // asks for them.
                        if (!landedToo && Caravan.IsLanded(item)) continue;
                        if (!Travels(item)) continue;
                        int take = Mathf.Min(item.m_stack, remaining);
                        // Removes only what is still needed, so a larger stack stays partly in the
                        // chest.
                        inventory.RemoveItem(item, take);
                        remaining -= take;
                        changed = true;
                    }
                    if (changed)
                    {
                        inventory.Changed(false, false);
                        container.Save();
                    }
                }
                // Only prefabs with something taken appear in the result.
                int taken = need.Value - remaining;
                if (taken > 0) collected[need.Key] = taken;
            }
            return collected;
        }

        // How many units of a prefab that may travel the chests hold.
        internal static int Held(string prefabName, List<Container> chests)
        {
            // Reads without winning ownership and counts landed stacks too, so the result can be
            // more than Collect without landedToo would take.
            int held = 0;
            if (chests == null) return held;
            foreach (Container container in chests)
            {
                Inventory inventory = container != null ? container.GetInventory() : null;
                if (inventory == null) continue;
                foreach (ItemDrop.ItemData item in inventory.GetAllItems())
                    if (item?.m_dropPrefab != null && item.m_dropPrefab.name == prefabName && Travels(item))
                        held += item.m_stack;
            }
            return held;
        }

        /// <summary>
        /// Shared cache of per-unit weights, filled only with weights WeightOf actually found;
        /// names compare ordinally.
        /// </summary>
        private static readonly Dictionary<string, float> WeightByPrefab = new Dictionary<string, float>(StringComparer.Ordinal);
    }
}
