// Stand-in for Jotunn.Managers.InputManager: keeps the input buttons the mods declare, by mod and name.
using System.Collections.Generic;
using Jotunn.Configs;

namespace Jotunn.Managers
{
    public class InputManager
    {
        private static InputManager _instance;
        private readonly Dictionary<string, (string ModGuid, ButtonConfig Button)> _buttons =
            new Dictionary<string, (string, ButtonConfig)>();

        public static InputManager Instance => _instance ?? (_instance = new InputManager());

        public void AddButton(string modGuid, ButtonConfig buttonConfig)
        {
            if (_buttons.ContainsKey(buttonConfig.Name))
            {
                Logger.LogWarning($"An input button named {buttonConfig.Name} was added already");
                return;
            }
            // This stub only keeps the button, whereas Jotunn also registers it with the game's
            // ZInput so that it reacts to key presses.
            _buttons[buttonConfig.Name] = (modGuid, buttonConfig);
        }
    }
}
