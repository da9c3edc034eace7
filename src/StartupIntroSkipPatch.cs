/*
 * When the skip-intro setting is on, the startup intro is replaced by a coroutine that only fires
 * the menu's FadeIn trigger. ClearOneShot blanks the one-shot test-world setting and saves the
 * config.
 */
using System.Collections;
using HarmonyLib;

namespace Innangard
{
    [HarmonyPatch(typeof(FejdStartup), "TryPlayIntroCinematic")]
    internal static class StartupIntroSkipPatch
    {
        [HarmonyPrefix]
        private static bool Prefix(FejdStartup __instance, ref IEnumerator __result)
        {
            if (InnConfig.SkipStartupIntro == null || !InnConfig.SkipStartupIntro.Value)
                return true;
            __result = Skip(__instance);
            // Returning false skips the original, so the caller runs Skip instead.
            return false;
        }

        private static IEnumerator Skip(FejdStartup startup)
        {
            startup.m_menuAnimator.SetTrigger("FadeIn");
            yield break;
        }

        internal static void ClearOneShot()
        {
            if (InnConfig.AutoLoadTestWorldOnce == null)
                return;
            InnConfig.AutoLoadTestWorldOnce.Value = string.Empty;
            InnangardPlugin.Instance?.Config?.Save();
        }
    }
}
