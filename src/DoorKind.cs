using System.Collections.Generic;
using UnityEngine;

namespace Innangard;

/// <summary>
/// Tells a door a settler opens from a window a settler leaves alone.
///
/// Both carry the game's Door component, so the prefab's name and the height of its solid colliders decide.
/// </summary>
internal static class DoorKind
{
	/// <summary>
	/// A doorway is at least this tall; a solid shorter than this has no walk-through gap.
	/// </summary>
	private const float ShortestDoorway = 0.9f;

	/// <summary>
	/// A solid lower than this is not an upright opening at all.
	/// </summary>
	private const float FlattestUpright = 0.4f;

	/// <summary>
	/// Maps a prefab name to its window verdict. It is never cleared, so a prefab's first cached
	/// answer holds for the session.
	/// </summary>
	private static readonly Dictionary<string, bool> ByPrefab = new Dictionary<string, bool>();

	internal static bool IsWindow(Door door)
	{
		if (door == null)
		{
			return false;
		}
		string prefab = Utils.GetPrefabName(door.gameObject);
		if (ByPrefab.TryGetValue(prefab, out bool window))
		{
			return window;
		}
		window = Judge(door, prefab);
		// Cached only once there is a solid collider to answer from: a prefab whose children are not up by the time this
		// first asks is re-judged the next time one is asked.
		if (window || HasSolid(door))
		{
			ByPrefab[prefab] = window;
		}
		if (window)
		{
			Diagnostics.Navigation($"Innangard[ai]: {prefab} is a window, not a door; residents leave it alone");
		}
		return window;
	}

	/// <summary>
	/// The door a collider belongs to, unless it belongs to a window.
	/// </summary>
	internal static Door Of(Component collider)
	{
		Door door = collider != null ? collider.GetComponentInParent<Door>() : null;
		// A window yields null, so callers treat it as no door at all.
		return door != null && !IsWindow(door) ? door : null;
	}

	/// <summary>
	/// A prefab named as a window is never a door, so a named one is taken at its word.
	/// </summary>
	internal static bool NamedWindow(string prefab)
	{
		// Lower-cased so a match does not depend on the prefab's casing.
		string name = prefab.ToLowerInvariant();
		return name.Contains("window") || name.Contains("shutter");
	}

	private static bool Judge(Door door, string prefab)
	{
		if (NamedWindow(prefab))
		{
			return true;
		}
		float height = SolidHeight(door);
		// Only heights from 0.4 up to, but not including, 0.9 make a window. A 0.6 m solid is a
		// window, a 2 m or 0.2 m one is not, and a door with no solids (height 0) is not.
		return height >= FlattestUpright && height < ShortestDoorway;
	}

	/// <summary>
	/// Height of the door's solid colliders together, or zero when it has none.
	/// Triggers and disabled colliders are not solid for this purpose.
	/// </summary>
	internal static float SolidHeight(Door door)
	{
		bool found = false;
		Bounds bounds = default;
		foreach (Collider collider in door.GetComponentsInChildren<Collider>())
		{
			if (collider == null || collider.isTrigger || !collider.enabled)
			{
				continue;
			}
			if (!found)
			{
				bounds = collider.bounds;
				found = true;
			}
			else
			{
				bounds.Encapsulate(collider.bounds);
			}
		}
		// One box around all the solids, so the height runs from the lowest bottom to the highest
		// top, not the tallest single piece.
		return found ? bounds.size.y : 0f;
	}

	private static bool HasSolid(Door door)
	{
		foreach (Collider collider in door.GetComponentsInChildren<Collider>())
		{
			if (collider != null && !collider.isTrigger && collider.enabled)
			{
				return true;
			}
		}
		return false;
	}
}
