/*
 * Decides whether a character can walk between points by sweeping a capsule the shape of its own
 * collider through the physics scene. The path forms of IsPathClear split each leg into stages no
 * longer than 1.5 units and hand each stage to IsClear, which tests overlap at the stage start
 * (unless the walker already stands there) and then casts the capsule forward. Every collider
 * found goes through Blocks, which excuses the body itself, characters, terrain, low lips,
 * step-ladder parts and stairs the feet are on. The first blocking collider comes back through the
 * out parameter. The static hit buffers are reused by every query, so each result is read before
 * the next call.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Innangard
{
    // Checks the ground between two points along the path a walker is about to take, with the
    // walker's own body shape rather than a single line.
    internal static class RouteTurn
    {
        // A low surface this high over the feet, while standing on a stair, is a step being
        // stepped up rather than a wall.
        private const float StairLipAbove = 0.5f;

        /// <summary>
        /// A null candidate gives false; otherwise the candidate counts if it is the blocking stair
        /// itself or any piece whose name contains "stair", in any letter case.
        /// </summary>
        private static bool IsStairPiece(Piece candidate, Piece blocker)
        {
            return candidate != null
                && (candidate == blocker || candidate.name.IndexOf("stair", System.StringComparison.OrdinalIgnoreCase) >= 0);
        }

        /// <summary>
        /// Reused by every start-of-stage overlap test; a count equal to its 64 slots is treated as
        /// not clear.
        /// </summary>
        private static readonly Collider[] Overlaps = new Collider[64];
        private static readonly RaycastHit[] Hits = new RaycastHit[64];

        /// <summary>
        /// Runs the start overlap test as well as the sweep, because the body is not assumed to be
        /// at the start already.
        /// </summary>
        internal static bool IsClear(Character body, Vector3 from, Vector3 next,
            out Collider blocker)
        {
            return IsClear(body, from, next, out blocker, false);
        }

        /// <summary>
        /// With standingAtFrom set, the overlap test at the start is skipped, and sweep hits within
        /// 0.01 of the start are ignored.
        /// </summary>
        private static bool IsClear(Character body, Vector3 from, Vector3 next,
            out Collider blocker, bool standingAtFrom)
        {
            blocker = null;
            if (body == null)
            {
                return false;
            }

            // The shape this body actually is, not a round allowance for it.
            var capsule = body.GetComponent<CapsuleCollider>();
            // Defaults used when the body has no capsule or its capsule is not upright (direction
            // 1 is the Y axis).
            float bodyRadius = 0.49f;
            Vector3 capsuleLow = Vector3.up * 0.49f;
            Vector3 capsuleHigh = Vector3.up * 1.36f;
            if (capsule != null && capsule.direction == 1)
            {
                Vector3 scale = capsule.transform.lossyScale;
                // The larger horizontal scale widens the radius, e.g. radius 0.5 at scale (2, 1,
                // 1) gives 1.0.
                bodyRadius = capsule.radius * Mathf.Max(Mathf.Abs(scale.x), Mathf.Abs(scale.z));
                // Kept relative to the body's position, so the same offsets can be added to any
                // point being tested.
                Vector3 centre = capsule.transform.TransformPoint(capsule.center)
                    - body.transform.position;
                // Distance from the capsule centre to each end-sphere centre; e.g. height 2, scale
                // 1, radius 0.5 gives 0.5, never below 0.
                float halfBody = Mathf.Max(0.0f,
                    capsule.height * Mathf.Abs(scale.y) * 0.5f - bodyRadius);
                capsuleLow = centre - capsule.transform.up * halfBody;
                capsuleHigh = centre + capsule.transform.up * halfBody;
            }

            // Both ends of the span are treated as ladder-bearing, never one as the other.
            bool ladder = CivilPathPlanner.OnStepLadder(from) || CivilPathPlanner.OnStepLadder(next);
            // Lowest height LadderFeet will place the feet at, 0.8 below the higher end; e.g. ends
            // at y 3 and 4 give 3.2.
            float floor = Mathf.Max(from.y, next.y) - 0.8f;

            if (!standingAtFrom)
            {
                // Tests whether the body fits at the start of the stage before it moves.
                int count = Physics.OverlapCapsuleNonAlloc(from + capsuleLow, from + capsuleHigh,
                    bodyRadius, Overlaps, CivilPathPlanner.ObstacleMask,
                    QueryTriggerInteraction.Ignore);
                Vector3 feetAt = from;
                if (ladder)
                {
                    feetAt.y = LadderFeet(feetAt, floor);
                }
                for (int i = 0; i < count; i++)
                {
                    if (Blocks(Overlaps[i], body, feetAt))
                    {
                        blocker = Overlaps[i];
                        return false;
                    }
                }
                // A full buffer is not evidence that everything inside was examined.
                if (count == Overlaps.Length)
                {
                    // Returns false with blocker still null, so callers must expect a failed check
                    // with no collider named.
                    return false;
                }
            }

            Vector3 delta = next - from;
            float distance = delta.magnitude;
            // Zero-length stages end here after the overlap test; the final IsClear(end, end)
            // relies on this to check only that the body fits at the end.
            if (distance < 0.001f)
            {
                return true;
            }

            // Stages from IsPathClear are at most 1.5 long, so this 2-unit cap does not shorten
            // them.
            float castLimit = Mathf.Min(distance, 2.0f);

            Vector3 direction = delta / distance;
            int hits = Physics.CapsuleCastNonAlloc(from + capsuleLow,
                from + capsuleHigh, bodyRadius, direction, Hits, castLimit,
                CivilPathPlanner.ObstacleMask, QueryTriggerInteraction.Ignore);

            for (int i = 0; i < hits; i++)
            {
                // When standing at the start, what the sweep finds right there is where the
                // walker already is.
                if (standingAtFrom && Hits[i].distance < 0.01f)
                {
                    continue;
                }
                // Where the body was when it hit, raised to the start height so that descending
                // stages judge obstacles from the starting feet.
                Vector3 at = from + direction * Hits[i].distance;
                at.y = Mathf.Max(at.y, from.y);
                if (ladder)
                {
                    at.y = LadderFeet(at, floor);
                }
                if (Blocks(Hits[i].collider, body, at))
                {
                    blocker = Hits[i].collider;
                    return false;
                }
            }

            // A full buffer is not evidence that everything along the sweep was examined.
            return hits < Hits.Length;
        }

        private static readonly RaycastHit[] GroundHits = new RaycastHit[32];

        /// <summary>
        /// Starts the feet at the point or at floor, whichever is higher, and lifts them onto
        /// ground found above that is no more than 0.9 higher. With point.y 10 and floor 9.5, a
        /// surface at 10.6 gives 10.6, but one at 11.0 leaves 10.
        /// </summary>
        private static float LadderFeet(Vector3 point, float floor)
        {
            float feet = Mathf.Max(point.y, floor);
            float surface;
            if (CivilPathPlanner.TestGround(new Vector3(point.x, feet, point.z), out surface)
                && surface > feet && surface <= feet + 0.9f)
            {
                feet = surface;
            }
            return feet;
        }

        internal static bool IsPathClear(Character body, Vector3 start,
            IList<Vector3> points, out Collider blocker)
        {
            // Same result as IsPathClearListCore, with the time spent recorded under
            // "turn.pathclear".
            using (AiPhases.Scope _phase = AiPhases.Measure("turn.pathclear"))
            {
                return IsPathClearListCore(body, start, points, out blocker);
            }
        }

        /// <summary>
        /// Chains legs from start through each point in order, stopping at the first blocked leg
        /// and passing its blocker out. Only the first leg treats the walker as standing at its
        /// start. An empty list returns true; a null body or list returns false.
        /// </summary>
        internal static bool IsPathClearListCore(Character body, Vector3 start,
            IList<Vector3> points, out Collider blocker)
        {
            blocker = null;
            if (body == null || points == null)
            {
                return false;
            }

            Vector3 previous = start;
            for (int i = 0; i < points.Count; i++)
            {
                Vector3 point = points[i];
                if (!IsPathClear(body, previous, point, out blocker, i == 0))
                {
                    return false;
                }
                previous = point;
            }

            return true;
        }

        /// <summary>
        /// Splits the leg into equal stages of at most 1.5 units; e.g. a length of 4 gives
        /// ceil(2.67) = 3 stages of about 1.33. Only the first stage uses standingAtStart, and once
        /// all stages pass, the body must also fit at the end.
        /// </summary>
        internal static bool IsPathClear(Character body, Vector3 start, Vector3 end,
            out Collider blocker, bool standingAtStart = false)
        {
            blocker = null;
            if (body == null)
            {
                return false;
            }

            Vector3 delta = end - start;
            int stages = Mathf.Max(1, Mathf.CeilToInt(delta.magnitude / 1.5f));
            Vector3 previous = start;
            for (int stage = 1; stage <= stages; stage++)
            {
                Vector3 next = start + delta * (stage / (float)stages);
                if (!IsClear(body, previous, next, out blocker, standingAtStart && stage == 1))
                {
                    return false;
                }
                previous = next;
            }
            return IsClear(body, end, end, out blocker);
        }

        // True if this collider stops the body's feet at `feet`.
        private static bool Blocks(Collider collider, Character body, Vector3 feet)
        {
            // The body's own colliders and its children never stop it.
            if (collider == null || collider.transform.IsChildOf(body.transform))
            {
                return false;
            }

            // A step-ladder part is passable when the feet are on a ladder and the part starts no
            // more than 0.9 above them.
            if (CivilPathPlanner.IsStepLadderPart(collider)
                && (CivilPathPlanner.OnStepLadder(feet) && collider.bounds.min.y <= feet.y + 0.9f))
            {
                return false;
            }

            // Colliders under 0.1 tall whose top is within 0.8 of the feet are passable.
            if (collider.bounds.size.y < 0.1f && collider.bounds.max.y <= feet.y + 0.8f)
            {
                return false;
            }

            // Only colliders under 0.3 tall qualify as stair lips.
            if (collider.bounds.size.y < 0.3f && collider.bounds.max.y <= feet.y + StairLipAbove
                && CivilPathPlanner.OnStair(feet))
            {
                return false;
            }

            // While on a step ladder, anything topping out within 0.8 of the feet is passable,
            // whatever its height.
            if (collider.bounds.max.y <= feet.y + 0.8f && CivilPathPlanner.OnStepLadder(feet))
            {
                return false;
            }

            // Colliders under any Character or Heightmap never block.
            if (collider.GetComponentInParent<Character>() != null
                || collider.GetComponentInParent<Heightmap>() != null)
            {
                return false;
            }

            // Anything whose top is within 0.28 of the feet is stepped over.
            if (collider.bounds.max.y <= feet.y + 0.28f)
            {
                return false;
            }

            Piece piece = collider.GetComponentInParent<Piece>();
            // Every remaining collider blocks unless it belongs to a piece with "stair" in its
            // name.
            if (piece == null || piece.name.IndexOf("stair", System.StringComparison.OrdinalIgnoreCase) < 0)
            {
                return true;
            }

            // A stair is an obstacle except where the body is actually on it.
            int surfaces = Physics.RaycastNonAlloc(feet + Vector3.up * 0.6f, Vector3.down,
                GroundHits, 1.4f, CivilPathPlanner.ObstacleMask, QueryTriggerInteraction.Ignore);
            // A full buffer cannot show that the feet are on the stair, so it blocks.
            if (surfaces == GroundHits.Length)
            {
                return true;
            }
            for (int i = 0; i < surfaces; i++)
            {
                Collider beneath = GroundHits[i].collider;
                if (beneath == null)
                {
                    continue;
                }

                // Only ground belonging to this stair or another stair piece can show that the
                // body is on the stair.
                if (!IsStairPiece(beneath.GetComponentInParent<Piece>(), piece))
                {
                    continue;
                }

                // The ray covers 0.6 above the feet to 0.8 below them. A hit counts if its surface
                // faces up enough and lies at most 0.5 above or 0.18 below the feet; e.g. feet at
                // 5 and a hit at 5.3 pass.
                if (Vector3.Dot(GroundHits[i].normal, Vector3.up) >= 0.55f
                    && GroundHits[i].point.y - feet.y <= 0.5f
                    && feet.y - GroundHits[i].point.y <= 0.18f)
                {
                    return false;
                }
            }

            return true;
        }
    }
}
