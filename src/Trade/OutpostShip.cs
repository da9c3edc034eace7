using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace Innangard.Trade
{
    /// <summary>
    ///     Supplies a Utangard outpost from its hub town. When the outpost is short of a week's food, or enough
    ///     goods are waiting, the hub sends the food it has on offer. It goes by ship along a sea way, or by a
    ///     party on foot along a path. The same call carries the outpost's goods home.
    /// </summary>
    internal static class OutpostShip
    {
        private const float BetweenTicks = 15f;

        private static float _nextTick;

        /// <summary>
        /// This is never below 1, and it falls back to 20 pieces when the setting is missing.
        /// </summary>
        internal static int Threshold =>
            Mathf.Max(1, InnConfig.OutpostShipLoad?.Value ?? 20);

        /// <summary>
        /// This is never below 1 s, and it falls back to 300 when the setting is missing. Callers
        /// divide it by the test pace.
        /// </summary>
        private static float Cooldown => Mathf.Max(1f, InnConfig.OutpostShipRest?.Value ?? 300f);

        internal sealed class Link
        {
            internal FrithstoneRegistry.Record Hub;
            internal SeaRoute.Record Sea;
            internal TradeRoute.Record Land;

            /// <summary>
            /// A link chosen by HubOf holds only one of the two routes, so this is true exactly
            /// when the link is a path.
            /// </summary>
            internal bool Overland => Sea == null && Land != null;

            internal float Length => Sea != null ? Sea.Length : (Land != null ? Land.Length : 0f);
        }

        /// <summary>
        ///     The town that feeds the outpost. Candidates are the owner's other towns that are not outposts,
        ///     or only the one pinned on the stone. The shortest sea way wins, else the shortest path. Returns
        ///     null when no candidate has either. In that case the nearest candidate without a way is given as
        ///     unlinked.
        /// </summary>
        internal static FrithstoneRegistry.Record HubOf(FrithstoneRegistry.Record outpost, ZDO stone,
            out Link link, out FrithstoneRegistry.Record unlinked)
        {
            link = null;
            unlinked = null;
            if (outpost == null || ZDOMan.instance == null) return null;

            // An empty pin accepts every candidate. Otherwise only the town whose settlement code
            // matches the pin is accepted.
            string pin = stone != null ? stone.GetString("inn_net_hub", string.Empty) : string.Empty;
            Link bySea = null;
            Link byLand = null;
            float bestDistance = float.MaxValue;
            foreach (FrithstoneRegistry.Record town in FrithstoneRegistry.All())
            {
                if (town == null || town.Id == outpost.Id) continue;
                // Another outpost is never a hub, and neither is a town of another owner.
                if (town.OwnerId != outpost.OwnerId || Utangard.Is(town.Id)) continue;
                if (pin.Length > 0)
                {
                    ZDO asked = ZDOMan.instance.GetZDO(town.Id);
                    if (SettlementCode.Of(asked) != pin) continue;
                }

                SeaRoute.Record way = SeaRoute.Between(outpost.Id, town.Id);
                TradeRoute.Record lane = TradeRoute.Between(outpost.Id, town.Id);
                if (way != null && (bySea == null || way.Length < bySea.Length))
                    bySea = new Link { Hub = town, Sea = way };
                if (lane != null && (byLand == null || lane.Length < byLand.Length))
                    byLand = new Link { Hub = town, Land = lane };
                // Only candidates with neither a sea way nor a path can be reported as unlinked.
                // The nearest one is measured on the ground plane.
                if (way == null && lane == null)
                {
                    float dist = Utils.DistanceXZ(town.Position, outpost.Position);
                    if (dist < bestDistance)
                    {
                        bestDistance = dist;
                        unlinked = town;
                    }
                }
            }

            // A sea way always beats a path, however long the sea way is. Length only chooses
            // among sea ways, or among paths when there is no sea way.
            link = bySea ?? byLand;
            return link?.Hub;
        }

        /// <summary>A Utangard's pantry for a week: two meals a day for each person of the core.</summary>
        internal static int WeekNeeded(FrithstoneRegistry.Record outpost)
        {
            // Example: three people need 42 for a week. A core with no people needs 0.
            return 14 * Utangard.PeopleOf(outpost).Count;
        }

        private static int FoodIn(Dictionary<string, int> goods)
        {
            int food = 0;
            foreach (KeyValuePair<string, int> line in goods)
                food += Utangard.IsFood(line.Key) ? line.Value : 0;
            return food;
        }

        /// <summary>What the outpost's chest can spare. This is all of it except the food that, together
        /// with what has already come in, covers its week.</summary>
        internal static Dictionary<string, int> ChestSurplus(FrithstoneRegistry.Record outpost, ZDO stone)
        {
            Dictionary<string, int> offer = RemoteDock.Offer(outpost);
            int week = WeekNeeded(outpost);
            // With no people the week is 0 and the reserve becomes int.MaxValue, so every piece of
            // food is kept and none is ever spare. Food already noted as incoming counts toward
            // the week, and if it covers the week the reserve is zero or less and no food is kept.
            // Example: week 42 and 30 incoming give a reserve of 12. With 10 bread and 8 fish,
            // bread comes first in ordinal order and is all kept, 2 fish are kept, and 6 fish are
            // spare.
            int reserve = week == 0 ? int.MaxValue : week - FoodIn(TradeGoods.Read(stone.GetString("inn_settlement_incoming", string.Empty)));
            List<string> keys = new List<string>(offer.Keys);
            // Ordinal order decides which foods fill the reserve, so the same chest always gives
            // the same surplus.
            keys.Sort(StringComparer.Ordinal);
            Dictionary<string, int> spare = new Dictionary<string, int>();
            foreach (string name in keys)
            {
                int have = offer[name];
                if (reserve > 0 && Utangard.IsFood(name))
                {
                    int kept = Mathf.Min(reserve, have);
                    reserve -= kept;
                    have -= kept;
                }
                if (have > 0) spare[name] = have;
            }
            return spare;
        }

        /// <summary>What this outpost has put aside for the next ship.</summary>
        internal static Dictionary<string, int> PendingOf(ZDO stone)
        {
            // A null stone reads as an empty list.
            return TradeGoods.Read(stone == null ? string.Empty : stone.GetString("inn_exp_pending", string.Empty));
        }

        /// <summary>Everything a call would take home: the chest's spare stock plus what was put aside for the
        /// ship. This gates the next call.</summary>
        internal static int Waiting(FrithstoneRegistry.Record outpost, ZDO stone)
        {
            return TradeGoods.Total(ChestSurplus(outpost, stone)) + TradeGoods.Total(PendingOf(stone));
        }

        /// <summary>
        ///     Sets goods aside on the stone, so a Utangard's sold stock comes home on the next ship or party
        ///     that calls there.
        /// </summary>
        internal static void KeepForShip(ZDO stone, Dictionary<string, int> goods)
        {
            // Null or empty input changes nothing, and counts of zero or less are skipped.
            if (stone == null || goods == null || goods.Count == 0) return;
            Dictionary<string, int> pending = PendingOf(stone);
            foreach (KeyValuePair<string, int> line in goods)
            {
                if (line.Value <= 0) continue;
                int had;
                pending.TryGetValue(line.Key, out had);
                pending[line.Key] = had + line.Value;
            }
            stone.Set("inn_exp_pending", TradeGoods.Write(pending));
        }

        /// <summary>Makes the check run on the next tick.</summary>
        internal static void Ask()
        {
            // Resetting to 0 lets the very next Tick pass its time check.
            _nextTick = 0f;
        }

        /// <summary>Trims a goods chest from the top down to at most room pieces, in the map's own order.</summary>
        private static Dictionary<string, int> Trim(Dictionary<string, int> goods, int room)
        {
            Dictionary<string, int> taken = new Dictionary<string, int>();
            foreach (KeyValuePair<string, int> line in goods)
            {
                // A negative room is treated as zero. Example: room 10 with a:6 and b:7 gives a:6
                // and b:4.
                int here = Mathf.Min(line.Value, Mathf.Max(0, room));
                if (here <= 0) continue;
                taken[line.Key] = here;
                room -= here;
            }
            return taken;
        }

        /// <summary>Every few seconds, on the server only, each Utangard outpost is considered.</summary>
        internal static void Tick()
        {
            if (Time.time < _nextTick || ZNet.instance == null || ZDOMan.instance == null || !TradeFeature.Enabled || !Utangard.Enabled) return;
            // The next tick is set before the server check, so clients are throttled the same way.
            // The test pace shortens the gap. Example: a pace of 3 gives 5 seconds.
            _nextTick = Time.time + BetweenTicks / Mathf.Max(1f, Caravan.TestPace);
            if (!ZNet.instance.IsServer()) return;

            // The loop walks a copy of the registry, not the registry itself.
            foreach (FrithstoneRegistry.Record outpost in new List<FrithstoneRegistry.Record>(FrithstoneRegistry.All()))
            {
                ZDO stone = ZDOMan.instance.GetZDO(outpost.Id);
                if (stone == null || !stone.IsValid() || !Utangard.Is(stone)) continue;
                // A failure for one outpost is logged, and the remaining outposts are still
                // considered.
                try
                {
                    using (Perf.Scope scope = Perf.Measure("plugin.outpostship/consider"))
                        Consider(outpost, stone, false);
                }
                catch (Exception e)
                {
                    Diagnostics.Log($"Innangard[net]: the ship for {outpost.Name} failed: {e.Message}");
                }
            }
        }

        /// <summary>
        ///     A call to this outpost. It first flushes what was put aside back into the chest. It then decides
        ///     from the week's food and the goods waiting. If a call is due, it loads the hub's food and sends
        ///     the ship, or a party on foot over land. Returns the read-out for the log.
        /// </summary>
        internal static string Consider(FrithstoneRegistry.Record outpost, ZDO stone, bool force)
        {
            // Nothing is written unless the outpost's stone can be owned by this peer.
            if (!Ownership.TakeAbandoned(stone)) return "the outpost's stone belongs to somebody else's session";
            // The flush runs before anything else, even when there is no hub, so goods that fit
            // back in the chest are counted as chest spare.
            FlushPending(outpost, stone);
            Link link;
            FrithstoneRegistry.Record unlinked;
            FrithstoneRegistry.Record hub = HubOf(outpost, stone, out link, out unlinked);
            if (hub == null)
            {
                // The status note is cleared when there is no hub.
                Note(stone, string.Empty);
                return unlinked == null ? "no main town" : "no sea or land way to " + unlinked.Name;
            }
            if (link.Overland) return ConsiderOverland(outpost, stone, hub, link.Land, force);

            SeaRoute.Record route = link.Sea;
            Caravan.Lane lane = SeaVoyage.LaneFor(route, hub.Id);
            // Any trip on the hub's lane blocks a new call, whether it is this outpost's pickup or
            // another load.
            if (SeaVoyage.PhaseOf(route, lane) != SeaVoyage.Phase.AtHome)
            {
                Note(stone, SeaVoyage.IsPickup(route, lane) ? "sailing" : "busy");
                return "the ship is out";
            }
            long last = stone.GetLong("inn_net_last", 0L);
            float rest = Cooldown / Mathf.Max(1f, Caravan.TestPace);
            // A stamp of 0 means no call yet, so there is no rest. A forced call also skips the
            // rest.
            if (!force && last > 0L && Caravan.Now() - last < rest)
            {
                // The count after '|' is split off by Describe and shown in the status line.
                Note(stone, "rest|" + Waiting(outpost, stone));
                return "the last ship left too recently";
            }

            int pending = Waiting(outpost, stone);
            int week = WeekNeeded(outpost);
            // The hub's offer is read only when the outpost is short, so otherwise no food is
            // listed.
            int shortBy = Mathf.Max(0, week - Utangard.FoodHeld(outpost, stone));
            Dictionary<string, int> foodOnOffer = new Dictionary<string, int>();
            if (shortBy > 0)
                foreach (KeyValuePair<string, int> line in RemoteDock.Offer(hub))
                    if (Utangard.IsFood(line.Key)) foodOnOffer[line.Key] = line.Value;
            // The shortfall is capped by what the hub offers. Example: week 42 and 30 held give
            // short 12, and with 8 on offer, 8 are wanted.
            int wantedFood = Mathf.Min(shortBy, TradeGoods.Total(foodOnOffer));
            // A call goes when forced, when goods reach the threshold, or when food is wanted. A
            // call with no food still goes, to fetch the goods.
            if (!force && pending < Threshold && wantedFood <= 0)
            {
                Note(stone, "ok|" + pending);
                return $"{pending} goods waiting, under {Threshold}";
            }
            string vesselKey;
            int capacity;
            if (Harbour.FreeShipZdo(hub.Position, out vesselKey, out capacity) == null)
            {
                Note(stone, "noship|" + pending);
                return "no free longship or karve at " + hub.Name;
            }
            if (SeaCrew.Candidates(hub).Count == 0)
            {
                Note(stone, "nocrew|" + pending);
                return "no crew free at " + hub.Name;
            }

            List<string> names = new List<string>(foodOnOffer.Keys);
            names.Sort(StringComparer.Ordinal);
            Dictionary<string, int> shipped = new Dictionary<string, int>();
            // The ship's hold caps the load as well as the shortfall. Example: short 12, hold 10,
            // and 8 bread plus 6 fish on offer load 8 bread and 2 fish.
            int limit = Mathf.Min(wantedFood, capacity);
            foreach (string name in names)
            {
                int here = Mathf.Min(limit, foodOnOffer[name]);
                if (here <= 0) continue;
                shipped[name] = here;
                limit -= here;
            }
            // With no food to send, the chest is not touched and an empty load goes out as a fetch
            // run.
            Dictionary<string, int> taken = shipped.Count > 0
                ? RemoteDock.Take(hub, shipped, true)
                : shipped;
            if (!SeaVoyage.Dispatch(route, hub.Id, TradeGoods.Write(taken), string.Empty,
                    out _, out string cargo, true))
            {
                // On failure everything taken returns to the hub, and the rest stamp is not set.
                PutBack(hub, taken);
                Note(stone, "noship|" + pending);
                return "the ship could not be sent";
            }

            // Dispatch hands back the part of the load it did not take. That part goes back to the
            // hub, and the food counted for the announcement leaves it out.
            PutBack(hub, TradeGoods.Read(cargo));
            // The rest starts only once a ship has actually left.
            stone.Set("inn_net_last", Caravan.Now());
            Note(stone, "sailing");
            int food = TradeGoods.Total(taken) - TradeGoods.Total(TradeGoods.Read(cargo));
            Announce(hub, outpost, food, true, SeaVoyage.Boarding(route, lane, out _, out _, out _));
            string note = $"{vesselKey} left {hub.Name} for {outpost.Name} with {TradeGoods.Total(taken)} food " +
                $"(week {week}, short {shortBy}); {pending} goods wait there";
            Diagnostics.Log("Innangard[net]: " + note + (force ? " (forced)" : ""));
            return note;
        }

        /// <summary>
        ///     The overland arm of Consider. It uses the same week and the same threshold as the ship. The
        ///     town's lane on the path must be free, and the food is fitted to the party's packs by weight.
        /// </summary>
        private static string ConsiderOverland(FrithstoneRegistry.Record outpost, ZDO stone, FrithstoneRegistry.Record hub,
            TradeRoute.Record route, bool force)
        {
            Caravan.Lane lane = Caravan.LaneFor(route, hub.Id);
            // The lane may be busy with this outpost's own run or with another load, and each case
            // gets its own note.
            if (Caravan.PhaseOf(route, lane) != Caravan.Phase.AtHome)
            {
                Note(stone, Caravan.IsOutpostRun(route, lane) ? "walking" : "busy");
                return Caravan.IsOutpostRun(route, lane)
                    ? "the party is out"
                    : "the town's lane on the path is taken by another load";
            }

            long last = stone.GetLong("inn_net_last", 0L);
            float rest = Cooldown / Mathf.Max(1f, Caravan.TestPace);
            if (!force && last > 0L && Caravan.Now() - last < rest)
            {
                Note(stone, "rest|" + Waiting(outpost, stone));
                return "the last party left too recently";
            }

            int pending = Waiting(outpost, stone);
            int week = WeekNeeded(outpost);
            int shortBy = Mathf.Max(0, week - Utangard.FoodHeld(outpost, stone));
            Dictionary<string, int> foodOnOffer = new Dictionary<string, int>();
            if (shortBy > 0)
                foreach (KeyValuePair<string, int> line in RemoteDock.Offer(hub))
                    if (Utangard.IsFood(line.Key)) foodOnOffer[line.Key] = line.Value;
            int wantedFood = Mathf.Min(shortBy, TradeGoods.Total(foodOnOffer));
            if (!force && pending < Threshold && wantedFood <= 0)
            {
                Note(stone, "ok|" + pending);
                return $"{pending} goods waiting, under {Threshold}";
            }

            // The path's record must be ours before anything is loaded onto it.
            ZDO routePrefab = Caravan.Zdo(route);
            // With no route record, or one owned elsewhere, nothing is taken from the hub.
            if (routePrefab == null || !Ownership.TakeAbandoned(routePrefab))
            {
                Note(stone, "busy|" + pending);
                return "the path is run by another peer just now";
            }

            // For a party, capacity is weight in kilograms, not a count of pieces.
            float capacity = Caravan.Capacity(route, lane);
            List<string> names = new List<string>(foodOnOffer.Keys);
            names.Sort(StringComparer.Ordinal);
            Dictionary<string, int> shipped = new Dictionary<string, int>();
            // Only the shortfall caps the list here. The packs' weight limit is applied afterwards
            // by FitByWeight.
            int limit = wantedFood;
            foreach (string name in names)
            {
                int here = Mathf.Min(limit, foodOnOffer[name]);
                if (here <= 0) continue;
                shipped[name] = here;
                limit -= here;
            }
            // Fitting may drop pieces from the list, so only the fitted goods are taken from the
            // hub.
            Dictionary<string, int> fitted = TradeGoods.FitByWeight(shipped, capacity);
            Dictionary<string, int> taken = fitted.Count > 0
                ? RemoteDock.Take(hub, fitted, true)
                : fitted;
            if (!Caravan.DispatchOutpostRun(route, hub.Id, TradeGoods.Write(taken), capacity))
            {
                PutBack(hub, taken);
                Note(stone, "busy|" + pending);
                return "the party could not be sent";
            }
            stone.Set("inn_net_last", Caravan.Now());
            Note(stone, "walking");
            // The boarding line is never shown for a party on foot.
            Announce(hub, outpost, TradeGoods.Total(taken), false, false);
            string note = $"a party on foot left {hub.Name} for {outpost.Name} by path ({route.Length:0} m, " +
                $"{Caravan.OneWaySeconds(route):0}s each way, packs {capacity:0} kg) with {TradeGoods.Total(taken)} food " +
                $"({TradeGoods.WeightOf(taken):0} kg; week {week}, short {shortBy}, town had {TradeGoods.Total(foodOnOffer)}); " +
                $"{pending} goods wait there";
            Diagnostics.Log("Innangard[net]: " + note + (force ? " (forced)" : ""));
            return note;
        }

        /// <summary>
        ///     Whether a hungry overland outpost is the reason this town's path should be manned. The outpost
        ///     must have an overland link to this lane's settlement, be out of its rest and short of its week,
        ///     and the hub must offer food. Goods alone do not enter this.
        /// </summary>
        internal static bool FeedsHungryOutpost(TradeRoute.Record route, Caravan.Lane lane)
        {
            if (route == null || ZDOMan.instance == null || !TradeFeature.Enabled || !Utangard.Enabled) return false;
            // The outpost is the one recorded on the route's other lane. With none, there is no
            // stone and the answer is false.
            ZDOID sentTo = Caravan.SentBy(route, Caravan.Other(lane));
            ZDO outpostStone = sentTo == ZDOID.None ? null : ZDOMan.instance.GetZDO(sentTo);
            FrithstoneRegistry.Record outpost = FrithstoneRegistry.Find(sentTo);
            if (outpostStone == null || !outpostStone.IsValid() || outpost == null || !Utangard.Is(outpostStone)) return false;
            Link link;
            FrithstoneRegistry.Record unlinked;
            FrithstoneRegistry.Record hub = HubOf(outpost, outpostStone, out link, out unlinked);
            // The path must be this hub's chosen link, and this lane must be the hub's own lane on
            // it.
            if (hub == null || !link.Overland || link.Land.Id != route.Id || Caravan.LaneFor(route, hub.Id) != lane) return false;
            long last = outpostStone.GetLong("inn_net_last", 0L);
            // This is the same rest as Consider, but with no forcing.
            if (last > 0L && Caravan.Now() - last < Cooldown / Mathf.Max(1f, Caravan.TestPace)) return false;
            if (WeekNeeded(outpost) - Utangard.FoodHeld(outpost, outpostStone) <= 0) return false;
            foreach (KeyValuePair<string, int> line in RemoteDock.Offer(hub))
                if (line.Value > 0 && Utangard.IsFood(line.Key)) return true;
            return false;
        }

        /// <summary>One centre message for the players near the hub when a ship or party sets out.</summary>
        private static void Announce(FrithstoneRegistry.Record hub, FrithstoneRegistry.Record outpost, int food, bool ship, bool boarding)
        {
            if (Localization.instance == null || hub == null || outpost == null) return;
            // With no food carried, the fetch text is used.
            string key = ship
                ? (food > 0 ? "$inn_net_ship_sent" : "$inn_net_ship_sent_fetch")
                : (food > 0 ? "$inn_net_caravan_sent" : "$inn_net_caravan_sent_fetch");
            string line = string.Format(Localization.instance.Localize(key), hub.Name, outpost.Name, food);
            if (boarding) line += "\n" + string.Format(Localization.instance.Localize("$inn_sea_boarding_message"), outpost.Name);
            // Only players within 250 m of the hub see the message.
            Player.MessageAllInRange(hub.Position, 250f, MessageHud.MessageType.Center, line);
        }

        /// <summary>Goods that were not sent go back into the town's chest. What does not fit there is kept on
        /// the town's stone as returned goods.</summary>
        private static void PutBack(FrithstoneRegistry.Record town, Dictionary<string, int> goods)
        {
            if (goods == null || goods.Count == 0) return;
            Dictionary<string, int> left = RemoteDock.Put(town, goods, true);
            ZDO townStone = ZDOMan.instance.GetZDO(town.Id);
            // Leftover goods are written to the town stone only when that stone is valid and can
            // be owned by this peer.
            if (left.Count > 0 && townStone != null && townStone.IsValid() && Ownership.TakeAbandoned(townStone))
            {
                string returned = townStone.GetString("inn_settlement_returned", string.Empty);
                string add = TradeGoods.Write(left);
                // New entries are appended after a ';' and not merged, so returned goods already
                // written stay as they were.
                townStone.Set("inn_settlement_returned", returned.Length > 0 ? returned + ";" + add : add);
            }
        }

        /// <summary>What was put aside for the ship goes back into the outpost's chest where it fits. The
        /// rest stays put aside.</summary>
        private static void FlushPending(FrithstoneRegistry.Record outpost, ZDO stone)
        {
            Dictionary<string, int> pending = PendingOf(stone);
            if (pending.Count == 0) return;
            Dictionary<string, int> left = RemoteDock.Put(outpost, pending, true);
            // The stone is rewritten only when something actually moved into the chest.
            if (TradeGoods.Total(left) != TradeGoods.Total(pending))
                stone.Set("inn_exp_pending", TradeGoods.Write(left));
        }

        private static void Note(ZDO stone, string note)
        {
            // A note is written only when it changes, so repeated ticks do not keep rewriting the
            // stone.
            if (stone.GetString("inn_net_note", string.Empty) != note)
                stone.Set("inn_net_note", note);
        }

        /// <summary>
        ///     The outpost side of a call. What was brought goes into the outpost's chest, and what does not
        ///     fit is noted as incoming. Then the call loads what was put aside for the ship, followed by the
        ///     chest's spare. A ship is limited by room, a party on foot by kilograms. Returns the load for the
        ///     way home.
        /// </summary>
        internal static string CallAt(ZDOID outpostId, ZDO stone, string brought, int room, float kilograms = 0f)
        {
            // A positive weight limit marks a party on foot. Zero or less means a ship limited by
            // room.
            bool overland = kilograms > 0f;
            if (overland) room = int.MaxValue; // a walk is limited by weight, not by room
            FrithstoneRegistry.Record record = FrithstoneRegistry.Find(outpostId);
            // For an unknown outpost the cargo is handed back untouched, as the load for the way
            // home.
            if (record == null) return brought;
            bool server = ZNet.instance != null && ZNet.instance.IsServer();

            Dictionary<string, int> bag = TradeGoods.Read(brought);
            if (bag.Count > 0)
            {
                // What the chest cannot hold comes back from Put and is appended to the incoming
                // note. ChestSurplus counts that note toward the week.
                Dictionary<string, int> arrived = RemoteDock.Put(record, bag, server);
                if (arrived.Count > 0)
                {
                    string incoming = stone.GetString("inn_settlement_incoming", string.Empty);
                    string add = TradeGoods.Write(arrived);
                    stone.Set("inn_settlement_incoming", incoming.Length > 0 ? incoming + ";" + add : add);
                }
            }

            // What was put aside for the ship goes first; the room or weight left then takes the chest's spare.
            Dictionary<string, int> shipped = new Dictionary<string, int>();
            Dictionary<string, int> resting = PendingOf(stone);
            Dictionary<string, int> parcel = overland
                ? TradeGoods.FitByWeight(resting, kilograms)
                : Trim(resting, room);
            foreach (KeyValuePair<string, int> line in parcel)
            {
                shipped[line.Key] = line.Value;
                // Whatever was loaded leaves the put-aside list, and a count that drops to zero
                // removes its entry.
                int left = resting[line.Key] - line.Value;
                if (left > 0) resting[line.Key] = left; else resting.Remove(line.Key);
            }
            // The put-aside list is rewritten only when something was loaded from it.
            if (parcel.Count > 0) stone.Set("inn_exp_pending", TradeGoods.Write(resting));
            // Only one limit applies. A ship keeps its count room, and a party keeps its
            // kilograms, with the other left at zero. Example: room 20 with 12 pieces put aside
            // leaves 8 for the chest's spare.
            int roomLeft = overland ? 0 : room - TradeGoods.Total(shipped);
            float kilogramsLeft = overland ? kilograms - TradeGoods.WeightOf(shipped) : 0f;
            if (roomLeft > 0 || kilogramsLeft > 0f)
            {
                // The chest's spare is read after the delivery was put in, and it still holds back
                // the week's food, so a call never takes away the food it counts on.
                Dictionary<string, int> spare = ChestSurplus(record, stone);
                Dictionary<string, int> fromChest = overland
                    ? TradeGoods.FitByWeight(spare, kilogramsLeft)
                    : Trim(spare, roomLeft);
                // Take may give less than asked, so only what it returns is added to the load.
                Dictionary<string, int> taken = RemoteDock.Take(record, fromChest, server);
                foreach (KeyValuePair<string, int> line in taken)
                {
                    int had;
                    shipped.TryGetValue(line.Key, out had);
                    shipped[line.Key] = had + line.Value;
                }
            }
            // The rest is stamped again at the outpost, so the next call waits out the rest
            // counted from this visit too.
            stone.Set("inn_net_last", Caravan.Now());
            string what = overland
                ? $"{TradeGoods.WeightOf(shipped):0} kg of {kilograms:0}"
                : $"room {room}";
            Diagnostics.Log($"Innangard[net]: the {(overland ? "party on foot" : "ship")} is at {record.Name}: put off {TradeGoods.Total(bag)} food, " +
                $"took on {TradeGoods.Total(shipped)} goods ({what}), {Waiting(record, stone)} still waiting, food held {Utangard.FoodHeld(record, stone)} of a week's {WeekNeeded(record)}");
            return TradeGoods.Write(shipped);
        }

        /// <summary>
        ///     The hub side: what arrived goes into the town's chest, and what does not fit is returned as the
        ///     cargo that is left.
        /// </summary>
        internal static string UnloadHome(ZDOID townId, string cargo, bool overland = false)
        {
            FrithstoneRegistry.Record record = FrithstoneRegistry.Find(townId);
            Dictionary<string, int> incoming = TradeGoods.Read(cargo);
            // Unknown towns and empty cargo return the cargo as it came.
            if (record == null || incoming.Count == 0)
            {
                if (overland && record != null)
                    Diagnostics.Log($"Innangard[net]: the party on foot is home at {record.Name} with nothing");
                return cargo;
            }
            bool server = ZNet.instance != null && ZNet.instance.IsServer();
            // What the chest cannot hold stays as cargo and is returned to the caller.
            Dictionary<string, int> left = RemoteDock.Put(record, incoming, server);
            Diagnostics.Log($"Innangard[net]: the {(overland ? "party on foot" : "ship")} is home at {record.Name}: {TradeGoods.Total(incoming) - TradeGoods.Total(left)} goods into the trade chest, {TradeGoods.Total(left)} " +
                $"to the pocket ({TradeGoods.Write(incoming)})");
            return TradeGoods.Write(left);
        }

        /// <summary>The outpost stone's status line. It shows the hub and either where the ship is or why no
        /// call is going.</summary>
        internal static string Describe(FrithstoneRegistry.Record outpost, ZDO stone)
        {
            // The localization is read up front but used only after the null checks.
            Localization T = Localization.instance;
            if (outpost == null || stone == null) return string.Empty;
            Link link;
            FrithstoneRegistry.Record unlinked;
            FrithstoneRegistry.Record hub = HubOf(outpost, stone, out link, out unlinked);
            if (hub == null)
            {
                // An inland outpost gets its own line, since no sea way can serve it.
                if (unlinked != null && Inland(outpost))
                    return "<color=#e07060>" + string.Format(T.Localize("$inn_net_no_way_inland"), unlinked.Name) + "</color>";
                return "<color=#e07060>" + (unlinked == null
                    ? T.Localize("$inn_net_no_town")
                    : string.Format(T.Localize("$inn_net_no_sea"), unlinked.Name)) + "</color>";
            }
            if (link.Overland) return DescribeOverland(stone, hub, link.Land);
            SeaRoute.Record route = link.Sea;
            Caravan.Lane lane = SeaVoyage.LaneFor(route, hub.Id);
            // Only this outpost's own pickup shows the sailing clock. Another load falls through
            // to the stored note.
            if (SeaVoyage.PhaseOf(route, lane) != SeaVoyage.Phase.AtHome && SeaVoyage.IsPickup(route, lane))
            {
                // Minutes are not wrapped into hours here. Example: 3725 s shows as "62:05".
                int left = (int)Math.Ceiling(SeaVoyage.SecondsLeft(route, lane));
                int food = FoodIn(SeaVoyage.CargoOf(route, lane));
                return SeaVoyage.PhaseOf(route, lane) == SeaVoyage.Phase.Outbound && food > 0
                    ? string.Format(T.Localize("$inn_net_sailing_food"), hub.Name,
                        $"{left / 60:00}:{left % 60:00}", food)
                    : string.Format(T.Localize("$inn_net_sailing"), hub.Name,
                        $"{left / 60:00}:{left % 60:00}");
            }
            string note = stone.GetString("inn_net_note", string.Empty);
            string reason = note;
            string number = "0";
            // A note has the form "reason|count". Without a '|', the count shows as 0.
            int bar = note.IndexOf('|');
            if (bar >= 0) { reason = note.Substring(0, bar); number = note.Substring(bar + 1); }
            if (reason == "nocrew") return "<color=#e07060>" + string.Format(T.Localize("$inn_net_no_crew"), hub.Name) + "</color>";
            if (reason == "noship")
                return "<color=#e07060>" + string.Format(T.Localize("$inn_net_no_ship"), hub.Name) + "</color>";
            if (reason == "busy") return string.Format(T.Localize("$inn_net_busy"), hub.Name);
            if (reason == "rest")
            {
                long last = stone.GetLong("inn_net_last", 0L);
                float rest = Cooldown / Mathf.Max(1f, Caravan.TestPace);
                int wait = (int)Math.Ceiling(Math.Max(0d, rest - (Caravan.Now() - last)));
                return string.Format(T.Localize("$inn_net_rest"), hub.Name,
                    $"{wait / 60:00}:{wait % 60:00}", number);
            }
            // Any other note, including "ok", an empty note or an old "sailing", shows the waiting
            // line.
            return string.Format(T.Localize("$inn_net_waiting"), hub.Name, Threshold, number);
        }

        /// <summary>The overland arm of Describe. It shows where the party is and how long it has left, or
        /// why none has gone.</summary>
        private static string DescribeOverland(ZDO stone, FrithstoneRegistry.Record hub, TradeRoute.Record route)
        {
            Localization T = Localization.instance;
            Caravan.Lane lane = Caravan.LaneFor(route, hub.Id);
            if (Caravan.PhaseOf(route, lane) != Caravan.Phase.AtHome)
            {
                if (!Caravan.IsOutpostRun(route, lane))
                    return string.Format(T.Localize("$inn_net_busy_land"), hub.Name);
                int food = FoodIn(Caravan.CargoOf(route, lane));
                return Caravan.PhaseOf(route, lane) == Caravan.Phase.Outbound && food > 0
                    ? string.Format(T.Localize("$inn_net_walking_food"), hub.Name, Clock(Caravan.SecondsLeft(route, lane)), food)
                    : string.Format(T.Localize("$inn_net_walking"), hub.Name, Clock(Caravan.SecondsLeft(route, lane)));
            }
            string note = stone.GetString("inn_net_note", string.Empty);
            int bar = note.IndexOf('|');
            string reason = bar >= 0 ? note.Substring(0, bar) : note;
            string number = bar >= 0 ? note.Substring(bar + 1) : "0";
            if (reason == "rest")
            {
                long last = stone.GetLong("inn_net_last", 0L);
                float rest = Cooldown / Mathf.Max(1f, Caravan.TestPace);
                return string.Format(T.Localize("$inn_net_rest_land"), hub.Name,
                    Clock(Math.Max(0d, rest - (Caravan.Now() - last))), number);
            }
            return string.Format(T.Localize("$inn_net_waiting_land"), hub.Name, Threshold, number);
        }

        private static string Clock(double seconds)
        {
            int left = (int)Math.Ceiling(Math.Max(0d, seconds));
            // Under an hour the clock shows mm:ss, otherwise h:mm:ss. Example: 125 s gives "02:05"
            // and 3725 s gives "1:02:05". Negative times show as zero.
            return left < 3600
                ? $"{left / 60:00}:{left % 60:00}"
                : $"{left / 3600}:{(left % 3600) / 60:00}:{left % 60:00}";
        }

        /// <summary>
        ///     Whether the outpost lies away from the coast.
        /// </summary>
        internal static bool Inland(FrithstoneRegistry.Record outpost)
        {
            // A null outpost counts as not inland.
            return outpost != null && !Harbour.IsCoastal(outpost.Position);
        }

        /// <summary>A plain diagnostic line for the outpost. It gives the hub and whether it is pinned, the
        /// way and its state, and the outpost's stock and note.</summary>
        internal static string Report(FrithstoneRegistry.Record outpost, ZDO stone)
        {
            StringBuilder why = new StringBuilder();
            Link link;
            FrithstoneRegistry.Record unlinked;
            FrithstoneRegistry.Record hub = HubOf(outpost, stone, out link, out unlinked);
            // The stone must not be null here, unlike in PendingOf.
            string pin = stone.GetString("inn_net_hub", string.Empty);
            why.Append(outpost.Name).Append(": hub ").Append(hub != null ? hub.Name : "none").Append(pin.Length > 0 ? " (pinned)" : " (auto)");
            if (hub == null)
                why.Append(unlinked != null
                    ? ", no sea or land way to " + unlinked.Name
                    : ", no other town of the owner's");
            else if (link.Overland)
            {
                TradeRoute.Record route = link.Land;
                Caravan.Lane lane = Caravan.LaneFor(route, hub.Id);
                Caravan.Phase phase = Caravan.PhaseOf(route, lane);
                why.Append($", land path {route.Length:0} m (route {route.Id}, path={TradeRoute.IsPath(route)}, " +
                    $"{Caravan.MadeShare(route) * 100f:0}% made before it was a path), {Caravan.OneWaySeconds(route):0}s one way, " +
                    $"packs {Caravan.Capacity(route, lane):0} kg");
                why.Append(phase == Caravan.Phase.AtHome
                    ? ", party at home"
                    : $", party {phase}{(Caravan.IsOutpostRun(route, lane) ? " (ours)" : " (another load)")} " +
                      $"{Caravan.SecondsLeft(route, lane):0}s to home, carrying {TradeGoods.Total(Caravan.CargoOf(route, lane))}");
                why.Append($", {CaravanCrew.With(route.Id, lane).Count} carrier(s) in the scene");
            }
            else
            {
                SeaRoute.Record route = link.Sea;
                Caravan.Lane lane = SeaVoyage.LaneFor(route, hub.Id);
                SeaVoyage.Phase phase = SeaVoyage.PhaseOf(route, lane);
                why.Append($", sea way {route.Length:0} m");
                why.Append(phase == SeaVoyage.Phase.AtHome
                    ? ", ship ashore"
                    : $", ship {phase}{(SeaVoyage.IsPickup(route, lane) ? " (ours)" : " (another load)")} " +
                      $"{SeaVoyage.SecondsLeft(route, lane):0}s to home");
                ZDO vessel = Harbour.FreeShipZdo(hub.Position, out string hull, out int hold);
                why.Append(vessel != null
                    ? $", free hull {hull} holds {hold}"
                    : ", no free hull");
                why.Append($", {SeaCrew.Candidates(hub).Count} free to crew at {hub.Name}");
                if (phase != SeaVoyage.Phase.AtHome)
                    why.Append(", crew: ").Append(SeaCrew.Describe(SeaVoyage.TokenOf(route, lane)));
            }
            why.Append($", {TradeGoods.Total(ChestSurplus(outpost, stone))} goods in the chest beyond the food week and " +
                $"{TradeGoods.Total(PendingOf(stone))} kept for the ship, food {Utangard.FoodHeld(outpost, stone)} " +
                $"of a week's {WeekNeeded(outpost)}, note '{stone.GetString("inn_net_note", string.Empty)}'");
            return why.ToString();
        }
    }
}
