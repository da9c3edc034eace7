using System.Collections.Generic;
using System.Linq;
using Innangard.Trade;
using UnityEngine;

namespace Innangard.Jobs
{
    // Cooks put spare dishes into the settlement's trade chest, either for
    // the settlement's own expeditions or, with `forOutposts', for the
    // outposts fed from this Frithstone.  Never more than is owed, and never
    // the dishes the settlement keeps for its own table.
    internal sealed class DockStock
    {
        private const float LookEvery = 10f, FullBackoff = 120f;
        private const int MostCarried = 20, Spare = 2;
        private readonly bool _forOutposts;
        internal DockStock(bool forOutposts = false)
        {
            _forOutposts = forOutposts;
        }
        private enum Phase { Idle, Fetch, Stock }
        private Phase _phase;
        private float _nextLook;
        private string _food;
        private int _wanted;
        private float _nextWhy;

        internal bool Busy => _phase != Phase.Idle;
        internal void Reset()
        {
            _phase = Phase.Idle;
            _food = null;
            _wanted = 0;
        }

        internal bool Tick(SettlerController s)
        {
            // False only when idle and nothing was chosen this tick.
            if (_phase == Phase.Idle && !Choose(s)) return false;
            return _phase == Phase.Fetch ? Fetch(s) : Stock(s);
        }

        // The settlement's trade chest, or null when there is no Frithstone
        // or it is not the kind this bench serves.
        private Container Dock(SettlerController s, out Frithstone stone)
        {
            stone = Frithstone.FindFor(s.Home, s.OwnerId);
            // The expedition bench serves only a Frithstone where Utangard.IsAt is true, and the
            // outpost bench only one where it is false, so the same stone never gets both jobs.
            if (stone == null || Utangard.IsAt(stone) == _forOutposts) return null;
            return Innangard.Trade.TradeChest.Of(stone).FirstOrDefault();
        }

        // How many meals the outposts tied to this Frithstone still need this
        // week past the food they already hold.
        private static int OutpostsShort(Frithstone town)
        {
            int n = 0;
            if (town == null || ZDOMan.instance == null) return 0;
            foreach (var rec in FrithstoneRegistry.All())
            {
                if (rec.OwnerId != town.OwnerId || !Utangard.Is(rec.Id)) continue;
                var stone = ZDOMan.instance.GetZDO(rec.Id);
                var hub = OutpostShip.HubOf(rec, stone, out var link, out var unlinked);
                // Only outposts whose hub is this Frithstone count.
                if (hub == null || hub.Id != town.PersistentId) continue;
                // Clamped per outpost, so one outpost's surplus never cancels another's shortfall.
                n += Mathf.Max(0, OutpostShip.WeekNeeded(rec) - Utangard.FoodHeld(rec, stone));
            }
            return n;
        }

        // The settlers living within six metres of this one whose role goes
        // out on expeditions.
        private static int Goers(SettlerController s)
        {
            int n = 0;
            foreach (var p in SettlerController.Instances)
                if (p != null && p.IsValidSettler
                    && Utangard.GoesOut(p.CurrentRole)
                    && Utils.DistanceXZ(p.HomePosition, s.HomePosition) <= 6f) n++;
            return n;
        }

        private static int FoodIn(Container dock)
        {
            int n = 0;
            var inv = dock?.GetInventory();
            if (inv != null)
                foreach (var it in inv.GetAllItems())
                    if (SettlerMeals.IsNutritiousFood(it) && !Caravan.IsLanded(it)) n += it.m_stack;
            return n;
        }

        // How many meals are still owed to the settlement's trade chest: what
        // the expeditions or outposts need past what the chest already holds.
        // The answer is kept for a few seconds per Frithstone, indexed by its
        // instance id.
        internal static int Owed(SettlerController s)
        {
            var town = Frithstone.FindFor(s.Home, s.OwnerId);
            if (town == null) return 0;
            int key = town.GetInstanceID();
            // A cached answer can be up to five seconds stale, so a chest just filled may still
            // look short until the entry expires.
            if (OwedSaid.TryGetValue(key, out var said) && Time.time < said.Key) return said.Value;
            var dock = Innangard.Trade.TradeChest.Of(town).FirstOrDefault();
            int n = 0;
            if (dock != null)
            {
                // The mode follows IsAt on the stone, as in Dock, so Owed agrees with the bench
                // that would serve it.
                int want = Utangard.IsAt(town)
                    ? Goers(s) + Spare
                    : OutpostsShort(town);
                // When nothing is wanted the answer is zero even if the chest is empty; otherwise
                // it is want minus the food already there, never below zero.
                n = want > 0 ? Mathf.Max(0, want - FoodIn(dock)) : 0;
            }
            // Entries never expire on their own; past 32 stones the whole cache is dropped rather
            // than trimmed.
            if (OwedSaid.Count > 32) OwedSaid.Clear();
            OwedSaid[key] = new KeyValuePair<float, int>(Time.time + OwedKeptFor, n);
            return n;
        }
        private const float OwedKeptFor = 5f;
        private static readonly Dictionary<int, KeyValuePair<float, int>> OwedSaid = new Dictionary<int, KeyValuePair<float, int>>();

        // The food in the settlement's own trade chest past what its outposts
        // are still short.  Zero for any other chest.
        internal static int FreeFood(SettlerController s, Container dock)
        {
            var town = Frithstone.FindFor(s.Home, s.OwnerId);
            // Only the settlement's own chest counts, and only when IsAt is false, which is when
            // that chest feeds outposts.
            if (town == null || dock == null || !Innangard.Trade.TradeChest.Is(dock)
                || Utangard.IsAt(town) || !Innangard.Trade.TradeChest.Of(town).Contains(dock)) return 0;
            // For example, 15 meals in the chest with outposts 9 short leaves 6 free.
            return Mathf.Max(0, FoodIn(dock) - OutpostsShort(town));
        }

        // Whatever of the chosen dish is still carried is marked to go back to
        // storage, and the job starts over.
        private void GiveUp(SettlerController s)
        {
            if (_food != null && s.Inv != null)
                foreach (var it in s.Inv.GetAllItems())
                    if (it?.m_shared != null && it.m_shared.m_name == _food && !it.m_equipped
                        && !SettlerController.IsLoad(it)) SettlerController.MarkAsCargoToStore(it);
            Reset();
        }

        private bool Choose(SettlerController s)
        {
            if (Time.time < _nextLook) return false;
            // Set before any check, so a failed look also waits ten seconds.
            _nextLook = Time.time + LookEvery;
            var dock = Dock(s, out var townStone);
            if (dock == null) return false;
            // Either the outposts' shortfall or the settlement's own
            // expedition members.
            int pax = _forOutposts ? OutpostsShort(townStone) : Goers(s);
            if (pax == 0) return false;
            // Expeditions get a few meals to spare; outposts get what they lack.
            int want = _forOutposts ? pax : pax + Spare;
            int held = FoodIn(dock);
            // For example, 4 expedition goers plus 2 spare want 6; with 1 held, 5 are needed.
            int need = want - held;
            if (need <= 0) return false;
            // Never more than the cooked dishes in store past what the
            // settlement keeps back.
            int reserve = _forOutposts ? CookJob.KeepBeforeExport(s) : CookJob.TableNeed(s);
            int free = CookJob.DishesInStore(s) - reserve;
            if (free <= 0)
            {
                // Only the outpost mode logs, and both reasons share one 120 second backoff.
                if (_forOutposts && Time.time >= _nextWhy)
                {
                    _nextWhy = Time.time + FullBackoff;
                    Diagnostics.Log($"Innangard[cook]: {s.PanelName} would send " +
                        $"{need} meal(s) to the outposts, but the town " +
                        "can spare none - " +
                        $"{CookJob.DishesInStore(s)} cooked in store, {reserve} kept for its own table");
                }
                return false;
            }

            string food = null;
            int foodN = 0;
            // The known dish held in the largest amount that has no
            // production shortfall.
            foreach (var kv in SettlementStock.Held(s))
                if (CookJob.IsKnownDish(kv.Key) && SettlementProduction.Shortfall(s, kv.Key) == 0 && kv.Value > foodN)
                {
                    foodN = kv.Value;
                    food = kv.Key;
                }
            if (food == null)
            {
                if (_forOutposts && Time.time >= _nextWhy)
                {
                    _nextWhy = Time.time + FullBackoff;
                    Diagnostics.Log($"Innangard[cook]: {s.PanelName} would send " +
                        $"{need} meal(s) to the outposts, but no dish in store " +
                        $"is free of a production shortfall");
                }
                return false;
            }
            _food = food;
            // The smallest of what is owed, what the store can spare, what is held of this dish
            // and one load of 20; for example, owed 7, spare 30, held 12 gives 7.
            _wanted = Mathf.Min(need, Mathf.Min(free, Mathf.Min(foodN, MostCarried)));
            // If enough is already carried, fetching is skipped.
            _phase = s.InventoryItemCount(_food) >= _wanted ? Phase.Stock : Phase.Fetch;
            Diagnostics.Log($"Innangard[cook]: {s.PanelName} will take " +
                $"{_wanted} x {_food} to the trade chest ({held} there, {pax} go out)");
            return true;
        }

        // Fetches the chosen dish from storage.
        private bool Fetch(SettlerController s)
        {
            if (s.InventoryItemCount(_food) >= _wanted)
            {
                _phase = Phase.Stock;
                return true;
            }
            var src = s.ResolveStorageHolding(_food);
            if (src == null || SettlerController.CountIn(src, _food) <= 0)
            {
                GiveUp(s);
                return false;
            }
            if (!s.CanReachStorage(src.gameObject))
            {
                s.ApproachStorage(src.gameObject);
                // A blocked path ends the job rather than retrying.
                if (s.Ai.PathBlocked)
                {
                    GiveUp(s);
                    return false;
                }
                s.SetStatus("$inn_doing_cook_fetch");
                return true;
            }
            s.Hold();
            // Only the part not yet carried is withdrawn.
            if (s.WithdrawFromStorage(src, _food, _wanted - s.InventoryItemCount(_food)) <= 0)
            {
                GiveUp(s);
                return false;
            }
            // The stock has changed, so cached counts are dropped.
            SettlementStock.Invalidate(s);
            _phase = Phase.Stock;
            return true;
        }

        private bool Stock(SettlerController s)
        {
            var dock = Dock(s, out _);
            if (dock == null || s.InventoryItemCount(_food) <= 0)
            {
                GiveUp(s);
                return false;
            }
            if (!s.CanReachStorage(dock.gameObject))
            {
                s.ApproachStorage(dock.gameObject);
                if (s.Ai.PathBlocked)
                {
                    GiveUp(s);
                    return false;
                }
                s.SetStatus("$inn_doing_cook_stock_dock");
                return true;
            }
            s.Hold();
            int moved = s.DepositNamedInto(dock, _food);
            // When nothing goes in, the next look waits 120 seconds instead of ten.
            if (moved <= 0) _nextLook = Time.time + FullBackoff;
            else if (Diagnostics.Enabled)
                Diagnostics.Log($"Innangard[cook]: {s.PanelName} put {moved} x {_food} in the trade chest for the expeditions");
            if (moved > 0) s.GainWorkSkill(0.2f);
            SettlementStock.Invalidate(s);
            s.SetStatus("$inn_doing_cook_stock_dock");
            // One trip per choice: anything left over goes back to storage and the job starts
            // over.
            GiveUp(s);
            return true;
        }
    }
}
