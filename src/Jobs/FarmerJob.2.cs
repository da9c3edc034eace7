using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using UnityEngine;

namespace Innangard.Jobs;

/// The farm hands. Each hand holds the fields their hirer assigned
/// (<see cref="SettlerController.FarmerMarkerIds"/>), or every field the hirer owns while none are
/// assigned yet, minus the crops switched off on the hand's page.
///
/// In order of need, a hand carries the harvest home, picks up loose field produce, harvests ripe
/// plants, sows the field's crop (or its cycle partner when the field's own seed runs short) and
/// tills ground the seed needs cultivated. Seed comes from the settlement's chests or a nearby item
/// drawer, keeping <see cref="InnConfig.FarmSeedReserve"/> back unless the line would die out.
///
/// Ground that another field covers and lies nearer to is left to that field. Nothing is sown under
/// a roof, next to a plant, on the wrong biome or across a palisade, and a field whose stock target
/// is met is not planted.
///
/// A hand rests when it has no fields, the hirer's chest is gone, there is nothing to plant, or
/// there is no cultivator and none to be mended at a workbench. With Diagnostics on, the reasons
/// nothing is planted are written to the log once a minute.
internal sealed class FarmerJob : ISettlerJob
{
    private const float PickupReach = 2.5f;
    private const float HarvestReach = 2.1f;
    private const float PlantingReach = 1.7f;
    private const float DrawerReach = 2.75f;
    /// How close a hand closes on a drawer or on loose produce.
    private const float DrawerApproach = 1.2f;
    /// How close a hand closes on a workbench to mend at it.
    private const float StationReach = 2.5f;
    private const float SearchEvery = 1f;
    private const float PauseAfterHarvest = 0.25f;
    private const float PauseAfterPlanting = 0.75f;
    private const float PauseAfterUnreachableStore = 5f;
    /// A chest that could not be reached is not walked to again until this has passed.
    private const float StorageRetryAfter = 15f;
    private const float RepairDwell = 2.5f;
    private const float RepairRetryAfter = 3f;
    /// How long a stock decision is reused. Answers are per crop family and cleared whenever the
    /// hand harvests or plants.
    private const float StockAnswerGoodFor = 5f;

    private FarmMarker? _plantField;
    private CropKind? _planting;
    private Vector3? _plantSpot;
    private Pickable? _ripe;
    private FarmMarker? _ripeField;
    private ItemDrop? _loose;
    private SettlerController? _who;
    private float _searchAt;
    private float _plantSearchAt;
    private const float PlantSearchAfterNothing = 12f;
    private float _nothingToPickSince;
    private bool _haulingHome;
    private bool _returningSeed;
    private const int MostSeedFetched = 10;
    private const float NothingToPickBeforeHauling = 4f;
    private string? _restingBecause;
    private float _repairDoneAt;
    private float _repairPausedUntil;
    private float _storagePausedUntil;
    private Fields _surveyed;
    private float _surveyedUntil;
    private string? _stockNote;
    private float _nextNothingReport;
    private float _nextStrandedReport;
    private const int MostSeedAheadPerField = 40;
    private const double SeedlingSettlingDays = 10d;
    private const float BouncedOverTheEdge = 4f;
    private FarmMarker? _tillField;
    private Vector3? _tillSpot;
    private static GameObject? _cultivatePiece;
    private readonly Dictionary<string, float> _stockAnsweredAt = new();
    private readonly Dictionary<string, bool> _stockAnswer = new();
    /// One add-up of the settlement's seed per frame, shared by every candidate's reserve and seed
    /// checks. Valid for the frame it was built in and nothing since.
    private readonly Dictionary<string, int> _heldNow = new();
    private float _heldAt = -1f;
    /// Plants that could not be reached, by instance id, with the time until which they are
    /// stepped over.
    private readonly Dictionary<int, float> _unreachableUntil = new();
    private const float UnreachableFor = 30f;

    private static readonly int CropLayers = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "piece_nonsolid");
    private static readonly List<Vector3> Nearby = new();
    private static readonly int ItemLayer = LayerMask.GetMask("item");
    private static readonly Collider[] DropHits = new Collider[256];
    private static readonly Dictionary<CropKind, HashSet<string>> DropFamilies = new();
    /// Spots where a seedling could not be kept healthy, with the time until which they are
    /// passed over.
    private static readonly Dictionary<Vector3, float> BarrenUntil = new();

    public SettlerRole Role => SettlerRole.Farmer;

    public void Enter(SettlerController s)
    {
        _who = s;
        ForgetErrands();
        ForgetStockAnswers();
        _searchAt = 0f;
        _plantSearchAt = 0f;
        _restingBecause = null;
    }

    public void Exit(SettlerController s)
    {
        ForgetErrands();
        // Outdoor toil must not leave a bench pose latched for a later indoor job.
        _restingBecause = null;
        s.Seats.StopWaitingSit();
    }

    /// The farmer's fields, once a second.
    private Fields SurveyFields(SettlerController s)
    {
        if (Time.time < _surveyedUntil) return _surveyed;
        _surveyed = SurveyFieldsNow(s);
        _surveyedUntil = Time.time + SearchEvery;
        return _surveyed;
    }

    /// The figures behind <see cref="SurveyFields"/>: the settlement's fields, those assigned to the
    /// hand, those whose crop is enabled, and why the list is empty when it is.
    private Fields SurveyFieldsNow(SettlerController s)
    {
        List<FarmMarker> agreed = FarmMarker.MarkersFor(s.Home, s.SettlementOwnerId);
        // A null set means no fields are assigned yet, and every field of the settlement is used.
        HashSet<ZDOID>? mine = s.FarmerMarkersConfigured ? new HashSet<ZDOID>(s.FarmerMarkerIds) : null;
        List<FarmMarker> mineGiven = mine == null ? agreed : agreed.Where(f => mine.Contains(f.PersistentId)).ToList();
        List<FarmMarker> allowed = mineGiven.Where(f => s.FarmerCropEnabled(f.Crop)).ToList();
        string? emptyBecause = null;
        if (allowed.Count == 0)
            emptyBecause = agreed.Count == 0 ? "$inn_doing_farmer_no_field"
                : mineGiven.Count == 0 ? "$inn_doing_farmer_no_assigned_field"
                : "$inn_doing_farmer_no_allowed_field";
        List<FarmMarker> harvestable = s.FarmerCanHarvest ? allowed : new List<FarmMarker>();
        List<FarmMarker> plantable = s.FarmerCanPlant
            ? allowed.Where(f => !StockTargetMet(s, f, allowed)).ToList()
            : new List<FarmMarker>();
        // Whichever field the hand would plant but for its target: it is the one that says why
        // nothing is going in the ground.
        _stockNote = s.FarmerCanPlant
            ? StockNote(s, allowed.FirstOrDefault(f => !plantable.Contains(f)))
            : null;
        return new Fields(allowed, harvestable, plantable, emptyBecause);
    }

    public void Tick(SettlerController s)
    {
        _who = s;
        ItemDrop.ItemData cultivator = s.FindCultivator();
        // This applies only to a hand allowed to plant, and it stops all other work too,
        // harvesting included.
        if (s.FarmerCanPlant && cultivator == null)
        {
            ForgetErrands();
            // Gear in the chest that a workbench can put right is mended now, and the hand works again
            // at once; with nothing to be done they stop here.
            if (!s.HasBrokenCultivator() || (!s.HandInBrokenGear() && !MendTools(s)))
                Rest(s, "$inn_doing_farmer_need_cultivator");
            return;
        }
        Container? storage = s.ResolveStorage();
        if (storage == null)
        {
            ForgetErrands();
            Rest(s, "$inn_doing_no_chest");
            return;
        }
        Fields fields = SurveyFields(s);
        // Hauling home runs to the chest holding the produce, preferring one with room.
        int cargo = s.FarmCargoCount();
        if (cargo <= 0) _haulingHome = false;
        if (cargo > 0 && (_haulingHome || fields.Allowed.Count == 0
            || (InnConfig.DepositThreshold.Value > 0 && cargo >= InnConfig.DepositThreshold.Value)
            || !s.HasSpaceForWood()))
        {
            BackToWork(s);
            ForgetErrands();
            // When Haul returns false, work goes on below with the cargo still carried.
            if (Haul(s, storage)) return;
        }
        if (fields.Allowed.Count == 0)
        {
            ForgetErrands();
            Rest(s, fields.EmptyBecause!);
            return;
        }
        // Errands already in progress come first, in order of need. Only when none of them is
        // running does the search below look for new work.
        if (Collect(s, fields.Harvestable) || Harvest(s) || Sow(s, storage, cultivator, fields.Plantable)
            || Till(s, cultivator, fields.Plantable))
        {
            _returningSeed = false;
            return;
        }
        // Seed carried with nothing to sow it in goes back to the chest.
        if (_returningSeed)
        {
            if (CarryingSeed(s) && s.HaulToStorage("$inn_doing_farmer_deposit")) return;
            _returningSeed = false;
        }

        // Between searches the hand keeps its last rest reason so its status does not flicker
        // between ticks.
        if (Time.time < _searchAt)
        {
            if (!string.IsNullOrEmpty(_restingBecause)) Rest(s, _restingBecause!);
            else s.Hold();
            return;
        }
        _searchAt = Time.time + SearchEvery;

        _loose = NearestFallenProduce(s, fields.Harvestable);
        if (_loose != null)
        {
            _nothingToPickSince = 0f;
            BackToWork(s);
            if (!Collect(s, fields.Harvestable)) s.Hold();
            return;
        }

        FindRipest(s, fields.Harvestable, out _ripe, out _ripeField);
        if (_ripe != null)
        {
            _nothingToPickSince = 0f;
            BackToWork(s);
            if (!Harvest(s)) s.Hold();
            return;
        }

        // Nothing left to pick. A hand still carrying the catch takes it home first, after a
        // short beat, rather than waiting for the load to fill.
        if (s.FarmCargoCount() > 0)
        {
            // Zero means the clock has not started. It is reset whenever something turns up to
            // pick.
            if (_nothingToPickSince <= 0f) _nothingToPickSince = Time.time;
            if (Time.time - _nothingToPickSince >= NothingToPickBeforeHauling)
            {
                _haulingHome = true;
                BackToWork(s);
                Haul(s, storage);
            }
            else
            {
                s.Hold();
                s.SetStatus("$inn_doing_farmer_harvest");   // held, not resting
            }
            return;
        }
        _nothingToPickSince = 0f;

        if (Time.time < _plantSearchAt)
        {
            if (!string.IsNullOrEmpty(_restingBecause)) Rest(s, _restingBecause!);
            else s.Hold();
            return;
        }
        LookForSomewhereToPlant(s, fields.Plantable);
        // Start on whatever was just found.
        if (_plantSpot != null && !Sow(s, storage, cultivator, fields.Plantable)) s.Hold();
        else if (_tillSpot != null && !Till(s, cultivator, fields.Plantable)) s.Hold();
    }

    private void LookForSomewhereToPlant(SettlerController s, List<FarmMarker> plantable)
    {
        List<WorkAnchor> keepOut = KeepOut(s);
        // Seed already in hand is planted first, before anything is fetched from storage.
        foreach (FarmMarker field in plantable)
            foreach (CropKind order in PlantingOrder(field))
            {
                if (s.InventoryItemCount(order.SeedName) <= 0) continue;
                if (IsRecoveryPartner(field, order) && !NeedsPartnerForSeed(s, field, order)) continue;
                if (FindPlantSpot(field, order, keepOut, plantable) is { } spot)
                {
                    TakePlantingErrand(s, field, order, spot);
                    return;
                }
            }
        string missingSeedPrefab = string.Empty;
        string? missingSeedMessage = null;
        foreach (FarmMarker field in plantable)
            foreach (CropKind order in PlantingOrder(field))
            {
                bool rotationPartner = IsRotationPartner(field, order);
                if (IsRecoveryPartner(field, order) && !NeedsPartnerForSeed(s, field, order)) continue;
                if (FindPlantSpot(field, order, keepOut, plantable) is not { } spot) continue;
                int reserve = SeedReserveFor(s, field, order);
                int held = Held(s, order.SeedName);
                // Seed carried, or stock above the reserve, is enough to take the errand.
                // Otherwise only the first shortage is kept to explain the rest, and a partner's
                // shortage counts only on a combined-cycle field.
                if (s.InventoryItemCount(order.SeedName) > 0 || held > reserve) { TakePlantingErrand(s, field, order, spot); return; }
                if (!rotationPartner || field.CombinedCycle)
                {
                    if (string.IsNullOrEmpty(missingSeedPrefab))
                    {
                        missingSeedPrefab = order.SeedPrefab;
                        missingSeedMessage = WhySeedIsShort(s, field, order);
                    }
                }
            }
        // Ground the field's seed needs turned is tilled while there is seed to sow there.
        foreach (FarmMarker field in plantable)
            foreach (CropKind order in PlantingOrder(field))
            {
                if (IsRecoveryPartner(field, order) && !NeedsPartnerForSeed(s, field, order)) continue;
                int reserve = SeedReserveFor(s, field, order);
                if (s.InventoryItemCount(order.SeedName) <= 0 && Held(s, order.SeedName) <= reserve) continue;
                if (FindPlantSpot(field, order, keepOut, plantable, forTilling: true) is not { } spot) continue;
                _tillField = field;
                _tillSpot = spot;
                BackToWork(s);
                return;
            }
        // Nothing to sow and nowhere to turn the ground: ask again in a while rather than every
        // second, and carry any seed in hand back to the chest.
        _plantSearchAt = Time.time + PlantSearchAfterNothing;
        // Why nothing happened, at most once a minute.
        if (Diagnostics.Enabled && Time.time >= _nextNothingReport)
        {
            _nextNothingReport = Time.time + 60f;
            ReportNothingToPlant(s, plantable, keepOut);
        }
        if (CarryingSeed(s)) _returningSeed = true;
        // A seed shortage takes priority over the stock-target note, which takes priority over the
        // plain waiting status.
        Rest(s, string.IsNullOrEmpty(missingSeedPrefab)
            ? (string.IsNullOrEmpty(_stockNote) ? "$inn_doing_farmer_waiting" : _stockNote!)
            : (string.IsNullOrEmpty(missingSeedMessage)
                ? "Missing " + CropCatalog.FriendlyName(missingSeedPrefab) + " above reserve"
                : missingSeedMessage!));
    }

    /// The field's two crops, the one it grows and its cycle partner, in the order they are due.
    private static IEnumerable<CropKind> PlantingOrder(FarmMarker? field)
    {
        CropKind? configured = field?.Crop;
        if (configured == null) yield break;
        CropKind? partner = CropCatalog.CyclePartner(configured);
        if (partner == null) { yield return configured; yield break; }
        // CombinedPartnerNext puts the partner first, so alternating fields take turns; in every
        // other case the field's own crop comes first.
        if (field!.CombinedPartnerNext)
        {
            yield return partner;
            yield return configured;
        }
        else
        {
            yield return configured;
            yield return partner;
        }
    }

    private bool Collect(SettlerController s, List<FarmMarker> harvestable)
    {
        if (_loose == null) return false;
        if (!IsFieldProduce(_loose, harvestable)) { _loose = null; return false; }
        Vector3 spot = _loose.transform.position;
        // Claim before walking: the ground is empty until the hand gets there.
        if (!GroundClaims.Hold(_loose, s, s.DistanceTo3D(spot))) { _loose = null; return false; }
        if (s.DistanceTo3D(spot) <= PickupReach)
        {
            s.Hold();
            GroundClaims.Release(_loose, s);
            s.TryPickup(_loose, true);
            _loose = null;
            _searchAt = 0f;
            return true;
        }
        // Arriving without being within PickupReach means the drop cannot be reached. It is set
        // aside so the search does not choose it again.
        if (s.ArrivedOnTheFlat(spot, DrawerApproach))
        {
            s.BlacklistDrop(_loose);   // arrived, yet not in reach
            _loose = null;
            _searchAt = Time.time + SearchEvery;   // do not walk straight back to it
            return false;
        }
        bool rough = s.DistanceTo(spot) > 8f;
        s.GoTo(spot, DrawerApproach, rough, SettlerWork.TargetKind.Field);
        if (s.Ai.PathBlocked)
        {
            s.BlacklistDrop(_loose);
            _loose = null;
            _searchAt = Time.time + SearchEvery;
            return false;
        }
        s.SetStatus("$inn_doing_farmer_collect");
        return true;
    }

    private bool Harvest(SettlerController s)
    {
        if (_ripe == null) return false;
        // Drop the errand once the plant or its field no longer qualifies.
        if (_ripeField == null || !_ripeField.IsValid || !s.FarmerCanHarvest || !s.FarmerMarkerEnabled(_ripeField)
            || !s.FarmerCropEnabled(_ripeField.Crop)
            || !_ripe.CanBePicked() || !IsSameCropFamily(_ripe, _ripeField.Crop)
            || Vector3.Distance(_ripe.transform.position, _ripeField.Position) > _ripeField.Radius)
        {
            ForgetHarvestErrand();
            return false;
        }
        Vector3 spot = _ripe.transform.position;
        // Claim before anyone commits to this plant.
        if (!GroundClaims.Hold(_ripe, s, s.DistanceTo3D(spot))) { ForgetHarvestErrand(); return false; }
        if (s.DistanceTo(spot) > HarvestReach)
        {
            bool farOff = s.DistanceTo(spot) > 8f;
            s.GoTo(spot, 1.4f, farOff, SettlerWork.TargetKind.Field);
            if (s.Ai.PathBlocked)
            {
                CouldNotReach(_ripe.gameObject);
                ForgetHarvestErrand();
                return false;
            }
            s.SetStatus("$inn_doing_farmer_move_harvest");
            return true;
        }
        s.Hold();
        if (s.PickHarvest(_ripe))
        {
            // Taken now, so the index does not offer it again.
            FieldHarvestIndex.Picked(_ripeField, _ripe);
            s.PlayInteractionGesture();
            ForgetStockAnswers();
            s.GainWorkSkill(1f);
        }
        ForgetHarvestErrand();
        _searchAt = Time.time + PauseAfterHarvest;
        _plantSearchAt = 0f;
        s.SetStatus("$inn_doing_farmer_harvest");
        return true;
    }

    private bool Sow(SettlerController s, Container storage, ItemDrop.ItemData cultivator,
        List<FarmMarker> plantable)
    {
        // Drop the errand once the field no longer wants this crop.
        if (_plantSpot == null || _plantField == null || !_plantField.IsValid || _planting == null
            || !plantable.Contains(_plantField) || !CropCatalog.IsCycleCrop(_plantField.Crop, _planting))
        {
            ForgetPlantingErrand();
            return false;
        }
        // A false return from FetchSeed still counts as busy for this tick; once the seed is in
        // hand, the walk to the spot begins.
        if (s.InventoryItemCount(_planting.SeedName) <= 0 && !FetchSeed(s, storage)) return true;   // walking to the chest
        Vector3 spot = _plantSpot.Value;
        if (s.DistanceTo(spot) > PlantingReach)
        {
            bool farOff = s.DistanceTo(spot) > 8f;
            s.GoTo(spot, 1.1f, farOff, SettlerWork.TargetKind.Field);
            if (s.Ai.PathBlocked)
            {
                ForgetPlantingErrand();
                _plantSearchAt = Time.time + 5f;
                return false;
            }
            s.SetStatus("$inn_doing_farmer_move_plant");
            return true;
        }
        s.Hold();
        // This is checked again on arrival, because partner seed sown or harvested since the
        // errand was taken may have covered the need.
        if (IsRecoveryPartner(_plantField, _planting)
            && !NeedsPartnerForSeed(s, _plantField, _planting))
        {
            ForgetPlantingErrand();
            _searchAt = 0f;
            return false;
        }
        s.UseToolNow(cultivator);
        if (SowCrop(s, _planting, spot))
        {
            s.ConsumeInventoryItem(_planting.SeedName);
            s.SpendDurability(cultivator);
            s.PlayInteractionGesture();
            _plantField!.RecordCombinedPlant(_planting);
            ForgetStockAnswers();
            Diagnostics.Log("Innangard[farm]: planted " + _planting.SeedlingPrefabName);
        }
        else
        {
            // The spot could not keep the seedling; it is passed over for a while.
            if (BarrenUntil.Count > 64) BarrenUntil.Clear();
            BarrenUntil[spot] = Time.time + UnreachableFor;
        }
        ForgetPlantingErrand();
        _searchAt = Time.time + PauseAfterPlanting;
        s.SetStatus("$inn_doing_farmer_planting");
        return true;
    }

    /// Seed comes from the settlement's chests or a nearby item drawer, whichever is nearer when
    /// both hold some, never dipping into the reserve. Returns false while still walking there or
    /// when there is none to take.
    private bool FetchSeed(SettlerController s, Container storage)
    {
        bool recovery = IsRecoveryPartner(_plantField, _planting!);
        int reserve = SeedReserveFor(s, _plantField, _planting!);
        storage = s.ResolveStorageHolding(_planting!.SeedName) ?? storage;
        int carried = s.StorageItemCount(storage, _planting.SeedName);
        ItemDrawerBridge.Target? drawer = ItemDrawerBridge.FindSupply(s, _planting.SeedName);
        int drawerCount = drawer?.Amount ?? 0;
        // The amount available is the whole settlement plus drawers, less the reserve. The amount
        // taken below is further capped by what the chosen chest or drawer actually holds.
        int available = s.SettlementItemCount(_planting.SeedName) + ItemDrawerBridge.SupplyCount(s, _planting.SeedName) - reserve;
        if (available <= 0)
        {
            s.Hold();
            s.SetStatus("Missing " + CropCatalog.FriendlyName(_planting.SeedPrefab) + " above reserve");
            ForgetPlantingErrand();
            return false;
        }
        // The drawer is chosen when the chest has none of the seed, or when the drawer is nearer.
        bool toDrawer = drawer != null && (carried <= 0 || s.DistanceTo(drawer.Position) < s.DistanceTo(storage.transform.position));
        bool reachable = toDrawer ? ItemDrawerBridge.CanReach(s, drawer!, DrawerReach) : s.CanReachStorage(storage.gameObject);
        if (!reachable)
        {
            if (toDrawer) s.Approach(drawer!.GameObject, DrawerApproach, true);
            else s.ApproachStorage(storage.gameObject, true);
            if (s.Ai.PathBlocked)
            {
                ForgetPlantingErrand();
                _searchAt = Time.time + PauseAfterUnreachableStore;
                s.Hold();
                s.SetStatus("$inn_doing_chest_out_of_reach");
                return false;
            }
            s.SetStatus("$inn_doing_farmer_fetch_seed");
            return false;
        }
        s.Hold();
        // The recovery partner comes one seed at a time so the hand stops fetching as soon as
        // NeedsPartnerForSeed turns false. The field's own crop comes up to MostSeedFetched per
        // trip.
        int more = recovery ? Mathf.Min(1, available) : Mathf.Min(available, MostSeedFetched);
        int taken = toDrawer
            ? ItemDrawerBridge.Withdraw(s.Inv, drawer!, _planting.SeedName, Mathf.Min(more, drawerCount))
            : s.WithdrawAvailableFromStorage(storage, _planting.SeedName, Mathf.Min(more, carried));
        if (taken <= 0)
        {
            s.SetStatus("Missing " + CropCatalog.FriendlyName(_planting.SeedPrefab) + " above reserve");
            // A false return leaves Sow reporting that it is still busy for this tick; the errand
            // is dropped so the next search looks again.
            ForgetPlantingErrand();
            return false;   // someone else emptied the chest; look elsewhere
        }
        return true;
    }

    private void TakePlantingErrand(SettlerController s, FarmMarker field, CropKind crop, Vector3 spot)
    {
        _plantField = field;
        _planting = crop;
        _plantSpot = spot;
        BackToWork(s);
    }

    private void BackToWork(SettlerController s)
    {
        _restingBecause = null;
        s.Seats.StopWaitingSit();
    }

    /// The answer given to the player for a field the hand will not plant, naming what it is
    /// keeping. Null when there is no grown representative to name the reserves by.
    private string? StockNote(SettlerController s, FarmMarker? field)
    {
        CropKind? product = field?.Crop != null ? CropCatalog.PermissionRepresentative(field.Crop) : null;
        if (product?.DropNames == null || product.DropNames.Count == 0) return null;
        int total = product.DropNames.Sum(name => Held(s, name) + s.InventoryItemCount(name));
        string produce = Localization.instance.Localize(product.DropNames.First());
        return $"Enough {produce} in stock ({total}/{s.FarmerStockTarget(field!.Crop)}) - see the Stock tab";
    }

    /// Writes what a settlement's farming stakes are doing, only with Diagnostics on. Nearby stakes
    /// are listed whether or not they are this hand's, because "no field" and "a field that was
    /// never going to be worked" are different answers.
    private void ReportNothingToPlant(SettlerController s, List<FarmMarker> plantable, List<WorkAnchor> keepOut)
    {
        int reserve = Mathf.Max(0, InnConfig.FarmSeedReserve.Value);
        HashSet<ZDOID>? mine = s.FarmerMarkersConfigured ? new HashSet<ZDOID>(s.FarmerMarkerIds) : null;
        List<FarmMarker> all = FarmMarker.MarkersFor(s.Home, s.SettlementOwnerId);
        Frithstone? ours = Frithstone.FindFor(s.Home, s.SettlementOwnerId);
        // Stakes near home that this settlement does not have, and why.
        foreach (FarmMarker stake in FarmMarker.Instances)
        {
            if (stake == null || all.Contains(stake)) continue;
            float dist = Vector3.Distance(stake.Position, s.Home);
            if (dist > 200f) continue;
            string why = !stake.IsValid ? "not loaded"
                : stake.Crop == null ? "no crop chosen"
                : dist > Mathf.Max(20f, InnConfig.FarmMarkerMaxRange.Value)
                    ? $"{dist:0} m from the Frithstone, past Farming/FarmMarkerMaxRange"
                : stake.OwnerId != 0 && !SettlementPermission.Allows(s.SettlementOwnerId, stake.OwnerId, s.Home)
                    ? $"placed by {stake.OwnerId}, who has no say in this settlement"
                : Frithstone.NearestTo(stake.Position, s.SettlementOwnerId) != ours
                    ? "nearer another Frithstone"
                : "unknown";
            Diagnostics.Log($"Innangard[farm]: the stake {dist:0} m from {s.PanelName}'s Frithstone "
                + $"({stake.Crop?.SeedlingPrefabName ?? "no crop"}) is not one of its fields - " + why);
        }
        // This settlement's stakes the hand does not plant, and why.
        foreach (FarmMarker stake in all)
        {
            if (stake?.Crop == null || plantable.Contains(stake)) continue;
            string why;
            if (mine != null && !mine.Contains(stake.PersistentId))
                why = "not one of the fields this farmer is assigned";
            else if (!s.FarmerCropEnabled(stake.Crop))
                why = "this crop is switched off on the farmer's page";
            else if (!s.FarmerCanPlant)
                why = "this farmer is set to harvest only";
            else
            {
                CropKind? goodPermission = CropCatalog.PermissionRepresentative(stake.Crop);
                int total = goodPermission != null ? goodPermission.DropNames.Sum(
                        name => Held(s, name) + s.InventoryItemCount(name)) : 0;
                why = $"stock target met ({total} held, plus what is growing, against a target of "
                    + $"{s.FarmerStockTarget(stake.Crop)})";
            }
            Diagnostics.Log($"Innangard[farm]: {s.PanelName} is not planting the "
                + $"{stake.Crop.SeedlingPrefabName} field - " + why);
        }
        // Fields the hand does work yet planted nothing in - the numbers that decide it.
        foreach (FarmMarker stake in plantable)
        {
            CropKind? crop = stake?.Crop;
            if (crop == null) continue;
            string line = "Innangard[farm]: " + s.PanelName + " planted nothing in the " + crop.SeedlingPrefabName
                + " field - "
                + $"{crop.SeedName} carried {s.InventoryItemCount(crop.SeedName)}, in chests {Held(s, crop.SeedName)} (reserve {reserve}), "
                + $"room to plant: {FindPlantSpot(stake!, crop, keepOut, plantable) != null}, "
                + $"ground left to till: {FindPlantSpot(stake!, crop, keepOut, plantable, forTilling: true) != null}";
            CropKind? partner = CropCatalog.CyclePartner(crop);
            if (partner != null)
            {
                line += $"; partner {partner.SeedlingPrefabName} from {partner.SeedName}: carried {s.InventoryItemCount(partner.SeedName)}, "
                    + $"in chests {Held(s, partner.SeedName)}, growing {CropsInGround(stake!, partner)}, "
                    + $"wanted {NeedsPartnerForSeed(s, stake!, partner)}, room {FindPlantSpot(stake!, partner, keepOut, plantable) != null}";
                line += Uncounted(s, partner.SeedName);
            }
            line += Uncounted(s, crop.SeedName);
            Diagnostics.Log(line);
        }
    }

    /// Matching seed in this settlement's chests that the intake does not count, with the reason
    /// the intake gives for each. Empty when nothing is missed, so the line stays short.
    private static string Uncounted(SettlerController s, string? sharedName)
    {
        SettlementIntake? intake = Frithstone.FindFor(s.Home, s.OwnerId)?.Intake;
        if (intake == null) return string.Empty;
        StringBuilder seen = new();
        // Containers only; a settler's own inventory is not a chest.
        foreach (Container c in SceneObjectCache.Get<Container>(1f))
        {
            Inventory? inv = c?.GetInventory();
            // Settlers' own inventories are left out, as is anything outside the settlement area
            // or holding none of the seed.
            if (inv == null || c is SettlerInventory || !s.InSettlementArea(c.transform.position)
                || inv.CountItems(sharedName!, -1, true) <= 0)
                continue;
            string? why = intake.WhyNotOurs(c);
            if (why != null)
                seen.Append($"; {inv.CountItems(sharedName!, -1, true)} {sharedName} uncounted in chest {c.m_nview.GetZDO().m_uid}: {why}");
        }
        return seen.ToString();
    }

    private static bool CarryingSeed(SettlerController s)
    {
        if (s.Inv == null) return false;
        foreach (CropKind c in CropCatalog.All())
            if (!string.IsNullOrEmpty(c.SeedName) && s.InventoryItemCount(c.SeedName) > 0) return true;
        return false;
    }

    /// Says why a field is short of its own seed, for the "waiting" status: the partner plant is
    /// still ripening, or the chests have none of the partner's seed to grow more from.
    private string? WhySeedIsShort(SettlerController s, FarmMarker field, CropKind crop)
    {
        CropKind? partner = CropCatalog.CyclePartner(crop);
        if (partner == null || string.IsNullOrEmpty(partner.SeedName)) return null;
        string own = CropCatalog.FriendlyName(crop.SeedPrefab);
        if (CropsInGround(field, partner) > 0) return $"Short of {own} - waiting for {CropCatalog.FriendlyName(partner.SeedlingPrefabName)} to ripen";
        // Null when the partner is growing nothing and there is seed of it, since in that case
        // nothing explains the shortage.
        if (s.InventoryItemCount(partner.SeedName) + Held(s, partner.SeedName) <= 0)
            return $"Short of {own} - and no {CropCatalog.FriendlyName(partner.SeedPrefab)} in the chests to grow more from";
        return null;
    }

    /// Rests with the given status, remembering why.
    private void Rest(SettlerController s, string status)
    {
        _restingBecause = status;
        s.Leisure.PassTheTime(status);
    }

    /// Whether the crop is the field's cycle partner rather than the field's own crop.
    private static bool IsRotationPartner(FarmMarker? field, CropKind crop)
    {
        CropKind? configured = field?.Crop;
        if (configured == null || crop == null || configured.SeedlingPrefabName == crop.SeedlingPrefabName)
            return false;
        return CropCatalog.IsCycleCrop(configured, crop);
    }

    /// The settlement's stock of an item in its chests and drawers, counted at most once per name
    /// per frame.
    private int Held(SettlerController s, string sharedName)
    {
        // Time.time is the same for every call within a frame, so a changed stamp means a new
        // frame and the counts are cleared. This keeps one add-up per frame no matter how many
        // candidates ask.
        if (!Mathf.Approximately(_heldAt, Time.time)) { _heldAt = Time.time; _heldNow.Clear(); }
        if (!_heldNow.TryGetValue(sharedName, out int held))
            _heldNow[sharedName] = held = s.SettlementItemCount(sharedName) + ItemDrawerBridge.SupplyCount(s, sharedName);
        return held;
    }

    private static bool IsRecoveryPartner(FarmMarker? field, CropKind crop)
    {
        return IsRotationPartner(field, crop);
    }

    /// The seed kept back from planting. It is released when the partner's seed is gone and
    /// nothing of either crop is growing, so the line can start again.
    private int SeedReserveFor(SettlerController s, FarmMarker? field, CropKind crop)
    {
        // The partner is grown only to make seed for the field's own crop. No reserve is kept of
        // it, and FetchSeed takes one at a time.
        if (IsRecoveryPartner(field, crop)) return 0;
        int reserve = Mathf.Max(0, InnConfig.FarmSeedReserve.Value);
        CropKind? partner = CropCatalog.CyclePartner(crop);
        if (reserve <= 0 || partner == null || field == null) return reserve;
        bool noPartnerSeed = s.InventoryItemCount(partner.SeedName) + Held(s, partner.SeedName) <= 0;
        bool nothingGrowing = CropsInGround(field, partner) <= 0 && CropsInGround(field, crop) <= 0;
        // The reserve holds unless the partner's seed is gone and nothing of either crop is
        // growing. Only in that dead end is it released, because otherwise the line could never
        // start again.
        if (!noPartnerSeed || !nothingGrowing) return reserve;
        if (Time.time >= _nextStrandedReport)
        {
            _nextStrandedReport = Time.time + 60f;
            Diagnostics.Log($"Innangard[farm]: {s.PanelName} has no {partner.SeedName} left and nothing growing in the "
                + $"{crop.SeedlingPrefabName} field; planting the {crop.SeedName} reserve to start the line again");
        }
        return 0;
    }

    /// Whether the field needs its partner grown to make more of its own seed: the seed held plus
    /// what the growing partner will yield does not cover the reserve and the field's free ground.
    private bool NeedsPartnerForSeed(SettlerController s, FarmMarker? field, CropKind partner)
    {
        CropKind? maincrop = field?.Crop;
        if (maincrop == null || !IsRotationPartner(field, partner)) return false;
        int seedReserve = Mathf.Max(0, InnConfig.FarmSeedReserve.Value);
        int live = CropsInGround(field!, maincrop);
        // Free ground is capped at MostSeedAheadPerField so a wide field does not call for an
        // endless seed stock, and floored at zero when the field is already full.
        int wanted = Mathf.Max(0, Mathf.Min(
            MostSeedAheadPerField,
            FieldCapacity(field!, maincrop) - live - CropsInGround(field!, partner)));
        // Seed wanted is the reserve plus the larger of two partner harvests and the field's need.
        // With reserve 5, PerHarvest 3, 12 live and 20 free: 5 + max(6, 20) = 25.
        int needed = seedReserve + Mathf.Max(2 * Mathf.Max(1, partner.PerHarvest),
            Mathf.Max(live, wanted));
        int have = s.InventoryItemCount(maincrop.SeedName) + Held(s, maincrop.SeedName);
        int grownCatch = CropsInGround(field!, partner) * Mathf.Max(1, partner.PerHarvest);
        // The seed the growing partner plants will yield counts as already held. With 18 held and
        // 2 partner plants at 3 each, 24 <= 25, so the partner is still wanted.
        return have + grownCatch <= needed;
    }

    /// Whether the crop family's produce held, plus what is growing in the allowed fields, meets
    /// the farmer's stock target. Answers may be five seconds old and are cleared whenever the hand
    /// harvests or plants.
    private bool StockTargetMet(SettlerController s, FarmMarker? field, List<FarmMarker> allowed)
    {
        CropKind? configured = field?.Crop;
        if (configured == null) return false;
        string family = CropCatalog.PermissionKey(configured);
        // Answers are keyed by crop family, not by field, so fields sharing a family share a
        // single answer until it expires or ForgetStockAnswers runs.
        if (_stockAnsweredAt.TryGetValue(family, out float cachedAt) && Time.time < cachedAt
            && _stockAnswer.TryGetValue(family, out bool answered))
            return answered;
        int target = s.FarmerStockTarget(configured);
        // A target of zero or less means no limit, and that answer is cached like any other. A
        // missing representative below is not cached, so it is asked again next time.
        if (target <= 0) { _stockAnsweredAt[family] = Time.time + StockAnswerGoodFor; _stockAnswer[family] = false; return false; }
        CropKind? product = CropCatalog.PermissionRepresentative(configured);
        if (product == null) return false;
        int immature = 0;
        // Every allowed field of the same family adds its growing plants times PerHarvest, so two
        // fields growing one crop are weighed against one shared target.
        foreach (FarmMarker other in allowed.Where(other => other?.Crop != null
            && CropCatalog.PermissionKey(other.Crop) == family))
            immature += CropsInGround(other, product) * Mathf.Max(1, product.PerHarvest);
        int total = product.DropNames.Sum(name => Held(s, name) + s.InventoryItemCount(name)) + immature;
        bool enough = total >= target;
        _stockAnsweredAt[family] = Time.time + StockAnswerGoodFor;
        _stockAnswer[family] = enough;
        return enough;
    }

    /// Rough count of crops the field can hold, from its area and the crop's spacing.
    private static int FieldCapacity(FarmMarker field, CropKind crop)
    {
        if (field == null || crop == null) return 0;
        float planted = Mathf.Max(1.15f, crop.Spacing * 2.15f);
        // Area over the square of the planting cell, less a tenth for the ring lost at the edge. A
        // radius of 6 with a cell of 2.15 gives floor(113.1 / 4.62 * 0.9) = 22.
        return Mathf.FloorToInt(Mathf.PI * field.Radius * field.Radius / (planted * planted) * 0.9f);
    }

    /// Seedlings and grown plants of the crop in and just around the field, each counted once.
    private static int CropsInGround(FarmMarker field, CropKind crop)
    {
        if (field == null || crop == null) return 0;
        var seen = new HashSet<int>();
        foreach (var hit in Physics.OverlapSphere(field.Position, field.Radius + 1f, CropLayers, QueryTriggerInteraction.Collide))
        {
            if (hit == null) continue;
            var plant = hit.GetComponentInParent<Plant>();
            // The root instance id is used so a plant and its pickable, or several colliders,
            // count as one.
            if (plant != null && IsSameSeedling(plant, crop)) seen.Add(plant.transform.root.gameObject.GetInstanceID());
            var pickable = hit.GetComponentInParent<Pickable>();
            if (pickable != null && IsSameCrop(pickable, crop)) seen.Add(pickable.transform.root.gameObject.GetInstanceID());
        }
        return seen.Count;
    }

    private static bool IsSameSeedling(Plant plant, CropKind crop)
    {
        if (plant == null || crop == null) return false;
        return CropCatalog.CleanPrefabName(plant.gameObject.name) == crop.SeedlingPrefabName
            || CropCatalog.CleanPrefabName(plant.transform.root.name) == crop.SeedlingPrefabName;
    }

    private static bool IsSameCrop(Pickable pickable, CropKind crop)
    {
        if (pickable == null || crop == null) return false;
        return crop.RipeForms.Contains(CropCatalog.CleanPrefabName(pickable.gameObject.name))
            || crop.RipeForms.Contains(CropCatalog.CleanPrefabName(pickable.transform.root.name));
    }

    /// The ripe forms of every crop in a crop's cycle family.
    private static readonly Dictionary<CropKind, HashSet<string>> RipeFamilies = new();

    internal static bool IsSameCropFamily(Pickable pickable, CropKind configured)
    {
        if (pickable == null || configured == null) return false;
        var ripe = FamilyRipeForms(configured);
        return ripe.Contains(CropCatalog.CleanPrefabName(pickable.gameObject.name))
            || ripe.Contains(CropCatalog.CleanPrefabName(pickable.transform.root.name));
    }

    /// Memoised: called for every pickable found in a field, every time the grid is searched.
    private static HashSet<string> FamilyRipeForms(CropKind configured)
    {
        if (RipeFamilies.TryGetValue(configured, out var cached)) return cached;
        var ripe = new HashSet<string>(StringComparer.Ordinal);
        foreach (var other in CropCatalog.All())
            if (CropCatalog.IsCycleCrop(configured, other)) ripe.UnionWith(other.RipeForms);
        RipeFamilies[configured] = ripe;
        return ripe;
    }

    private static bool SowCrop(SettlerController s, CropKind crop, Vector3 spot)
    {
        if (crop?.Seedling == null || ZNetScene.instance == null) return false;
        var planted = UnityEngine.Object.Instantiate(
            crop.Seedling, spot, Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f));
        var plant = planted != null ? planted.GetComponent<Plant>() : null;
        var planted_pickable = planted != null ? planted.GetComponentInChildren<Pickable>(true) : null;
        var nview = planted != null ? planted.GetComponent<ZNetView>() : null;
        if (nview == null && planted_pickable != null) nview = planted_pickable.GetComponent<ZNetView>();
        bool ok = nview != null && nview.IsValid()
            && (crop.RegrowsWild ? planted_pickable != null : plant != null);
        if (!ok) { if (planted != null) UnityEngine.Object.Destroy(planted); return false; }
        if (crop.RegrowsWild)
        {
            // A wild crop has nothing to grow: start it picked, so it comes due after its
            // respawn time.
            planted_pickable!.SetEnabled(true);
            // Starting a wild crop as picked, with the current time, makes its respawn timer run
            // from the moment of planting.
            planted_pickable.SetPicked(true);
            if (ZNet.instance != null)
                planted_pickable.m_pickedTime = ZNet.instance.GetTime().Ticks;
        }
        else
        {
            // Settle its health straight away so a spot that cannot grow it is found now.
            plant!.UpdateHealth(SeedlingSettlingDays);
            // A seedling that is not healthy after ten settling days would wither on this spot. It
            // is removed at once and no seed is spent.
            if (plant.GetStatus() != Plant.Status.Healthy) { nview!.Destroy(); return false; }   // the spot cannot grow it
        }
        var piece = planted?.GetComponent<Piece>();
        // The piece is credited to the settlement's owner rather than the hand, so settlement
        // permissions apply to it.
        piece?.SetCreator(s.SettlementOwnerId, Splatform.PlatformUserID.None);   // owned by the settlement
        return true;
    }

    /// The first grid point of the field where the crop can go - or, for tilling, where its
    /// ground still needs turning. Points nearer another field that covers them, inside a keep-out
    /// area, beside another plant, across a palisade, on the wrong biome or under cover are skipped.
    private static Vector3? FindPlantSpot(FarmMarker field, CropKind crop, List<WorkAnchor> keepOut,
        List<FarmMarker> others, bool forTilling = false)
    {
        Plant? grower = crop.Seedling.GetComponent<Plant>();
        if (grower == null && !crop.RegrowsWild) return null;
        // The same cell as FieldCapacity, so the grid searched and the capacity counted stay in
        // step; 1.15 is the floor for crops with little or no spacing.
        float cell = Mathf.Max(1.15f, crop.Spacing * 2.15f);
        int steps = Mathf.CeilToInt(field.Radius / cell);
        List<Vector3> standing = StandingNear(field.Position, field.Radius + cell);
        for (int row = -steps; row <= steps; row++)
            for (int col = -steps; col <= steps; col++)
            {
                Vector3 offset = new Vector3(col * cell, 0f, row * cell);
                // Points within DrawerApproach of the stake are skipped, as are points closer than
                // a third of a cell to the rim, so a crop is not planted right against the field's
                // edge.
                if (offset.magnitude < DrawerApproach || offset.magnitude > field.Radius - cell * 0.35f) continue;
                Vector3 spot = field.Position + field.transform.right * offset.x + field.transform.forward * offset.z;
                if (WorkArea.Forbidden(spot, keepOut) || NearerAnotherField(spot, field, others)) continue;
                Heightmap ground = Heightmap.FindHeightmap(spot);
                if (ground == null || !ground.GetWorldHeight(spot, out float height)) continue;
                spot.y = height;
                if (BarrenUntil.TryGetValue(spot, out float barren) && Time.time < barren) continue;
                bool needsTilled = grower != null && grower.m_needCultivatedGround;
                // Sowing wants cultivated ground where the seed needs it; tilling wants only
                // ground that needs turning and has not been turned yet. A crop that needs no
                // tilling never yields a till spot.
                if (forTilling ? !needsTilled || ground.IsCultivated(spot) : needsTilled && !ground.IsCultivated(spot)) continue;
                // A biome mask of zero means the plant grows anywhere. Otherwise the spot's biome
                // must share a bit with the mask.
                if (grower != null && grower.m_biome != 0
                    && (grower.m_biome & ground.GetBiome(spot, 0.02f, false)) == 0) continue;
                // StandingNear uses the same shared list for every call, so its result is only
                // good until the next call.
                if (TooCloseToSomething(standing, spot, cell * 0.92f) || SettlerAI.PalisadeBetween(field.Position, spot)) continue;
                if (!HasGameGrowSpace(spot, grower != null ? grower.m_growRadius : crop.Spacing)) continue;
                Cover.GetCoverForPoint(spot + Vector3.up * 0.5f, out float cover, out bool underRoof, 0.5f);
                // Only the roof result is used. A point under a roof is passed over and the search
                // moves on to the next one.
                if (!underRoof) return spot;
            }
        return null;
    }

    /// Positions of every plant and pickable within reach of the middle, on the ground plane.
    private static List<Vector3> StandingNear(Vector3 middle, float reach)
    {
        Nearby.Clear();
        foreach (Plant plant in SceneObjectCache.Get<Plant>(0.5f))
            if (plant != null && Utils.DistanceXZ(plant.transform.position, middle) <= reach)
                Nearby.Add(plant.transform.position);
        foreach (Pickable pickable in SceneObjectCache.Get<Pickable>(0.5f))
            if (pickable != null && Utils.DistanceXZ(pickable.transform.position, middle) <= reach)
                Nearby.Add(pickable.transform.position);
        return Nearby;
    }

    private static bool TooCloseToSomething(List<Vector3> nearby, Vector3 spot, float clearance)
    {
        for (int i = 0; i < nearby.Count; i++)
            if (Vector3.Distance(nearby[i], spot) < clearance) return true;
        return false;
    }

    /// False when a healthy plant already grows within the radius of the spot.
    private static bool HasGameGrowSpace(Vector3 spot, float radius)
    {
        foreach (Collider hit in Physics.OverlapSphere(spot, Mathf.Max(0.1f, radius), CropLayers, QueryTriggerInteraction.Ignore))
        {
            Plant? plant = hit != null ? hit.GetComponent<Plant>() : null;
            if (plant != null && plant.GetStatus() == Plant.Status.Healthy) return false;
        }
        return true;
    }

    /// The nearest loose produce of a field's crop family lying in or just around the field, which
    /// nobody else has claimed and the hand has room for.
    private static ItemDrop? NearestFallenProduce(SettlerController s, List<FarmMarker> harvestable)
    {
        ItemDrop? nearest = null;
        float best = float.MaxValue;
        if (s.Inv == null) return null;
        foreach (FarmMarker field in harvestable)
        {
            if (field?.Crop == null) continue;
            // DropHits is a shared buffer of 256, so any drops beyond that in one sphere are not
            // seen this pass.
            int hits = Physics.OverlapSphereNonAlloc(field.Position, field.Radius + 4f, DropHits, ItemLayer);
            for (int i = 0; i < hits; i++)
            {
                Collider hit = DropHits[i];
                if (hit == null) continue;
                Rigidbody body = hit.attachedRigidbody;
                ItemDrop drop = body != null ? body.GetComponent<ItemDrop>() : hit.GetComponent<ItemDrop>();
                if (drop == null) continue;
                float dist = s.DistanceTo3D(drop.transform.position);
                if (dist >= best || !IsFieldProduce(drop, harvestable)
                    || s.IsSetAside(drop.gameObject.GetInstanceID())
                    || GroundClaims.TakenFrom(drop, s, dist)
                    || !s.Inv.CanAddItem(drop.m_itemData, drop.m_itemData.m_stack))
                    continue;
                nearest = drop;
                best = dist;
            }
        }
        return nearest;
    }

    private static bool IsFieldProduce(ItemDrop drop, List<FarmMarker> harvestable)
    {
        if (!SettlerController.LiesLoose(drop)) return false;
        string? name = null;
        for (int i = 0; i < harvestable.Count; i++)
        {
            FarmMarker field = harvestable[i];
            if (field?.Crop == null
                || Vector3.Distance(drop.transform.position, field.Position) > field.Radius + 4f)
                continue;
            // The name is worked out once, and only once some field lies in range.
            name ??= CropCatalog.CleanPrefabName(drop.m_itemData.m_dropPrefab != null
                ? drop.m_itemData.m_dropPrefab.name
                : drop.gameObject.name);
            if (FamilyDrops(field.Crop).Contains(name)) return true;
        }
        return false;
    }

    /// Memoised: the drops of every crop in a crop's cycle family.
    private static HashSet<string> FamilyDrops(CropKind configured)
    {
        if (DropFamilies.TryGetValue(configured, out var cached)) return cached;
        var drops = new HashSet<string>(StringComparer.Ordinal);
        foreach (var other in CropCatalog.All())
            if (CropCatalog.IsCycleCrop(configured, other)) drops.UnionWith(other.DropPrefabs);
        DropFamilies[configured] = drops;
        return drops;
    }

    /// Whether another field covers the spot and lies nearer to it than this one.
    private static bool NearerAnotherField(Vector3 spot, FarmMarker field, List<FarmMarker> others)
    {
        float ours = Utils.DistanceXZ(spot, field.Position);
        for (int i = 0; i < others.Count; i++)
        {
            FarmMarker other = others[i];
            if (other == null || other == field) continue;
            // A field takes a spot only when it covers the spot and is strictly nearer to it; ties
            // stay with this field.
            if (Utils.DistanceXZ(spot, other.Position) < ours && Utils.DistanceXZ(spot, other.Position) <= other.Radius)
                return true;
        }
        return false;
    }

    private static List<WorkAnchor> KeepOut(SettlerController s)
    {
        return WorkArea.Anchors(s.Home, s.SettlementOwnerId, SettlerRole.Farmer);
    }

    /// The nearest ripe plant in the fields that is neither claimed, recently unreachable, nor in a
    /// keep-out area; claimed for this hand when found.
    private void FindRipest(SettlerController s, List<FarmMarker> harvestable, out Pickable? nearest, out FarmMarker? itsField)
    {
        nearest = null;
        itsField = null;
        float best = float.MaxValue;
        List<WorkAnchor>? keepOut = null;
        foreach (FarmMarker field in harvestable)
        {
            if (field?.Crop == null) continue;
            List<Pickable> ripe = FieldHarvestIndex.RipeIn(field);
            for (int i = 0; i < ripe.Count; i++)
            {
                Pickable plant = ripe[i];
                float dist = s.DistanceTo3D(plant.transform.position);
                if (dist >= best || CannotReachLately(plant.gameObject) || GroundClaims.TakenFrom(plant, s, dist)) continue;
                keepOut ??= KeepOut(s);
                if (WorkArea.Forbidden(plant.transform.position, keepOut)) continue;
                nearest = plant;
                itsField = field;
                best = dist;
            }
        }
        // Only the winner is claimed, so candidates passed over stay free for other hands.
        if (nearest != null) GroundClaims.Hold(nearest, s, best);
    }

    private bool Haul(SettlerController s, Container storage)
    {
        // The chest that already holds this produce is preferred over the hirer's chest.
        storage = s.ResolveFarmCargoStorage() ?? storage;
        if (!s.CanReachStorage(storage.gameObject))
        {
            if (Time.time < _storagePausedUntil)
            {
                s.Hold();
                s.SetStatus("$inn_doing_chest_out_of_reach");
                return true;
            }
            s.ApproachStorage(storage.gameObject, true);
            if (s.Ai.PathBlocked)
            {
                // An unreachable chest is then held on for StorageRetryAfter and reported, not
                // walked to.
                _storagePausedUntil = Time.time + StorageRetryAfter;
                s.Hold();
                s.SetStatus("$inn_doing_chest_out_of_reach");
                return true;
            }
            s.SetStatus("$inn_doing_farmer_deposit");
            return true;
        }
        _storagePausedUntil = 0f;
        s.Hold();
        // A failed deposit ends the haul, so the hand does not keep walking back to a chest that
        // will not take its load.
        if (!s.DepositFarmCargo(storage)) _haulingHome = false;
        s.SetStatus("$inn_doing_farmer_deposit");
        return true;
    }

    /// Walks to the nearest workbench and mends the tools there after a short dwell. False when
    /// there is none, or it could not be reached lately.
    private bool MendTools(SettlerController s)
    {
        if (Time.time < _repairPausedUntil) return false;
        CraftingStation? station = s.FindNearestCraftingStation();
        if (station == null) return false;
        if (!s.CanReachStation(station.gameObject, StationReach))
        {
            s.ApproachStation(station.gameObject, StationReach, true);
            if (s.Ai.PathBlocked)
            {
                s.StationOutOfReach(station);
                _repairPausedUntil = Time.time + RepairRetryAfter;
                return false;
            }
            _repairDoneAt = 0f;
            s.SetStatus("$inn_doing_repair");
            return true;
        }
        s.Hold();
        // A zero here means the dwell timer has not been set. The first tick at the bench starts
        // it, and the tools are mended once it runs out.
        if (_repairDoneAt <= 0f) _repairDoneAt = Time.time + RepairDwell;
        else if (Time.time >= _repairDoneAt)
        {
            s.RepairAllTools(station);
            _repairDoneAt = 0f;
        }
        s.SetStatus("$inn_doing_repair");
        return true;
    }

    private void ForgetStockAnswers()
    {
        _stockAnsweredAt.Clear();
        _stockAnswer.Clear();
    }

    private void ForgetPlantingErrand()
    {
        _plantField = null;
        _planting = null;
        _plantSpot = null;
        _tillField = null;
        _tillSpot = null;
    }

    private bool Till(SettlerController s, ItemDrop.ItemData cultivator, List<FarmMarker> plantable)
    {
        if (_tillSpot == null) return false;
        // The till errand is dropped if its field is gone or no longer plantable, or if there is
        // no cultivator.
        if (_tillField == null || !_tillField.IsValid || !plantable.Contains(_tillField) || cultivator == null)
        {
            ForgetPlantingErrand();
            return false;
        }
        Vector3 spot = _tillSpot.Value;
        if (s.DistanceTo(spot) > PlantingReach)
        {
            bool farOff = s.DistanceTo(spot) > 8f;
            s.GoTo(spot, 1.1f, farOff, SettlerWork.TargetKind.Field);
            if (s.Ai.PathBlocked)
            {
                ForgetPlantingErrand();
                _plantSearchAt = Time.time + 5f;
                return false;
            }
            s.SetStatus("$inn_doing_farmer_tilling");
            return true;
        }
        s.Hold();
        s.UseToolNow(cultivator);
        Heightmap ground = Heightmap.FindHeightmap(spot);
        if (ground != null && !ground.IsCultivated(spot) && TurnTheGround(cultivator, spot))
        {
            s.SpendDurability(cultivator);
            s.PlayInteractionGesture();
            s.GainWorkSkill(0.5f);
            Diagnostics.Log("Innangard[farm]: " + s.PanelName + " tilled ground in the "
                + _tillField.Crop?.SeedlingPrefabName + " field");
        }
        ForgetPlantingErrand();
        // A planting search follows straight after, because freshly tilled ground can now be sown.
        _plantSearchAt = 0f;
        _searchAt = Time.time + PauseAfterPlanting;
        s.SetStatus("$inn_doing_farmer_tilling");
        return true;
    }

    private static bool TurnTheGround(ItemDrop.ItemData cultivator, Vector3 spot)
    {
        GameObject? piece = CultivatePiece(cultivator);
        if (piece == null)
        {
            Diagnostics.Log("Innangard[farm]: the cultivator has no piece that cultivates ground; cannot till");
            return false;
        }
        UnityEngine.Object.Instantiate(piece, spot, Quaternion.identity);
        return true;
    }

    /// The cultivator's piece that cultivates ground without raising it, a round one preferred.
    private static GameObject? CultivatePiece(ItemDrop.ItemData cultivator)
    {
        // The piece is cached statically after the first lookup and shared by every hand from then
        // on. A null result is not cached.
        if (_cultivatePiece != null) return _cultivatePiece;
        List<GameObject>? pieces = cultivator?.m_shared?.m_buildPieces?.m_pieces;
        if (pieces == null) return null;
        GameObject? square = null;
        foreach (GameObject piece in pieces)
        {
            TerrainOp? op = piece != null ? piece.GetComponent<TerrainOp>() : null;
            if (op == null || op.m_settings == null
                || op.m_settings.m_paintType != TerrainModifier.PaintType.Cultivate || op.m_settings.m_raise)
                continue;
            // A round piece wins at once. A square one is used only if no round piece is found.
            if (!op.m_settings.m_square)
            {
                _cultivatePiece = piece;
                return piece;
            }
            square ??= piece;
        }
        _cultivatePiece = square;
        return square;
    }

    private void CouldNotReach(GameObject what)
    {
        if (what == null) return;
        // The table is cleared whole above 64 entries, so it stays small even if nothing ever
        // expires; anything forgotten this way can be tried again.
        if (_unreachableUntil.Count > 64) _unreachableUntil.Clear();
        _unreachableUntil[what.GetInstanceID()] = Time.time + UnreachableFor;
    }

    private bool CannotReachLately(GameObject what)
    {
        return _unreachableUntil.Count > 0
            && _unreachableUntil.TryGetValue(what.GetInstanceID(), out float until)
            && Time.time < until;
    }

    private void ForgetHarvestErrand()
    {
        if (_ripe != null && _who != null) GroundClaims.Release(_ripe, _who);
        _ripe = null;
        _ripeField = null;
    }

    private void ForgetErrands()
    {
        ForgetPlantingErrand();
        ForgetHarvestErrand();
        if (_loose != null && _who != null) GroundClaims.Release(_loose, _who);
        _loose = null;
    }

    private readonly struct Fields
    {
        internal readonly List<FarmMarker> Allowed;
        internal readonly List<FarmMarker> Harvestable;
        internal readonly List<FarmMarker> Plantable;
        internal readonly string? EmptyBecause;

        internal Fields(List<FarmMarker> allowed, List<FarmMarker> harvestable, List<FarmMarker> plantable, string? emptyBecause)
        {
            Allowed = allowed;
            Harvestable = harvestable;
            Plantable = plantable;
            EmptyBecause = emptyBecause;
        }
    }
}
