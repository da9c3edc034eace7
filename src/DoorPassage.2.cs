/*
 * Decides whether a settler's body can move from one point to another without a door's own parts
 * in the way, then hands the rest of the route to the general path check. IsClear sizes a capsule
 * from the body's upright collider, or from fixed defaults, then tests it twice against the
 * obstacle mask. The first test is an overlap where the body stands, and the second is a sweep
 * toward the target. Blocks filters the results down to tall colliders that belong to the door.
 */
using UnityEngine;

namespace Innangard;

/// <summary>
/// Physical check that a door's own colliders leave room for a settler's body on its way
/// from one point to another.
/// </summary>
internal static class DoorPassage
{
    /// <summary>
    /// Both buffers are shared by every query. A query that fills all 64 slots counts as not clear,
    /// because any colliders beyond the end went unseen.
    /// </summary>
    private static readonly Collider[] Overlaps = new Collider[64];
    private static readonly RaycastHit[] Hits = new RaycastHit[64];

    internal static bool IsClear(Character body, Door door, Vector3 from, Vector3 to, out Collider blocker)
    {
        blocker = null;
        if (body == null || door == null)
            return false;

        CapsuleCollider capsule = body.GetComponent<CapsuleCollider>();
        // These defaults apply when the body has no Y-axis capsule. They are offsets from the
        // body's position to the bottom and top sphere centres.
        float radius = 0.49f;
        Vector3 bottom = Vector3.up * radius;
        Vector3 top = Vector3.up * 1.36f;
        if (capsule != null && capsule.direction == 1)
        {
            Vector3 scale = capsule.transform.lossyScale;
            radius = capsule.radius * Mathf.Max(Mathf.Abs(scale.x), Mathf.Abs(scale.z));
            Vector3 center = capsule.transform.TransformPoint(capsule.center) - body.transform.position;
            // For example, height 2, scale 1 and radius 0.5 give 0.5, so each sphere centre sits
            // 0.5 from the centre. The clamp keeps a squat capsule from inverting.
            float segmentHalf = Mathf.Max(0f, capsule.height * Mathf.Abs(scale.y) * 0.5f - radius);
            Vector3 axis = capsule.transform.up * segmentHalf;
            bottom = center - axis;
            top = center + axis;
        }

        int overlaps = Physics.OverlapCapsuleNonAlloc(
            from + bottom,
            from + top,
            radius,
            Overlaps,
            CivilPathPlanner.ObstacleMask,
            QueryTriggerInteraction.Ignore);
        for (int i = 0; i < overlaps; i++)
        {
            if (Blocks(Overlaps[i], door, from.y))
            {
                blocker = Overlaps[i];
                return false;
            }
        }
        // This returns false with a null blocker, which Describe reports as
        // unknown-or-full-buffer.
        if (overlaps == Overlaps.Length)
            return false;

        Vector3 delta = to - from;
        float distance = delta.magnitude;
        // A near-zero move has no direction to sweep, so the start check decides.
        if (distance < 0.001f)
            return true;

        int hits = Physics.CapsuleCastNonAlloc(
            from + bottom,
            from + top,
            radius,
            delta / distance,
            Hits,
            distance,
            CivilPathPlanner.ObstacleMask,
            QueryTriggerInteraction.Ignore);
        for (int i = 0; i < hits; i++)
        {
            // For example, a hit halfway along a move from y 10 to y 12 is judged at feet height
            // 11.
            float feetHeight = Mathf.Lerp(from.y, to.y, Hits[i].distance / distance);
            if (Blocks(Hits[i].collider, door, feetHeight))
            {
                blocker = Hits[i].collider;
                return false;
            }
        }
        return hits < Hits.Length;
    }

    internal static bool IsPassageClear(Character body, Door door, Vector3 from, Vector3 to, out Collider blocker)
    {
        using (AiPhases.Scope _ = AiPhases.Measure("door.passage"))
            return IsPassageClearCore(body, door, from, to, out blocker);
    }

    internal static bool IsPassageClearCore(Character body, Door door, Vector3 from, Vector3 to, out Collider blocker)
    {
        // The door itself first, then the rest of the way.
        if (!IsClear(body, door, from, to, out blocker))
            return false;

        // Any blocker found here replaces the null left by the door check.
        return RouteTurn.IsPathClear(body, from, to, out blocker, false);
    }

    private static bool Blocks(Collider collider, Door door, float feetHeight)
    {
        if (collider == null || !collider.transform.IsChildOf(door.transform))
            return false;

        // Door leaves and frame meshes, but not thin pieces beneath the feet.
        if (collider.bounds.size.y <= 0.1f)
            return false;

        // For example, with feet at 10, a part topping out at 10.2 is stepped over, and only a top
        // above 10.28 blocks.
        return collider.bounds.max.y > feetHeight + 0.28f;
    }

    internal static string Describe(Collider blocker)
    {
        if (blocker == null)
            return "unknown-or-full-buffer";

        return NavigationDiagnostics.Q(blocker.name) +
            " min=" + NavigationDiagnostics.V(blocker.bounds.min) +
            " max=" + NavigationDiagnostics.V(blocker.bounds.max);
    }
}
