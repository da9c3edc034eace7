/*
 * Four Harmony postfixes, one nested class per ZDO method, each passing the patched ZDO to
 * ZdoScan.Noticed once the original method has run. Being postfixes, they see the prefab and
 * loaded data already on the ZDO.
 */
using HarmonyLib;

namespace Innangard
{
    // Tells ZdoScan about every ZDO whose prefab is set or read back in, so
    // lookups by prefab see the mod's objects too.

    internal static class ZdoIndexPatch
    {
        /// <summary>
        /// Runs after SetPrefab returns, so Noticed reads the new prefab rather than the old one.
        /// </summary>
        [HarmonyPatch(typeof(ZDO), nameof(ZDO.SetPrefab))]
        private static class OnSetPrefab
        {
            [HarmonyPostfix]
            private static void Postfix(ZDO __instance)
            {
                ZdoScan.Noticed(__instance);
            }
        }

        [HarmonyPatch(typeof(ZDO), nameof(ZDO.Deserialize))]
        private static class OnDeserialize
        {
            [HarmonyPostfix]
            private static void Postfix(ZDO __instance)
            {
                ZdoScan.Noticed(__instance);
            }
        }

        [HarmonyPatch(typeof(ZDO), nameof(ZDO.Load))]
        private static class OnLoad
        {
            [HarmonyPostfix]
            private static void Postfix(ZDO __instance)
            {
                ZdoScan.Noticed(__instance);
            }
        }

        /// <summary>
        /// Objects read through the old save format are noticed the same way as those from Load.
        /// </summary>
        [HarmonyPatch(typeof(ZDO), nameof(ZDO.LoadOldFormat))]
        private static class OnLoadOldFormat
        {
            [HarmonyPostfix]
            private static void Postfix(ZDO __instance)
            {
                ZdoScan.Noticed(__instance);
            }
        }
    }
}
