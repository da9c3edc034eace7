using System;
using System.Collections.Generic;
using UnityEngine;

namespace Innangard.Trade
{
    /// <summary>
    /// A route does not need anyone standing there to decide to go again — one
    /// caravan per end runs there and back along the line.
    ///
    /// Each lane of a route has one caravan, in three stages:
    ///
    ///   Outbound  goods travel the line at the pace each stretch of it allows,
    ///             and are handed to the far end on arrival.
    ///
    ///   Unloading it stands at the far end for a while before it turns for home.
    ///
    ///   Returning back along the same line at the same pace; whatever it still
    ///             carries goes back to the end it left from.
    ///
    /// Progress is worked out from the time passed on the world clock, so a
    /// server that has not looked at a route for a while finds its caravan where
    /// it should be by now.
    /// </summary>
    internal static class Caravan
    {
        /// <summary>
        /// None is stored as zero, so a route whose phase key was never written reads as having
        /// nothing out.
        /// </summary>
        internal enum Phase { None, Outbound, Unloading, Returning }

        /// <summary>Which way round a caravan's line runs — there is one caravan
        /// per route per end.</summary>
        internal enum Lane { Start, End }

        /// <summary>
        /// Lane values index every per-lane key array below, so Start must stay 0 and End 1.
        /// </summary>
        internal static readonly Lane[] Lanes = { Lane.Start, Lane.End };

        /// <summary>
        /// Each key array holds the start lane's key at index 0 and the end lane's at index 1;
        /// adding a lane means adding a key to every array.
        /// </summary>
        private static readonly string[] PhaseKey =
            { "inn_caravan_phase", "inn_caravan_phase_b" };
        private static readonly string[] ProgressKey =
            { "inn_caravan_progress", "inn_caravan_progress_b" };
        private static readonly string[] AtKey =
            { "inn_caravan_at", "inn_caravan_at_b" };
        private static readonly string[] CargoKey =
            { "inn_caravan_cargo", "inn_caravan_cargo_b" };
        private static readonly string[] WaitedKey =
            { "inn_caravan_waited", "inn_caravan_waited_b" };
        private static readonly string[] OnwardKey =
            { "inn_caravan_onward", "inn_caravan_onward_b" };

        /// <summary>
        /// Seconds of game time between passes over all routes; progress comes from the world
        /// clock, so a longer gap moves caravans in bigger steps, not slower.
        /// </summary>
        private const float BetweenTicks = 2f;
        /// <summary>
        /// Scales walking speed up and shortens the unloading wait by the same factor, so a value
        /// of 2 halves every leg of a run.
        /// </summary>
        internal static float TestPace = 1f;

        /// <summary>
        /// Time.time stamps kept per process, not per route, so every route is walked in the same
        /// pass.
        /// </summary>
        private static float _nextTick;
        private static float _nextWhere;

        /// <summary>Which lane a caravan sent by a settlement travels.</summary>
        internal static Lane LaneFor(TradeRoute.Record route, ZDOID sender)
            => route != null && sender == route.To ? Lane.End : Lane.Start;

        /// <summary>
        /// Turns a lane into the one sent from the opposite end, which is where its goods are
        /// delivered.
        /// </summary>
        internal static Lane Other(Lane lane) => lane == Lane.Start ? Lane.End : Lane.Start;

        /// <summary>Who sent the caravan on this lane: its origin sends the
        /// start lane, its destination sends the end lane.</summary>
        internal static ZDOID SentBy(TradeRoute.Record route, Lane lane)
            => route == null ? ZDOID.None : lane == Lane.End ? route.To : route.From;

        /// <summary>Where that sender stands — the end of the line a caravan on
        /// that lane leaves from and comes back to.</summary>
        private static Vector3 SentFrom(TradeRoute.Record route, Lane lane)
            => route == null ? Vector3.zero : lane == Lane.End ? route.ToWhere : route.FromWhere;

        /// <summary>How fast a caravan walks on a built stretch; every other
        /// stretch divides it by its own pace.</summary>
        private static float BaseSpeed
            => (InnConfig.CaravanBaseSpeed != null ? InnConfig.CaravanBaseSpeed.Value : 2.2f) * TestPace;

        private static float SegmentLength
            => InnConfig.RouteSegmentLength != null ? InnConfig.RouteSegmentLength.Value : 16f;
        /// <summary>
        /// The divisor is floored at 0.01 so a TestPace of zero or below cannot divide by zero or
        /// make the wait negative.
        /// </summary>
        private static float LoadingTime
            => (InnConfig.CaravanLoadTime != null ? InnConfig.CaravanLoadTime.Value : 120f)
                / Mathf.Max(0.01f, TestPace);

        /// <summary>Pace of one stretch, read where the line lies rather than
        /// from a total — a route is not one speed all the way there.</summary>
        private static float PaceOf(TradeRoute.Record route, int segment)
        {
            // The pace is a divisor of BaseSpeed: 0.8 paved walks at 2.2 / 0.8 = 2.75, unbuilt at
            // 2.2 / 2.5 = 0.88 with the defaults.
            switch (route.StateOf(segment))
            {
                case TradeRoute.Stretch.Paved: return InnConfig.CaravanPavedPace != null ? InnConfig.CaravanPavedPace.Value : 0.8f;
                case TradeRoute.Stretch.Built: return 1.0f;
                // A stray costs more the further it wanders from the line.
                case TradeRoute.Stretch.Strayed: return 1.5f + route.DeviationOf(segment) * 0.15f;
                // Any stretch state not listed, including ones added later, falls back to the
                // unbuilt pace.
                default: return InnConfig.CaravanUnbuiltPace != null ? InnConfig.CaravanUnbuiltPace.Value : 2.5f;
            }
        }

        /// <summary>
        /// An unreadable route reads as None, so callers treat it as having nothing out.
        /// </summary>
        internal static Phase PhaseOf(TradeRoute.Record route, Lane lane)
        {
            var zdo = Zdo(route);
            return zdo != null ? (Phase)zdo.GetInt(PhaseKey[(int)lane]) : Phase.None;
        }

        /// <summary>Whether any caravan is travelling the route, on either lane.</summary>
        internal static bool AnythingOut(TradeRoute.Record route)
            => PhaseOf(route, Lane.Start) != Phase.None || PhaseOf(route, Lane.End) != Phase.None;

        internal static float ProgressOf(TradeRoute.Record route, Lane lane)
        {
            var zdo = Zdo(route);
            return zdo != null ? zdo.GetFloat(ProgressKey[(int)lane]) : 0f;
        }

        internal static Dictionary<string, int> CargoOf(TradeRoute.Record route, Lane lane)
        {
            var zdo = Zdo(route);
            // A missing route passes null to TradeGoods.Read, while a present route with no cargo
            // passes an empty string.
            return TradeGoods.Read(zdo != null ? zdo.GetString(CargoKey[(int)lane], string.Empty) : null);
        }

        /// <summary>Travel speed at a given distance along the route.
        /// Unbuilt stretches are slower than built ones; paved ones faster.</summary>
        internal static float SpeedAt(TradeRoute.Record route, float distanceAlong)
        {
            if (route == null) return BaseSpeed;
            var stretch = Mathf.Max(1f, SegmentLength);
            // Distances past the line's end are clamped to the last stretch, and a route with no
            // segments uses index 0.
            var segment = Mathf.Clamp(
                Mathf.FloorToInt(distanceAlong / stretch), 0, Mathf.Max(0, route.Segments.Length - 1));
            // Floored at 0.4 so a far stray never shows a speed near zero; WalkTime and Distance
            // floor at 0.1 instead, so the figures can differ on very slow stretches.
            return Mathf.Max(0.4f, BaseSpeed / PaceOf(route, segment));
        }

        /// <summary>Whether a lane's caravan walks away from the line's start:
        /// the start lane on its way out, the end lane on its way back.</summary>
        internal static bool WalksFromLineStart(Lane lane, Phase phase)
            => (lane == Lane.Start) == (phase != Phase.Returning);

        /// <summary>How long is left on a lane's run, wherever it is on it —
        /// so the line can say how long the next one waits. Time unloading has
        /// no roads and no pace, so it is counted as itself rather than as a
        /// stretch of the line.</summary>
        internal static double SecondsLeft(TradeRoute.Record route, Lane lane)
        {
            var phase = PhaseOf(route, lane);
            if (phase == Phase.None) return 0;

            // Outbound and Returning both count progress from zero along their own leg, so
            // progress means the same thing in either phase.
            var progress = ProgressOf(route, lane);
            var left = 0d;
            // The unloading wait is added whole even when part of it has passed, because time
            // already waited is not subtracted.
            if (phase == Phase.Outbound)
                left += WalkTime(route, progress, route.Length) + LoadingTime
                      + WalkTime(route, 0f, route.Length);
            else if (phase == Phase.Unloading)
                left += LoadingTime + WalkTime(route, 0f, route.Length);
            else
                left += WalkTime(route, progress, route.Length);
            return left;
        }

        /// <summary>Seconds until a lane's caravan — outbound — stands at its
        /// destination, counting only the walking still left.</summary>
        internal static double SecondsToArrival(TradeRoute.Record route, Lane lane)
        {
            if (route == null || PhaseOf(route, lane) != Phase.Outbound) return 0;
            return WalkTime(route, ProgressOf(route, lane), route.Length);
        }

        /// <summary>How long it takes to get from one end of a line to the other —
        /// the same on a lane's run there and back.</summary>
        internal static double OneWaySeconds(TradeRoute.Record route)
            => route != null ? WalkTime(route, 0f, route.Length) : 0d;

        /// <summary>What a lane's load is bound for beyond its destination, or
        /// empty when the destination keeps it.</summary>
        internal static string OnwardOf(TradeRoute.Record route, Lane lane)
        {
            var zdo = Zdo(route);
            return zdo != null ? zdo.GetString(OnwardKey[(int)lane]) : string.Empty;
        }

        /// <summary>
        /// Sums seconds stretch by stretch: 40 m with 16 m stretches walks 16, 16 and 8 m, each at
        /// its own stretch's pace.
        /// </summary>
        private static double WalkTime(TradeRoute.Record route, float from, float to)
        {
            var total = 0d;
            var stretch = Mathf.Max(1f, SegmentLength);
            var at = from;
            while (at < to)
            {
                var segment = Mathf.Clamp(
                    Mathf.FloorToInt(at / stretch), 0, Mathf.Max(0, route.Segments.Length - 1));
                // The last piece is cut short at `to`, so a line need not be a whole number of
                // stretches long.
                var left = Mathf.Min(stretch, to - at);
                total += left / Mathf.Max(0.1f, BaseSpeed / PaceOf(route, segment));
                // Steps by whole stretches from `from`; when `from` is mid-stretch, later pieces
                // straddle boundaries and take the pace of the stretch they start in.
                at += stretch;
            }
            return total;
        }

        /// <summary>Post goods on a route — optionally with an onward request the
        /// far end passes the load on to. The load is gathered from the sender's
        /// trade chest, up to what `wanted` names. Returns what the caravan has to
        /// carry, or null if it did not start.</summary>
        internal static Dictionary<string, int> Send(TradeRoute.Record route, Frithstone from,
            Dictionary<string, int> wanted, string onward = "")
        {
            var player = Player.m_localPlayer;
            if (route == null || from == null || wanted == null || wanted.Count == 0 || player == null
                || !RouteAccess.CanManageBoth(player.GetPlayerID(), route)) return null;

            // Sending takes the route for this client; a lane already out
            // cannot be sent again.
            var routeZdo = Zdo(route);
            // The route's ZDO must be owned here before any lane key is written.
            if (routeZdo == null || !Ownership.TakeAbandoned(routeZdo)) return null;

            var lane = LaneFor(route, from.PersistentId);
            if (PhaseOf(route, lane) != Phase.None) return null;

            // What actually leaves is what this settlement can spare now, up to
            // what its wants name; the rest stays on the shelf.
            var cargo = TradeGoods.Collect(wanted, LoadsFrom(from));
            // Nothing is written when nothing could be gathered, so the lane stays free.
            if (cargo.Count == 0) return null;

            // Only a load with something in it commits the lane, so an empty
            // send never leaves the lane looking busy.
            routeZdo.Set(PhaseKey[(int)lane], (int)Phase.Outbound);
            routeZdo.Set(ProgressKey[(int)lane], 0f);
            // The start time is stamped with the dispatch, so the first Tick counts elapsed time
            // from the moment of sending.
            routeZdo.Set(AtKey[(int)lane], Now());
            routeZdo.Set(CargoKey[(int)lane], TradeGoods.Write(cargo));
            routeZdo.Set(WaitedKey[(int)lane], 0f);
            routeZdo.Set(OnwardKey[(int)lane], onward ?? string.Empty);
            // Who is going with the load.
            CaravanCrew.Muster(from, route.Id, lane);
            Diagnostics.Log($"Innangard[caravan]: {TradeGoods.Total(cargo)} goods left on route {route.Id} "
                + $"in the {lane} lane; {route.Length:0}m each way");

            return cargo;
        }

        /// <summary>Post a load that was gathered elsewhere and already written
        /// out, on the lane of the settlement `from`.</summary>
        internal static bool Dispatch(TradeRoute.Record route, ZDOID from, string cargo, string onward)
        {
            var routeZdo = Zdo(route);
            // An empty cargo string is refused, so a lane never goes out carrying nothing.
            if (routeZdo == null || string.IsNullOrEmpty(cargo) || !Ownership.TakeAbandoned(routeZdo)) return false;
            var lane = LaneFor(route, from);
            if (PhaseOf(route, lane) != Phase.None) return false;

            routeZdo.Set(PhaseKey[(int)lane], (int)Phase.Outbound);
            routeZdo.Set(ProgressKey[(int)lane], 0f);
            routeZdo.Set(AtKey[(int)lane], Now());
            routeZdo.Set(CargoKey[(int)lane], cargo);
            routeZdo.Set(WaitedKey[(int)lane], 0f);
            routeZdo.Set(OnwardKey[(int)lane], onward ?? string.Empty);
            // The crew is mustered only if the sending stone is loaded in the scene; otherwise the
            // load leaves unaccompanied.
            var stone = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(from) : null;
            var fromStone = stone != null ? stone.GetComponent<Frithstone>() : null;
            if (fromStone != null) CaravanCrew.Muster(fromStone, route.Id, lane);
            Diagnostics.Log($"Innangard[caravan]: {TradeGoods.Total(TradeGoods.Read(cargo))} goods passing through "
                + $"{FrithstoneRegistry.NameOf(from)} left on route {route.Id} in the {lane} lane"
                + (string.IsNullOrEmpty(onward) ? string.Empty : ", onward " + onward));
            return true;
        }

        /// <summary>Where loading reads goods from: what actually leaves, and
        /// where a caravan's capacity is taken from.</summary>
        internal static List<Container> LoadsFrom(Frithstone stone) => TradeChest.Of(stone);

        /// <summary>Where unloading puts goods the destination wants.</summary>
        internal static List<Container> UnloadsInto(Frithstone stone) => TradeChest.Of(stone);

        /// <summary>Whether a settlement has anywhere for its exports to come
        /// from — without a chest there is literally nothing to send.</summary>
        internal static bool HasADock(Frithstone stone) => TradeChest.Of(stone).Count > 0;

        /// <summary>What a settlement could put on a caravan right now, up to
        /// `room` items: its trade chest's goods, with what it has most of taken
        /// first. Landed items are not counted.</summary>
        internal static Dictionary<string, int> Load(Frithstone stone, int room)
        {
            var chest = TradeChest.Of(stone);
            // No chest returns an empty load, which Send treats as nothing to send.
            if (chest.Count == 0) return new Dictionary<string, int>();

            var present = new Dictionary<string, int>();
            foreach (var container in chest)
            {
                var inventory = container != null ? container.GetInventory() : null;
                if (inventory == null) continue;
                foreach (var item in inventory.GetAllItems())
                {
                    if (item == null || item.m_dropPrefab == null || IsLanded(item)) continue;
                    present.TryGetValue(item.m_dropPrefab.name, out var have);
                    present[item.m_dropPrefab.name] = have + item.m_stack;
                }
            }
            var ranked = new List<KeyValuePair<string, int>>(present);
            // Largest stacks first, so a small room is filled from what the settlement has most
            // of; ties keep no set order.
            ranked.Sort((one, other) => other.Value.CompareTo(one.Value));
            var carried = new Dictionary<string, int>();
            foreach (var entry in ranked)
            {
                if (room <= 0) break;
                // Only the last kind taken may be cut short; e.g. room 50 with 40 wood and 30
                // stone carries 40 wood and 10 stone.
                var take = Mathf.Min(entry.Value, room);
                carried[entry.Key] = take;
                room -= take;
            }
            return carried;
        }

        /// <summary>Whether an item carries the `inn_landed` marker, which keeps
        /// it out of what a caravan loads.</summary>
        internal static bool IsLanded(ItemDrop.ItemData item)
            => item?.m_customData != null && item.m_customData.ContainsKey("inn_landed");

        /// <summary>How many items one caravan carries on a route: a share of a
        /// full load on foot, growing to the full load as the line is made into
        /// road.</summary>
        internal static int Capacity(TradeRoute.Record route)
        {
            // The full load is PerSettler * 3, at least 1; with no road a caravan carries OnFoot
            // of it, rising linearly to all of it when every stretch is made. At PerSettler 10: 30
            // * 0.1667 = 5 on foot, 30 fully roaded.
            return Mathf.Max(1, Mathf.RoundToInt(
            Mathf.Max(1f, TradeGoods.PerSettler * 3f) * (OnFoot + (1f - OnFoot) * MadeShare(route))));
        }

        /// <summary>How much of the line has been made into road — the share of
        /// its stretches that are built or paved.</summary>
        internal static float MadeShare(TradeRoute.Record route)
        {
            // An empty or missing route counts as wholly unmade.
            if (route == null || route.Segments.Length == 0) return 0f;
            var made = 0;
            for (var i = 0; i < route.Segments.Length; i++)
            {
                var stretch = route.StateOf(i);
                if (stretch == TradeRoute.Stretch.Built || stretch == TradeRoute.Stretch.Paved) made++;
            }
            return (float)made / route.Segments.Length;
        }

        /// <summary>The share of a full load a caravan carries where no road has
        /// been made.</summary>
        private const float OnFoot = 20f / 24f * 0.2f;

        /// <summary>Call a lane's caravan off: whatever it carries goes back to the
        /// end that sent it, and its crew goes home.</summary>
        internal static void Abandon(TradeRoute.Record route, Lane lane, long requesterId)
        {
            // Only someone who may manage both ends can call a caravan off.
            if (!RouteAccess.CanManageBoth(requesterId, route)) return;
            // Ownership is taken before anything is read, so the hand-back and clear are written
            // by one client.
            var zdo = Zdo(route);
            if (zdo == null || !Ownership.TakeAbandoned(zdo)) return;

            var sentBy = SentBy(route, lane);
            var sender = sentBy == ZDOID.None ? null : ZDOMan.instance.GetZDO(sentBy);
            // What comes back is what it still carries.
            var cargo = zdo.GetString(CargoKey[(int)lane]);
            if (CannotHandBackYet(sender, cargo)) return;
            HandBack(sender, cargo);
            CaravanCrew.Disband(route.Id, lane, sender != null ? sender.GetPosition() : SentFrom(route, lane));
            Clear(zdo, lane);
            Diagnostics.Log($"Innangard[caravan]: the {lane}-lane caravan on route {route.Id} was called off");
        }

        /// <summary>
        /// Runs everywhere, off the world clock alone. For every lane of every
        /// route whose caravan is travelling: works out where it is — covering
        /// how far it should have walked since it was last looked at — and sees if
        /// it has reached an end.
        /// </summary>
        internal static void Tick()
        {
            // Waits for both the ZDO manager and the world clock, since Now() would read 0 without
            // ZNet.
            if (Time.time < _nextTick || ZDOMan.instance == null || ZNet.instance == null) return;
            _nextTick = Time.time + BetweenTicks;

            foreach (var route in TradeRoute.All())
            {
                var zdo = Zdo(route);
                if (zdo == null) continue;
                // Runs before the lanes advance, so an old-style caravan is cleared and its lane
                // freed in the same pass.
                ClearTheOldOne(route, zdo);
                Advance(route, zdo, Lane.Start);
                Advance(route, zdo, Lane.End);
            }
        }

        /// <summary>The single-caravan design this replaced kept the sender's id
        /// on the route itself and did not say which lane. A route that still
        /// holds one has its load handed back to that sender, its crew sent home
        /// and its start lane cleared, so it may be sent again.</summary>
        private static void ClearTheOldOne(TradeRoute.Record route, ZDO zdo)
        {
            var senderId = zdo.GetZDOID("inn_caravan_from");
            // Routes with no stored old sender skip straight past, and one that cannot be owned
            // here is left for the owner's pass.
            if (senderId == ZDOID.None || !Ownership.TakeAbandoned(zdo)) return;
            var sender = ZDOMan.instance.GetZDO(senderId);
            HandBack(sender, zdo.GetString(CargoKey[(int)Lane.Start]));
            CaravanCrew.Disband(route.Id, null, sender != null ? sender.GetPosition() : route.FromWhere);
            Clear(zdo, Lane.Start);
            zdo.Set("inn_caravan_from", ZDOID.None);
            Diagnostics.Log($"Innangard[caravan]: the caravan on route {route.Id} was sent before the "
                + "route had lanes; its load is back on its own dock and it may be sent again");
        }

        /// <summary>Walks one lane of one route: its outbound caravan towards its
        /// destination at this line's pace, or its unloading dwell, or its return
        /// across the same line when that is due.</summary>
        private static void Advance(TradeRoute.Record route, ZDO zdo, Lane lane)
        {
            // Only the owning client advances a lane, so two clients never step the same caravan
            // twice.
            var phase = (Phase)zdo.GetInt(PhaseKey[(int)lane]);
            if (phase == Phase.None) return;
            if (!Ownership.TakeAbandoned(zdo)) return;

            var now = Now();
            // A missing timestamp defaults to now, giving zero elapsed and only restamping.
            var then = zdo.GetLong(AtKey[(int)lane], now);
            var elapsed = now - then;
            // A clock that has not moved, or has gone back, restamps without moving, so no
            // negative distance is walked.
            if (elapsed <= 0) { zdo.Set(AtKey[(int)lane], now); return; }

            zdo.Set(AtKey[(int)lane], now);

            if (phase == Phase.Unloading)
            {
                // The wait accumulates across passes; any time beyond LoadingTime is dropped
                // instead of carried into the return.
                var waited = zdo.GetFloat(WaitedKey[(int)lane]) + (float)elapsed;
                if (waited < LoadingTime) { zdo.Set(WaitedKey[(int)lane], waited); return; }
                zdo.Set(WaitedKey[(int)lane], 0f);
                zdo.Set(PhaseKey[(int)lane], (int)Phase.Returning);
                // Returning restarts at zero because progress is measured along the current leg,
                // not from a fixed end.
                zdo.Set(ProgressKey[(int)lane], 0f);
                Diagnostics.Log($"Innangard[caravan]: route {route.Id} {lane} lane unloaded and turned for home");
                return;
            }

            var progress = zdo.GetFloat(ProgressKey[(int)lane]);
            // Distance stops at route.Length, so a long absence lands the caravan at the end and
            // no further.
            progress += (float)Distance(route, progress, elapsed);

            if (progress < route.Length)
            {
                zdo.Set(ProgressKey[(int)lane], progress);
                var fromLineStart = WalksFromLineStart(lane, phase);
                // The crew steps alongside its caravan, so whatever reads their
                // places finds them where the caravan is.
                CaravanCrew.Carry(route, lane, progress, fromLineStart);
                // One shared timer for all routes and lanes: at most one position line every 15
                // seconds, from whichever lane passes first.
                if (Time.time >= _nextWhere)
                {
                    _nextWhere = Time.time + 15f;
                    var pos = CaravanCrew.PlaceInLine(route, progress, fromLineStart, 0);
                    Diagnostics.Log($"Innangard[caravan]: route {route.Id} {lane} {phase} {progress:0}/{route.Length:0}m "
                        + $"(from line start={fromLineStart}), head at {pos.x:0}, {pos.z:0}");
                }
                return;
            }

            // It never stands further along than the line is long.
            zdo.Set(ProgressKey[(int)lane], route.Length);
            // Arrival and homecoming happen in the same pass that reaches the end.
            if (phase == Phase.Outbound) Arrive(route, zdo, lane);
            else ComeHome(route, zdo, lane);
        }

        /// <summary>How far along the route an elapsed stretch of time carries
        /// one, at whatever pace each part of the line is travelled at.</summary>
        private static double Distance(TradeRoute.Record route, float from, double seconds)
        {
            // Walks stretch by stretch until time or line runs out; the guard caps the loop at
            // 4096 stretches.
            var walked = 0d;
            var stretch = Mathf.Max(1f, SegmentLength);
            var at = from;
            var guard = 0;
            while (seconds > 0 && at < route.Length && guard++ < 4096)
            {
                var segment = Mathf.Clamp(
                    Mathf.FloorToInt(at / stretch), 0, Mathf.Max(0, route.Segments.Length - 1));
                var pace = Mathf.Max(0.1f, BaseSpeed / PaceOf(route, segment));
                // Distance left to this stretch's far boundary, so a caravan mid-stretch only
                // finishes that stretch at its pace.
                var inSegment = (segment + 1) * stretch - at;
                var time = inSegment / pace;
                // When time runs out inside a stretch, the rest of the seconds are walked at that
                // stretch's pace and the loop ends.
                if (time > seconds) { walked += seconds * pace; break; }
                walked += inSegment; at += inSegment; seconds -= time;
            }
            return walked;
        }

        /// <summary>
        /// Hands the load to the far end, or keeps it aboard when that end cannot be reached;
        /// either way the lane goes on to Unloading.
        /// </summary>
        private static void Arrive(TradeRoute.Record route, ZDO zdo, Lane lane)
        {
            // The load goes to the end the caravan was sent to.
            var senderId = SentBy(route, Other(lane));
            var cargo = zdo.GetString(CargoKey[(int)lane]);
            var sender = senderId == ZDOID.None ? null : ZDOMan.instance.GetZDO(senderId);
            var onward = zdo.GetString(OnwardKey[(int)lane]);

            // If the far end cannot be found or owned, the cargo stays on the lane and ComeHome
            // hands it back to the sender.
            if (sender != null && sender.IsValid() && Ownership.TakeAbandoned(sender))
            {
                if (onward.Length > 0)
                {
                    // Goods bound further on are handed to that settlement's
                    // shipments rather than left on its own shelf.
                    Shipment.Enqueue(sender, onward, cargo);
                }
                else
                {
                    var incoming = sender.GetString("inn_settlement_incoming");
                    // Loads are joined with ';', so each delivery is appended instead of replacing
                    // one not yet taken in.
                    sender.Set("inn_settlement_incoming", string.IsNullOrEmpty(incoming) ? cargo : incoming + ";" + cargo);
                }
                // Cargo is cleared only after a hand-over, which is how ComeHome knows whether
                // anything went undelivered.
                zdo.Set(CargoKey[(int)lane], string.Empty);
                Diagnostics.Log($"Innangard[caravan]: route {route.Id} {lane} lane arrived and handed over its load"
                    + (onward.Length > 0 ? " to go on (" + onward + ")" : string.Empty));
            }
            else
            {
                Diagnostics.Log($"Innangard[caravan]: route {route.Id} {lane} lane could not hand its load to "
                    + $"settlement {senderId}; bringing it home");
            }

            zdo.Set(PhaseKey[(int)lane], (int)Phase.Unloading);
            zdo.Set(WaitedKey[(int)lane], 0f);
        }

        /// <summary>Whatever the caravan is still carrying goes back to the end it
        /// started from, its crew goes home and the lane is free again.</summary>
        private static void ComeHome(TradeRoute.Record route, ZDO zdo, Lane lane)
        {
            // The sender's own lane, the opposite of what Arrive looks up.
            var senderId = SentBy(route, lane);
            var sender = senderId == ZDOID.None ? null : ZDOMan.instance.GetZDO(senderId);
            var cargo = zdo.GetString(CargoKey[(int)lane]);
            // A home not loaded here or owned elsewhere keeps the lane waiting until a later pass
            // can hand it back.
            if (senderId != ZDOID.None && !string.IsNullOrEmpty(cargo)
                && (sender == null || CannotHandBackYet(sender, cargo))) return;
            HandBack(sender, cargo);

            Diagnostics.Log($"Innangard[caravan]: route {route.Id} {lane} lane is home"
                + (string.IsNullOrEmpty(cargo) ? string.Empty : " with a load it could not hand over"));
            CaravanCrew.Disband(route.Id, lane, sender != null ? sender.GetPosition() : SentFrom(route, lane));
            Clear(zdo, lane);
        }

        private static bool CannotHandBackYet(ZDO home, string cargo)
            => home != null && home.IsValid() && !string.IsNullOrEmpty(cargo)
               && !Ownership.TakeAbandoned(home);

        private static void HandBack(ZDO home, string cargo)
        {
            // Nothing is handed back when the home is gone or cannot be owned here, and an empty
            // cargo adds nothing.
            if (home == null || !home.IsValid() || string.IsNullOrEmpty(cargo)
                || !Ownership.TakeAbandoned(home)) return;
            // Back to the settlement the caravan left from.
            var returned = home.GetString("inn_settlement_returned");
            home.Set("inn_settlement_returned", string.IsNullOrEmpty(returned) ? cargo : returned + ";" + cargo);
        }

        /// <summary>Empties a lane, so it may be sent again.</summary>
        private static void Clear(ZDO zdo, Lane lane)
        {
            // Every per-lane key but the time stamp is reset; Send and Dispatch always stamp a
            // fresh time.
            zdo.Set(OnwardKey[(int)lane], string.Empty);
            zdo.Set(PhaseKey[(int)lane], (int)Phase.None);
            zdo.Set(ProgressKey[(int)lane], 0f);
            zdo.Set(CargoKey[(int)lane], string.Empty);
            zdo.Set(WaitedKey[(int)lane], 0f);
        }

        private static ZDO Zdo(TradeRoute.Record route)
        {
            if (route == null || ZDOMan.instance == null) return null;
            var zdo = ZDOMan.instance.GetZDO(route.Id);
            return zdo != null && zdo.IsValid() ? zdo : null;
        }

        /// <summary>
        /// Whole seconds of world time; with no ZNet it reads 0.
        /// </summary>
        private static long Now() => ZNet.instance != null ? (long)ZNet.instance.GetTimeSeconds() : 0;
    }
}
