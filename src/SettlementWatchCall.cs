using UnityEngine;

namespace Innangard
{
    /// <summary>
    /// A settlement's call to its guards: when a killing is reported, the settlement's stone
    /// ZDO records where it happened and until when, so every client can send the guards
    /// there for a while.
    /// </summary>
    internal static class SettlementWatchCall
    {
        /// <summary>How long a call stays after the last reported killing.</summary>
        internal const float WatchSeconds = 120f;

        /// <summary>How close counts as being at the place of the call.</summary>
        internal const float AtThePlace = 4f;

        internal static void Raise(Vector3 home, long ownerId, Vector3 where, string who)
        {
            ZNetView net = Frithstone.FindFor(home, ownerId)?.Net;
            if (net == null || !net.IsValid()) return;
            ZdoWrites.Set(net.GetZDO(), "inn_watch_call_at", where);
            // The end time is absolute UTC ticks, so each client compares it with its own clock.
            // 120 s is 1,200,000,000 ticks. Every new killing pushes the end time 120 s on from
            // now.
            ZdoWrites.Set(net.GetZDO(), "inn_watch_call_until", System.DateTime.UtcNow.Ticks + (long)(WatchSeconds * System.TimeSpan.TicksPerSecond));
            Diagnostics.Log($"Innangard[watch]: {who} reported a killing at {where.x:0}/{where.z:0}; " +
                "the guards are going out to it for " + $"{WatchSeconds:0}s");
        }

        internal static bool TryGet(Vector3 home, long ownerId, out Vector3 where)
        {
            where = Vector3.zero;
            ZNetView net = Frithstone.FindFor(home, ownerId)?.Net;
            if (net == null || !net.IsValid()) return false;
            // A call that was never set or has expired gives nothing.
            if (net.GetZDO().GetLong("inn_watch_call_until", 0) <= System.DateTime.UtcNow.Ticks) return false;
            where = net.GetZDO().GetVec3("inn_watch_call_at", Vector3.zero);
            // A place within 1 unit of the origin is treated as no place, which is the default
            // when none was stored.
            return where.sqrMagnitude > 1f;
        }

        /// <summary>
        /// The guards are called off the watch, for the given reason.
        /// </summary>
        internal static void Stand(Vector3 home, long ownerId, string why)
        {
            ZNetView net = Frithstone.FindFor(home, ownerId)?.Net;
            // Nothing is done once the end time is 0. A call that expired but was never zeroed is
            // still cleared and logged.
            if (net == null || !net.IsValid() || net.GetZDO().GetLong("inn_watch_call_until", 0L) <= 0L) return;
            ZdoWrites.Set(net.GetZDO(), "inn_watch_call_until", 0L);
            Diagnostics.Log("Innangard[watch]: the guards were called off - " + why);
        }
    }
}
