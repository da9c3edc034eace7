/*
 * Chooses where and what to sow in the farmer's fields, and carries the sowing and tilling errands
 * through. LookForSomewhereToPlant tries three passes in turn: seed already carried, seed above
 * the reserve in storage, then ground to till for a crop that has seed. It sets either the
 * planting errand (_plantField, _planting, _plantSpot) or the tilling errand (_tillField,
 * _tillSpot). Sow fetches seed through FetchSeed when needed, walks to the spot and spawns the
 * seedling with SowCrop. Till walks there and stamps the cultivator's cultivate piece. Spots are
 * cells of a grid that turns with the field's stake, and failed spots are skipped for
 * BadPlantSpotFor seconds.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Innangard.Jobs
{
    // Sowing and tilling what the fields want next.
    internal sealed partial class FarmerJob : ISettlerJob
    {
        /// <summary>
        /// Static buffer that StandingNear fills and returns. Each call replaces its contents, so a
        /// caller must finish with it before the next call.
        /// </summary>
        static readonly List<Vector3> Nearby = new();

        void LookForSomewhereToPlant(SettlerController s, List<FarmMarker> plantable)
        {
            var keepOut = KeepOut(s);
            // Seeds in hand go into the ground first.
            foreach (var field in plantable)
            {
                // PlantingOrder decides which half of a cycle each field tries first.
                foreach (var crop in PlantingOrder(field))
                {
                    if (s.InventoryItemCount(crop.SeedName) <= 0) continue;
                    // A rotation partner is sown only while the field's own seed runs short.
                    if (IsRecoveryPartner(field, crop) && !NeedsPartnerForSeed(s, field, crop)) continue;
                    // This pass does not check the reserve, because seed already in hand is never
                    // counted against it.
                    var spot = FindPlantSpot(field, crop, keepOut, plantable, false, this);
                    if (spot.HasValue)
                    {
                        TakePlantingErrand(s, field, crop, spot.Value);
                        return;
                    }
                }
            }
            // The first crop found short of seed is remembered for the rest status. string.Empty
            // means none has been found yet.
            string shortSeed = string.Empty;
            string whyShort = null;
            foreach (var field in plantable)
            {
                foreach (var crop in PlantingOrder(field))
                {
                    bool rotation = IsRotationPartner(field, crop);
                    if (IsRecoveryPartner(field, crop) && !NeedsPartnerForSeed(s, field, crop)) continue;
                    var spot = FindPlantSpot(field, crop, keepOut, plantable, false, this);
                    if (!spot.HasValue) continue;
                    int reserve = SeedReserveFor(s, field, crop);
                    int held = Held(s, crop.SeedName);
                    // The farmer plants when it carries the seed or storage holds more than the
                    // reserve. Example: with reserve 5, chests holding 5 give no errand and 6 give
                    // one.
                    if (s.InventoryItemCount(crop.SeedName) > 0 || held > reserve)
                    {
                        TakePlantingErrand(s, field, crop, spot.Value);
                        return;
                    }
                    // A rotation partner's shortage names the missing seed only in a
                    // combined-cycle field. Otherwise only the field's own crop does.
                    if ((!rotation || field.CombinedCycle) && string.IsNullOrEmpty(shortSeed))
                    {
                        shortSeed = crop.SeedPrefab;
                        whyShort = WhySeedIsShort(s, field, crop);
                    }
                }
            }
            // No room to plant: turn ground for a crop that has the seeds.
            foreach (var field in plantable)
            {
                foreach (var crop in PlantingOrder(field))
                {
                    if (IsRecoveryPartner(field, crop) && !NeedsPartnerForSeed(s, field, crop)) continue;
                    int reserve = SeedReserveFor(s, field, crop);
                    // Ground is turned only for a crop that could then be sown, by the same seed
                    // test as the second pass.
                    if (s.InventoryItemCount(crop.SeedName) <= 0 && Held(s, crop.SeedName) <= reserve) continue;
                    var spot = FindPlantSpot(field, crop, keepOut, plantable, true, this);
                    if (spot.HasValue)
                    {
                        _tillField = field;
                        _tillSpot = spot;
                        BackToWork(s);
                        return;
                    }
                }
            }
            // With nothing found, the next plant search waits PlantSearchAfterNothing seconds.
            _plantSearchAt = UnityEngine.Time.time + PlantSearchAfterNothing;
            if (Diagnostics.Enabled && UnityEngine.Time.time >= _nextNothingReport)
            {
                _nextNothingReport = UnityEngine.Time.time + BadPlantSpotFor;
                ReportNothingToPlant(s, plantable, keepOut);
            }
            // Carried seeds with nowhere to go are taken back to storage on the following Ticks.
            if (CarryingSeed(s)) _returningSeed = true;
            // The rest status prefers a seed shortage, with the partner explanation when there is
            // one, then the stock note, then plain waiting.
            Rest(s, string.IsNullOrEmpty(shortSeed)
                ? (string.IsNullOrEmpty(_stockNote) ? "$inn_doing_farmer_waiting" : _stockNote)
                : (string.IsNullOrEmpty(whyShort)
                    ? "Missing " + CropCatalog.FriendlyName(shortSeed) + " above reserve"
                    : whyShort));
        }

        /// <summary>
        /// Carries the planting errand one step. It returns false when there is no errand or it was
        /// dropped, so Tick goes on to its next step.
        /// </summary>
        bool Sow(SettlerController s, Container storage, ItemDrop.ItemData cultivator,
            List<FarmMarker> plantable)
        {
            // The errand is dropped when the field is gone or invalid, has left the plantable
            // list, or the crop is no longer part of its cycle.
            if (!_plantSpot.HasValue || _plantField == null || !_plantField.IsValid || _planting == null ||
                !plantable.Contains(_plantField) || !CropCatalog.IsCycleCrop(_plantField.Crop, _planting))
            {
                ForgetPlantingErrand();
                return false;
            }
            // Without seed in hand the farmer fetches it first, and this Tick ends unless the
            // fetch took seed now. A fetch that gave up has cleared the errand, so the next Sow
            // returns false at once.
            if (s.InventoryItemCount(_planting.SeedName) <= 0 && !FetchSeed(s, storage))
                return true;
            var spot = _plantSpot.Value;
            if (s.DistanceTo(spot) > PlantingReach)
            {
                s.GoTo(spot, 1.1f, run: s.DistanceTo(spot) > 8f, SettlerWork.TargetKind.Field);
                if (s.Ai.PathBlocked)
                {
                    // A blocked path marks the spot bad and sets the plant search to run again at
                    // once.
                    CouldNotPlantAt(_plantField, spot);
                    ForgetPlantingErrand();
                    _plantSearchAt = 0f;
                    return false;
                }
                s.SetStatus("$inn_doing_farmer_move_plant");
                return true;
            }
            s.Hold();
            // This is checked again at the spot, because stock may have changed during the walk. A
            // partner that is no longer needed is not sown, and the search restarts at once.
            if (IsRecoveryPartner(_plantField, _planting) && !NeedsPartnerForSeed(s, _plantField, _planting))
            {
                ForgetPlantingErrand();
                _searchAt = 0f;
                return false;
            }
            s.UseToolNow(cultivator);
            if (SowCrop(s, _planting, spot))
            {
                // The seed is consumed and the cultivator worn only after the seedling has taken.
                s.ConsumeInventoryItem(_planting.SeedName);
                s.NoteYield(_planting.SeedPrefab, -1);
                s.SpendDurability(cultivator);
                s.PlayInteractionGesture();
                _plantField.RecordCombinedPlant(_planting);
                // Cached stock answers are dropped so the next survey counts the new plant.
                ForgetStockAnswers();
                Diagnostics.Log("Innangard[farm]: planted " + _planting.SeedlingPrefabName);
            }
            else
            {
                // A failed sow marks the spot, so FindPlantSpot skips it for BadPlantSpotFor
                // seconds.
                CouldNotPlantAt(_plantField, spot);
            }

            // The errand ends after one attempt at the spot, whether it took or not.
            ForgetPlantingErrand();
            _searchAt = UnityEngine.Time.time + PauseAfterPlanting;
            s.SetStatus("$inn_doing_farmer_planting");
            return true;
        }

        // Fetch the seeds for the planting errand from the nearer of the chest
        // and the drawers, keeping the reserve in storage.
        bool FetchSeed(SettlerController s, Container storage)
        {
            bool recovery = IsRecoveryPartner(_plantField, _planting);
            int reserve = SeedReserveFor(s, _plantField, _planting);
            // A chest found to hold the seed is preferred to the default storage.
            storage = s.ResolveStorageHolding(_planting.SeedName) ?? storage;
            int inChest = s.StorageItemCount(storage, _planting.SeedName);
            var drawer = ItemDrawerBridge.FindSupply(s, _planting.SeedName);
            int inDrawer = drawer?.Amount ?? 0;
            // Spare is the whole settlement's stock plus the drawers, less the reserve, not just
            // the chosen chest.
            int spare = s.SettlementItemCount(_planting.SeedName) +
                ItemDrawerBridge.SupplyCount(s, _planting.SeedName) - reserve;
            if (spare <= 0)
            {
                s.Hold();
                s.SetStatus("Missing " + CropCatalog.FriendlyName(_planting.SeedPrefab) + " above reserve");
                ForgetPlantingErrand();
                return false;
            }
            // The drawer is used when the chest holds none or the drawer is nearer. Example: a
            // chest 10 away and a drawer 6 away means the drawer.
            bool fromDrawer = drawer != null &&
                (inChest <= 0 || s.DistanceTo(drawer.Position) < s.DistanceTo(storage.transform.position));
            bool inReach = fromDrawer
                ? ItemDrawerBridge.CanReach(s, drawer, DrawerReach)
                : s.CanReachStorage(storage.gameObject);
            if (!inReach)
            {
                if (fromDrawer) s.Approach(drawer.GameObject, DrawerApproach, true);
                else s.ApproachStorage(storage.gameObject, true);
                // A blocked path gives up the errand, and the next search waits
                // PauseAfterUnreachableStore seconds.
                if (s.Ai.PathBlocked)
                {
                    ForgetPlantingErrand();
                    _searchAt = UnityEngine.Time.time + PauseAfterUnreachableStore;
                    s.Hold();
                    s.SetStatus("$inn_doing_chest_out_of_reach");
                    return false;
                }
                s.SetStatus("$inn_doing_farmer_fetch_seed");
                return false;
            }
            s.Hold();
            // A recovery partner fetches a single seed. Otherwise up to MostSeedFetched are taken,
            // never more than spare, and then no more than the chosen store holds. Example: spare
            // 3 gives 3, and spare 25 gives 10.
            int wanted = recovery ? Mathf.Min(1, spare) : Mathf.Min(spare, MostSeedFetched);
            int taken = fromDrawer
                ? ItemDrawerBridge.Withdraw(s.Inv, drawer, _planting.SeedName, Mathf.Min(wanted, inDrawer))
                : s.WithdrawAvailableFromStorage(storage, _planting.SeedName, Mathf.Min(wanted, inChest), false, null, 0);
            // Nothing taken means the seed is gone from the chosen store, so the errand is given
            // up.
            if (taken <= 0)
            {
                s.SetStatus("Missing " + CropCatalog.FriendlyName(_planting.SeedPrefab) + " above reserve");
                ForgetPlantingErrand();
                return false;
            }
            return true;
        }

        void TakePlantingErrand(SettlerController s, FarmMarker field, CropKind crop, Vector3 spot)
        {
            _plantField = field;
            _planting = crop;
            _plantSpot = spot;
            BackToWork(s);
        }

        /// <summary>
        /// Clears the tilling errand too, so dropping either errand leaves the farmer with neither.
        /// </summary>
        void ForgetPlantingErrand()
        {
            _plantField = null;
            _planting = null;
            _plantSpot = null;
            _tillField = null;
            _tillSpot = null;
        }

        /// <summary>
        /// Spawns the crop's seedling prefab at the spot with a random yaw and checks that it took.
        /// It must have a valid ZNetView, plus a Pickable for a crop that regrows wild or a Plant
        /// otherwise. A spawn that failed is destroyed and false is returned.
        /// </summary>
        static bool SowCrop(SettlerController s, CropKind crop, Vector3 spot)
        {
            if ((crop != null ? crop.Seedling : null) == null || ZNetScene.instance == null) return false;
            var planted = UnityEngine.Object.Instantiate(crop.Seedling, spot,
                Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f));
            var plant = planted != null ? planted.GetComponent<Plant>() : null;
            var pickable = planted != null ? planted.GetComponentInChildren<Pickable>(true) : null;
            var view = planted != null ? planted.GetComponent<ZNetView>() : null;
            // Some prefabs carry their ZNetView on the pickable child rather than the root.
            if (view == null && pickable != null) view = pickable.GetComponent<ZNetView>();
            bool took = view != null && view.IsValid() &&
                (crop.RegrowsWild ? pickable != null : plant != null);
            if (!took)
            {
                if (planted != null) UnityEngine.Object.Destroy(planted);
                return false;
            }
            if (crop.RegrowsWild)
            {
                // A wild-regrowing crop is placed enabled but picked, stamped with the current
                // network time as its picked time.
                pickable.SetEnabled(true);
                pickable.SetPicked(true);
                if (ZNet.instance != null) pickable.m_pickedTime = ZNet.instance.GetTime().Ticks;
            }
            else
            {
                // Runs the plant's health check with SeedlingSettlingDays. A plant that is not
                // Healthy afterwards is destroyed through its network view and counts as a
                // failure.
                plant.UpdateHealth(SeedlingSettlingDays);
                if (plant.GetStatus() != Plant.Status.Healthy)
                {
                    view.Destroy();
                    return false;
                }
            }
            // The piece is credited to the settlement owner.
            planted.GetComponent<Piece>()?.SetCreator(s.SettlementOwnerId, Splatform.PlatformUserID.None);
            return true;
        }

        // The first free cell of the field's grid a seedling of this crop can
        // take - or, for tilling, the first that still needs cultivating.
        static Vector3? FindPlantSpot(FarmMarker field, CropKind crop, List<WorkAnchor> keepOut,
            List<FarmMarker> others, bool forTilling = false, FarmerJob checker = null)
        {
            // A crop whose seedling has no Plant can be placed only when it regrows wild.
            var plant = crop.Seedling.GetComponent<Plant>();
            if (plant == null && !crop.RegrowsWild) return null;
            // The cell matches FieldCapacity, and rings is how many cells reach the edge. Example:
            // radius 5 and cell 1.15 give 5 rings, an 11 by 11 grid.
            float cell = Mathf.Max(1.15f, crop.Spacing * 2.15f);
            int rings = Mathf.CeilToInt(field.Radius / cell);
            var standing = StandingNear(field.Position, field.Radius + cell);
            // Cells are tried row by row from the negative z and x corner, so "first" means first
            // in scan order, not nearest to the farmer.
            for (int z = -rings; z <= rings; z++)
            {
                for (int x = -rings; x <= rings; x++)
                {
                    var offset = new Vector3(x * cell, 0f, z * cell);
                    // Skips cells within 1.2 of the stake and cells within 0.35 of a cell from the
                    // edge. Example: radius 5 and cell 1.15 keep offsets up to 4.5975.
                    if (offset.magnitude < 1.2f || offset.magnitude > field.Radius - cell * 0.35f) continue;
                    // Offsets follow the stake's right and forward axes, so the grid turns with
                    // the stake.
                    var spot = field.Position + field.transform.right * offset.x + field.transform.forward * offset.z;
                    if (WorkArea.Forbidden(spot, keepOut) || NearerAnotherField(spot, field, others)) continue;
                    // checker is null for diagnostics, which therefore also see spots currently
                    // marked bad.
                    if (checker != null && checker.CannotPlantAtLately(field, spot)) continue;
                    var ground = Heightmap.FindHeightmap(spot);
                    // A cell with no terrain under it is skipped. Otherwise the spot drops to
                    // ground height.
                    if (ground == null || !ground.GetWorldHeight(spot, out float height)) continue;
                    spot.y = height;
                    bool needsCultivated = plant != null && plant.m_needCultivatedGround;
                    // For sowing, a cell that needs cultivation but is not yet cultivated is
                    // skipped. For tilling, only such cells qualify.
                    if (forTilling
                        ? !needsCultivated || ground.IsCultivated(spot)
                        : needsCultivated && !ground.IsCultivated(spot)) continue;
                    // The plant's biome mask must include the biome at the spot, unless the mask
                    // is None.
                    if (plant != null && plant.m_biome != Heightmap.Biome.None &&
                        (plant.m_biome & ground.GetBiome(spot)) == Heightmap.Biome.None) continue;
                    // The spot must keep 0.92 of a cell from any plant or pickable near the field,
                    // and no palisade may stand between the stake and the spot.
                    if (TooCloseToSomething(standing, spot, cell * 0.92f) ||
                        SettlerAI.PalisadeBetween(field.Position, spot)) continue;
                    if (!HasGameGrowSpace(spot, plant != null ? plant.m_growRadius : crop.Spacing)) continue;
                    // Roofed spots are passed over, and the first open one is returned.
                    Cover.GetCoverForPoint(spot + Vector3.up * 0.5f, out float _, out bool underRoof, 0.5f);
                    if (!underRoof) return spot;
                }
            }
            return null;
        }

        /// <summary>
        /// Collects the positions of cached plants and pickables within reach of the middle,
        /// measured horizontally, into the shared Nearby buffer.
        /// </summary>
        static List<Vector3> StandingNear(Vector3 middle, float reach)
        {
            Nearby.Clear();
            foreach (var plant in SceneObjectCache.Get<Plant>(0.5f))
            {
                if (plant != null && Utils.DistanceXZ(plant.transform.position, middle) <= reach)
                    Nearby.Add(plant.transform.position);
            }
            foreach (var pickable in SceneObjectCache.Get<Pickable>(0.5f))
            {
                if (pickable != null && Utils.DistanceXZ(pickable.transform.position, middle) <= reach)
                    Nearby.Add(pickable.transform.position);
            }
            return Nearby;
        }

        static bool TooCloseToSomething(List<Vector3> nearby, Vector3 spot, float clearance)
        {
            for (int i = 0; i < nearby.Count; i++)
            {
                if (Vector3.Distance(nearby[i], spot) < clearance) return true;
            }
            return false;
        }

        // The game's own rule: no healthy plant within the grow radius.
        static bool HasGameGrowSpace(Vector3 spot, float radius)
        {
            // Trigger colliders are ignored here, unlike in CropsInGround, and the radius is at
            // least 0.1. Only a Plant on the hit collider's own object is seen.
            foreach (var hit in Physics.OverlapSphere(spot, Mathf.Max(0.1f, radius), CropLayers, QueryTriggerInteraction.Ignore))
            {
                var plant = hit != null ? hit.GetComponent<Plant>() : null;
                if (plant != null && plant.GetStatus() == Plant.Status.Healthy) return false;
            }
            return true;
        }

        /// <summary>
        /// A spot that lies inside another field and nearer that field's stake belongs to that
        /// field, so overlapping fields split their shared ground by nearest stake.
        /// </summary>
        static bool NearerAnotherField(Vector3 spot, FarmMarker field, List<FarmMarker> others)
        {
            float own = Utils.DistanceXZ(spot, field.Position);
            for (int i = 0; i < others.Count; i++)
            {
                var other = others[i];
                if (other == null || other == field) continue;
                if (Utils.DistanceXZ(spot, other.Position) < own &&
                    Utils.DistanceXZ(spot, other.Position) <= other.Radius) return true;
            }
            return false;
        }

        /// <summary>
        /// Keep-out anchors of the farmer's home and owner for the farmer role, passed to
        /// WorkArea.Forbidden.
        /// </summary>
        static List<WorkAnchor> KeepOut(SettlerController s)
        {
            return WorkArea.Anchors(s.Home, s.SettlementOwnerId, SettlerRole.Farmer);
        }

        bool Till(SettlerController s, ItemDrop.ItemData cultivator, List<FarmMarker> plantable)
        {
            // With no tilling errand, Tick moves on to its next step.
            if (!_tillSpot.HasValue) return false;
            if (_tillField == null || !_tillField.IsValid || !plantable.Contains(_tillField) || cultivator == null)
            {
                ForgetPlantingErrand();
                return false;
            }
            var spot = _tillSpot.Value;
            if (s.DistanceTo(spot) > PlantingReach)
            {
                s.GoTo(spot, 1.1f, run: s.DistanceTo(spot) > 8f, SettlerWork.TargetKind.Field);
                if (s.Ai.PathBlocked)
                {
                    CouldNotPlantAt(_tillField, spot);
                    ForgetPlantingErrand();
                    _plantSearchAt = 0f;
                    return false;
                }
                s.SetStatus("$inn_doing_farmer_tilling");
                return true;
            }
            s.Hold();
            s.UseToolNow(cultivator);
            var ground = Heightmap.FindHeightmap(spot);
            // Only ground that is not yet cultivated is stamped. If the stamp still leaves the
            // ground uncultivated, or there is no terrain, the spot is marked bad.
            if (ground != null && !ground.IsCultivated(spot) && TurnTheGround(cultivator, spot))
            {
                s.SpendDurability(cultivator);
                s.PlayInteractionGesture();
                s.GainWorkSkill(0.5f);
                Diagnostics.Log($"Innangard[farm]: {s.PanelName} tilled ground in the {_tillField.Crop?.SeedlingPrefabName} field");
                if (!ground.IsCultivated(spot)) CouldNotPlantAt(_tillField, spot);
            }
            else if (ground == null || !ground.IsCultivated(spot))
            {
                CouldNotPlantAt(_tillField, spot);
            }
            // The errand ends after one stamp either way, and the plant search runs again at once
            // so the cell can be sown.
            ForgetPlantingErrand();
            _plantSearchAt = 0f;
            _searchAt = UnityEngine.Time.time + PauseAfterPlanting;
            s.SetStatus("$inn_doing_farmer_tilling");
            return true;
        }

        /// <summary>
        /// Stamps the cultivate piece at the spot with no rotation. It fails only when the
        /// cultivator offers no such piece.
        /// </summary>
        static bool TurnTheGround(ItemDrop.ItemData cultivator, Vector3 spot)
        {
            var piece = CultivatePiece(cultivator);
            if (piece == null)
            {
                Diagnostics.Log("Innangard[farm]: the cultivator has no piece that cultivates ground; cannot till");
                return false;
            }
            UnityEngine.Object.Instantiate(piece, spot, Quaternion.identity);
            return true;
        }

        // The cultivator's piece that cultivates ground without raising it;
        // a round one is preferred over a square one.
        static GameObject CultivatePiece(ItemDrop.ItemData cultivator)
        {
            // Once found, the piece stays cached in a static for every farmer, whichever
            // cultivator asks later.
            if (_cultivatePiece != null) return _cultivatePiece;
            var pieces = cultivator?.m_shared?.m_buildPieces?.m_pieces;
            if (pieces == null) return null;
            GameObject square = null;
            foreach (var piece in pieces)
            {
                var op = piece != null ? piece.GetComponent<TerrainOp>() : null;
                // Skips pieces that do not paint Cultivate, or that raise the ground.
                if (op == null || op.m_settings == null ||
                    op.m_settings.m_paintType != TerrainModifier.PaintType.Cultivate ||
                    op.m_settings.m_raise) continue;
                if (!op.m_settings.m_square)
                {
                    _cultivatePiece = piece;
                    return piece;
                }
                // The first square piece is kept as the fallback.
                square ??= piece;
            }
            // A null result does not stick: the check above finds the cache empty and searches
            // again on the next call.
            _cultivatePiece = square;
            return square;
        }

        /// <summary>
        /// Key built from the field's instance ID and the spot rounded to a quarter unit in x and
        /// z. Height is left out. Example: x 10.13 and z -3.9 become 41,-16.
        /// </summary>
        static string SpotKey(FarmMarker field, Vector3 spot)
        {
            return field.GetInstanceID() + "@" + Mathf.RoundToInt(spot.x * 4f) + "," + Mathf.RoundToInt(spot.z * 4f);
        }

        void CouldNotPlantAt(FarmMarker field, Vector3 spot)
        {
            if (field == null) return;
            // Past 256 entries the whole map is emptied rather than pruned.
            if (_badPlantSpots.Count > 256) _badPlantSpots.Clear();
            _badPlantSpots[SpotKey(field, spot)] = UnityEngine.Time.time + BadPlantSpotFor;
        }

        bool CannotPlantAtLately(FarmMarker field, Vector3 spot)
        {
            // Returns true only while an entry for the same field and rounded spot has not yet
            // expired.
            return field != null && _badPlantSpots.Count > 0 &&
                _badPlantSpots.TryGetValue(SpotKey(field, spot), out float until) &&
                UnityEngine.Time.time < until;
        }
    }
}
