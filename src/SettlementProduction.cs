using System;
using System.Collections.Generic;
using UnityEngine;

namespace Innangard
{
    /// <summary>
    /// The settler-side reads of the settlement ledger: how much of a shared item the work
    /// should make, how much the settlement keeps, and whether there is spare to deliver.
    /// </summary>
    internal static class SettlementProduction
    {
        /// <summary>
        /// -1 keeps "no target" apart from real targets; a ledger target of zero or less is also
        /// read as none.
        /// </summary>
        internal const int NoTarget = -1;

        private static readonly Dictionary<string, Demand> Demands =
            new Dictionary<string, Demand>(StringComparer.Ordinal);

        private sealed class Demand
        {
            internal int Amount;
            internal float Until;
        }

        /// <summary>Ledger branch — the settlement's target for a shared item.</summary>
        internal static int TargetFor(SettlerController settler, string sharedName)
        {
            if (settler == null || string.IsNullOrEmpty(sharedName) || !SettlementLedger.Enabled) return NoTarget;

            Frithstone stone = Frithstone.FindFor(settler.Home, settler.SettlementOwnerId);
            if (stone == null) return NoTarget;

            int target = SettlementLedger.Target(stone, sharedName);
            return target > 0 ? target : NoTarget;
        }

        /// <summary>Ledger branch — what of that shared item the settlement keeps; the rest is spare.</summary>
        internal static int KeepFor(SettlerController settler, string sharedName)
        {
            if (TargetFor(settler, sharedName) == NoTarget) return NoTarget;

            Frithstone stone = Frithstone.FindFor(settler.Home, settler.SettlementOwnerId);
            // A negative keep is clamped to 0. The stone is found again here because TargetFor
            // does not return it.
            return Mathf.Max(0, SettlementLedger.Keep(stone, sharedName));
        }

        /// <summary>How long a noted demand lasts. Five minutes outlasts a failed step without
        /// keeping a need alive from a long-past failure.</summary>
        private const float DemandLifetime = 300f;

        private static string DemandKey(SettlerController settler, string sharedName)
        {
            // The settlement is part of the key: two settlements may ask after the same item.
            Frithstone stone = Frithstone.FindFor(settler.Home, settler.SettlementOwnerId);
            // Instance ids hold only while the object lives; a reloaded stone gets a new id, and
            // its older demands are no longer found.
            return stone == null ? null : stone.GetInstanceID() + "|" + sharedName;
        }

        /// <summary>Called by a step that was held back from <paramref name="amountWanted"/> of
        /// <paramref name="sharedName"/> by what the settlement keeps. The demand is timestamped
        /// and lapses after <see cref="DemandLifetime"/>.</summary>
        internal static void NoteHeldBack(SettlerController settler, string sharedName, int amountWanted)
        {
            // Nothing is noted when the settlement keeps none of the item, since the keep then
            // held nothing back.
            if (settler == null || string.IsNullOrEmpty(sharedName) || KeepFor(settler, sharedName) <= 0) return;

            string key = DemandKey(settler, sharedName);
            if (key == null) return;

            if (!Demands.TryGetValue(key, out Demand d)) { d = new Demand(); Demands[key] = d; }
            // The latest note replaces the amount instead of adding to it: noting 5 and then 3
            // leaves 3. The amount is at least 1.
            d.Amount = Mathf.Max(1, amountWanted);
            d.Until = Time.time + DemandLifetime;
        }

        /// <summary>What settlers are being held back from, but are still working on.</summary>
        internal static int HeldBackDemand(SettlerController settler, string sharedName)
        {
            if (settler == null || Demands.Count == 0 || string.IsNullOrEmpty(sharedName)) return 0;

            string key = DemandKey(settler, sharedName);
            if (key == null || !Demands.TryGetValue(key, out Demand d)) return 0;

            // Expired demands are removed only when they are read.
            if (Time.time >= d.Until) { Demands.Remove(key); return 0; }
            return d.Amount;
        }

        /// <summary>The target plus anything a settler is being held back from, or NoTarget when
        /// there is no target. <see cref="SettlementStock.CountForTarget"/> is compared against
        /// this, not against <see cref="TargetFor"/>.</summary>
        internal static int Ceiling(SettlerController settler, string sharedName)
        {
            int target = TargetFor(settler, sharedName);
            // Example: a target of 20 with 5 held back gives a ceiling of 25.
            return target == NoTarget ? NoTarget : target + HeldBackDemand(settler, sharedName);
        }

        /// <summary>How much of a shared target the settlement still lacks: ceiling minus stock, or
        /// zero when there is no target, or the ledger is off. Pure read; no stock mutation.</summary>
        internal static int Shortfall(SettlerController settler, string sharedName)
        {
            int ceiling = Ceiling(settler, sharedName);
            return ceiling == NoTarget
                ? 0
                : Mathf.Max(0, ceiling - SettlementStock.CountForTarget(settler, sharedName));
        }

        /// <summary>Stock above what the settlement keeps — unlimited when there is no target, or
        /// the ledger is off. Pure read; no stock mutation.</summary>
        internal static int Spare(SettlerController settler, string sharedName)
        {
            int keep = KeepFor(settler, sharedName);
            return keep == NoTarget
                ? int.MaxValue
                : Mathf.Max(0, SettlementStock.Count(settler, sharedName) - keep);
        }

        /// <summary>Ledger branch — whether more of this item is wanted: stock below the ceiling
        /// when the ledger sets a target. Without a target the ledger does not decide and the
        /// answer is yes.</summary>
        internal static bool WantsMore(SettlerController settler, string sharedName, out bool ledgerDecided)
        {
            // Ceiling, not target, so held-back demand counts towards what is wanted.
            int target = Ceiling(settler, sharedName);
            ledgerDecided = target != NoTarget;
            if (ledgerDecided)
                return SettlementStock.CountForTarget(settler, sharedName) < target;

            return true;
        }
    }
}
