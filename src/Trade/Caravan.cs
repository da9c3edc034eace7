using System.Collections.Generic;
using UnityEngine;

namespace Innangard.Trade
{
    /// <summary>
    /// Goods on the way along a road link, both ways.
    ///
    /// A caravan's position is a distance along the link's track.
    ///
    /// Each settlement keeps its own caravan, and a lane is simply the caravan of one settlement at a time -
    /// under way away from it, unloading at the far end, or going home to it.
    /// </summary>
    internal static class Caravan
    {
        /// <summary>
        /// These values index the key arrays below and must stay 0 and 1.
        /// </summary>
        internal enum Lane
        {
            Start = 0,
            End = 1
        }

        /// <summary>
        /// Stored on the ZDO as an int. An unset key reads as 0, which is None, so a lane never
        /// used has no caravan.
        /// </summary>
        internal enum Phase
        {
            None = 0,
            // At home, nothing under way: the same state under the names the callers use.
            Home = None, AtHome = None, Idle = None,
            Outbound = 1,
            Unloading = 2,
            Returning = 3
        }

        internal static readonly Lane[] Lanes = { Lane.Start, Lane.End };

        /// <summary>
        /// Each array is indexed by (int)Lane, so the start lane uses the plain name and the end
        /// lane adds "_b", the same names Key builds. The names live on the route's ZDO, so a
        /// caravan saved under an old name reads as having none.
        /// </summary>
        private static readonly string[] PhaseKey = { "inn_caravan_phase", "inn_caravan_phase_b" };
        private static readonly string[] ProgressKey = { "inn_caravan_progress", "inn_caravan_progress_b" };
        private static readonly string[] AtKey = { "inn_caravan_at", "inn_caravan_at_b" };
        private static readonly string[] CargoKey = { "inn_caravan_cargo", "inn_caravan_cargo_b" };
        private static readonly string[] WaitedKey = { "inn_caravan_waited", "inn_caravan_waited_b" };
        private static readonly string[] OnwardKey = { "inn_caravan_onward", "inn_caravan_onward_b" };

        internal static float TestPace = 1f;

        /// <summary>
        /// Which settlement's lane a caravan on this link is working.
        /// </summary>
        internal static Lane LaneFor(TradeRoute.Record route, ZDOID sender)
        {
            // Any sender other than the link's end, including one not on the link at all, counts
            // as the start lane.
            return route != null && sender == route.To ? Lane.End : Lane.Start;
        }

        /// <summary>
        /// The lane of the settlement at the other end.
        /// </summary>
        internal static Lane Other(Lane lane) { return lane == Lane.Start ? Lane.End : Lane.Start; }

        /// <summary>
        /// The settlement whose caravan works a lane, whether it is the link's start or its end.
        /// </summary>
        internal static ZDOID SentBy(TradeRoute.Record route, Lane lane)
        {
            if (route == null) return ZDOID.None;
            return lane == Lane.Start ? route.From : route.To;
        }

        /// <summary>
        /// Where that settlement stands - where its lane's caravan sets out from and comes back to.
        /// </summary>
        private static Vector3 SentFrom(TradeRoute.Record route, Lane lane)
        {
            if (route == null) return Vector3.zero;
            return lane == Lane.Start ? route.FromWhere : route.ToWhere;
        }

        /// <summary>
        /// A key's name for a lane: the start lane keeps the plain name, the end lane adds "_b".
        /// </summary>
        internal static string Key(string name, Lane lane) { return lane == Lane.Start ? name : name + "_b"; }

        private static float BaseSpeed
        {
            get { return (InnConfig.CaravanBaseSpeed != null ? InnConfig.CaravanBaseSpeed.Value : 2.2f) * TestPace; }
        }

        /// <summary>
        /// How long a link is walked in one stretch; each stretch is walked at the pace of the ground it is on.
        /// </summary>
        private static float SegmentLength
        {
            get { return InnConfig.RouteSegmentLength != null ? InnConfig.RouteSegmentLength.Value : 16f; }
        }

        /// <summary>
        /// How long a caravan unloads at the far end before it turns for home.
        /// </summary>
        private static float LoadingTime
        {
            // TestPace speeds up both walking and unloading. It is floored at 0.01, so a pace of 0
            // gives 100 times the loading time instead of a division by zero. Example: the default
            // 120 s at a TestPace of 2 is 60 s.
            get { return (InnConfig.CaravanLoadTime != null ? InnConfig.CaravanLoadTime.Value : 120f) / Mathf.Max(0.01f, TestPace); }
        }

        /// <summary>
        /// How much slower than its base speed the caravan walks one segment, by the state of the ground there.
        /// </summary>
        private static float PaceOf(TradeRoute.Record route, int segment)
        {
            switch (route.StateOf(segment))
            {
                case TradeRoute.Stretch.Paved:  return InnConfig.CaravanPavedPace != null ? InnConfig.CaravanPavedPace.Value : 0.8f;
                case TradeRoute.Stretch.Built:  return 1.0f;
                // A stretch that strays from the line walks slower the further it strays.
                case TradeRoute.Stretch.Strayed: return 1.5f + route.DeviationOf(segment) * 0.15f;
                default:                        return InnConfig.CaravanUnbuiltPace != null ? InnConfig.CaravanUnbuiltPace.Value : 2.5f;
            }
        }

        internal static Phase PhaseOf(TradeRoute.Record route, Lane lane)
        {
            ZDO zdo = Zdo(route);
            return zdo == null ? Phase.None : (Phase)zdo.GetInt(PhaseKey[(int)lane]);
        }

        /// <summary>
        /// Whether anything is out on either lane.
        /// </summary>
        internal static bool AnythingOut(TradeRoute.Record route)
        {
            return PhaseOf(route, Lane.Start) != Phase.None || PhaseOf(route, Lane.End) != Phase.None;
        }

        internal static float ProgressOf(TradeRoute.Record route, Lane lane)
        {
            ZDO zdo = Zdo(route);
            return zdo == null ? 0f : zdo.GetFloat(ProgressKey[(int)lane]);
        }

        /// <summary>
        /// What is aboard the lane's caravan, parsed off its ZDO.
        /// </summary>
        internal static Dictionary<string, int> CargoOf(TradeRoute.Record route, Lane lane)
        {
            ZDO zdo = Zdo(route);
            return TradeGoods.Read(zdo == null ? null : zdo.GetString(CargoKey[(int)lane]));
        }

        /// <summary>
        /// How fast a link's track is walked at a distance along it - its own ground's pace. It never quite
        /// stops, so a stretch still unbuilt is reckoned at a crawl rather than divided by nothing.
        /// </summary>
        internal static float SpeedAt(TradeRoute.Record route, float distanceAlong)
        {
            if (route == null) return BaseSpeed;
            // SegmentLength is floored at 1, so a configured 0 or less cannot divide by zero or
            // stop the steps from advancing.
            float segment = Mathf.Max(1f, SegmentLength);
            // Distances below 0 or past the last segment are read at the first or last segment's
            // pace.
            int index = Mathf.Clamp(Mathf.FloorToInt(distanceAlong / segment), 0, Mathf.Max(0, route.Segments.Length - 1));
            // The floor here is 0.4 m/s, while WalkTime and Distance floor at 0.1.
            return Mathf.Max(0.4f, BaseSpeed / PaceOf(route, index));
        }

        /// <summary>
        /// Whether a lane's caravan walks its track from the line's start: the start lane's does on the way out,
        /// the end lane's on the way home. Every party is told this rather than deciding it, so they all agree.
        /// </summary>
        internal static bool WalksFromLineStart(Lane lane, Phase phase)
        {
            // Unloading counts as outward. The start lane walks from the line's start on Outbound
            // and Unloading and from its end on Returning; the end lane does the reverse.
            bool outward = phase != Phase.Returning;
            return (lane == Lane.Start) == outward;
        }

        /// <summary>
        /// How many seconds are left on a lane's run.
        /// </summary>
        internal static double SecondsLeft(TradeRoute.Record route, Lane lane)
        {
            Phase phase = PhaseOf(route, lane);
            // A null route or a missing ZDO reads as Phase.None, so route.Length below is reached
            // only for a real route.
            if (phase == Phase.None) return 0;
            float progress = ProgressOf(route, lane);
            double left = 0;
            if (phase == Phase.Outbound)
            {
                left += WalkTime(route, progress, route.Length); // rest of the way there, pace by pace
                left += LoadingTime;
                left += WalkTime(route, 0f, route.Length);       // all the way back
            }
            else if (phase == Phase.Unloading)
            {
                left += LoadingTime;
                left += WalkTime(route, 0f, route.Length);
            }
            else
            {
                left += WalkTime(route, progress, route.Length);
            }
            return left;
        }

        /// <summary>
        /// How many seconds until a sent caravan reaches the far settlement - the rest of its walk out. Not the
        /// whole run home; that is what SecondsLeft is for.
        /// </summary>
        internal static double SecondsToArrival(TradeRoute.Record route, Lane lane)
        {
            if (route == null || PhaseOf(route, lane) != Phase.Outbound) return 0;
            return WalkTime(route, ProgressOf(route, lane), route.Length);
        }

        /// <summary>
        /// How long the whole length of a link takes to walk one way.
        /// </summary>
        internal static double OneWaySeconds(TradeRoute.Record route)
        {
            return route == null ? 0 : WalkTime(route, 0f, route.Length);
        }

        /// <summary>
        /// Where a lane's caravan's load goes on to after the far settlement, for one that is passing through.
        /// </summary>
        internal static string OnwardOf(TradeRoute.Record route, Lane lane)
        {
            ZDO zdo = Zdo(route);
            return zdo == null ? string.Empty : zdo.GetString(OnwardKey[(int)lane]);
        }

        /// <summary>
        /// The seconds it takes to walk a stretch of the track, segment by segment at each one's own pace - the
        /// sum, not the distance over the speed at the start.
        /// </summary>
        private static double WalkTime(TradeRoute.Record route, float from, float to)
        {
            double seconds = 0;
            float segment = Mathf.Max(1f, SegmentLength);
            // Steps go one segment length at a time from `from`, and the last step is cut to what
            // is left. Example: 40 m from 0 with 16 m segments is steps of 16, 16 and 8.
            for (float at = from; at < to; at += segment)
            {
                int index = Mathf.Clamp(Mathf.FloorToInt(at / segment), 0, Mathf.Max(0, route.Segments.Length - 1));
                float step = Mathf.Min(segment, to - at);
                // Speed is floored at 0.1 m/s so no step divides by zero. Example with the
                // defaults: unbuilt ground is 2.2 / 2.5 = 0.88 m/s, about 18 s per 16 m segment;
                // paved is 2.2 / 0.8 = 2.75 m/s, about 6 s.
                seconds += step / Mathf.Max(0.1f, BaseSpeed / PaceOf(route, index));
            }
            return seconds;
        }

        /// <summary>
        /// Send one settlement's caravan off down its lane with what it asked for, if its way is free and what
        /// it wants is waiting at that one. Returns what it was told it could take - the sending settlement
        /// moves it out of those chests only once told there is a caravan to put it on.
        /// </summary>
        internal static Dictionary<string, int> Send(TradeRoute.Record route, Frithstone from,
            Dictionary<string, int> wanted, string onward = "")
        {
            Player player = Player.m_localPlayer;
            if (route == null || from == null || wanted == null || wanted.Count == 0 || player == null ||
                !RouteAccess.CanManageBoth(player.GetPlayerID(), route)) return null;

            ZDO zdo = Zdo(route);
            // Nothing is written unless Ownership.TakeAbandoned succeeds. A null return tells the
            // caller to leave its goods in the chests.
            if (zdo == null || !Ownership.TakeAbandoned(zdo)) return null;

            Lane lane = LaneFor(route, from.PersistentId);
            if (PhaseOf(route, lane) != Phase.None) return null;

            // The road its settlement has built decides how much one caravan can carry.
            float capacity = Capacity(route, lane);
            Dictionary<string, int> cargo = TradeGoods.Collect(wanted, LoadsFrom(from), false);
            if (cargo.Count == 0) return null;
            // Start calls PackAnimals.TakeOut while Capacity reads PackAnimals.CarryAtHome, so the
            // capacity is worked out before the lane is started.
            Start(route, zdo, lane, TradeGoods.Write(cargo), onward, capacity);
            CaravanCrew.Muster(from, route.Id, lane);
            Diagnostics.Log("Innangard[caravan]: " + TradeGoods.Total(cargo) +
                " goods (" + TradeGoods.WeightOf(cargo).ToString("0") + " kg of " + capacity.ToString("0") +
                ") left on route " + route.Id + " in the " + lane + " lane; " + route.Length.ToString("0") + "m each way");
            return cargo;
        }

        /// <summary>
        /// Set a lane's caravan off with its load - whatever put it aboard has already drawn it from those
        /// chests.
        /// </summary>
        private static void Start(TradeRoute.Record route, ZDO zdo, Lane lane, string cargo, string onward, float capacity)
        {
            zdo.Set(PhaseKey[(int)lane], (int)Phase.Outbound);
            zdo.Set(ProgressKey[(int)lane], 0f);
            // Clear does not reset the at, capacity or left keys, so Start writes them afresh for
            // every run.
            zdo.Set(AtKey[(int)lane], Now());
            zdo.Set(CargoKey[(int)lane], cargo);
            zdo.Set(WaitedKey[(int)lane], 0f);
            zdo.Set(OnwardKey[(int)lane], onward ?? string.Empty);
            zdo.Set(Key("inn_caravan_carryback", lane), 0);
            zdo.Set(Key("inn_caravan_capacity", lane), capacity);
            zdo.Set(Key("inn_caravan_left", lane), Now());
            zdo.Set(Key("inn_caravan_outpost", lane), 0);
            PackAnimals.TakeOut(route, zdo, lane);
        }

        /// <summary>
        /// Whether a lane's caravan is going out with provisions for an outpost rather than to deliver goods -
        /// in which case at the far end it tells the outpost to come for the food, or at home takes back what
        /// the last outpost run brought it.
        /// </summary>
        internal static bool IsOutpostRun(TradeRoute.Record route, Lane lane)
        {
            ZDO zdo = Zdo(route);
            return zdo != null && zdo.GetInt(Key("inn_caravan_outpost", lane)) == 1;
        }

        /// <summary>
        /// Send a settlement's caravan out to an outpost on its link with provisions rather than goods: it walks
        /// the lane, and at the far end tells the outpost to come for the food instead of taking goods to its
        /// chests. Returns whether it went - the lane must be free, as for a trade run.
        /// </summary>
        internal static bool DispatchOutpostRun(TradeRoute.Record route, ZDOID from, string food, float capacity)
        {
            ZDO zdo = Zdo(route);
            if (zdo == null || !Ownership.TakeAbandoned(zdo)) return false;
            Lane lane = LaneFor(route, from);
            if (PhaseOf(route, lane) != Phase.None) return false;
            Start(route, zdo, lane, food ?? string.Empty, string.Empty, capacity);
            // Set after Start, because Start writes the outpost flag back to 0 for every run.
            zdo.Set(Key("inn_caravan_outpost", lane), 1);

            int muster = MusterAt(route, lane, from);
            Diagnostics.Log("Innangard[caravan]: outpost run left " + FrithstoneRegistry.NameOf(from) +
                " on route " + route.Id + " in the " + lane + " lane with " + TradeGoods.Total(TradeGoods.Read(food)) +
                " food " + "(" + TradeGoods.WeightOf(TradeGoods.Read(food)).ToString("0") + " kg of " +
                capacity.ToString("0") + "), " + muster + " carrier(s), " + route.Length.ToString("0") + "m each way, " +
                OneWaySeconds(route).ToString("0") + "s one way");
            return true;
        }

        /// <summary>
        /// Muster a settlement's crew for one of its caravans, and return how many went.
        /// </summary>
        private static int MusterAt(TradeRoute.Record route, Lane lane, ZDOID from)
        {
            // A settlement whose stone is loaded musters from it; otherwise the crew is mustered unloaded.
            GameObject go = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(from) : null;
            Frithstone stone = go != null ? go.GetComponent<Frithstone>() : null;
            return stone != null ? CaravanCrew.Muster(stone, route.Id, lane) : CaravanCrew.MusterUnloaded(from, route.Id, lane);
        }

        /// <summary>
        /// Send a settlement's caravan off with a load that is passing through it, if its lane is free.
        /// </summary>
        internal static bool Dispatch(TradeRoute.Record route, ZDOID from, string cargo, string onward)
        {
            ZDO zdo = Zdo(route);
            // Empty cargo is refused here, while DispatchOutpostRun accepts a run with no food.
            if (zdo == null || string.IsNullOrEmpty(cargo)) return false;
            if (!Ownership.TakeAbandoned(zdo)) return false;
            Lane lane = LaneFor(route, from);
            if (PhaseOf(route, lane) != Phase.None) return false;
            // The Capacity argument is evaluated before Start runs, so it still reads the pack
            // animals at home.
            Start(route, zdo, lane, cargo, onward, Capacity(route, lane));
            MusterAt(route, lane, from);
            Diagnostics.Log("Innangard[caravan]: " + TradeGoods.Total(TradeGoods.Read(cargo)) +
                " goods passing through " + FrithstoneRegistry.NameOf(from) + " left on route " + route.Id + " in the " + lane + " lane" +
                (string.IsNullOrEmpty(onward) ? string.Empty : ", onward " + onward));
            return true;
        }

        /// <summary>
        /// The chests of a settlement a caravan can load goods from.
        /// </summary>
        internal static List<Container> LoadsFrom(Frithstone stone)
        {
            return TradeChest.Of(stone);
        }

        /// <summary>
        /// The chests of a settlement goods may be put into.
        /// </summary>
        internal static List<Container> UnloadsInto(Frithstone stone)
        {
            return TradeChest.Of(stone);
        }

        /// <summary>
        /// Whether a settlement has a place at all to land goods in.
        /// </summary>
        internal static bool HasADock(Frithstone stone)
        {
            return TradeChest.Of(stone).Count > 0;
        }

        /// <summary>
        /// What a caravan should carry first, given room for `room` items: goods in order of how much there is
        /// of them, until the room is used up.
        /// </summary>
        internal static Dictionary<string, int> Load(Frithstone stone, int room)
        {
            List<KeyValuePair<string, int>> held = new List<KeyValuePair<string, int>>(Offered(stone));
            // Sorted by count, highest first. List.Sort is not stable, so kinds with equal counts
            // come in no set order. Example: room for 50 with 40 of one kind and 30 of another
            // loads 40 and 10.
            held.Sort(delegate(KeyValuePair<string, int> one, KeyValuePair<string, int> other) { return other.Value.CompareTo(one.Value); });
            Dictionary<string, int> loaded = new Dictionary<string, int>();
            foreach (KeyValuePair<string, int> kind in held)
            {
                // A room of 0 or less gives an empty load.
                if (room <= 0) break;
                int items = Mathf.Min(kind.Value, room);
                loaded[kind.Key] = items;
                room -= items;
            }
            return loaded;
        }

        /// <summary>
        /// What a caravan should carry with a given weight of room.
        /// </summary>
        internal static Dictionary<string, int> LoadByWeight(Frithstone stone, float kilograms)
        {
            return TradeGoods.FitByWeight(Offered(stone), kilograms);
        }

        /// <summary>
        /// What a settlement has to offer in its trade chests, counted by kind.
        /// </summary>
        internal static Dictionary<string, int> Offered(Frithstone stone)
        {
            Dictionary<string, int> offered = new Dictionary<string, int>();
            List<Container> chests = TradeChest.Of(stone);
            if (chests.Count == 0) return offered;
            foreach (Container chest in chests)
            {
                Inventory inventory = chest != null ? chest.GetInventory() : null;
                if (inventory == null) continue;
                foreach (ItemDrop.ItemData item in inventory.GetAllItems())
                {
                    // Landed items are never offered, so goods brought in as a load are not loaded
                    // again from these chests.
                    if (item == null || item.m_dropPrefab == null || IsLanded(item)) continue;
                    // Only a kind that travels may be loaded.
                    if (!TradeGoods.Travels(item)) continue;
                    int have;
                    offered.TryGetValue(item.m_dropPrefab.name, out have);
                    // Counted by drop prefab name, with stacks summed across all chests.
                    offered[item.m_dropPrefab.name] = have + item.m_stack;
                }
            }
            return offered;
        }

        /// <summary>
        /// Whether an item was brought in as a load between settlements rather than as anyone's property.
        /// </summary>
        internal static bool IsLanded(ItemDrop.ItemData item)
        {
            return item != null && item.m_customData != null && item.m_customData.ContainsKey("inn_landed");
        }

        /// <summary>
        /// The most a lane's caravan can carry: its crew times the per-settler share, plus what its pack animals
        /// carry, over the share of the road the caravan can haul on. On a path each of the crew carries at
        /// least 70 kg.
        /// </summary>
        internal static float Capacity(TradeRoute.Record route, Lane lane)
        {
            float carryback = PackAnimals.CarryAtHome(route, lane);
            // Floored at 1 kg, so a lane with no crew and no animals still has room. Example: 3
            // crew at a per-settler share of 50 kg with no pack animals give 150. At a road share
            // of 0.5 that is 75, but on a path the crew floor of 70 × 3 = 210 wins.
            float wagons = Mathf.Max(1f, TradeGoods.PerSettler * CrewOf(route, lane) + carryback);
            float road = Mathf.Max(1f, wagons * RoadShare(route));
            // On a path only the crew is exempt from the road share; the pack animals' part is
            // still scaled by it.
            if (TradeRoute.IsPath(route)) road = Mathf.Max(road, 70f * CrewOf(route, lane) + carryback * RoadShare(route));
            return road;
        }

        /// <summary>
        /// How many settlers go with a lane's caravan, by its settlement's tier.
        /// </summary>
        internal static int CrewOf(TradeRoute.Record route, Lane lane)
        {
            return SettlementTier.CaravanCrew(SettlementTier.Of(SentBy(route, lane)));
        }

        /// <summary>
        /// What a settlement's caravan on a link can carry, as dealt with from the sending end.
        /// </summary>
        internal static float Capacity(TradeRoute.Record route, ZDOID sender)
        {
            return Capacity(route, LaneFor(route, sender));
        }

        /// <summary>
        /// The share of a full load one caravan can haul: a fixed share off the road, the rest over the share of
        /// the line that is made ground.
        /// </summary>
        internal static float RoadShare(TradeRoute.Record route)
        {
            // Example with the default 2/12: no made ground gives about 0.17, half made gives 0.17
            // + 0.83 × 0.5 ≈ 0.58, and all made gives 1.
            return OnFoot + (1f - OnFoot) * MadeShare(route);
        }

        /// <summary>
        /// What a line carries on no made ground: a fixed share of a made one's.
        /// </summary>
        private static float OnFoot
        {
            // Clamp01 keeps the share within 0..1 whatever is configured.
            get { return Mathf.Clamp01(InnConfig.CaravanOffRoadLoad != null ? InnConfig.CaravanOffRoadLoad.Value : 2f / 12f); }
        }

        /// <summary>
        /// The share of a line's segments that are built or paved.
        /// </summary>
        internal static float MadeShare(TradeRoute.Record route)
        {
            // No segments gives 0 rather than a division by zero.
            if (route == null || route.Segments.Length == 0) return 0f;
            int made = 0;
            for (int i = 0; i < route.Segments.Length; i++)
            {
                TradeRoute.Stretch state = route.StateOf(i);
                // Strayed and unbuilt stretches count as not made.
                if (state == TradeRoute.Stretch.Built || state == TradeRoute.Stretch.Paved) made++;
            }
            return (float)made / route.Segments.Length;
        }

        /// <summary>
        /// Call a settlement's caravan off its lane, handing the goods back to the settlement that sent it.
        /// </summary>
        internal static void Abandon(TradeRoute.Record route, Lane lane, long requesterId)
        {
            if (!RouteAccess.CanManageBoth(requesterId, route)) return;
            ZDO zdo = Zdo(route);
            if (zdo == null || !Ownership.TakeAbandoned(zdo)) return;
            // The cargo goes back to the settlement that sent it.
            ZDOID sender = SentBy(route, lane);
            ZDO from = sender == ZDOID.None ? null : ZDOMan.instance.GetZDO(sender);
            // The cargo is read before Clear empties it, and it goes into the sender's returned
            // goods, not its incoming goods. A sender held by another peer keeps the caravan out.
            if (!HandBack(from, zdo.GetString(CargoKey[(int)lane]))) return;
            // When the sender's ZDO is not loaded, the crew and animals are placed at the position
            // stored on the route.
            CaravanCrew.Disband(route.Id, lane, from != null ? from.GetPosition() : SentFrom(route, lane));
            PackAnimals.BringHome(route, zdo, lane, from != null ? from.GetPosition() : SentFrom(route, lane));
            Clear(zdo, lane);
            Diagnostics.Log("Innangard[caravan]: the " + lane + "-lane caravan on route " + route.Id + " was called off");
        }

        private static float _nextTick;

        /// <summary>
        /// Advance every route's lanes, every couple of seconds.
        /// </summary>
        internal static void Tick()
        {
            if (Time.time < _nextTick || ZDOMan.instance == null || ZNet.instance == null) return;
            // Throttled on Unity time to every 2 s across all routes. How far each caravan goes
            // comes from ZNet time in Advance.
            _nextTick = Time.time + BetweenTicks;

            foreach (TradeRoute.Record record in TradeRoute.All())
            {
                ZDO zdo = Zdo(record);
                if (zdo == null) continue;
                // Runs before the lanes advance, since it clears the start lane.
                ClearTheOldOne(record, zdo);
                Advance(record, zdo, Lane.Start);
                Advance(record, zdo, Lane.End);
            }
        }

        private const float BetweenTicks = 2f;

        /// <summary>
        /// A caravan sent before its route had lanes: its goods go back to the settlement that sent it, and the
        /// route is cleared so a caravan may be sent again.
        /// </summary>
        private static void ClearTheOldOne(TradeRoute.Record route, ZDO zdo)
        {
            ZDOID sender = zdo.GetZDOID("inn_caravan_from");
            if (sender == ZDOID.None || !Ownership.TakeAbandoned(zdo)) return;

            ZDO from = ZDOMan.instance.GetZDO(sender);
            HandBack(from, zdo.GetString("inn_caravan_cargo"));
            CaravanCrew.Disband(route.Id, null, from != null ? from.GetPosition() : route.FromWhere);
            // The old load was read from "inn_caravan_cargo", which is also the start lane's cargo
            // key. Clear resets that lane.
            Clear(zdo, Lane.Start);
            // Resetting this key makes the clean-up happen only once per route.
            zdo.Set("inn_caravan_from", ZDOID.None);
            Diagnostics.Log("Innangard[caravan]: the caravan on route " + route.Id + " was sent before the " +
                "route had lanes; its load is back on its own dock and it may be sent again");
        }

        private static void Advance(TradeRoute.Record route, ZDO zdo, Lane lane)
        {
            Phase phase = (Phase)zdo.GetInt(PhaseKey[(int)lane]);
            if (phase == Phase.None) return;
            // Nothing on the route's ZDO is written unless Ownership.TakeAbandoned succeeds. A
            // false leaves the lane as it is for a later tick.
            if (!Ownership.TakeAbandoned(zdo)) return;

            long now = Now();
            long at = zdo.GetLong(AtKey[(int)lane], now);
            // Elapsed is ZNet time since the last stamp, not the 2-second tick interval, so a lane
            // that has not advanced for a while catches up in one call.
            double elapsed = now - at;
            // Now is in whole seconds, so ticks within the same second give 0 and only restamp. A
            // clock that goes back is restamped the same way rather than walked backwards, and a
            // missing stamp defaults to now, which reads as no time passed.
            if (elapsed <= 0) { zdo.Set(AtKey[(int)lane], now); return; }
            zdo.Set(AtKey[(int)lane], now);

            if (phase == Phase.Unloading)
            {
                float waited = zdo.GetFloat(WaitedKey[(int)lane]) + (float)elapsed;
                if (waited < LoadingTime) { zdo.Set(WaitedKey[(int)lane], waited); return; }
                zdo.Set(WaitedKey[(int)lane], 0f);
                zdo.Set(PhaseKey[(int)lane], (int)Phase.Returning);
                // The walk home counts up from 0 again. WalksFromLineStart, not the progress, says
                // which end that is.
                zdo.Set(ProgressKey[(int)lane], 0f);
                Diagnostics.Log("Innangard[caravan]: route " + route.Id + " " + lane + " lane unloaded and turned for home");
                return;
            }

            float progress = zdo.GetFloat(ProgressKey[(int)lane]);
            progress += (float)Distance(route, progress, elapsed);

            if (progress < route.Length)
            {
                zdo.Set(ProgressKey[(int)lane], progress);
                bool fromLineStart = WalksFromLineStart(lane, phase);
                // The crew walks the link's track in the lane's direction.
                CaravanCrew.Carry(route, lane, progress, fromLineStart);
                // The settlement's own pack animals walk with it down the same track.
                PackAnimals.Carry(route, zdo, lane, progress, fromLineStart);
                if (Time.time >= _nextWhere)
                {
                    // This 15 s throttle is one static shared by every route and lane, so at most
                    // one position line is logged every 15 s overall.
                    _nextWhere = Time.time + 15f;
                    Vector3 head = CaravanCrew.PlaceInLine(route, progress, fromLineStart, 0);
                    Diagnostics.Log("Innangard[caravan]: route " + route.Id + " " + lane + " " + phase + " " +
                        progress.ToString("0") + "/" + route.Length.ToString("0") + "m " +
                        "(from line start=" + fromLineStart + "), head at " + head.x.ToString("0") + ", " + head.z.ToString("0"));
                }
            }
            else
            {
                // Any distance walked past the end in this tick is dropped, so the caravan stands
                // exactly at the far end. An outbound one turns to Unloading, and its progress
                // stays at the full length until the wait is over.
                zdo.Set(ProgressKey[(int)lane], route.Length);
                if (phase == Phase.Outbound) Arrive(route, zdo, lane);
                else ComeHome(route, zdo, lane);
            }
        }

        private static float _nextWhere;

        /// <summary>
        /// The distance covered in a number of seconds, segment by segment, each stretch at the pace of the
        /// ground it is on.
        /// </summary>
        private static double Distance(TradeRoute.Record route, float from, double seconds)
        {
            double travelled = 0;
            float segment = Mathf.Max(1f, SegmentLength);
            float at = from;
            int guard = 0;
            // At most 4096 stretches are crossed in one call, which bounds the loop.
            while (seconds > 0 && at < route.Length && guard++ < 4096)
            {
                int index = Mathf.Clamp(Mathf.FloorToInt(at / segment), 0, Mathf.Max(0, route.Segments.Length - 1));
                float speed = Mathf.Max(0.1f, BaseSpeed / PaceOf(route, index));
                // stretchEnd is the next segment boundary, so each stretch is walked at its own
                // segment's pace. Example: with 16 m segments, at 10 and speed 2 m/s, the 6 m to
                // 16 take 3 s. With 2 s to spend, the caravan goes 4 m and stops at 14.
                float stretchEnd = (index + 1) * segment;
                float stretchLength = stretchEnd - at;
                double stretchTime = stretchLength / speed;
                // The remaining time runs out inside this stretch, so the caravan walks part of it
                // and stops. The at < route.Length test does not cut a stretch short at the end,
                // which is why Advance clamps at the length.
                if (stretchTime > seconds) { travelled += seconds * speed; break; }
                travelled += stretchLength;
                at += stretchLength;
                seconds -= stretchTime;
            }
            return travelled;
        }

        /// <summary>
        /// A caravan reached the far settlement: it hands its load over there if it can, and otherwise keeps it
        /// to bring home. Either way it unloads and then turns for home.
        /// </summary>
        private static void Arrive(TradeRoute.Record route, ZDO zdo, Lane lane)
        {
            Lane otherLane = Other(lane);
            ZDOID otherId = SentBy(route, otherLane);
            string cargo = zdo.GetString(CargoKey[(int)lane]);
            ZDO other = otherId == ZDOID.None ? null : ZDOMan.instance.GetZDO(otherId);
            string onward = zdo.GetString(OnwardKey[(int)lane]);

            // An outpost run that reaches a settlement which is no longer an outpost delivers as an ordinary load.
            if (zdo.GetInt(Key("inn_caravan_outpost", lane)) == 1 && other != null && other.IsValid() && !Utangard.Is(other))
            {
                zdo.Set(Key("inn_caravan_outpost", lane), 0);
                Diagnostics.Log("Innangard[caravan]: route " + route.Id + " " + lane + " lane: the outpost run reached " +
                    FrithstoneRegistry.NameOf(otherId) + ", which is no longer an outpost; it delivers as an ordinary load");
            }

            // An outpost run's cargo is replaced by what OutpostShip.CallAt returns, and that is
            // what the caravan carries home. Carryback is cleared, and ComeHome sends the load
            // through OutpostShip.UnloadHome.
            if (other != null && other.IsValid() && zdo.GetInt(Key("inn_caravan_outpost", lane)) == 1 && Ownership.TakeAbandoned(other))
            {
                // The capacity remembered when the run was started, or worked out now if there is none.
                float capacity = zdo.GetFloat(Key("inn_caravan_capacity", lane), 0f);
                // A stored capacity of 0 or less, including a missing key, is recomputed from the
                // road as it is now.
                if (capacity <= 0f) capacity = Capacity(route, lane);
                zdo.Set(CargoKey[(int)lane], OutpostShip.CallAt(otherId, other, cargo, 0, capacity));
                zdo.Set(Key("inn_caravan_carryback", lane), 0);
                zdo.Set(PhaseKey[(int)lane], (int)Phase.Unloading);
                zdo.Set(WaitedKey[(int)lane], 0f);
                return;
            }

            // If the far settlement's ZDO is missing, invalid or cannot be taken, the cargo stays
            // aboard with carryback 0, and ComeHome hands it back to the sender.
            if (other != null && other.IsValid() && Ownership.TakeAbandoned(other))
            {
                // With a continuation waiting it hands the goods on to the next caravan's waiting load;
                // otherwise they go into what the settlement has coming in.
                if (onward.Length > 0) Shipment.Enqueue(other, onward, cargo);
                else
                {
                    string incoming = other.GetString("inn_settlement_incoming");
                    // Loads are joined with ';' onto whatever the settlement already has coming
                    // in. Deliver appends the same way.
                    other.Set("inn_settlement_incoming", string.IsNullOrEmpty(incoming) ? cargo : incoming + ";" + cargo);
                }
                // Emptied before ReturnLoad, so a caravan with no return load walks home empty.
                zdo.Set(CargoKey[(int)lane], string.Empty);
                Diagnostics.Log("Innangard[caravan]: route " + route.Id + " " + lane + " lane arrived and handed over its load" +
                    (onward.Length > 0 ? " to go on (" + onward + ")" : string.Empty));
                SettlementTidings.Note(other, TidingKind.CaravanArrived, FrithstoneRegistry.NameOf(SentBy(route, lane)),
                    CaravanCrew.PlaceInLine(route, route.Length, WalksFromLineStart(lane, Phase.Outbound), 0));

                // With goods of its own waiting for the sender's road, the caravan carries those back rather
                // than coming home empty. Marked so the settlement returns the items instead of keeping them -
                // they were never in the sender's own economy.
                string back = CaravanRuns.ReturnLoad(route, zdo, lane, otherId);
                if (back.Length > 0)
                {
                    zdo.Set(CargoKey[(int)lane], back);
                    // With carryback 1, ComeHome puts this load into the home settlement's
                    // incoming goods through Deliver, not into its returned goods.
                    zdo.Set(Key("inn_caravan_carryback", lane), 1);
                }
            }
            else
            {
                Diagnostics.Log("Innangard[caravan]: route " + route.Id + " " + lane + " lane could not hand its load to " +
                    "settlement " + otherId + "; bringing it home");
                // Nowhere to hand the goods to - come home with them, so they are the sender's to take back.
            }
            // Also reached when the handover failed, so every arrival waits out the loading time
            // before it turns.
            zdo.Set(PhaseKey[(int)lane], (int)Phase.Unloading);
            zdo.Set(WaitedKey[(int)lane], 0f);
        }

        /// <summary>
        /// A caravan is home. A return load goes into the settlement's incoming goods, anything else it carries
        /// is handed back to it. If the sender's stone is held by another peer just now, the goods wait in the
        /// caravan until it can be handled.
        /// </summary>
        private static void ComeHome(TradeRoute.Record route, ZDO zdo, Lane lane)
        {
            ZDOID senderOf = SentBy(route, lane);
            ZDO home = senderOf == ZDOID.None ? null : ZDOMan.instance.GetZDO(senderOf);
            string cargo = zdo.GetString(CargoKey[(int)lane]);

            // Waits while there is cargo and the sender's ZDO is not loaded here or cannot be taken.
            // The lane stays Returning at full length and is retried each tick.
            if (!string.IsNullOrEmpty(cargo) && senderOf != ZDOID.None &&
                (home == null || !home.IsValid() || !Ownership.TakeAbandoned(home)))
            {
                if (Time.time >= _nextWaitSaid)
                {
                    // This 60 s throttle is likewise shared by every route and lane.
                    _nextWaitSaid = Time.time + 60f;
                    Diagnostics.Log("Innangard[caravan]: route " + route.Id + " " + lane + " lane is home but cannot hand over " +
                        TradeGoods.Total(TradeGoods.Read(cargo)) + " goods: " + FrithstoneRegistry.NameOf(senderOf) + "'s stone is " +
                        "held by another peer; waiting at the gate");
                }
                return;
            }

            bool carryback = zdo.GetInt(Key("inn_caravan_carryback", lane)) == 1;
            bool outpostRun = zdo.GetInt(Key("inn_caravan_outpost", lane)) == 1;
            // An outpost run is checked first. Its cargo goes through OutpostShip.UnloadHome, and
            // the result is handed back.
            if (outpostRun)
                HandBack(home, OutpostShip.UnloadHome(senderOf, cargo, true));
            else if (carryback)
                Deliver(home, cargo);
            else
                HandBack(home, cargo);
            Diagnostics.Log("Innangard[caravan]: route " + route.Id + " " + lane + " lane is home" +
                (outpostRun ? " from the outpost run with " + TradeGoods.Total(TradeGoods.Read(cargo)) +
                    " goods " + "(" + TradeGoods.WeightOf(TradeGoods.Read(cargo)).ToString("0") + " kg)" :
                    string.IsNullOrEmpty(cargo) ? string.Empty :
                    carryback ? " with a return load of " + TradeGoods.Total(TradeGoods.Read(cargo)) + " goods"
                              : " with a load it could not hand over"));
            // Falls back to the position stored on the route when the sender's ZDO is not loaded.
            Vector3 home2 = home != null ? home.GetPosition() : SentFrom(route, lane);
            // The tiding names the settlement at the other end, the one the caravan came back
            // from.
            SettlementTidings.Note(home, TidingKind.CaravanArrived, FrithstoneRegistry.NameOf(SentBy(route, Other(lane))),
                CaravanCrew.PlaceInLine(route, route.Length, WalksFromLineStart(lane, Phase.Returning), 0));
            CaravanCrew.Disband(route.Id, lane, home2);
            PackAnimals.BringHome(route, zdo, lane, home2);
            // Cleared last, because the branches above still read the cargo, carryback and outpost
            // flag.
            Clear(zdo, lane);
        }

        private static void Deliver(ZDO home, string cargo)
        {
            if (home == null || !home.IsValid() || string.IsNullOrEmpty(cargo)) return;
            if (!Ownership.TakeAbandoned(home)) return;
            string existing = home.GetString("inn_settlement_incoming");
            home.Set("inn_settlement_incoming", string.IsNullOrEmpty(existing) ? cargo : existing + ";" + cargo);
        }

        /// <summary>
        /// Hand goods back to a settlement - appended to what it already has returned to it.
        /// False only when there are goods and the settlement is held by another peer.
        /// </summary>
        internal static bool HandBack(ZDO home, string cargo)
        {
            if (home == null || !home.IsValid() || string.IsNullOrEmpty(cargo)) return true;
            if (!Ownership.TakeAbandoned(home)) return false;
            string existing = home.GetString("inn_settlement_returned");
            home.Set("inn_settlement_returned", string.IsNullOrEmpty(existing) ? cargo : existing + ";" + cargo);
            return true;
        }

        private static void Clear(ZDO zdo, Lane lane)
        {
            zdo.Set(OnwardKey[(int)lane], string.Empty);
            zdo.Set(PhaseKey[(int)lane], (int)Phase.None);
            zdo.Set(ProgressKey[(int)lane], 0f);
            zdo.Set(CargoKey[(int)lane], string.Empty);
            zdo.Set(WaitedKey[(int)lane], 0f);
            zdo.Set(Key("inn_caravan_carryback", lane), 0);
            zdo.Set(Key("inn_caravan_outpost", lane), 0);
        }

        private static float _nextWaitSaid;

        /// <summary>
        /// The ZDO a route's caravans are kept on, if it is there and valid.
        /// </summary>
        internal static ZDO Zdo(TradeRoute.Record route)
        {
            if (route == null || ZDOMan.instance == null) return null;
            ZDO zdo = ZDOMan.instance.GetZDO(route.Id);
            // A missing or invalid ZDO gives null, so every reader returns None, 0 or empty.
            return zdo != null && zdo.IsValid() ? zdo : null;
        }

        internal static long Now()
        {
            // Whole seconds, truncated. Returns 0 when there is no ZNet.
            return ZNet.instance != null ? (long)ZNet.instance.GetTimeSeconds() : 0L;
        }
    }
}
