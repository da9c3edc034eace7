// Stand-in for Jotunn.Configs.ButtonConfig: a named input button bound to a configurable shortcut.
using BepInEx.Configuration;

namespace Jotunn.Configs
{
    public class ButtonConfig
    {
        public string Name { get; set; }

        public ConfigEntry<KeyboardShortcut> ShortcutConfig { get; set; }

        public string HintToken { get; set; }
    }
}
