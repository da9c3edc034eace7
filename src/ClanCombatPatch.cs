using HarmonyLib;
using UnityEngine;

namespace Innangard
{
    /// <summary>
    /// Lets damage past vanilla Valheim's PvP gate on the owner of the target player when the
    /// hit comes from a player the clan rules allow to fight the target, or from a raiding settler.
    /// The exemption is applied by setting hit.m_ignorePVP before Character.RPC_Damage runs.
    /// </summary>
    [HarmonyPatch(typeof(Character), "RPC_Damage")]
    static class ClanCombatPatch
    {
        /// <summary>
        /// Always returns true so vanilla RPC_Damage still runs; this only sets the PvP exemption.
        /// </summary>
        static bool Prefix(Character __instance, long sender, HitData hit)
        {
            // Only the owner of the target player's view decides; other hits pass through
            // unchanged.
            if (!(__instance is Player target) || hit == null || __instance.m_nview == null || !__instance.m_nview.IsOwner())
                return true;

            Player attacker = hit.GetAttacker() as Player;
            if (attacker != null)
            {
                bool allowed = ClanNetwork.IsClanCombatPermitted(attacker, target, out bool decidedAttack) && decidedAttack;
                // Needs both the permission and decidedAttack, and the claimed attacker ID must
                // match the RPC sender.
                if (allowed && NetworkRequest.AuthenticatePlayer(sender, attacker.GetPlayerID(), "clan PvP attacker"))
                {
                    hit.m_ignorePVP = true;
                }
                // Player hits never reach the settler check.
                return true;
            }

            // Settler attackers are raid AI: a hit from a settler owned by the sender that
            // counts as a raid threat to this player ignores the PvP setting as well.
            Character hitAttacker = hit.GetAttacker();
            // The controller may sit on the attacker or a parent.
            SettlerController settlerAttacker = hitAttacker == null ? null :
                hitAttacker.GetComponent<SettlerController>() ?? hitAttacker.GetComponentInParent<SettlerController>();
            if (settlerAttacker != null && settlerAttacker.NetworkOwnerId == sender && settlerAttacker.IsRaidPlayerThreat(target))
            {
                hit.m_ignorePVP = true;
            }

            return true;
        }
    }
}
