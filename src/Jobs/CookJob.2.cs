using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Innangard.Jobs
{
    /// <summary>
    /// Keeps the settlement's cooking stations working.
    ///
    ///   * it takes what is done off a station - cooked, or burned - into
    ///     the settler's own inventory, marked as cargo to be stored;
    ///   * it loads raw food fetched from settlement storage or a drawer;
    ///   * it keeps the fire fed when a station runs low on fuel.
    ///
    /// Only stations placed by a player inside the settlement area, not
    /// switched off and accessible, are used. A station is claimed while
    /// an errand runs so that two settlers do not work the same one.
    ///
    /// Raw food is not loaded once the settlement already holds enough
    /// cooked dishes for the household, or enough of that dish.
    /// </summary>
    internal sealed class CookJob : ISettlerJob
    {
        private const float SurveyEvery = 1.5f;
        private const float StationReach = 2.8f;
        private const float StationApproach = 2.24f;
        private const float DrawerReach = 3.55f;
        private const float DrawerApproach = 1.68f;
        private const float FuelLowFraction = 0.35f;
        private const int MostCarriedAtOnce = 5;
        private const float ClaimSeconds = 30f;
        private const float BlockedPathPause = 8f;
        private const float EmptyHandedPause = 5f;
        private const float FullChestBackoff = 30f;
        private const float DishPickupReach = 2.5f;
        private const float TakeEvery = 0.6f;
        private const float IdleReportEvery = 15f;
        private const int MealsPerDay = 2;
        private const float HouseholdRadius = 6f;
        private const float DishScanEvery = 30f;
        private const float LarderReportEvery = 120f;

        private Errand _errand;
        private CookingStation _target;
        private ZNetView _claimHeld;
        private ZDOID _claimant;
        private string _wantedItem;
        private string _wantedPrefab;
        private int _wantedCount;
        private ItemDrawerBridge.Target _drawer;
        private ItemDrop _looseDish;
        private float _surveyAt;
        private float _takeAt;
        private float _haulPausedUntil;
        private float _idleReportAt;
        private bool _sawFoodShortage;
        private bool _larderFull;
        private static float _dishScanAt;
        private static float _larderReportAt;

        private readonly SmithJob _pot = new SmithJob(true);

        private static readonly HashSet<string> KnownDishes = new HashSet<string>();

        public SettlerRole Role
        {
            get { return SettlerRole.Cook; }
        }

        public void Enter(SettlerController s)
        {
            // Start from a clean slate rather than resuming an old target.
            Abandon();
            _looseDish = null;
            _surveyAt = 0;
            _sawFoodShortage = false;
            _larderFull = false;
        }

        public void Exit(SettlerController s)
        {
            s.Seats.StopWaitingSit();

            // StationClaim is what keeps two settlers off one station;
            // release it so somebody else can cook here.
            Abandon();
            _looseDish = null;
            _pot.Exit(s);
        }

        public void Tick(SettlerController s)
        {
            // The first intake store wins; the general store is only the fallback, and both may be
            // null, which Tick tolerates until the idle status.
            Container chest = s.ResolveIntakeStorages().FirstOrDefault() ?? s.ResolveStorage();

            // Check the errand's premise every tick; a draw stops the moment
            // the station clears, not on the next survey.
            if (_errand != Errand.Nothing)
            {
                s.Seats.StopWaitingSit();
                if (Pursue(s, chest))
                    return;
                Abandon();
            }

            if (CollectLoose(s))
                return;

            // Carried cargo goes back into storage before anything else.
            Container load = s.ResolveFarmCargoStorage() ?? chest;
            // Hauling waits out the backoff after a full store, so a full chest is not retried
            // every tick.
            if (load != null && Time.time >= _haulPausedUntil
                && s.FarmCargoCount() > 0 && PutTheLoadDown(s, load))
                return;

            // While the kitchen helper is mid-task it gets a turn before the survey, so a survey
            // cannot start an errand on top of its work.
            if (_pot.KitchenBusy)
            {
                if (_pot.KitchenTick(s))
                    return;
            }

            if (Time.time >= _surveyAt)
            {
                _surveyAt = Time.time + SurveyEvery;
                if (Survey(s, chest))
                {
                    s.Seats.StopWaitingSit();
                    Pursue(s, chest);
                    return;
                }
            }

            // Reached when the survey found nothing or is not due yet; the kitchen helper then
            // gets the leftover tick before the settler idles.
            if (_pot.KitchenTick(s))
                return;

            string idleStatus = IdleStatus(chest);
            s.Leisure.PassTheTime(idleStatus);
        }

    private string IdleStatus(Container chest)
    {
        if (chest == null)
            return "$inn_doing_no_chest";

        if (!_sawFoodShortage)
            return _larderFull ? "$inn_doing_cook_larder_full" : "$inn_doing_cook_idle";

        return "$inn_doing_cook_no_food";
    }

        /// <summary>
        /// Pick up the food still lying on the ground.
        /// </summary>
        private bool CollectLoose(SettlerController s)
        {
            if (_looseDish == null
                || _looseDish.m_nview == null || !_looseDish.m_nview.IsValid())
            {
                _looseDish = s.Meals.FindNearestFoodDrop();
                if (_looseDish != null)
                    s.Hold();          // she has decided; stop retargetting
            }
            if (_looseDish == null)
                return false;

            s.Seats.StopWaitingSit();

            Vector3 at = _looseDish.transform.position;
            if (s.DistanceTo3D(at) <= DishPickupReach)
            {
                s.Hold();
                if (!s.TryPickup(_looseDish, true))
                    s.BlacklistDrop(_looseDish);
                _looseDish = null;
                s.ForceDropScan();
                s.SetStatus("$inn_doing_cook_collect");
                return true;
            }

            s.GoTo(at, 1.2f, s.DistanceTo(at) > 8f, SettlerWork.TargetKind.WorkTarget);
            if (s.Ai.PathBlocked)
            {
                // Unreachable: leave it alone rather than bounce off it.
                s.BlacklistDrop(_looseDish);
                _looseDish = null;
                return false;
            }
            s.SetStatus("$inn_doing_cook_collect");
            return true;
        }

        /// <summary>
        /// Puts the carried cargo into storage.
        /// </summary>
        private bool PutTheLoadDown(SettlerController s, Container chest)
        {
            if (!s.CanReachStorage(chest.gameObject))
            {
                s.ApproachStorage(chest.gameObject, true);
                if (s.Ai.PathBlocked)
                {
                    s.Hold();
                    _haulPausedUntil = Time.time + BlockedPathPause;
                    s.SetStatus("$inn_doing_chest_out_of_reach");
                    return false;
                }
                s.SetStatus("$inn_doing_cook_deposit");
                return true;
            }

            s.Hold();
            if (!s.DepositFarmCargo(chest))
            {
                // A full store is a verdict about that store; back off
                // before trying it again.
                _haulPausedUntil = Time.time + FullChestBackoff;
                s.SetStatus("$inn_status_cook_storage_full");
                return false;
            }
            // Stock totals are recomputed so the larder check sees the new dishes.
            SettlementStock.Invalidate(s);    // one less carried *and* one more held
            s.SetStatus("$inn_doing_cook_deposit");
            return true;
        }

        // -- the errand --

        private bool Pursue(SettlerController s, Container chest)
        {
            // The claim is kept alive here and released by going idle
            // (Abandon).
            StationClaim.Renew(_claimHeld, _claimant, ClaimSeconds);

            if (_target == null || !_target.gameObject.activeInHierarchy
                || _target.m_nview == null || !_target.m_nview.IsValid())
                return false;

            if (!StillWorthDoing())
                return false;

            // Collecting needs nothing carried; the other errands fetch only when the wanted item
            // is not already in hand.
            if (_errand != Errand.CollectDish
                && s.InventoryItemCount(_wantedItem) <= 0)
            {
                Supply fetched = Fetch(s, chest);
                if (fetched == Supply.OnTheWay) return true;
                if (fetched == Supply.GaveUp) return false;
            }

            if (!s.CanReachStation(_target.gameObject, StationReach))
            {
                s.ApproachStation(_target.gameObject, StationReach, true);
                if (s.Ai.PathBlocked)
                {
                    // Ask again in a little while rather than the moment
                    // she gives up.
                    _surveyAt = Time.time + BlockedPathPause;
                    // Returning false lets Tick abandon the errand and release the claim.
                    return false;
                }
                s.SetStatus(StatusFor(_errand));
                return true;
            }

            s.Hold();
            switch (_errand)
            {
                case Errand.CollectDish:
                    return TakeDish(s);
                case Errand.LoadRaw:
                    return LoadRaw(s);
                case Errand.FeedFire:
                    return FeedFire(s);
            }
            return false;
        }

        /// <summary>
        /// Walks to a settlement chest or drawer holding the wanted item
        /// and takes it.
        /// </summary>
        private Supply Fetch(SettlerController s, Container chest)
        {
            Container stockpile = SettlementStorage.FindSupply(s, chest, _wantedItem);
            if (stockpile != null)
            {
                _drawer = null;
            }
            else
            {
                // A drawer is kept across ticks only while it still holds the item, so the walk
                // keeps one destination.
                if (_drawer == null || !_drawer.Holds(_wantedItem))
                    _drawer = ItemDrawerBridge.FindSupply(s, _wantedItem);
            }

            if (stockpile == null && _drawer == null)
            {
                NoteShortage();
                return Supply.GaveUp;
            }

            // The reach test must match the source: storage uses its own reach, drawers use
            // DrawerReach.
            bool reached = stockpile != null
                ? s.CanReachStorage(stockpile.gameObject)
                : ItemDrawerBridge.CanReach(s, _drawer, DrawerReach);
            if (!reached)
            {
                if (stockpile != null) s.ApproachStorage(stockpile.gameObject, true);
                else s.Approach(_drawer.GameObject, DrawerApproach, true);
                if (s.Ai.PathBlocked)
                {
                    _surveyAt = Time.time + BlockedPathPause;
                    return Supply.GaveUp;
                }
                s.SetStatus("$inn_doing_cook_fetch");
                return Supply.OnTheWay;
            }

            s.Hold();
            // Asks for at least one and never more than MostCarriedAtOnce, so a zero or negative
            // wanted count still fetches one item.
            int want = Mathf.Clamp(_wantedCount, 1, MostCarriedAtOnce);
            int got = stockpile != null
                ? s.WithdrawFromStorage(stockpile, _wantedItem, want, false, null, 0)
                : ItemDrawerBridge.Withdraw(s.Inv, _drawer, _wantedItem, want);
            if (got <= 0)
            {
                NoteShortage();
                // An empty-handed trip delays the next survey so the cook does not pace between
                // storage and station.
                _surveyAt = Time.time + EmptyHandedPause;
                return Supply.GaveUp;
            }
            return Supply.InHand;
        }

        /// <summary>
        /// Remembers that raw food was missing, so the idle status can say so.
        /// </summary>
        private void NoteShortage()
        {
            // Set only for a LoadRaw errand; a missing fuel item clears the flag rather than
            // reporting a food shortage.
            _sawFoodShortage = _errand == Errand.LoadRaw;
        }

        /// <summary>
        /// Takes one done dish off the target station, at most once per
        /// <see cref="TakeEvery"/>, and gives up the errand once nothing
        /// done is left.
        /// </summary>
        private bool TakeDish(SettlerController s)
        {
            if (Time.time < _takeAt)
            {
                s.SetStatus("$inn_doing_cook_take");
                return true;
            }
            _takeAt = Time.time + TakeEvery;

            s.SetStatus("$inn_doing_cook_take");
            bool lifted = Lift(s, _target);
            // The errand ends once the station has nothing done, or when Lift failed for lack of
            // room or ownership.
            if (!lifted || !_target.HaveDoneItem())
                Abandon();
            return true;
        }

        /// <summary>
        /// Moves the first done or burned dish of a station into the
        /// settler's inventory and empties its slot. Takes ownership of the
        /// station first; leaves the dish on the fire if there is no room.
        /// </summary>
        private static bool Lift(SettlerController s, CookingStation station)
        {
            if (station == null || station.m_slots == null || s.Inv == null
                || station.m_nview == null || !station.m_nview.IsValid()
                || !Ownership.Take(station.m_nview))
                return false;

            for (int i = 0; i < station.m_slots.Length; i++)
            {
                string source;
                CookingStation.Status stat;
                string code;
                float cookedTime;
                bool history;
                ItemDrop.ItemData intoInventory;
                Vector3 spawnAt;

                station.GetSlot(i, out code, out cookedTime, out stat, out history);
                if (string.IsNullOrEmpty(code) || stat == CookingStation.Status.NotDone)
                    continue;

                // A burnt slot yields the station's overcooked item, not the slot's code; with no
                // overcooked item the slot is still emptied, and nothing is added.
                source = stat == CookingStation.Status.Burnt
                    ? station.m_overCookedItem?.gameObject.name
                    : code;
                intoInventory = string.IsNullOrEmpty(source)
                    ? null
                    : s.Inv.AddItem(source, 1, 1, 0, 0L, "", false, true);

                // Returning before SetSlot leaves the dish on the station, so nothing is lost when
                // the inventory is full.
                if (!string.IsNullOrEmpty(source) && intoInventory == null)
                {
                    Diagnostics.Log("Innangard[cook]: " + s.PanelName + " has no room for " + source
                               + "; leaving it on the fire");
                    return false;
                }

                // Runs with a null item when the source was empty; the slot is cleared either way.
                SettlerController.MarkAsCargoToStore(intoInventory);
                // The slot is cleared only after the item is safely in the inventory, which keeps
                // the dish from existing twice or vanishing.
                station.SetSlot(i, "", 0f, CookingStation.Status.NotDone, false, 0L);

                spawnAt = station.m_spawnPoint != null ? station.m_spawnPoint.position : station.transform.position;
                station.m_pickEffector?.Create(spawnAt, Quaternion.identity, null, 1f, -1, default(ZDOID));
                s.GainWorkSkill(1f);

                Diagnostics.Log("Innangard[cook]: " + s.PanelName + " took " + source + " off " + station.m_name
                           + " without going through the station's hand-over");
                // One dish per call; TakeDish paces further calls by TakeEvery.
                return true;
            }

            return false;
        }

        /// <summary>
        /// Loads one carried food item into the station through the
        /// station's own RPC_AddItem.
        /// </summary>
        private bool LoadRaw(SettlerController s)
        {
            // Another settler or a player may have filled the station on the way here.
            if (_target.GetFreeSlot() < 0)
            {
                Abandon();
                return false;
            }

            bool withCharCheck;
            // Nothing consumed means nothing is sent to the station; the errand stays, and the
            // next tick's Pursue refetches if the item ran out.
            if (!s.ConsumeInventoryItem(_wantedItem, out withCharCheck))
                return true;

            // Sending the prefab name, not the display name, because the station's RPC spawns by
            // prefab.
            _target.m_nview.InvokeRPC("RPC_AddItem", _wantedPrefab, withCharCheck);
            _wantedCount--;

            s.SetStatus("$inn_doing_cook_load");
            // Stops after the fetched amount is used up or the station fills, whichever comes
            // first.
            if (_wantedCount <= 0 || _target.GetFreeSlot() < 0)
                Abandon();
            return true;
        }

        /// <summary>
        /// Uses up one carried fuel item through the station's RPC_AddFuel.
        /// </summary>
        private bool FeedFire(SettlerController s)
        {
            // As with loading, no item consumed means no fuel is sent.
            if (!s.ConsumeInventoryItem(_wantedItem))
                return true;

            _target.m_nview.InvokeRPC("RPC_AddFuel");
            _wantedCount--;

            s.SetStatus("$inn_doing_cook_fuel");
            if (_wantedCount <= 0)
                Abandon();
            return true;
        }

        // -- choice --

        /// <summary>
        /// Whether what we came for is still there. Survey asked "do we
        /// have a reason to go" last time; this asks "is the reason still
        /// standing".
        /// </summary>
        private bool StillWorthDoing()
        {
            switch (_errand)
            {
                case Errand.CollectDish:
                    return _target.HaveDoneItem();
                case Errand.LoadRaw:
                    return _target.GetFreeSlot() >= 0 && FireIsUp(_target);
                case Errand.FeedFire:
                    // Keeps feeding while there is room for at least one whole unit; for example a
                    // station at 9.2 of 10 gets no more.
                    return _target.m_useFuel
                           && _target.GetFuel() <= _target.m_maxFuel - 1f;
            }
            return false;
        }

        /// <summary>
        /// Picks the next errand: a done dish first, then raw food to load,
        /// then fuel - the nearest station within each rank.
        /// </summary>
        private bool Survey(SettlerController s, Container chest)
        {
            // Re-earned by what the walk below finds, not left over from
            // the last question anybody asked.
            _sawFoodShortage = false;
            _larderFull = false;

            var managed = SettlementStorage.Managed(s);
            var turn = default(Nearest);     // a dish that is done
            var cookNext = default(Nearest); // raw food the settlement holds
            var feedNext = default(Nearest); // missing fuel the settlement holds
            int total = 0, foreign = 0, busy = 0, done = 0, free = 0, cold = 0, wantNothing = 0, larderFull = 0;

            foreach (var station in SceneObjectCache.Get<CookingStation>(1f))
            {
                total++;
                // Foreign and claimed stations are counted only for the diagnostic line below.
                if (!IsOurs(s, station))     { foreign++; continue; }
                if (!Unclaimed(s, station))  { busy++; continue; }

                float range = Vector3.Distance(s.Position, station.transform.position);

                if (station.HaveDoneItem())
                {
                    done++;
                    // Dish collection outranks everything else, so a done station is not also
                    // counted for fuel or loading.
                    turn.Offer(station, range, null, null, 1);
                    continue;
                }

                // Fuel is judged before the free-slot check so that a full station can still be
                // offered for feeding.
                if (RunningLow(station))
                {
                    string want = station.m_fuelItem.m_itemData.m_shared.m_name;
                    if (SettlementStorage.HasSupply(s, managed, want))
                    {
                        // Rounds the gap up, and at least one: 10 capacity with 3.4 left asks for
                        // 7 fuel items.
                        int set = Mathf.Max(1, Mathf.CeilToInt(station.m_maxFuel - station.GetFuel()));
                        feedNext.Offer(station, range, want, null, set);
                    }
                }

                if (station.GetFreeSlot() < 0)
                    continue;

                if (!FireIsUp(station))
                {
                    cold++;
                    continue;
                }

                free++;
                bool enoughCooked;
                // Every free, fired station asks its own question, so one station's full larder
                // does not hide another's food shortage.
                ItemDrop raw = PickSomethingToCook(s, managed, station, out enoughCooked);
                if (raw == null && enoughCooked)
                {
                    larderFull++;
                    _larderFull = true;
                }
                else if (raw == null)
                {
                    wantNothing++;
                    _sawFoodShortage = true;
                }
                else
                {
                    cookNext.Offer(station, range, raw.m_itemData.m_shared.m_name,
                                   raw.gameObject.name, FreeSlots(station));
                }
            }

            if (turn.Found) return Begin(s, Errand.CollectDish, turn);
            // A found load clears both idle flags, which otherwise could be left set by other
            // stations in the same walk.
            if (cookNext.Found) { _sawFoodShortage = false; _larderFull = false; return Begin(s, Errand.LoadRaw, cookNext); }
            if (feedNext.Found) return Begin(s, Errand.FeedFire, feedNext);

            // Throttled so an idle cook logs at most once per IdleReportEvery.
            if (Time.time >= _idleReportAt)
            {
                _idleReportAt = Time.time + IdleReportEvery;
                Diagnostics.Log(string.Format(
                    "Innangard[cook]: {0} found nothing to do - {1} station(s) loaded, {2} not the settlement's to use, "
                    + "{3} already claimed, {4} holding something done, {5} with a cold fire, {6} with a free slot, "
                    + "{7} of those with nothing to cook in {8} managed chest(s), "
                    + "{9} with food to cook but enough already cooked",
                    s.PanelName, total, foreign,
                    busy, done, cold, free,
                    wantNothing, managed.Count,
                    larderFull));
            }
            return false;
        }

        /// <summary>Whether the station's fuel is at or below
        /// <see cref="FuelLowFraction"/> of its capacity.</summary>
        private static bool RunningLow(CookingStation station)
        {
            return station.m_useFuel
                   && station.m_fuelItem != null
                   && station.m_maxFuel > 0
                   && station.GetFuel() <= station.m_maxFuel * FuelLowFraction;
        }

        /// <summary>
        /// Something to put in an empty station: raw food the settlement
        /// holds that the station converts, unless enough of the cooked
        /// result is already stocked. <paramref name="enoughCooked"/> tells
        /// the two reasons for finding nothing apart.
        /// </summary>
        private static ItemDrop PickSomethingToCook(SettlerController s, List<Container> chests,
                                                    CookingStation station, out bool enoughCooked)
        {
            // Stays false unless a candidate with supply was rejected for stock, so false with
            // null means no raw food at all.
            enoughCooked = false;
            if (station.m_conversion == null)
                return null;

            foreach (CookingStation.ItemConversion c in station.m_conversion)
            {
                if (c?.m_from == null || c.m_from.m_itemData == null)
                    continue;

                if (!SettlementStorage.HasSupply(s, chests, c.m_from.m_itemData.m_shared.m_name))
                    continue;

                // Keeps looking after a stocked-up dish; a later conversion may still be wanted.
                if (AlreadyStockedUp(s, c))
                    enoughCooked = true;
                else
                    return c.m_from;
            }
            return null;
        }

        /// <summary>
        /// Whether the settlement already holds enough of what this
        /// conversion produces: the production wishes say no more, the
        /// household's larder is full, or the configured stock cap is
        /// reached.
        /// </summary>
        private static bool AlreadyStockedUp(SettlerController s, CookingStation.ItemConversion conversion)
        {
            ItemDrop.ItemData.SharedData dish = conversion.m_to?.m_itemData?.m_shared;
            if (dish == null)
                return false;

            bool ordered;
            // A production wish takes precedence: it can rule out more, and an explicit order
            // skips the larder and stock cap checks.
            if (!SettlementProduction.WantsMore(s, dish.m_name, out ordered))
                return true;
            if (ordered)
                return false;

            // A missing setting counts as enabled.
            if (InnConfig.CookForPopulation == null || InnConfig.CookForPopulation.Value)
            {
                int reserve = InnConfig.CookingReserve?.Value ?? 5;
                int household = Household(s);
                // Example: a household of 3 with the default reserve of 5 wants 3 × 2 + 5 = 11
                // dishes.
                int wanted = household * MealsPerDay + reserve;
                int stored = DishesInStore(s);
                if (stored >= wanted)
                {
                    // Static and shared by all cooks, so the larder message is logged at most once
                    // per LarderReportEvery across the settlement.
                    if (Time.time >= _larderReportAt)
                    {
                        _larderReportAt = Time.time + LarderReportEvery;
                        Diagnostics.Log(string.Format(
                            "Innangard[cook]: larder full - {0} cooked dishes for a household of {1}, which wants {2}",
                            stored, household, wanted));
                    }
                    return true;
                }
            }

            int cap = InnConfig.MaxCookedStock?.Value ?? 0;
            // A cap of zero or below means no cap.
            return cap > 0 && SettlementStock.Count(s, dish.m_name) >= cap;
        }

        /// <summary>Settlers whose home is within <see cref="HouseholdRadius"/> of this one's.</summary>
        private static int Household(SettlerController s)
        {
            int count = 0;
            foreach (SettlerController other in SettlerController.Instances)
            {
                // The settler itself is counted, so a lone settler makes a household of one.
                if (other != null && other.IsValidSettler
                    && Utils.DistanceXZ(other.HomePosition, s.HomePosition) <= HouseholdRadius)
                    count++;
            }
            return count;
        }

        /// <summary>
        /// Cooked dishes the settlement holds. The set of dishes any
        /// station can make is rebuilt every <see cref="DishScanEvery"/>.
        /// </summary>
        private static int DishesInStore(SettlerController s)
        {
            if (Time.time >= _dishScanAt)
            {
                _dishScanAt = Time.time + DishScanEvery;
                // Static and shared by all cooks; rebuilt at most once per DishScanEvery, so a
                // newly placed station's dishes count only after the next rebuild.
                KnownDishes.Clear();
                foreach (CookingStation station in SceneObjectCache.Get<CookingStation>(1f))
                {
                    if (station?.m_conversion == null)
                        continue;
                    foreach (CookingStation.ItemConversion c in station.m_conversion)
                    {
                        ItemDrop.ItemData.SharedData dish = c?.m_to?.m_itemData?.m_shared;
                        if (dish != null)
                            KnownDishes.Add(dish.m_name);
                    }
                }
            }

            int count = 0;
            foreach (KeyValuePair<string, int> held in SettlementStock.Held(s))
            {
                // Only items some loaded station can produce count as dishes; raw ingredients are
                // not counted.
                if (KnownDishes.Contains(held.Key))
                    count += held.Value;
            }
            return count;
        }

        /// <summary>Empty slots of a station, at least one.</summary>
        private static int FreeSlots(CookingStation station)
        {
            int free = 0;
            for (int i = 0; i < station.m_slots.Length; i++)
            {
                string code;
                float cookedTime;
                CookingStation.Status status;
                bool history;
                station.GetSlot(i, out code, out cookedTime, out status, out history);
                if (string.IsNullOrEmpty(code))
                    free++;
            }
            // Never zero, because Begin and loading treat the count as a number of items to bring.
            return Mathf.Max(1, free);
        }

        /// <summary>
        /// A lit fire where one is required, and fuel where fuel is used.
        /// </summary>
        private static bool FireIsUp(CookingStation station)
        {
            if (station.m_requireFire && !station.IsFireLit())
                return false;

            // Below one unit of fuel counts as out, matching a station that needs a whole unit to
            // cook.
            return !station.m_useFuel || station.GetFuel() >= 1f;
        }

        /// <summary>
        /// Whether <c>station</c> is ours to cook at: active, not switched
        /// off, inside the settlement area, placed by a player and
        /// accessible.
        /// </summary>
        private static bool IsOurs(SettlerController s, CookingStation station)
        {
            if (station == null || station.m_nview == null || !station.m_nview.IsValid()
                || !station.gameObject.activeInHierarchy)
                return false;

            if (SettlementMarks.StationOff(station))
                return false;

            if (!s.InSettlementArea(station.transform.position))
                return false;

            Piece piece = station.GetComponent<Piece>() ?? station.GetComponentInParent<Piece>();
            if (piece == null || !piece.IsPlacedByPlayer())
                return false;

            // Checked last because it is the broadest test; a warded area the settlement cannot
            // use excludes the station.
            return PrivateArea.CheckAccess(station.transform.position, 0f, false, false);
        }

        private static bool Unclaimed(SettlerController s, CookingStation station)
        {
            return station?.m_nview != null && StationClaim.IsFree(station.m_nview, s.PersistentId);
        }

        private bool Begin(SettlerController s, Errand errand, Nearest pick)
        {
            if (pick.Station?.m_nview == null)
                return false;

            // The previous claim is released before the new one is taken, so a settler never holds
            // two stations.
            Abandon();
            // A claim taken by another settler since the survey makes this fail, and the cook
            // stays idle until the next survey.
            if (!StationClaim.Take(pick.Station.m_nview, s.PersistentId, ClaimSeconds))
                return false;

            _claimHeld = pick.Station.m_nview;
            _claimant = s.PersistentId;
            _errand = errand;
            _target = pick.Station;
            _wantedItem = pick.Item;
            _wantedPrefab = pick.Prefab;
            // At least one, so a zero count from the pick still gives a real errand.
            _wantedCount = Mathf.Max(1, pick.Count);
            _looseDish = null;

            Diagnostics.Log(string.Format("Innangard[cook]: task={0} item={1} amount={2}",
                errand, pick.Item, _wantedCount));
            return true;
        }

        private void Abandon()
        {
            if (_claimHeld != null)
            {
                // Released under the same id it was taken with, even though the settler may have
                // changed meanwhile.
                StationClaim.Release(_claimHeld, _claimant);
                _claimHeld = null;
            }
            _errand = Errand.Nothing;
            _target = null;
            _wantedItem = null;
            _wantedPrefab = null;
            _drawer = null;
            _wantedCount = 0;
        }

        private static string StatusFor(Errand errand)
        {
            switch (errand)
            {
                case Errand.CollectDish:
                    return "$inn_doing_cook_take";
                case Errand.LoadRaw:
                    return "$inn_doing_cook_load";
                case Errand.FeedFire:
                    return "$inn_doing_cook_fuel";
                default:
                    // Any errand without its own status text, including Nothing, shows as idle.
                    return "$inn_doing_cook_idle";
            }
        }

        private struct Nearest
        {
            internal CookingStation Station;
            internal float Range;
            internal string Item;
            internal string Prefab;
            internal int Count;

            internal bool Found
            {
                get { return Station != null; }
            }

            internal void Offer(CookingStation station, float range, string item, string prefab, int count)
            {
                // Ties keep the first station offered; only a strictly closer one replaces it.
                if (Station != null && range >= Range)
                    return;

                Station = station;
                Range = range;
                Item = item;
                Prefab = prefab;
                Count = count;
            }
        }

        private enum Errand
        {
            Nothing,
            CollectDish,
            LoadRaw,
            FeedFire
        }

        private enum Supply
        {
            InHand,
            OnTheWay,
            GaveUp
        }
    }
}
