using System;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Managers;
using UnityEngine;

namespace Innangard
{
    /// <summary>
    /// A banner a player has planted around a <see cref="Frithstone"/>.
    ///
    /// Routing, not ownership
    /// -----------------------
    /// A patrol circuit is an arrangement of the base, so the circuit is read by every
    /// machine: the instances are what load on this machine, and the frithstone is found by
    /// geometry.  Who planted a banner only decides whether that frithstone may manage it
    /// (OwnerId below).
    ///
    /// Reach
    /// -----
    /// A banner belongs to a frithstone when it lies within the configured patrol radius
    /// (never less than <see cref="LeastReach"/>) and that frithstone is the nearest one to
    /// it, so no banner is ever claimed twice.
    /// </summary>
    internal sealed class PatrolPoint : MonoBehaviour
    {
        /// <summary>
        /// Every loaded banner on this machine, in no particular order; PointsFor imposes circuit
        /// order by bearing each time it is asked.
        /// </summary>
        internal static readonly List<PatrolPoint> Instances = new List<PatrolPoint>();

        /// <summary>
        /// The floor on the reach, whatever the config says.
        /// </summary>
        private const float LeastReach = 10f;

        /// <summary>
        /// How often the left-out roster is written out, so an identical line is not logged
        /// on every ordering decision.
        /// </summary>
        private const float RosterReportInterval = 15f;

        /// <summary>
        /// Time.time before which the roster is held back; zero at start, so the first roster goes
        /// out at once.
        /// </summary>
        private static float _nextRosterReport;

        private ZNetView _nview;
        private Piece _piece;

        internal bool IsValid => _nview != null && _nview.IsValid();

        /// <summary>
        /// Who planted it - the creator the piece carries.  Zero when there is no piece or
        /// no creator has been set yet.
        /// </summary>
        private long OwnerId => _piece != null ? _piece.GetCreator() : 0L;

        /// <summary>
        /// The banner's own ZDO id, which does not shift when other banners of the circuit
        /// are removed.  <see cref="ZDOID.None"/> while the banner is not valid.
        /// </summary>
        internal ZDOID PersistentId => IsValid ? _nview.GetZDO().m_uid : ZDOID.None;

        internal Vector3 Position => transform.position;

        private void Awake()
        {
            _nview = GetComponent<ZNetView>();
            _piece = GetComponent<Piece>();
            // The Contains check keeps a second Awake on the same component from listing the
            // banner twice, which would make it appear twice in a circuit.
            if (!Instances.Contains(this))
            {
                Instances.Add(this);
            }
        }

        private void OnDestroy()
        {
            // Removal on destroy keeps the list free of unloaded banners, though entries may still
            // compare equal to null in between, so callers test for null.
            Instances.Remove(this);
        }

        /// <summary>
        /// A config below the floor cannot shrink the reach; with a radius of 4, the reach is still
        /// 10.
        /// </summary>
        private static float Reach =>
            Mathf.Max(LeastReach, InnConfig.PatrolPointRadius.Value);

        /// <summary>Does this banner go around that stone?  This machine, this frame - no RPC.</summary>
        internal bool BelongsTo(Frithstone frithstone)
        {
            return IsValid && MarkerBelongsTo(transform.position, OwnerId, frithstone);
        }

        /// <summary>
        /// The rule itself, on its own.
        ///
        /// Takes the banner's position and owner as plain values rather than reading them off
        /// a <see cref="PatrolPoint"/>, so it can also be asked about a piece that is still
        /// being placed.
        /// </summary>
        internal static bool MarkerBelongsTo(Vector3 position, long ownerId, Frithstone frithstone)
        {
            if (frithstone == null)
            {
                return false;
            }

            // An owner of 0 means no creator is known yet, so it does not strip a banner of
            // its circuit.
            if (ownerId != 0L && !frithstone.CanManage(ownerId))
            {
                return false;
            }

            // Distance is measured flat in XZ, so a banner on a roof or in a pit above the stone
            // still counts.
            if (Utils.DistanceXZ(position, frithstone.transform.position) > Reach)
            {
                return false;
            }

            // Only the nearest stone of the same owner wins, so two overlapping stones never both
            // claim one banner; a tie is settled by whatever NearestTo returns.
            return Frithstone.NearestTo(position, frithstone.OwnerId) == frithstone;
        }

        /// <summary>
        /// The banners patrolling the given frithstone, in circuit order.
        ///
        /// Circuit order is the bearing of each banner from the frithstone, stepping round in
        /// one direction, so a patrol walks past them in a line rather than back and forth.
        /// </summary>
        internal static List<PatrolPoint> PointsFor(Frithstone frithstone)
        {
            // Atan2 runs from -pi to pi, so the circuit starts at the banner just past due west
            // (negative X) and steps counter-clockwise seen from above; banners at the same
            // bearing keep list order because OrderBy is stable.
            List<PatrolPoint> mine = Instances
                .Where(point => point != null && point.BelongsTo(frithstone))
                .OrderBy(point =>
                    Mathf.Atan2(
                        point.transform.position.z - frithstone.transform.position.z,
                        point.transform.position.x - frithstone.transform.position.x))
                .ToList();

            ReportLeftOut(frithstone, mine);
            return mine;
        }

        /// <summary>
        /// Counts the banners that are loaded but did NOT make the cut, by the reason each
        /// one was dropped, rate limited to one roster every
        /// <see cref="RosterReportInterval"/> seconds.  Only while verbose logging is on.
        /// </summary>
        private static void ReportLeftOut(Frithstone frithstone, List<PatrolPoint> mine)
        {
            // When every loaded banner made the cut, nothing was left out, so there is nothing to
            // report.
            if (!Diagnostics.Enabled || frithstone == null
                || Instances.Count <= mine.Count
                || Time.time < _nextRosterReport)
            {
                return;
            }

            // The next report time is set before the counting, so even a roster that turns out
            // empty uses up the interval.
            _nextRosterReport = Time.time + RosterReportInterval;

            float reach = Reach;
            int notLoaded = 0, otherLand = 0, tooFar = 0, nearerElsewhere = 0;
            float closestForeign = float.MaxValue;

            foreach (PatrolPoint point in Instances)
            {
                if (point == null || mine.Contains(point))
                {
                    continue;
                }

                float distance = Utils.DistanceXZ(point.transform.position, frithstone.transform.position);
                // The closest distance is taken over every left-out banner, including ones not yet
                // loaded, before the reason is sorted out.
                if (distance < closestForeign)
                {
                    closestForeign = distance;
                }

                if (!point.IsValid)
                {
                    notLoaded++;
                }
                else if (point.OwnerId != 0L && !frithstone.CanManage(point.OwnerId))
                {
                    otherLand++;
                }
                else if (distance > reach)
                {
                    tooFar++;
                }
                else
                {
                    // Inside the reach and manageable, yet BelongsTo still said no - another
                    // frithstone is nearer, and a banner belongs only to the nearest one.
                    nearerElsewhere++;
                }
            }

            string closest = closestForeign < float.MaxValue
                ? closestForeign.ToString("0.0") : "-";

            Diagnostics.Log(
                $"Innangard[guard]: {Instances.Count} patrol banner(s) in the world, " +
                $"{mine.Count} belong to this frithstone - " +
                $"{notLoaded} not loaded yet, {otherLand} another player's, {tooFar} beyond {reach:0}m, " +
                $"{nearerElsewhere} nearer to a different frithstone; " +
                $"closest one left out is {closest}m away");
        }
    }
}
