/*
 * Runs one settler's crafting trade: a smith, or a cook when built with kitchen set. Tick works
 * through a fixed order each call: adopt a worn item from the pack, repair the settler's own
 * broken tools, carry on an open mend errand, haul cargo to a chest, carry on an open craft
 * errand, tend furnaces when they are owed, and every SurveyEvery seconds look for a new mend or
 * craft. A survey scores candidate recipes, claims the chosen station through StationClaim, and
 * sets _recipe and _station. Pursue then renews that claim on every tick while it fetches
 * ingredients, walks to the station, waits CraftSeconds and makes batches into the pack, and the
 * cargo haul carries the results back. Cooks go through KitchenTick and SurveyKitchen instead, and
 * may first feed a fire under a cauldron through _potFire. All instances share the static Making
 * set, so each smith's OnTheWay can subtract what other smiths are already making; they also share
 * the primary-recipe cache, arrow names and report throttles.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Innangard.Jobs
{
    /// <summary>
    /// Smith and cook - one job for both.
    ///
    /// A recipe needs its station, so the job serves the settlement one errand at a time:
    /// - fetch the ingredients from the settlement's chests,
    /// - carry them to the station and stand there for a few seconds,
    /// - carry what was made back to the settlement's chest.
    /// Between errands the smith mends worn gear and tends the furnaces.
    /// </summary>
    internal sealed class SmithJob : ISettlerJob
    {
        /// <summary>
        /// Seconds between craft and mend surveys in Tick; also the recheck period for TryAdopt and
        /// for the cached answer in WouldMend.
        /// </summary>
        private const float SurveyEvery = 3f;
        /// <summary>
        /// Distance handed to CanReachStation and ApproachStation for crafting stations, menders
        /// and the cauldron fire.
        /// </summary>
        private const float StationReach = 2.8f;
        /// <summary>
        /// Length of each station claim. Pursue and PursueMend renew it on every tick, so a claim
        /// lasts this long after the errand stops ticking, unless Abandon releases it first.
        /// </summary>
        private const float ClaimSeconds = 30f;
        /// <summary>
        /// Seconds of standing at the station per batch before Make runs.
        /// </summary>
        private const float CraftSeconds = 6f;
        /// <summary>
        /// Seconds between interaction gestures while crafting or mending.
        /// </summary>
        private const float SwingEvery = 1.5f;
        /// <summary>
        /// After a deposit fails at a chest other than the return chest, hauling pauses this long
        /// and Tick moves on to other work.
        /// </summary>
        private const float FullChestBackoff = 30f;
        /// <summary>
        /// A craft errand fails in Pursue once this many seconds pass since _errandSince. Each
        /// finished batch resets _errandSince, so the limit applies per batch.
        /// </summary>
        private const float GiveUpAfter = 120f;
        /// <summary>
        /// Seconds that surveys, hauling or own-tool repairs wait after the path to a target is
        /// found blocked.
        /// </summary>
        private const float BlockedPause = 8f;
        /// <summary>
        /// Used both for repairing the settler's own tools and for the timed part of a mend errand.
        /// </summary>
        private const float MendSeconds = 4f;

        // Mending: one worn item out of a chest (or the pack), to the station and back.
        private Container _mendFrom;
        private ItemDrop.ItemData _mendTarget;      // the item as it is in the chest
        private ItemDrop.ItemData _mending;         // the carried copy while it is in the pack
        private CraftingStation _mendAt;            // the station that mends it
        private Container _returnTo;                // take the item back here
        /// <summary>
        /// Set only when PursueMend restores full durability. ReportMendEnd then removes the item's
        /// put-off entry instead of lengthening it.
        /// </summary>
        private bool _mendDone;
        private string _mendGaveUp;                 // why the errand ended early, for the log
        private bool _mendUnreachable;              // the station could not be reached
        private bool _mendPutOffWanted;             // this errand gave up - leave the item alone for a while
        private string _carryBackWhy;               // why the errand ended early, so the cargo-carry below can tell the player too
        /// <summary>
        /// Time PursueMend last ran. If more than 3 s pass between runs, the gap is added to
        /// _errandSince, so time spent on other work does not count towards MendGiveUpAfter.
        /// </summary>
        private float _mendTickedAt;
        private const float MendGiveUpAfter = 180f;  // an errand has no business taking longer than this
        /// <summary>
        /// The path must stay blocked this long, measured by BlockedLongEnough, before a mend
        /// errand gives up. A craft errand gives up at the first blocked check.
        /// </summary>
        private const float MendBlockedGrace = 10f;
        /// <summary>
        /// Zero means the path is not currently blocked; otherwise it is the time the block was
        /// first seen.
        /// </summary>
        private float _mendBlockedSince;
        /// <summary>
        /// Display names of every arrow item. Filled from ObjectDB items the first time
        /// ArrowsStored runs.
        /// </summary>
        private static List<string> _arrowNames;

        /// <summary>
        /// Non-null while a craft or cooking errand is open; Tick and KitchenTick keep calling
        /// Pursue until it returns false.
        /// </summary>
        private Recipe _recipe;
        private CraftingStation _station;
        /// <summary>
        /// Network view of the station claimed by the current errand. Renew and Release use it
        /// together with _claimant, the id the claim was taken under.
        /// </summary>
        private ZNetView _claimHeld;
        private ZDOID _claimant;
        /// <summary>
        /// Earliest time for the next survey. Blocked paths push it forward by BlockedPause so the
        /// settler does not immediately pick the same unreachable work.
        /// </summary>
        private float _surveyAt;
        /// <summary>
        /// Start of the current errand, or of the current batch or mend stage; compared with
        /// GiveUpAfter and MendGiveUpAfter.
        /// </summary>
        private float _errandSince;
        /// <summary>
        /// Zero means the timed work at the station has not begun. On arrival it becomes now plus
        /// CraftSeconds or MendSeconds.
        /// </summary>
        private float _workDoneAt;
        /// <summary>
        /// Shared throttle for gestures while crafting or mending, and for feeding the cauldron
        /// fire one fuel every 0.6 s.
        /// </summary>
        private float _nextSwing;
        /// <summary>
        /// Until this time Tick skips the cargo haul, after a blocked path or a full chest.
        /// </summary>
        private float _haulPausedUntil;

        // Mending the smith's own broken tools.
        private float _ownRepairDoneAt;
        /// <summary>
        /// MendOwnTools does nothing before this time; it is set after a blocked path and for 1 s
        /// after each repair.
        /// </summary>
        private float _ownRepairPausedUntil;

        // A kitchen job cooks dishes; otherwise the job smiths.
        private readonly bool _kitchen;

        /// <summary>
        /// Reports Smith even for a kitchen instance; the difference shows only in _kitchen and in
        /// the Cook role passed to NearestFor and PlaceOf.
        /// </summary>
        public SettlerRole Role => SettlerRole.Smith;

        /// <summary>
        /// The parameterless constructor builds a smith, not a cook.
        /// </summary>
        internal SmithJob() : this(kitchen: false) { }

        /// <summary>
        /// Furnace tending is delegated to a CaretakerJob in furnace mode; only TendFurnaces and
        /// Exit call it, and TendFurnaces refuses for a cook.
        /// </summary>
        private readonly CaretakerJob _furnaces = new CaretakerJob(furnaces: true);

        internal SmithJob(bool kitchen) { _kitchen = kitchen; }

        /// <summary>
        /// True for a cook while it has a dish errand or a fire to feed; always false for a smith.
        /// </summary>
        internal bool KitchenBusy => _kitchen && (_recipe != null || _potFire != null);
        /// <summary>
        /// Last time TendFurnaces did work. Once FurnacesOwedAfter seconds pass, Tick tends
        /// furnaces ahead of the surveys.
        /// </summary>
        private float _furnacesLastAt;
        private const float FurnacesOwedAfter = 40f;
        // How many dishes of a kind the larder wants.
        private const int DishesOfAKind = 8;
        /// <summary>
        /// Seconds between kitchen surveys in KitchenTick, slower than the smith's SurveyEvery.
        /// </summary>
        private const float KitchenSurveyEvery = 10f;

        /// <summary>
        /// Per-instance throttle, 120 s, for the kitchen's "cannot cook" diagnostics.
        /// </summary>
        private float _nextKitchenReport;
        /// <summary>
        /// Static, so the menu report is written at most once per 300 s across all kitchen jobs
        /// together.
        /// </summary>
        private static float _nextMenuReport;
        /// <summary>
        /// Fire being fed under a cauldron. Set by StartPotFire together with _potFuel,
        /// _potFuelWanted (at most 5) and _potFireSince; cleared in KitchenTick once TendPotFire
        /// returns false.
        /// </summary>
        private Fireplace _potFire;
        private string _potFuel;
        private int _potFuelWanted;
        private float _potFireSince;
        /// <summary>
        /// TendPotFire drops the fire errand once this many seconds pass since StartPotFire.
        /// </summary>
        private const float KitchenFireRetry = 120f;
        private float _nextSmithReport;
        /// <summary>
        /// Together with _wouldMendSeen, caches the result of Adoptable for SurveyEvery seconds so
        /// WouldMend stays cheap when called often.
        /// </summary>
        private float _wouldMendSeenUntil;
        /// <summary>
        /// Earliest time TryAdopt looks through the pack again.
        /// </summary>
        private float _adoptLookAt;
        private bool _wouldMendSeen;
        /// <summary>
        /// Score given to plain armour for bare residents. It is above the arrow score, which is at
        /// most 1, so armour replaces a chosen arrow.
        /// </summary>
        private const float BareScore = 1.5f;
        /// <summary>
        /// Static note from the last ArmourForTheBare call on why no plain armour could be made;
        /// read only by the survey log.
        /// </summary>
        private static string LastClothesNote;
        /// <summary>
        /// Score for a bow or pickaxe. Each replaces the pick so far only when strictly greater, so
        /// a chosen bow keeps out a pickaxe, which ties at the same score.
        /// </summary>
        private const float ToolScore = 1.6f;
        private static string LastPickNote;
        /// <summary>
        /// With _primaryUntil and _primaryCount, records which ObjectDB and which recipe count
        /// PrimaryRecipes was built from, and when it expires.
        /// </summary>
        private static ObjectDB _primaryFrom;
        private static float _primaryUntil;
        /// <summary>
        /// Batches still to make in the current errand. Pursue counts it down and may shrink it to
        /// what the pack holds.
        /// </summary>
        private int _batchLeft;

        /// <summary>
        /// Upper limit BatchFor puts on the number of batches in one errand.
        /// </summary>
        private const int MostPerBatch = 6;
        /// <summary>
        /// Settlement stone the current craft errand is for, so OnTheWay counts this job's batches
        /// only for smiths of the same settlement.
        /// </summary>
        private Frithstone _forStone;

        /// <summary>
        /// True once the item to be mended is in the pack, either adopted from it or fetched from a
        /// chest.
        /// </summary>
        internal bool CarriesAMend => _mendAt != null && _mending != null;

        /// <summary>
        /// Uses ReferenceEquals rather than Unity's overloaded equality, so the errand stays open
        /// after the station object is destroyed and PursueMend can notice that and end it.
        /// </summary>
        private bool MendOpen => !ReferenceEquals(_mendAt, null);

        /// <summary>
        /// Keyed by item name. Holds the time until which mending that item is skipped, and how
        /// many give-ups in a row it has had; ReportMendEnd steps the delay through
        /// MendPutOffSteps.
        /// </summary>
        private readonly Dictionary<string, (float until, int steps)> _mendPutOff = new Dictionary<string, (float, int)>();
        /// <summary>
        /// Returns true when the furnace helper took the tick, and records when. A cook never tends
        /// furnaces.
        /// </summary>
        private bool TendFurnaces(SettlerController s, Container chest)
        {
            if (_kitchen || !_furnaces.FurnaceTick(s, chest)) return false;
            _furnacesLastAt = Time.time;
            return true;
        }
        /// <summary>
        /// Status shown while passing time. Survey, Pursue and Make overwrite it with the reason no
        /// work could be done.
        /// </summary>
        private string _idle = "$inn_doing_smith_no_targets";

        /// <summary>
        /// Cook's per-tick entry. Returns true when cooking work took the tick; false for a smith,
        /// with no chest, or with nothing to do. It feeds an open pot fire first, then carries on a
        /// dish errand, then surveys every KitchenSurveyEvery seconds.
        /// </summary>
        internal bool KitchenTick(SettlerController s)
        {
            if (!_kitchen) return false;
            // Prefers the first intake storage and falls back to the settlement storage.
            Container chest = s.ResolveIntakeStorages().FirstOrDefault() ?? s.ResolveStorage();
            if (chest == null)
            {
                // With no chest to work from, any claim is released and the errand dropped.
                Abandon();
                return false;
            }
            if (_potFire != null)
            {
                s.Seats.StopWaitingSit();
                if (TendPotFire(s, chest)) return true;
                // The fire errand is finished or failed, so it is cleared and the tick moves on to
                // dishes.
                _potFire = null;
            }
            if (_recipe != null)
            {
                s.Seats.StopWaitingSit();
                if (Pursue(s, chest)) return true;
                // Pursue failed, so the claim is released before the survey below is considered.
                Abandon();
            }
            if (Time.time < _surveyAt) return false;
            _surveyAt = Time.time + KitchenSurveyEvery;
            // SurveyKitchen can also start a fire errand and return false; the next tick then
            // feeds that fire in the branch above.
            if (!SurveyKitchen(s)) return false;
            s.Seats.StopWaitingSit();
            if (Pursue(s, chest)) return true;
            Abandon();
            return false;
        }

        /// <summary>
        /// A dish is a consumable that restores food, stamina or eitr, and is either made at the
        /// cauldron or made from at least two different ingredients. A consumable made from one
        /// kind of ingredient at some other station is not a dish.
        /// </summary>
        private static bool IsDish(Recipe recipe)
        {
            ItemDrop.ItemData item = recipe.m_item.m_itemData;
            if (item?.m_shared == null
                || item.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Consumable
                || (item.m_shared.m_food <= 0f && item.m_shared.m_foodStamina <= 0f && item.m_shared.m_foodEitr <= 0f))
                return false;
            if (recipe.m_craftingStation != null && recipe.m_craftingStation.m_name == "$piece_cauldron") return true;
            // Counts distinct ingredient names, so two entries of the same ingredient count once.
            return Needs(recipe).Select(need => need.m_resItem.m_itemData.m_shared.m_name).Distinct().Count() >= 2;
        }

        /// <summary>
        /// True if making one batch would drop any ingredient below the seed floor the meals module
        /// keeps. A negative floor means no floor. Example: floor 10, stock 12, recipe needs 3
        /// gives 12 - 3 = 9, below 10, so the dish is skipped.
        /// </summary>
        private static bool EatsTheSeed(SettlerController s, Recipe recipe)
        {
            foreach (Piece.Requirement need in Needs(recipe))
            {
                string name = need.m_resItem.m_itemData.m_shared.m_name;
                int floor = SettlerMeals.SeedFloor(s, name);
                if (floor >= 0 && SettlementStock.Count(s, name) - need.GetAmount(1) < floor) return true;
            }
            return false;
        }

        /// <summary>
        /// Chooses the dish most worth cooking and claims a station for it. Returns true only when
        /// a dish errand is set up; it may instead start a pot-fire errand and return false.
        /// </summary>
        private bool SurveyKitchen(SettlerController s)
        {
            Frithstone stone = Frithstone.FindFor(s.Home, s.SettlementOwnerId);
            // -1 marks "no stone" in the log below; 0 recipes known also stops the survey.
            int known = stone != null ? SettlementRecipes.Known(stone).Count : -1;
            List<CraftingStation> stations = stone != null ? OurStations(s) : new List<CraftingStation>();
            // Without a stone, an object database, known recipes or a station there is nothing to
            // survey.
            if (stone == null || ObjectDB.instance == null || known == 0 || stations.Count == 0)
            {
                if (Diagnostics.Enabled && Time.time >= _nextKitchenReport)
                {
                    _nextKitchenReport = Time.time + 120f;
                    Diagnostics.Log($"Innangard[cook]: {s.PanelName} cannot cook dishes - stone {(stone != null ? "found" : "missing")}, {known} recipe(s) known, {stations.Count} station(s)");
                }
                return false;
            }
            // Throttled on its own to once every 300 s.
            ReportMenu(s, stone);
            // Reset each survey; set below to the first ingredient that production holds back.
            HeldBackName = null;
            Recipe best = null;
            CraftingStation bestAt = null;
            float bestScore = float.MinValue;
            int dishes = 0;
            string firstShort = null;
            // Counters for the "no dish" report: dishes already stocked, dishes without a free
            // usable station, and dishes that would eat the seed.
            int enough = 0, noStation = 0, seedEaters = 0;
            string noStationName = null;
            foreach (Recipe recipe in ObjectDB.instance.m_recipes)
            {
                // Only primary, followable dish recipes the settlement has unlocked are
                // considered.
                if (!Craftable(recipe) || !IsDish(recipe) || !SettlementRecipes.Unlocked(stone, recipe)) continue;
                dishes++;
                string made = recipe.m_item.m_itemData.m_shared.m_name;
                int stock = SettlementStock.Count(s, made);
                // A dish with a production target is stocked when its shortfall is zero or less;
                // one without a target is stocked at DishesOfAKind in the larder.
                bool stocked = SettlementProduction.TargetFor(s, made) != -1
                    ? SettlementProduction.Shortfall(s, made) <= 0
                    : stock >= DishesOfAKind;
                if (stocked)
                {
                    enough++;
                    continue;
                }
                // The cook's workplace is preferred over mere distance; null when no free, usable,
                // fit station exists.
                CraftingStation at = NearestFor(s, stations, recipe, SettlerRole.Cook);
                if (at == null)
                {
                    noStation++;
                    // Remembers the station kind of the first dish without a station; the
                    // fire-lighting step below tries that kind.
                    if (noStationName == null) noStationName = recipe.m_craftingStation?.m_name;
                    continue;
                }
                string lacking = Lacking(s, recipe);
                if (lacking != null)
                {
                    // HeldBack returns a name only when the chests hold enough but production
                    // rules keep some back; in that case the held-back name is reported instead of
                    // the plain shortage.
                    string heldBack = HeldBack(s, recipe, true);
                    if (heldBack != null)
                    {
                        if (HeldBackName == null) HeldBackName = heldBack;
                    }
                    else if (firstShort == null)
                    {
                        firstShort = lacking;
                    }
                    continue;
                }
                if (EatsTheSeed(s, recipe))
                {
                    seedEaters++;
                    continue;
                }
                int kinds = Needs(recipe).Select(need => need.m_resItem.m_itemData.m_shared.m_name).Distinct().Count();
                // Emptier larders and more varied dishes score higher. Example: stock 2 and 3
                // kinds give (8 - 2) / 8 + 0.15 * 3 = 1.2. A dish at 8 or more in stock but still
                // short of its target scores only 0.15 per kind.
                float score = (DishesOfAKind - Mathf.Min(stock, DishesOfAKind)) / (float)DishesOfAKind + 0.15f * kinds;
                if (score > bestScore)
                {
                    best = recipe;
                    bestAt = at;
                    bestScore = score;
                }
            }

            string whyNot = null;
            Workplaces.Place kitchen = Workplaces.Of(s, SettlerRole.Cook);
            // If the best dish's station lies outside the kitchen, it looks for an unlit station
            // of the same kind inside the kitchen that is free and not set aside, and lights its
            // fire instead of cooking away from the kitchen this survey.
            if (best != null && kitchen != null && !kitchen.Has(bestAt))
            {
                string wanted = bestAt.m_name;
                foreach (CraftingStation pot in stations.Where(st => kitchen.Has(st) && st.m_name == wanted
                    && st.m_craftRequireFire && !st.m_haveFire
                    && !s.IsSetAside(st.gameObject.GetInstanceID())
                    && StationClaim.IsFree(st.GetComponentInParent<ZNetView>(), s.PersistentId)))
                {
                    Fireplace fire = FireUnder(pot);
                    if (fire != null && !s.IsSetAside(fire.gameObject.GetInstanceID()) && StartPotFire(s, fire))
                    {
                        // Setting the fire aside makes the IsSetAside check above skip it on later
                        // surveys while the set-aside lasts.
                        s.SetAsideFor(fire.gameObject, 120f, 900f);
                        Diagnostics.Log($"Innangard[cook]: {s.PanelName} lights the kitchen's {pot.m_name} at {pot.transform.position.x:0},{pot.transform.position.z:0} rather than use the lit one {PlaceOf(s, bestAt, SettlerRole.Cook)}");
                        // No dish is claimed; KitchenTick feeds the fire through _potFire on the
                        // next tick.
                        return false;
                    }
                }
            }

            // Nothing cookable, but some dish lacked a station: it tries to light an unlit station
            // of the first such kind, kitchen stations first.
            if (best == null && noStation > 0)
            {
                foreach (CraftingStation pot in stations
                    .Where(st => st.m_name == noStationName && st.m_craftRequireFire && !st.m_haveFire)
                    .OrderBy(st => kitchen != null && kitchen.Has(st) ? 0 : 1))
                {
                    Fireplace fire = FireUnder(pot);
                    if (fire == null)
                    {
                        // Keeps the last reason found, which is logged if no fire could be
                        // started.
                        whyNot = string.Format("no fire built under the {0} at {1:0},{2:0}", pot.m_name, pot.transform.position.x, pot.transform.position.z);
                        continue;
                    }
                    // A fire errand has started, so there is no dish this survey.
                    if (StartPotFire(s, fire)) return false;
                    whyNot = "the fire under the " + pot.m_name + " needs "
                        + (fire.m_fuelItem?.m_itemData?.m_shared?.m_name ?? "fuel") + " and none is in the chests";
                }
            }

            if (best == null)
            {
                // Writes the specific fire reason just before the general report, which shares the
                // same throttle.
                if (Diagnostics.Enabled && Time.time >= _nextKitchenReport && whyNot != null)
                    Diagnostics.Log($"Innangard[cook]: {s.PanelName} cannot cook dishes yet - {whyNot}");
                if (Diagnostics.Enabled && Time.time >= _nextKitchenReport)
                {
                    _nextKitchenReport = Time.time + 120f;
                    Diagnostics.Log(
                        string.Format("Innangard[cook]: {0} has no dish to make - {1} dish recipe(s) known: ", s.PanelName, dishes)
                        + string.Format("{0} enough in the larder, {1} no free usable station{2}, ", enough, noStation,
                            noStationName != null ? " (" + noStationName + ": built, roofed, fire lit?)" : string.Empty)
                        + string.Format("{0} would eat the fields' seed", seedEaters)
                        + (firstShort != null ? ", first one short of " + firstShort : string.Empty)
                        + (noStationName != null
                            ? "; " + string.Join("; ", stations.Where(st => st.m_name == noStationName).Select(st =>
                                string.Format("{0} at {1:0},{2:0} level {3}, needs fire {4}, has fire {5}, ",
                                    st.m_name, st.transform.position.x, st.transform.position.z, st.GetLevel(true), st.m_craftRequireFire, st.m_haveFire)
                                + string.Format("free {0}", StationClaim.IsFree(st.GetComponentInParent<ZNetView>(), s.PersistentId))))
                            : string.Empty));
                }
                return false;
            }

            // The claim is taken before any state is set, so a station already claimed by someone
            // else leaves the job idle.
            ZNetView claim = bestAt.GetComponentInParent<ZNetView>();
            if (claim == null || !StationClaim.Take(claim, s.PersistentId, ClaimSeconds)) return false;
            _claimHeld = claim;
            _claimant = s.PersistentId;
            _recipe = best;
            _station = bestAt;
            _errandSince = Time.time;
            _workDoneAt = 0f;
            string bestMade = best.m_item.m_itemData.m_shared.m_name;
            // Batches aim to bring the larder up to DishesOfAKind. BatchFor makes that at least
            // one, so a dish picked by its target shortfall while above 8 in stock still gets one
            // batch.
            _batchLeft = BatchFor(s, best, DishesOfAKind - SettlementStock.Count(s, bestMade));
            Diagnostics.Log($"Innangard[cook]: {s.PanelName} will cook {_batchLeft} batch(es) of {best.m_amount} x {bestMade} at {bestAt.m_name} {PlaceOf(s, bestAt, SettlerRole.Cook)} ({SettlementStock.Count(s, bestMade)} in the larder)");
            return true;
        }

        /// <summary>
        /// Diagnostic sorting of every dish recipe into four groups: known and ready, known but
        /// short, unknown but ready, unknown and short. Nothing is written unless diagnostics are
        /// on.
        /// </summary>
        private static void ReportMenu(SettlerController s, Frithstone stone)
        {
            if (!Diagnostics.Enabled || Time.time < _nextMenuReport || ObjectDB.instance == null) return;
            _nextMenuReport = Time.time + 300f;
            var ready = new List<string>();
            var knownShort = new List<string>();
            var unknownReady = new List<string>();
            int unknownShort = 0;
            var seen = new HashSet<string>(StringComparer.Ordinal);
            foreach (Recipe recipe in ObjectDB.instance.m_recipes)
            {
                if (!Craftable(recipe) || !IsDish(recipe)) continue;
                string made = recipe.m_item.m_itemData.m_shared.m_name;
                // Each dish name is listed once, from its first craftable recipe.
                if (!seen.Add(made)) continue;
                string lacking = Lacking(s, recipe);
                bool unlocked = SettlementRecipes.Unlocked(stone, recipe);
                if (unlocked && lacking == null) ready.Add(made);
                else if (unlocked) knownShort.Add(made + " (" + lacking + ")");
                else if (lacking == null) unknownReady.Add(made + " @" + recipe.m_craftingStation.m_name);
                else unknownShort++;
            }
            Diagnostics.Log($"Innangard[menu]: known and ready: [{string.Join(", ", ready)}]; known but short: [{string.Join(", ", knownShort)}]; NOT known by the founder but every ingredient is in the chests: [{string.Join(", ", unknownReady)}]; {unknownShort} more not known and short of something");
        }

        /// <summary>
        /// Returns the nearest valid, fuelled-type fire within 1.6 horizontally of the pot and
        /// between 2.5 below and 0.5 above it; null when none qualifies.
        /// </summary>
        private static Fireplace FireUnder(CraftingStation pot)
        {
            Vector3 potAt = pot.transform.position;
            Fireplace nearest = null;
            float nearestDistance = float.MaxValue;
            foreach (Fireplace fire in SceneObjectCache.Get<Fireplace>(1f))
            {
                if (fire == null || fire.m_nview == null || !fire.m_nview.IsValid() || fire.m_fuelItem == null) continue;
                Vector3 fireAt = fire.transform.position;
                float distance = Utils.DistanceXZ(fireAt, potAt);
                if (distance > 1.6f || fireAt.y > potAt.y + 0.5f || fireAt.y < potAt.y - 2.5f || distance >= nearestDistance) continue;
                nearest = fire;
                nearestDistance = distance;
            }
            return nearest;
        }

        /// <summary>
        /// Starts a fire errand if the fire is not switched off, has room for fuel, and fuel exists
        /// in the chests or pack. Wanted fuel is the free room rounded down and capped at 5;
        /// example: max 10, holding 7.4, gives floor(2.6) = 2.
        /// </summary>
        private bool StartPotFire(SettlerController s, Fireplace fire)
        {
            if (SettlementMarks.StationOff(fire)) return false;
            string fuel = fire.m_fuelItem.m_itemData.m_shared.m_name;
            float fuelIn = fire.m_nview.GetZDO().GetFloat(ZDOVars.s_fuel, 0f);
            int wanted = Mathf.Clamp(Mathf.FloorToInt(fire.m_maxFuel - fuelIn), 0, 5);
            if (wanted <= 0 || SettlementStock.CountTakeable(s, fuel) + s.InventoryItemCount(fuel) <= 0) return false;
            _potFire = fire;
            _potFuel = fuel;
            _potFuelWanted = wanted;
            _potFireSince = Time.time;
            Diagnostics.Log($"Innangard[cook]: {s.PanelName} will light the fire under the cauldron with {wanted} x {fuel}");
            return true;
        }

        /// <summary>
        /// Feeds _potFire one piece of fuel at a time. Returns true while still working and false
        /// when done, timed out, blocked or out of fuel.
        /// </summary>
        private bool TendPotFire(SettlerController s, Container chest)
        {
            if (_potFire == null || _potFire.m_nview == null || !_potFire.m_nview.IsValid()
                || _potFuelWanted <= 0 || Time.time - _potFireSince > KitchenFireRetry)
                return false;
            // With no fuel in the pack it first walks to a chest holding some and withdraws up to
            // the wanted amount.
            if (s.InventoryItemCount(_potFuel) <= 0)
            {
                Container supply = SettlementStorage.FindSupply(s, chest, _potFuel);
                if (supply == null) return false;
                if (!s.CanReachStorage(supply.gameObject))
                {
                    s.ApproachStorage(supply.gameObject, true);
                    if (s.Ai.PathBlocked)
                    {
                        _surveyAt = Time.time + BlockedPause;
                        return false;
                    }
                    s.SetStatus("$inn_doing_smith_fetch");
                    return true;
                }
                s.Hold();
                // True when anything was withdrawn, so the next tick carries on to the fire.
                return s.WithdrawAvailableFromStorage(supply, _potFuel, _potFuelWanted, false, null, 0) > 0;
            }
            if (!s.CanReachStation(_potFire.gameObject, StationReach))
            {
                s.ApproachStation(_potFire.gameObject, StationReach, true);
                if (s.Ai.PathBlocked)
                {
                    _surveyAt = Time.time + BlockedPause;
                    return false;
                }
                s.SetStatus("$inn_doing_cook_fuel");
                return true;
            }
            s.Hold();
            // One fuel is added every 0.6 s, not once per tick.
            if (Time.time < _nextSwing) return true;
            _nextSwing = Time.time + 0.6f;
            if (!s.ConsumeInventoryItem(_potFuel)) return false;
            // One AddFuel call per piece consumed from the pack; the count wanted drops with each.
            _potFire.m_nview.InvokeRPC("RPC_AddFuel");
            _potFuelWanted--;
            s.PlayInteractionGesture();
            s.SetStatus("$inn_doing_cook_fuel");
            if (_potFuelWanted <= 0)
            {
                Diagnostics.Log($"Innangard[cook]: {s.PanelName} has lit the fire under the cauldron");
                return false;
            }
            return true;
        }

        /// <summary>
        /// Starting the job drops any leftover errand and allows an immediate survey and haul.
        /// </summary>
        public void Enter(SettlerController s)
        {
            Abandon();
            _surveyAt = 0f;
            _haulPausedUntil = 0f;
        }

        /// <summary>
        /// Leaving the job stops seat waiting, releases any claim and leaves furnace work.
        /// </summary>
        public void Exit(SettlerController s)
        {
            s.Seats.StopWaitingSit();
            Abandon();
            _furnaces.FurnaceLeave(s);
        }

        /// <summary>
        /// Smith's per-tick entry; each branch that returns has taken the tick, and the rest fall
        /// through to furnaces and then leisure.
        /// </summary>
        public void Tick(SettlerController s)
        {
            // Adoption is only looked for when no mend is open; it claims a station and sets up
            // the mend state.
            if (!MendOpen) TryAdopt(s);
            // Repairing the settler's own broken tools comes before everything that follows.
            if (HasOwnBrokenTool(s) && MendOwnTools(s)) return;

            Container chest = s.ResolveIntakeStorages().FirstOrDefault() ?? s.ResolveStorage();
            if (chest == null)
            {
                // A mend in progress is ended through EndMend so the give-up is recorded and the
                // state is cleared.
                if (MendOpen)
                {
                    GiveUpMend("no settlement chest to work from", false);
                    EndMend(s);
                }
                Abandon();
                s.Leisure.PassTheTime("$inn_doing_no_chest", false);
                return;
            }

            // A failed or finished mend is ended here, and the tick goes on to haul any carried
            // item back.
            if (MendOpen)
            {
                s.Seats.StopWaitingSit();
                if (PursueMend(s)) return;
                EndMend(s);
            }

            // A smith without a bow has no use for arrows, so carried ammo, including freshly made
            // arrows, is marked as cargo and hauled to a chest below.
            if (!_kitchen && s.FindBow() == null && s.Inv != null)
            {
                foreach (ItemDrop.ItemData item in s.Inv.GetAllItems())
                {
                    if (item?.m_shared != null && item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Ammo)
                        SettlerController.MarkAsCargoToStore(item);
                }
            }

            if (s.FarmCargoCount() > 0 && Time.time >= _haulPausedUntil)
            {
                s.Seats.StopWaitingSit();
                // A return chest that was destroyed, has no inventory or is inactive is forgotten.
                if (!_returnTo || _returnTo.GetInventory() == null || !_returnTo.gameObject.activeInHierarchy)
                    _returnTo = null;
                Container target = _returnTo;
                // Drop target order: the chest the mended item came from, then the farm-cargo
                // storage, then the intake chest.
                if (!target) target = s.ResolveFarmCargoStorage();
                if (!target) target = chest;
                if (PutTheLoadDown(s, target))
                {
                    // Keeps a give-up message on show instead of the deposit status while the
                    // unmended item goes back.
                    if (_carryBackWhy != null) s.SetStatus(_carryBackWhy);
                    return;
                }
            }
            else if (s.FarmCargoCount() == 0)
            {
                // Nothing left to carry, so the return chest and the give-up message are cleared.
                _returnTo = null;
                _carryBackWhy = null;
            }

            if (_recipe != null)
            {
                s.Seats.StopWaitingSit();
                if (Pursue(s, chest)) return;
                Abandon();
            }

            // Furnaces come before new surveys when the helper is mid-task or FurnacesOwedAfter
            // has passed.
            if (!_kitchen && (_furnaces.FurnaceBusy || Time.time - _furnacesLastAt >= FurnacesOwedAfter))
            {
                if (TendFurnaces(s, chest)) return;
            }

            if (Time.time >= _surveyAt)
            {
                _surveyAt = Time.time + SurveyEvery;
                // A mend errand found by the survey takes precedence over crafting.
                if (SurveyMend(s))
                {
                    s.Seats.StopWaitingSit();
                    if (PursueMend(s)) return;
                    EndMend(s);
                }
                else if (Survey(s))
                {
                    s.Seats.StopWaitingSit();
                    if (Pursue(s, chest)) return;
                    Abandon();
                }
            }

            // With nothing else to do, furnaces get another chance before idling.
            if (TendFurnaces(s, chest)) return;
            s.Leisure.PassTheTime(_idle, false);
        }

        /// <summary>
        /// A durability item at zero that is neither cargo nor another trade's tool counts as the
        /// settler's own broken tool.
        /// </summary>
        private static bool HasOwnBrokenTool(SettlerController s)
        {
            return s.Inv != null && s.Inv.GetAllItems().Any(item =>
                item?.m_shared != null && item.m_shared.m_useDurability && item.m_durability <= 0f
                && !SettlerController.IsLoad(item) && !s.IsAnotherTradesTool(item));
        }

        /// <summary>
        /// Looks in the pack for a worn item that is not put off and is either cargo or another
        /// trade's tool, and that a free, usable station can mend. Returns that station and the
        /// first such item found, or null.
        /// </summary>
        private CraftingStation Adoptable(SettlerController s, out ItemDrop.ItemData found)
        {
            found = null;
            if (s.Inv == null) return null;
            List<CraftingStation> stations = null;
            foreach (ItemDrop.ItemData item in s.Inv.GetAllItems())
            {
                if (!Worn(item) || PutOff(null, item)) continue;
                if (!SettlerController.IsLoad(item) && !s.IsAnotherTradesTool(item)) continue;
                if (stations == null) stations = OurStations(s);
                CraftingStation mender = MenderFor(s, stations, item);
                if (mender != null)
                {
                    found = item;
                    return mender;
                }
            }
            return null;
        }

        internal bool WouldMend(SettlerController s)
        {
            // An item already in the pack counts as a mend without any lookup.
            if (CarriesAMend) return true;
            if (_kitchen) return false;
            // The pack scan in Adoptable runs at most every SurveyEvery seconds;
            // _wouldMendSeenUntil set to zero forces a fresh answer.
            if (Time.time >= _wouldMendSeenUntil)
            {
                _wouldMendSeenUntil = Time.time + SurveyEvery;
                _wouldMendSeen = Adoptable(s, out _) != null;
            }
            return _wouldMendSeen;
        }

        /// <summary>
        /// Turns an item found by Adoptable into a mend errand: it claims the mender, drops any
        /// craft errand and marks the item as cargo so the haul returns it to a chest afterwards.
        /// </summary>
        private void TryAdopt(SettlerController s)
        {
            if (_kitchen || Time.time < _adoptLookAt) return;
            _adoptLookAt = Time.time + SurveyEvery;
            CraftingStation mender = Adoptable(s, out ItemDrop.ItemData item);
            if (mender == null) return;
            ZNetView claim = mender.GetComponentInParent<ZNetView>();
            if (claim == null || !StationClaim.Take(claim, s.PersistentId, ClaimSeconds)) return;
            // Abandon runs after the new claim is taken, so the older claim is released and the
            // fields are then refilled for the mend.
            Abandon();
            _claimHeld = claim;
            _claimant = s.PersistentId;
            // The item is unequipped so it can be treated as a carried load.
            if (item.m_equipped) (s.Body as Humanoid)?.UnequipItem(item, false);
            SettlerController.MarkAsCargoToStore(item);
            s.Inv.Changed(false, false);
            // No chest to fetch from; with _mending set, PursueMend goes straight to the station.
            _mendFrom = null;
            _mendTarget = item;
            _mending = item;
            _mendAt = mender;
            _returnTo = null;
            _errandSince = Time.time;
            _mendTickedAt = 0f;
            _mendBlockedSince = 0f;
            _mendDone = false;
            _mendGaveUp = null;
            _mendUnreachable = false;
            _mendPutOffWanted = false;
            _carryBackWhy = null;
            _workDoneAt = 0f;
            // Makes the next WouldMend call look again instead of using the cached answer.
            _wouldMendSeenUntil = 0f;
            Diagnostics.Log($"Innangard[smith]: {s.PanelName} will mend {item.m_shared.m_name} ({item.m_durability:0}/{item.GetMaxDurability():0}) from its own pack at {mender.m_name} {PlaceOf(s, mender, SettlerRole.Smith)}");
        }

        /// <summary>
        /// Walks to the nearest crafting station, stands for MendSeconds, then repairs all the
        /// settler's tools there. Returns false when paused, when there is no station or when the
        /// way is blocked; then the rest of Tick runs.
        /// </summary>
        private bool MendOwnTools(SettlerController s)
        {
            if (Time.time < _ownRepairPausedUntil) return false;
            CraftingStation station = s.FindNearestCraftingStation();
            if (station == null) return false;
            if (!s.CanReachStation(station.gameObject, StationReach))
            {
                s.ApproachStation(station.gameObject, StationReach, true);
                if (s.Ai.PathBlocked)
                {
                    // Tells the controller the station is out of reach and pauses own repairs for
                    // BlockedPause.
                    s.StationOutOfReach(station);
                    _ownRepairPausedUntil = Time.time + BlockedPause;
                    return false;
                }
                // Walking resets the timer, so the MendSeconds wait counts only from arrival.
                _ownRepairDoneAt = 0f;
                s.SetStatus("$inn_doing_repair");
                return true;
            }
            s.Hold();
            if (_ownRepairDoneAt <= 0f)
            {
                _ownRepairDoneAt = Time.time + MendSeconds;
            }
            else if (Time.time >= _ownRepairDoneAt)
            {
                // After a repair a 1 s pause lets HasOwnBrokenTool be checked again before another
                // attempt.
                s.RepairAllTools(station);
                _ownRepairDoneAt = 0f;
                _ownRepairPausedUntil = Time.time + 1f;
            }
            s.SetStatus("$inn_doing_repair");
            return true;
        }

        /// <summary>
        /// Chooses the smith's next recipe and claims its station. Candidates in rising order of
        /// precedence: arrows, plain armour, bows, pickaxes, then production targets, each
        /// replacing the current choice only by a higher score. Returns false with _idle set to the
        /// reason when nothing can be made.
        /// </summary>
        private bool Survey(SettlerController s)
        {
            Frithstone stone = Frithstone.FindFor(s.Home, s.SettlementOwnerId);
            if (stone == null || ObjectDB.instance == null)
            {
                _idle = "$inn_doing_no_chest";
                return false;
            }
            HashSet<string> known = SettlementRecipes.Known(stone);
            List<CraftingStation> stations = OurStations(s);
            // Diagnostic summary of known recipes, stations, bare residents, clothing and miners
            // without pickaxes, at most every 120 s.
            if (Diagnostics.Enabled && Time.time >= _nextSmithReport)
            {
                _nextSmithReport = Time.time + 120f;
                Diagnostics.Log(
                    string.Format("Innangard[smith]: {0} looks for work - {1} recipe(s) known, ", s.PanelName, known.Count)
                    + string.Format("{0} station(s) [{1}]; bare by place: ", stations.Count, string.Join(", ", stations.Select(st => st.m_name).Distinct()))
                    + string.Join(", ", new[]
                        {
                            ItemDrop.ItemData.ItemType.Helmet,
                            ItemDrop.ItemData.ItemType.Chest,
                            ItemDrop.ItemData.ItemType.Legs
                        }.Select(type => string.Format("{0} {1} (spare {2})", type, s.ResidentsBareIn(type), s.SpareArmourInStorage(type))))
                    + (LastClothesNote != null ? "; plain armour not made: " + LastClothesNote : string.Empty)
                    + "; clothes: " + s.ClothesPicture()
                    + string.Format("; miners without a pickaxe {0} (spare {1})", s.MinersWithoutAPick(), s.SparePicksInStorage())
                    + (LastPickNote != null ? "; pickaxe not made: " + LastPickNote : string.Empty));
            }
            if (known.Count == 0)
            {
                _idle = "$inn_doing_smith_no_recipes";
                return false;
            }
            if (stations.Count == 0)
            {
                _idle = "$inn_doing_smith_no_station";
                return false;
            }

            Recipe best = null;
            CraftingStation bestAt = null;
            float bestScore = 0f;
            int targetsShort = 0;
            string notKnown = null;
            string noStationName = null;
            string shortOf = null;
            string heldBack = null;
            HeldBackName = null;
            // Counts loads carried by settlers of this settlement and batches other smiths have
            // claimed; shortfalls below subtract these so two smiths do not fill the same gap.
            Dictionary<string, int> onTheWay = OnTheWay(s, stone, this);
            bool noArrow = false;
            string whyNoArrow = null;
            int arrowsWanted = ArrowsWanted(s);
            // Stored arrows include those on the way; nothing is counted when no arrows are
            // wanted.
            int arrowsStored = arrowsWanted > 0 ? ArrowsStored(s, onTheWay) : 0;

            if (arrowsStored < arrowsWanted)
            {
                // The configured arrow name, or "Best" for highest damage; without a config entry,
                // the flint arrow prefab is named.
                string arrowName = InnConfig.SmithArrow != null ? InnConfig.SmithArrow.Value.Trim() : "ArrowFlint";
                bool bestArrow = string.Equals(arrowName, "Best", StringComparison.OrdinalIgnoreCase);
                Recipe arrow = null;
                CraftingStation arrowAt = null;
                float arrowDamage = 0f;
                bool arrowNamed = false;
                foreach (Recipe recipe in ObjectDB.instance.m_recipes)
                {
                    if (!Craftable(recipe) || !IsArrow(recipe.m_item.m_itemData) || !SettlementRecipes.Unlocked(stone, recipe)) continue;
                    CraftingStation at = NearestFor(s, stations, recipe, SettlerRole.Smith);
                    if (at == null || Lacking(s, recipe) != null) continue;
                    float damage = recipe.m_item.m_itemData.m_shared.m_damages.GetTotalDamage();
                    bool named = !bestArrow && recipe.m_item.gameObject.name == arrowName;
                    bool better;
                    // A recipe whose prefab matches the configured name always beats one that does
                    // not. Between two of the same kind, "Best" keeps higher damage and a named
                    // setting keeps lower damage. If the named arrow cannot be made, the
                    // lowest-damage craftable arrow wins.
                    if (arrow == null || (named && !arrowNamed)) better = true;
                    else if (named != arrowNamed) better = false;
                    else better = bestArrow ? damage > arrowDamage : damage < arrowDamage;
                    if (better)
                    {
                        arrow = recipe;
                        arrowAt = at;
                        arrowDamage = damage;
                        arrowNamed = named;
                    }
                }
                if (arrow != null)
                {
                    best = arrow;
                    bestAt = arrowAt;
                    // Share of the arrow need still open; example: 40 wanted, 10 stored, gives 30
                    // / 40 = 0.75.
                    bestScore = (float)(arrowsWanted - arrowsStored) / arrowsWanted;
                }
                else
                {
                    noArrow = true;
                    // Reason given when no arrow can be made, shown in the idle status if no
                    // target is short either.
                    whyNoArrow = WhyNoArrow(s, stone, stations, bestArrow ? null : arrowName);
                }
            }

            Recipe armour = ArmourForTheBare(s, stone, stations, onTheWay, out CraftingStation armourAt, out int bare);
            // Plain armour at BareScore 1.5 replaces a chosen arrow.
            if (armour != null && (best == null || BareScore > bestScore))
            {
                best = armour;
                bestAt = armourAt;
                bestScore = BareScore;
                Diagnostics.Log($"Innangard[smith]: {s.PanelName} will make {armour.m_item.gameObject.name} - {bare} resident(s) with nothing in that place and none in the chests");
            }

            Recipe bow = BowForTheHunter(s, stone, stations, onTheWay, out CraftingStation bowAt, out int hunters);
            // A bow at ToolScore 1.6 replaces armour or an arrow.
            if (bow != null && (best == null || ToolScore > bestScore))
            {
                best = bow;
                bestAt = bowAt;
                bestScore = ToolScore;
                Diagnostics.Log($"Innangard[smith]: {s.PanelName} will make {bow.m_item.gameObject.name} - {hunters} hunter(s) with no bow and none in the chests");
            }

            Recipe pick = PickForTheMiner(s, stone, stations, onTheWay, out CraftingStation pickAt, out int miners);
            // Because the test is strictly greater, a pickaxe at 1.6 does not replace a bow chosen
            // just above.
            if (pick != null && (best == null || ToolScore > bestScore))
            {
                best = pick;
                bestAt = pickAt;
                bestScore = ToolScore;
                Diagnostics.Log($"Innangard[smith]: {s.PanelName} will make {pick.m_item.gameObject.name} - {miners} miner(s) with no pickaxe and none in the chests");
            }

            // Production targets: each primary recipe with a target and a shortfall left after
            // what is on the way competes by score.
            foreach (Recipe recipe in ObjectDB.instance.m_recipes)
            {
                if (!Craftable(recipe)) continue;
                string made = recipe.m_item.m_itemData.m_shared.m_name;
                int target = SettlementProduction.TargetFor(s, made);
                if (target == -1) continue;
                int shortfall = SettlementProduction.Shortfall(s, made);
                // Example: shortfall 5 with 3 already on the way leaves 2.
                if (shortfall > 0 && onTheWay.TryGetValue(made, out int coming))
                    shortfall = Mathf.Max(0, shortfall - coming);
                if (shortfall <= 0) continue;
                targetsShort++;
                // Only the first reason of each kind is kept, for the idle status below.
                if (!SettlementRecipes.Unlocked(stone, recipe))
                {
                    if (notKnown == null) notKnown = made;
                    continue;
                }
                CraftingStation at = NearestFor(s, stations, recipe, SettlerRole.Smith);
                if (at == null)
                {
                    if (noStationName == null) noStationName = recipe.m_craftingStation.m_name;
                    continue;
                }
                string lacking = Lacking(s, recipe);
                if (lacking != null)
                {
                    string held = HeldBack(s, recipe, true);
                    if (held != null)
                    {
                        if (heldBack == null) heldBack = held;
                    }
                    else if (shortOf == null)
                    {
                        // Built in readable text here because it goes straight into the idle
                        // status.
                        shortOf = Localization.instance.Localize(lacking) + " to make " + Localization.instance.Localize(made);
                    }
                    continue;
                }
                // Fraction of the target missing; example: target 20, shortfall 5, gives 0.25.
                // That does not beat an arrow choice at 0.75 or any armour or tool choice.
                float score = (float)shortfall / target;
                if (best == null || score > bestScore)
                {
                    best = recipe;
                    bestAt = at;
                    bestScore = score;
                }
            }

            if (best == null)
            {
                HeldBackName = heldBack;
                // Idle reason, by priority. With no target short: the arrow reason if arrows were
                // wanted but impossible, otherwise nothing to do. With a target short: plain
                // shortage, then held back, then no station, then not learned.
                _idle = targetsShort == 0
                    ? (noArrow
                        ? "$inn_doing_smith_no_arrow" + (whyNoArrow != null ? " (" + whyNoArrow + ")" : string.Empty)
                        : "$inn_doing_smith_no_targets")
                    : shortOf != null ? "Short of " + shortOf
                    : heldBack != null ? HeldBackStatus(heldBack)
                    : noStationName != null ? "No usable " + Localization.instance.Localize(noStationName) + " in the settlement"
                    : "The founder has not learned to make " + Localization.instance.Localize(notKnown);
                return false;
            }

            ZNetView claim = bestAt.GetComponentInParent<ZNetView>();
            // Failing to take the claim leaves the job without an errand until the next survey.
            if (claim == null || !StationClaim.Take(claim, s.PersistentId, ClaimSeconds)) return false;
            _claimHeld = claim;
            _claimant = s.PersistentId;
            _recipe = best;
            _station = bestAt;
            _errandSince = Time.time;
            _workDoneAt = 0f;
            string bestMade = best.m_item.m_itemData.m_shared.m_name;
            // For arrows the batch count covers the larger of the target shortfall and the open
            // arrow need.
            bool isAmmo = best.m_item.m_itemData.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Ammo;
            int shortfallNow = SettlementProduction.Shortfall(s, bestMade);
            // Recomputed after the claim, with on-the-way items subtracted as in the scoring loop.
            if (shortfallNow > 0 && onTheWay.TryGetValue(bestMade, out int onItsWay))
                shortfallNow = Mathf.Max(0, shortfallNow - onItsWay);
            int unitsWanted = Mathf.Max(shortfallNow, isAmmo ? arrowsWanted - arrowsStored : 0);
            _batchLeft = BatchFor(s, best, unitsWanted);
            _forStone = stone;
            // Registering in Making lets other smiths' OnTheWay count this job's batches; Abandon
            // removes it.
            Making.Add(this);
            Diagnostics.Log($"Innangard[smith]: {s.PanelName} will make {_batchLeft} batch(es) of {best.m_amount} x {bestMade} at {bestAt.m_name} {PlaceOf(s, bestAt, SettlerRole.Smith)} (arrows {arrowsStored}/{arrowsWanted}, {SettlementProduction.Shortfall(s, bestMade)} short of any target)");
            return true;
        }

        /// <summary>
        /// Picks the plain-armour recipe with the highest armour value among types where some
        /// residents still need something. Returns the recipe, its station and how many are needed,
        /// or null; LastClothesNote explains a null.
        /// </summary>
        private static Recipe ArmourForTheBare(SettlerController s, Frithstone stone, List<CraftingStation> stations,
            Dictionary<string, int> onTheWay, out CraftingStation at, out int bare)
        {
            at = null;
            bare = 0;
            Recipe best = null;
            float bestArmour = -1f;
            var neededByType = new Dictionary<ItemDrop.ItemData.ItemType, int>();
            var notes = new List<string>();
            foreach (Recipe recipe in ObjectDB.instance.m_recipes)
            {
                // Only the prefabs listed in PlainArmour are considered.
                if (recipe?.m_item == null || Array.IndexOf(PlainArmour, recipe.m_item.gameObject.name) < 0) continue;
                string prefab = recipe.m_item.gameObject.name;
                if (!Craftable(recipe) || !SettlementRecipes.Unlocked(stone, recipe))
                {
                    notes.Add(prefab + ": " + (Craftable(recipe) ? "not known" : "not craftable"));
                    continue;
                }
                ItemDrop.ItemData.ItemType type = recipe.m_item.m_itemData.m_shared.m_itemType;
                // Need is computed once per item type and reused for every recipe of that type.
                if (!neededByType.TryGetValue(type, out int needed))
                {
                    int coming = PlainArmourOnTheWay(type, onTheWay);
                    int bareNow = s.ResidentsBareIn(type, false);
                    int bareToo = s.ResidentsBareIn(type, true);
                    int spareFit = s.SpareArmourInStorage(type, true);
                    int spareAny = s.SpareArmourInStorage(type, false);
                    // Residents counted with false are served first by spares counted with true;
                    // spares left over then serve those counted with true. Example: 3 and 2 bare,
                    // spares 1 and 2, nothing coming: unmetNow 2, spareLeft 2 - 1 = 1, unmetToo 1,
                    // needed 3.
                    int unmetNow = Mathf.Max(0, bareNow - spareFit);
                    int spareLeft = spareAny - Mathf.Min(bareNow, spareFit);
                    int unmetToo = Mathf.Max(0, bareToo - spareLeft);
                    needed = unmetNow + unmetToo - coming;
                    neededByType[type] = needed;
                }
                if (needed <= 0) continue;
                CraftingStation station = NearestFor(s, stations, recipe, SettlerRole.Smith);
                string lacking = Lacking(s, recipe);
                if (station == null || lacking != null)
                {
                    notes.Add(prefab + ": " + (station == null
                        ? string.Format("no free usable {0} (level {1})", recipe.m_craftingStation?.m_name, recipe.m_minStationLevel)
                        : "short of " + lacking));
                    continue;
                }
                // Among types still in need, the highest armour value wins.
                float armour = recipe.m_item.m_itemData.m_shared.m_armor;
                if (armour > bestArmour)
                {
                    best = recipe;
                    bestArmour = armour;
                    at = station;
                    bare = needed;
                }
            }
            // The note is kept only when nothing was chosen and something was skipped.
            LastClothesNote = best == null && notes.Count > 0 ? string.Join("; ", notes) : null;
            return best;
        }

        /// <summary>
        /// Adds up plain armour of the given type that is on the way, matched by item display name.
        /// </summary>
        private static int PlainArmourOnTheWay(ItemDrop.ItemData.ItemType type, Dictionary<string, int> onTheWay)
        {
            if (onTheWay == null || onTheWay.Count == 0 || ObjectDB.instance == null) return 0;
            int total = 0;
            foreach (string prefab in PlainArmour)
            {
                ItemDrop.ItemData item = ObjectDB.instance.GetItemPrefab(prefab)?.GetComponent<ItemDrop>()?.m_itemData;
                if (item?.m_shared != null && item.m_shared.m_itemType == type && onTheWay.TryGetValue(item.m_shared.m_name, out int coming))
                    total += coming;
            }
            return total;
        }

        /// <summary>
        /// Suggests the lowest-damage bow the smith can make when more hunters lack a bow than
        /// there are spare bows in storage. Returns null as soon as any bow is on the way.
        /// </summary>
        private static Recipe BowForTheHunter(SettlerController s, Frithstone stone, List<CraftingStation> stations,
            Dictionary<string, int> onTheWay, out CraftingStation at, out int without)
        {
            at = null;
            without = s.HuntersWithoutABow();
            if (without <= 0 || without <= s.SpareBowsInStorage()) return null;
            Recipe best = null;
            float leastDamage = float.MaxValue;
            foreach (Recipe recipe in ObjectDB.instance.m_recipes)
            {
                if (recipe?.m_item == null || !SettlerController.IsBow(recipe.m_item.m_itemData)) continue;
                // Any bow already on the way stops the search, even after a candidate was found.
                if (onTheWay.TryGetValue(recipe.m_item.m_itemData.m_shared.m_name, out int coming) && coming > 0) return null;
                if (!Craftable(recipe) || !SettlementRecipes.Unlocked(stone, recipe)) continue;
                CraftingStation station = NearestFor(s, stations, recipe, SettlerRole.Smith);
                if (station == null || Lacking(s, recipe) != null) continue;
                float damage = recipe.m_item.m_itemData.m_shared.m_damages.GetTotalDamage();
                if (damage < leastDamage)
                {
                    best = recipe;
                    leastDamage = damage;
                    at = station;
                }
            }
            return best;
        }

        /// <summary>
        /// As BowForTheHunter, but for miners: the craftable pickaxe with the lowest tool tier.
        /// LastPickNote collects the reasons when none could be chosen.
        /// </summary>
        private static Recipe PickForTheMiner(SettlerController s, Frithstone stone, List<CraftingStation> stations,
            Dictionary<string, int> onTheWay, out CraftingStation at, out int without)
        {
            at = null;
            LastPickNote = null;
            without = s.MinersWithoutAPick();
            if (without <= 0 || without <= s.SparePicksInStorage()) return null;
            Recipe best = null;
            int lowestTier = int.MaxValue;
            var notes = new List<string>();
            foreach (Recipe recipe in ObjectDB.instance.m_recipes)
            {
                if (recipe?.m_item == null || !SettlerController.IsPickaxe(recipe.m_item.m_itemData)) continue;
                if (onTheWay.TryGetValue(recipe.m_item.m_itemData.m_shared.m_name, out int coming) && coming > 0) return null;
                string prefab = recipe.m_item.gameObject.name;
                if (!Craftable(recipe) || !SettlementRecipes.Unlocked(stone, recipe))
                {
                    notes.Add(prefab + ": " + (Craftable(recipe) ? "not known" : "not craftable"));
                    continue;
                }
                CraftingStation station = NearestFor(s, stations, recipe, SettlerRole.Smith);
                string lacking = Lacking(s, recipe);
                if (station == null || lacking != null)
                {
                    notes.Add(prefab + ": " + (station == null
                        ? string.Format("no free usable {0} (level {1})", recipe.m_craftingStation?.m_name, recipe.m_minStationLevel)
                        : "short of " + lacking));
                    continue;
                }
                int tier = recipe.m_item.m_itemData.m_shared.m_toolTier;
                if (tier < lowestTier)
                {
                    best = recipe;
                    lowestTier = tier;
                    at = station;
                }
            }
            LastPickNote = best == null && notes.Count > 0 ? string.Join("; ", notes) : null;
            return best;
        }

        /// <summary>
        /// A recipe counts only if it is followable and is the primary recipe for its item, so an
        /// item with several recipes is always made through the same one.
        /// </summary>
        private static bool Craftable(Recipe recipe)
        {
            return Followable(recipe) && Primary(recipe.m_item.m_itemData.m_shared.m_name) == recipe;
        }

        /// <summary>
        /// Returns the first followable recipe listed in ObjectDB for an item name. The cache is
        /// rebuilt when the ObjectDB instance or its recipe count changes, or after 60 s.
        /// </summary>
        private static Recipe Primary(string made)
        {
            ObjectDB db = ObjectDB.instance;
            if (db == null) return null;
            if (db != _primaryFrom || db.m_recipes.Count != _primaryCount || Time.time >= _primaryUntil)
            {
                _primaryUntil = Time.time + 60f;
                PrimaryRecipes.Clear();
                foreach (Recipe recipe in db.m_recipes)
                {
                    if (!Followable(recipe)) continue;
                    string name = recipe.m_item.m_itemData.m_shared.m_name;
                    if (!PrimaryRecipes.ContainsKey(name)) PrimaryRecipes[name] = recipe;
                }
                _primaryFrom = db;
                _primaryCount = db.m_recipes.Count;
            }
            return PrimaryRecipes.TryGetValue(made, out Recipe primary) ? primary : null;
        }

        /// <summary>
        /// Rejects recipes that are disabled, lack a station or item, accept any one ingredient,
        /// make nothing, have no ingredients, or use their own product as an ingredient.
        /// </summary>
        private static bool Followable(Recipe recipe)
        {
            if (recipe == null || !recipe.m_enabled || recipe.m_item == null || recipe.m_craftingStation == null
                || recipe.m_requireOnlyOneIngredient || recipe.m_amount <= 0 || recipe.m_resources == null)
                return false;
            string made = recipe.m_item.m_itemData?.m_shared?.m_name;
            if (string.IsNullOrEmpty(made)) return false;
            List<Piece.Requirement> needs = Needs(recipe).ToList();
            return needs.Count > 0 && needs.All(need => need.m_resItem.m_itemData.m_shared.m_name != made);
        }

        /// <summary>
        /// Ingredients needed for one batch: entries with a positive amount at quality 1, excluding
        /// upgrade-only resources.
        /// </summary>
        private static IEnumerable<Piece.Requirement> Needs(Recipe recipe)
        {
            return recipe.m_resources.Where(need =>
                need?.m_resItem?.m_itemData?.m_shared != null && !need.m_upgraderResource && need.GetAmount(1) > 0);
        }

        /// <summary>
        /// Returns the first ingredient for which spendable chest stock plus what the settler
        /// carries falls short of one batch, or null when one batch can be made.
        /// </summary>
        private static string Lacking(SettlerController s, Recipe recipe)
        {
            foreach (Piece.Requirement need in Needs(recipe))
            {
                string name = need.m_resItem.m_itemData.m_shared.m_name;
                if (Spendable(s, name) + s.InventoryItemCount(name) < need.GetAmount(1)) return name;
            }
            return null;
        }

        /// <summary>
        /// What may be taken from the chests: the smaller of the takeable count and what production
        /// rules mark as spare.
        /// </summary>
        private static int Spendable(SettlerController s, string name)
        {
            return Mathf.Min(SettlementStock.CountTakeable(s, name), SettlementProduction.Spare(s, name));
        }

        /// <summary>
        /// Returns the first ingredient that is present in the chests but held back by production
        /// rules, or null when any ingredient is plainly short or none is held. Example: need 4,
        /// takeable 5, spare 2, carried 0: spendable 2 is below 4, so it is held back with 2
        /// missing, noted when note is true.
        /// </summary>
        private static string HeldBack(SettlerController s, Recipe recipe, bool note = true)
        {
            string first = null;
            int missing = 0;
            foreach (Piece.Requirement need in Needs(recipe))
            {
                string name = need.m_resItem.m_itemData.m_shared.m_name;
                int amount = need.GetAmount(1);
                int carried = s.InventoryItemCount(name);
                if (SettlementStock.CountTakeable(s, name) + carried < amount) return null;
                int spendable = Spendable(s, name) + carried;
                if (first == null && spendable < amount)
                {
                    first = name;
                    missing = amount - spendable;
                }
            }
            if (first != null && note) SettlementProduction.NoteHeldBack(s, first, missing);
            return first;
        }

        internal static string HeldBackStatus(string name)
        {
            return string.Format(Localization.instance.Localize("$inn_doing_held_back"), Localization.instance.Localize(name));
        }

        /// <summary>
        /// Set by the surveys to the first held-back ingredient, or null.
        /// </summary>
        internal string HeldBackName { get; private set; }

        /// <summary>
        /// Stations that are active, inside the settlement area, not switched off, placed by a
        /// player and accessible under ward checks at their position.
        /// </summary>
        private static List<CraftingStation> OurStations(SettlerController s)
        {
            var stations = new List<CraftingStation>();
            foreach (CraftingStation station in CraftingStation.m_allStations)
            {
                if (station == null || !station.gameObject.activeInHierarchy
                    || !s.InSettlementArea(station.transform.position) || SettlementMarks.StationOff(station))
                    continue;
                Piece piece = station.GetComponentInParent<Piece>();
                if (piece == null || !piece.IsPlacedByPlayer()
                    || !PrivateArea.CheckAccess(station.transform.position, 0f, false, false))
                    continue;
                stations.Add(station);
            }
            return stations;
        }

        /// <summary>
        /// Picks, among free, usable stations of the recipe's kind and level that are not set
        /// aside, one inside the role's workplace if any, otherwise the nearest.
        /// </summary>
        private static CraftingStation NearestFor(SettlerController s, List<CraftingStation> stations, Recipe recipe, SettlerRole craft)
        {
            CraftingStation nearest = null;
            float nearestDistance = float.MaxValue;
            bool nearestInPlace = false;
            Workplaces.Place place = Workplaces.Of(s, craft);
            foreach (CraftingStation station in stations)
            {
                if (station.m_name != recipe.m_craftingStation.m_name || station.GetLevel(true) < recipe.m_minStationLevel
                    || !Usable(station) || s.IsSetAside(station.gameObject.GetInstanceID()))
                    continue;
                ZNetView view = station.GetComponentInParent<ZNetView>();
                if (view == null || !StationClaim.IsFree(view, s.PersistentId)) continue;
                float distance = Vector3.Distance(s.Position, station.transform.position);
                bool inPlace = place != null && place.Has(station);
                // Parsed as (nearest != null && inPlace != nearestInPlace) ? inPlace : distance <
                // nearestDistance. When exactly one of the two is in the workplace, that one wins;
                // otherwise the nearer wins. The first candidate always wins against MaxValue.
                if (nearest != null && inPlace != nearestInPlace ? inPlace : distance < nearestDistance)
                {
                    nearestDistance = distance;
                    nearest = station;
                    nearestInPlace = inPlace;
                }
            }
            return nearest;
        }

        /// <summary>
        /// Log text saying where a station stands relative to the smithy or kitchen, and why a lone
        /// station was used.
        /// </summary>
        private static string PlaceOf(SettlerController s, CraftingStation station, SettlerRole craft)
        {
            Workplaces.Place place = Workplaces.Of(s, craft);
            string kind = craft == SettlerRole.Cook ? "kitchen" : "smithy";
            Vector3 at = station.transform.position;
            if (place == null)
                return string.Format("at {0:0},{1:0}, no {2} (no two kinds of station stand together), so the nearest", at.x, at.z, kind);
            if (!place.Has(station))
                return string.Format("at {0:0},{1:0}, a lone station: the {2} at {3:0},{4:0} has no free usable one of the kind",
                    at.x, at.z, kind, place.Centre.x, place.Centre.z);
            return string.Format("at {0:0},{1:0}, in the {2}", at.x, at.z, kind);
        }

        /// <summary>
        /// A station needing fire must have it, and one needing a roof must have its check point
        /// under cover.
        /// </summary>
        private static bool Usable(CraftingStation station)
        {
            if (station.m_craftRequireFire && !station.m_haveFire) return false;
            if (station.m_craftRequireRoof && station.m_roofCheckPoint != null)
            {
                Cover.GetCoverForPoint(station.m_roofCheckPoint.position, out float coverage, out bool underRoof, 0.5f);
                if (!underRoof) return false;
            }
            return true;
        }

        /// <summary>
        /// Ammo whose ammo type is arrows.
        /// </summary>
        private static bool IsArrow(ItemDrop.ItemData item)
        {
            return item?.m_shared != null && item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Ammo
                && item.m_shared.m_ammoType == "$ammo_arrows";
        }

        /// <summary>
        /// Ranks the reasons each arrow recipe cannot be made, from switched off to short of an
        /// ingredient, and returns the furthest-along one. The configured arrow gets 10 added so
        /// its reason wins. Recipes with nothing lacking are skipped.
        /// </summary>
        private static string WhyNoArrow(SettlerController s, Frithstone stone, List<CraftingStation> stations, string named)
        {
            string why = null;
            int bestRank = -1;
            foreach (Recipe recipe in ObjectDB.instance.m_recipes)
            {
                if (recipe == null || recipe.m_item == null || !IsArrow(recipe.m_item.m_itemData)) continue;
                bool isNamed = named != null && recipe.m_item.gameObject.name == named;
                string reason;
                int rank;
                if (!recipe.m_enabled)
                {
                    reason = "recipe switched off";
                    rank = 0;
                }
                else if (!Craftable(recipe))
                {
                    reason = "recipe not followable";
                    rank = 1;
                }
                else if (!SettlementRecipes.Unlocked(stone, recipe))
                {
                    reason = "founder has not learned it";
                    rank = 2;
                }
                else if (NearestFor(s, stations, recipe, SettlerRole.Smith) == null)
                {
                    reason = "no free " + Localization.instance.Localize(recipe.m_craftingStation.m_name);
                    rank = 3;
                }
                else
                {
                    string lacking = Lacking(s, recipe);
                    if (lacking == null) continue;
                    // Held-back shortages are noted to production only for the configured arrow.
                    string held = HeldBack(s, recipe, isNamed);
                    reason = held != null ? HeldBackStatus(held) : "short of " + Localization.instance.Localize(lacking);
                    rank = 4;
                }
                if (isNamed) rank += 10;
                if (rank > bestRank)
                {
                    bestRank = rank;
                    why = Localization.instance.Localize(recipe.m_item.m_itemData.m_shared.m_name) + ": " + reason;
                }
            }
            return why;
        }

        /// <summary>
        /// Arrows wanted are the per-archer config times the settlers of this settlement who have a
        /// bow; example: 20 per archer and 3 archers give 60. Zero or less in config means none.
        /// </summary>
        private static int ArrowsWanted(SettlerController s)
        {
            int perArcher = InnConfig.ArrowsPerArcher != null ? InnConfig.ArrowsPerArcher.Value : 0;
            if (perArcher <= 0) return 0;
            Frithstone mine = Frithstone.FindFor(s.Home, s.SettlementOwnerId);
            return SettlerController.Instances.Count(other =>
                other != null && other.IsValidSettler
                && Frithstone.FindFor(other.Home, other.SettlementOwnerId) == mine
                && other.FindBow() != null) * perArcher;
        }

        /// <summary>
        /// Sums the settlement stock of every arrow item, plus arrows on the way.
        /// </summary>
        private static int ArrowsStored(SettlerController s, Dictionary<string, int> onTheWay)
        {
            if (_arrowNames == null)
            {
                _arrowNames = ObjectDB.instance.m_items
                    .Select(prefab => prefab?.GetComponent<ItemDrop>()?.m_itemData)
                    .Where(IsArrow)
                    .Select(item => item.m_shared.m_name)
                    .Distinct()
                    .ToList();
            }
            return _arrowNames.Sum(name =>
                SettlementStock.Count(s, name) + (onTheWay.TryGetValue(name, out int coming) ? coming : 0));
        }

        /// <summary>
        /// Repairable durability items more than 0.5 below their maximum.
        /// </summary>
        private static bool Worn(ItemDrop.ItemData item)
        {
            return item?.m_shared != null && item.m_shared.m_useDurability && item.m_shared.m_canBeReparied
                && item.m_durability < item.GetMaxDurability() - 0.5f;
        }

        /// <summary>
        /// Finds the most worn repairable item in the settlement's chests that some free station
        /// can mend, claims that station and opens a fetch-and-mend errand. A free pack slot is
        /// required for carrying the item.
        /// </summary>
        private bool SurveyMend(SettlerController s)
        {
            if (s.Inv == null || s.Inv.GetEmptySlots() <= 0) return false;
            List<CraftingStation> stations = null;
            Container from = null;
            ItemDrop.ItemData worn = null;
            CraftingStation mender = null;
            float worst = 0f;
            foreach (Container container in SceneObjectCache.Get<Container>(1f))
            {
                Inventory inventory = container?.GetInventory();
                if (inventory == null || !s.IsUsableSettlementStorage(container)) continue;
                foreach (ItemDrop.ItemData item in inventory.GetAllItems())
                {
                    if (!Worn(item) || PutOff(container, item)) continue;
                    // Broken items score 2, above any partial wear; example: 30 of 100 scores 0.7.
                    float wear = item.m_durability <= 0f ? 2f : 1f - item.m_durability / Mathf.Max(1f, item.GetMaxDurability());
                    // Items no worse than the current pick are skipped before the station lookup.
                    if (wear <= worst) continue;
                    if (stations == null) stations = OurStations(s);
                    CraftingStation station = MenderFor(s, stations, item);
                    if (station == null) continue;
                    from = container;
                    worn = item;
                    mender = station;
                    worst = wear;
                }
            }
            if (worn == null) return false;
            ZNetView claim = mender.GetComponentInParent<ZNetView>();
            if (claim == null || !StationClaim.Take(claim, s.PersistentId, ClaimSeconds)) return false;
            _claimHeld = claim;
            _claimant = s.PersistentId;
            _mendFrom = from;
            _mendTarget = worn;
            _mending = null;
            _mendAt = mender;
            _errandSince = Time.time;
            _mendTickedAt = 0f;
            _mendBlockedSince = 0f;
            _mendDone = false;
            _mendGaveUp = null;
            _mendUnreachable = false;
            _mendPutOffWanted = false;
            _carryBackWhy = null;
            _workDoneAt = 0f;
            Diagnostics.Log($"Innangard[smith]: {s.PanelName} will mend {worn.m_shared.m_name} ({worn.m_durability:0}/{worn.GetMaxDurability():0}) from {from.name} at {mender.m_name}");
            return true;
        }

        /// <summary>
        /// Same choice rule as NearestFor, workplace first and then distance, but for stations that
        /// can mend the item.
        /// </summary>
        private static CraftingStation MenderFor(SettlerController s, List<CraftingStation> stations, ItemDrop.ItemData item)
        {
            CraftingStation nearest = null;
            float nearestDistance = float.MaxValue;
            bool nearestInPlace = false;
            Workplaces.Place place = Workplaces.Of(s, SettlerRole.Smith);
            foreach (CraftingStation station in stations)
            {
                if (!SettlerController.StationMends(station, item) || !Usable(station)
                    || s.IsSetAside(station.gameObject.GetInstanceID()))
                    continue;
                ZNetView view = station.GetComponentInParent<ZNetView>();
                if (view == null || !StationClaim.IsFree(view, s.PersistentId)) continue;
                float distance = Vector3.Distance(s.Position, station.transform.position);
                bool inPlace = place != null && place.Has(station);
                if (nearest != null && inPlace != nearestInPlace ? inPlace : distance < nearestDistance)
                {
                    nearestDistance = distance;
                    nearest = station;
                    nearestInPlace = inPlace;
                }
            }
            return nearest;
        }

        /// <summary>
        /// Runs one tick of a mend errand. Returns true while working and false once mended or
        /// given up, with the reason stored by GiveUpMend; the caller then calls EndMend.
        /// </summary>
        private bool PursueMend(SettlerController s)
        {
            if (_mendTickedAt > 0f && Time.time - _mendTickedAt > 3f)
                _errandSince += Time.time - _mendTickedAt;
            _mendTickedAt = Time.time;
            // Unity's null check here also catches a destroyed station.
            if (!_mendAt || !_mendAt.gameObject.activeInHierarchy)
            {
                _returnTo = null;
                return GiveUpMend("the station is gone", true);
            }
            if (s.Inv == null) return GiveUpMend("no pack", false);
            if (_mending == null && !_mendFrom) return GiveUpMend("the chest it was in is gone", false);
            // Put-off is requested, and the item counts as unreachable only if it was already
            // carried.
            if (Time.time - _errandSince > MendGiveUpAfter)
            {
                return GiveUpMend(!Diagnostics.Enabled ? null
                    : _mending == null
                        ? string.Format("{0:0}s without getting it out of {1}", MendGiveUpAfter, _mendFrom.name)
                        : string.Format("{0:0}s without getting to the {1} ({2:0.0}m off)", MendGiveUpAfter, _mendAt.m_name, s.DistanceTo(_mendAt.transform.position)),
                    true, _mending != null);
            }
            // Keeps the station claimed while the errand runs.
            if (_claimHeld != null) StationClaim.Renew(_claimHeld, _claimant, ClaimSeconds);

            // First stage: fetch the item from its chest.
            if (_mending == null)
            {
                Inventory chestInventory = _mendFrom.GetInventory();
                if (chestInventory == null || _mendTarget == null || !chestInventory.ContainsItem(_mendTarget) || !Worn(_mendTarget))
                    return GiveUpMend("it is no longer in the chest to be mended", false);
                if (!s.CanReachStorage(_mendFrom.gameObject))
                {
                    s.ApproachStorage(_mendFrom.gameObject, true);
                    // A blocked path is tolerated for MendBlockedGrace before giving up.
                    if (BlockedLongEnough(s))
                    {
                        _surveyAt = Time.time + BlockedPause;
                        return GiveUpMend(Diagnostics.Enabled ? string.Format("no way to {0} for {1:0}s", _mendFrom.name, MendBlockedGrace) : null, true);
                    }
                    s.SetStatus("$inn_doing_smith_fetch_mend");
                    return true;
                }
                _mendBlockedSince = 0f;
                s.Hold();
                // Without network ownership of the chest nothing is moved; it tries again next
                // tick.
                if (_mendFrom.m_nview == null || !Ownership.Take(_mendFrom.m_nview)) return true;
                // The copy goes into the pack first, and the original leaves the chest only once
                // the pack has taken it.
                ItemDrop.ItemData copy = _mendTarget.Clone();
                copy.m_equipped = false;
                SettlerController.MarkAsCargoToStore(copy);
                if (!s.Inv.AddItem(copy) || !s.Inv.ContainsItem(copy))
                {
                    _idle = "$inn_doing_smith_pack_full";
                    return GiveUpMend("the pack would not take it", false);
                }
                chestInventory.RemoveItem(_mendTarget);
                chestInventory.Changed(false, false);
                s.Inv.Changed(false, false);
                _mending = copy;
                // The item returns to the chest it came from, and the mend stage gets its own
                // MendGiveUpAfter window.
                _returnTo = _mendFrom;
                _errandSince = Time.time;
                s.SetStatus("$inn_doing_smith_fetch_mend");
                return true;
            }

            // Second stage: take the carried item to the station and mend it.
            if (!s.Inv.ContainsItem(_mending)) return GiveUpMend("it is no longer in the pack", false);
            if (!s.CanReachStation(_mendAt.gameObject, StationReach))
            {
                s.ApproachStation(_mendAt.gameObject, StationReach, true);
                if (BlockedLongEnough(s))
                {
                    s.StationOutOfReach(_mendAt);
                    _surveyAt = Time.time + BlockedPause;
                    return GiveUpMend(Diagnostics.Enabled
                        ? string.Format("no way to the {0} ({1:0.0}m off) for {2:0}s", _mendAt.m_name, s.DistanceTo(_mendAt.transform.position), MendBlockedGrace)
                        : null, true, true);
                }
                s.SetStatus(string.Format(Localization.instance.Localize("$inn_doing_smith_walk"), Localization.instance.Localize(_mendAt.m_name)));
                return true;
            }
            _mendBlockedSince = 0f;
            s.Hold();
            s.FaceTowards(_mendAt.transform.position);
            // The MendSeconds wait starts on the first tick at the station.
            if (_workDoneAt <= 0f) _workDoneAt = Time.time + MendSeconds;
            if (Time.time < _workDoneAt)
            {
                if (Time.time >= _nextSwing)
                {
                    _nextSwing = Time.time + SwingEvery;
                    s.PlayInteractionGesture();
                }
                s.SetStatus(string.Format(Localization.instance.Localize("$inn_doing_smith_mending"), Localization.instance.Localize(_mending.m_shared.m_name)));
                return true;
            }
            // The pack copy is restored to full durability. It is still marked as cargo, so Tick's
            // haul carries it back to _returnTo.
            _mending.m_durability = _mending.GetMaxDurability();
            s.Inv.Changed(false, false);
            s.GainWorkSkill(0.5f);
            s.Cues.Effect(_mendAt, SettlerWorkCues.Fx.RepairDone);
            if (Diagnostics.Enabled)
                Diagnostics.Log($"Innangard[smith]: {s.PanelName} mended {_mending.m_shared.m_name} at {_mendAt.m_name}");
            _mendDone = true;
            return false;
        }

        /// <summary>
        /// True once the path has stayed blocked for MendBlockedGrace; any unblocked tick resets
        /// the count.
        /// </summary>
        private bool BlockedLongEnough(SettlerController s)
        {
            if (!s.Ai.PathBlocked)
            {
                _mendBlockedSince = 0f;
                return false;
            }
            if (_mendBlockedSince <= 0f) _mendBlockedSince = Time.time;
            return Time.time - _mendBlockedSince >= MendBlockedGrace;
        }

        /// <summary>
        /// Records why the mend ended and always returns false, so callers can return its result
        /// directly.
        /// </summary>
        private bool GiveUpMend(string why, bool putOff, bool unreachable = false)
        {
            _mendGaveUp = why;
            _mendPutOffWanted = putOff;
            _mendUnreachable = unreachable;
            return false;
        }

        /// <summary>
        /// The finally block clears the mend flags and calls Abandon even if the report throws, so
        /// a broken report cannot leave a mend open.
        /// </summary>
        private void EndMend(SettlerController s)
        {
            try
            {
                ReportMendEnd(s);
            }
            finally
            {
                _mendDone = false;
                _mendGaveUp = null;
                _mendUnreachable = false;
                _mendPutOffWanted = false;
                _mendTickedAt = 0f;
                Abandon();
            }
        }

        /// <summary>
        /// Updates the put-off record and, if the unmended item is still carried, sets a status
        /// explaining why it is going back.
        /// </summary>
        private void ReportMendEnd(SettlerController s)
        {
            string key = PutOffKey(_mendFrom, _mending ?? _mendTarget);
            if (_mendDone)
            {
                if (key != null) _mendPutOff.Remove(key);
                return;
            }
            // Unity's null check turns a destroyed return chest into a real null.
            if (!_returnTo) _returnTo = null;
            bool stationThere = _mendAt;
            ItemDrop.ItemData item = _mending ?? _mendTarget;
            string itemName = item?.m_shared?.m_name;
            bool carried = _mending != null && s.Inv != null && s.Inv.ContainsItem(_mending);
            float putOffFor = 0f;
            if (_mendPutOffWanted && key != null)
            {
                int steps = _mendPutOff.TryGetValue(key, out var entry) ? entry.steps + 1 : 1;
                // Successive give-ups wait 120, 600 and then 1800 s, and stay at 1800; a
                // successful mend clears the count.
                putOffFor = MendPutOffSteps[Mathf.Min(steps, MendPutOffSteps.Length) - 1];
                _mendPutOff[key] = (Time.time + putOffFor, steps);
            }
            if (Diagnostics.Enabled)
            {
                Diagnostics.Log("Innangard[smith]: " + s.PanelName + " gave up mending " + (itemName ?? "a thing")
                    + (stationThere ? " at " + _mendAt.m_name : string.Empty)
                    + " - " + (_mendGaveUp ?? "the errand ended") + "; "
                    + (carried ? "taking it back to " + (_returnTo ? _returnTo.name : "the chest that takes it") + " unmended" : "nothing carried")
                    + (putOffFor > 0f ? string.Format("; left alone for {0:0}s", putOffFor) : string.Empty));
            }
            if (carried && itemName != null)
            {
                string localized = Localization.instance.Localize(itemName);
                _carryBackWhy = _mendUnreachable && stationThere
                    ? string.Format(Localization.instance.Localize("$inn_status_smith_cannot_reach_mend"), Localization.instance.Localize(_mendAt.m_name), localized)
                    : string.Format(Localization.instance.Localize("$inn_status_smith_mend_given_up"), localized);
                s.SetStatus(_carryBackWhy);
            }
        }

        /// <summary>
        /// The key is the item's display name only, so a put-off covers every item of that name in
        /// every chest and pack.
        /// </summary>
        private static string PutOffKey(Container from, ItemDrop.ItemData item)
        {
            return item?.m_shared?.m_name;
        }

        /// <summary>
        /// True while the item's name is within a put-off window.
        /// </summary>
        private bool PutOff(Container from, ItemDrop.ItemData item)
        {
            string key = PutOffKey(from, item);
            return key != null && _mendPutOff.TryGetValue(key, out var entry) && Time.time < entry.until;
        }

        /// <summary>
        /// Runs one tick of a craft or cooking errand. Returns true while working and false when
        /// done, timed out, short or blocked; the caller then calls Abandon.
        /// </summary>
        private bool Pursue(SettlerController s, Container chest)
        {
            if (_station == null || !_station.gameObject.activeInHierarchy || Time.time - _errandSince > GiveUpAfter) return false;
            if (_claimHeld != null) StationClaim.Renew(_claimHeld, _claimant, ClaimSeconds);

            foreach (Piece.Requirement need in Needs(_recipe))
            {
                string name = need.m_resItem.m_itemData.m_shared.m_name;
                int perBatch = need.GetAmount(1);
                // Ingredients are gathered for all remaining batches at once.
                int wanted = perBatch * Mathf.Max(1, _batchLeft);
                int carried = s.InventoryItemCount(name);
                if (carried >= wanted) continue;
                Container supply = SettlementStorage.FindSupply(s, chest, name);
                if (supply == null)
                {
                    // With no chest left to supply it, the batch count shrinks to what the carried
                    // amount covers; example: 7 carried at 3 per batch gives 2 batches.
                    if (carried >= perBatch)
                    {
                        _batchLeft = carried / perBatch;
                        continue;
                    }
                    _idle = "Short of " + Localization.instance.Localize(name);
                    return false;
                }
                if (!s.CanReachStorage(supply.gameObject))
                {
                    s.ApproachStorage(supply.gameObject, true);
                    if (s.Ai.PathBlocked)
                    {
                        _surveyAt = Time.time + BlockedPause;
                        return false;
                    }
                    s.SetStatus("$inn_doing_smith_fetch");
                    return true;
                }
                s.Hold();
                // Withdrawing nothing is treated like having no supply.
                if (s.WithdrawAvailableFromStorage(supply, name, wanted - carried, false, null, 0) <= 0)
                {
                    if (carried >= perBatch)
                    {
                        _batchLeft = carried / perBatch;
                        continue;
                    }
                    _idle = "Short of " + Localization.instance.Localize(name);
                    return false;
                }
                s.SetStatus("$inn_doing_smith_fetch");
                return true;
            }

            // With every ingredient in the pack, it walks to the station.
            if (!s.CanReachStation(_station.gameObject, StationReach))
            {
                s.ApproachStation(_station.gameObject, StationReach, true);
                if (s.Ai.PathBlocked)
                {
                    s.StationOutOfReach(_station);
                    _surveyAt = Time.time + BlockedPause;
                    return false;
                }
                s.SetStatus(string.Format(Localization.instance.Localize("$inn_doing_smith_walk"), Localization.instance.Localize(_station.m_name)));
                return true;
            }
            s.Hold();
            s.FaceTowards(_station.transform.position);
            // The craft timer and start effect begin on the first tick at the station.
            if (_workDoneAt <= 0f)
            {
                _workDoneAt = Time.time + CraftSeconds;
                s.Cues.Effect(_station, SettlerWorkCues.Fx.CraftBegin);
            }
            if (Time.time < _workDoneAt)
            {
                if (Time.time >= _nextSwing)
                {
                    _nextSwing = Time.time + SwingEvery;
                    s.PlayInteractionGesture();
                }
                s.SetStatus(string.Format(Localization.instance.Localize("$inn_doing_smith_making"), Localization.instance.Localize(_recipe.m_item.m_itemData.m_shared.m_name)));
                return true;
            }
            if (Make(s))
            {
                s.Cues.Effect(_station, SettlerWorkCues.Fx.CraftDone);
                s.Cues.Line(_kitchen ? SettlerRole.Cook : SettlerRole.Smith, "a piece made");
            }
            // A batch is counted as spent whether or not Make succeeded.
            _batchLeft--;
            // Another batch starts at once if the pack still holds one batch's ingredients, with a
            // fresh timer and a fresh GiveUpAfter window.
            if (_batchLeft > 0 && CanMakeOneFromPack(s))
            {
                _workDoneAt = 0f;
                _errandSince = Time.time;
                return true;
            }
            _batchLeft = 0;
            return false;
        }

        /// <summary>
        /// Counts, by item name, loads carried by settlers of the same settlement plus what other
        /// smiths registered in Making for that settlement will still make. The calling job is left
        /// out.
        /// </summary>
        private static Dictionary<string, int> OnTheWay(SettlerController s, Frithstone stone, SmithJob me)
        {
            var coming = new Dictionary<string, int>(StringComparer.Ordinal);
            foreach (SettlerController other in SettlerController.Instances)
            {
                if (other == null || !other.IsValidSettler || other.Inv == null
                    || Frithstone.FindFor(other.Home, other.SettlementOwnerId) != stone)
                    continue;
                foreach (ItemDrop.ItemData item in other.Inv.GetAllItems())
                {
                    if (item?.m_shared == null || item.m_stack <= 0 || !SettlerController.IsLoad(item)) continue;
                    coming.TryGetValue(item.m_shared.m_name, out int count);
                    coming[item.m_shared.m_name] = count + item.m_stack;
                }
            }
            foreach (SmithJob job in Making)
            {
                if (job == me || job._recipe == null || job._forStone != stone || job._batchLeft <= 0) continue;
                string made = job._recipe.m_item.m_itemData.m_shared.m_name;
                coming.TryGetValue(made, out int count);
                // Example: 2 batches left of a recipe making 20 count as 40 on the way.
                coming[made] = count + job._batchLeft * Mathf.Max(1, job._recipe.m_amount);
            }
            return coming;
        }

        /// <summary>
        /// Batches needed for unitsWanted, clamped to 1 to MostPerBatch, then cut to what spendable
        /// chest stock plus the pack can cover. It never returns less than 1. Example: 50 wanted at
        /// 20 per batch gives ceil(2.5) = 3; an ingredient with 5 available at 2 per batch cuts it
        /// to 2.
        /// </summary>
        private static int BatchFor(SettlerController s, Recipe recipe, int unitsWanted)
        {
            int perBatch = Mathf.Max(1, recipe.m_amount);
            int batches = Mathf.Clamp(Mathf.CeilToInt((float)Mathf.Max(1, unitsWanted) / perBatch), 1, MostPerBatch);
            foreach (Piece.Requirement need in Needs(recipe))
            {
                string name = need.m_resItem.m_itemData.m_shared.m_name;
                int amount = need.GetAmount(1);
                int available = Spendable(s, name) + s.InventoryItemCount(name);
                batches = Mathf.Min(batches, Mathf.Max(1, available / amount));
            }
            return batches;
        }

        /// <summary>
        /// True when the pack has a free slot and holds one batch's ingredients.
        /// </summary>
        private bool CanMakeOneFromPack(SettlerController s)
        {
            if (_recipe == null || s.Inv == null || s.Inv.GetEmptySlots() <= 0) return false;
            foreach (Piece.Requirement need in Needs(_recipe))
            {
                if (s.InventoryItemCount(need.m_resItem.m_itemData.m_shared.m_name) < need.GetAmount(1)) return false;
            }
            return true;
        }

        /// <summary>
        /// Consumes one batch's ingredients from the pack and adds the product there. Returns false
        /// if the pack is full or an ingredient is missing.
        /// </summary>
        private bool Make(SettlerController s)
        {
            Inventory pack = s.Inv;
            if (pack == null || pack.GetEmptySlots() <= 0 || !pack.CanAddItem(_recipe.m_item.gameObject, _recipe.m_amount))
            {
                _idle = "$inn_doing_smith_pack_full";
                return false;
            }
            string made = _recipe.m_item.m_itemData.m_shared.m_name;
            // Every ingredient is checked before any is consumed, so a failed check takes nothing.
            foreach (Piece.Requirement need in Needs(_recipe))
            {
                if (s.InventoryItemCount(need.m_resItem.m_itemData.m_shared.m_name) < need.GetAmount(1)) return false;
            }
            bool pickedUp = false;
            foreach (Piece.Requirement need in Needs(_recipe))
            {
                string name = need.m_resItem.m_itemData.m_shared.m_name;
                // Consumes one unit per call, noting whether any consumed unit was a picked-up
                // item, for the product's flag.
                for (int left = need.GetAmount(1); left > 0; left--)
                {
                    s.ConsumeInventoryItem(name, out bool wasPickedUp);
                    pickedUp |= wasPickedUp;
                }
            }
            ItemDrop.ItemData product = pack.AddItem(_recipe.m_item.gameObject.name, _recipe.m_amount, 1, 0, 0L, s.PanelName,
                new Vector2i(-1, -1), pickedUp, true, false);
            if (product == null)
            {
                Diagnostics.Log($"Innangard[smith]: {s.PanelName} spent the materials for {made} and the pack would not take it");
                return false;
            }
            // The product is marked as cargo so Tick's haul takes it to a chest.
            SettlerController.MarkAsCargoToStore(product);
            s.GainWorkSkill(1f);
            // Stock counts are invalidated after materials leave the pack.
            SettlementStock.Invalidate(s);
            Diagnostics.Log($"Innangard[smith]: {s.PanelName} made {_recipe.m_amount} x {made}");
            return true;
        }

        /// <summary>
        /// Walks to the chest and deposits carried cargo. Returns true while hauling takes the
        /// tick, and false when blocked or when a chest other than the return chest refuses.
        /// </summary>
        private bool PutTheLoadDown(SettlerController s, Container chest)
        {
            if (!s.CanReachStorage(chest.gameObject))
            {
                s.ApproachStorage(chest.gameObject, true);
                if (s.Ai.PathBlocked)
                {
                    // With the way blocked hauling waits BlockedPause and the tick goes on to
                    // other work.
                    s.Hold();
                    _haulPausedUntil = Time.time + BlockedPause;
                    s.SetStatus("$inn_doing_chest_out_of_reach");
                    return false;
                }
                s.SetStatus("$inn_doing_smith_deposit");
                return true;
            }
            s.Hold();
            if (!s.DepositFarmCargo(chest))
            {
                // When the return chest refuses, it is forgotten and the next tick tries the
                // fallback chests without pausing.
                if (chest == _returnTo)
                {
                    _returnTo = null;
                    return true;
                }
                _haulPausedUntil = Time.time + FullChestBackoff;
                s.SetStatus("$inn_status_smith_storage_full");
                return false;
            }
            // A successful deposit changes the stock, so counts are invalidated.
            SettlementStock.Invalidate(s);
            s.SetStatus("$inn_doing_smith_deposit");
            return true;
        }

        /// <summary>
        /// Ends any errand: removes the job from Making, releases the claim and clears the recipe,
        /// station, timer and mend references. The mend flags are cleared by EndMend.
        /// </summary>
        private void Abandon()
        {
            Making.Remove(this);
            if (_claimHeld != null)
            {
                StationClaim.Release(_claimHeld, _claimant);
                _claimHeld = null;
            }
            _recipe = null;
            _station = null;
            _workDoneAt = 0f;
            _mendFrom = null;
            _mendTarget = null;
            _mending = null;
            _mendAt = null;
        }

        /// <summary>
        /// Put-off delays in seconds for the first, second and third or later give-up.
        /// </summary>
        private static readonly float[] MendPutOffSteps = { 120f, 600f, 1800f };
        /// <summary>
        /// Prefab names of the only armour ArmourForTheBare will make.
        /// </summary>
        private static readonly string[] PlainArmour = { "ArmorLeatherChest", "ArmorLeatherLegs", "HelmetLeather", "ArmorRagsChest", "ArmorRagsLegs" };
        /// <summary>
        /// Shared by all jobs: first followable recipe per item display name, filled by Primary.
        /// </summary>
        private static readonly Dictionary<string, Recipe> PrimaryRecipes = new Dictionary<string, Recipe>(StringComparer.Ordinal);
        /// <summary>
        /// -1 forces the first Primary call to build the cache.
        /// </summary>
        private static int _primaryCount = -1;
        /// <summary>
        /// Jobs with an open craft errand, read by OnTheWay in every smith's survey.
        /// </summary>
        private static readonly HashSet<SmithJob> Making = new HashSet<SmithJob>();
    }
}
