/*
 * Keeps trade routes that run over the same ground agreeing on which stretches are built. On a
 * five-second tick, whenever a hash of the routes changes, Match samples each line every two
 * metres and, through a grid of 32 m cells, notes for each sample the nearest stretch of every
 * other line close enough to be the same road. The server's Apply then raises stretches to the
 * state of built neighbours, and Measured carries a player's lowering to the stretches lying along
 * it. Every change is an Edit that Merge weighs against per-stretch measurement stamps on the
 * route's ZDO. It is written here when this peer may, otherwise sent by routed RPC with tickets,
 * retries and remembered declines.
 */
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace Innangard.Trade
{
    // One walking of the world, and a fact written once.
    //
    // A line's stretch[i] is a claim about a stretch of ground, not about the
    // line, and lines are laid down nose to tail, so one road usually runs for a
    // while along ground another road already has. What was built on that
    // ground for one is built for the other: a stretch lying along stretches of
    // other routes that are built takes that state, and a stretch a player
    // measured as gone takes the others lying along it down with it.
    internal static class SharedRoads
    {
        // The world is looked at again on this cadence; the lines are walked
        // again only when their shape changed.
        const float BetweenChecks = 5f;
        // Along each line every this many metres.
        const float SampleStep = 2f;
        // Span cells are this many metres square, and a line is reached through
        // the cells of the span it runs along.
        const float Bucket = 32f;
        // This close to where a player or a peer stands a stretch does not take
        // over the state of the roads it lies along.
        const float Certainly = 64f;
        /// <summary>
        /// The hash of the routes when Linings was last built. Tick compares a fresh Shape against
        /// it to decide whether Match runs again.
        /// </summary>
        static int _shape;
        /// <summary>
        /// Whether Linings holds a match at all. It is cleared when fewer than two routes exist, so
        /// the first tick with two again runs Match whatever the hash says.
        /// </summary>
        static bool _built;
        /// <summary>
        /// Unscaled time before which Tick does nothing, so pausing or slowing game time does not
        /// stall the checks.
        /// </summary>
        static float _nextCheck;

        /// <summary>
        /// ZDO key of the per-stretch measurement stamps, four bytes per stretch. Seen reads them
        /// only when the byte length is exactly four times the stretch count.
        /// </summary>
        internal const string ZdoSegmentsSeen = "inn_route_segments_seen";
        // What Submit answers when the edits went to another peer.
        internal const int Handed = -1;
        // What Submit answers when nothing was sent or written.
        internal const int NotSent = 0;
        /// <summary>
        /// Routed RPC names that Register binds; an order and its answer travel under these.
        /// </summary>
        const string WriteRpc = "Inn_RouteSegmentsWrite";
        const string AnswerRpc = "Inn_RouteSegmentsAnswer";
        /// <summary>
        /// Counts up with every order handed on, so each Outgoing has a ticket its answer can be
        /// matched back to in Outbox.
        /// </summary>
        static int _lastTicket;
        /// <summary>
        /// Set by Register once the RPCs are bound; until then Submit and RememberNoOverland hand
        /// nothing on.
        /// </summary>
        static bool _registered;
        // An order not answered within this many seconds is sent again.
        const float AnswerWithin = 4f;
        /// <summary>
        /// Send raises Tries on every send, so the first send already counts as one. With retries
        /// coming on the five-second tick, an order is given up after roughly a minute, sooner if
        /// NotHolder answers spend tries.
        /// </summary>
        const int MostTries = 12;
        // A holder that declined an order is not asked the same for this long.
        const float DeclinedFor = 60f;
        const string NoOverlandRpc = "Inn_NoOverlandNote";
        /// <summary>
        /// Stone key holding a comma-joined list of codes; RememberNoOverland accepts only this
        /// key.
        /// </summary>
        const string NoOverlandKey = "inn_no_overland_code";

        // Two roads are the same road where they are at most this far apart.
        static float SameRoad
        {
            get
            {
                // The configured deviation, or 4 m with no config, and never under 1 m, so a zero
                // setting cannot shrink matching to nothing.
                return Mathf.Max(1f, InnConfig.RoadDeviationThreshold != null ? InnConfig.RoadDeviationThreshold.Value : 4f);
            }
        }

        // The share of a stretch's samples that have to lie along built road.
        static float BuiltEnough
        {
            get
            {
                // Without config, 0.8 of the samples; a configured value is used as it stands.
                if (InnConfig.RoadBuiltThreshold == null)
                {
                    return 0.8f;
                }
                return InnConfig.RoadBuiltThreshold.Value;
            }
        }

        /// <summary>
        /// Metres of line per stretch: stretch i covers the along-distances from i times this to
        /// i+1 times this. The floor of 1 m also keeps the divisions by it in Match away from zero.
        /// </summary>
        static float StretchLength
        {
            get
            {
                float length = InnConfig.RouteSegmentLength != null ? InnConfig.RouteSegmentLength.Value : 16f;
                return Mathf.Max(1f, length);
            }
        }

        internal static void Tick()
        {
            // Nothing runs before the cadence or without the ZDO manager, which SendAgain, Apply
            // and Submit all read.
            if (Time.unscaledTime < _nextCheck || ZDOMan.instance == null)
            {
                return;
            }
            _nextCheck = Time.unscaledTime + BetweenChecks;
            // Late orders are resent on the same cadence, whether or not the routes changed.
            SendAgain();

            List<TradeRoute.Record> routes = TradeRoute.All();
            // With fewer than two routes no line can lie along another, so the match is dropped
            // rather than kept stale.
            if (routes.Count < 2)
            {
                Linings.Clear();
                _built = false;
                return;
            }
            // Match runs on any peer, so Linings exist wherever Measured is called; taking over
            // neighbours' states is left to the server below.
            int shape = Shape(routes);
            if (!_built || shape != _shape)
            {
                Match(routes);
                _shape = shape;
                _built = true;
            }
            if (ZNet.instance != null && ZNet.instance.IsServer())
            {
                // Apply runs on every check, not only after a rematch, because neighbours' states
                // and stamps change without the shape changing.
                Apply(routes);
            }
        }

        // Everything that changes the match and is cheaper to ask than to count:
        // the routes, how many points and stretches they have, and where they end.
        static int Shape(List<TradeRoute.Record> routes)
        {
            // A 17/31 hash fold, unchecked so overflow wraps instead of throwing. The end point
            // enters only as whole metres of x and z.
            int shape = 17;
            foreach (TradeRoute.Record record in routes)
            {
                shape = unchecked(shape * 31 + record.Id.GetHashCode());
                shape = unchecked(shape * 31 + record.Points.Count);
                shape = unchecked(shape * 31 + record.Segments.Length);
                if (record.Points.Count > 0)
                {
                    Vector3 last = record.Points[record.Points.Count - 1];
                    shape = unchecked(shape * 31 + Mathf.RoundToInt(last.x));
                    shape = unchecked(shape * 31 + Mathf.RoundToInt(last.z));
                }
            }
            return shape;
        }

        /// <summary>
        /// Everything Match learned about one line, found by route id. It fits only while the
        /// line's stretch count equals Samples.Length, which Apply and Measured check before use.
        /// </summary>
        sealed class Lining
        {
            internal ZDOID Id;
            // For every stretch of this line, for every sample along it, the
            // stretches of other lines near that sample.
            internal Beside[][][] Samples;
            /// <summary>
            /// Per stretch, the ground point at its middle, where Apply asks whether a watcher is
            /// near.
            /// </summary>
            internal Vector3[] Middles;
        }

        static readonly List<Lining> Linings = new List<Lining>();

        // One span between two points of a line. AlongFrom is how far along its
        // own line the span begins, so the stretch a point of it lies on is
        // computed rather than searched for.
        struct Span
        {
            /// <summary>
            /// Index into the list handed to Match, not a route id.
            /// </summary>
            internal int Route;
            internal Vector3 From;
            internal Vector3 To;
            internal float AlongFrom;
        }

        /// <summary>
        /// Collections reused by Apply and Watchers and cleared on each use, so a check builds no
        /// new ones; Outbox and Declined instead live across ticks.
        /// </summary>
        static readonly Dictionary<ZDOID, TradeRoute.Record> ById = new Dictionary<ZDOID, TradeRoute.Record>();
        static readonly List<Vector3> WatchedFrom = new List<Vector3>();
        static readonly Dictionary<ZDOID, int[]> SeenNow = new Dictionary<ZDOID, int[]>();
        /// <summary>
        /// Orders awaiting an answer, by ticket.
        /// </summary>
        static readonly Dictionary<int, Outgoing> Outbox = new Dictionary<int, Outgoing>();
        /// <summary>
        /// Declined orders by DeclinedKey, holding the unscaled time until which they are not sent
        /// again.
        /// </summary>
        static readonly Dictionary<string, float> Declined = new Dictionary<string, float>();

        struct Beside
        {
            internal ZDOID Route;
            internal int Segment;
        }

        // Where somebody is: the players this peer knows of and, on the server,
        // every connected peer's position.
        static List<Vector3> Watchers()
        {
            // The shared list is returned, so a caller must be done with it before the next call
            // refills it.
            List<Vector3> watchers = WatchedFrom;
            watchers.Clear();
            foreach (Player player in Player.GetAllPlayers())
            {
                if (player != null)
                {
                    watchers.Add(player.transform.position);
                }
            }
            // Peers' reference positions are added only on the server, which is where Apply runs.
            if (ZNet.instance != null && ZNet.instance.IsServer())
            {
                foreach (ZNetPeer peer in ZNet.instance.GetConnectedPeers())
                {
                    if (peer != null)
                    {
                        watchers.Add(peer.m_refPos);
                    }
                }
            }
            return watchers;
        }

        static bool Watched(Vector3 middle, List<Vector3> watchers)
        {
            foreach (Vector3 watcher in watchers)
            {
                // Ground distance only, height ignored: a watcher 50 m across and 40 m above a
                // middle is still within 64 m.
                if (Utils.DistanceXZ(middle, watcher) <= Certainly)
                {
                    return true;
                }
            }
            return false;
        }

        // Walks every line and, at every sample, notes the stretches of other
        // lines that are near it. Run when the world's set of lines changes.
        static void Match(List<TradeRoute.Record> routes)
        {
            // Linings is rebuilt from scratch; a route missing from the new list simply drops out.
            Linings.Clear();

            float sameRoad = SameRoad;
            float stretch = StretchLength;

            // Every span of every line put into the cells it passes within
            // sameRoad of, so a sample asks only of the spans in its own cell.
            Dictionary<long, List<Span>> spans = new Dictionary<long, List<Span>>();
            // Routes without stretches are indexed too; when one lies along a sample, the clamp
            // below reports it as stretch 0.
            for (int r = 0; r < routes.Count; r++)
            {
                List<Vector3> points = routes[r].Points;
                float along = 0f;
                for (int p = 1; p < points.Count; p++)
                {
                    Vector3 from = points[p - 1];
                    Vector3 to = points[p];
                    Span line = new Span
                    {
                        Route = r,
                        From = from,
                        To = to,
                        AlongFrom = along
                    };
                    // AlongFrom has to be the distance before this span, so along advances only
                    // after the span is made.
                    along += Utils.DistanceXZ(from, to);
                    // The span's box widened by sameRoad on every side, in cells. Example with
                    // sameRoad 4: a span from x 10 to x 40 covers cells floor(6/32)=0 through
                    // floor(44/32)=1, so any point within 4 m of it looks in a cell that holds it.
                    int first = Cell(Mathf.Min(from.x, to.x) - sameRoad);
                    int last = Cell(Mathf.Max(from.x, to.x) + sameRoad);
                    int firstZ = Cell(Mathf.Min(from.z, to.z) - sameRoad);
                    int lastZ = Cell(Mathf.Max(from.z, to.z) + sameRoad);
                    for (int cx = first; cx <= last; cx++)
                    {
                        for (int cz = firstZ; cz <= lastZ; cz++)
                        {
                            long key = Key(cx, cz);
                            if (!spans.TryGetValue(key, out List<Span> inCell))
                            {
                                inCell = new List<Span>();
                                spans[key] = inCell;
                            }
                            inCell.Add(line);
                        }
                    }
                }
            }

            // Each sample of a line asks once for the stretch of every other
            // route that lies nearest to it.
            List<Beside> bySample = new List<Beside>();
            // Kept in step with bySample: entry k is the ground distance to the span that gave
            // bySample[k].
            List<float> bySampleMetres = new List<float>();
            for (int r = 0; r < routes.Count; r++)
            {
                TradeRoute.Record line = routes[r];
                // count is the number of stretches. Samples past the last stretch's end are put
                // into the last stretch by the clamp below.
                int count = line.Segments.Length;
                if (count == 0 || line.Points.Count < 2)
                {
                    continue;
                }

                // Samples per stretch, gathered in lists because their number is known only after
                // the walk; at a 2 m step a full 16 m stretch gets eight.
                List<Beside[]>[] samples = new List<Beside[]>[count];
                for (int i = 0; i < count; i++)
                {
                    samples[i] = new List<Beside[]>();
                }

                // The middle of every stretch, where it is asked whether somebody
                // is watching it; a stretch the line does not reach keeps the
                // line's last point.
                Vector3[] middles = new Vector3[count];
                for (int i = 0; i < count; i++)
                {
                    middles[i] = line.Points[line.Points.Count - 1];
                }
                bool any = false;
                float along = 0f;
                // Samples sit at 1, 3, 5 and so on metres along the line. nextMark carries over
                // from span to span, so the spacing ignores where spans meet.
                float nextMark = SampleStep * 0.5f;
                for (int p = 1; p < line.Points.Count; p++)
                {
                    Vector3 from = line.Points[p - 1];
                    Vector3 to = line.Points[p];
                    float length = Utils.DistanceXZ(from, to);
                    // Spans under a centimetre are skipped, which keeps the divisions by length
                    // below finite.
                    if (length < 0.01f)
                    {
                        continue;
                    }
                    // Places every stretch middle that falls within this span; stretch m's middle
                    // lies (m+0.5) times stretch along the line. Example with 16 m stretches and a
                    // span from 20 to 50 m: the first mark is ceil(20/16-0.5)=1, middles at 24 and
                    // 40 m are set, and 56 m ends the loop.
                    for (int mark = Mathf.Max(0, Mathf.CeilToInt(along / stretch - 0.5f)); mark < count && (mark + 0.5f) * stretch <= along + length; mark++)
                    {
                        middles[mark] = Vector3.Lerp(from, to, ((mark + 0.5f) * stretch - along) / length);
                    }
                    for (; nextMark <= along + length; nextMark += SampleStep)
                    {
                        Vector3 point = Vector3.Lerp(from, to, (nextMark - along) / length);
                        // Example: the sample at 33 m with 16 m stretches belongs to stretch
                        // floor(33/16)=2.
                        int segment = Mathf.Clamp(Mathf.FloorToInt(nextMark / stretch), 0, count - 1);
                        bySample.Clear();
                        bySampleMetres.Clear();
                        // Only the sample's own cell is asked; indexing already put every span
                        // into every cell within sameRoad of it.
                        if (spans.TryGetValue(Key(Cell(point.x), Cell(point.z)), out List<Span> inCell))
                        {
                            foreach (Span span in inCell)
                            {
                                // A line is never matched against itself, even where it doubles
                                // back over its own ground.
                                if (span.Route == r)
                                {
                                    continue;
                                }
                                // fromAlong holds the ground distance to the span; toAlong, how
                                // far along the span the nearest point sits.
                                float fromAlong = ToSpan(point, span.From, span.To, out float toAlong);
                                if (fromAlong > sameRoad)
                                {
                                    continue;
                                }
                                TradeRoute.Record them = routes[span.Route];
                                // The neighbour's stretch comes from its own along-distance.
                                // Example: AlongFrom 40 and toAlong 9 with 16 m stretches give
                                // floor(49/16)=3. The clamp keeps it within that route's
                                // stretches.
                                int beside = Mathf.Clamp(Mathf.FloorToInt((span.AlongFrom + toAlong) / stretch), 0, Mathf.Max(0, them.Segments.Length - 1));
                                // At most one entry per other route per sample.
                                int at = bySample.FindIndex(b => b.Route == them.Id);
                                // When two spans of the same line are near the
                                // sample, the nearer one is the one kept.
                                if (at < 0)
                                {
                                    bySample.Add(new Beside { Route = them.Id, Segment = beside });
                                    bySampleMetres.Add(fromAlong);
                                }
                                else if (fromAlong < bySampleMetres[at])
                                {
                                    bySample[at] = new Beside { Route = them.Id, Segment = beside };
                                    bySampleMetres[at] = fromAlong;
                                }
                            }
                        }
                        // any notes that at least one sample found a neighbour.
                        if (bySample.Count > 0)
                        {
                            any = true;
                        }
                        // An empty sample is kept too: it counts against the
                        // share of the stretch that lies along other roads.
                        samples[segment].Add(bySample.ToArray());
                    }
                    along += length;
                }
                if (!any)
                {
                    continue;
                }

                // Only lines with some neighbour get a Lining, so Apply and Measured find no entry
                // for a line that lies along nothing.
                Lining lining = new Lining
                {
                    Id = line.Id,
                    Samples = new Beside[count][][],
                    Middles = middles
                };
                for (int i = 0; i < count; i++)
                {
                    lining.Samples[i] = samples[i].ToArray();
                }
                Linings.Add(lining);
            }
        }

        // Lets every stretch take the state of the built roads it lies along.
        // Server only.
        static void Apply(List<TradeRoute.Record> routes)
        {
            // Neighbours are looked up here; routes for which TradeRoute.IsPath holds are left out
            // and so never lend their state.
            Dictionary<ZDOID, TradeRoute.Record> byId = ById;
            byId.Clear();
            foreach (TradeRoute.Record record in routes)
            {
                if (!TradeRoute.IsPath(record))
                {
                    byId[record.Id] = record;
                }
            }
            List<Vector3> watchers = Watchers();
            Dictionary<ZDOID, int[]> seenNow = SeenNow;
            // Stamps are read from each ZDO once per pass and shared by every stretch that asks.
            seenNow.Clear();
            foreach (Lining lining in Linings)
            {
                TradeRoute.Record line = null;
                foreach (TradeRoute.Record record in routes)
                {
                    if (record.Id == lining.Id)
                    {
                        line = record;
                        break;
                    }
                }
                // A line whose stretch count changed since Match no longer fits its samples; it is
                // passed over until the changed count alters Shape and Match runs again.
                if (line == null || line.Segments.Length != lining.Samples.Length)
                {
                    continue;
                }
                int[] seen = SeenOf(line, seenNow);
                List<Edit> edits = null;
                HashSet<ZDOID> besides = null;
                for (int i = 0; i < lining.Samples.Length; i++)
                {
                    TradeRoute.Stretch state = line.StateOf(i);
                    // Paved is the top worth, so nothing can raise it.
                    if (state == TradeRoute.Stretch.Paved)
                    {
                        continue;
                    }
                    Beside[][] samples = lining.Samples[i];
                    // Without this, paved >= enough would hold at zero samples and a stretch with
                    // no evidence would take Paved.
                    if (samples.Length == 0)
                    {
                        continue;
                    }
                    // This stretch's last measurement time, zero if never measured.
                    int mine = seen[i];
                    int paved = 0;
                    int built = 0;
                    int newest = 0;
                    foreach (Beside[] sample in samples)
                    {
                        int best = 0;
                        foreach (Beside beside in sample)
                        {
                            if (!byId.TryGetValue(beside.Route, out TradeRoute.Record them))
                            {
                                continue;
                            }
                            int[] theirSeen = SeenOf(them, seenNow);
                            // A stretch index outside the stamps reads as never measured.
                            int theirs = beside.Segment >= 0 && beside.Segment < theirSeen.Length ? theirSeen[beside.Segment] : 0;
                            // Only what was measured after this stretch was.
                            if (mine != 0 && theirs <= mine)
                            {
                                continue;
                            }
                            int worth = Worth(them.StateOf(beside.Segment));
                            if (worth >= 2)
                            {
                                // newest becomes the edit's stamp, so Merge's Inherited rule
                                // weighs the stretch's own measurement against the newest evidence
                                // that it is built.
                                newest = Mathf.Max(newest, theirs);
                            }
                            best = Mathf.Max(best, worth);
                        }
                        // A sample counts once, by its best neighbour, and a paved sample also
                        // counts as built.
                        if (best >= 3)
                        {
                            paved++;
                        }
                        if (best >= 2)
                        {
                            built++;
                        }
                    }
                    // Example: 8 samples at the 0.8 default make enough 6.4, so 7 samples are
                    // needed; Paved is checked first, then Built.
                    float enough = samples.Length * BuiltEnough;
                    TradeRoute.Stretch taken = paved >= enough
                        ? TradeRoute.Stretch.Paved
                        : built >= enough ? TradeRoute.Stretch.Built : default(TradeRoute.Stretch);
                    // The taken state must be worth more than what the stretch holds, and no
                    // watcher may be within Certainly of its middle.
                    if (Worth(taken) <= Worth(state) || Watched(lining.Middles[i], watchers))
                    {
                        continue;
                    }
                    if (edits == null)
                    {
                        edits = new List<Edit>();
                    }
                    // Sent as Inherited, so the holder applies it only if the stretch still lacks
                    // a newer measurement when it arrives.
                    edits.Add(new Edit(i, (byte)taken, Rule.Inherited, newest));
                    if (besides == null)
                    {
                        besides = new HashSet<ZDOID>();
                    }
                    // besides only names routes in the log line below; it changes no state.
                    foreach (Beside[] sample in samples)
                    {
                        foreach (Beside beside in sample)
                        {
                            if (byId.TryGetValue(beside.Route, out TradeRoute.Record them) && Worth(them.StateOf(beside.Segment)) >= 2)
                            {
                                besides.Add(beside.Route);
                            }
                        }
                    }
                }
                if (edits == null)
                {
                    continue;
                }
                // Submit answers Handed when the ZDO is held elsewhere, so only stretches written
                // here are logged as taken.
                int takenCount = Submit(line, edits, "inherited");
                if (takenCount > 0)
                {
                    Diagnostics.Log($"Innangard[route]: route {line.Id} takes {takenCount} stretch(es) ({takenCount * StretchLength:0} m) as built: the road of route(s) {string.Join(", ", Said(besides))} lies along them (within {SameRoad:0.0}m); now {Share(line):0}% built");
                }
            }
        }

        /// <summary>
        /// Reads a route's stamps from its ZDO on first ask and keeps them in the given dictionary
        /// for the rest of the pass.
        /// </summary>
        static int[] SeenOf(TradeRoute.Record route, Dictionary<ZDOID, int[]> seen)
        {
            if (!seen.TryGetValue(route.Id, out int[] when))
            {
                when = Seen(ZDOMan.instance.GetZDO(route.Id), route.Segments.Length);
                seen[route.Id] = when;
            }
            return when;
        }

        // A player measured these stretches of a route lower than they were;
        // the stretches of other routes that lie along them go down with them
        // where at least half of their samples lie along the lowered ground.
        internal static void Measured(TradeRoute.Record route, List<int> lowered)
        {
            // Null or empty input, or no ZDO manager, does nothing.
            if (route == null || lowered == null || lowered.Count == 0 || ZDOMan.instance == null)
            {
                return;
            }
            Lining lining = null;
            foreach (Lining candidate in Linings)
            {
                if (candidate.Id == route.Id)
                {
                    lining = candidate;
                    break;
                }
            }
            // Without a current Lining for the route there is nothing lying along it to take down.
            if (lining == null || lining.Samples.Length != route.Segments.Length)
            {
                return;
            }
            Dictionary<ZDOID, Dictionary<int, TradeRoute.Stretch>> told = null;
            foreach (int segment in lowered)
            {
                if (segment < 0 || segment >= lining.Samples.Length)
                {
                    continue;
                }
                TradeRoute.Stretch state = route.StateOf(segment);
                // Stretches now reading Strayed or Paved are not passed on.
                if (state == TradeRoute.Stretch.Strayed || state == TradeRoute.Stretch.Paved)
                {
                    continue;
                }
                foreach (Beside[] sample in lining.Samples[segment])
                {
                    foreach (Beside beside in sample)
                    {
                        if (told == null)
                        {
                            told = new Dictionary<ZDOID, Dictionary<int, TradeRoute.Stretch>>();
                        }
                        if (!told.TryGetValue(beside.Route, out Dictionary<int, TradeRoute.Stretch> states))
                        {
                            states = new Dictionary<int, TradeRoute.Stretch>();
                            told[beside.Route] = states;
                        }
                        // Each neighbour stretch is told the state of the lowered stretch it lies
                        // along; when several reach the same one, the last in the list wins.
                        states[beside.Segment] = state;
                    }
                }
            }
            if (told == null)
            {
                return;
            }
            // Fresh route records are read here, not the ones Match saw.
            foreach (TradeRoute.Record other in TradeRoute.All())
            {
                if (other.Id == route.Id || !told.TryGetValue(other.Id, out Dictionary<int, TradeRoute.Stretch> states))
                {
                    continue;
                }
                Lining theirs = null;
                foreach (Lining candidate in Linings)
                {
                    if (candidate.Id == other.Id)
                    {
                        theirs = candidate;
                        break;
                    }
                }
                if (theirs == null || theirs.Samples.Length != other.Segments.Length)
                {
                    continue;
                }
                List<Edit> edits = null;
                foreach (KeyValuePair<int, TradeRoute.Stretch> pair in states)
                {
                    int segment = pair.Key;
                    // Only a stretch worth more than the told state can go down.
                    if (segment < 0 || segment >= other.Segments.Length || Worth(other.StateOf(segment)) <= Worth(pair.Value))
                    {
                        continue;
                    }
                    Beside[][] samples = theirs.Samples[segment];
                    int agreeing = 0;
                    foreach (Beside[] sample in samples)
                    {
                        foreach (Beside beside in sample)
                        {
                            // A sample agrees when any of its neighbours is a lowered stretch of
                            // this route now holding the told state; the break counts each sample
                            // once.
                            if (beside.Route == route.Id && lowered.Contains(beside.Segment) && route.StateOf(beside.Segment) == pair.Value)
                            {
                                agreeing++;
                                break;
                            }
                        }
                    }
                    // At least half must agree. Example: 8 samples need 4 agreeing; 7 samples also
                    // need 4, since 3 times 2 is under 7.
                    if (samples.Length == 0 || agreeing * 2 < samples.Length)
                    {
                        continue;
                    }
                    if (edits == null)
                    {
                        edits = new List<Edit>();
                    }
                    // Stamped with now, so Merge's Lowered rule lets it through only over
                    // measurements older than this moment.
                    edits.Add(new Edit(segment, (byte)pair.Value, Rule.Lowered, Now()));
                }
                if (edits == null)
                {
                    continue;
                }
                // As in Apply, only a local write returns a positive count to log.
                int dropped = Submit(other, edits, string.Format("lowered with route {0}", route.Id));
                if (dropped > 0)
                {
                    Diagnostics.Log($"Innangard[route]: route {other.Id} drops {dropped} stretch(es) with route {route.Id}: a player measured the road it lies along as gone; now {Share(other):0}% built");
                }
            }
        }

        static IEnumerable<string> Said(HashSet<ZDOID> ids)
        {
            foreach (ZDOID id in ids)
            {
                yield return id.ToString();
            }
        }

        // The percentage of a route's stretches that are built or paved.
        static float Share(TradeRoute.Record route)
        {
            // A route without stretches reports 0 rather than dividing by zero.
            if (route.Segments.Length == 0)
            {
                return 0f;
            }
            int built = 0;
            for (int i = 0; i < route.Segments.Length; i++)
            {
                if (Worth(route.StateOf(i)) >= 2)
                {
                    built++;
                }
            }
            // Example: 3 of 12 stretches built or paved gives 25.
            return 100f * built / route.Segments.Length;
        }

        /// <summary>
        /// Ranks states so rules can compare them: Paved 3, Built 2, Strayed 1, anything else 0.
        /// Worth 2 or more counts as built throughout.
        /// </summary>
        static int Worth(TradeRoute.Stretch state)
        {
            switch (state)
            {
                case TradeRoute.Stretch.Paved:
                    return 3;
                case TradeRoute.Stretch.Built:
                    return 2;
                case TradeRoute.Stretch.Strayed:
                    return 1;
                default:
                    return 0;
            }
        }

        static int WorthOf(byte packed)
        {
            // Only the low two bits of a stored stretch byte are read as its state.
            return Worth((TradeRoute.Stretch)(packed & 3));
        }

        // The world time in whole seconds, never below one, which is what every
        // measurement is stamped with.
        internal static int Now()
        {
            double seconds = ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : 0d;
            // Zero is kept for a stretch never measured, so a stamp is at least one; the upper
            // clamp keeps the cast from overflowing.
            return (int)Math.Max(1d, Math.Min(int.MaxValue, seconds));
        }

        // When each stretch of a route was last measured; zero where it never was.
        static int[] Seen(ZDO zdo, int count)
        {
            // Missing bytes or a length other than four per stretch yield all zeros, that is,
            // never measured.
            int[] when = new int[Mathf.Max(0, count)];
            byte[] bytes = zdo != null && zdo.IsValid() ? zdo.GetByteArray(ZdoSegmentsSeen, null) : null;
            if (bytes == null || bytes.Length != count * 4)
            {
                return when;
            }
            for (int i = 0; i < count; i++)
            {
                when[i] = BitConverter.ToInt32(bytes, i * 4);
            }
            return when;
        }

        static byte[] SeenBytes(int[] when)
        {
            // Each stamp is written low byte first into four bytes at i*4, the offsets Seen reads
            // back.
            byte[] bytes = new byte[when.Length * 4];
            for (int i = 0; i < when.Length; i++)
            {
                int value = when[i];
                bytes[i * 4] = (byte)value;
                bytes[i * 4 + 1] = (byte)(value >> 8);
                bytes[i * 4 + 2] = (byte)(value >> 16);
                bytes[i * 4 + 3] = (byte)(value >> 24);
            }
            return bytes;
        }

        // How an edit is weighed against what the stretch holds:
        //   Measured  - taken unless a newer measurement stands;
        //   Lowered   - only lowers, and only on evidence newer than the last
        //               measurement of the stretch;
        //   Inherited - only raises, and only where the stretch was never
        //               measured or measured before the evidence was.
        internal enum Rule { Measured, Lowered, Inherited }

        // How an order came out at the peer asked: written, not the holder (the
        // answer names the holder), or nothing left to write into — the route is
        // gone or its stretches no longer fit the order.
        enum Outcome { Written, NotHolder, Reshaped }

        // One declared change to one stretch of one line. Value is one of the
        // line's own states. Seen is the measurement time of the order that made
        // it and is what a later one is measured against. Segment is the stretch
        // it applies to.
        internal readonly struct Edit
        {
            internal readonly int Segment;
            internal readonly byte Value;
            internal readonly Rule Rule;
            internal readonly int Seen;
            internal Edit(int segment, byte value, Rule rule, int seen)
            {
                Segment = segment;
                Value = value;
                Rule = rule;
                Seen = seen;
            }
        }

        // An order sent to a route's holder and not yet answered.
        sealed class Outgoing
        {
            internal int Ticket;
            internal ZDOID Route;
            internal int Count;
            internal List<Edit> Edits;
            internal string Why;
            internal float SentAt;
            internal int Tries;
        }

        // Applies the edits to the stretches by their rules. Returns how many
        // stretches changed; stamped is set when a measurement time changed and
        // accepted counts the edits the rules let through.
        static int Merge(byte[] segments, int[] seen, List<Edit> edits, out bool stamped, out int accepted)
        {
            // stamped and accepted let one pass tell the caller whether stamps need writing even
            // when no stretch value changed.
            stamped = false;
            accepted = 0;
            int changed = 0;
            foreach (Edit edit in edits)
            {
                // Edits for a stretch outside the array are dropped.
                int segment = edit.Segment;
                if (segment < 0 || segment >= segments.Length)
                {
                    continue;
                }
                int worthNow = WorthOf(segments[segment]);
                int worthNew = WorthOf(edit.Value);
                switch (edit.Rule)
                {
                    case Rule.Measured:
                        // Measured: equal stamps pass. Example: stored 100, an edit at 100 is
                        // taken, while a stored 101 makes it skip.
                        if (seen[segment] > edit.Seen)
                        {
                            continue;
                        }
                        break;
                    case Rule.Lowered:
                        // Lowered must both lower the worth and be strictly newer. Example: stored
                        // 100, a lowering stamped 100 is skipped and one stamped 101 is taken.
                        if (worthNew >= worthNow)
                        {
                            continue;
                        }
                        if (seen[segment] >= edit.Seen)
                        {
                            continue;
                        }
                        break;
                    case Rule.Inherited:
                        // Inherited must raise the worth, and the stretch must be unmeasured or
                        // older than the evidence. Example: stored 100, evidence at 120 raising
                        // worth 0 to 2 is taken, evidence at 90 is not.
                        if (worthNew <= worthNow || seen[segment] != 0 && edit.Seen <= seen[segment])
                        {
                            continue;
                        }
                        break;
                    default:
                        continue;
                }
                // Counts edits let through even when they change neither byte nor stamp.
                accepted++;
                if (seen[segment] != edit.Seen)
                {
                    // Later edits to the same stretch are weighed against what earlier ones in the
                    // list wrote.
                    seen[segment] = edit.Seen;
                    stamped = true;
                }
                if (segments[segment] != edit.Value)
                {
                    segments[segment] = edit.Value;
                    changed++;
                }
            }
            return changed;
        }

        // Writes declared changes into a route's ZDO, taking ownership of it.
        // Returns how many stretches changed, or -1 when the stored stretches
        // do not fit the count the edits were made against.
        static int WriteHere(ZDO zdo, int count, List<Edit> edits, TradeRoute.Record record, out int accepted)
        {
            accepted = 0;
            // The stored length must still be the count the edits were made against; otherwise -1
            // says nothing was written.
            byte[] segments = zdo.GetByteArray("inn_route_segments", null);
            if (segments == null || segments.Length != count)
            {
                return -1;
            }
            if (!zdo.IsOwner())
            {
                // Ownership is taken first so the writes below are made as the owner.
                zdo.SetOwner(ZDOMan.GetSessionID());
            }
            // The merge works on a copy; the stored array is replaced only through Set when
            // something changed.
            byte[] merged = (byte[])segments.Clone();
            int[] seen = Seen(zdo, count);
            // lowered holds Merge's count of changed stretches, whichever way they moved.
            int lowered = Merge(merged, seen, edits, out bool stamped, out accepted);
            if (lowered > 0)
            {
                zdo.Set("inn_route_segments", merged);
            }
            // Stamps are written whenever one moved, even with no stretch changed, so a confirming
            // measurement still records its time.
            if (stamped || lowered > 0)
            {
                zdo.Set(ZdoSegmentsSeen, SeenBytes(seen));
            }
            if (lowered > 0)
            {
                // The record is updated only when one is passed and its length still fits; RPC and
                // retry writes pass null.
                if (record != null && record.Segments.Length == count)
                {
                    record.Segments = merged;
                }
                TradeRoute.Invalidate();
            }
            return lowered;
        }

        // Writes the edits where this peer holds the route, or hands them to the
        // route's holder and answers Handed. The local copy is updated either way.
        internal static int Submit(TradeRoute.Record route, List<Edit> edits, string why)
        {
            if (route == null || edits == null || edits.Count == 0 || ZDOMan.instance == null)
            {
                return 0;
            }
            ZDO zdo = ZDOMan.instance.GetZDO(route.Id);
            if (zdo == null || !zdo.IsValid())
            {
                return 0;
            }
            int count = route.Segments.Length;
            // Written here when this peer owns the ZDO or, by Ownership, nobody is simulating it;
            // a -1 from WriteHere reaches the caller as 0.
            if (zdo.IsOwner() || Ownership.NobodyIsSimulating(zdo))
            {
                return Mathf.Max(0, WriteHere(zdo, count, edits, route, out _));
            }
            // Without registered RPCs the order cannot be handed on, and 0 says nothing happened.
            if (ZRoutedRpc.instance == null || !_registered)
            {
                return 0;
            }
            // An order matching one still pending, or one declined within DeclinedFor, is not
            // sent, and the local copy is left as it is.
            if (Sending(route.Id, edits) || RecentlyDeclined(route.Id, edits))
            {
                return Handed;
            }
            Outgoing sent = new Outgoing
            {
                Ticket = ++_lastTicket,
                Route = route.Id,
                Count = count,
                Edits = new List<Edit>(edits),
                Why = why
            };
            Outbox[sent.Ticket] = sent;
            // The owner at this moment; a later Retry picks its target again.
            long holder = zdo.GetOwner();
            Send(sent, holder);
            Diagnostics.Log($"Innangard[road]: {edits.Count} stretch(es) of route {route.Id} ({why}) handed to its holder, peer {holder}");
            // The local copy is replaced with what it will be once the holder
            // has written it.
            byte[] worn = (byte[])route.Segments.Clone();
            // The local merge uses the stamps now on the ZDO and the same rules the holder
            // applies.
            int[] seenNow = Seen(zdo, count);
            Merge(worn, seenNow, edits, out _, out _);
            route.Segments = worn;
            return Handed;
        }

        internal static void Register()
        {
            // Pending orders and declines are forgotten on every registration, so answers to older
            // tickets find nothing.
            Outbox.Clear();
            Declined.Clear();
            _registered = false;
            if (ZRoutedRpc.instance == null)
            {
                return;
            }
            ZRoutedRpc.instance.Register<ZPackage>(WriteRpc, RPC_Write);
            ZRoutedRpc.instance.Register<ZPackage>(AnswerRpc, RPC_Answer);
            ZRoutedRpc.instance.Register<ZPackage>(NoOverlandRpc, RPC_NoOverland);
            _registered = true;
        }

        static void Send(Outgoing outgoing, long to)
        {
            // SentAt restarts the wait for an answer; Tries counts this send.
            outgoing.SentAt = Time.unscaledTime;
            outgoing.Tries++;
            // Layout: route id, ticket, stretch count, number of edits, then segment, value, rule
            // and stamp per edit, read in this order by RPC_Write.
            ZPackage package = new ZPackage();
            package.Write(outgoing.Route);
            package.Write(outgoing.Ticket);
            package.Write(outgoing.Count);
            package.Write(outgoing.Edits.Count);
            foreach (Edit edit in outgoing.Edits)
            {
                package.Write(edit.Segment);
                package.Write((int)edit.Value);
                package.Write((int)edit.Rule);
                package.Write(edit.Seen);
            }
            // A zero target names no peer and goes through the call without a target id.
            if (to == 0L)
            {
                ZRoutedRpc.instance.InvokeRoutedRPC(WriteRpc, package);
                return;
            }
            ZRoutedRpc.instance.InvokeRoutedRPC(to, WriteRpc, package);
        }

        // Sends again every order that has gone unanswered for too long.
        static void SendAgain()
        {
            if (Outbox.Count == 0 || ZDOMan.instance == null || ZRoutedRpc.instance == null)
            {
                return;
            }
            // Late orders are gathered first because Retry removes from Outbox, which must not
            // change while being enumerated.
            List<Outgoing> late = null;
            foreach (Outgoing outgoing in Outbox.Values)
            {
                if (Time.unscaledTime - outgoing.SentAt >= AnswerWithin)
                {
                    if (late == null)
                    {
                        late = new List<Outgoing>();
                    }
                    late.Add(outgoing);
                }
            }
            if (late == null)
            {
                return;
            }
            foreach (Outgoing outgoing in late)
            {
                // 0L leaves the choice of target to Retry.
                Retry(outgoing, 0L);
            }
        }

        static void Retry(Outgoing outgoing, long holder)
        {
            ZDO zdo = ZDOMan.instance.GetZDO(outgoing.Route);
            // A vanished route ends the order.
            if (zdo == null || !zdo.IsValid())
            {
                Outbox.Remove(outgoing.Ticket);
                return;
            }
            if (outgoing.Tries >= MostTries)
            {
                Outbox.Remove(outgoing.Ticket);
                Diagnostics.Log($"Innangard[road]: gave up on {outgoing.Edits.Count} stretch(es) of route {outgoing.Route} ({outgoing.Why}): no holder answered in {outgoing.Tries} tries; measured again on the next visit");
                return;
            }
            // If this peer may write now, the order is applied here and no answer is awaited;
            // Count still guards against a reshaped route.
            if (zdo.IsOwner() || Ownership.NobodyIsSimulating(zdo))
            {
                Outbox.Remove(outgoing.Ticket);
                WriteHere(zdo, outgoing.Count, outgoing.Edits, null, out _);
                return;
            }
            long to = holder;
            if (to == 0L)
            {
                // A client alternates between the owner and everybody.
                to = ZNet.instance != null && ZNet.instance.IsServer() || outgoing.Tries % 2 != 0 ? zdo.GetOwner() : 0L;
            }
            Send(outgoing, to);
        }

        static void RPC_Write(long sender, ZPackage package)
        {
            ZDOID route = package.ReadZDOID();
            int ticket = package.ReadInt();
            int count = package.ReadInt();
            int editCount = package.ReadInt();
            // Edit counts outside 0 to 4096 get no answer at all; the sender keeps retrying until
            // it gives up.
            if (editCount < 0 || editCount > 4096)
            {
                return;
            }
            List<Edit> edits = new List<Edit>(editCount);
            for (int i = 0; i < editCount; i++)
            {
                int segment = package.ReadInt();
                int value = package.ReadInt();
                int rule = package.ReadInt();
                int seen = package.ReadInt();
                // An unknown rule number reaches Merge's default case and is skipped.
                edits.Add(new Edit(segment, (byte)value, (Rule)rule, seen));
            }
            ZDO zdo = ZDOMan.instance?.GetZDO(route);
            int accepted = 0;
            long holder = 0L;
            Outcome outcome;
            // A missing route answers Reshaped, as does a stored stretch count that no longer
            // fits.
            if (zdo == null || !zdo.IsValid())
            {
                outcome = Outcome.Reshaped;
            }
            else if (zdo.IsOwner() || Ownership.NobodyIsSimulating(zdo))
            {
                outcome = WriteHere(zdo, count, edits, null, out accepted) < 0 ? Outcome.Reshaped : Outcome.Written;
            }
            else
            {
                // The answer names the owner, so the sender can go there directly.
                outcome = Outcome.NotHolder;
                holder = zdo.GetOwner();
            }
            if (ZRoutedRpc.instance == null)
            {
                return;
            }
            ZPackage answer = new ZPackage();
            answer.Write(ticket);
            answer.Write((int)outcome);
            answer.Write(accepted);
            answer.Write(holder);
            ZRoutedRpc.instance.InvokeRoutedRPC(sender, AnswerRpc, answer);
        }

        static void RPC_Answer(long sender, ZPackage package)
        {
            int ticket = package.ReadInt();
            Outcome outcome = (Outcome)package.ReadInt();
            int accepted = package.ReadInt();
            long holder = package.ReadLong();
            // Tickets no longer pending are ignored: already answered, given up, or cleared by
            // Register.
            if (!Outbox.TryGetValue(ticket, out Outgoing outgoing))
            {
                return;
            }
            switch (outcome)
            {
                case Outcome.Written:
                    Outbox.Remove(ticket);
                    // Fewer accepted than sent means the holder's rules refused some; the same
                    // order is then held back for DeclinedFor seconds.
                    if (accepted < outgoing.Edits.Count)
                    {
                        RememberDeclined(outgoing.Route, outgoing.Edits);
                        Diagnostics.Log($"Innangard[road]: route {outgoing.Route}'s holder, peer {sender}, took {accepted} of {outgoing.Edits.Count} stretch(es) ({outgoing.Why}); the rest declined: a newer reading stands");
                    }
                    TradeRoute.Invalidate();
                    return;
                case Outcome.Reshaped:
                    Outbox.Remove(ticket);
                    Diagnostics.Log(string.Format("Innangard[road]: {0} stretch(es) of route {1} ({2}) ", outgoing.Edits.Count, outgoing.Route, outgoing.Why) + "declined: the route is gone or was surveyed again");
                    return;
                case Outcome.NotHolder:
                    // The named holder is tried directly unless it is the peer that just said it
                    // does not hold the route; then Retry picks.
                    Retry(outgoing, holder != sender ? holder : 0L);
                    return;
                default:
                    return;
            }
        }

        // Whether the same order for the route is already waiting for an answer.
        static bool Sending(ZDOID route, List<Edit> edits)
        {
            foreach (Outgoing outgoing in Outbox.Values)
            {
                if (outgoing.Route == route && Same(outgoing.Edits, edits))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Compares segment, value and rule in order but not the stamp, so an order differing only
        /// in its time counts as the same.
        /// </summary>
        static bool Same(List<Edit> one, List<Edit> other)
        {
            if (one.Count != other.Count)
            {
                return false;
            }
            for (int i = 0; i < one.Count; i++)
            {
                if (one[i].Segment != other[i].Segment || one[i].Value != other[i].Value || one[i].Rule != other[i].Rule)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Built from the fields Same compares, without the stamp. Example: route id then "|3:2:2"
        /// for stretch 3, value 2, rule Inherited.
        /// </summary>
        static string DeclinedKey(ZDOID route, List<Edit> edits)
        {
            StringBuilder key = new StringBuilder(route.ToString());
            foreach (Edit edit in edits)
            {
                key.Append('|').Append(edit.Segment).Append(':').Append(edit.Value).Append(':').Append((int)edit.Rule);
            }
            return key.ToString();
        }

        // A holder that declined an order is not sent the same order again
        // within DeclinedFor seconds.
        static void RememberDeclined(ZDOID route, List<Edit> edits)
        {
            // Past 256 entries the table is emptied, declines still running included, which keeps
            // it bounded.
            if (Declined.Count > 256)
            {
                Declined.Clear();
            }
            Declined[DeclinedKey(route, edits)] = Time.unscaledTime + DeclinedFor;
        }

        static bool RecentlyDeclined(ZDOID route, List<Edit> edits)
        {
            return Declined.TryGetValue(DeclinedKey(route, edits), out float until) && Time.unscaledTime < until;
        }

        // Notes on a stone that there is no land route to the given code: written
        // here when the stone can be taken, otherwise handed to its holder.
        internal static void RememberNoOverland(ZDO stone, string key, string code, long playerId)
        {
            // Only the no-overland key is accepted, and an empty code is ignored.
            if (stone == null || !stone.IsValid() || string.IsNullOrEmpty(code) || key != NoOverlandKey)
            {
                return;
            }
            // When Ownership.TakeAbandoned succeeds the code is written here; otherwise it goes to
            // the stone's current owner.
            if (Ownership.TakeAbandoned(stone))
            {
                AddCode(stone, code);
                return;
            }
            if (ZRoutedRpc.instance == null || !_registered)
            {
                return;
            }
            ZPackage package = new ZPackage();
            package.Write(stone.m_uid);
            package.Write(playerId);
            package.Write(code);
            ZRoutedRpc.instance.InvokeRoutedRPC(stone.GetOwner(), NoOverlandRpc, package);
            Diagnostics.Log($"Innangard[road]: \"no land route to {code}\" handed to the stone's holder, peer {stone.GetOwner()}");
        }

        static void RPC_NoOverland(long sender, ZPackage package)
        {
            ZDOID id = package.ReadZDOID();
            long playerId = package.ReadLong();
            string code = package.ReadString();
            ZDO stone = ZDOMan.instance?.GetZDO(id);
            // Only the owner writes. A code holding a comma is refused because the stored list is
            // comma-joined and would read it as two codes.
            if (stone == null || !stone.IsValid() || !stone.IsOwner() || string.IsNullOrEmpty(code) || code.IndexOf(',') >= 0)
            {
                return;
            }
            // ZdoWrites.MayMark decides from sender, player and stone position whether the note is
            // accepted.
            if (!ZdoWrites.MayMark(sender, playerId, stone.GetPosition()))
            {
                Diagnostics.Log($"Innangard[road]: \"no land route to {code}\" from peer {sender} declined: not theirs to manage");
                return;
            }
            AddCode(stone, code);
        }

        static void AddCode(ZDO stone, string code)
        {
            // Example: "A" plus "B" stores "A,B"; adding "A" again leaves it unchanged.
            string codes = stone.GetString(NoOverlandKey, string.Empty);
            if (codes.Length > 0)
            {
                foreach (string known in codes.Split(','))
                {
                    if (known == code)
                    {
                        return;
                    }
                }
            }
            stone.Set(NoOverlandKey, codes.Length > 0 ? codes + "," + code : code);
        }

        // The ground distance from a point to a span, and how far along the
        // span the nearest point of it lies.
        static float ToSpan(Vector3 point, Vector3 first, Vector3 last, out float along)
        {
            // Works on the ground plane, x and z only.
            Vector2 at = new Vector2(point.x, point.z);
            Vector2 start = new Vector2(first.x, first.z);
            Vector2 direction = new Vector2(last.x, last.z) - start;
            float lengthSquared = direction.sqrMagnitude;
            // A span shorter than a centimetre is treated as its start point, avoiding a division
            // by almost zero.
            if (lengthSquared < 0.0001f)
            {
                along = 0f;
                return Vector2.Distance(at, start);
            }
            // Example: span (0,0) to (10,0) and point (4,3) give t 0.4, along 4 and a distance of
            // 3. Points beyond either end clamp to that end.
            float t = Mathf.Clamp01(Vector2.Dot(at - start, direction) / lengthSquared);
            along = t * Mathf.Sqrt(lengthSquared);
            return Vector2.Distance(at, start + direction * t);
        }

        static int Cell(float metres)
        {
            // Floor, not truncation, so negative coordinates land in the right cell: -5 m gives
            // cell -1 and 70 m cell 2.
            return Mathf.FloorToInt(metres / Bucket);
        }

        static long Key(int x, int z)
        {
            // x fills the high 32 bits and z the low; masking z stops a negative z from
            // sign-extending over x. Example: Key(1, -1) is 0x1FFFFFFFF.
            return ((long)x << 32) ^ (z & 0xFFFFFFFFL);
        }
    }
}
