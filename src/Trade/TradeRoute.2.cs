using System;
using System.Collections.Generic;
using UnityEngine;

namespace Innangard.Trade
{
    // Routes between settlements, and the phases they are built in.
    //
    // ─── Route data ──────────────────────────────────────────────
    //   inn_route_version     record version
    //   inn_route_from        ZDOID of the source settlement's stone
    //   inn_route_to          ZDOID of the destination stone
    //   inn_route_from_code   settlement code of the source
    //   inn_route_to_code     settlement code of the destination
    //   inn_route_from_pos    position of the source stone
    //   inn_route_to_pos      position of the destination stone
    //   inn_route_length      total length in metres
    //   inn_route_points      packed polyline: origin stone, then every other point
    //   inn_route_segments    one byte per stretch: 2-bit state | 6-bit deviation
    //   inn_route_created     world time seconds
    internal static class TradeRoute
    {
        internal enum Stretch
        {
            Unbuilt = 0,
            Built = 1,
            Strayed = 2,
            Paved = 3,
        }

        internal sealed class Record
        {
            internal ZDOID Id;
            internal ZDOID From;
            internal ZDOID To;
            // The settlements' codes: who these ends mean, whatever their stones
            // come to be.
            internal string FromCode;
            internal string ToCode;
            internal Vector3 FromWhere;
            internal Vector3 ToWhere;
            internal float Length;
            internal readonly List<Vector3> Points = new List<Vector3>();
            internal byte[] Segments = new byte[0];

            internal Stretch StateOf(int segment)
            {
                return segment < 0 || segment >= Segments.Length
                    ? Stretch.Unbuilt
                    : (Stretch)(Segments[segment] & 0x3);
            }

            internal float DeviationOf(int segment)
            {
                return segment < 0 || segment >= Segments.Length
                    ? 0f
                    : (Segments[segment] >> 2) * (MostDeviation / 63f);
            }

            internal bool Joins(ZDOID one, ZDOID other)
            {
                return (From == one && To == other) || (From == other && To == one);
            }
        }

        // Half-metre steps between packed points.
        private const float Quantum = 0.5f;

        // How far off the line one byte can say: 63 steps up to 16 m.
        private const float MostDeviation = 16f;

        // How close a stone must be to where a route's end was to stand for it.
        private const float SameStone = 8f;

        private static readonly List<Record> Cached = new List<Record>();

        // The sweep is refreshed on a timer rather than per frame.
        private static float _nextSweep;
        private const float BetweenSweeps = 15f;

        private static Record ReadRoute(ZDOMan manager, ZDO zdo, out bool moved)
        {
            moved = false;
            Record route = new Record
            {
                Id = zdo.m_uid,
                From = zdo.GetZDOID("inn_route_from"),
                To = zdo.GetZDOID("inn_route_to"),
                Length = zdo.GetFloat("inn_route_length", 0f),
                Segments = zdo.GetByteArray("inn_route_segments", null) ?? new byte[0]
            };
            Decode(zdo.GetByteArray("inn_route_points", null), route.Points);
            // Fewer than two points cannot make a line, so such a record is left out of the cache.
            if (route.From == ZDOID.None || route.To == ZDOID.None || route.Points.Count < 2) return null;

            // Where the ends stand now: by id, by code, or by position.
            route.FromCode = zdo.GetString("inn_route_from_code", string.Empty);
            route.ToCode = zdo.GetString("inn_route_to_code", string.Empty);
            route.FromWhere = zdo.GetVec3("inn_route_from_pos", Vector3.zero);
            route.ToWhere = zdo.GetVec3("inn_route_to_pos", Vector3.zero);

            ZDOID from = Standing(route.From, route.FromCode, route.FromWhere);
            ZDOID to = Standing(route.To, route.ToCode, route.ToWhere);
            if (from == ZDOID.None || to == ZDOID.None) return null;
            // Set when either end now resolves to a different stone than the one stored, so Tick
            // can write the new ids back.
            moved = from != route.From || to != route.To;
            route.From = from;
            route.To = to;
            return route;
        }

        private static readonly List<Record> Healed = new List<Record>();

        private static void Refresh()
        {
            if (Time.unscaledTime < _nextSweep || ZDOMan.instance == null) return;
            _nextSweep = Time.unscaledTime + BetweenSweeps;
            // With no stones known yet, every route would fail its lookup.
            if (FrithstoneRegistry.All().Count == 0) { Cached.Clear(); Healed.Clear(); return; }

            Cached.Clear();
            Healed.Clear();
            foreach (ZDO zdo in ZdoScan.All("Innangard_TradeRoute", BetweenSweeps))
            {
                bool moved;
                Record route = ReadRoute(ZDOMan.instance, zdo, out moved);
                if (route == null) continue;
                Cached.Add(route);
                // Its ends came back under other stones: the record is rewritten
                // on the next tidy.
                if (moved) Healed.Add(route);
            }
        }

        internal static List<Record> All()
        {
            Refresh();
            return Cached;
        }

        internal static void Invalidate()
        {
            // Zero makes the next All() sweep again at once rather than waiting out the 15 s.
            _nextSweep = 0f;
        }

        internal static Record ById(ZDOID id)
        {
            if (id == ZDOID.None) return null;
            foreach (Record route in All())
            {
                if (route.Id == id) return route;
            }
            return null;
        }

        internal static Record Between(ZDOID one, ZDOID other)
        {
            foreach (Record route in All())
            {
                if (route.Joins(one, other)) return route;
            }
            return null;
        }

        internal static List<Record> From(ZDOID settlement)
        {
            List<Record> routes = new List<Record>();
            foreach (Record route in All())
            {
                if (route.From == settlement || route.To == settlement) routes.Add(route);
            }
            return routes;
        }

        /// <summary>
        /// Where a settlement's end of a route is: its id if the id still names
        /// a stone, its code if it is the same settlement under another one,
        /// else the nearest living stone to where the end was.
        /// </summary>
        internal static ZDOID Standing(ZDOID id, string code, Vector3 where)
        {
            Vector3 at;
            long handle;
            if (id != ZDOID.None && FrithstoneRegistry.TryResolve(id, out at, out handle)) return id;

            ZDOID standing = SettlementCode.Standing(code);
            if (standing != ZDOID.None) return standing;

            // A zero position is taken as never recorded, so no nearby search is made from the
            // world origin.
            if (where == Vector3.zero) return ZDOID.None;
            ZDOID nearest = ZDOID.None;
            // Starting at SameStone means a stone more than 8 m from the remembered end is never
            // picked, and the closest within it wins.
            float best = SameStone;
            foreach (FrithstoneRegistry.Record record in FrithstoneRegistry.All())
            {
                float apart = Utils.DistanceXZ(record.Position, where);
                if (apart > best) continue;
                nearest = record.Id;
                best = apart;
            }
            return nearest;
        }
        private const float BetweenTidies = 30f;

        internal static void Tick()
        {
            // Tidies run on game time every 30 s and each begins with All(), so Healed reflects
            // the latest sweep.
            if (Time.time < _nextTidy || ZDOMan.instance == null) return;
            _nextTidy = Time.time + BetweenTidies;
            All();
            foreach (Record route in Healed)
            {
                ZDO zdo = ZDOMan.instance.GetZDO(route.Id);
                // TakeAbandoned, not Take.
                if (zdo == null || !zdo.IsValid() || !Ownership.TakeAbandoned(zdo)) continue;
                zdo.Set("inn_route_from", route.From);
                zdo.Set("inn_route_to", route.To);
                zdo.Set("inn_route_from_code", SettlementCode.Of(ZDOMan.instance.GetZDO(route.From)));
                zdo.Set("inn_route_to_code", SettlementCode.Of(ZDOMan.instance.GetZDO(route.To)));
                Diagnostics.Log($"Innangard[route]: route {route.Id} found its ends again " +
                    $"({route.From} and {route.To})");
            }
        }
        private static float _nextTidy;

        internal static bool Lay(ZDOID from, ZDOID to, Vector3 fromStone, Vector3 toStone, Vector3 at,
            List<Vector3> points, float length, int segments)
        {
            Player local = Player.m_localPlayer;
            if (ZNetScene.instance == null || points == null || points.Count < 2 || local == null
                || !RouteAccess.CanManageBoth(local.GetPlayerID(), from, to)) return false;

            // Between matches either direction, so a route from B to A also counts as existing.
            if (Between(from, to) != null)
            {
                Diagnostics.Log("Innangard[route]: a route between these two already exists");
                return false;
            }
            GameObject prefab = ZNetScene.instance.GetPrefab("Innangard_TradeRoute");
            if (prefab == null)
            {
                Diagnostics.Log("Innangard[route]: the route prefab is not registered");
                return false;
            }

            GameObject instance = UnityEngine.Object.Instantiate(prefab, at, Quaternion.identity);
            ZNetView view = instance == null ? null : instance.GetComponent<ZNetView>();
            if (view == null || !view.IsValid())
            {
                Diagnostics.Log("Innangard[route]: the route object came up without a view");
                return false;
            }

            ZDO zdo = view.GetZDO();
            zdo.Set("inn_route_version", 1);
            zdo.Set("inn_route_from", from);
            zdo.Set("inn_route_to", to);
            zdo.Set("inn_route_from_code", SettlementCode.Of(ZDOMan.instance.GetZDO(from)));
            zdo.Set("inn_route_to_code", SettlementCode.Of(ZDOMan.instance.GetZDO(to)));
            zdo.Set("inn_route_from_pos", fromStone);
            zdo.Set("inn_route_to_pos", toStone);
            zdo.Set("inn_route_points", Encode(points));
            zdo.Set("inn_route_length", length);
            // Every stretch starts as a zero byte, Unbuilt with no deviation; at least one byte is
            // always written.
            zdo.Set("inn_route_segments", new byte[Mathf.Max(1, segments)]);
            zdo.Set("inn_route_created", (long)(ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : 0d));
            Invalidate();
            Diagnostics.Log($"Innangard[route]: laid route {zdo.m_uid} length={length:0} points={points.Count} segments={segments}");
            return true;
        }

        /// <summary>Whether any stretch of a route is built or paved.</summary>
        internal static bool AnythingBuilt(Record route)
        {
            if (route == null) return false;
            for (int segment = 0; segment < route.Segments.Length; segment++)
            {
                Stretch state = route.StateOf(segment);
                if (state == Stretch.Built || state == Stretch.Paved) return true;
            }
            return false;
        }

        /// <summary>Gives a route up and destroys its record.</summary>
        internal static bool Forget(ZDOID routeId)
        {
            Player local = Player.m_localPlayer;
            Record route = ById(routeId);
            if (ZDOMan.instance == null || routeId == ZDOID.None || local == null
                || !RouteAccess.CanManageBoth(local.GetPlayerID(), route)) return false;

            // A loaded route is destroyed through its view; failing to take it gives up without
            // touching the record.
            if (ZNetScene.instance != null)
            {
                GameObject instance = ZNetScene.instance.FindInstance(routeId);
                ZNetView view = instance == null ? null : instance.GetComponent<ZNetView>();
                if (view != null && view.IsValid())
                {
                    if (!Ownership.Take(view)) return false;
                    view.Destroy();
                    Invalidate();
                    Diagnostics.Log($"Innangard[route]: gave up route {routeId}");
                    return true;
                }
            }

            ZDO zdo = ZDOMan.instance.GetZDO(routeId);
            if (zdo != null && zdo.IsValid() && Ownership.TakeAbandoned(zdo))
            {
                // Not loaded here: the record itself is destroyed.
                ZDOMan.instance.DestroyZDO(zdo);
                Invalidate();
                Diagnostics.Log($"Innangard[route]: gave up route {routeId} (nothing had built it)");
                return true;
            }
            return false;
        }

        /// <summary>
        /// Packs points into bytes: the origin stone first as float32 x,z, then
        /// every following point as int16 half-metre steps from the one before.
        /// </summary>
        internal static byte[] Encode(List<Vector3> points)
        {
            // The first point costs 8 bytes and every later one 4, so 3 points take 8 + 2 * 4 = 16
            // bytes. An empty list throws on points[0]; Lay only calls this with two or more.
            byte[] blob = new byte[8 + (points.Count - 1) * 4];
            float cx = points[0].x;
            float cz = points[0].z;
            Buffer.BlockCopy(BitConverter.GetBytes(cx), 0, blob, 0, 4);
            Buffer.BlockCopy(BitConverter.GetBytes(cz), 0, blob, 4, 4);

            int at = 8;
            for (int i = 1; i < points.Count; i++)
            {
                // One int16 step covers at most 32767 half-metres, about 16 km, between
                // neighbouring points; anything further is clamped and the rest of the line shifts
                // with it.
                short dx = (short)Mathf.Clamp(Mathf.Round((points[i].x - cx) / Quantum), short.MinValue, short.MaxValue);
                short dz = (short)Mathf.Clamp(Mathf.Round((points[i].z - cz) / Quantum), short.MinValue, short.MaxValue);
                // The running position advances by the rounded step, not the true point, so
                // rounding error never builds up: each point lands within a quarter metre of where
                // it was asked to be.
                cx += dx * Quantum;
                cz += dz * Quantum;
                Buffer.BlockCopy(BitConverter.GetBytes(dx), 0, blob, at, 2);
                Buffer.BlockCopy(BitConverter.GetBytes(dz), 0, blob, at + 2, 2);
                at += 4;
            }
            return blob;
        }

        internal static void Decode(byte[] blob, List<Vector3> into)
        {
            into.Clear();
            if (blob == null || blob.Length < 8) return;
            float x = BitConverter.ToSingle(blob, 0);
            float z = BitConverter.ToSingle(blob, 4);
            into.Add(new Vector3(x, 0f, z));
            // A trailing fragment shorter than four bytes is ignored. Heights are not kept, so
            // every decoded point has y = 0.
            for (int i = 8; i + 3 < blob.Length; i += 4)
            {
                x += BitConverter.ToInt16(blob, i) * Quantum;
                z += BitConverter.ToInt16(blob, i + 2) * Quantum;
                into.Add(new Vector3(x, 0f, z));
            }
        }
    }
}
