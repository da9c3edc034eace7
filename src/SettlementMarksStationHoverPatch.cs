/*
 * Harmony postfixes append the localized text that SettlementMarks.StationHover gives for the
 * hovered object to the hover text of crafting stations, fireplaces, cooking stations and both
 * smelter hover handlers.
 */
using Jotunn.Managers;
using HarmonyLib;
using UnityEngine;
namespace Innangard
{
    /// <summary>
    /// Appends the settlement's mark to the hover text of crafting stations, fires, cooking stations and smelters.
    /// </summary>
    [HarmonyPatch]
    internal static class SettlementMarksStationHoverPatch
    {
        [HarmonyPatch(typeof(CraftingStation), nameof(CraftingStation.GetHoverText))]
        [HarmonyPostfix]
        private static void Crafting(CraftingStation __instance, ref string __result)
        {
            // Because __result is passed by ref and this runs after the original, the game's own
            // hover text stays first and the mark is added to its end.
            __result += Localization.instance.Localize(SettlementMarks.StationHover(__instance));
        }

        [HarmonyPatch(typeof(Fireplace), nameof(Fireplace.GetHoverText))]
        [HarmonyPostfix]
        private static void Fire(Fireplace __instance, ref string __result)
        {
            __result += Localization.instance.Localize(SettlementMarks.StationHover(__instance));
        }

        [HarmonyPatch(typeof(CookingStation), nameof(CookingStation.GetHoverText))]
        [HarmonyPostfix]
        private static void Cooking(CookingStation __instance, ref string __result)
        {
            __result += Localization.instance.Localize(SettlementMarks.StationHover(__instance));
        }

        /// <summary>
        /// The smelter is patched through two separate hover methods, named by string rather than
        /// nameof, so the mark shows on both its ore and its fuel hover.
        /// </summary>
        [HarmonyPatch(typeof(Smelter), "OnHoverAddOre")]
        [HarmonyPostfix]
        private static void SmelterOre(Smelter __instance, ref string __result)
        {
            __result += Localization.instance.Localize(SettlementMarks.StationHover(__instance));
        }

        [HarmonyPatch(typeof(Smelter), "OnHoverAddFuel")]
        [HarmonyPostfix]
        private static void SmelterFuel(Smelter __instance, ref string __result)
        {
            // This is the same append as the other patches, so any change to the mark's wording
            // belongs in StationHover rather than here.
            __result += Localization.instance.Localize(SettlementMarks.StationHover(__instance));
        }
    }
}
