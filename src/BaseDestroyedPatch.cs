/*
 * Before the game destroys a building piece, the prefix reports the loss to the settlement alarm
 * and the rebuild list, and marks the piece's Frithstone settlement as vacated. The second class
 * gives the mod's pieces a usage flag of their own. After each ByUsagePieceList is built, it
 * inserts a row for that flag at the front of the list's parallel tag and label arrays, replacing
 * them by reflection. A piece lands in that row only after Claim has been called on its prefab.
 */
using System;
using System.Reflection;
using HarmonyLib;
using Innangard.Trade;
using UnityEngine;

namespace Innangard
{
    /// <summary>A piece being destroyed.</summary>
    [HarmonyPatch(typeof(WearNTear), "Destroy")]
    internal static class BaseDestroyedPatch
    {
        [HarmonyPrefix]
        private static void Prefix(WearNTear __instance, HitData hitData)
        {
            // The alarm needs an attacker, so only destruction with hit data reaches it;
            // RebuildLost is told of every loss, even when hitData is null.
            if (hitData != null) SettlementAlarm.StructureLost(__instance, hitData.GetAttacker());
            Innangard.Blueprints.RebuildLost.Lost(__instance, hitData);

            // The settlement this piece belonged to is remembered as vacated.
            Frithstone home = __instance != null ? __instance.GetComponentInParent<Frithstone>() : null;
            // A piece with no Frithstone above it, or one without a valid networked ZDO, marks
            // nothing as vacated.
            if (home != null && home.Net != null && home.Net.IsValid()) SettlementCode.RememberVacated(home.Net.GetZDO());
        }
    }

    /// <summary>
    /// Groups pieces under the mod's own build category, separate from the game's Misc.
    ///
    /// The row is prepended rather than appended.
    /// </summary>
    [HarmonyPatch]
    internal static class BuildMenuCategory
    {
        /// <summary>
        /// Bit 30 serves as the mod's own tag; Claim replaces the piece's whole usage with it
        /// rather than adding the bit.
        /// </summary>
        internal const Piece.UsageTagFlags Ours = (Piece.UsageTagFlags)(1 << 30);

        private const string Label = "Innangard";

        internal static void Claim(UnityEngine.GameObject prefab)
        {
            Piece piece = prefab != null ? prefab.GetComponent<Piece>() : null;
            if (piece != null) piece.m_usage = Ours;
        }

        [HarmonyPatch(typeof(ByUsagePieceList), MethodType.Constructor, new Type[] { typeof(string) })]
        [HarmonyPostfix]
        private static void PutOurRowFirst(ByUsagePieceList __instance)
        {
            Piece.UsageTagFlags[] tags = __instance.m_usageTags;
            string[] labels = __instance.m_usageTagDisplayNames;

            // A shape other than one parallel pair is left as it is.
            if (tags == null || labels == null || tags.Length != labels.Length)
            {
                Jotunn.Logger.LogWarning("Innangard: the build menu's tag list is not the shape this was written for, so the mod's pieces stay under Misc.");
                return;
            }
            // Stops a second row from being inserted if the postfix runs again on the same list.
            if (tags.Length != 0 && tags[0] == Ours) return; // Already ours.

            // For example, three tags become four: ours at index 0 and the old ones shifted to 1
            // through 3, with the labels kept in step.
            Piece.UsageTagFlags[] newTags = new Piece.UsageTagFlags[tags.Length + 1];
            string[] newLabels = new string[labels.Length + 1];
            newTags[0] = Ours;
            newLabels[0] = Label;
            System.Array.Copy(tags, 0, newTags, 1, tags.Length);
            System.Array.Copy(labels, 0, newLabels, 1, labels.Length);

            Set(nameof(ByUsagePieceList.m_usageTags), __instance, newTags);
            Set(nameof(ByUsagePieceList.m_usageTagDisplayNames), __instance, newLabels);
        }

        private static void Set(string field, ByUsagePieceList list, object value)
        {
            FieldInfo info = AccessTools.Field(typeof(ByUsagePieceList), field);
            if (info == null)
            {
                Jotunn.Logger.LogWarning("Innangard: the build menu has no " + field + " to add a row to; the mod's pieces stay under Misc.");
                return;
            }
            info.SetValue(list, value);
        }
    }
}
