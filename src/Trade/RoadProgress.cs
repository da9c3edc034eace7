using System.Collections.Generic;
using System.Diagnostics;
using UnityEngine;

namespace Innangard.Trade
{
    /// <summary>
    /// Working out how built each stretch of a route is, from the paint on the ground under it.
    /// A scan walks every route a stretch at a time, spread over short bursts, and a change is
    /// only submitted once two readings of a stretch agree.
    /// </summary>
    internal static class RoadProgress
    {
        /// <summary>
        /// How often a new scan may start, in seconds, counted from when the previous one started,
        /// so a scan lasting longer is followed at once by the next.
        /// </summary>
        private const float BetweenMeasures = 3f;

        /// <summary>How near a route the player has to stand for the distance to it to be logged.</summary>
        private const float WithinReach = 48f;

        /// <summary>The spacing of samples along a stretch, in metres.</summary>
        private const float SampleStep = 1f;

        /// <summary>
        /// How far either side of the line the wider look for track laid off to one side reaches.
        /// </summary>
        private const float StrayHalf = 8f;

        /// <summary>How close the middle of a stretch has to be before it may be graded down.</summary>
        private const float Certainly = 64f;

        /// <summary>
        /// Half-width of the strip across the line that is checked for paint. Judge widens it by a
        /// metre. It falls back to 2 when the config entry is not bound.
        /// </summary>
        private static float CorridorHalf =>
            InnConfig.RoadCorridorHalfWidth != null ? InnConfig.RoadCorridorHalfWidth.Value : 2f;

        /// <summary>
        /// Share of seen samples, from 0 to 1, that must be painted for a stretch to count as built
        /// or paved.
        /// </summary>
        private static float BuiltEnough =>
            InnConfig.RoadBuiltThreshold != null ? InnConfig.RoadBuiltThreshold.Value : 0.8f;

        /// <summary>
        /// Mean sideways offset, in metres, beyond which painted ground off the line marks a
        /// stretch as strayed.
        /// </summary>
        private static float TooFar =>
            InnConfig.RoadDeviationThreshold != null ? InnConfig.RoadDeviationThreshold.Value : 4f;

        /// <summary>Two good readings have to agree before anything on screen changes.</summary>
        private const int AgreeTwice = 2;

        /// <summary>
        /// The readings of each route still waiting to agree, kept between scans.
        /// </summary>
        private static readonly Dictionary<ZDOID, Pending> Waiting = new Dictionary<ZDOID, Pending>();

        /// <summary>
        /// How long each burst of reading may run for, in milliseconds, so the scan is spread
        /// out rather than done at once.
        /// </summary>
        private const double SliceMilliseconds = 0.5;

        /// <summary>
        /// In Time.time seconds.
        /// </summary>
        private static float _nextMeasure;

        /// <summary>
        /// A scan still running, carried over between bursts rather than started again.
        /// </summary>
        private static Round _round;

        /// <summary>
        /// Starts a scan at most every BetweenMeasures seconds, then advances it by as many
        /// stretches as fit in one slice.
        /// </summary>
        internal static void Tick()
        {
            // Without the ZDO manager the scan in hand is dropped, and a later one starts fresh.
            if (ZDOMan.instance == null) { _round = null; return; }

            if (_round == null)
            {
                if (Time.time < _nextMeasure) { return; }
                // Set before the player check, so a missing player delays the next try by a full
                // interval.
                _nextMeasure = Time.time + BetweenMeasures;

                Player round = Player.m_localPlayer;
                if (round == null) { return; }

                // The route list is copied and the player's position fixed for the whole scan.
                // Reach and certainty are judged from where the player stood when it began.
                _round = new Round
                {
                    Routes = new List<TradeRoute.Record>(TradeRoute.All()),
                    Here = round.transform.position
                };
            }

            long begun = Stopwatch.GetTimestamp();
            while (_round != null)
            {
                if (!Step(_round))
                {
                    SayHowFarOff(_round.Here);
                    _round = null;
                    return;
                }
                // Checked after each step, so every call advances at least one stretch even when a
                // single stretch outruns the slice.
                double elapsed = (Stopwatch.GetTimestamp() - begun) * 1000.0 / Stopwatch.Frequency;
                if (elapsed >= SliceMilliseconds) { break; }
            }
        }

        /// <summary>
        /// One stretch of one route. False once they are all done.
        /// </summary>
        private static bool Step(Round round)
        {
            // Moves on to the next route worth measuring. Paths and routes without stretches are
            // never graded.
            while (round.Route == null)
            {
                if (round.Next >= round.Routes.Count) { return false; }

                TradeRoute.Record route = round.Routes[round.Next++];
                if (route == null || TradeRoute.IsPath(route) || route.Segments.Length == 0) { continue; }

                round.Route = route;
                // At least 1 m, and read once per route so all of its stretches share one length.
                round.Stretch = Mathf.Max(1f, InnConfig.RouteSegmentLength != null
                    ? InnConfig.RouteSegmentLength.Value : 16f);
                round.Pending = Held(route);
                // Working copy. The route's own segments stay as they are until Write sends the
                // edits.
                round.Wanted = (byte[]) route.Segments.Clone();
                round.Changed = false;
                round.Lowered = null;
                round.Segment = 0;
            }

            TradeRoute.Record route2 = round.Route;
            // Stops at the shortest of the three arrays, should the route's segment count differ
            // from the held readings.
            if (round.Segment >= route2.Segments.Length
                || round.Segment >= round.Wanted.Length
                || round.Segment >= round.Pending.Seen.Length)
            {
                // Nothing is sent for a route where no stretch changed.
                if (round.Changed && Write(route2, round.Wanted) && round.Lowered != null)
                {
                    // Told only once the edits were sent.
                    SharedRoads.Measured(route2, round.Lowered);
                }
                round.Route = null;
                return true;
            }

            MeasureStretch(round, route2, round.Segment);
            round.Segment++;
            return true;
        }

        /// <summary>
        /// How far from the nearest route the player stands, logged at the end of a scan and only
        /// when it has moved by a metre or more; nothing when no route is within reach.
        /// </summary>
        private static void SayHowFarOff(Vector3 here)
        {
            float best = float.MaxValue;
            TradeRoute.Record bestRoute = null;
            // Walks the current route list, paths included, not the scan's copy.
            foreach (TradeRoute.Record route in TradeRoute.All())
            {
                for (int i = 1; i < route.Points.Count; i++)
                {
                    float dist = ToLine(here, route.Points[i - 1], route.Points[i]);
                    if (dist < best) { best = dist; bestRoute = route; }
                }
            }

            // Being out of reach resets the last logged distance, so the next approach logs again.
            if (bestRoute == null || best > WithinReach) { _lastSaidOff = -1f; return; }
            // Example: last said 10.0 m, now 10.6 m, no log; 11.0 m would log.
            if (_lastSaidOff >= 0f && Mathf.Abs(best - _lastSaidOff) < 1f) { return; }
            _lastSaidOff = best;

            Diagnostics.Log(
                $"Innangard[road]: standing {best:0.0}m from route {bestRoute.Id} "
                + $"(corridor {CorridorHalf:0.0}m, strayed past {TooFar:0.0}m)");
        }

        /// <summary>
        /// Horizontal distance from a point to a segment.
        /// </summary>
        private static float ToLine(Vector3 point, Vector3 first, Vector3 last)
        {
            Vector2 p = new Vector2(point.x, point.z);
            Vector2 a = new Vector2(first.x, first.z);
            Vector2 b = new Vector2(last.x, last.z) - a;
            float len = b.sqrMagnitude;
            // Ends closer than a centimetre are treated as a single point.
            if (len < 0.0001f) { return Vector2.Distance(p, a); }
            // Clamped, so points beyond either end measure to that end. Example: point (5,3) with
            // ends (0,0) and (10,0) gives t 0.5 and a distance of 3.
            float t = Mathf.Clamp01(Vector2.Dot(p - a, b) / len);
            return Vector2.Distance(p, a + b * t);
        }

        private static float _lastSaidOff = -1f;

        private sealed class Round
        {
            internal List<TradeRoute.Record> Routes;
            internal int Next;
            internal Vector3 Here;
            internal TradeRoute.Record Route;
            internal Pending Pending;
            internal byte[] Wanted;
            internal bool Changed;
            internal List<int> Lowered;
            internal int Segment;
            internal float Stretch;
        }

        /// <summary>
        /// Grades one stretch. Once two readings agree and differ from the route, it puts the new
        /// grade in the scan's working copy.
        /// </summary>
        private static void MeasureStretch(Round round, TradeRoute.Record route, int segment)
        {
            Pending pending = round.Pending;
            float stretch = round.Stretch;
            Vector3 here = round.Here;

            if (!Reach(route, segment, stretch, here))
            {
                // Not grading what is out of reach, and starting the count again once it is.
                pending.Seen[segment] = 0;
                return;
            }

            byte grade = Judge(route, segment, stretch);
            // The count keeps climbing while readings match. Once a grade is agreed, it is
            // proposed again on every later scan until the route carries it.
            if (grade == pending.Wanted[segment])
            {
                pending.Seen[segment]++;
            }
            else
            {
                pending.Wanted[segment] = grade;
                pending.Seen[segment] = 1;
            }

            // Example: a stretch read as Built on two scans in a row, while the route says
            // Unbuilt, gets past here on the second.
            if (pending.Seen[segment] < AgreeTwice || grade == route.Segments[segment])
            {
                return;
            }

            // A stretch is only graded down when the player is close enough to be sure of it.
            if (Worth(grade) < Worth(route.Segments[segment]))
            {
                if (!Certain(route, segment, stretch, here))
                {
                    return;
                }

                if (round.Lowered == null) { round.Lowered = new List<int>(); }
                round.Lowered.Add(segment);
            }

            round.Wanted[segment] = grade;
            round.Changed = true;

            // Only the low two bits hold the state. The rest is the packed deviation.
            TradeRoute.Stretch state = (TradeRoute.Stretch) (grade & 0x03);
            // Any change that lands on Built or Paved is told and remembered, whether it goes up
            // or down.
            if (state == TradeRoute.Stretch.Built || state == TradeRoute.Stretch.Paved)
            {
                FrithLore.Tell("inn_lore_road");
                RoadMemory.Remember(route, segment, state == TradeRoute.Stretch.Paved);
            }

            Diagnostics.Log(
                $"Innangard[road]: seg {segment} {Said(grade)} on route {route.Id} "
                + $"(was {Said(route.Segments[segment])})");
        }

        /// <summary>True when the centre of this stretch is close enough to the player to be sure of what is under it.</summary>
        private static bool Certain(TradeRoute.Record route, int segment, float stretch, Vector3 here)
        {
            // Horizontal distance only, so height differences do not count.
            return Utils.DistanceXZ(At(route, (segment + 0.5f) * stretch, out _), here) <= Certainly;
        }

        /// <summary>The rank of a state, for weighing a reading against what the route says now.</summary>
        private static int Worth(byte packed)
        {
            // Strayed ranks above Unbuilt, so turning Unbuilt into Strayed is an upgrade and needs
            // no closeness.
            switch ((TradeRoute.Stretch) (packed & 0x03))
            {
                case TradeRoute.Stretch.Paved: return 3;
                case TradeRoute.Stretch.Built: return 2;
                case TradeRoute.Stretch.Strayed: return 1;
                default: return 0;
            }
        }

        /// <summary>
        /// What the ground at a point is painted as.
        /// </summary>
        internal enum Ground
        {
            None,
            Dirt,
            Stone,
            // Bare ground is None; a road built but not paved is Dirt.
            Bare = None,
            Built = Dirt
        }

        /// <summary>True when the terrain under the middle of this stretch is loaded.</summary>
        private static bool Reach(TradeRoute.Record route, int segment, float stretch, Vector3 here)
        {
            // Only the middle of the stretch is checked. Its ends may still lie on unloaded
            // terrain, which Judge allows for.
            Vector3 middle = At(route, (segment + 0.5f) * stretch, out _);
            return Heightmap.FindHeightmap(middle);
        }

        /// <summary>
        /// Reads the paint along one stretch and returns a packed grade: Paved, Built, Strayed with
        /// its offset, or Unbuilt.
        /// </summary>
        private static byte Judge(TradeRoute.Record route, int segment, float stretch)
        {
            float from = segment * stretch;
            float to = from + stretch;

            int stone = 0;
            int good = 0;
            int seen = 0;
            // A metre wider than the corridor, so track a little off the line still counts.
            float half = CorridorHalf + 1f;

            // Both ends are included, so a 16 m stretch at 1 m steps gives 17 samples.
            for (float along = from; along <= to; along += SampleStep)
            {
                Vector3 here = At(route, along, out Vector3 side);
                bool any = false;

                bool anyGood = false;
                bool anyStone = false;
                // Across at 0.5 m steps. A half-width of 3 m gives 13 points per sample.
                for (float out2 = -half; out2 <= half; out2 += 0.5f)
                {
                    Vector3 at = here + side * out2;
                    if (Heightmap.FindHeightmap(at) == null) { continue; }
                    any = true;

                    switch (Surface(at))
                    {
                        case Ground.Dirt:
                            anyGood = true;
                            break;
                        case Ground.Stone:
                            anyStone = true;
                            anyGood = true;
                            break;
                    }
                }

                // A sample counts only where some terrain under it was loaded, so the shares below
                // are of what could be seen.
                if (any)
                {
                    seen++;
                    if (anyGood) { good++; }
                    if (anyStone) { stone++; }
                }
            }

            // Example: a 16 m stretch needs 17, and fewer than 4 seen samples (17 / 4 in whole
            // numbers) keep the old grade.
            int need = Mathf.Max(1, Mathf.RoundToInt(stretch / SampleStep + 1f));
            if (seen < need / 4)
            {
                // Too little terrain loaded here to tell. Keep what it was read as last time.
                return route.Segments[segment];
            }

            // Stone also counts as good, so paved is tested first. Example: 14 stone out of 17
            // seen is 0.82, which is paved at the default 0.8.
            if ((float) stone / seen >= BuiltEnough)
            {
                return Pack(TradeRoute.Stretch.Paved, 0f);
            }
            if ((float) good / seen >= BuiltEnough)
            {
                return Pack(TradeRoute.Stretch.Built, 0f);
            }

            // Not built on the line: look wider for track laid off to one side of it.
            int off = 0;
            int probed = 0;
            int painted = 0;
            float mean = 0f;
            // Here every sample is counted, loaded or not. Unloaded ground reads as None and so
            // weighs against straying.
            for (float along = from; along <= to; along += SampleStep)
            {
                Vector3 here = At(route, along, out Vector3 side);
                probed++;
                bool hit = false;
                // From -8 to 8 m at 1 m steps is 17 probes across, or 289 for a 16 m stretch.
                for (float out2 = -StrayHalf; out2 <= StrayHalf; out2 += SampleStep)
                {
                    Ground got = Surface(here + side * out2);
                    if (got == Ground.None) { continue; }
                    off++;
                    hit = true;
                    // Offsets are signed, so paint on both sides of the line averages towards
                    // zero.
                    mean += out2;
                }
                if (hit) { painted++; }
            }

            // At least 60% of the samples along must have paint somewhere across before the mean
            // offset is trusted.
            if (off > 0 && painted >= probed * 0.6f)
            {
                float dev = mean / off;
                if (Mathf.Abs(dev) > TooFar)
                {
                    // Example: a painted band centred 6 m to one side gives dev 6, which is over
                    // the default 4, so the stretch is strayed.
                    return Pack(TradeRoute.Stretch.Strayed, Mathf.Abs(dev));
                }
            }

            return Pack(TradeRoute.Stretch.Unbuilt, 0f);
        }

        internal static Ground Surface(Vector3 at)
        {
            Heightmap map = Heightmap.FindHeightmap(at);
            if (map == null) { return Ground.None; }

            Color mask = map.GetPaintMask(at);

            // One channel has to be above half and the other two below. Blue-led paint is stone,
            // red-led is dirt, and mixed paint reads as None.
            if (mask.b > 0.5f && mask.r < 0.5f && mask.g < 0.5f) { return Ground.Stone; }
            if (mask.r > 0.5f && mask.g < 0.5f && mask.b < 0.5f) { return Ground.Dirt; }
            return Ground.None;
        }

        /// <summary>The point this far along the route, and which way across it runs there.</summary>
        private static Vector3 At(TradeRoute.Record route, float along, out Vector3 across)
        {
            // When along lies past the last leg, the last point is returned and across stays
            // Vector3.right.
            across = Vector3.right;
            float travelled = 0f;
            for (int i = 1; i < route.Points.Count; i++)
            {
                Vector3 first = route.Points[i - 1];
                Vector3 last = route.Points[i];
                float leg = Utils.DistanceXZ(first, last);
                // Legs under a centimetre are skipped, so no near-zero vector is normalised.
                if (leg < 0.01f) { continue; }

                if (travelled + leg >= along)
                {
                    Vector3 dir = last - first;
                    dir.y = 0f;
                    dir.Normalize();
                    // Horizontal perpendicular to the leg, with y flattened out.
                    across = new Vector3(-dir.z, 0f, dir.x);
                    return Vector3.Lerp(first, last, (along - travelled) / leg);
                }
                travelled += leg;
            }
            return route.Points[route.Points.Count - 1];
        }

        private static byte Pack(TradeRoute.Stretch state, float deviation)
        {
            // A deviation of 0 to 16 m is scaled into six bits above the two state bits. Example:
            // 6 m gives round(23.6) = 24, so the byte is 96 | state. Anything past 16 m stays at
            // 63. The state must fit in two bits.
            int quarters = Mathf.Clamp(Mathf.RoundToInt(deviation * 63f / 16f), 0, 63);
            return (byte) ((int) state | (quarters << 2));
        }

        private static string Said(byte segment)
        {
            switch ((TradeRoute.Stretch) (segment & 0x03))
            {
                case TradeRoute.Stretch.Paved: return "stone";
                case TradeRoute.Stretch.Built: return "green";
                case TradeRoute.Stretch.Strayed:
                    // Reverses Pack: 24 reads back as 6.1 m.
                    return $"red dev={(segment >> 2) * 16f / 63f:0.0}m";
                default: return "yellow";
            }
        }

        private sealed class Pending
        {
            internal byte[] Wanted;
            internal int[] Seen;
        }

        private static Pending Held(TradeRoute.Record route)
        {
            // Readings are kept per route id between scans. They start over, losing the counts so
            // far, when the route's segment count changes.
            if (!Waiting.TryGetValue(route.Id, out Pending pending)
                || pending.Wanted.Length != route.Segments.Length)
            {
                pending = new Pending
                {
                    Wanted = (byte[]) route.Segments.Clone(),
                    Seen = new int[route.Segments.Length]
                };
                Waiting[route.Id] = pending;
            }
            return pending;
        }

        private static bool Write(TradeRoute.Record route, byte[] wanted)
        {
            List<SharedRoads.Edit> edits = new List<SharedRoads.Edit>();
            // Every edit in this submit shares one revision.
            int revision = SharedRoads.Now();
            for (int i = 0; i < wanted.Length && i < route.Segments.Length; i++)
            {
                if (wanted[i] != route.Segments[i])
                {
                    edits.Add(new SharedRoads.Edit(i, wanted[i], SharedRoads.Rule.Measured, revision));
                }
            }
            // Counted as written unless the submit reports NotSent.
            return SharedRoads.Submit(route, edits, "measured") != SharedRoads.NotSent;
        }
    }
}
