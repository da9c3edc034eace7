using System.Linq;
using UnityEngine;

namespace Innangard
{
    // Which key the mod's menus require, and the single press forwarded when that key is
    // configured to open them on its own.
    internal static class InnInput
    {
        // set while Tick forwards a press, so ModifierHeld answers true for it
        private static bool _alonePress;
        /// <summary>
        /// Holds the key state from the previous Tick, so an action fires only on the frame the key
        /// goes down.
        /// </summary>
        private static bool _wasDown;

        private static BepInEx.Configuration.KeyboardShortcut Configured =>
            InnConfig.InteractModifier != null ? InnConfig.InteractModifier.Value
                                               : new BepInEx.Configuration.KeyboardShortcut(KeyCode.LeftShift);

        // Shift alone, on either side, with no further modifiers
        private static bool IsDefault
        {
            get
            {
                // With no config entry bound yet, this falls back to bare Left Shift, which counts
                // as the default.
                BepInEx.Configuration.KeyboardShortcut s = Configured;
                return (s.MainKey == KeyCode.LeftShift || s.MainKey == KeyCode.RightShift)
                    && (s.Modifiers == null || !s.Modifiers.Any());
            }
        }

        // True when a custom key is set to open the menus by itself, without Use
        internal static bool Alone
        {
            get
            {
                return InnConfig.InteractModifierAlone != null && InnConfig.InteractModifierAlone.Value
                    && !IsDefault
                    // no main key means any press would answer any prompt
                    && Configured.MainKey != KeyCode.None;
            }
        }

        // The modifier state to hand to Interact — Run or Shift for the default, the configured
        // binding otherwise
        internal static bool ModifierHeld()
        {
            // Inside Tick's forwarded Interact, this reports the modifier as held even though the
            // Use key may not be pressed.
            if (_alonePress)
            {
                return true;
            }

            BepInEx.Configuration.KeyboardShortcut shortcut = Configured;
            if (IsDefault)
            {
                // Run is included so that the game's own sprint binding also works as the
                // modifier.
                return ZInput.GetButton("Run") || Held(KeyCode.LeftShift) || Held(KeyCode.RightShift);
            }

            // a custom binding needs its main key and every one of its modifiers held
            if (shortcut.MainKey == KeyCode.None || !Held(shortcut.MainKey))
            {
                return false;
            }

            // An empty modifier set counts as satisfied, because All over no items returns true.
            return shortcut.Modifiers == null || shortcut.Modifiers.All(Held);
        }

        // A key is read from both ZInput and the raw input
        internal static bool Held(KeyCode key)
        {
            // The second argument is false here, with the raw Unity input read as a fallback, so a
            // key missed by one source can still count.
            if (ZInput.GetKey(key, false))
            {
                return true;
            }

            try
            {
                return Input.GetKey(key);
            }
            catch (System.InvalidOperationException)
            {
                // the input system may refuse to read the key
                return false;
            }
        }

        // True on the frame the shortcut's main key goes down while its modifiers are held
        internal static bool ShortcutDown(BepInEx.Configuration.KeyboardShortcut shortcut)
        {
            return shortcut.MainKey != KeyCode.None && ZInput.GetKeyDown(shortcut.MainKey, false)
                && (shortcut.Modifiers == null || shortcut.Modifiers.All(Held));
        }

        // The marking modifier, read from its own setting; either Ctrl counts for the default
        internal static bool MarkHeld()
        {
            BepInEx.Configuration.KeyboardShortcut shortcut = InnConfig.MarkModifier != null
                ? InnConfig.MarkModifier.Value
                : new BepInEx.Configuration.KeyboardShortcut(KeyCode.LeftControl);
            if (shortcut.MainKey == KeyCode.None)
            {
                return false;
            }

            bool mainHeld = Held(shortcut.MainKey)
                || (shortcut.MainKey == KeyCode.LeftControl && Held(KeyCode.RightControl));
            if (!mainHeld)
            {
                return false;
            }

            return shortcut.Modifiers == null || shortcut.Modifiers.All(Held);
        }

        // "Ctrl" for a bare left Ctrl, the binding's own text otherwise
        internal static string MarkLabel
        {
            get
            {
                BepInEx.Configuration.KeyboardShortcut shortcut = InnConfig.MarkModifier != null
                    ? InnConfig.MarkModifier.Value
                    : new BepInEx.Configuration.KeyboardShortcut(KeyCode.LeftControl);
                bool bareControl = shortcut.MainKey == KeyCode.LeftControl
                    && (shortcut.Modifiers == null || !shortcut.Modifiers.Any());
                return bareControl ? "Ctrl" : shortcut.ToString();
            }
        }

        // One Interact per press of the configured key, when it works alone
        internal static void Tick()
        {
            if (!Alone)
            {
                // Reset so that turning Alone back on while the key is already held does not fire
                // immediately.
                _wasDown = false;
                return;
            }

            BepInEx.Configuration.KeyboardShortcut shortcut = Configured;
            bool down = Held(shortcut.MainKey) && (shortcut.Modifiers == null || shortcut.Modifiers.All(Held));
            // Rising edge: holding the key fires once, and the key has to be released before it
            // can fire again.
            bool edge = down && !_wasDown;
            _wasDown = down;
            if (!edge)
            {
                return;
            }

            Player player = Player.m_localPlayer;
            // Checked after the edge is recorded, so a press made while dead or placing is used up
            // and does not fire once the player can act.
            if (player == null || player.IsDead() || player.InPlaceMode())
            {
                return;
            }

            // never act while a panel or a text field owns the keyboard
            if ((Chat.instance != null && Chat.instance.HasFocus())
                || Console.IsVisible() || Menu.IsVisible() || InventoryGui.IsVisible()
                || Minimap.IsOpen() || StoreGui.IsVisible() || Innangard.UI.ModSettingsWindow.IsOpen
                || (TextInput.instance != null && TextInput.instance.m_panel != null
                    && TextInput.instance.m_panel.activeSelf))
            {
                return;
            }

            GameObject hover = player.GetHoverObject();
            // Only objects that have a mod menu get the forwarded press. Any other target ignores
            // the key, so the key never triggers a plain Use.
            Interactable prompt = hover != null ? Answers(hover, player) : null;
            if (prompt == null)
            {
                return;
            }

            // The finally clears the flag even if Interact throws, so ModifierHeld never stays
            // stuck at true.
            _alonePress = true;
            try
            {
                prompt.Interact(player, false, false);
            }
            finally
            {
                _alonePress = false;
            }
        }

        // Followers, farm markers and chests the player may configure; anything else has no
        // menu to open
        private static Interactable Answers(GameObject hover, Player player)
        {
            SettlerController follower = hover.GetComponentInParent<SettlerController>();
            if (follower != null)
            {
                // A settler in a role other than follower stops the search; a Container or
                // FarmMarker higher up is not checked.
                return follower.Role == SettlerRole.Follower ? (Interactable)follower : null;
            }

            FarmMarker marker = hover.GetComponentInParent<FarmMarker>();
            if (marker != null)
            {
                return marker;
            }

            Container chest = hover.GetComponentInParent<Container>();
            // The false flag is passed through as given.
            return chest != null && ChestSortRules.CanConfigure(chest, player.GetPlayerID(), false) ? (Interactable)chest : null;
        }

        // The keys a prompt line names: the key alone, or the key plus Use
        internal static string MenuKeys => Alone ? Label : Label + "+$KEY_Use";

        // What the held key is called in a prompt line, "Shift" unless it was rebound
        internal static string Label =>
            IsDefault ? "Shift" : Configured.ToString();

        // Swaps the Shift wording in a prompt line for the configured key; returned unchanged
        // for the default
        internal static string Relabel(string text)
        {
            if (string.IsNullOrEmpty(text) || IsDefault)
            {
                return text;
            }

            // With Alone on, the key replaces the whole "Shift+Use" pair; otherwise only the Shift
            // part is swapped and Use stays.
            return Alone ? text.Replace("Shift+$KEY_Use", Label) : text.Replace("Shift+", Label + "+");
        }
    }
}
