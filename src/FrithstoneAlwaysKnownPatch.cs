using HarmonyLib;
using UnityEngine;

namespace Innangard
{
    // <summary>
    // The settlement stone and the trading chest are always known to the player: whenever Player rebuilds its list of
    // known recipes, both pieces are added back to it.
    // </summary>
    [HarmonyPatch(typeof(Player), nameof(Player.UpdateKnownRecipesList))]
    internal static class FrithstoneAlwaysKnownPatch
    {
        [HarmonyPostfix]
        private static void Postfix(Player __instance)
        {
            // Prefabs can only be looked up once ZNetScene exists. Until then nothing is added,
            // and a later rebuild of the list adds them.
            if (__instance == null || ZNetScene.instance == null)
            {
                return;
            }
            Know(__instance, "Innangard_Frithstone");
            Know(__instance, "Innangard_TradeChest");
        }

        private static void Know(Player __instance, string prefabName)
        {
            GameObject prefab = ZNetScene.instance.GetPrefab(prefabName);
            Piece piece = prefab != null ? prefab.GetComponent<Piece>() : null;
            // A missing prefab, or one without a Piece, is skipped without a message.
            if (piece != null && __instance.m_knownRecipes != null)
            {
                __instance.m_knownRecipes.Add(piece.m_name);
            }
        }
    }
}
