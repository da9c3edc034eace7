/*
 * Runs the garden side of the job: crops sown by hand in the settlement's work area, outside every
 * field. FindGardenRipe picks the nearest ripe hand-sown crop, and GardenHarvest walks to it and
 * picks it. A pick that will not regrow becomes a bed in GardenBeds, and each pick's spot is
 * watched for GardenDropsFor seconds so GardenProduce can find what fell there. TakeGardenBed
 * claims the nearest bed with seed to spare in a static map that every farmer shares. GardenSow
 * then fetches seed, tills if the crop needs it, sows, and removes the bed after one attempt.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Innangard.Jobs
{
    // The gardens: hand-sown crops in the settlement outside any field, picked
    // when ripe and sown again in the same spot.
    internal sealed partial class FarmerJob : ISettlerJob
    {
        /// <summary>
        /// At most one ripe-garden scan per this many seconds, for each farmer.
        /// </summary>
        const float GardenScanEvery = 4f;
        /// <summary>
        /// Radius around a garden pick's spot that is searched for its drops.
        /// </summary>
        const float GardenDropReach = 3.5f;
        /// <summary>
        /// How long a garden pick's spot is watched for drops.
        /// </summary>
        const float GardenDropsFor = 20f;
        /// <summary>
        /// How long this farmer skips a bed it had no seed for, or could not reach.
        /// </summary>
        const float GardenBedWaitsFor = 30f;

        Pickable _gardenRipe;
        CropKind _gardenCrop;
        GardenBeds.Bed _gardenBed;
        CropKind _gardenBedCrop;
        bool _gardenTilled;
        float _gardenScanAt;
        bool _looseFromGarden;
        string _gardenNote;
        /// <summary>
        /// Static map from ripe-form name to garden crop. It is rebuilt whenever the catalog's
        /// count differs from _ripeToCropBuiltFrom, which starts at -1.
        /// </summary>
        static Dictionary<string, CropKind> _ripeToCrop;
        static int _ripeToCropBuiltFrom = -1;

        // Where a garden harvest dropped its produce, and until when to look.
        readonly List<KeyValuePair<Vector3, CropKind>> _gardenDropSpots = [];
        /// <summary>
        /// Expiry times kept parallel, by index, with _gardenDropSpots. The two lists are added to
        /// and removed from together.
        /// </summary>
        readonly List<float> _gardenDropUntil = [];
        /// <summary>
        /// Bed key mapped to the time before which this farmer skips that bed.
        /// </summary>
        readonly Dictionary<string, float> _gardenBedWaitUntil = [];
        /// <summary>
        /// Static, shared by every farmer: bed key mapped to the farmer holding it and the claim's
        /// expiry. Other farmers skip the bed while that claim lasts.
        /// </summary>
        static readonly Dictionary<string, KeyValuePair<SettlerController, float>> BedClaims = new();

        /// <summary>
        /// False when the config entry is not bound, as well as when it is switched off.
        /// </summary>
        static bool TendsGardens =>
            InnConfig.FarmerTendsGardens != null && InnConfig.FarmerTendsGardens.Value;

        static CropKind GardenCropOf(Pickable pickable)
        {
            var all = CropCatalog.All();
            // The map is rebuilt only when it is missing or the catalog's size has changed.
            if (_ripeToCrop == null || _ripeToCropBuiltFrom != all.Count)
            {
                _ripeToCrop = new Dictionary<string, CropKind>(System.StringComparer.Ordinal);
                foreach (var crop in all)
                {
                    // Wild-regrowing crops, and crops without a seedling, are never garden crops.
                    if (crop == null || crop.RegrowsWild || crop.Seedling == null) continue;
                    foreach (string form in crop.RipeForms)
                    {
                        // When two crops share a ripe form, the first in catalog order wins.
                        if (!_ripeToCrop.ContainsKey(form)) _ripeToCrop[form] = crop;
                    }
                }
                _ripeToCropBuiltFrom = all.Count;
            }
            // The object's own cleaned name is tried before its root's name.
            if (_ripeToCrop.TryGetValue(CropCatalog.CleanPrefabName(pickable.gameObject.name), out var found))
                return found;
            return _ripeToCrop.TryGetValue(CropCatalog.CleanPrefabName(pickable.transform.root.name), out found)
                ? found
                : null;
        }

        /// <summary>
        /// A crop counts as hand-sown at a spot when its seedling has a Plant and either needs no
        /// cultivated ground or the ground there is cultivated now.
        /// </summary>
        static bool SownByHand(CropKind crop, Vector3 spot)
        {
            var plant = crop.Seedling.GetComponent<Plant>();
            if (plant == null) return false;
            if (!plant.m_needCultivatedGround) return true;
            var ground = Heightmap.FindHeightmap(spot);
            return ground != null && ground.IsCultivated(spot);
        }

        static bool InAnyField(List<FarmMarker> fields, Vector3 point)
        {
            for (int i = 0; i < fields.Count; i++)
            {
                var field = fields[i];
                // Invalid fields are ignored, and the field edge has no margin.
                if (field != null && field.IsValid && InField(field, point)) return true;
            }
            return false;
        }

        static string BedKey(GardenBeds.Bed bed)
        {
            // Key built from the bed's seedling and its spot rounded to half a unit. Example: x
            // 3.3 and z -1.2 give 7,-2.
            return bed.Seedling + "@" + Mathf.RoundToInt(bed.Spot.x * 2f) + "," + Mathf.RoundToInt(bed.Spot.z * 2f);
        }

        void FindGardenRipe(SettlerController s)
        {
            // The garden target is cleared first, so a return before the scan leaves none set.
            _gardenRipe = null;
            _gardenCrop = null;
            if (!TendsGardens || !s.FarmerCanHarvest || UnityEngine.Time.time < _gardenScanAt) return;
            _gardenScanAt = UnityEngine.Time.time + GardenScanEvery;
            var keepOut = KeepOut(s);
            var fields = FarmMarker.MarkersFor(s.Home, s.SettlementOwnerId);
            Pickable nearest = null;
            CropKind nearestCrop = null;
            float nearestDistance = float.MaxValue;
            foreach (var pickable in SceneObjectCache.Get<Pickable>(0.5f))
            {
                if (pickable == null || !pickable.CanBePicked()) continue;
                var crop = GardenCropOf(pickable);
                if (crop == null) continue;
                var where = pickable.transform.position;
                float distance = s.DistanceTo3D(where);
                // Distance is tested first. A candidate then needs WorkArea.Contains to accept its
                // spot, and must lie outside every field, have its crop enabled, be hand-sown at
                // that spot, not have been unreachable lately, and not be taken by another farmer.
                if (distance >= nearestDistance ||
                    !WorkArea.Contains(where, keepOut) ||
                    InAnyField(fields, where) ||
                    !s.FarmerCropEnabled(crop) ||
                    !SownByHand(crop, where) ||
                    CannotReachLately(pickable.gameObject) ||
                    GroundClaims.TakenFrom(pickable, s, distance)) continue;
                nearest = pickable;
                nearestCrop = crop;
                nearestDistance = distance;
            }
            if (nearest != null)
            {
                // The winner is claimed before GardenHarvest walks to it.
                GroundClaims.Hold(nearest, s, nearestDistance);
                _gardenRipe = nearest;
                _gardenCrop = nearestCrop;
            }
        }

        bool GardenHarvest(SettlerController s)
        {
            if (_gardenRipe == null) return false;
            // The errand is checked again each Tick, since the settings or the plant can change
            // during the walk.
            if (!TendsGardens || !s.FarmerCanHarvest || !_gardenRipe.CanBePicked() || !s.FarmerCropEnabled(_gardenCrop))
            {
                ForgetGardenHarvest();
                return false;
            }
            var where = _gardenRipe.transform.position;
            if (!GroundClaims.Hold(_gardenRipe, s, s.DistanceTo3D(where)))
            {
                ForgetGardenHarvest();
                return false;
            }
            if (s.DistanceTo(where) > HarvestReach)
            {
                s.GoTo(where, 1.4f, run: s.DistanceTo(where) > 8f, SettlerWork.TargetKind.Field);
                if (s.Ai.PathBlocked)
                {
                    CouldNotReach(_gardenRipe.gameObject);
                    ForgetGardenHarvest();
                    return false;
                }
                s.SetStatus("$inn_doing_farmer_move_garden");
                return true;
            }
            s.Hold();
            var ripe = _gardenRipe;
            var crop = _gardenCrop;
            // A crop that does not grow back leaves a bed to sow again.
            bool leavesBed = ripe.m_respawnTimeMinutes <= 0f;
            if (s.PickHarvest(ripe))
            {
                s.PlayInteractionGesture();
                ForgetStockAnswers();
                s.GainWorkSkill(1f);
                if (leavesBed)
                {
                    // The bed is recorded at ground height under the pick, and against the
                    // settlement's Frithstone.
                    var bedSpot = where;
                    var ground = Heightmap.FindHeightmap(bedSpot);
                    if (ground != null && ground.GetWorldHeight(bedSpot, out float height)) bedSpot.y = height;
                    GardenBeds.Add(Frithstone.FindFor(s.Home, s.SettlementOwnerId), crop, bedSpot);
                }
                // Every successful pick's spot is watched for drops, whether or not it leaves a
                // bed.
                _gardenDropSpots.Add(new KeyValuePair<Vector3, CropKind>(where, crop));
                _gardenDropUntil.Add(UnityEngine.Time.time + GardenDropsFor);
                Diagnostics.Log($"Innangard[farm]: {s.PanelName} reaped a garden {crop.SeedlingPrefabName} at {where:F1}");
            }
            ForgetGardenHarvest();
            _searchAt = UnityEngine.Time.time + PauseAfterHarvest;
            // Setting _gardenScanAt to 0 lets the next ripe scan run at once.
            _gardenScanAt = 0f;
            s.SetStatus("$inn_doing_farmer_garden");
            return true;
        }

        ItemDrop GardenProduce(SettlerController s)
        {
            // The loop walks backwards, so RemoveAt keeps the remaining indices of both lists
            // aligned.
            for (int i = _gardenDropUntil.Count - 1; i >= 0; i--)
            {
                if (UnityEngine.Time.time >= _gardenDropUntil[i])
                {
                    _gardenDropUntil.RemoveAt(i);
                    _gardenDropSpots.RemoveAt(i);
                }
            }
            if (_gardenDropSpots.Count == 0 || s.Inv == null) return null;
            ItemDrop nearest = null;
            float nearestDistance = float.MaxValue;
            foreach (var dropSpot in _gardenDropSpots)
            {
                // Uses the shared DropHits buffer, which the next query overwrites.
                int hits = Physics.OverlapSphereNonAlloc(dropSpot.Key, GardenDropReach, DropHits, ItemLayer);
                for (int i = 0; i < hits; i++)
                {
                    var hit = DropHits[i];
                    if (hit == null) continue;
                    var body = hit.attachedRigidbody;
                    var drop = body != null ? body.GetComponent<ItemDrop>() : hit.GetComponent<ItemDrop>();
                    if (drop == null || !SettlerController.LiesLoose(drop)) continue;
                    float distance = s.DistanceTo3D(drop.transform.position);
                    if (distance >= nearestDistance ||
                        s.IsSetAside(drop.gameObject.GetInstanceID()) ||
                        GroundClaims.TakenFrom(drop, s, distance)) continue;
                    string name = CropCatalog.CleanPrefabName(
                        drop.m_itemData.m_dropPrefab != null
                            ? drop.m_itemData.m_dropPrefab.name
                            : drop.gameObject.name);
                    // Only produce of the crop picked at that spot counts, and only when the whole
                    // stack fits.
                    if (dropSpot.Value.DropPrefabs.Contains(name) &&
                        s.Inv.CanAddItem(drop.m_itemData, drop.m_itemData.m_stack))
                    {
                        nearest = drop;
                        nearestDistance = distance;
                    }
                }
            }
            return nearest;
        }

        bool TakeGardenBed(SettlerController s)
        {
            // The note is cleared each call, so it reports only the current pass.
            _gardenNote = null;
            if (!TendsGardens || !s.FarmerCanPlant) return false;
            var beds = GardenBeds.For(Frithstone.FindFor(s.Home, s.SettlementOwnerId));
            if (beds.Count == 0) return false;
            var keepOut = KeepOut(s);
            GardenBeds.Bed nearest = null;
            CropKind nearestCrop = null;
            float nearestDistance = float.MaxValue;
            foreach (var bed in beds)
            {
                string key = BedKey(bed);
                // Beds that this farmer set aside are skipped until their wait ends.
                if (_gardenBedWaitUntil.TryGetValue(key, out float waitUntil) && UnityEngine.Time.time < waitUntil) continue;
                // Beds claimed by another farmer are skipped while the claim lasts. An expired
                // claim, or this farmer's own, does not block.
                if (BedClaims.TryGetValue(key, out var claim) && claim.Key != s && claim.Key != null &&
                    UnityEngine.Time.time < claim.Value) continue;
                float distance = s.DistanceTo(bed.Spot);
                if (distance >= nearestDistance) continue;
                var crop = CropCatalog.Find(bed.Seedling);
                if (crop == null || crop.Seedling == null || !s.FarmerCropEnabled(crop) ||
                    !WorkArea.Contains(bed.Spot, keepOut)) continue;
                // A null field gives the plain configured reserve, or none for a crop that drops
                // its own seed.
                int reserve = SeedReserveFor(s, null, crop);
                if (s.InventoryItemCount(crop.SeedName) <= 0 && Held(s, crop.SeedName) <= reserve)
                {
                    // The first bed found short of seed supplies the note used in the rest status.
                    _gardenNote ??= "Missing " + CropCatalog.FriendlyName(crop.SeedPrefab) + " above reserve";
                    continue;
                }
                nearest = bed;
                nearestCrop = crop;
                nearestDistance = distance;
            }
            if (nearest == null) return false;
            _gardenBed = nearest;
            _gardenBedCrop = nearestCrop;
            // Past 256 entries every claim is dropped, other farmers' included.
            if (BedClaims.Count > 256) BedClaims.Clear();
            // The claim lasts BadPlantSpotFor seconds.
            BedClaims[BedKey(nearest)] = new KeyValuePair<SettlerController, float>(s, UnityEngine.Time.time + BadPlantSpotFor);
            BackToWork(s);
            return true;
        }

        bool GardenSow(SettlerController s, Container storage, ItemDrop.ItemData cultivator)
        {
            if (_gardenBed == null) return false;
            var stone = Frithstone.FindFor(s.Home, s.SettlementOwnerId);
            var crop = _gardenBedCrop;
            // The errand is dropped when gardening or sowing is switched off, there is no
            // cultivator or crop, the crop is disabled, or the bed is no longer listed.
            if (!TendsGardens || !s.FarmerCanPlant || cultivator == null || crop == null ||
                !s.FarmerCropEnabled(crop) || !GardenBeds.Contains(stone, _gardenBed))
            {
                ForgetGardenBed();
                return false;
            }
            if (s.InventoryItemCount(crop.SeedName) <= 0)
            {
                // The test matches TakeGardenBed's. A bed with no spare seed waits
                // GardenBedWaitsFor seconds.
                if (Held(s, crop.SeedName) <= SeedReserveFor(s, null, crop))
                {
                    _gardenBedWaitUntil[BedKey(_gardenBed)] = UnityEngine.Time.time + GardenBedWaitsFor;
                    ForgetGardenBed();
                    return false;
                }
                // FetchSeed works on the planting errand; borrow it for the bed.
                _planting = crop;
                // A null field means no recovery partner and the plain reserve. FetchSeed clears
                // _planting when the path was blocked or no seed could be taken.
                _plantField = null;
                bool fetched = FetchSeed(s, storage);
                // FetchSeed clears _planting only when it gives up, and _planting is then reset so
                // no field errand is left behind.
                bool givenUp = _planting == null;
                _planting = null;
                if (givenUp)
                {
                    ForgetGardenBed();
                    return false;
                }
                // Still on the way to storage, so this Tick is spent.
                if (!fetched) return true;
            }
            var spot = _gardenBed.Spot;
            if (s.DistanceTo(spot) > PlantingReach)
            {
                s.GoTo(spot, 1.1f, run: s.DistanceTo(spot) > 8f, SettlerWork.TargetKind.Field);
                if (s.Ai.PathBlocked)
                {
                    // A blocked path sets the bed aside for GardenBedWaitsFor seconds instead of
                    // removing it.
                    _gardenBedWaitUntil[BedKey(_gardenBed)] = UnityEngine.Time.time + GardenBedWaitsFor;
                    ForgetGardenBed();
                    return false;
                }
                s.SetStatus("$inn_doing_farmer_move_garden");
                return true;
            }
            s.Hold();
            var plant = crop.Seedling.GetComponent<Plant>();
            float growRadius = plant != null ? plant.m_growRadius : crop.Spacing;
            // If a healthy plant holds the grow radius, or something stands within half a unit (or
            // the grow radius, when smaller), the bed is removed for good.
            if (!HasGameGrowSpace(spot, growRadius) ||
                TooCloseToSomething(StandingNear(spot, 1f), spot, Mathf.Min(0.5f, growRadius)))
            {
                GardenBeds.Remove(stone, _gardenBed);
                ForgetGardenBed();
                return false;
            }
            s.UseToolNow(cultivator);
            var ground = Heightmap.FindHeightmap(spot);
            if (plant != null && plant.m_needCultivatedGround && ground != null && !ground.IsCultivated(spot))
            {
                // Tilling is tried once per bed errand, and the sowing follows on a later Tick. If
                // the ground is still uncultivated after that, or no cultivate piece exists, the
                // bed is removed.
                if (!_gardenTilled && TurnTheGround(cultivator, spot))
                {
                    _gardenTilled = true;
                    s.SpendDurability(cultivator);
                    s.PlayInteractionGesture();
                    _searchAt = UnityEngine.Time.time + PauseAfterPlanting;
                    s.SetStatus("$inn_doing_farmer_tilling");
                    return true;
                }
                GardenBeds.Remove(stone, _gardenBed);
                ForgetGardenBed();
                return false;
            }
            if (SowCrop(s, crop, spot))
            {
                s.ConsumeInventoryItem(crop.SeedName);
                s.NoteYield(crop.SeedPrefab, -1);
                s.SpendDurability(cultivator);
                s.PlayInteractionGesture();
                ForgetStockAnswers();
                Diagnostics.Log($"Innangard[farm]: {s.PanelName} sowed {crop.SeedlingPrefabName} back into its garden spot at {spot:F1}");
            }
            else
            {
                Diagnostics.Log($"Innangard[farm]: the garden spot at {spot:F1} would not take {crop.SeedlingPrefabName}; forgotten");
            }
            // The bed is removed whether the sowing took or not, so a failed spot is not retried.
            GardenBeds.Remove(stone, _gardenBed);
            ForgetGardenBed();
            _searchAt = UnityEngine.Time.time + PauseAfterPlanting;
            s.SetStatus("$inn_doing_farmer_planting");
            return true;
        }

        void ForgetGardenHarvest()
        {
            if (_gardenRipe != null && _who != null) GroundClaims.Release(_gardenRipe, _who);
            _gardenRipe = null;
            _gardenCrop = null;
        }

        void ForgetGardenBed()
        {
            // Only this farmer's own claim on the bed is released.
            if (_gardenBed != null)
            {
                string key = BedKey(_gardenBed);
                if (BedClaims.TryGetValue(key, out var claim) && claim.Key == _who) BedClaims.Remove(key);
            }
            _gardenBed = null;
            _gardenBedCrop = null;
            // Resetting the tilled flag lets the next bed be tilled once.
            _gardenTilled = false;
        }
    }
}
