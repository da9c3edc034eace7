/*
 * A Harmony prefix snapshots the local player's teleport state before Player.UpdateTeleport runs,
 * and the postfix compares it with the result to bring following settlers along. Moves of 2 m or
 * more out of a teleport go through the portal path when the teleport was distant, and through the
 * dungeon-transition path otherwise.
 */
using HarmonyLib;
using UnityEngine;

namespace Innangard
{
    /// <summary>Carries following settlers along through dungeon/cave transitions and portals.</summary>
    [HarmonyPatch(typeof(Player), nameof(Player.UpdateTeleport))]
    internal static class FollowerDungeonTeleportPatch
    {
        private const float MinimumTransitionDistance = 2f;

        [HarmonyPrefix]
        private static void Prefix(Player __instance, out TeleportState __state)
        {
            // Harmony hands this snapshot to the postfix through __state.
            __state = new TeleportState(__instance);
        }

        [HarmonyPostfix]
        private static void Postfix(Player __instance, TeleportState __state)
        {
            // Acts only for the local player, and only if a teleport was running when the call
            // began.
            if (__instance == null || __instance != Player.m_localPlayer || !__state.WasTeleporting) return;
            // Position changes under 2 m are not treated as a transition.
            if ((__instance.transform.position - __state.Position).sqrMagnitude <
                MinimumTransitionDistance * MinimumTransitionDistance) return;
            // Distant teleports pass the starting position to the portal path.
            if (__state.WasDistant)
                SettlerFollower.TeleportFollowersThroughPortal(__instance, __state.Position);
            else
                SettlerFollower.TeleportFollowersThroughTransition(__instance);
        }

        /// <summary>
        /// A before-the-call snapshot, so the postfix can compare against it.
        /// </summary>
        private readonly struct TeleportState
        {
            internal readonly bool WasTeleporting;
            internal readonly bool WasDistant;
            internal readonly Vector3 Position;

            internal TeleportState(Player player)
            {
                WasTeleporting = player != null && player.IsTeleporting();
                WasDistant = player != null && player.m_distantTeleport;
                Position = player != null ? player.transform.position : Vector3.zero;
            }
        }
    }
}
