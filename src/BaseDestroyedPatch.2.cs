using HarmonyLib;
using UnityEngine;

namespace Innangard
{
    // When a piece is destroyed: the settlement's alarm hears of who broke it, and a piece that
    // belongs to a Frithstone has its settlement remembered as vacated.
    [HarmonyPatch(typeof(WearNTear), nameof(WearNTear.Destroy))]
    internal static class BaseDestroyedPatch
    {
        [HarmonyPrefix]
        private static void Prefix(WearNTear __instance, HitData hitData)
        {
            // The answer to a break-in, before the base is gone with it. Only when something
            // actually did the breaking: most destructions are nothing to do with anyone's ward.
            if (hitData != null) SettlementAlarm.StructureLost(__instance, hitData.GetAttacker());

            // Only pieces that have a Frithstone among their parents count toward a settlement.
            var stone = __instance != null ? __instance.GetComponentInParent<Frithstone>() : null;
            if (stone == null || stone.Net == null || !stone.Net.IsValid()) return;
            Innangard.Trade.SettlementCode.RememberVacated(stone.Net.GetZDO());
        }
    }

    // The build menu. The mod's pieces carry a usage tag of their own, and every by-usage piece
    // list gets that tag as its first tab, labelled with the mod's name.
    //
    // If the list's fields are not as expected, the mod's pieces stay under Misc, and that is logged.
    [HarmonyPatch]
    internal static class BuildMenuCategory
    {
        // A bit of the flag-enum that the game leaves unused, recorded as the value.
        internal const Piece.UsageTagFlags Ours = (Piece.UsageTagFlags)(1 << 30);

        private const string Label = "Innangard";

        internal static void Claim(GameObject prefab)
        {
            var piece = prefab != null ? prefab.GetComponent<Piece>() : null;
            // Replaces the whole usage value, so any tags the piece already had are dropped.
            if (piece != null) piece.m_usage = Ours;
        }

        [HarmonyPatch(typeof(ByUsagePieceList), MethodType.Constructor, new[] { typeof(string) })]
        [HarmonyPostfix]
        private static void PutOurRowFirst(ByUsagePieceList __instance)
        {
            var tags = __instance.m_usageTags;
            var names = __instance.m_usageTagDisplayNames;

            // Tags and display names are matched by index, so lists of different lengths are left
            // alone.
            if (tags == null || names == null || tags.Length != names.Length)
            {
                Jotunn.Logger.LogWarning("Innangard: the build menu's tag list is not the shape this was " +
                    "written for, so the mod's pieces stay under Misc.");
                return;
            }
            // Already first means this list was handled once already; returning keeps the tab from
            // being added twice.
            if (tags.Length != 0 && tags[0] == Ours) return;

            var newTags = new Piece.UsageTagFlags[tags.Length + 1];
            var newNames = new string[names.Length + 1];
            // Inserting at index 0 and moving the rest up by one keeps each tag paired with its
            // name.
            newTags[0] = Ours;
            newNames[0] = Label;
            System.Array.Copy(tags, 0, newTags, 1, tags.Length);
            System.Array.Copy(names, 0, newNames, 1, names.Length);
            // Set by reflection, which also works when the fields cannot be assigned directly.
            Set("m_usageTags", __instance, newTags);
            Set("m_usageTagDisplayNames", __instance, newNames);
        }

        private static void Set(string field, ByUsagePieceList list, object value)
        {
            var found = HarmonyLib.AccessTools.Field(typeof(ByUsagePieceList), field);
            if (found == null)
            {
                Jotunn.Logger.LogWarning($"Innangard: the build menu has no {field} to add a row to; " +
                    "the mod's pieces stay under Misc.");
                return;
            }
            found.SetValue(list, value);
        }
    }
}
