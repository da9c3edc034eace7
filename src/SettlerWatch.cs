/*
 * Keeps the guard side of one settler: its shift hours, its patrol route, its blocking and the
 * other guards that share its settlement. Shift hours and the route live in the settler's
 * persisted record, so the getters read that record each time and fall back to defaults when the
 * settler is not valid. Changes go through a request/RPC pair: the Request methods run for the
 * local player and send an RPC, and the RPC_ handlers apply the change only on the owner, after a
 * permission check. A configured route is stored as position, prefab and creator per post, not as
 * ids, and ResolveGuardPatrolPoints matches those entries back to live patrol points.
 * MaintainGuard has to run repeatedly, because it only keeps blocking on while RaiseGuard has
 * recently pushed the block window forward.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Innangard
{
    internal sealed class SettlerWatch
    {
        internal static readonly string[] LegacyGuardStartKeys = { "inn_guard_start_0", "inn_guard_start_1", "inn_guard_start_2" };
        internal static readonly string[] LegacyGuardEndKeys = { "inn_guard_end_0", "inn_guard_end_1", "inn_guard_end_2" };

        private readonly SettlerController _settler;

        /// <summary>
        /// A Time.time deadline; until it passes, MaintainGuard keeps the guard from blocking,
        /// whatever RaiseGuard asks for.
        /// </summary>
        internal float _guardBrokenUntil;
        internal WatchPost WatchPostHeld;
        internal Vector3 WatchPostSpot;
        internal bool OnWatchPost;

        internal SettlerWatch(SettlerController settler)
        {
            _settler = settler;
        }

        internal Vector3 GuardPosition { get { return _settler.Home; } }

        internal int GuardShiftStart
        {
            // When the settler is not valid there is no record to read, so this falls back to a
            // shift starting at hour 6 (and ending at hour 22 below).
            get { return _settler.Valid ? SettlerPersistence.Of(_settler._nview.GetZDO()).GuardShiftStart : 6; }
        }

        internal int GuardShiftEnd
        {
            get { return _settler.Valid ? SettlerPersistence.Of(_settler._nview.GetZDO()).GuardShiftEnd : 22; }
        }

        internal bool IsGuardOnShift
        {
            get
            {
                // During a settlement alert, or with no environment manager to give the time of
                // day, a guard counts as always on shift.
                if (_settler.SettlementAlertActive || EnvMan.instance == null) return true;
                int start = GuardShiftStart;
                int end = GuardShiftEnd;
                // Equal start and end hours mean a shift that runs all day.
                if (start == end) return true;
                float hour = EnvMan.instance.GetDayFraction() * 24f;
                // The end hour is exclusive. A 6–22 shift is off at hour 22.0. A shift that wraps
                // past midnight, such as 22–6, is on at hour 23 (23 ≥ 22) and at hour 3 (3 < 6),
                // and off at hour 12.
                return start < end ? hour >= start && hour < end : hour >= start || hour < end;
            }
        }

        internal bool IsGuardRestingAfterShift
        {
            get
            {
                // Only a guard that is off shift and not under alert can be resting; every other
                // case returns false.
                if (_settler.Role != SettlerRole.Guard || _settler.SettlementAlertActive || EnvMan.instance == null || IsGuardOnShift) return false;
                float limit = InnConfig.RestHoursAfterShift != null ? InnConfig.RestHoursAfterShift.Value : 5f;
                if (limit <= 0f || GuardShiftStart == GuardShiftEnd) return false;
                // This gives the hours since the shift ended, wrapped over midnight. With an end
                // of 22 at hour 1, 1 − 22 = −21 becomes 3, which is under the default 5 hours, so
                // the guard is resting.
                float elapsed = EnvMan.instance.GetDayFraction() * 24f - GuardShiftEnd;
                if (elapsed < 0f) elapsed += 24f;
                return elapsed < limit;
            }
        }

        /// <summary>
        /// True only when the body has something to block with.
        /// </summary>
        internal bool HasGuard { get { return _settler._body != null && _settler._body.GetCurrentBlocker() != null; } }
        internal bool GuardPatrolConfigured { get { return _settler.Valid && SettlerPersistence.Of(_settler._nview.GetZDO()).GuardRoundConfigured; } }
        internal List<ZDOID> GuardPatrolRouteIds { get { return ResolveGuardPatrolPoints().Select(point => point.PersistentId).ToList(); } }
        internal List<Vector3> GuardPatrolRoute
        {
            get
            {
                Frithstone stone = Frithstone.FindFor(_settler.Home, _settler.OwnerId);
                if (stone == null) return new List<Vector3>();
                // With no configured route, the guard walks every patrol point of the settlement's
                // stone, in the order PointsFor gives them.
                if (!GuardPatrolConfigured) return PatrolPoint.PointsFor(stone).Select(point => point.Position).ToList();
                return ResolveGuardPatrolPoints().Select(point => point.Position).ToList();
            }
        }

        internal void RequestSetGuardSchedule(int startHour, int endHour)
        {
            Player player = Player.m_localPlayer;
            // Hours are wrapped here before sending, and wrapped again by the handler, so
            // out-of-range input is folded into a day either way.
            if (_settler.Valid && player != null && _settler.Role == SettlerRole.Guard)
                _settler._nview.InvokeRPC("inn_SetGuardSchedule", player.GetPlayerID(), SettlerController.WrapHour(startHour), SettlerController.WrapHour(endHour));
        }

        internal void RequestSetGuardPatrolRoute(IList<ZDOID> route)
        {
            Player player = Player.m_localPlayer;
            if (_settler.Valid && player != null && _settler.Role == SettlerRole.Guard)
                _settler._nview.InvokeRPC("inn_SetGuardPatrolRoute", player.GetPlayerID(), 1, SettlementRoutes.EncodeIds(route));
        }

        internal void RequestAutomaticGuardPatrolRoute()
        {
            Player player = Player.m_localPlayer;
            if (_settler.Valid && player != null && _settler.Role == SettlerRole.Guard)
                _settler._nview.InvokeRPC("inn_SetGuardPatrolRoute", player.GetPlayerID(), 0, string.Empty);
        }

        internal void RPC_SetGuardSchedule(long sender, long requesterId, int startHour, int endHour)
        {
            // Only the network owner writes the record, and only while the settler is still a
            // guard and CanManageRequest accepts the requester.
            if (!_settler._nview.IsOwner() || _settler.Role != SettlerRole.Guard ||
                !_settler.CanManageRequest(sender, requesterId, "resident guard schedule change")) return;
            var zdo = _settler._nview.GetZDO();
            SettlerPersistence.Of(zdo).GuardShiftStart = SettlerController.WrapHour(startHour);
            SettlerPersistence.Of(zdo).GuardShiftEnd = SettlerController.WrapHour(endHour);
            // This records that the hours were set on purpose, not left at their defaults.
            SettlerPersistence.Of(zdo).GuardShiftSet = true;
        }

        internal void RPC_SetGuardPatrolRoute(long sender, long requesterId, int configured, string encodedRoute)
        {
            if (!_settler._nview.IsOwner() || _settler.Role != SettlerRole.Guard ||
                !_settler.CanManageRequest(sender, requesterId, "resident guard patrol route change")) return;

            var zdo = _settler._nview.GetZDO();
            if (configured == 0)
            {
                SettlerPersistence.Of(zdo).GuardRoundConfigured = false;
                SettlerPersistence.Of(zdo).GuardRound = string.Empty;
                Jotunn.Logger.LogInfo("Innangard[patrol]: " + _settler.PanelName + " returned to the automatic route.");
                return;
            }

            Frithstone stone = Frithstone.FindFor(_settler.Home, _settler.OwnerId);
            if (stone == null) return;
            // Patrol points are indexed by persistent id. Points with no id are skipped, and for a
            // repeated id the first point wins.
            var index = new Dictionary<ZDOID, PatrolPoint>();
            foreach (PatrolPoint point in PatrolPoint.PointsFor(stone))
                if (point != null && point.PersistentId != ZDOID.None && !index.ContainsKey(point.PersistentId))
                    index[point.PersistentId] = point;
            // The requested order is kept. Ids not found at this stone are dropped, repeats are
            // removed and the route is cut to MostPosts.
            List<PatrolPoint> chosen = SettlementRoutes.DecodeIds(encodedRoute)
                .Where(index.ContainsKey).Distinct().Take(MostPosts)
                .Select(id => index[id]).ToList();
            // If no id matched, the stored route stays as it was.
            if (chosen.Count == 0) return;
            // The route is saved as position, prefab and creator, so it can still be matched after
            // ids change. ResolveGuardPatrolPoints does that matching.
            SettlerPersistence.Of(zdo).GuardRound = EncodeGuardPatrolRoute(chosen);
            SettlerPersistence.Of(zdo).GuardRoundConfigured = true;
            Jotunn.Logger.LogInfo("Innangard[patrol]: saved " + chosen.Count + " route point(s) for " + _settler.PanelName + ".");
        }

        internal List<PatrolPoint> ResolveGuardPatrolPoints()
        {
            if (!_settler.Valid || !GuardPatrolConfigured) return new List<PatrolPoint>();
            Frithstone stone = Frithstone.FindFor(_settler.Home, _settler.OwnerId);
            if (stone == null) return new List<PatrolPoint>();
            List<GuardPatrolEntry> entries = DecodeGuardPatrolRoute(SettlerPersistence.Of(_settler._nview.GetZDO()).GuardRound);
            List<PatrolPoint> posts = PatrolPoint.PointsFor(stone);
            var taken = new HashSet<ZDOID>();
            var resolved = new List<PatrolPoint>();

            // Matching is greedy and follows the stored order. Each entry takes the nearest post,
            // not yet taken, with the same creator and prefab within SamePost (0.85 m). An entry
            // with no such post is dropped, so the result can be shorter than what is stored, and
            // no post is used twice.
            foreach (GuardPatrolEntry entry in entries)
            {
                PatrolPoint match = posts
                    .Where(post => post != null && !taken.Contains(post.PersistentId)
                        && PointCreator(post) == entry.Creator
                        && string.Equals(PointPrefab(post), entry.Prefab, StringComparison.Ordinal)
                        && Vector3.Distance(post.Position, entry.Position) <= SamePost)
                    .OrderBy(post => Vector3.Distance(post.Position, entry.Position))
                    .FirstOrDefault();
                if (match == null) continue;
                taken.Add(match.PersistentId);
                resolved.Add(match);
            }
            return resolved;
        }

        internal sealed class GuardPatrolEntry
        {
            internal Vector3 Position;
            internal string Prefab;
            internal long Creator;
        }

        internal static string EncodeGuardPatrolRoute(IEnumerable<PatrolPoint> route)
        {
            // Null posts are skipped before the cap of MostPosts (64), so the count written always
            // equals the number of records that follow.
            List<PatrolPoint> posts = route == null ? new List<PatrolPoint>()
                : route.Where(post => post != null).Take(MostPosts).ToList();
            // Layout: the format number, the count, then for each post three floats for x, y and
            // z, the prefab string and the creator long. DecodeGuardPatrolRoute reads the same
            // order back.
            var package = new ZPackage();
            package.Write(RoundFormat);
            package.Write(posts.Count);
            foreach (PatrolPoint post in posts)
            {
                package.Write(post.Position.x);
                package.Write(post.Position.y);
                package.Write(post.Position.z);
                package.Write(PointPrefab(post));
                package.Write(PointCreator(post));
            }
            return package.GetBase64();
        }

        internal static List<GuardPatrolEntry> DecodeGuardPatrolRoute(string encoded)
        {
            var route = new List<GuardPatrolEntry>();
            // An empty or null string decodes to an empty route, as does an unknown format number.
            if (string.IsNullOrEmpty(encoded)) return route;
            try
            {
                var package = new ZPackage(encoded);
                if (package.ReadInt() != RoundFormat) return route;
                // The count is clamped to 0..64, so a corrupt count cannot drive a huge loop.
                int count = Mathf.Clamp(package.ReadInt(), 0, MostPosts);
                for (int i = 0; i < count; i++)
                    route.Add(new GuardPatrolEntry { Position = new Vector3(package.ReadSingle(), package.ReadSingle(), package.ReadSingle()), Prefab = package.ReadString(), Creator = package.ReadLong() });
            }
            catch (Exception ex)
            {
                Jotunn.Logger.LogWarning("Innangard[patrol]: invalid guard route: " + ex.Message);
                // On any read failure the list is cleared, so a half-read route is never returned.
                route.Clear();
            }
            return route;
        }

        internal static string PointPrefab(PatrolPoint point)
        {
            Piece piece = PieceOf(point);
            // The prefab name comes from the point's Piece when it has one, otherwise from the
            // point's own object.
            return MaterialFilters.PrefabName(piece != null ? piece.gameObject : point.gameObject);
        }

        internal static long PointCreator(PatrolPoint point)
        {
            Piece piece = PieceOf(point);
            // A point with no Piece has creator 0, so stored entries with creator 0 can only match
            // other points with no Piece.
            return piece != null ? piece.GetCreator() : 0L;
        }

        private const int MostPosts = 64;
        private const int RoundFormat = 1;
        private const float SamePost = 0.85f;
        // Guards whose homes lie this close together belong to the same settlement.
        private const float SameSettlement = 6f;

        private static Piece PieceOf(PatrolPoint point)
        {
            // The point's own Piece comes first, then a Piece on a parent.
            return point.GetComponent<Piece>() ?? point.GetComponentInParent<Piece>();
        }

        /// <summary>
        /// This opens a half-second block window. Callers must keep calling it, or blocking lapses
        /// once the window closes.
        /// </summary>
        internal void RaiseGuard() { _settler._blockUntil = Time.time + 0.5f; }

        internal void MaintainGuard()
        {
            if (_settler._body == null) return;
            Character guard = _settler._body;
            // Blocking is wanted only inside the window, not mid-attack, after any guard-broken
            // time has passed, and when there is something to block with.
            bool want = Time.time < _settler._blockUntil && !_settler._body.InAttack()
                && Time.time >= _guardBrokenUntil && HasGuard;
            // The flag is written only when it changes.
            if (want != guard.m_blocking) guard.m_blocking = want;
            // While _parryUntil is still ahead the block timer is held at 0; at other times it is
            // set to 1.
            if (want) _settler._body.m_blockTimer = Time.time < _settler._parryUntil ? 0f : 1f;
        }

        internal List<SettlerController> SettlementGuards()
        {
            // This settler is in the list too when it is a valid guard, since its own home is 0 m
            // away. Sorting by the ZDOID hash gives a stable order.
            return SettlerController.Instances.Where(other => other != null && other.IsValidSettler
                && !other.IsRespawning
                && other.Role == SettlerRole.Guard
                && Vector3.Distance(other.Home, _settler.Home) <= SameSettlement)
                .OrderBy(other => other.MyZdoid.GetHashCode())
                .ToList();
        }
    }
}
