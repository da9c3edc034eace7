/*
 * Runs a settlement cook one tick at a time. An errand already under way goes first; after it come
 * loose dishes, food already cooking, hauling carried cargo, turns for a SmithJob kitchen helper
 * and a DockStock helper, and a survey of the settlement's cooking stations every SurveyEvery
 * seconds. The survey picks one errand: lift a finished dish, run a batch at a lit or lightable
 * station, or top up an oven's own fuel. It claims that station through StationClaim. A batch
 * fetches raw food, whole fish and fuel from chests or item drawers, cleans the fish at a prep
 * table, feeds the fire under the station, loads slots and lifts dishes until it ends, and its
 * leftovers are marked for the stores. Static caches of dish, raw and fuel names and a table of
 * recent fire trouble are shared by every cook.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Innangard.Jobs
{
    /// <summary>
    /// A resident who makes the food. It collects finished dishes off the settlement's cooking
    /// stations and loads raw food onto them in batches. It cleans whole fish at the prep table on
    /// the way, and keeps the fires under the stations fed while a batch cooks. What it carries
    /// goes back to the stores.
    /// </summary>
    internal sealed class CookJob : ISettlerJob
    {
        /// <summary>
        /// The one thing the cook is doing across ticks. Nothing lets Tick fall through to loose
        /// dishes, watching, hauling, helper turns and the survey; the other three are driven by
        /// Pursue until it returns false.
        /// </summary>
        private enum Errand { Nothing, CollectDish, Batch, FeedFire }

        /// <summary>Where a station's fire stands, before the cook decides whether it may light it.</summary>
        private enum FireTrouble
        {
            /// <summary>Burning.</summary>
            Lit,
            /// <summary>An <c>m_useFuel</c> oven that has run out of its own fuel.</summary>
            OwnFuel,
            /// <summary>No fireplace under the station.</summary>
            NoFireplace,
            /// <summary>A fireplace, and it has nothing in it.</summary>
            NoFuel,
            /// <summary>Something above it or ground over it, so it cannot burn.</summary>
            Smothered,
            /// <summary>A player turned it off.</summary>
            TurnedOff,
            /// <summary>In water.</summary>
            UnderWater,
            /// <summary>Roofless in the rain: its low flame does not reach the station.</summary>
            Wet,
            /// <summary>Burning, but its flames do not reach the station's fire point.</summary>
            OutOfReach,
        }

        /// <summary>What the cook makes of one fire.</summary>
        private struct FireLook
        {
            /// <summary>
            /// Set by LookAtFire in a fixed order of checks, so a fire with several troubles
            /// reports the first one that matches.
            /// </summary>
            internal FireTrouble Trouble;
            /// <summary>
            /// The fireplace found under the station, or null when none is found. It stays null for
            /// a station that does not need a fire.
            /// </summary>
            internal Fireplace Fire;
            /// <summary>
            /// Readable text for the batch log and the kitchen report, naming the fire, its
            /// position and its fuel.
            /// </summary>
            internal string Detail;
        }

        /// <summary>
        /// The result of one Lift call: nothing ready, a good dish into the pack, a burnt piece
        /// scraped off, or a finished item left on the station because the pack had no room for it.
        /// </summary>
        private enum Lifted { Nothing, Dish, Burnt, NoRoom }
        /// <summary>
        /// InHand means the fetch is finished and the caller may go on. OnTheWay means the cook is
        /// walking or still shopping, so the tick ends. GaveUp means the errand should be dropped.
        /// </summary>
        private enum Supply { InHand, OnTheWay, GaveUp }
        /// <summary>
        /// Which of the batch's tallies a fetched stack counts toward in the batch log line.
        /// </summary>
        private enum WantKind { Raw, Fish, Fuel }

        /// <summary>One station found by a survey, with what the cook would do there.</summary>
        private struct Nearest
        {
            /// <summary>
            /// Null while the survey has found no candidate of this kind; Found reads this field.
            /// </summary>
            internal CookingStation Station;
            /// <summary>
            /// Straight-line distance from the cook to the station at survey time, used only to
            /// compare candidates.
            /// </summary>
            internal float Range;
            /// <summary>
            /// Shared name of the raw food a batch loads, or of the fuel a FeedFire errand carries.
            /// Begin copies it into _wantedItem.
            /// </summary>
            internal string Item;
            /// <summary>
            /// For FeedFire, the whole pieces of fuel the oven has room for; for CollectDish, 1.
            /// Begin raises anything below 1 to 1.
            /// </summary>
            internal int Count;
            /// <summary>
            /// The conversion a batch loads; BeginBatch reads its raw and cooked item data from it.
            /// </summary>
            internal CookingStation.ItemConversion Conversion;
            /// <summary>
            /// How many of the raw food the stores can give, as PickSomethingToCook worked it out;
            /// BeginBatch trims it by the keep before fetching.
            /// </summary>
            internal int InStore;
            /// <summary>
            /// Whole fish in store, over their keep, that a prep table could turn into this raw
            /// food; zero when the raw food is not what cleaning makes.
            /// </summary>
            internal int WholeFish;
            /// <summary>
            /// The fireplace found under a cold station, passed to PlanTheFire so it need not
            /// search again.
            /// </summary>
            internal Fireplace Fire;
            /// <summary>
            /// Whether the station belongs to the cook's kitchen workplace, which Before ranks
            /// above distance.
            /// </summary>
            internal bool InKitchen;

            internal bool Found
            {
                get { return Station != null; }
            }

            /// <summary>
            /// An empty pick takes any station. Otherwise only a strictly shorter range wins, so
            /// with equal distances the station met first in the scan is kept.
            /// </summary>
            internal bool Closer(float range)
            {
                return Station == null || range < Range;
            }

            /// <summary>A kitchen station comes before a lone one, then the nearer.</summary>
            internal bool Before(bool inKitchen, float range)
            {
                if (Station == null)
                {
                    return true;
                }
                if (inKitchen == InKitchen)
                {
                    // Both in the kitchen or both outside it: the nearer wins, and a tie keeps the
                    // current pick.
                    return range < Range;
                }
                // Mixed standing: the kitchen one wins whatever the distances. A kitchen station
                // 30 m away replaces a lone one 5 m away, but a lone station never replaces a
                // kitchen pick.
                return inKitchen;
            }
        }

        /// <summary>How many dishes the household still wants cooked.</summary>
        internal struct Need
        {
            /// <summary>
            /// Dishes the household should have ready. NeedFor uses TableNeed, or the larger
            /// KeepBeforeExport while any outpost is owed food.
            /// </summary>
            internal int Table;
            /// <summary>
            /// Dishes owed to outposts, read from DockStock.Owed.
            /// </summary>
            internal int Outposts;
            /// <summary>
            /// Known dishes in the settlement's stock, as DishesInStore counts them.
            /// </summary>
            internal int Stored;
            /// <summary>
            /// Dishes, raw food and whole fish in the household cooks' packs, plus unburnt food on
            /// the settlement's stations; see InHand.
            /// </summary>
            internal int InHand;

            internal int Short
            {
                // Clamped at zero. Table 13 + outposts 0 − stored 9 − in hand 2 gives 2 short;
                // with 15 stored it would be −3, read as 0.
                get { return Mathf.Max(0, Table + Outposts - Stored - InHand); }
            }

            public override string ToString()
            {
                // Used in the larder-full log, the idle log and the batch plan, so all of them
                // show the same breakdown.
                return string.Format("need: table {0} + outposts {1} - {2} cooked in store - {3} in cooks' packs or on the fires = {4} short",
                    Table, Outposts, Stored, InHand, Short);
            }
        }

        /// <summary>Why the kitchen's own stations were passed over, for the batch's log line.</summary>
        private struct KitchenTally
        {
            /// <summary>
            /// Counted for every kitchen station the survey meets, before any other test, so it
            /// includes stations the settlement may not use.
            /// </summary>
            internal int Stations;
            /// <summary>
            /// Kitchen stations claimed by another settler.
            /// </summary>
            internal int Held;
            /// <summary>
            /// Kitchen stations this cook has set aside after failing to walk to them.
            /// </summary>
            internal int Unreachable;
            /// <summary>
            /// Kitchen stations holding a finished item or with no free slot.
            /// </summary>
            internal int Full;
            /// <summary>
            /// Cold kitchen stations the cook may not or cannot light.
            /// </summary>
            internal int Cold;
            /// <summary>
            /// Lit kitchen stations with a free slot for which nothing suitable is in store.
            /// </summary>
            internal int TakesNone;
        }

        /// <summary>
        /// Seconds between surveys. Tick sets the next survey before running one, so a survey that
        /// starts nothing waits this long unless a failure pushes it further.
        /// </summary>
        private const float SurveyEvery = 1.5f;

        /// <summary>
        /// Reach passed to CanReachStation and ApproachStation for cooking stations, both for
        /// loading and for lifting dishes.
        /// </summary>
        private const float StationReach = 2.8f;

        /// <summary>
        /// Reach for an item drawer, passed to ItemDrawerBridge.CanReach when a fetch has no chest
        /// to use.
        /// </summary>
        private const float DrawerReach = 3.55f;

        /// <summary>Stand this close to a drawer when fetching from it.</summary>
        private const float DrawerApproach = 1.68f;

        /// <summary>An oven is topped up once its own fuel is down to this fraction.</summary>
        private const float FuelLowFraction = 0.35f;

        /// <summary>The most pieces of raw food one batch carries.</summary>
        private const int BatchMost = 40;

        /// <summary>Pack slots the cook keeps free when it fetches for a batch.</summary>
        private const int KeepFreeSlots = 4;

        /// <summary>The most chests it walks to when fetching one batch.</summary>
        private const int MostFetchStops = 4;

        /// <summary>How long a claim on a station is held for a short errand.</summary>
        private const float ClaimSeconds = 30f;

        /// <summary>How long a batch's claim on its station is held, renewed while the batch lasts.</summary>
        private const float BatchClaimSeconds = 300f;

        /// <summary>A station the cook could not walk to puts the next survey off this long.</summary>
        private const float BlockedPathPause = 8f;

        /// <summary>A fetch or batch that came away empty-handed puts the next survey off this long.</summary>
        private const float EmptyHandedPause = 5f;

        /// <summary>How long a full chest is left alone before the cook tries to put its load down again.</summary>
        private const float FullChestBackoff = 30f;

        /// <summary>A station the cook could not walk to is set aside for this long.</summary>
        private const float StationSetAside = 60f;

        /// <summary>A chest the cook could not walk to is set aside for this long.</summary>
        private const float ChestSetAside = 45f;

        /// <summary>A prep table the cook could not walk to is set aside for this long.</summary>
        private const float TableSetAside = 2 * StationSetAside;

        /// <summary>
        /// How long the cook waits for another game to hand over an empty station before giving the
        /// batch up.
        /// </summary>
        private const float StationHandOverWait = 20f;

        /// <summary>How close to a loose dish the cook must stand to pick it up.</summary>
        private const float DishPickupReach = 2.5f;

        /// <summary>Between one lift or load and the next.</summary>
        private const float TakeEvery = 0.6f;

        /// <summary>An idle cook says what it sees, at most this often.</summary>
        private const float IdleReportEvery = 15f;

        /// <summary>Between cleaning one whole fish and the next.</summary>
        private const float CleanEvery = 1.2f;

        /// <summary>How close a prep table must be before the cook works it.</summary>
        private const float TableReach = 2.8f;

        /// <summary>Meals a resident eats a day.</summary>
        internal const int MealsPerDay = 2;

        /// <summary>Residents whose homes are this close together share one kitchen.</summary>
        private const float HouseholdRadius = 6f;

        /// <summary>How often the known dishes, raw foods and fuels are read off the stations.</summary>
        private const float DishScanEvery = 30f;

        /// <summary>How often a full larder is logged.</summary>
        private const float LarderReportEvery = 120f;

        /// <summary>How often the pot gets a turn of its own, even while there is cooking to do.</summary>
        private const float PotTurnEvery = 90f;

        /// <summary>A fireplace is looked for this far from the station's fire point.</summary>
        private const float FireUnderReach = 1.5f;

        /// <summary>A fireplace more than this far below the fire point is not under the station.</summary>
        private const float FireBelowMost = 2.5f;

        /// <summary>A fireplace more than this far above the fire point is not under the station.</summary>
        private const float FireAboveMost = 1f;

        /// <summary>A fire the cook has just lit may read cold for this long.</summary>
        private const float KindleGrace = 6f;

        /// <summary>A batch's fire is fuelled for this much more than the batch's cooking time.</summary>
        private const float FireMargin = 1.25f;

        /// <summary>The most cold stations one survey writes down.</summary>
        private const int MostColdNotes = 6;

        /// <summary>
        /// A SmithJob built with true that Tick gives kitchen turns: first when it is busy, at
        /// least every PotTurnEvery seconds, and again after a survey starts nothing. Its
        /// HeldBackName can set the idle status.
        /// </summary>
        private readonly SmithJob _pot = new SmithJob(true);
        /// <summary>
        /// Stock-hauling helper built with false; Tick gives it turns, and Exit resets it.
        /// </summary>
        private readonly DockStock _dockStock = new DockStock(false);

        /// <summary>
        /// Only Begin sets a working errand; Abandon and EndBatch set it back to Nothing.
        /// </summary>
        private Errand _errand = Errand.Nothing;
        /// <summary>
        /// Time of the pot's last forced turn; compared with PotTurnEvery in Tick.
        /// </summary>
        private float _potTurnAt;
        /// <summary>
        /// The station of the current errand. Pursue drops the errand once it is destroyed,
        /// inactive or loses its network view.
        /// </summary>
        private CookingStation _target;

        // The station's claim, held across the walk and the fetch.
        private ZNetView _claimHeld;
        /// <summary>
        /// The id the claims are taken under, copied from PersistentId in Begin; each Renew and
        /// Release uses it.
        /// </summary>
        private ZDOID _claimant;

        // What the batch still wants from the stores: raw food, whole fish and fuel.
        private readonly List<Want> _shopping = new List<Want>();
        /// <summary>
        /// For FeedFire, the fuel to carry; for a batch, the raw food's name, used in the plan log.
        /// </summary>
        private string _wantedItem;
        /// <summary>
        /// Pieces still to add for FeedFire, counted down by FeedFire; Fetch withdraws up to this
        /// many.
        /// </summary>
        private int _wantedCount;

        // The item drawer being fetched from when no chest holds the item.
        private ItemDrawerBridge.Target _drawer;

        /// <summary>A loose dish on the ground, collected as its own errand.</summary>
        private ItemDrop _looseDish;
        /// <summary>
        /// Time of the next survey. Blocked paths and empty-handed fetches push it later than the
        /// regular interval.
        /// </summary>
        private float _surveyAt;
        /// <summary>
        /// The next time TakeDish or Tend may act, which spaces lifts and loads TakeEvery seconds
        /// apart.
        /// </summary>
        private float _takeAt;
        /// <summary>
        /// Hauling waits until this time after a chest could not be reached or was full.
        /// </summary>
        private float _haulPausedUntil;

        /// <summary>When the cook's pack first held cargo for the stores.</summary>
        private float _cargoSince;
        /// <summary>
        /// Cargo pieces that trigger a haul at once.
        /// </summary>
        private const int HaulAtLeast = 8;
        /// <summary>
        /// Seconds cargo may sit in the pack before it is hauled, however little there is.
        /// </summary>
        private const float HaulAfterSeconds = 90f;

        /// <summary>When the cook may next report finding nothing to do.</summary>
        private float _idleReportAt;

        /// <summary>A free, lit station found no raw food it takes in the stores.</summary>
        private bool _sawFoodShortage;

        /// <summary>There was food to cook, but enough is already cooked.</summary>
        private bool _larderFull;

        /// <summary>The status shown while no station's fire can be lit, else null.</summary>
        private string _fireTrouble;

        /// <summary>The last survey's notes on cold stations, for the log.</summary>
        private string _coldReport;

        // The batch's fetching.
        private bool _fetched;
        /// <summary>
        /// Chest and drawer visits made while fetching this batch. FetchBatch stops shopping at
        /// MostFetchStops, and a chest it could not walk to also counts.
        /// </summary>
        private int _fetchStops;
        /// <summary>
        /// The chest last withdrawn from; the next FindSupply gets it in place of the cook's own
        /// chest.
        /// </summary>
        private Container _fetchFrom;

        // The prep table whole fish are cleaned at, and when the next one is.
        private CraftingStation _table;
        /// <summary>
        /// The next time CleanFish may clean a fish, CleanEvery seconds after the last.
        /// </summary>
        private float _cleanAt;

        // The batch's tally, for its log line.
        private int _tookRaw;
        /// <summary>
        /// Raw food, whole fish and fuel taken from the stores for this batch, for the plan log.
        /// </summary>
        private int _tookFish;
        private int _tookFuel;
        /// <summary>
        /// Pieces laid on the station, dishes lifted, burnt pieces scraped off and fish cleaned
        /// during this batch, for EndBatch's report.
        /// </summary>
        private int _batchLoaded;
        private int _batchCooked;
        private int _batchBurnt;
        private int _batchCleaned;

        /// <summary>The fire under the batch's station, when the cook feeds it.</summary>
        private Fireplace _fire;
        /// <summary>
        /// Claim on the fireplace under the batch's station. PlanTheFire sets it only when the
        /// fire's network view differs from the station's claim, so one object is never claimed
        /// twice.
        /// </summary>
        private ZNetView _fireClaim;

        /// <summary>When the cook lit the fire, else 0: a fire just lit may still read cold for a few seconds.</summary>
        private float _kindledAt;

        /// <summary>How many pieces of fuel the cook fed the fire under the batch.</summary>
        private int _fireFed;

        /// <summary>When the cook started waiting for another game to hand over the station; 0 while not waiting.</summary>
        private float _handOverSince;

        /// <summary>
        /// Prepared by BeginBatch only while diagnostics are on, and logged once with the fetch
        /// results when fetching ends.
        /// </summary>
        private string _batchPlan;
        /// <summary>
        /// EndBatch's report held back while the cook hauls; PutTheLoadDown logs it with the count
        /// brought back and clears it.
        /// </summary>
        private string _batchReport;

        /// <summary>Set when the pack's cargo should be taken to the stores now.</summary>
        private bool _haulNow;

        /// <summary>Dishes lifted on one collect errand, for its log line.</summary>
        private int _collected;

        /// <summary>How long a cook's fire trouble counts for its household.</summary>
        private const float KitchenNoteLasts = 60f;

        /// <summary>
        /// Static, so one RefreshKnownDishes every DishScanEvery seconds serves every cook.
        /// </summary>
        private static float _dishScanAt;
        /// <summary>
        /// Static, so at most one larder-full line per LarderReportEvery seconds across all cooks.
        /// </summary>
        private static float _larderReportAt;

        // Why the cook is not cooking, for its idle status.
        private string _heldBack;
        /// <summary>
        /// Set by each survey when cooking for the population is on (or the setting is missing) and
        /// nothing is short.
        /// </summary>
        private bool _needMet;
        /// <summary>
        /// Set when other settlers hold stations, this cook found none to use or light, and every
        /// free lit station had no food or enough cooked already.
        /// </summary>
        private bool _allHeld;
        /// <summary>
        /// Set when food ran short while whole fish were in stock but no prep table could be found.
        /// </summary>
        private bool _fishNoTable;

        /// <summary>
        /// The cleaning recipe cached by CleaningRecipe, valid only while ObjectDB.instance is the
        /// same object as _cleaningFrom.
        /// </summary>
        private static Recipe _cleaning;
        private static ObjectDB _cleaningFrom;

        /// <summary>
        /// Dish names read from the conversions of every loaded station, rebuilt by
        /// RefreshKnownDishes; until the first refresh the set is empty.
        /// </summary>
        private static readonly HashSet<string> KnownDishes = new HashSet<string>();
        /// <summary>
        /// Raw food names from the same conversions; MarkLeftovers and InHand use them to spot raw
        /// food in packs.
        /// </summary>
        private static readonly HashSet<string> RawNames = new HashSet<string>();
        /// <summary>
        /// Fuels of stations that burn their own fuel, rebuilt with the dish names.
        /// </summary>
        private static readonly HashSet<string> FuelNames = new HashSet<string>();
        /// <summary>
        /// Fireplace fuels added by PlanTheFire. RefreshKnownDishes does not clear this set, so it
        /// keeps every fuel met so far.
        /// </summary>
        private static readonly HashSet<string> FireFuelNames = new HashSet<string>();
        /// <summary>
        /// Each cook's latest fire-trouble status with its home and time, written by
        /// NoteFireTrouble and read by KitchenTrouble for anyone in the same household.
        /// </summary>
        private static readonly Dictionary<ZDOID, (Vector3 Home, string Status, float At)> KitchenNotes =
            new Dictionary<ZDOID, (Vector3 Home, string Status, float At)>();

        /// <summary>
        /// One line of the batch's shopping list. FetchBatch lowers Left by what it takes, and sets
        /// it to zero when no source is found, so the next line is tried.
        /// </summary>
        sealed class Want
        {
            internal string Name;
            internal int Left;
            internal WantKind Kind;
        }

        // How far the cook looks for food on a fire to watch.
        private const float WatchRange = 60f;

        // When the watching cook next gestures at the station.
        private float _nextPeek;

        // Why the chosen station is the one chosen - the settlement's own kitchen or further afield,
        // and which other stations were passed over and for what - so the batch's log line can say.
        private string _placeNote;

        /// <summary>When the batch next checks that it still holds its station.</summary>
        private float _stationCheckAt;

        /// <summary>Said once per batch: it lost its station to another cook and found no other to move to.</summary>
        private bool _sharingSaid;

        /// <summary>
        /// Reads the cache as it stands without refreshing it, so the answer can lag a new station
        /// by up to DishScanEvery seconds.
        /// </summary>
        internal static bool IsKnownDish(string sharedName)
        {
            return KnownDishes.Contains(sharedName);
        }

        public SettlerRole Role
        {
            get { return SettlerRole.Cook; }
        }

        /// <summary>
        /// Drops any errand and claims left from before, and sets the survey time to 0 so the first
        /// Tick surveys at once.
        /// </summary>
        public void Enter(SettlerController s)
        {
            Abandon();
            _looseDish = null;
            _surveyAt = 0f;
            _sawFoodShortage = false;
            _larderFull = false;
            _fireTrouble = null;
            _coldReport = null;
            _haulNow = false;
            _batchReport = null;
        }

        /// <summary>
        /// Done in this order: while the settler is still active, food on nearby fires goes into
        /// the pack first; then claims are released, the household's fire note is cleared, the
        /// helpers stop, and finally the pack's raw food, fuel and dishes are marked for the
        /// stores.
        /// </summary>
        public void Exit(SettlerController s)
        {
            s.Seats.StopWaitingSit();
            if (s.isActiveAndEnabled && s.IsValidSettler)
            {
                ClearTheFire(s, "it left the kitchen");
            }
            Abandon();
            _looseDish = null;
            _fireTrouble = null;
            NoteFireTrouble(s, null);
            _pot.Exit(s);
            _dockStock.Reset();
            if (s.isActiveAndEnabled && s.IsValidSettler)
            {
                MarkLeftovers(s, "it left the kitchen", true);
            }
        }

        public void Tick(SettlerController s)
        {
            // The cook's working chest: the first intake storage, else the settler's own storage.
            // It may be null, and IdleStatus reports that.
            Container chest = s.ResolveIntakeStorages().FirstOrDefault() ?? s.ResolveStorage();
            // An errand under way comes first. False from Pursue means it is over or impossible,
            // so Abandon releases its claims and this tick goes on to lower priorities.
            if (_errand != Errand.Nothing)
            {
                s.Seats.StopWaitingSit();
                if (Pursue(s, chest))
                {
                    return;
                }
                Abandon();
            }
            // A dish lying on the ground is collected before any watching, hauling or new work.
            if (CollectLoose(s))
            {
                return;
            }
            // Standing by food already cooking keeps a cook near the fire, ready to lift the dish
            // when it finishes.
            if (WatchTheFire(s, chest))
            {
                return;
            }

            // Cargo goes to the farm-cargo storage when there is one, else to the working chest.
            Container store = s.ResolveFarmCargoStorage() ?? chest;
            int cargo = s.FarmCargoCount();
            // The cargo timer starts when the pack first holds cargo and resets when it is empty,
            // so HaulAfterSeconds counts from the first piece.
            if (cargo <= 0)
            {
                _cargoSince = 0f;
                _haulNow = false;
            }
            else if (_cargoSince <= 0f)
            {
                _cargoSince = Time.time;
            }
            // Three pieces picked up 90 s ago haul even though HaulAtLeast is 8. So does any cargo
            // once fewer than KeepFreeSlots slots are empty, or once EndBatch or a full pack has
            // set _haulNow.
            bool haul = cargo > 0
                && (_haulNow
                    || cargo >= HaulAtLeast
                    || Time.time - _cargoSince >= HaulAfterSeconds
                    || (s.Inv != null && s.Inv.GetEmptySlots() < KeepFreeSlots));
            // False from PutTheLoadDown (blocked path or full chest) has already set a pause, so
            // the tick falls through to other work.
            if (store != null && Time.time >= _haulPausedUntil && haul && PutTheLoadDown(s, store))
            {
                return;
            }

            // Helpers in the middle of a job keep going before this cook surveys for new work.
            if (_pot.KitchenBusy && _pot.KitchenTick(s))
            {
                return;
            }
            if (_dockStock.Busy && _dockStock.Tick(s))
            {
                return;
            }
            // The pot gets a turn at least every PotTurnEvery seconds, even while the stations
            // keep the cook busy.
            if (Time.time - _potTurnAt >= PotTurnEvery)
            {
                _potTurnAt = Time.time;
                if (_pot.KitchenTick(s))
                {
                    return;
                }
            }

            // The next survey time is set before the survey runs, so a survey that starts nothing
            // waits SurveyEvery seconds unless Survey pushes it later.
            if (Time.time >= _surveyAt)
            {
                _surveyAt = Time.time + SurveyEvery;
                // True means Begin claimed a station, so the errand is pursued this same tick.
                if (Survey(s, chest))
                {
                    s.Seats.StopWaitingSit();
                    if (!Pursue(s, chest))
                    {
                        Abandon();
                    }
                    return;
                }
                // Nothing to cook: raw food and whole fish in the pack are marked for the stores;
                // fuel and dishes stay unless the cook leaves the trade.
                MarkLeftovers(s, "no fire wants it");
            }

            // Ordinary helper turns come only after a survey, or after one was skipped by its
            // timer, started nothing.
            if (_pot.KitchenTick(s))
            {
                return;
            }
            if (_dockStock.Tick(s))
            {
                return;
            }
            // Here any cargo at all is hauled, below the usual thresholds, before the cook idles.
            if (store != null && Time.time >= _haulPausedUntil && s.FarmCargoCount() > 0 && PutTheLoadDown(s, store))
            {
                return;
            }
            s.Leisure.PassTheTime(IdleStatus(chest), false);
        }

        /// <summary>
        /// Checked in priority order: no chest, fire trouble, enough cooked for today, larder full,
        /// stations all held, food shortage (a held-back item, else no prep table or no food), the
        /// pot's held-back item, and otherwise plain idle.
        /// </summary>
        private string IdleStatus(Container chest)
        {
            if (chest == null)
            {
                return "$inn_doing_no_chest";
            }
            if (_fireTrouble != null)
            {
                return _fireTrouble;
            }
            if (_needMet)
            {
                return "$inn_doing_cook_enough_today";
            }
            if (_larderFull)
            {
                return "$inn_doing_cook_larder_full";
            }
            if (_allHeld)
            {
                return "$inn_doing_cook_stations_busy";
            }
            if (_sawFoodShortage)
            {
                if (_heldBack != null)
                {
                    return SmithJob.HeldBackStatus(_heldBack);
                }
                return _fishNoTable ? "$inn_doing_cook_no_table" : "$inn_doing_cook_no_food";
            }
            if (_pot.HeldBackName != null)
            {
                return SmithJob.HeldBackStatus(_pot.HeldBackName);
            }
            return "$inn_doing_cook_idle";
        }

        private bool CollectLoose(SettlerController s)
        {
            // The search repeats whenever no dish is held or its network object has gone, so a
            // dish picked up by someone else is replaced by the next nearest.
            if (_looseDish == null || _looseDish.m_nview == null || !_looseDish.m_nview.IsValid())
            {
                _looseDish = s.Meals.FindNearestFoodDrop();
                if (_looseDish != null)
                {
                    s.Hold();
                }
            }
            if (_looseDish == null)
            {
                return false;
            }
            s.Seats.StopWaitingSit();
            Vector3 at = _looseDish.transform.position;
            // Within DishPickupReach the cook tries the pickup. A failed pickup blacklists the
            // drop so FindNearestFoodDrop does not pick it again, and the forced scan refreshes
            // what the next search sees.
            if (s.DistanceTo3D(at) <= DishPickupReach)
            {
                s.Hold();
                if (!s.TryPickup(_looseDish, true))
                {
                    s.BlacklistDrop(_looseDish);
                }
                _looseDish = null;
                s.ForceDropScan();
                s.SetStatus("$inn_doing_cook_collect");
                return true;
            }
            // The third argument is true only when the dish is more than 8 m away.
            s.GoTo(at, 1.2f, s.DistanceTo(at) > 8f, SettlerWork.TargetKind.WorkTarget);
            // A dish it cannot walk to is blacklisted and the tick moves on to other work.
            if (s.Ai.PathBlocked)
            {
                s.BlacklistDrop(_looseDish);
                _looseDish = null;
                return false;
            }
            s.SetStatus("$inn_doing_cook_collect");
            return true;
        }

        private bool WatchTheFire(SettlerController s, Container chest)
        {
            // A pending haul wins over watching, so a full pack reaches the stores.
            if (_haulNow && s.FarmCargoCount() > 0)
            {
                return false;
            }
            CookingStation watched = null;
            float range = WatchRange;
            // Looks for the nearest station within WatchRange that is the settlement's, not
            // claimed by another, and has unburnt food on a lit fire. Using <= means that of two
            // stations at the same distance the later one is kept.
            foreach (CookingStation station in SceneObjectCache.Get<CookingStation>(1f))
            {
                if (!IsOurs(s, station) || !Unclaimed(s, station) || !FoodOnTheFire(station))
                {
                    continue;
                }
                float distance = Vector3.Distance(s.Position, station.transform.position);
                if (distance <= range)
                {
                    range = distance;
                    watched = station;
                }
            }
            if (watched == null)
            {
                return false;
            }
            // Finished food turns the watch into a CollectDish errand, pursued at once; if Begin
            // or Pursue fails, the tick moves on.
            if (watched.HaveDoneItem())
            {
                if (Begin(s, Errand.CollectDish, new Nearest { Station = watched, Range = range, Count = 1 }))
                {
                    if (Pursue(s, chest))
                    {
                        return true;
                    }
                    Abandon();
                }
                return false;
            }
            // The cook walks until within 5.6 m; a blocked path returns false so other work can
            // run. Close enough, it holds still, faces the station and gestures every 8 to 14 s.
            // Watching takes no claim, so another cook may still use the station.
            if (!s.CanReachStation(watched.gameObject, 5.6f))
            {
                s.ApproachStation(watched.gameObject, StationReach, true);
                if (s.Ai.PathBlocked)
                {
                    return false;
                }
            }
            else
            {
                s.Hold();
                s.FaceTowards(watched.transform.position);
                if (Time.time >= _nextPeek)
                {
                    _nextPeek = Time.time + UnityEngine.Random.Range(8f, 14f);
                    s.Cues.Gesture(watched.m_name);
                }
            }
            s.Seats.StopWaitingSit();
            s.SetStatus("$inn_doing_cook_idle");
            return true;
        }

        private static bool FoodOnTheFire(CookingStation station)
        {
            // True only for a station with slots, a fire that is up, and at least one unburnt item
            // on it.
            return station.m_slots != null && FireIsUp(station) && AnythingOnStation(station);
        }

        private static bool AnythingOnStation(CookingStation station)
        {
            // Raw and finished items count; burnt ones do not, so a station holding only burnt
            // food reads empty here.
            if (station?.m_slots == null)
            {
                return false;
            }
            for (int slot = 0; slot < station.m_slots.Length; slot++)
            {
                station.GetSlot(slot, out string item, out float cookedTime, out CookingStation.Status status, out bool cheated);
                if (!string.IsNullOrEmpty(item) && status != CookingStation.Status.Burnt)
                {
                    return true;
                }
            }
            return false;
        }

        private bool PutTheLoadDown(SettlerController s, Container chest)
        {
            // Out of reach: walk to the chest. A blocked path pauses hauling for BlockedPathPause
            // seconds.
            if (!s.CanReachStorage(chest.gameObject))
            {
                s.ApproachStorage(chest.gameObject, true);
                // A chest it cannot walk to pauses hauling, showing an out-of-reach status.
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
            int before = s.FarmCargoCount();
            // A failed deposit is taken as a full chest, and the cook leaves hauling alone for
            // FullChestBackoff seconds.
            if (!s.DepositFarmCargo(chest))
            {
                _haulPausedUntil = Time.time + FullChestBackoff;
                s.SetStatus("$inn_status_cook_storage_full");
                return false;
            }
            // Stock counts changed, so the cached settlement stock is dropped before anything
            // reads it again.
            SettlementStock.Invalidate(s);
            if (_batchReport != null)
            {
                // Logs the batch report EndBatch deferred, with how many cargo pieces this deposit
                // put away.
                Diagnostics.Log($"{_batchReport}; brought {before - s.FarmCargoCount()} back to the stores");
                _batchReport = null;
            }
            s.SetStatus("$inn_doing_cook_deposit");
            return true;
        }

        private bool Pursue(SettlerController s, Container chest)
        {
            // Claims are renewed on every tick of the errand: a batch holds its station for
            // BatchClaimSeconds, other errands for ClaimSeconds, and a fire claim always for
            // BatchClaimSeconds.
            float claimFor = _errand == Errand.Batch ? BatchClaimSeconds : ClaimSeconds;
            StationClaim.Renew(_claimHeld, _claimant, claimFor);
            StationClaim.Renew(_fireClaim, _claimant, BatchClaimSeconds);
            // A station that is destroyed, inactive or has lost its network view ends the errand;
            // a batch logs why first.
            if (_target == null || !_target.gameObject.activeInHierarchy || _target.m_nview == null || !_target.m_nview.IsValid())
            {
                if (_errand == Errand.Batch)
                {
                    EndBatch(s, "its station is gone");
                }
                return false;
            }
            // See StillWorthDoing; for a batch, this is where a fire that went out and cannot be
            // relit ends it.
            if (!StillWorthDoing(s))
            {
                if (_errand == Errand.Batch)
                {
                    EndBatch(s, "the fire under it went out");
                }
                return false;
            }
            // Batches have their own flow; KeepTheStation runs first so they load a station they
            // still hold when possible.
            if (_errand == Errand.Batch)
            {
                KeepTheStation(s);
                return PursueBatch(s, chest);
            }
            // FeedFire needs fuel in the pack before walking to the oven. InHand falls through to
            // the walk, OnTheWay ends the tick, GaveUp drops the errand.
            if (_errand == Errand.FeedFire && s.InventoryItemCount(_wantedItem) <= 0)
            {
                Supply supply = Fetch(s, chest);
                if (supply == Supply.OnTheWay)
                {
                    return true;
                }
                if (supply == Supply.GaveUp)
                {
                    return false;
                }
            }
            if (!s.CanReachStation(_target.gameObject, StationReach))
            {
                s.ApproachStation(_target.gameObject, StationReach, true);
                if (s.Ai.PathBlocked)
                {
                    // A station it cannot walk to delays the next survey by BlockedPathPause so
                    // the cook does not pick it again at once.
                    _surveyAt = Time.time + BlockedPathPause;
                    return false;
                }
                s.SetStatus(StatusFor(_errand));
                return true;
            }
            // In reach: one step of the errand per tick; TakeDish and FeedFire return false when
            // the errand should end.
            s.Hold();
            switch (_errand)
            {
                case Errand.CollectDish:
                    return TakeDish(s);
                case Errand.FeedFire:
                    return FeedFire(s);
                default:
                    return false;
            }
        }

        private static string PlaceNote(Workplaces.Place kitchen, Nearest pick, KitchenTally tally)
        {
            // The returned text only explains the choice in the batch log; it does not affect
            // which station is used.
            if (kitchen == null)
            {
                return "no kitchen (no two kinds of cooking station stand together), so the nearest";
            }
            if (pick.InKitchen)
            {
                return "in the kitchen at " + Where(kitchen.Centre);
            }
            // With Held 1 and Cold 2 the note ends "(1 held by another cook, 2 cold and the cook
            // cannot light it)". When no tallied reason applies, the fixed fallback text is used.
            var reasons = new List<string>();
            if (tally.Stations == 0)
            {
                reasons.Add("it has no cooking station");
            }
            if (tally.Held > 0)
            {
                reasons.Add(string.Format("{0} held by another cook", tally.Held));
            }
            if (tally.Unreachable > 0)
            {
                reasons.Add(string.Format("{0} could not be walked to", tally.Unreachable));
            }
            if (tally.Full > 0)
            {
                reasons.Add(string.Format("{0} with no free slot", tally.Full));
            }
            if (tally.Cold > 0)
            {
                reasons.Add(string.Format("{0} cold and the cook cannot light it", tally.Cold));
            }
            if (tally.TakesNone > 0)
            {
                reasons.Add(string.Format("{0} taking none of the food in store", tally.TakesNone));
            }
            return "a lone station: the kitchen at " + Where(kitchen.Centre) + " has none free, lit or reachable ("
                + (reasons.Count > 0 ? string.Join(", ", reasons) : "its stations are not the settlement's to use") + ")";
        }

        private Supply Fetch(SettlerController s, Container chest)
        {
            // A chest is preferred. A drawer found earlier is kept while it still holds the item,
            // and searched for again otherwise.
            Container from = SettlementStorage.FindSupply(s, chest, _wantedItem);
            if (from != null)
            {
                _drawer = null;
            }
            else if (_drawer == null || !_drawer.Holds(_wantedItem))
            {
                _drawer = ItemDrawerBridge.FindSupply(s, _wantedItem);
            }
            if (from == null && _drawer == null)
            {
                return Supply.GaveUp;
            }
            // Chest reach is decided by CanReachStorage; drawer reach uses DrawerReach, and the
            // drawer is approached to DrawerApproach.
            bool inReach = from != null
                ? s.CanReachStorage(from.gameObject)
                : ItemDrawerBridge.CanReach(s, _drawer, DrawerReach);
            if (!inReach)
            {
                if (from != null)
                {
                    s.ApproachStorage(from.gameObject, true);
                }
                else
                {
                    s.Approach(_drawer.GameObject, DrawerApproach, true);
                }
                // A blocked path gives up and delays the next survey by BlockedPathPause.
                if (s.Ai.PathBlocked)
                {
                    _surveyAt = Time.time + BlockedPathPause;
                    return Supply.GaveUp;
                }
                s.SetStatus("$inn_doing_cook_fetch");
                return Supply.OnTheWay;
            }
            s.Hold();
            // Takes at least one and up to _wantedCount. An empty withdrawal gives up and delays
            // the next survey by EmptyHandedPause.
            int amount = Mathf.Max(1, _wantedCount);
            int taken = from != null
                ? s.WithdrawAvailableFromStorage(from, _wantedItem, amount, false, null, 0)
                : ItemDrawerBridge.Withdraw(s.Inv, _drawer, _wantedItem, amount);
            if (taken <= 0)
            {
                _surveyAt = Time.time + EmptyHandedPause;
                return Supply.GaveUp;
            }
            return Supply.InHand;
        }

        private bool TakeDish(SettlerController s)
        {
            // One lift per TakeEvery seconds. Each call lifts at most one item, so a station with
            // three finished dishes takes three calls.
            if (Time.time < _takeAt)
            {
                s.SetStatus("$inn_doing_cook_take");
                return true;
            }
            _takeAt = Time.time + TakeEvery;
            s.SetStatus("$inn_doing_cook_take");
            Lifted lifted = Lift(s, _target);
            if (lifted == Lifted.Dish)
            {
                _collected++;
            }
            // No room: the dish stays on the station, a haul is forced, and the errand ends.
            if (lifted == Lifted.NoRoom)
            {
                _haulNow = true;
                return false;
            }
            // Once no finished item is left the errand ends; only good dishes count toward the log
            // line, not burnt pieces.
            if (!_target.HaveDoneItem())
            {
                if (_collected > 0 && Diagnostics.Enabled)
                {
                    Diagnostics.Log($"Innangard[cook]: {s.PanelName} lifted {_collected} dish(es) left on {_target.m_name}");
                }
                Abandon();
            }
            return true;
        }

        private static Lifted Lift(SettlerController s, CookingStation station)
        {
            // Ownership of the station's network object must be taken before its slots are
            // changed; if it cannot be taken, nothing is lifted.
            if (station == null || station.m_slots == null || s.Inv == null || station.m_nview == null
                || !station.m_nview.IsValid() || !Ownership.Take(station.m_nview))
            {
                return Lifted.Nothing;
            }
            // Scans the slots in order and lifts the first that is finished or burnt; raw slots
            // are skipped.
            for (int slot = 0; slot < station.m_slots.Length; slot++)
            {
                station.GetSlot(slot, out string item, out float cookedTime, out CookingStation.Status status, out bool cheated);
                if (string.IsNullOrEmpty(item) || status == CookingStation.Status.NotDone)
                {
                    continue;
                }
                bool burnt = status == CookingStation.Status.Burnt;
                // A burnt slot yields the station's over-cooked item, a finished one the item
                // named in the slot. An empty name means nothing is added to the pack.
                string made = burnt ? station.m_overCookedItem?.gameObject.name : item;
                ItemDrop.ItemData taken = string.IsNullOrEmpty(made) ? null : IntoPack(s, made, 1, cheated);
                // The slot is cleared only when the item got into the pack or there was nothing to
                // add, so food is never removed without a place to go.
                if (!string.IsNullOrEmpty(made) && taken == null)
                {
                    if (Diagnostics.Enabled)
                    {
                        Diagnostics.Log("Innangard[cook]: " + s.PanelName + " has no room for " + made + "; leaving it on the fire");
                    }
                    return Lifted.NoRoom;
                }
                // The lifted item is marked as cargo, so Tick's haul rules take it to the stores.
                SettlerController.MarkAsCargoToStore(taken);
                // Clearing the slot completes the lift; the pick effect plays at the station's
                // spawn point, else at its position.
                station.SetSlot(slot, "", 0f, CookingStation.Status.NotDone, false, 0L);
                Vector3 at = station.m_spawnPoint != null ? station.m_spawnPoint.position : station.transform.position;
                station.m_pickEffector?.Create(at, Quaternion.identity, null, 1f, -1, default(ZDOID));
                if (burnt)
                {
                    if (Diagnostics.Enabled)
                    {
                        Diagnostics.Log("Innangard[cook]: " + s.PanelName + " scraped " + (made ?? "burnt food") + " off " + station.m_name
                            + ": something stood on the fire past twice its cooking time while nobody lifted it");
                    }
                    return Lifted.Burnt;
                }
                // Skill and yield are counted only for a good dish, not for a burnt piece.
                s.GainWorkSkill(1f);
                s.NoteYield(made, 1);
                return Lifted.Dish;
            }
            return Lifted.Nothing;
        }

        private bool FeedFire(SettlerController s)
        {
            // Nothing consumed: the errand stays alive and tries again next tick. Each tick that
            // succeeds adds one piece through the station's RPC_AddFuel.
            if (!s.ConsumeInventoryItem(_wantedItem))
            {
                return true;
            }
            _target.m_nview.InvokeRPC("RPC_AddFuel");
            s.Cues.Gesture(_target.m_name);
            // Counts down from the pieces chosen in Survey; at zero the errand ends and its claim
            // is released.
            _wantedCount--;
            s.SetStatus("$inn_doing_cook_fuel");
            if (_wantedCount <= 0)
            {
                Abandon();
            }
            return true;
        }

        private bool StillWorthDoing(SettlerController s)
        {
            // The check Pursue makes on every tick before acting.
            switch (_errand)
            {
                case Errand.CollectDish:
                    // Collecting lasts while the station holds a finished item.
                    return _target.HaveDoneItem();
                case Errand.Batch:
                    // Before fetching, a batch always goes on. Afterwards it needs a fire that is
                    // up, food still on the station, or a fire the cook can still light.
                    return !_fetched || FireIsUp(_target) || AnythingOnStation(_target) || CanStillLight(s);
                case Errand.FeedFire:
                    // Feeding lasts while the oven has room for a whole piece: with a maximum of
                    // 10, fuel at 9.2 ends the errand and fuel at 9.0 does not.
                    return _target.m_useFuel && _target.GetFuel() <= _target.m_maxFuel - 1f;
                default:
                    return false;
            }
        }

        /// <summary>
        /// While a batch lasts, makes sure it still holds its station; one lost to another cook is
        /// swapped for another free, lit station that takes what the cook carries, the kitchen's first.
        /// </summary>
        private void KeepTheStation(SettlerController s)
        {
            // Checks at most once a second, and only while the batch holds a station claim.
            if (_claimHeld == null || _target == null || Time.time < _stationCheckAt)
            {
                return;
            }
            _stationCheckAt = Time.time + 1f;
            // Still held, or retaken after lapsing: the batch stays at its station.
            if (StationClaim.Holds(_claimHeld, _claimant) || StationClaim.Take(_claimHeld, _claimant, BatchClaimSeconds))
            {
                return;
            }
            CookingStation other = null;
            float best = float.MaxValue;
            bool otherInKitchen = false;
            Workplaces.Place kitchen = Workplaces.Of(s, SettlerRole.Cook);
            // A replacement must be the settlement's, free, not set aside, lit and with a free
            // slot. It must also take raw food the cook carries, or take cleaned fish while the
            // cook has a table and whole fish.
            foreach (CookingStation station in SceneObjectCache.Get<CookingStation>(1f))
            {
                if (station == _target || !IsOurs(s, station) || !Unclaimed(s, station)
                    || s.IsSetAside(station.gameObject.GetInstanceID()) || !FireIsUp(station) || station.GetFreeSlot() < 0)
                {
                    continue;
                }
                bool takesIt = CarriedFor(s, station) != null
                    || (_table != null && CarriedWholeFish(s) != null && Takes(station, CleaningRecipe()));
                if (!takesIt)
                {
                    continue;
                }
                float distance = Vector3.Distance(s.Position, station.transform.position);
                bool inKitchen = kitchen != null && kitchen.Has(station);
                // Same ranking as Nearest.Before: once a candidate exists, a kitchen station beats
                // a lone one whatever the distance, and otherwise the nearer wins.
                if ((inKitchen != otherInKitchen && other != null) ? inKitchen : distance < best)
                {
                    best = distance;
                    other = station;
                    otherInKitchen = inKitchen;
                }
            }
            string lost = Prefab(_target) + " at " + Where(_target.transform.position);
            // With no replacement, or none it could claim, the cook keeps working the shared
            // station and logs it once per batch.
            if (other == null || !StationClaim.Take(other.m_nview, _claimant, BatchClaimSeconds))
            {
                if (Diagnostics.Enabled && !_sharingSaid)
                {
                    _sharingSaid = true;
                    Diagnostics.Log("Innangard[cook]: " + s.PanelName + "'s batch lost " + lost + " to another cook and no other lit station is free; it shares that one");
                }
                return;
            }
            // Moving releases the old station and fire claims. The fire is forgotten, so
            // FeedTheFireUnder has no fire to feed at the new station.
            StationClaim.Release(_claimHeld, _claimant);
            if (_fireClaim != null)
            {
                StationClaim.Release(_fireClaim, _claimant);
                _fireClaim = null;
            }
            _fire = null;
            _kindledAt = 0f;
            _claimHeld = other.m_nview;
            _target = other;
            _handOverSince = 0f;
            _sharingSaid = false;
            if (Diagnostics.Enabled)
            {
                Diagnostics.Log($"Innangard[cook]: {s.PanelName}'s batch lost {lost} to another cook; it moves to {Prefab(other)} at {Where(other.transform.position)} with what it carries");
            }
        }

        private static bool Takes(CookingStation station, Recipe cleaning)
        {
            // True when any of the station's conversions starts from the item the cleaning recipe
            // makes.
            string made = cleaning?.m_item?.m_itemData?.m_shared?.m_name;
            return made != null && station.m_conversion != null
                && station.m_conversion.Any(conversion => conversion?.m_from?.m_itemData?.m_shared?.m_name == made);
        }

        private bool PursueBatch(SettlerController s, Container chest)
        {
            if (!_fetched)
            {
                // FetchBatch returns OnTheWay while shopping and InHand once done, so this block
                // runs once when fetching ends.
                if (FetchBatch(s, chest) == Supply.OnTheWay)
                {
                    return true;
                }
                _fetched = true;
                if (_batchPlan != null)
                {
                    Diagnostics.Log(string.Format("{0}; took {1} x {2}", _batchPlan, _tookRaw, _wantedItem)
                        + (_tookFish > 0 ? string.Format(", {0} whole fish to clean at {1}", _tookFish, _table?.m_name) : "")
                        + (_tookFuel > 0 ? string.Format(", {0} fuel", _tookFuel) : "")
                        + string.Format(" from {0} chest(s); {1} x {2} now in the pack", _fetchStops, s.InventoryItemCount(_wantedItem), _wantedItem));
                }
                // Nothing for this station in the pack, no whole fish, and nothing already on it:
                // the stores had nothing usable, so the batch ends as a shortage.
                if (CarriedFor(s, _target) == null && CarriedWholeFish(s) == null && !AnythingOnStation(_target))
                {
                    _sawFoodShortage = true;
                    _surveyAt = Time.time + EmptyHandedPause;
                    EndBatch(s, "the stores had nothing for it after all");
                    return false;
                }
            }
            // Whole fish are cleaned at the table before the cook walks to the station, so the
            // cleaned fish arrive ready to load.
            if (_table != null && CarriedWholeFish(s) != null)
            {
                return CleanFish(s);
            }
            if (!s.CanReachStation(_target.gameObject, StationReach))
            {
                s.ApproachStation(_target.gameObject, StationReach, true);
                // A station it cannot walk to is set aside for StationSetAside seconds and the
                // batch ends; the survey also waits BlockedPathPause.
                if (s.Ai.PathBlocked)
                {
                    _surveyAt = Time.time + BlockedPathPause;
                    s.SetAsideFor(_target.gameObject, StationSetAside, 900f);
                    EndBatch(s, "it could not walk to the station");
                    return false;
                }
                s.SetStatus("$inn_doing_cook_load");
                return true;
            }
            s.Hold();
            return Tend(s);
        }

        private bool Tend(SettlerController s)
        {
            s.FaceTowards(_target.transform.position);
            // One action per TakeEvery seconds, in this order: lift a finished item, feed the fire
            // under the station, top up the oven's own fuel, then load a slot.
            if (Time.time < _takeAt)
            {
                s.SetStatus("$inn_doing_cook_tend");
                return true;
            }
            _takeAt = Time.time + TakeEvery;

            // Finished food comes off first, so nothing burns while the cook is busy loading.
            if (_target.HaveDoneItem())
            {
                switch (Lift(s, _target))
                {
                    case Lifted.Dish:
                        _batchCooked++;
                        s.Cues.Gesture(_target.m_name);
                        s.Cues.Line(SettlerRole.Cook, "a dish lifted");
                        break;
                    case Lifted.Burnt:
                        _batchBurnt++;
                        break;
                    case Lifted.NoRoom:
                        return EndBatch(s, "its pack is full");
                }
                s.SetStatus("$inn_doing_cook_take");
                return true;
            }

            // Feeding the fire under the station comes before loading, so a fire that is low or
            // just lit gets fuel before it goes out.
            if (FeedTheFireUnder(s))
            {
                s.SetStatus("$inn_doing_cook_fuel");
                return true;
            }

            // An oven that burns its own fuel is topped up one piece at a time once its fuel is
            // down to FuelLowFraction.
            if (_target.m_useFuel && RunningLow(_target))
            {
                string fuel = _target.m_fuelItem.m_itemData.m_shared.m_name;
                if (s.InventoryItemCount(fuel) > 0 && Ownership.Take(_target.m_nview) && s.ConsumeInventoryItem(fuel))
                {
                    _target.m_nview.InvokeRPC("RPC_AddFuel");
                    s.Cues.Gesture(_target.m_name);
                    s.SetStatus("$inn_doing_cook_fuel");
                    return true;
                }
            }

            // A cold fire ends the batch, except during the KindleGrace seconds after the cook lit
            // it.
            if (!FireIsUp(_target))
            {
                if (_kindledAt > 0f && Time.time - _kindledAt < KindleGrace)
                {
                    s.SetStatus("$inn_doing_cook_fuel");
                    return true;
                }
                return EndBatch(s, "the fire went out - " + LookAtFire(_target).Detail);
            }

            // While the cook's meal is waiting, no more is loaded; the batch only lifts and waits
            // until the station is empty.
            bool mealDue = s.Meals.CookMealWaiting;
            bool packFull = false;
            if (!mealDue && _target.GetFreeSlot() >= 0)
            {
                CookingStation.ItemConversion conversion = CarriedFor(s, _target);
                // Loading stops when the pack's room for the dish is no more than the pieces
                // already on the station. With room for 3 cooked pieces and 3 raw ones on the
                // fire, a fourth piece would have nowhere to go when lifted.
                packFull = conversion != null && PackRoom(s, conversion.m_to.m_itemData.m_shared, 1) <= OnStation(_target);
                if (conversion != null && !packFull)
                {
                    // Another game holds the station's ownership. The cook waits, and gives the
                    // batch up only after StationHandOverWait seconds with nothing on the station.
                    if (!Ownership.Take(_target.m_nview))
                    {
                        if (_handOverSince <= 0f)
                        {
                            _handOverSince = Time.time;
                        }
                        else if (Time.time - _handOverSince > StationHandOverWait && !AnythingOnStation(_target))
                        {
                            return EndBatch(s, "another player's game holds the station");
                        }
                        s.SetStatus("$inn_doing_cook_tend");
                        return true;
                    }
                    _handOverSince = 0f;
                    // Consumes one raw piece and adds it by prefab name through RPC_AddItem,
                    // passing on the consumed item's cheated flag.
                    if (s.ConsumeInventoryItem(conversion.m_from.m_itemData.m_shared.m_name, out bool cheated))
                    {
                        _target.m_nview.InvokeRPC("RPC_AddItem", conversion.m_from.gameObject.name, cheated);
                        _batchLoaded++;
                        s.Cues.Gesture(_target.m_name);
                    }
                    s.SetStatus("$inn_doing_cook_load");
                    return true;
                }
            }

            // Nothing left to load, but food still cooking: the cook stays and tends it.
            if (AnythingOnStation(_target))
            {
                s.SetStatus("$inn_doing_cook_tend");
                return true;
            }
            // The reason names why loading stopped, for the batch report.
            return EndBatch(s, mealDue ? "a meal is due" : packFull ? "its pack is full" : "the raw food is used up");
        }

        private static int OnStation(CookingStation station)
        {
            // Counts raw and finished pieces; burnt ones are left out because they yield no dish.
            if (station?.m_slots == null)
            {
                return 0;
            }
            int count = 0;
            for (int slot = 0; slot < station.m_slots.Length; slot++)
            {
                station.GetSlot(slot, out string item, out float cookedTime, out CookingStation.Status status, out bool cheated);
                if (!string.IsNullOrEmpty(item) && status != CookingStation.Status.Burnt)
                {
                    count++;
                }
            }
            return count;
        }

        private static ItemDrop.ItemData IntoPack(SettlerController s, string prefabName, int amount, bool cheated)
        {
            // Returns null without adding anything unless there is room for the whole amount in
            // partial stacks and empty slots, with no slots kept free.
            if (s.Inv == null || ObjectDB.instance == null || string.IsNullOrEmpty(prefabName))
            {
                return null;
            }
            GameObject prefab = ObjectDB.instance.GetItemPrefab(prefabName);
            ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            if (drop == null || PackRoom(s, drop.m_itemData.m_shared, 0) < amount)
            {
                return null;
            }
            return s.Inv.AddItem(prefabName, amount, 1, 0, 0L, "", new Vector2i(-1, -1), cheated, true, false);
        }

        /// <summary>Takes everything off the nearby fires into the pack, cooked, burnt or raw.</summary>
        internal static int ClearTheFire(SettlerController s, string why)
        {
            // Returns the number of items taken: good dishes, burnt pieces and raw food together.
            if (s?.Inv == null || !s.IsValidSettler)
            {
                return 0;
            }
            int lifted = 0;
            int raw = 0;
            // Only stations within 5.6 m that are the settlement's, free of other claims, not
            // empty, and whose ownership the cook can take.
            foreach (CookingStation station in SceneObjectCache.Get<CookingStation>(1f))
            {
                if (station?.m_slots == null || !IsOurs(s, station) || !Unclaimed(s, station)
                    || Vector3.Distance(s.Position, station.transform.position) > 5.6f
                    || !AnythingOnStation(station) || !Ownership.Take(station.m_nview))
                {
                    continue;
                }
                // Each Lift takes at most one item, so looping the slot count is enough to clear
                // every finished or burnt item. It stops early on NoRoom or when nothing is left.
                for (int left = station.m_slots.Length; left > 0; left--)
                {
                    Lifted result = Lift(s, station);
                    if (result != Lifted.Dish && result != Lifted.Burnt)
                    {
                        break;
                    }
                    lifted++;
                }
                // A second pass takes raw items back into the pack as raw food. It stops at the
                // first one with no room, leaving the rest on the station.
                for (int slot = 0; slot < station.m_slots.Length; slot++)
                {
                    station.GetSlot(slot, out string item, out float cookedTime, out CookingStation.Status status, out bool cheated);
                    if (string.IsNullOrEmpty(item) || status != CookingStation.Status.NotDone)
                    {
                        continue;
                    }
                    if (IntoPack(s, item, 1, cheated) == null)
                    {
                        break;
                    }
                    station.SetSlot(slot, "", 0f, CookingStation.Status.NotDone, false, 0L);
                    raw++;
                }
            }
            if (lifted + raw > 0 && Diagnostics.Enabled)
            {
                Diagnostics.Log($"Innangard[cook]: {s.PanelName} took everything off the fire before going ({why}): {lifted} cooked or burnt, {raw} still raw");
            }
            return lifted + raw;
        }

        private bool EndBatch(SettlerController s, string why)
        {
            // Only a batch is ended. The errand becomes Nothing, and false goes back through
            // Pursue to Tick, whose Abandon releases the claims.
            if (_errand != Errand.Batch)
            {
                return false;
            }
            // Uncleaned whole fish are marked for the stores right away.
            MarkWholeFish(s);
            string report = null;
            if (Diagnostics.Enabled)
            {
                report = "Innangard[cook]: " + s.PanelName + "'s batch at " + (_target?.m_name ?? "a station") + " is over (" + why + "): "
                    + string.Format("{0} laid on the fire, {1} lifted cooked, {2} burnt", _batchLoaded, _batchCooked, _batchBurnt)
                    + (_batchCleaned > 0 ? string.Format(", {0} raw fish cleaned", _batchCleaned) : "")
                    + (_fireFed > 0 ? string.Format(", {0} fuel fed to the fire under it", _fireFed) : "")
                    + string.Format(", {0} raw left in the pack", RawCarried(s));
            }
            _errand = Errand.Nothing;
            // Cargo in the pack, and no meal waiting: a haul is forced and the report waits for
            // the deposit, so it can say how much came back.
            if (s.FarmCargoCount() > 0 && !s.Meals.CookMealWaiting)
            {
                _haulNow = true;
                _batchReport = report;
            }
            else if (report != null)
            {
                Diagnostics.Log(report);
            }
            return false;
        }

        private Supply FetchBatch(SettlerController s, Container chest)
        {
            // Shops the list in order, one line at a time, and stops after MostFetchStops visits
            // even if some lines are unmet.
            Want want = _shopping.FirstOrDefault(each => each.Left > 0);
            if (want == null || _fetchStops >= MostFetchStops)
            {
                return Supply.InHand;
            }
            Container from = SettlementStorage.FindSupply(s, _fetchFrom ?? chest, want.Name);
            if (from != null)
            {
                _drawer = null;
            }
            else if (_drawer == null || !_drawer.Holds(want.Name))
            {
                _drawer = ItemDrawerBridge.FindSupply(s, want.Name);
            }
            // No source for this line: it is dropped and the next tick moves on to the next line.
            if (from == null && _drawer == null)
            {
                want.Left = 0;
                s.SetStatus("$inn_doing_cook_fetch");
                return Supply.OnTheWay;
            }
            bool inReach = from != null
                ? s.CanReachStorage(from.gameObject)
                : ItemDrawerBridge.CanReach(s, _drawer, DrawerReach);
            if (!inReach)
            {
                if (from != null)
                {
                    s.ApproachStorage(from.gameObject, true);
                }
                else
                {
                    s.Approach(_drawer.GameObject, DrawerApproach, true);
                }
                // A chest it cannot walk to is set aside for ChestSetAside seconds and counts as a
                // stop, so the next search starts from the cook's chest. A drawer it cannot reach
                // just drops the line.
                if (s.Ai.PathBlocked)
                {
                    if (from != null)
                    {
                        s.SetAsideFor(from.gameObject, ChestSetAside, 900f);
                        _fetchStops++;
                        _fetchFrom = null;
                    }
                    else
                    {
                        want.Left = 0;
                    }
                }
                s.SetStatus("$inn_doing_cook_fetch");
                return Supply.OnTheWay;
            }
            s.Hold();
            // Withdraws up to what the line still wants. Every withdrawal counts as a stop, even
            // an empty one, which drops the line.
            int taken = from != null
                ? s.WithdrawAvailableFromStorage(from, want.Name, want.Left, false, null, 0)
                : ItemDrawerBridge.Withdraw(s.Inv, _drawer, want.Name, want.Left);
            _fetchStops++;
            _fetchFrom = from;
            if (taken <= 0)
            {
                want.Left = 0;
            }
            else
            {
                want.Left -= taken;
                switch (want.Kind)
                {
                    case WantKind.Raw:
                        _tookRaw += taken;
                        break;
                    case WantKind.Fish:
                        _tookFish += taken;
                        break;
                    default:
                        _tookFuel += taken;
                        break;
                }
                SettlementStock.Invalidate(s);
            }
            s.SetStatus("$inn_doing_cook_fetch");
            return Supply.OnTheWay;
        }

        private bool CleanFish(SettlerController s)
        {
            // No recipe, no table, or an inactive table: the whole fish go back to the stores and
            // the batch goes on with what it has.
            Recipe cleaning = CleaningRecipe();
            if (cleaning == null || _table == null || !_table.gameObject.activeInHierarchy)
            {
                _table = null;
                MarkWholeFish(s);
                return true;
            }
            if (!s.CanReachStation(_table.gameObject, TableReach))
            {
                s.ApproachStation(_table.gameObject, TableReach, true);
                // A table it cannot walk to is set aside for TableSetAside seconds and the fish go
                // back whole.
                if (s.Ai.PathBlocked)
                {
                    if (Diagnostics.Enabled)
                    {
                        Diagnostics.Log($"Innangard[cook]: {s.PanelName} could not walk to {_table.m_name}; the whole fish go back to the stores and the table is passed over for {TableSetAside:0}s");
                    }
                    s.SetAsideFor(_table.gameObject, TableSetAside, 900f);
                    _table = null;
                    MarkWholeFish(s);
                    return true;
                }
                s.SetStatus("$inn_doing_cook_clean_fish");
                return true;
            }
            s.Hold();
            s.SetStatus("$inn_doing_cook_clean_fish");
            // One fish per CleanEvery seconds, while the cook stands at the table.
            if (Time.time < _cleanAt || s.Inv == null)
            {
                return true;
            }
            _cleanAt = Time.time + CleanEvery;
            ItemDrop.ItemData fish = CarriedWholeFish(s);
            if (fish == null)
            {
                return true;
            }
            int quality = Mathf.Max(1, fish.m_quality);
            // Output grows with the fish's quality: amount 1, multiplier 2 and quality 3 give 1 ×
            // 2² = 4 raw fish. A multiplier under 1 is read as 1, and at least one piece always
            // results.
            int amount = Mathf.Max(1, Mathf.RoundToInt(cleaning.m_amount
                * Mathf.Pow(Mathf.Max(1f, cleaning.m_qualityResultAmountMultiplier), quality - 1)));
            // Without room for all the cleaned fish, the cook stops cleaning and the remaining
            // fish go back whole.
            if (PackRoom(s, cleaning.m_item.m_itemData.m_shared, 0) < amount)
            {
                if (Diagnostics.Enabled)
                {
                    Diagnostics.Log($"Innangard[cook]: {s.PanelName} has no room for cleaned fish; the rest go back whole");
                }
                _table = null;
                MarkWholeFish(s);
                return true;
            }
            bool cheated = fish.m_cheated;
            // The fish is removed before the cleaned pieces are added; the cleaned tally and the
            // skill gain count only when the add succeeds.
            if (!s.Inv.RemoveItem(fish, 1))
            {
                _table = null;
                MarkWholeFish(s);
                return true;
            }
            ItemDrop.ItemData cleaned = IntoPack(s, cleaning.m_item.gameObject.name, amount, cheated);
            s.Inv.Changed(false, false);
            if (cleaned != null)
            {
                _batchCleaned += amount;
                s.GainWorkSkill(0.5f);
            }
            return true;
        }

        private bool Survey(SettlerController s, Container chest)
        {
            // The idle flags are rebuilt on each survey, so a status only lasts while its cause
            // does.
            _sawFoodShortage = false;
            _larderFull = false;
            _allHeld = false;
            _fishNoTable = false;
            _heldBack = null;
            List<Container> chests = SettlementStorage.Managed(s);
            Need need = NeedFor(s);
            // Cooking for the population is on when the setting is missing or true; only then does
            // a covered need count as enough for today.
            _needMet = (InnConfig.CookForPopulation == null || InnConfig.CookForPopulation.Value) && need.Short <= 0;

            // Four candidates are tracked: nearest finished dish, best lit station with food,
            // nearest oven low on fuel, and best cold station the cook can light.
            Nearest done = default(Nearest);
            Nearest lit = default(Nearest);
            Nearest feed = default(Nearest);
            Nearest coldLight = default(Nearest);
            int loaded = 0;
            int notOurs = 0;
            int claimed = 0;
            int setAside = 0;
            int holdingDone = 0;
            int freeSlot = 0;
            int cold = 0;
            int noFood = 0;
            int stocked = 0;
            int lightable = 0;
            string coldStatus = null;
            List<string> coldNotes = null;
            Workplaces.Place kitchen = Workplaces.Of(s, SettlerRole.Cook);
            KitchenTally tally = default(KitchenTally);

            // The tests run in order: the settlement's, unclaimed, not set aside, finished dish,
            // low oven fuel, free slot, fire, food. A station that fails one is counted under that
            // reason and skipped.
            foreach (CookingStation station in SceneObjectCache.Get<CookingStation>(1f))
            {
                loaded++;
                bool inKitchen = kitchen != null && kitchen.Has(station);
                if (inKitchen)
                {
                    tally.Stations++;
                }
                if (!IsOurs(s, station))
                {
                    notOurs++;
                    continue;
                }
                if (!Unclaimed(s, station))
                {
                    claimed++;
                    if (inKitchen)
                    {
                        tally.Held++;
                    }
                    continue;
                }
                if (s.IsSetAside(station.gameObject.GetInstanceID()))
                {
                    setAside++;
                    if (inKitchen)
                    {
                        tally.Unreachable++;
                    }
                    continue;
                }
                float range = Vector3.Distance(s.Position, station.transform.position);
                // A finished item makes the station a collection candidate and nothing else this
                // survey; in the kitchen it counts as Full.
                if (station.HaveDoneItem())
                {
                    if (inKitchen)
                    {
                        tally.Full++;
                    }
                    holdingDone++;
                    if (done.Closer(range))
                    {
                        done = new Nearest { Station = station, Range = range, Count = 1 };
                    }
                    continue;
                }
                // A low oven becomes a feeding candidate when the stores hold its fuel, for
                // ceil(max − fuel) pieces: maximum 10 and fuel 3.2 want 7. The scan goes on, so
                // the same station can also be chosen for a batch.
                if (RunningLow(station))
                {
                    string fuel = station.m_fuelItem.m_itemData.m_shared.m_name;
                    if (SettlementStorage.HasSupply(s, chests, fuel) && feed.Closer(range))
                    {
                        int count = Mathf.Max(1, Mathf.CeilToInt(station.m_maxFuel - station.GetFuel()));
                        feed = new Nearest { Station = station, Range = range, Item = fuel, Count = count };
                    }
                }
                if (station.GetFreeSlot() < 0)
                {
                    if (inKitchen)
                    {
                        tally.Full++;
                    }
                    continue;
                }
                // Only stations that need a fire get a food pick when cold. An oven that burns its
                // own fuel is just noted, since its fuel is handled by feeding.
                if (!FireIsUp(station))
                {
                    cold++;
                    FireLook look = LookAtFire(station);
                    int coldInStore = 0;
                    int coldFish = 0;
                    bool coldEnough = false;
                    CookingStation.ItemConversion toLight = station.m_requireFire
                        ? PickSomethingToCook(s, chests, station, need, out coldEnough, out coldInStore, out coldFish)
                        : null;
                    string status = null;
                    string note = !station.m_requireFire ? "fed as an oven, not lit"
                        : coldEnough ? "enough is already cooked, so the cook leaves it"
                        : "no raw food it takes in the stores";
                    // CanLight replaces the note with its own reason. The first refusal status met
                    // is kept as the survey's fire-trouble status.
                    bool light = toLight != null && CanLight(s, chests, look, out status, out note);
                    NoteCold(ref coldNotes, station, look, light ? "the cook will light it" : note);
                    if (light)
                    {
                        lightable++;
                        if (coldLight.Before(inKitchen, range))
                        {
                            coldLight = new Nearest
                            {
                                Station = station,
                                Range = range,
                                Item = toLight.m_from.m_itemData.m_shared.m_name,
                                Conversion = toLight,
                                InStore = coldInStore,
                                WholeFish = coldFish,
                                Fire = look.Fire,
                                InKitchen = inKitchen
                            };
                        }
                    }
                    else
                    {
                        if (inKitchen)
                        {
                            tally.Cold++;
                        }
                        if (status != null && coldStatus == null)
                        {
                            coldStatus = status;
                        }
                    }
                    continue;
                }
                // Lit with a free slot. Each such station is counted once as having food, having
                // no food, or having enough cooked already.
                freeSlot++;
                CookingStation.ItemConversion toCook = PickSomethingToCook(s, chests, station, need, out bool enoughCooked, out int inStore, out int wholeFish);
                if (toCook == null && enoughCooked)
                {
                    stocked++;
                    _larderFull = true;
                }
                else if (toCook == null)
                {
                    noFood++;
                    _sawFoodShortage = true;
                    if (inKitchen)
                    {
                        tally.TakesNone++;
                    }
                }
                else if (lit.Before(inKitchen, range))
                {
                    lit = new Nearest
                    {
                        Station = station,
                        Range = range,
                        Item = toCook.m_from.m_itemData.m_shared.m_name,
                        Conversion = toCook,
                        InStore = inStore,
                        WholeFish = wholeFish,
                        InKitchen = inKitchen
                    };
                }
            }

            _coldReport = coldNotes != null ? string.Join("; ", coldNotes) : null;
            // Fire trouble is shown only when no station could be used or lit, and is shared with
            // the household through NoteFireTrouble.
            _fireTrouble = lit.Found || coldLight.Found ? null : coldStatus;
            NoteFireTrouble(s, _fireTrouble);
            // freeSlot minus noFood and stocked is the number of lit stations with food to cook.
            // When none is left and some are claimed, the cook reports the stations as busy.
            _allHeld = !_needMet && claimed > 0 && !lit.Found && !coldLight.Found && freeSlot <= noFood + stocked;
            if (_sawFoodShortage)
            {
                Recipe cleaning = CleaningRecipe();
                // Set when a shortage was seen, the cleaning recipe needs a station, no table is
                // found, and some whole fish is in stock.
                _fishNoTable = cleaning?.m_craftingStation != null
                    && NearestTable(s, cleaning.m_craftingStation.m_name) == null
                    && cleaning.m_resources.Any(each => each?.m_resItem?.m_itemData?.m_shared != null
                        && SettlementStock.Count(s, each.m_resItem.m_itemData.m_shared.m_name) > 0);
            }

            // Collecting a finished dish beats every other errand.
            if (done.Found)
            {
                return Begin(s, Errand.CollectDish, done);
            }
            // A cold kitchen station the cook can light is preferred to a lit lone one.
            if (lit.Found && !lit.InKitchen && coldLight.Found && coldLight.InKitchen)
            {
                lit = default(Nearest);
            }
            _placeNote = PlaceNote(kitchen, lit.Found ? lit : coldLight, tally);
            if (lit.Found)
            {
                _sawFoodShortage = false;
                _larderFull = false;
                // Stations sharing the work: lit stations with food plus those other cooks hold,
                // capped at the household's cooks, and at least 1. Three lit with food, one
                // claimed and two cooks give min(4, 2) = 2.
                int ready = Mathf.Max(1, Mathf.Min(freeSlot - noFood - stocked + claimed, CooksIn(s)));
                return BeginBatch(s, lit, need, ready);
            }
            if (coldLight.Found)
            {
                _sawFoodShortage = false;
                _larderFull = false;
                // The same count for a cold start, using the stations the cook could light.
                int ready = Mathf.Max(1, Mathf.Min(lightable + claimed, CooksIn(s)));
                return BeginBatch(s, coldLight, need, ready);
            }
            // Feeding an oven comes only when no batch could start.
            if (feed.Found)
            {
                return Begin(s, Errand.FeedFire, feed);
            }
            // The idle log is throttled to one line per IdleReportEvery seconds per cook.
            if (Diagnostics.Enabled && Time.time >= _idleReportAt)
            {
                _idleReportAt = Time.time + IdleReportEvery;
                Diagnostics.Log(string.Format("Innangard[cook]: {0} found nothing to do - {1} station(s) loaded, {2} not the settlement's to use, ", s.PanelName, loaded, notOurs)
                    + string.Format("{0} already claimed, {1} it could not walk to just now, {2} holding something done, {3} with a cold fire, {4} with a free slot, ", claimed, setAside, holdingDone, cold, freeSlot)
                    + string.Format("{0} of those with no raw food any of them takes (nor whole fish and a prep table) in {1} managed chest(s), ", noFood, chests.Count)
                    + string.Format("{0} with food to cook but enough already cooked; {1}", stocked, need)
                    + (_coldReport != null ? "; cold: " + _coldReport : ""));
            }
            return false;
        }

        private static bool RunningLow(CookingStation station)
        {
            // A maximum of 10 reads low at 3.5 or below. Stations without their own fuel, a fuel
            // item or a positive maximum never read low.
            return station.m_useFuel && station.m_fuelItem != null && station.m_maxFuel > 0
                && station.GetFuel() <= station.m_maxFuel * FuelLowFraction;
        }

        private CookingStation.ItemConversion PickSomethingToCook(SettlerController s, List<Container> chests, CookingStation station, Need need,
            out bool enoughCooked, out int inStore, out int wholeFish)
        {
            enoughCooked = false;
            inStore = 0;
            wholeFish = 0;
            if (station.m_conversion == null)
            {
                return null;
            }
            // Conversions are tried in the station's order. The first raw food the cook already
            // carries wins at once, without the stock and keep checks.
            foreach (CookingStation.ItemConversion conversion in station.m_conversion)
            {
                if (conversion?.m_from == null || conversion.m_from.m_itemData == null || conversion.m_to == null)
                {
                    continue;
                }
                string raw = conversion.m_from.m_itemData.m_shared.m_name;
                if (s.InventoryItemCount(raw) > 0)
                {
                    inStore = SettlementStock.Count(s, raw);
                    wholeFish = WholeFishFor(s, raw);
                    return conversion;
                }
                // When the chests report supply, takeable is at least 1 even if CountTakeable says
                // 0.
                int takeable = SettlementStorage.HasSupply(s, chests, raw) ? Mathf.Max(1, SettlementStock.CountTakeable(s, raw)) : 0;
                int keep = takeable > 0 ? SettlementProduction.KeepFor(s, raw) : -1;
                // Stock at or below a positive keep is held back and treated as none. KeepFor's -1
                // (no keep) and 0 never hold back.
                bool heldBack = keep > 0 && SettlementStock.Count(s, raw) <= keep;
                if (heldBack)
                {
                    takeable = 0;
                }
                int fish = WholeFishFor(s, raw);
                // Neither takeable stock nor spare whole fish. The raw food is noted as held back
                // only when the dish is still wanted, and the first such name drives the idle
                // status.
                if (takeable <= 0 && fish <= 0)
                {
                    if (heldBack && !AlreadyStockedUp(s, conversion, need))
                    {
                        if (_heldBack == null)
                        {
                            _heldBack = raw;
                        }
                        SettlementProduction.NoteHeldBack(s, raw, BatchMost);
                    }
                }
                else if (AlreadyStockedUp(s, conversion, need))
                {
                    // Food exists, but the dish is stocked up; the next conversion is still tried.
                    enoughCooked = true;
                }
                else
                {
                    inStore = takeable;
                    wholeFish = fish;
                    return conversion;
                }
            }
            return null;
        }

        private static int WholeFishFor(SettlerController s, string rawName)
        {
            Recipe cleaning = CleaningRecipe();
            // Only the raw food the cleaning recipe makes counts whole fish, and only while a prep
            // table is available.
            if (cleaning == null || cleaning.m_item.m_itemData.m_shared.m_name != rawName
                || NearestTable(s, cleaning.m_craftingStation.m_name) == null)
            {
                return 0;
            }
            int fish = 0;
            // Sums the spare stock of every kind of whole fish the recipe accepts.
            foreach (Piece.Requirement requirement in cleaning.m_resources)
            {
                string name = requirement?.m_resItem?.m_itemData?.m_shared?.m_name;
                if (name != null)
                {
                    fish += Spare(s, name, SettlementStock.CountTakeable(s, name));
                }
            }
            return fish;
        }

        private bool BeginBatch(SettlerController s, Nearest pick, Need need, int readyStations)
        {
            // The station is claimed first; if the claim fails, no batch starts.
            if (!Begin(s, Errand.Batch, pick))
            {
                return false;
            }
            CookingStation.ItemConversion conversion = pick.Conversion;
            ItemDrop.ItemData.SharedData raw = conversion.m_from.m_itemData.m_shared;
            int carried = s.InventoryItemCount(raw.m_name);
            int target = BatchTarget(s, conversion, need, readyStations);
            int room = PackRoom(s, raw, KeepFreeSlots);
            int canCarry = Mathf.Max(0, BatchMost - carried);
            // Raw food fetched is the least of the batch target, pack room with KeepFreeSlots
            // spare, BatchMost minus what is carried, and spare stock. Target 12, room 100, 5
            // carried and 20 in store with a keep of 10 give min(12, 100, 35, 10) = 10.
            int fetchRaw = Mathf.Max(0, Mathf.Min(Mathf.Min(target, room), Mathf.Min(canCarry, Spare(s, raw.m_name, pick.InStore))));
            if (fetchRaw > 0)
            {
                _shopping.Add(new Want { Name = raw.m_name, Left = fetchRaw, Kind = WantKind.Raw });
            }

            Recipe cleaning = CleaningRecipe();
            int perFish = Mathf.Max(1, cleaning != null ? cleaning.m_amount : 1);
            // Whole fish cover what raw food could not: ceil((target − fetchRaw) / perFish),
            // capped by carrying room and by the whole fish in store. Target 12 with 10 raw and
            // one piece per fish asks for 2 fish.
            int fishWanted = Mathf.Max(0, Mathf.Min(Mathf.CeilToInt((float)(target - fetchRaw) / perFish),
                Mathf.Min((canCarry - fetchRaw) / perFish, pick.WholeFish)));
            int fishTaken = 0;
            if (fishWanted > 0 && cleaning != null)
            {
                _table = NearestTable(s, cleaning.m_craftingStation.m_name);
                int slotsUsed = Mathf.CeilToInt((float)fetchRaw / Mathf.Max(1, raw.m_maxStackSize));
                // Fish kinds are taken most-stocked first. slotsUsed grows with each line so the
                // pack room for later kinds leaves space for what is already planned.
                IEnumerable<Piece.Requirement> byStock = cleaning.m_resources
                    .Where(each => each?.m_resItem?.m_itemData?.m_shared != null)
                    .OrderByDescending(each => SettlementStock.Count(s, each.m_resItem.m_itemData.m_shared.m_name));
                foreach (Piece.Requirement requirement in byStock)
                {
                    if (fishWanted <= 0 || _table == null)
                    {
                        break;
                    }
                    ItemDrop.ItemData.SharedData whole = requirement.m_resItem.m_itemData.m_shared;
                    int take = Mathf.Min(fishWanted, Mathf.Min(Spare(s, whole.m_name, SettlementStock.CountTakeable(s, whole.m_name)),
                        PackRoom(s, whole, KeepFreeSlots + slotsUsed)));
                    if (take <= 0)
                    {
                        continue;
                    }
                    _shopping.Add(new Want { Name = whole.m_name, Left = take, Kind = WantKind.Fish });
                    fishWanted -= take;
                    fishTaken += take;
                    slotsUsed += Mathf.CeilToInt((float)take / Mathf.Max(1, whole.m_maxStackSize));
                }
            }

            // Nothing to fetch, carry or clean: the claim is dropped, the survey waits
            // EmptyHandedPause seconds, and any cargo is hauled.
            if (fetchRaw <= 0 && fishTaken <= 0 && carried <= 0 && CarriedWholeFish(s) == null)
            {
                Abandon();
                _surveyAt = Time.time + EmptyHandedPause;
                _haulNow = s.FarmCargoCount() > 0;
                return false;
            }

            CookingStation station = pick.Station;
            // An oven that burns its own fuel gets enough fuel to fill it, minus what the cook
            // already carries.
            if (station.m_useFuel && station.m_fuelItem != null && station.m_maxFuel > 0)
            {
                string fuel = station.m_fuelItem.m_itemData.m_shared.m_name;
                int fuelWanted = Mathf.CeilToInt(station.m_maxFuel - station.GetFuel()) - s.InventoryItemCount(fuel);
                if (fuelWanted > 0 && SettlementStorage.HasSupply(s, SettlementStorage.Managed(s), fuel))
                {
                    _shopping.Add(new Want { Name = fuel, Left = fuelWanted, Kind = WantKind.Fuel });
                }
            }

            // Estimated pieces for the fire's fuel plan: raw carried and fetched plus what the
            // fish will clean into.
            int pieces = carried + fetchRaw + fishTaken * perFish;
            string firePlan = PlanTheFire(s, station, pick.Fire, conversion, pieces);
            _fetched = false;
            _batchPlan = Diagnostics.Enabled
                ? "Innangard[cook]: " + s.PanelName + " plans a batch of " + conversion.m_to.m_itemData.m_shared.m_name + " at " + station.m_name + " "
                    + Where(station.transform.position) + ", " + (_placeNote ?? "-") + ": "
                    + string.Format("{0}; {1} station(s) ready, so this batch is {2}; pack room {3}, {4} already carried", need, readyStations, target, room, carried)
                    + (firePlan != null ? "; " + firePlan : "")
                    + (_coldReport != null ? "; cold: " + _coldReport : "")
                : null;
            return true;
        }

        /// <summary>What of <paramref name="held"/> is over the settlement's keep for the item.</summary>
        private static int Spare(SettlerController s, string sharedName, int held)
        {
            // KeepFor returning -1 means no keep, so everything held is spare. Held 15 with a keep
            // of 10 leaves 5, and a keep above what is held leaves 0.
            int keep = SettlementProduction.KeepFor(s, sharedName);
            if (keep != -1)
            {
                return Mathf.Max(0, held - keep);
            }
            return held;
        }

        private static int BatchTarget(SettlerController s, CookingStation.ItemConversion conversion, Need need, int readyStations)
        {
            string dish = conversion.m_to.m_itemData.m_shared.m_name;
            int wanted;
            // An order for the dish sets the target from its shortfall, at least 1. Cooking for
            // the population uses the household's need, and otherwise the target is BatchMost.
            if (!SettlementProduction.WantsMore(s, dish, out bool ordered))
            {
                wanted = 0;
            }
            else if (ordered)
            {
                wanted = Mathf.Max(1, SettlementProduction.Shortfall(s, dish));
            }
            else if (InnConfig.CookForPopulation == null || InnConfig.CookForPopulation.Value)
            {
                wanted = need.Short;
            }
            else
            {
                wanted = BatchMost;
            }
            // A positive MaxCookedStock caps the target at the room left under it: a cap of 20
            // with 18 in stock allows 2.
            int cap = InnConfig.MaxCookedStock?.Value ?? 0;
            if (cap > 0)
            {
                wanted = Mathf.Min(wanted, cap - SettlementStock.Count(s, dish));
            }
            // The target is split across the stations at work, rounded up, and clamped to
            // 0..BatchMost. A need of 9 over 2 stations gives ceil(4.5) = 5.
            wanted = Mathf.CeilToInt((float)Mathf.Max(0, wanted) / Mathf.Max(1, readyStations));
            return Mathf.Clamp(wanted, 0, BatchMost);
        }

        private static int PackRoom(SettlerController s, ItemDrop.ItemData.SharedData shared, int keepFree)
        {
            if (s.Inv == null || shared == null)
            {
                return 0;
            }
            // Room in partial stacks of the same item plus empty slots beyond keepFree, each slot
            // worth a full stack. Stack size 50, one stack of 30 and 6 empty slots with 4 kept
            // free give 20 + 2 × 50 = 120.
            int stackSize = Mathf.Max(1, shared.m_maxStackSize);
            int room = 0;
            foreach (ItemDrop.ItemData item in s.Inv.GetAllItems())
            {
                if (item?.m_shared != null && item.m_shared.m_name == shared.m_name)
                {
                    room += Mathf.Max(0, stackSize - item.m_stack);
                }
            }
            return room + Mathf.Max(0, s.Inv.GetEmptySlots() - keepFree) * stackSize;
        }

        private static CookingStation.ItemConversion CarriedFor(SettlerController s, CookingStation station)
        {
            // The first of the station's conversions whose raw food the cook carries, else null.
            if (station?.m_conversion == null)
            {
                return null;
            }
            foreach (CookingStation.ItemConversion conversion in station.m_conversion)
            {
                if (conversion?.m_from?.m_itemData?.m_shared != null
                    && s.InventoryItemCount(conversion.m_from.m_itemData.m_shared.m_name) > 0)
                {
                    return conversion;
                }
            }
            return null;
        }

        private static ItemDrop.ItemData CarriedWholeFish(SettlerController s)
        {
            // The first unequipped pack item the cleaning recipe accepts; null when there is no
            // recipe or no inventory.
            Recipe recipe = CleaningRecipe();
            if (recipe == null || s.Inv == null)
            {
                return null;
            }
            return s.Inv.GetAllItems().FirstOrDefault(item =>
                item?.m_shared != null && !item.m_equipped && IsWholeFish(recipe, item.m_shared.m_name));
        }

        private static bool IsWholeFish(Recipe recipe, string sharedName)
        {
            // Any single resource of the recipe counts as a whole fish.
            return recipe?.m_resources != null
                && recipe.m_resources.Any(need => need?.m_resItem?.m_itemData?.m_shared?.m_name == sharedName);
        }

        private static int RawCarried(SettlerController s)
        {
            // For the batch report only: raw food and whole fish in the pack, equipped items left
            // out.
            if (s.Inv == null)
            {
                return 0;
            }
            RefreshKnownDishes();
            Recipe recipe = CleaningRecipe();
            return s.Inv.GetAllItems()
                .Where(item => item?.m_shared != null && !item.m_equipped
                    && (RawNames.Contains(item.m_shared.m_name) || IsWholeFish(recipe, item.m_shared.m_name)))
                .Sum(item => item.m_stack);
        }

        /// <summary>Marks the raw food (and, if asked, fuel and dishes) in the pack to go back to the stores.</summary>
        private void MarkLeftovers(SettlerController s, string why, bool withFuel = false)
        {
            // Equipped items are left alone, and so are items already marked as a load.
            if (s.Inv == null)
            {
                return;
            }
            RefreshKnownDishes();
            Recipe cleaning = CleaningRecipe();
            int marked = 0;
            foreach (ItemDrop.ItemData item in s.Inv.GetAllItems())
            {
                if (item?.m_shared == null || item.m_equipped || SettlerController.IsLoad(item))
                {
                    continue;
                }
                string name = item.m_shared.m_name;
                // Raw food and whole fish always count. Fuels, fire fuels and dishes count only
                // with withFuel, which Exit passes.
                bool leftover = RawNames.Contains(name) || IsWholeFish(cleaning, name)
                    || (withFuel && (FuelNames.Contains(name) || FireFuelNames.Contains(name) || KnownDishes.Contains(name)));
                if (!leftover)
                {
                    continue;
                }
                SettlerController.MarkAsCargoToStore(item);
                marked += item.m_stack;
            }
            if (marked > 0 && Diagnostics.Enabled)
            {
                Diagnostics.Log(string.Format("Innangard[cook]: {0} takes {1} raw food", s.PanelName, marked)
                    + (withFuel ? ", fuel and dishes" : "") + " back to the stores (" + why + ")");
            }
        }

        private static void MarkWholeFish(SettlerController s)
        {
            // Used whenever cleaning stops, so uncleaned fish ride back with the next haul.
            Recipe cleaning = CleaningRecipe();
            if (s.Inv == null || cleaning == null)
            {
                return;
            }
            foreach (ItemDrop.ItemData item in s.Inv.GetAllItems())
            {
                if (item?.m_shared != null && !item.m_equipped && IsWholeFish(cleaning, item.m_shared.m_name))
                {
                    SettlerController.MarkAsCargoToStore(item);
                }
            }
        }

        /// <summary>The recipe that cleans whole fish into raw fish at a crafting station, cached per object database.</summary>
        private static Recipe CleaningRecipe()
        {
            // The cache is keyed on the ObjectDB instance, so a new instance causes a fresh
            // search.
            ObjectDB db = ObjectDB.instance;
            if (db == null)
            {
                return null;
            }
            if (_cleaningFrom == db)
            {
                return _cleaning;
            }
            _cleaningFrom = db;
            _cleaning = null;
            foreach (Recipe recipe in db.m_recipes)
            {
                // The first enabled recipe at a crafting station that makes FishRaw from any one
                // of its ingredients. Its resources are taken as the kinds of whole fish.
                if (recipe != null && recipe.m_enabled && recipe.m_requireOnlyOneIngredient && recipe.m_item != null
                    && recipe.m_craftingStation != null && recipe.m_item.gameObject.name == "FishRaw" && recipe.m_resources != null)
                {
                    _cleaning = recipe;
                    break;
                }
            }
            return _cleaning;
        }

        private static CraftingStation NearestTable(SettlerController s, string stationName)
        {
            // Tables must be placed by a player, inside the settlement area, not marked to be left
            // alone, not set aside, and carry the recipe's station name. A kitchen table beats any
            // other, then the nearer wins.
            CraftingStation nearest = null;
            float best = float.MaxValue;
            bool nearestInKitchen = false;
            Workplaces.Place kitchen = Workplaces.Of(s, SettlerRole.Cook);
            foreach (CraftingStation table in CraftingStation.m_allStations)
            {
                if (table == null || table.m_name != stationName || !table.gameObject.activeInHierarchy
                    || !s.InSettlementArea(table.transform.position) || SettlementMarks.StationOff(table)
                    || s.IsSetAside(table.gameObject.GetInstanceID()))
                {
                    continue;
                }
                Piece piece = table.GetComponentInParent<Piece>();
                if (piece == null || !piece.IsPlacedByPlayer())
                {
                    continue;
                }
                float distance = Vector3.Distance(s.Position, table.transform.position);
                bool inKitchen = kitchen != null && kitchen.Has(table);
                if ((nearest != null && inKitchen != nearestInKitchen) ? inKitchen : distance < best)
                {
                    best = distance;
                    nearest = table;
                    nearestInKitchen = inKitchen;
                }
            }
            return nearest;
        }

        internal static Need NeedFor(SettlerController s)
        {
            // While outposts are owed food, the table need rises to KeepBeforeExport. For a
            // household of 4 with the default reserve of 5, that is 4 × 2 × 2 + 5 = 21 instead of
            // 4 × 2 + 5 = 13.
            int owed = DockStock.Owed(s);
            return new Need
            {
                Table = owed > 0 ? KeepBeforeExport(s) : TableNeed(s),
                Outposts = owed,
                Stored = DishesInStore(s),
                InHand = InHand(s)
            };
        }

        internal static int KeepBeforeExport(SettlerController s)
        {
            return Household(s) * MealsPerDay * 2 + (InnConfig.CookingReserve?.Value ?? 5);
        }

        internal static int TableNeed(SettlerController s)
        {
            return Household(s) * MealsPerDay + (InnConfig.CookingReserve?.Value ?? 5);
        }

        /// <summary>Dishes and raw food in the household's cooks' packs, and food on the settlement's fires.</summary>
        private static int InHand(SettlerController s)
        {
            // Counts the packs of every cook whose home is within HouseholdRadius of this
            // settler's home, this cook included.
            RefreshKnownDishes();
            Recipe cleaning = CleaningRecipe();
            int count = 0;
            foreach (SettlerController cook in SettlerController.Instances)
            {
                if (cook == null || !cook.IsValidSettler || !(cook._current is CookJob) || cook.Inv == null
                    || Utils.DistanceXZ(cook.HomePosition, s.HomePosition) > HouseholdRadius)
                {
                    continue;
                }
                foreach (ItemDrop.ItemData item in cook.Inv.GetAllItems())
                {
                    string name = item?.m_shared?.m_name;
                    if (name != null && (KnownDishes.Contains(name) || RawNames.Contains(name) || IsWholeFish(cleaning, name)))
                    {
                        count += item.m_stack;
                    }
                }
            }
            // Then every unburnt slot on the settlement's stations, whoever loaded it.
            foreach (CookingStation station in SceneObjectCache.Get<CookingStation>(1f))
            {
                if (station?.m_slots == null || !IsOurs(s, station))
                {
                    continue;
                }
                for (int slot = 0; slot < station.m_slots.Length; slot++)
                {
                    station.GetSlot(slot, out string item, out float cookedTime, out CookingStation.Status status, out bool cheated);
                    if (!string.IsNullOrEmpty(item) && status != CookingStation.Status.Burnt)
                    {
                        count++;
                    }
                }
            }
            return count;
        }

        private static bool AlreadyStockedUp(SettlerController s, CookingStation.ItemConversion conversion, Need need)
        {
            // The checks run in order: not wanted means stocked up, an open order means not
            // stocked up, and a covered need means stocked up. Otherwise only a positive cap that
            // the stock has reached counts as stocked up.
            ItemDrop.ItemData.SharedData dish = conversion.m_to?.m_itemData?.m_shared;
            if (dish == null)
            {
                return false;
            }
            if (!SettlementProduction.WantsMore(s, dish.m_name, out bool ordered))
            {
                return true;
            }
            if (ordered)
            {
                return false;
            }
            if ((InnConfig.CookForPopulation == null || InnConfig.CookForPopulation.Value) && need.Short <= 0)
            {
                if (Diagnostics.Enabled && Time.time >= _larderReportAt)
                {
                    _larderReportAt = Time.time + LarderReportEvery;
                    Diagnostics.Log($"Innangard[cook]: larder full - {need}");
                }
                return true;
            }
            int cap = InnConfig.MaxCookedStock?.Value ?? 0;
            return cap > 0 && SettlementStock.Count(s, dish.m_name) >= cap;
        }

        private static int CooksIn(SettlerController s)
        {
            // Counts this settler too when its current job is a CookJob, so a lone cook counts 1.
            int cooks = 0;
            foreach (SettlerController other in SettlerController.Instances)
            {
                if (other != null && other.IsValidSettler && other._current is CookJob
                    && Utils.DistanceXZ(other.HomePosition, s.HomePosition) <= HouseholdRadius)
                {
                    cooks++;
                }
            }
            return cooks;
        }

        internal static int Household(SettlerController s)
        {
            // Counts this settler, since its own home is at distance 0.
            int residents = 0;
            foreach (SettlerController other in SettlerController.Instances)
            {
                if (other != null && other.IsValidSettler && Utils.DistanceXZ(other.HomePosition, s.HomePosition) <= HouseholdRadius)
                {
                    residents++;
                }
            }
            return residents;
        }

        internal static int DishesInStore(SettlerController s)
        {
            // Sums stock whose name is a known dish, after refreshing the known names if due.
            RefreshKnownDishes();
            int dishes = 0;
            foreach (KeyValuePair<string, int> held in SettlementStock.Held(s))
            {
                if (KnownDishes.Contains(held.Key))
                {
                    dishes += held.Value;
                }
            }
            return dishes;
        }

        private static void RefreshKnownDishes()
        {
            // Rebuilt at most every DishScanEvery seconds, from every loaded station whether or
            // not it belongs to the settlement.
            if (Time.time < _dishScanAt)
            {
                return;
            }
            _dishScanAt = Time.time + DishScanEvery;
            KnownDishes.Clear();
            RawNames.Clear();
            FuelNames.Clear();
            foreach (CookingStation station in SceneObjectCache.Get<CookingStation>(1f))
            {
                if (station?.m_conversion == null)
                {
                    continue;
                }
                string fuel = station.m_useFuel && station.m_fuelItem != null ? station.m_fuelItem.m_itemData?.m_shared?.m_name : null;
                if (fuel != null)
                {
                    FuelNames.Add(fuel);
                }
                foreach (CookingStation.ItemConversion conversion in station.m_conversion)
                {
                    ItemDrop.ItemData.SharedData dish = conversion?.m_to?.m_itemData?.m_shared;
                    if (dish != null)
                    {
                        KnownDishes.Add(dish.m_name);
                    }
                    ItemDrop.ItemData.SharedData raw = conversion?.m_from?.m_itemData?.m_shared;
                    if (raw != null)
                    {
                        RawNames.Add(raw.m_name);
                    }
                }
            }
        }

        private static FireLook LookAtFire(CookingStation station)
        {
            FireLook look = default(FireLook);
            // A station that does not need a fire reads Lit when it burns no fuel of its own or
            // holds at least one piece, and OwnFuel otherwise.
            if (!station.m_requireFire)
            {
                look.Trouble = FireUpOrOwnFuel(station) ? FireTrouble.Lit : FireTrouble.OwnFuel;
                look.Detail = string.Format("burns its own fuel ({0:0.#}/{1})", station.GetFuel(), station.m_maxFuel);
                return look;
            }
            Fireplace fire = FireUnder(station);
            look.Fire = fire;
            ZDO zdo = fire != null && fire.m_nview != null && fire.m_nview.IsValid() ? fire.m_nview.GetZDO() : null;
            // The station's own fire check wins; the ZDO only supplies detail for the report.
            if (FireIsUp(station))
            {
                look.Trouble = FireTrouble.Lit;
                look.Detail = zdo != null
                    ? string.Format("lit by {0} at {1}, fuel {2:0.#}/{3:0}", Prefab(fire), Where(fire.transform.position), zdo.GetFloat(ZDOVars.s_fuel, 0f), fire.m_maxFuel)
                        + (fire.m_infiniteFuel ? " (never runs out)" : "")
                        + (fire.IsBurning() ? "" : ", not burning now (the station still reads it lit)")
                    : "lit";
                return look;
            }
            if (zdo == null)
            {
                look.Trouble = FireTrouble.NoFireplace;
                look.Detail = string.Format("no fireplace within {0:0.#} m under it", FireUnderReach);
                return look;
            }
            float fuel = zdo.GetFloat(ZDOVars.s_fuel, 0f);
            string name = Prefab(fire) + " at " + Where(fire.transform.position);
            string fuelNote = fire.m_infiniteFuel ? "never runs out" : string.Format("fuel {0:0.#}/{1:0}", fuel, fire.m_maxFuel);
            WaterVolume water = null;
            // The checks run in order, so an empty fire that is also smothered reads Smothered,
            // not NoFuel, and CanLight then refuses to light it.
            if (fire.m_blocked)
            {
                look.Trouble = FireTrouble.Smothered;
                look.Detail = name + " (" + fuelNote + ") is smothered: "
                    + (fire.m_smokeSpawner != null && fire.m_smokeSpawner.IsBlocked() ? "its smoke has no way out" : "something solid right above it, or ground over it");
            }
            else if (fire.m_checkWaterLevel
                && Floating.IsUnderWater(fire.m_enabledObject != null ? fire.m_enabledObject.transform.position : fire.transform.position, ref water))
            {
                look.Trouble = FireTrouble.UnderWater;
                look.Detail = name + " (" + fuelNote + ") is under water";
            }
            else if (fuel <= 0f && !fire.m_infiniteFuel)
            {
                look.Trouble = FireTrouble.NoFuel;
                look.Detail = string.Format("{0} has no fuel (0/{1:0})", name, fire.m_maxFuel) + (fire.m_canRefill ? "" : " and cannot be refuelled");
            }
            else if (zdo.GetInt(ZDOVars.s_state, 1) != 1)
            {
                look.Trouble = FireTrouble.TurnedOff;
                look.Detail = name + " (" + fuelNote + ") has been turned off";
            }
            else if (fire.m_wet)
            {
                look.Trouble = FireTrouble.Wet;
                look.Detail = name + " (" + fuelNote + ") burns low in the wet with no roof over it, and its low flame does not reach the station";
            }
            else
            {
                look.Trouble = FireTrouble.OutOfReach;
                look.Detail = name + " (" + fuelNote + ") burns, but its flames do not reach the station's fire point at " + Where(FireCheckPoint(station))
                    + (fire.IsBurning() ? "" : " (the game has not shown its flames yet)");
            }
            return look;
        }

        private static bool FireUpOrOwnFuel(CookingStation station)
        {
            // True when the station burns no fuel of its own or holds at least one piece.
            return !station.m_useFuel || station.GetFuel() >= 1f;
        }

        /// <summary>The fire burning at the station's fire point, else the nearest fireplace just under it.</summary>
        private static Fireplace FireUnder(CookingStation station)
        {
            // First a burning effect area at the fire point within the station's own check radius.
            Vector3 point = FireCheckPoint(station);
            EffectArea area = EffectArea.IsPointInsideArea(point, EffectArea.Type.Burning, station.m_fireCheckRadius);
            Fireplace burning = area != null ? area.GetComponentInParent<Fireplace>() : null;
            if (burning != null)
            {
                return burning;
            }
            // Else the fireplace horizontally nearest the fire point, within FireUnderReach, no
            // more than FireBelowMost below and FireAboveMost above it. Because of <=, an equal
            // distance replaces the earlier pick.
            Fireplace nearest = null;
            float best = FireUnderReach;
            foreach (Fireplace fire in SceneObjectCache.Get<Fireplace>(1f))
            {
                if (fire == null || !fire.gameObject.activeInHierarchy)
                {
                    continue;
                }
                Vector3 at = fire.transform.position;
                float rise = at.y - point.y;
                if (rise > FireAboveMost || rise < -FireBelowMost)
                {
                    continue;
                }
                float distance = Utils.DistanceXZ(at, point);
                if (distance <= best)
                {
                    best = distance;
                    nearest = fire;
                }
            }
            return nearest;
        }

        private static Vector3 FireCheckPoint(CookingStation station)
        {
            // The first non-null fire check point, else the station's own position.
            if (station.m_fireCheckPoints != null)
            {
                foreach (Transform point in station.m_fireCheckPoints)
                {
                    if (point != null)
                    {
                        return point.position;
                    }
                }
            }
            return station.transform.position;
        }

        private static bool Refuelable(Fireplace fire)
        {
            // Only a networked, refillable fireplace that can run out, takes a known fuel item and
            // has a positive capacity.
            return fire != null && fire.m_nview != null && fire.m_nview.IsValid() && fire.m_nview.GetZDO() != null
                && fire.m_canRefill && !fire.m_infiniteFuel && fire.m_fuelItem != null && fire.m_maxFuel > 0f;
        }

        /// <summary>Whether the cook may light a cold station's fire: it only feeds one that is out of fuel.</summary>
        private static bool CanLight(SettlerController s, List<Container> chests, FireLook look, out string status, out string note)
        {
            status = null;
            note = null;
            // The cook mends only a fire that is out of fuel. Every other trouble is refused with
            // its status, and that status can become the cook's fire trouble.
            if (look.Trouble != FireTrouble.NoFuel)
            {
                status = FireStatus(look.Trouble);
                note = "not the cook's to mend";
                return false;
            }
            Fireplace fire = look.Fire;
            if (!Refuelable(fire))
            {
                status = "$inn_doing_cook_fire_out";
                note = "that fire takes no fuel from anyone";
                return false;
            }
            if (SettlementMarks.StationOff(fire))
            {
                status = "$inn_doing_cook_fire_out";
                note = "the player told the settlement to leave that fire alone";
                return false;
            }
            // Another resident feeding it leaves the status null, so it does not show as fire
            // trouble.
            if (!StationClaim.IsFree(fire.m_nview, s.PersistentId))
            {
                note = "another resident is already feeding it";
                return false;
            }
            string fuel = fire.m_fuelItem.m_itemData.m_shared.m_name;
            // Its fuel must be in the managed chests.
            if (!SettlementStorage.HasSupply(s, chests, fuel))
            {
                status = "$inn_doing_cook_fire_no_fuel";
                note = "no " + fuel + " in the stores";
                return false;
            }
            return true;
        }

        private static string FireStatus(FireTrouble trouble)
        {
            // Lit and OwnFuel map to null, meaning no fire-trouble status.
            switch (trouble)
            {
                case FireTrouble.NoFireplace:
                    return "$inn_doing_cook_fire_none";
                case FireTrouble.NoFuel:
                    return "$inn_doing_cook_fire_no_fuel";
                case FireTrouble.Smothered:
                    return "$inn_doing_cook_fire_smothered";
                case FireTrouble.UnderWater:
                    return "$inn_doing_cook_fire_water";
                case FireTrouble.Wet:
                    return "$inn_doing_cook_fire_wet";
                case FireTrouble.OutOfReach:
                    return "$inn_doing_cook_fire_reach";
                case FireTrouble.TurnedOff:
                    return "$inn_doing_cook_fire_out";
                default:
                    return null;
            }
        }

        private static void NoteCold(ref List<string> notes, CookingStation station, FireLook look, string verdict)
        {
            // Keeps at most MostColdNotes entries per survey; later cold stations are counted but
            // not described.
            if (notes == null)
            {
                notes = new List<string>();
            }
            if (notes.Count < MostColdNotes)
            {
                notes.Add(Prefab(station) + " at " + Where(station.transform.position) + ": " + look.Detail + " - " + verdict);
            }
        }

        private static void NoteFireTrouble(SettlerController s, string status)
        {
            // A null status removes this cook's note; any other status is stored with its home and
            // the current time.
            if (status == null)
            {
                KitchenNotes.Remove(s.PersistentId);
                return;
            }
            KitchenNotes[s.PersistentId] = (s.HomePosition, status, Time.time);
        }

        /// <summary>A household cook's recent fire trouble, else null.</summary>
        internal static string KitchenTrouble(SettlerController s)
        {
            if (s == null)
            {
                return null;
            }
            foreach (KeyValuePair<ZDOID, (Vector3 Home, string Status, float At)> note in KitchenNotes)
            {
                // Returns the first note, in dictionary order, under KitchenNoteLasts seconds old
                // from a cook whose home is within HouseholdRadius. Older notes are skipped but
                // stay in the table.
                if (Time.time - note.Value.At <= KitchenNoteLasts && Utils.DistanceXZ(note.Value.Home, s.HomePosition) <= HouseholdRadius)
                {
                    return note.Value.Status;
                }
            }
            return null;
        }

        private static float BatchSeconds(CookingStation station, CookingStation.ItemConversion conversion, int pieces)
        {
            // Slot rounds times the cooking time, or 25 s when the conversion gives none. Ten
            // pieces on 4 slots at 20 s take ceil(10/4) × 20 = 60 s.
            int slots = Mathf.Max(1, station.m_slots?.Length ?? 1);
            float perPiece = conversion != null && conversion.m_cookTime > 0f ? conversion.m_cookTime : 25f;
            return Mathf.CeilToInt((float)Mathf.Max(0, pieces) / slots) * perPiece;
        }

        private static int FuelFor(Fireplace fire, float seconds)
        {
            // Seconds × FireMargin / seconds per piece, rounded up, plus one, clamped to
            // 1..floor(max fuel). 60 s at 30 s a piece with a maximum of 10 gives ceil(2.5) + 1 =
            // 4.
            int most = Mathf.Max(1, Mathf.FloorToInt(fire.m_maxFuel));
            if (fire.m_secPerFuel <= 0f)
            {
                return 1;
            }
            return Mathf.Clamp(Mathf.CeilToInt(seconds * FireMargin / fire.m_secPerFuel) + 1, 1, most);
        }

        /// <summary>
        /// Works out the fuel the fire under a batch needs, claims the fire and puts the missing fuel
        /// on the shopping list; returns the plan for the log.
        /// </summary>
        private string PlanTheFire(SettlerController s, CookingStation station, Fireplace known, CookingStation.ItemConversion conversion, int pieces)
        {
            // Only stations that need a fire get a fire plan.
            if (!station.m_requireFire)
            {
                return null;
            }
            Fireplace fire = known ?? FireUnder(station);
            if (!Refuelable(fire))
            {
                if (fire != null)
                {
                    return "fire " + Prefab(fire) + " takes no fuel";
                }
                return "no fireplace found under the station";
            }
            // Fuel already in the fire, read from its ZDO.
            float fuel = fire.m_nview.GetZDO().GetFloat(ZDOVars.s_fuel, 0f);
            string fuelName = fire.m_fuelItem.m_itemData.m_shared.m_name;
            // Recorded so MarkLeftovers can send this fuel back with the rest on exit.
            FireFuelNames.Add(fuelName);
            float seconds = BatchSeconds(station, conversion, pieces);
            int wanted = FuelFor(fire, seconds);
            string plan = string.Format("fire {0} at {1} has {2:0.#}/{3:0} {4}, ", Prefab(fire), Where(fire.transform.position), fuel, fire.m_maxFuel, fuelName)
                + string.Format("{0:0}s a piece; {1} piece(s) on {2} slot(s) is about {3:0}s, wants {4}",
                    fire.m_secPerFuel, pieces, Mathf.Max(1, station.m_slots?.Length ?? 1), seconds, wanted);
            // Enough fuel already in the fire: nothing is claimed and _fire stays unset, so the
            // cook does not feed it during the batch.
            if (fuel >= wanted)
            {
                return plan + ", enough";
            }
            int carried = s.InventoryItemCount(fuelName);
            // Fetch what the plan still lacks after the fire's whole pieces and the fuel carried,
            // no more than the fire can hold. Wanting 4 with 1.5 in the fire, none carried and a
            // maximum of 10 gives min(3, 8) = 3.
            int fetch = Mathf.Min(wanted - Mathf.FloorToInt(fuel) - carried, Mathf.FloorToInt(fire.m_maxFuel - fuel));
            if (fetch > 0 && !SettlementStorage.HasSupply(s, SettlementStorage.Managed(s), fuelName))
            {
                fetch = 0;
            }
            if (fetch <= 0 && carried <= 0)
            {
                return plan + ", and no fuel in the stores";
            }
            // The fire is claimed separately only when it is not the object already claimed as the
            // station; a claim held by someone else leaves the fire unfed.
            if (fire.m_nview != _claimHeld)
            {
                if (!StationClaim.Take(fire.m_nview, s.PersistentId, BatchClaimSeconds))
                {
                    return plan + ", but another resident is feeding it";
                }
                _fireClaim = fire.m_nview;
            }
            _fire = fire;
            if (fetch > 0)
            {
                _shopping.Add(new Want { Name = fuelName, Left = fetch, Kind = WantKind.Fuel });
            }
            return plan + string.Format(", fetching {0}", Mathf.Max(0, fetch)) + (carried > 0 ? string.Format(" ({0} carried)", carried) : "");
        }

        /// <summary>Puts one piece of carried fuel on the fire under the batch while it burns too low for what is left to cook.</summary>
        private bool FeedTheFireUnder(SettlerController s)
        {
            // Feeds only while a fire was planned, it can take fuel, and the cook carries that
            // fuel.
            if (_fire == null || !Refuelable(_fire) || _target == null)
            {
                return false;
            }
            string fuelName = _fire.m_fuelItem.m_itemData.m_shared.m_name;
            if (s.InventoryItemCount(fuelName) <= 0)
            {
                return false;
            }
            float fuel = _fire.m_nview.GetZDO().GetFloat(ZDOVars.s_fuel, 0f);
            // Only when the fire has room for a whole piece.
            if (fuel > _fire.m_maxFuel - 1f)
            {
                return false;
            }
            CookingStation.ItemConversion conversion = CarriedFor(s, _target);
            // Pieces left to cook: what is on the station plus the raw food carried for it.
            int pieces = OnStation(_target) + (conversion != null ? s.InventoryItemCount(conversion.m_from.m_itemData.m_shared.m_name) : 0);
            // No feeding when nothing is left to cook, or when a burning fire already holds the
            // fuel the rest needs: BatchSeconds × FireMargin / seconds per piece, at least 1.
            if (pieces <= 0
                || (fuel > 0f && fuel >= Mathf.Max(1f, BatchSeconds(_target, conversion, pieces) * FireMargin / Mathf.Max(1f, _fire.m_secPerFuel))))
            {
                return false;
            }
            // An empty fire just lit is given KindleGrace seconds before another piece, since it
            // may still read empty.
            if (fuel <= 0f && _kindledAt > 0f && Time.time - _kindledAt < KindleGrace)
            {
                return false;
            }
            // The fire claim must still be held, or be retaken, before adding fuel.
            if (_fireClaim != null && !StationClaim.Holds(_fireClaim, s.PersistentId)
                && !StationClaim.Take(_fireClaim, s.PersistentId, BatchClaimSeconds))
            {
                return false;
            }
            if (!s.ConsumeInventoryItem(fuelName))
            {
                return false;
            }
            // One piece per call, added straight to the fireplace.
            _fire.AddFuel(1f);
            _fireFed++;
            // Fuel at zero means this piece lit the fire, so the grace timer starts.
            if (fuel <= 0f)
            {
                _kindledAt = Time.time;
                if (Diagnostics.Enabled)
                {
                    Diagnostics.Log($"Innangard[cook]: {s.PanelName} lit {Prefab(_fire)} at {Where(_fire.transform.position)} under {_target.m_name} with a piece of {fuelName}; {s.InventoryItemCount(fuelName)} more carried");
                }
            }
            return true;
        }

        private bool CanStillLight(SettlerController s)
        {
            // A batch with no fire plan cannot relight. During KindleGrace it counts as still
            // lighting; afterwards only an empty refuelable fire with fuel in the pack does.
            if (_fire == null)
            {
                return false;
            }
            if (_kindledAt > 0f && Time.time - _kindledAt < KindleGrace)
            {
                return true;
            }
            return Refuelable(_fire)
                && s.InventoryItemCount(_fire.m_fuelItem.m_itemData.m_shared.m_name) > 0
                && _fire.m_nview.GetZDO().GetFloat(ZDOVars.s_fuel, 0f) <= 0f;
        }

        private static string Prefab(Component piece)
        {
            if (piece == null)
            {
                return "-";
            }
            return Utils.GetPrefabName(piece.gameObject);
        }

        /// <summary>
        /// x and z rounded to whole metres; height is left out.
        /// </summary>
        private static string Where(Vector3 at)
        {
            return string.Format("{0:0},{1:0}", at.x, at.z);
        }

        /// <summary>A report on the settlement's cooks, needs, stations, fires and stores.</summary>
        internal static List<string> KitchenReport(SettlerController anyone, IEnumerable<SettlerController> residents)
        {
            // The dish and raw names are refreshed first, so the raw-food line matches the current
            // stations.
            var lines = new List<string>();
            RefreshKnownDishes();
            // One line per valid resident in the Cook role; residents whose current job is not a
            // CookJob are reported as away from the trade.
            foreach (SettlerController resident in residents)
            {
                if (resident == null || !resident.IsValidSettler || resident.Role != SettlerRole.Cook)
                {
                    continue;
                }
                ZDO zdo = resident._nview?.GetZDO();
                string status = zdo != null ? SettlerPersistence.Of(zdo).Status : null;
                CookJob job = resident._current as CookJob;
                string doing = job == null
                    ? ", not at the cook's trade now"
                    : string.Format(", errand {0}", job._errand)
                        + (job._target != null ? " at " + Prefab(job._target) + " " + Where(job._target.transform.position) : "")
                        + (job._fireTrouble != null ? ", fire trouble " + job._fireTrouble : "")
                        + (job._fire != null ? string.Format(", minding {0} (fed {1})", Prefab(job._fire), job._fireFed) : "");
                lines.Add("cook " + resident.PanelName + ": \"" + Localize(status) + "\" (" + (status ?? "-") + ")" + doing);
            }

            Need need = NeedFor(anyone);
            lines.Add(need + " (cooked in store: the chests residents may eat from; not the trade chest)");
            Frithstone stone = Frithstone.FindFor(anyone.Home, anyone.OwnerId);
            // One line per trade chest of the settlement's Frithstone, none when there is no
            // stone.
            foreach (Container tradeChest in stone != null ? Innangard.Trade.TradeChest.Of(stone) : new List<Container>())
            {
                Inventory inventory = tradeChest.GetInventory();
                int food = inventory == null
                    ? 0
                    : inventory.GetAllItems().Where(item => SettlerMeals.IsNutritiousFood(item)).Sum(item => item.m_stack);
                lines.Add(string.Format("food in the trade chest: {0}, of it owed to no outpost {1} ", food, DockStock.FreeFood(anyone, tradeChest))
                    + string.Format("(eaten only when the stores hold nothing); kept before export {0}, outposts owed {1}", KeepBeforeExport(anyone), DockStock.Owed(anyone)));
            }
            lines.AddRange(Workplaces.Report(anyone, SettlerRole.Cook, "kitchen"));
            lines.AddRange(Workplaces.Report(anyone, SettlerRole.Smith, "smithy"));

            Workplaces.Place kitchen = Workplaces.Of(anyone, SettlerRole.Cook);
            int stations = 0;
            // Every networked station inside the settlement area is listed, including those the
            // settlement may not use or that are claimed, with the reason beside each.
            foreach (CookingStation station in SceneObjectCache.Get<CookingStation>(1f))
            {
                if (station == null || station.m_nview == null || !station.m_nview.IsValid() || !anyone.InSettlementArea(station.transform.position))
                {
                    continue;
                }
                stations++;
                int free = 0;
                var onIt = new List<string>();
                for (int slot = 0; station.m_slots != null && slot < station.m_slots.Length; slot++)
                {
                    station.GetSlot(slot, out string item, out float cookedTime, out CookingStation.Status status, out bool cheated);
                    if (string.IsNullOrEmpty(item))
                    {
                        free++;
                    }
                    else
                    {
                        onIt.Add(string.Format("{0} {1} {2:0}s", item, status, cookedTime));
                    }
                }
                FireLook look = LookAtFire(station);
                lines.Add("station " + Prefab(station) + " at " + Where(station.transform.position)
                    + (kitchen == null ? ": " : kitchen.Has(station) ? " (in the kitchen): " : " (outside the kitchen: used only when none of the kitchen's can take the batch): ")
                    + (SettlementMarks.StationOff(station) ? "LEFT ALONE at the player's word, " : "")
                    + (IsOurs(anyone, station) ? "" : "NOT the settlement's to use, ")
                    + (Unclaimed(anyone, station) ? "" : "claimed, ")
                    + string.Format("{0}: {1}; {2} of {3} slot(s) free", look.Trouble, look.Detail, free, station.m_slots?.Length ?? 0)
                    + (onIt.Count > 0 ? "; on it: " + string.Join(", ", onIt) : ""));
                if (station.m_conversion != null)
                {
                    var takes = new List<string>();
                    foreach (CookingStation.ItemConversion conversion in station.m_conversion)
                    {
                        string raw = conversion?.m_from?.m_itemData?.m_shared?.m_name;
                        if (raw != null)
                        {
                            takes.Add(string.Format("{0} {1}", Localize(raw), SettlementStock.Count(anyone, raw)));
                        }
                    }
                    lines.Add("  takes (in store): " + (takes.Count > 0 ? string.Join(", ", takes) : "nothing"));
                }
                if (look.Fire != null && look.Fire.m_fuelItem != null)
                {
                    string fuel = look.Fire.m_fuelItem.m_itemData.m_shared.m_name;
                    lines.Add(string.Format("  its fire burns {0}: {1} in store; ", Localize(fuel), SettlementStock.Count(anyone, fuel))
                        + string.Format("{0:0}s a piece, holds {1:0}, refillable {2}, ", look.Fire.m_secPerFuel, look.Fire.m_maxFuel, look.Fire.m_canRefill && !look.Fire.m_infiniteFuel)
                        + string.Format("claimed {0}", !StationClaim.IsFree(look.Fire.m_nview, anyone.PersistentId)));
                }
                if (station.m_useFuel && station.m_fuelItem != null)
                {
                    string fuel = station.m_fuelItem.m_itemData.m_shared.m_name;
                    lines.Add(string.Format("  burns its own {0}: {1:0.#}/{2}, {3} in store", Localize(fuel), station.GetFuel(), station.m_maxFuel, SettlementStock.Count(anyone, fuel)));
                }
            }
            if (stations == 0)
            {
                lines.Add("no cooking station loaded in the settlement");
            }

            // Only stock that some loaded station takes as raw food.
            var rawInStore = new List<string>();
            foreach (KeyValuePair<string, int> held in SettlementStock.Held(anyone))
            {
                if (held.Value > 0 && RawNames.Contains(held.Key))
                {
                    rawInStore.Add(string.Format("{0} {1}", Localize(held.Key), held.Value));
                }
            }
            lines.Add("raw food in store that some station takes: " + (rawInStore.Count > 0 ? string.Join(", ", rawInStore) : "none")
                + " (whole fish, next line, count too: a batch cleans them at the prep table into raw fish)");

            // Whole fish in store and the prep table a batch would use, when a cleaning recipe
            // exists.
            Recipe cleaning = CleaningRecipe();
            if (cleaning != null)
            {
                var wholeFish = new List<string>();
                foreach (Piece.Requirement requirement in cleaning.m_resources)
                {
                    string name = requirement?.m_resItem?.m_itemData?.m_shared?.m_name;
                    int count = name != null ? SettlementStock.Count(anyone, name) : 0;
                    if (count > 0)
                    {
                        wholeFish.Add(string.Format("{0} {1}", Localize(name), count));
                    }
                }
                CraftingStation table = NearestTable(anyone, cleaning.m_craftingStation.m_name);
                lines.Add("whole fish in store: " + (wholeFish.Count > 0 ? string.Join(", ", wholeFish) : "none")
                    + "; prep table: " + (table != null ? Prefab(table) + " at " + Where(table.transform.position) : "none in reach"));
            }
            return lines;
        }

        private static string Localize(string key)
        {
            // Null or empty keys come back as "-", or as the empty key itself.
            if (!string.IsNullOrEmpty(key) && Localization.instance != null)
            {
                return Localization.instance.Localize(key);
            }
            return key ?? "-";
        }

        /// <summary>Whether a free station near the settler has food cooking on a lit fire.</summary>
        internal static bool FoodOnItsFire(SettlerController s)
        {
            // Any station within 5.6 m that is the settlement's, unclaimed, lit and holding
            // unburnt food.
            foreach (CookingStation station in SceneObjectCache.Get<CookingStation>(1f))
            {
                if (station?.m_nview != null && station.m_nview.IsValid()
                    && Vector3.Distance(s.Position, station.transform.position) <= 5.6f
                    && IsOurs(s, station) && Unclaimed(s, station) && FoodOnTheFire(station))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>Whether a lit station of the settlement's has room or food on it, and the stores hold something it takes.</summary>
        internal static bool HasSomethingToCook(SettlerController s)
        {
            // Chests are gathered only once a lit station with room or food is found.
            List<Container> chests = null;
            foreach (CookingStation station in SceneObjectCache.Get<CookingStation>(1f))
            {
                if (station?.m_conversion == null || !IsOurs(s, station) || !FireIsUp(station))
                {
                    continue;
                }
                // A full station with nothing unburnt on it cannot take food.
                if (station.GetFreeSlot() < 0 && !AnythingOnStation(station))
                {
                    continue;
                }
                if (chests == null)
                {
                    chests = SettlementStorage.Managed(s);
                }
                foreach (CookingStation.ItemConversion conversion in station.m_conversion)
                {
                    string raw = conversion?.m_from?.m_itemData?.m_shared?.m_name;
                    // Raw food in the chests, or whole fish that can be cleaned into it, is
                    // enough; this check does not apply keeps or stocked-up limits.
                    if (raw != null && (SettlementStorage.HasSupply(s, chests, raw) || WholeFishFor(s, raw) > 0))
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        private static bool FireIsUp(CookingStation station)
        {
            // A station that needs a fire must read it lit, and one that burns its own fuel must
            // hold at least one piece.
            if (station.m_requireFire && !station.IsFireLit())
            {
                return false;
            }
            return !station.m_useFuel || station.GetFuel() >= 1f;
        }

        /// <summary>A placed station in the settlement's area that the player has not left alone and the settlement may use.</summary>
        private static bool IsOurs(SettlerController s, CookingStation station)
        {
            // The station must be networked and active, not marked to be left alone, inside the
            // settlement area, and placed by a player.
            if (station == null || station.m_nview == null || !station.m_nview.IsValid() || !station.gameObject.activeInHierarchy)
            {
                return false;
            }
            if (SettlementMarks.StationOff(station))
            {
                return false;
            }
            if (!s.InSettlementArea(station.transform.position))
            {
                return false;
            }
            Piece piece = station.GetComponent<Piece>() ?? station.GetComponentInParent<Piece>();
            if (piece == null || !piece.IsPlacedByPlayer())
            {
                return false;
            }
            // It must also pass the ward access check at its position.
            return PrivateArea.CheckAccess(station.transform.position, 0f, false, false);
        }

        private static bool Unclaimed(SettlerController s, CookingStation station)
        {
            // Free, or already held by this settler's own id.
            return station?.m_nview != null && StationClaim.IsFree(station.m_nview, s.PersistentId);
        }

        private bool Begin(SettlerController s, Errand errand, Nearest pick)
        {
            // The old errand is dropped first. If the new claim then fails, the cook is left with
            // no errand and no claims.
            if (pick.Station?.m_nview == null)
            {
                return false;
            }
            Abandon();
            // The claim is taken under the settler's persistent id, which becomes the claimant for
            // later renewals and releases.
            if (!StationClaim.Take(pick.Station.m_nview, s.PersistentId, errand == Errand.Batch ? BatchClaimSeconds : ClaimSeconds))
            {
                return false;
            }
            _claimHeld = pick.Station.m_nview;
            _claimant = s.PersistentId;
            _errand = errand;
            _target = pick.Station;
            _wantedItem = pick.Item;
            _wantedCount = Mathf.Max(1, pick.Count);
            _looseDish = null;
            if (errand != Errand.Batch && Diagnostics.Enabled)
            {
                Diagnostics.Log($"Innangard[cook]: {s.PanelName} task={errand} item={pick.Item} amount={_wantedCount} at {pick.Station.m_name}");
            }
            return true;
        }

        private void Abandon()
        {
            // Releases both claims and resets every per-errand and per-batch field. The loose
            // dish, survey timers, haul state and idle flags are left as they are.
            if (_claimHeld != null)
            {
                StationClaim.Release(_claimHeld, _claimant);
                _claimHeld = null;
            }
            if (_fireClaim != null)
            {
                StationClaim.Release(_fireClaim, _claimant);
                _fireClaim = null;
            }
            _fire = null;
            _kindledAt = 0f;
            _fireFed = 0;
            _sharingSaid = false;
            _stationCheckAt = 0f;
            _errand = Errand.Nothing;
            _target = null;
            _wantedItem = null;
            _drawer = null;
            _wantedCount = 0;
            _collected = 0;
            _shopping.Clear();
            _fetched = false;
            _fetchStops = 0;
            _fetchFrom = null;
            _table = null;
            _tookRaw = 0;
            _tookFish = 0;
            _tookFuel = 0;
            _batchLoaded = 0;
            _batchCooked = 0;
            _batchBurnt = 0;
            _batchCleaned = 0;
            _handOverSince = 0f;
            _batchPlan = null;
        }

        private static string StatusFor(Errand errand)
        {
            // The status shown while the cook walks to the errand's station.
            switch (errand)
            {
                case Errand.CollectDish:
                    return "$inn_doing_cook_take";
                case Errand.Batch:
                    return "$inn_doing_cook_load";
                case Errand.FeedFire:
                    return "$inn_doing_cook_fuel";
                default:
                    return "$inn_doing_cook_idle";
            }
        }
    }
}
