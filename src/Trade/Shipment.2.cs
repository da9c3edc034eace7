using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace Innangard.Trade
{
    /// <summary>
    /// A load that travels MORE THAN ONE ROAD.
    ///
    /// The goods PASS THROUGH. They wait in the settlement they reached, and then the
    /// host sends them on over the next road or sea way. Every vehicle still runs on one
    /// road at a time - this only adds a pause in the middle.
    ///
    /// THE HOPS STILL TO GO ARE WRITTEN DOWN WITH THE GOODS.
    /// </summary>
    internal static class Shipment
    {
        /// <summary>
        /// One settlement on the way, with whether the leg that reaches it is over water.
        /// </summary>
        internal struct Hop
        {
            /// <summary>The leg is over water.</summary>
            internal bool Sea;
            /// <summary>The settlement's own number.</summary>
            internal string Code;
            /// <summary>The stone carrying that number now, or ZDOID.None.</summary>
            internal ZDOID Id;
        }

        /// <summary>
        /// Added to every leg, so a route with fewer stops wins when times are close.
        /// </summary>
        private const float HandOverSeconds = 60f;
        private const float BetweenTicks    = 3f;

        private static float _nextTick;

        /// <summary>The settlements to stop at, in order - null when there is no way there.</summary>
        internal static List<Hop> Plan(ZDOID from, ZDOID to)
        {
            if (from == ZDOID.None || to == ZDOID.None || from == to) return null;
            // Each road and sea way is stored in both directions.
            var edges = new Dictionary<ZDOID, List<(ZDOID other, bool sea, float cost)>>();
            // COST is DURATION, rather than distance, so a road and a sea way are compared
            // by how long they take.
            void Edge(ZDOID a, ZDOID other, bool sea, float cost)
            {
                List<(ZDOID, bool, float)> list;
                if (!edges.TryGetValue(a, out list)) edges[a] = list = new List<(ZDOID, bool, float)>();
                list.Add((other, sea, cost));
            }
            foreach (TradeRoute.Record r in TradeRoute.All())
            {
                float cost = (float)Caravan.OneWaySeconds(r) + HandOverSeconds;
                Edge(r.From, r.To, false, cost);
                Edge(r.To,   r.From, false, cost);
            }
            // The sea counts too. Cost here is the VOYAGE itself.
            foreach (SeaRoute.Record s in SeaRoute.All())
            {
                // The voyage is the length over 7; 700 long gives 100 + 60 = 160. Seconds divides
                // further by TestPace, so the two totals can disagree.
                float cost = s.Length / 7f + HandOverSeconds;
                Edge(s.From, s.To,   true, cost);
                Edge(s.To,   s.From, true, cost);
            }

            var dist = new Dictionary<ZDOID, float> { [from] = 0f };
            var prev = new Dictionary<ZDOID, (ZDOID, bool)>();
            var done = new HashSet<ZDOID>();
            for (;;)
            {
                ZDOID best = ZDOID.None; float bestDist = float.MaxValue;
                // Linear scan for the nearest settlement not yet done; there is no heap.
                foreach (var kv in dist) if (!done.Contains(kv.Key) && kv.Value < bestDist) { bestDist = kv.Value; best = kv.Key; }
                // Stopping when the target comes up keeps its distance final.
                if (best == ZDOID.None || best == to) break;
                done.Add(best);
                if (!edges.TryGetValue(best, out List<(ZDOID, bool, float)> reach)) continue;
                foreach (var (other, sea, dt) in reach)
                {
                    float alt = bestDist + dt;
                    float had;
                    // Only strictly shorter paths replace what is there, so on a tie the first one
                    // found stays.
                    if (!dist.TryGetValue(other, out had) || alt < had) { dist[other] = alt; prev[other] = (best, sea); }
                }
            }
            // If the target is never reached it has no prev entry; a start equal to the target was
            // already turned away above.
            if (!prev.ContainsKey(to)) return null;

            // Built BACKWARDS and then turned round, so each hop knows the kind of
            // leg that reaches it.
            var hops = new List<Hop>();
            ZDOID at = to;
            // Stops when it reaches the start, so the start is never a hop and the target is
            // always the last one.
            while (at != from)
            {
                (ZDOID, bool) p = prev[at];
                hops.Add(new Hop { Sea = p.Item2, Id = at, Code = SettlementCode.Of(ZDOMan.instance.GetZDO(at)) });
                at = p.Item1;
            }
            hops.Reverse();
            return hops;
        }

        /// <summary>
        /// HOW LONG A PLANNED LIST OF HOPS TAKES, in seconds, measured from
        /// <paramref name="from"/>. A land leg costs what the caravan takes on that road; a
        /// sea leg is its length over the ship's pace.
        /// </summary>
        internal static double Seconds(ZDOID from, List<Hop> hops)
        {
            double total = 0d;
            ZDOID at = from;
            foreach (Hop hop in hops)
            {
                if (hop.Sea)
                {
                    SeaRoute.Record r = SeaRoute.Between(at, hop.Id);
                    // A sea way that is gone counts for zero seconds and does not fail.
                    total += r != null ? r.Length / (7f * SeaVoyage.TestPace) : 0d;
                }
                else
                {
                    // A road that is gone is passed to OneWaySeconds as null.
                    total += Caravan.OneWaySeconds(TradeRoute.Between(at, hop.Id));
                }
                at = hop.Id;
            }
            return total;
        }

        /// <summary>
        /// REMAINING hops, as a compact string - "L:000123456789,S:000987654321". The
        /// settlement's number is ALL THAT IS SENT per hop.
        /// </summary>
        internal static string Encode(List<Hop> hops, int from = 0)
        {
            var sb = new StringBuilder();
            // The from argument skips hops already travelled; Encode(hops, 1) is what rides with
            // the goods.
            for (int i = from; i < hops.Count; i++)
            {
                if (sb.Length > 0) sb.Append(',');
                sb.Append(hops[i].Sea ? 'S' : 'L').Append(':').Append(hops[i].Code);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Reads hops written by <see cref="Encode"/>, finding the stone that carries each
        /// number now.
        /// </summary>
        internal static List<Hop> Decode(string written)
        {
            var hops = new List<Hop>();
            if (string.IsNullOrEmpty(written)) return hops;
            foreach (string item in written.Split(','))
            {
                // An item needs a kind, a ':' and at least one code character; anything else is
                // dropped.
                if (item.Length < 3 || item[1] != ':') continue;
                string code = item.Substring(2);
                // Any kind other than 'S' reads as land. A code no stone carries now decodes to
                // ZDOID.None.
                hops.Add(new Hop { Sea = item[0] == 'S', Code = code, Id = SettlementCode.Standing(code) });
            }
            return hops;
        }

        /// <summary>
        /// What a player is TOLD about their own journey - each stop named by its stone,
        /// in the tongue the game is being played in.
        /// </summary>
        internal static string Describe(List<Hop> hops)
        {
            var parts = new List<string>();
            foreach (Hop hop in hops)
                parts.Add(string.Format(Localization.instance.Localize(hop.Sea ? "$inn_ship_leg_sea" : "$inn_ship_leg_land"),
                    FrithstoneRegistry.NameOf(hop.Id)));
            return string.Join(", ", parts.ToArray());
        }

        internal static string Send(Frithstone stone, ZDOID to, out bool warning)
        {
            warning = true;
            Player player = Player.m_localPlayer;
            if (stone == null || player == null) return string.Empty;
            List<Hop> hops = Plan(stone.PersistentId, to);
            // Plan returns null with no route, and a start equal to the target is also reported as
            // no way.
            if (hops == null || hops.Count == 0)
                return string.Format(Localization.instance.Localize("$inn_ship_no_way"), FrithstoneRegistry.NameOf(to));

            // EVERY STOP OF THE PLANNED ROUTE must be one the player may manage.
            foreach (Hop pending in hops)
            {
                // A single stop the player may not manage refuses the whole shipment.
                if (!RouteAccess.CanManage(player.GetPlayerID(), pending.Id))
                    return Localization.instance.Localize("$inn_trade_route_not_yours");
            }

            if (!Caravan.HasADock(stone))
                return Localization.instance.Localize("$inn_trade_caravan_no_dock_here");
            // Only the final target's dock is checked here; the stops in between are not.
            if (!TradeChest.Somewhere(to))
                return string.Format(Localization.instance.Localize("$inn_trade_caravan_no_dock_there"), FrithstoneRegistry.NameOf(to));

            // What follows the first hop rides with the goods.
            string then = Encode(hops, 1);
            Hop next = hops[0];
            int count;
            if (next.Sea)
            {
                SeaRoute.Record leg = SeaRoute.Between(stone.PersistentId, next.Id);
                List<Ship> free = Harbour.FreeShips(stone);
                if (leg == null || free.Count == 0) return Localization.instance.Localize("$inn_sea_no_ship");
                string refused;
                // Only the first free ship is used.
                Dictionary<string, int> sailed = SeaVoyage.Send(leg, stone, free[0], out refused, then);
                if (sailed == null) return Localization.instance.Localize(refused);
                count = TradeGoods.Total(sailed);
            }
            else
            {
                TradeRoute.Record road = TradeRoute.Between(stone.PersistentId, next.Id);
                if (road == null || Caravan.PhaseOf(road, Caravan.LaneFor(road, stone.PersistentId)) != Caravan.Phase.Ready)
                    return Localization.instance.Localize("$inn_ship_busy");

                // ONLY WHAT THE FIRST ROAD'S CARAVAN TAKES IS LOADED.
                var carried = Caravan.Send(road, stone, Caravan.Load(stone, Caravan.Capacity(road)), then);
                if (carried == null) return Localization.instance.Localize("$inn_trade_caravan_nothing");
                count = TradeGoods.Total(carried);
            }
            warning = false;
            Diagnostics.Log("Innangard[shipment]: " + count + " goods left " + SettlementName.Of(stone) +
                " for " + FrithstoneRegistry.NameOf(to) + " by " + Encode(hops));
            return string.Format(Localization.instance.Localize("$inn_ship_sent"),
                count, FrithstoneRegistry.NameOf(to), Describe(hops));
        }

        /// <summary>
        /// HOW MUCH OF A LOAD THE NEXT VEHICLE TAKES, and how much stays - goods are taken
        /// in order until the capacity is used up.
        /// </summary>
        internal static void Split(string cargo, int capacity, out string carried, out string left)
        {
            Dictionary<string, int> on   = TradeGoods.Read(cargo);
            Dictionary<string, int> goes = new Dictionary<string, int>();
            Dictionary<string, int> stays = new Dictionary<string, int>();
            // A negative capacity counts as 0, so the whole load stays.
            int room = Mathf.Max(0, capacity);
            foreach (var item in on)
            {
                // Goods fill the room in the order the dictionary lists them; once room is 0
                // everything else stays.
                int took = Mathf.Min(item.Value, room);
                room -= took;
                if (took > 0) goes[item.Key] = took;
                if (item.Value > took) stays[item.Key] = item.Value - took;
            }
            carried = TradeGoods.Write(goes);
            left    = TradeGoods.Write(stays);
        }

        /// <summary>Puts a load to wait at a settlement, with the hops it still has to go.</summary>
        internal static void Enqueue(ZDO settlement, string onward, string cargo)
        {
            if (settlement == null) return;
            if (string.IsNullOrEmpty(cargo)) return;
            string existing = settlement.GetString("inn_settlement_transit", string.Empty);
            // Tab separates hops from cargo and newline separates loads, so neither may appear in
            // onward or cargo.
            string item = onward + "\t" + cargo;
            settlement.Set("inn_settlement_transit", string.IsNullOrEmpty(existing) ? item : existing + "\n" + item);
        }

        /// <summary>WHAT IS WAITING at ONE SETTLEMENT, one line per load: where it is finally
        /// going and how much.</summary>
        internal static List<(string, int)> Waiting(ZDOID settlement)
        {
            var found = new List<(string, int)>();
            ZDO at = ZDOMan.instance != null && settlement != ZDOID.None ? ZDOMan.instance.GetZDO(settlement) : null;
            if (at == null) return found;
            foreach (string line in at.GetString("inn_settlement_transit", string.Empty).Split('\n'))
            {
                int tab = line.IndexOf('\t');
                // A tab at position 0 means there are no hops, and the line is skipped.
                if (tab <= 0) continue;
                List<Hop> onward = Decode(line.Substring(0, tab));
                if (onward.Count > 0)
                    found.Add((FrithstoneRegistry.NameOf(onward[onward.Count - 1].Id),
                               TradeGoods.Total(TradeGoods.Read(line.Substring(tab + 1)))));
            }
            return found;
        }

        internal static void Tick()
        {
            if (Time.time < _nextTick || ZDOMan.instance == null) return;
            _nextTick = Time.time + BetweenTicks;

            foreach (FrithstoneRegistry.Record owner in FrithstoneRegistry.All())
            {
                ZDO at = ZDOMan.instance.GetZDO(owner.Id);
                if (at == null || !at.IsValid()) continue;
                string waiting = at.GetString("inn_settlement_transit", string.Empty);
                if (waiting.Length == 0) continue;
                // Only the owner forwards loads, so the same load is not sent twice.
                if (!Ownership.TakeAbandoned(at)) continue;

                var remaining = new List<string>();
                bool changed = false;
                foreach (string item in waiting.Split('\n'))
                {
                    int tab = item.IndexOf('\t');
                    // A line with no hops in it is dropped.
                    if (tab <= 0) { changed = true; continue; }
                    string onward = item.Substring(0, tab);
                    string cargo  = item.Substring(tab + 1);
                    string now = PassOn(owner, at, onward, cargo);
                    // Dispatch can return the same cargo when it waits, so such a line is kept and
                    // not rewritten.
                    if (now != cargo) changed = true;
                    if (!string.IsNullOrEmpty(now)) remaining.Add(onward + "\t" + now);
                }
                // Written only when something changed, so a waiting load does not write to the ZDO
                // every tick.
                if (changed) at.Set("inn_settlement_transit", string.Join("\n", remaining.ToArray()));
            }
        }

        /// <summary>
        /// Sends as much of a waiting load as the next vehicle takes on to the next stop -
        /// returns what is STILL waiting (the whole of it when no vehicle can be had yet).
        /// A load whose way is gone is set down here.
        /// </summary>
        private static string PassOn(FrithstoneRegistry.Record here, ZDO zdo, string onward, string cargo)
        {
            List<Hop> rest = Decode(onward);
            // With no hops left the load has arrived here.
            if (rest.Count == 0) { ArriveHere(zdo, cargo, "it had nowhere further to go"); return string.Empty; }

            Hop next = rest[0];
            // A stop with no standing stone right now keeps the load waiting; it is not set down.
            if (next.Id == ZDOID.None) return cargo;
            string then = Encode(rest, 1);

            if (next.Sea)
            {
                SeaRoute.Record sea = SeaRoute.Between(here.Id, next.Id);
                if (sea == null)
                {
                    ArriveHere(zdo, cargo, "the sea way to " + FrithstoneRegistry.NameOf(next.Id) + " is gone");
                    return string.Empty;
                }
                string why, stays;
                // A failed dispatch keeps the whole load; on success only the part that did not
                // fit stays.
                if (!SeaVoyage.Dispatch(sea, here.Id, cargo, then, out why, out stays)) return cargo;
                return stays;
            }

            var road = TradeRoute.Between(here.Id, next.Id);
            if (road == null)
            {
                ArriveHere(zdo, cargo, "the road to " + FrithstoneRegistry.NameOf(next.Id) + " is gone");
                return string.Empty;
            }

            string carried, left;
            Split(cargo, Caravan.Capacity(road), out carried, out left);
            // If the caravan cannot leave, the whole load stays, not just the part carried.
            if (!Caravan.Dispatch(road, here.Id, carried, then)) return cargo;
            return left;
        }

        /// <summary>Sets a load down at this settlement as arrived, saying why.</summary>
        private static void ArriveHere(ZDO zdo, string cargo, string why)
        {
            string had = zdo.GetString("inn_settlement_incoming", string.Empty);
            // Loads already set down are kept, with ';' between each one.
            zdo.Set("inn_settlement_incoming", string.IsNullOrEmpty(had) ? cargo : had + ";" + cargo);
            Diagnostics.Log("Innangard[shipment]: " + TradeGoods.Total(TradeGoods.Read(cargo)) +
                " goods were set down at " + FrithstoneRegistry.NameOf(zdo.m_uid) + " because " + why);
        }
    }
}
