/*
 * Each Tick first refreshes the blueprint icons, then stops when there is no living local player,
 * no capture key is set, or chat, the console, a menu, a popup or any text box has focus. Past
 * those checks it ticks hammer deletion. It opens a name prompt only when the capture shortcut is
 * pressed with the builder's hammer in the right hand. The name is acted on later, when the prompt
 * hands it to the name box.
 */
using UnityEngine;

namespace Innangard.Blueprints
{
    /// <summary>
    /// Entering the blueprint's name from the world, without the console: with the builder's hammer in
    /// hand, the capture key asks for a name and captures the blueprint under it.
    /// </summary>
    internal static class HammerCapture
    {
        /// <summary>
        /// Receives the typed name from the game's text prompt; GetText returns empty, so the
        /// prompt always opens blank.
        /// </summary>
        private sealed class NameBox : TextReceiver
        {
            public string GetText() { return string.Empty; }

            public void SetText(string text)
            {
                Player player = Player.m_localPlayer;
                // A blank or whitespace-only name captures nothing and shows no message.
                if (player == null || string.IsNullOrWhiteSpace(text)) return;

                BlueprintCaptureCommand.Result taken = BlueprintCaptureCommand.Capture(text, 0f, false);
                // The outcome shows at the centre of the screen and goes to the log, and each line
                // of its contents goes to the log only.
                player.Message(MessageHud.MessageType.Center, taken.Message);
                Diagnostics.Log("Innangard[bp]: " + taken.Message);
                foreach (string line in taken.Contents) Diagnostics.Log("  " + line);
            }
        }

        private static readonly NameBox Box = new NameBox();

        internal static void Tick()
        {
            // Runs before every guard, so the icons keep updating while menus are open or no
            // player exists.
            BlueprintIcons.Tick();

            Player player = Player.m_localPlayer;
            if (player == null || player.IsDead() || InnConfig.CaptureKey == null) return;

            if (Chat.instance != null && Chat.instance.HasFocus()) return;
            if (Console.IsVisible() || Menu.IsVisible() || InventoryGui.IsVisible() || Minimap.IsOpen() ||
                StoreGui.IsVisible() || Innangard.UI.ModSettingsWindow.IsOpen) return;
            if (TextInput.IsVisible() || UnifiedPopup.IsVisible() || (TextInput.instance != null &&
                TextInput.instance.m_panel != null && TextInput.instance.m_panel.activeSelf)) return;

            // Runs only when no window or text field has focus, but before the key check, so it
            // runs whether or not a capture is asked for.
            HammerDelete.Tick(player);

            if (!InnInput.ShortcutDown(InnConfig.CaptureKey.Value) || !HoldingTheHammer(player)) return;

            if (TextInput.instance == null)
            {
                player.Message(MessageHud.MessageType.Center, "$inn_bp_capture_no_box");
                return;
            }

            // Box receives the submitted name, and the capture happens in its SetText.
            TextInput.instance.RequestText(Box, "$inn_bp_capture_name", 40);
        }

        internal static bool HoldingTheHammer(Player player)
        {
            ItemDrop.ItemData right = player.GetRightItem();
            if (right == null) return false;

            GameObject prefab = right.m_dropPrefab;
            // Any one match counts: the drop prefab name, the shared item name, or the piece table
            // name.
            if (prefab != null && prefab.name == BuildersHammer.HammerName) return true;
            return right.m_shared != null &&
                   (right.m_shared.m_name == "$inn_item_builders_hammer" ||
                    (right.m_shared.m_buildPieces != null &&
                     right.m_shared.m_buildPieces.name == BuildersHammer.PieceTableName));
        }
    }
}
