using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace Innangard.Trade;

/// <summary>
/// The lord's own strokes, laid with the settlers beside him.
///
/// <para>
/// A terrain stroke the local lord places near a route is MIRRORED for the gang
/// he walks with: the same stroke is laid either side of the route's line, one
/// per member, up to two, so the settlers work beside him.
/// </para>
///
/// <para>
/// It is skipped where no member walks with the lord, or where there is no route
/// under the stroke at all. A short cooldown keeps the mirrored placements from
/// being mirrored again.
/// </para>
/// </summary>
[HarmonyPatch(typeof(Player), "PlacePiece")]
internal static class RoadCrewMirrorPatch
{
    /// <summary>Guards a re-entry: the mirror and its placements share this.</summary>
    private const float Cooldown = 0.4f;

    private static float _next;

    [HarmonyPostfix]
    private static void Postfix(Player __instance, Piece piece, Vector3 pos, Quaternion rot)
    {
        // Only the local player's strokes are mirrored, and only terrain strokes.
        if (!TradeFeature.Enabled || __instance == null || __instance != Player.m_localPlayer || piece == null)
        {
            return;
        }

        // Strokes within 0.4 s of the last mirrored one are not mirrored.
        if (Time.time < _next)
        {
            return;
        }

        GameObject go = piece.gameObject;
        if (go.GetComponent<TerrainOp>() == null)
        {
            return;   // an ordinary build: the gang walks with the lord, it does not follow him
        }

        List<SettlerController> gang = RoadCrew.With(__instance.GetPlayerID());
        if (gang.Count == 0)
        {
            return;
        }

        // The cooldown starts before the prefab and route checks, so even a stroke that ends up
        // skipped starts it.
        _next = Time.time + Cooldown;

        // The SAME stroke, instantiated from its prefab.
        GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(Utils.GetPrefabName(go)) : null;
        if (prefab == null)
        {
            return;
        }

        // Mirror only where there is a route.
        if (!RoadCrew.TryRoadFrame(pos, out Vector3 on, out Vector3 across))
        {
            Diagnostics.Log("Innangard[road]: gang mirror skipped - no route under the stroke");
            return;
        }

        float side = InnConfig.RoadCrewSideOffset != null ? InnConfig.RoadCrewSideOffset.Value : 2.4f;
        int placed = 0;

        // One stroke per member, abreast of the route's line, where there is
        // terrain to work.
        for (int i = 0; i < Mathf.Min(2, gang.Count); i++)
        {
            // Stroke 0 goes on the -across side, matching slot 0 in SlotFor.
            Vector3 beside = on + across * (i == 0 ? -side : side);
            // A point with no terrain compiler under it gets no stroke.
            if (TerrainComp.FindTerrainCompiler(beside) == null)
            {
                continue;
            }

            // Keeps the lord's rotation for the mirrored stroke.
            UnityEngine.Object.Instantiate(prefab, beside, rot);
            placed++;
        }

        Diagnostics.Log($"Innangard[road]: gang mirror {Utils.GetPrefabName(go)} members={gang.Count} laid={placed}");
    }
}
