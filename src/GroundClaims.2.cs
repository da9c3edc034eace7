using System.Collections.Generic;
using UnityEngine;

namespace Innangard
{
    /// <summary>
    /// A thrown drop knows nobody owns it, so two settlers going for one side by side is a
    /// contest nothing else arbitrates.
    ///
    /// A claimed drop takes nobody else's request, and only a request that is more than
    /// three metres closer than the holder's breaks it.
    /// </summary>
    internal static class GroundClaims
    {
        // Re-earned the instant a worker walks away, but long enough that the claim holds
        // when an approach pauses for a beat or two.
        private const float Lease = 3f;

        // How much closer a newcomer must be to take over a held drop.
        private const float CloserBy = 3f;

        /// <summary>
        /// Held for somebody else and the asker is not more than three metres closer than
        /// the holder. A settler's own retry, or one whose claim has lapsed, is never refused.
        /// </summary>
        internal static bool TakenFrom(Component drop, SettlerController asker, float away)
        {
            Claim claim;
            // An unknown or null drop is never held, so the first asker always gets it.
            if (drop == null || Claims.Count == 0
                || !Claims.TryGetValue(drop.GetInstanceID(), out claim)) return false;

            // A claim that is the asker's own, whose holder has died or lost validity, or whose
            // lease ran out, refuses nobody.
            if (claim.Who == asker || claim.Who == null
                || !claim.Who.IsValidSettler || Time.time >= claim.Until) return false;

            // Example: holder at 10 m. An asker at 7.5 m is refused (7.5 ≥ 7); one at 6.9 m takes
            // the drop.
            return away >= claim.Away - CloserBy;
        }

        /// <summary>
        /// Records the walk to a drop, or says only another asker may keep walking to it.
        /// </summary>
        internal static bool Hold(Component drop, SettlerController asker, float away)
        {
            if (drop == null || asker == null) return false;

            if (TakenFrom(drop, asker, away)) return false;

            // Without a bound the table accretes dead drops.
            if (Claims.Count > 512) Claims.Clear();

            Claims[drop.GetInstanceID()] = new Claim
            {
                Who = asker,
                Until = Time.time + Lease,
                Away = away,
            };
            return true;
        }

        /// <summary>The drop is in hand, burnt out, or no longer wanted at all.</summary>
        internal static void Release(Component drop, SettlerController asker)
        {
            if (drop == null) return;
            int id = drop.GetInstanceID();
            Claim claim;
            // Only the holder can release, so a settler giving up on a drop it lost cannot free
            // someone else's claim.
            if (Claims.TryGetValue(id, out claim) && claim.Who == asker) Claims.Remove(id);
        }

        private struct Claim
        {
            internal SettlerController Who;
            internal float Until;
            internal float Away;
        }

        private static readonly Dictionary<int, Claim> Claims
            = new Dictionary<int, Claim>();
    }
}
