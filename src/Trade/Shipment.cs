/*
 * Moves trade goods between settlements over land roads and sea ways together. Plan runs a
 * shortest-path search over both kinds of route, and Send starts the first leg from a hall,
 * handing the encoded remaining hops to the caravan or voyage. Goods waiting at a hall sit in a
 * transit queue stored in the settlement's ZDO. Every few seconds Tick has PassOn send each queued
 * entry one more leg, keep what did not fit, or set it down as incoming goods when its way is
 * gone.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using UnityEngine;
using Jotunn.Extensions;
using BepInEx;

namespace Innangard.Trade
{
    /// <summary>
    /// A journey made in stages, over roads and sea ways together. What
    /// cannot go on at once waits at a hall and is passed on from there.
    /// </summary>
    internal static class Shipment
    {
        /// <summary>
        /// Added to every leg's cost in Plan, so a way with fewer legs wins when travel times are
        /// close; Seconds does not add it.
        /// </summary>
        const float HandOverSeconds = 60f;
        /// <summary>
        /// One leg of a way: whether it goes by sea, and the settlement it ends at, both as a code
        /// for storage and as a ZDOID.
        /// </summary>
        internal struct Hop { internal bool Sea; internal string Code; internal ZDOID Id; }

        /// <summary>
        /// The way from one settlement to another over land and water together.
        /// </summary>
        internal static List<Hop> Plan(ZDOID from, ZDOID to)
        {
            // Returns null, not an empty list, for a missing end or a journey to the same place;
            // Send treats null and empty alike.
            if (from == ZDOID.None || to == ZDOID.None || from == to) return null;

            // Adjacency list keyed by settlement; each entry holds the neighbour, whether the link
            // is by sea, and its cost in seconds.
            var edges = new Dictionary<ZDOID, List<(ZDOID other, bool sea, float cost)>>();
            void Edge(ZDOID a, ZDOID o, bool sea, float cost)
            {
                if (!edges.TryGetValue(a, out var l)) edges[a] = l = new List<(ZDOID, bool, float)>();
                l.Add((o, sea, cost));
            }

            foreach (var r in TradeRoute.All())
            {
                // Land cost is the caravan's one-way time plus hand-over, so 120 s of travel gives
                // 180; the edge is added in both directions.
                float k = (float)Caravan.OneWaySeconds(r) + HandOverSeconds;
                Edge(r.From, r.To, false, k);
                Edge(r.To, r.From, false, k);
            }

            foreach (var s in SeaRoute.All())
            {
                // Sea cost takes length over 7 as seconds, so a way of length 700 costs 100 + 60 =
                // 160 and beats that 180 s road.
                float k = s.Length / 7f + HandOverSeconds;
                Edge(s.From, s.To, true, k);
                Edge(s.To, s.From, true, k);
            }

            // Dijkstra's search: dist holds the best cost found so far, came holds the previous
            // settlement and kind of link, and done holds the settled ones.
            var dist = new Dictionary<ZDOID, float> { [from] = 0f };
            var came = new Dictionary<ZDOID, (ZDOID via, bool sea)>();
            var done = new HashSet<ZDOID>();
            while (true)
            {
                // Picks the cheapest unsettled settlement by a linear scan, so each round costs
                // the size of dist.
                ZDOID best = ZDOID.None; float bd = float.MaxValue;
                foreach (var kv in dist)
                    if (!done.Contains(kv.Key) && kv.Value < bd) { bd = kv.Value; best = kv.Key; }
                // Stops when nothing reachable is left, or when the destination is settled and its
                // cost can no longer fall.
                if (best == ZDOID.None || best == to) break;
                done.Add(best);
                if (!edges.TryGetValue(best, out var out_)) continue;
                foreach (var (other, sea, cost) in out_)
                {
                    float nd = bd + cost;
                    // A cheaper way overwrites both the cost and the back link, so came always
                    // reflects the best way known.
                    if (!dist.TryGetValue(other, out var old) || nd < old)
                    {
                        dist[other] = nd; came[other] = (best, sea);
                    }
                }
            }
            // The destination was never reached from the start.
            if (!came.ContainsKey(to)) return null;

            var hops = new List<Hop>();
            // Walks the back links from destination to start, so the start itself gets no hop;
            // reversing puts the legs in travel order.
            for (ZDOID at = to; at != from; at = came[at].via)
                hops.Add(new Hop { Sea = came[at].sea, Id = at, Code = SettlementCode.Of(ZDOMan.instance.GetZDO(at)) });
            hops.Reverse();
            return hops;
        }

        /// <summary>Time the given hops take, at testing pace.</summary>
        internal static double Seconds(ZDOID from, List<Hop> hops)
        {
            // Unlike Plan's costs, this adds no hand-over time and also divides sea legs by
            // SeaVoyage.TestPace; a sea leg whose route is gone adds nothing.
            double t = 0;
            ZDOID at = from;
            foreach (var h in hops)
            {
                if (h.Sea)
                {
                    var r = SeaRoute.Between(at, h.Id);
                    t += r != null ? r.Length / (7f * SeaVoyage.TestPace) : 0;
                }
                else t += Caravan.OneWaySeconds(TradeRoute.Between(at, h.Id));
                at = h.Id;
            }
            return t;
        }

        internal static string Encode(List<Hop> hops, int from = 0)
        {
            // Writes each hop from index from onward as S or L, a colon and its code, comma
            // separated, so a sea leg to A then a road to B gives S:A,L:B. Send and PassOn pass 1
            // to drop the leg about to be taken.
            var sb = new StringBuilder();
            for (int i = from; i < hops.Count; i++)
            {
                if (sb.Length > 0) sb.Append(',');
                sb.Append(hops[i].Sea ? 'S' : 'L').Append(':').Append(hops[i].Code);
            }
            return sb.ToString();
        }

        internal static List<Hop> Decode(string written)
        {
            var hops = new List<Hop>();
            if (string.IsNullOrEmpty(written)) return hops;
            // Parts shorter than three characters, or without a colon as the second character, are
            // skipped, and any letter but S reads as land. The ID comes from
            // SettlementCode.Standing, and PassOn checks it against ZDOID.None.
            foreach (var part in written.Split(new[] { ',' }))
            {
                if (part.Length < 3 || part[1] != ':') continue;
                var code = part.Substring(2);
                hops.Add(new Hop { Sea = part[0] == 'S', Code = code, Id = SettlementCode.Standing(code) });
            }
            return hops;
        }

        internal static string Describe(List<Hop> hops)
        {
            var parts = new List<string>();
            // Builds one localized phrase per leg, filled with the name of the settlement that leg
            // ends at.
            foreach (var h in hops)
                parts.Add(string.Format(Localization.instance.Localize(h.Sea ? "$inn_ship_leg_sea"
                                                                              : "$inn_ship_leg_land"), FrithstoneRegistry.NameOf(h.Id)));
            return string.Join(", ", parts);
        }

        /// <summary>
        /// Send what the hall holds to another, by whatever way is shortest.
        /// The first leg leaves now; the rest of the way travels with the goods.
        /// </summary>
        internal static string Send(Frithstone stone, ZDOID to, out bool warning)
        {
            // Stays true on every early return; only the two successful branches clear it.
            warning = true;
            Player p = Player.m_localPlayer;
            // Returns empty text, not a message, when there is no stone or local player.
            if (stone == null || p == null) return string.Empty;

            var hops = Plan(stone.PersistentId, to);
            if (hops == null || hops.Count == 0) return string.Format(Localization.instance.Localize("$inn_ship_no_way"), FrithstoneRegistry.NameOf(to));

            // The player must be allowed to manage every settlement the way passes through, not
            // only the destination.
            foreach (var h in hops)
            {
                if (!RouteAccess.CanManage(p.GetPlayerID(), h.Id))
                    return Localization.instance.Localize("$inn_trade_route_not_yours");
            }
            if (!Caravan.HasADock(stone))
                return Localization.instance.Localize("$inn_trade_caravan_no_dock_here");
            if (!TradeChest.Somewhere(to))
                return string.Format(Localization.instance.Localize("$inn_trade_caravan_no_dock_there"), FrithstoneRegistry.NameOf(to));

            // The rest of the way after the first leg travels with the goods, so each hall on the
            // way can pass them on.
            string onward = Encode(hops, 1);
            var first = hops[0];

            if (first.Sea)
            {
                var route = SeaRoute.Between(stone.PersistentId, first.Id);
                // Takes the first free ship; when nothing is sent, the voyage reports a reason key
                // in why.
                var ships = Harbour.FreeShips(stone);
                if (route == null || ships.Count == 0) return Localization.instance.Localize("$inn_sea_no_ship");
                var goods = SeaVoyage.Send(route, stone, ships[0], out string why, onward);
                if (goods == null) return Localization.instance.Localize(why);
                int n = TradeGoods.Total(goods);
                warning = false;
                Diagnostics.Log($"Innangard[shipment]: {n} goods left {SettlementName.Of(stone)} for {FrithstoneRegistry.NameOf(to)} by {Encode(hops, 0)}");
                return string.Format(Localization.instance.Localize("$inn_ship_sent"), n, FrithstoneRegistry.NameOf(to), Describe(hops));
            }
            else
            {
                var route = TradeRoute.Between(stone.PersistentId, first.Id);
                // The caravan lane from this end must be at home, or the road counts as busy.
                if (route == null || Caravan.PhaseOf(route, Caravan.LaneFor(route, stone.PersistentId)) != Caravan.Phase.Home)
                    return Localization.instance.Localize("$inn_ship_busy");
                // Loads as much as the caravan's weight capacity for this end allows.
                var goods = Caravan.Send(route, stone, Caravan.LoadByWeight(stone, Caravan.Capacity(route, stone.PersistentId)), onward);
                if (goods == null) return Localization.instance.Localize("$inn_trade_caravan_nothing");
                int n = TradeGoods.Total(goods);
                warning = false;
                Diagnostics.Log($"Innangard[shipment]: {n} goods left {SettlementName.Of(stone)} for {FrithstoneRegistry.NameOf(to)} by {Encode(hops, 0)}");
                return string.Format(Localization.instance.Localize("$inn_ship_sent"), n, FrithstoneRegistry.NameOf(to), Describe(hops));
            }
        }

        /// <summary>
        /// The part of a shipment that fits and the part that stays.
        /// </summary>
        internal static void Split(string cargo, int capacity, out string carried, out string left)
        {
            var all = TradeGoods.Read(cargo);
            var fit = new Dictionary<string, int>();
            var rest = new Dictionary<string, int>();
            // Negative capacity counts as no room. Goods are taken greedily in the order Read
            // returns them, so room 10 with 6 of one good and 8 of another carries 6 and 4 and
            // leaves 4.
            int room = Mathf.Max(0, capacity);
            foreach (var kv in all)
            {
                int take = Mathf.Min(kv.Value, room);
                room -= take;
                if (take > 0) fit[kv.Key] = take;
                if (kv.Value > take) rest[kv.Key] = kv.Value - take;
            }
            carried = TradeGoods.Write(fit);
            left = TradeGoods.Write(rest);
        }

        /// <summary>
        /// The same, with room measured in weight rather than units.
        /// </summary>
        internal static void SplitByWeight(string cargo, float kilograms, out string carried, out string left)
        {
            var all = TradeGoods.Read(cargo);
            var fit = TradeGoods.FitByWeight(all, kilograms);
            var rest = new Dictionary<string, int>();
            foreach (var kv in all)
            {
                // Goods that FitByWeight left out read as 0 taken, so their whole count stays.
                fit.TryGetValue(kv.Key, out var took);
                if (kv.Value > took) rest[kv.Key] = kv.Value - took;
            }
            carried = TradeGoods.Write(fit);
            left = TradeGoods.Write(rest);
        }

        // Leaves goods waiting at a hall, with the rest of their way, to be
        // passed on from there.
        internal static void Enqueue(ZDO settlement, string onward, string cargo)
        {
            if (settlement == null || string.IsNullOrEmpty(cargo)) return;
            // The queue is one ZDO string: entries are separated by newlines, and each splits into
            // its onward way and cargo at the first tab.
            string q = settlement.GetString("inn_settlement_transit", string.Empty);
            string entry = onward + "\t" + cargo;
            settlement.Set("inn_settlement_transit", string.IsNullOrEmpty(q) ? entry : q + "\n" + entry);
        }

        /// <summary>What is waiting at a hall, and where it is bound.</summary>
        internal static List<(string place, int goods)> Waiting(ZDOID settlement)
        {
            var list = new List<(string, int)>();
            var zdo = ZDOMan.instance != null && settlement != ZDOID.None
                      ? ZDOMan.instance.GetZDO(settlement) : null;
            if (zdo == null) return list;
            foreach (var raw in zdo.GetString("inn_settlement_transit", string.Empty).Split(new[] { '\n' }))
            {
                int cut = raw.IndexOf('\t');
                // Lines without a tab or with an empty way before it are skipped, and so are ways
                // that decode to no hops.
                if (cut <= 0) continue;
                var onward = Decode(raw.Substring(0, cut));
                if (onward.Count > 0)
                    list.Add((FrithstoneRegistry.NameOf(onward[onward.Count - 1].Id),
                              TradeGoods.Total(TradeGoods.Read(raw.Substring(cut + 1)))));
            }
            return list;
        }

        // Every few seconds, what waits at a hall is sent one step further.
        private const float BetweenTicks = 3f;
        /// <summary>
        /// Starts at 0 so the first call runs at once; after that Tick works at most once every
        /// BetweenTicks seconds.
        /// </summary>
        private static float _nextTick = 0;

        internal static void Tick()
        {
            if (Time.time < _nextTick || ZDOMan.instance == null) return;
            _nextTick = Time.time + BetweenTicks;
            foreach (var here in FrithstoneRegistry.All())
            {
                var zdo = ZDOMan.instance.GetZDO(here.Id);
                if (zdo == null || !zdo.IsValid()) continue;
                string q = zdo.GetString("inn_settlement_transit", string.Empty);
                // Halls with nothing waiting are skipped, and so are those for which
                // Ownership.TakeAbandoned returns false.
                if (q.Length == 0 || !Ownership.TakeAbandoned(zdo)) continue;

                var keep = new List<string>();
                bool changed = false;
                foreach (var raw in q.Split(new[] { '\n' }))
                {
                    int cut = raw.IndexOf('\t');
                    // Lines with no way before the tab are dropped, and the queue is rewritten
                    // without them.
                    if (cut <= 0) { changed = true; continue; }
                    string onward = raw.Substring(0, cut), cargo = raw.Substring(cut + 1);
                    string left = PassOn(here, zdo, onward, cargo);
                    // Compares the cargo with the string PassOn returned; only a change marks the
                    // queue for rewriting.
                    if (left != cargo) changed = true;
                    // Keeps the same way with whatever was not sent; fully sent entries leave the
                    // queue.
                    if (!string.IsNullOrEmpty(left)) keep.Add(onward + "\t" + left);
                }
                // Writes back only when something changed, so an unchanged queue is not set again
                // on every tick.
                if (changed) zdo.Set("inn_settlement_transit", string.Join("\n", keep));
            }
        }

        /// <summary>
        /// Returns the cargo that stays queued at this hall. That is all of it when the next leg
        /// cannot leave, only the part that did not fit, or empty when everything left or was set
        /// down.
        /// </summary>
        private static string PassOn(FrithstoneRegistry.Record here, ZDO zdo, string onward, string cargo)
        {
            var hops = Decode(onward);
            if (hops.Count == 0)
            {
                // Nowhere further to go: it is set down here, where it can be seen.
                ArriveHere(zdo, cargo, "it had nowhere further to go");
                return string.Empty;
            }
            var next = hops[0];
            // A next stop whose code no longer resolves keeps the cargo waiting unchanged.
            if (next.Id == ZDOID.None) return cargo;
            string rest = Encode(hops, 1);

            if (next.Sea)
            {
                var route = SeaRoute.Between(here.Id, next.Id);
                // Set down rather than lost when the sea way is gone.
                if (route == null) { ArriveHere(zdo, cargo, "the sea way to " + FrithstoneRegistry.NameOf(next.Id) + " is gone"); return string.Empty; }
                // The edge from this hall, not any harbour it has.
                if (!SeaVoyage.Dispatch(route, here.Id, cargo, rest, out _, out string left, false))
                    return cargo;
                return left;
            }
            else
            {
                var route = TradeRoute.Between(here.Id, next.Id);
                // Set down rather than lost, for the same reason as the sea branch.
                if (route == null) { ArriveHere(zdo, cargo, "the road to " + FrithstoneRegistry.NameOf(next.Id) + " is gone"); return string.Empty; }
                // Only what fits the caravan's weight capacity for this end goes; the rest stays
                // queued.
                SplitByWeight(cargo, Caravan.Capacity(route, here.Id), out var go, out var left);
                if (!Caravan.Dispatch(route, here.Id, go, rest)) return cargo;
                return left;
            }
        }

        // Set down at the hall as incoming goods, with the reason logged.
        private static void ArriveHere(ZDO zdo, string cargo, string why)
        {
            // Incoming goods are one ZDO string, with each cargo joined by a semicolon.
            var q = zdo.GetString("inn_settlement_incoming", string.Empty);
            zdo.Set("inn_settlement_incoming", string.IsNullOrEmpty(q) ? cargo : q + ";" + cargo);
            Diagnostics.Log($"Innangard[shipment]: {TradeGoods.Total(TradeGoods.Read(cargo))} goods were set down at {FrithstoneRegistry.NameOf(zdo.m_uid)} because {why}");
        }
    }
}
