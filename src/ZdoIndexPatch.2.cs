/*
 * Four Harmony postfixes, each a one-line call to ZdoScan.Noticed. Each runs only after its
 * original method returns, so the ZDO already holds what was set or read. The assembly attribute
 * lets this code reach non-public members of assembly_valheim.
 */
using System.Runtime.CompilerServices;
using HarmonyLib;

[assembly: IgnoresAccessChecksTo("assembly_valheim")]

namespace System.Runtime.CompilerServices
{
    /// <summary>
    /// The runtime recognises this attribute by its full name, so declaring it here makes the
    /// assembly-level line above take effect.
    /// </summary>
    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    internal sealed class IgnoresAccessChecksToAttribute : Attribute
    {
        public IgnoresAccessChecksToAttribute(string assemblyName) { }
    }
}

namespace Innangard
{
    // Every ZDO that gets a prefab, is deserialized or is loaded is handed to
    // the scan.
    internal static class ZdoIndexPatch
    {
        [HarmonyPatch(typeof(ZDO), "SetPrefab")]
        private static class OnSetPrefab
        {
            /// <summary>
            /// __instance is the ZDO the patched call was made on.
            /// </summary>
            [HarmonyPostfix]
            private static void Postfix(ZDO __instance) => ZdoScan.Noticed(__instance);
        }

        [HarmonyPatch(typeof(ZDO), "Deserialize")]
        private static class OnDeserialize
        {
            [HarmonyPostfix]
            private static void Postfix(ZDO __instance) => ZdoScan.Noticed(__instance);
        }

        [HarmonyPatch(typeof(ZDO), "Load")]
        private static class OnLoad
        {
            [HarmonyPostfix]
            private static void Postfix(ZDO __instance) => ZdoScan.Noticed(__instance);
        }

        // Older worlds are loaded through the old ZDO format.
        [HarmonyPatch(typeof(ZDO), "LoadOldFormat")]
        private static class OnLoadOldFormat
        {
            [HarmonyPostfix]
            private static void Postfix(ZDO __instance) => ZdoScan.Noticed(__instance);
        }
    }
}
