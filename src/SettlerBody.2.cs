/*
 * Body of a settler that takes its hover name, hover text and random skill factor from the
 * SettlerController on the same object, falling back to the base Humanoid when there is none. A
 * Harmony prefix on Attack.Start also sets its ninth argument to 1 for bow-draw attacks by a
 * settler this peer owns.
 */
using HarmonyLib;
using UnityEngine;

namespace Innangard
{
  internal sealed class SettlerBody : Humanoid
  {
    private const float NewcomerSkill = 0.25f;

    private SettlerController _resident;

    /// <summary>
    /// Looked up on first use and cached; while no controller is found it is looked up again on
    /// each access.
    /// </summary>
    private SettlerController Resident
    {
      get
      {
        if (_resident == null)
          _resident = GetComponent<SettlerController>();
        return _resident;
      }
    }

    public override string GetHoverName()
    {
      SettlerController resident = Resident;
      return resident != null ? resident.HoverName() : base.GetHoverName();
    }

    public override string GetHoverText()
    {
      SettlerController resident = Resident;
      return resident != null ? resident.HoverText() : base.GetHoverText();
    }

    public override float GetRandomSkillFactor(Skills.SkillType skill)
    {
      SettlerController resident = Resident;
      if (resident == null)
        return base.GetRandomSkillFactor(skill);

      // CombatLevel is clamped to 0..100 and scaled to 0..1, then lifted so a newcomer starts at
      // 25%. Example: level 0 gives centre 0.4 + 0.6 × 0.25 = 0.55, so a factor between 0.40 and
      // 0.70; level 100 gives centre 1 and 0.85 to 1.0.
      float level = Mathf.Clamp01(resident.CombatLevel / 100f);
      float centre = Mathf.Lerp(0.4f, 1f, Mathf.Lerp(NewcomerSkill, 1f, level));
      float low = Mathf.Clamp01(centre - 0.15f);
      float high = Mathf.Clamp01(centre + 0.15f);
      return Mathf.Lerp(low, high, Random.value);
    }

    [HarmonyPatch(typeof(Attack), "Start")]
    private static class FullDrawPatch
    {
      [HarmonyPrefix]
      private static void Prefix(Attack __instance, Humanoid __0, ref float __8)
      {
        if (!__instance.m_bowDraw || !(__0 is SettlerBody))
          return;

        ZNetView view = __0.m_nview;
        // Only the owning peer changes the value, so one machine decides the draw.
        if (view != null && view.IsValid() && view.IsOwner())
          __8 = 1f;
      }
    }
  }
}
