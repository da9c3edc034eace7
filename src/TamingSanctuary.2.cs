using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

// <summary>
// Keeps tameable animals and settlers from fighting each other on settlement ground.
// </summary>
namespace Innangard
{
    internal static class TamingSanctuary
    {
        private static readonly Dictionary<int, bool> TameableKind = new Dictionary<int, bool>();
        private const float CoreRadius = 24f;

        // <summary>
        // Whether a character carries a <see cref="Tameable"/> at all,
        // cached per prefab so the component lookup is made once for each kind.
        // </summary>
        internal static bool IsTameableKind(Character candidate)
        {
            if (candidate == null)
            {
                return false;
            }
            // Without a valid network object there is no prefab id to key on, so the component is
            // looked up every time and not cached.
            ZNetView view = candidate.m_nview;
            ZDO zdo = view != null && view.IsValid() ? view.GetZDO() : null;
            if (zdo == null)
            {
                return candidate.GetComponent<Tameable>() != null;
            }
            int prefab = zdo.GetPrefab();
            if (!TameableKind.TryGetValue(prefab, out bool tameable))
            {
                tameable = candidate.GetComponent<Tameable>() != null;
                TameableKind[prefab] = tameable;
            }
            return tameable;
        }
        internal static bool ProtectedAt(Character candidate, Vector3 home)
        {
            if (!IsTameableKind(candidate))
            {
                return false;
            }
            Vector3 position = candidate.transform.position;
            // Within the core radius of home an animal is protected even where the settlement
            // footprint cannot be tested.
            if (Utils.DistanceXZ(position, home) <= CoreRadius || SettlementFootprint.TryContains(home, position, out bool within) && within)
            {
                return true;
            }
            return false;
        }
        // <summary>
        // Clears the target a creature has found when the two should leave each other alone.
        // </summary>
        // <remarks>
        // <para>
        // A settler drops a tameable animal that stands within its own settlement.
        // </para>
        // <para>
        // A tameable animal drops a settler when the animal stands within the ground of
        // the nearest Frithstone.
        // </para>
        // </remarks>
        [HarmonyPatch(typeof(BaseAI), nameof(BaseAI.FindEnemy))]
        private static class FindEnemyPatch
        {
            private static void Postfix(BaseAI __instance, ref Character __result)
            {
                if (__result == null || __instance == null)
                {
                    return;
                }
                SettlerController settler = __instance.GetComponent<SettlerController>();
                if (settler != null)
                {
                    // A settler checks against its own home, not the nearest Frithstone.
                    if (ProtectedAt(__result, settler.HomePosition))
                    {
                        __result = null;
                    }
                    return;
                }
                // Only a target that is a settler is dropped; an animal keeps any other target it
                // found.
                if (!(__result is SettlerBody))
                {
                    return;
                }
                Character animal = __instance.GetComponent<Character>();
                if (animal == null || !IsTameableKind(animal))
                {
                    return;
                }
                // Only the nearest Frithstone is checked, so an animal inside a farther
                // settlement's ground but nearer another stone is not spared.
                Frithstone stone = Frithstone.NearestTo(animal.transform.position, 0);
                if (stone != null && ProtectedAt(animal, stone.transform.position))
                {
                    __result = null;
                }
            }
        }
    }
}
