/*
 * Records opt-in navigation measurements as log lines. Every entry point first checks Enabled,
 * which uses the SessionEnabled override when set and Diagnostics.Enabled otherwise. Event stamps
 * each line with the session id, game time, real time and frame, then writes it through
 * Diagnostics.Write, allowing 60 ordinary lines per real second. Tick emits the config and plugin
 * lines each time diagnostics turn on, and a summary every 15 seconds. Probe, limited to once per
 * real second unless forced, samples ground, overlaps, exit casts, nearby doors and bodies, and
 * the NavMesh around one mover. Each query reuses the shared Hits and Colliders buffers, so a
 * query's results are read before the next query overwrites them.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Text;
using BepInEx.Bootstrap;
using UnityEngine;
using UnityEngine.AI;

namespace Innangard;

/// <summary>
/// Opt-in, self-contained navigation measurements. When diagnostics are off each call returns
/// after one comparison and neither geometry, NavMesh nor string construction is sampled. Events
/// are rate-limited per second, suppression is summarised, and each line carries a session id
/// within one game process.
/// </summary>
internal static class NavigationDiagnostics
{
    internal const string Build = "navfix-20261013-claude-103";
    // Opaque process identity only. It contains no host, account, peer or world identifiers.
    private static readonly string Session = Guid.NewGuid().ToString("N").Substring(0, 8);
    /// <summary>
    /// Null means "follow Diagnostics.Enabled"; true or false overrides it for this session.
    /// </summary>
    internal static bool? SessionEnabled;
    internal static bool Enabled => SessionEnabled ?? Diagnostics.Enabled;
    /// <summary>
    /// Fixed three decimals in invariant culture, so 1.5f becomes "1.500" whatever the locale.
    /// </summary>
    internal static string F(float value) => value.ToString("0.000", CultureInfo.InvariantCulture);
    internal static string V(Vector3 value) => "(" + F(value.x) + "," + F(value.y) + "," + F(value.z) + ")";
    internal static string P(Vector3? value) => value.HasValue ? V(value.Value) : "none";
    /// <summary>
    /// Null becomes "?", CR and LF become spaces, and double quotes become single quotes, so a name
    /// can neither split the line nor end the quoted field early.
    /// </summary>
    internal static string Q(string value) => "\"" + (value ?? "?").Replace("\r", " ").Replace("\n", " ").Replace("\"", "'") + "\"";
    internal static string Id(Component component) => component != null ? component.GetInstanceID().ToString(CultureInfo.InvariantCulture) : "none";

    /// <summary>
    /// A query that fills all 64 slots may have dropped results, which is why the events report
    /// bufferFull.
    /// </summary>
    private static readonly Collider[] Colliders = new Collider[64];
    private static readonly RaycastHit[] Hits = new RaycastHit[64];
    /// <summary>
    /// Key to the real time before which Permit refuses that key again.
    /// </summary>
    private static readonly Dictionary<string, float> Gates = new();
    private static readonly Dictionary<string, int> Counts = new();
    /// <summary>
    /// Start of the current one-second window; _lines counts the lines already written in it.
    /// </summary>
    private static float _window;
    private static float _nextSummary;
    private static float _probeAfter;
    private static int _lines;
    private static int _suppressed;
    private static int _total;
    private static bool _wasEnabled;

    /// <summary>
    /// Allows a key at most once per the given number of seconds. For example, Permit("x", 2) at
    /// real time 10 returns true, at 11 returns false, and at 12 returns true again.
    /// </summary>
    internal static bool Permit(string key, float seconds)
    {
        if (!Enabled)
        {
            return false;
        }

        if (Gates.TryGetValue(key, out float next) && Time.realtimeSinceStartup < next)
        {
            return false;
        }

        // Past 2048 keys the whole map is cleared, which bounds memory but reopens every gate at
        // once.
        if (Gates.Count > 2048)
        {
            Gates.Clear();
        }

        Gates[key] = Time.realtimeSinceStartup + seconds;
        return true;
    }

    internal static void Event(string kind, string data)
    {
        if (!Enabled)
        {
            return;
        }

        // Counts include lines that are later suppressed, so the summary shows how often each kind
        // occurred.
        Counts.TryGetValue(kind, out int count);
        Counts[kind] = count + 1;
        if (Time.realtimeSinceStartup - _window >= 1f)
        {
            _window = Time.realtimeSinceStartup;
            _lines = 0;
        }

        // && binds tighter than ||, so the outcome test applies only to search-turn. Every other
        // kind listed here is important whatever its data.
        bool important = kind == "door-crossed" || kind == "door-route-failed" || kind == "door-selected" || kind == "crossing-start"
            || kind == "marker" || kind == "rescue-trigger" || kind == "diagnostic-error" || kind == "search-turn"
            && (data.IndexOf(" outcome=Found", StringComparison.Ordinal) >= 0
                || data.IndexOf(" outcome=Failed", StringComparison.Ordinal) >= 0);
        // _lines also counts important lines. Once 60 lines have been written in a window, each
        // further non-important line is only tallied as suppressed until the window resets.
        if (_lines++ >= 60 && !important)
        {
            _suppressed++;
            return;
        }

        _total++;
        Diagnostics.Write("Innangard[navtest]: session=" + Session + " t=" + F(Time.time)
            + " real=" + F(Time.realtimeSinceStartup) + " frame=" + Time.frameCount
            + " event=" + kind + " " + data);
    }

    /// <summary>
    /// Writes the build and session identity once through the Jotunn logger, then runs Tick so the
    /// config lines appear at once.
    /// </summary>
    internal static void Start()
    {
        if (Enabled)
        {
            Jotunn.Logger.LogInfo("Innangard[navtest]: build=" + Build + " session=" + Session
                + " mvid=" + typeof(NavigationDiagnostics).Assembly.ManifestModule.ModuleVersionId
                + " utc=" + DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture)
                + " active=" + Enabled
                + " movementFixes=height,unwatched-routing,rescue-memory; logging follows Debug.VerboseLog; inn.navtest [label] forces a capture");
        }

        Tick();
    }

    internal static void Tick()
    {
        if (!Enabled)
        {
            _wasEnabled = false;
            return;
        }

        // _wasEnabled is cleared while diagnostics are off, so switching them back on writes the
        // config and plugin lines again.
        if (!_wasEnabled)
        {
            _wasEnabled = true;
            Event("config", "build=" + Build + " unity=" + Application.unityVersion
                + " pathScale=" + F(InnConfig.PathClearanceScale.Value)
                + " doorScale=" + F(InnConfig.DoorwayClearanceScale.Value)
                + " shortcutScale=" + F(InnConfig.ShortcutClearanceScale.Value)
                + " spread=" + InnConfig.SpreadPathSearches.Value
                + " gatewayLinks=" + InnConfig.GatewayNavLinks.Value
                + " crowd=" + F(InnConfig.CrowdSpacing.Value)
                + " rescueSeconds=" + F(InnConfig.StuckRescueSeconds.Value)
                + " snapshotSeconds=2 geometrySeconds=12 geometryGlobalGap=1 newLogLimitPerSecond=60");
            foreach (var plugin in Chainloader.PluginInfos.Values)
            {
                Event("plugin", "guid=" + Q(plugin.Metadata.GUID) + " version=" + plugin.Metadata.Version);
            }
        }

        // _nextSummary starts at zero, so the first Tick after enabling summarises straight away.
        if (Time.realtimeSinceStartup < _nextSummary)
        {
            return;
        }

        _nextSummary = Time.realtimeSinceStartup + 15f;
        var counts = new StringBuilder();
        foreach (var pair in Counts)
        {
            counts.Append(pair.Key).Append('=').Append(pair.Value).Append(' ');
        }

        // Per-kind counts cover only the time since the previous summary, while lines and
        // suppressed are running totals. The summary event itself is counted into the fresh map.
        Counts.Clear();
        Event("summary", "lines=" + _total + " suppressed=" + _suppressed + " dt=" + F(Time.deltaTime)
            + " fixedDt=" + F(Time.fixedDeltaTime) + " timeScale=" + F(Time.timeScale)
            + " settlers=" + SettlerController.Instances.Count + " " + counts);
    }

    /// <summary>
    /// Writes at most 64 points. For 70 points the result holds 64 entries followed by ";truncated
    /// total=70".
    /// </summary>
    internal static string Route(IList<Vector3> points)
    {
        if (points == null)
        {
            return "none";
        }

        var data = new StringBuilder("[");
        int count = Math.Min(points.Count, 64);
        for (int i = 0; i < count; i++)
        {
            if (i > 0)
            {
                data.Append(';');
            }

            data.Append(V(points[i]));
        }

        if (count < points.Count)
        {
            data.Append(";truncated total=").Append(points.Count);
        }

        return data.Append(']').ToString();
    }

    /// <summary>
    /// The state is the ZDO state integer, defaulting to 0. It reads "invalid" and the owner flag
    /// reads false when the net view is missing or invalid.
    /// </summary>
    internal static string DoorInfo(Door door)
    {
        if (door == null)
        {
            return "door=none";
        }

        ZNetView view = door.m_nview;
        return "door=" + Q(door.name) + " doorId=" + Id(door) + " doorPos=" + V(door.transform.position)
            + " doorNormal=" + V(door.transform.forward)
            + " doorState=" + (view != null && view.IsValid() ? view.GetZDO().GetInt(ZDOVars.s_state, 0).ToString(CultureInfo.InvariantCulture) : "invalid")
            + " doorOwner=" + (view != null && view.IsValid() && view.IsOwner());
    }

    /// <summary>
    /// RaycastNonAlloc does not return hits in distance order, so Ground sorts them with this
    /// comparer.
    /// </summary>
    private sealed class HitComparer : IComparer<RaycastHit>
    {
        internal static readonly HitComparer Instance = new();
        public int Compare(RaycastHit one, RaycastHit other) => one.distance.CompareTo(other.distance);
    }

    /// <summary>
    /// A null collider counts as the mover's own, so callers skip it together with the mover and
    /// its children.
    /// </summary>
    private static bool Own(Collider collider, Transform mover)
        => collider == null || collider.transform == mover || collider.transform.IsChildOf(mover);

    private static string Geometry(Collider collider)
    {
        var piece = collider.GetComponentInParent<Piece>();
        return "{collider=" + Q(collider.name) + " piece=" + Q(piece != null ? piece.name : collider.transform.root.name)
            + " id=" + Id(collider) + " layer=" + Q(LayerMask.LayerToName(collider.gameObject.layer))
            + " min=" + V(collider.bounds.min) + " max=" + V(collider.bounds.max) + "}";
    }

    private static void Ground(Transform mover, string who, string label, Vector3 point)
    {
        // The ray starts 2.2 above the point and runs 4.8, so it covers 2.2 above the point to 2.6
        // below it.
        int count = Physics.RaycastNonAlloc(point + Vector3.up * 2.2f, Vector3.down, Hits,
            4.8f, CivilPathPlanner.ObstacleMask, QueryTriggerInteraction.Ignore);
        // Sorts only the first count entries, because slots beyond count still hold hits from
        // earlier queries.
        Array.Sort(Hits, 0, count, HitComparer.Instance);
        var data = new StringBuilder();
        // Reports at most the ten nearest foreign hits, while hits= still gives the raw count
        // including the mover's own colliders.
        for (int i = 0, accepted = 0; i < count && accepted < 10; i++)
        {
            if (Own(Hits[i].collider, mover))
            {
                continue;
            }

            accepted++;
            data.Append(" hit=").Append(Geometry(Hits[i].collider)).Append(" at=").Append(V(Hits[i].point))
                .Append(" normal=").Append(V(Hits[i].normal)).Append(" dy=").Append(F(Hits[i].point.y - point.y));
        }

        Event("ground", who + " label=" + label + " point=" + V(point) + " hits=" + count
            + " bufferFull=" + (count == Hits.Length) + data);
    }

    internal static bool Probe(Transform mover, Character character, Pathfinding.AgentType agent, string who,
        Vector3? target, Vector3? waypoint, bool force = false)
    {
        // && binds tighter than ||: when disabled this always returns false, and force skips only
        // the one-second throttle.
        if (!Enabled || !force && Time.realtimeSinceStartup < _probeAfter)
        {
            return false;
        }

        _probeAfter = Time.realtimeSinceStartup + 1f;
        long start = Stopwatch.GetTimestamp();
        Vector3 feet = mover.position;
        Ground(mover, who, "feet", feet);
        if (target.HasValue)
        {
            Ground(mover, who, "requested", target.Value);
        }

        if (waypoint.HasValue && (!target.HasValue || Vector3.Distance(target.Value, waypoint.Value) > 0.1f))
        {
            Ground(mover, who, "waypoint", waypoint.Value);
        }

        var capsule = character.GetComponent<CapsuleCollider>();
        // The capsule radius is scaled by the larger absolute x or z lossy scale. Without a
        // capsule, 0.49 is used.
        float radius = capsule != null
            ? capsule.radius * Mathf.Max(Mathf.Abs(capsule.transform.lossyScale.x), Mathf.Abs(capsule.transform.lossyScale.z))
            : 0.49f;
        Vector3 capsuleA = feet + Vector3.up * 0.49f;
        Vector3 capsuleB = feet + Vector3.up * 1.36f;
        // Only a capsule along the y axis (direction 1) replaces the default endpoints; x- or
        // z-aligned capsules keep them.
        if (capsule != null && capsule.direction == 1)
        {
            // Unity's own y-direction conversion, including the scale of the axis it becomes.
            Vector3 centre = capsule.transform.TransformPoint(capsule.center);
            // Clamped at zero. With height 2, y scale 1 and radius 0.5, halfHeight is 0.5, so the
            // endpoints sit 0.5 below and above the centre.
            float halfHeight = Mathf.Max(0f, capsule.height * Mathf.Abs(capsule.transform.lossyScale.y) * 0.5f - radius);
            capsuleA = centre - capsule.transform.up * halfHeight;
            capsuleB = centre + capsule.transform.up * halfHeight;
        }
        Event("body", who + " radius=" + F(radius) + " capsuleA=" + V(capsuleA) + " capsuleB=" + V(capsuleB)
            + " scale=" + V(mover.lossyScale) + " capsuleDirection=" + (capsule != null ? capsule.direction : -1));

        // Shape 0 is the body's own capsule. Shape 1 is the planner clearance, 0.34 times
        // PathClearanceScale, from 0.45 to 1.5 above the feet.
        for (int shape = 0; shape < 2; shape++)
        {
            float shapeRadius = shape == 0 ? radius : 0.34f * InnConfig.PathClearanceScale.Value;
            Vector3 p0 = shape == 0 ? capsuleA : feet + Vector3.up * 0.45f;
            Vector3 p1 = shape == 0 ? capsuleB : feet + Vector3.up * 1.5f;
            int count = Physics.OverlapCapsuleNonAlloc(p0, p1, shapeRadius, Colliders,
                CivilPathPlanner.ObstacleMask, QueryTriggerInteraction.Ignore);
            var data = new StringBuilder();
            for (int i = 0; i < count; i++)
            {
                if (!Own(Colliders[i], mover))
                {
                    data.Append(' ').Append(Geometry(Colliders[i]));
                }
            }

            Event("overlap", who + " shape=" + (shape == 0 ? "actual" : "planner") + " radius=" + F(shapeRadius)
                + " hits=" + count + " bufferFull=" + (count == Colliders.Length) + data);
        }

        // Eight directions 45 degrees apart, starting at +z. Each keeps the nearest foreign hit
        // within 1.3 and then samples the ground 0.82 out in that direction.
        for (int i = 0; i < 8; i++)
        {
            float angle = i * Mathf.PI * 0.25f;
            Vector3 direction = new Vector3(Mathf.Sin(angle), 0f, Mathf.Cos(angle));
            int captured = Physics.CapsuleCastNonAlloc(feet + Vector3.up * 0.45f, feet + Vector3.up * 1.5f,
                0.34f * InnConfig.PathClearanceScale.Value, direction, Hits, 1.3f,
                CivilPathPlanner.ObstacleMask, QueryTriggerInteraction.Ignore);
            RaycastHit nearest = default;
            float distance = float.MaxValue;
            for (int h = 0; h < captured; h++)
            {
                if (!Own(Hits[h].collider, mover) && Hits[h].distance < distance)
                {
                    nearest = Hits[h];
                    distance = Hits[h].distance;
                }
            }

            Event("exit-probe", who + " dir=" + V(direction) + " hit=" + (nearest.collider == null ? "none" : Geometry(nearest.collider))
                + " distance=" + (nearest.collider == null ? "clear" : F(distance)) + " bufferFull=" + (captured == Hits.Length));
            Ground(mover, who, "step" + i, feet + direction * 0.82f);
        }

        Door nearDoor = null;
        // Only a door closer than 6 to the feet qualifies, and the closest one wins; otherwise
        // DoorInfo reports door=none.
        float nearDistance = 6f;
        foreach (var candidate in SceneObjectCache.Get<Door>(1f))
        {
            if (candidate == null)
            {
                continue;
            }

            float d = Vector3.Distance(feet, candidate.transform.position);
            if (d < nearDistance) { nearDoor = candidate; nearDistance = d; }
        }

        Event("near-door", who + " " + DoorInfo(nearDoor));
        // Lists every other character within 4, and whether physics ignores collisions between
        // this body's capsule and that character's collider.
        foreach (var other in Character.GetAllCharacters())
        {
            if (other == null || other == character || Vector3.Distance(feet, other.transform.position) > 4f)
            {
                continue;
            }

            Collider collider = other.GetComponent<Collider>();
            bool ignored = capsule != null && collider != null && Physics.GetIgnoreCollision(capsule, collider);
            Event("near-body", who + " bodyId=" + Id(other) + " player=" + (other is Player) + " pos=" + V(other.transform.position)
                + " move=" + V(other.GetMoveDir()) + " collisionIgnored=" + ignored
                + (collider != null ? " " + Geometry(collider) : ""));
        }

        if (nearDoor != null)
        {
            foreach (var leaf in nearDoor.GetComponentsInChildren<Collider>())
            {
                if (leaf != null)
                {
                    Event("door-leaf", who + " " + Geometry(leaf) + " enabled=" + leaf.enabled
                        + " trigger=" + leaf.isTrigger + " pos=" + V(leaf.transform.position)
                        + " rotation=" + V(leaf.transform.eulerAngles));
                }
            }
        }

        if (Pathfinding.instance != null)
        {
            int agentId = Pathfinding.instance.GetAgentID(agent);
            var filter = new NavMeshQueryFilter { agentTypeID = agentId, areaMask = NavMesh.AllAreas };
            bool startOk = NavMesh.SamplePosition(feet, out NavMeshHit startHit, 2f, filter);
            // Without a target the feet are sampled again, so targetFound then describes the start
            // point. The path itself is computed only for a real target.
            bool targetOk = NavMesh.SamplePosition(target.GetValueOrDefault(feet), out NavMeshHit targetHit, 2f, filter);
            NavMeshBuildSettings settings = NavMesh.GetSettingsByID(agentId);
            Event("navmesh", who + " agent=" + agent + " agentId=" + agentId
                + " radius=" + F(settings.agentRadius) + " height=" + F(settings.agentHeight)
                + " climb=" + F(settings.agentClimb) + " slope=" + F(settings.agentSlope)
                + " startFound=" + startOk + " start=" + V(startHit.position)
                + " targetFound=" + targetOk + " target=" + V(targetHit.position));
            if (target.HasValue && startOk && targetOk)
            {
                var path = new NavMeshPath();
                bool ok = NavMesh.CalculatePath(startHit.position, targetHit.position, filter, path);
                Event("navmesh-path", who + " found=" + ok + " status=" + path.status + " points=" + Route(path.corners));
            }
        }

        // Converts Stopwatch ticks to milliseconds: elapsed ticks times 1000 divided by
        // Stopwatch.Frequency.
        Event("probe-cost", who + " ms=" + F((float)((Stopwatch.GetTimestamp() - start) * 1000.0 / Stopwatch.Frequency)));
        return true;
    }
}
