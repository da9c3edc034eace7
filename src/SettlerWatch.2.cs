/*
 * Works out a settler's guard shift, the rest window after it, its patrol route and its shield,
 * and reads and writes shift and route data through `SettlerPersistence` on the settler's ZDO.
 * Schedule and route changes go out as RPCs from the local player's `Request…` calls. The `RPC_…`
 * handlers apply them only on the ZDO owner, only for guards, and only when `CanManageRequest`
 * allows it. Routes are stored as position, prefab and creator rather than as ZDO ids, and
 * `ResolveGuardPatrolPoints` matches them back to the house's current patrol points. `RaiseGuard`
 * opens a short window, and `MaintainGuard` reads that window to decide whether the body blocks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Jotunn;
using UnityEngine;

namespace Innangard
{
    /// <summary>
    /// Guard duty, per settler: the shift hours, the rest after a shift, the patrol route, the post a
    /// watch holds, and the shield. Asked through the settler's `SettlerController`.
    /// </summary>
    internal sealed class SettlerWatch
    {
        /// <summary>
        /// Caps the number of route points at 64, whether taken from an RPC, written by
        /// `EncodeGuardPatrolRoute` or read back by `DecodeGuardPatrolRoute`.
        /// </summary>
        private const int MostPosts = 64;
        /// <summary>
        /// Written first into every encoded route, and a stored route is discarded unless its first
        /// int equals this value. `RequestSetGuardPatrolRoute` also sends it as the nonzero
        /// "configured" flag.
        /// </summary>
        private const int RoundFormat = 1;
        /// How close a stored mark must be to its post to still be the same post.
        private const float SamePost = 0.85f;
        /// <summary>
        /// Guards whose `Home` lies within 6 m of this settler's `Home` count as the same
        /// settlement in `SettlementGuards`.
        /// </summary>
        private const float SameSettlement = 6f;

        /// <summary>
        /// The owning settler; every value here is read from it or from its ZDO.
        /// </summary>
        private readonly SettlerController _settler;

        /// <summary>
        /// A `Time.time` value; `MaintainGuard` keeps the shield down until it is reached.
        /// </summary>
        internal float _guardBrokenUntil;
        internal WatchPost WatchPostHeld;
        internal Vector3 WatchPostSpot;
        internal bool OnWatchPost;

        internal SettlerWatch(SettlerController settler) => _settler = settler;

        /// `Home`, which guards also use as their post.
        internal Vector3 GuardPosition => _settler.Home;

        /// <summary>
        /// Falls back to 6 and 22 while the settler is not valid.
        /// </summary>
        internal int GuardShiftStart => _settler.Valid
            ? SettlerPersistence.Of(_settler._nview.GetZDO()).GuardShiftStart
            : 6;

        internal int GuardShiftEnd => _settler.Valid
            ? SettlerPersistence.Of(_settler._nview.GetZDO()).GuardShiftEnd
            : 22;

        /// Whether this guard is on duty right now. An alert, a missing environment, or a shift that
        /// starts at the hour it ends all count as on duty; otherwise the shift may wrap past midnight.
        internal bool IsGuardOnShift
        {
            get
            {
                if (_settler.SettlementAlertActive || EnvMan.instance == null) return true;
                var start = GuardShiftStart;
                var end   = GuardShiftEnd;
                if (start == end) return true;               // shift ends when it began - always on duty
                var hour = EnvMan.instance.GetDayFraction() * 24f;
                // Hours are fractional. With start 22 and end 6 the shift wraps, so 23.0 and 3.0
                // are on shift and 12.0 is not.
                return start < end
                    ? hour >= start && hour < end
                    : hour >= start || hour < end;
            }
        }

        /// The first configured hours after a guard's shift ends, during which the guard rests.
        internal bool IsGuardRestingAfterShift
        {
            get
            {
                if (_settler.Role != SettlerRole.Guard || _settler.SettlementAlertActive ||
                    EnvMan.instance == null || IsGuardOnShift) return false;
                // Defaults to 5 hours when the config entry is missing.
                var rest = InnConfig.RestHoursAfterShift != null ? InnConfig.RestHoursAfterShift.Value : 5f;
                // Equal start and end mean the guard is always on shift, so no rest window exists.
                if (rest <= 0f || GuardShiftStart == GuardShiftEnd) return false;
                // Hours since the shift ended, wrapped into 0–24. With end 22 and rest 5, hour 1
                // gives -21 + 24 = 3, which is resting. Hour 3 gives 5, which is not less than 5,
                // so the guard is not resting.
                var sinceEnd = EnvMan.instance.GetDayFraction() * 24f - GuardShiftEnd;
                if (sinceEnd < 0f) sinceEnd += 24f;
                return sinceEnd < rest;
            }
        }

        /// Whether the body currently has a blocking item.
        internal bool HasGuard =>
            _settler._body != null && _settler._body.GetCurrentBlocker() != null;

        /// <summary>
        /// A decoded route step. The stored identity of a patrol point survives changes to its ZDO
        /// id and is matched again by `ResolveGuardPatrolPoints`.
        /// </summary>
        internal sealed class GuardPatrolEntry
        {
            internal Vector3 Position;
            internal string Prefab;
            internal long Creator;
        }

        internal bool GuardPatrolConfigured
        {
            get
            {
                return _settler.Valid && SettlerPersistence.Of(_settler._nview.GetZDO()).GuardRoundConfigured;
            }
        }

        /// The patrol's points as their ZDO ids, in walking order.
        internal List<ZDOID> GuardPatrolRouteIds
        {
            get
            {
                // Empty when no custom route is configured, because `ResolveGuardPatrolPoints`
                // returns nothing in that case.
                return ResolveGuardPatrolPoints().Select(point => point.PersistentId).ToList();
            }
        }

        internal List<Vector3> GuardPatrolRoute
        {
            get
            {
                var house = Frithstone.FindFor(_settler.Home, _settler.OwnerId);
                if (house == null) return new List<Vector3>();
                // Without a custom route, every patrol point of the house is used, in `PointsFor`
                // order.
                if (!GuardPatrolConfigured) return PatrolPoint.PointsFor(house).Select(point => point.Position).ToList();
                return ResolveGuardPatrolPoints().Select(point => point.Position).ToList();
            }
        }

        internal void RequestSetGuardSchedule(int startHour, int endHour)
        {
            var player = Player.m_localPlayer;
            if (!_settler.Valid || player == null || _settler.Role != SettlerRole.Guard) return;
            // Both hours are wrapped before sending and wrapped again in `RPC_SetGuardSchedule`.
            _settler._nview.InvokeRPC("inn_SetGuardSchedule", player.GetPlayerID(),
                SettlerController.WrapHour(startHour), SettlerController.WrapHour(endHour));
        }

        internal void RequestSetGuardPatrolRoute(IList<ZDOID> route)
        {
            var player = Player.m_localPlayer;
            if (!_settler.Valid || player == null || _settler.Role != SettlerRole.Guard) return;
            _settler._nview.InvokeRPC(
                "inn_SetGuardPatrolRoute",
                player.GetPlayerID(),
                RoundFormat,
                SettlementRoutes.EncodeIds(route));
        }

        internal void RequestAutomaticGuardPatrolRoute()
        {
            var player = Player.m_localPlayer;
            if (!_settler.Valid || player == null ||
                _settler.Role != SettlerRole.Guard)
            {
                return;
            }

            // A zero flag with an empty route is the signal to return to the house's own round.
            _settler._nview.InvokeRPC("inn_SetGuardPatrolRoute", player.GetPlayerID(), 0, string.Empty);
        }

        internal void RPC_SetGuardSchedule(long sender, long requesterId, int startHour, int endHour)
        {
            if (!_settler._nview.IsOwner() || _settler.Role != SettlerRole.Guard ||
                !_settler.CanManageRequest(sender, requesterId, "resident guard schedule change")) return;
            var zdo = _settler._nview.GetZDO();
            SettlerPersistence.Of(zdo).GuardShiftStart = SettlerController.WrapHour(startHour);
            SettlerPersistence.Of(zdo).GuardShiftEnd = SettlerController.WrapHour(endHour);
            // Marks the shift as chosen explicitly, in addition to storing the hours.
            SettlerPersistence.Of(zdo).GuardShiftSet = true;
        }

        internal void RPC_SetGuardPatrolRoute(long sender, long requesterId, int configured, string encodedRoute)
        {
            if (!_settler._nview.IsOwner() || _settler.Role != SettlerRole.Guard ||
                !_settler.CanManageRequest(sender, requesterId, "resident guard patrol route change")) return;
            var zdo = _settler._nview.GetZDO();
            // Any nonzero flag means a custom route; zero clears the stored route so
            // `GuardPatrolRoute` falls back to all house points.
            if (configured == 0)
            {
                SettlerPersistence.Of(zdo).GuardRoundConfigured = false;
                SettlerPersistence.Of(zdo).GuardRound = string.Empty;
                Jotunn.Logger.LogInfo($"Innangard[patrol]: {_settler.PanelName} returned to the automatic route.");
                return;
            }
            var house = Frithstone.FindFor(_settler.Home, _settler.OwnerId);
            if (house == null) return;
            var points = PatrolPoint.PointsFor(house);
            // Lookup of the house's current points. Null points and points without a persistent id
            // are skipped, and the first point with a given id wins.
            var byId = new Dictionary<ZDOID, PatrolPoint>();
            foreach (var point in points)
            {
                if (point != null && point.PersistentId != ZDOID.None && !byId.ContainsKey(point.PersistentId))
                {
                    byId[point.PersistentId] = point;
                }
            }
            // `Take` caps how many points a peer can post in one round.
            var confirmed = SettlementRoutes.DecodeIds(encodedRoute)
                .Where(byId.ContainsKey)
                .Distinct()
                .Take(MostPosts)
                .Select(id => byId[id])
                .ToList();
            // When no sent id matches a current point, the stored route and its flag stay as they
            // were.
            if (confirmed.Count == 0) return;
            // The route is saved through `EncodeGuardPatrolRoute`, so it keeps position, prefab
            // and creator and not the sent ids.
            SettlerPersistence.Of(zdo).GuardRound = EncodeGuardPatrolRoute(confirmed);
            SettlerPersistence.Of(zdo).GuardRoundConfigured = true;
            Jotunn.Logger.LogInfo(
                $"Innangard[patrol]: saved {confirmed.Count} route point(s) for {_settler.PanelName}.");
        }

        internal List<PatrolPoint> ResolveGuardPatrolPoints()
        {
            // An empty list here also covers an invalid settler and a route that was never
            // configured.
            if (!_settler.Valid || !GuardPatrolConfigured) return new List<PatrolPoint>();
            var house = Frithstone.FindFor(_settler.Home, _settler.OwnerId);
            if (house == null) return new List<PatrolPoint>();
            var persistence = SettlerPersistence.Of(_settler._nview.GetZDO());
            var entries = DecodeGuardPatrolRoute(persistence.GuardRound);
            var current = PatrolPoint.PointsFor(house);
            // Keeps one post from filling two steps when two stored entries lie near it.
            var taken = new HashSet<ZDOID>();
            var route = new List<PatrolPoint>();
            foreach (var entry in entries)
            {
                // A candidate must have the same creator and prefab and lie within `SamePost`; the
                // nearest one wins. For example, an entry at (10,0,5) matches a post at
                // (10.5,0,5), which is 0.5 m away, but not one 1 m away.
                var match = current
                    .Where(post => post != null && !taken.Contains(post.PersistentId) &&
                                   PointCreator(post) == entry.Creator &&
                                   string.Equals(
                                       PointPrefab(post), entry.Prefab, StringComparison.Ordinal) &&
                                   Vector3.Distance(post.Position, entry.Position) <= SamePost)
                    .OrderBy(post => Vector3.Distance(post.Position, entry.Position))
                    .FirstOrDefault();
                // Entries without a match are dropped. The route can shrink, but the remaining
                // steps keep their stored order.
                if (match == null) continue;
                taken.Add(match.PersistentId);
                route.Add(match);
            }
            return route;
        }

        /// Writes the route as format, count, then position, prefab and creator per point.
        internal static string EncodeGuardPatrolRoute(IEnumerable<PatrolPoint> route)
        {
            // A null route, or one made of null points, is encoded as a count of zero.
            var posts = route?.Where(post => post != null).Take(MostPosts).ToList() ?? new List<PatrolPoint>();
            var package = new ZPackage();
            package.Write(RoundFormat);
            package.Write(posts.Count);
            // Each field is written in the order `DecodeGuardPatrolRoute` reads it back: three
            // floats, a string, then a long.
            foreach (var post in posts)
            {
                package.Write(post.Position.x);
                package.Write(post.Position.y);
                package.Write(post.Position.z);
                package.Write(PointPrefab(post));
                package.Write(PointCreator(post));
            }
            return package.GetBase64();
        }

        /// Reads a route written by `EncodeGuardPatrolRoute`; anything unreadable gives an empty route.
        internal static List<GuardPatrolEntry> DecodeGuardPatrolRoute(string encoded)
        {
            var entries = new List<GuardPatrolEntry>();
            if (string.IsNullOrEmpty(encoded)) return entries;
            try
            {
                var package = new ZPackage(encoded);
                // A route whose format does not match gives an empty list, not a guess at its
                // layout.
                if (package.ReadInt() != RoundFormat) return entries;
                // Clamped so a corrupt count can neither go negative nor ask for more than 64
                // entries.
                var count = Mathf.Clamp(package.ReadInt(), 0, MostPosts);
                for (var i = 0; i < count; i++)
                {
                    entries.Add(new GuardPatrolEntry
                    {
                        Position = new Vector3(package.ReadSingle(), package.ReadSingle(), package.ReadSingle()),
                        Prefab = package.ReadString(),
                        Creator = package.ReadLong(),
                    });
                }
            }
            catch (Exception e)
            {
                Jotunn.Logger.LogWarning($"Innangard[patrol]: invalid guard route: {e.Message}");
                // Entries read before the failure are discarded too, so a half-read route is never
                // returned.
                entries.Clear();
            }
            return entries;
        }

        internal static string PointPrefab(PatrolPoint point)
        {
            var piece = PieceOf(point);
            // When the `Piece` sits on a parent, its prefab name is used instead of the child's.
            return MaterialFilters.PrefabName(piece != null ? piece.gameObject : point.gameObject);
        }

        internal static long PointCreator(PatrolPoint point)
        {
            var piece = PieceOf(point);
            // Points with no `Piece` report creator 0, and stored entries with creator 0 match
            // only such points.
            return piece != null ? piece.GetCreator() : 0L;
        }

        private static Piece PieceOf(PatrolPoint point)
        {
            return point.GetComponent<Piece>() ?? point.GetComponentInParent<Piece>();
        }

        internal static readonly string[] LegacyGuardStartKeys = { "inn_guard_start_0", "inn_guard_start_1", "inn_guard_start_2" };

        internal static readonly string[] LegacyGuardEndKeys = { "inn_guard_end_0", "inn_guard_end_1", "inn_guard_end_2" };

        /// <summary>
        /// Opens a 0.5 s block window. It has to be called again before that time passes for the
        /// shield to stay up.
        /// </summary>
        internal void RaiseGuard() => _settler._blockUntil = Time.time + 0.5f;

        /// Keeps the shield up while the raise window lasts, the body is not attacking, the guard is
        /// not broken and a blocker is held.
        internal void MaintainGuard()
        {
            // Without a body nothing is changed.
            if (_settler._body == null) return;
            var blocking = Time.time < _settler._blockUntil && !_settler._body.InAttack() &&
                           Time.time >= _guardBrokenUntil && HasGuard;
            // `m_blocking` is written only when the wanted state differs from the current one.
            if (blocking != _settler._body.m_blocking) _settler._body.m_blocking = blocking;
            // A zero block timer during the parry window makes the next hit a parry.
            if (blocking) _settler._body.m_blockTimer = Time.time < _settler._parryUntil ? 0f : 1f;
        }

        /// Its settlement's guards, in a stable order.
        internal List<SettlerController> SettlementGuards() => SettlerController.Instances
            .Where(other => other != null && other.IsValidSettler && !other.IsRespawning &&
                            other.Role == SettlerRole.Guard &&
                            Vector3.Distance(other.Home, _settler.Home) <= SameSettlement)
            .OrderBy(other => other.MyZdoid.GetHashCode())
            .ToList();
    }
}
