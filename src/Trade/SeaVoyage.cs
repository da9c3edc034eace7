/*
 * Runs trade ships along sea routes between two settlements. Each voyage's state lives in the
 * route's networked ZDO, so whichever peer owns that ZDO can carry it on. Send (a player with a
 * ship) and Dispatch (a free ship found near a stone) both go through Start, which writes the
 * lane's keys, tags the ship ZDO with a random token and may open a boarding wait. Tick, once a
 * second, rebuilds the in-memory voyage table from the ZDOs and moves each busy lane through
 * Outbound, Unloading and Returning until ComeHome or Wreck hands the load back and clears the
 * lane. A load owed to a stone held by another peer goes by routed RPC, retried, with a per-token
 * record so it is not stored twice.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using HarmonyLib;
using UnityEngine;

namespace Innangard.Trade
{
    internal static class SeaVoyage
    {
        /// <summary>
        /// Stored as an int under the lane's phase key, and 0 means no voyage on that lane. AtHome
        /// and Idle share None's value, so a stored 0 reads as any of the three.
        /// </summary>
        internal enum Phase { None, Outbound, Unloading, Returning, AtHome = None, Idle = None }

        /// <summary>
        /// In-memory handle for one running lane of a route, keyed by Token in Active. It is
        /// rebuilt from the route ZDO on each Tick and holds no voyage progress itself.
        /// </summary>
        internal sealed class Voyage
        {
            internal SeaRoute.Record Route;
            internal Caravan.Lane Lane;
            /// <summary>
            /// Nonzero random id, also written to the ship ZDO as inn_ship_voyage. It links the
            /// ship, its crew, the path cache and the hand-over records.
            /// </summary>
            internal long Token;
        }

        /// <summary>
        /// Tick does its work at most once per this many seconds of Time.time.
        /// </summary>
        private const float BetweenTicks = 1f;
        /// <summary>
        /// Seconds a ship ZDO may stay unfound before the server wrecks the voyage. It is also the
        /// gap between repeated "waiting for hand-over" log lines.
        /// </summary>
        private const float LostAfter = 60f;
        /// <summary>
        /// Boarding lasts at least this long, and up to BoardingAtMost while any crew are still
        /// ashore.
        /// </summary>
        private const double BoardingAtLeast = 40.0;
        private const double BoardingAtMost = 150.0;
        /// <summary>
        /// Boarding opens only with someone within 250 m of the berth but ends only when nobody is
        /// within 310 m, so a watcher near the edge does not flip it on and off.
        /// </summary>
        private const float BoardingSeenWithin = 250f;
        private const float BoardingLostBeyond = 310f;

        /// <summary>
        /// Tokens whose boarding began in this session. A boarding start time found without its
        /// token here was set elsewhere or before a reload, and StillBoarding ends it at once.
        /// </summary>
        private static readonly HashSet<long> BoardingHere = new HashSet<long>();
        /// <summary>
        /// The ZNet instance that BoardingHere belongs to.
        /// </summary>
        private static ZNet _session;

        /// <summary>
        /// Empties BoardingHere whenever ZNet.instance changes, so tokens from an earlier world or
        /// connection are forgotten. It runs before BoardingHere is read or added to.
        /// </summary>
        private static void SameSession()
        {
            if (_session != ZNet.instance)
            {
                _session = ZNet.instance;
                BoardingHere.Clear();
            }
        }

        /// <summary>
        /// Multiplier on sailing speed and divisor of loading time, with 1 as normal pace. For
        /// example, 2 doubles speed and halves a 120 s load to 60 s.
        /// </summary>
        internal static float TestPace = 1f;

        /// <summary>
        /// Seconds a ship waits at the far end: the config value, or 120 without it, divided by
        /// TestPace. The pace is floored at 0.01 so a zero pace cannot divide by zero.
        /// </summary>
        private static float LoadingTime
        {
            get
            {
                return (InnConfig.CaravanLoadTime != null ? InnConfig.CaravanLoadTime.Value : 120f) / Mathf.Max(0.01f, TestPace);
            }
        }

        /// <summary>
        /// Polyline a lane sails. Along[i] is the summed horizontal distance from Points[0] to
        /// Points[i], and Length is the total.
        /// </summary>
        private sealed class Path
        {
            internal readonly List<Vector3> Points = new List<Vector3>();
            internal float[] Along;
            internal float Length;

            /// <summary>
            /// Clamps the distance into [0, Length], finds the first segment ending at or beyond
            /// it, and interpolates. Example: with Along {0, 10, 30}, distance 20 falls in segment
            /// 1 to 2 at fraction (20-10)/20 = 0.5. The last segment takes anything left over, and
            /// spans below 0.001 are widened so the division stays finite.
            /// </summary>
            internal Vector3 PointAt(float distance)
            {
                distance = Mathf.Clamp(distance, 0f, Length);
                for (int i = 1; i < Points.Count; i++)
                {
                    if (distance <= Along[i] || i == Points.Count - 1)
                    {
                        float span = Mathf.Max(0.001f, Along[i] - Along[i - 1]);
                        return Vector3.Lerp(Points[i - 1], Points[i], Mathf.Clamp01((distance - Along[i - 1]) / span));
                    }
                }
                // Reached only when the path has a single point.
                return Points[Points.Count - 1];
            }
        }

        /// <summary>
        /// Token to running voyage, rebuilt on every Tick; Marked, Find and RPC_HandBack read it.
        /// </summary>
        private static readonly Dictionary<long, Voyage> Active = new Dictionary<long, Voyage>();
        /// <summary>
        /// Cache from token to ship ZDO id. FindShip re-checks the ship's tag before trusting an
        /// entry.
        /// </summary>
        private static readonly Dictionary<long, ZDOID> ShipIds = new Dictionary<long, ZDOID>();
        /// <summary>
        /// Time.time of the first failed FindShip for a token; Lost measures from it.
        /// </summary>
        private static readonly Dictionary<long, float> MissingSince = new Dictionary<long, float>();
        /// <summary>
        /// Built paths per token, pruned in Tick once a token stops being active.
        /// </summary>
        private static readonly Dictionary<long, Path> Paths = new Dictionary<long, Path>();

        /// <summary>
        /// A voyage sent from the route's To end sails the End lane. Anything else, including a
        /// null route, sails the Start lane.
        /// </summary>
        internal static Caravan.Lane LaneFor(SeaRoute.Record route, ZDOID sender)
        {
            return route != null && sender == route.To ? Caravan.Lane.End : Caravan.Lane.Start;
        }

        /// <summary>
        /// Inverse of LaneFor: the stone that sends on this lane, or ZDOID.None without a route.
        /// </summary>
        internal static ZDOID SentBy(SeaRoute.Record route, Caravan.Lane lane)
        {
            if (route == null)
                return ZDOID.None;
            return lane == Caravan.Lane.End ? route.To : route.From;
        }

        /// <summary>
        /// Per-lane ZDO key. The Start lane uses the plain key and the End lane appends "_b", as in
        /// inn_voyage_phase and inn_voyage_phase_b, so both directions of one route can run at once
        /// on a single ZDO.
        /// </summary>
        private static string K(string key, Caravan.Lane lane)
        {
            return lane == Caravan.Lane.End ? key + "_b" : key;
        }

        /// <summary>
        /// The route's ZDO, or null when the manager is missing or the ZDO is invalid. Every reader
        /// below treats null as no voyage.
        /// </summary>
        private static ZDO Zdo(SeaRoute.Record route)
        {
            if (route == null || ZDOMan.instance == null)
                return null;
            ZDO zdo = ZDOMan.instance.GetZDO(route.Id);
            return zdo != null && zdo.IsValid() ? zdo : null;
        }

        internal static Phase PhaseOf(SeaRoute.Record route, Caravan.Lane lane)
        {
            ZDO zdo = Zdo(route);
            return zdo != null ? (Phase)zdo.GetInt(K("inn_voyage_phase", lane)) : Phase.None;
        }

        /// <summary>
        /// True while either lane of the route is in any phase other than None.
        /// </summary>
        internal static bool AnythingOut(SeaRoute.Record route)
        {
            return PhaseOf(route, Caravan.Lane.Start) != Phase.None || PhaseOf(route, Caravan.Lane.End) != Phase.None;
        }

        internal static Dictionary<string, int> CargoOf(SeaRoute.Record route, Caravan.Lane lane)
        {
            ZDO zdo = Zdo(route);
            // Cargo is kept in TradeGoods' string form; a missing ZDO is read as null text.
            return TradeGoods.Read(zdo != null ? zdo.GetString(K("inn_voyage_cargo", lane)) : null);
        }

        internal static string OnwardOf(SeaRoute.Record route, Caravan.Lane lane)
        {
            ZDO zdo = Zdo(route);
            return zdo != null ? zdo.GetString(K("inn_voyage_onward", lane)) : "";
        }

        internal static long TokenOf(SeaRoute.Record route, Caravan.Lane lane)
        {
            ZDO zdo = Zdo(route);
            return zdo != null ? zdo.GetLong(K("inn_voyage_ship", lane)) : 0L;
        }

        internal static bool IsPickup(SeaRoute.Record route, Caravan.Lane lane)
        {
            ZDO zdo = Zdo(route);
            return zdo != null && zdo.GetInt(K("inn_voyage_pick", lane)) == 1;
        }

        /// <summary>
        /// Prefab name of the voyage's ship, which FindShip uses to scan for it.
        /// </summary>
        internal static string HullOf(SeaRoute.Record route, Caravan.Lane lane)
        {
            ZDO zdo = Zdo(route);
            return zdo != null ? zdo.GetString(K("inn_voyage_hull", lane)) : "";
        }

        /// <summary>
        /// True only for a ship whose token the last Tick found active. A token left on a ship
        /// after its voyage was cleared reads as unmarked.
        /// </summary>
        internal static bool Marked(ZDO ship)
        {
            if (ship == null || !ship.IsValid())
                return false;
            long token = ship.GetLong("inn_ship_voyage");
            return token != 0L && Active.ContainsKey(token);
        }

        internal static bool Marked(Ship ship)
        {
            return ship != null && ship.m_nview != null && ship.m_nview.IsValid() && Marked(ship.m_nview.GetZDO());
        }

        /// <summary>
        /// Stored hull speed (7 if unset), floored at 0.5 so travel times stay finite, then scaled
        /// by TestPace.
        /// </summary>
        private static float SpeedOf(ZDO zdo, Caravan.Lane lane)
        {
            return Mathf.Max(0.5f, zdo.GetFloat(K("inn_voyage_speed", lane), 7f)) * TestPace;
        }

        /// <summary>
        /// Seconds until the lane is home. While Outbound it sums the rest of the boarding minimum,
        /// the way out, the load wait and the whole way back. Example: Length 700, speed 7,
        /// progress 350, load 120 and no boarding give 0 + 50 + 120 + 100 = 270 s. Unloading adds
        /// what is left of the wait to the way back, and Returning is only the remaining distance.
        /// </summary>
        internal static double SecondsLeft(SeaRoute.Record route, Caravan.Lane lane)
        {
            ZDO zdo = Zdo(route);
            Phase phase = PhaseOf(route, lane);
            if (zdo == null || phase == Phase.None)
                return 0;
            Path path = PathFor(route, zdo, lane);
            float speed = SpeedOf(zdo, lane);
            float progress = Progress(zdo, lane, phase, path);
            switch (phase)
            {
                case Phase.Outbound:
                    return BoardingWait(zdo, lane) + (path.Length - progress) / speed + LoadingTime + path.Length / speed;
                case Phase.Unloading:
                    return Mathf.Max(0f, LoadingTime - zdo.GetFloat(K("inn_voyage_waited", lane))) + path.Length / speed;
                default:
                    return (path.Length - progress) / speed;
            }
        }

        /// <summary>
        /// Outbound only: boarding wait plus remaining distance over speed. Any other phase gives
        /// 0.
        /// </summary>
        internal static double SecondsToArrival(SeaRoute.Record route, Caravan.Lane lane)
        {
            ZDO zdo = Zdo(route);
            if (zdo == null || PhaseOf(route, lane) != Phase.Outbound)
                return 0;
            Path path = PathFor(route, zdo, lane);
            return BoardingWait(zdo, lane) + (path.Length - Progress(zdo, lane, Phase.Outbound, path)) / SpeedOf(zdo, lane);
        }

        /// <summary>
        /// Estimate for a voyage not yet started, using the route's own length rather than a lane
        /// path: out and back at the given speed plus one load wait. Example: length 1000, speed 5,
        /// pace 1 and load 120 give 400 + 120 = 520 s.
        /// </summary>
        internal static double RoundTrip(SeaRoute.Record route, float speed)
        {
            if (route == null)
                return 0;
            return 2.0 * route.Length / Mathf.Max(0.5f, speed * TestPace) + LoadingTime;
        }

        /// <summary>
        /// Distance covered in the current phase, read between clock steps. Unloading reports the
        /// full length and boarding reports 0. Otherwise the stored progress is extended by the
        /// seconds since inn_voyage_at times speed, only for gaps under 30 s, so an older timestamp
        /// adds nothing. The result is clamped to the path.
        /// </summary>
        private static float Progress(ZDO zdo, Caravan.Lane lane, Phase phase, Path path)
        {
            float progress = zdo.GetFloat(K("inn_voyage_progress", lane));
            if (phase == Phase.Unloading)
                return path.Length;
            if (IsBoarding(zdo, lane))
                return 0f;
            // A missing timestamp defaults to now, giving zero elapsed time.
            double elapsed = Now() - zdo.GetLong(K("inn_voyage_at", lane), (long)Now());
            if (elapsed > 0 && elapsed < 30)
                progress += (float)(elapsed * SpeedOf(zdo, lane));
            return Mathf.Clamp(progress, 0f, path.Length);
        }

        /// <summary>
        /// Network time in seconds, or 0 when there is no ZNet.
        /// </summary>
        private static double Now()
        {
            return ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : 0;
        }

        /// <summary>
        /// Builds the lane's path once per token and caches it. The path is the berth (flattened to
        /// y 0) when one was stored, then the route points, reversed for the End lane so the path
        /// always starts at the sender. Token 0 gives an uncached path, and a cached path keeps the
        /// route points it was built from.
        /// </summary>
        private static Path PathFor(SeaRoute.Record route, ZDO zdo, Caravan.Lane lane)
        {
            long token = zdo.GetLong(K("inn_voyage_ship", lane));
            Path cached;
            if (token != 0 && Paths.TryGetValue(token, out cached))
                return cached;
            Path path = new Path();
            Vector3 berth = zdo.GetVec3(K("inn_voyage_berth", lane), Vector3.zero);
            // A zero berth is treated as no berth.
            if (berth != Vector3.zero)
                path.Points.Add(new Vector3(berth.x, 0f, berth.z));
            if (lane == Caravan.Lane.End)
            {
                for (int i = route.Points.Count - 1; i >= 0; i--)
                    path.Points.Add(route.Points[i]);
            }
            else
            {
                path.Points.AddRange(route.Points);
            }
            // Along[0] stays 0; each later entry adds one segment's horizontal length.
            path.Along = new float[path.Points.Count];
            for (int i = 1; i < path.Points.Count; i++)
                path.Along[i] = path.Along[i - 1] + Utils.DistanceXZ(path.Points[i - 1], path.Points[i]);
            path.Length = path.Along[path.Points.Count - 1];
            if (token != 0)
                Paths[token] = path;
            return path;
        }

        /// <summary>
        /// Where a voyaging ship should be and which way it faces, derived from the route ZDO
        /// alone. Returns false when there is no voyage or the path has fewer than two points.
        /// Height is the water level (30 when ZoneSystem is absent) plus the draft noted at
        /// departure.
        /// </summary>
        internal static bool Pose(Voyage voyage, out Vector3 position, out Quaternion facing, out bool underSail)
        {
            position = Vector3.zero;
            facing = Quaternion.identity;
            underSail = false;
            ZDO zdo = Zdo(voyage.Route);
            if (zdo == null)
                return false;
            Phase phase = (Phase)zdo.GetInt(K("inn_voyage_phase", voyage.Lane));
            if (phase == Phase.None)
                return false;
            Path path = PathFor(voyage.Route, zdo, voyage.Lane);
            if (path.Points.Count < 2)
                return false;
            float draft = zdo.GetFloat(K("inn_voyage_draft", voyage.Lane));
            float level = ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f;
            // While boarding, the ship sits at its berth with its berth heading.
            if (IsBoarding(zdo, voyage.Lane))
            {
                Vector3 berth = zdo.GetVec3(K("inn_voyage_berth", voyage.Lane), path.Points[0]);
                float yaw = zdo.GetFloat(K("inn_voyage_berth_yaw", voyage.Lane), 0f);
                position = new Vector3(berth.x, level + draft, berth.z);
                facing = Quaternion.Euler(0f, yaw, 0f);
                return true;
            }
            // Returning progress counts from the far end, so the position is Length minus
            // progress. Unloading reports Length, so the ship sits at the far end.
            float progress = Progress(zdo, voyage.Lane, phase, path);
            bool returning = phase == Phase.Returning;
            float from = returning ? path.Length - progress : progress;
            Vector3 point = path.PointAt(from);
            // Heading looks 14 m further in the direction of travel. At the path's end that
            // difference vanishes, so the point 14 m behind is used instead.
            Vector3 ahead = path.PointAt(returning ? from - 14f : from + 14f) - point;
            ahead.y = 0;
            if (ahead.sqrMagnitude < 0.01f)
            {
                Vector3 behind = path.PointAt(returning ? from + 14f : from - 14f);
                ahead = point - behind;
                ahead.y = 0;
            }
            // In the last 0.5 m of the way home, the berth heading replaces the path heading so
            // the ship settles as it was moored. NaN marks that no heading is stored.
            if (phase == Phase.Returning && progress >= path.Length - 0.5f)
            {
                float yaw = zdo.GetFloat(K("inn_voyage_berth_yaw", voyage.Lane), float.NaN);
                if (!float.IsNaN(yaw))
                    ahead = Quaternion.Euler(0f, yaw, 0f) * Vector3.forward;
            }
            facing = ahead.sqrMagnitude > 0.0001f ? Quaternion.LookRotation(ahead.normalized) : Quaternion.identity;
            position = new Vector3(point.x, level + draft, point.z);
            // Under sail unless unloading or within 1 m of the end of the current leg.
            underSail = phase != Phase.Unloading && progress < path.Length - 1f;
            return true;
        }

        /// <summary>
        /// Token 0 is never found.
        /// </summary>
        internal static Voyage Find(long token)
        {
            Voyage voyage;
            return token != 0L && Active.TryGetValue(token, out voyage) ? voyage : null;
        }

        /// <summary>
        /// Ship ZDO for an active token, looked up with the hull name stored on its lane.
        /// </summary>
        internal static ZDO ShipZdo(long token)
        {
            Voyage voyage = Find(token);
            ZDO route = voyage != null ? Zdo(voyage.Route) : null;
            return route != null ? FindShip(token, route.GetString(K("inn_voyage_hull", voyage.Lane))) : null;
        }

        /// <summary>
        /// Like Marked, but also returns the voyage the ship belongs to.
        /// </summary>
        internal static bool TryGetVoyage(Ship ship, out Voyage voyage)
        {
            voyage = null;
            if (ship == null || ship.m_nview == null || !ship.m_nview.IsValid())
                return false;
            long token = ship.m_nview.GetZDO().GetLong("inn_ship_voyage");
            return token != 0L && Active.TryGetValue(token, out voyage);
        }

        /// <summary>
        /// Player-started departure from the local player's side. why starts as a retry key, which
        /// the caller sees when the route or ship ZDO cannot be taken; every other refusal sets its
        /// own key. Ownership of both ZDOs is taken before the lane is checked as free. Returns the
        /// goods Collect took from the stone's trade chest, which become the cargo, or null.
        /// </summary>
        internal static Dictionary<string, int> Send(SeaRoute.Record route, Frithstone from, Ship ship, out string why, string onward = "")
        {
            why = "$inn_sea_try_again";
            Player me = Player.m_localPlayer;
            if (route == null || from == null || ship == null || me == null || !SeaRoute.CanManage(me.GetPlayerID(), route))
            {
                why = "$inn_trade_route_not_yours";
                return null;
            }
            if (!Harbour.Free(ship))
            {
                why = "$inn_sea_no_ship";
                return null;
            }
            ZDO zdo = Zdo(route);
            if (zdo == null || !Ownership.TakeAbandoned(zdo) || !Ownership.Take(ship.m_nview))
                return null;
            // The lane follows from which end of the route the sending stone is.
            Caravan.Lane lane = LaneFor(route, from.PersistentId);
            if (PhaseOf(route, lane) != Phase.None)
            {
                why = "$inn_sea_already_out";
                return null;
            }
            // Crew are picked from the sending stone's people for this hull type; with none, the
            // ship does not sail.
            List<ZDO> crew = SeaCrew.Pick(FrithstoneRegistry.Find(from.PersistentId), Utils.GetPrefabName(ship.gameObject));
            if (crew.Count == 0)
            {
                why = "$inn_sea_no_crew";
                return null;
            }
            // A load is planned up to the hull's capacity and then taken from the trade chest;
            // either step may come back empty.
            Dictionary<string, int> cargo = Caravan.Load(from, Harbour.Capacity(ship));
            if (cargo.Count == 0)
            {
                why = "$inn_trade_caravan_nothing";
                return null;
            }
            Dictionary<string, int> sent = TradeGoods.Collect(cargo, TradeChest.Of(from), false);
            if (sent.Count == 0)
            {
                why = "$inn_trade_caravan_nothing";
                return null;
            }
            string hull = Utils.GetPrefabName(ship.gameObject);
            Vector3 berth = ship.transform.position;
            // Draft is measured now, while the hull floats at its berth, and reused for every
            // later pose.
            float draft = NoteDraft(ship);
            long token = Start(route, zdo, lane, ship.m_nview.GetZDO(), hull, berth, ship.transform.eulerAngles.y, draft,
                TradeGoods.Write(sent), onward, false, crew);
            Diagnostics.Log($"Innangard[sea]: {hull} left {SettlementName.Of(from)} on sea way {route.Id} in the {lane} lane " +
                $"with {TradeGoods.Total(sent)} goods (hold {Harbour.Slots(ship)} slots, capacity {Harbour.Capacity(ship)}), " +
                $"{PathFor(route, zdo, lane).Length:0}m to sail, draft {draft:0.00}, token {token}");
            return sent;
        }

        /// <summary>
        /// Draft is the hull's height over the water under it, falling back to the world water
        /// level when the liquid query reports -1000 or lower, clamped to [-3, 2]. Only the ship's
        /// owner writes it to the ship ZDO, and only when it changed by more than 0.05. The default
        /// of 99 makes the first note always differ.
        /// </summary>
        internal static float NoteDraft(Ship ship)
        {
            Vector3 position = ship.transform.position;
            float water = Floating.GetLiquidLevel(position, 1f, LiquidType.Water);
            float draft = Mathf.Clamp(position.y - (water > -1000f ? water : ZoneSystem.instance.m_waterLevel), -3f, 2f);
            ZDO zdo = ship.m_nview.GetZDO();
            if (ship.m_nview.IsOwner() && Mathf.Abs(zdo.GetFloat("inn_ship_draft", 99f) - draft) > 0.05f)
                zdo.Set("inn_ship_draft", draft);
            return draft;
        }

        /// <summary>
        /// Departure without a player, using a free ship near the sending stone. Empty cargo is
        /// refused unless pickup is set, since a pickup sails to fetch goods. On false, carried
        /// stays empty and left equals cargo. On true, left holds what did not fit, for the caller
        /// to send later.
        /// </summary>
        internal static bool Dispatch(SeaRoute.Record route, ZDOID from, string cargo, string onward, out string carried, out string left, bool pickup = false)
        {
            carried = "";
            left = cargo;
            ZDO zdo = Zdo(route);
            if (zdo == null || (string.IsNullOrEmpty(cargo) && !pickup))
                return false;
            Caravan.Lane lane = LaneFor(route, from);
            if (PhaseOf(route, lane) != Phase.None)
                return false;
            FrithstoneRegistry.Record stone = FrithstoneRegistry.Find(from);
            if (stone == null)
                return false;
            int freeSlots;
            string hull;
            // Harbour supplies the ship ZDO, its prefab name and its free hold slots.
            ZDO ship = Harbour.FreeShipZdo(stone.Position, out hull, out freeSlots);
            if (ship == null || !Ownership.TakeAbandoned(zdo) || !Ownership.TakeAbandoned(ship))
                return false;
            List<ZDO> crew = SeaCrew.Pick(stone, hull);
            if (crew.Count == 0)
                return false;
            Shipment.Split(cargo, freeSlots, out carried, out left);
            // Uses the draft the ship noted earlier, or -1 if it never noted one.
            float draft = ship.GetFloat("inn_ship_draft", -1f);
            long token = Start(route, zdo, lane, ship, hull, ship.GetPosition(), ship.GetRotation().eulerAngles.y, draft,
                carried, onward, pickup, crew);
            Diagnostics.Log($"Innangard[sea]: {hull} left {stone.Name} with {TradeGoods.Total(TradeGoods.Read(carried))} goods " +
                $"passing through on sea way {route.Id} ({lane} lane), onward '{onward}', token {token}");
            return true;
        }

        /// <summary>
        /// Writes every per-lane key of a new voyage, Outbound at progress 0, and tags the ship ZDO
        /// with a fresh token. It seeds ShipIds and Active so FindShip and Marked work before the
        /// next Tick, then boards the crew and opens boarding. Both callers have already taken the
        /// route ZDO and found the lane free.
        /// </summary>
        private static long Start(SeaRoute.Record route, ZDO zdo, Caravan.Lane lane, ZDO ship, string hull,
            Vector3 berth, float berthYaw, float draft, string cargo, string onward, bool pickup = false, List<ZDO> crew = null)
        {
            long token = NewToken();
            zdo.Set(K("inn_voyage_pick", lane), pickup ? 1 : 0);
            zdo.Set(K("inn_voyage_phase", lane), (int)Phase.Outbound);
            zdo.Set(K("inn_voyage_progress", lane), 0f);
            zdo.Set(K("inn_voyage_at", lane), (long)Now());
            zdo.Set(K("inn_voyage_cargo", lane), cargo);
            zdo.Set(K("inn_voyage_waited", lane), 0f);
            zdo.Set(K("inn_voyage_ship", lane), token);
            zdo.Set(K("inn_voyage_hull", lane), hull);
            zdo.Set(K("inn_voyage_berth", lane), berth);
            zdo.Set(K("inn_voyage_berth_yaw", lane), berthYaw);
            zdo.Set(K("inn_voyage_draft", lane), draft);
            // Speed is fixed per voyage from the hull type at departure.
            zdo.Set(K("inn_voyage_speed", lane), Harbour.SpeedOf(hull));
            zdo.Set(K("inn_voyage_onward", lane), onward ?? "");
            ship.Set("inn_ship_voyage", token);
            ShipIds[token] = ship.m_uid;
            Active[token] = new Voyage { Route = route, Lane = lane, Token = token };
            // The destination is the stone at the other lane's sending end, which is this voyage's
            // far end.
            string destination = FrithstoneRegistry.NameOf(SentBy(route, Caravan.Other(lane)));
            SeaCrew.Board(crew, route, lane, token, destination);
            BeginBoarding(route, zdo, lane, ship, hull, token, crew, destination);
            return token;
        }

        /// <summary>
        /// Opens a boarding wait by storing its start time, or stores 0 so the ship sails at once.
        /// The rest builds a log of where each crew member has to walk, then announces the
        /// departure to players near the berth.
        /// </summary>
        private static void BeginBoarding(SeaRoute.Record route, ZDO zdo, Caravan.Lane lane, ZDO ship, string hull,
            long token, List<ZDO> crew, string destination)
        {
            Vector3 berth = ship.GetPosition();
            // The boarding window opens only while the hull is loaded here and somebody is near it.
            if (ZNetScene.instance == null || ZNetScene.instance.FindInstance(ship) == null || !Seen(berth, BoardingSeenWithin))
            {
                zdo.Set(K("inn_voyage_boarding", lane), 0L);
                return;
            }
            // Adding the token to BoardingHere marks this boarding as started in this session;
            // StillBoarding ends any boarding that lacks it.
            zdo.Set(K("inn_voyage_boarding", lane), (long)Now());
            SameSession();
            BoardingHere.Add(token);
            ZNetView shipView = ZNetScene.instance.FindInstance(ship);
            Ship shipComponent = shipView != null ? shipView.GetComponent<Ship>() : null;
            FrithstoneRegistry.Record sender = FrithstoneRegistry.Find(SentBy(route, lane));
            SeaCrew.Footholds footholds = SeaCrew.SpotsFor(token, shipComponent, sender != null ? sender.Position : Vector3.zero);
            string walk = footholds.Spots.Count == 0
                ? "nowhere - " + footholds.How + ", so put aboard"
                : (footholds.Close ? $"to the landing at {footholds.Spots[0].x:0},{footholds.Spots[0].z:0} beside the hull" :
                    $"to the shore at {footholds.Spots[0].x:0},{footholds.Spots[0].z:0}, {footholds.FromHull:0}m from the hull") + ", " + footholds.How;
            List<string> who = new List<string>();
            if (crew != null)
                for (int i = 0; i < crew.Count; i++)
                {
                    ZDO member = crew[i];
                    bool here = ZNetScene.instance.FindInstance(member.m_uid) != null;
                    // Crew are spread over the footholds in turn (member i takes spot i mod
                    // count). With no footholds, the distance is measured to the berth.
                    Vector3 spot = footholds.Spots.Count > 0 ? footholds.Spots[i % footholds.Spots.Count] : berth;
                    who.Add($"{member.GetString("inn_name", "?")} {Utils.DistanceXZ(member.GetPosition(), spot):0}m" + (here ? "" : " (not built here, put aboard)"));
                }
            Diagnostics.Log($"Innangard[sea]: boarding begun - {hull} at {FrithstoneRegistry.NameOf(SentBy(route, lane))} " +
                $"for {destination} (token {token}) waits {BoardingAtLeast:0}-{BoardingAtMost:0}s; " +
                $"walks {walk}: {string.Join(", ", who)}");
            if (Localization.instance != null)
                Player.MessageAllInRange(berth, BoardingSeenWithin, MessageHud.MessageType.Center,
                    string.Format(Localization.instance.Localize("$inn_sea_boarding_message"), destination));
        }

        /// <summary>
        /// Boarding is a nonzero start time on the lane; 0 means not boarding.
        /// </summary>
        private static bool IsBoarding(ZDO zdo, Caravan.Lane lane)
        {
            return zdo != null && zdo.GetLong(K("inn_voyage_boarding", lane)) != 0L;
        }

        internal static bool IsBoarding(long token)
        {
            Voyage voyage = Find(token);
            return voyage != null && IsBoarding(Zdo(voyage.Route), voyage.Lane);
        }

        /// <summary>
        /// Only the 40 s minimum counts toward time estimates, so 15 s in gives 25 s; the 150 s cap
        /// is not assumed.
        /// </summary>
        private static double BoardingWait(ZDO zdo, Caravan.Lane lane)
        {
            long began = zdo != null ? zdo.GetLong(K("inn_voyage_boarding", lane)) : 0L;
            return began != 0L ? Math.Max(0, BoardingAtLeast - (Now() - began)) : 0;
        }

        /// <summary>
        /// Boarding status for display. The deadline is BoardingAtMost while anyone is still ashore
        /// and BoardingAtLeast once all are aboard. Example: 30 s in with 2 of 3 aboard leaves 120
        /// s, and with 3 of 3 it leaves 10 s. Returns false when not boarding or not Outbound.
        /// </summary>
        internal static bool Boarding(SeaRoute.Record route, Caravan.Lane lane, out double secondsLeft, out int aboard, out int crew)
        {
            secondsLeft = 0;
            aboard = 0;
            crew = 0;
            ZDO zdo = Zdo(route);
            long began = zdo != null ? zdo.GetLong(K("inn_voyage_boarding", lane)) : 0L;
            if (began == 0L || PhaseOf(route, lane) != Phase.Outbound)
                return false;
            List<ZDO> people = SeaCrew.Of(zdo.GetLong(K("inn_voyage_ship", lane)));
            crew = people.Count;
            aboard = SeaCrew.AboardCount(people);
            double elapsed = Now() - began;
            secondsLeft = Math.Max(0, (aboard < crew ? BoardingAtMost : BoardingAtLeast) - elapsed);
            return true;
        }

        /// <summary>
        /// Localized boarding line, or an empty string when there is nothing to show or no
        /// localization.
        /// </summary>
        internal static string BoardingLine(SeaRoute.Record route, Caravan.Lane lane)
        {
            double left;
            int aboard;
            int crew;
            if (Localization.instance == null || !Boarding(route, lane, out left, out aboard, out crew))
                return "";
            return string.Format(Localization.instance.Localize("$inn_sea_boarding"), Harbour.NameOf(HullOf(route, lane)), aboard, crew, Spell(left));
        }

        /// <summary>
        /// Rounds up to whole seconds and never goes below 0. Under a minute it shows seconds;
        /// otherwise it shows minutes and seconds, so 125 s becomes 2 and 5.
        /// </summary>
        private static string Spell(double seconds)
        {
            int whole = Mathf.Max(0, Mathf.CeilToInt((float)seconds));
            return whole < 60 ? string.Format(Localization.instance.Localize("$inn_time_s"), whole)
                : string.Format(Localization.instance.Localize("$inn_time_ms"), whole / 60, whole % 60);
        }

        /// <summary>
        /// True if any local player is in range, or, on the server, any connected peer's reference
        /// position is. Distance is horizontal only.
        /// </summary>
        private static bool Seen(Vector3 at, float within)
        {
            foreach (Player player in Player.GetAllPlayers())
                if (player != null && Utils.DistanceXZ(player.transform.position, at) <= within)
                    return true;
            if (ZNet.instance != null && ZNet.instance.IsServer())
                foreach (ZNetPeer peer in ZNet.instance.GetConnectedPeers())
                    if (peer != null && Utils.DistanceXZ(peer.m_refPos, at) <= within)
                        return true;
            return false;
        }

        /// <summary>
        /// Decides on each Tick whether boarding goes on; true means keep waiting. The reasons are
        /// tried in order, and the first that applies ends it: boarding not begun in this session,
        /// ship ZDO not found, nobody within 310 m, hull not loaded here with no peers connected,
        /// 150 s passed, or 40 s passed with everyone aboard. Ending resets the clock and progress
        /// to 0, so sailing starts from the berth now.
        /// </summary>
        private static bool StillBoarding(SeaRoute.Record route, ZDO zdo, Caravan.Lane lane, long token, ZDO ship)
        {
            long began = zdo.GetLong(K("inn_voyage_boarding", lane));
            if (began == 0L)
                return false;
            double elapsed = Now() - began;
            List<ZDO> crew = SeaCrew.Of(token);
            int aboard = SeaCrew.AboardCount(crew);
            string stillBoarding = !BoardingHere.Contains(token) ? "it was found boarding after a load or a hand-over"
                : ship == null ? "its hull is not to be found"
                : !Seen(ship.GetPosition(), BoardingLostBeyond) ? "nobody is near enough to see it any more"
                : ZNetScene.instance != null && ZNetScene.instance.FindInstance(ship) == null
                    && (ZNet.instance == null || ZNet.instance.GetConnectedPeers().Count == 0) ? "nobody has its hull loaded any more"
                : elapsed >= BoardingAtMost ? $"{BoardingAtMost:0}s are up"
                : elapsed >= BoardingAtLeast && aboard >= crew.Count ? "the crew are aboard" : null;
            if (stillBoarding == null)
                return true;
            List<string> ashore = new List<string>();
            int walked = 0;
            foreach (ZDO member in crew)
            {
                // Flag 1 counts as walked aboard and 0 as ashore. Any other value is in neither
                // count, and the log treats aboard minus walked as put aboard.
                int aboardFlag = member.GetInt("inn_crew_aboard");
                if (aboardFlag == 1)
                    walked++;
                else if (aboardFlag == 0)
                    ashore.Add(member.GetString("inn_name", "?"));
            }
            string story = SeaCrew.Story(token, crew, began, null);
            // Clearing the start time is what ends boarding for IsBoarding, Progress and Pose.
            zdo.Set(K("inn_voyage_boarding", lane), 0L);
            zdo.Set(K("inn_voyage_at", lane), (long)Now());
            zdo.Set(K("inn_voyage_progress", lane), 0f);
            BoardingHere.Remove(token);
            Diagnostics.Log($"Innangard[sea]: cast off from {FrithstoneRegistry.NameOf(SentBy(route, lane))} on sea way {route.Id} " +
                $"({lane} lane, token {token}) after {elapsed:0}s - {stillBoarding}; {walked} of {crew.Count} walked aboard, " +
                $"{aboard - walked} were put aboard, {ashore.Count} still ashore: {story}");
            return false;
        }

        /// <summary>
        /// Recall during boarding: releases the crew, ends boarding and hands the load back to the
        /// sender. If the hand-over cannot finish yet, the lane becomes Returning at full progress.
        /// Pose places that at the berth, and RunClock turns it into ComeHome on its next step,
        /// which retries the hand-over. Otherwise the lane is cleared at once.
        /// </summary>
        private static void CancelBoarding(SeaRoute.Record route, ZDO zdo, Caravan.Lane lane)
        {
            long token = zdo.GetLong(K("inn_voyage_ship", lane));
            ZDOID sender = SentBy(route, lane);
            string cargo = zdo.GetString(K("inn_voyage_cargo", lane));
            ZDO ship = FindShip(token, zdo.GetString(K("inn_voyage_hull", lane)));
            ZNetView shipView = ship != null && ZNetScene.instance != null ? ZNetScene.instance.FindInstance(ship) : null;
            SeaCrew.Release(token, "the ship was called back before it sailed", shipView != null ? shipView.GetComponent<Ship>() : null);
            BoardingHere.Remove(token);
            zdo.Set(K("inn_voyage_boarding", lane), 0L);
            if (!HandOver(sender, cargo, false, token, $"sea way {route.Id} {lane} lane, called back while boarding"))
            {
                Path path = PathFor(route, zdo, lane);
                zdo.Set(K("inn_voyage_phase", lane), (int)Phase.Returning);
                zdo.Set(K("inn_voyage_progress", lane), path.Length);
                zdo.Set(K("inn_voyage_at", lane), (long)Now());
                Diagnostics.Log($"Innangard[sea]: the {lane}-lane ship on sea way {route.Id} was called back while boarding; " +
                    $"it stays at its berth with its load until {FrithstoneRegistry.NameOf(sender)}'s stone can take it");
                return;
            }
            Diagnostics.Log($"Innangard[sea]: the {lane}-lane ship on sea way {route.Id} was called back while boarding; " +
                (string.IsNullOrEmpty(cargo) ? "it had nothing aboard" : "its load went back to " + FrithstoneRegistry.NameOf(sender) + "'s trade chest"));
            Clear(zdo, lane);
        }

        /// <summary>
        /// Random 64-bit id from two 32-bit draws: the high one shifted up, the low one taken
        /// unsigned. A 0 is redrawn, since 0 means no voyage throughout this class.
        /// </summary>
        private static long NewToken()
        {
            long token = 0;
            while (token == 0)
                token = ((long)UnityEngine.Random.Range(int.MinValue, int.MaxValue) << 32) ^ (uint)UnityEngine.Random.Range(int.MinValue, int.MaxValue);
            return token;
        }

        /// <summary>
        /// Turns an outbound ship back from where it is; a lane that is still boarding is cancelled
        /// instead. Returning progress is measured from the far end, so a ship pivot metres out
        /// gets Length minus pivot. Example: Length 500 and 200 m out give returning progress 300,
        /// which Pose maps back to 200 m from the berth.
        /// </summary>
        internal static bool Recall(SeaRoute.Record route, Caravan.Lane lane, long requesterId)
        {
            if (!SeaRoute.CanManage(requesterId, route))
                return false;
            ZDO zdo = Zdo(route);
            if (zdo == null || PhaseOf(route, lane) != Phase.Outbound || !Ownership.TakeAbandoned(zdo))
                return false;
            if (IsBoarding(zdo, lane))
            {
                CancelBoarding(route, zdo, lane);
                return true;
            }
            Path path = PathFor(route, zdo, lane);
            // Progress includes the distance estimated since the last clock step, so the turn
            // happens where the ship is drawn.
            float pivot = Progress(zdo, lane, Phase.Outbound, path);
            zdo.Set(K("inn_voyage_phase", lane), (int)Phase.Returning);
            zdo.Set(K("inn_voyage_progress", lane), Mathf.Max(0f, path.Length - pivot));
            zdo.Set(K("inn_voyage_at", lane), (long)Now());
            Diagnostics.Log($"Innangard[sea]: the {lane}-lane ship on sea way {route.Id} was called back {pivot:0}m out");
            return true;
        }

        /// <summary>
        /// Once per BetweenTicks: keeps the session and RPCs current, rebuilds Active from every
        /// route ZDO, advances each busy lane, then drops path and missing-ship records for tokens
        /// no longer active. Active is rebuilt on every peer, owner or not, so Marked, Find and
        /// RPC_HandBack also see voyages run elsewhere.
        /// </summary>
        internal static void Tick()
        {
            if (Time.time < _nextTick || ZDOMan.instance == null || ZNet.instance == null)
                return;
            _nextTick = Time.time + BetweenTicks;
            SameSession();
            RegisterRpcs();
            Active.Clear();
            foreach (SeaRoute.Record route in SeaRoute.All())
            {
                ZDO zdo = Zdo(route);
                if (zdo == null)
                    continue;
                foreach (Caravan.Lane lane in Caravan.Lanes)
                {
                    if (zdo.GetInt(K("inn_voyage_phase", lane)) == (int)Phase.None)
                        continue;
                    long token = zdo.GetLong(K("inn_voyage_ship", lane));
                    Voyage voyage = new Voyage { Route = route, Lane = lane, Token = token };
                    // A lane with token 0 still advances but is not listed in Active.
                    if (token != 0L)
                        Active[token] = voyage;
                    Advance(route, zdo, lane, voyage);
                }
            }
            // Pruning runs only when Paths holds more entries than Active, so at least one of its
            // tokens is no longer active.
            if (Paths.Count > Active.Count)
            {
                List<long> unfinished = new List<long>();
                foreach (long token in Paths.Keys)
                    if (!Active.ContainsKey(token))
                        unfinished.Add(token);
                foreach (long token in unfinished)
                {
                    Paths.Remove(token);
                    MissingSince.Remove(token);
                }
            }
        }

        /// <summary>
        /// Only the peer that owns or takes over the route ZDO wrecks, boards, runs the clock and
        /// carries crew; any peer may still move an unloaded ship ZDO to its pose. A ship missing
        /// for LostAfter on the server wrecks the voyage. While boarding, the timestamp is kept at
        /// now so no sailing time accrues. Once RunClock clears the lane, nothing more runs for it.
        /// </summary>
        private static void Advance(SeaRoute.Record route, ZDO zdo, Caravan.Lane lane, Voyage voyage)
        {
            ZDO ship = FindShip(voyage.Token, zdo.GetString(K("inn_voyage_hull", lane)));
            if (Ownership.TakeAbandoned(zdo))
            {
                if (ship == null && Lost(voyage.Token))
                {
                    Wreck(route, zdo, lane);
                    return;
                }
                if (StillBoarding(route, zdo, lane, voyage.Token, ship))
                {
                    zdo.Set(K("inn_voyage_at", lane), (long)Now());
                }
                else
                {
                    RunClock(route, zdo, lane, ship);
                    if (zdo.GetInt(K("inn_voyage_phase", lane)) == (int)Phase.None)
                        return;
                }
                SeaCrew.Carry(voyage.Token, ship);
            }
            if (ship != null)
                PlaceUnloadedShip(ship, voyage);
        }

        /// <summary>
        /// Applies the whole seconds since inn_voyage_at and moves the timestamp to now. Unloading
        /// adds them to waited until LoadingTime, then turns for home at progress 0. Outbound and
        /// Returning add elapsed times speed to progress, and reaching the path's length calls
        /// Arrive or ComeHome. Example: progress 680 of 700 at speed 7 with 3 s elapsed gives 701,
        /// so progress is set to 700 and the next stage runs.
        /// </summary>
        private static void RunClock(SeaRoute.Record route, ZDO zdo, Caravan.Lane lane, ZDO ship)
        {
            Phase phase = (Phase)zdo.GetInt(K("inn_voyage_phase", lane));
            long now = (long)Now();
            long at = zdo.GetLong(K("inn_voyage_at", lane), now);
            double elapsed = now - at;
            // A timestamp at or ahead of now adds nothing and is only reset.
            if (elapsed <= 0)
            {
                zdo.Set(K("inn_voyage_at", lane), now);
                return;
            }
            zdo.Set(K("inn_voyage_at", lane), now);
            if (phase == Phase.Unloading)
            {
                float waited = zdo.GetFloat(K("inn_voyage_waited", lane)) + (float)elapsed;
                if (waited < LoadingTime)
                {
                    zdo.Set(K("inn_voyage_waited", lane), waited);
                    return;
                }
                zdo.Set(K("inn_voyage_waited", lane), 0f);
                zdo.Set(K("inn_voyage_phase", lane), (int)Phase.Returning);
                zdo.Set(K("inn_voyage_progress", lane), 0f);
                Diagnostics.Log($"Innangard[sea]: sea way {route.Id} {lane} lane unloaded and set sail for home");
                return;
            }
            Path path = PathFor(route, zdo, lane);
            float travelled = zdo.GetFloat(K("inn_voyage_progress", lane)) + (float)(elapsed * SpeedOf(zdo, lane));
            if (travelled < path.Length)
            {
                zdo.Set(K("inn_voyage_progress", lane), travelled);
                return;
            }
            // Progress stays at Length if ComeHome must wait, so each later step calls ComeHome
            // again.
            zdo.Set(K("inn_voyage_progress", lane), path.Length);
            if (phase == Phase.Outbound)
                Arrive(route, zdo, lane);
            else
                ComeHome(route, zdo, lane, ship);
        }

        /// <summary>
        /// At the far end, where "other" and "sender" are the destination stone. A pickup voyage
        /// calls there through OutpostShip, and its cargo becomes what OutpostShip returns, with
        /// capacity set at the hull's slots times 30. Otherwise the load goes to the destination's
        /// onward queue or its incoming list, joined with ";", and the cargo is emptied. If the
        /// destination is missing or cannot be taken, the cargo stays aboard for ComeHome to hand
        /// back. Every branch ends in Unloading with the wait reset.
        /// </summary>
        private static void Arrive(SeaRoute.Record route, ZDO zdo, Caravan.Lane lane)
        {
            ZDOID other = SentBy(route, Caravan.Other(lane));
            string cargo = zdo.GetString(K("inn_voyage_cargo", lane));
            ZDO sender = other == ZDOID.None ? null : ZDOMan.instance.GetZDO(other);
            string onward = zdo.GetString(K("inn_voyage_onward", lane));
            if (sender != null && sender.IsValid() && zdo.GetInt(K("inn_voyage_pick", lane)) == 1 && Ownership.TakeAbandoned(sender))
            {
                int capacity = Harbour.SlotsOf(zdo.GetString(K("inn_voyage_hull", lane))) * 30;
                zdo.Set(K("inn_voyage_cargo", lane), OutpostShip.CallAt(other, sender, cargo, capacity, 0f));
                zdo.Set(K("inn_voyage_phase", lane), (int)Phase.Unloading);
                zdo.Set(K("inn_voyage_waited", lane), 0f);
                return;
            }
            if (sender != null && sender.IsValid() && Ownership.TakeAbandoned(sender))
            {
                if (onward.Length > 0)
                    Shipment.Enqueue(sender, onward, cargo);
                else
                {
                    string incoming = sender.GetString("inn_settlement_incoming");
                    sender.Set("inn_settlement_incoming", string.IsNullOrEmpty(incoming) ? cargo : incoming + ";" + cargo);
                }
                zdo.Set(K("inn_voyage_cargo", lane), "");
                Diagnostics.Log($"Innangard[sea]: sea way {route.Id} {lane} lane came into {FrithstoneRegistry.NameOf(other)} " +
                    $"and handed over {TradeGoods.Total(TradeGoods.Read(cargo))} goods");
            }
            else
            {
                Diagnostics.Log($"Innangard[sea]: sea way {route.Id} {lane} lane could not hand its load to " +
                    $"settlement {other}; bringing it home");
            }
            zdo.Set(K("inn_voyage_phase", lane), (int)Phase.Unloading);
            zdo.Set(K("inn_voyage_waited", lane), 0f);
        }

        /// <summary>
        /// Hands the load to the sender's stone first and stops if that has to wait, leaving the
        /// lane to retry. It then disbands the crew near the home stone, passing the Ship component
        /// only when the hull is loaded here and someone is near. A hull not loaded here has its
        /// ZDO put back on its berth before the lane is cleared.
        /// </summary>
        private static void ComeHome(SeaRoute.Record route, ZDO zdo, Caravan.Lane lane, ZDO ship)
        {
            ZDOID sender = SentBy(route, lane);
            long token = zdo.GetLong(K("inn_voyage_ship", lane));
            string cargo = zdo.GetString(K("inn_voyage_cargo", lane));
            bool pickup = zdo.GetInt(K("inn_voyage_pick", lane)) == 1;
            string about = $"sea way {route.Id} {lane} lane, home";
            if (!HandOver(sender, cargo, pickup, token, about))
                return;
            Ship afloat = null;
            if (ship != null && ZNetScene.instance != null && Seen(ship.GetPosition(), BoardingSeenWithin))
            {
                ZNetView shipView = ZNetScene.instance.FindInstance(ship);
                afloat = shipView != null ? shipView.GetComponent<Ship>() : null;
            }
            SeaCrew.Disband(zdo.GetLong(K("inn_voyage_ship", lane)), HomeOf(sender, zdo, lane), afloat);
            if (ship != null && ZNetScene.instance != null && ZNetScene.instance.FindInstance(ship) == null && Ownership.TakeAbandoned(ship))
            {
                Vector3 berth = zdo.GetVec3(K("inn_voyage_berth", lane), Vector3.zero);
                if (berth != Vector3.zero)
                {
                    ship.SetPosition(berth);
                    ship.SetRotation(Quaternion.Euler(0f, zdo.GetFloat(K("inn_voyage_berth_yaw", lane)), 0f));
                }
            }
            Diagnostics.Log($"Innangard[sea]: sea way {route.Id} {lane} lane is home at {FrithstoneRegistry.NameOf(sender)}");
            Clear(zdo, lane);
        }

        /// <summary>
        /// The ship is gone: the same hand-back and crew disband as ComeHome, without moving any
        /// ship.
        /// </summary>
        private static void Wreck(SeaRoute.Record route, ZDO zdo, Caravan.Lane lane)
        {
            ZDOID sender = SentBy(route, lane);
            long token = zdo.GetLong(K("inn_voyage_ship", lane));
            string cargo = zdo.GetString(K("inn_voyage_cargo", lane));
            if (!HandOver(sender, cargo, false, token, $"sea way {route.Id} {lane} lane, ship lost"))
                return;
            SeaCrew.Disband(token, HomeOf(sender, zdo, lane));
            Diagnostics.Log($"Innangard[sea]: the ship on sea way {route.Id} {lane} lane is gone; " +
                (string.IsNullOrEmpty(cargo) ? "it had nothing aboard" : "its load went back to " + FrithstoneRegistry.NameOf(sender) + "'s trade chest"));
            Clear(zdo, lane);
        }

        /// <summary>
        /// The sending stone's position, else the stored berth, else zero.
        /// </summary>
        private static Vector3 HomeOf(ZDOID sender, ZDO route, Caravan.Lane lane)
        {
            FrithstoneRegistry.Record stone = FrithstoneRegistry.Find(sender);
            return stone != null ? stone.Position : route.GetVec3(K("inn_voyage_berth", lane), Vector3.zero);
        }

        /// <summary>
        /// A point 2.5 m along +x from the sending stone; false when the voyage or its stone is
        /// unknown.
        /// </summary>
        internal static bool Shore(Voyage voyage, out Vector3 point)
        {
            point = Vector3.zero;
            FrithstoneRegistry.Record town = voyage == null || voyage.Route == null ? null :
                FrithstoneRegistry.Find(SentBy(voyage.Route, voyage.Lane));
            if (town == null)
                return false;
            point = town.Position + new Vector3(2.5f, 0f, 0f);
            return true;
        }

        /// <summary>
        /// Seconds between repeated hand-back RPCs for one token.
        /// </summary>
        private const float HandOverEvery = 7f;
        /// <summary>
        /// Number of recent tokens a stone keeps in inn_sea_handed.
        /// </summary>
        private const int TokensRemembered = 16;

        /// <summary>
        /// Returns true when the load is settled and the caller may finish, or false to try again
        /// on a later tick. Empty cargo and a vanished settlement both count as settled, the latter
        /// with the goods logged as dropped. A reply recorded by RPC_HandBackDone settles it. A
        /// peer that can take the stone stores the load itself; otherwise it asks the owner by RPC
        /// at most every 7 s and logs the wait at most once per LostAfter.
        /// </summary>
        private static bool HandOver(ZDOID sender, string cargo, bool pickup, long token, string about)
        {
            if (string.IsNullOrEmpty(cargo))
                return true;
            ZDO zdo = sender == ZDOID.None || ZDOMan.instance == null ? null : ZDOMan.instance.GetZDO(sender);
            if (zdo == null || !zdo.IsValid())
            {
                Diagnostics.Log($"Innangard[sea]: {about}: settlement {sender} is gone; {TradeGoods.Total(TradeGoods.Read(cargo))} goods have nowhere to go");
                return true;
            }
            // Consuming the answer also drops its send and log records.
            if (HandOverAnswered.Remove(token))
            {
                HandOverSent.Remove(token);
                HandBackWaitSaid.Remove(token);
                return true;
            }
            if (Ownership.TakeAbandoned(zdo))
            {
                string stored = StoreAtHome(sender, zdo, cargo, pickup, token);
                // These records exist only if an earlier attempt had to wait, which is the case
                // the log line explains.
                if (HandBackWaitSaid.Remove(token) || HandOverSent.Remove(token))
                    Diagnostics.Log($"Innangard[sea]: {about}: {FrithstoneRegistry.NameOf(sender)}'s stone came to this peer; " +
                        $"the load that waited aboard is put away here ({stored})");
                return true;
            }
            long owner = zdo.GetOwner();
            bool firstTime = !HandOverSent.TryGetValue(token, out float lastSent);
            // No RPC goes out while the stone has no owner; the attempt simply repeats on a later
            // tick.
            if (owner != 0L && ZRoutedRpc.instance != null && (firstTime || Time.time - lastSent >= HandOverEvery))
            {
                RegisterRpcs();
                HandOverSent[token] = Time.time;
                ZRoutedRpc.instance.InvokeRoutedRPC(owner, HandBackRpc, sender, token, cargo, pickup);
                if (firstTime)
                    Diagnostics.Log($"Innangard[sea]: {about}: {FrithstoneRegistry.NameOf(sender)}'s stone is held by peer {owner}; " +
                        $"{TradeGoods.Total(TradeGoods.Read(cargo))} goods handed to that peer to put away (token {token})");
            }
            // The first wait is already told by the send log, so only later waits are logged here.
            if (!HandBackWaitSaid.TryGetValue(token, out float saidAt) || Time.time >= saidAt)
            {
                HandBackWaitSaid[token] = Time.time + LostAfter;
                if (!firstTime)
                    Diagnostics.Log($"Innangard[sea]: {about}: {TradeGoods.Total(TradeGoods.Read(cargo))} goods wait aboard - " +
                        $"no answer yet from the peer holding {FrithstoneRegistry.NameOf(sender)}'s stone (peer {owner}); " +
                        $"asked again every {HandOverEvery:0}s");
            }
            return false;
        }

        /// <summary>
        /// Puts a ship's load away at its home settlement, once per voyage token. A pickup's load is first
        /// unloaded for the sender; what remains is added to the settlement's returned goods.
        /// </summary>
        private static string StoreAtHome(ZDOID sender, ZDO home, string cargo, bool pickup, long token)
        {
            string kept = home.GetString("inn_sea_handed");
            string marker = token.ToString(CultureInfo.InvariantCulture);
            // inn_sea_handed is a comma list of tokens already stored at this stone; a listed
            // token means an earlier attempt, local or by RPC, already put this load away.
            List<string> handed = new List<string>(kept.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries));
            if (handed.Contains(marker))
                return "already put away";
            int before = TradeGoods.Total(TradeGoods.Read(cargo));
            string forHome = pickup ? OutpostShip.UnloadHome(sender, cargo, false) : cargo;
            if (!string.IsNullOrEmpty(forHome))
            {
                string returned = home.GetString("inn_settlement_returned");
                home.Set("inn_settlement_returned", string.IsNullOrEmpty(returned) ? forHome : returned + ";" + forHome);
            }
            handed.Add(marker);
            // Only the newest TokensRemembered tokens are kept, dropping the oldest first.
            while (handed.Count > TokensRemembered)
                handed.RemoveAt(0);
            home.Set("inn_sea_handed", string.Join(",", handed));
            int unloaded = TradeGoods.Total(TradeGoods.Read(forHome));
            // Counts split the result: with 30 goods before and 12 left for home, 18 went into the
            // chest and 12 to the returned list.
            return $"{before - unloaded} goods into the trade chest, {unloaded} to the returned pocket";
        }

        private const string HandBackRpc = "inn_SeaHandBack";
        private const string HandBackDoneRpc = "inn_SeaHandBackDone";
        /// <summary>
        /// The ZRoutedRpc instance the handlers were registered on. A different instance gets them
        /// registered again.
        /// </summary>
        private static ZRoutedRpc _rpcsFor;

        /// <summary>
        /// Registers the handlers when a game starts. Tick and HandOver also call RegisterRpcs in
        /// case the instance appears later or is replaced.
        /// </summary>
        [HarmonyPatch(typeof(Game), "Start")]
        private static class RpcRegistration
        {
            private static void Postfix()
            {
                RegisterRpcs();
            }
        }

        /// <summary>
        /// Registers both handlers once per ZRoutedRpc instance; it does nothing without an
        /// instance.
        /// </summary>
        internal static void RegisterRpcs()
        {
            if (ZRoutedRpc.instance == null || ReferenceEquals(_rpcsFor, ZRoutedRpc.instance))
                return;
            _rpcsFor = ZRoutedRpc.instance;
            ZRoutedRpc.instance.Register<ZDOID, long, string, bool>(HandBackRpc, RPC_HandBack);
            ZRoutedRpc.instance.Register<long, string>(HandBackDoneRpc, RPC_HandBackDone);
        }

        /// <summary>
        /// Runs on the peer that owns a settlement's stone: puts away a load that came home while another
        /// peer ran the voyage, then tells the asker. A load already recorded is not stored twice.
        /// </summary>
        private static void RPC_HandBack(long asker, ZDOID stoneId, long token, string cargo, bool pickup)
        {
            ZDO zdo = ZDOMan.instance != null ? ZDOMan.instance.GetZDO(stoneId) : null;
            // Only the current owner of the stone ZDO stores the load, and a zero token is
            // ignored.
            if (zdo == null || !zdo.IsValid() || !zdo.IsOwner() || token == 0L)
                return;
            Voyage voyage = Find(token);
            ZDO route = voyage != null ? Zdo(voyage.Route) : null;
            // The request must match a voyage this peer knows from its last Tick: the same sender
            // stone, an identical cargo string and, for a pickup, a pickup lane. Otherwise nothing
            // is stored or answered, and the asker keeps retrying.
            if (route == null || SentBy(voyage.Route, voyage.Lane) != stoneId
                || route.GetString(K("inn_voyage_cargo", voyage.Lane)) != (cargo ?? "")
                || (pickup && route.GetInt(K("inn_voyage_pick", voyage.Lane)) != 1))
                return;
            string stored = StoreAtHome(stoneId, zdo, cargo, pickup, token);
            Diagnostics.Log($"Innangard[sea]: put away a ship's load for peer {asker} at {FrithstoneRegistry.NameOf(stoneId)} (token {token}): {stored}");
            // When the asker is this peer, the answer is delivered directly instead of routed.
            if (asker == ZNet.GetUID())
                RPC_HandBackDone(asker, token, stored);
            else if (ZRoutedRpc.instance != null)
                ZRoutedRpc.instance.InvokeRoutedRPC(asker, HandBackDoneRpc, token, stored);
        }

        /// <summary>
        /// Accepts an answer only for a token this peer is still waiting on; HandOver consumes it
        /// on its next try.
        /// </summary>
        private static void RPC_HandBackDone(long owner, long token, string stored)
        {
            if (!HandOverSent.ContainsKey(token))
                return;
            HandOverAnswered.Add(token);
            Diagnostics.Log($"Innangard[sea]: peer {owner} put away the load of voyage {token}: {stored}");
        }

        /// <summary>
        /// Time.time of the last hand-back RPC sent for each token.
        /// </summary>
        private static readonly Dictionary<long, float> HandOverSent = new Dictionary<long, float>();
        /// <summary>
        /// Tokens whose owning peer confirmed that it stored the load.
        /// </summary>
        private static readonly HashSet<long> HandOverAnswered = new HashSet<long>();
        /// <summary>
        /// Time.time after which the next wait line for a token may be logged.
        /// </summary>
        private static readonly Dictionary<long, float> HandBackWaitSaid = new Dictionary<long, float>();

        /// <summary>
        /// Ends a lane by resetting its voyage keys and dropping the token from every in-memory
        /// table. Hull, berth, heading, draft, speed and timestamp keys are left in place and
        /// rewritten by the next Start. The ship ZDO keeps its inn_ship_voyage tag, but Marked
        /// ignores it once the token leaves Active.
        /// </summary>
        private static void Clear(ZDO zdo, Caravan.Lane lane)
        {
            long token = zdo.GetLong(K("inn_voyage_ship", lane));
            zdo.Set(K("inn_voyage_phase", lane), (int)Phase.None);
            zdo.Set(K("inn_voyage_onward", lane), "");
            zdo.Set(K("inn_voyage_pick", lane), 0);
            zdo.Set(K("inn_voyage_progress", lane), 0f);
            zdo.Set(K("inn_voyage_cargo", lane), "");
            zdo.Set(K("inn_voyage_waited", lane), 0f);
            zdo.Set(K("inn_voyage_ship", lane), 0L);
            zdo.Set(K("inn_voyage_boarding", lane), 0L);
            BoardingHere.Remove(token);
            Active.Remove(token);
            Paths.Remove(token);
            ShipIds.Remove(token);
            MissingSince.Remove(token);
            HandBackWaitSaid.Remove(token);
            HandOverSent.Remove(token);
            HandOverAnswered.Remove(token);
        }

        /// <summary>
        /// Finds the ship ZDO tagged with the token: first through the cached id, re-checked
        /// against the tag, then by scanning ZDOs of the hull prefab. Any success clears
        /// MissingSince. A failure stamps it only the first time, so Lost measures from the first
        /// miss.
        /// </summary>
        private static ZDO FindShip(long token, string hull)
        {
            if (token == 0L || ZDOMan.instance == null)
                return null;
            ZDOID id;
            if (ShipIds.TryGetValue(token, out id))
            {
                ZDO found = ZDOMan.instance.GetZDO(id);
                if (found != null && found.IsValid() && found.GetLong("inn_ship_voyage") == token)
                {
                    MissingSince.Remove(token);
                    return found;
                }
                ShipIds.Remove(token);
            }
            if (string.IsNullOrEmpty(hull))
                return null;
            foreach (ZDO candidate in ZdoScan.All(hull, 10f))
            {
                if (candidate != null && candidate.IsValid() && candidate.GetLong("inn_ship_voyage") == token)
                {
                    ShipIds[token] = candidate.m_uid;
                    MissingSince.Remove(token);
                    return candidate;
                }
            }
            if (!MissingSince.ContainsKey(token))
                MissingSince[token] = Time.time;
            return null;
        }

        /// <summary>
        /// Only the server declares a ship lost, after LostAfter seconds of misses with no find in
        /// between.
        /// </summary>
        private static bool Lost(long token)
        {
            float since;
            return ZNet.instance != null && ZNet.instance.IsServer() && MissingSince.TryGetValue(token, out since) && Time.time - since >= LostAfter;
        }

        /// <summary>
        /// When this peer has not loaded the hull, moves its ZDO along with the voyage so it
        /// appears in the right place once loaded. Moves under 2 m are skipped, so small
        /// differences cause no write.
        /// </summary>
        private static void PlaceUnloadedShip(ZDO ship, Voyage voyage)
        {
            if (ZNetScene.instance != null && ZNetScene.instance.FindInstance(ship) != null)
                return;
            Vector3 position;
            Quaternion facing;
            bool underSail;
            if (!Pose(voyage, out position, out facing, out underSail))
                return;
            if (Utils.DistanceXZ(ship.GetPosition(), position) < 2f || !Ownership.TakeAbandoned(ship))
                return;
            ship.SetPosition(position);
            ship.SetRotation(facing);
        }

        /// <summary>
        /// Time.time before which Tick returns without doing anything.
        /// </summary>
        private static float _nextTick;
    }
}
