using HarmonyLib;

namespace Innangard
{
    /// <summary>
    /// When a living player is struck, report the attacker so the settlers following that
    /// player can respond.
    /// </summary>
    [HarmonyPatch(typeof(Character), nameof(Character.Damage))]
    internal static class PlayerDamagedDefensePatch
    {
        private static void Postfix(Character __instance, HitData hit)
        {
            // Dead victims are skipped; the attacker may be null, which is passed through as it
            // is.
            if (__instance is Player victim && hit != null && !victim.IsDead())
            {
                SettlerController.ReportFollowedPlayerAttacked(victim, hit.GetAttacker());
            }
        }
    }
}
