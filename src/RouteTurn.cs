using System;
using UnityEngine;
using Physics = UnityEngine.Physics;
using RaycastHit = UnityEngine.RaycastHit;

namespace Innangard
{
    /// <summary>
    /// Checks whether a character's body can sweep along a route without hitting an obstacle.
    /// </summary>
    internal static class RouteTurn
    {
        /// <summary>
        /// Shared buffers: each query overwrites them, so results are read before the next query
        /// into the same array.
        /// </summary>
        private static readonly Collider[] Overlaps = new Collider[64];
        private static readonly RaycastHit[] Hits = new RaycastHit[64];
        private static readonly RaycastHit[] GroundHits = new RaycastHit[32];

        /// <summary>
        /// How far above the feet a stair step may be and still count as the ground the body stands on.
        /// </summary>
        private const float StairLipAbove = 0.5f;

        private static bool IsStairPiece(Piece candidate, Piece blocker)
        {
            // The blocker itself, or any piece whose name contains "stair", counts as a stair
            // piece.
            return candidate != null && (candidate == blocker ||
                candidate.name.IndexOf("stair", StringComparison.OrdinalIgnoreCase) >= 0);
        }
        internal static bool IsClear(Character body, Vector3 from, Vector3 next, out Collider blocker)
        {
            return IsClear(body, from, next, out blocker, false);
        }

        private static bool IsClear(Character body, Vector3 from, Vector3 next, out Collider blocker,
            bool standingAtFrom)
        {
            blocker = null;
            if (body == null) return false;

            CapsuleCollider capsule = body.GetComponent<CapsuleCollider>();
            // Fallback body when there is no upright capsule: radius 0.49, sphere centres from
            // 0.49 to 1.36 above the position.
            float radius = 0.49f;
            Vector3 low = Vector3.up * radius;
            Vector3 high = Vector3.up * 1.36f;
            // Direction 1 is the Y axis; other capsules keep the fallback.
            if (capsule != null && capsule.direction == 1)
            {
                Vector3 scale = capsule.transform.lossyScale;
                radius = capsule.radius * Mathf.Max(Mathf.Abs(scale.x), Mathf.Abs(scale.z));
                Vector3 centre = capsule.transform.TransformPoint(capsule.center) - body.transform.position;
                // Distance from capsule centre to each sphere centre: radius 0.5 and height 2 at
                // scale 1 give 0.5.
                float offset = Mathf.Max(0f, capsule.height * Mathf.Abs(scale.y) * 0.5f - radius);
                low = centre - capsule.transform.up * offset;
                high = centre + capsule.transform.up * offset;
            }

            // On a ladder, contacts are tested at the rung the body stands on rather than at the sweep's own height.
            bool ladder = CivilPathPlanner.OnStepLadder(from) || CivilPathPlanner.OnStepLadder(next);
            // Ladder feet are never put lower than 0.8m below the higher end.
            float floor = Mathf.Max(from.y, next.y) - 0.8f;

            // Skipped when the body already stands at the start, since its own contacts there
            // would block every move.
            if (!standingAtFrom)
            {
                int touching = Physics.OverlapCapsuleNonAlloc(from + low, from + high, radius,
                    Overlaps, CivilPathPlanner.ObstacleMask, QueryTriggerInteraction.Ignore);
                Vector3 feet = from;
                if (ladder) feet.y = LadderFeet(feet, floor);

                for (int i = 0; i < touching; i++)
                {
                    if (Blocks(Overlaps[i], body, feet))
                    {
                        blocker = Overlaps[i];
                        return false;
                    }
                }

                if (touching == Overlaps.Length) return false; // fail closed rather than trust a saturated query
            }

            Vector3 movement = next - from;
            float distance = movement.magnitude;
            // A zero-length move needs only the overlap test above; IsPathClear uses this for its
            // final check at the end point.
            if (distance < 0.001f) return true;

            // Capped at 2m; IsPathClear's 1.5m substeps stay under it.
            float length = Mathf.Min(distance, 2f);
            Vector3 direction = movement / distance;
            int count = Physics.CapsuleCastNonAlloc(from + low, from + high, radius, direction,
                Hits, length, CivilPathPlanner.ObstacleMask, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < count; i++)
            {
                // When the body already stands at the start, contacts at the very start of the sweep are skipped.
                if (standingAtFrom && Hits[i].distance < 0.01f) continue;
                Vector3 point = from + direction * Hits[i].distance;
                // A hit point is never taken below the start height, so descending sweeps judge
                // blockers from where the body starts.
                point.y = Mathf.Max(point.y, from.y);
                if (ladder) point.y = LadderFeet(point, floor);
                if (Blocks(Hits[i].collider, body, point))
                {
                    blocker = Hits[i].collider;
                    return false;
                }
            }

            // A saturated cast is never read as a clear route.
            return count < Hits.Length;
        }

        /// <summary>
        /// Puts a feet height at least at the floor, and onto ground found up to 0.9m above it.
        /// </summary>
        private static float LadderFeet(Vector3 point, float floor)
        {
            float feet = Mathf.Max(point.y, floor);
            if (CivilPathPlanner.TestGround(new Vector3(point.x, feet, point.z), out float ground) &&
                ground > feet && ground <= feet + 0.9f)
            {
                feet = ground;
            }
            return feet;
        }

        /// <summary>
        /// Checks a route through a list of points, measured as the turn.pathclear phase.
        /// </summary>
        internal static bool IsPathClear(Character body, Vector3 start, System.Collections.Generic.IList<Vector3> points,
            out Collider blocker)
        {
            // Disposing the scope ends the measurement on every return path.
            using (AiPhases.Scope phase = AiPhases.Measure("turn.pathclear"))
            {
                return IsPathClearListCore(body, start, points, out blocker);
            }
        }

        /// <summary>
        /// Checks each leg of the route in turn; the first leg starts where the body already stands.
        /// </summary>
        internal static bool IsPathClearListCore(Character body, Vector3 start,
            System.Collections.Generic.IList<Vector3> points, out Collider blocker)
        {
            blocker = null;
            // Null body or points is not clear; an empty list is clear.
            if (body == null || points == null) return false;
            Vector3 from = start;
            for (int i = 0; i < points.Count; i++)
            {
                Vector3 next = points[i];
                // Only the first leg starts where the body already stands.
                if (!IsPathClear(body, from, next, out blocker, i == 0)) return false;
                from = next;
            }
            return true;
        }

        internal static bool IsPathClear(Character body, Vector3 start, Vector3 end, out Collider blocker,
            bool standingAtStart = false)
        {
            blocker = null;
            if (body == null) return false;

            // A long leg is checked in steps of at most 1.5m, then the end point itself.
            Vector3 leg = end - start;
            // A 4m leg gives ceil(2.67) = 3 substeps of about 1.33m.
            int substeps = Mathf.Max(1, Mathf.CeilToInt(leg.magnitude / 1.5f));
            Vector3 from = start;
            for (int i = 1; i <= substeps; i++)
            {
                Vector3 next = start + leg * ((float)i / substeps);
                // Only the very first substep may skip the start overlap.
                if (!IsClear(body, from, next, out blocker, standingAtStart && i == 1)) return false;
                from = next;
            }

            // The end point gets a full overlap test, never skipped.
            return IsClear(body, end, end, out blocker);
        }

        /// <summary>
        /// Whether a collider met at the given feet position blocks the body. A stair piece blocks only when
        /// the ground under the feet is not a stair step within reach.
        /// </summary>
        private static bool Blocks(Collider collider, Character body, Vector3 feet)
        {
            // The body's own colliders never block it.
            if (collider == null || collider.transform.IsChildOf(body.transform)) return false;
            // A ladder part near the feet of a body on the ladder.
            if (CivilPathPlanner.IsStepLadderPart(collider) && CivilPathPlanner.OnStepLadder(feet) &&
                collider.bounds.min.y <= feet.y + 0.9f) return false;
            // A thin collider, such as a floor, at feet height is supporting ground rather than a wall.
            if (collider.bounds.size.y < 0.1f && collider.bounds.max.y <= feet.y + 0.8f) return false;
            // On a stair, low colliders under the step lip are not obstacles.
            if (collider.bounds.size.y < 0.3f && collider.bounds.max.y <= feet.y + 0.5f && CivilPathPlanner.OnStair(feet)) return false;
            // On a ladder, colliders below 0.8m above the feet are not obstacles.
            if (collider.bounds.max.y <= feet.y + 0.8f && CivilPathPlanner.OnStepLadder(feet)) return false;
            // Characters and terrain are not obstacles here, nor is anything below step height.
            if (collider.GetComponentInParent<Character>() != null || collider.GetComponentInParent<Heightmap>() != null)
            {
                return false;
            }
            // Anything whose top is within 0.28m of the feet is stepped over.
            if (collider.bounds.max.y <= feet.y + 0.28f) return false;

            Piece piece = collider.GetComponentInParent<Piece>();
            // A non-piece, or a piece not named as a stair, blocks outright.
            if (piece == null || piece.name.IndexOf("stair", StringComparison.OrdinalIgnoreCase) < 0) return true;

            // The ray covers from 0.6m above the feet to 0.8m below them.
            int hits = Physics.RaycastNonAlloc(feet + Vector3.up * 0.6f, Vector3.down,
                GroundHits, 1.4f, CivilPathPlanner.ObstacleMask, QueryTriggerInteraction.Ignore);

            // A full hit array is possible saturation, so fail closed instead of trusting an arbitrary order.
            if (hits == GroundHits.Length) return true;

            for (int i = 0; i < hits; i++)
            {
                Collider hit = GroundHits[i].collider;
                if (hit == null) continue;

                Piece support = hit.GetComponentInParent<Piece>();
                if (!IsStairPiece(support, piece)) continue;
                // Surfaces steeper than about 57 degrees are not steps.
                if (Vector3.Dot(GroundHits[i].normal, Vector3.up) < 0.55f) continue;

                // Only a stair step right under the feet, within the lip height, lets the body pass.
                if (GroundHits[i].point.y - feet.y <= StairLipAbove &&
                    feet.y - GroundHits[i].point.y <= 0.18f) return false;
            }

            return true;
        }

    }
}
