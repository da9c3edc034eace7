/*
 * A settler job, run through Tick for the smith or KitchenTick for the cook, that either continues
 * the errand in progress or, when its survey timer is due, looks for new work. For the smith that
 * work is mending worn chest gear or crafting. For the cook it is cooking a dish or lighting a pot
 * fire. A chosen recipe or mend holds a StationClaim taken with the settler's PersistentId, and
 * Pursue or PursueMend renews the claim on each call. Abandon releases the claim and clears the
 * errand fields. Crafted products and fetched gear are marked as cargo in the pack, and
 * PutTheLoadDown carries them to a chest.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Innangard.Jobs
{
    // Crafts for the settlement at its own stations with settlement stock: arrows for the archers first,
    // plain armour for residents with nothing worn in a place, then whatever a production target is short
    // of. Worn gear found in the settlement's chests is carried to a station, mended and taken back. The
    // kitchen variant cooks dishes for the larder instead. A station is held with a claim while in use.
    internal sealed class SmithJob : ISettlerJob
    {
        /// <summary>
        /// Seconds between smith surveys in Tick; _surveyAt is moved forward by this each time a
        /// survey runs.
        /// </summary>
        private const float SurveyEvery = 3f;
        /// <summary>
        /// Reach passed to CanReachStation and ApproachStation, both for crafting stations and for
        /// the fire under a cooking pot.
        /// </summary>
        private const float StationReach = 2.8f;
        /// <summary>
        /// Claim length given to StationClaim.Take and Renew. Pursue and PursueMend renew it on
        /// every call, so it lasts as long as the errand is being worked.
        /// </summary>
        private const float ClaimSeconds = 30f;
        /// <summary>
        /// Seconds spent at the station for each batch before Make is called.
        /// </summary>
        private const float CraftSeconds = 6f;
        /// <summary>
        /// Interval between work gestures while crafting or mending.
        /// </summary>
        private const float SwingEvery = 1.5f;
        /// <summary>
        /// How long hauling waits after a chest refused the pack's cargo.
        /// </summary>
        private const float FullChestBackoff = 30f;
        /// <summary>
        /// Limit on an errand measured from _errandSince, and on pot-fire tending measured from
        /// _potFireSince. It is also the interval between repeated diagnostics reports.
        /// </summary>
        private const float GiveUpAfter = 120f;

        // How long to wait before trying again after a path turned out to be blocked.
        private const float BlockedPause = 8f;

        /// <summary>
        /// Used for both the chest-gear mend in PursueMend and the settler's own tool repair in
        /// MendOwnTools.
        /// </summary>
        private const float MendSeconds = 4f;

        // Worn gear taken out of a chest to be mended.
        private Container _mendFrom;
        /// <summary>
        /// The worn item as it lies in the chest. _mending below stays null until a clone has been
        /// moved into the pack, and PursueMend picks its phase from that null.
        /// </summary>
        private ItemDrop.ItemData _mendTarget;
        private ItemDrop.ItemData _mending;
        /// <summary>
        /// Non-null while a mend errand is active; Tick checks it before anything else except the
        /// settler's own tools.
        /// </summary>
        private CraftingStation _mendAt;

        // Where mended gear was taken from, so it goes back to the same chest.
        private Container _returnTo;
        // Names of every arrow item, gathered once.
        private static List<string> _arrowNames;

        /// <summary>
        /// Non-null while a crafting or cooking errand is active. Both tick methods resume it
        /// through Pursue.
        /// </summary>
        private Recipe _recipe;
        private CraftingStation _station;
        /// <summary>
        /// The claimed station's view and the id the claim was taken with. Abandon releases with
        /// the same pair, so they are always set together.
        /// </summary>
        private ZNetView _claimHeld;
        private ZDOID _claimant;
        /// <summary>
        /// Time of the next survey. Blocked paths also push it out by BlockedPause, which keeps a
        /// new survey from choosing the same unreachable target at once.
        /// </summary>
        private float _surveyAt;
        /// <summary>
        /// Start of the current errand for the GiveUpAfter check. Pursue resets it after each
        /// finished batch.
        /// </summary>
        private float _errandSince;
        /// <summary>
        /// Zero means the work timer has not started. The first call in reach of the station sets
        /// it to now plus CraftSeconds or MendSeconds.
        /// </summary>
        private float _workDoneAt;
        /// <summary>
        /// Shared pacing stamp for gestures while crafting and mending, and for the 0.6 second gap
        /// between fuel pieces in TendPotFire.
        /// </summary>
        private float _nextSwing;
        /// <summary>
        /// Hauling is skipped until this time after a blocked path or a full chest.
        /// </summary>
        private float _haulPausedUntil;
        /// <summary>
        /// Zero means the own-tool repair timer has not started.
        /// </summary>
        private float _ownRepairDoneAt;
        private float _ownRepairPausedUntil;

        /// <summary>
        /// Picks the cook variant. KitchenTick does nothing without it, and Tick skips the arrow
        /// tidy-up when it is set.
        /// </summary>
        private readonly bool _kitchen;
        // Eight portions of a kind is a decent store; past that the cook makes something the larder has not got.
        private const int DishesOfAKind = 8;
        private const float KitchenSurveyEvery = 10f;
        /// <summary>
        /// Throttles kitchen diagnostics to one report per GiveUpAfter seconds.
        /// </summary>
        private float _nextKitchenReport;

        // The fire under a cooking station that has to be lit before anything can be cooked there.
        private Fireplace _potFire;
        private string _potFuel;
        /// <summary>
        /// Fuel pieces still to put in the fire; each piece added lowers it, and tending ends at
        /// zero.
        /// </summary>
        private int _potFuelWanted;
        private float _potFireSince;

        /// <summary>
        /// Throttles the smith's survey report to one per GiveUpAfter seconds.
        /// </summary>
        private float _nextSmithReport;

        // Score of plain armour for a resident with nothing worn in that place.
        private const float BareScore = 1.5f;
        // Why no plain armour could be made on the last survey, for the diagnostics line.
        private static string LastClothesNote;
        /// <summary>
        /// Batches left in the current recipe errand. Pursue multiplies it by each ingredient's
        /// amount to know how much to gather.
        /// </summary>
        private int _batchLeft;
        /// <summary>
        /// Upper bound BatchFor puts on one errand's batches.
        /// </summary>
        private const int MostPerBatch = 6;

        /// <summary>
        /// Both variants report the Smith role.
        /// </summary>
        public SettlerRole Role
        {
            get { return SettlerRole.Smith; }
        }

        /// <summary>
        /// The plain constructor builds the smith variant, not the kitchen one.
        /// </summary>
        internal SmithJob()
            : this(false)
        {
        }

        /// <summary>
        /// Status key or text shown while passing the time. Survey, Pursue, PursueMend and Make
        /// overwrite it with the latest reason, and it keeps that reason until something else
        /// replaces it.
        /// </summary>
        private string _idle = "$inn_doing_smith_no_targets";

        internal SmithJob(bool kitchen)
        {
            _kitchen = kitchen;
        }

        /// <summary>
        /// True while a dish is being cooked or a pot fire is being tended.
        /// </summary>
        internal bool KitchenBusy
        {
            get { return _kitchen && (_recipe != null || _potFire != null); }
        }

        /// <summary>
        /// Returns true when it did kitchen work this call and false when the caller should do
        /// something else. Fire tending comes first, then an ongoing dish, then a survey on its own
        /// timer. When a survey starts a pot fire rather than a dish it returns false, and tending
        /// begins on the next call through _potFire.
        /// </summary>
        internal bool KitchenTick(SettlerController s)
        {
            if (!_kitchen)
            {
                return false;
            }
            // The first intake storage, or the settlement's general storage, is the starting point
            // FindSupply searches from.
            Container chest = s.ResolveIntakeStorages().FirstOrDefault() ?? s.ResolveStorage();
            if (chest == null)
            {
                Abandon();
                return false;
            }

            // Once TendPotFire returns false the fire errand is over, whether the fire was lit,
            // fuel ran out or time ran out, so the fire is forgotten.
            if (_potFire != null)
            {
                s.Seats.StopWaitingSit();
                if (TendPotFire(s, chest))
                {
                    return true;
                }

                _potFire = null;
            }

            // A dish errand that can no longer be pursued is abandoned, which also releases its
            // station claim.
            if (_recipe != null)
            {
                s.Seats.StopWaitingSit();
                if (Pursue(s, chest))
                {
                    return true;
                }

                Abandon();
            }

            // Set only when the survey claimed a station for a dish; a started pot fire leaves it
            // false.
            bool pickedSomethingElse = false;
            if (Time.time >= _surveyAt)
            {
                _surveyAt = Time.time + KitchenSurveyEvery;
                pickedSomethingElse = SurveyKitchen(s);
            }

            if (!pickedSomethingElse)
            {
                return false;
            }

            // A newly chosen dish is started in the same call rather than waiting for the next
            // tick.
            s.Seats.StopWaitingSit();
            if (Pursue(s, chest))
            {
                return true;
            }

            Abandon();
            return false;
        }

        /// <summary>
        /// A dish is a consumable that gives food, stamina or eitr and needs at least two different
        /// ingredients. For example, a recipe needing three of one item counts one kind and is
        /// rejected.
        /// </summary>
        private static bool IsDish(Recipe recipe)
        {
            ItemDrop.ItemData meal = recipe.m_item.m_itemData;
            if (meal?.m_shared == null || meal.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Consumable
                || (meal.m_shared.m_food <= 0f && meal.m_shared.m_foodStamina <= 0f && meal.m_shared.m_foodEitr <= 0f))
            {
                return false;
            }

            // A dish of one thing is not cooking.
            return Needs(recipe).Select(n => n.m_resItem.m_itemData.m_shared.m_name).Distinct().Count() >= 2;
        }

        // Would taking these ingredients out drop one of them below the seed the fields keep back.
        private static bool EatsTheSeed(SettlerController s, Recipe recipe)
        {
            foreach (Piece.Requirement need in Needs(recipe))
            {
                string name = need.m_resItem.m_itemData.m_shared.m_name;
                int floor = SettlerMeals.SeedFloor(s, name);
                // A negative floor means no seed is held back for that item. Example: stock 5,
                // recipe needs 2 and the floor is 4, so 5 - 2 = 3 is below 4 and the dish is
                // skipped. Only settlement stock is counted here, not the pack.
                if (floor >= 0 && SettlementStock.Count(s, name) - need.GetAmount(1) < floor)
                {
                    return true;
                }
            }
            return false;
        }

        // Picks the dish the larder is shortest of, or lights the fire under a cold pot, or says why not.
        private bool SurveyKitchen(SettlerController s)
        {
            Frithstone stone = Frithstone.FindFor(s.Home, s.SettlementOwnerId);
            // Known is -1 when there is no stone, so the report tells that apart from a stone with
            // no recipes.
            int known = stone != null ? SettlementRecipes.Known(stone).Count : -1;
            List<CraftingStation> stations = stone != null ? OurStations(s) : new List<CraftingStation>();
            if (stone == null || ObjectDB.instance == null || known == 0 || stations.Count == 0)
            {
                if (Diagnostics.Enabled && Time.time >= _nextKitchenReport)
                {
                    _nextKitchenReport = Time.time + GiveUpAfter;
                    Diagnostics.Log("Innangard[cook]: " + s.PanelName + " cannot cook dishes - stone "
                        + (stone != null ? "found" : "missing") + ", "
                        + string.Format("{0} recipe(s) known, {1} station(s)", known, stations.Count));
                }
                return false;
            }

            Recipe best = null;
            CraftingStation bestAt = null;
            // Starting at the float minimum lets any dish that passes the filters become the first
            // choice.
            float bestScore = float.MinValue;
            int dishes = 0;
            string firstShort = null;
            int enough = 0;
            int noStation = 0;
            int seedEaters = 0;
            string noStationName = null;
            foreach (Recipe recipe in ObjectDB.instance.m_recipes)
            {
                if (!Craftable(recipe) || !IsDish(recipe) || !SettlementRecipes.Unlocked(stone, recipe))
                {
                    continue;
                }
                dishes++;
                string name = recipe.m_item.m_itemData.m_shared.m_name;
                int held = SettlementStock.Count(s, name);
                // When a production target exists for the dish, its shortfall decides whether
                // there is enough. Otherwise holding DishesOfAKind portions counts as enough.
                if (SettlementProduction.TargetFor(s, name) != -1
                    ? SettlementProduction.Shortfall(s, name) <= 0
                    : held >= DishesOfAKind)
                {
                    enough++;
                    continue;
                }
                // NearestFor only returns a free, usable station of high enough level. A miss
                // counts as no station, and the first station name missed is kept for the cold-pot
                // check below.
                CraftingStation at = NearestFor(s, stations, recipe);
                if (at == null)
                {
                    noStation++;
                    if (noStationName == null)
                    {
                        noStationName = recipe.m_craftingStation?.m_name;
                    }
                    continue;
                }
                string lacking = Lacking(s, recipe);
                if (lacking != null)
                {
                    if (firstShort == null)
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
                int kinds = Needs(recipe).Select(n => n.m_resItem.m_itemData.m_shared.m_name).Distinct().Count();
                // Scarcity plus a bonus for variety. Example: 2 held and 3 ingredient kinds gives
                // (8 - 2) / 8 + 0.45 = 1.2. With 10 held under a production target the first term
                // is capped to 0, leaving only the 0.15 per kind.
                float score = (DishesOfAKind - Mathf.Min(held, DishesOfAKind)) / (float)DishesOfAKind + 0.15f * kinds;
                if (score > bestScore)
                {
                    best = recipe;
                    bestAt = at;
                    bestScore = score;
                }
            }

            string why = null;
            // Only when nothing was cookable and at least one dish lacked a station, the cold pots
            // of the first missing station name are checked for a fire to light.
            if (best == null && noStation > 0)
            {
                foreach (CraftingStation pot in stations.Where(st => st.m_name == noStationName && st.m_craftRequireFire && !st.m_haveFire))
                {
                    Fireplace fire = FireUnder(pot);
                    if (fire == null)
                    {
                        why = string.Format("no fire built under the {0} at {1:0},{2:0}", pot.m_name, pot.transform.position.x, pot.transform.position.z);
                    }
                    else
                    {
                        // The first fire that can be started ends the survey. Pots whose fire
                        // cannot be fed only update the reason, so the reason describes the last
                        // pot checked.
                        if (StartPotFire(s, fire))
                        {
                            // The fire errand is now set in _potFire; returning false keeps
                            // KitchenTick from treating this as a dish choice.
                            return false;
                        }
                        why = "the fire under the " + pot.m_name + " needs "
                            + (fire.m_fuelItem?.m_itemData?.m_shared?.m_name ?? "fuel") + " and none is in the chests";
                    }
                }
            }

            if (best == null)
            {
                // Both reports share one timer. The reason line is logged before the second block
                // moves the timer, so both lines come out in the same call.
                if (Diagnostics.Enabled && Time.time >= _nextKitchenReport && why != null)
                {
                    Diagnostics.Log("Innangard[cook]: " + s.PanelName + " cannot cook dishes yet - " + why);
                }
                if (Diagnostics.Enabled && Time.time >= _nextKitchenReport)
                {
                    _nextKitchenReport = Time.time + GiveUpAfter;
                    Diagnostics.Log(string.Format("Innangard[cook]: {0} has no dish to make - {1} dish recipe(s) known: ", s.PanelName, dishes)
                        + string.Format("{0} enough in the larder, {1} no free usable station{2}, ", enough, noStation,
                            noStationName != null ? " (" + noStationName + ": built, roofed, fire lit?)" : string.Empty)
                        + string.Format("{0} would eat the fields' seed", seedEaters)
                        + (firstShort != null ? ", first one short of " + firstShort : string.Empty)
                        + (noStationName != null
                            ? "; " + string.Join("; ", stations
                                .Where(st => st.m_name == noStationName)
                                .Select(st => string.Format("{0} at {1:0},{2:0} level {3}, needs fire {4}, has fire {5}, ",
                                        st.m_name, st.transform.position.x, st.transform.position.z, st.GetLevel(true), st.m_craftRequireFire, st.m_haveFire)
                                    + string.Format("free {0}", StationClaim.IsFree(st.GetComponentInParent<ZNetView>(), s.PersistentId))))
                            : string.Empty));
                }
                return false;
            }

            // The claim sits on the station's network view. If it cannot be taken, no errand state
            // has been touched yet and the next survey tries again.
            ZNetView claim = bestAt.GetComponentInParent<ZNetView>();
            if (claim == null || !StationClaim.Take(claim, s.PersistentId, ClaimSeconds))
            {
                return false;
            }
            _claimHeld = claim;
            _claimant = s.PersistentId;
            _recipe = best;
            _station = bestAt;
            _errandSince = Time.time;
            _workDoneAt = 0f;
            string dish = best.m_item.m_itemData.m_shared.m_name;
            // Units wanted are DishesOfAKind minus what the larder holds. Example: 3 held and 1
            // portion per craft gives 5 units, which BatchFor may lower to what the ingredients
            // cover. When a target drove the choice the figure can be zero or less, and BatchFor
            // then plans one batch.
            _batchLeft = BatchFor(s, best, DishesOfAKind - SettlementStock.Count(s, dish));
            Diagnostics.Log(string.Format("Innangard[cook]: {0} will cook {1} batch(es) of {2} x {3} ", s.PanelName, _batchLeft, best.m_amount, dish)
                + string.Format("at {0} ({1} in the larder)", bestAt.m_name, SettlementStock.Count(s, dish)));
            return true;
        }

        // The nearest fuelled fireplace right below a cooking station.
        private static Fireplace FireUnder(CraftingStation pot)
        {
            Vector3 potAt = pot.transform.position;
            Fireplace nearest = null;
            float nearestDistance = float.MaxValue;
            foreach (Fireplace fire in SceneObjectCache.Get<Fireplace>(1f))
            {
                if (fire == null || fire.m_nview == null || !fire.m_nview.IsValid() || fire.m_fuelItem == null)
                {
                    continue;
                }
                Vector3 fireAt = fire.transform.position;
                float distance = Utils.DistanceXZ(fireAt, potAt);
                if (distance > 1.6f || fireAt.y > potAt.y + 0.5f || fireAt.y < potAt.y - 2.5f || distance >= nearestDistance)
                {
                    continue;
                }
                nearest = fire;
                nearestDistance = distance;
            }
            return nearest;
        }

        /// <summary>
        /// Plans how many fuel pieces to add: the free fuel room rounded down and capped at 5.
        /// Example: max fuel 10 with 7.4 in the fire gives 2. Returns false without setting
        /// anything when the fire is full or neither stock nor pack holds the fuel.
        /// </summary>
        private bool StartPotFire(SettlerController s, Fireplace fire)
        {
            string fuel = fire.m_fuelItem.m_itemData.m_shared.m_name;
            float inFire = fire.m_nview.GetZDO().GetFloat(ZDOVars.s_fuel, 0f);
            int wanted = Mathf.Clamp(Mathf.FloorToInt(fire.m_maxFuel - inFire), 0, 5);
            if (wanted <= 0 || SettlementStock.Count(s, fuel) + s.InventoryItemCount(fuel) <= 0)
            {
                return false;
            }
            _potFire = fire;
            _potFuel = fuel;
            _potFuelWanted = wanted;
            _potFireSince = Time.time;
            Diagnostics.Log(string.Format("Innangard[cook]: {0} will light the fire under the cauldron with {1} x {2}", s.PanelName, wanted, fuel));
            return true;
        }

        // Fetches fuel from storage and feeds it into the fire one piece at a time.
        private bool TendPotFire(SettlerController s, Container chest)
        {
            if (_potFire == null || _potFire.m_nview == null || !_potFire.m_nview.IsValid() || _potFuelWanted <= 0
                || Time.time - _potFireSince > GiveUpAfter)
            {
                return false;
            }

            // New fuel is fetched only when the pack has none left, up to the pieces still wanted.
            // The next call then walks to the fire.
            if (s.InventoryItemCount(_potFuel) <= 0)
            {
                Container supply = SettlementStorage.FindSupply(s, chest, _potFuel);
                if (supply == null)
                {
                    return false;
                }
                if (!s.CanReachStorage(supply.gameObject))
                {
                    s.ApproachStorage(supply.gameObject, true);
                    if (s.Ai.PathBlocked)
                    {
                        // Delays the next survey as well, so a blocked chest is not chosen again
                        // straight away.
                        _surveyAt = Time.time + BlockedPause;
                        return false;
                    }
                    s.SetStatus("$inn_doing_smith_fetch");
                    return true;
                }
                s.Hold();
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
            // Pieces go in at most one every 0.6 seconds, each removed from the pack before the
            // fire's add-fuel call is made.
            if (Time.time < _nextSwing)
            {
                return true;
            }
            _nextSwing = Time.time + 0.6f;
            if (!s.ConsumeInventoryItem(_potFuel))
            {
                return false;
            }
            _potFire.m_nview.InvokeRPC("RPC_AddFuel");
            _potFuelWanted--;
            s.PlayInteractionGesture();
            s.SetStatus("$inn_doing_cook_fuel");
            if (_potFuelWanted <= 0)
            {
                Diagnostics.Log("Innangard[cook]: " + s.PanelName + " has lit the fire under the cauldron");
                return false;
            }
            return true;
        }

        /// <summary>
        /// Clears any leftover errand and claim, and zeroes the timers so the first Tick surveys
        /// and hauls without waiting.
        /// </summary>
        public void Enter(SettlerController s)
        {
            Abandon();
            _surveyAt = 0f;
            _haulPausedUntil = 0f;
        }

        /// <summary>
        /// Leaving the job releases any held station claim through Abandon.
        /// </summary>
        public void Exit(SettlerController s)
        {
            s.Seats.StopWaitingSit();
            Abandon();
        }

        /// <summary>
        /// Priority on each call: repair own broken tools, require a chest, continue a mend, send
        /// stray arrows to storage, haul cargo, continue crafting, then survey, where mending is
        /// preferred over crafting. If none of these takes the call, the settler passes the time
        /// with the _idle status.
        /// </summary>
        public void Tick(SettlerController s)
        {
            if (s.HasBrokenTool() && MendOwnTools(s))
            {
                return;
            }

            // With no chest there is nowhere to store or fetch from, so any errand is dropped and
            // its claim released.
            Container chest = s.ResolveIntakeStorages().FirstOrDefault() ?? s.ResolveStorage();
            if (chest == null)
            {
                Abandon();
                s.Leisure.PassTheTime("$inn_doing_no_chest");
                return;
            }

            if (_mendAt != null)
            {
                s.Seats.StopWaitingSit();
                if (PursueMend(s))
                {
                    return;
                }
                Abandon();
            }

            // Arrows in the pack of a settler without a bow go to storage.
            if (!_kitchen && s.FindBow() == null && s.Inv != null)
            {
                foreach (ItemDrop.ItemData item in s.Inv.GetAllItems())
                {
                    if (item?.m_shared != null && item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Ammo)
                    {
                        SettlerController.MarkAsCargoToStore(item);
                    }
                }
            }

            // Hauling runs only while the pack holds cargo and no backoff is active. Mended gear
            // goes back to its own chest, otherwise the farm cargo storage, otherwise the resolved
            // chest.
            if (s.FarmCargoCount() > 0 && Time.time >= _haulPausedUntil)
            {
                s.Seats.StopWaitingSit();
                // A return chest that has lost its inventory or been deactivated is forgotten, so
                // the default destinations are used.
                if (_returnTo != null && (_returnTo.GetInventory() == null || !_returnTo.gameObject.activeInHierarchy))
                {
                    _returnTo = null;
                }
                if (PutTheLoadDown(s, _returnTo ?? s.ResolveFarmCargoStorage() ?? chest))
                {
                    return;
                }
            }
            else if (s.FarmCargoCount() == 0)
            {
                _returnTo = null;
            }

            if (_recipe != null)
            {
                s.Seats.StopWaitingSit();
                if (Pursue(s, chest))
                {
                    return;
                }
                Abandon();
            }

            if (Time.time >= _surveyAt)
            {
                _surveyAt = Time.time + SurveyEvery;
                // A worn item found in the chests takes this survey over crafting. Survey runs
                // only when SurveyMend finds nothing.
                if (SurveyMend(s))
                {
                    s.Seats.StopWaitingSit();
                    if (PursueMend(s))
                    {
                        return;
                    }
                    Abandon();
                }
                else if (Survey(s))
                {
                    s.Seats.StopWaitingSit();
                    if (Pursue(s, chest))
                    {
                        return;
                    }
                    Abandon();
                }
            }

            // Reached when nothing took the call; the status is the last reason recorded in _idle.
            s.Leisure.PassTheTime(_idle);
        }

        // Walks to the nearest crafting station and repairs the settler's own tools there.
        private bool MendOwnTools(SettlerController s)
        {
            if (Time.time < _ownRepairPausedUntil)
            {
                return false;
            }
            CraftingStation bench = s.FindNearestCraftingStation();
            if (bench == null)
            {
                return false;
            }
            if (!s.CanReachStation(bench.gameObject, StationReach))
            {
                s.ApproachStation(bench.gameObject, StationReach, true);
                if (s.Ai.PathBlocked)
                {
                    s.StationOutOfReach(bench);
                    _ownRepairPausedUntil = Time.time + BlockedPause;
                    return false;
                }
                // Kept at zero while walking, so the repair timer only starts once the bench is
                // reached.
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
                s.RepairAllTools(bench);
                _ownRepairDoneAt = 0f;
                _ownRepairPausedUntil = Time.time + 1f;
            }
            s.SetStatus("$inn_doing_repair");
            return true;
        }

        // Arrows for the archers, plain armour for the bare, then the production target most short.
        private bool Survey(SettlerController s)
        {
            Frithstone stone = Frithstone.FindFor(s.Home, s.SettlementOwnerId);
            if (stone == null || ObjectDB.instance == null)
            {
                // Without a stone or item database the no-chest status is shown.
                _idle = "$inn_doing_no_chest";
                return false;
            }
            HashSet<string> known = SettlementRecipes.Known(stone);
            List<CraftingStation> stations = OurStations(s);
            if (Diagnostics.Enabled && Time.time >= _nextSmithReport)
            {
                _nextSmithReport = Time.time + GiveUpAfter;
                Diagnostics.Log(string.Format("Innangard[smith]: {0} looks for work - {1} recipe(s) known, ", s.PanelName, known.Count)
                    + string.Format("{0} station(s) [{1}]; bare by place: ", stations.Count, string.Join(", ", stations.Select(st => st.m_name).Distinct()))
                    + string.Join(", ", new[] { ItemDrop.ItemData.ItemType.Helmet, ItemDrop.ItemData.ItemType.Chest, ItemDrop.ItemData.ItemType.Legs }
                        .Select(type => string.Format("{0} {1} (spare {2})", type, s.ResidentsBareIn(type), s.SpareArmourInStorage(type))))
                    + (LastClothesNote != null ? "; plain armour not made: " + LastClothesNote : string.Empty));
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
            string notLearned = null;
            string noStationName = null;
            string shortOf = null;
            bool noArrow = false;
            int arrowsWanted = ArrowsWanted(s);
            // Stored arrows are only counted when some are wanted.
            int arrowsStored = arrowsWanted > 0 ? ArrowsStored(s) : 0;
            if (arrowsStored < arrowsWanted)
            {
                // With no config entry the flint arrow prefab is wanted; the value "Best", in any
                // case, asks for the strongest arrow instead.
                string wantedArrow = InnConfig.SmithArrow != null ? InnConfig.SmithArrow.Value.Trim() : "ArrowFlint";
                bool strongest = string.Equals(wantedArrow, "Best", StringComparison.OrdinalIgnoreCase);
                Recipe arrow = null;
                CraftingStation arrowAt = null;
                float arrowDamage = 0f;
                bool arrowNamed = false;
                foreach (Recipe recipe in ObjectDB.instance.m_recipes)
                {
                    if (!Craftable(recipe) || !IsArrow(recipe.m_item.m_itemData) || !SettlementRecipes.Unlocked(stone, recipe))
                    {
                        continue;
                    }
                    CraftingStation at = NearestFor(s, stations, recipe);
                    if (at == null || Lacking(s, recipe) != null)
                    {
                        continue;
                    }
                    float damage = recipe.m_item.m_itemData.m_shared.m_damages.GetTotalDamage();
                    // The configured arrow is matched against the recipe's prefab name, not its
                    // display name.
                    bool named = !strongest && recipe.m_item.gameObject.name == wantedArrow;
                    // The configured arrow wins; otherwise the cheapest, or the strongest when "Best" is set.
                    bool better = arrow == null
                        || (named && !arrowNamed)
                        || (named == arrowNamed && (strongest ? damage > arrowDamage : damage < arrowDamage));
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
                    // Missing fraction of the wanted arrows. Example: 40 wanted and 10 stored
                    // gives 30 / 40 = 0.75.
                    bestScore = (arrowsWanted - arrowsStored) / (float)arrowsWanted;
                }
                else
                {
                    noArrow = true;
                }
            }

            CraftingStation armourAt;
            int bare;
            Recipe armour = ArmourForTheBare(s, stone, stations, out armourAt, out bare);
            // Since an arrow score never exceeds 1, available plain armour always replaces an
            // arrow choice here.
            if (armour != null && (best == null || BareScore > bestScore))
            {
                best = armour;
                bestAt = armourAt;
                bestScore = BareScore;
                Diagnostics.Log("Innangard[smith]: " + s.PanelName + " will make " + armour.m_item.gameObject.name + " - "
                    + string.Format("{0} resident(s) with nothing in that place and none in the chests", bare));
            }

            // Any enabled recipe with a production target and a positive shortfall is a candidate.
            // The first target not yet learned, lacking a station, or short of an ingredient is
            // kept for the idle reason.
            foreach (Recipe recipe in ObjectDB.instance.m_recipes)
            {
                if (!Craftable(recipe))
                {
                    continue;
                }
                string name = recipe.m_item.m_itemData.m_shared.m_name;
                int target = SettlementProduction.TargetFor(s, name);
                if (target == -1)
                {
                    continue;
                }
                int shortfall = SettlementProduction.Shortfall(s, name);
                if (shortfall <= 0)
                {
                    continue;
                }
                targetsShort++;
                if (!SettlementRecipes.Unlocked(stone, recipe))
                {
                    if (notLearned == null)
                    {
                        notLearned = name;
                    }
                    continue;
                }
                CraftingStation at = NearestFor(s, stations, recipe);
                if (at == null)
                {
                    if (noStationName == null)
                    {
                        noStationName = recipe.m_craftingStation.m_name;
                    }
                    continue;
                }
                string lacking = Lacking(s, recipe);
                if (lacking != null)
                {
                    if (shortOf == null)
                    {
                        shortOf = Localization.instance.Localize(lacking) + " to make " + Localization.instance.Localize(name);
                    }
                    continue;
                }
                // Example: a target of 20 with 5 missing scores 0.25, which replaces an arrow
                // choice only when that scored below 0.25.
                float score = shortfall / (float)target;
                if (best == null || score > bestScore)
                {
                    best = recipe;
                    bestAt = at;
                    bestScore = score;
                }
            }

            if (best == null)
            {
                // With no short targets the reason is missing arrows or nothing to do. Otherwise
                // the first found ingredient shortage comes first, then a missing station, then an
                // unlearned recipe.
                _idle = targetsShort == 0
                    ? (noArrow ? "$inn_doing_smith_no_arrow" : "$inn_doing_smith_no_targets")
                    : shortOf != null ? "Short of " + shortOf
                    : noStationName != null ? "No usable " + Localization.instance.Localize(noStationName) + " in the settlement"
                    : "The founder has not learned to make " + Localization.instance.Localize(notLearned);
                return false;
            }

            ZNetView claim = bestAt.GetComponentInParent<ZNetView>();
            if (claim == null || !StationClaim.Take(claim, s.PersistentId, ClaimSeconds))
            {
                return false;
            }
            _claimHeld = claim;
            _claimant = s.PersistentId;
            _recipe = best;
            _station = bestAt;
            _errandSince = Time.time;
            _workDoneAt = 0f;
            string made = best.m_item.m_itemData.m_shared.m_name;
            bool isAmmo = best.m_item.m_itemData.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Ammo;
            // Units wanted are the larger of the target shortfall and, for ammo, the missing
            // arrows. Armour without a shortfall gives 0 or less, which BatchFor turns into a
            // single batch.
            int wanted = Mathf.Max(SettlementProduction.Shortfall(s, made), isAmmo ? arrowsWanted - arrowsStored : 0);
            _batchLeft = BatchFor(s, best, wanted);
            Diagnostics.Log(string.Format("Innangard[smith]: {0} will make {1} batch(es) of {2} x {3} ", s.PanelName, _batchLeft, best.m_amount, made)
                + string.Format("at {0} (arrows {1}/{2}, ", bestAt.m_name, arrowsStored, arrowsWanted)
                + string.Format("{0} short of any target)", SettlementProduction.Shortfall(s, made)));
            return true;
        }

        // The best plain armour some resident has nothing in and the chests hold no spare of.
        private static Recipe ArmourForTheBare(SettlerController s, Frithstone stone, List<CraftingStation> stations, out CraftingStation at, out int bare)
        {
            at = null;
            bare = 0;
            Recipe best = null;
            float bestArmour = -1f;
            Dictionary<ItemDrop.ItemData.ItemType, int> bareBy = new Dictionary<ItemDrop.ItemData.ItemType, int>();
            List<string> notes = new List<string>();
            foreach (Recipe recipe in ObjectDB.instance.m_recipes)
            {
                if (recipe?.m_item == null || Array.IndexOf(PlainArmour, recipe.m_item.gameObject.name) < 0)
                {
                    continue;
                }
                string prefab = recipe.m_item.gameObject.name;
                if (!Craftable(recipe) || !SettlementRecipes.Unlocked(stone, recipe))
                {
                    // The note says "not known" only for a craftable recipe the settlement has not
                    // unlocked; otherwise it says "not craftable".
                    notes.Add(prefab + ": " + (Craftable(recipe) ? "not known" : "not craftable"));
                    continue;
                }
                ItemDrop.ItemData.ItemType place = recipe.m_item.m_itemData.m_shared.m_itemType;
                int wanting;
                if (!bareBy.TryGetValue(place, out wanting))
                {
                    wanting = s.ResidentsBareIn(place) - s.SpareArmourInStorage(place);
                    bareBy[place] = wanting;
                }
                if (wanting <= 0)
                {
                    continue;
                }
                CraftingStation station = NearestFor(s, stations, recipe);
                string lacking = Lacking(s, recipe);
                if (station == null || lacking != null)
                {
                    notes.Add(prefab + ": " + (station == null
                        ? string.Format("no free usable {0} (level {1})", recipe.m_craftingStation?.m_name, recipe.m_minStationLevel)
                        : "short of " + lacking));
                    continue;
                }
                float armour = recipe.m_item.m_itemData.m_shared.m_armor;
                if (armour > bestArmour)
                {
                    best = recipe;
                    bestArmour = armour;
                    at = station;
                    bare = wanting;
                }
            }
            // Cleared to null whenever a piece was chosen or nothing was skipped, so the survey
            // report only shows current reasons.
            LastClothesNote = best == null && notes.Count > 0 ? string.Join("; ", notes) : null;
            return best;
        }

        /// <summary>
        /// Rejects recipes that are disabled, have no station, take only one of several
        /// ingredients, make nothing, or have a product without a name. Also rejected are recipes
        /// with no real ingredients and recipes that list their own product among the ingredients.
        /// </summary>
        private static bool Craftable(Recipe recipe)
        {
            if (recipe == null || !recipe.m_enabled || recipe.m_item == null || recipe.m_craftingStation == null
                || recipe.m_requireOnlyOneIngredient || recipe.m_amount <= 0 || recipe.m_resources == null)
            {
                return false;
            }
            string made = recipe.m_item.m_itemData?.m_shared?.m_name;
            if (string.IsNullOrEmpty(made))
            {
                return false;
            }
            // A recipe that takes its own product back in is not worth making.
            List<Piece.Requirement> needs = Needs(recipe).ToList();
            return needs.Count > 0 && needs.All(n => n.m_resItem.m_itemData.m_shared.m_name != made);
        }

        /// <summary>
        /// Ingredient list with null entries and zero amounts removed. Every count in this class is
        /// read with GetAmount(1), so it is the amount for one craft at that argument.
        /// </summary>
        private static IEnumerable<Piece.Requirement> Needs(Recipe recipe)
        {
            return recipe.m_resources.Where(n => n?.m_resItem?.m_itemData?.m_shared != null && n.GetAmount(1) > 0);
        }

        // The first ingredient the settlement and the pack together do not have enough of.
        private static string Lacking(SettlerController s, Recipe recipe)
        {
            foreach (Piece.Requirement need in Needs(recipe))
            {
                string name = need.m_resItem.m_itemData.m_shared.m_name;
                if (SettlementStock.Count(s, name) + s.InventoryItemCount(name) < need.GetAmount(1))
                {
                    return name;
                }
            }
            return null;
        }

        /// <summary>
        /// Stations that are active, inside the settlement area, not marked off, placed by a player
        /// and passing the private-area access check at their position.
        /// </summary>
        private static List<CraftingStation> OurStations(SettlerController s)
        {
            List<CraftingStation> ours = new List<CraftingStation>();
            foreach (CraftingStation station in CraftingStation.m_allStations)
            {
                if (station == null || !station.gameObject.activeInHierarchy || !s.InSettlementArea(station.transform.position)
                    || SettlementMarks.StationOff(station))
                {
                    continue;
                }
                Piece piece = station.GetComponentInParent<Piece>();
                if (piece != null && piece.IsPlacedByPlayer() && PrivateArea.CheckAccess(station.transform.position, 0f, false, false))
                {
                    ours.Add(station);
                }
            }
            return ours;
        }

        /// <summary>
        /// Nearest by straight-line distance among stations with the recipe's station name, at
        /// least the recipe's minimum level, usable, and whose claim IsFree reports as free for
        /// this settler. Returns null when none match.
        /// </summary>
        private static CraftingStation NearestFor(SettlerController s, List<CraftingStation> stations, Recipe recipe)
        {
            CraftingStation nearest = null;
            float nearestDistance = float.MaxValue;
            foreach (CraftingStation station in stations)
            {
                if (station.m_name != recipe.m_craftingStation.m_name || station.GetLevel(true) < recipe.m_minStationLevel || !Usable(station))
                {
                    continue;
                }
                ZNetView view = station.GetComponentInParent<ZNetView>();
                if (view == null || !StationClaim.IsFree(view, s.PersistentId))
                {
                    continue;
                }
                float distance = Vector3.Distance(s.Position, station.transform.position);
                if (distance < nearestDistance)
                {
                    nearestDistance = distance;
                    nearest = station;
                }
            }
            return nearest;
        }

        /// <summary>
        /// A fire-requiring station needs its fire lit. A roof-requiring station needs cover at its
        /// roof check point, and the roof test is skipped when that point is missing.
        /// </summary>
        private static bool Usable(CraftingStation station)
        {
            if (station.m_craftRequireFire && !station.m_haveFire)
            {
                return false;
            }
            if (station.m_craftRequireRoof && station.m_roofCheckPoint != null)
            {
                float coverage;
                bool underRoof;
                Cover.GetCoverForPoint(station.m_roofCheckPoint.position, out coverage, out underRoof, 0.5f);
                if (!underRoof)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Ammo whose ammo type is the arrows type; bolts and other ammo do not count.
        /// </summary>
        private static bool IsArrow(ItemDrop.ItemData item)
        {
            return item?.m_shared != null && item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Ammo
                && item.m_shared.m_ammoType == "$ammo_arrows";
        }

        // The configured arrows per archer, times the settlement's settlers carrying a bow.
        private static int ArrowsWanted(SettlerController s)
        {
            int perArcher = InnConfig.ArrowsPerArcher != null ? InnConfig.ArrowsPerArcher.Value : 0;
            if (perArcher <= 0)
            {
                return 0;
            }
            Frithstone mine = Frithstone.FindFor(s.Home, s.SettlementOwnerId);
            return SettlerController.Instances.Count(other => other != null && other.IsValidSettler
                && Frithstone.FindFor(other.Home, other.SettlementOwnerId) == mine
                && other.FindBow() != null) * perArcher;
        }

        /// <summary>
        /// The list of arrow item names is built on the first call and kept for every instance.
        /// Only settlement stock is summed, not what settlers carry.
        /// </summary>
        private static int ArrowsStored(SettlerController s)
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
            return _arrowNames.Sum(name => SettlementStock.Count(s, name));
        }

        /// <summary>
        /// Repairable, durability-using items more than 0.5 below full. Example: max 200 with 199.6
        /// left is not worn, while 199.4 is.
        /// </summary>
        private static bool Worn(ItemDrop.ItemData item)
        {
            return item?.m_shared != null && item.m_shared.m_useDurability && item.m_shared.m_canBeReparied
                && item.m_durability < item.GetMaxDurability() - 0.5f;
        }

        // The most worn repairable item in the settlement's chests that a free station can mend.
        private bool SurveyMend(SettlerController s)
        {
            if (s.Inv == null || s.Inv.GetEmptySlots() <= 0)
            {
                return false;
            }
            List<CraftingStation> stations = null;
            Container from = null;
            ItemDrop.ItemData target = null;
            CraftingStation mendAt = null;
            float worst = 0f;
            foreach (Container container in SceneObjectCache.Get<Container>(1f))
            {
                Inventory inventory = container?.GetInventory();
                if (inventory == null || !s.IsUsableSettlementStorage(container))
                {
                    continue;
                }
                foreach (ItemDrop.ItemData item in inventory.GetAllItems())
                {
                    if (!Worn(item))
                    {
                        continue;
                    }
                    // Max(1, …) keeps the division defined for items whose maximum durability is
                    // below 1.
                    float wear = item.m_durability <= 0f ? 2f : 1f - item.m_durability / Mathf.Max(1f, item.GetMaxDurability());
                    if (wear <= worst)
                    {
                        continue;
                    }
                    if (stations == null)
                    {
                        stations = OurStations(s);
                    }
                    CraftingStation at = MenderFor(s, stations, item);
                    if (at == null)
                    {
                        continue;
                    }
                    from = container;
                    target = item;
                    mendAt = at;
                    worst = wear;
                }
            }
            if (target == null)
            {
                return false;
            }

            ZNetView claim = mendAt.GetComponentInParent<ZNetView>();
            if (claim == null || !StationClaim.Take(claim, s.PersistentId, ClaimSeconds))
            {
                return false;
            }
            _claimHeld = claim;
            _claimant = s.PersistentId;
            _mendFrom = from;
            _mendTarget = target;
            _mending = null;
            _mendAt = mendAt;
            _errandSince = Time.time;
            _workDoneAt = 0f;
            Diagnostics.Log("Innangard[smith]: " + s.PanelName + " will mend " + target.m_shared.m_name + " "
                + string.Format("({0:0}/{1:0}) from {2} at {3}", target.m_durability, target.GetMaxDurability(), from.name, mendAt.m_name));
            return true;
        }

        /// <summary>
        /// Same nearest-free-usable rule as NearestFor, but the station must be one that
        /// StationMends for this item, with no level check.
        /// </summary>
        private static CraftingStation MenderFor(SettlerController s, List<CraftingStation> stations, ItemDrop.ItemData item)
        {
            CraftingStation nearest = null;
            float nearestDistance = float.MaxValue;
            foreach (CraftingStation station in stations)
            {
                if (!SettlerController.StationMends(station, item) || !Usable(station))
                {
                    continue;
                }
                ZNetView view = station.GetComponentInParent<ZNetView>();
                if (view == null || !StationClaim.IsFree(view, s.PersistentId))
                {
                    continue;
                }
                float distance = Vector3.Distance(s.Position, station.transform.position);
                if (distance < nearestDistance)
                {
                    nearestDistance = distance;
                    nearest = station;
                }
            }
            return nearest;
        }

        // Takes the worn item out of its chest into the pack, walks it to the station and mends it there;
        // the pack item is marked as cargo so it goes back to the chest it came from.
        private bool PursueMend(SettlerController s)
        {
            if (_mendAt == null || !_mendAt.gameObject.activeInHierarchy || s.Inv == null || Time.time - _errandSince > GiveUpAfter)
            {
                return false;
            }
            if (_claimHeld != null)
            {
                StationClaim.Renew(_claimHeld, _claimant, ClaimSeconds);
            }

            if (_mending == null)
            {
                Inventory inventory = _mendFrom?.GetInventory();
                // Ends the errand if the item has left the chest or is no longer worn by the time
                // the settler gets there.
                if (inventory == null || _mendTarget == null || !inventory.ContainsItem(_mendTarget) || !Worn(_mendTarget))
                {
                    return false;
                }
                if (!s.CanReachStorage(_mendFrom.gameObject))
                {
                    s.ApproachStorage(_mendFrom.gameObject, true);
                    if (s.Ai.PathBlocked)
                    {
                        _surveyAt = Time.time + BlockedPause;
                        return false;
                    }
                    s.SetStatus("$inn_doing_smith_fetch_mend");
                    return true;
                }
                s.Hold();
                // Without ownership of the chest nothing is moved; returning true simply waits and
                // tries again on the next call.
                if (_mendFrom.m_nview == null || !Ownership.Take(_mendFrom.m_nview))
                {
                    return true;
                }
                ItemDrop.ItemData carried = _mendTarget.Clone();
                carried.m_equipped = false;
                // _mending is followed by this exact instance, so the pack must hold the clone
                // itself. The item is removed from the chest only after the pack has accepted it.
                if (!s.Inv.AddItem(carried) || !s.Inv.ContainsItem(carried))
                {
                    _idle = "$inn_doing_smith_pack_full";
                    return false;
                }
                inventory.RemoveItem(_mendTarget);
                inventory.Changed(false, false);
                SettlerController.MarkAsCargoToStore(carried);
                _mending = carried;
                _returnTo = _mendFrom;
                s.SetStatus("$inn_doing_smith_fetch_mend");
                return true;
            }

            // If the clone has left the pack, for instance by being deposited, there is nothing
            // left to mend.
            if (!s.Inv.ContainsItem(_mending))
            {
                return false;
            }
            if (!s.CanReachStation(_mendAt.gameObject, StationReach))
            {
                s.ApproachStation(_mendAt.gameObject, StationReach, true);
                if (s.Ai.PathBlocked)
                {
                    _surveyAt = Time.time + BlockedPause;
                    return false;
                }
                s.SetStatus(string.Format(Localization.instance.Localize("$inn_doing_smith_walk"), Localization.instance.Localize(_mendAt.m_name)));
                return true;
            }
            s.Hold();
            if (_workDoneAt <= 0f)
            {
                _workDoneAt = Time.time + MendSeconds;
            }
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
            // Mending restores full durability and grants half the skill gain a crafted batch
            // gives in Make.
            _mending.m_durability = _mending.GetMaxDurability();
            s.Inv.Changed(false, false);
            s.GainWorkSkill(0.5f);
            Diagnostics.Log("Innangard[smith]: " + s.PanelName + " mended " + _mending.m_shared.m_name + " at " + _mendAt.m_name);
            return false;
        }

        // Gathers the materials for the batch into the pack, then works at the station one batch at a time.
        private bool Pursue(SettlerController s, Container chest)
        {
            if (_station == null || !_station.gameObject.activeInHierarchy || Time.time - _errandSince > GiveUpAfter)
            {
                return false;
            }
            if (_claimHeld != null)
            {
                StationClaim.Renew(_claimHeld, _claimant, ClaimSeconds);
            }

            foreach (Piece.Requirement need in Needs(_recipe))
            {
                string name = need.m_resItem.m_itemData.m_shared.m_name;
                int perBatch = need.GetAmount(1);
                // At least one batch's worth is gathered even when _batchLeft has reached zero.
                int wanted = perBatch * Mathf.Max(1, _batchLeft);
                int carried = s.InventoryItemCount(name);
                if (carried >= wanted)
                {
                    continue;
                }
                Container supply = SettlementStorage.FindSupply(s, chest, name);
                if (supply == null)
                {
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

            if (!s.CanReachStation(_station.gameObject, StationReach))
            {
                s.ApproachStation(_station.gameObject, StationReach, true);
                if (s.Ai.PathBlocked)
                {
                    _surveyAt = Time.time + BlockedPause;
                    return false;
                }
                s.SetStatus(string.Format(Localization.instance.Localize("$inn_doing_smith_walk"), Localization.instance.Localize(_station.m_name)));
                return true;
            }
            s.Hold();
            if (_workDoneAt <= 0f)
            {
                _workDoneAt = Time.time + CraftSeconds;
            }
            if (Time.time < _workDoneAt)
            {
                if (Time.time >= _nextSwing)
                {
                    _nextSwing = Time.time + SwingEvery;
                    s.PlayInteractionGesture();
                }
                s.SetStatus(string.Format(Localization.instance.Localize("$inn_doing_smith_making"),
                    Localization.instance.Localize(_recipe.m_item.m_itemData.m_shared.m_name)));
                return true;
            }

            // After each batch the timer restarts and _errandSince is refreshed, so a long run of
            // batches is not cut off by GiveUpAfter. The run stops when batches run out or the
            // pack cannot cover another batch or has no free slot.
            Make(s);
            _batchLeft--;
            if (_batchLeft > 0 && CanMakeOneFromPack(s))
            {
                _workDoneAt = 0f;
                _errandSince = Time.time;
                return true;
            }
            _batchLeft = 0;
            return false;
        }

        // How many batches to make at once: enough for the units wanted, capped, and no more than stock covers.
        private static int BatchFor(SettlerController s, Recipe recipe, int unitsWanted)
        {
            int perBatch = Mathf.Max(1, recipe.m_amount);
            int batches = Mathf.Clamp(Mathf.CeilToInt(Mathf.Max(1, unitsWanted) / (float)perBatch), 1, MostPerBatch);
            foreach (Piece.Requirement need in Needs(recipe))
            {
                string name = need.m_resItem.m_itemData.m_shared.m_name;
                int amount = need.GetAmount(1);
                int available = SettlementStock.Count(s, name) + s.InventoryItemCount(name);
                batches = Mathf.Min(batches, Mathf.Max(1, available / amount));
            }
            return batches;
        }

        /// <summary>
        /// Mirrors Make's own checks, a free slot and every ingredient in the pack, so a further
        /// batch is only planned when Make can run.
        /// </summary>
        private bool CanMakeOneFromPack(SettlerController s)
        {
            if (_recipe == null || s.Inv == null || s.Inv.GetEmptySlots() <= 0)
            {
                return false;
            }
            foreach (Piece.Requirement need in Needs(_recipe))
            {
                if (s.InventoryItemCount(need.m_resItem.m_itemData.m_shared.m_name) < need.GetAmount(1))
                {
                    return false;
                }
            }
            return true;
        }

        // Spends one batch of materials from the pack and puts the product in it, marked for storage.
        private void Make(SettlerController s)
        {
            Inventory pack = s.Inv;
            if (pack == null || pack.GetEmptySlots() <= 0)
            {
                _idle = "$inn_doing_smith_pack_full";
                return;
            }
            string made = _recipe.m_item.m_itemData.m_shared.m_name;
            foreach (Piece.Requirement need in Needs(_recipe))
            {
                if (s.InventoryItemCount(need.m_resItem.m_itemData.m_shared.m_name) < need.GetAmount(1))
                {
                    return;
                }
            }
            bool anyPickedUp = false;
            foreach (Piece.Requirement need in Needs(_recipe))
            {
                string name = need.m_resItem.m_itemData.m_shared.m_name;
                for (int left = need.GetAmount(1); left > 0; left--)
                {
                    bool pickedUp;
                    s.ConsumeInventoryItem(name, out pickedUp);
                    anyPickedUp |= pickedUp;
                }
            }
            ItemDrop.ItemData product = pack.AddItem(_recipe.m_item.gameObject.name, _recipe.m_amount, 1, 0, 0L, s.PanelName, anyPickedUp, true);
            if (product == null)
            {
                Diagnostics.Log("Innangard[smith]: " + s.PanelName + " spent the materials for " + made + " and the pack would not take it");
                return;
            }
            SettlerController.MarkAsCargoToStore(product);
            s.GainWorkSkill(1f);
            // Stock is invalidated so the next survey counts the new product and the spent
            // materials.
            SettlementStock.Invalidate(s);
            Diagnostics.Log(string.Format("Innangard[smith]: {0} made {1} x {2}", s.PanelName, _recipe.m_amount, made));
        }

        /// <summary>
        /// Returns true while handling the deposit. If the return chest refuses the cargo, it is
        /// dropped and true is returned, so the next call tries the default storage. Any other
        /// refusal pauses hauling for FullChestBackoff.
        /// </summary>
        private bool PutTheLoadDown(SettlerController s, Container chest)
        {
            if (!s.CanReachStorage(chest.gameObject))
            {
                s.ApproachStorage(chest.gameObject, true);
                if (s.Ai.PathBlocked)
                {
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
                if (chest == _returnTo)
                {
                    _returnTo = null;
                    return true;
                }
                _haulPausedUntil = Time.time + FullChestBackoff;
                s.SetStatus("$inn_status_smith_storage_full");
                return false;
            }
            SettlementStock.Invalidate(s);
            s.SetStatus("$inn_doing_smith_deposit");
            return true;
        }

        /// <summary>
        /// Releases the claim and clears the recipe and mend errands. _potFire, _batchLeft,
        /// _returnTo and the timers are left as they are.
        /// </summary>
        private void Abandon()
        {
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
        /// Prefab names matched against a recipe's product object name in ArmourForTheBare.
        /// </summary>
        private static readonly string[] PlainArmour = new string[]
        {
            "ArmorLeatherChest", "ArmorLeatherLegs", "HelmetLeather", "ArmorRagsChest", "ArmorRagsLegs"
        };
    }
}
