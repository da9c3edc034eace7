using System;
using System.Collections.Generic;
using UnityEngine;

namespace Innangard.Trade
{
    /// <summary>A trade route is a durable record in the world with an end at each of two
    /// named settlements.</summary>
    internal static class TradeRoute
    {
        /// <summary>
        /// Rebuilt from the world on each sweep and handed out as is, so a list a caller keeps is
        /// cleared and refilled under it by the next sweep.
        /// </summary>
        private static readonly List<Record> Cached = new();
        /// <summary>
        /// The routes in Cached whose ends resolved to different stones than the record holds; Tick
        /// writes those ends back.
        /// </summary>
        private static readonly List<Record> Healed = new();
        /// <summary>
        /// Never cleared, so each self-looped route is logged at most once while the game runs.
        /// </summary>
        private static readonly HashSet<ZDOID> SaidSelfLoop = new();

        /// <summary>
        /// Point steps are stored in half-unit counts, so one step can span at most 32767 * 0.5 =
        /// 16383.5 along x or z.
        /// </summary>
        private const float Quantum = 0.5f;
        /// <summary>
        /// The top six bits of a segment byte scale 0..63 onto 0..16, so 63 reads as 16 and 32 as
        /// about 8.13.
        /// </summary>
        private const float MostDeviation = 16f;

        internal sealed class Record
        {
            internal ZDOID Id;
            internal ZDOID From;
            internal ZDOID To;
            internal string FromCode;
            internal string ToCode;
            internal Vector3 FromWhere;
            internal Vector3 ToWhere;

            internal float Length;

            internal readonly List<Vector3> Points = new();
            internal byte[] Segments = Array.Empty<byte>();

            /// <summary>
            /// The low two bits hold the Stretch. An index past the array reads as Unbuilt, so a
            /// short or empty Segments array is simply unbuilt.
            /// </summary>
            internal Stretch StateOf(int segment) => segment >= 0 && segment < Segments.Length
                ? (Stretch)(Segments[segment] & 3)
                : Stretch.Unbuilt;

            /// <summary>
            /// For example, byte 130 is Strayed (130 &amp; 3 = 2) with a deviation of 32 * 16 / 63,
            /// about 8.13.
            /// </summary>
            internal float DeviationOf(int segment) => segment >= 0 && segment < Segments.Length
                ? (Segments[segment] >> 2) * (MostDeviation / 63f)
                : 0f;

            /// <summary>
            /// The direction does not matter: A to B and B to A count as the same pair.
            /// </summary>
            internal bool Joins(ZDOID one, ZDOID other) =>
                (From == one && To == other) || (From == other && To == one);
        }

        internal static List<Record> All()
        {
            Refresh();
            return Cached;
        }

        /// <summary>The next read is fresh: a route has just been laid or given up, and
        /// neither shows before the next sweep comes round.</summary>
        internal static void Invalidate() => _nextSweep = 0f;

        internal static Record ById(ZDOID id)
        {
            if (id == ZDOID.None) return null;
            foreach (var r in All()) if (r.Id == id) return r;
            return null;
        }

        /// <summary>The route that already joins these two, if there is one.</summary>
        internal static Record Between(ZDOID one, ZDOID other)
        {
            foreach (var r in All()) if (r.Joins(one, other)) return r;
            return null;
        }

        internal static List<Record> From(ZDOID settlement)
        {
            var list = new List<Record>();
            foreach (var r in All())
                if (r.From == settlement || r.To == settlement) list.Add(r);
            return list;
        }

        /// <summary>A route names its ends twice over, so that it does not fall idle when
        /// the stone it was anchored to is destroyed and the same settlement is charted
        /// again under a fresh stone: the stone wins while it stands, and otherwise the
        /// settlement is found by what it is called and what lies nearest.</summary>
        internal static ZDOID Standing(ZDOID id, string code, Vector3 where)
        {
            if (id != ZDOID.None && FrithstoneRegistry.TryResolve(id, out _, out _)) return id;

            var byName = SettlementCode.Standing(code);
            if (byName != ZDOID.None) return byName;
            // A zero position is taken as never recorded, so no nearest-stone search is made from
            // it.
            if (where == Vector3.zero) return ZDOID.None;

            var nearest = ZDOID.None;
            // The reach shrinks to each hit, so the closest stone within SameStone wins. A stone
            // at exactly 8 still counts, and of two at equal distance the later one wins.
            var reach = SameStone;
            foreach (var stone in FrithstoneRegistry.All())
            {
                var d = Utils.DistanceXZ(stone.Position, where);
                if (d > reach) continue;
                nearest = stone.Id;
                reach = d;
            }
            return nearest;
        }

        /// <summary>One stone at both ends: the sweep makes no route for it, and says so
        /// once.</summary>
        internal static void NoteSelfLoop(ZDOID route, ZDOID stone)
        {
            if (!SaidSelfLoop.Add(route)) return;
            Diagnostics.Log($"Innangard[route]: route {route} has both ends at settlement " +
                            $"{FrithstoneRegistry.NameOf(stone)}; its far end is gone, so it is not drawn until that settlement stands again");
        }

        /// <summary>Writes the ends the sweep found again back onto routes whose stones
        /// were replaced.</summary>
        private static float _nextTidy;
        private const float BetweenTidies = 30f;

        /// <summary>How far from a road's recorded end a stone may stand and still be taken
        /// as the one it runs to.</summary>
        private const float SameStone = 8f;

        internal static void Tick()
        {
            SharedRoads.Tick();

            // This uses scaled time, unlike the sweep, so tidies pause while the game's time scale
            // is zero.
            if (Time.time < _nextTidy || ZDOMan.instance == null) return;
            _nextTidy = Time.time + BetweenTidies;

            // Called only to refresh Healed.
            All();
            foreach (var r in Healed)
            {
                var z = ZDOMan.instance.GetZDO(r.Id);
                // A route whose record cannot be taken is skipped here. The next sweep finds it
                // healed again, and a later tidy retries it. Only the ends and codes are
                // rewritten; the stored positions stay as laid.
                if (z == null || !z.IsValid() || !Ownership.TakeAbandoned(z)) continue;
                z.Set("inn_route_from", r.From);
                z.Set("inn_route_to", r.To);
                z.Set("inn_route_from_code", SettlementCode.Of(ZDOMan.instance.GetZDO(r.From)));
                z.Set("inn_route_to_code", SettlementCode.Of(ZDOMan.instance.GetZDO(r.To)));
                Diagnostics.Log(
                    $"Innangard[route]: route {r.Id} found its ends again " +
                    $"({r.From} and {r.To})");
            }
        }

        /// <summary>Lays the road: one record holding its ends, their codes and places, its
        /// points and an unbuilt stretch for each segment.</summary>
        internal static bool Lay(ZDOID from, ZDOID to, Vector3 fromStone, Vector3 toStone,
                                  Vector3 at, List<Vector3> points, float length, int segments)
        {
            var player = Player.m_localPlayer;
            // Encode reads points[0], and the sweep drops any route with fewer than two points, so
            // fewer than two is refused here.
            if (ZNetScene.instance == null || points == null || points.Count < 2 || player == null ||
                !RouteAccess.CanManageBoth(player.GetPlayerID(), from, to))
                return false;

            // One route per pair of settlements, in either direction.
            if (Between(from, to) != null)
            {
                Diagnostics.Log("Innangard[route]: a route between these two already exists");
                return false;
            }

            var prefab = ZNetScene.instance.GetPrefab("Innangard_TradeRoute");
            if (prefab == null)
            {
                Diagnostics.Log("Innangard[route]: the route prefab is not registered");
                return false;
            }

            var go = UnityEngine.Object.Instantiate(prefab, at, Quaternion.identity);
            var nv = go != null ? go.GetComponent<ZNetView>() : null;
            if (nv == null || !nv.IsValid())
            {
                Diagnostics.Log("Innangard[route]: the route object came up without a view");
                return false;
            }

            var z = nv.GetZDO();
            z.Set("inn_route_version", 1);
            z.Set("inn_route_from", from);
            z.Set("inn_route_to", to);
            z.Set("inn_route_from_code", SettlementCode.Of(ZDOMan.instance.GetZDO(from)));
            z.Set("inn_route_to_code", SettlementCode.Of(ZDOMan.instance.GetZDO(to)));
            z.Set("inn_route_from_pos", fromStone);
            z.Set("inn_route_to_pos", toStone);
            z.Set("inn_route_points", Encode(points));
            z.Set("inn_route_length", length);
            // At least one byte, all zero, so even a segment count of zero or less yields one
            // Unbuilt stretch.
            z.Set("inn_route_segments", new byte[Mathf.Max(1, segments)]);
            z.Set("inn_route_created",
                  (long)(ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : 0.0));
            // Makes the next All() sweep again so the new route can show before the timer would
            // have run out.
            Invalidate();
            Diagnostics.Log(
                $"Innangard[route]: laid route {z.m_uid} length={length:0} points={points.Count} segments={segments}");
            return true;
        }

        /// <summary>Alters a route's shape in place: same ends, road shifted. What had been
        /// built along a length of it is carried to the points that now take its place, so
        /// shifting a road does not unbuild it.</summary>
        internal static bool Reline(Record route, List<Vector3> points, float length, int segments)
        {
            if (route == null || points == null || points.Count < 2 || ZDOMan.instance == null) return false;
            var z = ZDOMan.instance.GetZDO(route.Id);
            if (z == null || !z.IsValid() || !Ownership.Take(z)) return false;

            // Falls back to 16 when the setting is not bound.
            var seg = InnConfig.RouteSegmentLength != null
                      ? InnConfig.RouteSegmentLength.Value : MostDeviation;
            var next = new Record();
            next.Points.AddRange(points);

            // Each new segment is sampled at its midpoint. It takes the byte of the first built or
            // paved old segment whose midpoint lies within half a segment of it in XZ. With seg
            // 16, new segment 2 is sampled 40 along the road and inherits an old built segment
            // whose midpoint is within 8 of there. Unbuilt and strayed stretches are not carried;
            // those segments start again at 0.
            var carried = new byte[Mathf.Max(1, segments)];
            for (var i = 0; i < carried.Length; i++)
            {
                var at = CaravanCrew.At(next, (i + 0.5f) * seg);
                for (var j = 0; j < route.Segments.Length; j++)
                {
                    var state = route.StateOf(j);
                    if (state != Stretch.Built && state != Stretch.Paved) continue;
                    if (Utils.DistanceXZ(at, CaravanCrew.At(route, (j + 0.5f) * seg)) > seg * 0.5f) continue;
                    // The whole byte is copied, so the deviation travels with the state.
                    carried[i] = route.Segments[j];
                    break;
                }
            }

            z.Set("inn_route_points", Encode(points));
            z.Set("inn_route_length", length);
            z.Set("inn_route_segments", carried);
            Invalidate();
            Diagnostics.Log(
                $"Innangard[route]: relined route {z.m_uid} length={length:0} points={points.Count} segments={segments}");
            return true;
        }

        /// <summary>Whether either end lies in an Utangard settlement.</summary>
        internal static bool IsPath(Record route) =>
            route != null && (Utangard.Is(route.From) || Utangard.Is(route.To));

        /// <summary>Whether any stretch of the route is built or paved.</summary>
        internal static bool AnythingBuilt(Record route)
        {
            if (route == null) return false;
            for (var i = 0; i < route.Segments.Length; i++)
            {
                var state = route.StateOf(i);
                if (state == Stretch.Built || state == Stretch.Paved) return true;
            }
            return false;
        }

        /// <summary>Gives a route up, if the local player may manage both its ends: through
        /// its loaded object when there is one, otherwise through its record once it is
        /// nobody's.</summary>
        internal static bool Forget(ZDOID routeId)
        {
            var player = Player.m_localPlayer;
            var found = ById(routeId);
            if (ZDOMan.instance == null || routeId == ZDOID.None || player == null ||
                !RouteAccess.CanManageBoth(player.GetPlayerID(), found)) return false;

            // A loaded route goes through its view. If the view cannot be taken, this gives up
            // without falling back to the record.
            if (ZNetScene.instance != null)
            {
                var go = ZNetScene.instance.FindInstance(routeId);
                var nv = go != null ? go.GetComponent<ZNetView>() : null;
                if (nv != null && nv.IsValid())
                {
                    if (!Ownership.Take(nv)) return false;
                    nv.Destroy();
                    Invalidate();
                    Diagnostics.Log($"Innangard[route]: gave up route {routeId}");
                    return true;
                }
            }

            var z = ZDOMan.instance.GetZDO(routeId);
            // An unloaded record is destroyed only if nobody owns it.
            if (z != null && z.IsValid() && Ownership.TakeAbandoned(z))
            {
                ZDOMan.instance.DestroyZDO(z);
                Invalidate();
                Diagnostics.Log($"Innangard[route]: gave up route {routeId} (nothing had built it)");
                return true;
            }
            return false;
        }

        private static float _nextSweep;
        private const float BetweenSweeps = 15f;

        private static void Refresh()
        {
            // Unscaled time keeps sweeps going while the game's time scale is zero.
            if (Time.unscaledTime < _nextSweep || ZDOMan.instance == null) return;
            _nextSweep = Time.unscaledTime + BetweenSweeps;

            // With no stones registered, the cache is emptied without scanning.
            if (FrithstoneRegistry.All().Count == 0)
            {
                Cached.Clear();
                Healed.Clear();
                return;
            }

            Cached.Clear();
            Healed.Clear();

            foreach (var z in ZdoScan.All("Innangard_TradeRoute", BetweenSweeps))
            {
                var rec = new Record
                {
                    Id = z.m_uid,
                    From = z.GetZDOID("inn_route_from"),
                    To = z.GetZDOID("inn_route_to"),
                    Length = z.GetFloat("inn_route_length", 0f),
                    Segments = z.GetByteArray("inn_route_segments", null) ?? Array.Empty<byte>(),
                };
                Decode(z.GetByteArray("inn_route_points", null), rec.Points);
                // A route missing an end or with fewer than two points is left out, not deleted.
                if (rec.From == ZDOID.None || rec.To == ZDOID.None || rec.Points.Count < 2) continue;

                rec.FromCode = z.GetString("inn_route_from_code", string.Empty);
                rec.ToCode = z.GetString("inn_route_to_code", string.Empty);
                rec.FromWhere = z.GetVec3("inn_route_from_pos", Vector3.zero);
                rec.ToWhere = z.GetVec3("inn_route_to_pos", Vector3.zero);

                var from = Standing(rec.From, rec.FromCode, rec.FromWhere);
                var to = Standing(rec.To, rec.ToCode, rec.ToWhere);
                // An end that cannot be found keeps the route out of the cache until it resolves
                // on a later sweep.
                if (from == ZDOID.None || to == ZDOID.None) continue;
                if (from == to)
                {
                    /* Both ends resolved to one stone: held back until the far settlement
                       stands again. */
                    NoteSelfLoop(rec.Id, from);
                    continue;
                }

                // The record now carries the resolved ends. The stored ones stay stale until Tick
                // writes them.
                var healed = from != rec.From || to != rec.To;
                rec.From = from;
                rec.To = to;
                Cached.Add(rec);
                if (healed) Healed.Add(rec);
            }
        }

        /// <summary>The first point as its x and z in floats, then each next one as shorts
        /// counting steps of Quantum from the one before. Encoding walks the rounded points,
        /// so encoder and decoder agree about where the road is.</summary>
        internal static byte[] Encode(List<Vector3> points)
        {
            // Eight bytes, then four per further point; three points take 16. The list must hold
            // at least one point. Only x and z are stored, so heights are lost.
            var blob = new byte[8 + (points.Count - 1) * 4];
            var x = points[0].x;
            var z = points[0].z;
            Buffer.BlockCopy(BitConverter.GetBytes(x), 0, blob, 0, 4);
            Buffer.BlockCopy(BitConverter.GetBytes(z), 0, blob, 4, 4);
            var w = 8;
            for (var i = 1; i < points.Count; i++)
            {
                // The step is measured from where the decoder will already be, not from the exact
                // previous point, so rounding and clamping do not pile up. With x at 0, 0.74 and
                // 1.5, the steps are 1 (to 0.5) and then 2 (to 1.5).
                var dx = (short)Mathf.Clamp(Mathf.Round((points[i].x - x) / Quantum), short.MinValue, short.MaxValue);
                var dz = (short)Mathf.Clamp(Mathf.Round((points[i].z - z) / Quantum), short.MinValue, short.MaxValue);
                x += dx * Quantum;
                z += dz * Quantum;
                // BitConverter uses the machine's byte order, on both the writing and the reading
                // side.
                Buffer.BlockCopy(BitConverter.GetBytes(dx), 0, blob, w, 2);
                Buffer.BlockCopy(BitConverter.GetBytes(dz), 0, blob, w + 2, 2);
                w += 4;
            }
            return blob;
        }

        internal static void Decode(byte[] blob, List<Vector3> into)
        {
            into.Clear();
            // Null or fewer than eight bytes gives an empty list. A trailing remainder under four
            // bytes is ignored.
            if (blob == null || blob.Length < 8) return;
            var x = BitConverter.ToSingle(blob, 0);
            var z = BitConverter.ToSingle(blob, 4);
            into.Add(new Vector3(x, 0f, z));
            for (var i = 8; i + 3 < blob.Length; i += 4)
            {
                x += BitConverter.ToInt16(blob, i) * Quantum;
                z += BitConverter.ToInt16(blob, i + 2) * Quantum;
                into.Add(new Vector3(x, 0f, z));
            }
        }

        /// <summary>
        /// The values fit the two low bits that StateOf masks with 3.
        /// </summary>
        internal enum Stretch
        {
            Unbuilt = 0,
            Built = 1,
            Strayed = 2,
            Paved = 3,
        }
    }
}
