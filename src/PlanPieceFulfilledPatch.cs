using HarmonyLib;
using UnityEngine;

namespace Innangard
{
    /// <summary>
    /// A real piece awakening where a plan piece of the same prefab stands fulfils that plan.
    ///
    /// The plan piece is removed and its site is asked to finish if nothing is left to
    /// build.  Pieces that are themselves plan pieces are ignored.
    /// </summary>
    [HarmonyPatch(typeof(Piece), "Awake")]
    internal static class PlanPieceFulfilledPatch
    {
        private const float SamePlace = 0.4f;

        [HarmonyPostfix]
        private static void Postfix(Piece __instance)
        {
            // Piece.Awake runs for every piece in the game, so this cheap count check comes first
            // and ends the call when no plans exist.
            if (Innangard.Blueprints.PlanPiece.Instances.Count == 0)
            {
                return;
            }

            if (__instance == null || __instance.GetComponent<Innangard.Blueprints.PlanPiece>() != null
                || ZNetScene.instance == null)
            {
                return;
            }

            // The hash comes from the registered prefab's name, not the clone's name; an unknown
            // prefab gives 0 and is ignored.
            int hash = ZNetScene.instance.GetPrefab(Utils.GetPrefabName(__instance.gameObject))?.name
                .GetStableHashCode() ?? 0;
            if (hash == 0)
            {
                return;
            }

            Vector3 built = __instance.transform.position;
            // The loop runs backwards because Remove may take the plan out of Instances while the
            // loop is still going.
            for (int i = Innangard.Blueprints.PlanPiece.Instances.Count - 1; i >= 0; i--)
            {
                Innangard.Blueprints.PlanPiece plan = Innangard.Blueprints.PlanPiece.Instances[i];
                if (plan == null || !plan.Valid || plan.TargetHash != hash
                    || Vector3.Distance(plan.transform.position, built) > SamePlace)
                {
                    continue;
                }

                // The site id is read before Remove, since the plan may not be valid afterwards.
                ZDOID siteId = plan.SiteId;

                // Every matching plan within 0.4m is removed, not just the first one found.
                plan.Remove();

                // The site finishes once its last planned piece has been built.
                Innangard.Blueprints.SiteStake.Find(siteId)?.FinishIfDone(Player.m_localPlayer);
            }
        }
    }
}
