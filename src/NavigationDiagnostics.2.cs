/*
 * Writes settler movement diagnostics to the Jotunn log, throttled and tagged with a per-process
 * session id. NavigationDiagnostics.Event is the shared sink: it counts each kind, caps ordinary
 * lines per second, and lets important kinds through. Tick logs a config and plugin snapshot each
 * time logging turns on, and a count summary every 15 real seconds. Probe, at most once per real
 * second unless forced, runs physics and navmesh queries around one mover and logs each result
 * through Event. AiPhases sums named timings while diagnostics are on, and NavigationSurvey logs
 * layer masks and one settler capsule once per load.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Reflection;
using System.Text;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.UI;
using BepInEx;
using BepInEx.Bootstrap;

namespace Innangard
{
    /// <summary>
    /// Evidence for settler route tests, written straight to the Jotunn log
    /// so that it can explain why a settler turned around.
    /// </summary>
    internal static class NavigationDiagnostics
    {
        /// <summary>
        /// Printed by Start and in the config event, so each log can be matched to the build that
        /// wrote it.
        /// </summary>
        internal const string Build = "navfix-20261013-claude-103";
        /// <summary>
        /// Null means follow Diagnostics.Enabled; true or false overrides it for this session (see
        /// Enabled).
        /// </summary>
        internal static bool? SessionEnabled;
        /// <summary>
        /// The first eight hex digits of a fresh GUID, fixed for the process, so lines from
        /// separate runs in one log can be told apart.
        /// </summary>
        private static readonly string Session = Guid.NewGuid().ToString("N").Substring(0, 8);
        /// <summary>
        /// Shared 64-slot buffers for the non-allocating queries; a result count of exactly 64 is
        /// logged as bufferFull because further hits were dropped.
        /// </summary>
        private static readonly Collider[] Colliders = new Collider[64];
        /// <summary>
        /// Ground and the exit casts in Probe both reuse this buffer, so each caller reads its hits
        /// before the next query overwrites them.
        /// </summary>
        private static readonly RaycastHit[] Hits = new RaycastHit[64];
        /// <summary>
        /// Maps a throttle key to the realtime before which Permit refuses that key.
        /// </summary>
        private static readonly Dictionary<string, float> Gates = new Dictionary<string, float>();
        /// <summary>
        /// Event count per kind since the last summary; counted even when the line itself is
        /// suppressed.
        /// </summary>
        private static readonly Dictionary<string, int> Counts = new Dictionary<string, int>();
        /// <summary>
        /// _window is the start of the current one-second rate window, _nextSummary the realtime of
        /// the next summary, _probeAfter the earliest realtime for an unforced probe.
        /// </summary>
        private static float _window, _nextSummary, _probeAfter;
        /// <summary>
        /// _lines counts writes in the current window; _suppressed and _total are cumulative and
        /// never reset here; _wasEnabled detects an off-to-on switch in Tick.
        /// </summary>
        private static int _lines, _suppressed, _total; private static bool _wasEnabled;
        internal static bool Enabled { get { return SessionEnabled ?? Diagnostics.Enabled; } }
        /// <summary>
        /// Fixed three decimals in invariant culture, so logs read the same in any locale: 1.5f
        /// gives "1.500".
        /// </summary>
        internal static string F(float value) { return value.ToString("0.000", CultureInfo.InvariantCulture); }
        internal static string V(Vector3 value) { return "(" + F(value.x) + "," + F(value.y) + "," + F(value.z) + ")"; }
        internal static string P(Vector3? value) { return value.HasValue ? V(value.Value) : "none"; }
        /// <summary>
        /// Quotes a value for the single-line, space-separated format: null becomes "?", line
        /// breaks become spaces, and inner double quotes become single quotes, so a"b becomes
        /// "a'b".
        /// </summary>
        internal static string Q(string value) { return "\"" + (value ?? "?").Replace("\r", " ").Replace("\n", " ").Replace("\"", "'") + "\""; }
        internal static string Id(Component component)
        {
            // Relies on Unity's null overload, so a destroyed component also prints "none".
            return component == null ? "none" : component.GetInstanceID().ToString(CultureInfo.InvariantCulture);
        }
        /// <summary>
        /// Per-key throttle: true at most once per `seconds` of real time for each key, and always
        /// false while disabled. A refused call does not extend the gate; with seconds=5, a call at
        /// 10 passes, one at 12 fails, one at 15 passes.
        /// </summary>
        internal static bool Permit(string key, float seconds)
        {
            if (!Enabled) return false;
            float until;
            if (Gates.TryGetValue(key, out until) && Time.realtimeSinceStartup < until) return false;
            // IDs are finite while one Unity process lives; never allow a
            // perpetual edge-case from turning the mod into an unbounded table.
            if (Gates.Count > 2048) Gates.Clear();
            // When the table is cleared, every key passes on its next call, so a throttle may open
            // early once.
            Gates[key] = Time.realtimeSinceStartup + seconds;
            return true;
        }
        /// <summary>
        /// Every event passes through here, so the 60-per-second cap applies to all event kinds
        /// together.
        /// </summary>
        internal static void Event(string kind, string data)
        {
            if (!Enabled) return;
            int count; Counts.TryGetValue(kind, out count); Counts[kind] = count + 1;
            // The window restarts once a full real second has passed since its start, not on
            // whole-second boundaries.
            if (Time.realtimeSinceStartup - _window >= 1f) { _window = Time.realtimeSinceStartup; _lines = 0; }
            // These kinds bypass the cap. A search-turn counts only when data contains "
            // outcome=Found" or " outcome=Failed" with the leading space, and for that kind data
            // must be non-null.
            bool important = kind == "door-crossed" || kind == "door-route-failed" || kind == "door-selected" ||
                kind == "crossing-start" || kind == "marker" || kind == "rescue-trigger" ||
                kind == "diagnostic-error" ||
                kind == "search-turn" && (data.IndexOf(" outcome=Found", StringComparison.Ordinal) >= 0 || data.IndexOf(" outcome=Failed", StringComparison.Ordinal) >= 0);
            // Important lines still increment _lines, so they use up the budget: after 60 writes
            // in a window, the next ordinary event is dropped and counted in _suppressed.
            if (_lines++ >= 60 && !important) { _suppressed++; return; }
            _total++;
            // The next frame/time make cadence and pauses visible between two
            // events that would otherwise have identical route coordinates.
            Jotunn.Logger.LogInfo("Innangard[navtest]: session=" + Session + " t=" + F(Time.time) +
                " real=" + F(Time.realtimeSinceStartup) + " frame=" + Time.frameCount +
                " event=" + kind + " " + data);
        }
        /// <summary>
        /// Writes its header directly rather than through Event, so it appears even when
        /// diagnostics are off and is never rate limited. The following Tick emits the config
        /// snapshot and, because _nextSummary starts at zero, a first summary.
        /// </summary>
        internal static void Start()
        {
            Jotunn.Logger.LogInfo("Innangard[navtest]: build=" + Build + " session=" + Session +
                " mvid=" + typeof(NavigationDiagnostics).Assembly.ManifestModule.ModuleVersionId +
                " utc=" + DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture) +
                " active=" + Enabled + " movementFixes=height,unwatched-routing,rescue-memory" +
                "; logging follows Debug.VerboseLog; inn.navtest [label] forces a capture");
            Tick();
        }
        /// <summary>
        /// Clearing _wasEnabled while disabled means re-enabling logs the config and plugin list
        /// again.
        /// </summary>
        internal static void Tick()
        {
            if (!Enabled) { _wasEnabled = false; return; }
            if (!_wasEnabled)
            {
                _wasEnabled = true;
                // The last four figures are literals: newLogLimitPerSecond mirrors the 60 in
                // Event, and geometryGlobalGap mirrors the one-second probe gap. Changing those
                // limits means editing this line too.
                Event("config", "build=" + Build + " unity=" + Application.unityVersion +
                    " pathScale=" + F(InnConfig.PathClearanceScale.Value) +
                    " doorScale=" + F(InnConfig.DoorwayClearanceScale.Value) +
                    " shortcutScale=" + F(InnConfig.ShortcutClearanceScale.Value) +
                    " spread=" + InnConfig.SpreadPathSearches.Value +
                    " gatewayLinks=" + InnConfig.GatewayNavLinks.Value +
                    " crowd=" + F(InnConfig.CrowdSpacing.Value) +
                    " rescueSeconds=" + F(InnConfig.StuckRescueSeconds.Value) +
                    " snapshotSeconds=" + 2 +
                    " geometrySeconds=" + 12 +
                    " geometryGlobalGap=" + 1 +
                    " newLogLimitPerSecond=" + 60);
                // Compatibility reports usefully mention enabled neighbouring
                // mods by GUID without putting mod names in normal logs.
                foreach (PluginInfo plugin in Chainloader.PluginInfos.Values)
                    Event("plugin", "guid=" + Q(plugin.Metadata.GUID) + " version=" + plugin.Metadata.Version);
            }
            // The summary goes out through Event as an ordinary kind, so it can be suppressed in a
            // busy second, and it is itself counted in the next interval.
            if (Time.realtimeSinceStartup < _nextSummary) return;
            _nextSummary = Time.realtimeSinceStartup + 15f;
            StringBuilder sb = new StringBuilder();
            foreach (KeyValuePair<string, int> pair in Counts) sb.Append(pair.Key).Append('=').Append(pair.Value).Append(' ');
            // Clearing here makes each summary cover only its own 15-second interval, while lines
            // and suppressed stay cumulative.
            Counts.Clear();
            Event("summary", "lines=" + _total + " suppressed=" + _suppressed + " dt=" + F(Time.deltaTime) +
                " fixedDt=" + F(Time.fixedDeltaTime) + " timeScale=" + F(Time.timeScale) +
                " settlers=" + SettlerController.Instances.Count + " " + sb);
        }
        /// <summary>
        /// Keeps at most 64 points: a 100-point route prints 64 coordinates followed by ";truncated
        /// total=100".
        /// </summary>
        internal static string Route(IList<Vector3> points)
        {
            if (points == null) return "none";
            // Large planner corridors are useful evidence, but a single log
            // event should remain readable and below one megabyte.
            StringBuilder sb = new StringBuilder("["); int count = Math.Min(points.Count, 64);
            for (int i = 0; i < count; i++) { if (i > 0) sb.Append(';'); sb.Append(V(points[i])); }
            if (count < points.Count) sb.Append(";truncated total=").Append(points.Count);
            return sb.Append(']').ToString();
        }
        /// <summary>
        /// doorState is read from the networked ZDO only when the view is valid; otherwise it
        /// prints "invalid" and doorOwner prints False.
        /// </summary>
        internal static string DoorInfo(Door door)
        {
            if (door == null) return "door=none";
            ZNetView view = door.m_nview;
            return "door=" + Q(door.name) + " doorId=" + Id(door) +
                " doorPos=" + V(door.transform.position) + " doorNormal=" + V(door.transform.forward) +
                " doorState=" + (view != null && view.IsValid() ? view.GetZDO().GetInt(ZDOVars.s_state).ToString(CultureInfo.InvariantCulture) : "invalid") +
                " doorOwner=" + (view != null && view.IsValid() && view.IsOwner());
        }
        /// <summary>
        /// Callers skip any collider this accepts, so the mover's own hierarchy never shows up as
        /// an obstacle. A null collider is accepted too and is therefore skipped.
        /// </summary>
        private static bool Own(Collider collider, Transform mover)
        {
            return collider == null || collider.transform == mover || collider.transform.IsChildOf(mover);
        }
        /// <summary>
        /// The piece name comes from the nearest Piece in the parents, falling back to the root
        /// object's name. min and max are the collider's world-space bounds.
        /// </summary>
        private static string Geometry(Collider collider)
        {
            Piece piece = collider.GetComponentInParent<Piece>();
            return "{collider=" + Q(collider.name) + " piece=" + Q(piece != null ? piece.name : collider.transform.root.name) +
                " id=" + Id(collider) + " layer=" + Q(LayerMask.LayerToName(collider.gameObject.layer)) +
                " min=" + V(collider.bounds.min) + " max=" + V(collider.bounds.max) + "}";
        }
        /// <summary>
        /// The ray starts 2.2 m above the point and travels 4.8 m, so it covers from 2.2 m above to
        /// 2.6 m below. Up to ten non-own hits are listed; dy is positive for surfaces above the
        /// point, and hits= also counts the mover's own colliders.
        /// </summary>
        private static void Ground(Transform mover, string who, string label, Vector3 point)
        {
            // Above terrain and/or a ramp can be legitimately ahead of an
            // abrupt step. Sort every bounded hit rather than assuming Unity's
            // projection order is the foot/ground surface.
            int count = Physics.RaycastNonAlloc(point + Vector3.up * 2.2f, Vector3.down, Hits,
                4.8f, CivilPathPlanner.ObstacleMask, QueryTriggerInteraction.Ignore);
            // Only the first count entries are sorted, because slots beyond count hold hits left
            // from earlier queries.
            Array.Sort(Hits, 0, count, HitComparer.Instance);
            StringBuilder sb = new StringBuilder();
            for (int i = 0, written = 0; i < count && written < 10; i++)
            {
                if (Own(Hits[i].collider, mover)) continue;
                written++;
                sb.Append(" hit=").Append(Geometry(Hits[i].collider)).Append(" at=").Append(V(Hits[i].point))
                    .Append(" normal=").Append(V(Hits[i].normal))
                    .Append(" dy=").Append(F(Hits[i].point.y - point.y));
            }
            Event("ground", who + " label=" + label + " point=" + V(point) +
                " hits=" + count + " bufferFull=" + (count == Hits.Length) + sb);
        }
        /// <summary>
        /// The one-second gap is global, shared by every mover. force skips the check but still
        /// pushes the gap forward. The return value says whether a probe ran.
        /// </summary>
        internal static bool Probe(Transform mover, Character character, Pathfinding.AgentType agent, string who, Vector3? target, Vector3? waypoint, bool force = false)
        {
            if (!Enabled || (!force && Time.realtimeSinceStartup < _probeAfter)) return false;
            _probeAfter = Time.realtimeSinceStartup + 1f;
            long began = Stopwatch.GetTimestamp();
            Vector3 mid = mover.position;
            Ground(mover, who, "feet", mid);
            if (target.HasValue) Ground(mover, who, "requested", target.Value);
            if (waypoint.HasValue && (!target.HasValue || Vector3.Distance(target.Value, waypoint.Value) > .1f)) Ground(mover, who, "waypoint", waypoint.Value);
            CapsuleCollider capsule = character.GetComponent<CapsuleCollider>();
            // The capsule radius is scaled by the larger of the absolute x and z scales, with 0.49
            // used when there is no capsule. For example, radius 0.4 at scale (1.2,1,1) gives
            // 0.48.
            float radius = capsule != null ? capsule.radius * Mathf.Max(Mathf.Abs(capsule.transform.lossyScale.x), Mathf.Abs(capsule.transform.lossyScale.z)) : .49f;
            Vector3 p0 = mid + Vector3.up * .49f, p1 = mid + Vector3.up * 1.36f;
            // Direction 1 is the Y axis. The endpoints are the centres of the end spheres, half
            // the scaled height minus the radius from the centre, clamped at 0. Height 1.8, scale
            // 1 and radius 0.4 give ±0.5. Other capsules keep the fixed 0.49 and 1.36 heights.
            if (capsule != null && capsule.direction == 1)
            {
                Vector3 box = capsule.transform.TransformPoint(capsule.center);
                float ends = Mathf.Max(0f, capsule.height * Mathf.Abs(capsule.transform.lossyScale.y) * .5f - radius);
                p0 = box - capsule.transform.up * ends; p1 = box + capsule.transform.up * ends;
            }
            Event("body", who + " radius=" + F(radius) + " capsuleA=" + V(p0) + " capsuleB=" + V(p1) +
                " scale=" + V(mover.lossyScale) + " capsuleDirection=" + (capsule != null ? capsule.direction : -1));
            // Mode 0 tests the body's real capsule. Mode 1 tests the planner's shape, radius 0.34
            // times PathClearanceScale between 0.45 and 1.5 m, the same shape the exit casts
            // sweep.
            for (int mode = 0; mode < 2; mode++)
            {
                float selfRadius = mode == 0 ? radius : .34f * InnConfig.PathClearanceScale.Value;
                Vector3 a = mode == 0 ? p0 : mid + Vector3.up * .45f, b = mode == 0 ? p1 : mid + Vector3.up * 1.5f;
                int n = Physics.OverlapCapsuleNonAlloc(a, b, selfRadius, Colliders,
                    CivilPathPlanner.ObstacleMask, QueryTriggerInteraction.Ignore);
                StringBuilder sb = new StringBuilder();
                for (int i = 0; i < n; i++) if (!Own(Colliders[i], mover)) sb.Append(' ').Append(Geometry(Colliders[i]));
                Event("overlap", who + " shape=" + (mode == 0 ? "actual" : "planner") + " radius=" + F(selfRadius) +
                    " hits=" + n + " bufferFull=" + (n == Colliders.Length) + sb);
            }
            // Eight directions 45° apart: i=0 points along +z and i=2 along +x. Each sweep reaches
            // 1.3 m, then the ground is sampled 0.82 m out under the label step0 to step7.
            for (int i = 0; i < 8; i++)
            {
                float angle = i * Mathf.PI / 4f;
                Vector3 direction = new Vector3(Mathf.Sin(angle), 0f, Mathf.Cos(angle));
                int count = Physics.CapsuleCastNonAlloc(mid + Vector3.up * .45f, mid + Vector3.up * 1.5f,
                    .34f * InnConfig.PathClearanceScale.Value, direction, Hits,
                    1.3f, CivilPathPlanner.ObstacleMask, QueryTriggerInteraction.Ignore);
                // A default RaycastHit has no collider, so an empty result logs "none" and
                // "clear".
                RaycastHit first = new RaycastHit(); float firstDistance = float.MaxValue;
                for (int h = 0; h < count; h++) if (!Own(Hits[h].collider, mover) && Hits[h].distance < firstDistance) { first = Hits[h]; firstDistance = Hits[h].distance; }
                Event("exit-probe", who + " dir=" + V(direction) + " hit=" + (first.collider == null ? "none" : Geometry(first.collider)) +
                    " distance=" + (first.collider == null ? "clear" : F(firstDistance)) + " bufferFull=" + (count == Hits.Length));
                Ground(mover, who, "step" + i, mid + direction * .82f);
            }
            // The nearest cached door strictly within 6 m; a door exactly 6 m away is not chosen.
            Door door = null; float doorDistance = 6f;
            foreach (Door candidate in SceneObjectCache.Get<Door>(1f))
            {
                if (candidate == null) continue;
                float d = Vector3.Distance(mid, candidate.transform.position); if (d < doorDistance) { door = candidate; doorDistance = d; }
            }
            Event("near-door", who + " " + DoorInfo(door));
            // Lists every other character within 4 m. collisionIgnored can only be true when both
            // this body's capsule and the other's collider exist.
            foreach (Character other in Character.GetAllCharacters())
            {
                if (other == null || other == character || Vector3.Distance(mid, other.transform.position) > 4f) continue;
                Collider otherCollider = other.GetComponent<Collider>();
                bool ignored = capsule != null && otherCollider != null && Physics.GetIgnoreCollision(capsule, otherCollider);
                Event("near-body", who + " bodyId=" + Id(other) + " player=" + (other is Player) +
                    " pos=" + V(other.transform.position) + " move=" + V(other.GetMoveDir()) + " collisionIgnored=" + ignored +
                    (otherCollider != null ? " " + Geometry(otherCollider) : ""));
            }
            // Log state explicitly for every gate leaf. A pivot may move only
            // one leaf, and its stored connection offset can otherwise be
            // mistaken for the live transform center.
            if (door != null) foreach (Collider collider in door.GetComponentsInChildren<Collider>()) if (collider != null)
                Event("door-leaf", who + " " + Geometry(collider) + " enabled=" + collider.enabled + " trigger=" + collider.isTrigger +
                    " pos=" + V(collider.transform.position) + " rotation=" + V(collider.transform.eulerAngles));
            // The navmesh step is skipped entirely when there is no Pathfinding instance. Both
            // samples search within 2 m, and without a target the mover's own position is sampled
            // twice.
            if (Pathfinding.instance != null)
            {
                int agentId = Pathfinding.instance.GetAgentID(agent);
                NavMeshQueryFilter filter = new NavMeshQueryFilter { agentTypeID = agentId, areaMask = NavMesh.AllAreas };
                bool foundStart = NavMesh.SamplePosition(mid, out NavMeshHit start, 2f, filter);
                bool foundTarget = NavMesh.SamplePosition(target ?? mid, out NavMeshHit end, 2f, filter);
                NavMeshBuildSettings settings = NavMesh.GetSettingsByID(agentId);
                // The start and target positions are logged even when their found flags are false,
                // so read each one together with its flag.
                Event("navmesh", who + " agent=" + agent + " agentId=" + agentId + " radius=" + F(settings.agentRadius) +
                    " height=" + F(settings.agentHeight) + " climb=" + F(settings.agentClimb) + " slope=" + F(settings.agentSlope) +
                    " startFound=" + foundStart + " start=" + V(start.position) +
                    " targetFound=" + foundTarget + " target=" + V(end.position));
                // A path is requested only when a target was given and both ends snapped to the
                // navmesh.
                if (target.HasValue && foundStart && foundTarget)
                {
                    NavMeshPath path = new NavMeshPath();
                    bool found = NavMesh.CalculatePath(start.position, end.position, filter, path);
                    Event("navmesh-path", who + " found=" + found + " status=" + path.status + " points=" + Route(path.corners));
                }
            }
            // Elapsed Stopwatch ticks converted to milliseconds; this covers the whole probe,
            // including formatting and logging.
            Event("probe-cost", who + " ms=" + F((float)((Stopwatch.GetTimestamp() - began) * 1000.0 / Stopwatch.Frequency)));
            return true;
        }
        /// <summary>
        /// Sorts hits by ascending distance; one shared instance avoids allocating a comparer for
        /// each sort.
        /// </summary>
        private sealed class HitComparer : IComparer<RaycastHit> { internal static readonly HitComparer Instance = new HitComparer(); public int Compare(RaycastHit one, RaycastHit other) { return one.distance.CompareTo(other.distance); } }
    }

    /// <summary>Small measurement-only counters for the one-second gameplay
    /// budget. They do not participate in movement decisions.</summary>
    internal static class AiPhases
    {
        /// <summary>
        /// Total milliseconds per phase name since the last Reset; Calls holds the matching call
        /// counts.
        /// </summary>
        private static readonly Dictionary<string, double> Ms = new Dictionary<string, double>();
        private static readonly Dictionary<string, int> Calls = new Dictionary<string, int>();
        internal static void Reset() { Ms.Clear(); Calls.Clear(); }
        /// <summary>
        /// Meant for a using block. Timing is recorded only if diagnostics were enabled when the
        /// scope opened, but Perf.Phase is always entered.
        /// </summary>
        internal static Scope Measure(string name) { return new Scope(name, NavigationDiagnostics.Enabled); }
        private static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;
        private static readonly List<KeyValuePair<string, double>> Sorted = new List<KeyValuePair<string, double>>();
        /// <summary>
        /// Lists up to six phases by total time, stopping at the first below 0.5 ms; since the list
        /// is sorted in descending order, all later ones are smaller too. It does not clear the
        /// totals; Reset does that.
        /// </summary>
        internal static string Report()
        {
            Sorted.Clear();
            Sorted.AddRange(Ms);
            Sorted.Sort((a, b) => b.Value.CompareTo(a.Value));
            StringBuilder sb = new StringBuilder();
            int written = 0;
            foreach (KeyValuePair<string, double> pair in Sorted)
            {
                if (written++ >= 6 || pair.Value < .5) break;
                // Calls always holds the key here, because Dispose updates both dictionaries
                // together.
                sb.Append(' ').Append(pair.Key).Append('=').Append(pair.Value.ToString("0.0", Invariant)).Append("ms/").Append(Calls[pair.Key]);
            }
            return sb.Length == 0 ? " phases=none" : " phases:" + sb;
        }
        internal struct Scope : IDisposable
        {
            private readonly string _name;
            private readonly long _began;
            private readonly Perf.Scope _perf;
            /// <summary>
            /// A null name marks a scope opened while diagnostics were off, so Dispose records
            /// nothing for it.
            /// </summary>
            internal Scope(string name, bool ledger) { _name = ledger ? name : null; _began = ledger ? Stopwatch.GetTimestamp() : 0L; _perf = Perf.Phase(name); }
            public void Dispose()
            {
                // The Perf scope is closed before the ledger check, so it ends whether or not this
                // ledger records the scope.
                _perf.Dispose();
                if (_name == null) return;
                double ms = (Stopwatch.GetTimestamp() - _began) * 1000.0 / Stopwatch.Frequency;
                double old; Ms.TryGetValue(_name, out old); Ms[_name] = old + ms;
                int calls; Calls.TryGetValue(_name, out calls); Calls[_name] = calls + 1;
            }
        }
    }

    /// <summary>
    /// Once per load, record the layer masks the navmesh is built with,
    /// so a log reader can see exactly how far the path planner agrees with it.
    /// </summary>
    internal static class NavigationSurvey
    {
        /// <summary>
        /// Nothing here resets these flags, so each report runs at most once while the type stays
        /// loaded.
        /// </summary>
        private static bool _done, _bodyDone;
        /// <summary>
        /// Waits until both Pathfinding and ZNetScene exist. The first such call logs the masks,
        /// and later calls retry the body report until one settler qualifies.
        /// </summary>
        internal static void TickOnce()
        {
            if (Pathfinding.instance == null || ZNetScene.instance == null) return;
            if (_done)
            {
                // Measure the live capsule of a spawned settler once one
                // exists, rather than assuming it agrees with either constant.
                if (!_bodyDone) DescribeBody();
                return;
            }
            _done = true;
            Jotunn.Logger.LogInfo("Innangard[survey]: navmesh is built from layers " + Describe(Pathfinding.instance.m_layers.value));
            Jotunn.Logger.LogInfo("Innangard[survey]: navmesh water layers " + Describe(Pathfinding.instance.m_waterLayers.value));
            Jotunn.Logger.LogInfo("Innangard[survey]: this mod's planner treats as solid " + Describe(CivilPathPlanner.ObstacleMask));
            // These are set differences: with a navmesh mask of 0b0110 and a planner mask of
            // 0b0011, missed is 0b0100 and extra is 0b0001.
            int missed = Pathfinding.instance.m_layers.value & ~CivilPathPlanner.ObstacleMask;
            int extra = CivilPathPlanner.ObstacleMask & ~Pathfinding.instance.m_layers.value;
            Jotunn.Logger.LogInfo("Innangard[survey]: solid to the navmesh but not to the planner " + Describe(missed));
            Jotunn.Logger.LogInfo("Innangard[survey]: solid to the planner but not to the navmesh " + Describe(extra));
        }
        private static void DescribeBody()
        {
            // Takes the first valid settler whose character has a capsule; settlers without one
            // are skipped and the search continues.
            foreach (SettlerController settler in SettlerController.Instances)
            if (settler != null && settler.IsValidSettler && settler.Char != null)
            {
                CapsuleCollider capsule = settler.Char.GetComponent<CapsuleCollider>();
                if (capsule == null) continue;
                // Only the x scale is applied, to the radius, height and centre alike. The 0.340
                // and 0.400 figures are fixed text in the message.
                float scale = settler.Char.transform.lossyScale.x;
                _bodyDone = true;
                Jotunn.Logger.LogInfo(string.Format("Innangard[survey]: a resident's own capsule is radius {0:0.000}m, ", capsule.radius * scale) +
                    string.Format("height {0:0.000}m, centre y {1:0.000}m ", capsule.height * scale, capsule.center.y * scale) +
                    string.Format("(scale {0:0.00}); the planner probes with 0.340m and the navmesh builds for 0.400m",
                    scale));
                return;
            }
        }

        // Layers are names the way a level designer sees them; raw bit arithmetic
        // is no help to anyone reading the log.
        private static string Describe(int mask)
        {
            // Names each set bit from low to high, printing "#i" for unnamed layers; mask 5, for
            // example, lists layer 0 and then layer 2.
            if (mask == 0) return "(none)";
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < 32; i++)
            {
                if ((mask & (1 << i)) == 0) continue;
                string name = LayerMask.LayerToName(i);
                if (string.IsNullOrEmpty(name)) name = "#" + i;
                if (sb.Length > 0) sb.Append(", ");
                sb.Append(name);
            }
            return sb.ToString();
        }
    }
}
