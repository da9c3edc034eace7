using HarmonyLib;
using UnityEngine;

namespace Innangard
{
    /// <summary>
    /// A sapling replanted by a Resident carries a replant flag on its ZDO. Such a Plant no longer needs
    /// cultivated ground; every other Plant in the game keeps the field as authored.
    /// </summary>
    [HarmonyPatch(typeof(Plant), "UpdateHealth")]
    internal static class ReplantedTreeHealthPatch
    {
        /// <summary>
        /// Sets the field on this instance only and never sets it back, so once flagged the Plant
        /// stays exempt.
        /// </summary>
        private static void Prefix(Plant __instance)
        {
            ZNetView view = __instance != null ? __instance.GetComponent<ZNetView>() : null;

            // The view must be valid before its ZDO is read.
            if (view != null && view.IsValid() && view.GetZDO().GetBool("inn_lumber_replant", false))
            {
                __instance.m_needCultivatedGround = false;
            }
        }
    }
}
