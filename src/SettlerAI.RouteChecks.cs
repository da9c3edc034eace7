/*
 * Decides whether a settler may follow a route, and walks the settler along recovery routes. The
 * route checks test Valheim's own path (m_path) corner by corner for water, tilted roofs, teleport
 * portals and corners outside the settlement, and they test straight lines for roofs or water.
 * Each check keeps its answer for 0.5 s, and some also keep the spot they refused, which
 * RefusedCornerAhead, RefusedGroundWithin and the Note* log methods read later.
 * MaintainRecoveryRouteCore moves along _recoveryRoute, allows a wider reach at sharp turns and
 * holds at a corner until the next leg clears. It then hands movement back to the requested target
 * through FinishRecoveryRoute. InspectRoute is a static report that builds text lines and keeps no
 * state.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Innangard;

internal sealed partial class SettlerAI : MonsterAI
{
    /// <summary>
    /// Tests points on the ground along the straight line from the settler to target and reports
    /// whether any of them stands on a roof, as CivilPathPlanner.StandsOnARoof judges it.
    /// </summary>
    private bool RoofBetween(Vector3 target)
    {
        // The cached answer is reused while it is under 0.5 s old and neither target nor the
        // settler has moved 0.75 m horizontally. For example, asking again 0.3 s later with the
        // target moved 0.5 m returns the old answer.
        if (_roofLineValid
            && Time.time - _roofLineCheckedAt < 0.5f
            && Utils.DistanceXZ(_roofLineTarget, target) < 0.75f
            && Utils.DistanceXZ(_roofLineOrigin, transform.position) < 0.75f)
        {
            return _roofLineCached;
        }
        // The cache is filled before sampling, with a default of false, so the early break below
        // leaves a valid entry.
        _roofLineValid = true;
        _roofLineCheckedAt = Time.time;
        _roofLineTarget = target;
        _roofLineOrigin = transform.position;
        _roofLineCached = false;

        var from = transform.position;
        // The count is distance divided by RoofSampleSpacing, rounded up and capped at
        // RoofMostSamples. A very long line therefore gets wider gaps between samples rather than
        // more raycasts.
        var samples = Mathf.Min(
            Mathf.CeilToInt(Utils.DistanceXZ(from, target) / RoofSampleSpacing),
            RoofMostSamples);
        // Only interior points are tested, and both ends are skipped. With 0 or 1 samples (target
        // within one spacing) nothing is tested and the answer is false.
        for (var i = 1; i < samples; i++)
        {
            // Each sample is dropped to the ground height before it is tested
            var along = Vector3.Lerp(from, target, i / (float)samples);
            if (ZoneSystem.instance != null
                && ZoneSystem.instance.GetGroundHeight(along, out var ground))
            {
                // When no ground height is available, the interpolated height between the two ends
                // is kept.
                along.y = ground;
            }
            if (CivilPathPlanner.StandsOnARoof(along))
            {
                _roofLineCached = true;
                break;
            }
        }
        return _roofLineCached;
    }

    /// <summary>
    /// Uses the same 0.5 s and 0.75 m cache rule as RoofBetween, and does the real work in
    /// ProbeWaterBetween.
    /// </summary>
    private bool WaterBetween(Vector3 target)
    {
        if (_waterValid
            && Time.time - _waterCheckedAt < 0.5f
            && Utils.DistanceXZ(_waterTarget, target) < 0.75f
            && Utils.DistanceXZ(_waterOrigin, transform.position) < 0.75f)
            return _waterCached;
        _waterValid = true;
        _waterCheckedAt = Time.time;
        _waterTarget = target;
        _waterOrigin = transform.position;
        _waterCached = ProbeWaterBetween(target);
        return _waterCached;
    }

    /// <summary>
    /// A settler that is already swimming is never told there is water ahead, and legs under 4 m
    /// are never tested.
    /// </summary>
    private bool ProbeWaterBetween(Vector3 target)
    {
        if (m_character == null || m_character.IsSwimming())
            return false;
        var from = transform.position;
        var distance = Utils.DistanceXZ(from, target);
        if (distance < 4f)
            return false;
        // Unlike RoofBetween, the count has no cap, so a longer leg costs more samples. Only
        // interior points are tested.
        var samples = Mathf.CeilToInt(distance / WaterSampleSpacing);
        for (var i = 1; i < samples; i++)
        {
            var sample = Vector3.Lerp(from, target, i / (float)samples);
            // A sample out over the open river must start at the ground, not
            // at whatever is above it
            if (ZoneSystem.instance != null
                && ZoneSystem.instance.GetGroundHeight(sample, out var ground))
                sample.y = ground;
            if (WorkArea.Submerged(sample))
                return true;
        }
        return false;
    }

    /// <summary>Whether Valheim's own <c>GetPath</c> runs the settler through the
    /// water somewhere along its corners.</summary>
    private bool VanillaRouteSwims()
    {
        // The cache is keyed on time alone, so within 0.5 s a replaced m_path still gets the old
        // answer. The early returns above leave _swimCached untouched.
        if (MaySwim || m_path == null || m_path.Count == 0
            || m_character == null || m_character.IsSwimming())
            return false;
        if (Time.time - _swimCheckedAt < 0.5f)
            return _swimCached;
        _swimCheckedAt = Time.time;
        _swimCached = false;
        for (var i = 0; i < m_path.Count; i++)
        {
            // Stops at the first submerged corner, so the log line is written at most once per
            // measurement.
            if (WorkArea.Submerged(m_path[i]))
            {
                _swimCached = true;
                Diagnostics.Navigation(
                    $"Innangard[ai]: {NavigationActor} refused a vanilla route that went through the water");
                break;
            }
        }
        return _swimCached;
    }

    /// <summary>Whether the first submerged vanilla corner is close ahead (one of
    /// the first two corners, or within 4m), and remembers where it is.</summary>
    private bool WetLegNear()
    {
        // Not cached. Sets _firstWetCorner and _firstWetIndex, which NoteWetStop and
        // NoteWalkingCompletePath print. A wet corner at index 0 or 1 counts as near at any
        // distance. At index 3 it counts only within 4 m: 3.5 m gives true and 10 m gives false.
        if (m_path == null)
            return false;
        var here = transform.position;
        for (var i = 0; i < m_path.Count; i++)
        {
            if (WorkArea.Submerged(m_path[i]))
            {
                _firstWetCorner = m_path[i];
                _firstWetIndex = i;
                return i <= 1
                    || Utils.DistanceXZ(here, m_path[i]) <= 4f;
            }
        }
        return false;
    }

    /// <summary>Whether a corner refused for water, for a roof or for a portal
    /// lies just ahead on the native path.</summary>
    private bool RefusedCornerAhead()
    {
        // Water is refused only when its first wet corner is near. Roof and portal use the spot
        // remembered by their own check, which is read only after that check answered true.
        if (!MaySwim && VanillaRouteSwims() && WetLegNear())
            return true;
        return (VanillaRouteClimbsARoof() && CornerIsNext(_roofCachedAt))
               || (VanillaRouteThroughAPortal() && CornerIsNext(_portalCachedAt));
    }

    /// <summary>
    /// Logs only when the path in hand reaches the errand (VanillaPathEndsShort is false) and no
    /// door route, recovery route or failing path explains the stop. The log is limited to once per
    /// 5 s.
    /// </summary>
    private void NoteHeldOnCompletePath(string rule, Vector3 errand)
    {
        if (!Diagnostics.Enabled || Time.time < _nextHeldReport || m_path == null || m_path.Count == 0
            || _doorRoute != null || _recoveryRoute != null || _pathFailing
            || VanillaPathEndsShort(errand))
        {
            return;
        }
        _nextHeldReport = Time.time + 5f;
        var here = transform.position;
        var next = m_path[0];
        Diagnostics.Log(
            $"Innangard[stall]: {NavigationActor} held still by {rule} with Valheim's complete path in hand " +
            $"({m_path.Count} corners, next {next.x:0.0},{next.y:0.0},{next.z:0.0}, {Utils.DistanceXZ(here, next):0.0}m); " +
            $"at {here.x:0.0},{here.y:0.0},{here.z:0.0}, errand {Utils.DistanceXZ(here, errand):0.0}m off");
    }

    /// <summary>
    /// True when the corner is within 4 m of the settler horizontally, or within 1.2 m of either of
    /// the first two path corners.
    /// </summary>
    private bool CornerIsNext(Vector3 corner)
    {
        if (Utils.DistanceXZ(transform.position, corner) <= 4f)
            return true;
        for (var i = 0; m_path != null && i < m_path.Count && i < 2; i++)
        {
            if (Utils.DistanceXZ(m_path[i], corner) <= 1.2f)
                return true;
        }
        return false;
    }

    /// <summary>
    /// Shares _nextWetReport with NoteWetStop, so the two log lines together appear at most once
    /// per 5 s.
    /// </summary>
    private void NoteWalkingCompletePath(Vector3 errand)
    {
        if (!Diagnostics.Enabled || Time.time < _nextWetReport)
            return;
        _nextWetReport = Time.time + 5f;
        var here = transform.position;
        // The water entry reads _firstWetIndex and _firstWetCorner as last set by WetLegNear. The
        // index is printed 1-based.
        string wet = !MaySwim && VanillaRouteSwims()
            ? $"water from corner {_firstWetIndex + 1} at {_firstWetCorner.x:0.0},{_firstWetCorner.z:0.0}"
            : null;
        if (VanillaRouteClimbsARoof())
        {
            // Entries are joined with ", ". When nothing is found, wet stays null and the message
            // says "nothing refused".
            wet = (wet == null ? string.Empty : wet + ", ")
                  + $"a roof corner at {_roofCachedAt.x:0.0},{_roofCachedAt.z:0.0}";
        }
        if (VanillaRouteThroughAPortal())
        {
            wet = (wet == null ? string.Empty : wet + ", ")
                  + $"a portal at {_portalCachedAt.x:0.0},{_portalCachedAt.z:0.0}";
        }
        Diagnostics.Log(
            $"Innangard[ai]: {NavigationActor} walks Valheim's complete path ({m_path.Count} corners) - " +
            $"{wet ?? "nothing refused"} is further on than the next leg; errand {Utils.DistanceXZ(here, errand):0.0}m off");
    }

    /// <summary>Logs, at most once per interval, that the settler stops at the
    /// water's edge because Valheim's next leg is wet.</summary>
    private void NoteWetStop(Vector3 errand)
    {
        // Shares its 5 s limit with NoteWalkingCompletePath through _nextWetReport.
        if (!Diagnostics.Enabled || Time.time < _nextWetReport)
            return;
        _nextWetReport = Time.time + 5f;
        var here = transform.position;
        Diagnostics.Log(
            $"Innangard[stall]: {NavigationActor} stops at the water's edge at {here.x:0.0},{here.y:0.0},{here.z:0.0} - " +
            $"Valheim's next leg is wet (corner {_firstWetIndex + 1} at {_firstWetCorner.x:0.0},{_firstWetCorner.y:0.0},{_firstWetCorner.z:0.0}); " +
            $"errand {Utils.DistanceXZ(here, errand):0.0}m off");
    }

    /// <summary>Whether a leg of Valheim's own <c>GetPath</c> passes within a
    /// portal's reach, and remembers where that portal is.</summary>
    private bool VanillaRouteThroughAPortal()
    {
        // Each leg runs from the previous corner to the next one, with the first leg starting at
        // the settler. The first portal near any leg stops the search and is remembered in
        // _portalCachedAt.
        if (m_path == null || m_path.Count == 0)
            return false;
        if (Time.time - _portalCheckedAt < 0.5f)
            return _portalCached;
        _portalCheckedAt = Time.time;
        _portalCached = false;
        var portals = SceneObjectCache.GetOnPieces<TeleportWorld>(2f);
        // With no portals, _portalCached is already false, so the early return still leaves a
        // consistent cache.
        if (portals.Length == 0)
            return false;
        var previous = transform.position;
        for (var i = 0; i < m_path.Count && !_portalCached; i++)
        {
            var corner = m_path[i];
            foreach (var portal in portals)
            {
                if (portal == null)
                    continue;
                var mouth = portal.transform.position;
                // Portals well above or below both ends of the leg are not in its way
                if (Mathf.Abs(mouth.y - corner.y) > 2.5f && Mathf.Abs(mouth.y - previous.y) > 2.5f)
                    continue;
                // Closest point of the leg to the portal, on the ground plane
                var from = new Vector2(previous.x, previous.z);
                var to = new Vector2(corner.x, corner.z);
                var point = new Vector2(mouth.x, mouth.z);
                var along = to - from;
                // The portal is projected onto the leg with fraction = dot(point - from, along) /
                // |along|², clamped to 0..1. For example, a leg from (0,0) to (10,0) and a portal
                // at (4,1) give fraction 0.4, closest point (4,0) and a distance of 1. A
                // zero-length leg uses its start point.
                var fraction = along.sqrMagnitude < 0.0001f
                    ? 0f
                    : Mathf.Clamp01(Vector2.Dot(point - from, along) / along.sqrMagnitude);
                if (Vector2.Distance(from + along * fraction, point) >= PortalMouth)
                    continue;
                _portalCached = true;
                _portalCachedAt = mouth;
                Diagnostics.Navigation(
                    $"Innangard[ai]: {NavigationActor} refused a vanilla route through a portal at " +
                    $"{mouth.x:0.0},{mouth.z:0.0}");
                break;
            }
            // The next leg starts where this one ended.
            previous = corner;
        }
        return _portalCached;
    }

    /// <summary>Whether Valheim's own <c>GetPath</c> carries the settler over a
    /// roof along any of its corners. Re-measured only once the remembered
    /// result is stale.</summary>
    private bool VanillaRouteClimbsARoof()
    {
        // Records the first corner that stands on a roof in _roofCachedAt. Both branches below
        // stop at that corner.
        if (m_path == null || m_path.Count == 0)
            return false;
        if (Time.time - _roofCheckedAt < 0.5f)
            return _roofCached;
        _roofCheckedAt = Time.time;
        _roofCached = false;
        for (var i = 0; i < m_path.Count; i++)
        {
            if (!CornerStandsOnARoof(m_path[i]))
            {
                continue;
            }
            _roofCached = true;
            _roofCachedAt = m_path[i];
            // With diagnostics off it stops here, before DescribeTiltedUnder, which would cast
            // another ray.
            if (!Diagnostics.Enabled)
            {
                break;
            }
            var corner = m_path[i];
            Diagnostics.Navigation(
                $"Innangard[ai]: {NavigationActor}" +
                $" refused a vanilla route that went over a roof - corner {i + 1}/{m_path.Count} at " +
                $"{corner.x:0.0},{corner.y:0.0},{corner.z:0.0} on {DescribeTiltedUnder(corner)}");
            break;
        }
        return _roofCached;
    }

    /// <summary>Whether a refused roof corner or portal is within the given
    /// reach of the settler.</summary>
    private bool RefusedGroundWithin(bool overRoof, bool throughPortal, float reach) =>
        (overRoof && Utils.DistanceXZ(transform.position, _roofCachedAt) <= reach)
        || (throughPortal && Utils.DistanceXZ(transform.position, _portalCachedAt) <= reach);

    /// <summary>Whether a vanilla chase route stopped clearly short of the errand.</summary>
    private bool VanillaPathEndsShort(Vector3 errand)
    {
        // The path counts as short when its last corner is horizontally farther than max(requested
        // stop, 0.9) + 1 m from the errand, or more than 1.5 m off its height. For example, a stop
        // distance of 0.5 gives a 1.9 m limit, so a last corner 2.5 m away is short.
        if (m_path == null || m_path.Count == 0)
            return false;
        var last = m_path[m_path.Count - 1];
        return Utils.DistanceXZ(last, errand) > Mathf.Max(_requestedStopDistance, 0.9f) + 1.0f
               || Mathf.Abs(last.y - errand.y) > 1.5f;
    }

    /// <summary>Whether a refused surface is near the settler and Valheim's own
    /// path in hand stops short of the errand.</summary>
    private bool StandAgainstRefusedPath(Vector3 errand, bool overRoof, bool throughPortal)
    {
        // A refused spot within 32 m counts, but only together with a path that ends short of the
        // errand.
        return RefusedGroundWithin(overRoof, throughPortal, 32f)
               && VanillaPathEndsShort(errand);
    }

    /// <summary>
    /// Whether the topmost surface under a corner is a tilted building piece
    /// with no walkable ground within a step below it.
    /// </summary>
    private static bool CornerStandsOnARoof(Vector3 point)
    {
        // Casts down from 0.6 m above the corner for LedgeDrop metres into the shared static
        // TiltHits buffer. Hits beyond the buffer's length are lost, and any later cast overwrites
        // the buffer. The hits come back unsorted, so the topmost one is found by the shortest
        // distance. Hits on Character colliders are ignored.
        var obstacles = CivilPathPlanner.ObstacleMask;
        var count = Physics.RaycastNonAlloc(
            point + Vector3.up * 0.6f, Vector3.down, TiltHits,
            LedgeDrop, obstacles, QueryTriggerInteraction.Ignore);
        var top = -1;
        for (var i = 0; i < count; i++)
        {
            var hit = TiltHits[i];
            if (hit.collider == null || hit.collider.GetComponentInParent<Character>() != null)
                continue;
            if (top < 0 || hit.distance < TiltHits[top].distance)
                top = i;
        }
        if (top < 0)
            return false;
        var roof = TiltHits[top];
        // A near-flat top is a floor, not a roof
        if (Vector3.Dot(roof.normal, Vector3.up) > 0.97f)
            return false;
        var piece = roof.collider.GetComponentInParent<Piece>();
        if (piece == null)
            return false;
        // Stairs and ladders are meant to be climbed
        var name = piece.gameObject.name;
        // The name test is a case-insensitive substring match, so any piece whose object name
        // contains "stair" or "ladder" is never a roof.
        if (name.IndexOf("stair", StringComparison.OrdinalIgnoreCase) >= 0
            || name.IndexOf("ladder", StringComparison.OrdinalIgnoreCase) >= 0)
            return false;
        // Walkable ground a step under the tilted top means the corner is on the ground
        for (var i = 0; i < count; i++)
        {
            if (i == top)
                continue;
            var other = TiltHits[i];
            if (other.collider == null || other.collider.GetComponentInParent<Character>() != null)
                continue;
            if (other.point.y > roof.point.y || Vector3.Dot(other.normal, Vector3.up) < 0.7f)
                continue;
            var otherPiece = other.collider.GetComponentInParent<Piece>();
            // Only flat surfaces or bare terrain count as that ground
            if (Vector3.Dot(other.normal, Vector3.up) <= 0.97f
                && otherPiece != null)
                continue;
            if (roof.point.y - other.point.y <= RoofLipHeight)
                return false;
        }
        return true;
    }

    /// <summary>
    /// Makes the same cast as CornerStandsOnARoof into the same buffer, so it must not run between
    /// that method's cast and its reads.
    /// </summary>
    private static string DescribeTiltedUnder(Vector3 point)
    {
        var obstacles = CivilPathPlanner.ObstacleMask;
        var count = Physics.RaycastNonAlloc(
            point + Vector3.up * 0.6f, Vector3.down, TiltHits,
            LedgeDrop, obstacles, QueryTriggerInteraction.Ignore);
        // Only the filled part of the buffer is sorted with RaycastHitDistance.Instance. The first
        // hit listed is marked (top).
        Array.Sort(TiltHits, 0, count, RaycastHitDistance.Instance);
        string verdict = null;
        var first = true;
        for (var i = 0; i < count; i++)
        {
            var hit = TiltHits[i];
            if (hit.collider == null || hit.collider.GetComponentInParent<Character>() != null)
                continue;
            var piece = hit.collider.GetComponentInParent<Piece>();
            var name = piece != null ? piece.gameObject.name : hit.collider.name;
            // The slope is acos(normal.y) in degrees, so normal.y 0.866 gives 30deg. The height is
            // printed relative to the corner, always with a sign.
            var slope = Mathf.Acos(Mathf.Clamp(hit.normal.y, -1f, 1f)) * Mathf.Rad2Deg;
            verdict = (verdict == null ? string.Empty : verdict + ", ")
                      + $"{name} {slope:0}deg {hit.point.y - point.y:+0.00;-0.00}m"
                      + (first ? " (top)" : string.Empty);
            first = false;
        }
        return verdict ?? "nothing";
    }

    /// <summary>Diagnostic report for a start and an errand: what Valheim's own
    /// pathfinder returns with a verdict for each corner, what the planner
    /// returns, and where one could stand on either side of each nearby door.</summary>
    internal static List<string> InspectRoute(Vector3 from, Vector3 to, Transform mover)
    {
        var results = new List<string>();
        results.Add(
            $"from {from.x:0.0},{from.y:0.0},{from.z:0.0} to {to.x:0.0},{to.y:0.0},{to.z:0.0} " +
            $"({Utils.DistanceXZ(from, to):0.0}m across, {to.y - from.y:0.0}m up)");
        var valheim = new List<Vector3>();
        // The first call fills valheim with corners. The second passes no list and other flags,
        // and only its bool is reported, as full=.
        var found = Pathfinding.instance != null
                    && Pathfinding.instance.GetPath(from, to, valheim, Pathfinding.AgentType.Humanoid, false, true, false);
        var full = Pathfinding.instance != null
                   && Pathfinding.instance.GetPath(from, to, null, Pathfinding.AgentType.Humanoid, true, false, false);
        if (!found || valheim.Count == 0)
        {
            results.Add("valheim: no path");
        }
        else
        {
            var end = valheim[valheim.Count - 1];
            results.Add(
                $"valheim: {valheim.Count} corners, full={full}, ends {Utils.DistanceXZ(end, to):0.0}m short, " +
                $"{end.y - to.y:0.0}m off the errand's height");
            for (var i = 0; i < valheim.Count; i++)
            {
                var corner = valheim[i];
                var roof = CivilPathPlanner.StandsOnARoof(corner);
                var roofTopped = CornerStandsOnARoof(corner);
                // The verdicts are tested in order: water first, then the tilted-top test, and
                // only then the planner's own roof test.
                var verdict = WorkArea.Submerged(corner) ? "REFUSED: water"
                    : roofTopped ? "REFUSED: roof (tilted top, no ground within a step under it)"
                    : roof ? "walked: roof lip on the ground (old test said roof)"
                    : "walked";
                results.Add(
                    $"  {i + 1}/{valheim.Count} {corner.x:0.0},{corner.y:0.0},{corner.z:0.0} " +
                    $"({Utils.DistanceXZ(from, corner):0.0}m on): {verdict}; under it: " +
                    DescribeTiltedUnder(corner));
            }
        }
        if (CivilPathPlanner.TryBuildPath(from, to, mover, "inn.seatrade route", out var routed, true, 30f)
            && routed != null && routed.Count > 0)
        {
            var end = routed[routed.Count - 1];
            results.Add(
                $"planner: {routed.Count} waypoints, ends {Utils.DistanceXZ(end, to):0.0}m short at " +
                $"{end.x:0.0},{end.y:0.0},{end.z:0.0}");
        }
        else
        {
            results.Add(
                $"planner: no route (proved unreachable={CivilPathPlanner.LastSearchProvedUnreachable}, " +
                $"shut door in the way="
                + (CivilPathPlanner.LastShutDoorInTheWay != null
                    ? CivilPathPlanner.LastShutDoorInTheWay.transform.position.ToString("F1")
                    : "none") + ")");
        }
        // Each door near the route: where one could stand in front of it and
        // behind it, and what the world says about that place
        foreach (var door in SceneObjectCache.Get<Door>(1f))
        {
            if (door == null || door.m_nview == null || !door.m_nview.IsValid()) continue;
            var position = door.transform.position;
            var distanceFrom = Utils.DistanceXZ(position, from);
            var toErrand = Utils.DistanceXZ(position, to);
            // Only doors within 15 m of the start or the errand are reported.
            if (Mathf.Min(distanceFrom, toErrand) > 15f) continue;
            var probeAxis = door.transform.forward;
            probeAxis.y = 0f;
            // Uses the door's facing flattened onto the ground. If that facing is vertical, world
            // forward is used instead.
            probeAxis = probeAxis.sqrMagnitude > 0.0001f ? probeAxis.normalized : Vector3.forward;
            var probes = string.Empty;
            var arms = new[] { 1f, -1f };
            foreach (var sign in arms)
            {
                string description;
                // Probes 1.2 m in front of the door (sign +1) and 1.2 m behind it (sign -1).
                if (CivilPathPlanner.TryProjectWalkPoint(position + probeAxis * (1.2f * sign), mover, out var stand, false))
                {
                    description =
                        $"stand {stand.x:0.0},{stand.y:0.0},{stand.z:0.0}, widest body {CivilPathPlanner.WidestBodyAt(stand, mover):0.00}m, " +
                        $"cramped by {CivilPathPlanner.WhatCrampsAt(stand, mover)}, valheim from start {CivilPathPlanner.HasRoute(from, stand, Pathfinding.AgentType.Humanoid)}, " +
                        $"to the errand {Utils.DistanceXZ(stand, to):0.0}m";
                }
                else
                    description = "no standing place";
                probes += (sign > 0 ? " front: " : " | back: ") + description;
            }
            results.Add(
                $"door {door.gameObject.name} at {position.x:0.0},{position.y:0.0},{position.z:0.0} " +
                $"state {door.m_nview.GetZDO().GetInt(ZDOVars.s_state)} " +
                $"({distanceFrom:0.0}m from the start, {toErrand:0.0}m from the errand);{probes}");
        }

        return results;
    }

    /// <summary>Logs, at most once per interval, that the settler stopped rather
    /// than walk Valheim's path over a roof or through a portal.</summary>
    private void NoteRefusedVanillaLeg(Vector3 errand)
    {
        // Has its own 5 s limit, separate from the water log lines. The message says roof whenever
        // _roofCached is set, and portal otherwise.
        if (!Diagnostics.Enabled || Time.time < _nextRefusedLegReport)
        {
            return;
        }
        _nextRefusedLegReport = Time.time + 5f;
        var here = transform.position;
        var legEnd = "no corners";
        if (m_path != null && m_path.Count > 0)
        {
            var end = m_path[m_path.Count - 1];
            legEnd = $"{m_path.Count} corner(s) ending at {end.x:0.0},{end.y:0.0},{end.z:0.0}, " +
                     $"{Utils.DistanceXZ(end, errand):0.0}m short of the errand";
        }
        Diagnostics.Log(
            $"Innangard[stall]: {NavigationActor} stopped instead of walking Valheim's path " +
            $"{(_roofCached ? "over a roof" : "through a portal")} " +
            $"({legEnd}); no door or planner route either - standing at {here.x:0.0},{here.y:0.0},{here.z:0.0}, " +
            $"errand {errand.x:0.0},{errand.y:0.0},{errand.z:0.0} ({Utils.DistanceXZ(here, errand):0.0}m off)");
    }

    /// <summary>
    /// A new escape is wanted when none is active, or when the settler is within 0.65 m of the
    /// current escape point.
    /// </summary>
    internal static bool ShouldRefreshRoofEscape(bool active, float distanceToEscapePoint)
        => !active || distanceToEscapePoint <= 0.65f;

    private bool VanillaRouteWanders(Vector3 target)
    {
        // Reuses the cached answer for 0.5 s while the target stays within 0.75 m. Unlike
        // RoofBetween, the settler's own position is not part of the key.
        if (_controller == null || m_path is null || m_path.Count == 0)
            return false;    if (Time.time - _wanderCheckedAt < 0.5f
            && Utils.DistanceXZ(_wanderTarget, target) < 0.75f)
            return _wanderCached;    _wanderCheckedAt = Time.time;
        _wanderTarget = target;
        _wanderCached = false;
        // When either end lies outside the settlement, there is nothing to refuse, and the false
        // answer stays cached.
        if (!_controller.InSettlementArea(transform.position) || !_controller.InSettlementArea(target))
            return false;
        for (var i = 0; i < m_path.Count; i++)
        {
            if (!_controller.InSettlementArea(m_path[i]))
            {
                _wanderCached = true;
                Diagnostics.Navigation(
                    $"Innangard[ai]: {NavigationActor} refused a vanilla route that " +
                    "left the settlement to reach something inside it");
                break;
            }
        }
        return _wanderCached;
    }

    /// <summary>
    /// The last waypoint always uses ReachedWaypoint. Interior waypoints compare the flattened
    /// incoming and outgoing directions: turns of 35° or less use ReachedWaypoint and sharper turns
    /// use ReachedCorner. For example, arriving along +x and leaving along +z is a 90° turn and
    /// uses ReachedCorner.
    /// </summary>
    private float ReachRadius(WaypointRoute route)
    {
        var index = route.Index;
        if (index + 1 >= route.Points.Count)
            return ReachedWaypoint;

        // For the first waypoint, the incoming leg is measured from the settler's current
        // position.
        var incoming = route.Points[index] - (index > 0 ? route.Points[index - 1] : transform.position);
        var outgoing = route.Points[index + 1] - route.Points[index];
        incoming.y = outgoing.y = 0f;
        // Legs shorter than 0.1 m horizontally have no usable direction.
        if (incoming.sqrMagnitude < 0.01f || outgoing.sqrMagnitude < 0.01f)
            return ReachedWaypoint;

        if (Vector3.Angle(incoming, outgoing) <= 35f)
            return ReachedWaypoint;
        return ReachedCorner;
    }

    /// <summary>
    /// Allows the turn when the settler is within 0.08 m of the corner or the next leg is clear.
    /// Otherwise it times how long the settler has waited at this corner. The first refusal at a
    /// new corner starts that clock.
    /// </summary>
    private bool CanTurnAtWaypoint(Vector3 corner, Vector3 next)
    {
        if (Utils.DistanceXZ(transform.position, corner) <= 0.08f)
            return true;
        if (RouteTurn.IsClear(m_character, transform.position, next, out var blocker))
            return true;
        // A corner more than 0.1 m from the one being timed counts as new and restarts the wait.
        if (Utils.DistanceXZ(_aligningCorner, corner) > 0.1f)
        {
            _aligningCorner = corner;
            _aligningSince = Time.time;
        }
        else if (Time.time - _aligningSince > CornerAlignPatience)
        {
            // A blocker that never clears would hold the turn forever; after a
            // while the settler takes the turn anyway.
            TraceNavigation("corner-align-gave-up",
                $"from={NavigationDiagnostics.V(transform.position)} corner={NavigationDiagnostics.V(corner)} " +
                $"next={NavigationDiagnostics.V(next)} blocker={DoorPassage.Describe(blocker)}", 2f);
            return true;
        }
        TraceNavigation("corner-align",
            $"from={NavigationDiagnostics.V(transform.position)} corner={NavigationDiagnostics.V(corner)} " +
            $"next={NavigationDiagnostics.V(next)} blocker={DoorPassage.Describe(blocker)}", 2f);
        return false;
    }

    /// <summary>Advances the settler along its recovery route, timing the work.</summary>
    internal void MaintainRecoveryRoute()
    {
        // The using block ends the measurement even if the core throws.
        using (AiPhases.Measure("maintain.recovery"))
        {
            MaintainRecoveryRouteCore();
        }
    }

    internal void MaintainRecoveryRouteCore()
    {
        var route = _recoveryRoute;
        if (route is null)
        {
            return;
        }
        // A route that has expired or is empty ends here: NavMesh routes go to DropNavRoute and
        // all others to FailRecoveryRoute.
        if (Time.time > route.ExpiresAt || route.Points is null || route.Points.Count == 0)
        {
            if (route.FromNavmesh)
            {
                DropNavRoute();
            }
            else
            {
                FailRecoveryRoute();
            }
            return;
        }

        // A NavMesh route that has made no progress for a while is stalled
        if (route.FromNavmesh && _bodyTracked
            && Time.time - _routeAnchorAt > NavStallSeconds && !StandingAtStallTarget())
        {
            // Beside a door in use the wait is part of the route
            if (BusyDoorBeside())
            {
                // Moving the anchor 2 s into the past makes the stall test due again after
                // NavStallSeconds minus 2 s, not at once.
                _routeAnchorAt = Time.time - 2f;
                return;
            }
            else
            {
                NavRouteStalled(route);
                return;
            }
        }

        var index = route.Index;
        var refusedTurn = false;
        // Several waypoints can be passed in one update when the settler is within reach of each
        // horizontally and within ArrivalHeight vertically. A refused turn leaves the index on
        // that corner.
        while (route.Index < route.Points.Count
               && Utils.DistanceXZ(transform.position, route.Points[route.Index]) <= ReachRadius(route)
               && Mathf.Abs(transform.position.y - route.Points[route.Index].y) <= ArrivalHeight)
        {
            if (route.Index + 1 < route.Points.Count
                && !CanTurnAtWaypoint(route.Points[route.Index], route.Points[route.Index + 1]))
            {
                refusedTurn = true;
                break;
            }
            route.Index++;
        }
        if (route.Index != index)
        {
            // Progress extends the expiry to at least 10 s from now and never shortens it.
            route.ExpiresAt = Mathf.Max(route.ExpiresAt, Time.time + 10f);
            _lastRouteProgress = Time.time;
            if (!route.FromNavmesh)
            {
                Diagnostics.Navigation(
                    $"Innangard[ai]: {NavigationActor} reached recovery " +
                    $"waypoint {route.Index}/{route.Points.Count}");
            }
        }
        if (route.Index >= route.Points.Count)
        {
            FinishRecoveryRoute();
            return;
        }

        AimAtWaypoint(route.Points[route.Index]);
        // While a turn is refused the settler stops where it stands at walk
        // pace; the waypoint is retried once the blocker clears.
        _stopDistance = refusedTurn ? 0.05f : 0.45f;
        _run = !refusedTurn && _requestedRun;
    }

    private void FinishRecoveryRoute()
    {
        // Both flags are read before _recoveryRoute is cleared.
        var yieldToVanillaChase = _recoveryRoute?.SteepGroundEscape == true;
        var fromNavmesh = _recoveryRoute?.FromNavmesh == true;
        _recoveryRoute = null;
        _moveTarget = _requestedTarget;
        _stopDistance = _requestedStopDistance;
        _run = _requestedRun;
        _pathFailing = false;
        // After a steep-ground escape, a new recovery search may start in 0.5 s, so Valheim's own
        // chase resumes quickly. Otherwise the wait is 3 s.
        _nextRecoveryRouteSearch = Time.time + (yieldToVanillaChase ? 0.5f : 3f);
        ResetProgress();
        if (fromNavmesh)
        {
            NavRoutesWalked++;
        }
        else
        {
            Diagnostics.Navigation($"Innangard[ai]: {NavigationActor} completed physical recovery route");
        }
    }

    private void AimAtWaypoint(Vector3 waypoint)
    {
        // Aiming at the same waypoint again does nothing, so calling this every update does not
        // restart the progress timer or the distance baseline.
        if (_moveTarget.HasValue && Utils.DistanceXZ(_moveTarget.Value, waypoint) <= 0.1f)
            return;

        _moveTarget = waypoint;
        _lastRouteProgress = Time.time;
        _lastRouteDistance = Utils.DistanceXZ(transform.position, waypoint);
        _stopDistance = 0.45f;
        _pathFailing = false;
        ResetProgress(waypoint);
    }
}
