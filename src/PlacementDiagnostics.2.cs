using HarmonyLib;
using UnityEngine;

namespace Innangard
{
    /// <summary>
    /// Says out loud what the placement ray actually hit, when the ghost refuses.
    ///
    /// Logs the refused piece, its <see cref="Player.PlacementStatus"/> and what the ray
    /// from the camera struck first: a piece, terrain or something else, with its layer,
    /// whether it has a rigidbody or is a trigger, and how far out it was.
    ///
    /// Reports only changes: <c>UpdatePlacementGhost</c> runs every frame of a placement.
    /// </summary>
    [HarmonyPatch(typeof(Player), nameof(Player.UpdatePlacementGhost))]
    internal static class PlacementDiagnostics
    {
        private const float RayLength = 50f;

        private static string _lastSaid;

        [HarmonyPostfix]
        private static void Postfix(Player __instance)
        {
            // Only the local player's ghost is reported, and only while verbose logging is on.
            if (!Diagnostics.Enabled || __instance == null || __instance != Player.m_localPlayer)
            {
                return;
            }

            if (__instance.m_placementGhost == null)
            {
                // Forgetting the last message when the ghost goes away or turns valid lets the
                // same refusal be logged again next time.
                _lastSaid = null;
                return;
            }

            if (__instance.m_placementStatus == Player.PlacementStatus.Valid)
            {
                _lastSaid = null;
                return;
            }

            string piece = Utils.GetPrefabName(__instance.m_placementGhost);
            string said = $"Innangard[placement]: {piece} refused - " +
                          $"{__instance.m_placementStatus}, {WhatTheRayHit(__instance)}";
            // The message contains the distance to one decimal, so moving the camera can make a
            // refusal that has not changed be logged again.
            if (said == _lastSaid)
            {
                return;
            }
            _lastSaid = said;
            Jotunn.Logger.LogInfo(said);
        }

        /// <summary>A ray from the camera along its forward, read back against the placement mask.</summary>
        private static string WhatTheRayHit(Player player)
        {
            if (GameCamera.instance == null)
            {
                return "no camera to cast from";
            }

            Transform camera = GameCamera.instance.transform;

            // This uses the player's own placement mask, so the hit is read against the same
            // layers placement uses, though the ray starts from the camera rather than the game's
            // own origin.
            if (!Physics.Raycast(camera.position, camera.forward, out RaycastHit rayHit, RayLength, player.m_placeRayMask))
            {
                return $"the ray hit nothing within {RayLength}m";
            }

            Collider hit = rayHit.collider;
            if (hit == null)
            {
                return "the ray hit something with no collider";
            }

            string what;
            Piece piece = hit.GetComponentInParent<Piece>();
            if (piece != null)
            {
                what = "piece " + Utils.GetPrefabName(piece.gameObject);
            }
            else if (hit.GetComponent<Heightmap>() != null)
            {
                what = "terrain";
            }
            else
            {
                what = "neither a piece nor terrain";
            }

            string layer = LayerMask.LayerToName(hit.gameObject.layer);
            string extra = hit.attachedRigidbody != null ? ", has a rigidbody - PieceRayTest refuses those" : "";
            string trigger = hit.isTrigger ? ", is a trigger" : "";
            float distance = Vector3.Distance(camera.position, rayHit.point);

            return $"ray hit {hit.name} [{layer}] = {what}{extra}{trigger}, {distance:0.0}m out";
        }
    }
}
