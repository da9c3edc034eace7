using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Innangard.Trade
{
    // The network balances itself: each settlement's own motives say what it has left to
    // give, what it needs, and what its standing answers mean, and its stone carries the
    // result. A wanted good is filled from the trade chests of other settlements of the
    // same owner, and goods of a kind a settlement keeps down are carried to a settlement
    // that collects them.
    //
    // Balances, it does not drain: a settlement keeps what it needs itself, what it ordered
    // for other settlements, and what each of its own motives answers for.
    //
    // Goods not yet in a trade chest are staged as an order its caretakers carry there.
    // Only what the trade chest holds travels, and only as much as the settlement answers
    // for, fitted by weight.
    internal static class NetBalance
    {
        // What the balance needs to know about one town for this round.
        private sealed class Town { public FrithstoneRegistry.Record Rec; public ZDO Zdo; public string Code; public NetNeeds.Snap Snap; public Dictionary<string, int> DockPrefab; public Dictionary<string, int> DockShared; public Dictionary<string, int> Coming = new Dictionary<string, int>(StringComparer.Ordinal); public readonly Dictionary<string, int> SpareLeft = new Dictionary<string, int>(StringComparer.Ordinal); public readonly Dictionary<StockCategories.Kind, int> PoolLeft = new Dictionary<StockCategories.Kind, int>(); public readonly Dictionary<StockCategories.Kind, string> Why = new Dictionary<StockCategories.Kind, string>(); public Frithstone Live; public bool Docked; public readonly Dictionary<string, int> HeldBack = new Dictionary<string, int>(StringComparer.Ordinal); }
        private sealed class Link { public List<Shipment.Hop> Plan; public double Seconds; public string Why; }
        // One shortage: a named good, or (Item null) any good of a kind.
        private sealed class Short { public Town Town; public string Item; public StockCategories.Kind Kind; public int Amount; public int Need; }

        private static float _nextTick;
        /// <summary>
        /// The order each settlement had at the end of the last round, keyed by settlement code.
        /// </summary>
        private static readonly Dictionary<string, string> _orderLeft = new Dictionary<string, string>(StringComparer.Ordinal);
        private static readonly Dictionary<string, long> _stagedAt = new Dictionary<string, long>(StringComparer.Ordinal);
        private static readonly HashSet<string> _waiting = new HashSet<string>(StringComparer.Ordinal);
        private const float BetweenTicks = 20f;
        /// <summary>
        /// MostLoads caps shipments per round, shortages and depots together.
        /// </summary>
        private const int MostLoads = 8;
        private const float MostKilos = 600f;
        private const int Backpressure = 800;
        private const int SmallestBatch = 5, MostStaged = 60;
        // A load waits until this much is assembled (and says so), instead of quietly
        // dribbling out.
        private const int MinLoad = 20;
        // A shortage counts once it reaches max(5, need/5), or the whole need when that is
        // smaller.
        private const int SmallestShortage = 5;
        // The order and reservation riders a settlement's stone keeps for its carrier.
        internal const string StageKey = "inn_net_stage", ReservedKey = "inn_net_reserved", ReservedAtKey = "inn_net_reserved_at";
        /// <summary>
        /// In seconds: a reservation lasts six minutes and is renewed each minute while it is in
        /// use.
        /// </summary>
        private const double ReserveLasts = 6 * 60, ReserveRenew = 60;
        private const double MostSettle = 5 * 60;
        internal static readonly List<string> Report = new List<string>();
        internal static long ReportAt;
        private static readonly Dictionary<string, int> _unreachable = new Dictionary<string, int>();
        private static readonly Dictionary<string, string> _unreachableWhy = new Dictionary<string, string>();
        private static readonly Dictionary<string, List<string>> _nobodyHas = new Dictionary<string, List<string>>();
        private static readonly Dictionary<string, Link> Links = new Dictionary<string, Link>(StringComparer.Ordinal);

        internal static void RunNow() { _nextTick = 0f; }

        internal static void Tick()
        {
            if (Time.time < _nextTick || ZNet.instance == null || ZDOMan.instance == null || ObjectDB.instance == null) return;
            if (!TradeFeature.Enabled) return;
            // The timer is set before the server check, so clients also wait out the interval.
            // TestPace only shortens it: a pace of 4 gives 5 s.
            _nextTick = Time.time + BetweenTicks / Mathf.Max(1f, Caravan.TestPace);
            if (!ZNet.instance.IsServer()) return;
            // A failed round is logged and tried again at the next interval.
            try { using (Perf.Measure("plugin.netbalance/round")) Round(); }
            catch (Exception error) { Diagnostics.Log("Innangard[net]: the balancing round failed: " + error); }
        }

        private static void Say(string line)
        {
            Report.Add(line);
            // Report keeps at most 120 lines, dropping the oldest.
            if (Report.Count > 120) Report.RemoveAt(0);
        }

        private static void Round()
        {
            Report.Clear();
            _unreachable.Clear();
            _unreachableWhy.Clear();
            _nobodyHas.Clear();
            ReportAt = Caravan.Now();
            // Ways are planned fresh each round, so owners or roads that changed are seen again.
            Links.Clear();
            var stones = FrithstoneRegistry.All();
            var inbound = SupplyOrders.Inbound(stones);
            var towns = new List<Town>();
            var counted = new List<(string Code, ZDO Zdo)>();
            foreach (var rec in stones)
            {
                var zdo = ZDOMan.instance.GetZDO(rec.Id);
                // Unowned stones and outposts take no part.
                if (zdo == null || !zdo.IsValid() || rec.OwnerId == 0L || Utangard.Is(zdo)) continue;
                var code = SettlementCode.Of(zdo);
                var snap = NetNeeds.Read(zdo);
                if (string.IsNullOrEmpty(code) || !snap.Exists) { Say(rec.Name + ": no count of what it needs yet (it counts while somebody is there)"); continue; }
                counted.Add((code, zdo));
                // The later of the take-in time and the last staged pickup; it is passed to
                // Settling as the move time, not as a count time.
                long countedAt = Math.Max(zdo.GetLong("inn_settlement_takein_at", 0L), StagedAt(code, zdo));
                if (Settling(zdo, snap.At, countedAt))
                {
                    // Logged once per stretch of sitting out; _waiting is cleared when the
                    // settlement takes part again.
                    if (_waiting.Add(code)) Diagnostics.Log($"Innangard[net]: {rec.Name} moved goods between its chests at {countedAt} and last counted at {snap.At}; "
                        + "it sits out the network until it counts again");
                    Say(rec.Name + ": sits out this round - goods were just moved between its chests and it has not counted them yet");
                    KeepReserved(zdo);
                    continue;
                }
                _waiting.Remove(code);
                var town = new Town { Rec = rec, Zdo = zdo, Code = code, Snap = snap, Docked = zdo.GetBool("inn_settlement_dock", false) };
                town.DockPrefab = RemoteDock.Offer(rec, true);
                town.DockShared = NetNeeds.SharedCounts(town.DockPrefab);
                if (inbound.TryGetValue(code, out var comingFor))
                    foreach (var line in comingFor)
                    {
                        // Incoming prefabs are counted under their shared good; prefabs without
                        // one are not counted.
                        var shared = NetNeeds.SharedOf(line.Key);
                        if (shared != null) town.Coming[shared] = town.Coming.TryGetValue(shared, out var got) ? got + line.Value : line.Value;
                    }
                var node = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(rec.Id) : null;
                town.Live = node != null ? node.GetComponent<Frithstone>() : null;
                Prepare(town);
                towns.Add(town);
            }
            if (towns.Count < 2)
            {
                // With fewer than two towns nothing is balanced. If others are only sitting out,
                // the rest keep their reservations alive until they return.
                if (counted.Count >= 2) foreach (var lonely in towns) KeepReserved(lonely.Zdo);
                // Orders are remembered even when the round stops early, so the next StagedAt sees
                // what was taken.
                RememberOrders(counted);
                return;
            }
            var shorts = new List<Short>();
            foreach (var id in towns)
            {
                foreach (var item in id.Snap.NeedItem)
                {
                    var shared = item.Key;
                    var need = item.Value;
                    var gap = need - HeldItem(id, shared) - Coming(id, shared);
                    // Worked threshold: need 100 counts from a gap of 20, need 12 from 5, and need
                    // 3 only when all 3 are missing.
                    if (gap >= Math.Min(need, Math.Max(SmallestShortage, need / SmallestShortage)))
                        shorts.Add(new Short { Town = id, Item = shared, Kind = StockCategories.Of(shared), Amount = gap, Need = need });
                }
                foreach (var pool in id.Snap.Pool)
                {
                    var kind = pool.Key;
                    var need = pool.Value;
                    if (need <= 0) continue;
                    var coming = 0;
                    foreach (var line in id.Coming)
                        if (StockCategories.Of(line.Key) == kind && !id.Snap.NeedItem.ContainsKey(line.Key)) coming += line.Value;
                    var gap = need - PoolHeld(id, kind) - coming;
                    if (gap >= Math.Min(need, Math.Max(SmallestShortage, need / SmallestShortage))) shorts.Add(new Short { Town = id, Item = null, Kind = kind, Amount = gap, Need = need });
                }
            }
            // Worst off first, by the share of its need that is short.
            shorts.Sort((a, b) =>
            {
                // The largest share short comes first. Ties go by town code plus good, so a kind
                // shortage (no good) sorts before the goods of its town.
                var c = ((double)b.Amount / Math.Max(1, b.Need)).CompareTo((double)a.Amount / Math.Max(1, a.Need));
                return c != 0 ? c : string.CompareOrdinal(a.Town.Code + a.Item, b.Town.Code + b.Item);
            });
            var loads = 0;
            foreach (var id in towns)
            {
                // Each round rebuilds the orders: a stone this server can take starts with an
                // empty order, which Fill may write again. This runs after StagedAt has compared
                // the old order, and before Fill reads it as "already asked".
                if (string.IsNullOrEmpty(id.Zdo.GetString(StageKey, string.Empty))) continue;
                if (Ownership.TakeAbandoned(id.Zdo)) id.Zdo.Set(StageKey, string.Empty);
            }
            foreach (var wanted in shorts)
            {
                // Past the load limit, a shortage is only reported.
                if (loads >= MostLoads) { Say($"{wanted.Town.Rec.Name}: short {wanted.Amount} of {Label(wanted)} - this round's load limit is reached"); continue; }
                Fill(wanted, towns, ref loads);
            }
            // Depot loads come after shortages, so shortages have first claim on spare goods and
            // on loads.
            foreach (var id in towns)
                foreach (var prefab in id.DockPrefab.Keys.OrderBy(name => name, StringComparer.Ordinal).ToList())
                {
                    if (loads >= MostLoads) break;
                    ToDepot(id, prefab, towns, ref loads);
                }
            foreach (var id in towns) foreach (var line in id.Why) Say($"{id.Rec.Name}: gives no {line.Key} ({line.Value})");
            foreach (var miss in _nobodyHas) Say(miss.Key + ": short of what no joined settlement has to spare - " + string.Join(", ", miss.Value));
            foreach (var miss in _unreachable) Say($"{miss.Key}: {miss.Value} shortage(s) nothing can reach - {_unreachableWhy[miss.Key]}");
            // Reservations are written last, so they include this round's new orders and held-back
            // loads.
            Reserve(towns);
            RememberOrders(counted);
        }

        // When a settlement's order last shrank - its caretakers took goods of it to the
        // trade chest. The later of this and the stone's take-in time is when goods last
        // moved between its chests.
        private static long StagedAt(string code, ZDO zdo)
        {
            var order = zdo.GetString(StageKey, string.Empty);
            if (_orderLeft.TryGetValue(code, out var was) && was != order)
            {
                var agreed = TradeGoods.Read(order);
                foreach (var line in TradeGoods.Read(was))
                    if ((agreed.TryGetValue(line.Key, out var still) ? still : 0) < line.Value) { _stagedAt[code] = Caravan.Now(); break; }
            }
            return _stagedAt.TryGetValue(code, out var at) ? at : 0L;
        }

        // A settlement right after goods moved between its chests is left out until it is
        // counted again - unless it has been counted since, the move is too old, or nobody
        // is there to count it.
        private static bool Settling(ZDO zdo, long countedAt, long movedAt)
        {
            var now = Caravan.Now();
            // Not settling if nothing was ever moved, if it was counted at least 90 s after the
            // move, if the move is five minutes old, or if its time lies over five minutes ahead
            // of now.
            if (movedAt <= 0 || countedAt >= movedAt + 90d || now >= movedAt + MostSettle || movedAt > now + MostSettle) return false;
            // It sits out only while somebody can count it: loaded here, or owned by another peer
            // that is simulating it.
            return (ZNetScene.instance != null ? ZNetScene.instance.FindInstance(zdo.m_uid) : null) != null
                || zdo.GetOwner() != ZDOMan.GetSessionID() && !Ownership.NobodyIsSimulating(zdo);
        }

        // Every settlement counted this round remembers its order, whether or not the round
        // needed to act, so the next round sees what of it was taken.
        private static void RememberOrders(List<(string Code, ZDO Zdo)> counted)
        {
            foreach (var (code, zdo) in counted) _orderLeft[code] = zdo.GetString(StageKey, string.Empty);
        }

        // Records on each stone what its chests must keep back: its staged order plus what
        // waits for a fuller load. While it holds anything the record is renewed once a
        // minute.
        private static void Reserve(List<Town> towns)
        {
            foreach (var id in towns)
            {
                var total = TradeGoods.Read(id.Zdo.GetString(StageKey, string.Empty));
                foreach (var line in id.HeldBack) total[line.Key] = (total.TryGetValue(line.Key, out var had) ? had : 0) + line.Value;
                var wanted = TradeGoods.Write(total);
                var heldFor = id.Zdo.GetString(ReservedKey, string.Empty);
                // Only a non-empty reservation is renewed; an empty one is written once and then
                // left alone.
                var due = wanted.Length > 0 && Caravan.Now() - id.Zdo.GetLong(ReservedAtKey, 0L) >= ReserveRenew;
                if (wanted == heldFor && !due) continue;
                // Without ownership the stone keeps its old record, which lapses after
                // ReserveLasts.
                if (!Ownership.TakeAbandoned(id.Zdo)) continue;
                if (wanted != heldFor) id.Zdo.Set(ReservedKey, wanted);
                if (wanted.Length > 0) id.Zdo.Set(ReservedAtKey, Caravan.Now());
            }
        }

        // A settlement sitting out a round keeps its reservation alive, renewed once a
        // minute, as long as it has not yet run out.
        private static void KeepReserved(ZDO zdo)
        {
            if (string.IsNullOrEmpty(zdo.GetString(ReservedKey, string.Empty))) return;
            var age = Caravan.Now() - zdo.GetLong(ReservedAtKey, 0L);
            // A reservation that has already lapsed is not revived; a live one is refreshed at
            // most once per ReserveRenew.
            if (age < ReserveRenew || age > ReserveLasts || !Ownership.TakeAbandoned(zdo)) return;
            zdo.Set(ReservedAtKey, Caravan.Now());
        }

        // What of a stone's offer is left once its current reservation is held back: named
        // prefabs first, then shared goods (#), then whole kinds (@).
        internal static Dictionary<string, int> LeaveReserved(ZDO stone, Dictionary<string, int> offer)
        {
            // A reservation older than ReserveLasts is ignored. The offer is then returned as it
            // came; otherwise a new dictionary is returned.
            if (stone == null || !stone.IsValid() || offer.Count == 0 || Caravan.Now() - stone.GetLong(ReservedAtKey, 0L) > ReserveLasts) return offer;
            var left = TradeGoods.Read(stone.GetString(ReservedKey, string.Empty));
            if (left.Count == 0) return offer;
            var spare = new Dictionary<string, int>(offer);
            // Takes from prefabs in ordinal order until the amount is covered; whatever the spare
            // cannot cover is dropped.
            void Hold(Func<string, bool> fits, int amount)
            {
                foreach (var prefab in spare.Keys.OrderBy(name => name, StringComparer.Ordinal).ToList())
                {
                    if (amount <= 0) return;
                    if (spare[prefab] <= 0 || !fits(prefab)) continue;
                    var lend = Math.Min(spare[prefab], amount);
                    spare[prefab] -= lend;
                    amount -= lend;
                }
            }
            foreach (var line in left)
            {
                // Named prefabs are held first, so exact reservations get their own prefab before
                // shared goods (#) or whole kinds (@) take it.
                if (line.Key.StartsWith("#") || line.Key.StartsWith("@")) continue;
                Hold(prefab => prefab == line.Key, line.Value);
            }
            foreach (var line in left)
            {
                if (!line.Key.StartsWith("#")) continue;
                var shared = line.Key.Substring(1);
                Hold(prefab => NetNeeds.SharedOf(prefab) == shared, line.Value);
            }
            foreach (var line in left)
            {
                // A kind name that does not parse is skipped.
                if (!line.Key.StartsWith("@") || !Enum.TryParse(line.Key.Substring(1), out StockCategories.Kind kind)) continue;
                Hold(prefab => NetNeeds.CountsAs(NetNeeds.SharedOf(prefab), kind), line.Value);
            }
            foreach (var name in spare.Keys.ToList()) if (spare[name] <= 0) spare.Remove(name);
            return spare;
        }

        private static string Label(Short wanted) { return wanted.Item ?? "any " + wanted.Kind; }

        private static int HeldItem(Town town, string shared)
        {
            town.Snap.HeldItem.TryGetValue(shared, out var held); town.Snap.DockItem.TryGetValue(shared, out var dock);
            // The snapshot counted the trade chest as it was then; that count is swapped for the
            // live one. Example: held 30 with 10 docked at count time, 4 docked now, gives 30 + 4
            // - 10 = 24.
            town.DockShared.TryGetValue(shared, out var mine); return Math.Max(0, held + mine - dock);
        }

        private static int Coming(Town town, string shared) { return town.Coming.TryGetValue(shared, out var got) ? got : 0; }

        private static int KindHeld(Town town, StockCategories.Kind kind)
        {
            var dock = 0; foreach (var line in town.DockShared) dock += NetNeeds.CountsAs(line.Key, kind) ? line.Value : 0;
            return Math.Max(0, town.Snap.HeldOf(kind) + dock - town.Snap.DockOf(kind));
        }

        private static int PoolHeld(Town town, StockCategories.Kind kind)
        {
            var held = KindHeld(town, kind);
            foreach (var wanted in town.Snap.NeedItem)
                if (StockCategories.Of(wanted.Key) == kind) held -= Math.Min(HeldItem(town, wanted.Key), wanted.Value);
            return Math.Max(0, held);
        }

        private static void Prepare(Town town)
        {
            foreach (var wanted in town.Snap.NeedItem) town.SpareLeft[wanted.Key] = Math.Max(0, HeldItem(town, wanted.Key) - wanted.Value);
            foreach (var kind in StockCategories.Order)
                if (NetNeeds.IsPooled(kind)) town.PoolLeft[kind] = Math.Max(0, PoolHeld(town, kind) - town.Snap.PoolOf(kind));
            // A food pool shortfall lowers what meat may be given. Example: food need 50, food
            // held 30, meat spare 35, leaves meat spare 15.
            var meat = Math.Max(0, town.Snap.PoolOf(StockCategories.Kind.Food) - PoolHeld(town, StockCategories.Kind.Food));
            if (meat > 0) { town.PoolLeft.TryGetValue(StockCategories.Kind.Meat, out var left); town.PoolLeft[StockCategories.Kind.Meat] = Math.Max(0, left - meat); }
        }

        // What a settlement answers for of one good: what its own motives give, out of what
        // is so far unspoken for.
        private static int Allow(Town town, string shared, StockCategories.Kind kind, int available)
        {
            if (NetMode.Get(town.Zdo, kind) == NetMode.Mode.Keep) { town.Why[kind] = "Keep"; return 0; }
            int given;
            // The spare is used up as it is granted, so a later call this round for the same good
            // gets less.
            if (town.Snap.NeedItem.ContainsKey(shared)) { town.SpareLeft.TryGetValue(shared, out var left); given = Math.Min(available, left); town.SpareLeft[shared] = left - given; }
            else if (NetNeeds.IsPooled(kind)) { town.PoolLeft.TryGetValue(kind, out var left); given = Math.Min(available, left); town.PoolLeft[kind] = left - given; }
            else given = available;
            // Only the first reason is kept, and Keep overwrites it.
            if (given <= 0 && available > 0 && !town.Why.ContainsKey(kind)) town.Why[kind] = "nothing above its own need";
            return Math.Max(0, given);
        }

        // The way between two settlements of the same owner and its travel time, or why
        // there is none - cached per round, since planning a way walks the whole map.
        private static Link LinkOf(Town from, Town to)
        {
            var key = from.Code + ">" + to.Code;
            if (Links.TryGetValue(key, out var cached)) return cached;
            var made = new Link();
            // Cached before the checks, so a missing way is also reused this round. The key has a
            // direction: A>B and B>A are planned separately.
            Links[key] = made;
            if (from.Rec.OwnerId != to.Rec.OwnerId) { made.Why = "different owners"; return made; }
            if (!to.Docked) { made.Why = to.Rec.Name + " has no trade chest to receive in"; return made; }
            var plan = Shipment.Plan(from.Rec.Id, to.Rec.Id);
            if (plan == null || plan.Count == 0) { made.Why = "no road or sea way between them"; return made; }
            foreach (var hop in plan)
            {
                var hopped = FrithstoneRegistry.Find(hop.Id);
                // Every hop must belong to the same owner and must not be an outpost.
                if (hopped == null || hopped.OwnerId != from.Rec.OwnerId) { made.Why = "the way runs through somebody else's settlement"; return made; }
                if (Utangard.Is(hop.Id)) { made.Why = "the way runs through an outpost"; return made; }
            }
            made.Plan = plan;
            made.Seconds = Shipment.Seconds(from.Rec.Id, plan);
            return made;
        }

        // Fills one shortage from the other settlements, nearest first: what their trade
        // chests hold is sent once it makes a load, and the rest is staged as an order for
        // their caretakers.
        private static void Fill(Short wanted, List<Town> towns, ref int loads)
        {
            var to = wanted.Town;
            var remaining = wanted.Amount;
            // Shortages under SmallestBatch are never filled, so a need below 5 is only ever
            // reported.
            if (remaining < SmallestBatch) return;
            var blocked = new List<string>();
            var links = new List<(Town From, Link Way)>();
            var asked = false;
            foreach (var from in towns)
            {
                if (from == to) continue;
                var way = LinkOf(from, to);
                if (way.Plan == null) { blocked.Add(from.Rec.Name + ": " + way.Why); continue; }
                links.Add((from, way));
            }
            // Nearest by travel time first.
            links.Sort((a, b) => a.Way.Seconds.CompareTo(b.Way.Seconds));
            foreach (var (from, way) in links)
            {
                if (remaining <= 0 || loads >= MostLoads) break;
                var load = new Dictionary<string, int>();
                foreach (var prefab in from.DockPrefab.Keys.OrderBy(name => name, StringComparer.Ordinal))
                {
                    var shared = NetNeeds.SharedOf(prefab);
                    // The remaining shortage caps the whole load, not each prefab.
                    if (shared == null || from.DockPrefab[prefab] <= 0 || remaining - TradeGoods.Total(load) <= 0) continue;
                    var kind = StockCategories.Of(shared);
                    // A kind shortage leaves out goods the receiver needs by name, since those are
                    // filled as their own shortages.
                    if (wanted.Item != null ? shared != wanted.Item : !NetNeeds.CountsAs(shared, wanted.Kind) || to.Snap.NeedItem.ContainsKey(shared)) continue;
                    var given = Allow(from, shared, kind, Math.Min(from.DockPrefab[prefab], remaining - TradeGoods.Total(load)));
                    if (given > 0) load[prefab] = given;
                }
                if (load.Count == 0)
                {
                    // Nothing of it in the trade chest: have the caretakers bring some there.
                    var note = Staged(from, wanted, way, ref remaining);
                    // Marks that some giver answered, even if only with a reason. A shortage
                    // nobody answered goes into the "no joined settlement has to spare" report.
                    asked |= note.Length > 0 || from.Why.ContainsKey(wanted.Kind);
                    blocked.Add(from.Rec.Name + ": " + (from.Why.TryGetValue(wanted.Kind, out var why) ? why : "nothing of it in its trade chest") + note);
                    continue;
                }
                asked |= true;
                // Example: with 12 still short, 12 ready is enough; with 100 short, a load waits
                // for 20.
                var floor = Math.Min(remaining, MinLoad);
                if (TradeGoods.Total(load) < floor)
                {
                    var note = string.Format("{0}: {1} ready, waiting for {2} before a load goes", from.Rec.Name, TradeGoods.Total(load), floor) + Staged(from, wanted, way, ref remaining);
                    // While an order for it is open, what is ready is held back for it.
                    if (OrderedFor(TradeGoods.Read(from.Zdo.GetString(StageKey, string.Empty)), wanted) > 0)
                        foreach (var line in load) { from.HeldBack[line.Key] = (from.HeldBack.TryGetValue(line.Key, out var had) ? had : 0) + line.Value; }
                    blocked.Add(note); asked = true;
                    continue;
                }
                var sent = Send(from, to, way, load);
                if (sent > 0)
                {
                    // Sent may be less than the load, after the weight fit and what the chest
                    // actually gave.
                    remaining -= sent; loads++;
                    var shared = NetNeeds.SharedOf(load.Keys.First()) ?? string.Empty;
                    to.Coming[shared] = Coming(to, shared) + sent;
                    Say($"{from.Rec.Name} -> {to.Rec.Name}: {TradeGoods.Total(TradeGoods.FitByWeight(load, MostKilos))} of {Label(wanted)} " + $"(short {wanted.Amount}, need {wanted.Need})");
                }
            }
            if (remaining <= 0) return;
            // No way from any giver counts as unreachable. Nobody answering counts as nothing to
            // spare. Anything else is reported as still short, with every giver's reason.
            if (links.Count == 0) { _unreachable.TryGetValue(to.Rec.Name, out var most); _unreachable[to.Rec.Name] = most + 1; _unreachableWhy[to.Rec.Name] = blocked.Count > 0 ? string.Join("; ", blocked) : "no other settlement"; return; }
            if (!asked) { _nobodyHas.TryGetValue(to.Rec.Name, out var miss); if (miss == null) _nobodyHas[to.Rec.Name] = miss = new List<string>(); miss.Add($"{Label(wanted)} {remaining}"); return; }
            Say($"{to.Rec.Name}: still short {remaining} of {Label(wanted)} (need {wanted.Need}); " + (blocked.Count > 0 ? string.Join("; ", blocked) : "no other settlement"));
        }

        // Orders the settlement's caretakers to carry goods from its storage chests to its
        // trade chest, as much as is wanted beyond what is already ordered.
        private static string Staged(Town from, Short wanted, Link link, ref int remaining)
        {
            if (from.Live == null) return StagedUnloaded(from, wanted, remaining);
            var fetch = NetNeeds.StorageChests(from.Live);
            var target = TradeChest.Of(from.Live);
            if (fetch.Count == 0 || target.Count == 0) return string.Empty;
            var order = TradeGoods.Read(from.Zdo.GetString(StageKey, string.Empty));
            var found = new Dictionary<string, int>(StringComparer.Ordinal);
            foreach (var box in fetch)
                foreach (var good in box.GetInventory()?.GetAllItems() ?? new List<ItemDrop.ItemData>())
                {
                    // Goods marked landed, and goods that do not travel, are not counted for an
                    // order.
                    if (good == null || good.m_dropPrefab == null || Caravan.IsLanded(good) || !TradeGoods.Travels(good)) continue;
                    var prefab = good.m_dropPrefab.name;
                    found[prefab] = found.TryGetValue(prefab, out var had) ? had + good.m_stack : good.m_stack;
                }
            var take = new Dictionary<string, int>();
            // An order is capped at MostStaged less what is already ordered. Example: 100 short
            // with 25 already ordered asks for 35 more.
            var foundAt = Math.Min(MostStaged, remaining) - OrderedFor(order, wanted);
            if (foundAt <= 0) return $" ({OrderedFor(order, wanted)} already asked of its caretakers)";
            foreach (var prefab in found.Keys.OrderBy(name => name, StringComparer.Ordinal))
            {
                var shared = NetNeeds.SharedOf(prefab);
                if (shared == null || foundAt <= 0) continue;
                var kind = StockCategories.Of(shared);
                if (wanted.Item != null ? shared != wanted.Item : !NetNeeds.CountsAs(shared, wanted.Kind)) continue;
                var give = Allow(from, shared, kind, Math.Min(found[prefab], foundAt));
                if (give <= 0) continue;
                take[prefab] = give;
                foundAt -= give;
            }
            if (take.Count == 0) return string.Empty;
            // The order is written only after the stone is taken, so nothing is granted to a stone
            // held elsewhere.
            if (!Ownership.TakeAbandoned(from.Zdo)) return string.Empty;
            foreach (var line in take) { order[line.Key] = (order.TryGetValue(line.Key, out var had) ? had : 0) + line.Value; }
            from.Zdo.Set(StageKey, TradeGoods.Write(order));
            Diagnostics.Log($"Innangard[net]: {from.Rec.Name} asks its caretakers to carry {TradeGoods.Total(take)} goods to its trade chest "
                + $"for {wanted.Town.Rec.Name}'s {Label(wanted)}");
            return $" (asked its caretakers to carry {TradeGoods.Total(take)} to the trade chest)";
        }

        private static int OrderedFor(Dictionary<string, int> order, Short wanted)
        {
            var got = 0;
            foreach (var line in order)
            {
                if (line.Value <= 0) continue;
                var shared = line.Key.StartsWith("#") ? line.Key.Substring(1) : line.Key.StartsWith("@") ? null : NetNeeds.SharedOf(line.Key);
                if (line.Key.StartsWith("@") ? wanted.Item == null && line.Key.Substring(1) == wanted.Kind.ToString()
                    : shared != null && (wanted.Item != null ? shared == wanted.Item : NetNeeds.CountsAs(shared, wanted.Kind))) got += line.Value;
            }
            return got;
        }

        // The stone is not loaded: the order is kept by kind on the stone and carried out
        // when the settlement is next loaded. Named goods are not ordered this way.
        private static string StagedUnloaded(Town from, Short wanted, int remaining)
        {
            if (wanted.Item != null) return string.Empty;
            if (!from.Docked) return " (no trade chest there to carry it to)";
            if (!Ownership.TakeAbandoned(from.Zdo)) return " (its stone is held by another player's game; the order waits)";
            var key = wanted.Item != null ? "#" + wanted.Item : "@" + wanted.Kind;
            var order = TradeGoods.Read(from.Zdo.GetString(StageKey, string.Empty));
            order.TryGetValue(key, out var set);
            // Only what is wanted beyond the open order is put through the settlement's
            // standing.
            var ordered = OrderedFor(order, wanted);
            // Goods are granted only beyond what is already ordered, so spare is not used twice
            // for the same order.
            var extra = Allow(from, wanted.Item ?? string.Empty, wanted.Kind, Math.Max(0, Math.Min(MostStaged, remaining) - ordered));
            if (extra <= 0) return ordered > 0 ? $" ({ordered} already asked of its caretakers)" : string.Empty;
            order[key] = set + extra;
            from.Zdo.Set(StageKey, TradeGoods.Write(order));
            Diagnostics.Log($"Innangard[net]: {from.Rec.Name} (not loaded) is asked to carry {extra} of {Label(wanted)} to its trade chest " + $"for {wanted.Town.Rec.Name}");
            return $" (its caretakers are asked to carry {extra} to the trade chest when it is next loaded)";
        }

        // Send goods towards a destination - whose chest they are later delivered into -
        // across a planned way, dispatched by the giving settlement through its stone.
        private static int Send(Town from, Town to, Link link, Dictionary<string, int> load)
        {
            var fit = TradeGoods.FitByWeight(load, MostKilos);
            // The stone must be held before goods leave its trade chest.
            if (fit.Count == 0 || !Ownership.TakeAbandoned(from.Zdo)) return 0;
            var given = RemoteDock.Take(from.Rec, fit, true, true);
            var sent = TradeGoods.Total(given);
            if (sent <= 0) return 0;
            // The live trade chest count drops by what left, so later loads this round do not
            // offer it again.
            foreach (var line in given) from.DockPrefab[line.Key] = Math.Max(0, (from.DockPrefab.TryGetValue(line.Key, out var had) ? had : 0) - line.Value);
            Shipment.Enqueue(from.Zdo, Shipment.Encode(link.Plan, 0), TradeGoods.Write(given));
            Diagnostics.Log($"Innangard[net]: {sent} goods ({TradeGoods.Write(given)}) set off from {from.Rec.Name} to {to.Rec.Name} " + $"by {Shipment.Encode(link.Plan, 0)}");
            return sent;
        }

        // Goods of a kind the settlement keeps DOWN are carried to the nearest settlement
        // that collects that kind and is not already flooded with incoming goods.
        private static void ToDepot(Town giver, string prefab, List<Town> towns, ref int loads)
        {
            var shared = NetNeeds.SharedOf(prefab);
            if (shared == null || !giver.DockPrefab.TryGetValue(prefab, out var held) || held <= 0) return;
            var kind = StockCategories.Of(shared);
            if (NetMode.Get(giver.Zdo, kind) != NetMode.Mode.Down) return;
            Town to = null; Link way = null;
            foreach (var other in towns)
            {
                if (other == giver || NetMode.Get(other.Zdo, kind) != NetMode.Mode.Collect) continue;
                var link = LinkOf(giver, other);
                // A depot with more than Backpressure goods already coming is passed over.
                if (link.Plan == null || other.Coming.Values.Sum() > Backpressure) continue;
                if (way == null || link.Seconds < way.Seconds) { to = other; way = link; }
            }
            if (to == null) return;
            var allowed = Allow(giver, shared, kind, held);
            // Depot loads under SmallestBatch are not sent.
            if (allowed < SmallestBatch) return;
            var sent = Send(giver, to, way, new Dictionary<string, int> { [prefab] = allowed });
            if (sent > 0) { loads++; to.Coming[shared] = Coming(to, shared) + sent; Say($"{giver.Rec.Name} -> {to.Rec.Name} (depot): {sent} of {shared}"); }
        }
    }
}
