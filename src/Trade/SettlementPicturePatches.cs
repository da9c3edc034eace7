/*
 * Uses Harmony postfixes to register SettlementPicture after Game.Start runs and to tick it from
 * Player.Update for the local player.
 */
using HarmonyLib;

namespace Innangard.Trade;

// ───────────────────────────── WIRING ─────────────────────────────

[HarmonyPatch(typeof(Game), "Start")]
internal static class SettlementPictureRpcPatch
{
    [HarmonyPostfix]
    private static void Postfix() { SettlementPicture.Register(); }
}

[HarmonyPatch(typeof(Player), "Update")]
internal static class SettlementPictureTickPatch
{
    [HarmonyPostfix]
    private static void Postfix(Player __instance)
    {
        // Update runs for every Player object, so this check keeps the tick to the local player
        // alone.
        if (__instance != null && __instance == Player.m_localPlayer)
            SettlementPicture.Tick(__instance);
    }
}
