using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Innangard
{
    /// <summary>
    /// What a chest is actually holding, counted properly and counted once
    /// </summary>
    ///
    /// <remarks>
    /// Every item is counted by its name. The count keeps two things: the total amount held,
    /// and how many slots each sortable item takes. The result is cached by the chest's
    /// revision and slot count, so a chest that has not changed is not walked again.
    /// </remarks>
    internal static class ChestContents
    {
        /// <summary>
        /// What ONE chest holds
        /// </summary>
        internal sealed class Summary
        {
            // Slots taken per item name, sortable items only.
            internal readonly Dictionary<string, int> SortableSlots =
                new Dictionary<string, int>(StringComparer.Ordinal);

            // The total held per item name; stacks that are not positive are skipped.
            internal readonly Dictionary<string, int> Counts = new Dictionary<string, int>(StringComparer.Ordinal);

            internal uint Revision;
            internal int Slots;
            internal int UsedSortable;
            internal int MostSlotsOfOne;

            internal int Count(string sharedName) => Counts.TryGetValue(sharedName, out int amount) ? amount : 0;

            /// <summary>
            /// True when the chest holds nothing sortable. It is also true when the item takes more
            /// than one slot, or at least as many slots as any other item.
            /// </summary>
            internal bool Dominates(string sharedName)
            {
                // An empty chest (nothing sortable in it) claims every item, which is why an
                // unmarked empty chest takes anything.
                if (UsedSortable == 0) return true;

                SortableSlots.TryGetValue(sharedName, out int has);
                // An item not present loses, even when every other item has a single slot.
                if (has == 0) return false;

                // For example, with slots {wood:1, stone:3}, stone dominates (3 > 1). Wood does
                // not (1 < 3). With all counts at 1, every item dominates.
                return has > 1 || MostSlotsOfOne <= has;
            }
        }

        private static readonly Dictionary<Container, Summary> Known = new Dictionary<Container, Summary>();

        /// <summary>
        /// Destroyed chests found by the sweep, removed from the cache afterwards.
        /// </summary>
        private static readonly List<Container> Gone = new List<Container>();

        /// <summary>
        /// This starts at 0, so the first lookup always prunes.
        /// </summary>
        private static float _nextPrune;

        /// <summary>What this chest is holding, or null if it has no inventory</summary>
        internal static Summary Of(Container container)
        {
            Inventory inventory = container?.GetInventory();
            if (inventory == null) return null;

            PruneNow();

            uint revision = container.m_lastRevision;
            // The slot count is part of the cache key alongside the revision, so a change in slot
            // count is never served stale.
            int slots = inventory.m_inventory.Count;

            if (Known.TryGetValue(container, out Summary summary) && summary.Revision == revision && summary.Slots == slots)
                return summary;

            // The existing Summary object is reused and refilled in place. Anyone holding a
            // reference sees the new counts.
            if (summary == null)
            {
                summary = new Summary();
                Known[container] = summary;
            }

            // The revision and slot count are stamped only after counting. Their values are read
            // before counting, so a change made during the count forces a recount next time.
            Count(inventory, summary);
            summary.Revision = revision;
            summary.Slots = slots;

            return summary;
        }

        /// <summary>
        /// Counts the slots into <paramref name="summary"/> - every item, and what is SORTABLE.
        /// </summary>
        private static void Count(Inventory inventory, Summary summary)
        {
            summary.SortableSlots.Clear();
            summary.Counts.Clear();
            summary.UsedSortable = 0;
            summary.MostSlotsOfOne = 0;

            foreach (ItemDrop.ItemData item in inventory.GetAllItems())
            {
                if (item?.m_shared == null) continue;
                string name = item.m_shared.m_name;

                // Counts include unsortable items. SortableSlots and UsedSortable include only
                // sortable ones, so the two can disagree.
                if (item.m_stack > 0)
                {
                    summary.Counts.TryGetValue(name, out int whole);
                    summary.Counts[name] = whole + item.m_stack;
                }

                if (!ChestSortRules.IsSortable(item)) continue;

                // This counts slots, not items. Three partial stacks of one item count 3 toward
                // Dominates.
                summary.UsedSortable++;
                summary.SortableSlots.TryGetValue(name, out int has);
                has++;
                summary.SortableSlots[name] = has;
                if (has > summary.MostSlotsOfOne) summary.MostSlotsOfOne = has;
            }
        }

        /// <summary>
        /// Drops the cache entries whose chest has since been destroyed, at most every 30 seconds.
        /// </summary>
        private static void PruneNow()
        {
            // Unscaled time keeps pruning going while the game is paused or slowed.
            if (Time.unscaledTime < _nextPrune) return;
            _nextPrune = Time.unscaledTime + 30f;

            Gone.Clear();
            // Destroyed Unity objects compare equal to null but remain valid dictionary keys. They
            // are collected first because the dictionary cannot be changed while it is being
            // enumerated.
            foreach (Container held in Known.Keys)
                if (held == null) Gone.Add(held);

            foreach (Container gone in Gone)
                Known.Remove(gone);

            Gone.Clear();
        }
    }
}
