/*
 * Adjusts how damage flows to and from settler bodies through Harmony prefixes and a postfix. Hits
 * on a settler get the controller's equipped armour applied in ApplyDamage and a backstab bonus of
 * 1 in RPC_Damage. Hits by a settler are scaled by the configured resident damage multiplier in
 * Character.Damage. Blocks are reported to the controller, and when a settler strikes a networked
 * object that no peer owns, this peer claims ownership before the blow is handled.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using Debug = UnityEngine.Debug;

namespace Innangard
{
    [HarmonyPatch(typeof(Character), nameof(Character.ApplyDamage))]
    internal static class SettlerArmorPatches
    {
        /// <summary>
        /// Runs before ApplyDamage, so the settler's own armour reduces the hit first; with no
        /// controller the armour is 0 and the hit is only logged.
        /// </summary>
        private static void Prefix(Character __instance, HitData hit)
        {
            if (hit == null || !(__instance is SettlerBody))
            {
                return;
            }

            var controller = __instance.GetComponent<SettlerController>();
            float ours = controller != null ? controller.EquippedArmor : 0f;


            float before = hit.GetTotalDamage();
            if (ours > 0f)
            {
                hit.ApplyArmor(ours);
            }

            Diagnostics.Log(
                $"Innangard[hit]: {__instance.name} {before:0.0} -> {hit.GetTotalDamage():0.0} "
                + $"(ours {ours:0}, "
                + $"vanilla {__instance.GetBodyArmor():0}, "
                + $"blocking {__instance.IsBlocking()})");
        }
    }

    [HarmonyPatch(typeof(Character), nameof(Character.RPC_Damage))]
    internal static class SettlerNoBackstabPatch
    {
        private static void Prefix(Character __instance, HitData hit)
        {
            if (hit != null && __instance is SettlerBody)
            {
                // A backstab bonus of 1 leaves a hit from behind at its normal damage.
                hit.m_backstabBonus = 1f;
            }
        }
    }

    [HarmonyPatch(typeof(Character), nameof(Character.Damage))]
    internal static class SettlerDamageScalePatch
    {
        private static void Prefix(Character __instance, HitData hit)
        {
            if (hit == null || __instance == null)
            {
                return;
            }

            if (!(hit.GetAttacker() is SettlerBody attacker))
            {
                return;
            }

            // A missing config entry counts as 1, and values within 0.001 of 1 skip the modify; a
            // setting of 1.5 multiplies every damage type of the hit by 1.5.
            float scale = InnConfig.ResidentDamageMultiplier != null
                ? InnConfig.ResidentDamageMultiplier.Value
                : 1f;
            if (Mathf.Abs(scale - 1f) > 0.001f)
            {
                hit.m_damage.Modify(scale);
            }

            if (Diagnostics.Enabled)
            {
                Diagnostics.Log(
                    $"Innangard[hit]: {attacker.name} (level {attacker.GetLevel()}) deals {hit.GetTotalDamage():0.0} "
                    + $"to {__instance.name} (config x{scale:0.##})");
            }
        }
    }

    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.BlockAttack))]
    internal static class SettlerBlockPatches
    {
        /// <summary>
        /// Runs after BlockAttack returns, whatever its result; ?. skips settler bodies without a
        /// controller.
        /// </summary>
        private static void Postfix(Humanoid __instance)
        {
            if (__instance is not SettlerBody)
            {
                return;
            }

            __instance.GetComponent<SettlerController>()?.NoteBlockedHit();
        }
    }

    [HarmonyPatch]
    internal static class SettlerBlowLandsPatch
    {
        /// <summary>
        /// Static, so the five-second log throttle is shared by every struck object and every
        /// settler.
        /// </summary>
        private static float _nextLine;

        /// <summary>
        /// Harmony patches each method yielded here; AccessTools.Method returns null when a type
        /// has no Damage(HitData), and such types are skipped.
        /// </summary>
        static IEnumerable<MethodBase> TargetMethods()
        {
            var damaged = new[]
            {
                typeof(Character), typeof(TreeBase), typeof(TreeLog), typeof(Destructible),
                typeof(MineRock5), typeof(MineRock)
            };
            foreach (Type t in damaged)
            {
                MethodInfo damage = AccessTools.Method(t, "Damage", new[] { typeof(HitData) });
                if (damage != null)
                {
                    yield return damage;
                }
            }
        }

        /// <summary>
        /// Acts only on settler blows against non-settler targets; a target without a valid view,
        /// one this peer already owns, or one owned elsewhere is left alone, so ownership is
        /// claimed only for objects with no owner at all.
        /// </summary>
        private static void Prefix(object __instance, HitData hit)
        {
            if (hit == null || __instance == null || !(hit.GetAttacker() is SettlerBody attacker)
                || __instance is SettlerBody)
            {
                return;
            }

            var view = (__instance as Component)?.GetComponent<ZNetView>();
            if (view == null || !view.IsValid() || view.IsOwner())
            {
                return;
            }

            ZDO zdo = view.GetZDO();
            if (zdo == null || zdo.HasOwner())
            {
                return;
            }

            // Claimed inside the prefix, before the patched Damage method body runs.
            view.ClaimOwnership();

            if (Diagnostics.Enabled && Time.time >= _nextLine)
            {
                _nextLine = Time.time + 5f;
                SettlerController controller = attacker.GetComponent<SettlerController>();
                Diagnostics.Log("Innangard[net]: " + (controller?.PanelName ?? attacker.name) + " struck "
                                + ((__instance as Component)?.name ?? __instance.GetType().Name) + ", which nobody "
                                + "owned; took it so the blow lands");
            }
        }
    }
}
