/*
 * Feeds crews leaving a settlement from its trade chest and its store chests, keeps the food taken
 * as a bag string on the settler's saved data, and puts that bag down again once the settler is
 * present at a stone. Store chests are found by scanning chest prefabs and cached per settlement
 * for a few seconds. Each chest is read from its live Container when loaded, or from a parsed copy
 * of its saved items otherwise; an unloaded copy is only written back on the server. Owe turns
 * meals into per-person debts, Supply settles a debt through TakeForCrew (trade chest first, then
 * TakeFromStores above TableKept), and Settle drives Supply and PutDown for every settler it
 * finds. On the server, NoteSeenEverywhere and PumpSeen store a last-seen spare figure on stones,
 * which Spare reads when a town is not loaded live.
 */
using System;
using System.Collections.Generic;
using Innangard.Trade;
using UnityEngine;

namespace Innangard
{
    /// <summary>Rations travel with the people who take them.
    ///
    /// While a settlement has people out, the crew is fed from its reserves: the trade
    /// chest first, then the settlement's own store chests, read live while they are
    /// loaded and never emptied below the table's keep.</summary>
    internal static class UtangardRations
    {
        /// <summary>The settler's bag of rations, as written by TradeGoods.Write.</summary>
        internal const string ZdoCarried   = "inn_crew_rations";
        /// <summary>
        /// UTC ticks of when the bag was last filled by Supply; OnTheWay and Settle divide the age
        /// by 1e7 to get seconds.
        /// </summary>
        internal const string ZdoCarriedAt = "inn_crew_rations_at";

        /// <summary>How long a bag is held before a settler who is present puts it down.</summary>
        private const double SettleAfterSeconds = 30.0;

        /// <summary>
        /// An int holding the food a Utangard stone held when NoteSeen last saw it live; NoteSeen
        /// compares against -1 when the key is absent.
        /// </summary>
        internal const string ZdoFoodSeen  = "inn_utangard_food_seen";
        /// <summary>
        /// A string of the form "dock|stores|people" that NoteSeen writes and Spare parses back
        /// into three ints.
        /// </summary>
        internal const string ZdoSpareSeen = "inn_crew_spare_seen";
        /// <summary>
        /// A bag older than 7200 seconds (two hours) stops counting in OnTheWay, even if it has not
        /// been put down.
        /// </summary>
        private const double OnTheWayAtMostSeconds = 7200.0;
        /// <summary>
        /// Meals a person is owed. Owe adds to this value and Supply sets it back to 0, even when
        /// less food was found.
        /// </summary>
        internal const string ZdoDue     = "inn_crew_rations_due";
        /// <summary>
        /// The code of the town that owes the meals. Supply resolves it through
        /// SettlementCode.Standing, and each Owe call overwrites it with the latest town.
        /// </summary>
        internal const string ZdoDueFrom = "inn_crew_rations_town";

        /// <summary>
        /// The ZDOMan the cache was filled under; when ZDOMan.instance is a different object (a new
        /// world), StoreChestCache is cleared.
        /// </summary>
        private static ZDOMan _storeChestWorld;

        /// <summary>
        /// Cache hits are at most StoreChestsKeptFor (5 s) old and are filtered for chests that are
        /// still valid. Every path returns a new list, so callers cannot change the cached one.
        /// </summary>
        internal static List<ZDO> StoreChests(FrithstoneRegistry.Record settlement)
        {
            if (settlement == null || ZDOMan.instance == null) return new List<ZDO>();
            if (_storeChestWorld != ZDOMan.instance)
            {
                _storeChestWorld = ZDOMan.instance;
                StoreChestCache.Clear();
            }
            // Unscaled time, so the 5-second expiry does not stretch or shrink with
            // Time.timeScale.
            float now = Time.unscaledTime;
            if (StoreChestCache.TryGetValue(settlement.Id, out var cached) && now - cached.Key < StoreChestsKeptFor)
                return cached.Value.FindAll(chest => chest != null && chest.IsValid());
            List<ZDO> found = WalkStoreChests(settlement);
            // Once more than 64 settlements are cached, the whole cache is dropped instead of
            // evicting single entries.
            if (StoreChestCache.Count > 64) StoreChestCache.Clear();
            StoreChestCache[settlement.Id] = new KeyValuePair<float, List<ZDO>>(now, found);
            return new List<ZDO>(found);
        }
        /// <summary>
        /// A chest counts when it has a nonzero creator, is not flagged inn_sort_leave_alone, and
        /// lies within this stone's cover. It is also dropped if another covering stone is strictly
        /// nearer in XZ. Example: a chest 10 m from this stone and 8 m from another covering stone
        /// goes to the other stone. At equal distance, both settlements claim it.
        /// </summary>
        private static List<ZDO> WalkStoreChests(FrithstoneRegistry.Record settlement)
        {
            List<ZDO> found = new List<ZDO>();
            List<FrithstoneRegistry.Record> records = FrithstoneRegistry.All();
            foreach (string prefab in ChestPrefabs)
            foreach (ZDO chest in ZdoScan.All(prefab, 5f))
            {
                if (chest == null || !chest.IsValid() || chest.GetLong(ZDOVars.s_creator, 0L) == 0L
                    || chest.GetBool("inn_sort_leave_alone", false)) continue;
                Vector3 at = chest.GetPosition();
                if (!Frithstone.CoversPointAt(settlement.Position, at)) continue;
                float range = Utils.DistanceXZ(settlement.Position, at);
                bool nearerHome = false;
                foreach (FrithstoneRegistry.Record record in records)
                {
                    if (record == null || record.Id == settlement.Id) continue;
                    if (Utils.DistanceXZ(record.Position, at) < range && Frithstone.CoversPointAt(record.Position, at))
                    { nearerHome = true; break; }
                }
                if (!nearerHome) found.Add(chest);
            }
            return found;
        }
        /// <summary>
        /// Returns the loaded Container for a chest, or null when the chest has no instance in the
        /// scene or ZNetScene is absent.
        /// </summary>
        private static Container Built(ZDO chest)
        {
            GameObject instance = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(chest.m_uid) : null;
            return instance != null ? instance.GetComponent<Container>() : null;
        }
        /// <summary>Where a chest's food is read from: the live one while it is here, its
        /// saved copy while it is not.  The copy is read once per data revision.</summary>
        private static readonly Dictionary<ZDOID, KeyValuePair<uint, Inventory>> OpenedChests
            = new Dictionary<ZDOID, KeyValuePair<uint, Inventory>>();
        /// <summary>
        /// A loaded chest returns its real inventory, so the caller's edits change the chest
        /// itself. An unloaded chest is parsed from its saved items and cached under its
        /// DataRevision, so the copy is reused until the revision moves. It returns null when the
        /// chest has no items or its saved data fails to load.
        /// </summary>
        private static Inventory Open(ZDO chest, out Container live)
        {
            live = Built(chest);
            if (live != null) return live.GetInventory();
            uint revision = chest.DataRevision;
            if (OpenedChests.TryGetValue(chest.m_uid, out var cached) && cached.Key == revision) return cached.Value;
            byte[] items = chest.GetByteArray(ZDOVars.s_items, null);
            if (items == null || items.Length == 0) return null;
            // WarderobeSize is used for both width and height, giving a 12 by 12 inventory to load
            // the saved items into.
            Inventory inventory = new Inventory("store", null, WarderobeSize, WarderobeSize);
            try { inventory.Load(new ZPackage(items)); }
            catch (Exception) { return null; }
            // More than 512 cached copies clears them all; later reads parse the chests again.
            if (OpenedChests.Count > 512) OpenedChests.Clear();
            OpenedChests[chest.m_uid] = new KeyValuePair<uint, Inventory>(revision, inventory);
            return inventory;
        }
        /// <summary>Writing the saved copy of a chest nobody is here to see.</summary>
        private static bool MayWriteUnloaded(ZDO chest)
            => ZNet.instance != null && ZNet.instance.IsServer() && Ownership.TakeAbandoned(chest);
        /// <summary>
        /// Shared names of every cooking station's input items, built from the scene's prefabs.
        /// </summary>
        private static readonly HashSet<string> CookedFrom = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// The prefab count the set was last built at; -1 forces a build on the first call that has
        /// a ZNetScene.
        /// </summary>
        private static int _cookedFromBuilt = -1;

        /// <summary>One of a cooking station's inputs — raw food a station turns into
        /// something else.</summary>
        private static bool IsCookingInput(string sharedName)
        {
            // The set is rebuilt whenever the prefab count changes. Without a ZNetScene, the
            // previous set is used, which is empty before the first build.
            if (ZNetScene.instance != null && _cookedFromBuilt != ZNetScene.instance.m_prefabs.Count)
            {
                _cookedFromBuilt = ZNetScene.instance.m_prefabs.Count;
                CookedFrom.Clear();
                foreach (GameObject prefab in ZNetScene.instance.m_prefabs)
                {
                    CookingStation station = prefab != null ? prefab.GetComponent<CookingStation>() : null;
                    if (station?.m_conversion == null) continue;
                    foreach (CookingStation.ItemConversion item in station.m_conversion)
                    {
                        string from = item?.m_from?.m_itemData?.m_shared?.m_name;
                        if (from != null) CookedFrom.Add(from);
                    }
                }
            }
            return CookedFrom.Contains(sharedName);
        }

        /// <summary>What crew carries: nutritious food that travels and is not a cooking
        /// station's raw input.</summary>
        internal static bool IsReadyFood(ItemDrop.ItemData item)
            => SettlerMeals.IsNutritiousFood(item) && item.m_dropPrefab != null
                && TradeGoods.Travels(item) && !IsCookingInput(item.m_shared.m_name);

        /// <summary>Prefab name → stacks, on the same terms as <see cref="TakeFromStores"/>
        /// would take them.</summary>
        internal static Dictionary<string, int> FoodInStores(FrithstoneRegistry.Record settlement, bool ready, bool takeableOnly)
        {
            // Sums stacks per prefab across the store chests. Example: two chests holding 10 and 4
            // of the same food give 14. With ready set, only IsReadyFood items count; otherwise
            // any nutritious food counts.
            Dictionary<string, int> counts = new Dictionary<string, int>();
            bool server = ZNet.instance != null && ZNet.instance.IsServer();
            foreach (ZDO chest in StoreChests(settlement))
            {
                Inventory inventory = Open(chest, out Container live);
                // && binds before ||. A chest is skipped when it could not be opened, or when
                // takeableOnly is set and the chest is unloaded and this is not the server, since
                // a client cannot write such a chest.
                if (inventory == null || takeableOnly && live == null && !server) continue;
                foreach (ItemDrop.ItemData item in inventory.GetAllItems())
                {
                    if (item?.m_dropPrefab == null) continue;
                    if (!(ready ? IsReadyFood(item) : SettlerMeals.IsNutritiousFood(item))) continue;
                    counts.TryGetValue(item.m_dropPrefab.name, out int have);
                    counts[item.m_dropPrefab.name] = have + item.m_stack;
                }
            }
            return counts;
        }

        internal static bool IsServer => ZNet.instance != null && ZNet.instance.IsServer();
        /// <summary>Whether a settlement's food can be seen from here.</summary>
        internal static bool SeesLive(ZDOID stone)
            => IsServer || ZNetScene.instance != null && ZNetScene.instance.FindInstance(stone) != null;

        /// <summary>Records the food a settlement was last seen with, for those who cannot
        /// see it live.</summary>
        internal static void NoteSeen(FrithstoneRegistry.Record record, ZDO stone)
        {
            // Only the stone's owner, while the town is visible live and Utangard is enabled,
            // records anything. Values are written only when they differ from what is stored.
            if (record == null || stone == null || !stone.IsOwner() || !SeesLive(record.Id) || !Utangard.Enabled) return;
            if (Utangard.Is(stone))
            {
                int food = Utangard.FoodHeldLive(record, stone);
                if (stone.GetInt(ZdoFoodSeen, -1) != food) stone.Set(ZdoFoodSeen, food);
                return;
            }
            // A settlement that is not itself Utangard is recorded only when its owner also owns
            // some other Utangard stone.
            bool owned = false;
            foreach (FrithstoneRegistry.Record other in FrithstoneRegistry.All())
            {
                if (other == null || other.OwnerId != record.OwnerId || other.Id == record.Id || !Utangard.Is(other.Id))
                    continue;
                owned = true;
                break;
            }
            if (!owned) return;
            // Stores are counted with takeableOnly false, so unloaded chests' saved copies count
            // as well; Spare later subtracts the table's keep from the stores figure.
            string seen = TradeGoods.Total(DockFood(record)) + "|"
                        + TradeGoods.Total(FoodInStores(record, true, false)) + "|"
                        + Utangard.PeopleOf(record).Count;
            if (stone.GetString(ZdoSpareSeen, string.Empty) != seen) stone.Set(ZdoSpareSeen, seen);
        }

        /// <summary>What the people out of a settlement carry with them and have not put
        /// down yet; only recent bags count.</summary>
        internal static int OnTheWay(List<ZDO> people)
        {
            // Only people not present, whose bag is non-empty and was stamped within the last 7200
            // seconds, count. A missing stamp reads as 0 ticks, which makes the bag far too old.
            int total = 0;
            long now = DateTime.UtcNow.Ticks;
            foreach (ZDO person in people)
            {
                string carried = person?.GetString(ZdoCarried, string.Empty) ?? string.Empty;
                if (carried.Length == 0 || Utangard.Present(person)) continue;
                // UTC ticks are 100 ns, so dividing by 1e7 gives seconds.
                if ((now - person.GetLong(ZdoCarriedAt, 0L)) / 1e7 > OnTheWayAtMostSeconds) continue;
                total += TradeGoods.Total(TradeGoods.Read(carried));
            }
            return total;
        }
        /// <summary>How much of this town's food its own table keeps: two meals a head for
        /// those staying, plus the cooking reserve.</summary>
        internal static int TableKept(FrithstoneRegistry.Record town, int goers)
            => TableKept(Utangard.PeopleOf(town).Count, goers);

        /// <summary>The same, from a count of people.</summary>
        private static int TableKept(int people, int goers)
            => Mathf.Max(0, people - goers) * 2 + (InnConfig.CookingReserve?.Value ?? 5);

        /// <summary>What this town can put at a host's table: food in its trade chest, plus
        /// ready food in its store chests above the table's keep.  Read from the last seen
        /// figure while the town cannot be seen live.</summary>
        internal static int Spare(FrithstoneRegistry.Record town, int goers)
        {
            // Example of the unseen path: a stored "12|30|4" with goers 1 and a reserve of 5 keeps
            // (4-1)*2+5 = 11, so the result is 12 + max(0, 30-11) = 31. The trade chest figure is
            // never reduced by the keep.
            if (town == null) return 0;
            // If the stored figure is missing or does not parse into three ints, the live reading
            // below is used instead.
            if (!SeesLive(town.Id) && ZDOMan.instance?.GetZDO(town.Id) is ZDO stone)
            {
                string[] seen = stone.GetString(ZdoSpareSeen, string.Empty).Split('|');
                if (seen.Length == 3 && int.TryParse(seen[0], out int dock) && int.TryParse(seen[1], out int stores) && int.TryParse(seen[2], out int people))
                    return dock + Mathf.Max(0, stores - TableKept(people, goers));
            }
            int pool = TradeGoods.Total(DockFood(town));
            // takeableOnly is true here, so on a client only loaded store chests count. A negative
            // remainder adds nothing.
            int kept = TradeGoods.Total(FoodInStores(town, true, true)) - TableKept(town, goers);
            return pool + Mathf.Max(0, kept);
        }
        /// <summary>The food the trade chest offers, without cooking inputs — on the same
        /// terms <see cref="TakeForCrew"/> takes by.  A client counts it only while one of
        /// the trade chests is loaded.</summary>
        private static Dictionary<string, int> DockFood(FrithstoneRegistry.Record town)
        {
            // Keeps only food entries from RemoteDock.Offer that are not cooking inputs; a null
            // shared name is checked as the empty string.
            Dictionary<string, int> offered = new Dictionary<string, int>();
            foreach (KeyValuePair<string, int> pair in RemoteDock.Offer(town, true))
                if (Utangard.IsFood(pair.Key))
                    if (!IsCookingInput(NetNeeds.SharedOf(pair.Key) ?? string.Empty)) offered[pair.Key] = pair.Value;
            // On a client, the trade chest counts only while one of its chests is loaded.
            // TrueForAll on an empty list is true, so a town with no trade chests offers nothing
            // to a client.
            if (!IsServer && RemoteDock.ChestsOf(town).TrueForAll(chest => Built(chest) == null)) offered.Clear();
            return offered;
        }

        /// <summary>What a settlement's store chests hold of one good that travels.</summary>
        internal static int GoodsInStores(FrithstoneRegistry.Record settlement, string prefab)
        {
            // Counts loaded chests and saved copies alike, with no ownership or server check.
            int held = 0;
            foreach (ZDO chest in StoreChests(settlement))
            {
                Inventory inventory = Open(chest, out _);
                if (inventory == null) continue;
                foreach (ItemDrop.ItemData item in inventory.GetAllItems())
                    if (item?.m_dropPrefab != null && item.m_dropPrefab.name == prefab
                        && TradeGoods.Travels(item))
                        held += item.m_stack;
            }
            return held;
        }

        /// <summary>Goods drawn from a settlement's store chests by prefab.  It answers only
        /// with what it could actually take.</summary>
        internal static Dictionary<string, int> TakeGoodsFromStores(
            FrithstoneRegistry.Record settlement, Dictionary<string, int> wanted)
        {
            // left keeps only the positive wants. Each chest takes what it can: a loaded chest
            // through TradeGoods.Collect, an unloaded one by editing and saving its copy. The loop
            // stops once nothing is left.
            Dictionary<string, int> taken = new Dictionary<string, int>();
            Dictionary<string, int> left = new Dictionary<string, int>();
            foreach (KeyValuePair<string, int> pair in wanted)
                if (pair.Value > 0) left[pair.Key] = pair.Value;
            foreach (ZDO chest in StoreChests(settlement))
            {
                if (TradeGoods.Total(left) <= 0) break;
                Inventory inventory = Open(chest, out Container live);
                if (inventory == null) continue;
                Dictionary<string, int> got;
                if (live != null)
                {
                    // A copy of left is passed in, so Collect cannot change left; left is reduced
                    // from got after the branch.
                    got = TradeGoods.Collect(new Dictionary<string, int>(left), new List<Container> { live }, true);
                }
                else
                {
                    // An unloaded chest that may not be written is skipped, and its goods stay
                    // uncounted in taken.
                    if (!MayWriteUnloaded(chest)) continue;
                    got = new Dictionary<string, int>();
                    // The loop runs over a snapshot, because RemoveItem changes the inventory
                    // being read.
                    foreach (ItemDrop.ItemData item in new List<ItemDrop.ItemData>(inventory.GetAllItems()))
                    {
                        if (item?.m_dropPrefab == null || !left.TryGetValue(item.m_dropPrefab.name, out int need)
                            || need <= 0 || !TradeGoods.Travels(item)) continue;
                        int stack = Mathf.Min(need, item.m_stack);
                        string name = item.m_dropPrefab.name;
                        inventory.RemoveItem(item, stack);
                        OpenedChests.Remove(chest.m_uid); // the copy just written is the only truth now
                        left[name] = need - stack;
                        got.TryGetValue(name, out int have);
                        got[name] = have + stack;
                    }
                    if (got.Count > 0)
                    {
                        ZPackage package = new ZPackage();
                        inventory.Save(package);
                        // The whole saved item list is replaced by the edited copy. The cache
                        // entry was already removed, so the next Open parses the new bytes.
                        chest.Set(ZDOVars.s_items, package.GetArray());
                    }
                    // The unloaded branch has already lowered left as it went, so it skips the
                    // shared update below.
                    Add(taken, got);
                    continue;
                }
                foreach (KeyValuePair<string, int> pair in got)
                {
                    left.TryGetValue(pair.Key, out int need);
                    left[pair.Key] = Mathf.Max(0, need - pair.Value);
                }
                Add(taken, got);
            }
            return taken;
        }

        /// <summary>Food taken from a settlement's store chests, never below what is kept.</summary>
        internal static Dictionary<string, int> TakeFromStores(FrithstoneRegistry.Record settlement,
            int want, int keep, bool ready, List<string> said)
        {
            // The amount to take is capped at what is held minus keep. Example: 20 held, keep 11
            // and want 15 give 9; with 10 held and keep 11, nothing is taken.
            Dictionary<string, int> taken = new Dictionary<string, int>();
            Dictionary<string, int> held = FoodInStores(settlement, ready, true);
            int left = Mathf.Min(want, TradeGoods.Total(held) - keep);
            if (left <= 0) return taken;
            foreach (ZDO chest in StoreChests(settlement))
            {
                if (left <= 0) break;
                Inventory inventory = Open(chest, out Container live);
                if (inventory == null) continue;
                // For each chest, a wish list by prefab name is built from its matching stacks,
                // filled in order until room (the amount still needed) runs out.
                Dictionary<string, int> wanted = new Dictionary<string, int>();
                int room = left;
                foreach (ItemDrop.ItemData item in inventory.GetAllItems())
                {
                    if (room <= 0) break;
                    if (item?.m_dropPrefab == null) continue;
                    if (!(ready ? IsReadyFood(item) : SettlerMeals.IsNutritiousFood(item))) continue;
                    int grab = Mathf.Min(room, item.m_stack);
                    wanted.TryGetValue(item.m_dropPrefab.name, out int have);
                    wanted[item.m_dropPrefab.name] = have + grab;
                    room -= grab;
                }
                if (wanted.Count == 0) continue;
                Dictionary<string, int> got;
                if (live != null)
                {
                    got = TradeGoods.Collect(wanted, new List<Container> { live }, true);
                }
                else
                {
                    if (!MayWriteUnloaded(chest)) continue;
                    got = new Dictionary<string, int>();
                    foreach (ItemDrop.ItemData item in new List<ItemDrop.ItemData>(inventory.GetAllItems()))
                    {
                        if (item?.m_dropPrefab == null || !wanted.TryGetValue(item.m_dropPrefab.name, out int need)
                            || need <= 0) continue;
                        // The food test is checked again, because the wish list matches by prefab
                        // name alone.
                        if (!(ready ? IsReadyFood(item) : SettlerMeals.IsNutritiousFood(item))) continue;
                        int stack = Mathf.Min(need, item.m_stack);
                        string name = item.m_dropPrefab.name;
                        inventory.RemoveItem(item, stack);
                        OpenedChests.Remove(chest.m_uid);
                        wanted[name] = need - stack;
                        got.TryGetValue(name, out int have);
                        got[name] = have + stack;
                    }
                    if (got.Count > 0)
                    {
                        ZPackage package = new ZPackage();
                        inventory.Save(package);
                        chest.Set(ZDOVars.s_items, package.GetArray());
                    }
                }
                // Only what was really taken reduces left. A chest that gave nothing, or was
                // skipped, leaves the amount for the chests after it.
                int count = TradeGoods.Total(got);
                if (count > 0)
                {
                    said?.Add($"{TradeGoods.Write(got)} from store chest {chest.m_uid}"
                        + (live == null ? " (unloaded)" : string.Empty));
                    Add(taken, got);
                    left -= count;
                }
            }
            return taken;
        }

        /// <summary>A crew's board at a settlement: the trade chest goes first
        /// (RemoteDock.Take), then each store chest down to the table's keep.</summary>
        internal static Dictionary<string, int> TakeForCrew(FrithstoneRegistry.Record town,
            int want, int goers, List<string> said)
        {
            // The trade chest is claimed first, with prefabs in ordinal order so the same offer
            // always splits the same way.
            Dictionary<string, int> taken = new Dictionary<string, int>();
            if (town == null || want <= 0) return taken;
            Dictionary<string, int> ordered = DockFood(town);
            Dictionary<string, int> claimed = new Dictionary<string, int>();
            int left = want;
            List <string> orderedKeys = new List<string>(ordered.Keys);
            orderedKeys.Sort(StringComparer.Ordinal);
            foreach (string prefab in orderedKeys)
            {
                int grab = Mathf.Min(left, ordered[prefab]);
                if (grab > 0) { claimed[prefab] = grab; left -= grab; }
            }
            if (claimed.Count > 0)
            {
                // The claim may come back smaller, so the remainder is worked out from what Take
                // returned and not from the claim. Example: want 10, claim 6, get 4; then 6 are
                // sought from the stores.
                Dictionary<string, int> from = RemoteDock.Take(town, claimed, IsServer, true);
                if (TradeGoods.Total(from) > 0) said?.Add(TradeGoods.Write(from) + " from the trade chest");
                Add(taken, from);
            }
            left = want - TradeGoods.Total(taken);
            if (left > 0) Add(taken, TakeFromStores(town, left, TableKept(town, goers), true, said));
            return taken;
        }

        /// <summary>
        /// Adds each count in more onto into, creating keys that are missing.
        /// </summary>
        private static void Add(Dictionary<string, int> into, Dictionary<string, int> more)
        {
            foreach (KeyValuePair<string, int> pair in more)
            {
                into.TryGetValue(pair.Key, out int have);
                into[pair.Key] = have + pair.Value;
            }
        }

        /// <summary>The incoming goods, queued on the settlement itself.</summary>
        private static void AddToPocket(ZDO stone, Dictionary<string, int> goods)
        {
            // Each batch is appended to the stone's incoming string, separated by ';'.
            string held = stone.GetString("inn_settlement_incoming", string.Empty);
            string add = TradeGoods.Write(goods);
            stone.Set("inn_settlement_incoming", string.IsNullOrEmpty(held) ? add : held + ";" + add);
        }

        /// <summary>Splits the meals a town owes among the movers owned here and supplies
        /// each; answers how many movers took a share.</summary>
        internal static int Owe(List<ZDO> movers, FrithstoneRegistry.Record town, int meals, List<string> said)
        {
            // Only valid movers owned here share the meals. The remainder goes one each to the
            // first movers: 7 meals among 3 gives 3, 2 and 2. The result is the owned count, even
            // when some shares were 0.
            string code = SettlementCode.Of(ZDOMan.instance?.GetZDO(town.Id));
            List<ZDO> owned = movers.FindAll(person => person != null && person.IsValid() && person.IsOwner());
            if (meals <= 0 || owned.Count == 0 || code.Length == 0) return 0;
            int each = meals / owned.Count;
            int rest = meals % owned.Count;
            for (int i = 0; i < owned.Count; i++)
            {
                int share = each + (i < rest ? 1 : 0);
                if (share <= 0) continue;
                // Adds to any debt already held; the town code is replaced by this town's.
                owned[i].Set(ZdoDue, owned[i].GetInt(ZdoDue, 0) + share);
                owned[i].Set(ZdoDueFrom, code);
                Supply(owned[i], said);
            }
            return owned.Count;
        }

        private static bool SeesChestsOf(FrithstoneRegistry.Record town)
            => town != null && SeesLive(town.Id);

        /// <summary>Settles the meals a person is owed by their town: taken from its trade
        /// chest and store chests into the person's bag.  A town that no longer stands
        /// clears the debt.</summary>
        internal static void Supply(ZDO person, List<string> said)
        {
            // Either the town is gone and the debt is cleared, or the town is not visible here and
            // the person is released with the debt kept, or the debt is settled by an owner or the
            // server.
            int owed = person != null && person.IsValid() ? person.GetInt(ZdoDue, 0) : 0;
            if (owed <= 0) return;
            // A town that cannot be found clears the debt, but only where this peer owns the
            // person or the server takes them over.
            FrithstoneRegistry.Record settlement = FrithstoneRegistry.Find(SettlementCode.Standing(person.GetString(ZdoDueFrom, string.Empty)));
            if (settlement == null)
            {
                if (person.IsOwner() || IsServer && Ownership.TakeAbandoned(person))
                {
                    person.Set(ZdoDue, 0);
                    Diagnostics.Log($"Innangard[utangard]: {person.GetString("inn_name", "?")} was owed {owed} meal(s) " +
                        "by a town that no longer stands; nothing taken");
                }
                return;
            }
            if (!SeesChestsOf(settlement)) { Release(person); return; }
            if (!person.IsOwner())
            {
                // A server settles the debt of a mover nobody else owns.
                if (!IsServer || !Ownership.TakeAbandoned(person)) return;
            }
            List<string> taken = said ?? new List<string>();
            // goers 0 means the table keep counts every person of the town as staying.
            Dictionary<string, int> food = TakeForCrew(settlement, owed, 0, taken);
            // The debt is cleared before the bag is written; any shortfall is only logged and is
            // not owed again.
            person.Set(ZdoDue, 0);
            if (TradeGoods.Total(food) > 0)
            {
                Dictionary<string, int> bag = TradeGoods.Read(person.GetString(ZdoCarried, string.Empty));
                Add(bag, food);
                person.Set(ZdoCarried, TradeGoods.Write(bag));
                // Restamping makes the bag count as fresh for OnTheWay and restarts the 30-second
                // put-down wait.
                person.Set(ZdoCarriedAt, DateTime.UtcNow.Ticks);
            }
            Diagnostics.Log($"Innangard[utangard]: {person.GetString("inn_name", "?")} takes {TradeGoods.Total(food)} " +
                $"of {owed} meal(s) owed from {settlement.Name} as the crew's rations ({TradeGoods.Write(food)}" +
                (taken.Count > 0 ? "; " + string.Join("; ", taken) : string.Empty) + ")" +
                (TradeGoods.Total(food) < owed ? " - the town had no more to spare" : string.Empty));
        }

        /// <summary>A client gives up a person it no longer has loaded.</summary>
        private static void Release(ZDO person)
        {
            // Only a client gives a person up, and only one it owns but has no scene instance of.
            // It clears the owner with SetOwner(0).
            if (!IsServer && person.IsOwner() && ZNetScene.instance != null && ZNetScene.instance.FindInstance(person.m_uid) == null)
                person.SetOwner(0L);
        }
        /// <summary>The settle loop: owed meals are supplied, and people who are present put
        /// down a bag they have held long enough.</summary>
        internal static void Settle()
        {
            // Each settler found by the scan first has any debt settled, then puts down a bag it
            // has held for at least SettleAfterSeconds while present.
            if (ZNet.instance == null || ZDOMan.instance == null || !Utangard.Enabled) return;
            long now = DateTime.UtcNow.Ticks;
            foreach (ZDO person in ZdoScan.All("Innangard_Settler", 5f))
            {
                if (person == null || !person.IsValid()) continue;
                if (person.GetInt(ZdoDue, 0) > 0) Supply(person, null);
                string carried = person.GetString(ZdoCarried, string.Empty);
                if (carried.Length > 0 && Utangard.Present(person)
                    && (now - person.GetLong(ZdoCarriedAt, 0L)) / 1e7 >= SettleAfterSeconds)
                    PutDown(person, carried);
            }
            // Only the server refreshes the stones' seen figures and runs
            // SettlementTier.SweepKept.
            if (IsServer)
            {
                NoteSeenEverywhere();
                SettlementTier.SweepKept();
            }
        }
        /// <summary>
        /// If this peer can own the stone and then the person, the bag is queued whole into the
        /// stone's incoming string. Otherwise the person's owner delivers it into the town's loaded
        /// store and trade chests, keeping whatever does not fit.
        /// </summary>
        private static void PutDown(ZDO person, string carried)
        {
            // The home stone is found from inn_home, falling back to the person's current
            // position.
            FrithstoneRegistry.Record record = Utangard.StoneAt(person.GetVec3("inn_home", person.GetPosition()));
            ZDO stone = record != null ? ZDOMan.instance.GetZDO(record.Id) : null;
            if (stone == null || !stone.IsValid()) return;
            string who = person.GetString("inn_name", "?");
            // home only changes the wording of the log message.
            bool home = Utangard.Is(stone);
            Dictionary<string, int> goods = TradeGoods.Read(carried);
            if (stone.IsOwner() || (IsServer && Ownership.TakeAbandoned(stone)))
            {
                // The person and the town are brought to one owner before any food changes
                // hands: town first, then person.
                if (person.IsOwner() || Ownership.TakeAbandoned(person) || Ownership.Take(person))
                {
                    AddToPocket(stone, goods);
                    person.Set(ZdoCarried, string.Empty);
                    Utangard.FoodChanged(record.Id);
                    Diagnostics.Log($"Innangard[utangard]: {who} " + (home
                        ? "arrived at " + record.Name + " with the crew's rations"
                        : "is back at " + record.Name + "; the crew's rations go back to its stores")
                        + $": {TradeGoods.Total(goods)} ({carried})");
                    return;
                }
            }
            if (!person.IsOwner()) return;
            List<Container> chests = new List<Container>();
            foreach (ZDO chest in StoreChests(record))
            {
                Container live = Built(chest);
                if (live != null) chests.Add(live);
            }
            foreach (ZDO chest in RemoteDock.ChestsOf(record))
            {
                Container live = Built(chest);
                if (live != null) chests.Add(live);
            }
            // With no chests loaded here, a client releases the person; the bag stays for another
            // try.
            if (chests.Count == 0) { Release(person); return; }
            // Deliver returns what could not be placed. An unchanged string means nothing moved,
            // and a null result is stored as empty.
            string left = TradeGoods.Deliver(carried, chests, false);
            if (left == carried) return; // nothing could be written yet; try again
            person.Set(ZdoCarried, left ?? string.Empty);
            Utangard.FoodChanged(record.Id);
            Diagnostics.Log($"Innangard[utangard]: {who} put the crew's rations into the chests at {record.Name}: " +
                $"{TradeGoods.Total(goods) - TradeGoods.Total(TradeGoods.Read(left))} of {TradeGoods.Total(goods)}" +
                (string.IsNullOrEmpty(left) ? string.Empty : "; " + left + " kept until there is room"));
        }
        /// <summary>
        /// The Time.time at which the seen queue may next be rebuilt; rebuilds happen at most every
        /// 60 seconds.
        /// </summary>
        private static float _nextSeen;
        private const float NotedSeenEvery = 60f;

        /// <summary>Queued, not scanned: DockFood and FoodInStores walk every store chest of
        /// a town.</summary>
        private static readonly Queue<FrithstoneRegistry.Record> SeenQueue = new Queue<FrithstoneRegistry.Record>();
        /// <summary>
        /// Rebuilds the queue with every record whose owner has at least one Utangard stone, those
        /// stones included. Entries left over from the last round are dropped.
        /// </summary>
        private static void NoteSeenEverywhere()
        {
            if (Time.time < _nextSeen) return;
            _nextSeen = Time.time + NotedSeenEvery;
            SeenQueue.Clear();
            HashSet<long> ourSettlements = new HashSet<long>();
            foreach (FrithstoneRegistry.Record record in FrithstoneRegistry.All())
                if (record != null && Utangard.Is(record.Id)) ourSettlements.Add(record.OwnerId);
            foreach (FrithstoneRegistry.Record record in FrithstoneRegistry.All())
                if (record != null && ourSettlements.Contains(record.OwnerId)) SeenQueue.Enqueue(record);
        }

        /// <summary>One Stone's spare figure per call.</summary>
        internal static void PumpSeen()
        {
            // Handles one record per call. NoteSeen writes only as the stone's owner, so the stone
            // is first passed through Ownership.TakeAbandoned.
            if (SeenQueue.Count == 0) return;
            FrithstoneRegistry.Record record = SeenQueue.Dequeue();
            ZDO stone = record != null && ZDOMan.instance != null ? ZDOMan.instance.GetZDO(record.Id) : null;
            if (stone != null && stone.IsValid() && Ownership.TakeAbandoned(stone)) NoteSeen(record, stone);
        }

        /// <summary>A refit: carried goods and owed meals ride from the old body to the new
        /// one.</summary>
        internal static void CarryOver(ZDO source, ZDO destination)
        {
            // Only non-empty values are copied. The owed count replaces the destination's own
            // rather than adding to it, and the bag keeps its original stamp.
            if (source == null || destination == null) return;
            string carried = source.GetString(ZdoCarried, string.Empty);
            if (carried.Length > 0)
            {
                destination.Set(ZdoCarried, carried);
                destination.Set(ZdoCarriedAt, source.GetLong(ZdoCarriedAt, 0L));
            }
            int owed = source.GetInt(ZdoDue, 0);
            if (owed > 0)
            {
                destination.Set(ZdoDue, owed);
                destination.Set(ZdoDueFrom, source.GetString(ZdoDueFrom, string.Empty));
            }
        }
        /// <summary>
        /// The chest prefabs WalkStoreChests scans for store chests.
        /// </summary>
        private static readonly string[] ChestPrefabs = { "piece_chest_wood", "piece_chest", "piece_chest_barrel", "piece_chest_blackmetal", "piece_chest_grausten", "piece_chest_warderobe" };
        /// <summary>The size of the inventory a saved chest is read into.</summary>
        private const int WarderobeSize = 12;

        /// <summary>The store chests found for a settlement, kept for a few seconds; a new
        /// world clears them.</summary>
        private const float StoreChestsKeptFor = 5f;
        /// <summary>
        /// Per settlement: the unscaledTime of the walk and the chests it found.
        /// </summary>
        private static readonly Dictionary<ZDOID, KeyValuePair<float, List<ZDO>>> StoreChestCache = new Dictionary<ZDOID, KeyValuePair<float, List<ZDO>>>();
    }
}
