/*
 * Finds a walkable line between two settlements, as a coroutine that spreads its work over many
 * frames. Begin starts Run, which gets a picture of each end's walls and asks each picture for a
 * way out. It then searches the open land between the outer ends of those two ways, one leg at a
 * time through any recorded waypoints, with an A* search over a lazily filled Grid. Each leg's
 * cell centres are snapped onto existing road, thinned and snapped again, and then joined between
 * the departure and the reversed arrival. A static flag refuses new surveys while one is running;
 * Finish clears it before it hands the Survey to the callback.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using BepInEx;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace Innangard.Trade;

/// <summary>
///     Surveys a road line between two stones: out of one settlement's walls, across the land between, and in
///     through the other's.
/// </summary>
internal static class RouteSurveyor
{
    /// <summary>
    /// Outcome of a survey. NoStart and NoEnd mean that no walkable cell was found within
    /// StartSearch metres of a leg's start or end. NoLink means the search emptied its open set
    /// without reaching the goal. Unseen means no picture of the far settlement's walls could be
    /// had.
    /// </summary>
    internal enum Verdict
    {
        Ok,
        NoStart,
        NoEnd,
        NoLink,

        /// <summary>
        ///     A settlement at one end is shut in: no way out of its walls was found.
        /// </summary>
        WalledIn,

        /// <summary>
        ///     Too much ground for the cell size that was asked for; the survey refuses rather than freezing the game.
        /// </summary>
        TooLarge,
        Unseen,

        /// <summary>
        ///     The attempt failed only because of one recorded waypoint. Diagnostics name the leg and point to blame.
        /// </summary>
        BadVia
    }

    /// <summary>
    /// Everything a survey reports back through the callback. The counters are totals over every
    /// leg tried, written while each grid is filled and searched.
    /// </summary>
    internal sealed class Survey
    {
        /// <summary>
        /// Set on every exit path before Finish runs.
        /// </summary>
        internal Verdict Result;
        /// <summary>
        /// Horizontal metres along Points. Filled only when the survey succeeds.
        /// </summary>
        internal float Length;
        /// <summary>
        /// Length cut into pieces of the configured segment length, rounded up and at least one.
        /// Also set only on success.
        /// </summary>
        internal int Segments;
        /// <summary>
        /// Cell count of the most recent leg's grid. Each Grid constructor overwrites it, so with
        /// waypoints it describes the last leg tried and is not a sum.
        /// </summary>
        internal int Cells;
        /// <summary>
        /// Cells settled by A*, summed over all legs.
        /// </summary>
        internal int Expanded;
        internal long Milliseconds;
        /// <summary>
        /// Each refusal counter except slope rises once per grid cell, because Walkable caches its
        /// verdict. RefusedSlope rises per rejected step, so one cell can add to it several times.
        /// </summary>
        internal int RefusedWater;
        internal int RefusedMountain;
        internal int RefusedWaste;
        internal int RefusedSlope;
        /// <summary>
        /// Counts both cells blocked by built ground and cells refused beside a settlement's wall.
        /// </summary>
        internal int RefusedBuilt;
        internal int RefusedNoBuild;
        /// <summary>
        /// Walkable cells whose cost was lowered because they already carry road, remembered or
        /// measured.
        /// </summary>
        internal int OnLaidGround;
        /// <summary>
        /// Counted per expanded cell by Grid.Note, not per point on the final line.
        /// </summary>
        internal int CrossedSwamp;
        internal int CrossedMist;
        /// <summary>
        /// True when either end is an outpost. It lets the grid enter mountain and ashlands and
        /// accept steeper steps.
        /// </summary>
        internal bool Path;
        /// <summary>
        /// Length of the finished line lying in no-build ground away from both settlement
        /// positions. It is reported but does not fail the survey.
        /// </summary>
        internal float NoBuildMetres;
        /// <summary>
        /// Index into Run's list of leg points, where 0 is the outer end of the departure. A value
        /// k therefore names the k-th recorded waypoint. Set only together with BadVia.
        /// </summary>
        internal int ViaIndex;
        internal readonly List<Vector3> Points = new List<Vector3>();
        /// <summary>
        /// Name of the settlement blamed for WalledIn or Unseen.
        /// </summary>
        internal string About = string.Empty;
        /// <summary>
        /// Descriptions handed back by TryWayOut for how the line leaves the first settlement and
        /// enters the second.
        /// </summary>
        internal string LeftBy = string.Empty;
        internal string EnteredBy = string.Empty;
    }

    /// <summary>
    /// Carries one leg's verdict and points out of the Leg coroutine, which as an iterator cannot
    /// use out parameters.
    /// </summary>
    private sealed class LegResult
    {
        internal Verdict Result;
        internal readonly List<Vector3> Points = new List<Vector3>();
    }

    /// <summary>
    /// A leg's grid reaches past the box of its two ends by 35% of their distance plus 200 m.
    /// MarginLeast alone pads the box Run uses to gather no-build zones for the ways out.
    /// </summary>
    private const float MarginShare = 0.35f;
    private const float MarginLeast = 200f;
    /// <summary>
    /// A* expansions allowed per frame before the search yields. Raising it shortens surveys but
    /// lengthens frame stalls.
    /// </summary>
    private const int StepsPerFrame = 2000;
    /// <summary>
    /// Radius in metres around a leg's end in which NearestWalkable looks for a walkable cell.
    /// </summary>
    private const float StartSearch = 48f;
    private const float AboveWater = 0.5f;
    private const float EndsMargin = 200f;
    /// <summary>
    /// Seconds Picture waits for the server to answer a request for a settlement's walls.
    /// </summary>
    private const float AskPatience = 5f;
    /// <summary>
    /// Lock against overlapping surveys, together with the time the current one began; see Working.
    /// </summary>
    private static bool _working;
    private static float _startedAt;
    /// <summary>
    /// Seconds after which a survey still marked as running no longer blocks a new one.
    /// </summary>
    private const float LongestSurvey = 120f;
    private const float PathMountainCost = 3.0f;
    private const float PathAshCost = 4.0f;
    private const float PathMaxSlope = 1.2f;
    /// <summary>
    /// Spacing of the fine points SnapToRoad lays and of the samples LeavesTheRoad takes. A quarter
    /// of it, half a metre, is the sideways probe step in CentreOnBand.
    /// </summary>
    private const float SnapStep = 2f;
    /// <summary>
    /// How far to each side CentreOnBand measures a road band.
    /// </summary>
    private const float BandHalf = 3f;
    /// <summary>
    /// A fine point is dropped when it lies within 0.4 m of the line from the last kept point to
    /// the next point, and that line is at most 12 m long.
    /// </summary>
    private const float KeepWithin = 0.4f;
    private const float LongestKept = 12f;

    /// <summary>
    /// Configured grid cell in metres, 8 when the setting is absent. Every user clamps it to at
    /// least 1.
    /// </summary>
    private static float CellSize => InnConfig.RouteCellSize == null ? 8f : InnConfig.RouteCellSize.Value;

    /// <summary>
    /// The timeout means a survey whose coroutine never reached Finish stops blocking new surveys
    /// after LongestSurvey seconds.
    /// </summary>
    internal static bool Working => _working && Time.realtimeSinceStartup - _startedAt < LongestSurvey;

    internal static void Begin(MonoBehaviour host, Vector3 from, Vector3 to, string fromName, string toName,
        Action<Survey> done, List<Vector3> vias = null)
    {
        // When a survey is already running or host is null, this returns without calling done, so
        // the caller gets no callback; the same holds below when no world generator exists.
        if (Working || host == null)
        {
            return;
        }

        if (WorldGenerator.instance == null)
        {
            Diagnostics.Log(
                "Innangard[route]: no world generator to ask; survey not started");
            return;
        }

        // The lock is taken before the coroutine starts, and only Finish releases it.
        _working = true;
        _startedAt = Time.realtimeSinceStartup;
        // The line is treated as a path, with looser rules and no road to be built, when either
        // end stands at an outpost stone.
        host.StartCoroutine(Run(from, to, fromName, toName, done, ToOutpost(from) || ToOutpost(to), vias));
    }

    private static bool ToOutpost(Vector3 end)
    {
        // Having no stone at the position counts as not an outpost.
        FrithstoneRegistry.Record stone = Utangard.StoneAt(end);
        return stone != null && Utangard.Is(stone.Id);
    }

    private static IEnumerator Run(Vector3 from, Vector3 to, string fromName, string toName, Action<Survey> done,
        bool path, List<Vector3> vias)
    {
        // Measures wall time for the whole survey, including every frame it waited.
        Stopwatch clock = Stopwatch.StartNew();
        Survey survey = new Survey { Path = path };
        if (path)
        {
            Diagnostics.Log(
                "Innangard[route]: survey " + fromName + "->" + toName +
                " is a path to a Utangard: mountain and ashlands allowed, steeper ground allowed, and no road will " +
                "be built on it");
        }

        Vector3 endFrom = from;
        Vector3 endTo = to;
        // No-build zones over the box of both ends, padded by 200 m, handed to both pictures when
        // they look for a way out.
        NoBuildZones near = NoBuildZones.Around(
            Mathf.Min(from.x, to.x) - MarginLeast, Mathf.Min(from.z, to.z) - MarginLeast,
            Mathf.Max(from.x, to.x) + MarginLeast, Mathf.Max(from.z, to.z) + MarginLeast);
        // A one-slot array stands in for an out parameter, which an iterator cannot have; Picture
        // fills slot 0.
        SettlementPicture[] got = new SettlementPicture[1];
        IEnumerator asking = Picture(endFrom, fromName, got);
        // The nested coroutine is stepped by hand so that each of its yields passes up through
        // this one.
        while (asking.MoveNext())
        {
            yield return asking.Current;
        }

        SettlementPicture fromPicture = got[0];
        if (fromPicture == null)
        {
            // With no kept picture at all, the start settlement is read from the loaded scene, and
            // its way out is read from the stone standing there.
            fromPicture = SettlementPicture.FromScene(endFrom);
            fromPicture.WayOut = SettlementPicture.ReadWayOut(SettlementPicture.StoneAt(endFrom, out string _));
        }

        // Gives up the frame before the way-out search, which is timed on its own and logged when
        // it reaches 40 ms.
        yield return null;
        Stopwatch opened = Stopwatch.StartNew();
        // Searches for a way out of the walls aimed at the far settlement. On success, departure
        // runs from inside the walls to a point outside them.
        bool leftOut = fromPicture.TryWayOut(endTo, near, out List<Vector3> departure, out survey.LeftBy);
        if (opened.ElapsedMilliseconds >= 40L)
        {
            Diagnostics.Log(
                "Innangard[route]: the way out of " + fromName + " took " + opened.ElapsedMilliseconds + " ms (" +
                fromPicture.Side + "x" + fromPicture.Side + " cells)");
        }

        if (!leftOut)
        {
            survey.Result = Verdict.WalledIn;
            survey.About = fromName;
            Diagnostics.Log(
                "Innangard[route]: survey " + fromName + "->" + toName + ": " + fromName + " is shut in: " +
                fromPicture.Shut);
            Finish(survey, clock, fromName, toName, done);
            yield break;
        }

        got[0] = null;
        asking = Picture(endTo, toName, got);
        while (asking.MoveNext())
        {
            yield return asking.Current;
        }

        SettlementPicture toPicture = got[0];
        // Unlike the start, a far settlement with no picture is not read from the scene. The
        // survey is refused as Unseen instead.
        if (toPicture == null)
        {
            Diagnostics.Log(
                "Innangard[route]: survey " + fromName + "->" + toName + ": nothing here knows where the walls and " +
                "gates of " + toName + " are (no picture kept on its stone, and no records to read it from); refused " +
                "rather than drawn through its fence - somebody has to go there once");
            survey.Result = Verdict.Unseen;
            survey.About = toName;
            Finish(survey, clock, fromName, toName, done);
            yield break;
        }

        // The outer end of the departure becomes the start of the open-land search.
        Vector3 start = departure[departure.Count - 1];
        yield return null;
        opened.Restart();
        // The way into the far settlement is found as a way out of it aimed at start, then
        // reversed below.
        bool reached = toPicture.TryWayOut(start, near, out List<Vector3> arrival, out survey.EnteredBy);
        if (opened.ElapsedMilliseconds >= 40L)
        {
            Diagnostics.Log(
                "Innangard[route]: the way into " + toName + " took " + opened.ElapsedMilliseconds + " ms (" +
                toPicture.Side + "x" + toPicture.Side + " cells)");
        }

        if (!reached)
        {
            survey.Result = Verdict.WalledIn;
            survey.About = toName;
            Diagnostics.Log(
                "Innangard[route]: survey " + fromName + "->" + toName + ": " + toName + " is shut in: " +
                toPicture.Shut);
            Finish(survey, clock, fromName, toName, done);
            yield break;
        }

        // After reversing, arrival runs from outside the far walls inward, so arrival[0] is where
        // the open-land search must end.
        arrival.Reverse();
        Diagnostics.Log(
            "Innangard[route]: survey " + fromName + "->" + toName + " leaves by " + survey.LeftBy + " at " +
            departure[0].x.ToString("0") + ", " + departure[0].z.ToString("0") + " (walls from " + fromPicture.Source +
            ") and enters by " + survey.EnteredBy + " at " + arrival[arrival.Count - 1].x.ToString("0") + ", " +
            arrival[arrival.Count - 1].z.ToString("0") + " (walls from " + toPicture.Source + ")");
        Vector3 enter = arrival[0];

        // Built ground is read once for the whole survey at the grid's cell size, along with a
        // test of whether a point is held by either settlement picture.
        BuiltGround built = BuiltGround.Read(Mathf.Max(1f, CellSize),
            at => fromPicture.Holds(at) || toPicture.Holds(at));
        // Leg endpoints: start, each recorded waypoint in order, then the entry point. Leg i runs
        // from legs[i] to legs[i + 1].
        List<Vector3> legs = new List<Vector3> { start };
        if (vias != null)
        {
            legs.AddRange(vias);
        }

        legs.Add(enter);
        // Index in legs of the last waypoint, which is also the number of waypoints. Zero means
        // there are none.
        int greatest = legs.Count - 2;
        for (int i = 0; i + 1 < legs.Count; i++)
        {
            LegResult spoke = new LegResult();
            // Every leg builds its own grid around its two ends, so the counters on survey keep
            // adding up across legs.
            IEnumerator walking = Leg(legs[i], legs[i + 1], survey, built, fromPicture, toPicture, spoke);
            while (walking.MoveNext())
            {
                yield return walking.Current;
            }

            if (spoke.Result != Verdict.Ok)
            {
                // A failure counts against the route itself when there are no waypoints, when the
                // grid was too large, or when the true start or true end has no walkable cell. Any
                // other failure is blamed on a waypoint.
                bool core = greatest == 0 || spoke.Result == Verdict.TooLarge ||
                            (i == 0 && spoke.Result == Verdict.NoStart) ||
                            (i + 2 == legs.Count && spoke.Result == Verdict.NoEnd);
                if (core)
                {
                    survey.Result = spoke.Result;
                }
                else
                {
                    survey.Result = Verdict.BadVia;
                    // A leg that could not start blames its own start point, which at this point
                    // is always a waypoint. Any other failure blames the leg's end point, capped
                    // at the last waypoint when the failing leg is the final one. With two
                    // waypoints, a NoLink on leg i = 2 gives min(3, 2) = 2, the second waypoint.
                    survey.ViaIndex = spoke.Result == Verdict.NoStart ? i : Mathf.Min(i + 1, greatest);
                    Diagnostics.Log(
                        "Innangard[route]: survey " + fromName + "->" + toName + ": leg " + (i + 1) + " of " +
                        (legs.Count - 1) + " failed " + "(" + Said(spoke.Result) + "); via point " + survey.ViaIndex +
                        " at " + legs[survey.ViaIndex].x.ToString("0") + ", " +
                        legs[survey.ViaIndex].z.ToString("0") + " blamed");
                }

                Finish(survey, clock, fromName, toName, done);
                yield break;
            }

            // Consecutive legs share an endpoint, so a first point within a metre of the line
            // built so far is dropped rather than doubled.
            if (survey.Points.Count > 0 && spoke.Points.Count > 0 &&
                Utils.DistanceXZ(survey.Points[survey.Points.Count - 1], spoke.Points[0]) < 1f)
            {
                spoke.Points.RemoveAt(0);
            }

            survey.Points.AddRange(spoke.Points);
        }

        // The ways out are joined only after every leg has succeeded: the departure goes in front
        // and the reversed arrival at the end.
        survey.Points.InsertRange(0, departure);
        survey.Points.AddRange(arrival);
        // The bounds of the whole line, padded by 200 m, select which no-build zones to measure
        // against; both settlement positions are passed along with the line.
        float minX = float.MaxValue;
        float maxX = float.MinValue;
        float minZ = float.MaxValue;
        float maxZ = float.MinValue;
        foreach (Vector3 p in survey.Points)
        {
            minX = Mathf.Min(minX, p.x);
            maxX = Mathf.Max(maxX, p.x);
            minZ = Mathf.Min(minZ, p.z);
            maxZ = Mathf.Max(maxZ, p.z);
        }

        survey.NoBuildMetres = NoBuildZones.Around(minX - 200f, minZ - 200f, maxX + 200f, maxZ + 200f)
            .MetresInside(survey.Points, out string where, new[] { endFrom, endTo });
        if (survey.NoBuildMetres > 0f)
        {
            Diagnostics.Log(
                "Innangard[route]: survey " + fromName + "->" + toName + ": " + survey.NoBuildMetres.ToString("0") +
                " m of the line " + "lie where nobody may build (" + where + "), away from either settlement - " +
                "no road can be finished there");
        }

        // With 16 m segments, a 100 m line gives ceil(6.25) = 7 segments. A configured length
        // under 1 is treated as 1.
        survey.Length = Along(survey.Points);
        float segment = InnConfig.RouteSegmentLength == null ? 16f : InnConfig.RouteSegmentLength.Value;
        survey.Segments = Mathf.Max(1, Mathf.CeilToInt(survey.Length / Mathf.Max(1f, segment)));
        survey.Result = Verdict.Ok;
        Finish(survey, clock, fromName, toName, done);
    }

    /// <summary>
    ///     The best picture of a settlement's walls kept here; failing that, the server is asked and given a few
    ///     seconds to answer, and failing that, any picture at all.
    /// </summary>
    private static IEnumerator Picture(Vector3 home, string name, SettlementPicture[] got)
    {
        // A picture kept on this peer is taken at once, without asking anyone.
        got[0] = SettlementPicture.Best(home, false);
        if (got[0] != null)
        {
            yield break;
        }

        // Ask returns a request number. A negative one means there is nothing to wait for, and it
        // skips both the wait and the log below.
        int asked = SettlementPicture.Ask(home);
        float until = Time.realtimeSinceStartup + AskPatience;
        bool answered = false;
        // Polled once per frame until Answered reports an answer or AskPatience seconds pass. An
        // answer can still leave slot 0 null when the server had no picture.
        while (asked >= 0 && !answered && Time.realtimeSinceStartup < until)
        {
            yield return null;
            answered = SettlementPicture.Answered(asked, home, out got[0]);
        }

        if (asked >= 0)
        {
            Diagnostics.Log("Innangard[route]: no whole picture of " + name + "'s walls on this peer; the server " +
                            (answered
                                ? got[0] != null ? "sent one" : "had none"
                                : "did not answer"));
        }

        if (got[0] == null)
        {
            // Last resort is Best with its second argument true. Run still has to cope with a null
            // from it.
            got[0] = SettlementPicture.Best(home, true);
        }
    }

    private static void Finish(Survey survey, Stopwatch clock, string fromName, string toName, Action<Survey> done)
    {
        // Every survey, whatever its verdict, ends here. The lock is released before done is
        // invoked, so the callback may start another survey.
        clock.Stop();
        survey.Milliseconds = clock.ElapsedMilliseconds;
        _working = false;
        Diagnostics.Log(
            "Innangard[route]: survey " + fromName + "->" + toName + " cells=" + survey.Cells + " expanded=" +
            survey.Expanded + " " + "ms=" + survey.Milliseconds + " result=" + Said(survey.Result) + " length=" +
            survey.Length.ToString("0") + " points=" + survey.Points.Count + " " + "segments=" + survey.Segments);
        Diagnostics.Log(
            "Innangard[route]: survey refused built=" + survey.RefusedBuilt + " no-build=" + survey.RefusedNoBuild +
            " " + "cells already laid=" + survey.OnLaidGround);
        if (survey.Result == Verdict.Ok && survey.Points.Count > 0)
        {
            Vector3 first = survey.Points[0];
            Vector3 last = survey.Points[survey.Points.Count - 1];
            Diagnostics.Log("Innangard[route]: line starts " + first.x.ToString("0") + ", " +
                            first.z.ToString("0") + " and ends " + last.x.ToString("0") + ", " +
                            last.z.ToString("0"));
            int land = 0;
            int loaded = 0;
            // Samples every 4 m along each piece of the line. Among the samples over loaded
            // terrain, it counts how many already stand on road; terrain that is not loaded is
            // skipped rather than counted as bare.
            for (int j = 1; j < survey.Points.Count; j++)
            {
                float stretch = Vector3.Distance(survey.Points[j - 1], survey.Points[j]);
                for (float along = 0f; along < stretch; along += 4f)
                {
                    Vector3 at = Vector3.Lerp(survey.Points[j - 1], survey.Points[j], along /
                        Mathf.Max(0.01f, stretch));
                    if (Heightmap.FindHeightmap(at) == null)
                    {
                        continue;
                    }

                    loaded++;
                    if (RoadProgress.Surface(at) != RoadProgress.Ground.None)
                    {
                        land++;
                    }
                }
            }

            Diagnostics.Log("Innangard[route]: of the line drawn, " + land + " of " + loaded +
                            " readable " + "samples stand on ground already laid (" + survey.Points.Count +
                            " points, " + "the rest of the line was in ground nobody has loaded)");
        }

        // The biome and slope refusal counts are logged only for failed surveys, where they help
        // explain why no line was found.
        if (survey.Result != Verdict.Ok)
        {
            Diagnostics.Log(
                "Innangard[route]: survey cost breakdown: water=" + survey.RefusedWater + " " +
                "mountain=" + survey.RefusedMountain + " waste=" + survey.RefusedWaste + " slope=" +
                survey.RefusedSlope + " " + "swamp=" + survey.CrossedSwamp + " mist=" + survey.CrossedMist);
        }

        // done may be null, in which case the survey is only logged.
        done?.Invoke(survey);
    }

    private static string Said(Verdict verdict)
    {
        // Lower-case words for the logs. NoLink has no arm of its own and falls to the default.
        return verdict switch
        {
            Verdict.Ok => "ok",
            Verdict.NoStart => "nostart",
            Verdict.NoEnd => "noend",
            Verdict.TooLarge => "toolarge",
            Verdict.WalledIn => "walledin",
            Verdict.Unseen => "unseen",
            Verdict.BadVia => "badvia",
            _ => "nolink"
        };
    }

    private static float Along(List<Vector3> points)
    {
        float total = 0f;
        for (int i = 1; i < points.Count; i++)
        {
            // Horizontal distance only: heights are ignored, so the total is the map distance of
            // the line.
            total += Utils.DistanceXZ(points[i - 1], points[i]);
        }

        return total;
    }

    /// <summary>
    ///     Lays fine points along what was drawn and moves each onto a clay slab that is really there, so the
    ///     road is walked onto rather than past. The start and end stay on ground.
    /// </summary>
    private static void SnapToRoad(List<Vector3> points, Grid grid)
    {
        // With fewer than two points there is nothing to lay between, so each point is only
        // snapped.
        if (points.Count < 2)
        {
            SnapPoints(points, grid);
            return;
        }

        // Lays points about every SnapStep metres. A 5 m piece gets ceil(2.5) = 3 steps, adding
        // points at a third, two thirds and its end.
        List<Vector3> fine = new List<Vector3> { points[0] };
        for (int i = 1; i < points.Count; i++)
        {
            Vector3 a = points[i - 1];
            Vector3 b = points[i];
            int steps = Mathf.Max(1, Mathf.CeilToInt(Utils.DistanceXZ(a, b) / SnapStep));
            for (int n = 1; n <= steps; n++)
            {
                fine.Add(Vector3.Lerp(a, b, n / (float)steps));
            }
        }

        // Snapping could move the ends, so they are put back afterwards, which keeps the leg
        // anchored to the endpoints it was given.
        Vector3 first = fine[0];
        Vector3 last = fine[fine.Count - 1];
        SnapPoints(fine, grid);
        fine[0] = first;
        fine[fine.Count - 1] = last;

        // Centre each point across the road band it stands on, measured sideways in both directions.
        for (int i = 1; i < fine.Count - 1; i++)
        {
            // The heading is taken from neighbour to neighbour, so sideways is perpendicular to
            // the local run of the line. A centred point that the grid refuses stays where it was.
            Vector3 centred = CentreOnBand(fine[i], fine[i + 1] - fine[i - 1]);
            if (!grid.SnapRefused(fine[i], centred))
            {
                fine[i] = centred;
            }
        }

        // On a straight road with points 2 m apart, a point is dropped while the gap from the last
        // kept point to the next stays within 12 m. Such a stretch therefore keeps roughly one
        // point every 12 m, while bends keep more.
        List<Vector3> kept = new List<Vector3> { fine[0] };
        for (int i = 1; i < fine.Count - 1; i++)
        {
            Vector3 previous = kept[kept.Count - 1];
            Vector3 next = fine[i + 1];
            bool gentle = Utils.DistanceXZ(previous, next) <= LongestKept &&
                          OffLine(fine[i], previous, next) <= KeepWithin;
            if (!gentle)
            {
                kept.Add(fine[i]);
            }
        }

        kept.Add(fine[fine.Count - 1]);
        points.Clear();
        points.AddRange(kept);
    }

    private static float OffLine(Vector3 p, Vector3 a, Vector3 b)
    {
        // Horizontal distance from p to the segment a–b, with the foot clamped to the segment. A
        // segment under a centimetre long counts as the point a.
        Vector2 ab = new Vector2(b.x - a.x, b.z - a.z);
        Vector2 ap = new Vector2(p.x - a.x, p.z - a.z);
        float length2 = ab.sqrMagnitude;
        if (length2 < 0.0001f)
        {
            return ap.magnitude;
        }

        float t = Mathf.Clamp01(Vector2.Dot(ap, ab) / length2);
        return (ap - ab * t).magnitude;
    }

    private static Vector3 CentreOnBand(Vector3 at, Vector3 heading)
    {
        heading.y = 0f;
        // Off-road, unloaded or zero-heading points are returned unchanged.
        if (heading.sqrMagnitude < 0.0001f || Heightmap.FindHeightmap(at) == null || RoadProgress.Surface(at) == RoadProgress.Ground.None)
        {
            return at;
        }

        // Horizontal unit vector at right angles to the heading.
        Vector3 sideways = Vector3.Cross(Vector3.up, heading.normalized);
        float edge = 0f;
        float other = 0f;
        // Probes outward in half-metre steps to BandHalf on one side. The last probe still on
        // loaded road gives the band's reach that way, or 0 if the first probe is already off.
        for (float out0 = SnapStep / 4f; out0 <= BandHalf; out0 += SnapStep / 4f)
        {
            Vector3 probe = at - sideways * out0;
            if (Heightmap.FindHeightmap(probe) == null || RoadProgress.Surface(probe) == RoadProgress.Ground.None)
            {
                break;
            }

            edge = out0;
        }

        for (float out0 = SnapStep / 4f; out0 <= BandHalf; out0 += SnapStep / 4f)
        {
            Vector3 probe = at + sideways * out0;
            if (Heightmap.FindHeightmap(probe) == null || RoadProgress.Surface(probe) == RoadProgress.Ground.None)
            {
                break;
            }

            other = out0;
        }

        // Moves halfway toward the wider side. If the road reaches 1 m one way and 2.5 m the
        // other, the point shifts 0.75 m toward the 2.5 m side, leaving 1.75 m each way.
        return at + sideways * ((other - edge) * 0.5f);
    }

    /// <summary>
    ///     Moves each point that is not on road onto the nearest road within a cell's reach, measured in the
    ///     ground or remembered from roads laid before, unless the move is refused. A point already on road is
    ///     left where it was.
    /// </summary>
    private static void SnapPoints(List<Vector3> points, Grid grid)
    {
        // The search radius is one cell, and at least one metre.
        float search = Mathf.Max(1f, CellSize);
        // Remembered roads are read once per call and reused for every point.
        List<KeyValuePair<Vector3, bool>> remembered = RoadMemory.ReadAll();
        for (int i = 0; i < points.Count; i++)
        {
            Vector3 stave = points[i];
            if (Heightmap.FindHeightmap(stave) != null &&
                RoadProgress.Surface(stave) != RoadProgress.Ground.None)
            {
                continue;
            }

            Vector3 best = stave;
            float nearest = search * search;
            bool found = false;
            // Rings one metre apart out to the search radius, with sixteen bearings 22.5 degrees
            // apart on each. Because nearest starts at the squared radius, only hits inside it
            // count, and the nearest wins.
            for (float reach = 1f; reach <= search; reach++)
            {
                for (int p = 0; p < 16; p++)
                {
                    float angle = p * 22.5f;
                    Vector3 around = stave + Quaternion.Euler(0f, angle, 0f) * Vector3.forward * reach;
                    if (Heightmap.FindHeightmap(around) == null ||
                        RoadProgress.Surface(around) == RoadProgress.Ground.None)
                    {
                        continue;
                    }

                    float dx = around.x - stave.x;
                    float dz = around.z - stave.z;
                    float d2 = dx * dx + dz * dz;
                    if (d2 < nearest)
                    {
                        best = around;
                        nearest = d2;
                        found = true;
                    }
                }
            }

            // Ground that is not loaded cannot be measured, so the memory of every road that was laid is
            // asked as well.
            for (int r = 0; r < remembered.Count; r++)
            {
                Vector3 around = remembered[r].Key;
                float dx = around.x - stave.x;
                float dz = around.z - stave.z;
                float d2 = dx * dx + dz * dz;
                if (d2 < nearest)
                {
                    // Only the horizontal place is taken; the point keeps its own height.
                    best = new Vector3(around.x, stave.y, around.z);
                    nearest = d2;
                    found = true;
                }
            }

            // Nothing moves if no road was found or the grid refuses the move.
            if (found && !grid.SnapRefused(stave, best))
            {
                points[i] = best;
            }
        }
    }

    /// <summary>
    ///     Thins a line down to the points that matter (Douglas-Peucker with a two-metre tolerance).
    /// </summary>
    private static void Simplify(Grid grid, List<Vector3> points)
    {
        // Two points or fewer are left as they are.
        if (points.Count < 3)
        {
            return;
        }

        // Both ends are always kept; Split marks every point that deviates by more than 2 m.
        bool[] keep = new bool[points.Count];
        keep[0] = true;
        keep[points.Count - 1] = true;
        Split(points, 0, points.Count - 1, 2f, keep);
        List<Vector3> thinned = new List<Vector3>();
        // anchor is the last kept index. When a kept point skips over dropped ones, the straight
        // run from anchor is checked, and the dropped points are restored if the run fails.
        int anchor = 0;
        for (int i = 0; i < points.Count; i++)
        {
            if (!keep[i])
            {
                continue;
            }

            if (i > anchor + 1)
            {
                // A run restored here keeps every point measured between the two kept points, not
                // just enough of them to pass the check.
                if (!grid.Clear(points[anchor], points[i]) || LeavesTheRoad(points, anchor, i))
                {
                    // A straight line that clips a fence, or cuts a bend off an existing road, goes back to the points that were measured.
                    for (int j = anchor + 1; j < i; j++)
                    {
                        thinned.Add(points[j]);
                    }
                }
            }

            thinned.Add(points[i]);
            anchor = i;
        }

        points.Clear();
        points.AddRange(thinned);
    }

    /// <summary>
    ///     True if the measured points between two indices are all on a road where they can be read, but a
    ///     straight line between the two would lie partly off it.
    /// </summary>
    private static bool LeavesTheRoad(List<Vector3> points, int from, int to)
    {
        // Every point read must be on road. Points over unloaded ground are skipped rather than
        // counted against it.
        bool on = false;
        for (int i = from; i <= to; i++)
        {
            if (Heightmap.FindHeightmap(points[i]) == null)
            {
                continue;
            }

            if (RoadProgress.Surface(points[i]) == RoadProgress.Ground.None)
            {
                return false; // not leaving a road from the start: there was no road being kept here
            }

            on = true;
        }

        if (!on)
        {
            return false; // nobody has measured any of it: the line says where to go, and that is the measurement
        }

        float length = Vector3.Distance(points[from], points[to]);
        // Samples the straight run every SnapStep metres. Any loaded sample off road means the
        // shortcut leaves the road.
        for (float along = 0f; along <= length; along += SnapStep)
        {
            Vector3 at = Vector3.Lerp(points[from], points[to], along / Mathf.Max(0.01f, length));
            if (Heightmap.FindHeightmap(at) == null)
            {
                continue;
            }

            if (RoadProgress.Surface(at) == RoadProgress.Ground.None)
            {
                return true;
            }
        }

        return false;
    }

    private static void Split(List<Vector3> points, int first, int last, float tolerance, bool[] keep)
    {
        // Fewer than one interior point between the two indices leaves nothing to mark.
        if (last <= first + 1)
        {
            return;
        }

        float worst = 0f;
        int worstAt = -1;
        for (int i = first + 1; i < last; i++)
        {
            float distance = FromLine(points[i], points[first], points[last]);
            if (distance > worst)
            {
                worst = distance;
                worstAt = i;
            }
        }

        // worstAt stays -1 when every interior point lies exactly on the line.
        if (worstAt < 0 || worst <= tolerance)
        {
            return; // the straight line between the two is already close enough, measured, to what was walked
        }

        // The farthest point is kept, and both halves are split again around it with the same
        // tolerance.
        keep[worstAt] = true;
        Split(points, first, worstAt, tolerance, keep);
        Split(points, worstAt, last, tolerance, keep);
    }

    private static float FromLine(Vector3 point, Vector3 first, Vector3 last)
    {
        // Same measure as OffLine: horizontal distance to the segment, with the foot clamped and a
        // near-zero segment treated as a point.
        Vector2 p = new Vector2(point.x, point.z);
        Vector2 a = new Vector2(first.x, first.z);
        Vector2 b = new Vector2(last.x, last.z) - a;
        float length2 = b.sqrMagnitude;
        if (length2 < 0.0001f)
        {
            return Vector2.Distance(p, a);
        }

        float along = Mathf.Clamp01(Vector2.Dot(p - a, b) / length2);
        return Vector2.Distance(p, a + b * along);
    }

    /// <summary>
    ///     Searches one leg of the route with A* over the grid, then snaps and thins the line drawn.
    /// </summary>
    private static IEnumerator Leg(Vector3 from, Vector3 to, Survey survey, BuiltGround built,
        SettlementPicture near, SettlementPicture far, LegResult made)
    {
        // The cell limit defaults to 250000 when the setting is absent.
        int maxCells = InnConfig.RouteMaxCells == null ? 250000 : InnConfig.RouteMaxCells.Value;
        Grid grid = new Grid(from, to, survey, built, near, far, maxCells);
        // Checked before anything else, because an oversized grid never allocates its arrays.
        if (grid.Cells > maxCells)
        {
            made.Result = Verdict.TooLarge;
            yield break;
        }

        // Each end is moved to the nearest walkable cell within StartSearch metres. The traced
        // line therefore starts and ends at those cell centres, not at the exact points given.
        int start = grid.NearestWalkable(from);
        if (start < 0)
        {
            made.Result = Verdict.NoStart;
            yield break;
        }

        int goal = grid.NearestWalkable(to);
        if (goal < 0)
        {
            made.Result = Verdict.NoEnd;
            yield break;
        }

        float[] cost = new float[grid.Cells];
        int[] cameFrom = new int[grid.Cells];
        bool[] settled = new bool[grid.Cells];
        for (int i = 0; i < cost.Length; i++)
        {
            cost[i] = float.MaxValue;
            cameFrom[i] = -1;
        }

        // The heap starts with up to 4096 slots and grows by doubling.
        Heap open = new Heap(Mathf.Min(grid.Cells, 4096));
        cost[start] = 0f;
        // A score is the cost so far plus the straight distance to the goal.
        open.Push(start, grid.StraightTo(start, goal));
        int sinceBreath = 0;
        bool found = false;
        while (open.Count > 0)
        {
            int at = open.Pop();
            // A cell can be pushed several times as cheaper costs are found. Only its first pop
            // counts, and later copies are skipped.
            if (settled[at])
            {
                continue;
            }

            settled[at] = true;
            survey.Expanded++;
            if (at == goal)
            {
                found = true;
                break;
            }

            grid.Note(at, survey);
            for (int side = 0; side < 8; side++)
            {
                int onward = grid.Neighbour(at, side, out float step);
                if (onward < 0 || settled[onward])
                {
                    continue;
                }

                float reached = cost[at] + step;
                // A step that does not improve on the best cost already known for that cell is not
                // pushed.
                if (reached >= cost[onward])
                {
                    continue;
                }

                cost[onward] = reached;
                cameFrom[onward] = at;
                open.Push(onward, reached + grid.StraightTo(onward, goal));
            }

            // Yields every StepsPerFrame expansions, so a search over a quarter of a million cells
            // runs across many frames.
            if (++sinceBreath >= StepsPerFrame)
            {
                sinceBreath = 0;
                yield return null;
            }
        }

        if (!found)
        {
            made.Result = Verdict.NoLink;
            yield break;
        }

        // Trace gives cell centres at ground height. They are snapped onto road, thinned, then
        // snapped once more after thinning.
        grid.Trace(cameFrom, start, goal, made.Points);
        SnapToRoad(made.Points, grid);
        Simplify(grid, made.Points);
        SnapToRoad(made.Points, grid);
    }

    /// <summary>
    ///     Every cell the search is allowed to stand on, and what it costs to stand there. Built lazily: most of a
    ///     corridor never gets looked at, and it is looked at once.
    /// </summary>
    private sealed class Grid
    {
        /// <summary>
        /// Metres per cell, at least one.
        /// </summary>
        private readonly float _cell;
        /// <summary>
        /// World position of cell 0, the grid's low corner. Cell centres lie at the origin plus
        /// index times _cell, with no half-cell offset.
        /// </summary>
        private readonly float _originX;
        private readonly float _originZ;
        /// <summary>
        /// Cells across (x) and down (z); indices are row-major, down * _wide + across.
        /// </summary>
        private readonly int _wide;
        private readonly int _high;
        /// <summary>
        /// Low two bits: 0 means not yet evaluated, 1 walkable, 2 refused. Bit 0x4 marks swamp and
        /// 0x8 mistlands, both set only on walkable cells.
        /// </summary>
        private readonly byte[] _known;
        /// <summary>
        /// Ground height per evaluated cell, replaced by the deck height where a bridge carries the
        /// cell over water.
        /// </summary>
        private readonly float[] _height;
        /// <summary>
        /// Cost factor per walkable cell that Neighbour multiplies into each step.
        /// </summary>
        private readonly float[] _multiplier;
        private readonly Survey _survey;
        private readonly BuiltGround _built;
        private readonly RememberedRoads _remembered;

        /// <summary>
        /// The cell count, clamped to int.MaxValue when width times height overflows.
        /// </summary>
        internal readonly int Cells;
        /// <summary>
        /// Replaced in the constructor by the zones around the grid's box.
        /// </summary>
        internal NoBuildZones Zones = new NoBuildZones();

        /// <summary>
        /// A cell of 8 m adds about 5.66 m, the distance from a cell centre to its corner.
        /// </summary>
        private float NoBuildReach =>
            NoBuildZones.Clearance + _cell * 0.7072f; // the diagonal, so no cell is stood on inside a building's ground

        private bool NoBuild(Vector3 at)
        {
            return Zones.Inside(at, NoBuildReach);
        }

        /// <summary>
        /// Combined with road discount: 8 × 0.3 for street ground inside a village. Actually it is
        /// applied only when the ground is not road, so plains inside a village cost 1.1 × 8 = 8.8
        /// per metre.
        /// </summary>
        private const float ThroughTheVillage = 8f; // ground inside a settlement that is not already road costs this many times over

        private readonly SettlementPicture _near;
        private readonly SettlementPicture _far;

        private bool InPicture(Vector3 at, out bool walled)
        {
            // A null picture counts as neither inside nor near a wall.
            walled = (_near != null && _near.WallNear(at)) || (_far != null && _far.WallNear(at));
            return (_near != null && _near.InSettlement(at)) || (_far != null && _far.InSettlement(at));
        }

        internal bool ThroughAWall(Vector3 from, Vector3 to)
        {
            // A segment is blocked only when a picture both touches it and finds it crossing a
            // wall, with Touches checked first.
            return (_near != null && _near.Touches(from, to) && _near.Crosses(from, to)) ||
                   (_far != null && _far.Touches(from, to) && _far.Crosses(from, to));
        }

        /// <summary>
        ///     Refuses a move that lands in no-build ground or next to a settlement's wall, or that crosses a wall
        ///     on the way.
        /// </summary>
        internal bool SnapRefused(Vector3 from, Vector3 to)
        {
            // This uses plain clearance, without the extra cell reach that Walkable adds.
            if (Zones.Inside(to, NoBuildZones.Clearance))
            {
                return true;
            }

            if ((_near != null && _near.WallNear(to)) || (_far != null && _far.WallNear(to)))
            {
                return true;
            }

            return ThroughAWall(from, to);
        }

        internal Grid(Vector3 from, Vector3 to, Survey survey, BuiltGround built,
            SettlementPicture near, SettlementPicture far, int maxCells)
        {
            _survey = survey;
            _built = built;
            _near = near;
            _far = far;
            _remembered = RememberedRoads.Read(Mathf.Max(1f, CellSize));
            _cell = Mathf.Max(1f, CellSize);
            // Two ends 1000 m apart along x give a 550 m margin and a box 2100 by 1100 m. At 8 m
            // cells that is 264 by 139, or 36696 cells.
            float margin = MarginShare * Utils.DistanceXZ(from, to) + MarginLeast;
            float minX = Mathf.Min(from.x, to.x) - margin;
            float minZ = Mathf.Min(from.z, to.z) - margin;
            float maxX = Mathf.Max(from.x, to.x) + margin;
            float maxZ = Mathf.Max(from.z, to.z) + margin;
            _originX = minX;
            _originZ = minZ;
            // Only zones around this leg's box are considered.
            Zones = NoBuildZones.Around(minX, minZ, maxX, maxZ);
            _wide = Mathf.Max(1, Mathf.CeilToInt((maxX - minX) / _cell) + 1);
            _high = Mathf.Max(1, Mathf.CeilToInt((maxZ - minZ) / _cell) + 1);
            long cells = (long)_wide * _high;
            // The product is computed in long so that a huge box clamps to int.MaxValue instead of
            // wrapping.
            Cells = cells > int.MaxValue ? int.MaxValue : (int)cells;
            survey.Cells = Cells;
            // An oversized grid returns before allocating and leaves its arrays null. Only Cells
            // is meaningful then, which is why Leg checks it first.
            if (Cells > maxCells)
            {
                return;
            }

            _known = new byte[Cells];
            _height = new float[Cells];
            _multiplier = new float[Cells];
        }

        /// <summary>
        ///     The world position of a cell's middle. No height: most cells are never looked at.
        /// </summary>
        internal Vector3 Middle(int index)
        {
            // The column is index mod _wide and the row is index divided by _wide.
            int across = index % _wide;
            int down = index / _wide;
            return new Vector3(_originX + across * _cell, 0f, _originZ + down * _cell);
        }

        private int IndexOf(Vector3 world)
        {
            // Rounds to the nearest cell centre and returns -1 outside the grid.
            int across = Mathf.RoundToInt((world.x - _originX) / _cell);
            int down = Mathf.RoundToInt((world.z - _originZ) / _cell);
            if (across < 0 || down < 0 || across >= _wide || down >= _high)
            {
                return -1;
            }

            return down * _wide + across;
        }

        /// <summary>
        ///     The nearest walkable cell within reach, ring by ring, that is not across a wall from the point.
        /// </summary>
        internal int NearestWalkable(Vector3 world)
        {
            // At 8 m cells this gives 6 rings. For ring > 0 only the square's border is visited,
            // and v offsets x while h offsets z.
            int rings = Mathf.CeilToInt(StartSearch / _cell);
            int best = -1;
            float nearest = float.MaxValue;
            for (int ring = 0; ring <= rings; ring++)
            {
                for (int h = -ring; h <= ring; h++)
                {
                    for (int v = -ring; v <= ring; v++)
                    {
                        if (ring > 0 && Mathf.Abs(v) != ring && Mathf.Abs(h) != ring)
                        {
                            continue;
                        }

                        int at = IndexOf(world + new Vector3(v * _cell, 0f, h * _cell));
                        if (at < 0 || !Walkable(at))
                        {
                            continue;
                        }

                        float away = Utils.DistanceXZ(world, Middle(at));
                        // A cell across a wall from the point is passed over, even when it is the
                        // nearest.
                        if (away < nearest && !ThroughAWall(world, Middle(at)))
                        {
                            best = at;
                            nearest = away;
                        }
                    }
                }

                // If the nearest cell found so far is 10 m away with 8 m cells, the search stops
                // once ring × 8 exceeds 18, at ring 3.
                if (best >= 0 && ring * _cell > nearest + _cell)
                {
                    break; // nothing nearer can turn up in a ring this far out
                }
            }

            return best;
        }

        internal bool Walkable(int index)
        {
            // A cached verdict is returned at once, so each cell's height and biome are read at
            // most once per grid.
            int known = _known[index] & 0x3;
            if (known != 0)
            {
                return known == 1;
            }

            Vector3 middle = Middle(index);
            WorldGenerator generator = WorldGenerator.instance;
            // Height from loaded terrain where there is any, otherwise from the world generator.
            float height = Heightmap.GetHeight(middle, out float ground) ? ground : generator.GetHeight(middle.x, middle.z);
            Heightmap.Biome biome = generator.GetBiome(new Vector3(middle.x, 0f, middle.z));
            byte marsh = biome == Heightmap.Biome.Swamp ? (byte)0x4 :
                biome == Heightmap.Biome.Mistlands ? (byte)0x8 : (byte)0x0;
            _height[index] = height;
            // Ground below 30.5 m counts as water. Outside the ocean biome, a bridge deck found
            // there makes the cell walkable at the deck's height.
            if (height < 30.5f)
            {
                if (biome != Heightmap.Biome.Ocean && _built != null &&
                    _built.BridgeHeight(middle, out float deck))
                {
                    height = deck; // a bridge walks on the water: the deck does not count against the spoke
                    _height[index] = deck;
                }
                else
                {
                    _known[index] = 2;
                    _survey.RefusedWater++;
                    return false;
                }
            }
            else if (biome == Heightmap.Biome.Ocean)
            {
                _known[index] = 2;
                _survey.RefusedWater++;
                return false;
            }

            // Mountain and ashlands are refused except on a path to a Utangard; the deep north always is.
            if (biome == Heightmap.Biome.Mountain && !_survey.Path)
            {
                _known[index] = 2;
                _survey.RefusedMountain++;
                return false;
            }

            if ((biome == Heightmap.Biome.AshLands && !_survey.Path) || biome == Heightmap.Biome.DeepNorth)
            {
                _known[index] = 2;
                _survey.RefusedWaste++;
                return false;
            }

            // Uses NoBuildReach, the clearance plus the distance to a cell's corner.
            if (NoBuild(middle))
            {
                _known[index] = 2;
                _survey.RefusedNoBuild++;
                return false;
            }

            if (_built != null && _built.Blocked(middle))
            {
                _known[index] = 2;
                _survey.RefusedBuilt++;
                return false;
            }

            // Ground next to a settlement's walls is never stood on.
            bool pickets = InPicture(middle, out bool walled);
            if (walled)
            {
                _known[index] = 2;
                _survey.RefusedBuilt++;
                return false;
            }

            // Mountain reaches this switch only on a path, and non-path ashlands were refused
            // above, so those fixed factors apply only to paths.
            float multiplier = biome switch
            {
                Heightmap.Biome.Swamp => Cost(biome),
                Heightmap.Biome.Mistlands => Cost(biome),
                Heightmap.Biome.Mountain when _survey.Path => 3.0f,
                Heightmap.Biome.AshLands => 4.0f,
                _ => Cost(biome)
            };

            // Ground that is already road costs less; ground inside a settlement that is not road costs more, so
            // a route through a village rides its own streets.
            float worn = AlreadyRoad(middle);
            // Plains inside a village off road give 1.1 × 8 = 8.8. The same plains on road give
            // 1.1 × 0.3 = 0.33, so a route through a village prefers its streets.
            _multiplier[index] = multiplier * (_built != null ? _built.CostAt(middle) : 1f) *
                                 (pickets && worn >= 1f ? ThroughTheVillage : 1f) * worn;
            _known[index] = (byte)(1 | marsh);
            return true;
        }

        /// <summary>
        ///     0.3 for a cell that is already road, dirt or stone, in the ground or remembered from roads laid
        ///     before; 1 otherwise.
        /// </summary>
        private float AlreadyRoad(Vector3 at)
        {
            // Remembered stone settles the question without sampling the ground.
            RoadProgress.Ground own = _remembered.At(at);
            if (own == RoadProgress.Ground.Stone)
            {
                _survey.OnLaidGround++;
                return 0.3f;
            }

            float step = _cell / 5f; // five samples across the cell, so a narrow old road is not lost between them
            RoadProgress.Ground ground = RoadProgress.Ground.None;
            // Samples a 5 by 5 pattern across the cell at offsets up to 0.4 of a cell, and stops
            // early once stone is found.
            for (int h = -2; h <= 2 && ground != RoadProgress.Ground.Stone; h++)
            {
                for (int v = -2; v <= 2 && ground != RoadProgress.Ground.Stone; v++)
                {
                    ground = Better(ground, RoadProgress.Surface(at + new Vector3(v * step, 0f, h * step)));
                }
            }

            // Remembered dirt still counts when nothing better was measured.
            ground = Better(ground, own);
            if (ground == RoadProgress.Ground.Stone)
            {
                _survey.OnLaidGround++;
                return 0.3f;
            }

            if (ground == RoadProgress.Ground.Dirt)
            {
                _survey.OnLaidGround++;
                return 0.3f; // a dirt road counts as road too
            }

            return 1f;
        }

        private static RoadProgress.Ground Better(RoadProgress.Ground one, RoadProgress.Ground other)
        {
            // Stone outranks dirt, and dirt outranks none.
            if (one == RoadProgress.Ground.Stone || other == RoadProgress.Ground.Stone)
            {
                return RoadProgress.Ground.Stone;
            }

            return one == RoadProgress.Ground.Dirt || other == RoadProgress.Ground.Dirt
                ? RoadProgress.Ground.Dirt
                : RoadProgress.Ground.None;
        }

        private static float Cost(Heightmap.Biome biome)
        {
            // Configurable per-biome factors with defaults; any other biome costs 1.
            return biome switch
            {
                Heightmap.Biome.Swamp => InnConfig.RouteCostSwamp == null ? 4f : InnConfig.RouteCostSwamp.Value,
                Heightmap.Biome.Mistlands => InnConfig.RouteCostMistlands == null
                    ? 3.5f
                    : InnConfig.RouteCostMistlands.Value,
                Heightmap.Biome.BlackForest => InnConfig.RouteCostBlackForest == null
                    ? 1.4f
                    : InnConfig.RouteCostBlackForest.Value,
                Heightmap.Biome.Plains => InnConfig.RouteCostPlains == null ? 1.1f : InnConfig.RouteCostPlains.Value,
                _ => 1f
            };
        }

        /// <summary>
        ///     Counts an expanded cell that lies in swamp or mistlands.
        /// </summary>
        internal void Note(int index, Survey survey)
        {
            // The two marsh bits are exclusive, so a cell counts at most once.
            byte known = _known[index];
            if ((known & 0x4) != 0)
            {
                survey.CrossedSwamp++;
                return;
            }

            if ((known & 0x8) != 0)
            {
                survey.CrossedMist++;
            }
        }

        /// <summary>
        /// (x, z) pairs for eight directions: the first four are straight and the last four
        /// diagonal.
        /// </summary>
        private static readonly int[] Sides = { 1, 0, -1, 0, 0, 1, 0, -1, 1, 1, 1, -1, -1, 1, -1, -1 };

        internal int Neighbour(int at, int side, out float step)
        {
            step = 0f;
            // The row and column are bounds-checked separately, so a step never wraps from one
            // row's edge into the next row.
            int across = at % _wide + Sides[side * 2];
            int down = at / _wide + Sides[side * 2 + 1];
            if (across < 0 || down < 0 || across >= _wide || down >= _high)
            {
                return -1;
            }

            int onward = down * _wide + across;
            if (!Walkable(onward))
            {
                return -1;
            }

            if (ThroughAWall(Middle(at), Middle(onward)))
            {
                return -1; // a spoke does not pass a wall anywhere but 'through a gate'
            }

            // A diagonal run is the cell size times √2.
            float run = (Sides[side * 2] != 0 && Sides[side * 2 + 1] != 0) ? _cell * 1.41421356f : _cell;
            float slope = Mathf.Abs(_height[onward] - _height[at]) / run;
            // The slope limit defaults to 0.7. A path raises it to at least PathMaxSlope but never
            // lowers it.
            float maxSlope = InnConfig.RouteMaxSlope == null ? 0.7f : InnConfig.RouteMaxSlope.Value;
            if (_survey.Path)
            {
                maxSlope = Mathf.Max(maxSlope, PathMaxSlope);
            }

            if (slope > maxSlope)
            {
                _survey.RefusedSlope++;
                return -1;
            }

            float weight = InnConfig.RouteSlopeFactor == null ? 6f : InnConfig.RouteSlopeFactor.Value;
            // With 8 m cells, a straight step rising 2 m has slope 0.25. With weight 6 the step
            // costs 8 × 1 × (1 + 6 × 0.0625) = 11 on ground with factor 1.
            step = run * _multiplier[onward] * (1f + weight * slope * slope);
            return onward;
        }

        /// <summary>
        ///     The length left to walk, measured straight: never more than the walk really is, so the search is
        ///     admissible.
        /// </summary>
        internal float StraightTo(int at, int goal)
        {
            return Utils.DistanceXZ(Middle(at), Middle(goal));
        }

        /// <summary>
        ///     The centres walked, from start to goal, with the ground height at each.
        /// </summary>
        internal void Trace(int[] cameFrom, int start, int goal, List<Vector3> into)
        {
            // Follows cameFrom back from the goal until it reaches start or finds no parent.
            List<int> reversed = new List<int>();
            for (int at = goal; at >= 0; at = cameFrom[at])
            {
                reversed.Add(at);
                if (at == start)
                {
                    break;
                }
            }

            reversed.Reverse();
            foreach (int cell in reversed)
            {
                Vector3 point = Middle(cell);
                point.y = _height[cell];
                into.Add(point);
            }
        }

        /// <summary>
        ///     True if a straight run between two measured points lies only on cells the search could itself walk on,
        ///     with no wall between them.
        /// </summary>
        internal bool Clear(Vector3 from, Vector3 to)
        {
            // A wall check comes first; after that, every sample must fall on a walkable cell
            // inside the grid.
            if (ThroughAWall(from, to))
            {
                return false;
            }

            float length = Utils.DistanceXZ(from, to);
            // Samples roughly every metre, ends included.
            int steps = Mathf.Max(1, Mathf.CeilToInt(length));
            for (int n = 0; n <= steps; n++)
            {
                Vector3 on = Vector3.Lerp(from, to, n / (float)steps);
                int cell = IndexOf(on);
                if (cell < 0 || !Walkable(cell))
                {
                    return false;
                }
            }

            return true;
        }
    }

    /// <summary>
    ///     A binary min-heap of cells by score: the open set of the search, cheapest first.
    /// </summary>
    internal sealed class Heap
    {
        /// <summary>
        /// Parallel arrays of cell and score, laid out as a binary heap with the smallest score at
        /// index 0.
        /// </summary>
        private int[] _cell;
        private float[] _score;
        internal int Count;

        internal Heap(int room)
        {
            // Holds at least 16 slots.
            _cell = new int[Mathf.Max(16, room)];
            _score = new float[_cell.Length];
        }

        internal void Push(int cell, float score)
        {
            // A full heap doubles both arrays before the new entry is added.
            if (Count == _cell.Length)
            {
                Array.Resize(ref _cell, Count * 2);
                Array.Resize(ref _score, Count * 2);
            }

            int at = Count++;
            _cell[at] = cell;
            _score[at] = score;
            // Sifts the new entry up while its parent scores higher; equal scores stop the climb.
            while (at > 0)
            {
                int parent = (at - 1) / 2;
                if (_score[parent] <= _score[at])
                {
                    break;
                }

                Swap(parent, at);
                at = parent;
            }
        }

        /// <summary>
        /// The caller must check Count &gt; 0 first, because an empty heap is not guarded here.
        /// </summary>
        internal int Pop()
        {
            int cell = _cell[0];
            Count--;
            // The last entry is moved into the root and then sifted down toward the smaller child.
            _cell[0] = _cell[Count];
            _score[0] = _score[Count];
            int at = 0;
            while (true)
            {
                int left = at * 2 + 1;
                int right = left + 1;
                int smallest = at;
                if (left < Count && _score[left] < _score[smallest])
                {
                    smallest = left;
                }

                if (right < Count && _score[right] < _score[smallest])
                {
                    smallest = right;
                }

                if (smallest == at)
                {
                    break;
                }

                Swap(smallest, at);
                at = smallest;
            }

            return cell;
        }

        private void Swap(int one, int other)
        {
            int cellCopy = _cell[one];
            _cell[one] = _cell[other];
            _cell[other] = cellCopy;
            float scoreCopy = _score[one];
            _score[one] = _score[other];
            _score[other] = scoreCopy;
        }
    }
}
