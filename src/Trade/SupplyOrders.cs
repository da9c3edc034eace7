using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Innangard.Trade
{
    /// <summary>
    /// What a town lacks, the other fetches - the settlement that wants
    /// something sends for it. It runs on the server, off a slow tick. A
    /// town with an import list and a gap (its target against what it
    /// last counted and what is already on the way) orders the goods
    /// from the same owner's other settlements, quickest route first.
    /// </summary>
    internal static class SupplyOrders
    {
        /// <summary>
        /// Seconds of Time.time between two supply passes.
        /// </summary>
        private const float BetweenTicks = 15f;

        /// <summary>Until a count beats the last delivery by this much,
        /// there is nothing to order against.</summary>
        internal const double SettleSeconds = 90.0;
        internal const float SnapshotEvery = 10f;
        /// <summary>No order below this.</summary>
        private const int SmallestBatch = 5;

        /// <summary>
        /// Zero, as set by RunNow, lets the next Tick run at once, since Time.time is never below
        /// zero.
        /// </summary>
        private static float _nextTick;
        internal static bool Verbose;

        /// <summary>Runs the next tick now.</summary>
        internal static void RunNow() => _nextTick = 0f;

        /// <summary>
        /// Trace lines reach the log only while Verbose is set; the log lines in ApplyImport and
        /// Order are written either way.
        /// </summary>
        private static void Why(string line)
        {
            if (Verbose)
                Diagnostics.Log("Innangard[supply]: " + line);
        }

        /// <summary>The settlement's import ledger, one shared-name per line.</summary>
        internal static HashSet<string> Imports(ZDO stone)
        {
            // A null or invalid stone yields an empty set. Names are matched ordinally, so case
            // counts.
            var set = new HashSet<string>(StringComparer.Ordinal);
            if (stone == null || !stone.IsValid()) return set;
            // Empty lines are dropped, so an empty ledger and a trailing newline both add nothing.
            foreach (var name in stone.GetString("inn_settlement_imports", "").Split('\n'))
                if (name.Length > 0) set.Add(name);
            return set;
        }

        /// <summary>Adds a good to the settlement's import ledger, or takes it off.</summary>
        internal static void ApplyImport(ZDO stone, string sharedName, bool on)
        {
            if (stone == null || string.IsNullOrEmpty(sharedName)) return;
            // A newline inside a name would read back as two separate goods.
            if (sharedName.Contains("\n")) return; // one line per good
            var set = Imports(stone);
            // Adding a good already listed, or removing one not listed, writes nothing and logs
            // nothing.
            bool changed = on ? set.Add(sharedName) : set.Remove(sharedName);
            if (!changed) return;
            // Sorted, so the same set always writes the same string.
            stone.Set("inn_settlement_imports", string.Join("\n", set.OrderBy(n => n, StringComparer.Ordinal)));
            Diagnostics.Log($"Innangard[supply]: {sharedName} is {(on ? "now" : "no longer")} imported by settlement {stone.m_uid}");
        }

        /// <summary>What the settlement holds of each imported good, at home
        /// and in its chests, stored on its ledger with the time of the count.
        /// A settlement without a resident counts the player-placed chests
        /// under its cover as well as its trade chests.</summary>
        internal static void NoteHeld(Frithstone stone)
        {
            // Only the peer that owns the stone counts, so one peer writes the snapshot.
            if (stone == null || !stone.IsNetworkOwner) return;
            var zdo = stone.LedgerZdo;
            var wants = Imports(zdo);
            // With no imports, no count is taken and the count time is not refreshed.
            if (wants.Count == 0) return;
            var settler = stone.Residents().FirstOrDefault(resident => resident != null && resident.IsValidSettler);
            IReadOnlyDictionary<string, int> held;
            // Starts with the trade chests. Without a resident, player-placed chests are added to
            // this same list.
            var onTile = TradeChest.Of(stone);
            if (settler != null)
            {
                SettlementStock.Invalidate(settler);
                held = SettlementStock.Held(settler);
            }
            else
            {
                held = new Dictionary<string, int>();
                foreach (var chest in SceneObjectCache.Get<Container>(0.5f))
                {
                    var piece = chest ? chest.GetComponent<Piece>() : null;
                    // Trade chests are already in the list, so they are skipped here to avoid
                    // counting them twice.
                    if (!piece || !piece.IsPlacedByPlayer() || TradeChest.Is(chest)) continue;
                    if (!chest.gameObject.activeInHierarchy) continue;
                    if (!stone.CoversPoint(chest.transform.position, 18f)) continue;
                    onTile.Add(chest);
                }
            }
            var tally = new Dictionary<string, int>(StringComparer.Ordinal);
            foreach (var chest in onTile)
            {
                var inventory = chest?.GetInventory();
                if (inventory == null) continue;
                foreach (var item in inventory.GetAllItems())
                {
                    // Only imported goods are tallied. Stacks of one good add up.
                    if (item?.m_shared == null || !wants.Contains(item.m_shared.m_name)) continue;
                    var shared = item.m_shared.m_name;
                    tally.TryGetValue(shared, out var have);
                    tally[shared] = have + item.m_stack;
                }
            }
            // Every imported good gets an entry, even at zero.
            var lines = new List<string>();
            foreach (var name in wants)
            {
                held.TryGetValue(name, out var atHome);
                tally.TryGetValue(name, out var inChests);
                // For example, 30 at home and 12 in chests stores "name=42".
                lines.Add(name + "=" + (atHome + inChests));
            }
            zdo.Set("inn_settlement_heldsnap", string.Join(";", lines));
            zdo.Set("inn_settlement_heldsnap_at", Now());
        }

        /// <summary>What a settlement last counted itself as holding.
        /// Empty until its first count.</summary>
        private static Dictionary<string, int> HeldOf(ZDO stone)
        {
            var held = new Dictionary<string, int>(StringComparer.Ordinal);
            foreach (var entry in stone.GetString("inn_settlement_heldsnap", "").Split(';'))
            {
                // LastIndexOf keeps a name that contains '=' whole. An empty name or an unparsable
                // count drops the entry.
                int eq = entry.LastIndexOf('=');
                if (eq > 0 && int.TryParse(entry.Substring(eq + 1), out var count))
                    held[entry.Substring(0, eq)] = count;
            }
            return held;
        }

        internal static void Tick()
        {
            if (Time.time < _nextTick) return;
            if (ZDOMan.instance == null || !ZNet.instance || ObjectDB.instance == null) return;
            // The timer moves on before the server check, so clients also wait a full interval.
            // The early return above does not move it, so Tick retries on the next call.
            _nextTick = Time.time + BetweenTicks;
            if (!ZNet.instance.IsServer()) return;

            var settlements = FrithstoneRegistry.All();

            // What is already on the road INTO each settlement, measured
            // in goods, not trips.
            Dictionary<string, Dictionary<string, int>> inbound = null;

            foreach (var needing in settlements)
            {
                var stone = ZDOMan.instance.GetZDO(needing.Id);
                // Only settlements whose dock is marked ready order goods.
                if (stone == null || !stone.IsValid() || !stone.GetBool("inn_settlement_dock", false))
                    continue;
                var imports = Imports(stone);
                if (imports.Count == 0) continue;

                // A gap is measured against what the settlement holds, so
                // the count must be newer than the last delivery by a margin.
                long at = stone.GetLong("inn_settlement_heldsnap_at");
                long tookAt = stone.GetLong("inn_settlement_takein_at");
                // A count of 0 means the settlement was never counted. For example, with a
                // delivery at 1000 a count at 1050 waits, and a count at 1090 may order.
                if (at == 0 || at < tookAt + SettleSeconds)
                {
                    Why($"{needing.Name}: no count newer than the last delivery yet " +
                        $"(counted {at}, delivery {tookAt})");
                    continue;
                }
                var sharedCode = SettlementCode.Of(stone);
                // Without a code, goods on the way here cannot be matched.
                if (string.IsNullOrEmpty(sharedCode)) continue;
                // Built at most once per tick, and only when some settlement gets this far.
                if (inbound == null) inbound = Inbound(settlements);
                inbound.TryGetValue(sharedCode, out var arriving);
                var targets = SettlementLedger.TargetsOf(stone);
                var held = HeldOf(stone);
                foreach (var shared in imports)
                {
                    if (!targets.TryGetValue(shared, out int target) || target <= 0) continue;
                    var prefab = ItemNames.PrefabOf(shared);
                    // Goods on the way are keyed by prefab, so a name with no prefab cannot be
                    // weighed.
                    if (prefab == null) continue;
                    held.TryGetValue(shared, out int atHome);
                    int onTheWay = 0;
                    arriving?.TryGetValue(prefab, out onTheWay);
                    // Can be negative when more is held or coming than the target.
                    int wanted = target - atHome - onTheWay;
                    // The floor is the larger of 5 and a fifth of the target, using integer
                    // division. For example, target 100, held 70 and 15 on the way gives 15, which
                    // is below 20, so nothing is ordered.
                    if (wanted < Mathf.Max(SmallestBatch, target / 5))
                    {
                        Why($"{needing.Name}: {shared} target {target}, held {atHome}, on the way {onTheWay} - nothing to order");
                        continue;
                    }
                    Why($"{needing.Name}: {shared} target {target}, held {atHome}, on the way {onTheWay} - ordering {wanted}");
                    // May return less than wanted, down to 0.
                    int dispatched = Order(needing, stone, shared, prefab, wanted, settlements);
                    // What was just sent counts as on the way for the rest of this tick.
                    if (dispatched > 0)
                    {
                        // A settlement with nothing on the way has no entry yet. Storing the new
                        // one lets later reads in this tick see it.
                        if (arriving == null)
                            inbound[sharedCode] = arriving = new Dictionary<string, int>();
                        arriving.TryGetValue(prefab, out int had);
                        arriving[prefab] = had + dispatched;
                    }
                }
            }
        }

        /// <summary>Asks `wanted` more of one good from the same owner's other
        /// settlements that do not keep it, quickest route first.</summary>
        private static int Order(FrithstoneRegistry.Record needing, ZDO needingZdo, string name,
            string prefab, int wanted, List<FrithstoneRegistry.Record> settlements)
        {
            var candidates = new List<(FrithstoneRegistry.Record source, List<Shipment.Hop> hops, double cost)>();
            foreach (var source in settlements)
            {
                // A settlement never orders from itself.
                if (source == null || source.Id == needing.Id) continue;
                // Owner 0 never counts as a match, so unowned settlements neither give nor
                // receive.
                if (source.OwnerId != needing.OwnerId || source.OwnerId == 0L) continue;
                var sourceZdo = ZDOMan.instance.GetZDO(source.Id);
                if (sourceZdo == null || !sourceZdo.IsValid()) continue;
                // A source that imports the good itself is not drawn from.
                if (Imports(sourceZdo).Contains(name)) continue;
                // A category set to Keep is never shipped out.
                if (NetMode.Get(sourceZdo, StockCategories.Of(name)) == NetMode.Mode.Keep)
                { Why($"{source.Name} keeps its {StockCategories.Of(name)}; not asked for {name}"); continue; }
                var route = Shipment.Plan(source.Id, needing.Id);
                if (route == null || route.Count == 0) continue;
                // The cost is the route's time in seconds. The cheapest routes are asked first.
                candidates.Add((source, route, Shipment.Seconds(source.Id, route)));
            }
            if (candidates.Count == 0)
                Why(needing.Name + ": no other settlement of the same owner has a way here");
            int dispatched = 0;
            foreach (var (source, hops, cost) in candidates.OrderBy(entry => entry.cost))
            {
                // Sources are asked until the gap is filled.
                if (dispatched >= wanted) break;
                int stock = RemoteDock.Offer(source, false).TryGetValue(prefab, out var have) ? have : 0;
                if (stock <= 0)
                { Why($"{source.Name} has no {prefab} in its trade chest ({RemoteDock.ChestsOf(source).Count} chest(s))"); continue; }

                var sourceZdo = ZDOMan.instance.GetZDO(source.Id);
                // When TakeAbandoned returns false, this source is passed over.
                if (sourceZdo == null || !Ownership.TakeAbandoned(sourceZdo)) continue;
                var cargo = RemoteDock.Take(source, new Dictionary<string, int>
                {
                    [prefab] = Mathf.Min(stock, wanted - dispatched),
                }, true, false);
                cargo.TryGetValue(prefab, out var lifted);
                // Only what was actually lifted counts, and it may be less than asked.
                if (lifted <= 0) continue;

                Shipment.Enqueue(sourceZdo, Shipment.Encode(hops, 0), TradeGoods.Write(cargo));
                dispatched += lifted;
                Diagnostics.Log($"Innangard[supply]: {needing.Name} was {wanted} {prefab} short of its target; " +
                    $"{lifted} set off from {source.Name} by {Shipment.Encode(hops, 0)}");
            }
            return dispatched;
        }

        /// <summary>What is already moving towards each settlement, by its
        /// code: caravans and ships under way, the onward legs of shipments
        /// inside settlements, and their incoming goods. Counted in goods,
        /// never trips.</summary>
        internal static Dictionary<string, Dictionary<string, int>> Inbound(List<FrithstoneRegistry.Record> settlements)
        {
            string CodeOf(ZDOID id)
            {
                // ZDOID.None and unknown ids give null, which Add ignores.
                var z = id == ZDOID.None ? null : ZDOMan.instance.GetZDO(id);
                return z == null ? null : SettlementCode.Of(z);
            }
            // A road's last stop is the last code in its onward list.
            string LastCode(string onward)
            {
                var hops = Shipment.Decode(onward);
                // An onward list that decodes empty gives no destination.
                return hops.Count > 0 ? hops[hops.Count - 1].Code : null;
            }

            var inbound = new Dictionary<string, Dictionary<string, int>>(StringComparer.Ordinal);
            void Add(string code, string cargo)
            {
                // Entries with no destination or no cargo are ignored.
                if (string.IsNullOrEmpty(code) || string.IsNullOrEmpty(cargo)) return;
                if (!inbound.TryGetValue(code, out var goods)) inbound[code] = goods = new Dictionary<string, int>();
                foreach (var good in TradeGoods.Read(cargo))
                {
                    goods.TryGetValue(good.Key, out var have);
                    goods[good.Key] = have + good.Value;
                }
            }

            foreach (var route in TradeRoute.All())
                foreach (var lane in Caravan.Lanes)
                {
                    var phase = Caravan.PhaseOf(route, lane);
                    if (phase == Caravan.Phase.Idle) continue;
                    // A caravan carrying its cargo back counts towards the
                    // settlement that sent it.
                    if (CaravanRuns.CarryingBack(route, lane))
                        Add(CodeOf(Caravan.SentBy(route, lane)), TradeGoods.Write(Caravan.CargoOf(route, lane)));
                    else if (phase == Caravan.Phase.Outbound)
                    {
                        var onward = Caravan.OnwardOf(route, lane);
                        // With no onward list, an outbound load is bound for whoever sent the
                        // other lane, which is the route's far end.
                        Add(onward.Length > 0 ? LastCode(onward)
                            : CodeOf(Caravan.SentBy(route, Caravan.Other(lane))),
                            TradeGoods.Write(Caravan.CargoOf(route, lane)));
                    }
                }
            foreach (var sea in SeaRoute.All())
                foreach (var lane in Caravan.Lanes)
                {
                    // Only outbound sea lanes are counted.
                    if (SeaVoyage.PhaseOf(sea, lane) != SeaVoyage.Phase.Outbound) continue;
                    var onward = SeaVoyage.OnwardOf(sea, lane);
                    Add(onward.Length > 0 ? LastCode(onward)
                        : CodeOf(SeaVoyage.SentBy(sea, Caravan.Other(lane))),
                        TradeGoods.Write(SeaVoyage.CargoOf(sea, lane)));
                }
            foreach (var record in settlements)
            {
                var zdo = ZDOMan.instance.GetZDO(record.Id);
                if (zdo == null || !zdo.IsValid()) continue;
                // The remaining onward legs of shipments inside this settlement,
                // by their destination.
                foreach (var line in zdo.GetString("inn_settlement_transit", "").Split('\n'))
                {
                    // Each transit line is "onward<TAB>cargo". Lines with no tab, or with an empty
                    // onward part, are skipped.
                    int tab = line.IndexOf('\t');
                    if (tab <= 0) continue;
                    var onward = line.Substring(0, tab);
                    Add(LastCode(onward), line.Substring(tab + 1));
                }
                // Incoming goods count for the settlement that holds them.
                Add(SettlementCode.Of(zdo), zdo.GetString("inn_settlement_incoming", ""));
            }
            return inbound;
        }

        /// <summary>
        /// Without a network instance this gives 0, which Tick treats as never counted.
        /// </summary>
        private static long Now() => ZNet.instance ? (long)ZNet.instance.GetTimeSeconds() : 0L;
    }

    /// <summary>Shared stock names back to object-db prefabs. Built from the
    /// object list and rebuilt only when that list changes size.</summary>
    internal static class ItemNames
    {
        private static readonly Dictionary<string, string> Prefabs = new Dictionary<string, string>(StringComparer.Ordinal);
        /// <summary>
        /// Set to -1 so the first call always builds the map.
        /// </summary>
        private static int _builtFrom = -1;

        internal static string PrefabOf(string sharedName)
        {
            if (string.IsNullOrEmpty(sharedName) || ObjectDB.instance == null) return null;
            // The map is rebuilt only when the item count differs from the count at the last
            // build.
            if (_builtFrom != ObjectDB.instance.m_items.Count)
            {
                _builtFrom = ObjectDB.instance.m_items.Count;
                Prefabs.Clear();
                foreach (var prefab in ObjectDB.instance.m_items)
                {
                    var item = prefab ? prefab.GetComponent<ItemDrop>() : null;
                    var name = item?.m_itemData?.m_shared?.m_name;
                    // When two prefabs share a name, the first one listed wins.
                    if (!string.IsNullOrEmpty(name) && !Prefabs.ContainsKey(name))
                        Prefabs[name] = prefab.name;
                }
            }
            return Prefabs.TryGetValue(sharedName, out var found) ? found : null;
        }
    }
}
