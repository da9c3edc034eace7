/*
 * Snapshots the local player just before each call of the game's teleport update and compares just
 * after, so followers can be carried along when the player has jumped somewhere. The prefix fills
 * a small readonly struct that Harmony hands on to the postfix. A move counts only if the player
 * was already teleporting when the update began and travelled at least two metres. The distant
 * flag, also read before the update, picks the route: the portal route receives the old position,
 * and the transition route does not.
 */
using HarmonyLib;
using UnityEngine;

namespace Innangard
{
    [HarmonyPatch(typeof(Player), "UpdateTeleport")]
    internal static class FollowerDungeonTeleportPatch
    {
        private const float MinimumTransitionDistance = 2f;

        [HarmonyPrefix]
        private static void Prefix(Player __instance, out TeleportState __state)
        {
            __state = new TeleportState(__instance);
        }

        [HarmonyPostfix]
        private static void Postfix(Player __instance, TeleportState __state)
        {
            if (__instance == null || __instance != Player.m_localPlayer || !__state.WasTeleporting)
            {
                return;
            }

            // Squared lengths are compared, so 2 × 2 = 4; a move of 1.9 m gives 3.61 and is
            // ignored.
            Vector3 horizontalDelta = __instance.transform.position - __state.Position;
            if (horizontalDelta.sqrMagnitude < MinimumTransitionDistance * MinimumTransitionDistance)
            {
                return;
            }

            if (__state.WasDistant)
            {
                SettlerFollower.TeleportFollowersThroughPortal(__instance, __state.Position);
                return;
            }

            SettlerFollower.TeleportFollowersThroughTransition(__instance);
        }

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
