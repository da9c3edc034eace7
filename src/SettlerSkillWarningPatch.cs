using HarmonyLib;
using UnityEngine;

namespace Innangard;

// A settler has no vanilla skills to raise, so Character.RaiseSkill is skipped for it.
[HarmonyPatch(typeof(Character), nameof(Character.RaiseSkill))]
internal static class SettlerSkillWarningPatch
{
    /// <summary>
    /// Returning false skips the original RaiseSkill for settlers, while a null instance falls
    /// through to the original.
    /// </summary>
    private static bool Prefix(Character __instance)
        => __instance == null || __instance.GetComponent<SettlerController>() == null;
}
