using Innangard.Blueprints;
using UnityEngine;

namespace Innangard.Jobs;

/// <summary>
/// When a piece that is not a plan gets its creator (it has just been placed), builders are told that something
/// changed at its position.
/// </summary>
[HarmonyLib.HarmonyPatch(typeof(Piece), nameof(Piece.SetCreator))]
internal static class MendReachReopensPatch
{
    /// <summary>
    /// Runs after SetCreator; a piece carrying a PlanPiece is still only a plan, so builders are
    /// not told.
    /// </summary>
    [HarmonyLib.HarmonyPostfix]
    private static void Postfix(Piece __instance)
    {
        if (__instance != null && __instance.GetComponent<PlanPiece>() == null)
        {
            BuilderJob.SomethingChangedAt(__instance.transform.position);
        }
    }
}
