using HarmonyLib;

namespace Innangard.UI
{
    // While the way-out warning is armed, Esc / controller JoyMenu cancels it
    // instead of opening the pause menu.
    [HarmonyPatch(typeof(global::Menu), nameof(global::Menu.Update))]
    internal static class TradeWayOutMenuPatch
    {
        /// <summary>
        /// Returning false skips the whole Menu.Update for that frame.
        /// </summary>
        private static bool Prefix()
        {
            // If the pause menu is already open, let Update handle the press as usual.
            if (!TradeTab.WayOutArmed || global::Menu.IsVisible())
                return true;

            bool esc = ZInput.GetKeyDown(UnityEngine.KeyCode.Escape, true);
            bool joy = ZInput.GetButtonDown("JoyMenu");
            if (!esc && !joy)
                return true;

            TradeTab.CancelWayOut();
            return false; // eat it - don't open the pause menu
        }
    }
}
