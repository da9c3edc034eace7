using System;
using System.Collections.Generic;
using UnityEngine;

namespace Innangard
{
    // How a settler sleeps. House is the player-facing word for a sheltered space that sleeps four. Shelter is decided by Cover: there has
    // to be a roof over the spot, and enough of the sky around it has to be blocked.
    // Doors count for nothing when deciding whether two beds share a house. Beds are left out as well, so they don't block each other.
    internal static class SettlerLodging
    {
        internal const int HouseSleeps = 4; // four beds to a house

        private const float EnclosedEnough = 0.8f;    // how much of the sky the roof has to take — high, so walls that don't quite meet fail
        /// <summary>
        /// Radius handed to Cover.GetCoverForPoint for each probe; the same value is used by
        /// Sheltered and UnderRoof, so both judge a spot alike.
        /// </summary>
        private const float CoverProbe = 0.5f;

        // Two beds are one house only when they are close enough, in the same storey, and nothing built stands between them.
        private const float HouseAcross = 25f;        // beds farther apart than this are not the same house
        private const float HouseUp = 6f;             // above this is not the same storey

        // Is this bed's spot under a roof and enclosed enough.
        internal static bool Sheltered(Bed bed)
        {
            if (bed == null) return false;
            // The bed's spawn point is where a sleeper lies, so cover is measured there; the bed's
            // own origin is the fallback when no spawn point is set.
            Vector3 at = bed.m_spawnPoint != null ? bed.m_spawnPoint.position : bed.transform.position;
            Cover.GetCoverForPoint(at, out float cover, out bool roofed, CoverProbe);
            return roofed && cover >= EnclosedEnough;
        }

        // How many sheltered beds of the settler's settlement share a house with the settler's own bed, that bed included.
        internal static int SleepingUnderOneRoof(SettlerController settler)
        {
            // A settler with no claimed bed, or one whose bed is open to the sky, shares a house
            // with nobody and counts zero.
            Bed bed = settler?.Rest.ClaimedBed;
            if (bed == null || !Sheltered(bed)) return 0;

            // The sheltered beds of the other settlers that share this settler's home.
            var jostled = new List<Bed>();
            // Only settlers whose homes lie within one unit of this settler's home are counted, so
            // each settlement's beds are grouped on their own.
            foreach (SettlerController other in SettlerController.Instances)
            {
                Bed otherBed = other != null && other.IsValidSettler ? other.Rest.ClaimedBed : null;
                if (otherBed != null && otherBed != bed && Vector3.Distance(other.Home, settler.Home) < 1f
                    && !jostled.Contains(otherBed) && Sheltered(otherBed)) jostled.Add(otherBed);
            }

            // Grow the house from the settler's own bed: any bed in the same house as one already found joins it.
            var found = new List<Bed> { bed };
            // found grows while it is walked, so a bed joined late is itself tested against the
            // rest; a chain like A-B-C joins C even if A cannot see it. jostled is walked
            // backwards so RemoveAt does not skip the next entry.
            for (int k = 0; k < found.Count; k++)

                for (int i = jostled.Count - 1; i >= 0; i--)

                    if (SameHouse(found[k], jostled[i])) { found.Add(jostled[i]); jostled.RemoveAt(i); }
            // The result includes the settler's own bed, so a sheltered bed alone still gives 1.
            return found.Count;
        }

        // The heights above the floor at which a sighting between two spots is tried; one clear sighting is enough.
        private static readonly float[] SightHeights = { 1f, 1.7f };

        private static bool SameHouse(Bed a, Bed b)
        {
            Vector3 ap = a.transform.position, bp = b.transform.position;
            // Distance is checked before any raycast, since the raycasts cost far more.
            if (Utils.DistanceXZ(ap, bp) > HouseAcross || Mathf.Abs(ap.y - bp.y) > HouseUp) return false;
            foreach (float h in SightHeights)
            {
                if (NothingBuiltBetween(ap + Vector3.up * h, bp + Vector3.up * h, a, b)) return true;
            }
            return false;
        }

        private static readonly int PieceMask = LayerMask.GetMask("piece");
        /// <summary>
        /// Shared hit buffer: at most 32 pieces are seen per ray, and the class is not safe to call
        /// from more than one thread at once.
        /// </summary>
        private static readonly RaycastHit[] Hits = new RaycastHit[32];

        private static bool NothingBuiltBetween(Vector3 from, Vector3 to, Bed a, Bed b)
        {
            // The two beds themselves, and any other bed, never block the sighting between them.
            return NothingBuiltBetween(from, to, hit =>
                hit.transform.IsChildOf(a.transform) || hit.transform.IsChildOf(b.transform) || hit.GetComponentInParent<Bed>() != null);
        }

        // True when no build piece lies between the two points. Doors never block, and neither does anything the ignore test accepts.
        internal static bool NothingBuiltBetween(Vector3 from, Vector3 to, Func<Collider, bool> ignore)
        {
            Vector3 d = to - from;
            float length = d.magnitude;
            // Points closer than 0.05 count as clear; this also keeps d / length from dividing by
            // near zero.
            if (length < 0.05f) return true;
            int n = Physics.RaycastNonAlloc(from, d / length, Hits, length, PieceMask, QueryTriggerInteraction.Ignore);
            for (int k = 0; k < n; k++)
            {
                Collider hit = Hits[k].collider;
                if (hit == null || hit.GetComponentInParent<Door>() != null) continue;
                // With a null ignore test every non-door piece blocks.
                if (ignore == null || !ignore(hit)) return false;
            }
            return true;
        }

        /// <summary>
        /// Counts the connected clusters of things, where two things join on the same rules as
        /// SameHouse but with the given limits. Returns 0 for an empty list; the input list is not
        /// changed.
        /// </summary>
        internal static int Groups(List<Transform> things, float across, float up)
        {
            var left = new List<Transform>(things);
            int count = 0;
            while (left.Count > 0)
            {
                count++;
                var island = new List<Transform> { left[0] };
                left.RemoveAt(0);
                for (int k = 0; k < island.Count; k++)
                    for (int i = left.Count - 1; i >= 0; i--)
                        if (Joined(island[k], left[i], things, across, up)) { island.Add(left[i]); left.RemoveAt(i); }
            }
            return count;
        }

        private static bool Joined(Transform a, Transform b, List<Transform> all, float across, float up)
        {
            Vector3 ap = a.position, bp = b.position;
            if (Utils.DistanceXZ(ap, bp) > across || Mathf.Abs(ap.y - bp.y) > up) return false;
            foreach (float h in SightHeights)
                if (NothingBuiltBetween(ap + Vector3.up * h, bp + Vector3.up * h, hit =>
                {
                    // Anything belonging to one of the things being grouped doesn't count as in the way.
                    foreach (Transform t in all) if (hit.transform.IsChildOf(t)) return true;
                    return false;
                }))
                    return true;
            return false;
        }

        // Is there a roof over this spot at all, however much of the sky is open around it.
        internal static bool UnderRoof(Vector3 at)
        {
            Cover.GetCoverForPoint(at, out _, out bool roofed, CoverProbe);
            return roofed;
        }
    }
}
