using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace Innangard.Trade
{
    // What a caravan carries, and what it asks for when it leaves.
    // One encoding for wagons, pole wagons, and boats: 'prefab:count;prefab:count'.
    // Prefab names, because prefab names are what the game keeps.
    internal static class TradeGoods
    {
        /// <summary>
        /// How much load one settler carries: the configured value, or 40
        /// when the setting is not there.
        /// </summary>
        internal static float PerSettler
        {
            get
            {
                // A missing setting falls back to 40 rather than failing.
                return InnConfig.CaravanCapacityPerSettler == null ? 40f : InnConfig.CaravanCapacityPerSettler.Value;
            }
        }

        internal static string Write(IEnumerable<KeyValuePair<string, int>> load)
        {
            List<string> parts = new List<string>();
            foreach (KeyValuePair<string, int> entry in load)
            {
                // Empty prefab names and counts of zero or below are dropped, so they never come
                // back from Read.
                if (string.IsNullOrEmpty(entry.Key) || entry.Value <= 0) continue;
                parts.Add(entry.Key + ":" + entry.Value);
            }
            return string.Join(";", parts);
        }

        internal static Dictionary<string, int> Read(string written)
        {
            Dictionary<string, int> load = new Dictionary<string, int>();
            if (string.IsNullOrEmpty(written)) return load;
            foreach (string part in written.Split(';'))
            {
                // The last colon splits name from count, so a prefab name that holds a colon still
                // reads whole.
                int split = part.LastIndexOf(':');
                int count;
                // Parts with no name, an unreadable count or a count of zero or less are skipped
                // without failing the whole read.
                if (split <= 0 || !int.TryParse(part.Substring(split + 1), out count) || count <= 0) continue;
                string prefab = part.Substring(0, split);
                // 'iron:4;iron:3' is legal: repeats of a prefab add up.
                int held;
                load.TryGetValue(prefab, out held);
                load[prefab] = held + count;
            }
            return load;
        }

        internal static int Total(Dictionary<string, int> load)
        {
            int checksum = 0;
            foreach (int count in load.Values) checksum += count;
            return checksum;
        }

        /// <summary>
        /// What a caravan still owes, put into the chests that can take it.
        /// Returns what could not be placed, in the same encoding.
        /// </summary>
        /// <param name="landed">
        /// Whether the placed stacks are marked as landed cargo.
        /// </param>
        internal static string Deliver(string written, List<Container> chests, bool landed = true)
        {
            Dictionary<string, int> load = Read(written);
            // With nothing to place or nowhere to place it, the input comes back unchanged, so
            // nothing owed is lost.
            if (load.Count == 0 || chests == null || chests.Count == 0 || ObjectDB.instance == null) return written;

            Dictionary<string, int> unable = new Dictionary<string, int>();
            foreach (KeyValuePair<string, int> entry in load)
            {
                int remaining = entry.Value;
                GameObject prefab = ObjectDB.instance.GetItemPrefab(entry.Key);
                ItemDrop drop = prefab == null ? null : prefab.GetComponent<ItemDrop>();
                if (drop == null)
                {
                    // What cannot be recognised stays owed rather than being
                    // destroyed.
                    unable[entry.Key] = remaining;
                    continue;
                }
                string sharedName = drop.m_itemData.m_shared.m_name;

                // Chests that welcome the item are tried first.
                List<Container> ordered = new List<Container>(chests);
                // Sorting a copy keeps the caller's chest order untouched; equal ranks have no
                // fixed order among themselves.
                ordered.Sort((Container one, Container other) =>
                    Welcome(one, sharedName).CompareTo(Welcome(other, sharedName)));

                foreach (Container container in ordered)
                {
                    Inventory inventory = container == null ? null : container.GetInventory();
                    if (inventory == null || remaining <= 0) continue;
                    // A chest this peer cannot take is skipped.
                    if (container.m_nview == null || !Ownership.Take(container.m_nview))
                    {
                        Diagnostics.Log("Innangard[caravan]: " + container.name + " would not come into this "
                            + "peer's hands; " + remaining + " x " + entry.Key + " is kept on the books rather "
                            + "than written into a chest that will not keep it");
                        continue;
                    }

                    bool placed = false;
                    while (remaining > 0)
                    {
                        // Stacks are never larger than the item's own limit, and a limit of zero
                        // is treated as one. 100 at a limit of 50 goes in as two stacks.
                        int stack = Mathf.Min(remaining, Mathf.Max(1, drop.m_itemData.m_shared.m_maxStackSize));
                        ItemDrop.ItemData item = drop.m_itemData.Clone();
                        // AddItem never sets these, so they are set here.
                        item.m_dropPrefab = prefab;
                        item.m_stack = stack;
                        item.m_worldLevel = Game.m_worldLevel;
                        // Marks the stack as landed cargo.
                        if (landed) item.m_customData["inn_landed"] = "1";
                        // A full chest stops this item's loop, and the rest is tried in the next
                        // chest.
                        if (!inventory.AddItem(item)) break;
                        remaining -= stack;
                        placed = true;
                    }
                    if (placed)
                    {
                        inventory.Changed(false, false);
                        container.Save();
                        // The amount logged is everything placed for this prefab so far, across
                        // all chests, not only this one.
                        Diagnostics.Log("Innangard[caravan]: " + (load[entry.Key] - remaining) + " x " + entry.Key
                            + $" unloaded into {container.name} {container.m_nview.GetZDO().m_uid} " +
                            $"(now holding {inventory.NrOfItems()} stack(s))" + (remaining > 0
                                ? $", {remaining} still owing"
                                : string.Empty));
                    }
                }
                // Anything left after every chest is owed again and returned in the written form.
                if (remaining > 0) unable[entry.Key] = remaining;
            }
            return Write(unable);
        }

        // Lower sorts first: a sort rule that accepts the item, then chests
        // without a rule, then the trade chest, then chests that want other things.
        private static int Welcome(Container container, string sharedName)
        {
            // The trade chest is checked before sort rules, so it ranks 2 even if a rule would
            // accept the item.
            if (TradeChest.Is(container)) return 2;
            if (ChestSortRules.Accepts(container, sharedName)) return 0;
            if (!ChestSortRules.IsConfigured(container)) return 1;
            return 3;
        }

        /// <summary>
        /// What a departing caravan needs, taken from the chests it departs from.
        /// Returns how much of each prefab was taken.
        /// </summary>
        internal static Dictionary<string, int> Collect(Dictionary<string, int> wanted, List<Container> chests)
        {
            Dictionary<string, int> unmet = new Dictionary<string, int>();
            if (wanted == null || chests == null) return unmet;

            foreach (KeyValuePair<string, int> entry in wanted)
            {
                int remaining = entry.Value;
                foreach (Container container in chests)
                {
                    Inventory inventory = container == null ? null : container.GetInventory();
                    if (inventory == null || remaining <= 0) continue;
                    // Only chests this peer can take are taken from.
                    if (container.m_nview == null || !Ownership.Take(container.m_nview)) continue;
                    bool changed = false;
                    // Snapshot first: RemoveItem reshuffles the underlying list.
                    foreach (ItemDrop.ItemData item in new List<ItemDrop.ItemData>(inventory.GetAllItems()))
                    {
                        if (remaining <= 0) break;
                        // Items are matched by prefab name, the same key the written load uses.
                        if (item == null || item.m_dropPrefab == null || item.m_dropPrefab.name != entry.Key) continue;
                        // Landed cargo is left where it is.
                        if (Caravan.IsLanded(item)) continue;
                        // A stack larger than what is still wanted is only partly taken.
                        int take = Mathf.Min(item.m_stack, remaining);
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
                int met = entry.Value - remaining;
                // Only prefabs of which something was taken appear, holding the amount taken, not
                // the shortfall.
                if (met > 0) unmet[entry.Key] = met;
            }
            return unmet;
        }

        internal static int Held(string prefabName, List<Container> chests)
        {
            int held = 0;
            if (chests == null) return held;
            foreach (Container container in chests)
            {
                Inventory inventory = container == null ? null : container.GetInventory();
                if (inventory == null) continue;
                foreach (ItemDrop.ItemData item in inventory.GetAllItems())
                {
                    // Landed cargo is counted here too, although Collect will not take it.
                    if (item != null && item.m_dropPrefab != null && item.m_dropPrefab.name == prefabName)
                        held += item.m_stack;
                }
            }
            return held;
        }
    }
}
