/*
 * After Game's Start method runs, this Harmony postfix calls SharedRoads.Register.
 */
using HarmonyLib;

namespace Innangard.Trade
{
    [HarmonyPatch(typeof(Game), "Start")]
    internal static class SharedRoadsRpcPatch
    {
        [HarmonyPostfix]
        static void Postfix()
        {
            SharedRoads.Register();
        }
    }
}
