/*
 * A Harmony prefix on Attack.OnAttackTrigger lets a settler body's owning client veto a projectile
 * release at the last moment. Non-projectile attacks, other characters and non-owner clients pass
 * straight through to the game. The check sweeps spheres along a sampled ballistic arc built from
 * the projectile's spawn point, speed, gravity and an intercept time, all read from
 * SettlerProjectilePatches. A blocked shot leaves a per-shooter mark in a shared static
 * dictionary. MustReposition later reads that mark to decide whether the body has moved far enough
 * to try the same target again.
 */
using HarmonyLib;
using UnityEngine;

namespace Innangard {
// Last-mile shot decision: the body may have moved after thinking, and a wall or pole
// can now sit across the arc it planned to fire. If the projectile's path is blocked by
// anything other than the shooter, its target or an enemy, the release is cancelled and
// the shot is marked so the following order resumes from a new shooting position.

[HarmonyPatch(typeof(Attack), nameof(Attack.OnAttackTrigger))]
internal static class SettlerShotReleaseGuard
{
	/// <summary>
	/// Sphere radius, in metres, used both for the overlap test at the spawn point and for every
	/// cast along the arc, approximating the arrow's thickness.
	/// </summary>
	private const float ArrowClearanceRadius = 0.045f;
	/// <summary>
	/// Lifetime of a blocked-shot mark in seconds; after it, MustReposition drops the mark and
	/// stops demanding a move.
	/// </summary>
	private const float BlockedShotRetrySeconds = 15f;
	/// <summary>
	/// Horizontal distance, in metres, the shooter must cover from where it was blocked before it
	/// may fire at the same target again.
	/// </summary>
	private const float BlockedShotMoveToRetry = 1.25f;
	/// <summary>
	/// What a shooter was aiming at, where it stood and when the record lapses; MustReposition
	/// compares the first two against the current target and position.
	/// </summary>
	private sealed class BlockedShotMark
	{
		internal int TargetId;
		internal Vector3 Position;
		internal float ExpiresAt;
	}
	/// <summary>
	/// Shared buffers for the non-alloc queries. A result count equal to a buffer's length may mean
	/// results were cut off, so the shot is rejected in that case.
	/// </summary>
	private static readonly RaycastHit[] Hits = new RaycastHit[64];
	private static readonly Collider[] Overlaps = new Collider[32];
	/// <summary>
	/// Keyed by the shooter's instance id, so each shooter holds at most one mark, and a new block
	/// overwrites the previous one.
	/// </summary>
	private static readonly System.Collections.Generic.Dictionary<int, BlockedShotMark> BlockedShots =
		new System.Collections.Generic.Dictionary<int, BlockedShotMark>();
	private static readonly int ShotMask = Physics.DefaultRaycastLayers | LayerMask.GetMask(new string[] {
		"piece",
		"piece_nonsolid",
		"static_solid",
		"terrain",
		"vehicle",
		"blocker",
		"pathblocker"
	});
	/// <summary>
	/// Next Time.time at which each kind of cancellation may be reported again; both are shared by
	/// all shooters.
	/// </summary>
	private static float _nextTargetlessReport;
	private static float _nextBlockedReport;

	// A living enemy of the shooter standing in the lane is a legal target for the shot,
	// not something that rejects it.
	internal static bool IsEnemyInLane(Collider collider, Character shooter)
	{
		// GetComponentInParent lets a collider on a child object resolve to the Character that
		// owns it.
		Character between = collider != null ? collider.GetComponentInParent<Character>() : null;
		return between != null && between != shooter && !between.IsDead()
			&& BaseAI.IsEnemy(shooter, between);
	}

	private static string ShooterName(Character shooter)
	{
		SettlerController mine = shooter != null ? shooter.GetComponent<SettlerController>() : null;
		// Prefers the settler's panel name, then the object's name, and falls back to "?" when
		// there is no shooter.
		return mine != null && !string.IsNullOrEmpty(mine.PanelName) ? mine.PanelName : shooter != null ? shooter.name : "?";
	}

	/// <summary>
	/// Returning false skips the original OnAttackTrigger, so no projectile leaves; returning true
	/// lets the game fire as usual.
	/// </summary>
	[HarmonyPrefix]
	private static bool Prefix(Attack __instance)
	{
		if (__instance == null || __instance.m_attackType != Attack.AttackType.Projectile
			|| !(__instance.m_character is SettlerBody shooter))
		{
			return true;
		}
		ZNetView view = shooter.m_nview;
		if (view == null || !view.IsValid() || !view.IsOwner())
		{
			return true; // the owner's client judges and the replicated release follows
		}
		// A missing AI yields a null target here, which cancels the release just as a dead target
		// does.
		Character target = __instance.m_baseAI?.GetTargetCreature();
		if (target == null || target.IsDead())
		{
			// Ordinary when another body finishes off the target first, so it is
			// reported only under diagnostics and at most every 3s.
			if (Diagnostics.Enabled && Time.time >= _nextTargetlessReport)
			{
				_nextTargetlessReport = Time.time + 3f;
				Diagnostics.Log(
					$"Innangard[shot-los-release]: {ShooterName(shooter)} cancels projectile release; target is no longer valid");
			}
			// Cancelled without a mark, since there is no target to reposition against.
			return false;
		}
		if (HasClearTrajectory(__instance, shooter, target, out string blocker, out float distance))
		{
			return true;
		}
		if (Diagnostics.Enabled)
		{
			HasClearTrajectory(__instance, shooter, target, out string blockerName, out float blockerDistance);
			Diagnostics.Log(
				$"Innangard[shot-los-release]: {ShooterName(shooter)} cancels shot at {target.name}; " +
				$"projectile path blocked by {blockerName ?? "unknown"} at {blockerDistance:0.00}m");
		}
		// Marking happens whether or not diagnostics are on, so the next order can see the block
		// through MustReposition.
		MarkBlockedShot(shooter, target);
		// The navigation event is throttled to at most once per second across all shooters.
		if (Time.time >= _nextBlockedReport)
		{
			_nextBlockedReport = Time.time + 1f;
			HasClearTrajectory(__instance, shooter, target, out string blockerName, out float blockerDistance);
			NavigationDiagnostics.Event("shot-release-blocked",
				"npc=" + NavigationDiagnostics.Q(ShooterName(shooter)) +
				" target=" + NavigationDiagnostics.Q(target.name) +
				" blocker=" + NavigationDiagnostics.Q(blockerName ?? "unknown") +
				" distance=" + NavigationDiagnostics.F(blockerDistance));
		}
		return false;
	}

	/// <summary>
	/// True only while a current mark for this same target exists and the shooter is still within
	/// BlockedShotMoveToRetry of the blocked spot. For example, blocked at (0,0,0) and now at
	/// (1,0,0.5): the XZ distance is about 1.12, below 1.25, so it must still move. An expired mark
	/// or a different target removes the entry and returns false.
	/// </summary>
	internal static bool MustReposition(Character shooter, Character target)
	{
		if (shooter == null || target == null
			|| !BlockedShots.TryGetValue(shooter.GetInstanceID(), out BlockedShotMark mark))
		{
			return false;
		}
		if (Time.time >= mark.ExpiresAt || mark.TargetId != target.GetInstanceID())
		{
			BlockedShots.Remove(shooter.GetInstanceID());
			return false;
		}
		return Utils.DistanceXZ(shooter.transform.position, mark.Position) < BlockedShotMoveToRetry;
	}

	private static void MarkBlockedShot(Character shooter, Character target)
	{
		if (shooter == null || target == null)
		{
			return;
		}
		// Pruning starts only once more than 128 shooters hold marks, and it removes only expired
		// ones.
		if (BlockedShots.Count > 128)
		{
			// Expired keys are gathered first because a Dictionary cannot be modified while it is
			// being enumerated.
			var expired = new System.Collections.Generic.List<int>();
			foreach (var item in BlockedShots)
			{
				if (Time.time >= item.Value.ExpiresAt)
				{
					expired.Add(item.Key);
				}
			}
			for (int index = 0; index < expired.Count; index++)
			{
				BlockedShots.Remove(expired[index]);
			}
		}
		BlockedShots[shooter.GetInstanceID()] = new BlockedShotMark
		{
			TargetId = target.GetInstanceID(),
			Position = shooter.transform.position,
			ExpiresAt = Time.time + BlockedShotRetrySeconds
		};
	}

	// Tests the real arc from the projectile's spawn point along its aim rather than a
	// straight origin-to-target line.
	private static bool HasClearTrajectory(Attack attack, Character shooter, Character target, out string blocker, out float distance)
	{
		attack.GetProjectileSpawnPoint(out Vector3 start, out Vector3 spawnAim);
		return HasClearTrajectoryAlongDirection(attack, start, spawnAim, shooter, target,
			out blocker, out distance);
	}

	private static bool HasClearTrajectoryAlongDirection(Attack attack, Vector3 origin,
		Vector3 direction, Character shooter, Character target,
		out string blockerName, out float blockerDistance)
	{
		blockerName = null;
		blockerDistance = 0f;
		float speed = SettlerProjectilePatches.ProjectileSpeed(attack);
		float gravity = SettlerProjectilePatches.ProjectileGravity(attack);
		// An aim shorter than 0.05 cannot give a meaningful direction, so it counts as blocked.
		if (direction.sqrMagnitude <= 0.0025f)
		{
			blockerName = "invalid projectile direction";
			return false;
		}
		direction.Normalize();

		// Ignore the physics representation of the attacker, the selected target and
		// enemies. Anything else overlapping the arrow volume stops the release.
		int overlapping = Physics.OverlapSphereNonAlloc(origin, ArrowClearanceRadius, Overlaps,
			ShotMask, QueryTriggerInteraction.Ignore);
		if (overlapping >= Overlaps.Length)
		{
			blockerName = "crowded shot origin (32+ colliders)";
			return false;
		}
		for (int i = 0; i < overlapping; i++)
		{
			Collider collider = Overlaps[i];
			if (collider == null || collider.GetComponentInParent<Character>() == shooter
				|| collider.GetComponentInParent<Character>() == target
				|| IsEnemyInLane(collider, shooter))
			{
				continue;
			}
			Piece piece = collider.GetComponentInParent<Piece>();
			Transform origTransform = collider.transform;
			blockerName = piece != null ? piece.gameObject.name
				: origTransform.root != null ? origTransform.root.name : collider.name;
			return false;
		}

		// The arc is sampled only up to the predicted intercept time, so geometry beyond the point
		// where the target is met is never tested.
		float flight = SettlerProjectilePatches.InterceptTime(
			target.GetCenterPoint() - origin, target.GetVelocity(), speed);
		Vector3 from = origin;
		// The flight is split into 24 equal time slices, each swept as a straight sphere cast. For
		// example, a 1.2s flight gives 0.05s slices. The point at time t is origin plus direction
		// x speed x t, lowered by half x gravity x t squared.
		for (int index = 1; index <= 24; index++)
		{
			float time = flight * index / 24f;
			Vector3 to = origin + direction * (speed * time) - Vector3.up * (0.5f * gravity * time * time);
			Vector3 segment = to - from;
			float length = segment.magnitude;
			// Near-zero slices are skipped because a cast needs a direction to travel in.
			if (length > 0.001f)
			{
				int hitCount = Physics.SphereCastNonAlloc(from, ArrowClearanceRadius, segment / length,
					Hits, length, ShotMask, QueryTriggerInteraction.Ignore);
				if (hitCount >= Hits.Length)
				{
					blockerName = "crowded shot lane (64+ colliders)";
					blockerDistance = Vector3.Distance(origin, from);
					return false;
				}
				float nearest = float.MaxValue;
				RaycastHit nearestHit = default;
				for (int hitIndex = 0; hitIndex < hitCount; hitIndex++)
				{
					RaycastHit hit = Hits[hitIndex];
					if (hit.collider == null || hit.collider.GetComponentInParent<Character>() == shooter
						|| hit.collider.GetComponentInParent<Character>() == target)
					{
						continue;
					}
					// Hits that are not building pieces and lie within the target's radius plus
					// 0.5m of its centre are counted as belonging to the target.
					if (hit.collider.GetComponentInParent<Piece>() == null
						&& Vector3.Distance(hit.point, target.GetCenterPoint()) <= target.GetRadius() + 0.5f)
					{
						continue;
					}
					// The first thing the path meets decides the release.
					if (hit.distance < nearest)
					{
						nearest = hit.distance;
						nearestHit = hit;
					}
				}
				if (nearest != float.MaxValue)
				{
					// An enemy standing in the lane takes the shot.
					if (IsEnemyInLane(nearestHit.collider, shooter))
					{
						// The nearest hit in this slice is an enemy, so the shot is allowed and
						// later slices are not checked.
						return true;
					}
					Piece piece = nearestHit.collider.GetComponentInParent<Piece>();
					Transform hitTransform = nearestHit.collider.transform;
					blockerName = piece != null ? piece.gameObject.name
						: hitTransform.root != null ? hitTransform.root.name
						: nearestHit.collider.name;
					// The reported distance is the straight line to this slice's start plus the
					// cast distance along the slice, an approximation of the length along the arc.
					blockerDistance = Vector3.Distance(origin, from) + nearest;
					return false;
				}
			}
			from = to;
		}
		// All 24 slices came back clear.
		return true;
	}

	// The straight line from origin to aim, stopping at the first thing in the way.
	private static bool HasClearShot(Vector3 origin, Vector3 aim, Character shooter, Character target,
		out string blockerName, out float blockerDistance)
	{
		blockerName = null;
		blockerDistance = 0f;
		Vector3 delta = aim - origin;
		float length = delta.magnitude;
		if (length <= 0.05f)
		{
			return true;
		}
		// A thin ray on the default raycast layers only, unlike the arc test, which uses a sphere
		// and ShotMask.
		int count = Physics.RaycastNonAlloc(origin, delta / length, Hits, length,
			Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore);
		float nearest = float.MaxValue;
		RaycastHit nearestHit = default;
		for (int i = 0; i < count; i++)
		{
			RaycastHit hit = Hits[i];
			if (hit.collider == null || hit.collider.GetComponentInParent<Character>() == shooter)
			{
				continue;
			}
			if (hit.distance < nearest)
			{
				nearest = hit.distance;
				nearestHit = hit;
			}
		}
		// The line counts as clear when nothing is hit, or when the first thing hit is the target
		// or an enemy.
		if (nearest == float.MaxValue || nearestHit.collider.GetComponentInParent<Character>() == target
			|| IsEnemyInLane(nearestHit.collider, shooter))
		{
			return true;
		}
		Piece piece = nearestHit.collider.GetComponentInParent<Piece>();
		Transform colliderTransform = nearestHit.collider.transform;
		string name = piece != null ? piece.gameObject.name
			: colliderTransform.root != null ? colliderTransform.root.name
			: nearestHit.collider.name;
		blockerName = name;
		blockerDistance = nearest;
		return false;
	}
}
}
