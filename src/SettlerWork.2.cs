using System.Runtime.CompilerServices;
using System.IO;
using UnityEngine;

namespace Innangard
{
    /// <summary>
    /// The reach check every work point passes before a settler stores it. A point out of reach for
    /// its kind is refused, reported with the caller that asked, and replaced by the settler's home.
    /// </summary>
    internal static class SettlerWork
    {
        internal enum TargetKind
        {
            /// A computed coordinate, judged against the work area and the settlement.
            WorkTarget,
            PatrolPost,
            Bed,
            RallyPoint,
            Door,
            Workstation,
            StoragePost,
            Seat,
            Escort,
            Chase,
            Drop,
            Harvest,
            FelledTimber,
            Field,
            BuildSite,
            Vessel,
            WaitPost,
        }

        /// Hands back the point when it is reachable for its kind, otherwise refuses it and hands back
        /// the settler's home.
        internal static Vector3 AcceptTarget(SettlerController settler, Vector3 point, TargetKind kind,
            [CallerFilePath] string callerFile = "", [CallerMemberName] string callerMember = "")
        {
            // A null or invalid settler gets the point back unchanged, and no report is made.
            if (settler == null || !settler.Valid) return point;
            if (Reachable(settler, point, kind)) return point;

            Refuse(settler, point, kind, Caller(callerFile, callerMember));
            // A refused point is replaced by the home, never by the nearest reachable point.
            return settler.Home;
        }

        /// The same judgement without the rewrite or the report. A null or released settler accepts
        /// any point, as `AcceptTarget` does.
        internal static bool WouldAccept(SettlerController settler, Vector3 point, TargetKind kind) =>
            settler == null || !settler.Valid || Reachable(settler, point, kind);

        internal sealed class Refusal
        {
            internal TargetKind Kind;
            internal string By;
            internal Vector3 Point;
            internal int Times;
            internal float NextReport;
        }

        private static bool Reachable(SettlerController settler, Vector3 point, TargetKind kind)
        {
            switch (kind)
            {
                case TargetKind.Escort:
                    return true;

                case TargetKind.Chase:
                    // A chase is measured from where the settler stands now, not from its home.
                    return Away(settler, point) <= MaxEngage || settler.IsInWorkArea(point);

                case TargetKind.PatrolPost:
                    return FromHome(settler, point) <= PatrolReach;

                case TargetKind.Bed:
                    return FromHome(settler, point) <= BedReach || settler.InSettlementArea(point);

                case TargetKind.Drop:
                    return settler.IsInWorkArea(point, 12f) || settler.InSettlementArea(point)
                        || Away(settler, point) <= 12f;

                case TargetKind.Harvest:
                    return Away(settler, point) <= MaxEngage || settler.IsInWorkArea(point, 12f)
                        || settler.InSettlementArea(point);

                case TargetKind.FelledTimber:
                    return settler.IsInWorkArea(point, 12f) || settler.InSettlementArea(point);

                case TargetKind.Field:
                    return FromHome(settler, point) <= FieldReach;

                case TargetKind.BuildSite:
                    // This works out to 24 * 2 + 16 = 64m from home.
                    return FromHome(settler, point) <= 24f * 2f + 16f;

                case TargetKind.Vessel:
                    // The reach is the fisher range plus a 20m margin. With the default of 40,
                    // that gives 60m.
                    return settler.InSettlementArea(point) || FromHome(settler, point) <= FisherReach + 20f;

                case TargetKind.WaitPost:
                    // Twice the settler's work radius from home.
                    return FromHome(settler, point) <= settler.WorkRadius * 2f;

                case TargetKind.RallyPoint:
                case TargetKind.Door:
                case TargetKind.Workstation:
                case TargetKind.StoragePost:
                case TargetKind.Seat:
                    return settler.InSettlementArea(point);

                // WorkTarget, and any kind without its own rule.
                default:
                    return settler.IsInWorkArea(point) || settler.InSettlementArea(point);
            }
        }

        private static float FromHome(SettlerController settler, Vector3 point)
        {
            return Utils.DistanceXZ(point, settler.Home);
        }

        private static float Away(SettlerController settler, Vector3 point)
        {
            return Utils.DistanceXZ(point, settler.Position);
        }

        /// <summary>
        /// Never less than 10m, whatever the configured value.
        /// </summary>
        private static float PatrolReach => Mathf.Max(10f,
            InnConfig.PatrolPointRadius != null ? InnConfig.PatrolPointRadius.Value : 60f);

        private static float BedReach => InnConfig.BedSearchRadius != null ? InnConfig.BedSearchRadius.Value : 30f;

        private static float MaxEngage => InnConfig.MaxEngageDistance != null
            ? InnConfig.MaxEngageDistance.Value : 60f;

        /// The farm marker range, never less than 20m.
        private static float FieldReach => Mathf.Max(20f,
            InnConfig.FarmMarkerMaxRange != null ? InnConfig.FarmMarkerMaxRange.Value : 120f);

        private static float FisherReach => InnConfig.FisherRange != null ? InnConfig.FisherRange.Value : 40f;

        private static void Refuse(SettlerController settler, Vector3 point, TargetKind kind, string by)
        {
            var last = settler._lastRefusal;
            // A refusal counts as a repeat only when it has the same kind and caller and a point
            // within 0.5m. Anything else starts a new record with its count at zero.
            if (last == null || last.Kind != kind || last.By != by || Utils.DistanceXZ(last.Point, point) > 0.5f)
            {
                settler._lastRefusal = last = new Refusal { Kind = kind, By = by, Point = point };
            }

            last.Times++;
            // Reports are spaced at least `ReportEvery` seconds apart, while `Times` keeps
            // counting the refusals in between.
            if (Time.time < last.NextReport) return;
            last.NextReport = Time.time + ReportEvery;

            // The reported distance is always measured from home, even for kinds judged from the
            // settler's position.
            Diagnostics.Log(
                $"Innangard[work]: AcceptTarget rejected kind={kind} dist={FromHome(settler, point):0.0} " +
                $"by={by} x{last.Times}");
        }

        /// The calling file's name and member, so the report names the method that asked.
        internal static string Caller(string file, string member)
        {
            return $"{Path.GetFileNameWithoutExtension(file ?? string.Empty)}.{member}";
        }

        private const float ReportEvery = 30f;
        private const float VesselMargin = 20f;
        private const float SameTarget = 0.5f;
    }
}
