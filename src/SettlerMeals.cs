using System;
using System.Collections.Generic;
using System.Linq;
using Innangard.Jobs;
using UnityEngine;

namespace Innangard
{
    /// <summary>
    /// A settler's meals: dinner at night and breakfast in the day, each taken once per routine
    /// day from his pack or the settlement's stores, eaten sitting at a meal seat when one can be
    /// had and standing otherwise, and judged at the morning account. Also the feast's portions
    /// at the table (see SettlerFeast), a follower's bite to heal, and the seat the meal and
    /// leisure sit in.
    ///
    /// The meal in progress is kept on the ZDO: MealKind (0 when none), MealSearchUntil (the food
    /// is looked for until then) and MealEnd (world time the eating ends; above 0 only while he
    /// eats, which SettlerCompany reads to see who eats nearby).
    /// </summary>
    internal sealed class SettlerMeals
    {
        internal const string StatusKey = "$inn_doing_eating";

        /// <summary>How long food is looked for before the meal counts as missed.</summary>
        private const long SearchMilliseconds = 90_000L;
        /// <summary>Seconds between two looks at the stores while food is wanted.</summary>
        private const float ServeRetry = 5f;
        /// <summary>How long the walk to a meal seat may take before he eats where he stands.</summary>
        private const float SeatWalkSeconds = 30f;
        /// <summary>A seat he could not reach is passed over for this long.</summary>
        private const float SeatPassedOver = 90f;
        /// <summary>A follower below this share of his health eats from his pack to heal.</summary>
        private const float HealBelow = 0.5f;
        private const float HealingPause = 2.5f;
        private const float HealingBiteGap = 20f;
        private const string SitAnimation = "attach_chair";

        private readonly SettlerController _settler;

        /// <summary>The seat held for a meal or a sit at leisure; set by SettlerSeats and SettlerLeisure too.</summary>
        internal Chair _mealChair;
        /// <summary>True while the body is in the sitting pose on _mealChair.</summary>
        internal bool _mealSitting;

        private float _nextServe;
        private bool _seatSought;
        private float _seatWalkUntil;
        private float _nextHealingBite;
        private Vector3? _satDownFrom;

        internal SettlerMeals(SettlerController settler)
        {
            _settler = settler;
        }

        private SettlerPersistence Me => SettlerPersistence.Of(_settler._nview.GetZDO());

        #region Food

        private static readonly HashSet<string> Raw = new HashSet<string>(StringComparer.Ordinal);
        private static ObjectDB _rawFor;
        private static float _rawCheckAt;
        private const float RawRecheck = 10f;

        /// <summary>
        /// What the fields grow: the drops of every cultivated crop. Growing things are edible in
        /// the game, but a settler leaves them to the cook and the sowing, so they are never a meal.
        /// Wild forage (berries, mushrooms) is not in it.
        /// </summary>
        internal static HashSet<string> RawCrops
        {
            get
            {
                // Rebuilt for a new database, and every few seconds, since the catalogue is
                // retried while it is still empty.
                if (!ReferenceEquals(_rawFor, ObjectDB.instance) || Time.time >= _rawCheckAt)
                {
                    _rawFor = ObjectDB.instance;
                    _rawCheckAt = Time.time + RawRecheck;
                    Raw.Clear();
                    foreach (CropKind crop in CropCatalog.All())
                    {
                        if (crop == null || crop.RegrowsWild) continue;
                        Raw.UnionWith(crop.DropNames);
                    }
                }
                return Raw;
            }
        }

        /// <summary>Something a settler makes a meal of: a consumable giving health or stamina, and not a raw crop.</summary>
        internal static bool IsNutritiousFood(ItemDrop.ItemData item)
        {
            return item?.m_shared != null
                && item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Consumable
                && (item.m_shared.m_food > 0f || item.m_shared.m_foodStamina > 0f)
                && !RawCrops.Contains(item.m_shared.m_name);
        }

        /// <summary>
        /// How many of an item the settlement keeps back from the pot and the table because its
        /// fields are sown with it: the farm's seed reserve when one of the settlement's fields
        /// grows a crop from this item (or its rotation partner does), else -1 for no floor.
        /// </summary>
        internal static int SeedFloor(SettlerController settler, string sharedName)
        {
            if (settler == null || string.IsNullOrEmpty(sharedName)) return -1;
            foreach (FarmMarker field in FarmMarker.MarkersFor(settler.Home, settler.SettlementOwnerId))
            {
                CropKind crop = field != null ? field.Crop : null;
                if (crop == null) continue;
                CropKind partner = CropCatalog.CyclePartner(crop);
                if (crop.SeedName == sharedName || (partner != null && partner.SeedName == sharedName))
                    return Mathf.Max(0, InnConfig.FarmSeedReserve.Value);
            }
            return -1;
        }

        /// <summary>Whether the stores hold more of the item than production and sowing keep back.</summary>
        private bool Spare(string sharedName)
        {
            int kept = Mathf.Max(0, SettlementProduction.KeepFor(_settler, sharedName));
            kept = Mathf.Max(kept, SeedFloor(_settler, sharedName));
            return SettlementStock.Count(_settler, sharedName) > kept;
        }

        /// <summary>
        /// Takes one wanted item out of the settlement's chests or item drawers and returns its
        /// name, or null. <paramref name="carried"/> tells whether the stores hold a spare one at
        /// all: true with null means they do but could not serve it now (a chest held by another
        /// peer), false with null means there is none.
        /// </summary>
        internal string ConsumeFromStores(Func<ItemDrop.ItemData, bool> wanted, out bool carried)
        {
            carried = false;
            if (!_settler.Valid || wanted == null) return null;
            foreach (Container chest in SettlementStorage.Managed(_settler)
                         .OrderBy(chest => _settler.DistanceTo(chest.transform.position)))
            {
                Inventory held = chest.GetInventory();
                if (held == null) continue;
                ItemDrop.ItemData item = held.GetAllItems()
                    .FirstOrDefault(it => it != null && it.m_stack > 0 && wanted(it) && Spare(it.m_shared.m_name));
                if (item == null) continue;
                carried = true;
                // A chest another peer holds is left for the next one.
                if (!Ownership.Take(chest.m_nview)) continue;
                string name = item.m_shared.m_name;
                if (!held.RemoveItem(item, 1)) continue;
                held.Changed();
                SettlementStock.Invalidate(_settler);
                return name;
            }
            foreach (ItemDrawerBridge.Target drawer in ItemDrawerBridge.FindTargets(_settler))
            {
                ItemDrop.ItemData template = drawer != null && drawer.IsValid && drawer.Amount > 0 ? drawer.ItemTemplate() : null;
                if (template?.m_shared == null || !wanted(template) || !Spare(template.m_shared.m_name)) continue;
                carried = true;
                if (!drawer.Remove(1)) continue;
                SettlementStock.Invalidate(_settler);
                return template.m_shared.m_name;
            }
            return null;
        }

        /// <summary>Eats the most filling wanted item he carries; its name, or null.</summary>
        private ItemDrop.ItemData EatFromPack(Func<ItemDrop.ItemData, bool> wanted, out string name)
        {
            name = null;
            Inventory pack = _settler.Inv;
            ItemDrop.ItemData item = pack?.GetAllItems()
                .Where(it => it != null && !it.m_equipped && it.m_stack > 0 && wanted(it))
                .OrderByDescending(it => it.m_shared.m_food + it.m_shared.m_foodStamina)
                .FirstOrDefault();
            if (item == null || !_settler.ConsumeInventoryItem(item.m_shared.m_name)) return null;
            name = item.m_shared.m_name;
            return item;
        }

        /// <summary>Nearest cooked food lying loose where this settler may pick things up.</summary>
        internal ItemDrop FindNearestFoodDrop()
        {
            return _settler.FindNearestDropWhere(drop => IsNutritiousFood(drop.m_itemData));
        }

        private static readonly Dictionary<string, int> IngredientCounts = new Dictionary<string, int>(StringComparer.Ordinal);

        /// <summary>Distinct ingredients in the recipe that makes the food; 0 for food no recipe makes.</summary>
        private static int Ingredients(string sharedName)
        {
            if (IngredientCounts.TryGetValue(sharedName, out int known)) return known;
            if (ObjectDB.instance == null) return 0;
            Recipe recipe = ObjectDB.instance.m_recipes.FirstOrDefault(r =>
                r?.m_item?.m_itemData?.m_shared != null && r.m_item.m_itemData.m_shared.m_name == sharedName);
            int count = recipe?.m_resources == null ? 0 : recipe.m_resources
                .Where(need => need?.m_resItem?.m_itemData?.m_shared != null)
                .Select(need => need.m_resItem.m_itemData.m_shared.m_name).Distinct().Count();
            IngredientCounts[sharedName] = count;
            return count;
        }

        #endregion
        #region Meals

        /// <summary>
        /// Whether this meal is still to be taken on the routine day: one already begun always is;
        /// otherwise a dinner or breakfast neither eaten nor missed that day.
        /// </summary>
        internal bool NeedsMeal(MealKind kind, int day)
        {
            if (!_settler.Valid) return false;
            SettlerPersistence me = Me;
            if (me.MealKind == (int)kind) return true;
            switch (kind)
            {
                case MealKind.Dinner: return me.DinnerDay != day && me.DinnerMissedDay != day;
                case MealKind.Breakfast: return me.BreakfastDay != day && me.BreakfastMissedDay != day;
                default: return false;
            }
        }

        /// <summary>A meal of the day is owed and its food is still being looked for; the cook finishes his batch instead of loading more.</summary>
        internal bool CookMealWaiting
        {
            get
            {
                if (!_settler.Valid) return false;
                SettlerPersistence me = Me;
                return (me.MealKind == (int)MealKind.Dinner || me.MealKind == (int)MealKind.Breakfast) && me.MealEnd <= 0L;
            }
        }

        /// <summary>
        /// Guards eat one at a time, so the watch is never emptied for a meal: it is this guard's
        /// turn unless another guard of the settlement is at his meal now.
        /// </summary>
        internal bool IsGuardMealTurn()
        {
            if (!_settler.Valid) return false;
            long now = SettlerController.WorldTimeMilliseconds;
            if (AtMeal(Me, now)) return true;
            foreach (SettlerController other in SettlerController.Instances)
            {
                if (other == null || other == _settler || !other.Valid || other.Role != SettlerRole.Guard
                    || other.OwnerId != _settler.OwnerId || Utils.DistanceXZ(other.Home, _settler.Home) > 1f) continue;
                if (AtMeal(SettlerPersistence.Of(other._nview.GetZDO()), now)) return false;
            }
            return true;
        }

        /// <summary>A meal begun and not stale: still looking for food or still eating.</summary>
        private static bool AtMeal(SettlerPersistence who, long now)
        {
            return who.MealKind != 0 && (who.MealEnd > now || who.MealSearchUntil > now);
        }

        /// <summary>
        /// One tick of a meal, on the owner. Begins it, looks for food (a follower only in his
        /// pack, a resident in his pack and then the stores, a feast guest in the stores), and
        /// eats for MealMinutes, seated when he can get a seat. True while the body is busy with
        /// the meal; false while food is still looked for (his work goes on meanwhile) and once
        /// the meal is over.
        /// </summary>
        internal bool MealTick(MealKind kind, int day, bool follower)
        {
            if (!_settler.Valid || !_settler._nview.IsOwner()) return false;
            SettlerPersistence me = Me;
            long now = SettlerController.WorldTimeMilliseconds;
            if (me.MealKind != (int)kind)
            {
                // A meal of another kind left behind gives way; one whose food was served counts as eaten.
                if (me.MealKind == (int)MealKind.Dinner && me.MealEnd > 0L) me.DinnerDay = day;
                else if (me.MealKind == (int)MealKind.Breakfast && me.MealEnd > 0L) me.BreakfastDay = day;
                if (me.MealKind != 0) ClearMealState();
                me.MealKind = (int)kind;
                me.MealEnd = 0L;
                me.MealSearchUntil = now + SearchMilliseconds;
                _nextServe = 0f;
                _seatSought = false;
            }
            if (me.MealEnd <= 0L && !Serve(kind, day, follower, me, now))
            {
                // Seated between two feast portions, he keeps his seat while the next is fetched.
                if (_mealSitting && Me.MealKind == (int)kind)
                {
                    _settler.Seats.KeepTheSeat();
                    MaintainMealPose();
                }
                return false;
            }
            // A follower eats on the move and holds nobody up.
            if (follower || now >= me.MealEnd) return Finish(kind, day, follower, me);
            Eat(kind, day);
            return true;
        }

        private bool Serve(MealKind kind, int day, bool follower, SettlerPersistence me, long now)
        {
            if (Time.time < _nextServe) return false;
            _nextServe = Time.time + ServeRetry;
            string food = null;
            bool carried = false;
            if (kind != MealKind.Feast) EatFromPack(IsNutritiousFood, out food);
            if (food == null && !follower) food = ConsumeFromStores(IsNutritiousFood, out carried);
            if (food == null)
            {
                if (kind == MealKind.Feast)
                {
                    // Stores that hold food but could not serve it keep him waiting at the feast.
                    if (!carried)
                    {
                        _settler.Needs.Feast.ShareRanOut();
                        ClearMealState();
                    }
                    return false;
                }
                if (now >= me.MealSearchUntil)
                {
                    if (kind == MealKind.Dinner) me.DinnerMissedDay = day;
                    else me.BreakfastMissedDay = day;
                    Diagnostics.Log($"Innangard[needs]: {_settler.PanelName} found nothing to eat and missed its {kind}");
                    ClearMealState();
                }
                return false;
            }
            me.LastFood = food;
            me.MealSearchUntil = 0L;
            me.MealEnd = now + Mathf.Max(1, InnConfig.MealMinutes.Value) * 60_000L;
            if (kind == MealKind.Feast)
            {
                _settler.Needs.Feast.StartedPortion();
                _settler.Needs.Feast.FetchedPortion();
            }
            else
            {
                int ingredients = Ingredients(food);
                if (ingredients >= 2)
                {
                    // The richest meal of the day is the one judged in the morning.
                    if (me.MixedMealDay != day) me.MixedMealIngredients = ingredients;
                    else me.MixedMealIngredients = Mathf.Max(me.MixedMealIngredients, ingredients);
                    me.MixedMealDay = day;
                }
            }
            Diagnostics.Log($"Innangard[needs]: {_settler.PanelName} has its {kind}: {food}");
            return true;
        }

        /// <summary>The meal's time is up: stamps it eaten, or serves the next feast portion.</summary>
        private bool Finish(MealKind kind, int day, bool follower, SettlerPersistence me)
        {
            if (kind == MealKind.Feast)
            {
                if (_settler.Needs.Feast.FinishedPortion() > 0)
                {
                    me.MealEnd = 0L;
                    _nextServe = 0f;
                    return true;
                }
            }
            else if (kind == MealKind.Dinner) me.DinnerDay = day;
            else me.BreakfastDay = day;
            ClearMealState();
            if (follower) PlayGiftBite();
            else _settler.UnloadAfterMeal();
            return false;
        }

        private void Eat(MealKind kind, int day)
        {
            Chair chair = _mealChair;
            if (chair != null && !SettlerSeats.IsUsablePlacedSeat(chair))
            {
                ReleaseMealSeat();
                chair = null;
            }
            if (chair == null && !_seatSought)
            {
                _seatSought = true;
                chair = _mealChair = _settler.Seats.ReserveBestSeat();
                _seatWalkUntil = Time.time + SeatWalkSeconds;
            }
            if (chair != null && !_mealSitting)
            {
                if (_settler.Seats.CloseEnoughToSit(chair, out Vector3 walkTo, out float stop))
                {
                    StartMealSit(chair);
                }
                else
                {
                    _settler.GoTo(walkTo, stop, false, SettlerWork.TargetKind.Seat);
                    if (!_settler._ai.PathBlocked && Time.time < _seatWalkUntil)
                    {
                        _settler.SetStatus("$inn_doing_find_rest");
                        return;
                    }
                    // No way to the seat: he eats where he stands.
                    _settler.Seats.BlacklistSeat(chair, SeatPassedOver);
                    ReleaseMealSeat();
                }
            }
            if (_mealSitting)
            {
                _settler.Seats.KeepTheSeat();
                MaintainMealPose();
                SettlerPersistence me = Me;
                if (kind != MealKind.Feast && me.SeatedMealDay != day) me.SeatedMealDay = day;
            }
            else
            {
                _settler.Hold();
            }
            if (kind == MealKind.Feast)
            {
                _settler.Company.MarkFeastCompany();
                _settler.Needs.Feast.MaintainAtTable(_mealSitting, !_mealSitting);
            }
            else
            {
                _settler.Company.MarkSocialMeal(day);
                if (_mealSitting) _settler.Company.TickTableTalk();
            }
            _settler.SetStatus(StatusKey);
        }

        /// <summary>
        /// The morning's account of one meal: eaten earns, missed costs (both by his trait's meal
        /// weight), and a meal missed on a raided day is excused. A meal neither eaten nor missed
        /// (he was away) says nothing.
        /// </summary>
        internal void ScoreMeal(int day, MealKind kind, string hadKey, string missedKey, bool raided,
            List<string> reasons, ref float delta)
        {
            if (!_settler.Valid) return;
            SettlerPersistence me = Me;
            bool had = kind == MealKind.Dinner ? me.DinnerDay == day : me.BreakfastDay == day;
            bool missed = kind == MealKind.Dinner ? me.DinnerMissedDay == day : me.BreakfastMissedDay == day;
            float weight = SettlerTraits.MealWeight(_settler.Trait);
            if (had)
            {
                delta += SettlerNeeds.MealEaten * weight;
                reasons.Add(hadKey);
            }
            else if (missed && !raided)
            {
                delta -= SettlerNeeds.MealMissed * weight;
                reasons.Add(missedKey);
            }
        }

        /// <summary>Ends whatever meal is in progress and lets its seat go.</summary>
        internal void ClearMealState()
        {
            if (_settler.Valid)
            {
                SettlerPersistence me = Me;
                if (me.MealKind != 0) me.MealKind = 0;
                if (me.MealEnd != 0L) me.MealEnd = 0L;
                if (me.MealSearchUntil != 0L) me.MealSearchUntil = 0L;
            }
            _seatSought = false;
            ReleaseMealSeat();
        }

        /// <summary>
        /// A follower hurt past half his health, and not in a fight, eats the most filling food
        /// in his pack: it heals him by its health value, and he stands still for the bite.
        /// </summary>
        internal bool TryFollowerEatForHealing()
        {
            SettlerFollower follower = _settler.Follower;
            if (Time.time < follower._followerHealingPauseUntil)
            {
                _settler.Hold();
                return true;
            }
            Humanoid body = _settler._body;
            if (!_settler.Valid || !_settler._nview.IsOwner() || body == null
                || Time.time < _nextHealingBite || _settler.HealthFraction >= HealBelow) return false;
            _nextHealingBite = Time.time + HealingBiteGap;
            ItemDrop.ItemData eaten = EatFromPack(IsNutritiousFood, out string food);
            if (eaten == null) return false;
            body.SetHealth(Mathf.Min(body.GetMaxHealth(), body.GetHealth() + eaten.m_shared.m_food));
            follower._followerHealingPauseUntil = Time.time + HealingPause;
            _settler.Hold();
            PlayGiftBite();
            Diagnostics.Log($"Innangard[follower]: {_settler.PanelName} ate {food} to heal ({_settler.HealthFraction:P0} health)");
            return true;
        }

        /// <summary>A bite of something handed over: the eating gesture.</summary>
        internal void PlayGiftBite()
        {
            _settler._body?.m_zanim?.SetTrigger("eat");
        }

        #endregion
        #region The seat

        /// <summary>Sits the body down on the chair's attach point and holds the chair for him.</summary>
        internal void StartMealSit(Chair chair)
        {
            Humanoid body = _settler._body;
            if (chair == null || chair.m_attachPoint == null || body == null || !_settler.Valid) return;
            if (_mealChair != null && _mealChair != chair) ReleaseMealSeat();
            _mealChair = chair;
            SettlerSeats.SeatReservations[chair] = _settler.MyZdoid;
            _satDownFrom = _settler.transform.position;
            _mealSitting = true;
            _settler.Hold();
            _settler.Seats.KeepTheSeat();
            MaintainMealPose();
            Diagnostics.Log($"Innangard[seat]: {_settler.PanelName} sat down on {chair.name}");
        }

        /// <summary>Keeps the body on the seat in the sitting pose, following a seat that moves (a ship's bench).</summary>
        internal void MaintainMealPose()
        {
            if (!_mealSitting) return;
            Humanoid body = _settler._body;
            if (body == null || _mealChair == null || _mealChair.m_attachPoint == null)
            {
                ReleaseMealSeat();
                return;
            }
            Transform seat = _mealChair.m_attachPoint;
            _settler.transform.position = seat.position;
            _settler.transform.rotation = seat.rotation;
            if (body.m_body != null)
            {
                body.m_body.useGravity = false;
                if (!body.m_body.isKinematic) body.m_body.linearVelocity = Vector3.zero;
            }
            body.m_zanim?.SetBool(SitAnimation, true);
        }

        /// <summary>Stands him up if seated, beside the seat where he sat down from, and lets the seat go.</summary>
        internal void ReleaseMealSeat()
        {
            Chair chair = _mealChair;
            _mealChair = null;
            // The reservation goes when it is his, or when he can no longer tell (being unloaded).
            if (chair != null && SettlerSeats.SeatReservations.TryGetValue(chair, out ZDOID holder)
                && (holder == _settler.MyZdoid || !_settler.Valid))
                SettlerSeats.SeatReservations.Remove(chair);
            if (!_mealSitting) return;
            _mealSitting = false;
            Vector3? from = _satDownFrom;
            _satDownFrom = null;
            Humanoid body = _settler._body;
            if (body == null) return;
            body.m_zanim?.SetBool(SitAnimation, false);
            if (body.m_body != null) body.m_body.useGravity = true;
            Vector3 up = _settler.transform.position + Vector3.up * 0.3f;
            // Where he sat down from, when that is close by; else lifted clear of the seat.
            if (from.HasValue && Utils.DistanceXZ(from.Value, up) <= 2.5f && Mathf.Abs(from.Value.y - up.y) <= 1.5f)
                up = from.Value + Vector3.up * 0.05f;
            _settler.transform.position = up;
            if (body.m_body != null)
            {
                body.m_body.position = up;
                if (!body.m_body.isKinematic) body.m_body.linearVelocity = Vector3.zero;
            }
        }

        #endregion
    }
}
