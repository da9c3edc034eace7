using HarmonyLib;
using Jotunn.Entities;
using UnityEngine;

namespace Innangard
{
    /// <summary>
    /// Nobody strikes a resident whose settlement they may not manage. The blow is refused both
    /// where it is dealt and where the resident's owner receives it.
    /// </summary>
    internal static class SettlerHarmPatches
    {
        // Somebody holding the mouse button down does not get the line on every swing.
        private static float _nextWord;

        /// <summary>
        /// Refused only when a player strikes a SettlerBody that has a valid controller and is not
        /// allowed to manage it; blows from non-players, and resident bodies lacking a controller,
        /// pass through untouched.
        /// </summary>
        private static bool Refused(Character struck, HitData hit, out Player striker)
        {
            striker = null;
            if (hit == null || !(struck is SettlerBody))
            {
                return false;
            }

            Character by = hit.GetAttacker();
            striker = by as Player;
            if (striker == null)
            {
                return false;
            }

            SettlerController controller = struck.GetComponent<SettlerController>();
            return controller != null && controller.Valid && !controller.CanManage(striker.GetPlayerID());
        }

        // The striker's side: the blow is refused, and the local striker is told why at most
        // every three seconds.
        [HarmonyPatch(typeof(Character), nameof(Character.Damage))]
        private static class Blow
        {
            private static bool Prefix(Character __instance, HitData hit)
            {
                if (!Refused(__instance, hit, out Player striker))
                {
                    return true;
                }

                // The message is shown only on the striker's own machine, and at most once every
                // three seconds.
                if (striker == Player.m_localPlayer && Time.time >= _nextWord)
                {
                    _nextWord = Time.time + 3f;
                    striker.Message(MessageHud.MessageType.Center, "$inn_not_yours_to_strike");
                }
                // Returning false skips Character.Damage entirely, so the hit is never sent on.
                return false;
            }
        }

        // The owner's side: a blow that reaches the resident's owner is refused and logged.
        [HarmonyPatch(typeof(Character), nameof(Character.RPC_Damage))]
        private static class Landing
        {
            private static bool Prefix(Character __instance, HitData hit)
            {
                // Checked again where the damage arrives, so a blow that got past the striker's
                // check is still stopped at the owner.
                if (!Refused(__instance, hit, out Player striker))
                {
                    return true;
                }

                Diagnostics.Log($"Innangard[net]: refused a blow on {__instance.name} from {striker.GetPlayerName()}, who is not admitted to that settlement");
                return false;
            }
        }
    }
}
