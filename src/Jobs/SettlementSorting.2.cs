using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Innangard.Jobs
{
    /// <summary>
    /// Chest-to-chest movement that leaves the people where they are.
    ///
    /// <para>A configured share of a settlement's sorting moves is done
    /// directly from one chest into another; the rest are still walked by
    /// settlers. Which items, which chests and how much are decided by the
    /// caller; only the walking is skipped.</para>
    /// </summary>
    internal static class SettlementSorting
    {
        /// <summary>
        /// Share of chest-to-chest moves done directly, over the long run;
        /// 0.8 when the setting is not there.
        /// </summary>
        private static float Share
        {
            get
            {
                // A missing setting means 0.8. Any value outside the range is clamped to between 0
                // and 1.
                return InnConfig.SortingByTheBooks == null
                    ? 0.8f : Mathf.Clamp01(InnConfig.SortingByTheBooks.Value);
            }
        }

        /// <summary>
        /// Try to move by the books. True when at least one unit moved
        /// chest-to-chest with no settler in between. False falls through to
        /// the walking move.
        /// </summary>
        internal static bool TakeIt(SettlerController s, Container from, Container into,
            string sharedName, int amount)
        {
            if (s == null || from == null || into == null || amount <= 0 || string.IsNullOrEmpty(sharedName))
                return false;

            // The fraction is carried over the long run, not per pass.
            SettlementSorting.Ledger ledger = LedgerFor(s.SettlementOwnerId);
            // Example: with a share of 0.8, 70 units by the books and 30 on foot (70%) is behind,
            // so this move goes direct.
            if (!BooksAreBehind(ledger)) return false;

            // Moves at most one stack. A larger amount is only partly carried, and the ledger
            // records what actually moved.
            int carried = Move(from, into, sharedName, amount);
            if (carried <= 0) return false;

            // The ledger counts units, not touches, and only a move that
            // happened counts.
            ledger.ByTheBooks += carried;
            Report(s, ledger, moved: carried, sharedName, into);
            return true;
        }

        /// <summary>
        /// What the walking move did instead, counted against the same
        /// ledger, so the share holds over time.
        /// </summary>
        internal static void Walked(SettlerController s, int amount)
        {
            // Zero or negative amounts are ignored, so the ledger only counts units that really
            // moved.
            if (s != null && amount > 0) LedgerFor(s.SettlementOwnerId).OnFoot += amount;
        }

        /// <summary>One account per settlement, kept for the whole session.</summary>
        private sealed class Ledger
        {
            internal long ByTheBooks;
            internal long OnFoot;
            internal float NextReport;
        }

        /// <summary>Ledger per settlement owner.</summary>
        private static readonly Dictionary<long, Ledger> Ledgers =
            new Dictionary<long, Ledger>();

        private static Ledger LedgerFor(long owner)
        {
            Ledger ledger;
            if (!Ledgers.TryGetValue(owner, out ledger))
            {
                ledger = new Ledger();
                // Ledgers are never removed, so counts stay for every owner seen during the
                // session.
                Ledgers[owner] = ledger;
            }
            return ledger;
        }

        /// <summary>
        /// Whether the direct moves are behind their share, so the next move
        /// should be done by the books.
        /// </summary>
        private static bool BooksAreBehind(Ledger ledger)
        {
            float share = Share;
            if (share <= 0f) return false;
            if (share >= 1f) return true;
            long total = ledger.ByTheBooks + ledger.OnFoot;
            // With nothing counted yet, any share above 0 starts with a direct move.
            if (total <= 0) return true; // first move since load
            return (float)ledger.ByTheBooks / total < share;
        }

        private static int Move(Container from, Container into, string sharedName, int amount)
        {
            if (SettlementStorage.InUse(from) || SettlementStorage.InUse(into)
                || from.m_nview == null || into.m_nview == null
                || !from.m_nview.IsValid() || !into.m_nview.IsValid())
            {
                return 0;
            }

            Inventory source = from.GetInventory();
            Inventory destination = into.GetInventory();
            if (source == null || destination == null) return 0;

            ItemDrop.ItemData item = source.GetAllItems().FirstOrDefault(
                i => i != null && i.m_stack > 0 && !i.m_equipped && i.m_shared.m_name == sharedName);
            if (item == null) return 0;

            // Room is partial stacks of this item plus empty slots counted as full stacks. The
            // move is still limited to one max stack.
            int roomInTarget = destination.FindFreeStackSpace(sharedName, item.m_worldLevel)
                + destination.GetEmptySlots() * item.m_shared.m_maxStackSize;
            int count = Mathf.Min(Mathf.Min(amount, item.m_stack), Mathf.Min(roomInTarget, item.m_shared.m_maxStackSize));
            if (count <= 0) return 0;

            // Ownership of both chests is needed before either inventory is changed.
            if (!Ownership.Take(from.m_nview) || !Ownership.Take(into.m_nview)) return 0;

            ItemDrop.ItemData clone = item.Clone();
            clone.m_stack = count;
            clone.m_equipped = false;
            // The clone is added before the source is reduced, so items are briefly in both chests
            // rather than in neither.
            if (!destination.CanAddItem(clone, count) || !destination.AddItem(clone)) return 0;

            if (!source.RemoveItem(item, count))
            {
                // The source could not give the items up: undo the add.
                destination.RemoveItem(sharedName, count, -1, true);
                return 0;
            }
            // Both inventories are marked changed only after a move has fully succeeded.
            source.Changed(false, false);
            destination.Changed(false, false);
            return count;
        }

        private static void Report(
            SettlerController s, Ledger ledger, int moved, string sharedName, Container into)
        {
            if (Time.time < ledger.NextReport) return;
            ledger.NextReport = Time.time + 30f;
            long total = ledger.ByTheBooks + ledger.OnFoot;
            // Example: 70 by the books and 30 on foot gives 70%.
            int percent = total > 0 ? Mathf.RoundToInt(100f * ledger.ByTheBooks / total) : 0;
            Diagnostics.Log($"Innangard[sorting]: the books moved {moved} x {sharedName} into " +
                $"{into.name} without sending {s.PanelName} out; {ledger.ByTheBooks} by the " +
                $"books and {ledger.OnFoot} carried so far ({percent}%)");
        }
    }
}
