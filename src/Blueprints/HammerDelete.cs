using System.IO;
using HarmonyLib;
using UnityEngine;

namespace Innangard.Blueprints {
    /// <summary>
    /// Removes a saved blueprint from the Builder's Hammer.
    ///
    /// The delete chord is read here while the hammer is held. The piece it acts
    /// on is the hovered tile of the build menu, or the selected piece otherwise.
    /// Only saved blueprints can be deleted, and the player is asked first.
    /// </summary>
    internal static class HammerDelete {
        /// <summary>
        /// Each step that fails ends with a centre message and leaves the file alone. Only a chord
        /// press with the hammer in hand starts the flow.
        /// </summary>
        internal static void Tick(Player player) {
            // A null entry means no delete key is configured, so nothing is read.
            if (InnConfig.DeleteBlueprintKey == null) {
                return;
            }
            if (!InnInput.ShortcutDown(InnConfig.DeleteBlueprintKey.Value) ||
                !HammerCapture.HoldingTheHammer(player)) {
                return;
            }

            // The Build Menu's tile while it is up, the selected piece otherwise.
            Piece piece = Chosen(player);
            // The blueprint file is looked up by the stable hash of the piece's object name. A
            // null or empty result means nothing is chosen or no file is known for it.
            string file = piece != null ? BuildersHammer.FileFor(piece.gameObject.name.GetStableHashCode()) : null;
            if (string.IsNullOrEmpty(file)) {
                player.Message(MessageHud.MessageType.Center, "$inn_bp_delete_pick");
                return;
            }
            if (!BlueprintLibrary.IsDeletable(file)) {
                player.Message(MessageHud.MessageType.Center, "$inn_bp_delete_not_saved");
                return;
            }
            Ask(player, file);
        }

        private static Piece Chosen(Player player) {
            // The hovered tile counts only while the piece menu is visible.
            if (Hud.IsPieceSelectionVisible() && Hud.instance != null && Hud.instance.m_hoveredPiece != null) {
                return Hud.instance.m_hoveredPiece;
            }
            return player.GetSelectedPiece();
        }

        private static void Ask(Player player, string file) {
            // This name is shared by the prompt, the typed-name check and the result messages.
            string name = BuildersHammer.Readable(BlueprintLibrary.Describe(file).Name);
            string prompt = string.Format(Localization.instance.Localize("$inn_bp_delete_confirm"), name);

            // A YES/NO dialog where one is available.
            if (UnifiedPopup.IsAvailable()) {
                // The build menu closes before the dialog is shown.
                Hud.HidePieceSelection();
                // The popup is popped before deleting, so the input block below ends even when the
                // delete fails.
                UnifiedPopup.Push(new YesNoPopup(Localization.instance.Localize("$inn_bp_delete_title"), prompt, delegate {
                    UnifiedPopup.Pop();
                    Delete(file, name);
                }, delegate { UnifiedPopup.Pop(); }, false, false));
                return;
            }

            // Otherwise the text entry box: the blueprint is deleted only when its
            // name is typed in.
            if (TextInput.instance == null) {
                player.Message(MessageHud.MessageType.Center, "$inn_bp_delete_no_box");
                return;
            }
            TextInput.instance.RequestText(new TypedName(file, name),
                string.Format(Localization.instance.Localize("$inn_bp_delete_type"), name), 60);
        }

        /// <summary>
        /// The local player is read here rather than passed in, because this runs later from a
        /// dialog callback. It may be null by then, hence the null-conditional calls.
        /// </summary>
        private static void Delete(string file, string name) {
            Player player = Player.m_localPlayer;
            if (BlueprintLibrary.Delete(file)) {
                // The hammer entry is dropped only after the file is gone. A failed delete keeps
                // both.
                BuildersHammer.Unregister(file);

                // A blueprint ghost that is up may belong to the deleted file, so it
                // is set up again.
                if (player != null && player.m_placementGhost != null &&
                    player.m_placementGhost.GetComponent<BlueprintPlacement>() != null) {
                    player.SetupPlacementGhost();
                }
                player?.Message(MessageHud.MessageType.Center,
                    string.Format(Localization.instance.Localize("$inn_bp_deleted"), name));
                Diagnostics.Log("Innangard[bp]: deleted blueprint " + file +
                    " from the Builder's Hammer");
            } else {
                player?.Message(MessageHud.MessageType.Center, "$inn_bp_delete_failed");
            }
        }

        private sealed class TypedName : TextReceiver {
            private readonly string _file;
            private readonly string _readable;
            internal TypedName(string file, string readable) { _file = file; _readable = readable; }

            /// <summary>
            /// The box opens empty, so confirming means typing the name rather than accepting
            /// prefilled text.
            /// </summary>
            public string GetText() { return string.Empty; }

            public void SetText(string text) {
                // The readable name or the bare file name both count as a yes: both
                // are names of this blueprint, and that is what the prompt asked for.
                string typed = (text ?? string.Empty).Trim();
                // The text is trimmed and compared case-insensitively. Anything else, including
                // empty input, keeps the blueprint.
                if (string.Equals(typed, _readable, System.StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(typed, Path.GetFileNameWithoutExtension(_file),
                        System.StringComparison.OrdinalIgnoreCase)) {
                    Delete(_file, _readable);
                } else {
                    Player.m_localPlayer?.Message(MessageHud.MessageType.Center, "$inn_bp_delete_kept");
                }
            }
        }

        // While the dialog is up, the player takes no input.
        [HarmonyPatch(typeof(Player), "TakeInput")]
        private static class PlayerTakeInputPatch {
            [HarmonyPostfix]
            private static void Postfix(ref bool __result) {
                // This only turns true into false. Input the game already refused is never
                // enabled.
                if (__result && UnifiedPopup.IsVisible()) {
                    __result = false;
                }
            }
        }

        /// <summary>
        /// Both Player and PlayerController are patched, so neither path lets input through behind
        /// the dialog.
        /// </summary>
        [HarmonyPatch(typeof(PlayerController), "TakeInput")]
        private static class ControllerTakeInputPatch {
            [HarmonyPostfix]
            private static void Postfix(ref bool __result) {
                if (__result && UnifiedPopup.IsVisible()) {
                    __result = false;
                }
            }
        }
    }
}
