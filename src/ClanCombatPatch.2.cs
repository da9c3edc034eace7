/*
 * A Harmony prefix on Character.RPC_Damage lets certain hits on a player ignore the PvP setting:
 * attacks from a player that ClanNetwork confirms as a permitted clan opponent and whose ID
 * matches the RPC sender, and attacks from a settler that belongs to the sender and counts as a
 * raid threat to the victim. The prefix always returns true, so the game still handles the damage.
 */
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Innangard
{
    [HarmonyPatch(typeof(Character), "RPC_Damage")]
    internal static class ClanCombatPatch
    {
        private static bool Prefix(Character __instance, long sender, HitData hit)
        {
            Player victim = __instance as Player;
            // Only the owner of the victim's network view decides, so each hit is judged once.
            if (victim == null || hit == null || __instance.m_nview == null || !__instance.m_nview.IsOwner())
            {
                return true;
            }

            Player attacker = hit.GetAttacker() as Player;
            if (attacker != null)
            {
                // Clan permission alone is not enough; it must be confirmed, and the sender must
                // also pass authentication as this attacker.
                if (ClanNetwork.IsClanCombatPermitted(attacker, victim, out bool confirmed) && confirmed
                    && NetworkRequest.AuthenticatePlayer(sender, attacker.GetPlayerID(), "clan PvP attacker"))
                {
                    hit.m_ignorePVP = true;
                }

                return true;
            }

            Character creature = hit.GetAttacker();
            SettlerController settler = creature == null ? null : creature.GetComponent<SettlerController>() ?? creature.GetComponentInParent<SettlerController>();
            // Comparing NetworkOwnerId with sender ties the settler to the peer that sent the
            // damage.
            if (settler != null && settler.NetworkOwnerId == sender && settler.IsRaidPlayerThreat(victim))
            {
                hit.m_ignorePVP = true;
            }

            return true;
        }
    }
}
