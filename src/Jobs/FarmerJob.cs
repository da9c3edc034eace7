/*
 * Drives the farmer through one chain of steps per Tick, where each step reports whether it used
 * the frame. In order: haul when needed, carry on any errand under way, mend gear, return spare
 * seed, then, at most once per SearchEvery seconds, search for loose produce, ripe crops, garden
 * work and finally planting or tilling. The field survey is cached for a second as a Fields value,
 * which splits the allowed fields into harvestable and plantable. _restingBecause keeps the last
 * rest status across the waits between searches. Enter and Exit drop every errand with its claims,
 * and the remaining methods handle hauling, mending at a station and the diagnostic reports.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Innangard.Jobs
{
    // The farmer's round, in order: gather the produce lying in its fields,
    // harvest ripe crops, pick the gardens, sow and till what the stock targets
    // still call for, and haul the harvest to the chest. With nothing to do, the
    // farmer rests and says why.
    internal sealed partial class FarmerJob : ISettlerJob
    {
        public SettlerRole Role => SettlerRole.Farmer;
        /// <summary>
        /// Collect compares the 3D distance to a loose item against this value.
        /// </summary>
        const float PickupReach = 2.5f;
        /// <summary>
        /// Harvest and GardenHarvest compare DistanceTo against this value before picking.
        /// </summary>
        const float HarvestReach = 2.1f;
        // A seedling has to stand on cultivated ground; the hoe goes to the
        // ground itself rather than to a stake.
        const float PlantingReach = 1.7f;
        /// <summary>
        /// Distance within which FetchSeed can take from a drawer, checked through
        /// ItemDrawerBridge.CanReach.
        /// </summary>
        const float DrawerReach = 2.75f;
        /// <summary>
        /// Stopping distance when walking to a drawer or to a loose item.
        /// </summary>
        const float DrawerApproach = 1.2f;
        /// <summary>
        /// Distance within which MendTools can use a crafting station.
        /// </summary>
        const float StationReach = 2.5f;

        // Survey the farm once a second, no matter how fast the caller asks.
        const float SearchEvery = 1f;

        /// <summary>
        /// Returns the cached survey until _surveyedUntil, so the fields are surveyed at most once
        /// per SearchEvery seconds.
        /// </summary>
        Fields SurveyFields(SettlerController s)
        {
            if (UnityEngine.Time.time < _surveyedUntil) return _surveyed;
            _surveyed = SurveyFieldsNow(s);
            _surveyedUntil = UnityEngine.Time.time + SearchEvery;
            return _surveyed;
        }

        Fields SurveyFieldsNow(SettlerController s)
        {
            var fields = FarmMarker.MarkersFor(s.Home, s.SettlementOwnerId);
            // The stakes the farmer was given, when it was given any.
            var assigned = s.FarmerMarkersConfigured
                ? new HashSet<ZDOID>(s.FarmerMarkerIds)
                : null;
            // A farmer with no assignments works every field of the settlement.
            var mine = assigned == null
                ? fields
                : fields.Where(f => assigned.Contains(f.PersistentId)).ToList();
            // Crops switched off on the farmer's page are passed over.
            var allowed = mine.Where(f => s.FarmerCropEnabled(f.Crop)).ToList();
            // The rest reason names the first filter that left nothing: no fields at all, none
            // assigned, or none with an allowed crop.
            string emptyBecause = allowed.Count > 0
                ? null
                : fields.Count == 0
                    ? "$inn_doing_farmer_no_field"
                    : mine.Count == 0
                        ? "$inn_doing_farmer_no_assigned_field"
                        : "$inn_doing_farmer_no_allowed_field";
            // A farmer that may not harvest gets an empty harvest list, but its allowed fields
            // still count.
            var harvestable = s.FarmerCanHarvest ? allowed : new List<FarmMarker>();
            // A field whose stock target is met waits for the stock to drop.
            var plantable = s.FarmerCanPlant
                ? allowed.Where(f => !StockTargetMet(s, f, allowed)).ToList()
                : new List<FarmMarker>();
            // The stock note is built from the first allowed field, and only when planting is
            // allowed yet every field's target is met.
            _stockNote = s.FarmerCanPlant && plantable.Count == 0 && allowed.Count > 0
                ? StockNote(s, allowed.FirstOrDefault())
                : null;
            return new Fields(allowed, harvestable, plantable, emptyBecause);
        }

        /// <summary>
        /// Records the settler and starts clean: errands, stock answers and bad spots are cleared,
        /// and both search timers are set to zero so the first Tick searches at once.
        /// </summary>
        public void Enter(SettlerController s)
        {
            _who = s;
            ForgetErrands();
            ForgetStockAnswers();
            _badPlantSpots.Clear();
            _searchAt = 0f;
            _plantSearchAt = 0f;
            _restingBecause = null;
        }
        /// <summary>
        /// Drops every errand with its claims, and stops any waiting sit.
        /// </summary>
        public void Exit(SettlerController s)
        {
            ForgetErrands();
            _restingBecause = null;
            s.Seats.StopWaitingSit();
        }

        public void Tick(SettlerController s)
        {
            _who = s;
            // Looked up every Tick, so a cultivator gained or lost takes effect at once.
            var cultivator = s.FindCultivator();
            // Without a cultivator a planting errand cannot be finished.
            bool needsCultivator = s.FarmerCanPlant && cultivator == null;
            if (needsCultivator) ForgetPlantingErrand();

            var storage = s.ResolveStorage();
            if (storage == null)
            {
                ForgetErrands();
                // Don't spin without a chest.
                Rest(s, "$inn_doing_no_chest");
                return;
            }

            var f = SurveyFields(s);
            int cargo = s.FarmCargoCount();
            // Empty hands end any haul in progress.
            if (cargo <= 0) _haulingHome = false;
            bool tendsGardens = TendsGardens;

            // The harvest goes home once a haul has begun, once there is no
            // field left to work, once it reaches the deposit threshold, or
            // once the farmer has no room left.
            bool mustHaul = cargo > 0 &&
                (_haulingHome ||
                    f.Allowed.Count == 0 && !tendsGardens ||
                    (InnConfig.DepositThreshold.Value > 0 && cargo >= InnConfig.DepositThreshold.Value) ||
                    !s.HasSpaceForWood());
            // A state line is logged at most every 30 seconds when diagnostics are on.
            if (Diagnostics.Enabled && UnityEngine.Time.time >= _nextStateReport)
            {
                _nextStateReport = UnityEngine.Time.time + 30f;
                var farmStore = s.ResolveFarmCargoStorage() ?? storage;
                var where = farmStore.transform.position;
                Diagnostics.Log($"Innangard[farm]: {s.PanelName} carries {cargo} harvest " +
                    $"(threshold {InnConfig.DepositThreshold.Value}), " +
                    $"mustHaul={mustHaul} hauling={_haulingHome} spaceLeft={s.HasSpaceForWood()}; " +
                    $"fields allowed={f.Allowed.Count} " +
                    $"ripe={f.Harvestable.Count} sowable={f.Plantable.Count}; " +
                    $"chest at {where.x:0.0},{where.y:0.0},{where.z:0.0} " +
                    $"reachable={s.CanReachStorage(farmStore.gameObject)}; " +
                    $"plant errand={(_plantSpot.HasValue ? _planting?.SeedName : "none")}; " +
                    $"status '{s.CurrentStatusText}'");
            }
            // Errands are dropped before the haul. Haul returns true on each of its paths, so a
            // haul ends the Tick.
            if (mustHaul)
            {
                BackToWork(s);
                ForgetErrands();
                if (Haul(s, storage)) return;
            }
            // With no field and no gardens, there is nothing left but to rest with the survey's
            // reason.
            if (f.Allowed.Count == 0 && !tendsGardens)
            {
                ForgetErrands();
                Rest(s, f.EmptyBecause);
                return;
            }

            // Errands already under way are carried on in this order. The first one that uses the
            // frame ends the Tick and cancels any seed return.
            if (Collect(s, f.Harvestable) ||
                Harvest(s) ||
                GardenHarvest(s) ||
                Sow(s, storage, cultivator, f.Plantable) ||
                Till(s, cultivator, f.Plantable) ||
                GardenSow(s, storage, cultivator))
            {
                _returningSeed = false;
                return;
            }

            // A broken cultivator is handed in or mended before the farmer
            // goes looking for more work.
            if (needsCultivator && s.HasBrokenCultivator() &&
                (s.HandInBrokenGear() || MendTools(s)))
            {
                return;
            }

            // Seeds left over from a planting run go back to storage.
            if (_returningSeed)
            {
                // The return ends when no seed is carried or HaulToStorage declines. Otherwise it
                // uses the Tick.
                if (!CarryingSeed(s) || !s.HaulToStorage("$inn_doing_farmer_deposit"))
                    _returningSeed = false;
                else return;
            }
            // Everything after here is a search for the next task: once a
            // second is time enough.
            if (UnityEngine.Time.time < _searchAt)
            {
                if (!string.IsNullOrEmpty(_restingBecause)) Rest(s, _restingBecause);
                else s.Hold();
                return;
            }
            // The next search is allowed SearchEvery seconds from now.
            _searchAt = UnityEngine.Time.time + SearchEvery;
            // Field produce comes before garden produce. _looseFromGarden tells Collect not to
            // require the item to lie in a field.
            _loose = NearestFallenProduce(s, f.Harvestable);
            _looseFromGarden = false;
            if (_loose == null && tendsGardens)
            {
                _loose = GardenProduce(s);
                _looseFromGarden = _loose != null;
            }
            if (_loose != null)
            {
                _nothingToPickSince = 0f;
                // Real work again.
                BackToWork(s);
                if (!Collect(s, f.Harvestable)) s.Hold();
                return;
            }
            // FindRipest writes the harvest errand straight into _ripe and _ripeField, and claims
            // the winner.
            FindRipest(s, f.Harvestable, out _ripe, out _ripeField);
            if (_ripe != null)
            {
                _nothingToPickSince = 0f;
                BackToWork(s);
                if (!Harvest(s)) s.Hold();
                return;
            }
            FindGardenRipe(s);
            if (_gardenRipe != null)
            {
                _nothingToPickSince = 0f;
                BackToWork(s);
                if (!GardenHarvest(s)) s.Hold();
                return;
            }
            if (s.FarmCargoCount() > 0)
            {
                // Nothing left to pick this round: head home once there has
                // been nothing for a moment rather than at once, so the odd
                // gap between pickables doesn't cost a trip.
                if (_nothingToPickSince <= 0f) _nothingToPickSince = UnityEngine.Time.time;
                // Example: if nothing is found at t = 10 the clock starts, and from t = 14 the
                // farmer hauls.
                if (UnityEngine.Time.time - _nothingToPickSince >= NothingToPickBeforeHauling)
                {
                    _haulingHome = true;
                    BackToWork(s);
                    Haul(s, storage);
                    return;
                }
                s.Hold();
                s.SetStatus("$inn_doing_farmer_harvest");
                return;
            }
            _nothingToPickSince = 0f;

            // Planting waits on a cultivator, but picking and hauling above still run without one.
            if (needsCultivator)
            {
                Rest(s, "$inn_doing_farmer_need_cultivator");
                return;
            }

            // A garden bed is taken before any field planting.
            if (TakeGardenBed(s))
            {
                if (!GardenSow(s, storage, cultivator)) s.Hold();
                return;
            }

            // Only gardens to tend, and none of them needs sowing.
            if (f.Allowed.Count == 0)
            {
                Rest(s, _gardenNote ?? "$inn_doing_farmer_garden_waiting");
                return;
            }

            // Between plant searches the farmer keeps its last rest status, or holds still.
            if (UnityEngine.Time.time < _plantSearchAt)
            {
                if (!string.IsNullOrEmpty(_restingBecause)) Rest(s, _restingBecause);
                else s.Hold();
                return;
            }
            // The search sets at most one of the planting and tilling errands, and the lines below
            // start it in this same Tick.
            LookForSomewhereToPlant(s, f.Plantable);
            if (_plantSpot.HasValue && !Sow(s, storage, cultivator, f.Plantable))
            {
                s.Hold();
                return;
            }
            if (_tillSpot.HasValue && !Till(s, cultivator, f.Plantable))
                s.Hold();
        }

        // `status` is shown as the farmer's status while it rests: a $key
        // or a literal text.
        void Rest(SettlerController s, string status)
        {
            // Stored so the waits between searches keep showing the same status.
            _restingBecause = status;
            s.Leisure.PassTheTime(status, false);
        }

        void BackToWork(SettlerController s)
        {
            // Clears the rest status and stops any waiting sit, so the next errand is not shown as
            // resting.
            _restingBecause = null;
            s.Seats.StopWaitingSit();
        }

        // Why the field goes unworked: the chosen crop's stock target already
        // met. Null when there is no chosen crop or it has no produce.
        string StockNote(SettlerController s, FarmMarker field)
        {
            var product = field?.Crop != null
                ? CropCatalog.PermissionRepresentative(field.Crop)
                : null;
            // A field with no crop, or with no produce names, gives no note.
            if (product == null || product.DropNames == null || product.DropNames.Count == 0) return null;
            int inStock = product.DropNames.Sum(name =>
                Held(s, name) + s.InventoryItemCount(name));
            // The first drop name is localised for the text.
            var nameText = Localization.instance.Localize(product.DropNames.First());
            return $"Enough {nameText} in stock ({inStock}/{s.FarmerStockTarget(field.Crop)}) - see the Stock tab";
        }

        // Diagnostics: why nothing was planted, field by field.
        void ReportNothingToPlant(SettlerController s, List<FarmMarker> plantable, List<WorkAnchor> keepOut)
        {
            int reserve = Mathf.Max(0, InnConfig.FarmSeedReserve.Value);
            var assigned = s.FarmerMarkersConfigured
                ? new HashSet<ZDOID>(s.FarmerMarkerIds)
                : null;
            var fields = FarmMarker.MarkersFor(s.Home, s.SettlementOwnerId);
            var stone = Frithstone.FindFor(s.Home, s.SettlementOwnerId);
            // First pass: stakes within 200 of home that are not among the settlement's fields,
            // each with the first reason that fits.
            foreach (var stake in FarmMarker.Instances)
            {
                if (stake == null || fields.Contains(stake) ||
                    Vector3.Distance(stake.Position, s.Home) > 200f) continue;
                float distance = Vector3.Distance(stake.Position, s.Home);
                string reason = !stake.IsValid
                    ? "not loaded"
                    : stake.Crop == null
                        ? "no crop chosen"
                        : distance > Mathf.Max(20f, InnConfig.FarmMarkerMaxRange.Value)
                            ? $"{distance:0} m from the Frithstone, past Farming/FarmMarkerMaxRange"
                            : stake.OwnerId != 0L && !SettlementPermission.Allows(s.SettlementOwnerId, stake.OwnerId, s.Home)
                                ? $"placed by {stake.OwnerId}, who has no say in this settlement"
                                : Frithstone.NearestTo(stake.Position, s.SettlementOwnerId) != stone
                                    ? "nearer another Frithstone"
                                    : "unknown";
                Diagnostics.Log($"Innangard[farm]: the stake {distance:0} m from {s.PanelName}'s Frithstone " +
                    $"({stake.Crop?.SeedlingPrefabName ?? "no crop"}) is not one of its fields - {reason}");
            }
            // Second pass: the settlement's fields left out of the plantable list, with the first
            // reason that fits.
            foreach (var field in fields)
            {
                if (field?.Crop == null || plantable.Contains(field)) continue;
                string reason;
                if (assigned != null && !assigned.Contains(field.PersistentId))
                {
                    reason = "not one of the fields this farmer is assigned";
                }
                else if (!s.FarmerCropEnabled(field.Crop))
                {
                    reason = "this crop is switched off on the farmer's page";
                }
                else if (!s.FarmerCanPlant)
                {
                    reason = "this farmer is set to harvest only";
                }
                else
                {
                    var product = CropCatalog.PermissionRepresentative(field.Crop);
                    int held = product != null
                        ? product.DropNames.Sum(name => Held(s, name) + s.InventoryItemCount(name))
                        : 0;
                    // Any field that passes the other checks is taken to be left out by its stock
                    // target.
                    reason = $"stock target met ({held} held, plus what is growing, against a target of {s.FarmerStockTarget(field.Crop)})";
                }
                Diagnostics.Log($"Innangard[farm]: {s.PanelName} is not planting the {field.Crop.SeedlingPrefabName} field - {reason}");
            }
            // Third pass: each plantable field's seed counts, and whether a spot to sow or ground
            // to till exists. It uses no bad-spot checker, so marked spots count as well.
            foreach (var field in plantable)
            {
                var crop = field?.Crop;
                if (crop == null) continue;
                string line = "Innangard[farm]: " + s.PanelName + " planted nothing in the " + crop.SeedlingPrefabName + " field - " +
                    $"{crop.SeedName} carried {s.InventoryItemCount(crop.SeedName)}, in chests {Held(s, crop.SeedName)} (reserve {reserve}), " +
                    $"room to plant: {FindPlantSpot(field, crop, keepOut, plantable, false, null).HasValue}, " +
                    $"ground left to till: {FindPlantSpot(field, crop, keepOut, plantable, true, null).HasValue}";
                var partner = CropCatalog.CyclePartner(crop);
                if (partner != null)
                {
                    line = line +
                        $"; partner {partner.SeedlingPrefabName} from {partner.SeedName}: carried {s.InventoryItemCount(partner.SeedName)}, " +
                        $"in chests {Held(s, partner.SeedName)}, growing {CropsInGround(field, partner)}, " +
                        $"wanted {NeedsPartnerForSeed(s, field, partner)}, room {FindPlantSpot(field, partner, keepOut, plantable, false, null).HasValue}";
                    line += Uncounted(s, partner.SeedName);
                }
                line += Uncounted(s, crop.SeedName);
                Diagnostics.Log(line);
            }
        }

        // Chests in the settlement holding the item that its intake does not
        // count, and why.
        static string Uncounted(SettlerController s, string sharedName)
        {
            // Without an intake on the Frithstone the note is empty.
            var intake = Frithstone.FindFor(s.Home, s.OwnerId)?.Intake;
            if (intake == null) return string.Empty;
            var note = new System.Text.StringBuilder();
            foreach (var chest in SceneObjectCache.Get<Container>(1f))
            {
                var inventory = chest?.GetInventory();
                // Settler inventories, chests outside the settlement area and chests without the
                // item are skipped. Only chests the intake gives a reason for are listed.
                if (inventory == null || chest is SettlerInventory ||
                    !s.InSettlementArea(chest.transform.position) ||
                    inventory.CountItems(sharedName) <= 0) continue;
                string why = intake.WhyNotOurs(chest);
                if (why != null)
                    note.Append($"; {inventory.CountItems(sharedName)} {sharedName} uncounted in chest {chest.m_nview.GetZDO().m_uid}: {why}");
            }
            return note.ToString();
        }

        bool Haul(SettlerController s, Container storage)
        {
            // The farm cargo chest is preferred over the default storage.
            storage = s.ResolveFarmCargoStorage() ?? storage;
            if (!s.CanReachStorage(storage.gameObject))
            {
                // After a blocked path, the farmer holds and waits StorageRetryAfter seconds
                // before walking again.
                if (UnityEngine.Time.time < _storagePausedUntil)
                {
                    s.Hold();
                    s.SetStatus("$inn_doing_chest_out_of_reach");
                    return true;
                }
                s.ApproachStorage(storage.gameObject, true);
                if (s.Ai.PathBlocked)
                {
                    _storagePausedUntil = UnityEngine.Time.time + StorageRetryAfter;
                    s.Hold();
                    s.SetStatus("$inn_doing_chest_out_of_reach");
                    return true;
                }
                s.SetStatus("$inn_doing_farmer_deposit");
                return true;
            }
            // Reaching the chest clears the wait.
            _storagePausedUntil = 0f;
            s.Hold();
            // A deposit that placed nothing ends the haul, so the farmer goes back to the field
            // rather than trying again at once.
            if (!s.DepositFarmCargo(storage))
            {
                var where = storage.transform.position;
                Diagnostics.Log($"Innangard[farm]: {s.PanelName} could put none of {s.FarmCargoCount()} harvest " +
                    $"into the chest at {where.x:0.0},{where.y:0.0},{where.z:0.0} " +
                    $"(free slots {storage.GetInventory()?.GetEmptySlots() ?? -1}); back to the field");
                _haulingHome = false;
            }
            s.SetStatus("$inn_doing_farmer_deposit");
            return true;
        }

        bool MendTools(SettlerController s)
        {
            // Returns false while paused or with no station, so Tick goes on to its next step.
            if (UnityEngine.Time.time < _repairPausedUntil) return false;
            var station = s.FindNearestCraftingStation();
            if (station == null) return false;
            if (!s.CanReachStation(station.gameObject, StationReach))
            {
                s.ApproachStation(station.gameObject, StationReach, true);
                if (s.Ai.PathBlocked)
                {
                    // A blocked path reports the station out of reach and pauses mending for
                    // RepairRetryAfter seconds.
                    s.StationOutOfReach(station);
                    _repairPausedUntil = UnityEngine.Time.time + RepairRetryAfter;
                    return false;
                }
                // Walking resets the timer, so the dwell starts only on arrival.
                _repairDoneAt = 0f;
                s.SetStatus("$inn_doing_repair");
                return true;
            }
            s.Hold();
            // Zero means no timer is running. The first Tick at the station starts the RepairDwell
            // timer, and the first Tick after it runs out repairs the tools and resets it.
            if (_repairDoneAt <= 0f)
            {
                _repairDoneAt = UnityEngine.Time.time + RepairDwell;
            }
            else if (UnityEngine.Time.time >= _repairDoneAt)
            {
                s.RepairAllTools(station);
                _repairDoneAt = 0f;
            }
            s.SetStatus("$inn_doing_repair");
            return true;
        }

        void ForgetStockAnswers()
        {
            // Clears both the expiry times and the answers, so StockTargetMet reads the holdings
            // again on its next call.
            _stockAnsweredAt.Clear();
            _stockAnswer.Clear();
        }

        void ForgetErrands()
        {
            ForgetPlantingErrand();
            ForgetHarvestErrand();
            ForgetGardenHarvest();
            ForgetGardenBed();
            // The loose item's claim is released here, since no other errand-clearing method holds
            // it.
            if (_loose != null && _who != null) GroundClaims.Release(_loose, _who);
            _loose = null;
        }

        /// <summary>
        /// Snapshot of one survey. Harvestable is Allowed, or empty when the farmer may not
        /// harvest. Plantable holds the allowed fields whose stock target was not met, or is empty.
        /// EmptyBecause is null whenever Allowed has entries.
        /// </summary>
        readonly struct Fields
        {
            internal readonly List<FarmMarker> Allowed;
            internal readonly List<FarmMarker> Harvestable;
            internal readonly List<FarmMarker> Plantable;
            internal readonly string EmptyBecause;

            internal Fields(List<FarmMarker> allowed, List<FarmMarker> harvestable,
                List<FarmMarker> plantable, string emptyBecause)
            {
                Allowed = allowed;
                Harvestable = harvestable;
                Plantable = plantable;
                EmptyBecause = emptyBecause;
            }
        }
    }
}
