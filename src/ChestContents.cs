/*
 * Caches a count of each chest's contents and recounts only when the chest's revision or its
 * number of item entries differs from the stamps on the last count. Of is the only entry point: it
 * drops destroyed chests at most every 30 seconds, returns the cached Summary when both stamps
 * match, and otherwise recounts into that same Summary object, so anyone holding it sees the new
 * numbers. Summary keeps a total stack count for every item and a slot count for sortable ones,
 * and Dominates uses these to decide what a chest reads as being for.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Innangard
{
    // What a chest holds, counted again only when its contents have changed,
    // not on every look at it.
    internal static class ChestContents
    {
        /// <summary>
        /// Unscaled seconds before the next prune; it starts at zero, so the first call prunes.
        /// </summary>
        private static float _nextPrune;
        private static readonly Dictionary<Container, Summary> Known = new Dictionary<Container, Summary>();
        /// <summary>
        /// Scratch list reused between prunes, because Known cannot have keys removed while it is
        /// being enumerated.
        /// </summary>
        private static readonly List<Container> Gone = new List<Container>();

        internal static Summary Of(Container container)
        {
            Inventory inventory = container?.GetInventory();
            if (inventory == null) return null;
            PruneNow();

            uint revision = container.m_lastRevision;
            // This counts item entries, not capacity, so adding or removing a stack also forces a
            // recount.
            int slots = inventory.m_inventory.Count;
            Summary summary;
            if (Known.TryGetValue(container, out summary) && summary.Revision == revision && summary.Slots == slots)
                return summary;
            // A stale Summary is recounted in place; a new one is created only for a chest seen
            // for the first time.
            if (summary == null)
            {
                summary = new Summary();
                Known[container] = summary;
            }
            Count(inventory, summary);
            summary.Revision = revision;
            summary.Slots = slots;
            return summary;
        }

        private static void Count(Inventory inventory, Summary summary)
        {
            // Clearing is required because the Summary object is reused across recounts.
            summary.SortableSlots.Clear();
            summary.Counts.Clear();
            summary.UsedSortable = 0;
            summary.MostSlotsOfOne = 0;
            foreach (ItemDrop.ItemData item in inventory.GetAllItems())
            {
                if (item?.m_shared == null) continue;
                string name = item.m_shared.m_name;
                // A stack of zero adds nothing to Counts, but a sortable item in that slot still
                // counts as a used slot.
                if (item.m_stack > 0)
                {
                    int total;
                    summary.Counts.TryGetValue(name, out total);
                    summary.Counts[name] = total + item.m_stack;
                }
                // Items that are not sortable appear only in Counts and never affect Dominates.
                if (!ChestSortRules.IsSortable(item)) continue;

                summary.UsedSortable++;
                int slotsOfThis;
                summary.SortableSlots.TryGetValue(name, out slotsOfThis);
                slotsOfThis++;
                summary.SortableSlots[name] = slotsOfThis;
                // MostSlotsOfOne is the largest slot count held by any single sortable name, which
                // Dominates compares against.
                if (slotsOfThis > summary.MostSlotsOfOne) summary.MostSlotsOfOne = slotsOfThis;
            }
        }

        // Chests that have been destroyed are dropped every half minute.
        private static void PruneNow()
        {
            // Uses unscaled time, so pausing or slowing the game does not stretch the interval.
            if (Time.unscaledTime < _nextPrune) return;
            _nextPrune = Time.unscaledTime + 30f;

            Gone.Clear();
            foreach (Container chest in Known.Keys)
                if (chest == null) Gone.Add(chest);
            foreach (Container chest in Gone)
                Known.Remove(chest);
            Gone.Clear();
        }

        internal sealed class Summary
        {
            internal uint Revision;
            internal int Slots;
            internal int UsedSortable;
            internal int MostSlotsOfOne;
            internal readonly Dictionary<string, int> SortableSlots = new Dictionary<string, int>(StringComparer.Ordinal);
            internal readonly Dictionary<string, int> Counts = new Dictionary<string, int>(StringComparer.Ordinal);

            internal int Count(string sharedName)
            {
                int total;
                return Counts.TryGetValue(sharedName, out total) ? total : 0;
            }

            // Whether the chest reads as being for this item: an empty chest
            // reads as being for anything, otherwise the item must take more
            // than one slot or no other item may take more slots than it.
            internal bool Dominates(string sharedName)
            {
                if (UsedSortable == 0) return true;
                int slots;
                SortableSlots.TryGetValue(sharedName, out slots);
                if (slots == 0) return false;
                // With 3 slots of wood and 1 of stone, wood reads as the chest's item and stone
                // does not; with one slot each of two items, both do.
                return slots > 1 || MostSlotsOfOne <= slots;
            }
        }
    }
}
