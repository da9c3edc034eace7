using System.Collections.Generic;
using UnityEngine;

namespace Innangard
{
    // <summary>
    // A short claim on a drop, so that only one settler walks for it at a time.
    //
    // A claim is a lease: it lapses on its own after a few seconds, or when its holder is no longer a valid settler.
    // Another settler may still take the drop when it is noticeably closer to it than the holder was.
    // </summary>
    internal static class GroundClaims
    {
        private struct Claim
        {
            internal SettlerController Who;
            internal float Until;

            /// <summary>
            /// The distance the holder gave when it took the claim.
            /// </summary>
            internal float Away;
        }

        private const float Lease = 3f;

        /// <summary>
        /// How much closer another settler must be for the claim to give way to it.
        /// </summary>
        private const float CloserBy = 3f;

        /// <summary>
        /// Keyed by the drop's instance ID. Lapsed claims stay in the table until they are
        /// overwritten or the table is cleared.
        /// </summary>
        private static readonly Dictionary<int, Claim> Claims = new Dictionary<int, Claim>();

        /// <summary>
        /// Somebody else holds a live claim on this drop and the asker is not noticeably closer.
        /// </summary>
        internal static bool TakenFrom(Component drop, SettlerController asker, float away)
        {
            if (drop == null || Claims.Count == 0 || !Claims.TryGetValue(drop.GetInstanceID(), out Claim claim))
            {
                return false;
            }
            // A claim gives way when the asker already holds it, when its holder is gone or no
            // longer valid, or when its lease has run out.
            if (claim.Who == asker || claim.Who == null || !claim.Who.IsValidSettler || Time.time >= claim.Until)
            {
                return false;
            }
            // Compared with the distance the holder gave when it took the claim, not its distance
            // now. For example, against a holder at 10 m, an asker at 7 m is refused but one at
            // 6.9 m is not.
            return away >= claim.Away - CloserBy;
        }

        /// <summary>
        /// Claim the drop for the asker for the length of a lease, unless somebody else holds it.
        /// </summary>
        internal static bool Hold(Component drop, SettlerController asker, float away)
        {
            if (drop == null || asker == null || TakenFrom(drop, asker, away))
            {
                return false;
            }
            // Past 512 entries the whole table is dropped, live claims included, because lapsed
            // claims are never removed one by one.
            if (Claims.Count > 512)
            {
                Claims.Clear();
            }
            // Holding again renews the lease and replaces the recorded distance.
            Claims[drop.GetInstanceID()] = new Claim { Who = asker, Until = Time.time + Lease, Away = away };
            return true;
        }

        internal static void Release(Component drop, SettlerController asker)
        {
            if (drop == null)
            {
                return;
            }
            int key = drop.GetInstanceID();
            // Only the holder can release a claim. Anyone else's release is ignored.
            if (Claims.TryGetValue(key, out Claim claim) && claim.Who == asker)
            {
                Claims.Remove(key);
            }
        }

    }
}
