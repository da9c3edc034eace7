using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Innangard
{
    /// <summary>
    /// A patrol point placed around a frithstone. Each frithstone collects the points that
    /// belong to it, ordered by their bearing around it.
    /// </summary>
    internal sealed class PatrolPoint : MonoBehaviour
    {
        /// <summary>
        /// The smallest patrol radius used, whatever the setting says.
        /// </summary>
        private const float LeastReach = 10f;

        private ZNetView _nview;
        private Piece _piece;

        /// <summary>
        /// Every loaded patrol point.
        /// </summary>
        internal static readonly List<PatrolPoint> Instances = new List<PatrolPoint>();

        internal bool IsValid
        {
            get { return _nview != null && _nview.IsValid(); }
        }

        /// <summary>
        /// Whoever placed the point.
        /// </summary>
        private long OwnerId
        {
            // 0 when the object has no Piece.
            get { return _piece != null ? _piece.GetCreator() : 0L; }
        }

        /// <summary>
        /// The point's persistent id, or none while it is not loaded.
        /// </summary>
        internal ZDOID PersistentId
        {
            get { return IsValid ? _nview.GetZDO().m_uid : ZDOID.None; }
        }

        /// <summary>Where the point sits.</summary>
        internal Vector3 Position
        {
            get { return transform.position; }
        }

        private void Awake()
        {
            _nview = GetComponent<ZNetView>();
            _piece = GetComponent<Piece>();
            // The check keeps a point from being listed twice.
            if (!Instances.Contains(this)) Instances.Add(this);
        }

        private void OnDestroy()
        {
            Instances.Remove(this);
        }

        /// <summary>
        /// The configured patrol radius, never below LeastReach.
        /// </summary>
        private static float Reach
        {
            // A setting of 6 gives 10, and a setting of 25 gives 25.
            get { return Mathf.Max(LeastReach, InnConfig.PatrolPointRadius.Value); }
        }

        /// <summary>
        /// Whether this point belongs to `frithstone`'s patrol.
        /// </summary>
        internal bool BelongsTo(Frithstone frithstone)
        {
            return IsValid && MarkerBelongsTo(transform.position, OwnerId, frithstone);
        }

        /// <summary>
        /// A point belongs to a frithstone when its placer may manage that frithstone, it lies
        /// within reach, and that frithstone is the nearest one of its owner's.
        /// </summary>
        internal static bool MarkerBelongsTo(Vector3 position, long ownerId, Frithstone frithstone)
        {
            if (frithstone == null) return false;
            // A point with no creator skips the manage check.
            if (ownerId != 0L && !frithstone.CanManage(ownerId)) return false;
            // Only horizontal distance counts, so height differences are ignored.
            if (Utils.DistanceXZ(position, frithstone.transform.position) > Reach) return false;
            // A point within reach of two of the owner's stones joins only the one NearestTo
            // returns.
            return Frithstone.NearestTo(position, frithstone.OwnerId) == frithstone;
        }

        /// <summary>
        /// The points that belong to `frithstone`, ordered by their bearing around it.
        /// </summary>
        internal static List<PatrolPoint> PointsFor(Frithstone frithstone)
        {
            // The bearing is Atan2(dz, dx), ascending from -π to π. Relative to the stone, points
            // at -z, +x and +z sort as -π/2, 0 and π/2.
            var mine = Instances
                .Where(point => point != null && point.BelongsTo(frithstone))
                .OrderBy(point => Mathf.Atan2(point.transform.position.z - frithstone.transform.position.z,
                                              point.transform.position.x - frithstone.transform.position.x))
                .ToList();

            ReportLeftOut(frithstone, mine);
            return mine;
        }

        private static float _nextRosterReport;

        /// <summary>
        /// With diagnostics on, how often to log why points were left out of a frithstone's patrol.
        /// </summary>
        private const float RosterReportInterval = 15f;

        private static void ReportLeftOut(Frithstone frithstone, List<PatrolPoint> mine)
        {
            if (!Diagnostics.Enabled || frithstone == null) return;
            // Logs only when at least one point was left out. The timer is shared by all
            // frithstones, so at most one report goes out every 15 seconds.
            if (Instances.Count <= mine.Count || Time.time < _nextRosterReport) return;
            _nextRosterReport = Time.time + RosterReportInterval;

            float radius = Reach;
            int notLoaded = 0, someoneElses = 0, tooFar = 0, nearerAnother = 0;
            float closestLeftOut = float.MaxValue;
            foreach (PatrolPoint point in Instances)
            {
                // Reasons follow the order of checks in MarkerBelongsTo, and each point is counted
                // under the first check it fails.
                if (point == null || mine.Contains(point)) continue;
                float away = Utils.DistanceXZ(point.transform.position, frithstone.transform.position);
                // The closest distance counts every point left out, loaded or not.
                if (away < closestLeftOut) closestLeftOut = away;
                if (!point.IsValid) notLoaded++;
                else if (point.OwnerId != 0L && !frithstone.CanManage(point.OwnerId)) someoneElses++;
                else if (away > radius) tooFar++;
                else nearerAnother++;
            }

            // "-" when no point was left out.
            string closest = closestLeftOut < float.MaxValue ? closestLeftOut.ToString("0.0") : "-";
            Diagnostics.Log(
                $"Innangard[guard]: {Instances.Count} patrol banner(s) in the world, {mine.Count} belong to "
              + $"this frithstone - {notLoaded} not loaded yet, {someoneElses} another player's, "
              + $"{tooFar} beyond {radius:0}m, {nearerAnother} nearer to a different frithstone; "
              + $"closest one left out is {closest}m away");
        }
    }
}
