using UnityEngine;

namespace Innangard;

/// <summary>
/// Whether a civilian's step through an opening is free of the opening's own colliders, and of anything else on the way.
/// </summary>
internal static class DoorPassage
{
	// Preallocated probe results, so the physics queries do not allocate on every call.
	private static readonly Collider[] Overlaps = new Collider[64];

	private static readonly RaycastHit[] Hits = new RaycastHit[64];

	/// <summary>
	/// True when none of the door's own colliders stands at the body's position or along the straight step from there.
	/// </summary>
	internal static bool IsClear(Character body, Door door, Vector3 from, Vector3 to, out Collider blocker)
	{
		blocker = null;
		if (body == null || door == null)
		{
			return false;
		}
		// The probe is shaped like the body's own upright capsule where it has one, and like a settler-sized capsule where not.
		CapsuleCollider capsule = body.GetComponent<CapsuleCollider>();
		float radius = 0.49f;
		Vector3 bottomLocal = Vector3.up * 0.49f;
		Vector3 topLocal = Vector3.up * 1.36f;
		// Direction 1 is the Y axis. A capsule lying along X or Z keeps the default shape.
		if (capsule != null && capsule.direction == 1)
		{
			Vector3 scale = capsule.transform.lossyScale;
			// Scaled by the wider horizontal axis: radius 0.5 under a 1.2 by 1 scale gives 0.6.
			radius = capsule.radius * Mathf.Max(Mathf.Abs(scale.x), Mathf.Abs(scale.z));
			// Taken as an offset from the body's pivot, so the same shape can be placed at from.
			Vector3 local = capsule.transform.TransformPoint(capsule.center) - body.transform.position;
			// The distance from the centre to each end sphere: height 2 and radius 0.5 give 0.5. A
			// capsule no taller than it is wide gives 0, a sphere.
			float along = Mathf.Max(0f, capsule.height * Mathf.Abs(scale.y) * 0.5f - radius);
			bottomLocal = local - capsule.transform.up * along;
			topLocal = local + capsule.transform.up * along;
		}
		// Everything on the obstacle mask is gathered, but only the door's own pieces are judged
		// here. The general route is checked by RouteTurn.
		int count = Physics.OverlapCapsuleNonAlloc(from + bottomLocal, from + topLocal, radius, Overlaps, CivilPathPlanner.ObstacleMask, QueryTriggerInteraction.Ignore);
		for (int i = 0; i < count; i++)
		{
			if (Blocks(Overlaps[i], door, from.y))
			{
				blocker = Overlaps[i];
				return false;
			}
		}
		if (count == Overlaps.Length)
		{
			// A full buffer may have left a blocker unread.
			return false;
		}
		Vector3 delta = to - from;
		float distance = delta.magnitude;
		// A step this short counts as clear on the overlap alone, and the cast below would
		// otherwise divide by zero.
		if (distance < 0.001f)
		{
			return true;
		}
		int casts = Physics.CapsuleCastNonAlloc(from + bottomLocal, from + topLocal, radius, delta / distance, Hits, distance, CivilPathPlanner.ObstacleMask, QueryTriggerInteraction.Ignore);
		for (int i = 0; i < casts; i++)
		{
			// The feet height at the hit, by fraction of the step: from.y 10 and to.y 11 with a
			// hit halfway give 10.5.
			float feet = Mathf.Lerp(from.y, to.y, Hits[i].distance / distance);
			if (Blocks(Hits[i].collider, door, feet))
			{
				blocker = Hits[i].collider;
				return false;
			}
		}
		// A full hit buffer counts as blocked, as with the overlap.
		return casts < Hits.Length;
	}

	/// <summary>
	/// Profiled under the name that identifies it - see AiPhases.
	/// </summary>
	internal static bool IsPassageClear(Character body, Door door, Vector3 from, Vector3 to, out Collider blocker)
	{
		using AiPhases.Scope perf = AiPhases.Measure("door.passage");
		return IsPassageClearCore(body, door, from, to, out blocker);
	}

	/// <summary>
	/// The door's own colliders are checked first, then the general path between the two points.
	/// </summary>
	internal static bool IsPassageClearCore(Character body, Door door, Vector3 from, Vector3 to, out Collider blocker)
	{
		// The door is checked first, so blocker names the door's own collider when both checks
		// would fail.
		if (!IsClear(body, door, from, to, out blocker))
		{
			return false;
		}
		return RouteTurn.IsPathClear(body, from, to, out blocker, false);
	}

	private static bool Blocks(Collider collider, Door door, float feetHeight)
	{
		// Only the door's own colliders with some height count, and only where their top rises clear above the feet.
		return collider != null && collider.transform.IsChildOf(door.transform) && collider.bounds.size.y > 0.1f
			&& collider.bounds.max.y > feetHeight + 0.28f;
	}

	internal static string Describe(Collider blocker)
	{
		return blocker != null
			? NavigationDiagnostics.Q(blocker.name) + " min=" + NavigationDiagnostics.V(blocker.bounds.min) + " max=" + NavigationDiagnostics.V(blocker.bounds.max)
			: "unknown-or-full-buffer";
	}
}
