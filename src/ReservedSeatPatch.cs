using HarmonyLib;

namespace Innangard
{
    /// <summary>
    /// A seat reserved for one of our Residents is refused to anyone else outright; the local player
    /// is told the seat is blocked.
    /// </summary>
    [HarmonyPatch(typeof(Chair), nameof(Chair.Interact))]
    internal static class ReservedSeatPatch
    {
        [HarmonyPrefix]
        private static bool Prefix(Chair __instance, Humanoid human, bool hold, ref bool __result)
        {
            // Hold interactions and unreserved seats go on to the game's own Interact unchanged.
            if (hold || !SettlerSeats.IsSeatReserved(__instance))
            {
                return true;
            }

            Player player = human as Player;

            // Only the local player sees the message; anyone else is refused silently.
            if (player != null && player == Player.m_localPlayer)
            {
                player.Message(MessageHud.MessageType.Center, "$msg_blocked");
            }

            // Returning false skips the original Interact, and false reports that nothing was
            // done.
            __result = false;
            return false;
        }
    }
}
