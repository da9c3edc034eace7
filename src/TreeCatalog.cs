using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Innangard;

/// <summary>
/// The cultivable tree kinds: every cultivable piece whose plant grows into
/// a tree, with its seed, its costs and the names of its grown forms.
///
/// Built when the object database is ready and rebuilt when it changes.
/// </summary>
internal static class TreeCatalog
{
    private const int CandidatePoints = 97;
    private const int PointsPerRing = 12;
    private const float RingSpacing = 1.5f;
    private const float MinimumSpacing = 1.25f;
    private const float SpacingFactor = 2.1f;

    private static readonly List<TreeKind> Known = new List<TreeKind>();

    private static ObjectDB _builtAgainst;

    internal static IReadOnlyList<TreeKind> All()
    {
        if (ObjectDB.instance == null) return Known;
        // A catalogue that built empty is rebuilt on every call.
        if (_builtAgainst == ObjectDB.instance && Known.Count > 0)
            return Known;

        _builtAgainst = ObjectDB.instance;
        Known.Clear();
        // Distinct turns a piece listed twice into one kind.
        foreach (GameObject piece in CropCatalog.CultivablePieces().Where(
            piece => piece != null).Distinct().ToList())
        {
            Plant plant = piece != null ? piece.GetComponent<Plant>() : null;
            Piece made = piece != null ? piece.GetComponent<Piece>() : null;
            // The seed is the first requirement that has an item and a positive amount.
            Piece.Requirement seed = made?.m_resources?.FirstOrDefault(
                r => r?.m_resItem != null && r.m_amount > 0);
            if (plant == null || seed == null || plant.m_grownPrefabs == null) continue;
            var grown = plant.m_grownPrefabs.Where(
                g => g != null && g.GetComponentInChildren<TreeBase>(true) != null).ToList();
            if (grown.Count == 0) continue;

            var kind = new TreeKind
            {
                SaplingPrefabName = piece.name,
                Sapling = piece,
                SeedName = seed.m_resItem.m_itemData.m_shared.m_name,
                SeedPrefab = seed.m_resItem.gameObject.name,
                Spacing = Mathf.Max(0.5f, plant.m_growRadius)
            };
            // The seed comes first in the costs, at no fewer than 1.
            kind.Costs.Add(new KeyValuePair<string, int>(kind.SeedName, Mathf.Max(1, seed.m_amount)));
            foreach (Piece.Requirement cost in piece.GetComponent<Piece>().m_resources)
            {
                string itemName = cost?.m_resItem?.m_itemData?.m_shared?.m_name;
                // The seed is skipped by reference so that it is not charged twice.
                if (cost == seed || itemName is null || cost.m_amount <= 0) continue;
                kind.Costs.Add(new KeyValuePair<string, int>(itemName, cost.m_amount));
            }
            foreach (GameObject grownForm in grown)
            {
                // A kind allows the union of the flags of all its grown forms.
                kind.Allows |= MaterialFilters.TreeFlag(grownForm);
                RecordForms(kind, grownForm);
            }
            Known.Add(kind);
        }
        return Known;
    }

    /// <summary>
    /// Records the cleaned prefab names of a grown form, of its tree and of
    /// the tree's stub on the kind.
    /// </summary>
    private static void RecordForms(TreeKind kind, GameObject grown)
    {
        // Both the object name and the prefab name are kept, because they may differ; the set
        // drops duplicates.
        kind.GrownForms.Add(CropCatalog.CleanPrefabName(grown.name));
        kind.GrownForms.Add(CropCatalog.CleanPrefabName(MaterialFilters.PrefabName(grown)));
        TreeBase tree = grown.GetComponentInChildren<TreeBase>(true);
        if (tree == null) return;
        kind.GrownForms.Add(CropCatalog.CleanPrefabName(tree.gameObject.name));
        if (tree.m_stubPrefab != null)
        {
            kind.GrownForms.Add(CropCatalog.CleanPrefabName(tree.m_stubPrefab.name));
            kind.GrownForms.Add(CropCatalog.CleanPrefabName(
                MaterialFilters.PrefabName(tree.m_stubPrefab)));
        }
    }

    /// <summary>
    /// Whether an inventory item is the seed of one of the catalogue's kinds.
    /// </summary>
    internal static bool IsSeed(ItemDrop.ItemData item) =>
        item != null && All().Any(kind => kind.SeedName == item.m_shared.m_name);

    /// <summary>
    /// The preferred kind first, when there is one, then every other kind in
    /// the catalogue.
    /// </summary>
    internal static IEnumerable<TreeKind> Options(TreeKind preferred)
    {
        // The preferred kind is offered even when it is not in the catalogue.
        if (preferred != null) yield return preferred;
        foreach (TreeKind kind in All())
            if (kind != preferred) yield return kind;
    }

    /// <summary>
    /// The kinds, preferred first, whose full costs the inventory holds.
    /// </summary>
    internal static IEnumerable<TreeKind> CarriedOptions(Inventory inventory,
        TreeKind preferred = null)
    {
        if (inventory == null) yield break;
        foreach (TreeKind kind in Options(preferred))
            if (Carries(inventory, kind)) yield return kind;
    }

    /// <summary>
    /// Whether the inventory holds every one of the kind's costs at once. A
    /// kind with no costs is never carried.
    /// </summary>
    internal static bool Carries(Inventory inventory, TreeKind kind) =>
        inventory != null && kind is not null && kind.Costs.Count > 0
        && kind.Costs.All(
            cost => inventory.CountItems(cost.Key) >= cost.Value);

    /// <summary>Takes the kind's costs out of the settler's inventory, one
    /// item at a time.</summary>
    internal static void Pay(SettlerController s, TreeKind kind)
    {
        // One call per unit: 3 seeds means 3 calls.
        foreach (KeyValuePair<string, int> cost in kind.Costs)
            for (int i = 0; i < cost.Value; i++)
                s.ConsumeInventoryItem(cost.Key);
    }

    /// <summary>Searches concentric rings around the site, starting from the
    /// given candidate, for a point on ground of the sapling's biome, clear
    /// of other plants and not under a roof.</summary>
    internal static Vector3? FindPlantPoint(Vector3 site, TreeKind kind,
        int startCandidate = 0)
    {
        Plant plant = kind?.Sapling?.GetComponent<Plant>();
        if (plant == null) return null;
        // For example, a grow radius of 0.5 gives 1.05, which is raised to 1.25; a radius of 2
        // gives 4.2.
        float spacing = Mathf.Max(MinimumSpacing, kind.Spacing * SpacingFactor);
        int candidate = Mathf.Clamp(startCandidate, 0, CandidatePoints - 1);
        for (int i = 0; i < CandidatePoints; i++)
        {
            // Wrapping means every one of the 97 slots is tried once, whatever the start.
            int slot = (candidate + i) % CandidatePoints;
            // Slot 0 is the site itself. Slots 1–12 form ring 1, 13–24 ring 2, and so on up to
            // ring 8 (1 + 8 × 12 = 97). For example, slot 14 is ring 2, point 1: 30° round and 3 m
            // out.
            int ring = slot == 0 ? 0 : ((slot - 1) / PointsPerRing) + 1;
            int point = slot == 0 ? 0 : ((slot - 1) % PointsPerRing);
            int points = ring == 0 ? 1 : PointsPerRing;
            float angle = point * Mathf.PI * 2f / points;
            Vector3 candidatePoint = site
                + new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle))
                    * ring * RingSpacing;
            Heightmap map = Heightmap.FindHeightmap(candidatePoint);
            // The ground height at the candidate, then its biome, the spacing
            // to other plants and whether it lies under a roof.
            if (map == null
                || !map.GetWorldHeight(candidatePoint, out float height)) continue;
            candidatePoint.y = height;
            Heightmap.Biome biome = map.GetBiome(candidatePoint);
            if (plant.m_biome != Heightmap.Biome.None
                && (plant.m_biome & biome) == Heightmap.Biome.None) continue;
            // Full 3D distance, so plants well above or below the point do not crowd it.
            if (SceneObjectCache.Get<Plant>(0.5f)
                .Any(other => other != null && Vector3.Distance(other.transform.position, candidatePoint) < spacing)) continue;
            Cover.GetCoverForPoint(
                candidatePoint + Vector3.up * 0.5f, out float coverage, out bool covered);
            if (covered) continue;

            return candidatePoint;
        }

        return null;
    }

    /// <summary>
    /// Places a sapling of the kind at the point, marks it as a replant and
    /// keeps it only if it is healthy there; the creator is recorded on the
    /// piece.
    /// </summary>
    internal static bool Create(TreeKind kind, Vector3 point, long creator)
    {
        if (kind?.Sapling == null) return false;

        GameObject instance = UnityEngine.Object.Instantiate(kind.Sapling,
            point,
            Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f));
        ZNetView nview = instance != null ? instance.GetComponent<ZNetView>() : null;
        Plant plant = instance != null ? instance.GetComponent<Plant>() : null;
        if (nview == null || !nview.IsValid() || plant == null)
        {
            if (instance != null) UnityEngine.Object.Destroy(instance);
            return false;
        }
        nview.GetZDO().Set("inn_lumber_replant", true);
        // Cleared so the sapling can stand on untilled ground.
        plant.m_needCultivatedGround = false;
        plant.UpdateHealth(10d);
        // A sapling that is not healthy at the spot is removed through its network view, so that
        // no networked object is left behind.
        if (plant.GetStatus() != Plant.Status.Healthy)
        {
            nview.Destroy();
            return false;
        }
        // The creator is set only on a sapling that was kept.
        instance.GetComponent<Piece>()?.SetCreator(creator, Splatform.PlatformUserID.None);
        return true;
    }
}

/// <summary>One kind of cultivable tree: its sapling piece, what it is
/// called once grown, and everything needed to plant one back.</summary>
internal sealed class TreeKind
{
    internal readonly List<KeyValuePair<string, int>> Costs =
        new List<KeyValuePair<string, int>>();
    /// <summary>Cleaned prefab names of the kind's grown forms, their trees
    /// and their stubs.</summary>
    internal readonly HashSet<string> GrownForms =
        new HashSet<string>();
    internal string SaplingPrefabName;
    internal GameObject Sapling;
    internal string SeedName;
    internal string SeedPrefab;
    internal float Spacing;
    internal SettlerFlags Allows;
}
