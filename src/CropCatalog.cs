using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;
using UnityEngine.UI;

namespace Innangard
{
    /// <summary>
    /// What a farmer may put in the ground: every seed the game knows how to plant, plus wild plants
    /// that regrow after picking. Seeds are found through the pieces the planting tools build, and
    /// names are composed from the prefab, so all string handling goes through one place.
    /// </summary>
    internal static class CropCatalog
    {
        internal const string AllPermissionsToken = "*";
        internal const string NoPermissionsToken = "-";
        private const char PermissionSeparator = ';';
        /// <summary>
        /// Upper bound for any stored stock target; larger values are clamped to it.
        /// </summary>
        private const int MostOfAnything = 10000;

        // How close two crops' plants may stand: the floor for cultivated crops, and the pitch
        // for wild bushes and for undergrowth.
        private const float LeastSpacing      = 0.45f;
        /// <summary>
        /// Wild berry bushes get the wider pitch; herbs and mushrooms get UndergrowthSpacing.
        /// </summary>
        private const float BushSpacing       = 1.25f;
        private const float UndergrowthSpacing = 0.55f; // dandelion, thistle, cloudberry

        private static ObjectDB _cachedObjectDb;
        private static ZNetScene _cachedZNetScene;
        private static readonly List<CropKind> Cache = new List<CropKind>();
        /// <summary>
        /// Remembers per shared item data whether it builds plants, so each tool's build list is
        /// scanned once.
        /// </summary>
        private static readonly Dictionary<ItemDrop.ItemData.SharedData, bool> PlantingTools =
            new Dictionary<ItemDrop.ItemData.SharedData, bool>();

        // Prefixes stripped from prefab names before they are shown.
        private static readonly string[] SaplingPrefixes = { "piece_", "sapling_", "Pickable_" };

        /// <summary>
        /// Build once, but rebuild when Valheim replaces the ObjectDB after a vanilla or mod item
        /// rescan. A zero-entry Cultivator result must not become a permanent empty catalog.
        /// </summary>
        internal static IReadOnlyList<CropKind> All()
        {
            // Before the ObjectDB exists the current cache is returned as is, possibly empty, and
            // nothing is cached against a null database.
            if (ObjectDB.instance == null)
            {
                return Cache;
            }

            // The cache is valid only for the same ObjectDB and ZNetScene, and only when it holds
            // something.
            if (_cachedObjectDb == ObjectDB.instance &&
                _cachedZNetScene == ZNetScene.instance &&
                Cache.Count > 0)
            {
                return Cache;
            }

            _cachedObjectDb = ObjectDB.instance;
            _cachedZNetScene = ZNetScene.instance;
            Cache.Clear();
            AddCultivated();
            // Cultivated crops are added first, because wild discovery relies on the Plant check
            // to skip prefabs already covered.
            AddWildRenewables();
            // Sorted by label so menus read alphabetically regardless of discovery order.
            Cache.Sort((left, right) => string.Compare(left.Label, right.Label, StringComparison.OrdinalIgnoreCase));
            return Cache;
        }

        /// <summary>
        /// Cultivated crops, found through the things that create them: the cultivator's own build menu
        /// and every other tool that builds plants, so a mod's planting tool is described without being
        /// listed here. What a plant drops is read straight off its mature prefab.
        /// </summary>
        private static void AddCultivated()
        {
            // Several tools may build the same piece; the first one seen wins.
            HashSet<string> seen = new HashSet<string>(StringComparer.Ordinal);
            foreach (GameObject pieceObj in CultivablePieces())
            {
                if (pieceObj == null || !seen.Add(pieceObj.name))
                {
                    continue;
                }

                Plant plant = pieceObj != null ? pieceObj.GetComponent<Plant>() : null;
                Piece piece = pieceObj != null ? pieceObj.GetComponent<Piece>() : null;
                // The first requirement with a positive amount is taken as the seed consumed when
                // planting.
                Piece.Requirement seedRequirement = piece?.m_resources?
                    .FirstOrDefault(resource => resource?.m_resItem != null && resource.m_amount > 0);
                if (plant == null || piece == null || seedRequirement is null || plant.m_grownPrefabs == null)
                {
                    continue;
                }

                // Mature prefabs that can be harvested. A crop with none is not a crop.
                List<GameObject> ripe = plant.m_grownPrefabs
                    .Where(grown => grown != null && grown.GetComponentInChildren<Pickable>(true) != null)
                    .ToList();
                if (ripe.Count == 0)
                {
                    continue;
                }

                CropKind crop = new CropKind
                {
                    SeedlingPrefabName = pieceObj.name,
                    Seedling = pieceObj,
                    SeedName = seedRequirement.m_resItem.m_itemData.m_shared.m_name,
                    SeedPrefab = seedRequirement.m_resItem.gameObject.name,
                    Spacing = Mathf.Max(LeastSpacing, plant.m_growRadius),
                };
                DescribeRipeForms(crop, ripe);
                if (string.IsNullOrEmpty(crop.Label))
                {
                    // Fallback label from the seedling prefab when no ripe form names a drop.
                    crop.Label = FriendlyName(pieceObj.name);
                }
                Cache.Add(crop);
            }
        }

        internal static IEnumerable<GameObject> CultivablePieces()
        {
            // The cultivator's own pieces come first, so its crops keep their place ahead of mod
            // tools.
            List<GameObject> directPieces = ObjectDB.instance?
                .GetItemPrefab("Cultivator")?
                .GetComponent<ItemDrop>()?
                .m_itemData?
                .m_shared?
                .m_buildPieces?
                .m_pieces;
            if (directPieces != null)
            {
                foreach (GameObject piece in directPieces)
                {
                    yield return piece;
                }
            }

            if (ObjectDB.instance?.m_items is null)
            {
                yield break;
            }

            foreach (GameObject itemPrefab in ObjectDB.instance.m_items)
            {
                ItemDrop.ItemData item = itemPrefab != null ? itemPrefab.GetComponent<ItemDrop>()?.m_itemData : null;
                // The cultivator is skipped here because its pieces were already yielded above.
                if (item is null || item.m_shared?.m_name == "$item_cultivator" || !IsCultivatingTool(item))
                {
                    continue;
                }

                // IsCultivatingTool returned true only with a non-null piece list, so this loop is
                // guarded.
                foreach (GameObject piece in item.m_shared.m_buildPieces.m_pieces)
                {
                    yield return piece;
                }
            }
        }

        internal static bool IsCultivatingTool(ItemDrop.ItemData item)
        {
            ItemDrop.ItemData.SharedData shared = item?.m_shared;
            if (shared is null)
            {
                return false;
            }
            if (shared.m_name == "$item_cultivator")
            {
                return true;
            }
            if (PlantingTools.TryGetValue(shared, out bool known))
            {
                return known;
            }

            // A tool counts as a planting tool when any of its build pieces carries a Plant
            // component.
            known = shared.m_buildPieces?.m_pieces != null && shared.m_buildPieces.m_pieces.Any(piece =>
                piece != null &&
                piece.GetComponent<Plant>() != null);
            PlantingTools[shared] = known;
            return known;
        }

        private static void DescribeRipeForms(CropKind crop, List<GameObject> ripe)
        {
            foreach (GameObject form in ripe)
            {
                crop.RipeForms.Add(CleanPrefabName(form.name));

                Pickable pick = form.GetComponentInChildren<Pickable>(true);
                if (pick?.m_itemPrefab == null)
                {
                    continue;
                }
                // Keeps the largest yield across ripe forms, and at least 1 even when a pickable's
                // amount is 0.
                crop.PerHarvest = Mathf.Max(crop.PerHarvest, Mathf.Max(1, pick.m_amount));
                crop.DropPrefabs.Add(CleanPrefabName(pick.m_itemPrefab.name));
                string dropName = pick.m_itemPrefab.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_name;
                if (!string.IsNullOrEmpty(dropName))
                {
                    crop.DropNames.Add(dropName);
                }
                // Take the friendly name from what it drops: "Blueberries", not "piece raspberry bush ripe".
                if (string.IsNullOrEmpty(crop.Label))
                {
                    crop.Label = FriendlyName(pick.m_itemPrefab.name);
                }
            }
        }

        // --- Wild renewables ------------------------------------------------

        /// <summary>
        /// Bushes and undergrowth that regrow on their own once picked, discovered from the scene's
        /// own prefab list, so a mod's berry bush shows up without anyone editing this file.
        /// </summary>
        private static void AddWildRenewables()
        {
            ZNetScene scene = ZNetScene.instance;
            if (scene?.m_prefabs is null)
            {
                return;
            }

            // Ordered by name so that, for drops shared by several prefabs, the same prefab always
            // becomes the crop's seedling.
            foreach (GameObject prefab in scene.m_prefabs
                .Where(p => p != null)
                .OrderBy(p => p.name, StringComparer.Ordinal))
            {
                Pickable pick = prefab.GetComponentInChildren<Pickable>(true);
                GameObject dropPrefab = pick?.m_itemPrefab;
                ItemDrop drop = dropPrefab != null ? dropPrefab.GetComponent<ItemDrop>() : null;
                string dropName = drop?.m_itemData?.m_shared?.m_name;
                // A pickable with a respawn time of 0 or less does not regrow, so it is not a
                // renewable.
                if (pick == null || drop == null || pick.m_respawnTimeMinutes <= 0f)
                {
                    continue;
                }
                // Plants whose own pickable respawns are cultivated crops, and are catalogued above.
                if (prefab.GetComponentInChildren<Plant>(true) != null)
                {
                    continue;
                }
                if (string.IsNullOrEmpty(dropName))
                {
                    continue;
                }

                // Only forage flagged as berries, mushrooms or herbs is catalogued; other
                // pickables are skipped.
                SettlerFlags flag = MaterialFilters.ForageFlag(prefab);
                if (flag != SettlerFlags.Berries && flag != SettlerFlags.Mushrooms && flag != SettlerFlags.Herbs)
                {
                    continue;
                }

                // Undergrowth and bushes sharing a drop are one thing to plant, named by that drop.
                CropKind existing = Cache.FirstOrDefault(candidate => candidate.RegrowsWild && candidate.SeedName == dropName);
                if (existing != null)
                {
                    existing.RipeForms.Add(CleanPrefabName(prefab.name));
                    existing.RipeForms.Add(CleanPrefabName(pick.gameObject.name));
                    continue;
                }

                CropKind crop = new CropKind
                {
                    SeedlingPrefabName = prefab.name,
                    Seedling = prefab,
                    SeedName = dropName,
                    SeedPrefab = dropPrefab.name,
                    Label = FriendlyName(dropPrefab.name),
                    Spacing = flag == SettlerFlags.Berries ? BushSpacing : UndergrowthSpacing,
                    PerHarvest = Mathf.Max(1, pick.m_amount),
                    RegrowsWild = true,
                };
                crop.RipeForms.Add(CleanPrefabName(prefab.name));
                crop.RipeForms.Add(CleanPrefabName(pick.gameObject.name));
                crop.DropPrefabs.Add(CleanPrefabName(dropPrefab.name));
                crop.DropNames.Add(dropName);
                Cache.Add(crop);
            }
        }

        /// <summary>
        /// Resolve a plant's prefab name back to its crop. Null for a nameless or unknown plant.
        /// </summary>
        internal static CropKind Find(string plantPrefabName)
        {
            if (string.IsNullOrEmpty(plantPrefabName))
            {
                return null;
            }

            IReadOnlyList<CropKind> crops = All();
            // A seedling prefab name is matched exactly, before any cleaning.
            CropKind seedling = crops.FirstOrDefault(crop => crop.SeedlingPrefabName == plantPrefabName);
            if (seedling != null)
            {
                return seedling;
            }

            // A wild plant is also known by its ripe forms.
            string cleanName = CleanPrefabName(plantPrefabName);
            // Ripe forms identify only wild crops; cultivated ripe forms are left to IsCultivated.
            return crops.FirstOrDefault(crop => crop.RegrowsWild && crop.RipeForms.Contains(cleanName));
        }

        /// <summary>
        /// The crop that makes this one's seed in a rotation pair, or null for a standalone crop. A
        /// crop cycles with the one whose harvested drop is its own seed and whose harvest is the
        /// seed this one makes.
        /// </summary>
        internal static CropKind CyclePartner(CropKind crop)
        {
            if (crop == null)
            {
                return null;
            }
            string mySeed = CleanPrefabName(crop.SeedPrefab);
            // A partner must be a different seedling whose seed this crop drops and whose drops
            // include this crop's seed.
            return All().FirstOrDefault(other => other != null
                && !ReferenceEquals(other, crop)
                && other.SeedlingPrefabName != crop.SeedlingPrefabName
                && crop.DropPrefabs.Contains(CleanPrefabName(other.SeedPrefab))
                && other.DropPrefabs.Contains(mySeed));
        }

        /// <summary>
        /// Whether a candidate belongs to the rotation a configured crop names - the crop itself, or
        /// its cycle partner.
        /// </summary>
        internal static bool IsCycleCrop(CropKind configured, CropKind candidate)
        {
            if (configured is null || candidate is null)
            {
                return false;
            }
            // The crop itself, or the rotation partner it cycles with.
            return configured.SeedlingPrefabName == candidate.SeedlingPrefabName ||
                   CyclePartner(configured)?.SeedlingPrefabName == candidate.SeedlingPrefabName;
        }

        /// <summary>
        /// The name a crop's permission is stored under: one name per cycle family, so granting one
        /// half of a rotation grants both; standalone crops are keyed by their seedling.
        /// </summary>
        internal static string PermissionKey(CropKind crop)
        {
            if (crop == null)
            {
                return string.Empty;
            }
            CropKind partner = CyclePartner(crop);
            // The ordinal-smaller seedling name becomes the family key, so both halves of a pair
            // give the same key: with seedlings "b" and "a" both map to "a".
            return partner == null || string.CompareOrdinal(crop.SeedlingPrefabName, partner.SeedlingPrefabName) <= 0
                ? crop.SeedlingPrefabName
                : partner.SeedlingPrefabName;
        }

        /// <summary>The crops shown in the permissions column: one per cycle family, vegetables preferred.</summary>
        internal static List<CropKind> PermissionOptions()
        {
            return All()
                .Where(crop => crop is not null && !string.IsNullOrEmpty(PermissionKey(crop)))
                .GroupBy(PermissionKey, StringComparer.Ordinal)
                .Select(family => family
                    .OrderBy(crop => LooksLikeSeed(crop) ? 1 : 0)
                    .ThenBy(crop => crop.Label?.Length ?? int.MaxValue)
                    .ThenBy(crop => crop.Label, StringComparer.OrdinalIgnoreCase)
                    .First())
                .OrderBy(crop => crop.Label, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        /// <summary>True when a crop's label mentions a seed.</summary>
        private static bool LooksLikeSeed(CropKind crop)
        {
            return crop.Label != null && crop.Label.IndexOf("seed", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>The option card a stored crop key maps to, so the UI can show its name.</summary>
        internal static CropKind PermissionRepresentative(CropKind crop)
        {
            string key = PermissionKey(crop);
            return PermissionOptions().FirstOrDefault(option => PermissionKey(option) == key);
        }

        /// <summary>
        /// True when a managed farm may grow this crop. Granting either half of a rotation grants the
        /// family - one name per family. "*" allows everything. Leaving no crop selected is valid and
        /// means nothing may be grown until a player toggles one back on.
        /// </summary>
        internal static bool PermissionEnabled(string serialized, CropKind crop)
        {
            if (crop is null)
            {
                return false;
            }
            // "*" short-circuits before parsing, so it also allows crops discovered after it was
            // stored.
            if (serialized == AllPermissionsToken)
            {
                return true;
            }
            return ParsePermissions(serialized).Contains(PermissionKey(crop));
        }

        internal static string TogglePermission(string serialized, CropKind crop)
        {
            string key = PermissionKey(crop);
            if (string.IsNullOrEmpty(key))
            {
                return NormalizePermissions(serialized);
            }

            HashSet<string> known = KnownKeys();
            // Toggling from "*" starts from every known key, so switching one crop off leaves the
            // others on.
            HashSet<string> enabled = serialized == AllPermissionsToken
                ? new HashSet<string>(known, StringComparer.Ordinal)
                : ParsePermissions(serialized);
            if (!enabled.Remove(key))
            {
                enabled.Add(key);
            }
            return SerializePermissions(enabled, known);
        }

        /// <summary>
        /// Store a valid allow-list in the shortest equivalent form. Enabling every known crop becomes
        /// "*", so future crop discoveries remain inherited allowed. Missing known crops need no
        /// deny token: containment is the safe default and survives catalogue changes.
        /// </summary>
        internal static string NormalizePermissions(string serialized)
        {
            // A null string is treated as allow-all.
            if (serialized is null || serialized == AllPermissionsToken)
            {
                return AllPermissionsToken;
            }
            HashSet<string> known = KnownKeys();
            HashSet<string> enabled = ParsePermissions(serialized);
            // Keys for crops this scene does not know are dropped before serializing.
            enabled.IntersectWith(known);
            return SerializePermissions(enabled, known);
        }

        private static HashSet<string> KnownKeys()
        {
            return new HashSet<string>(
                PermissionOptions().Select(PermissionKey),
                StringComparer.Ordinal);
        }

        private static HashSet<string> ParsePermissions(string serialized)
        {
            return new HashSet<string>(
                (serialized ?? string.Empty)
                    .Split(new[] { PermissionSeparator }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(value => value.Trim())
                    .Where(value => !string.IsNullOrEmpty(value)),
                StringComparer.Ordinal);
        }

        private static string SerializePermissions(HashSet<string> enabled, HashSet<string> known)
        {
            // With an empty catalogue "*" is never produced, so an empty known set cannot turn a
            // list into allow-all.
            if (known.Count > 0 && known.All(enabled.Contains))
            {
                return AllPermissionsToken;
            }

            string selected = string.Join(
                PermissionSeparator.ToString(),
                enabled.Where(known.Contains).OrderBy(value => value, StringComparer.Ordinal));
            // An empty selection is stored as "-" rather than an empty string, which
            // NormalizePermissions would not read as allow-all either way.
            return string.IsNullOrEmpty(selected) ? NoPermissionsToken : selected;
        }

        /// <summary>
        /// The material a crop's standing stock is stored under: the first, in ordinal order, of the
        /// drop names of its family's representative. Null when there is no such drop.
        /// </summary>
        internal static string LedgerKey(CropKind crop)
        {
            CropKind representative = PermissionRepresentative(crop);
            if (representative == null || representative.DropNames.Count == 0)
            {
                return null;
            }
            // Ordinal order makes the choice stable when a family drops several items.
            return representative.DropNames.OrderBy(name => name, StringComparer.Ordinal).FirstOrDefault();
        }

        /// <summary>
        /// The standing stock settlements maintain, rebuilt from the wire serialization by taking the highest
        /// target each one holds under a ledger name, since families sharing a ledger name cannot be kept apart.
        /// </summary>
        internal static Dictionary<string, int> LedgerTargetsFrom(string serialized)
        {
            Dictionary<string, int> targets = new Dictionary<string, int>(StringComparer.Ordinal);
            Dictionary<string, int> byFamily = ParseStockTargets(serialized);
            if (byFamily.Count == 0)
            {
                return targets;
            }
            // Walk the families this scene knows.
            foreach (CropKind crop in PermissionOptions())
            {
                string otherFamily = PermissionKey(crop);
                if (string.IsNullOrEmpty(otherFamily) || !byFamily.TryGetValue(otherFamily, out int family))
                {
                    continue;
                }
                string key = LedgerKey(crop);
                if (string.IsNullOrEmpty(key))
                {
                    continue;
                }
                // Two families sharing a ledger name keep the larger target: 40 and 25 give 40.
                if (!targets.TryGetValue(key, out int existing) || family > existing)
                {
                    targets[key] = family;
                }
            }
            return targets;
        }

        /// <summary>How many of this crop a settlement keeps in hand; 0 when it is not stocking one.</summary>
        internal static int StockTarget(string serialized, CropKind crop)
        {
            string family = PermissionKey(crop);
            return string.IsNullOrEmpty(family) || !ParseStockTargets(serialized).TryGetValue(family, out int target)
                ? 0 : target;
        }

        /// <summary>
        /// A settlement's stock map with one target set or cleared. Entries for crops this scene does
        /// not know are dropped.
        /// </summary>
        internal static string SetStockTarget(string serialized, CropKind crop, int target)
        {
            string family = PermissionKey(crop);
            HashSet<string> known = KnownKeys();
            Dictionary<string, int> targets = ParseStockTargets(serialized)
                .Where(pair => known.Contains(pair.Key))
                .ToDictionary(pair => pair.Key, pair => pair.Value, StringComparer.Ordinal);
            if (known.Contains(family) && target > 0)
            {
                // A stored target is kept between 1 and MostOfAnything; 0 or a negative clears it.
                targets[family] = Mathf.Clamp(target, 1, MostOfAnything);
            }
            else
            {
                targets.Remove(family);
            }
            return SerializeStockTargets(targets);
        }

        /// <summary>
        /// Parse the wire form back into a settlement's stock targets. Only well-formed, positive entries
        /// are kept.
        /// </summary>
        private static Dictionary<string, int> ParseStockTargets(string serialized)
        {
            Dictionary<string, int> targets = new Dictionary<string, int>(StringComparer.Ordinal);
            foreach (string entry in (serialized ?? string.Empty)
                         .Split(new[] { PermissionSeparator }, StringSplitOptions.RemoveEmptyEntries))
            {
                // The last '=' splits key from number, and an entry starting with '=' has no key
                // and is dropped.
                int split = entry.LastIndexOf('=');
                if (split > 0 && int.TryParse(entry.Substring(split + 1), out int target) && target > 0)
                {
                    // A key repeated in the string keeps its last value.
                    targets[entry.Substring(0, split)] = Mathf.Clamp(target, 1, MostOfAnything);
                }
            }
            return targets;
        }

        private static string SerializeStockTargets(Dictionary<string, int> targets)
        {
            return string.Join(
                PermissionSeparator.ToString(),
                targets
                    .Where(pair => pair.Value > 0)
                    .OrderBy(pair => pair.Key, StringComparer.Ordinal)
                    .Select(pair => $"{pair.Key}={pair.Value}"));
        }

        internal static List<CropKind> AvailableTo(Player player)
        {
            // A null player sees every crop; otherwise only crops whose seed the player has
            // discovered.
            return All().Where(crop => player == null || player.IsKnownMaterial(crop.SeedName)).ToList();
        }

        /// <summary>True when this prefab is a ripe form of a cultivated plant.</summary>
        internal static bool IsCultivated(string prefabName)
        {
            string clean = CleanPrefabName(prefabName);
            if (string.IsNullOrEmpty(clean))
            {
                return false;
            }
            foreach (CropKind crop in All())
            {
                if (!crop.RegrowsWild && crop.RipeForms.Contains(clean))
                {
                    return true;
                }
            }
            return false;
        }

        internal static string CleanPrefabName(string name)
        {
            // Spawned instances carry "(Clone)", stripped so they match prefab names.
            return string.IsNullOrEmpty(name) ? string.Empty : name.Replace("(Clone)", string.Empty).Trim();
        }

        internal static string FriendlyName(string raw)
        {
            raw = CleanPrefabName(raw);
            if (string.IsNullOrEmpty(raw))
            {
                return "Unknown crop";
            }
            // Only the first matching prefix is removed.
            foreach (string prefix in SaplingPrefixes)
            {
                if (raw.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                {
                    raw = raw.Substring(prefix.Length);
                    break;
                }
            }
            StringBuilder words = new StringBuilder(raw.Length + 8);
            for (int i = 0; i < raw.Length; i++)
            {
                char c = raw[i];
                if (c == '_' || c == '-')
                {
                    words.Append(' ');
                    continue;
                }
                // A space is inserted before an upper-case letter that follows a lower-case one,
                // so "RaspberryBush" becomes "Raspberry bush".
                if (i > 0 && char.IsUpper(c) && raw[i - 1] != '_' && !char.IsUpper(raw[i - 1]))
                {
                    words.Append(' ');
                }
                words.Append(c);
            }
            string text = words.ToString().Trim().ToLowerInvariant();
            // The result is lower-cased and then only the first letter is capitalised.
            return text.Length == 0 ? "Unknown crop" : char.ToUpperInvariant(text[0]) + text.Substring(1);
        }
    }

    internal sealed class CropKind
    {
        internal string SeedlingPrefabName;
        internal GameObject Seedling;
        internal string SeedName;
        internal string SeedPrefab;
        internal string Label;
        internal float Spacing;
        // Prefab names that count as this crop standing there: its ripe forms.
        internal readonly HashSet<string> RipeForms = new HashSet<string>();
        // What one harvest of one plant drops, by prefab and by item name.
        internal readonly HashSet<string> DropPrefabs = new HashSet<string>();
        internal readonly HashSet<string> DropNames = new HashSet<string>();
        internal int PerHarvest = 1;
        // True for a wild bush or undergrowth that regrows on its own once picked.
        internal bool RegrowsWild;
    }
}
