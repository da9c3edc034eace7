using System.Collections.Generic;
using Innangard.Jobs;
using UnityEngine;

namespace Innangard;

/// <summary>
/// A short-lived read of the stock in one settlement's own places.
///
/// Several jobs can ask the same settlement a question inside one update.
/// Asked naively each question walks the settlement's storage again. A
/// snapshot per settlement, kept for a few seconds, removes the repeats.
/// Counts, takeable counts and worn equipment are all read into it.
/// </summary>
internal static class SettlementStock
{
    /// <summary>
    /// A snapshot answers for this many seconds of Time.time before the next question rereads it in
    /// place.
    /// </summary>
    private const float SnapshotLifetime = 10f;
    /// <summary>
    /// When full, the earliest added snapshot is dropped. Refreshing in place does not move a
    /// snapshot, so the order of adding, not last use, decides.
    /// </summary>
    private const int MaxSettlements = 8;

    /// <summary>
    /// A settlement is matched by Home within 1 unit on the XZ plane.
    /// </summary>
    private sealed class Snapshot
    {
        internal Vector3 Home;
        internal float TakenAt;
        internal readonly Dictionary<string, int> Counts = new();
        internal readonly Dictionary<string, int> Takeable = new();
        internal readonly Dictionary<string, int> Worn = new();
    }

    private static readonly List<Snapshot> Cache = new();

    // The settlement's whole stores.
    internal static int Count(SettlerController settler, string sharedName)
    {
        // A null settler, an empty name or an item not held all give 0.
        if (settler == null || string.IsNullOrEmpty(sharedName)) return 0;
        var snapshot = For(settler);
        return snapshot.Counts.TryGetValue(sharedName, out var count) ? count : 0;
    }

    internal static int CountTakeable(SettlerController settler, string sharedName)
    {
        if (settler == null || string.IsNullOrEmpty(sharedName)) return 0;
        var snapshot = For(settler);
        return snapshot.Takeable.TryGetValue(sharedName, out var count) ? count : 0;
    }

    /// <summary>
    /// The settlement's whole stores as read, keyed by the material's name.
    /// </summary>
    internal static IReadOnlyDictionary<string, int> Held(SettlerController settler)
    {
        // The returned dictionary is the cached one, so the next refresh clears and refills it. A
        // null settler gets a fresh empty one.
        return settler == null ? new Dictionary<string, int>() : For(settler).Counts;
    }

    /// <summary>
    /// Equipment carried by the settlement's own settlers, counted apart.
    /// </summary>
    internal static IReadOnlyDictionary<string, int> Worn(SettlerController settler)
    {
        return settler == null ? new Dictionary<string, int>() : For(settler).Worn;
    }

    /// <summary>
    /// The stores together with the equipment the settlers carry.
    /// </summary>
    internal static int CountForTarget(SettlerController settler, string sharedName)
    {
        if (settler == null || string.IsNullOrEmpty(sharedName)) return 0;
        var snapshot = For(settler);
        // For example, 5 in stores and 2 carried by settlers gives 7.
        return (snapshot.Counts.TryGetValue(sharedName, out var held) ? held : 0)
               + (snapshot.Worn.TryGetValue(sharedName, out var worn) ? worn : 0);
    }

    /// <summary>Drop the settlement's snapshot after its stock changes, so the
    /// next question reads the new truth rather than waiting out the lifetime.</summary>
    internal static void Invalidate(SettlerController settler)
    {
        if (settler == null) return;
        var home = settler.Home;
        // Iterating backwards keeps RemoveAt from skipping the next entry. Every snapshot within 1
        // unit is removed, not just the first.
        for (var i = Cache.Count - 1; i >= 0; i--)
        {
            if (Utils.DistanceXZ(Cache[i].Home, home) <= 1f) Cache.RemoveAt(i);
        }
    }

    private static Snapshot For(SettlerController settler)
    {
        var home = settler.Home;
        // Searches newest first. The first snapshot within 1 unit is used, refreshed if it is 10
        // seconds old or more.
        for (var i = Cache.Count - 1; i >= 0; i--)
        {
            var snapshot = Cache[i];
            if (Utils.DistanceXZ(snapshot.Home, home) > 1f) continue;
            if (Time.time - snapshot.TakenAt >= SnapshotLifetime) Take(settler, snapshot);
            return snapshot;
        }

        while (Cache.Count >= MaxSettlements) Cache.RemoveAt(0);
        var fresh = new Snapshot { Home = home };
        Take(settler, fresh);
        Cache.Add(fresh);
        return fresh;
    }

    private static void Take(SettlerController settler, Snapshot snapshot)
    {
        using (Perf.Measure("stock.snapshot"))
        {
            // Home follows the settler, so a refreshed snapshot matches the home it was last read
            // for.
            snapshot.Home = settler.Home;
            snapshot.TakenAt = Time.time;
            snapshot.Counts.Clear();
            snapshot.Takeable.Clear();

            foreach (var container in SettlementStorage.Counted(settler))
            {
                var inventory = container?.GetInventory();
                if (inventory == null) continue;
                // Every counted container adds to Counts, but only those IsCounted accepts add to
                // Takeable. Takeable therefore never exceeds Counts for a name.
                var own = SettlementStorage.IsCounted(settler, container);
                foreach (var item in inventory.GetAllItems())
                {
                    if (item?.m_shared == null || item.m_stack <= 0) continue;
                    Add(snapshot, item.m_shared.m_name, item.m_stack, own);
                }
            }
            foreach (var target in ItemDrawerBridge.FindTargets(settler))
            {
                if (target == null || !target.IsValid || target.Amount <= 0) continue;
                var template = target.ItemTemplate();
                // Drawer amounts always count as takeable.
                if (template?.m_shared != null) Add(snapshot, template.m_shared.m_name, target.Amount, true);
            }

            TakeWorn(settler, snapshot);
        }
    }

    private static void TakeWorn(SettlerController settler, Snapshot snapshot)
    {
        // Worn is cleared here rather than in Take, so TakeWorn rebuilds it whole on its own.
        snapshot.Worn.Clear();
        var frith = Frithstone.FindFor(settler.Home, settler.SettlementOwnerId);
        foreach (var worker in SettlerController.Instances)
        {
            if (worker == null || !worker.IsValidSettler || worker.Inv == null) continue;
            // With a Frithstone, membership is its resident check. Without one, a worker belongs
            // when its home is within 1 unit of the snapshot's.
            var same = frith != null
                ? frith.HomesResident(worker.HomePosition, worker.SettlementOwnerId)
                : Utils.DistanceXZ(worker.Home, snapshot.Home) <= 1f;
            if (!same) continue;
            foreach (var item in worker.Inv.GetAllItems())
            {
                // Loads and non-equipment are left out, so Worn holds only equipment that is not a
                // load.
                if (item?.m_shared == null || item.m_stack <= 0 || SettlerController.IsLoad(item)) continue;
                if (!StockCategories.IsEquipment(item.m_shared.m_itemType)) continue;
                if (string.IsNullOrEmpty(item.m_shared.m_name)) continue;
                snapshot.Worn.TryGetValue(item.m_shared.m_name, out var count);
                snapshot.Worn[item.m_shared.m_name] = count + item.m_stack;
            }
        }
    }

    private static void Add(Snapshot snapshot, string sharedName, int amount, bool takeable)
    {
        if (string.IsNullOrEmpty(sharedName)) return;
        snapshot.Counts.TryGetValue(sharedName, out var count);
        snapshot.Counts[sharedName] = count + amount;
        if (takeable)
        {
            snapshot.Takeable.TryGetValue(sharedName, out var own);
            snapshot.Takeable[sharedName] = own + amount;
        }
    }
}
