/*
 * Harmony patches that adjust combat for settlers. Damage taken by a settler first has the
 * controller's equipped armour applied and is logged before and after. Each BlockAttack call on a
 * settler notifies its controller. When a settler strikes a character, tree, log, destructible or
 * rock that has a network object nobody owns, this peer claims ownership before the damage runs.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace Innangard
{
  [HarmonyPatch(typeof(Character), "ApplyDamage")]
  internal static class SettlerArmorPatches
  {
    private static void Prefix(Character __instance, HitData hit)
    {
      if (hit == null || !(__instance is SettlerBody))
        return;

      SettlerController controller = __instance.GetComponent<SettlerController>();
      // A missing controller counts as zero armour, which leaves the hit untouched.
      float armor = controller != null ? controller.EquippedArmor : 0f;
      float before = hit.GetTotalDamage();
      if (armor > 0f)
        hit.ApplyArmor(armor);

      Diagnostics.Log(string.Format("Innangard[hit]: {0} {1:0.0} -> ", __instance.name, before)
        + string.Format("{0:0.0} (ours {1:0}, ", hit.GetTotalDamage(), armor)
        + string.Format("vanilla {0:0}, ", __instance.GetBodyArmor())
        + string.Format("blocking {0})", __instance.IsBlocking()));
    }
  }

  [HarmonyPatch(typeof(Humanoid), "BlockAttack")]
  internal static class SettlerBlockPatches
  {
    /// <summary>
    /// Runs after every BlockAttack call on a settler without looking at its result.
    /// </summary>
    private static void Postfix(Humanoid __instance)
    {
      if (!(__instance is SettlerBody))
        return;

      SettlerController controller = __instance.GetComponent<SettlerController>();
      if (controller != null)
        controller.NoteBlockedHit();
    }
  }

  [HarmonyPatch]
  internal static class SettlerBlowLandsPatch
  {
    private static float _nextLine;

    /// <summary>
    /// Patches Damage(HitData) on each listed type that declares it; types without one are skipped.
    /// </summary>
    private static IEnumerable<MethodBase> TargetMethods()
    {
      Type[] targets = new Type[] { typeof(Character), typeof(TreeBase), typeof(TreeLog), typeof(Destructible), typeof(MineRock5), typeof(MineRock) };
      foreach (Type target in targets)
      {
        MethodInfo damage = AccessTools.Method(target, "Damage", new Type[] { typeof(HitData) });
        if (damage != null)
          yield return damage;
      }
    }

    private static void Prefix(object __instance, HitData hit)
    {
      // Settler-on-settler hits are left alone, as are hits with no settler attacker below.
      if (hit == null || __instance == null || __instance is SettlerBody)
        return;

      SettlerBody attacker = hit.GetAttacker() as SettlerBody;
      if ((object)attacker == null)
        return;

      Component component = __instance as Component;
      ZNetView view = component != null ? component.GetComponent<ZNetView>() : null;
      // Nothing to do when there is no valid network view or this peer already owns it.
      if (view == null || !view.IsValid() || view.IsOwner())
        return;

      ZDO zdo = view.GetZDO();
      // Ownership is claimed only when the object has no owner at all, never taken from another
      // peer.
      if (zdo == null || zdo.HasOwner())
        return;

      view.ClaimOwnership();

      // The log is throttled to one line every 5 s, shared by all settlers since the timer is
      // static.
      if (Diagnostics.Enabled && Time.time >= _nextLine)
      {
        _nextLine = Time.time + 5f;
        SettlerController controller = attacker.GetComponent<SettlerController>();
        string striker = controller != null ? controller.PanelName : attacker.name;
        string struck = component != null ? component.name : __instance.GetType().Name;
        Diagnostics.Log("Innangard[net]: " + striker + " struck " + struck + ", which nobody owned; took it so the blow lands");
      }
    }
  }
}
