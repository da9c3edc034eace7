using System.Collections.Generic;
using System.Linq;
using Innangard.Trade;
using UnityEngine;

namespace Innangard.Jobs
{
    /// <summary>
    /// Part of the sorting between a settlement's chests is done straight by the books, without a settler walking it;
    /// the rest is left to be carried on foot.
    /// </summary>
    internal static class SettlementSorting
    {
        /// <summary>How much of what is sorted is moved by the books when no setting is present.</summary>
        private const float DefaultShare = 0.8f;
        /// <summary>
        /// A missing setting means 0.8; a set value is clamped to 0..1.
        /// </summary>
        private static float Share => InnConfig.SortingByTheBooks == null ? DefaultShare : Mathf.Clamp01(InnConfig.SortingByTheBooks.Value);

        /// <summary>One settlement's tally, answerable to <see cref="Share"/>.</summary>
        private sealed class Ledger { internal long ByTheBooks; internal long OnFoot; internal float NextReport; }
        /// <summary>
        /// One tally per settlement owner id, made on first use and kept from then on.
        /// </summary>
        private static readonly Dictionary<long, Ledger> Ledgers = new Dictionary<long, Ledger>();

        /// <summary>
        /// One heap's spare of an ingredient into a stack of it elsewhere, by putting that stack's pieces straight into theirs and
        /// taking them off the one they left, with nobody having carried anything. False if the books are already ahead of their
        /// share, or nothing could be moved.
        /// </summary>
        internal static bool TakeIt(SettlerController s, Container from, Container into, string sharedName, int amount)
        {
            if (s == null || !from || !into || amount <= 0 || string.IsNullOrEmpty(sharedName)) return false;
            var ledger = LedgerFor(s.SettlementOwnerId);
            // Checked before moving, so one move can take the books past their share by up to a
            // stack.
            if (!BooksAreBehind(ledger)) return false;                                // a share is kept for the hands

            int moved = Move(from, into, sharedName, amount);
            if (moved <= 0) return false;                                             // the indexer was wrong, or they filled in the meantime

            ledger.ByTheBooks += moved;
            Report(s, ledger, moved, sharedName, into);
            return true;
        }

        /// <summary>A carry made on foot, counted in the settlement's tally.</summary>
        internal static void Walked(SettlerController s, int amount)
        {
            if (s != null && amount > 0) LedgerFor(s.SettlementOwnerId).OnFoot += amount;
        }

        private static Ledger LedgerFor(long owner) => 
            Ledgers.TryGetValue(owner, out var ledger) ? ledger : Ledgers[owner] = new Ledger();

        /// <summary>
        /// A share of 0 never moves by the books and 1 always does. An empty tally lets the first
        /// move through. With 0.8, a tally of 80 by the books and 20 on foot is refused. One more
        /// item walked makes it 80 of 101 and lets the next move through.
        /// </summary>
        private static bool BooksAreBehind(Ledger ledger)
        {
            var share = Share;
            if (share <= 0f) return false;
            if (share >= 1f) return true;
            long total = ledger.ByTheBooks + ledger.OnFoot;
            return total <= 0L || ledger.ByTheBooks / (float)total < share;
        }

        private static int Move(Container from, Container into, string sharedName, int amount)
        {
            if (SettlementStorage.InUse(from) || SettlementStorage.InUse(into) || !from.m_nview || !into.m_nview || !from.m_nview.IsValid() || !into.m_nview.IsValid()) return 0;
            var a = from.GetInventory(); var b = into.GetInventory();
            if (a == null || b == null) return 0;

            // Only the first matching unequipped stack is moved per call.
            var piece = a.GetAllItems().FirstOrDefault(i => i != null && i.m_stack > 0 && !i.m_equipped && i.m_shared.m_name == sharedName);
            if (piece == null) return 0;

            // What the other will take of it, worked out the way they will divide it: into the stacks that are already
            // there first, then into the empty slots a whole stack of the same kind lays down.
            int toFill = b.FindFreeStackSpace(sharedName, piece.m_worldLevel) + b.GetEmptySlots() * piece.m_shared.m_maxStackSize;
            // Capped at one full stack. With an amount of 60, a stack of 30, room for 110 and a
            // max of 50, count is 30.
            int count = Mathf.Min(Mathf.Min(amount, piece.m_stack), Mathf.Min(toFill, piece.m_shared.m_maxStackSize));
            if (count <= 0) return 0;

            // Both chests must be ours before either is changed.
            if (!Ownership.Take(from.m_nview) || !Ownership.Take(into.m_nview)) return 0;
            // A copy goes in first; the original is reduced only after the add has succeeded.
            var moving = piece.Clone(); 
            moving.m_stack = count; 
            moving.m_equipped = false;
            if (ChestRefusals.Refused(into, sharedName) || !b.CanAddItem(moving, count)) return 0;

            bool took;
            using (ChestRefusals.Hush()) took = b.AddItem(moving);
            if (!took) { ChestRefusals.Note(into, sharedName); return 0; }      // remembered, so the next walk to this store is spared
            if (!a.RemoveItem(piece, count)) { b.RemoveItem(sharedName, count); return 0; }   // take back the copy
            // Both sides are marked changed only once the move is complete.
            a.Changed();
            b.Changed();
            return count;
        }

        private static void Report(SettlerController s, Ledger ledger, int moved, string sharedName, Container into)
        {
            if (Time.time < ledger.NextReport) return;
            // At most one line per settlement every 30 s, and the first move always reports. 80 by
            // the books of 100 shows 80%.
            ledger.NextReport = Time.time + 30f;
            long total = ledger.ByTheBooks + ledger.OnFoot;
            int percent = total > 0L ? Mathf.RoundToInt(100f * ledger.ByTheBooks / total) : 0;
            Diagnostics.Log(
                $"Innangard[sorting]: the books moved {moved} x {sharedName} into {into.name} without sending {s.PanelName} out; " +
                $"{ledger.ByTheBooks} by the books and {ledger.OnFoot} carried so far ({percent}%)");
        }
    }
}
