using HarmonyLib;
using UnityEngine;

namespace Innangard
{
    /// <summary>
    /// Refuses damage dealt to a settler by a player its settlement has not admitted, both where the blow is dealt and where it lands.
    /// </summary>
    internal static class SettlerHarmPatches
    {
        /// <summary>
        /// The earliest time the refusal message may show again. It is shared by all settlers.
        /// </summary>
        private static float _nextWord;

        /// <summary>
        /// A strike aimed at the settler, and the player who struck.
        /// </summary>
        /// <remarks>
        /// Only a strike by a player is ever refused, and only when the settler's controller says that player may not manage it.
        /// </remarks>
        private static bool Refused(Character struck, HitData hit, out Player striker)
        {
            striker = null;
            // Non-settlers and hits with no data always pass through untouched.
            if (hit == null || struck is not SettlerBody)
            {
                return false;
            }

            Character attacker = hit.GetAttacker();
            striker = attacker as Player;
            // Blows from creatures, or with no attacker at all, are never refused.
            if (striker == null)
            {
                return false;
            }

            SettlerController controller = struck.GetComponent<SettlerController>();
            // A settler with no controller, or whose controller is not valid, can be struck by
            // anyone.
            return controller != null && controller.Valid && !controller.CanManage(striker.GetPlayerID());
        }

        /// <summary>
        /// A strike on a settler is refused outright unless the striker may manage it.
        /// </summary>
        [HarmonyPatch(typeof(Character), nameof(Character.Damage))]
        private static class Blow
        {
            private static bool Prefix(Character __instance, HitData hit)
            {
                if (!Refused(__instance, hit, out Player striker))
                {
                    return true;
                }

                // Only the local player sees the message, at most once every 3 seconds. Strikes at
                // 10 s and 11.5 s give one message, and the next can show from 13 s. The strike is
                // refused whether or not the message shows.
                if (striker == Player.m_localPlayer && Time.time >= _nextWord)
                {
                    _nextWord = Time.time + 3f;
                    striker.Message(MessageHud.MessageType.Center, "$inn_not_yours_to_strike");
                }

                return false;
            }
        }

        [HarmonyPatch(typeof(Character), nameof(Character.RPC_Damage))]
        private static class Landing
        {
            /// <summary>
            /// Checked again where the blow lands, so a blow that reaches this method without
            /// passing the check in Damage is refused here too.
            /// </summary>
            private static bool Prefix(Character __instance, HitData hit)
            {
                if (!Refused(__instance, hit, out Player striker))
                {
                    return true;
                }

                // striker is set here, because Refused only returns true after finding a Player.
                Diagnostics.Log($"Innangard[net]: refused a blow on {__instance.name} from {striker.GetPlayerName()}, who is not admitted to that settlement");
                return false;
            }
        }
    }

    /// <summary>
    /// A settler that is respawning shows no enemy HUD.
    /// </summary>
    [HarmonyPatch(typeof(EnemyHud), nameof(EnemyHud.TestShow))]
    internal static class SettlerHudPatch
    {
        [HarmonyPrefix]
        private static bool Prefix(Character c, ref bool __result)
        {
            if (c is not SettlerBody)
            {
                return true;
            }

            SettlerController controller = c.GetComponent<SettlerController>();
            // Only a respawning settler is hidden. Every other case runs the normal test.
            if (controller != null && controller.IsRespawning)
            {
                __result = false;
                return false;
            }

            return true;
        }

    }
}
