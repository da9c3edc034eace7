using System;
using System.Collections.Generic;
using UnityEngine;

namespace Innangard
{
    /// <summary>
    /// Where a settler can get under a roof: a chair, a bed or a built chest with
    /// a roof over it, near the settlement's home.
    /// </summary>
    internal static class SettlerShelter
    {
        // "under a roof" is structural, so cache the answer a while.
        private static readonly Dictionary<Vector3Int, Roofed> BySettlement = new Dictionary<Vector3Int, Roofed>();
        private const float KeptFor = 30f;
        // Cap how many candidate points are tested against the world.
        private const int TestedAtMost = 24;
        // Only candidates this close to home and inside the settlement count.
        private const float LooksWithin = 45f;

        internal static bool UnderRoof(Vector3 standing)
        {
            // Test a point a metre above where the settler stands.
            Cover.GetCoverForPoint(standing + Vector3.up, out float _, out bool roofed, 0.5f);
            return roofed;
        }

        private sealed class Roofed
        {
            internal float Until;
            internal readonly List<Vector3> Points = new List<Vector3>();
        }

        internal static List<Vector3> RoofedPlaces(SettlerController s)
        {
            Vector3 home = s.Home;
            // Home is rounded to whole metres to form the cache key, so homes within rounding of
            // each other share one answer. For example, (10.4, 30.6, -5.2) gives (10, 31, -5).
            Vector3Int key = new Vector3Int(Mathf.RoundToInt(home.x), Mathf.RoundToInt(home.y), Mathf.RoundToInt(home.z));
            float now = Time.time;

            // A cache entry lasts 30 s per settlement. An expired entry is refilled in place, so a
            // list handed out earlier changes under any caller still holding it.
            if (BySettlement.TryGetValue(key, out Roofed cached) && now < cached.Until) return cached.Points;
            if (cached == null)
            {
                // This is reached only when a new key is added. Past 32 settlements the whole
                // cache is dropped at once rather than one entry being evicted.
                if (BySettlement.Count > 32) BySettlement.Clear();
                cached = new Roofed();
                BySettlement[key] = cached;
            }
            cached.Points.Clear();
            cached.Until = now + KeptFor;

            // Candidate spots: chairs, beds and the fronts of built containers.
            Candidates.Clear();
            foreach (Chair chair in SceneObjectCache.Get<Chair>(1.5f))
                if (chair != null && chair.m_attachPoint != null) Consider(s, home, chair.transform.position);
            foreach (Bed bed in SceneObjectCache.Get<Bed>(2f))
                if (bed != null) Consider(s, home, bed.m_spawnPoint != null ? bed.m_spawnPoint.position : bed.transform.position);
            // Stand in front of a built container, but not one on a ship or a cart.
            foreach (Container box in SceneObjectCache.Get<Container>(2f))
                if (box != null && box.GetComponentInParent<Piece>() != null && box.GetComponentInParent<Ship>() == null && box.GetComponentInParent<Vagon>() == null)
                    Consider(s, home, box.transform.position + box.transform.forward * 1.1f);

            // Candidates nearest to home come first, so the cap of 24 world tests is spent on the
            // closest spots.
            Candidates.Sort((a, b) => Utils.DistanceXZ(a, home).CompareTo(Utils.DistanceXZ(b, home)));

            int tested = 0;
            foreach (Vector3 candidate in Candidates)
            {
                if (tested >= TestedAtMost) break;
                Vector3 place;
                if (!CivilPathPlanner.TryProjectWalkPoint(candidate, s.transform, out place, true)) continue;
                // TooClose compares only with points already found roofed, which keeps results at
                // least 2 m apart.
                if (WorkArea.Submerged(place) || !s.InSettlementArea(place) || TooClose(cached.Points, place)) continue;
                // Only candidates that projected onto walkable ground and passed every filter
                // count toward the cap.
                tested++;
                if (UnderRoof(place)) cached.Points.Add(place);
            }

            Diagnostics.Log($"Innangard[leisure]: {cached.Points.Count} roofed places found round {s.PanelName}'s settlement ({tested} tested)");
            return cached.Points;
        }

        private static readonly List<Vector3> Candidates = new List<Vector3>();

        private static void Consider(SettlerController s, Vector3 home, Vector3 at)
        {
            if (Vector3.Distance(at, home) <= LooksWithin && s.InSettlementArea(at)) Candidates.Add(at);
        }

        private static bool TooClose(List<Vector3> points, Vector3 point)
        {
            foreach (Vector3 other in points) if (Vector3.Distance(other, point) < 2f) return true;
            return false;
        }

        // The nearest of those that is not already full of people.
        internal static bool TryNearestCover(SettlerController s, out Vector3 point)
        {
            point = s.Position;
            float best = float.MaxValue;
            bool found = false;
            foreach (Vector3 place in RoofedPlaces(s))
            {
                float d = s.DistanceTo(place);
                // On equal distance the earlier place is kept. When nothing is found, point stays
                // at the settler's own position.
                if (d >= best || Crowded(s, place)) continue;
                best = d;
                point = place;
                found = true;
            }
            return found;
        }

        // Some other roof, for when the one close by is full.
        internal static bool TryOtherCover(SettlerController s, out Vector3 point)
        {
            point = s.Position;
            List<Vector3> places = RoofedPlaces(s);
            if (places.Count == 0) return false;
            int start = UnityEngine.Random.Range(0, places.Count);
            for (int i = 0; i < places.Count; i++)
            {
                Vector3 place = places[(start + i) % places.Count];
                // The search starts at a random entry and wraps round. Anything within 4 m of the
                // settler is skipped.
                if (s.DistanceTo(place) >= 4f && !Crowded(s, place))
                {
                    point = place;
                    return true;
                }
            }
            return false;
        }

        private static bool Crowded(SettlerController s, Vector3 place)
        {
            int others = 0;
            foreach (SettlerController other in SettlerController.Instances)
                if (other != null && other != s && other.IsValidSettler && Vector3.Distance(other.Position, place) < 1.2f) others++;
            // Two other settlers within 1.2 m make a spot full. The asking settler is never
            // counted.
            return others >= 2;
        }

    }
}
