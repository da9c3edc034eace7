using System.IO;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Innangard
{
    /// <summary>
    /// Checks a destination just before its NPC acts on it. Native searches and
    /// persisted work markers all eventually become TargetPosition, so this is the
    /// last shared gate for settlement-relative work.
    /// </summary>
    internal static class SettlerWork
    {
        internal enum TargetKind
        {
            WorkTarget,
            PatrolPost,
            Bed,
            RallyPoint,
            Door,
            Workstation,
            StoragePost,
            Seat,
            Escort,         // following the owner, accepted at any distance
            Chase,          // a fight
            Drop,           // putting a load down
            Harvest,        // a tree, stone or crop and the spot beside it
            FelledTimber,
            Field,          // weeding / watering / feeding / taking a crop
            BuildSite,      // an unfinished piece
            Vessel,         // the moored ship and its moorings
            WaitPost,       // where it waits on its owner
        }

        internal sealed class Refusal
        {
            // No refusal yet. It names no caller, so Refuse always replaces it and never counts on it.
            internal static readonly Refusal None = new Refusal();
            internal TargetKind Kind;
            internal string By;
            internal Vector3 Point;
            internal int Times;
            internal float NextReport;
        }

        private const float SameTarget = 0.5f;
        private const float ReportEvery = 30f;
        // Extra reach for ship work beyond the fisher range.
        private const float VesselMargin = 20f;

        /// <summary>
        /// Returns the point unchanged when it is a sane settlement destination.
        /// Otherwise it logs and substitutes the settler's home.
        /// </summary>
        internal static Vector3 AcceptTarget(SettlerController settler, Vector3 point, TargetKind kind,
            [CallerFilePath] string callerFile = "", [CallerMemberName] string callerMember = "")
        {
            // Without a valid settler there is no home to substitute, so the point passes through
            // unchanged.
            if (settler == null || !settler.Valid) return point;
            if (Reachable(settler, point, kind)) return point;
            Refuse(settler, point, kind, Caller(callerFile, callerMember));
            return settler.Home;
        }

        internal static bool WouldAccept(SettlerController settler, Vector3 point, TargetKind kind)
        {
            // This follows the same rule as AcceptTarget, without logging or substitution.
            return settler == null || !settler.Valid || Reachable(settler, point, kind);
        }

        private static bool Reachable(SettlerController settler, Vector3 point, TargetKind kind)
        {
            switch (kind)
            {
                // Owner escort must be allowed at any distance.
                case TargetKind.Escort:
                    return true;
                // A fight: within engage distance of the settler, or inside the work area.
                case TargetKind.Chase:
                    // Chase and Harvest measure from where the settler stands. The fixed-range
                    // kinds measure from home.
                    return Away(settler, point) <= MaxEngage || settler.IsInWorkArea(point);
                case TargetKind.PatrolPost:
                    return FromHome(settler, point) <= PatrolReach;
                case TargetKind.Bed:
                    return FromHome(settler, point) <= BedReach || settler.InSettlementArea(point);
                case TargetKind.Drop:
                    return settler.IsInWorkArea(point, 12f) || settler.InSettlementArea(point)
                        || Away(settler, point) <= 12f;
                case TargetKind.Harvest:
                    return Away(settler, point) <= MaxEngage
                        || settler.IsInWorkArea(point, 12f) || settler.InSettlementArea(point);
                case TargetKind.FelledTimber:
                    return settler.IsInWorkArea(point, 12f) || settler.InSettlementArea(point);
                case TargetKind.Field:
                    return FromHome(settler, point) <= FieldReach;
                case TargetKind.BuildSite:
                    return FromHome(settler, point) <= 64f;
                case TargetKind.Vessel:
                    // Ship work reaches the fisher range plus 20 m, which is 40 + 20 = 60 m with
                    // the defaults.
                    return settler.InSettlementArea(point) || FromHome(settler, point) <= FisherReach + VesselMargin;
                case TargetKind.WaitPost:
                    // The limit is twice the work radius, measured from home.
                    return FromHome(settler, point) <= settler.WorkRadius * 2f;
                case TargetKind.RallyPoint:
                case TargetKind.Door:
                case TargetKind.Workstation:
                case TargetKind.StoragePost:
                case TargetKind.Seat:
                    return settler.InSettlementArea(point);
                default:
                    return settler.IsInWorkArea(point) || settler.InSettlementArea(point);
            }
        }

        private static float BedReach => InnConfig.BedSearchRadius != null ? InnConfig.BedSearchRadius.Value : 30f;

        /// <summary>
        /// Never below 10 m, even if configured lower.
        /// </summary>
        private static float PatrolReach => Mathf.Max(10f, InnConfig.PatrolPointRadius != null ? InnConfig.PatrolPointRadius.Value : 60f);

        private static float MaxEngage => InnConfig.MaxEngageDistance != null ? InnConfig.MaxEngageDistance.Value : 60f;

        /// <summary>
        /// Never below 20 m, even if configured lower.
        /// </summary>
        private static float FieldReach => Mathf.Max(VesselMargin, InnConfig.FarmMarkerMaxRange != null ? InnConfig.FarmMarkerMaxRange.Value : 120f);

        // FisherRange, the same setting that bounds fishing work.
        private static float FisherReach => InnConfig.FisherRange != null ? InnConfig.FisherRange.Value : 40f;

        /// <summary>
        /// Horizontal distance only, so height differences are ignored.
        /// </summary>
        private static float FromHome(SettlerController settler, Vector3 point)
        {
            return Utils.DistanceXZ(point, settler.Home);
        }

        private static float Away(SettlerController settler, Vector3 point)
        {
            return Utils.DistanceXZ(point, settler.Position);
        }

        private static void Refuse(SettlerController settler, Vector3 point, TargetKind kind, string by)
        {
            Refusal refusal = settler._lastRefusal;
            // A refusal counts as a repeat only with the same kind, the same caller and a point
            // within 0.5 m. Anything else replaces the single record the settler keeps and
            // restarts the count.
            if (refusal == null || refusal.Kind != kind || refusal.By != by || Utils.DistanceXZ(refusal.Point, point) > SameTarget)
                refusal = settler._lastRefusal = new Refusal { Kind = kind, By = by, Point = point };

            refusal.Times++;
            // A repeated refusal logs at most once every 30 s. A fresh record has NextReport 0, so
            // its first refusal logs at once.
            if (Time.time < refusal.NextReport) return;

            refusal.NextReport = Time.time + ReportEvery;
            // dist is always measured from home, whatever the kind was checked against.
            Diagnostics.Log($"Innangard[work]: AcceptTarget rejected kind={kind} " +
                $"dist={FromHome(settler, point):0.0} by={by} x{refusal.Times}");
        }

        internal static string Caller(string file, string member)
        {
            // A caller in SettlerFarm.cs named Update yields "SettlerFarm.Update". A null path
            // yields ".Update".
            return Path.GetFileNameWithoutExtension(file ?? string.Empty) + "." + member;
        }
    }
}
