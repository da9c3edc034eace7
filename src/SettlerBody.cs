/*
 * Gives settlers a Humanoid body that defers hover name and text to the SettlerController on the
 * same GameObject and draws its random skill factor from that controller's combat level. Without a
 * controller, each override falls back to the base Humanoid behaviour. A nested Harmony prefix on
 * Attack.Start sets a float argument to 1 for bow-draw attacks made by a settler body whose view
 * this peer owns.
 */
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace Innangard
{
    internal sealed class SettlerBody : Humanoid
    {
        private SettlerController _resident;

        /// <summary>
        /// Looks the controller up once and caches it; Unity's == treats a destroyed component as
        /// null, so a destroyed cache triggers a fresh lookup.
        /// </summary>
        private SettlerController Resident =>
            _resident != null ? _resident : _resident = GetComponent<SettlerController>();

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

        private const float NewcomerSkill = 0.25f;


        /// <summary>
        /// Combat level 0..100 maps to a centre between 0.55 and 1, and the result is drawn within
        /// ±0.15 of that centre, clamped to 0..1. Example: level 0 gives skilled 0.25, centre 0.55
        /// and range 0.40–0.70; level 100 gives centre 1 and range 0.85–1.
        /// </summary>
        public override float GetRandomSkillFactor(Skills.SkillType skill)
        {
            SettlerController resident = Resident;
            if (resident == null)
            {
                return base.GetRandomSkillFactor(skill);
            }

            float skilled = Mathf.Lerp(NewcomerSkill, 1f, Mathf.Clamp01(resident.CombatLevel / 100f));
            float skillFactor = Mathf.Lerp(0.4f, 1f, skilled);

            float lower = Mathf.Clamp01(skillFactor - 0.15f);
            float upper = Mathf.Clamp01(skillFactor + 0.15f);
            return Mathf.Lerp(lower, upper, Random.value);
        }


        [HarmonyPatch(typeof(Attack), nameof(Attack.Start))]
        private static class FullDrawPatch
        {
            [HarmonyPrefix]
            private static void Prefix(Attack __instance, Humanoid __0, ref float __8)
            {
                if (!__instance.m_bowDraw || !(__0 is SettlerBody))
                {
                    return;
                }

                ZNetView view = __0.m_nview;
                if (view != null && view.IsValid() && view.IsOwner())
                {
                    __8 = 1f;
                }
            }
        }
    }
}
