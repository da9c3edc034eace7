using System.Runtime.CompilerServices;
using System.Collections.Generic;
using UnityEngine;

namespace Innangard {
// Settlers think in full only while a player is near. A body starts being watched within
// Near of a player and stops once every player is beyond Far. WholeRange follows the
// game's own near simulation distance, never below ClassicWholeRange.
internal static class SettlerSimulation
{
	internal const float Near = 32f;
	internal const float Far = 44f;
	internal const float ClassicWholeRange = 128f;
	private const float ZoneMetres = 64f;

	/// <summary>How far from a player, in metres, the game simulates the world in full: its
	/// near simulation distance, never below 128. Re-read at most every 5s.</summary>
	internal static float WholeRange
	{
		get
		{
			// Cached for 5s. _wholeRange starts at 0, so the first read always queries the game.
			if (_wholeRange > 0f && Time.time - _wholeRangeAt < 5f)
			{
				return _wholeRange;
			}
			_wholeRangeAt = Time.time;
			float game = ClassicWholeRange;
			if (!_gameHasNoSetting)
			{
				try { game = GameSimulatedMetres(); }
				catch (System.Exception e)
				{
					// After one failure the setting is never read again, and 128m holds for the
					// rest of the session.
					_gameHasNoSetting = true;
					Diagnostics.Log("Innangard[sim]: the game has no simulation distance to read (" +
						e.GetType().Name + "); thinking in full out to " + ClassicWholeRange.ToString("0") + "m");
				}
			}
			game = Mathf.Max(ClassicWholeRange, game);
			if (!Mathf.Approximately(game, _wholeRange))
			{
				Diagnostics.Log($"Innangard[sim]: the game simulates the world whole to {game:0}m from a player; " +
					"routes and door hunts are worked out as far as that");
			}
			_wholeRange = game;
			return _wholeRange;
		}
	}

	// Kept out of line so a game without the setting fails inside the caller's try.
	[MethodImpl(MethodImplOptions.NoInlining)]
	private static float GameSimulatedMetres()
	{
		// The setting is counted in 64m zones. Example: 3 zones gives 192m.
		return ZNet.instance == null ? ClassicWholeRange
			: ZNet.instance.GetSyncedSimulationDistance().NearSimulationDistance * ZoneMetres;
	}
	private static float _wholeRange, _wholeRangeAt = float.NegativeInfinity;
	private static bool _gameHasNoSetting;

	// Hysteresis, so a blundering body does not flap at the edge.
	private static readonly Dictionary<int, bool> Watching = new Dictionary<int, bool>();

	internal static bool Watched(Component who)
	{
		if (who == null)
		{
			// A null component is reported as watched.
			return true;
		}
		int id = who.GetInstanceID();
		// A body not yet seen counts as watched, so its first check uses the wider Far test.
		// Example: first checked at 40m, it is watched; once unwatched, it returns only within
		// 32m.
		bool was = !Watching.TryGetValue(id, out bool known) || known;
		// With no players, range stays at MaxValue and the body is unwatched.
		float range = float.MaxValue;
		List<Player> players = Player.GetAllPlayers();
		if (players != null)
		{
			foreach (Player player in players)
			{
				if (player != null)
				{
					range = Mathf.Min(range, Utils.DistanceXZ(player.transform.position, who.transform.position));
				}
			}
		}
		bool now = was ? range <= Far : range <= Near;
		Watching[id] = now;
		return now;
	}

	internal static void Forget(Component who)
	{
		if (who != null)
		{
			// Without an entry, the next Watched call for this body starts as watched again.
			Watching.Remove(who.GetInstanceID());
		}
	}

	private static float _nextReport;
	private static int _watched;
	private static int _unwatched;

	/// <summary>Counts ticks taken in full and out of sight, reporting the split every 15s.</summary>
	internal static void Note(bool watched)
	{
		if (watched)
		{
			_watched++;
		}
		else
		{
			_unwatched++;
		}
		// _nextReport starts at 0, so the first call reports at once. The counts run on until the
		// next report.
		if (Time.time < _nextReport)
		{
			return;
		}
		_nextReport = Time.time + 15f;
		if (_watched + _unwatched > 0)
		{
			Diagnostics.Log($"Innangard[sim]: 15s - {_watched} tick(s) walked in full, {_unwatched} out of sight");
		}
		_watched = 0;
		_unwatched = 0;
	}
}
}
