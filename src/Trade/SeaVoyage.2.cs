using System.Collections.Generic;
using UnityEngine;

namespace Innangard.Trade
{
    /// <summary>
    /// A trade ship's round trip along a sea route: out to the other settlement, unloading there a while, and
    /// back home. A route has two lanes, one for each end, and each lane's state lives in the route's own
    /// <see cref="ZDO"/> under its lane's keys. The ship's own ZDO carries the voyage's token, so the ship can
    /// be found again across zone loads.
    /// </summary>
    internal static class SeaVoyage
    {
        /// <summary>Where a ship is in its round trip.</summary>
        internal enum Phase
        {
            None = 0,
            Outbound = 1,
            /// <summary>At the other harbour a while before coming home.</summary>
            Unloading = 2,
            Returning = 3
        }

        internal sealed class Voyage
        {
            internal SeaRoute.Record Route;
            /// <summary>
            /// Which lane of the route the ship sails.
            /// </summary>
            internal Caravan.Lane Lane;
            /// <summary>
            /// The token this voyage is known by, stamped into the ship's own <c>inn_ship_voyage</c>.
            /// </summary>
            internal long Token;
        }

        /// <summary>
        /// The lane's course, dock to dock, with the distance along it at each point.
        /// </summary>
        private sealed class Path
        {
            internal readonly List<Vector3> Points = new List<Vector3>();
            internal float[] Along;
            internal float Length;

            /// <summary>
            /// The point at a distance along the course, clamped to its ends.
            /// </summary>
            internal Vector3 PointAt(float distance)
            {
                distance = Mathf.Clamp(distance, 0f, Length);
                for (int i = 1; i < Points.Count; i++)
                {
                    // The last segment is always taken, so a distance past the final Along still
                    // interpolates there and is then clamped.
                    if (distance <= Along[i] || i == Points.Count - 1)
                    {
                        // The floor keeps two identical consecutive points from dividing by zero.
                        float span = Mathf.Max(0.001f, Along[i] - Along[i - 1]);
                        return Vector3.Lerp(Points[i - 1], Points[i],
                                            Mathf.Clamp01((distance - Along[i - 1]) / span));
                    }
                }
                return Points[Points.Count - 1];
            }
        }

        /// <summary>
        /// Seconds between two runs of the clock.
        /// </summary>
        private const float BetweenTicks = 1f;

        /// <summary>
        /// How long, in ZNet seconds, a ship's held stamp keeps the clock off it.
        /// </summary>
        private const double HeldFor = 4.0;

        /// <summary>
        /// How long a ship that cannot be found is waited for before it is called lost.
        /// </summary>
        private const float LostAfter = 60f;

        /// <summary>
        /// Scales the voyage's speed and the loading time, for testing.
        /// </summary>
        internal static float TestPace = 1f;

        /// <summary>
        /// This tick's voyages, each keyed by its own token: cleared and rebuilt on every run of the clock.
        /// </summary>
        private static readonly Dictionary<long, Voyage> Active = new Dictionary<long, Voyage>();

        /// <summary>
        /// The ship's ZDO id for each token, as last found.
        /// </summary>
        private static readonly Dictionary<long, ZDOID> ShipIds = new Dictionary<long, ZDOID>();

        /// <summary>
        /// Since when (in <see cref="Time.time"/>) a token's ship has not been found.
        /// </summary>
        private static readonly Dictionary<long, float> MissingSince = new Dictionary<long, float>();

        /// <summary>
        /// Each voyage's course, by token.
        /// </summary>
        private static readonly Dictionary<long, Path> Paths = new Dictionary<long, Path>();

        private static float _nextTick;

        /// <summary>
        /// The load's dwell at the other end, scaled by the test pace.
        /// </summary>
        private static float LoadingTime =>
            (InnConfig.CaravanLoadTime != null ? InnConfig.CaravanLoadTime.Value : 120f) /
            Mathf.Max(0.01f, TestPace);

        /// <summary>
        /// Which lane of the route the sender rides: the route's <c>To</c> end rides
        /// <see cref="Caravan.Lane.End"/>, every other sender <see cref="Caravan.Lane.Start"/>.
        /// </summary>
        internal static Caravan.Lane LaneFor(SeaRoute.Record route, ZDOID sender) =>
            route != null && sender == route.To ? Caravan.Lane.End : Caravan.Lane.Start;

        /// <summary>
        /// The settlement that sends on a route's lane.
        /// </summary>
        internal static ZDOID SentBy(SeaRoute.Record route, Caravan.Lane lane) =>
            route == null ? ZDOID.None : lane == Caravan.Lane.End ? route.To : route.From;

        /// <summary>
        /// The lane's own row key: the base key for <see cref="Caravan.Lane.Start"/>, else the base key with
        /// <c>_b</c>.
        /// </summary>
        private static string K(string key, Caravan.Lane lane) =>
            lane == Caravan.Lane.End ? key + "_b" : key;

        /// <summary>
        /// The route's own ZDO, or null while it is not there.
        /// </summary>
        private static ZDO Zdo(SeaRoute.Record route)
        {
            if (route == null || ZDOMan.instance == null) return null;
            ZDO z = ZDOMan.instance.GetZDO(route.Id);
            // This stays null while the route's ZDO is not known to this peer. Every reader then
            // treats the lane as at rest.
            return z != null && z.IsValid() ? z : null;
        }

        // --- Reading a voyage ----------------------------------------------------------------

        /// <summary>
        /// Where a route's lane is in its loop.
        /// </summary>
        internal static Phase PhaseOf(SeaRoute.Record route, Caravan.Lane lane)
        {
            ZDO z = Zdo(route);
            return z == null ? Phase.None : (Phase)z.GetInt(K("inn_voyage_phase", lane), (int)Phase.None);
        }

        /// <summary>
        /// Whether any ship of the route is out, in either direction.
        /// </summary>
        internal static bool AnythingOut(SeaRoute.Record route) =>
            PhaseOf(route, Caravan.Lane.Start) != Phase.None ||
            PhaseOf(route, Caravan.Lane.End) != Phase.None;

        /// <summary>
        /// What the ship is carrying, as <seealso cref="TradeGoods"/>.
        /// </summary>
        internal static Dictionary<string, int> CargoOf(SeaRoute.Record route, Caravan.Lane lane)
        {
            ZDO z = Zdo(route);
            return TradeGoods.Read(z == null ? null : z.GetString(K("inn_voyage_cargo", lane), string.Empty));
        }

        /// <summary>
        /// Where the lane's cargo goes on after it lands: empty where it stays at the other end.
        /// </summary>
        internal static string OnwardOf(SeaRoute.Record route, Caravan.Lane lane)
        {
            ZDO z = Zdo(route);
            return z == null ? string.Empty : z.GetString(K("inn_voyage_onward", lane), string.Empty);
        }

        /// <summary>
        /// Which hull the lane's ship is.
        /// </summary>
        internal static string HullOf(SeaRoute.Record route, Caravan.Lane lane)
        {
            ZDO z = Zdo(route);
            return z == null ? string.Empty : z.GetString(K("inn_voyage_hull", lane), string.Empty);
        }

        /// <summary>
        /// Whether a ship's own <c>inn_ship_voyage</c> names a token of a voyage that is out this tick.
        /// </summary>
        internal static bool Marked(ZDO ship)
        {
            if (ship == null || !ship.IsValid()) return false;
            long token = ship.GetLong("inn_ship_voyage", 0L);
            // Token 0 means the ship carries no voyage.
            return token != 0L && Active.ContainsKey(token);
        }

        /// <summary>
        /// <seealso cref="Marked(ZDO)"/>, on the component, for a caller still holding one.
        /// </summary>
        internal static bool Marked(Ship ship) =>
            ship != null && ship.m_nview != null && ship.m_nview.IsValid() && Marked(ship.m_nview.GetZDO());

        /// <summary>
        /// How fast the lane's ship sails, as stored when it set off, scaled by the test pace.
        /// </summary>
        private static float SpeedOf(ZDO zdo, Caravan.Lane lane) =>
            Mathf.Max(0.5f, zdo.GetFloat(K("inn_voyage_speed", lane), 7f)) * TestPace;

        /// <summary>
        /// How much time is left of the round trip, phase and progress included. Zero means nothing is out.
        /// </summary>
        internal static double SecondsLeft(SeaRoute.Record route, Caravan.Lane lane)
        {
            ZDO zdo = Zdo(route);
            Phase phase = PhaseOf(route, lane);
            if (zdo == null || phase == Phase.None) return 0.0;

            Path path = PathFor(route, zdo, lane);
            float speed = SpeedOf(zdo, lane);
            float progress = Progress(zdo, lane, phase, path);

            switch (phase)
            {
                case Phase.Outbound:
                    // Outbound time is the rest of this leg, plus the dwell, plus a full return
                    // leg. For example, a 700m course at 7 m/s with 210m sailed and a 120s dwell
                    // gives 70 + 120 + 100 = 290s.
                    return (path.Length - progress) / speed +
                           LoadingTime +
                           path.Length / speed;
                case Phase.Unloading:
                    // The dwell already served is taken off, floored at 0, and the full return leg
                    // is added.
                    return Mathf.Max(0f, LoadingTime - zdo.GetFloat(K("inn_voyage_waited", lane), 0f)) +
                           path.Length / speed;
                default:
                    // Returning progress counts from the far end, so Length − progress is what is
                    // left to sail home.
                    return (path.Length - progress) / speed;
            }
        }

        /// <summary>
        /// How long until the lane's ship lands at the other end; zero unless it is outbound.
        /// </summary>
        internal static double SecondsToArrival(SeaRoute.Record route, Caravan.Lane lane)
        {
            ZDO zdo = Zdo(route);
            if (zdo == null || PhaseOf(route, lane) != Phase.Outbound) return 0.0;
            Path path = PathFor(route, zdo, lane);
            return (path.Length - Progress(zdo, lane, Phase.Outbound, path)) / SpeedOf(zdo, lane);
        }

        /// <summary>
        /// A route's full round trip: two legs at one speed, plus the dwell at the other end.
        /// </summary>
        internal static double RoundTrip(SeaRoute.Record route, float speed)
        {
            if (route == null) return 0.0;
            // For example, a 700m route at speed 7 and pace 1 with a 120s dwell gives 2·700/7 +
            // 120 = 320s. The 0.5 floor matches SpeedOf.
            return 2.0 * route.Length / Mathf.Max(0.5f, speed * TestPace) + LoadingTime;
        }

        /// <summary>
        /// How far the lane's ship has gone: the stored progress, topped up by the speed times the time since
        /// it was last written, when that is under 30 seconds.
        /// </summary>
        private static float Progress(ZDO zdo, Caravan.Lane lane, Phase phase, Path path)
        {
            float stored = zdo.GetFloat(K("inn_voyage_progress", lane), 0f);
            if (phase == Phase.Unloading) return path.Length;

            double now  = Now();
            // With no stamp yet, the default is now itself, so dt is 0 and nothing is added.
            double last = zdo.GetLong(K("inn_voyage_at", lane), (long)now);
            double dt   = now - last;
            // Gaps of 30 seconds or more are not extrapolated, so a stale stamp cannot throw the
            // ship far ahead of where the clock last put it. The stored value stands until the
            // clock runs again.
            if (dt > 0.0 && dt < 30.0)
                stored += (float)(dt * SpeedOf(zdo, lane));
            // The top-up can overshoot the end of the leg, so the clamp keeps the result inside
            // [0, Length].
            return Mathf.Clamp(stored, 0f, path.Length);
        }

        private static double Now()
        {
            return ZNet.instance == null ? 0.0 : ZNet.instance.GetTimeSeconds();
        }

        /// <summary>
        /// The lane's course: from the ship's berth, along the route's points in order (reversed for the
        /// <see cref="Caravan.Lane.End"/> lane). Built once and kept against the voyage's token.
        /// </summary>
        private static Path PathFor(SeaRoute.Record route, ZDO zdo, Caravan.Lane lane)
        {
            long token = zdo.GetLong(K("inn_voyage_ship", lane), 0L);
            Path cached;
            // Courses are cached by token. A lane with token 0 is rebuilt on every call.
            if (token != 0L && Paths.TryGetValue(token, out cached)) return cached;

            Path path = new Path();
            Vector3 berth = zdo.GetVec3(K("inn_voyage_berth", lane), Vector3.zero);
            // A zero berth means none was stored, so the course starts at the route's first point.
            // The berth is flattened to y 0, matching DistanceXZ, which ignores height.
            if (berth != Vector3.zero) path.Points.Add(new Vector3(berth.x, 0f, berth.z));

            // THE RETURN LANE RIDES THE SAME WATER, REVERSED.
            if (lane == Caravan.Lane.End)
            {
                for (int i = route.Points.Count - 1; i >= 0; i--)
                    path.Points.Add(route.Points[i]);
            }
            else
            {
                path.Points.AddRange(route.Points);
            }

            path.Along = new float[path.Points.Count];
            for (int i = 1; i < path.Points.Count; i++)
                path.Along[i] = path.Along[i - 1] +
                                Utils.DistanceXZ(path.Points[i - 1], path.Points[i]);
            // Along[0] stays 0, so Length is the summed XZ distance of all segments.
            path.Length = path.Along[path.Points.Count - 1];

            if (token != 0L) Paths[token] = path;
            return path;
        }

        /// <summary>
        /// Where the ship is now along its course, facing along the line.
        /// </summary>
        internal static bool Pose(Voyage voyage, out Vector3 position, out Quaternion facing, out bool underSail)
        {
            position = Vector3.zero;
            facing = Quaternion.identity;
            underSail = false;

            ZDO zdo = Zdo(voyage.Route);
            if (zdo == null) return false;

            Phase phase = (Phase)zdo.GetInt(K("inn_voyage_phase", voyage.Lane), (int)Phase.None);
            if (phase == Phase.None) return false;

            Path path = PathFor(voyage.Route, zdo, voyage.Lane);
            if (path.Points.Count < 2) return false;

            float progress   = Progress(zdo, voyage.Lane, phase, path);
            bool  returning  = phase == Phase.Returning;
            float distance   = returning ? path.Length - progress : progress;

            Vector3 here  = path.PointAt(distance);
            // This looks 14m along the direction of travel. A returning ship walks the course
            // backwards, hence the minus.
            Vector3 ahead = path.PointAt(returning ? distance - 14f : distance + 14f) - here;
            ahead.y = 0f;
            // Near either end the look-ahead is clamped onto the ship itself, so the heading is
            // taken from 14m behind instead.
            if (ahead.sqrMagnitude < 0.01f)
            {
                Vector3 behind = path.PointAt(returning ? distance + 14f : distance - 14f);
                ahead = here - behind;
                ahead.y = 0f;
            }

            // Back at its berth, the ship faces the way it was left there.
            if (returning && progress >= path.Length - 0.5f)
            {
                // NaN stands for "no stored heading", which leaves the course direction in place.
                float berthHeading = zdo.GetFloat(K("inn_voyage_berth_yaw", voyage.Lane), float.NaN);
                if (!float.IsNaN(berthHeading))
                    ahead = Quaternion.Euler(0f, berthHeading, 0f) * Vector3.forward;
            }

            facing = ahead.sqrMagnitude > 1e-4f
                    ? Quaternion.LookRotation(ahead.normalized)
                    : Quaternion.identity;

            // The ship rides at the water level plus the draft it had when it set off.
            float draft      = zdo.GetFloat(K("inn_voyage_draft", voyage.Lane), 0f);
            float waterLevel = ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f;
            position = new Vector3(here.x, waterLevel + draft, here.z);

            // Under sail while not unloading and not yet at the end of its leg.
            underSail = phase != Phase.Unloading && progress < path.Length - 1f;
            return true;
        }

        // --- Sailing -------------------------------------------------------------------------

        /// <summary>
        /// The voyage a ship's own <c>inn_ship_voyage</c> names, if that voyage is out this tick.
        /// </summary>
        internal static bool TryGetVoyage(Ship ship, out Voyage voyage)
        {
            voyage = null;
            if (ship == null || ship.m_nview == null || !ship.m_nview.IsValid()) return false;

            long token = ship.m_nview.GetZDO().GetLong("inn_ship_voyage", 0L);
            if (token == 0L) return false;
            return Active.TryGetValue(token, out voyage);
        }

        /// <summary>
        /// Sets the ship off. Null means it did not go; <paramref name="why"/> then says why.
        /// </summary>
        internal static Dictionary<string, int> Send(
                SeaRoute.Record route,
                Frithstone from,
                Ship ship,
                out string why,
                string onward = "")
        {
            why = "$inn_sea_try_again";

            Player player = Player.m_localPlayer;
            if (route == null || from == null || ship == null || player == null ||
                !SeaRoute.CanManage(player.GetPlayerID(), route))
            {
                why = "$inn_trade_route_not_yours";
                return null;
            }

            if (!Harbour.Free(ship)) { why = "$inn_sea_no_ship"; return null; }

            ZDO transport = Zdo(route);
            // The route's ZDO is taken before the phase check, so the check and the writes in
            // Start happen on the same owner.
            if (transport == null || !Ownership.TakeAbandoned(transport)) return null;
            // The ship's ZDO must be ours too, since Start stamps the token onto it.
            if (!Ownership.Take(ship.m_nview)) return null;

            Caravan.Lane lane = LaneFor(route, from.PersistentId);
            if (PhaseOf(route, lane) != Phase.None) { why = "$inn_sea_already_out"; return null; }

            // Goods are first loaded up to the ship's capacity and then drawn from the trade
            // chest. Either step coming back empty stops the send.
            Dictionary<string, int> loaded = Caravan.Load(from, Harbour.Capacity(ship));
            if (loaded.Count == 0) { why = "$inn_trade_caravan_nothing"; return null; }

            Dictionary<string, int> cargo = TradeGoods.Collect(loaded, TradeChest.Of(from));
            if (cargo.Count == 0) { why = "$inn_trade_caravan_nothing"; return null; }

            string  hull   = Utils.GetPrefabName(ship.gameObject);
            Vector3 berth  = ship.transform.position;
            float   draft  = NoteDraft(ship);
            long    token  = Start(route, transport, lane, ship.m_nview.GetZDO(), hull, berth,
                                   ship.transform.eulerAngles.y, draft,
                                   TradeGoods.Write(cargo), onward);

            Diagnostics.Log(
                $"Innangard[sea]: {hull} left {SettlementName.Of(from)} on sea way {route.Id} in the {lane} lane " +
                $"with {TradeGoods.Total(cargo)} goods (hold {Harbour.Slots(ship)} slots, " +
                $"capacity {Harbour.Capacity(ship)}), {PathFor(route, transport, lane).Length:0}m to sail, " +
                $"draft {draft:0.00}, token {token}");
            return cargo;
        }

        /// <summary>
        /// The ship's draft: its height over the water it floats in (or the sea level where there is none),
        /// clamped to [-3, 2]. The owner writes it into the ship's <c>inn_ship_draft</c> when it changed.
        /// </summary>
        internal static float NoteDraft(Ship ship)
        {
            Vector3 pos   = ship.transform.position;
            float   level = Floating.GetLiquidLevel(pos, 1f, LiquidType.Water);
            // A level of −1000 or below means no water was found there, so the zone's sea level is
            // used instead.
            float draft = Mathf.Clamp(pos.y - (level > -1000f ? level : ZoneSystem.instance.m_waterLevel), -3f, 2f);

            ZDO zdo = ship.m_nview.GetZDO();
            if (ship.m_nview.IsOwner() &&
                Mathf.Abs(zdo.GetFloat("inn_ship_draft", 99f) - draft) > 0.05f)
            {
                zdo.Set("inn_ship_draft", draft);
            }
            return draft;
        }

        /// <summary>
        /// Sends goods passing through: a free ship near the settlement takes what fits of
        /// <paramref name="cargo"/> on towards <paramref name="onward"/>; the rest is handed back in
        /// <paramref name="left"/>.
        /// </summary>
        internal static bool Dispatch(
                SeaRoute.Record route,
                ZDOID from,
                string cargo,
                string onward,
                out string carried,
                out string left)
        {
            carried = string.Empty;
            left    = cargo;

            ZDO transport = Zdo(route);
            if (transport == null || string.IsNullOrEmpty(cargo)) return false;

            Caravan.Lane lane = LaneFor(route, from);
            if (PhaseOf(route, lane) != Phase.None) return false;

            FrithstoneRegistry.Record frithstone = FrithstoneRegistry.Find(from);
            if (frithstone == null) return false;

            string hull; int slots;
            ZDO ship = Harbour.FreeShipZdo(frithstone.Position, out hull, out slots);
            if (ship == null || !Ownership.TakeAbandoned(transport) || !Ownership.TakeAbandoned(ship))
                return false;

            // Only what fits the free ship's slots sails. The remainder goes back to the caller
            // through left.
            Shipment.Split(cargo, slots, out carried, out left);

            // Departing from where the ship lies, at its last noted draft.
            float draft = ship.GetFloat("inn_ship_draft", -1f);
            float yaw   = ship.GetRotation().eulerAngles.y;
            long token = Start(route, transport, lane, ship, hull, ship.GetPosition(), yaw, draft, carried,
                               onward);
            Diagnostics.Log(
                $"Innangard[sea]: {hull} left {frithstone.Name} with {TradeGoods.Total(TradeGoods.Read(carried))} goods " +
                $"passing through on sea way {route.Id} ({lane} lane), onward '{onward}', token {token}");
            return true;
        }

        /// <summary>
        /// Writes the lane's voyage into the route's ZDO and stamps the token onto the ship.
        /// </summary>
        private static long Start(SeaRoute.Record route, ZDO zdo, Caravan.Lane lane, ZDO ship, string hull,
                                  Vector3 berth, float berthYaw, float draft, string cargo, string onward)
        {
            long token = NewToken();

            zdo.Set(K("inn_voyage_phase", lane),    (int)Phase.Outbound);
            zdo.Set(K("inn_voyage_progress", lane), 0f);
            zdo.Set(K("inn_voyage_at", lane),       (long)Now());
            zdo.Set(K("inn_voyage_cargo", lane),    cargo);
            zdo.Set(K("inn_voyage_waited", lane),   0f);
            zdo.Set(K("inn_voyage_ship", lane),     token);
            zdo.Set(K("inn_voyage_hull", lane),     hull);
            zdo.Set(K("inn_voyage_berth", lane),    berth);
            zdo.Set(K("inn_voyage_berth_yaw", lane), berthYaw);
            zdo.Set(K("inn_voyage_draft", lane),    draft);
            // The hull's speed rides the row, so the clock needs no ship to read it from.
            zdo.Set(K("inn_voyage_speed", lane),    Harbour.SpeedOf(hull));
            zdo.Set(K("inn_voyage_onward", lane),   onward ?? string.Empty);

            // The token, on the ship's own ZDO, so the ship can be found again.
            ship.Set("inn_ship_voyage", token);

            // The ship's id is noted so FindShip can try it before scanning.
            ShipIds[token]  = ship.m_uid;
            Active[token]   = new Voyage
            {
                Route = route, Lane = lane, Token = token
            };
            return token;
        }

        /// <summary>
        /// A token that is never 0.
        /// </summary>
        private static long NewToken()
        {
            long token = 0L;
            while (token == 0L)
                token = ((long)UnityEngine.Random.Range(int.MinValue, int.MaxValue) << 32) ^
                        (uint)UnityEngine.Random.Range(int.MinValue, int.MaxValue);
            return token;
        }

        // --- The clock -----------------------------------------------------------------------

        /// <summary>
        /// Turns an outbound ship of the lane around, keeping the distance it has come.
        /// </summary>
        internal static bool Recall(SeaRoute.Record route, Caravan.Lane lane, long requesterId)
        {
            if (!SeaRoute.CanManage(requesterId, route)) return false;

            ZDO zdo = Zdo(route);
            if (zdo == null || PhaseOf(route, lane) != Phase.Outbound ||
                !Ownership.TakeAbandoned(zdo)) return false;

            Path path = PathFor(route, zdo, lane);
            float progress = Progress(zdo, lane, Phase.Outbound, path);
            zdo.Set(K("inn_voyage_phase", lane),    (int)Phase.Returning);
            // A returning ship counts its progress from the far end, so the distance already
            // sailed out becomes the distance left to cover home. For example, 150m out on a 400m
            // course is stored as 250m, and Pose then draws the ship at 400 − 250 = 150m from the
            // berth.
            zdo.Set(K("inn_voyage_progress", lane), Mathf.Max(0f, path.Length - progress));
            // This restarts the stamp so the next run of the clock does not also count the time
            // already spent outbound.
            zdo.Set(K("inn_voyage_at", lane),       (long)Now());
            Diagnostics.Log(
                $"Innangard[sea]: the {lane}-lane ship on sea way {route.Id} was called back " +
                $"{progress:0}m out");
            return true;
        }

        /// <summary>
        /// Advances every voyage that is out, once per <see cref="BetweenTicks"/>, and rebuilds
        /// <see cref="Active"/> from the routes.
        /// </summary>
        internal static void Tick()
        {
            // The tick is throttled by Time.time, while voyage progress runs on ZNet time. The
            // throttle only sets how often the clock looks.
            if (Time.time < _nextTick) return;
            if (ZDOMan.instance == null || ZNet.instance == null) return;
            _nextTick = Time.time + BetweenTicks;

            // Active only mirrors this run. Between runs, Marked and TryGetVoyage answer from the
            // last rebuild.
            Active.Clear();
            foreach (SeaRoute.Record route in SeaRoute.All())
            {
                ZDO zdo = Zdo(route);
                if (zdo == null) continue;

                foreach (Caravan.Lane lane in Caravan.Lanes)
                {
                    Phase phase = (Phase)zdo.GetInt(K("inn_voyage_phase", lane), (int)Phase.None);
                    if (phase == Phase.None) continue;

                    long token = zdo.GetLong(K("inn_voyage_ship", lane), 0L);
                    Voyage voyage = new Voyage { Route = route, Lane = lane, Token = token };
                    // A lane with token 0 is still advanced but never enters Active, so Marked is
                    // false for its ship.
                    if (token != 0L) Active[token] = voyage;
                    Advance(route, zdo, lane, voyage);
                }
            }

            // Forget the courses of voyages that are no longer out, so the map cannot
            // grow with the ships the world has ever seen.
            if (Paths.Count > Active.Count)
            {
                List<long> gone = new List<long>();
                foreach (long token in Paths.Keys)
                    if (!Active.ContainsKey(token)) gone.Add(token);
                foreach (long token in gone) { Paths.Remove(token); MissingSince.Remove(token); }
            }
        }

        /// <summary>
        /// One lane of one voyage: wrecked when its ship is lost, held while a player holds the ship, else
        /// run on the clock; the ship is then placed where the voyage has it.
        /// </summary>
        private static void Advance(SeaRoute.Record route, ZDO zdo, Caravan.Lane lane, Voyage voyage)
        {
            ZDO ship = FindShip(voyage.Token, zdo.GetString(K("inn_voyage_hull", lane), string.Empty));
            // Only the holder of the route ZDO runs the clock, so two peers never both advance the
            // same lane. Every peer still places the ship below.
            if (Ownership.TakeAbandoned(zdo))
            {
                // A missing ship is wrecked only after Lost agrees. Until then the clock keeps
                // running for it without a ship.
                if (ship == null && Lost(voyage.Token))
                {
                    Wreck(route, zdo, lane);
                    return;
                }
                if (ship != null && HeldByAPlayer(ship))
                    // A player holds the ship: the clock stands still.
                    zdo.Set(K("inn_voyage_at", lane), (long)Now());
                else
                {
                    RunClock(route, zdo, lane, ship);
                    // A lane that came home this run has been cleared, so its ship is not pulled
                    // back onto the course.
                    if (zdo.GetInt(K("inn_voyage_phase", lane), (int)Phase.None) == (int)Phase.None)
                        return;
                }
            }

            if (ship != null) PlaceUnloadedShip(ship, voyage);
        }

        /// <summary>
        /// One lane's clock: the time since it last ran moves the ship along, or counts towards the dwell
        /// while it is unloading.
        /// </summary>
        private static void RunClock(SeaRoute.Record route, ZDO zdo, Caravan.Lane lane, ZDO ship)
        {
            Phase phase   = (Phase)zdo.GetInt(K("inn_voyage_phase", lane), (int)Phase.None);
            // Now is cut to whole seconds here and in the stamp, so dt is a whole number of
            // seconds. Any fraction waits for a later run.
            long  now     = (long)Now();
            long  changed = zdo.GetLong(K("inn_voyage_at", lane), now);
            double dt     = now - changed;

            // A stamp in the future, or no time passed, only resyncs the stamp. This stops a
            // negative dt from moving the ship backwards.
            if (dt <= 0.0)
            {
                zdo.Set(K("inn_voyage_at", lane), now);
                return;
            }

            // The stamp is written before any phase change, so every branch below leaves it at
            // now.
            zdo.Set(K("inn_voyage_at", lane), now);

            // At the other end the ship waits out the loading time, then comes home.
            if (phase == Phase.Unloading)
            {
                float waited = zdo.GetFloat(K("inn_voyage_waited", lane), 0f) + (float)dt;
                // Any time past the loading time is dropped rather than carried into the return
                // leg.
                if (waited < LoadingTime)
                {
                    zdo.Set(K("inn_voyage_waited", lane), waited);
                    return;
                }

                zdo.Set(K("inn_voyage_waited", lane), 0f);
                zdo.Set(K("inn_voyage_phase", lane), (int)Phase.Returning);
                // The return leg starts at 0. Its progress is measured from the far end, as Pose
                // and SecondsLeft read it.
                zdo.Set(K("inn_voyage_progress", lane), 0f);
                Diagnostics.Log(
                    $"Innangard[sea]: sea way {route.Id} {lane} lane unloaded and set sail for home");
                return;
            }

            Path   path     = PathFor(route, zdo, lane);
            // At speed 7, pace 1 and a one-second tick, this adds 7m per run.
            float  progress = zdo.GetFloat(K("inn_voyage_progress", lane), 0f) + (float)(dt * SpeedOf(zdo, lane));

            if (progress < path.Length)
            {
                zdo.Set(K("inn_voyage_progress", lane), progress);
                return;
            }

            // The ship has reached the end of its leg.
            zdo.Set(K("inn_voyage_progress", lane), path.Length);
            if (phase == Phase.Outbound) Arrive(route, zdo, lane);
            else ComeHome(route, zdo, lane, ship);
        }

        /// <summary>
        /// The ship lands at the other end: its cargo is handed to that settlement (queued on when it has an
        /// onward stop), and the ship starts unloading.
        /// </summary>
        private static void Arrive(SeaRoute.Record route, ZDO zdo, Caravan.Lane lane)
        {
            // The other lane's sender is the settlement at this lane's far end, which is the one
            // receiving the cargo.
            ZDOID sender = SentBy(route, Caravan.Other(lane));
            string text  = zdo.GetString(K("inn_voyage_cargo", lane), string.Empty);

            ZDO buyer = sender == ZDOID.None ? null : ZDOMan.instance.GetZDO(sender);
            string onward = zdo.GetString(K("inn_voyage_onward", lane), string.Empty);

            if (buyer != null && buyer.IsValid() && Ownership.TakeAbandoned(buyer))
            {
                if (onward.Length > 0)
                {
                    // Goods passing through wait here for their next leg.
                    Shipment.Enqueue(buyer, onward, text);
                }
                else
                {
                    string pending = buyer.GetString("inn_settlement_incoming", string.Empty);
                    // Batches are joined with ';', so earlier unclaimed arrivals are kept.
                    buyer.Set("inn_settlement_incoming", string.IsNullOrEmpty(pending) ? text : pending + ";" + text);
                }
                // The cargo row is emptied only once it has been handed over. When the buyer could
                // not be taken, the load stays aboard and ComeHome hands it back to the sender.
                zdo.Set(K("inn_voyage_cargo", lane), string.Empty);
                Diagnostics.Log(
                    $"Innangard[sea]: sea way {route.Id} {lane} lane came into " +
                    $"{FrithstoneRegistry.NameOf(sender)} and handed over {TradeGoods.Total(TradeGoods.Read(text))} goods");
            }
            else
            {
                // The other end cannot take the load: it comes home with the ship.
                Diagnostics.Log(
                    $"Innangard[sea]: sea way {route.Id} {lane} lane could not hand its load to " +
                    $"settlement {sender}; bringing it home");
            }

            // The ship starts unloading whether or not the hand-over succeeded, so a refused load
            // still makes the full round trip.
            zdo.Set(K("inn_voyage_phase", lane), (int)Phase.Unloading);
            zdo.Set(K("inn_voyage_waited", lane), 0f);
        }

        /// <summary>
        /// The ship is home: what it still carries goes back to the sender, and the ship is set back at its
        /// berth where it is not loaded.
        /// </summary>
        private static void ComeHome(SeaRoute.Record route, ZDO zdo, Caravan.Lane lane, ZDO ship)
        {
            ZDOID   sender = SentBy(route, lane);
            // While the sender's record cannot be taken, the lane stays at the end of its leg and
            // the hand-back is tried again on the next run of the clock.
            if (!TryHandBack(sender, zdo.GetString(K("inn_voyage_cargo", lane), string.Empty))) return;

            // Back to where the ship was taken, facing the way it was left.
            if (ship != null && ZNetScene.instance != null &&
                ZNetScene.instance.FindInstance(ship) == null &&
                Ownership.TakeAbandoned(ship))
            {
                Vector3 berth = zdo.GetVec3(K("inn_voyage_berth", lane), Vector3.zero);
                // A zero berth means none was stored, and the ship is not moved to the origin.
                if (berth != Vector3.zero)
                {
                    ship.SetPosition(berth);
                    ship.SetRotation(Quaternion.Euler(0f,
                        zdo.GetFloat(K("inn_voyage_berth_yaw", lane), 0f), 0f));
                }
            }

            Diagnostics.Log($"Innangard[sea]: sea way {route.Id} {lane} lane is home at {FrithstoneRegistry.NameOf(sender)}");
            Clear(zdo, lane);
        }

        /// <summary>
        /// The ship is lost: what it was carrying goes back to the sender rather than vanish.
        /// </summary>
        private static void Wreck(SeaRoute.Record route, ZDO zdo, Caravan.Lane lane)
        {
            ZDOID sender = SentBy(route, lane);
            // While the sender's record cannot be taken, the lane is kept and tried again next run.
            if (!TryHandBack(sender, zdo.GetString(K("inn_voyage_cargo", lane), string.Empty))) return;
            Diagnostics.Log(
                $"Innangard[sea]: the ship on sea way {route.Id} {lane} lane is gone; its load went back " +
                $"to {FrithstoneRegistry.NameOf(sender)}'s trade chest");
            Clear(zdo, lane);
        }

        /// <summary>
        /// Adds goods to a settlement's returned goods.
        /// </summary>
        private static void HandBack(ZDOID sender, string cargo)
        {
            ZDO zdo = sender == ZDOID.None ? null : ZDOMan.instance.GetZDO(sender);
            // Empty cargo adds nothing, and no stray ';' is appended.
            if (zdo == null || !zdo.IsValid() || string.IsNullOrEmpty(cargo)) return;
            if (!Ownership.TakeAbandoned(zdo)) return;

            string pending = zdo.GetString("inn_settlement_returned", string.Empty);
            zdo.Set("inn_settlement_returned",
                    string.IsNullOrEmpty(pending) ? cargo : pending + ";" + cargo);
        }

        /// <summary>
        /// Hands goods back when the sender's record can be taken; false while it is there but
        /// cannot be taken. A settlement that is gone has nowhere to take them, and counts as done.
        /// </summary>
        private static bool TryHandBack(ZDOID sender, string cargo)
        {
            if (string.IsNullOrEmpty(cargo)) return true;
            ZDO zdo = sender == ZDOID.None ? null : ZDOMan.instance.GetZDO(sender);
            if (zdo == null || !zdo.IsValid()) return true;
            if (!Ownership.TakeAbandoned(zdo)) return false;
            HandBack(sender, cargo);
            return true;
        }

        /// <summary>
        /// Back to rest: the lane's rows cleared, and everything kept against its token dropped.
        /// </summary>
        private static void Clear(ZDO zdo, Caravan.Lane lane)
        {
            long token = zdo.GetLong(K("inn_voyage_ship", lane), 0L);

            zdo.Set(K("inn_voyage_phase", lane),    (int)Phase.None);
            zdo.Set(K("inn_voyage_onward", lane),   string.Empty);
            zdo.Set(K("inn_voyage_progress", lane), 0f);
            zdo.Set(K("inn_voyage_cargo", lane),    string.Empty);
            zdo.Set(K("inn_voyage_waited", lane),   0f);
            zdo.Set(K("inn_voyage_ship", lane),     0L);

            // The token's caches are dropped together, so a later voyage with a fresh token starts
            // clean.
            Active.Remove(token);
            Paths.Remove(token);
            ShipIds.Remove(token);
            MissingSince.Remove(token);
        }

        /// <summary>
        /// The voyage's ship, by token: first the ZDO last found for it, then a scan of the hull's ZDOs for
        /// the one carrying the token. A ship not found is noted as missing.
        /// </summary>
        private static ZDO FindShip(long token, string hull)
        {
            if (token == 0L || ZDOMan.instance == null) return null;

            ZDOID uid;
            if (ShipIds.TryGetValue(token, out uid))
            {
                ZDO known = ZDOMan.instance.GetZDO(uid);
                // The token is checked again because the ZDO last found may have been given
                // another voyage or cleared since.
                if (known != null && known.IsValid() && known.GetLong("inn_ship_voyage", 0L) == token)
                {
                    MissingSince.Remove(token);
                    return known;
                }
                // A stale id is dropped so the scan below can find the ship anew.
                ShipIds.Remove(token);
            }

            if (string.IsNullOrEmpty(hull)) return null;
            foreach (ZDO zdo in ZdoScan.All(hull, 10f))
            {
                if (zdo == null || !zdo.IsValid()) continue;
                if (zdo.GetLong("inn_ship_voyage", 0L) != token) continue;

                ShipIds[token] = zdo.m_uid;
                MissingSince.Remove(token);
                return zdo;
            }

            // Only the first miss is stamped, so the wait in Lost counts from when the ship first
            // went missing.
            if (!MissingSince.ContainsKey(token)) MissingSince[token] = Time.time;
            return null;
        }

        /// <summary>
        /// Whether the server has waited out a ship that keeps not being found.
        /// </summary>
        private static bool Lost(long token)
        {
            float since;
            // Only the server may declare a ship lost, and only after LostAfter (60s) of
            // continuous misses.
            return ZNet.instance != null && ZNet.instance.IsServer() &&
                   MissingSince.TryGetValue(token, out since) && Time.time - since >= LostAfter;
        }

        /// <summary>
        /// Whether the ship's held stamp is younger than <see cref="HeldFor"/> seconds.
        /// </summary>
        private static bool HeldByAPlayer(ZDO ship)
        {
            long stamp = ship.GetLong("inn_ship_held", 0L);
            // The stamp is in ZNet seconds. The ship counts as held for 4 seconds after the last
            // stamp.
            return stamp > 0L && Now() - stamp < HeldFor;
        }

        /// <summary>
        /// Moves a ship that is not loaded to where its voyage has it, when it is 2m or more off.
        /// </summary>
        private static void PlaceUnloadedShip(ZDO ship, Voyage voyage)
        {
            // A loaded ship is left to its live instance, so its physics is not overridden. Only
            // an unloaded ZDO is moved.
            if (ZNetScene.instance != null && ZNetScene.instance.FindInstance(ship) != null) return;

            Vector3 pos;
            Quaternion facing;
            bool underSail;
            if (!Pose(voyage, out pos, out facing, out underSail)) return;
            // Moves under 2m are skipped, so the ship's ZDO is not rewritten every tick for small
            // drift.
            if (Utils.DistanceXZ(ship.GetPosition(), pos) < 2.0f) return;
            if (!Ownership.TakeAbandoned(ship)) return;

            ship.SetPosition(pos);
            ship.SetRotation(facing);
        }
    }
}
