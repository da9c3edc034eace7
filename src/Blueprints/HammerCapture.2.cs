using UnityEngine;

namespace Innangard.Blueprints
{
    // Hold-to-capture for the builders hammer, the in-world end of the
    // document's "Capture" key (docs/BUILDING_BLUEPRINTS.md).
    //
    // It ASKS the player what to call the build rather than assuming one:
    // a blueprint no one will ever recognise is a blueprint with no value
    // (decision 9). The name ends up sanitized into a file name like any
    // other; a blank answer captures nothing.
    internal static class HammerCapture
    {
        internal static void Tick()
        {
            Player player = Player.m_localPlayer;
            if (player == null || InnConfig.CaptureKey == null) return;

            // Never while something else has the keyboard: typing in chat or
            // the console is not a capture, and an open menu should not get
            // a surprise text box on top of it.
            if (Chat.instance != null && Chat.instance.HasFocus()) return;
            // Any of these screens being open also means the player is not aiming at the world.
            if (Console.IsVisible() || InventoryGui.IsVisible() || Minimap.IsOpen())
                return;
            if (TextInput.instance != null && TextInput.instance.m_panel != null
                && TextInput.instance.m_panel.activeSelf)
                return;

            // Checking the key before the hammer means a press with any other tool does nothing.
            if (!InnConfig.CaptureKey.Value.IsDown()) return;
            if (!HoldingTheHammer(player)) return;

            if (TextInput.instance == null)
            {
                // No way to get a name in (a dedicated server has no UI).
                // Say so instead of guessing - a useless blueprint is worse
                // than no blueprint (decision 9).
                player.Message(MessageHud.MessageType.Center, "$inn_bp_capture_no_box");
                return;
            }
            // The 40 limits how long a name the box accepts. The reply arrives later in
            // Box.SetText, not here.
            TextInput.instance.RequestText(Box, "$inn_bp_capture_name", 40);
        }

        private static bool HoldingTheHammer(Player player)
        {
            GameObject prefab = player.GetRightItem()?.m_dropPrefab;
            return prefab != null && prefab.name == "Innangard_BuildersHammer";
        }

        // TextInput expects a long-lived receiver; one instance does.
        private static readonly NameBox Box = new NameBox();

        private sealed class NameBox : TextReceiver
        {
            // Never pre-fill: a recapture defaulting to the previous name is
            // a quiet way to overwrite kinds one by one.
            public string GetText() => string.Empty;

            public void SetText(string text)
            {
                Player player = Player.m_localPlayer;
                // Cancelling or entering only whitespace captures nothing and shows no message.
                if (player == null || string.IsNullOrWhiteSpace(text)) return;

                // The name goes in as typed; sanitising it into a file name happens inside
                // Capture.
                BlueprintCaptureCommand.Result result = BlueprintCaptureCommand.Capture(
                    text, 0f, false);
                player.Message(MessageHud.MessageType.Center, result.Message);
                Diagnostics.Log("Innangard[bp]: " + result.Message);
                foreach (string line in result.Contents)
                    Diagnostics.Log("  " + line);
            }
        }
    }
}
