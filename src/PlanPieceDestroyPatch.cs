using HarmonyLib;
using UnityEngine;

namespace Innangard
{
    /// <summary>
    /// Who is destroying a plan piece this machine still needed.
    ///
    /// While verbose logging is on, a plan piece that is destroyed without having been
    /// accounted for is logged with its position and the stack trace of the caller.
    /// </summary>
    [HarmonyPatch(typeof(ZNetScene), nameof(ZNetScene.Destroy), new[] { typeof(GameObject) })]
    internal static class PlanPieceDestroyPatch
    {
        [HarmonyPrefix]
        private static void Prefix(GameObject go)
        {
            if (!Diagnostics.Enabled || go == null)
            {
                return;
            }

            Innangard.Blueprints.PlanPiece piece = go.GetComponent<Innangard.Blueprints.PlanPiece>();
            if (piece == null || piece.AccountedFor)
            {
                return;
            }

            Diagnostics.Log(
                $"Innangard[plan]: a planned piece is being destroyed at {go.transform.position} by:" +
                System.Environment.NewLine + System.Environment.StackTrace);
        }
    }
}
