using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace Innangard;

/// <summary>
/// Tameable animals and settlers leave each other alone on a settlement's
/// ground: a settler does not pick a tameable animal near its home as an
/// enemy, and a tameable animal standing within a settlement does not pick
/// a settler (<see cref="SettlerBody" />) as one.
/// </summary>
internal static class TamingSanctuary
{
    /// <summary>Distance from the settlement centre within which an animal
    /// always counts as inside.</summary>
    private const float CoreRadius = 24f;

    /// <summary>Whether the candidate is a tameable kind standing within
    /// <see cref="CoreRadius"/> of the settlement centre or inside its
    /// footprint.</summary>
    internal static bool ProtectedAt(Character candidate, Vector3 home)
    {
        if (!IsTameableKind(candidate)) return false;

        Vector3 position = candidate.transform.position;
        // Distance ignores height, so an animal above or below the centre still counts when it
        // stands within 24 m across the ground.
        if (Utils.DistanceXZ(position, home) <= CoreRadius) return true;
        // When the footprint cannot be read, only the core radius protects.
        return SettlementFootprint.TryContains(home, position, out bool inside) && inside;
    }

    /// <summary>Per prefab hash, whether that prefab carries a
    /// <see cref="Tameable"/>.</summary>
    private static readonly Dictionary<int, bool>
        TameableKind = new Dictionary<int, bool>();

    internal static bool IsTameableKind(Character candidate)
    {
        if (candidate == null) return false;
        ZNetView nview = candidate.m_nview;
        ZDO zdo = nview != null && nview.IsValid() ? nview.GetZDO() : null;
        // The prefab is the whole answer, and every instance of it shares the
        // hash — so the question is asked once per run of the game and read
        // as a bool after that. The component probe is the fallback for
        // anything without a ZDO to ask.
        if (zdo == null) return candidate.GetComponent<Tameable>() != null;
        // Keyed by prefab hash and never cleared, so the first answer for a prefab holds for the
        // rest of the run.
        int prefab = zdo.GetPrefab();
        if (!TameableKind.TryGetValue(prefab, out bool kind))
            TameableKind[prefab] = kind = candidate.GetComponent<Tameable>() != null;
        return kind;
    }

    /// <summary>Clears the target a search picked when the settler is the
    /// seeker and the target is protected near the settler's home, or when a
    /// tameable animal inside the nearest settlement picked a settler.</summary>
    [HarmonyPatch(typeof(BaseAI), nameof(BaseAI.FindEnemy))]
    private static class FindEnemyPatch
    {
        private static void Postfix(BaseAI __instance, ref Character __result)
        {
            if (__result == null || __instance == null) return;
            SettlerController owner = __instance.GetComponent<SettlerController>();
            if (owner != null)
            {
                // A settler does not pick a tameable animal on its own
                // settlement's ground.
                if (ProtectedAt(__result, owner.HomePosition)) __result = null;
                // A settler seeker stops here, so the rule below for tameable seekers never
                // applies to settlers.
                return;
            }

            if (__result is not SettlerBody) return;
            Character seeker = __instance.GetComponent<Character>();
            if (seeker == null || !IsTameableKind(seeker)) return;
            // Protection is judged against the settlement nearest the animal, not against any
            // settler's home.
            Frithstone nearby = Frithstone.NearestTo(seeker.transform.position, 0L);
            if (nearby != null && ProtectedAt(seeker, nearby.transform.position))
                __result = null;
        }
    }
}
