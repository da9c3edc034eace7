using HarmonyLib;

namespace Innangard
{
    /// <summary>
    /// Skipping to morning hands the world forward by a whole night, so the settlers are
    /// told that a night was skipped.
    /// </summary>
    [HarmonyPatch(typeof(EnvMan), nameof(EnvMan.SkipToMorning))]
    internal static class PlayerSleepSkipPatch
    {
        [HarmonyPostfix]
        private static void Postfix()
        {
            // SkipToMorning and SleepStart both credit a night, so when both run in one sleep,
            // CreditSkippedNight is called twice.
            SettlerController.CreditSkippedNight();
        }
    }

    /// <summary>
    /// The start of sleep credits the skipped night too, for the cases in which
    /// SkipToMorning is not reached.
    /// </summary>
    [HarmonyPatch(typeof(Game), nameof(Game.SleepStart))]
    internal static class PlayerSleepStartPatch
    {
        [HarmonyPostfix]
        private static void Postfix()
        {
            SettlerController.CreditSkippedNight();
        }
    }
}
