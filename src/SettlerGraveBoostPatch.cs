using HarmonyLib;
using UnityEngine;

namespace Innangard
{
    /// <summary>
    /// Refuses the boost a settler's grave would give.
    /// </summary>
    [HarmonyPatch(typeof(TombStone), nameof(TombStone.GiveBoost))]
    internal static class SettlerGraveBoostPatch
    {
        private static bool Prefix(TombStone __instance)
        {
            // A tombstone without a Container, or one whose chest is not a settler's grave, keeps
            // its boost because the original method runs.
            Container chest = __instance != null ? __instance.GetComponent<Container>() : null;
            return chest == null || !SettlerPresence.IsSettlerGrave(chest);
        }
    }
}
