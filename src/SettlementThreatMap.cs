using UnityEngine;

namespace Innangard
{
    /// <summary>
    /// Where a settlement's hostiles stand, as its residents read it: whether any is inside,
    /// where the guards rally to meet them, and where a resident holds its ground.
    /// </summary>
    internal static class SettlementThreatMap
    {
        /// <summary>How far beyond the settlement's scan ring a hostile still shapes the defence.</summary>
        private const float ThreatMargin = 30f;

        /// <summary>How far inside the settlement's edge the rally point lies, so guards stand
        /// behind the wall rather than on it.</summary>
        private const float InsideEdge = 4f;

        /// <summary>The step used to walk a line in search of the settlement's edge.</summary>
        private const float Step = 2f;

        /// <summary>How far a point is looked for on walkable ground.</summary>
        private const float Snap = 6f;

        /// <summary>Whether a hostile stands inside the settlement.</summary>
        internal static bool IsBreached(Vector3 home)
        {
            return SettlementAlarm.HostilesInside(home) > 0;
        }

        /// <summary>
        /// Where the guards gather during an alert: on the line from home toward the hostiles, just
        /// inside the settlement's edge; with the hostiles already inside, halfway between home and
        /// them. False when no hostile is near.
        /// </summary>
        internal static bool TryFindRallyPoint(SettlerController s, out Vector3 point)
        {
            point = Vector3.zero;
            if (s == null || !TryFindThreat(s, out Vector3 threat)) return false;
            Vector3 home = s.Home;
            Vector3 toward = threat - home;
            toward.y = 0f;
            float reach = toward.magnitude;
            if (reach < 0.5f || s.InSettlementArea(threat))
            {
                point = Vector3.Lerp(home, threat, 0.5f);
            }
            else
            {
                Vector3 dir = toward / reach;
                // Walks out from home while the ground stays inside, then steps back from the edge.
                float inside = 0f;
                for (float d = Step; d < reach && s.InSettlementArea(home + dir * d); d += Step) inside = d;
                point = home + dir * Mathf.Max(0f, inside - InsideEdge);
            }
            point = OnGround(s, point);
            return true;
        }

        /// <summary>
        /// Where a resident holds its ground while hostiles are about. One who may join the defence
        /// holds the rally point; anyone else the far side of home from the hostiles, still inside
        /// the settlement. False when no hostile is near.
        /// </summary>
        internal static bool TryFindHoldPoint(SettlerController s, out Vector3 point)
        {
            point = Vector3.zero;
            if (s == null) return false;
            if (s.MayJoinDefence) return TryFindRallyPoint(s, out point);
            if (!TryFindThreat(s, out Vector3 threat)) return false;
            Vector3 home = s.Home;
            Vector3 away = home - threat;
            away.y = 0f;
            if (away.sqrMagnitude < 0.25f) away = home - s.Position;
            away.y = 0f;
            if (away.sqrMagnitude < 0.25f) away = Vector3.forward;
            Vector3 dir = away.normalized;
            // Half the settlement's core reach past home, shortened until it lies inside.
            float d = Mathf.Min(s.WorkRadius, 24f) * 0.5f;
            while (d > 0f && !s.InSettlementArea(home + dir * d)) d -= Step;
            point = OnGround(s, home + dir * Mathf.Max(0f, d));
            return true;
        }

        /// <summary>The centre of the hostiles near the settlement, weighted to the nearer ones.</summary>
        private static bool TryFindThreat(SettlerController s, out Vector3 threat)
        {
            threat = Vector3.zero;
            Vector3 home = s.Home;
            float range = s.SettlementScanRadius + ThreatMargin;
            Vector3 sum = Vector3.zero;
            float weight = 0f;
            foreach (Character body in Character.GetAllCharacters())
            {
                if (!SettlementAlarm.IsHostile(body, home)) continue;
                Vector3 at = body.transform.position;
                float d = Utils.DistanceXZ(at, home);
                if (d > range) continue;
                // A hostile at home counts twice as much as one at the edge of the range.
                float w = 1f + (1f - d / range);
                sum += at * w;
                weight += w;
            }
            if (weight <= 0f) return false;
            threat = sum / weight;
            return true;
        }

        private static Vector3 OnGround(SettlerController s, Vector3 point)
        {
            return s.Ai != null && s.Ai.TryFindNavigationPoint(point, Snap, out Vector3 walkable) ? walkable : point;
        }
    }
}
