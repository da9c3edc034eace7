/*
 * Answers the crop questions that the planting and harvesting steps ask: which crops a field sows
 * and in what order, how many seeds stay back, whether a field's stock target is met, whether its
 * seed is short enough to need the partner crop, how many plants a field holds or already has, and
 * which pickables belong to a crop or to its cycle family. Holdings are cached once per frame in
 * Held, and stock answers for StockAnswerGoodFor seconds. The ripe-form sets per configured crop
 * are kept in a static dictionary that every farmer shares. CropsInGround counts plants through a
 * physics overlap of the field's column plus a scan of cached scene pickables, with each root
 * object counted once.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Innangard.Jobs
{
    // The crops themselves: what counts as a plant, a ripe one, a field's produce,
    // its planting order and the seeds in hand.
    internal sealed partial class FarmerJob : ISettlerJob
    {
        /// <summary>
        /// Layers a crop's colliders may sit on. CropsInGround uses them to count plants, and
        /// HasGameGrowSpace uses them to look for healthy plants around a spot.
        /// </summary>
        static readonly int CropLayers = LayerMask.GetMask("Default", "static_solid", "Default_small",
            "piece", "piece_nonsolid", "item");
        /// <summary>
        /// Static cache, shared by every farmer, of FamilyRipeForms per configured crop. It is
        /// built on the first ask for a crop and reused after that.
        /// </summary>
        static readonly Dictionary<CropKind, HashSet<string>> RipeFamilies = new();

        // Planting order for a field whose cycle has two halves.
        static IEnumerable<CropKind> PlantingOrder(FarmMarker field)
        {
            // A field with no crop chosen yields an empty sequence, so nothing is planted there.
            var first = field?.Crop;
            if (first == null) yield break;
            // A crop without a cycle partner is the only crop its field sows.
            var partner = CropCatalog.CyclePartner(first);
            if (partner == null) { yield return first; yield break; }
            // Callers take the first crop in this order that finds a spot, so the flag decides
            // which half gets sown when both could be. Example: crop A with partner B yields B
            // then A when CombinedPartnerNext is set, and A then B otherwise.
            if (field.CombinedPartnerNext)
            {
                yield return partner;
                yield return first;
            }
            else
            {
                yield return first;
                yield return partner;
            }
        }

        /// <summary>
        /// Upper bound on the seeds taken in one FetchSeed trip for ordinary planting. A trip for a
        /// recovery partner takes one seed.
        /// </summary>
        const int MostSeedFetched = 10;

        // What the settlement holds of an item, in chests and drawers; read
        // once per frame.
        int Held(SettlerController s, string sharedName)
        {
            // Time.time stays the same for a whole frame, so a changed value means a new frame,
            // and the counts from the last frame are dropped.
            if (!Mathf.Approximately(_heldAt, UnityEngine.Time.time))
            {
                _heldAt = UnityEngine.Time.time;
                _heldNow.Clear();
            }
            // Each item name is counted once per frame, however many fields and crops ask about
            // it.
            if (!_heldNow.TryGetValue(sharedName, out int held))
            {
                // Counts chest stock plus drawer supply only, not the farmer's own inventory.
                // Callers that count carried seeds add InventoryItemCount themselves.
                held = s.SettlementItemCount(sharedName) + ItemDrawerBridge.SupplyCount(s, sharedName);
                _heldNow[sharedName] = held;
            }
            return held;
        }

        /// <summary>
        /// True when the crop is the other half of the field's configured cycle. It must not share
        /// the configured crop's seedling prefab, and CropCatalog must pair the two. A null field,
        /// a null configured crop or a null crop gives false.
        /// </summary>
        static bool IsRotationPartner(FarmMarker field, CropKind crop)
        {
            var configured = field?.Crop;
            if (configured == null || crop == null || configured.SeedlingPrefabName == crop.SeedlingPrefabName)
                return false;
            return CropCatalog.IsCycleCrop(configured, crop);
        }

        /// <summary>
        /// Same test under another name. At every call site a crop that passes it is sown only
        /// while NeedsPartnerForSeed also says so.
        /// </summary>
        static bool IsRecoveryPartner(FarmMarker field, CropKind crop) => IsRotationPartner(field, crop);

        // How many seeds stay in storage rather than going into the ground.
        // When the partner crop is gone and nothing grows in the field, the
        // reserve is planted to start the line again.
        int SeedReserveFor(SettlerController s, FarmMarker field, CropKind crop)
        {
            // A recovery partner keeps no reserve, so every seed of it counts as spare.
            if (IsRecoveryPartner(field, crop)) return 0;
            // Negative config values are clamped to zero.
            int reserve = Mathf.Max(0, InnConfig.FarmSeedReserve.Value);
            // A crop whose own drops include its seed keeps no reserve.
            if (crop != null && crop.DropNames.Contains(crop.SeedName)) return 0;
            var partner = CropCatalog.CyclePartner(crop);
            // With no reserve, no partner, or no field (garden beds pass null), the configured
            // reserve stands as it is.
            if (reserve <= 0 || partner == null || field == null) return reserve;
            // The partner counts as gone only when neither the farmer nor the chests and drawers
            // hold a single seed of it.
            bool partnerGone = s.InventoryItemCount(partner.SeedName) + Held(s, partner.SeedName) <= 0;
            bool nothingGrowing = CropsInGround(field, partner) <= 0 && CropsInGround(field, crop) <= 0;
            // The reserve is released only when both conditions hold. Example: with reserve 5, no
            // partner seed anywhere and no plants of either half in the field, this returns 0, so
            // the last 5 seeds may be sown.
            if (!partnerGone || !nothingGrowing) return reserve;
            // The log line is throttled to once per BadPlantSpotFor seconds for each farmer.
            if (UnityEngine.Time.time >= _nextStrandedReport)
            {
                _nextStrandedReport = UnityEngine.Time.time + BadPlantSpotFor;
                Diagnostics.Log($"Innangard[farm]: {s.PanelName} has no {partner.SeedName} left and nothing growing " +
                    $"in the {crop.SeedlingPrefabName} field; planting the {crop.SeedName} reserve to start the line again");
            }
            return 0;
        }

        // Whether the field's seed runs short enough that its partner crop,
        // which yields that seed, must be grown.
        bool NeedsPartnerForSeed(SettlerController s, FarmMarker field, CropKind partner)
        {
            var configured = field?.Crop;
            // Only a real rotation partner of the field can be needed. Any other crop gives false.
            if (configured == null || !IsRotationPartner(field, partner)) return false;
            int reserve = Mathf.Max(0, InnConfig.FarmSeedReserve.Value);
            int growing = CropsInGround(field, configured);
            // Room is the field's capacity for its own crop, less the plants of both halves
            // already in the ground, and never below zero.
            int room = Mathf.Max(0, FieldCapacity(field, configured) - growing - CropsInGround(field, partner));
            // Seed wanted is the reserve, plus the larger of two partner harvests and the larger
            // of what grows and what could still be planted. Example: reserve 5, partner
            // PerHarvest 3, 4 growing, capacity 20, 2 partner plants gives room 14 and wanted 5 +
            // max(6, 14) = 19.
            int wanted = reserve + Mathf.Max(2 * Mathf.Max(1, partner.PerHarvest), Mathf.Max(growing, room));
            int have = s.InventoryItemCount(configured.SeedName) + Held(s, configured.SeedName);
            // Partner plants already in the ground count as seed on the way, each worth PerHarvest
            // (at least 1). Continuing the example, 2 plants give 6, so 12 seeds in hand and in
            // store make 18, which is at or below 19: the partner is needed.
            int coming = CropsInGround(field, partner) * Mathf.Max(1, partner.PerHarvest);
            // An exact match also counts as short, so the partner is still grown when supply only
            // just meets the want.
            return have + coming <= wanted;
        }

        bool StockTargetMet(SettlerController s, FarmMarker field, List<FarmMarker> allowed)
        {
            var chosen = field?.Crop;
            if (chosen == null) return false;
            // The halves of a cycle share one stock line.
            string family = CropCatalog.PermissionKey(chosen);
            // The stored time is the expiry of an answer, not the time it was read. A cached
            // answer is reused until that time passes.
            if (_stockAnsweredAt.TryGetValue(family, out float answered) &&
                UnityEngine.Time.time < answered && _stockAnswer.TryGetValue(family, out bool answer))
                return answer;

            // A ceiling of zero or below reads as not met, so the field stays plantable. That
            // answer is cached like any other.
            int ceiling = s.FarmerStockCeiling(chosen);
            if (ceiling <= 0)
            {
                _stockAnsweredAt[family] = UnityEngine.Time.time + StockAnswerGoodFor;
                _stockAnswer[family] = false;
                return false;
            }
            var product = CropCatalog.PermissionRepresentative(chosen);
            // A null representative gives false without caching anything, so the question is asked
            // again on the next call.
            if (product == null) return false;
            // Holdings add up every drop name of the representative product: chests, drawers and
            // the farmer's own inventory.
            int held = product.DropNames.Sum(name => Held(s, name) + s.InventoryItemCount(name));
            // What is already growing counts toward the target.
            int growing = allowed
                .Where(other => other?.Crop != null &&
                    CropCatalog.PermissionKey(other.Crop) == family)
                .Sum(other => CropsInGround(other, product) * Mathf.Max(1, product.PerHarvest));
            // Example: ceiling 50, 30 held and 4 plants growing at PerHarvest 3 gives 30 + 12 =
            // 42, which is below 50, so the target is not met.
            bool met = held + growing >= ceiling;
            _stockAnsweredAt[family] = UnityEngine.Time.time + StockAnswerGoodFor;
            _stockAnswer[family] = met;
            return met;
        }

        // How many plants fit in the field's circle at the planting spacing.
        static int FieldCapacity(FarmMarker field, CropKind crop)
        {
            if (field == null || crop == null) return 0;
            float spacing = Mathf.Max(1.15f, crop.Spacing * 2.15f);
            return Mathf.FloorToInt(Mathf.PI * field.Radius * field.Radius / (spacing * spacing) * 0.9f);
        }

        /// <summary>
        /// A point is in the field when its horizontal distance is within the radius plus margin
        /// and its height is within Rise of that reach. This lets fields on slopes count what
        /// stands above and below the stake.
        /// </summary>
        internal static bool InField(FarmMarker field, Vector3 point, float margin = 0f)
        {
            float reach = field.Radius + margin;
            return Utils.DistanceXZ(point, field.Position) <= reach &&
                Mathf.Abs(point.y - field.Position.y) <= Rise(reach);
        }

        /// <summary>
        /// The height tolerance equals the reach but is never under 4. A field of radius 2 still
        /// allows 4 up and down.
        /// </summary>
        static float Rise(float reach) => Mathf.Max(4f, reach);

        /// <summary>
        /// Gives the same volume as InField, shaped as a capsule for physics overlap queries: its
        /// end points lie Rise(reach) below and above the stake, and its radius is the reach.
        /// </summary>
        internal static void Column(FarmMarker field, float margin, out Vector3 bottom, out Vector3 top, out float reach)
        {
            reach = field.Radius + margin;
            var rise = Vector3.up * Rise(reach);
            bottom = field.Position - rise;
            top = field.Position + rise;
        }

        /// <summary>
        /// Counts distinct plants of this crop in the field, growing or ripe. Plants are keyed by
        /// root object instance ID, so a plant with several colliders, or one found by both passes,
        /// counts once.
        /// </summary>
        static int CropsInGround(FarmMarker field, CropKind crop)
        {
            if (field == null || crop == null) return 0;
            var roots = new HashSet<int>();
            // A margin of 1 widens the capsule one unit past the field's edge.
            Column(field, 1f, out var bottom, out var top, out float reach);
            // Trigger colliders are included in the overlap.
            foreach (var hit in Physics.OverlapCapsule(bottom, top, reach, CropLayers, QueryTriggerInteraction.Collide))
            {
                if (hit == null) continue;
                var plant = hit.GetComponentInParent<Plant>();
                if (plant != null && IsSameSeedling(plant, crop))
                    roots.Add(plant.transform.root.gameObject.GetInstanceID());
                var pickable = hit.GetComponentInParent<Pickable>();
                if (pickable != null && IsSameCrop(pickable, crop))
                    roots.Add(pickable.transform.root.gameObject.GetInstanceID());
            }
            // A second pass over cached scene pickables catches ripe ones that the overlap missed.
            // Only active ones inside the field with no margin count.
            foreach (var pickable in SceneObjectCache.Get<Pickable>(0.5f))
            {
                if (pickable != null && pickable.gameObject.activeInHierarchy &&
                    InField(field, pickable.transform.position) && IsSameCrop(pickable, crop))
                    roots.Add(pickable.transform.root.gameObject.GetInstanceID());
            }
            return roots.Count;
        }

        /// <summary>
        /// Matches the object's cleaned prefab name, or its root's, against the crop's seedling
        /// prefab.
        /// </summary>
        static bool IsSameSeedling(Plant plant, CropKind crop)
        {
            if (plant == null || crop == null) return false;
            return CropCatalog.CleanPrefabName(plant.gameObject.name) == crop.SeedlingPrefabName ||
                CropCatalog.CleanPrefabName(plant.transform.root.name) == crop.SeedlingPrefabName;
        }

        /// <summary>
        /// Matches the pickable's cleaned name, or its root's, against the crop's ripe forms only,
        /// not those of its cycle partner.
        /// </summary>
        static bool IsSameCrop(Pickable pickable, CropKind crop)
        {
            if (pickable == null || crop == null) return false;
            return crop.RipeForms.Contains(CropCatalog.CleanPrefabName(pickable.gameObject.name)) ||
                crop.RipeForms.Contains(CropCatalog.CleanPrefabName(pickable.transform.root.name));
        }

        /// <summary>
        /// Like IsSameCrop, but tested against the ripe forms of every crop in the configured
        /// crop's cycle, so the partner half counts as the field's own harvest.
        /// </summary>
        internal static bool IsSameCropFamily(Pickable pickable, CropKind configured)
        {
            if (pickable == null || configured == null) return false;
            var forms = FamilyRipeForms(configured);
            return forms.Contains(CropCatalog.CleanPrefabName(pickable.gameObject.name)) ||
                forms.Contains(CropCatalog.CleanPrefabName(pickable.transform.root.name));
        }

        /// <summary>
        /// Gathers the ripe forms of every catalog crop that CropCatalog.IsCycleCrop pairs with the
        /// configured one, then stores the set in RipeFamilies for later calls.
        /// </summary>
        static HashSet<string> FamilyRipeForms(CropKind configured)
        {
            if (RipeFamilies.TryGetValue(configured, out var forms)) return forms;
            forms = new HashSet<string>(System.StringComparer.Ordinal);
            foreach (var crop in CropCatalog.All())
            {
                if (CropCatalog.IsCycleCrop(configured, crop)) forms.UnionWith(crop.RipeForms);
            }
            RipeFamilies[configured] = forms;
            return forms;
        }

        /// <summary>
        /// True when the farmer carries the seed of any catalog crop, not only the crops of its
        /// fields.
        /// </summary>
        static bool CarryingSeed(SettlerController s)
        {
            if (s.Inv == null) return false;
            foreach (var crop in CropCatalog.All())
            {
                if (!string.IsNullOrEmpty(crop.SeedName) && s.InventoryItemCount(crop.SeedName) > 0) return true;
            }
            return false;
        }

        /// <summary>
        /// Status text for a seed shortage that the partner crop explains: either the partner is
        /// still growing, or there is no partner seed to grow more from. It returns null when there
        /// is no partner or neither case applies, and the caller then uses the plain "Missing"
        /// text.
        /// </summary>
        string WhySeedIsShort(SettlerController s, FarmMarker field, CropKind crop)
        {
            var partner = CropCatalog.CyclePartner(crop);
            if (partner == null || string.IsNullOrEmpty(partner.SeedName)) return null;
            string seed = CropCatalog.FriendlyName(crop.SeedPrefab);
            if (CropsInGround(field, partner) > 0)
                return "Short of " + seed + " - waiting for " + CropCatalog.FriendlyName(partner.SeedlingPrefabName) + " to ripen";
            if (s.InventoryItemCount(partner.SeedName) + Held(s, partner.SeedName) <= 0)
                return "Short of " + seed + " - and no " + CropCatalog.FriendlyName(partner.SeedPrefab) + " in the chests to grow more from";
            return null;
        }
    }
}
