using System;
using Innangard.Blueprints;
using HarmonyLib;
using UnityEngine;

namespace Innangard
{
    /// <summary>
    /// Lets the hammer's remove action withdraw a plan or cancel a site.
    ///
    /// Casts a ray of 50m from the camera and walks its hits nearest first, skipping the
    /// ghost layer and the player's own placement ghost.  A site stake within reach is
    /// cancelled; a plan piece within reach is withdrawn with its whole site.  A real piece
    /// in front of them, or anything out of reach, is left to the game.
    /// </summary>
    [HarmonyPatch(typeof(Player), nameof(Player.RemovePiece))]
    internal static class PlanPieceRemovePatch
    {
        private const float Reach = 6f;

        [HarmonyPrefix]
        private static bool Prefix(Player __instance, ref bool __result)
        {
            if (__instance == null || __instance != Player.m_localPlayer || GameCamera.instance == null)
            {
                return true;
            }

            Transform camera = GameCamera.instance.transform;
            RaycastHit[] hits = Physics.RaycastAll(new Ray(camera.position, camera.forward), 50f);
            // RaycastAll returns hits in no set order, so they are sorted nearest first before the
            // nearest-wins walk.
            Array.Sort(hits, (a, b) => a.distance.CompareTo(b.distance));

            int ghostLayer = LayerMask.NameToLayer("ghost");
            Transform ghost = __instance.m_placementGhost != null ? __instance.m_placementGhost.transform : null;

            foreach (RaycastHit hit in hits)
            {
                // The ray has no layer mask, so it hits triggers and every other layer, and
                // ghost-layer objects are skipped by hand.
                if (hit.collider == null || hit.collider.gameObject.layer == ghostLayer)
                {
                    continue;
                }

                // The player's own placement ghost must not end the scan for every plan
                // standing behind it.
                if (ghost != null && hit.collider.transform.IsChildOf(ghost))
                {
                    continue;
                }

                SiteStake stake = hit.collider.GetComponentInParent<SiteStake>();
                if (stake != null && stake.Valid)
                {
                    // Out of reach the game's own handling takes over.
                    if (Vector3.Distance(__instance.transform.position, stake.transform.position) > Reach)
                    {
                        // Returning true hands the remove back to the game instead of looking at
                        // anything further along the ray.
                        return true;
                    }

                    stake.Cancel();
                    __instance.Message(MessageHud.MessageType.Center,
                        Localization.instance.Localize("$inn_site_cancelled"), 0, null);
                    __result = true;
                    // False skips the game's RemovePiece, and __result reports the remove as done.
                    return false;
                }

                PlanPiece plan = hit.collider.GetComponentInParent<PlanPiece>();
                if (plan == null)
                {
                    // A real piece in front of any plan - let the game handle it.
                    if (hit.collider.GetComponentInParent<Piece>() != null)
                    {
                        return true;
                    }

                    // Something that is neither a piece nor a plan, such as terrain, does not stop
                    // the scan for plans behind it.
                    continue;
                }

                if (!plan.Valid || Vector3.Distance(__instance.transform.position, plan.transform.position) > Reach)
                {
                    return true;
                }

                Withdraw(plan, __instance);
                __result = true;
                return false;
            }

            return true;
        }

        /// <summary>
        /// Removes a plan by taking its whole site down with it.  When the site's stake is
        /// known it is cancelled; otherwise every valid plan piece of the same site is removed.
        /// </summary>
        private static void Withdraw(PlanPiece plan, Player player)
        {
            ZDOID siteId = plan.SiteId;
            SiteStake stake = SiteStake.Find(siteId);
            if (stake != null)
            {
                stake.Cancel();
            }
            else
            {
                // No stake on this machine: remove the site's plan pieces one by one.
                foreach (PlanPiece piece in new System.Collections.Generic.List<PlanPiece>(PlanPiece.Instances))
                {
                    if (piece != null && piece.Valid && piece.SiteId == siteId)
                    {
                        piece.Remove();
                    }
                }
            }

            if (player != null)
            {
                player.Message(MessageHud.MessageType.Center,
                    Localization.instance.Localize("$inn_site_cancelled"), 0, null);
            }
        }
    }
}
