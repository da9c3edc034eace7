using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Innangard;

/// <summary>
/// One roster - the settlers a Frithstone's land holds - read the same way from any client, including those not loaded here.
/// </summary>
internal static class DormantSettlerRegistry
{
	/// <summary>
	/// Answers from the snapshot entry when built from one, otherwise from the ZDO's stored values.
	/// A null ZDO gives the defaults shown.
	/// </summary>
	internal sealed class Record
	{
		internal readonly ZDO Zdo;

		private readonly RosterSnapshot.Entry _told;

		internal ZDOID Id => _told != null ? _told.Id : (Zdo != null ? Zdo.m_uid : ZDOID.None);

		internal string Name
		{
			get
			{
				if (_told != null)
				{
					// An empty told name shows the localised resident label, the same as a ZDO
					// without a name.
					return _told.Name.Length > 0 ? _told.Name : Unnamed;
				}
				return Zdo?.GetString("inn_name", Unnamed) ?? Unnamed;
			}
		}

		internal SettlerRole Role => _told != null ? (SettlerRole)_told.Role : (Zdo != null ? (SettlerRole)Zdo.GetInt("inn_role") : SettlerRole.Idle);

		internal long RespawnAt => _told != null ? _told.RespawnAt : Zdo?.GetLong("inn_respawn_at") ?? 0L;

		internal bool Respawning => _told != null ? _told.Respawning : Zdo?.GetBool("inn_respawning") ?? false;

		internal Vector3 Where => _told != null ? _told.Where : Zdo?.GetPosition() ?? Vector3.zero;

		internal string StatusText
		{
			get
			{
				// Respawning wins over being at sea or with a caravan, so a dead settler shows its
				// away timer.
				if (Respawning)
				{
					return _told != null ? SettlerPresence.FormatAwayStatus(_told.RespawnAt, _told.Away) : SettlerPresence.FormatAwayStatus(Zdo);
				}
				if (AtSea || WithCaravan)
				{
					// the settler's own account while afloat or with a caravan
					return Told(_told != null ? _told.Status : SettlerPersistence.Of(Zdo).Status);
				}
				return Localization.instance.Localize("$inn_status_away");
			}
		}

		private static string Told(string status)
		{
			return !string.IsNullOrEmpty(status) ? Localization.instance.Localize(status) : Localization.instance.Localize("$inn_status_away");
		}

		internal bool AtSea => _told != null ? _told.AtSea : Zdo != null && Zdo.GetLong("inn_crew_voyage") != 0L;

		/// <summary>
		/// Never true while AtSea, so the two states exclude each other.
		/// </summary>
		internal bool WithCaravan => _told != null ? _told.Caravan && !_told.AtSea : Zdo != null && !AtSea && Zdo.GetZDOID("inn_caravan_of") != ZDOID.None;

		/// <summary>
		/// The localisation key for where the settler is while it is away.
		/// </summary>
		internal string StateKey
		{
			get
			{
				// Road (2) and expedition (1) are checked before sea, caravan and death, so they
				// win even for a respawning settler.
				if ((_told != null ? _told.Away : Zdo?.GetInt("inn_away_kind") ?? 0) == 2)
				{
					return "$inn_away_on_road";
				}
				if ((_told != null ? _told.Away : Zdo?.GetInt("inn_away_kind") ?? 0) == 1)
				{
					return "$inn_away_on_expedition";
				}
				if (AtSea)
				{
					return "$inn_away_at_sea";
				}
				if (WithCaravan)
				{
					return "$inn_away_with_caravan";
				}
				if (Respawning)
				{
					return "$inn_doing_dead";
				}
				return "$inn_away_elsewhere";
			}
		}

		private static string Unnamed => Localization.instance.Localize("$inn_resident");

		internal Record(ZDO zdo)
		{
			Zdo = zdo;
		}

		internal Record(RosterSnapshot.Entry told)
		{
			_told = told;
		}
	}

	private const float RefreshInterval = 0.75f;

	private const float HomeReach = 6f;

	private const float AlreadyHome = 6f;

	private const float LineUpStart = 2.2f;

	private const float LineUpSpacing = 0.65f;

	private const float LineUpLift = 0.5f;

	private static float _nextRefresh;

	private static readonly List<ZDO> Cached = new List<ZDO>();

	private static readonly List<ZDO> Owned = new List<ZDO>();

	private static int _generation;

	/// <summary>
	/// -1 matches no generation, so the first OwnedBy call always builds the list.
	/// </summary>
	private static int _ownedGeneration = -1;

	private static Frithstone _ownedFor;

	/// <summary>
	/// Memoised for one Frithstone and one scan. Asking for a different Frithstone rebuilds it. The
	/// list is shared, and KnownResidents hands out a copy of it.
	/// </summary>
	private static List<ZDO> OwnedBy(Frithstone frithstone)
	{
		if (_ownedFor == frithstone && _ownedGeneration == _generation)
		{
			return Owned;
		}
		_ownedFor = frithstone;
		_ownedGeneration = _generation;
		Owned.Clear();
		for (int i = 0; i < Cached.Count; i++)
		{
			if (BelongsTo(Cached[i], frithstone))
			{
				Owned.Add(Cached[i]);
			}
		}
		return Owned;
	}

	/// <summary>
	/// When each follower was first seen unloaded and out of reach, in unscaled seconds. The entry
	/// is removed once the follower is loaded, near or fetched.
	/// </summary>
	private static readonly Dictionary<ZDOID, float> UnloadedSince = new Dictionary<ZDOID, float>();

	private const float LostForSeconds = 3f;

	/// <summary>
	/// A follower this close to the player may simply not have loaded yet, so it is not fetched.
	/// </summary>
	private const float StillLoadingWithin = 40f;

	private static float _nextFetch;

	private const float FetchInterval = 1f;

	/// <summary>
	/// A resident farther than this from its home, with nothing keeping it away, is brought back.
	/// </summary>
	private const float StrayedFrom = 220f;

	/// <summary>
	/// The Frithstone's residents that are not loaded on this client: its settler ZDOs, plus the roster snapshot's entries
	/// for those not seen at all. Respawning residents are included.
	/// </summary>
	internal static List<Record> ForFrithstone(Frithstone frithstone, IEnumerable<ZDOID> instantiatedIds)
	{
		if (frithstone == null)
		{
			return new List<Record>();
		}
		Refresh();
		// Loaded means either listed by the caller or held by a live, valid controller here.
		HashSet<ZDOID> loaded = new HashSet<ZDOID>(instantiatedIds);
		foreach (SettlerController controller in SettlerController.Instances)
		{
			if (controller != null && controller.IsValidSettler)
			{
				loaded.Add(controller.PersistentId);
			}
		}
		List<ZDO> owned = OwnedBy(frithstone);
		List<Record> records = owned.Where(zdo => !loaded.Contains(zdo.m_uid)).Select(zdo => new Record(zdo)).ToList();
		foreach (RosterSnapshot.Entry told in RosterSnapshot.Unseen(frithstone, owned, loaded))
		{
			records.Add(new Record(told));
		}
		// Sorted by the name shown, ignoring case in the current culture.
		return records.OrderBy(record => record.Name, System.StringComparer.CurrentCultureIgnoreCase).ToList();
	}

	internal static List<ZDO> KnownResidents(Frithstone frithstone)
	{
		if (frithstone == null)
		{
			return new List<ZDO>();
		}
		Refresh();
		return new List<ZDO>(OwnedBy(frithstone));
	}

	internal static int CountForFrithstone(Frithstone frithstone, bool forceRefresh = false)
	{
		if (frithstone == null)
		{
			return 0;
		}
		Refresh(forceRefresh);
		List<ZDO> owned = OwnedBy(frithstone);
		return owned.Count + RosterSnapshot.Unseen(frithstone, owned, null).Count;
	}

	/// <summary>
	/// Every name carried by this ground's settler ZDOs, compared without regard to case.
	/// </summary>
	internal static HashSet<string> NamesForFrithstone(Frithstone frithstone)
	{
		HashSet<string> names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
		if (frithstone == null)
		{
			return names;
		}
		// Always rescans rather than reuse a list up to RefreshInterval old.
		Refresh(force: true);
		foreach (ZDO zdo in Cached)
		{
			if (BelongsTo(zdo, frithstone))
			{
				string name = zdo.GetString("inn_name", string.Empty);
				if (!string.IsNullOrEmpty(name))
				{
					names.Add(name);
				}
			}
		}
		return names;
	}

	/// <summary>
	/// Makes the next read rescan at once rather than keep answering the cached list for up to RefreshInterval seconds.
	/// </summary>
	internal static void Invalidate()
	{
		// The generation moves on only when that rescan happens.
		_nextRefresh = 0f;
	}

	/// <summary>
	/// Brings unloaded settlers whose respawn time has passed back beside the Frithstone. Only the Frithstone's owner does
	/// this, since only one client owns the ZDO at a time.
	/// </summary>
	internal static void WakeExpired(Frithstone frithstone)
	{
		if (frithstone == null || !frithstone.IsNetworkOwner || ZDOMan.instance == null || ZNetScene.instance == null)
		{
			return;
		}
		Refresh();
		// inn_respawn_at is compared in DateTime.UtcNow ticks, so it must be stored in those.
		long now = DateTime.UtcNow.Ticks;
		int placed = 0;
		foreach (ZDO zdo in OwnedBy(frithstone))
		{
			// Ownership is taken last, only for a ZDO that will actually be moved.
			if (zdo.GetBool("inn_respawning") && zdo.GetLong("inn_respawn_at") <= now && ZNetScene.instance.FindInstance(zdo.m_uid) == null && Ownership.Take(zdo))
			{
				// placed counts only moved ZDOs, so each takes the next free slot in the line.
				zdo.SetPosition(LineUpBeside(frithstone, frithstone.transform.position, placed));
				zdo.Set("inn_home", HomeFor(zdo, frithstone));
				placed++;
				Diagnostics.Log($"Innangard[respawn]: waking unloaded settler ZDO {zdo.m_uid}");
			}
		}
	}

	/// <summary>
	/// Followers bound to a player who is no longer loading them are brought back beside the Frithstone to wait there.
	/// </summary>
	internal static void RecallDisconnectedFollowers(Frithstone frithstone)
	{
		if (frithstone == null || !frithstone.IsNetworkOwner || ZDOMan.instance == null || ZNetScene.instance == null)
		{
			return;
		}
		Refresh();
		int placed = 0;
		foreach (ZDO zdo in OwnedBy(frithstone))
		{
			if (zdo.GetInt("inn_role") != (int)SettlerRole.Follower || zdo.GetInt("inn_follower_mode") != (int)FollowerMode.Following)
			{
				continue;
			}
			long target = zdo.GetLong("inn_follower_target");
			if (target == 0L || ZNetScene.instance.FindInstance(zdo.m_uid) != null)
			{
				continue;
			}
			Vector3 home = HomeFor(zdo, frithstone);
			// already waiting at home
			if (Vector3.Distance(zdo.GetPosition(), home) <= AlreadyHome && zdo.GetString("inn_status", string.Empty) == "$inn_doing_alongside_awaiting_player")
			{
				continue;
			}
			if (!Ownership.Take(zdo))
			{
				continue;
			}
			Vector3 from = zdo.GetPosition();
			zdo.Set("inn_home", home);
			zdo.Set("inn_status", "$inn_doing_alongside_awaiting_player");
			zdo.SetPosition(LineUpBeside(frithstone, home, placed));
			placed++;
			Diagnostics.Log($"Innangard[follower]: recalled a follower left behind at {from} to the Frithstone, still bound to player {target}");
		}
	}

	/// <summary>
	/// Brings a follower bound to this player back behind them once it has stayed unloaded and out of reach for a few seconds.
	/// </summary>
	internal static void FetchLostFollowers(Player player)
	{
		if (player == null || ZDOMan.instance == null || ZNetScene.instance == null || Time.unscaledTime < _nextFetch)
		{
			return;
		}
		// At most one pass per FetchInterval, 1 s.
		_nextFetch = Time.unscaledTime + FetchInterval;
		Refresh();
		long playerId = player.GetPlayerID();
		Vector3 origin = player.transform.position;
		float now = Time.unscaledTime;
		int fetched = 0;
		foreach (ZDO zdo in Cached)
		{
			if (zdo == null || !zdo.IsValid() || zdo.GetInt("inn_role") != (int)SettlerRole.Follower || zdo.GetInt("inn_follower_mode") != (int)FollowerMode.Following || zdo.GetLong("inn_follower_target") != playerId || zdo.GetBool("inn_respawning"))
			{
				continue;
			}
			if (ZNetScene.instance.FindInstance(zdo.m_uid) != null || Utils.DistanceXZ(zdo.GetPosition(), origin) < StillLoadingWithin)
			{
				// Loaded here, or close enough that it may only be loading.
				UnloadedSince.Remove(zdo.m_uid);
				continue;
			}
			// The first sighting only starts the clock. With one pass a second, a follower is
			// fetched on the first pass at least 3 s later.
			if (!UnloadedSince.TryGetValue(zdo.m_uid, out float seen))
			{
				UnloadedSince[zdo.m_uid] = now;
				continue;
			}
			if (now - seen < LostForSeconds)
			{
				continue;
			}
			if (!Ownership.Take(zdo) && !Ownership.TakeAbandoned(zdo))
			{
				continue;
			}
			Vector3 from = zdo.GetPosition();
			Vector3 toward = player.transform.forward;
			toward.y = 0f;
			// Behind the player. A forward with almost no horizontal part falls back to world
			// back.
			toward = toward.sqrMagnitude > 0.01f ? -toward.normalized : Vector3.back;
			Vector3 across = Vector3.Cross(Vector3.up, -toward);
			// 2.5 m behind, alternating sides: fetches 0, 1, 2 and 3 sit 0.8 m left, 1.2 m right,
			// 1.6 m left and 2.0 m right.
			Vector3 spot = origin + (toward * 2.5f) + (across * ((fetched % 2 == 0 ? -1f : 1f) * (0.8f + (fetched * 0.4f))));
			if (WorkArea.Submerged(spot))
			{
				// A spot under water is swapped for the player's own position.
				spot = origin;
			}
			zdo.SetPosition(spot + (Vector3.up * 0.5f));
			UnloadedSince.Remove(zdo.m_uid);
			fetched++;
			Diagnostics.Log($"Innangard[follower]: fetched {zdo.GetString("inn_name", "a follower")} left behind at {from} ({Utils.DistanceXZ(from, origin):0}m away, not loaded) to {player.GetPlayerName()}");
		}
	}

	/// <summary>
	/// Work party settlers left unloaded with a road crew are brought home and released from the crew.
	/// </summary>
	internal static void RecallStrandedWorkParty(Frithstone frithstone)
	{
		if (frithstone == null || !frithstone.IsNetworkOwner || ZDOMan.instance == null || ZNetScene.instance == null)
		{
			return;
		}
		Refresh();
		int placed = 0;
		foreach (ZDO zdo in OwnedBy(frithstone))
		{
			if (zdo.GetLong("inn_road_crew") == 0L || ZNetScene.instance.FindInstance(zdo.m_uid) != null || !Ownership.Take(zdo))
			{
				continue;
			}
			Vector3 home = HomeFor(zdo, frithstone);
			Vector3 from = zdo.GetPosition();
			long party = zdo.GetLong("inn_road_crew");
			// Released from the crew before moving, so later passes do not pick it up again.
			zdo.Set("inn_road_crew", 0L);
			zdo.Set("inn_home", home);
			zdo.SetPosition(LineUpBeside(frithstone, home, placed));
			placed++;
			Diagnostics.Log($"Innangard[road]: brought back a work party settler stranded at {from}; it was out with player {party} and nothing was loading that ground");
		}
	}

	/// <summary>
	/// An unloaded resident that is not respawning, not with a road crew or caravan and not a follower, and has wandered
	/// farther than StrayedFrom from home, is brought back.
	/// </summary>
	internal static void RecallStrayedResidents(Frithstone frithstone)
	{
		if (frithstone == null || !frithstone.IsNetworkOwner || ZDOMan.instance == null || ZNetScene.instance == null)
		{
			return;
		}
		Refresh();
		int placed = 0;
		foreach (ZDO zdo in OwnedBy(frithstone))
		{
			// Anything with a reason to be away is skipped: respawning, on a road crew, with a
			// caravan, at sea, on an expedition, or a follower.
			if (ZNetScene.instance.FindInstance(zdo.m_uid) != null || zdo.GetBool("inn_respawning") || zdo.GetLong("inn_road_crew") != 0L || zdo.GetZDOID("inn_caravan_of") != ZDOID.None || zdo.GetLong("inn_crew_voyage") != 0L || zdo.GetInt("inn_away_kind") == 1 || zdo.GetInt("inn_role") == (int)SettlerRole.Follower)
			{
				continue;
			}
			Vector3 home = HomeFor(zdo, frithstone);
			Vector3 from = zdo.GetPosition();
			// Measured in XZ only, so height differences do not count toward the 220 m.
			if (Utils.DistanceXZ(from, home) <= StrayedFrom || !Ownership.Take(zdo))
			{
				continue;
			}
			zdo.Set("inn_home", home);
			zdo.SetPosition(LineUpBeside(frithstone, home, placed));
			placed++;
			Diagnostics.Log($"Innangard[settler]: brought a resident home from {from}, {Utils.DistanceXZ(from, home):0}m out with nothing keeping it there");
		}
	}

	private static Vector3 LineUpBeside(Frithstone frithstone, Vector3 from, int place)
	{
		// Slots run to the Frithstone's right and half a metre up: places 0, 1 and 2 land 2.2,
		// 2.85 and 3.5 m out.
		return from + (frithstone.transform.right * (LineUpStart + (place * LineUpSpacing))) + (Vector3.up * LineUpLift);
	}

	private static bool BelongsTo(ZDO zdo, Frithstone frithstone)
	{
		if (zdo == null || !zdo.IsValid())
		{
			return false;
		}
		long owner = zdo.GetLong("inn_owner");
		// With no recorded home the current position is used, so such a settler belongs wherever
		// it stands.
		Vector3 home = zdo.GetVec3("inn_home", zdo.GetPosition());
		return frithstone.HomesResident(home, owner);
	}

	/// <summary>
	/// The settler's recorded home, or the Frithstone itself when that record is not near it.
	/// </summary>
	private static Vector3 HomeFor(ZDO zdo, Frithstone frithstone)
	{
		Vector3 home = zdo.GetVec3("inn_home", frithstone.transform.position);
		// A recorded home within 6 m of the stone is kept; one 10 m away gives the stone's own
		// position.
		return Vector3.Distance(home, frithstone.transform.position) <= HomeReach ? home : frithstone.transform.position;
	}

	private static void Refresh(bool force = false)
	{
		// force skips the time throttle but not the missing-ZDOMan check.
		if ((!force && Time.unscaledTime < _nextRefresh) || ZDOMan.instance == null)
		{
			return;
		}
		_nextRefresh = Time.unscaledTime + RefreshInterval;
		// A new generation makes OwnedBy rebuild on its next call.
		_generation++;
		Cached.Clear();
		Cached.AddRange(force ? ZdoScan.AllNow("Innangard_Settler", RefreshInterval) : ZdoScan.All("Innangard_Settler", RefreshInterval));
	}
}
