/*
 * watches the terrain paint around each trade route and upgrades or downgrades each fixed-length
 * segment's stored state. Tick runs every few seconds for the local player. Measure reads each
 * segment whose midpoint has terrain loaded, and Judge turns the paint mask into a packed state
 * byte. A change is committed only after two consecutive readings agree, and a downgrade only from
 * close by. Committed changes go to the route ZDO through Write, segments that become built or
 * paved are passed to RoadMemory, and SayHowFarOff logs the player's distance to the nearest route
 * line.
 */
using System.Collections.Generic;
using BepInEx;
using UnityEngine;
namespace Innangard.Trade
{
    internal static class RoadProgress
    {
        private const float BetweenMeasures = 3f;
        private const float WithinReach = 48f;
        private const float SampleStep = 1f;
        private const float StrayHalf = 8f;
        /// <summary>
        /// a new reading must come back this many times in a row before it replaces the stored one.
        /// </summary>
        private const int AgreeTwice = 2;
        private static float _nextMeasure;
        /// <summary>
        /// readings not yet committed, per route, kept only in memory and rebuilt by Held.
        /// </summary>
        private static readonly Dictionary<ZDOID, Pending> Waiting = new Dictionary<ZDOID, Pending>();
        // the last spot it spoke for - speak once per move, not per measure.
        private static float _lastSaidOff = -1f;
        internal enum Ground { None, Dirt, Stone }
        internal static void Tick()
        {
            if (Time.time < _nextMeasure || ZDOMan.instance == null) return;
            // the next time is set before the player check, so a missing player still waits the
            // full interval.
            _nextMeasure = Time.time + BetweenMeasures;
            Player player = Player.m_localPlayer;
            if (player == null) return;
            Vector3 here = player.transform.position;
            foreach (TradeRoute.Record route in TradeRoute.All()) Measure(route, here);
            SayHowFarOff(here);
        }
        private static float CorridorHalf
        {
            get
            {
                return InnConfig.RoadCorridorHalfWidth != null
                    ? InnConfig.RoadCorridorHalfWidth.Value : 2f;
            }
        }
        private static float BuiltEnough
        {
            get
            {
                return InnConfig.RoadBuiltThreshold != null
                    ? InnConfig.RoadBuiltThreshold.Value : 0.8f;
            }
        }
        private static float TooFar
        {
            get
            {
                return InnConfig.RoadDeviationThreshold != null
                    ? InnConfig.RoadDeviationThreshold.Value : 4f;
            }
        }

        private static void SayHowFarOff(Vector3 here)
        {
            float best = float.MaxValue;
            TradeRoute.Record nearest = null;
            foreach (TradeRoute.Record route in TradeRoute.All())
                for (int i = 1; i < route.Points.Count; i++)
                {
                    float d = ToLine(here, route.Points[i - 1], route.Points[i]);
                    if (d < best) { best = d; nearest = route; }
                }
            // routes with fewer than two points contribute nothing. When out of range, the
            // last-said value is reset so that coming back is logged at once.
            if (nearest == null || best > WithinReach) { _lastSaidOff = -1f; return; }
            // a change of under a metre since the last log stays quiet, e.g. 10.3 m after 10.0 m.
            if (_lastSaidOff >= 0f && Mathf.Abs(best - _lastSaidOff) < SampleStep) return;
            _lastSaidOff = best;
            Diagnostics.Log("Innangard[road]: standing " + best.ToString("0.0") + "m from route "
                + nearest.Id + " (corridor " + CorridorHalf.ToString("0.0")
                + "m, strayed past " + TooFar.ToString("0.0") + "m)");
        }
        /// <summary>
        /// flat distance from the point to the segment, with t clamped so the ends count. For a at
        /// (0,0), b at (10,0) and point (4,3), t = 0.4 and the distance is 3; for point (-2,0), t
        /// clamps to 0 and the distance is 2. A segment under 1 cm long is treated as a point.
        /// </summary>
        private static float ToLine(Vector3 point, Vector3 first, Vector3 last)
        {
            Vector2 p = new Vector2(point.x, point.z);
            Vector2 a = new Vector2(first.x, first.z);
            Vector2 b = new Vector2(last.x, last.z) - a;
            float length = b.sqrMagnitude;
            if (length < 0.0001f) return Vector2.Distance(p, a);
            float t = Mathf.Clamp01(Vector2.Dot(p - a, b) / length);
            return Vector2.Distance(p, a + b * t);
        }
        /// <summary>
        /// next starts as a copy, so route.Segments keeps the old values while the loop compares
        /// against them and logs them; it is written only if some segment changed.
        /// </summary>
        private static void Measure(TradeRoute.Record route, Vector3 here)
        {
            float stretch = InnConfig.RouteSegmentLength != null
                ? InnConfig.RouteSegmentLength.Value : 16f;
            stretch = Mathf.Max(1f, stretch);
            if (route.Segments.Length == 0) return;
            Pending pending = Held(route);
            bool changed = false;
            byte[] next = (byte[])route.Segments.Clone();
            for (int segment = 0; segment < route.Segments.Length; segment++)
            {
                // a segment without loaded terrain loses its count, so the two agreeing readings
                // must come from one unbroken spell in view.
                if (!Reach(route, segment, stretch, here)) { pending.Seen[segment] = 0; continue; }
                byte had = Judge(route, segment, stretch);
                // had is compared as a whole byte, deviation bits included, so a strayed segment
                // whose measured offset shifts counts as a new reading.
                if (had == pending.Wanted[segment]) pending.Seen[segment]++;
                else { pending.Wanted[segment] = had; pending.Seen[segment] = 1; }
                if (pending.Seen[segment] < AgreeTwice || had == route.Segments[segment]) continue;
                // Worth ranks only the state bits, so a lower-ranked reading (paved to built, say)
                // is refused unless the player stands within 64 m of the segment's midpoint.
                if (Worth(had) < Worth(route.Segments[segment])
                    && !Certain(route, segment, stretch, here)) continue;
                next[segment] = had; changed = true;
                TradeRoute.Stretch state = (TradeRoute.Stretch)(had & 0x3);
                if (state == TradeRoute.Stretch.Built || state == TradeRoute.Stretch.Paved)
                {
                    FrithLore.Tell("inn_lore_road");
                    // this runs before Write, and neither step depends on the other succeeding.
                    RoadMemory.Remember(route, segment, state == TradeRoute.Stretch.Paved);
                }
                Diagnostics.Log("Innangard[road]: seg " + segment + " " + Said(had) + " on route "
                    + route.Id + " (was " + Said(route.Segments[segment]) + ")");
            }
            if (changed) Write(route, next);
        }
        // a reading from far away should not be able to undo one made at hand.
        private static bool Certain(TradeRoute.Record route, int segment, float stretch, Vector3 here)
        {
            Vector3 unused;
            return Utils.DistanceXZ(At(route, (segment + 0.5f) * stretch, out unused), here)
                <= Certainly;
        }
        private static int Worth(byte packed)
        {
            switch ((TradeRoute.Stretch)(packed & 0x3))
            {
                case TradeRoute.Stretch.Paved: return 3;
                case TradeRoute.Stretch.Built: return 2;
                case TradeRoute.Stretch.Strayed: return 1;
            }
            return 0;
        }
        private const float Certainly = 64f;
        private static bool Reach(TradeRoute.Record route, int segment, float stretch, Vector3 here)
        {
            Vector3 unused;
            return Heightmap.FindHeightmap(At(route, (segment + 0.5f) * stretch, out unused)) != null;
        }
        /// <summary>
        /// with the default 16 m stretch and 2 m corridor, it reads 17 rows along the segment, each
        /// with 13 samples across from -3 to +3 m every 0.5 m. A row with no terrain is skipped. A
        /// row counts as built when any of its samples is painted dirt or stone, and as paved when
        /// any is stone.
        /// </summary>
        private static byte Judge(TradeRoute.Record route, int segment, float stretch)
        {
            float start = segment * stretch, end = start + stretch;
            int paved = 0, built = 0, measured = 0;
            float reach = CorridorHalf + SampleStep;
            for (float along = start; along <= end; along += SampleStep)
            {
                Vector3 across, centre = At(route, along, out across);
                bool standingOnIt = false, anyBuilt = false, anyStone = false;
                for (float side = -reach; side <= reach; side += SampleStep / 2f)
                {
                    Vector3 at = centre + across * side;
                    if (Heightmap.FindHeightmap(at) == null) continue;
                    standingOnIt = true;
                    Ground mask = Surface(at);
                    if (mask == Ground.Dirt) { anyBuilt = true; }
                    else if (mask == Ground.Stone) { anyBuilt = true; anyStone = true; }
                }
                if (!standingOnIt) continue;
                measured++;
                if (anyBuilt) built++;
                if (anyStone) paved++;
            }
            int wanted = Mathf.Max(1, Mathf.RoundToInt(stretch / SampleStep + 1f));
            // wanted is 17 here, and 17 / 4 is 4 by integer division, so with fewer than 4 rows
            // read the stored byte comes back unchanged, which Measure never commits.
            if (measured < wanted / 4) return route.Segments[segment];
            // paved is checked first since stone also counts as built: 14 stone rows of 17 (0.82)
            // give Paved, while 13 stone rows but 15 built (0.76, 0.88) give Built.
            if ((float)paved / measured >= BuiltEnough) return Pack(TradeRoute.Stretch.Paved, 0f);
            if ((float)built / measured >= BuiltEnough) return Pack(TradeRoute.Stretch.Built, 0f);
            // the stray pass reads a wider band, ±8 m every metre, and sums the signed offset of
            // each painted sample; unloaded terrain reads as None and only adds to samples.
            int out_ = 0, samples = 0; float bend = 0f;
            for (float along = start; along <= end; along += SampleStep)
            {
                Vector3 across, centre = At(route, along, out across);
                for (float side = -StrayHalf; side <= StrayHalf; side += SampleStep)
                {
                    samples++;
                    if (Surface(centre + across * side) == Ground.None) continue;
                    out_++; bend += side;
                }
            }
            // Strayed needs painted samples worth at least 60% of a corridor-wide road within the
            // 8 m-wide band on either side, with their average offset beyond the threshold.
            if (out_ > 0 && out_ >= samples * (2f * CorridorHalf + SampleStep) / (2f * StrayHalf + SampleStep) * 0.6f)
            {
                // with the defaults, 17 rows of 17 give 289 samples, and the bar above is 289 × 5
                // / 17 × 0.6 = 51 painted samples. If those average 5 m to one side, that beats
                // the 4 m threshold and the segment is Strayed by 5 m.
                float offBy = bend / out_;
                if (Mathf.Abs(offBy) > TooFar)
                    return Pack(TradeRoute.Stretch.Strayed, Mathf.Abs(offBy));
            }
            return Pack(TradeRoute.Stretch.Unbuilt, 0f);
        }
        // the paint mask: blue alone reads as paved, red alone as dirt.
        internal static Ground Surface(Vector3 at)
        {
            Heightmap map = Heightmap.FindHeightmap(at);
            if (map == null) return Ground.None;
            Color mask = map.GetPaintMask(at);
            // any mix, such as red and blue both above half, or green, reads as None, and exactly
            // 0.5 never passes.
            if (mask.b > 0.5f && mask.r < 0.5f && mask.g < 0.5f) return Ground.Stone;
            if (mask.r > 0.5f && mask.g < 0.5f && mask.b < 0.5f) return Ground.Dirt;
            return Ground.None;
        }

        /// <summary>
        /// walks the polyline by flat length and returns the interpolated point, skipping legs
        /// under 1 cm. across is the flat unit normal of that leg: heading +x, it points +z. Past
        /// the end, the last point comes back with across left at Vector3.right.
        /// </summary>
        private static Vector3 At(TradeRoute.Record route, float along, out Vector3 across)
        {
            across = Vector3.right; float travelled = 0f;
            for (int i = 1; i < route.Points.Count; i++)
            {
                Vector3 from = route.Points[i - 1], to = route.Points[i];
                float length = Utils.DistanceXZ(from, to);
                if (length < 0.01f) continue;
                if (travelled + length >= along)
                {
                    Vector3 flat = to - from; flat.y = 0f; flat.Normalize();
                    across = new Vector3(-flat.z, 0f, flat.x);
                    return Vector3.Lerp(from, to, (along - travelled) / length);
                }
                travelled += length;
            }
            return route.Points[route.Points.Count - 1];
        }
        /// <summary>
        /// state goes in the low two bits and the deviation in the upper six, in steps of 16/63 m,
        /// so 16 m and beyond all store 63. A 5 m deviation becomes round(19.69) = 20, stored as 20
        /// &lt;&lt; 2 beside the state.
        /// </summary>
        private static byte Pack(TradeRoute.Stretch state, float deviation)
        {
            int units = Mathf.Clamp(Mathf.RoundToInt(deviation * 63f / 16f), 0, 63);
            return (byte)((int)state | (units << 2));
        }
        /// <summary>
        /// decodes the same steps for the log, so 20 units read back as 5.1 m.
        /// </summary>
        private static string Said(byte segment)
        {
            switch ((TradeRoute.Stretch)(segment & 0x3))
            {
                case TradeRoute.Stretch.Paved: return "stone";
                case TradeRoute.Stretch.Built: return "green";
                case TradeRoute.Stretch.Strayed: return "red dev=" + ((segment >> 2) * (16f / 63f)).ToString("0.0") + "m";
                default: return "yellow";
            }
        }
        /// <summary>
        /// a pending record is rebuilt from the stored segments, with zero counts, when the route
        /// is new to this session or its segment count has changed.
        /// </summary>
        private static Pending Held(TradeRoute.Record route)
        {
            Pending pending;
            if (!Waiting.TryGetValue(route.Id, out pending) || pending.Wanted.Length != route.Segments.Length)
            {
                pending = new Pending { Wanted = (byte[])route.Segments.Clone(), Seen = new int[route.Segments.Length] };
                Waiting[route.Id] = pending;
            }
            return pending;
        }
        /// <summary>
        /// if the ZDO is missing or invalid, or its ownership can't be taken, nothing is written
        /// and the local route keeps its old segments.
        /// </summary>
        private static void Write(TradeRoute.Record route, byte[] wanted)
        {
            ZDO zdo = ZDOMan.instance.GetZDO(route.Id);
            if (zdo == null || !zdo.IsValid() || !Ownership.TakeAbandoned(zdo)) return;
            zdo.Set("inn_route_segments", wanted); route.Segments = wanted; TradeRoute.Invalidate();
        }

        /// <summary>
        /// Wanted is the last reading per segment, and Seen is how many measures in a row produced
        /// it.
        /// </summary>
        private sealed class Pending { internal byte[] Wanted; internal int[] Seen; }
    }
}
