using System;
using System.Collections.Generic;

namespace Innangard;

/// <summary>Which item names a tree prefab yields when it falls, read from
/// its drop tables down the chain of logs, sub-logs and spawned objects,
/// and the set of wood names known so far.</summary>
internal static class TreeYields
{
    /// <summary>The wood item names on a tree's drop chain: the drop tables
    /// of its TreeBase, TreeLog and DropOnDestroyed components, followed
    /// through log, sub-log and spawned prefabs. Memoised per prefab; every
    /// name found is also added to the known woods.</summary>
    internal static string[] Of(UnityEngine.GameObject go)
    {
        if (go == null) return Array.Empty<string>();
        string prefab = MaterialFilters.PrefabName(go);
        // Memoised by prefab name and never cleared, so a prefab is walked only once per run.
        if (ByPrefab.TryGetValue(prefab, out string[] known)) return known;

        // The registered prefab, else the object itself.
        UnityEngine.GameObject prefabRoot =
            ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefab) : null;
        var names = new HashSet<string>(StringComparer.Ordinal);
        Collect(prefabRoot ?? go, names, 0);
        var result = new string[names.Count];
        names.CopyTo(result);
        ByPrefab[prefab] = result;
        foreach (string shared in result) Seen.Add(shared);
        return result;
    }

    /// <summary>Whether the item name is a known wood: one of the game's wood
    /// items, or a wood some tree has yielded before.</summary>
    internal static bool IsKnownWood(string shared)
    {
        AllWoods();
        return shared != null && Seen.Contains(shared);
    }

    /// <summary>Every known wood name: the game's wood items by prefab (added
    /// once the object database is ready), the plain wood, and the woods
    /// trees have yielded so far.</summary>
    internal static IEnumerable<string> AllWoods()
    {
        // Until the database is ready this is retried on each call; afterwards, wood prefabs
        // missing from the database are never looked up again.
        if (!_knownAdded && ObjectDB.instance != null)
        {
            foreach (string prefab in KnownWoodPrefabs)
            {
                ItemDrop.ItemData.SharedData shared = ObjectDB.instance.GetItemPrefab(prefab)?.GetComponent<ItemDrop>()?.m_itemData?.m_shared;
                if (shared != null)
                {
                    Seen.Add(shared.m_name);
                    VanillaShared.Add(shared.m_name);
                }
            }

            _knownAdded = true;
        }

        Seen.Add(PlainWood);
        return Seen;
    }

    private static readonly Dictionary<string, string[]>
        ByPrefab = new Dictionary<string, string[]>(StringComparer.Ordinal);

    private static readonly HashSet<string>
        Seen = new HashSet<string>(StringComparer.Ordinal);

    /// <summary>The plain wood item's name.</summary>
    internal const string PlainWood = "$item_wood";
    /// <summary>The game's wood items by prefab name.</summary>
    private static readonly string[] KnownWoodPrefabs =
        ["Wood", "FineWood", "RoundLog", "ElderBark", "YggdrasilWood", "Blackwood"];

    private static bool _knownAdded;

    /// <summary>Item names any tree's drop tables have named, wood or not.</summary>
    private static readonly HashSet<string>
        Drops = new HashSet<string>(StringComparer.Ordinal);

    /// <summary>The item names of the game's own wood items.</summary>
    private static readonly HashSet<string>
        VanillaShared = new HashSet<string>(StringComparer.Ordinal)
        {
            PlainWood,
        };

    private static void Collect(UnityEngine.GameObject go, HashSet<string> into, int depth)
    {
        // At most five levels deep, which also stops chains of logs or spawns that loop back.
        if (go == null || depth > 4) return;
        TreeBase trunk = go.GetComponent<TreeBase>();
        if (trunk != null)
        {
            AddTable(trunk.m_dropWhenDestroyed, into);
            Collect(trunk.m_logPrefab, into, depth + 1);
        }

        TreeLog log = go.GetComponent<TreeLog>();
        if (log != null)
        {
            AddTable(log.m_dropWhenDestroyed, into);
            Collect(log.m_subLogPrefab, into, depth + 1);
        }

        DropOnDestroyed drops = go.GetComponent<DropOnDestroyed>();
        if (drops != null) AddTable(drops.m_dropWhenDestroyed, into);
        // What a destructible spawns when it breaks, unless it spawns itself.
        Destructible death = go.GetComponent<Destructible>();
        // Only a direct self-spawn is caught here; longer loops end at the depth limit.
        if (death != null && death.m_spawnWhenDestroyed != go) Collect(death.m_spawnWhenDestroyed, into, depth + 1);
    }

    private static bool IsWood(string prefab)
    {
        // Beyond the listed prefabs, any prefab name containing "wood", "log" or "bark", in any
        // case, counts as wood.
        if (Array.IndexOf(KnownWoodPrefabs, prefab) >= 0) return true;
        string lower = prefab.ToLowerInvariant();
        return lower.Contains("wood") || lower.Contains("log") || lower.Contains("bark");
    }

    /// <summary>
    /// Only drops from trees that Of has already walked are known here.
    /// </summary>
    internal static bool IsTreeDrop(string shared) => shared != null && Drops.Contains(shared);

    /// <summary>Whether the item name belongs to one of the game's own wood
    /// items.</summary>
    internal static bool IsVanillaWood(string shared)
    {
        AllWoods();
        return shared != null && VanillaShared.Contains(shared);
    }

    private static void AddTable(DropTable table, HashSet<string> into)
    {
        if (table?.m_drops == null) return;
        foreach (DropTable.DropData drop in table.m_drops)
        {
            string named = drop.m_item?.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_name;
            // Every named drop is recorded, wood or not, across all trees walked.
            if (!string.IsNullOrEmpty(named)) Drops.Add(named);
            if (drop.m_item == null || !IsWood(drop.m_item.name)) continue;
            string shared = drop.m_item.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_name;
            if (!string.IsNullOrEmpty(shared)) into.Add(shared);
        }
    }
}
