using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Innangard.Trade
{
    /// <summary>The settlement carries its own account of its needs, ITEM by ITEM, plus
    /// the kinds — what is pooled for it (food, meat, seed, ammunition) and what it holds. A Frithstone
    /// advertises from that. The values are ON THE STONE, so the same read is wanted on every machine.</summary>
    internal static class NetNeeds
    {
        /// <summary>Meals a settler eats in a game day.</summary>
        internal const int MealsPerDay = 2;

        /// <summary>How many days of food are pooled for each settler.</summary>
        internal const int FoodDays = 7;

        internal const int RawDays = 3;
        internal const int RawPerMeal = 1;

        /// <summary>What a single building material ADDS to the needs is capped, so a large plan does
        /// not swallow the whole account.</summary>
        internal const int BuildCap = 200;

        internal const int SeedPerFarmer = 20;

        private const float NoteEvery = 30f;

        private const float Reach = 18f;

        private const string KeyNeedItems = "inn_net_need_items";
        private const string KeyNeedPools = "inn_net_need_pools";
        private const string KeyHeldItems = "inn_net_held_items";
        private const string KeyHeldKinds = "inn_net_held_kinds";
        private const string KeyDockItems = "inn_net_dock_items";
        private const string KeyPop = "inn_net_pop";
        private const string KeyAt = "inn_net_at";

        /// <summary>Food, meat, seed and ammunition are the kinds pooled per settlement.</summary>
        internal static bool IsPooled(StockCategories.Kind kind) =>
            kind == StockCategories.Kind.Food || kind == StockCategories.Kind.Meat
            || kind == StockCategories.Kind.Seed || kind == StockCategories.Kind.Ammunition;

        /// <summary>Writes this settlement's needs, at most once every NoteEvery seconds — the single
        /// writer. Called from the Frithstone, which is what knows its borders and its residents.</summary>
        internal static void Note(Frithstone stone)
        {
            // Only the network owner writes, so every machine reads one account rather than
            // competing ones.
            if (stone == null || !stone.IsNetworkOwner || !TradeFeature.Enabled || ObjectDB.instance == null)
                return;
            ZDO zdo = stone.LedgerZdo;
            if (zdo == null || Utangard.IsAt(stone))
                return;
            ZDOID id = stone.PersistentId;
            // Throttled per stone, by local clock.
            if (NextNote.TryGetValue(id, out float next) && Time.time < next)
                return;
            // The next slot is booked before the work, so a missing record or a thrown error waits
            // the full NoteEvery seconds instead of retrying every call.
            NextNote[id] = Time.time + NoteEvery;
            FrithstoneRegistry.Record record = FrithstoneRegistry.Find(id);
            if (record == null)
                return;
            try
            {
                // A failure is logged and the previously written account stays as it was.
                Write(stone, zdo, record);
            }
            catch (Exception e)
            {
                Diagnostics.Log($"Innangard[net]: could not work out what {record.Name} needs: {e.Message}");
            }
        }

        private static void Write(Frithstone stone, ZDO zdo, FrithstoneRegistry.Record record)
        {
            // Population comes from the registry's people, while archers are counted from the
            // stone's live residents below.
            List<ZDO> people = Utangard.PeopleOf(record);
            int pop = people.Count;
            Dictionary<SettlerRole, int> roles = new Dictionary<SettlerRole, int>();
            foreach (ZDO person in people)
            {
                // A person with no role stored reads as role 0.
                SettlerRole role = (SettlerRole)person.GetInt("inn_role", 0);
                roles[role] = roles.TryGetValue(role, out int n) ? n + 1 : 1;
            }

            // The pools are per KIND — one need has no particular item — and the items are recorded for
            // the kinds that can resolve to one.
            Dictionary<StockCategories.Kind, int> pool = new Dictionary<StockCategories.Kind, int>();
            Dictionary<string, int> item = new Dictionary<string, int>(StringComparer.Ordinal);

            // Example: 5 settlers × 2 meals × 7 days = 70 food pooled. No settlers, no food pool.
            if (pop > 0)
                pool[StockCategories.Kind.Food] = pop * MealsPerDay * FoodDays;
            // Meat is a need only while there is a cooking place within the borders and a
            // cook to use it.
            int stations = 0;
            // Only active stations inside the borders, widened by Reach, count.
            foreach (CookingStation station in SceneObjectCache.Get<CookingStation>(0.5f))
                if (station != null && station.gameObject.activeInHierarchy
                    && stone.CoversPoint(station.transform.position, Reach))
                    stations++;
            // Example: 5 settlers × 2 meals × 3 days = 30 meat, and only with both a cook and a
            // station.
            if (Count(roles, SettlerRole.Cook) > 0 && stations > 0)
                pool[StockCategories.Kind.Meat] = pop * MealsPerDay * RawDays;
            if (Count(roles, SettlerRole.Farmer) > 0)
                pool[StockCategories.Kind.Seed] = Count(roles, SettlerRole.Farmer) * SeedPerFarmer;
            int archers = 0;
            foreach (SettlerController settler in stone.Residents())
                if (settler != null && settler.FindBow() != null)
                    archers++;
            // An unbound setting reads as 0, which leaves ammunition out of the pools.
            int arrowsEach = InnConfig.ArrowsPerArcher != null ? InnConfig.ArrowsPerArcher.Value : 0;
            if (archers > 0 && arrowsEach > 0)
                pool[StockCategories.Kind.Ammunition] = archers * arrowsEach;

            // Where miners or smiths live, each smelter within the borders asks for a
            // full load of every ore it takes and of its fuel.
            if (Count(roles, SettlerRole.Miner) + Count(roles, SettlerRole.Smith) > 0)
                foreach (Smelter smelter in SceneObjectCache.Get<Smelter>(0.5f))
                    if (smelter != null && smelter.gameObject.activeInHierarchy
                        && stone.CoversPoint(smelter.transform.position, Reach))
                    {
                        // Each smelter adds its own full load, so two smelters taking the same ore
                        // ask for twice m_maxOre.
                        if (smelter.m_conversion != null)
                            foreach (Smelter.ItemConversion conversion in smelter.m_conversion)
                                AddItem(item, conversion?.m_from?.m_itemData?.m_shared?.m_name,
                                    smelter.m_maxOre);
                        AddItem(item, smelter.m_fuelItem?.m_itemData?.m_shared?.m_name, smelter.m_maxFuel);
                    }

            // A settlement building something is advertised what its plans still lack — capped, because
            // the whole of a large plan is not what next week needs.
            Dictionary<string, int> building = new Dictionary<string, int>(StringComparer.Ordinal);
            foreach (Innangard.Blueprints.PlanPiece plan in Innangard.Blueprints.PlanPiece.Instances)
            {
                // A plan that is invalid, outside the borders or has no Piece target is skipped.
                Piece made = plan != null && plan.Valid && stone.CoversPoint(plan.transform.position, Reach)
                    ? plan.Target?.GetComponent<Piece>() : null;
                if (made?.m_resources == null)
                    continue;
                foreach (Piece.Requirement requirement in made.m_resources)
                {
                    string name = requirement?.m_resItem?.m_itemData?.m_shared?.m_name;
                    // Only the part of each requirement still outstanding is counted; amounts are
                    // summed across plans first.
                    int outstanding = plan.Outstanding(requirement);
                    if (name != null && outstanding > 0)
                        building[name] = building.TryGetValue(name, out int n) ? n + outstanding : outstanding;
                }
            }
            // The cap applies to the summed total per material, not per plan. Example: 150 + 120
            // outstanding across two plans advertises 200.
            foreach (KeyValuePair<string, int> line in building)
                AddItem(item, line.Key, Mathf.Min(line.Value, BuildCap));

            // What the settlement wants for itself on top. A booked line is its own need, so it is
            // taken off its kind's pool rather than counted twice.
            Dictionary<string, int> books = SettlementLedger.TargetsOf(zdo);
            foreach (KeyValuePair<string, int> line in books)
            {
                // Non-positive lines and names carrying the map's separators are skipped, since
                // they could not be written and read back.
                if (line.Value <= 0 || line.Key.IndexOf(';') >= 0 || line.Key.IndexOf('=') >= 0)
                    continue;
                // A booked amount replaces any smelter or building amount already set for that
                // item; it is not added to it.
                item[line.Key] = line.Value;
                StockCategories.Kind booked = StockCategories.Of(line.Key);
                // Example: food pool 70 with 30 of a food item booked leaves a pool of 40, never
                // below 0. A booked kind with no pool is left alone.
                if (pool.TryGetValue(booked, out int book))
                    pool[booked] = Mathf.Max(0, book - line.Value);
            }

            Dictionary<string, int> heldItem = HeldAll(stone);
            Dictionary<StockCategories.Kind, int> heldKind = new Dictionary<StockCategories.Kind, int>();
            foreach (KeyValuePair<string, int> held in heldItem)
            {
                StockCategories.Kind kind = StockCategories.Of(held.Key);
                // Food is counted only when edible, so inedible items of the food kind never raise
                // held food.
                if (CountsAs(held.Key, kind))
                    heldKind[kind] = heldKind.TryGetValue(kind, out int n) ? n + held.Value : held.Value;
            }

            // Held counts are written only for the items the settlement needs; a needed item it does
            // not hold is written as zero.
            Dictionary<string, int> heldSend = new Dictionary<string, int>(StringComparer.Ordinal);
            // Only needed items get a held line; a needed item not held is written as 0.
            foreach (string name in item.Keys)
                heldSend[name] = heldItem.TryGetValue(name, out int n) ? n : 0;
            // The dock's prefab counts become shared names to match the other maps.
            Dictionary<string, int> dock = SharedCounts(RemoteDock.Offer(record, true));

            // Maps are written in ordinal order, so the same account gives the same string on
            // every machine.
            zdo.Set(KeyNeedItems, WriteMap(item));
            // Kinds are written by enum name and read back with Enum.TryParse.
            zdo.Set(KeyNeedPools, string.Join(";", pool.Select(line => line.Key + "=" + line.Value)));
            zdo.Set(KeyHeldItems, WriteMap(heldSend));
            zdo.Set(KeyHeldKinds, string.Join(";", heldKind.Select(line => line.Key + "=" + line.Value)));
            zdo.Set(KeyDockItems, WriteMap(dock));
            zdo.Set(KeyPop, pop);
            // A positive time here is what Read and AdjustHeld take as "this settlement has been
            // counted".
            zdo.Set(KeyAt, Caravan.Now());
        }

        private static int Count(Dictionary<SettlerRole, int> roles, SettlerRole role) =>
            roles.TryGetValue(role, out int n) ? n : 0;

        private static void AddItem(Dictionary<string, int> item, string name, int amount)
        {
            // Empty names, non-positive amounts and names with ';' or '=' are dropped; repeats add
            // up.
            if (string.IsNullOrEmpty(name) || amount <= 0 || name.IndexOf(';') >= 0 || name.IndexOf('=') >= 0)
                return;
            item[name] = item.TryGetValue(name, out int n) ? n + amount : amount;
        }

        /// <summary>Everything in a settlement's backing stores, by SHARED name.</summary>
        private static Dictionary<string, int> HeldAll(Frithstone stone)
        {
            // With a valid resident, stock comes from the settlement count; without one, the
            // player's own chests are read directly.
            SettlerController settler = stone.Residents().FirstOrDefault(s => s != null && s.IsValidSettler);
            Dictionary<string, int> held;
            List<Container> shrines = TradeChest.Of(stone);
            if (settler != null)
            {
                SettlementStock.Invalidate(settler);
                held = new Dictionary<string, int>(StringComparer.Ordinal);
                // Copied into a new map so the shrine stock added below goes there, not into what
                // Held returned.
                foreach (KeyValuePair<string, int> line in SettlementStock.Held(settler))
                    held[line.Key] = line.Value;
            }
            else
            {
                held = new Dictionary<string, int>(StringComparer.Ordinal);
                shrines.AddRange(StorageChests(stone));
            }
            // The shrines' own stock books just the same — what the kin sent should
            // not read as an empty store.
            foreach (Container shrine in shrines)
            {
                Inventory inventory = shrine?.GetInventory();
                if (inventory == null)
                    continue;
                foreach (ItemDrop.ItemData item in inventory.GetAllItems())
                {
                    string name = item?.m_shared?.m_name;
                    if (name == null)
                        continue;
                    held[name] = held.TryGetValue(name, out int n) ? n + item.m_stack : item.m_stack;
                }
            }
            return held;
        }

        /// <summary>The settlement's own ordinary chests — inside its borders, not a shrine, placed by a player.</summary>
        internal static List<Container> StorageChests(Frithstone stone)
        {
            List<Container> list = new List<Container>();
            foreach (Container container in SceneObjectCache.Get<Container>(0.5f))
            {
                Piece piece = container != null ? container.GetComponent<Piece>() : null;
                // Shrines are excluded here because HeldAll already reads them through TradeChest.
                if (piece == null || !piece.IsPlacedByPlayer() || TradeChest.Is(container))
                    continue;
                if (!container.gameObject.activeInHierarchy
                    || !stone.CoversPoint(container.transform.position, Reach))
                    continue;
                list.Add(container);
            }
            return list;
        }

        /// <summary>A draw from or a delivery to a settlement moves its written held
        /// counts straight away (sign -1 or +1), item by item and kind by kind, so the advertised stock
        /// does not wait for the next count. Only settlements that have been counted are adjusted.</summary>
        internal static void AdjustHeld(ZDO stone, Dictionary<string, int> byPrefab, int sign)
        {
            if (stone == null || !stone.IsValid() || byPrefab == null || byPrefab.Count == 0
                || stone.GetLong(KeyAt, 0L) <= 0L)
                return;
            Dictionary<string, int> item = ParseMap(stone.GetString(KeyHeldItems, string.Empty));
            Dictionary<StockCategories.Kind, int> kind = ParseKinds(stone.GetString(KeyHeldKinds, string.Empty));
            bool anyItem = false, anyKind = false;
            foreach (KeyValuePair<string, int> give in byPrefab)
            {
                // Deliveries and draws arrive by prefab name; the written maps are by shared name.
                string shared = SharedOf(give.Key);
                if (shared == null || give.Value <= 0)
                    continue;
                // Only items already on the written held map (the needed ones) change; no new
                // lines are added. Example: held 10, a draw of 15 leaves 0, not -5.
                if (item.TryGetValue(shared, out int n))
                {
                    item[shared] = Math.Max(0, n + sign * give.Value);
                    anyItem = true;
                }
                StockCategories.Kind kindOf = StockCategories.Of(shared);
                // The kind total moves even for items with no held line, as long as the item
                // counts toward its kind.
                if (CountsAs(shared, kindOf))
                {
                    // A kind not yet written starts from 0.
                    kind.TryGetValue(kindOf, out int k);
                    kind[kindOf] = Math.Max(0, k + sign * give.Value);
                    anyKind = true;
                }
            }
            // Nothing is rewritten unless a line actually changed.
            if (anyItem)
                stone.Set(KeyHeldItems, WriteMap(item));
            if (anyKind)
                stone.Set(KeyHeldKinds, string.Join(";", kind.Select(line => line.Key + "=" + line.Value)));
        }

        private static string WriteMap(Dictionary<string, int> map)
        {
            return string.Join(";", map.OrderBy(line => line.Key, StringComparer.Ordinal)
                .Select(line => line.Key + "=" + line.Value));
        }

        private static Dictionary<string, int> ParseMap(string written)
        {
            Dictionary<string, int> map = new Dictionary<string, int>(StringComparer.Ordinal);
            foreach (string cell in written.Split(';'))
            {
                // Split at the last '=', and a cell with no name before it is skipped; an empty
                // string gives an empty map.
                int split = cell.LastIndexOf('=');
                if (split > 0 && int.TryParse(cell.Substring(split + 1), out int n))
                    map[cell.Substring(0, split)] = n;
            }
            return map;
        }

        private static Dictionary<StockCategories.Kind, int> ParseKinds(string written)
        {
            Dictionary<StockCategories.Kind, int> map = new Dictionary<StockCategories.Kind, int>();
            foreach (KeyValuePair<string, int> line in ParseMap(written))
                if (Enum.TryParse(line.Key, out StockCategories.Kind kind))
                    map[kind] = line.Value;
            return map;
        }

        /// <summary>An item counts toward a kind only if its shared name is of that kind, and toward
        /// food only if it is edible.</summary>
        internal static bool CountsAs(string shared, StockCategories.Kind kind)
        {
            if (string.IsNullOrEmpty(shared) || StockCategories.Of(shared) != kind)
                return false;
            // Kinds other than food count without the edibility test.
            return kind != StockCategories.Kind.Food || Edible(shared);
        }

        /// <summary>Shared names of consumables that give health or stamina, raw crops excepted; rebuilt
        /// whenever the item database changes size.</summary>
        private static readonly HashSet<string> EdibleNames = new HashSet<string>(StringComparer.Ordinal);
        private static int _edibleBuiltFrom = -1;

        internal static bool Edible(string shared)
        {
            if (ObjectDB.instance == null)
                return false;
            // Rebuilt only when the number of items in the database changes.
            if (_edibleBuiltFrom != ObjectDB.instance.m_items.Count)
            {
                _edibleBuiltFrom = ObjectDB.instance.m_items.Count;
                EdibleNames.Clear();
                foreach (GameObject prefab in ObjectDB.instance.m_items)
                {
                    ItemDrop.ItemData.SharedData item = prefab != null ? prefab.GetComponent<ItemDrop>()?.m_itemData?.m_shared : null;
                    if (item == null || item.m_itemType != ItemDrop.ItemData.ItemType.Consumable)
                        continue;
                    // An edible raw crop stays out of the food count.
                    if ((item.m_food > 0f || item.m_foodStamina > 0f) && !SettlerMeals.RawCrops.Contains(item.m_name))
                        EdibleNames.Add(item.m_name);
                }
            }
            return EdibleNames.Contains(shared);
        }

        /// <summary>Meat held back from the spare count while the settlement is short of food: as much
        /// as its food pool exceeds the food it holds. Other kinds hold nothing back.</summary>
        internal static int RawHeldBack(Snap snap, StockCategories.Kind kind) =>
            kind == StockCategories.Kind.Meat
                ? Mathf.Max(0, snap.PoolOf(StockCategories.Kind.Food) - snap.HeldOf(StockCategories.Kind.Food)) : 0;

        internal static Snap Read(ZDO stone)
        {
            Snap snap = new Snap();
            if (stone == null || !stone.IsValid())
                return snap;
            snap.At = stone.GetLong(KeyAt, 0L);
            // No positive time means no count; the snap stays empty with Exists false.
            snap.Exists = snap.At > 0L;
            if (!snap.Exists)
                return snap;
            snap.Pop = stone.GetInt(KeyPop, 0);
            foreach (KeyValuePair<string, int> line in ParseMap(stone.GetString(KeyNeedItems, string.Empty)))
                snap.NeedItem[line.Key] = line.Value;
            foreach (KeyValuePair<StockCategories.Kind, int> line in ParseKinds(stone.GetString(KeyNeedPools, string.Empty)))
                snap.Pool[line.Key] = line.Value;
            foreach (KeyValuePair<string, int> line in ParseMap(stone.GetString(KeyHeldItems, string.Empty)))
                snap.HeldItem[line.Key] = line.Value;
            foreach (KeyValuePair<StockCategories.Kind, int> line in ParseKinds(stone.GetString(KeyHeldKinds, string.Empty)))
                snap.HeldKind[line.Key] = line.Value;
            foreach (KeyValuePair<string, int> line in ParseMap(stone.GetString(KeyDockItems, string.Empty)))
                snap.DockItem[line.Key] = line.Value;
            return snap;
        }

        /// <summary>The kind line: what the kin sees a settlement holding and what it would let go,
        /// against its needs.</summary>
        internal static Line Of(ZDO stone, StockCategories.Kind kind)
        {
            Snap snap = Read(stone);
            Line line = new Line { Known = snap.Exists };
            if (!snap.Exists)
                return line;
            // Example: meat held 40, meat need 10, food pool 70 with food held 50 holds back 20
            // meat, leaving spare 10; a dock offering 6 meat makes shareable 6.
            line.Held = snap.HeldOf(kind);
            line.Need = snap.NeedOf(kind);
            // Spare is what is held beyond the need and any meat held back for food.
            line.Spare = Mathf.Max(0, line.Held - line.Need - RawHeldBack(snap, kind));
            // Shareable never exceeds what the dock offers of that kind.
            line.Shareable = Mathf.Min(line.Spare, snap.DockOf(kind));
            return line;
        }

        internal struct ItemLine
        {
            internal string SharedName;
            internal int Held;
            internal int Need;
            internal int Target;
            internal int Shareable;
        }

        internal struct Line
        {
            internal int Held;
            internal int Need;
            internal int Spare;
            internal int Shareable;
            internal int Incoming;
            internal bool Known;
        }

        /// <summary>A settlement's needs and stock as last written on its stone.</summary>
        internal sealed class Snap
        {
            internal bool Exists;
            internal long At;
            internal int Pop;

            internal readonly Dictionary<string, int> NeedItem = new Dictionary<string, int>(StringComparer.Ordinal);
            internal readonly Dictionary<StockCategories.Kind, int> Pool = new Dictionary<StockCategories.Kind, int>();
            internal readonly Dictionary<string, int> HeldItem = new Dictionary<string, int>(StringComparer.Ordinal);
            internal readonly Dictionary<StockCategories.Kind, int> HeldKind = new Dictionary<StockCategories.Kind, int>();
            internal readonly Dictionary<string, int> DockItem = new Dictionary<string, int>(StringComparer.Ordinal);

            internal int PoolOf(StockCategories.Kind kind) =>
                Pool.TryGetValue(kind, out int n) ? n : 0;

            internal int HeldOf(StockCategories.Kind kind) =>
                HeldKind.TryGetValue(kind, out int n) ? n : 0;

            /// <summary>The kind's pool plus every needed item of that kind.</summary>
            internal int NeedOf(StockCategories.Kind kind)
            {
                int need = PoolOf(kind);
                foreach (KeyValuePair<string, int> line in NeedItem)
                    if (StockCategories.Of(line.Key) == kind)
                        need += line.Value;
                return need;
            }

            internal int DockOf(StockCategories.Kind kind)
            {
                int dock = 0;
                foreach (KeyValuePair<string, int> line in DockItem)
                    if (CountsAs(line.Key, kind))
                        dock += line.Value;
                return dock;
            }
        }

        /// <summary>Every needed ITEM of one kind, for the overview's detail column.</summary>
        internal static List<ItemLine> ItemsOf(ZDO stone, StockCategories.Kind kind)
        {
            Snap snap = Read(stone);
            // Targets are read live from the ledger, so they can be newer than the last written
            // count.
            Dictionary<string, int> books = SettlementLedger.TargetsOf(stone);
            List<ItemLine> list = new List<ItemLine>();
            foreach (KeyValuePair<string, int> need in snap.NeedItem)
            {
                if (StockCategories.Of(need.Key) != kind)
                    continue;
                // A missing held, dock or target line reads as 0.
                snap.HeldItem.TryGetValue(need.Key, out int held);
                snap.DockItem.TryGetValue(need.Key, out int dock);
                books.TryGetValue(need.Key, out int book);
                // Per item, shareable is held beyond need, capped by the dock; no meat is held
                // back here, unlike in the kind line.
                list.Add(new ItemLine
                {
                    SharedName = need.Key, Held = held, Need = need.Value, Target = book,
                    Shareable = Mathf.Min(Mathf.Max(0, held - need.Value), dock)
                });
            }
            return list;
        }

        /// <summary>The reason a kind is advertised the way it is — the detail column's line for why.</summary>
        internal static string Why(ZDO stone, StockCategories.Kind kind)
        {
            Snap snap = Read(stone);
            if (!snap.Exists)
                return "no count yet";
            List<string> parts = new List<string>();
            if (snap.PoolOf(kind) > 0)
                parts.Add($"pooled {snap.PoolOf(kind)}");
            foreach (KeyValuePair<string, int> need in snap.NeedItem)
                if (StockCategories.Of(need.Key) == kind)
                    parts.Add($"{need.Key} {need.Value}");
            return parts.Count > 0 ? string.Join(", ", parts) : "nothing needed";
        }

        internal static int Age(ZDO stone)
        {
            long at = Read(stone).At;
            // A settlement never counted reads as int.MaxValue old; a clock that runs backwards
            // reads as 0.
            return at > 0L ? (int)Math.Max(0L, Caravan.Now() - at) : int.MaxValue;
        }

        /// <summary>
        /// Kept per machine and never shared; only the owner's Note reads it.
        /// </summary>
        private static readonly Dictionary<ZDOID, float> NextNote =
            new Dictionary<ZDOID, float>();

        /// <summary>Per-prefab SHARED names, built once per item database — GetItemPrefab is a linear
        /// scan, and the books and the shrine's offer both map prefabs on hot paths.</summary>
        private static readonly Dictionary<string, string> PrefabShared =
            new Dictionary<string, string>(StringComparer.Ordinal);
        private static int _sharedBuiltFrom = -1;

        internal static string SharedOf(string prefab)
        {
            if (ObjectDB.instance == null || string.IsNullOrEmpty(prefab))
                return null;
            // The cache is emptied whenever the item database changes size.
            if (_sharedBuiltFrom != ObjectDB.instance.m_items.Count)
            {
                _sharedBuiltFrom = ObjectDB.instance.m_items.Count;
                PrefabShared.Clear();
            }
            if (PrefabShared.TryGetValue(prefab, out string shared))
                return shared;
            shared = ObjectDB.instance.GetItemPrefab(prefab)?.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_name;
            // A failed lookup is cached as null, so the scan is not repeated for the same prefab.
            PrefabShared[prefab] = shared;
            return shared;
        }

        /// <summary>Dock prefab-name counts into shared-name counts, dropping names
        /// that carry the separators this map is stored and parsed with.</summary>
        internal static Dictionary<string, int> SharedCounts(Dictionary<string, int> byPrefab)
        {
            Dictionary<string, int> shared = new Dictionary<string, int>(StringComparer.Ordinal);
            foreach (KeyValuePair<string, int> line in byPrefab)
            {
                string name = SharedOf(line.Key);
                // Several prefabs with the same shared name add into one line.
                if (name != null && name.IndexOf(';') < 0 && name.IndexOf('=') < 0)
                    shared[name] = shared.TryGetValue(name, out int n) ? n + line.Value : line.Value;
            }
            return shared;
        }
    }
}
