/*
 * Caches item totals per settlement, keyed by home position, so repeated per-item lookups count
 * the chests only once. For reuses a snapshot whose home lies within 1 unit horizontally of the
 * settler's home, recounting it when it is 10 seconds old or more. Otherwise it creates a new
 * snapshot, first removing the earliest-added ones while 8 are cached. Take sums stack sizes by
 * shared name over managed containers and item drawers. Invalidate drops matching snapshots so
 * that the next lookup recounts.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Innangard
{
    /// <summary>
    /// One-pass inventory view for a claimed homeland. Callers act per wanted item, so counting each chest
    /// directly would be quadratic in large managed stockpiles.
    /// </summary>
    internal static class SettlementStock
    {
        /// <summary>
        /// Seconds a snapshot is served before the next request recounts it.
        /// </summary>
        private const float SnapshotLifetime = 10f;
        private const int MaxSettlements = 8;

        private sealed class Snapshot
        {
            internal Vector3 Home;
            internal float TakenAt;
            internal readonly Dictionary<string, int> Counts = new Dictionary<string, int>();
        }

        private static readonly List<Snapshot> Cache = new List<Snapshot>();

        internal static int Count(SettlerController settler, string sharedName)
        {
            if (settler == null || string.IsNullOrEmpty(sharedName)) return 0;
            int count;
            return For(settler).Counts.TryGetValue(sharedName, out count) ? count : 0;
        }

        internal static IReadOnlyDictionary<string, int> Held(SettlerController settler)
        {
            if (settler == null) return new Dictionary<string, int>();
            // Returns the snapshot's live dictionary, which a later recount clears and refills in
            // place.
            return For(settler).Counts;
        }

        internal static void Invalidate(SettlerController settler)
        {
            if (settler == null) return;
            Vector3 home = settler.Home;
            for (int index = Cache.Count - 1; index >= 0; --index)
            {
                // Uses the same 1-unit XZ test as For, so height differences are ignored.
                if (Utils.DistanceXZ(Cache[index].Home, home) <= 1f) Cache.RemoveAt(index);
            }
        }

        private static Snapshot For(SettlerController settler)
        {
            Vector3 home = settler.Home;
            for (int index = Cache.Count - 1; index >= 0; --index)
            {
                Snapshot cached = Cache[index];
                if (Utils.DistanceXZ(cached.Home, home) > 1f) continue;
                // A stale snapshot is recounted in place and keeps its position in Cache.
                if (Time.time - cached.TakenAt >= SnapshotLifetime) Take(settler, cached);
                return cached;
            }

            while (Cache.Count >= MaxSettlements) Cache.RemoveAt(0);
            Snapshot fresh = new Snapshot {Home = home};
            Take(settler, fresh);
            Cache.Add(fresh);
            return fresh;
        }

        private static void Take(SettlerController settler, Snapshot snapshot)
        {
            // Home moves to the settler's current home, so the key follows small moves within 1
            // unit.
            snapshot.Home = settler.Home;
            snapshot.TakenAt = Time.time;
            snapshot.Counts.Clear();
            foreach (Container container in Innangard.Jobs.SettlementStorage.Managed(settler))
            {
                Inventory inventory = container?.GetInventory();
                if (inventory == null) continue;
                foreach (ItemDrop.ItemData item in inventory.GetAllItems())
                {
                    if (item?.m_shared != null && item.m_stack > 0)
                        Add(snapshot, item.m_shared.m_name, item.m_stack);
                }
            }

            foreach (ItemDrawerBridge.Target target in ItemDrawerBridge.FindTargets(settler))
            {
                // Drawer amounts are added under the template's shared name, so 20 in a chest plus
                // 30 in a drawer count as 50.
                if (target == null || !target.IsValid || target.Amount <= 0) continue;
                ItemDrop.ItemData template = target.ItemTemplate();
                if (template?.m_shared != null) Add(snapshot, template.m_shared.m_name, target.Amount);
            }
        }

        private static void Add(Snapshot snapshot, string sharedName, int amount)
        {
            if (string.IsNullOrEmpty(sharedName)) return;
            int existing;
            snapshot.Counts.TryGetValue(sharedName, out existing);
            // A missing key leaves existing at 0, so the first add just stores the amount.
            snapshot.Counts[sharedName] = existing + amount;
        }
    }
}
