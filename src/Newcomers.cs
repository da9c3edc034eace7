using UnityEngine;
using Innangard.UI;

namespace Innangard
{
    /// <summary>
    /// Remembers WHEN each settler or shopkeeper came to this part of the world, so a
    /// newcomer can be marked as new for two days. One number per worker in their own
    /// ZDO, so it travels with them.
    /// </summary>
    internal static class Newcomers
    {
        private const int MarkedDays = 2;

        internal static int Today
        {
            // Without an environment manager the day counts as 0.
            get { return EnvMan.instance != null ? EnvMan.instance.GetDay() : 0; }
        }

        /// <summary>Called once, when the worker is made.</summary>
        internal static void Stamp(ZDO zdo)
        {
            if (zdo == null) return;
            zdo.Set("inn_arrived_day", Today);
            zdo.Set("inn_new_arrival", true);
        }

        internal static int ArrivedDay(ZDO zdo)
        {
            // -1 means the worker was never stamped.
            return zdo != null ? zdo.GetInt("inn_arrived_day", -1) : -1;
        }

        /// <summary>
        /// Worlds made before this change have no stamp at all, so a missing one means
        /// "long known", never "brand new".
        /// </summary>
        internal static bool IsNew(ZDO zdo)
        {
            if (zdo == null || !zdo.GetBool("inn_new_arrival")) return false;
            int day = zdo.GetInt("inn_arrived_day", -1);
            // Arrived on day 5: still new on day 6, no longer on day 7. With the flag set but no
            // day stored, it stays new until Seen clears it.
            return day < 0 || (Today - day) < MarkedDays;
        }

        /// <summary>
        /// Clears the mark through the ZDO's owner: ZDO.Set on someone else's object is
        /// dropped without a word.
        /// </summary>
        internal static void Seen(ZDO zdo)
        {
            if (zdo == null || !zdo.IsValid() || !zdo.GetBool("inn_new_arrival")) return;
            long me = Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerID() : 0L;
            // With no local player there is no id to write under, so the mark is left as it is.
            if (me == 0L) return;
            ZdoWrites.Set(zdo, "inn_new_arrival", false, me);
        }

        /// <summary>
        /// Carry the arrival day across onto the worker's new ZDO.
        /// </summary>
        internal static void CarryOver(ZDO source, ZDO destination)
        {
            int day = ArrivedDay(source);
            // Only the day is copied. A missing day is not copied, and the new-arrival flag is not
            // copied either.
            if (day >= 0 && destination != null) destination.Set("inn_arrived_day", day);
        }
    }
}
