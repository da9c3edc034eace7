/*
 * Keeps a cached list of Frithstone records built from saved world objects, so lookups by owner,
 * position, ID or clan share one snapshot. Every query except TryResolve calls Refresh first.
 * Refresh rebuilds the list at most every 1.5 s, or every 20 s while the cache is empty. After
 * Invalidate it uses ZdoScan.AllNow instead of ZdoScan.All, limited to one such walk per 2 s.
 * Record holds the copied fields and formats distance and compass direction.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Innangard
{
    /// <summary>
    /// Every Frithstone in the world, read from the saved objects and kept for a moment so
    /// repeated questions do not walk the world each time.
    /// </summary>
    internal static class FrithstoneRegistry
    {
        private const float RefreshInterval = 1.5f;
        private const float SweepAge = 20f;
        // A world without any stone is asked again less often.
        private const float EmptyWorldInterval = 20f;
        private const float LeastBetweenForcedWalks = 2f;
        // How far a home may be from its stone and still be counted as that stone's.
        private const float HomeTolerance = 3f;

        private static float _nextRefresh;
        /// <summary>
        /// Negative infinity and a true flag make the very first refresh a forced walk.
        /// </summary>
        private static float _lastForcedWalk = float.NegativeInfinity;
        private static bool _walkWanted = true;
        private static readonly List<Record> Cached = new List<Record>();

        private static int FrithstonePrefabHash => "Innangard_Frithstone".GetStableHashCode();

        /// <summary>Stones nobody owns, or owned by the player or the extra owner, nearest first.</summary>
        internal static List<Record> ManagedBy(long playerId, Vector3 from, long alsoOwner = 0L)
        {
            Refresh();
            // Unowned stones (owner 0) are included for every caller, and alsoOwner 0 adds
            // nothing. Sorting uses horizontal distance only.
            return Cached
                .Where(record => record.OwnerId == 0L || record.OwnerId == playerId
                                 || (alsoOwner != 0L && record.OwnerId == alsoOwner))
                .OrderBy(record => Utils.DistanceXZ(from, record.Position))
                .ToList();
        }

        /// <summary>The owner of the stone standing at this home, or 0 if none is there.</summary>
        internal static long OwnerAt(Vector3 home)
        {
            Refresh();
            Record nearest = null;
            // Starting best at the 3 m tolerance admits only stones within 3 m horizontally, and
            // the closest wins: stones at 2.5 m and 1 m give the 1 m one, and a lone stone at 3.2
            // m gives 0.
            float best = HomeTolerance;
            foreach (Record record in Cached)
            {
                float distance = Utils.DistanceXZ(home, record.Position);
                if (distance <= best)
                {
                    best = distance;
                    nearest = record;
                }
            }
            return nearest == null ? 0L : nearest.OwnerId;
        }

        internal static List<Record> All()
        {
            Refresh();
            // Returns the cached list itself, which the next rebuild clears and refills in place,
            // so a caller that keeps it sees it change.
            return Cached;
        }

        internal static Record Find(ZDOID id)
        {
            Refresh();
            return Cached.FirstOrDefault(record => record.Id == id);
        }

        internal static Record ClanRoot(string clanId)
        {
            if (string.IsNullOrEmpty(clanId)) return null;
            Refresh();
            return Cached.FirstOrDefault(record => record.ClanRecordId == clanId);
        }

        /// <summary>Where a stone stands and who owns it, straight from its saved object.</summary>
        internal static bool TryResolve(ZDOID id, out Vector3 position, out long ownerId)
        {
            position = Vector3.zero;
            ownerId = 0L;
            if (id == ZDOID.None || ZDOMan.instance == null) return false;

            ZDO zdo = ZDOMan.instance.GetZDO(id);
            if (zdo == null || !zdo.IsValid() || zdo.GetPrefab() != FrithstonePrefabHash) return false;

            position = zdo.GetPosition();
            ownerId = zdo.GetLong(ZDOVars.s_creator, 0L);
            return true;
        }

        /// <summary>
        /// Goes through All(), so it also refreshes; an unknown ID gives an empty string.
        /// </summary>
        internal static string NameOf(ZDOID id)
        {
            foreach (Record record in All())
            {
                if (record.Id == id) return record.Name;
            }
            return string.Empty;
        }

        /// <summary>Something changed, so the next question reads the world afresh.</summary>
        internal static void Invalidate()
        {
            // Zeroing the time lets the next query rebuild at once, though the forced walk itself
            // still waits for the 2 s limit.
            _nextRefresh = 0f;
            _walkWanted = true;
        }

        private static void Refresh()
        {
            if (Time.unscaledTime < _nextRefresh || ZDOMan.instance == null) return;

            // A requested walk within 2 s of the last one runs as an ordinary scan, and
            // _walkWanted stays set so a later refresh performs it.
            bool walkNow = _walkWanted && Time.unscaledTime - _lastForcedWalk >= LeastBetweenForcedWalks;
            if (walkNow)
            {
                _walkWanted = false;
                _lastForcedWalk = Time.unscaledTime;
            }

            IReadOnlyList<ZDO> zdos = walkNow
                ? ZdoScan.AllNow("Innangard_Frithstone", SweepAge)
                : ZdoScan.All("Innangard_Frithstone", SweepAge);

            Cached.Clear();
            Cached.AddRange(zdos.Select(zdo => new Record
            {
                Id = zdo.m_uid,
                Position = zdo.GetPosition(),
                OwnerId = zdo.GetLong(ZDOVars.s_creator, 0L),
                Name = zdo.GetString("inn_settlement_name", string.Empty),
                ClanId = ClanRoster.SettlementClanIdOf(zdo),
                ClanRecordId = ClanRoster.IdOf(zdo),
                ClanName = ClanRoster.NameOf(zdo),
                SettlementCode = Innangard.Trade.SettlementCode.Of(zdo),
                JoinRequestClanId = ClanRoster.JoinRequestOf(zdo),
                JoinRequestedBy = ClanRoster.JoinRequestedBy(zdo),
                Pinned = zdo.GetBool("inn_settlement_pin", true),
            }));

            // With no stones found at t=10, the next refresh would be at 30. A pending walk after
            // a forced walk at t=9 pulls it to 11, the first moment the limit allows.
            _nextRefresh = Time.unscaledTime + (Cached.Count == 0 ? EmptyWorldInterval : RefreshInterval);
            if (_walkWanted)
                _nextRefresh = Mathf.Min(_nextRefresh, _lastForcedWalk + LeastBetweenForcedWalks);
        }

        internal sealed class Record
        {
            /// <summary>
            /// Eight 45° sectors clockwise from north (+z), indexed by the rounded bearing in
            /// Compass.
            /// </summary>
            private static readonly string[] Points = { "N", "NE", "E", "SE", "S", "SW", "W", "NW" };

            internal ZDOID Id;
            internal Vector3 Position;
            internal long OwnerId;
            internal long JoinRequestedBy;
            internal string Name = string.Empty;
            internal string ClanId = string.Empty;
            internal string ClanRecordId = string.Empty;
            internal string ClanName = string.Empty;
            internal string SettlementCode = string.Empty;
            internal string JoinRequestClanId = string.Empty;
            internal bool Pinned = true;

            /// <summary>The stone's name, if it has one, followed by where it lies.</summary>
            internal string Label(Vector3 from)
            {
                string where = Where(from);
                return Name.Length <= 0 ? where : Name + "   " + where;
            }

            /// <summary>Distance, compass direction and coordinates as seen from a point.</summary>
            internal string Where(Vector3 from)
            {
                Vector3 offset = Position - from;
                float distance = Utils.DistanceXZ(from, Position);
                // 1530 m prints "1.5 km", but 999.6 m prints "1000 m", because the switch tests
                // the raw value.
                string span = distance >= 1000f
                    ? string.Format("{0:0.0} km", distance / 1000f)
                    : string.Format("{0:0} m", distance);
                return string.Format("{0} {1} — {2:0}, {3:0}", span, Compass(offset), Position.x, Position.z);
            }

            private static string Compass(Vector3 offset)
            {
                // Within 1 cm horizontally there is no direction, so the formatted text has an
                // empty slot.
                if (Mathf.Abs(offset.x) < 0.01f && Mathf.Abs(offset.z) < 0.01f) return string.Empty;

                // Atan2(x, z) gives 0° for +z and 90° for +x. Rounding to the nearest 45° and
                // taking mod 8 maps 350° to 7.78 → 8 → 0 ("N"), and 112° to 2.49 → 2 ("E").
                float bearing = Mathf.Repeat(Mathf.Atan2(offset.x, offset.z) * Mathf.Rad2Deg, 360f);
                return Points[Mathf.RoundToInt(bearing / 45f) % 8];
            }
        }
    }
}
