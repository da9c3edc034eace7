using System.Collections.Generic;
using UnityEngine;

namespace Innangard;

/// <summary>
/// Settlers keep the settlement standing: a piece that has worn below the
/// configured share of its health is picked up by a settler and mended,
/// together with the other worn pieces close to it.
///
/// Kept apart from the core so the repair rules read on their own: what
/// counts as worn, what stands in or over the water, what is not a
/// building at all, and which pieces have already been turned away.
/// </summary>
internal static class StructureRepair
{
    /// <summary>Reach around a piece within which dry footing is looked for.</summary>
    internal const float MendReach = 2.8f;

    /// <summary>How far from the chosen piece other worn pieces may stand and
    /// still join the same round.</summary>
    internal const float BuildingSpan = 8f;

    /// <summary>No round mends more than this many pieces.</summary>
    private const int MostPerRound = 32;

    /// <summary>How many answers each cache keeps; a cache that reaches this
    /// size is cleared before the next answer is stored.</summary>
    private const int MostRemembered = 8192;

    /// <summary>What the settings say: the share of a piece's health below
    /// which a settler comes to mend it.</summary>
    internal static float Threshold =>
        InnConfig.RepairBelowHealth is null ? 0.9f : InnConfig.RepairBelowHealth.Value;

    /// <summary>How much of its health a piece still has, read from its ZDO.</summary>
    internal static float Fraction(WearNTear wear)
    {
        ZNetView nview = wear != null ? wear.m_nview : null;
        // A piece with no valid network view or with no maximum health counts as whole (1), so it
        // never falls below the threshold; this also keeps the division below from dividing by
        // zero.
        if (wear == null || nview == null || !nview.IsValid() || wear.m_health <= 0f)
            return 1f;
        // The ZDO holds current health and falls back to the maximum when unset. For example, 300
        // left of 1000 gives 0.3. Values above the maximum are clamped to 1.
        return Mathf.Clamp01(nview.GetZDO().GetFloat(ZDOVars.s_health, wear.m_health) / wear.m_health);
    }

    /// <summary>
    /// May this settler mend the piece: it is active, inside this settlement,
    /// still standing, placed by a player, not part of a ship or cart, open
    /// to access, its nearest point is not submerged, its geometry is not
    /// below the water level, it has dry footing nearby, it has not been left
    /// to the player, and its crafting station is in range (or none is needed).
    /// </summary>
    internal static bool IsRepairable(SettlerController s, WearNTear wear)
    {
        if (wear == null || !wear.gameObject.activeInHierarchy) return false;
        if (!s.InSettlementArea(wear.transform.position)) return false;  // only this settlement's
        // A share of 0 means nothing is left standing to mend.
        if (wear.m_health <= 0f || Fraction(wear) <= 0f) return false;   // beyond mending
        Piece piece = wear.m_piece ?? wear.GetComponentInParent<Piece>();
        if (piece == null || !piece.IsPlacedByPlayer()) return false;    // not a building
        if (wear.GetComponentInParent<Ship>() != null
            || wear.GetComponentInParent<Vagon>() != null)
            return false;                                                // a vessel's own upkeep
        if (!PrivateArea.CheckAccess(piece.transform.position, 0f, false, false)) return false;
        // Measured at the surface point nearest the settler, so the part the settler would walk to
        // must be dry, not the piece's centre.
        if (WorkArea.Submerged(Point(wear, s.Position))) return false;
        // The centre of the piece's solid colliders lies below the water level.
        if (InTheWater(wear)) return false;
        if (!HasDryFooting(wear)
            || LeftToThePlayer.Contains(wear.gameObject.GetInstanceID())) return false;

        // With the no-workbench world key set, no station is needed; otherwise the piece's own
        // station must be within build range of it.
        bool noWorkbench = ZoneSystem.instance != null
            && ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoWorkbench);
        if (piece.m_craftingStation == null || noWorkbench) return true;
        return CraftingStation.HaveBuildStationInRange(piece.m_craftingStation.m_name, piece.transform.position);
    }

    /// <summary>
    /// The weakest repairable piece in the settlement below the threshold,
    /// nearer pieces winning ties; pieces set aside are skipped until their
    /// time runs out.
    /// </summary>
    internal static WearNTear Worst(SettlerController s)
    {
        WearNTear worst = null;
        float low = float.MaxValue;
        float mark = Threshold;
        foreach (WearNTear wear in SceneObjectCache.Get<WearNTear>(1f))
        {
            if (wear == null) continue;
            float fraction = Fraction(wear);
            if (fraction >= mark) continue;          // still sound
            // Expired entries stay in the table and simply stop matching; they go only when the
            // table is cleared at its size limit.
            if (RetryAfter.TryGetValue(wear.gameObject.GetInstanceID(), out float until)
                && Time.time < until) continue;      // could not reach it, for a while
            if (!IsRepairable(s, wear)) continue;
            if (wear.GetComponent<Innangard.Blueprints.PlanPiece>() != null) continue; // a blueprint hung for the builders to raise, not a wall to mend
            // Distance adds 0.00001 per metre, so 100 m weighs 0.001; it decides only between
            // near-equal shares. For example, 0.5 at 10 m gives 0.5001 and beats 0.5 at 20 m,
            // which gives 0.5002.
            float score = fraction + Vector3.Distance(s.Position, wear.transform.position) * 0.00001f;
            // On an exact tie the first piece seen is kept.
            if (score >= low) continue;
            low = score;
            worst = wear;
        }
        return worst;
    }

    /// <summary>
    /// The settler's hand this round: the chosen piece and the other worn,
    /// repairable pieces within <see cref="BuildingSpan"/> of it, at most
    /// <see cref="MostPerRound"/>, sorted weakest first. Returns the one
    /// nearest the settler.
    /// </summary>
    internal static WearNTear Building(SettlerController s, WearNTear worst, List<WearNTear> into)
    {
        into.Clear();
        if (worst == null) return null;
        // The chosen piece goes in first, so it is always in the hand and counts toward the limit.
        into.Add(worst);

        float mark = Threshold;
        Vector3 hit = worst.transform.position;
        foreach (WearNTear wear in SceneObjectCache.Get<WearNTear>(1f))
        {
            if (wear == worst) continue;
            if (wear == null) continue;
            // Once full, which other pieces got in depends on the cache's order, not on how worn
            // they are.
            if (into.Count >= MostPerRound) break;
            // Span is measured from the chosen piece, not from the settler.
            if (Vector3.Distance(wear.transform.position, hit) > BuildingSpan) continue;
            if (Fraction(wear) >= mark) continue;                       // still sound
            if (!IsRepairable(s, wear)) continue;
            if (wear.GetComponent<Innangard.Blueprints.PlanPiece>() != null) continue; // a blueprint hung for the builders to raise, not a wall to mend
            into.Add(wear);
        }

        WearNTear nearest = worst;
        float best = Vector3.Distance(s.Position, worst.transform.position);
        foreach (WearNTear wear in into)
        {
            float d = Vector3.Distance(s.Position, wear.transform.position);
            if (d >= best) continue;
            best = d;
            nearest = wear;
        }

        // Sorted only after the nearest piece is picked, so the returned piece need not be the
        // first in the list. Each comparison reads the ZDO again.
        into.Sort((a, b) => Fraction(a).CompareTo(Fraction(b)));
        return nearest;
    }

    /// <summary>Pieces that could not be mended just now, with the time
    /// after which the sweep looks at them again.</summary>
    private static readonly Dictionary<int, float> RetryAfter =
        new Dictionary<int, float>();

    /// <summary>Per piece, whether dry footing was found near it.</summary>
    private static readonly Dictionary<int, bool> DryFooting =
        new Dictionary<int, bool>();

    /// <summary>Pieces the settlers cannot reach without swimming, left to
    /// the player to mend.</summary>
    private static readonly HashSet<int> LeftToThePlayer =
        new HashSet<int>();

    /// <summary>Per piece, whether its geometry lies below the water level.</summary>
    private static readonly Dictionary<int, bool> Wet =
        new Dictionary<int, bool>();

    /// <summary>Leaves a piece the settlers cannot mend to the player, and
    /// says why once, on first hand-off.</summary>
    internal static void LeaveToThePlayer(GameObject target)
    {
        if (target == null) return;
        if (LeftToThePlayer.Add(target.GetInstanceID()))
            Diagnostics.Log("Innangard[build]: " + target.name
                + " cannot be reached without swimming; leaving it to the player");
    }

    /// <summary>Remembers that this piece could not be mended now, so the
    /// sweep passes it by for the given number of seconds.</summary>
    internal static void SetAside(GameObject target, float seconds)
    {
        if (target == null) return;
        // At the limit every set-aside is forgotten at once, and cleared pieces become eligible
        // again straight away.
        if (RetryAfter.Count >= MostRemembered) RetryAfter.Clear();
        RetryAfter[target.GetInstanceID()] = Time.time + seconds;
    }

    /// <summary>Whether the centre of a piece's solid colliders (or its
    /// position, when it has none) lies below the water level. Such pieces
    /// are the player's to mend. The answer is cached per piece.</summary>
    private static bool InTheWater(WearNTear wear)
    {
        ZoneSystem zones = ZoneSystem.instance;
        if (zones == null) return false;
        int id = wear.gameObject.GetInstanceID();
        if (Wet.TryGetValue(id, out bool seen)) return seen;
        // At the limit every cached answer is dropped, and the water check runs again for each
        // piece.
        if (Wet.Count >= MostRemembered) Wet.Clear();
        Bounds? joined = null;
        foreach (Collider collider in wear.GetComponentsInChildren<Collider>())
        {
            // Triggers are left out because they are not solid geometry.
            if (collider == null || collider.isTrigger) continue;
            // Bounds is a struct, and Nullable.Value returns a copy, so the grown copy has to be
            // written back.
            if (joined.HasValue)
            {
                Bounds grown = joined.Value;
                grown.Encapsulate(collider.bounds);
                joined = grown;
            }
            else
            {
                joined = collider.bounds;
            }
        }
        Vector3 place = joined.HasValue ? joined.Value.center : wear.transform.position;
        seen = place.y < zones.m_waterLevel;
        Wet[id] = seen;
        // Logged once per piece while its answer stays cached, and again after the cache is
        // cleared.
        if (seen)
            Diagnostics.Log("Innangard[build]: " + wear.gameObject.name
                + " sits in the water at " + place.y.ToString("0.0")
                + " against a water level of " + zones.m_waterLevel.ToString("0.0") + "; "
                + "it is the player's to mend");
        return seen;
    }

    /// <summary>Whether there is dry footing within <see cref="MendReach"/>
    /// of the piece. The answer is cached per piece.</summary>
    private static bool HasDryFooting(WearNTear wear)
    {
        int id = wear.gameObject.GetInstanceID();
        if (DryFooting.TryGetValue(id, out bool seen)) return seen;
        if (DryFooting.Count >= MostRemembered) DryFooting.Clear();
        seen = WorkArea.DryFootingNear(wear.transform.position, MendReach);
        DryFooting[id] = seen;
        return seen;
    }

    /// <summary>The point on the structure a settler goes to: the nearest
    /// surface point on any of its solid colliders, or its position when
    /// none is nearer.</summary>
    internal static Vector3 Point(WearNTear wear, Vector3 from)
    {
        Vector3 anchor = wear.transform.position;
        // Starting from the position means a collider surface wins only when it is strictly
        // nearer.
        float best = Vector3.Distance(from, anchor);
        foreach (Collider collider in wear.GetComponentsInChildren<Collider>())
        {
            if (collider == null || collider.isTrigger) continue;
            Vector3 surface = SettlerController.SurfacePoint(collider, from);
            float d = Vector3.Distance(from, surface);
            if (d >= best) continue;
            best = d;
            anchor = surface;
        }
        return anchor;
    }
}
