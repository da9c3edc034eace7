using System.Collections.Generic;
using System.Linq;
using Jotunn.Managers;
using UnityEngine;
using Random = UnityEngine.Random;

// <summary>
// The trees a settlement's woodlot may replant, and where and how a sapling is put down.
// </summary>
namespace Innangard
{
    // <summary>
    // The kinds of tree a guard may replant, found from the cultivable pieces whose plant grows
    // into something with a <see cref="TreeBase"/>, each with the seed it costs.
    // </summary>
    internal static class TreeCatalog
    {
        // <summary>How many points around a site are tried.</summary>
        private const int CandidatePoints = 97;

        /// <summary>
        /// With 97 points and 12 to a ring, slot 0 is the centre and slots 1 to 96 fill eight
        /// rings.
        /// </summary>
        private const int PointsPerRing = 12;

        // <summary>The distance between rings of candidate points.</summary>
        private const float RingSpacing = 1.5f;

        /// <summary>
        /// The least distance kept between plants, used when the kind's own spacing times the
        /// factor is smaller.
        /// </summary>
        private const float MinimumSpacing = 1.25f;

        private const float SpacingFactor = 2.1f;

        /// <summary>
        /// Saved on each sapling this class plants so replanted trees can be told apart.
        /// </summary>
        private const string ReplantedTreeKey = "inn_lumber_replant";

        /// <summary>
        /// The age passed when first checking a fresh sapling's health.
        /// </summary>
        private const double PlantedAge = 10d;

        private static readonly List<TreeKind> Known = new List<TreeKind>();

        private static ObjectDB _builtAgainst;
        internal static IReadOnlyList<TreeKind> All()
        {
            if (ObjectDB.instance == null)
            {
                return Known;
            }
            // The list is rebuilt whenever the object database is a different instance, so a
            // reload in a new world picks up that world's items.
            if (ReferenceEquals(_builtAgainst, ObjectDB.instance) && Known.Count > 0)
            {
                return Known;
            }
            _builtAgainst = ObjectDB.instance;
            Known.Clear();

            foreach (GameObject piece in CropCatalog.CultivablePieces().Where(piece => piece != null).Distinct().ToList())
            {
                Plant sapling = piece != null ? piece.GetComponent<Plant>() : null;
                Piece made = piece != null ? piece.GetComponent<Piece>() : null;
                // The first requirement with an item and a positive amount is taken as the seed;
                // any further costs are not recorded.
                Piece.Requirement seedCost = made?.m_resources?.FirstOrDefault(r => r?.m_resItem != null && r.m_amount > 0);

                if (sapling == null || seedCost == null || sapling.m_grownPrefabs == null)
                {
                    continue;
                }
                // Only grown forms that carry a TreeBase are trees a guard could fell.

                List<GameObject> grownTrees = sapling.m_grownPrefabs
                    .Where(grown => grown != null && grown.GetComponentInChildren<TreeBase>(true) != null)
                    .ToList();
                if (grownTrees.Count == 0)
                {
                    continue;
                }
                TreeKind kind = new TreeKind
                {
                    SaplingPrefabName = piece.name,
                    Sapling = piece,
                    SeedName = seedCost.m_resItem.m_itemData.m_shared.m_name,
                    SeedPrefab = seedCost.m_resItem.gameObject.name,
                    Spacing = Mathf.Max(0.5f, sapling.m_growRadius),
                };

                foreach (GameObject grown in grownTrees)
                {
                    kind.Allows |= MaterialFilters.TreeFlag(grown);
                    RecordForms(kind, grown);
                }
                Known.Add(kind);
            }
            return Known;
        }
        // <summary>
        // Records every name a grown tree goes by: the grown prefab, its inner tree
        // and that tree's stump, each by its object name and its prefab name.
        // </summary>
        private static void RecordForms(TreeKind kind, GameObject grown)
        {
            // Names are added to a set, so a name shared by two forms is kept once.
            kind.GrownForms.Add(CropCatalog.CleanPrefabName(grown.name));
            kind.GrownForms.Add(CropCatalog.CleanPrefabName(MaterialFilters.PrefabName(grown)));

            TreeBase inner = grown.GetComponentInChildren<TreeBase>(true);
            if (inner == null)
            {
                return;
            }

            kind.GrownForms.Add(CropCatalog.CleanPrefabName(inner.gameObject.name));
            if (inner.m_stubPrefab != null)
            {
                kind.GrownForms.Add(CropCatalog.CleanPrefabName(inner.m_stubPrefab.name));
                kind.GrownForms.Add(CropCatalog.CleanPrefabName(MaterialFilters.PrefabName(inner.m_stubPrefab)));
            }
        }
        internal static bool IsSeed(ItemDrop.ItemData item)
        {
            if (item == null)
            {
                return false;
            }

            // Kinds are matched by the seed's shared name, not by prefab.
            return All().Any(kind => kind.SeedName == item.m_shared.m_name);
        }

        // <summary>
        // Every known kind, the preferred one first.
        // </summary>
        internal static IEnumerable<TreeKind> Options(TreeKind preferred)
        {
            if (preferred != null)
            {
                yield return preferred;
            }

            foreach (TreeKind kind in All())
            {
                if (!ReferenceEquals(kind, preferred))
                {
                    yield return kind;
                }
            }
        }
        internal static IEnumerable<TreeKind> CarriedOptions(Inventory inventory, TreeKind preferred)
        {
            if (inventory == null)
            {
                yield break;
            }
            foreach (TreeKind kind in Options(preferred))
            {
                if (inventory.CountItems(kind.SeedName) > 0)
                {
                    yield return kind;
                }
            }
        }
        // <summary>
        // The next place around a site where a tree of this kind may stand: candidate points are tried
        // in rings from the given start, and the first on ground of the right biome, clear of other plants
        // and not under cover is taken.
        // </summary>
        internal static Vector3? FindPlantPoint(Vector3 site, TreeKind kind, int startCandidate = 0)
        {
            Plant plant = kind?.Sapling?.GetComponent<Plant>();
            if (plant == null)
            {
                return null;
            }
            float spacing = Mathf.Max(MinimumSpacing, kind.Spacing * SpacingFactor);
            // A start past the last candidate is clamped to it, then the search wraps round to
            // cover every point once.
            int first = Mathf.Clamp(startCandidate, 0, CandidatePoints - 1);

            for (int step = 0; step < CandidatePoints; step++)
            {
                int slot = (first + step) % CandidatePoints;
                // Slot 13 falls in ring 2 at position 0, 3 m from the site along the first
                // bearing.
                int ring = slot == 0 ? 0 : (slot - 1) / PointsPerRing + 1;
                int around = slot == 0 ? 0 : (slot - 1) % PointsPerRing;
                // The centre has one point, so its angle is always zero.
                int perRing = ring == 0 ? 1 : PointsPerRing;
                float angle = around * Mathf.PI * 2f / perRing;
                Vector3 point = site +
                    new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * ring * RingSpacing;
                Heightmap map = Heightmap.FindHeightmap(point);
                if (map == null || !map.GetWorldHeight(point, out float surface))
                {
                    continue;
                }
                point.y = surface;
                Heightmap.Biome bandedHere = map.GetBiome(point);
                // A plant with no biome set may go anywhere.
                if (plant.m_biome != Heightmap.Biome.None && (plant.m_biome & bandedHere) == 0)
                {
                    continue;
                }
                // Every plant within the spacing rules a point out, crops as well as trees.
                if (SceneObjectCache.Get<Plant>(0.5f).Any(other => other != null && Vector3.Distance(other.transform.position, point) < spacing))
                {
                    continue;
                }
                // A covered point is passed over so the sapling is not planted under a roof.
                Cover.GetCoverForPoint(point + Vector3.up * 0.5f, out _, out bool covered, 0.5f);
                if (!covered)
                {
                    return point;
                }
            }
            return null;
        }
        internal static bool Create(TreeKind kind, Vector3 point, long creator)
        {
            if (kind?.Sapling == null)
            {
                return false;
            }

            GameObject instance = Object.Instantiate(kind.Sapling, point, Quaternion.Euler(0f, Random.Range(0f, 360f), 0f));
            ZNetView view = instance != null ? instance.GetComponent<ZNetView>() : null;

            // Marked as replanted, and allowed to grow off cultivated ground.
            Plant plant = instance != null ? instance.GetComponent<Plant>() : null;

            if (view == null || !view.IsValid() || plant == null)
            {
                if (instance != null)
                {
                    Object.Destroy(instance);
                }

                return false;
            }
            view.GetZDO().Set(ReplantedTreeKey, true);
            // Cleared before the health check so a replant off cultivated ground is not judged
            // unhealthy.
            plant.m_needCultivatedGround = false;
            plant.UpdateHealth(PlantedAge);
            if (plant.GetStatus() != Plant.Status.Healthy)
            {
                // The sapling is removed through its network view once it exists on the network,
                // and with Object.Destroy when it was never valid.
                view.Destroy();
                return false;
            }

            instance.GetComponent<Piece>()?.SetCreator(creator, Splatform.PlatformUserID.None);
            return true;
        }
    }

    // <summary>
    // One kind of tree a woodlot can replant: its sapling, the seed it costs, and what it grows into.
    // </summary>
    internal sealed class TreeKind
    {
        internal string SaplingPrefabName;
        internal GameObject Sapling;
        internal string SeedName;
        internal string SeedPrefab;
        internal float Spacing;
        internal SettlerFlags Allows;

        // <summary>Every name, in the game's own form and this mod's, of every tree this kind makes.</summary>
        /// <seealso cref="TreeCatalog.RecordForms"/>
        internal readonly HashSet<string> GrownForms = new HashSet<string>();
    }
}
