using HarmonyLib;
using UnityEngine;

namespace Innangard
{
    /// <summary>
    /// The Frithstone and the trade chest are always in the build menu, whatever the
    /// player has discovered.
    /// </summary>
    [HarmonyPatch(typeof(Player), "UpdateKnownRecipesList")]
    internal static class FrithstoneAlwaysKnownPatch
    {
        /// <summary>
        /// Runs after every refresh of known recipes, so whatever else rebuilt the list, both
        /// pieces are added again.
        /// </summary>
        [HarmonyPostfix]
        private static void Postfix(Player __instance)
        {
            if (__instance == null || ZNetScene.instance == null) return;

            Know(__instance, "Innangard_Frithstone");
            Know(__instance, "Innangard_TradeChest");
        }

        private static void Know(Player __instance, string prefabName)
        {
            GameObject prefab = ZNetScene.instance.GetPrefab(prefabName);
            Piece piece = prefab != null ? prefab.GetComponent<Piece>() : null;
            // The piece is skipped when its prefab or Piece is absent, so a missing asset costs
            // the menu entry and nothing else.
            if (piece != null && __instance.m_knownRecipes != null)
                __instance.m_knownRecipes.Add(piece.m_name);
        }
    }
}
