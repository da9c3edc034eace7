using HarmonyLib;
using Innangard.Blueprints;
using UnityEngine;

namespace Innangard;

/// <summary>
/// Says, once per change, when the game refused the piece being held - and
/// what the placement ray hit under it.
///
/// <para>The ray is cast again from the camera through the same mask the game
/// uses for placement.</para>
/// </summary>
[HarmonyPatch(typeof(Player), nameof(Player.UpdatePlacementGhost))]
internal static class PlacementDiagnostics
{
    /// <summary>
    /// Fixed length of the recast ray. A miss is reported with this figure.
    /// </summary>
    private const float RayLength = 50f;

    /// <summary>
    /// The last line logged. It is cleared when nothing is refused, so the same refusal is said
    /// again later.
    /// </summary>
    private static string _lastSaid;

    // Only changes are logged, and only with the verbose log on.
    [HarmonyPostfix]
    private static void Postfix(Player __instance)
    {
        // The postfix runs on every ghost update, so the message is built only with the verbose
        // log on and only for the local player.
        if (!Diagnostics.Enabled || __instance == null || __instance != Player.m_localPlayer)
        {
            return;
        }
        // No ghost: nothing is being placed.
        if (__instance.m_placementGhost == null)
        {
            _lastSaid = null;
            return;
        }

        if (__instance.m_placementStatus == Player.PlacementStatus.Valid)
        {
            _lastSaid = null;
            return;
        }

        string what = Utils.GetPrefabName(__instance.m_placementGhost);
        // The distance in the message is to a tenth of a meter, so moving the camera that much
        // makes a new line.
        string said = "Innangard[placement]: " + what + " refused - " + __instance.m_placementStatus + ", " + WhatTheRayHit(__instance);
        if (said == _lastSaid)
        {
            return;
        }

        _lastSaid = said;
        Jotunn.Logger.LogInfo(said);
    }

    /// <summary>
    /// What the placement ray finds: a piece, terrain or neither, whether it has
    /// a rigidbody or is a trigger, and how far out it was hit.
    /// </summary>
    private static string WhatTheRayHit(Player player)
    {
        GameCamera camera = GameCamera.instance;
        if (camera == null)
        {
            return "no camera to cast from";
        }

        Transform cam = camera.transform;
        if (!Physics.Raycast(cam.position, cam.forward, out RaycastHit hit, RayLength, player.m_placeRayMask))
        {
            return "the ray hit nothing within " + RayLength + "m";
        }

        Collider collider = hit.collider;
        if (collider == null)
        {
            return "the ray hit something with no collider";
        }

        string held = collider.GetComponentInParent<Piece>() != null
            ? "piece " + Utils.GetPrefabName(collider.GetComponentInParent<Piece>().gameObject)
            : collider.GetComponent<Heightmap>() != null
                ? "terrain"
                : "neither a piece nor terrain";

        string body = collider.attachedRigidbody != null ? ", has a rigidbody - PieceRayTest refuses those" : string.Empty;
        string trigger = collider.isTrigger ? ", is a trigger" : string.Empty;

        return "ray hit " + collider.name + " [" + LayerMask.LayerToName(collider.gameObject.layer) + "] = "
            + held + body + trigger + ", " + string.Format("{0:0.0}m out", Vector3.Distance(cam.position, hit.point));
    }
}

/// <summary>
/// Logs, with the verbose log on, the stack of whatever destroys a planned
/// piece that was not accounted for.
/// </summary>
[HarmonyPatch(typeof(ZNetScene), nameof(ZNetScene.Destroy))]
internal static class PlanPieceDestroyPatch
{
    [HarmonyPrefix]
    private static void Prefix(GameObject go)
    {
        // A prefix runs before the destroy, while the object and its position still exist.
        if (!Diagnostics.Enabled || go == null)
        {
            return;
        }

        var plan = go.GetComponent<PlanPiece>();
        if (plan == null || plan.AccountedFor)
        {
            return;
        }

        Diagnostics.Log("Innangard[plan]: a planned piece is being destroyed at " + go.transform.position + " by:"
            + System.Environment.NewLine + System.Environment.StackTrace);
    }
}

/// <summary>
/// Marks a plan done when a piece of the planned prefab is raised at the
/// plan's spot, however it was raised.
///
/// The raised piece's position is checked against each plan of the same
/// prefab; "the same spot" is within four tenths of a meter.
/// </summary>
[HarmonyPatch(typeof(Piece), nameof(Piece.Awake))]
internal static class PlanPieceFulfilledPatch
{
    private const float SamePlace = 0.4f;

    [HarmonyPostfix]
    private static void Postfix(Piece __instance)
    {
        // Awake runs for every piece, so with no plans at all this returns at once.
        if (PlanPiece.Instances.Count == 0)
        {
            return;
        }

        // The raised piece's own prefab and spot. Every plan of that prefab is
        // checked, since the same prefab may be planned more than once.
        ZDO zdo = __instance != null && __instance.m_nview != null ? __instance.m_nview.GetZDO() : null;
        // Without a network view or a ZDO there is no prefab to match.
        if (zdo == null)
        {
            return;
        }

        System.Collections.Generic.List<PlanPiece> same = PlanPiece.PlannedAs(zdo.GetPrefab());
        if (same == null || same.Count == 0)
        {
            return;
        }

        Vector3 at = __instance.transform.position;
        // Iterated over a copy, since removing a plan changes the list.
        foreach (PlanPiece plan in new System.Collections.Generic.List<PlanPiece>(same))
        {
            // Straight-line distance: a piece 0.3 m off fulfils the plan, 0.5 m off does not.
            // There is no break, so one piece completes every plan of its prefab within that
            // distance.
            if (plan != null && plan.Valid && Vector3.Distance(plan.transform.position, at) <= SamePlace)
            {
                // Read before Remove, so the site is still known once the plan is gone.
                ZDOID site = plan.SiteId;
                plan.Remove();
                // The site finishes once its last plan is done.
                SiteStake.Find(site)?.FinishIfDone(Player.m_localPlayer);
            }
        }
    }
}

/// <summary>
/// Removing with the hammer: the ray's hits are walked nearest first, skipping
/// the ghost. A site stake cancels its site, a plan is withdrawn, and a solid
/// piece with a plan standing inside it lets that plan be withdrawn instead.
/// Anything else is left to the game.
/// </summary>
[HarmonyPatch(typeof(Player), nameof(Player.RemovePiece))]
internal static class PlanPieceRemovePatch
{
    /// <summary>The engine's remove ray mask.</summary>
    private static readonly AccessTools.FieldRef<Player, int> RemoveRayMask =
        AccessTools.FieldRefAccess<Player, int>("m_removeRayMask");

    private const float InsideMargin = 0.1f;

    [HarmonyPrefix]
    private static bool Prefix(Player __instance, ref bool __result)
    {
        // Returning false skips the game's RemovePiece and hands back __result. Returning true
        // leaves the removal to the game.
        if (__instance == null || __instance != Player.m_localPlayer || GameCamera.instance == null)
        {
            return true;
        }

        Transform cam = GameCamera.instance.transform;
        // Reach is measured from the eye, though the ray starts at the camera.
        Vector3 from = __instance.m_eye != null ? __instance.m_eye.position : cam.position;
        float reach = __instance.m_maxPlaceDistance;

        // Every hit along the ray, nearest first.
        RaycastHit[] hits = Physics.RaycastAll(new Ray(cam.position, cam.forward), 50f, RemoveRayMask.Invoke(__instance));
        // RaycastAll returns hits in no set order.
        System.Array.Sort(hits, (a, b) => a.distance.CompareTo(b.distance));

        int ghost = LayerMask.NameToLayer("ghost");
        Transform preview = __instance.m_placementGhost != null ? __instance.m_placementGhost.transform : null;
        for (var i = 0; i < hits.Length; i++)
        {
            RaycastHit hit = hits[i];
            if (hit.collider == null || hit.collider.gameObject.layer == ghost)
            {
                continue;
            }

            // The ghost's own parts are skipped even when they are not on the ghost layer.
            if (preview != null && hit.collider.transform.IsChildOf(preview))
            {
                continue;
            }

            // Hits are sorted, so once one is out of reach all later ones are too.
            if (Vector3.Distance(hit.point, from) >= reach)
            {
                return true; // as far as the hammer reaches
            }

            SiteStake stake = hit.collider.GetComponentInParent<SiteStake>();
            if (stake != null && stake.Valid)
            {
                if (!SiteStake.PlayerMayRemove(__instance, stake.transform.position))
                {
                    // A refusal consumes the click, so the game removes nothing behind the stake
                    // either.
                    __result = false;
                    return false;
                }

                stake.Cancel();
                __instance.Message(MessageHud.MessageType.Center, Localization.instance.Localize("$inn_site_cancelled"));
                __result = true;
                return false;
            }

            PlanPiece plan = hit.collider.GetComponentInParent<PlanPiece>();
            if (plan != null)
            {
                // A plan that is no longer valid is passed over, and the search goes on behind it.
                if (!plan.Valid)
                {
                    continue;
                }

                if (!SiteStake.PlayerMayRemove(__instance, plan.transform.position))
                {
                    __result = false;
                    return false;
                }

                Withdraw(plan, __instance);
                __result = true;
                return false;
            }

            // Triggers are skipped only after the stake and plan checks, so a trigger belonging to
            // either still counts.
            if (hit.collider.isTrigger)
            {
                continue;
            }

            // A solid with no plan of its own: a plan standing inside it, further
            // along the ray, is the one taken out.
            if (hit.collider.GetComponentInParent<Piece>() == null)
            {
                return true;
            }

            PlanPiece under = GhostInside(hits, i, hit.collider, from, reach);
            if (under == null)
            {
                return true;
            }

            if (!SiteStake.PlayerMayRemove(__instance, under.transform.position))
            {
                __result = false;
                return false;
            }

            // Only this plan goes, unlike a direct hit on a plan, which goes through Withdraw.
            under.Remove();

            Diagnostics.Log("Innangard[plan]: a player took out the planned " + (under.Target?.name ?? "?") + " standing inside "
                + (hit.collider.GetComponentInParent<Piece>()?.name ?? "a piece") + "; the rest of its plan stays");

            __instance.Message(MessageHud.MessageType.TopLeft, Localization.instance.Localize("$inn_site_cancelled"));
            __result = true;
            return false;
        }

        return true;
    }

    /// <summary>The nearest valid plan further along the ray, as long as the
    /// ray is still inside the solid's shape and within reach.</summary>
    private static PlanPiece GhostInside(RaycastHit[] hits, int first, Collider solid, Vector3 from, float reach)
    {
        for (var j = first + 1; j < hits.Length; j++)
        {
            RaycastHit hit = hits[j];
            if (hit.collider == null)
            {
                continue;
            }

            // The first hit outside the solid or out of reach ends the search. Hits inside it that
            // are not plans are passed over.
            if (Vector3.Distance(hit.point, from) >= reach || !InsideShape(solid, hit.point))
            {
                return null;
            }

            var plan = hit.collider.GetComponentInParent<PlanPiece>();
            if (plan != null && plan.Valid)
            {
                return plan;
            }
        }

        return null;
    }

    /// <summary>
    /// Whether a point is within the collider's geometry. A concave mesh
    /// collider is tested against its mesh bounds, expanded by a margin;
    /// anything else by the distance to its closest point.
    /// </summary>
    private static bool InsideShape(Collider solid, Vector3 point)
    {
        // Collider.ClosestPoint does not support concave mesh colliders, hence the bounds test.
        if (solid is MeshCollider mesh && !mesh.convex)
        {
            if (mesh.sharedMesh == null)
            {
                return false;
            }

            // Mesh bounds are in the collider's local space, hence InverseTransformPoint.
            Bounds bounds = mesh.sharedMesh.bounds;
            // Expand grows the total size, so twice the margin adds 0.1 m on each side: a 4 m box
            // becomes 4.2 m.
            bounds.Expand(InsideMargin * 2f);
            return bounds.Contains(solid.transform.InverseTransformPoint(point));
        }

        // ClosestPoint returns the point itself when it lies inside, so a point inside or within
        // 0.1 m passes. It is compared squared, against 0.01.
        return (solid.ClosestPoint(point) - point).sqrMagnitude <= InsideMargin * InsideMargin;
    }

    /// <summary>
    /// What a player's removal does to the plan it hit: a repair site loses
    /// only that repair, any other site is cancelled whole, and a plan without
    /// a site takes the rest of its building with it.
    /// </summary>
    private static void Withdraw(PlanPiece plan, Player player)
    {
        SiteStake stake = SiteStake.Of(plan);
        if (stake != null && stake.IsRepairs)
        {
            plan.Remove();
            // Ghosts() is counted after Remove, so the withdrawn plan is not among them.
            Diagnostics.Log("Innangard[rebuild]: a player withdrew the planned repair " + (plan.Target?.name ?? "?") + "; "
                + stake.Ghosts().Count + " other repair(s) stay planned");
            stake.FinishIfDone(null);
            if (player != null)
            {
                player.Message(MessageHud.MessageType.TopLeft, Localization.instance.Localize("$inn_site_cancelled"));
            }

            return;
        }

        if (stake != null)
        {
            stake.Cancel();
        }
        // Without a site: every plan of the same building is removed together.
        else
        {
            long key = plan.SiteKey;
            // A key of 0 means none. Then KeylessBuilding decides which plans belong together.
            System.Collections.Generic.List<PlanPiece> together = key != 0
                ? PlanPiece.Instances.FindAll(other => other != null && other.Valid && other.SiteKey == key)
                : BuildSite.KeylessBuilding(plan);
            foreach (PlanPiece one in together)
            {
                if (one != null && one.Valid)
                {
                    one.Remove();
                }
            }

            // The hit plan goes too, in case it was not in the set found.
            if (plan.Valid)
            {
                plan.Remove();
            }
        }

        if (player != null)
        {
            player.Message(MessageHud.MessageType.Center, Localization.instance.Localize("$inn_site_cancelled"));
        }
    }
}
