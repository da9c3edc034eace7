using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Innangard
{
    /// <summary>
    /// Shelter and houses for sleeping settlers.
    ///
    /// A bed is sheltered when it is under a roof and enclosed enough.  A
    /// house is the set of sheltered beds of one home that can see one
    /// another, bed by bed, at one of a few heights; doors do not block
    /// that sight.
    /// </summary>
    internal static class SettlerLodging
    {
        internal const int HouseSleeps = 4;

        /// <summary>Cover fraction a bed needs to count as sheltered.</summary>
        private const float EnclosedEnough = 0.8f;
        private const float CoverProbe = 0.5f;

        /// <summary>Greatest horizontal distance between two beds of one house.</summary>
        private const float HouseAcross = 25f;

        /// <summary>Greatest height difference between two beds of one house.</summary>
        private const float HouseUp = 6f;

        private static readonly int PieceMask = LayerMask.GetMask("piece");
        /// <summary>
        /// Shared buffer, so sight tests are not reentrant. Any hits beyond 32 on one ray are not
        /// seen.
        /// </summary>
        private static readonly RaycastHit[] Hits = new RaycastHit[32];

        /// <summary>Heights above each point at which sight is probed.</summary>
        private static readonly float[] SightHeights = { 1f, 1.7f };

        /// <summary>
        /// The bed's spawn point, or the bed itself, is under a roof and
        /// enclosed enough.
        /// </summary>
        internal static bool Sheltered(Bed bed)
        {
            if (bed == null) return false;
            // The spawn point is tested when the bed has one, since the sleeper lies there.
            Vector3 at = bed.m_spawnPoint != null
                ? bed.m_spawnPoint.position : bed.transform.position;
            Cover.GetCoverForPoint(at, out float enclosed, out bool cover, CoverProbe);
            return cover && enclosed >= EnclosedEnough;
        }

        /// <summary>
        /// Beds in this settler's house, their own included; 0 when their
        /// bed is missing or not sheltered.
        /// </summary>
        internal static int SleepingUnderOneRoof(SettlerController settler)
        {
            return House(settler, null);
        }

        /// <summary>
        /// The other settlers whose beds are in this settler's house.
        /// </summary>
        internal static List<SettlerController> HouseMates(SettlerController settler)
        {
            List<SettlerController> mates = new List<SettlerController>();
            House(settler, mates);
            return mates;
        }

        /// <summary>Bed count of the house, optionally naming its other sleepers.</summary>
        private static int House(SettlerController settler, List<SettlerController> mates)
        {
            // No settler, no claimed bed, or an unsheltered own bed all give 0.
            Bed bed = settler?.Rest.ClaimedBed;
            if (bed == null || !Sheltered(bed)) return 0;
            List<Bed> floor = new List<Bed>();
            Dictionary<Bed, SettlerController> owner = new Dictionary<Bed, SettlerController>();
            foreach (SettlerController other in SettlerController.Instances)
            {
                Bed otherBed = other != null && other.IsValidSettler
                    ? other.Rest.ClaimedBed : null;
                // Same home means homes within 1 m of each other. The own bed and an
                // already-listed bed are skipped, so two claims on one bed count it once, with the
                // first claimant kept as owner.
                if (otherBed == null || otherBed == bed
                    || Vector3.Distance(other.Home, settler.Home) >= 1f
                    || floor.Contains(otherBed) || !Sheltered(otherBed)) continue;
                floor.Add(otherBed);
                owner[otherBed] = other;
            }

            // Grow the house from the settler's own bed: each sheltered bed
            // of the same home that one already in the house can see joins.
            List<Bed> rooms = new List<Bed> { bed };
            // Grows by chains: if A sees B and B sees C, C joins even when A cannot see C. The
            // backward inner loop keeps RemoveAt from skipping beds. The count includes the
            // settler's own bed.
            for (int at = 0; at < rooms.Count; at++)
                for (int i = floor.Count - 1; i >= 0; i--)
                    if (SameHouse(rooms[at], floor[i]))
                    {
                        rooms.Add(floor[i]);
                        mates?.Add(owner[floor[i]]);
                        floor.RemoveAt(i);
                    }
            return rooms.Count;
        }

        /// <summary>Near enough, with sight between the two beds at some probed height.</summary>
        private static bool SameHouse(Bed a, Bed b)
        {
            Vector3 from = a.transform.position;
            Vector3 to = b.transform.position;
            // Cheap range limits run first, so the raycasts are made only for beds in reach.
            if (Utils.DistanceXZ(from, to) > HouseAcross || Mathf.Abs(from.y - to.y) > HouseUp) return false;
            foreach (float up in SightHeights)
                if (NothingBuiltBetween(from + Vector3.up * up, to + Vector3.up * up, a, b))
                    return true;
            return false;
        }

        /// <summary>
        /// Sight between two beds: the two beds themselves, and any other
        /// bed, do not block it.
        /// </summary>
        private static bool NothingBuiltBetween(Vector3 from, Vector3 to, Bed a, Bed b)
        {
            return NothingBuiltBetween(from, to, hit =>
                hit.transform.IsChildOf(a.transform) || hit.transform.IsChildOf(b.transform)
                // Other beds never block.
                || hit.GetComponentInParent<Bed>() != null);
        }

        /// <summary>
        /// Sight along one ray: any piece in the way blocks it, except doors
        /// and what the caller says does not count.
        /// </summary>
        internal static bool NothingBuiltBetween(Vector3 from, Vector3 to, Func<Collider, bool> ignore)
        {
            Vector3 delta = to - from;
            float distance = delta.magnitude;
            // Points almost together count as clear, which also avoids dividing by a near-zero
            // length.
            if (distance < 0.05f) return true;
            Vector3 direction = delta / distance;
            // Trigger colliders are not hit. Order of hits does not matter, because any single
            // blocker fails the ray.
            int count = Physics.RaycastNonAlloc(from, direction, Hits, distance,
                PieceMask, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < count; i++)
            {
                Collider hit = Hits[i].collider;
                if (hit == null) continue;
                // A collider anywhere under a door passes, so shut doors do not split a house.
                if (hit.GetComponentInParent<Door>() != null) continue;
                if (ignore != null && ignore(hit)) continue;
                return false;
            }
            return true;
        }

        /// <summary>Number of groups of objects joined by reach and sight.</summary>
        internal static int Groups(List<Transform> things, float across, float up)
        {
            // Works on a copy, so the caller's list is untouched. An empty list gives 0 groups.
            List<Transform> left = new List<Transform>(things);
            int count = 0;
            while (left.Count > 0)
            {
                count++;
                List<Transform> group = new List<Transform> { left[0] };
                left.RemoveAt(0);
                for (int at = 0; at < group.Count; at++)
                    for (int i = left.Count - 1; i >= 0; i--)
                        if (Joined(group[at], left[i], things, across, up))
                        {
                            group.Add(left[i]);
                            left.RemoveAt(i);
                        }
            }
            return count;
        }

        /// <summary>Near enough to the group already, with sight past its own members.</summary>
        private static bool Joined(Transform a, Transform b, List<Transform> all, float across, float up)
        {
            Vector3 from = a.position;
            Vector3 to = b.position;
            if (Utils.DistanceXZ(from, to) > across || Mathf.Abs(from.y - to.y) > up) return false;
            // None of the objects being grouped blocks sight between them.
            return SightHeights.Any(up2 => NothingBuiltBetween(
                from + Vector3.up * up2, to + Vector3.up * up2,
                hit => all.Any(t => hit.transform.IsChildOf(t))));
        }

        /// <summary>Is there shelter above this point?</summary>
        internal static bool UnderRoof(Vector3 at)
        {
            Cover.GetCoverForPoint(at, out _, out bool cover, CoverProbe);
            return cover;
        }
    }
}
