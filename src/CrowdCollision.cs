using System.Collections.Generic;
using UnityEngine;

namespace Innangard
{
    /// <summary>
    /// Keeps settlers from colliding with each other by ignoring collisions
    /// between every pair of settler colliders.
    ///
    /// Only settlers are in the list, so players, boats and creatures still
    /// collide with them as before.
    /// </summary>
    internal static class CrowdCollision
    {
        /// <summary>
        /// The pairs of colliders already told to ignore each other, so that
        /// each pair is only asked once.
        /// </summary>
        private static readonly HashSet<long> Paired = new HashSet<long>();

        private static float _nextSweep;

        /// <summary>
        /// Cheap: a couple of dozen settlers is tens of colliders, and
        /// Physics.IgnoreCollision is only ever called on a pair we have not
        /// already called it on.
        /// </summary>
        private const float SweepInterval = 2f;

        internal static void Tick()
        {
            if (Time.time < _nextSweep)
                return;
            // The next sweep is set before the count check, so even an empty sweep waits the full
            // two seconds.
            _nextSweep = Time.time + SweepInterval;

            var settlers = SettlerController.Instances;
            // Fewer than two settlers leaves no pair to ignore.
            if (settlers.Count < 2)
                return;

            // Keeps the set from growing without bound.
            if (Paired.Count > 4096)
                Paired.Clear();

            // Colliders are looked up once per sweep, so the pair loop does not call ColliderOf
            // for every pair.
            var colliders = new Collider[settlers.Count];
            for (int i = 0; i < settlers.Count; i++)
                colliders[i] = ColliderOf(settlers[i]);

            for (int i = 0; i < settlers.Count; i++)
            {
                if (colliders[i] == null)
                    continue;

                // Starting at i + 1 visits each unordered pair once and never pairs a collider
                // with itself.
                for (int j = i + 1; j < settlers.Count; j++)
                {
                    if (colliders[j] == null)
                        continue;

                    long key = Key(colliders[i].GetInstanceID(), colliders[j].GetInstanceID());
                    if (Paired.Add(key)) // once per pair
                        Physics.IgnoreCollision(colliders[i], colliders[j], true);
                }
            }
        }

        /// <summary>
        /// The settler's enabled collider, or null if it has none.
        /// </summary>
        private static Collider ColliderOf(SettlerController settler)
        {
            if (settler == null || !settler.IsValidSettler)
                return null;

            var body = settler.Body;
            var collider = body != null ? body.m_collider : null;

            if (collider == null || !collider.enabled)
                return null;

            return collider;
        }

        /// <summary>
        /// The pair is symmetric, so it is keyed the same way from either end;
        /// the smaller instance id in the high bits keeps distinct pairs
        /// distinct.
        /// </summary>
        private static long Key(int a, int b)
        {
            // Ordering the two ids makes the key the same from either end, so a pair found again
            // in either order is not asked twice.
            int lo = Mathf.Min(a, b);
            int hi = Mathf.Max(a, b);

            // The smaller id sits in the high 32 bits and the larger, cast to uint so its sign
            // does not spread, fills the low 32 bits.
            return ((long)lo << 32) ^ (uint)hi;
        }
    }
}
