using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Innangard;

/// <summary>
/// Settlers whose ZDOs exist but whose bodies are not loaded: listing them for their
/// Frithstone, waking them when their respawn is due, and bringing them back home or
/// to their player.
/// </summary>
internal static class DormantSettlerRegistry
{
    internal sealed class Record
    {
        internal readonly ZDO Zdo;

        internal Record(ZDO zdo) => Zdo = zdo;

        internal ZDOID Id => Zdo?.m_uid ?? ZDOID.None;

        internal string Name => Zdo?.GetString("inn_name", Unnamed) ?? Unnamed;

        /// <summary>
        /// A missing ZDO reads as Idle, so role checks treat it as no special role.
        /// </summary>
        internal SettlerRole Role => Zdo == null ? SettlerRole.Idle : (SettlerRole)Zdo.GetInt("inn_role", (int)SettlerRole.Idle);

        /// <summary>
        /// Zero means no respawn time is set.
        /// </summary>
        internal long RespawnAt => Zdo?.GetLong("inn_respawn_at", 0L) ?? 0L;

        internal bool Respawning => Zdo?.GetBool("inn_respawning", false) ?? false;

        internal Vector3 Where => Zdo?.GetPosition() ?? Vector3.zero;

        internal string StatusText => Respawning
            ? SettlerPresence.FormatRespawnStatus(RespawnAt)
            : Localization.instance.Localize("$inn_status_away");

        private static string Unnamed => Localization.instance.Localize("$inn_resident");
    }

    private const float RefreshInterval = 0.75f;
    private const float HomeReach = 6f;
    private const float AlreadyHome = 6f;
    private const float LineUpStart = 2.2f;
    private const float LineUpSpacing = 0.65f;
    private const float LineUpLift = 0.5f;

    private static readonly List<ZDO> Cached = new List<ZDO>();
    private static readonly List<ZDO> Owned = new List<ZDO>();
    private static readonly Dictionary<ZDOID, float> UnloadedSince = new Dictionary<ZDOID, float>();
    private static float _nextRefresh;
    private static int _generation;
    private static int _ownedGeneration = -1;
    private static Frithstone _ownedFor;
    private static float _nextFetch;

    /// <summary>
    /// How long a follower's ZDO must stay unloaded and out of the player's range
    /// before it is fetched.
    /// </summary>
    private const float LostForSeconds = 3f;

    /// <summary>
    /// Within this distance of the player a follower's ZDO is taken to be still
    /// loading, so it is not fetched.
    /// </summary>
    private const float StillLoadingWithin = 40f;

    /// <summary>How often a caller scans for its followers at all.</summary>
    private const float FetchInterval = 1f;

    /// <summary>How far from its home a resident's ZDO must be before it is
    /// brought home.</summary>
    private const float StrayedFrom = 220f;

    /// <summary>
    /// Lines settlers up beside their Frithstone, to its right, rather than stacking
    /// them on it.
    /// </summary>
    private static Vector3 LineUpBeside(Frithstone frithstone, Vector3 from, int place)
    {
        // For example, place 2 lands 2.2 + 2 × 0.65 = 3.5 to the Frithstone's right and 0.5 up.
        return from + frithstone.transform.right * (LineUpStart + place * LineUpSpacing) + Vector3.up * LineUpLift;
    }

    private static bool BelongsTo(ZDO zdo, Frithstone frithstone)
    {
        if (zdo == null || !zdo.IsValid())
            return false;
        long owner = zdo.GetLong("inn_owner");
        // A ZDO with no stored home is judged by where it stands now.
        Vector3 home = zdo.GetVec3("inn_home", zdo.GetPosition());
        return frithstone.HomesResident(home, owner);
    }

    private static Vector3 HomeFor(ZDO zdo, Frithstone frithstone)
    {
        Vector3 home = zdo.GetVec3("inn_home", frithstone.transform.position);
        // A stored home more than 6 from the Frithstone is replaced by the Frithstone position.
        return Vector3.Distance(home, frithstone.transform.position) <= HomeReach
            ? home
            : frithstone.transform.position;
    }

    private static List<ZDO> OwnedBy(Frithstone frithstone)
    {
        // The owned list is reused until the cache refreshes or another Frithstone asks, so
        // callers must not keep or change it.
        if (_ownedFor == frithstone && _ownedGeneration == _generation)
            return Owned;

        _ownedFor = frithstone;
        _ownedGeneration = _generation;
        Owned.Clear();
        for (int i = 0; i < Cached.Count; i++)
        {
            if (BelongsTo(Cached[i], frithstone))
                Owned.Add(Cached[i]);
        }
        return Owned;
    }

    private static void Refresh(bool force = false)
    {
        if ((!force && Time.unscaledTime < _nextRefresh) || ZDOMan.instance == null)
            return;

        _nextRefresh = Time.unscaledTime + RefreshInterval;
        // Bumping the generation marks the owned list stale even for the same Frithstone.
        _generation++;
        Cached.Clear();
        // The automatic refresh accepts a warm cache; interactive paths ask for truth.
        Cached.AddRange(force
            ? ZdoScan.AllNow("Innangard_Settler", RefreshInterval)
            : ZdoScan.All("Innangard_Settler", RefreshInterval));
    }

    /// <summary>
    /// Settler ZDOs this Frithstone owns that do not currently exist as
    /// GameObjects. Loaded bodies are shown by their SettlerController.
    /// </summary>
    internal static List<Record> ForFrithstone(Frithstone frithstone, IEnumerable<ZDOID> instantiatedIds)
    {
        if (frithstone == null)
            return new List<Record>();

        Refresh();
        // Live controllers are added too, so a body loaded but missing from instantiatedIds is
        // still not listed as dormant.
        HashSet<ZDOID> loaded = new HashSet<ZDOID>(instantiatedIds);
        foreach (SettlerController settler in SettlerController.Instances)
        {
            if (settler != null && settler.IsValidSettler)
                loaded.Add(settler.PersistentId);
        }

        return OwnedBy(frithstone)
            .Where(zdo => !loaded.Contains(zdo.m_uid))
            .Select(zdo => new Record(zdo))
            .OrderBy(record => record.Name, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
    }

    internal static int CountForFrithstone(Frithstone frithstone, bool forceRefresh = false)
    {
        if (frithstone == null)
            return 0;
        // The count includes loaded settlers; only ForFrithstone leaves them out.
        Refresh(forceRefresh);
        return OwnedBy(frithstone).Count;
    }

    internal static HashSet<string> NamesForFrithstone(Frithstone frithstone)
    {
        HashSet<string> names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (frithstone == null)
            return names;

        // A forced refresh, so a name just taken is seen even if the timed cache is warm.
        Refresh(force: true);
        foreach (ZDO zdo in Cached)
        {
            if (!BelongsTo(zdo, frithstone))
                continue;
            string name = zdo.GetString("inn_name", string.Empty);
            if (!string.IsNullOrEmpty(name))
                names.Add(name);
        }
        return names;
    }

    /// <summary>
    /// The next Refresh of either kind rescans, whatever its timer says.
    /// </summary>
    internal static void Invalidate() => _nextRefresh = 0f;

    /// <summary>
    /// A dead settler's ZDO becomes active once its timer passes. With no loaded body,
    /// the Frithstone's network owner takes the matured settler and lines it up beside
    /// the Frithstone.
    /// </summary>
    internal static void WakeExpired(Frithstone frithstone)
    {
        // Only the network owner moves ZDOs, so two peers never line up the same settler at once.
        if (frithstone == null || !frithstone.IsNetworkOwner || ZDOMan.instance == null || ZNetScene.instance == null)
            return;
        Refresh();
        // Respawn times are stored as UTC ticks, so they survive restarts and compare across
        // peers.
        long now = DateTime.UtcNow.Ticks;
        int line = 0;
        foreach (ZDO zdo in OwnedBy(frithstone))
        {
            // Skips settlers not respawning, not yet due, already loaded, or whose ZDO ownership
            // cannot be taken.
            if (!zdo.GetBool("inn_respawning") || zdo.GetLong("inn_respawn_at") > now ||
                ZNetScene.instance.FindInstance(zdo.m_uid) != null || !Ownership.Take(zdo))
            {
                continue;
            }
            // line only advances for settlers actually woken, so each gets its own place.
            zdo.SetPosition(LineUpBeside(frithstone, frithstone.transform.position, line++));
            zdo.Set("inn_home", HomeFor(zdo, frithstone));
            Diagnostics.Log($"Innangard[respawn]: waking unloaded settler ZDO {zdo.m_uid}");
        }
    }

    /// <summary>
    /// Brings bound followers whose bodies are not loaded back beside their Frithstone,
    /// unless they are already waiting there for their player.
    /// </summary>
    internal static void RecallDisconnectedFollowers(Frithstone frithstone)
    {
        if (frithstone == null || !frithstone.IsNetworkOwner || ZDOMan.instance == null || ZNetScene.instance == null)
            return;

        Refresh();
        int line = 0;
        foreach (ZDO zdo in OwnedBy(frithstone))
        {
            if (zdo.GetInt("inn_role", (int)SettlerRole.Idle) != (int)SettlerRole.Follower ||
                zdo.GetInt("inn_follower_mode") != (int)FollowerMode.Committed)
            {
                continue;
            }
            long target = zdo.GetLong("inn_follower_target");
            // A committed follower with no player bound is left alone.
            if (target == 0L || ZNetScene.instance.FindInstance(zdo.m_uid) != null)
                continue;
            Vector3 home = HomeFor(zdo, frithstone);
            // Already home and waiting counts as recalled, so it is not moved again every call.
            if (Vector3.Distance(zdo.GetPosition(), home) <= HomeReach &&
                zdo.GetString("inn_status", string.Empty) == "\u0024inn_doing_alongside_awaiting_player")
            {
                continue;
            }
            if (!Ownership.Take(zdo))
                continue;
            var where = zdo.GetPosition();
            zdo.Set("inn_home", home);
            zdo.Set("inn_status", "\u0024inn_doing_alongside_awaiting_player");
            zdo.SetPosition(LineUpBeside(frithstone, home, line++));
            Diagnostics.Log($"Innangard[follower]: recalled a follower left behind at {where} to the Frithstone, " +
                $"still bound to player {target}");
        }
    }

    /// <summary>
    /// Takes back a bound follower whose body has stayed unloaded and out of range of its
    /// player for a while, and puts it down behind the player.
    /// </summary>
    internal static void FetchLostFollowers(Player player)
    {
        if (player == null || ZDOMan.instance == null || ZNetScene.instance == null ||
            Time.unscaledTime < _nextFetch)
        {
            return;
        }

        // The timer advances before scanning, so even a pass that fetches nothing waits a second.
        _nextFetch = Time.unscaledTime + FetchInterval;
        Refresh();

        long binding = player.GetPlayerID();
        Vector3 at = player.transform.position;
        float now = Time.unscaledTime;
        // Fetched followers land behind the player, alternating left and right and
        // spreading further out with each one.
        int fetched = 0;

        // Cached, not OwnedBy: a player's followers may belong to any Frithstone.
        foreach (ZDO zdo in Cached)
        {
            if (zdo == null || !zdo.IsValid() ||
                zdo.GetInt("inn_role", (int)SettlerRole.Idle) != (int)SettlerRole.Follower ||
                zdo.GetInt("inn_follower_mode") != (int)FollowerMode.Committed ||
                zdo.GetLong("inn_follower_target") != binding || zdo.GetBool("inn_respawning"))
            {
                continue;
            }
            // Instantiated here, or close enough to the player to be still loading.
            if (ZNetScene.instance.FindInstance(zdo.m_uid) != null ||
                Utils.DistanceXZ(zdo.GetPosition(), at) < StillLoadingWithin)
            {
                // Loaded or near the player resets the timer, so only unbroken time away counts.
                UnloadedSince.Remove(zdo.m_uid);
                continue;
            }
            // Judged by the time it has been unloaded, not by a count of samples.
            if (!UnloadedSince.TryGetValue(zdo.m_uid, out float gone))
                UnloadedSince[zdo.m_uid] = now;
            else if (now - gone >= LostForSeconds && (Ownership.Take(zdo) || Ownership.TakeAbandoned(zdo)))
            {
                Vector3 from = zdo.GetPosition();
                Vector3 forward = player.transform.forward;
                forward.y = 0f;
                // Behind the player; a player facing straight up or down falls back to world back.
                forward = forward.sqrMagnitude > 0.01f ? -forward.normalized : Vector3.back;
                Vector3 across = Vector3.Cross(Vector3.up, -forward);
                // For example, the third fetched (fetched = 2) lands 2.5 behind and 0.8 + 0.8 =
                // 1.6 to one side.
                Vector3 landAt = at + forward * 2.5f + across *
                    ((fetched % 2 == 0 ? -1f : 1f) * (0.8f + fetched * 0.4f));
                if (WorkArea.Submerged(landAt))
                    landAt = at;
                zdo.SetPosition(landAt + Vector3.up * 0.5f);
                // Clearing the entry stops the same follower being fetched again before it loads.
                UnloadedSince.Remove(zdo.m_uid);
                fetched++;
                Diagnostics.Log($"Innangard[follower]: fetched {zdo.GetString("inn_name", "a follower")} left behind at {from} " +
                    $"({Utils.DistanceXZ(from, at):0}m away, not loaded) to {player.GetPlayerName()}");
            }
        }
    }

    /// <summary>
    /// Brings home settlers that are still out with a road crew while their bodies are
    /// not loaded, and releases them from the crew.
    /// </summary>
    internal static void RecallStrandedWorkParty(Frithstone frithstone)
    {
        if (frithstone == null || !frithstone.IsNetworkOwner || ZDOMan.instance == null || ZNetScene.instance == null)
            return;

        Refresh();
        int line = 0;
        foreach (ZDO zdo in OwnedBy(frithstone))
        {
            if (zdo.GetLong("inn_road_crew") == 0L || ZNetScene.instance.FindInstance(zdo.m_uid) != null ||
                !Ownership.Take(zdo))
            {
                continue;
            }

            Vector3 home = HomeFor(zdo, frithstone);
            Vector3 where = zdo.GetPosition();
            // The crew value is read before it is cleared, so it can still be logged.
            long bond = zdo.GetLong("inn_road_crew");
            // Clearing the crew releases the settler, so the next pass does not bring it back
            // again.
            zdo.Set("inn_road_crew", 0L);
            zdo.Set("inn_home", home);
            zdo.SetPosition(LineUpBeside(frithstone, home, line++));
            Diagnostics.Log($"Innangard[road]: brought back a work party settler stranded at {where}; " +
                $"it was out with player {bond} and nothing was loading that ground");
        }
    }

    /// <summary>
    /// A resident ZDO that is not loaded, not respawning, not with a road crew or a
    /// caravan, not a follower, and far from its home has nothing keeping it there,
    /// so it is brought home.
    /// </summary>
    internal static void RecallStrayedResidents(Frithstone frithstone)
    {
        if (frithstone == null || !frithstone.IsNetworkOwner || ZDOMan.instance == null || ZNetScene.instance == null)
            return;

        Refresh();
        int line = 0;
        foreach (ZDO zdo in OwnedBy(frithstone))
        {
            if (ZNetScene.instance.FindInstance(zdo.m_uid) != null || zdo.GetBool("inn_respawning") ||
                zdo.GetLong("inn_road_crew") != 0L ||
                zdo.GetZDOID("inn_caravan_of") != ZDOID.None ||
                zdo.GetInt("inn_role", (int)SettlerRole.Idle) == (int)SettlerRole.Follower)
            {
                continue;
            }

            Vector3 home = HomeFor(zdo, frithstone);
            Vector3 from = zdo.GetPosition();
            // Only settlers more than 220 from home on the ground plane are moved; height is
            // ignored.
            if (Utils.DistanceXZ(from, home) <= StrayedFrom || !Ownership.Take(zdo))
                continue;

            zdo.Set("inn_home", home);
            zdo.SetPosition(LineUpBeside(frithstone, home, line++));
            Diagnostics.Log($"Innangard[settler]: brought a resident home from {from}, " +
                $"{Utils.DistanceXZ(from, home):0}m out with nothing keeping it there");
        }
    }
}
