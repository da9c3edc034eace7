// Stand-in for ZInput, a type of the game: named buttons bound to keys, read through UnityEngine.Input.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class ZInput
{
    public class ButtonDef
    {
        public string Name;
        public string m_path;

        public ButtonDef(string name, string path)
        {
            Name = name;
            m_path = path;
        }

        public void Rebind(string newPath) => m_path = newPath;

        // The key named by the path's last part ("<Keyboard>/f" is KeyCode.F); None if it names no key.
        public KeyCode Key
        {
            get
            {
                string key = m_path?.Substring(m_path.LastIndexOf('/') + 1) ?? string.Empty;
                return Enum.TryParse(key, true, out KeyCode code) ? code : KeyCode.None;
            }
        }
    }

    public static ZInput instance = new ZInput();

    // The game's default bindings: Use is E.
    public readonly Dictionary<string, ButtonDef> m_buttons = new Dictionary<string, ButtonDef>
    {
        ["Use"] = new ButtonDef("Use", KeyCodeToPath(KeyCode.E)),
    };

    public static string KeyCodeToPath(KeyCode keyCode, bool isGamepad = false) =>
        (isGamepad ? "<Gamepad>/" : "<Keyboard>/") + keyCode.ToString().ToLowerInvariant();

    public static bool GetKey(KeyCode key, bool logWarning = true) => Input.GetKey(key);
    public static bool GetKeyDown(KeyCode key, bool logWarning = true) => Input.GetKeyDown(key);

    private static KeyCode Bound(string name) =>
        instance.m_buttons.TryGetValue(name, out ButtonDef button) ? button.Key : KeyCode.None;

    public static bool GetButton(string name)
    {
        KeyCode key = Bound(name);
        return key != KeyCode.None && Input.GetKey(key);
    }

    public static bool GetButtonDown(string name)
    {
        KeyCode key = Bound(name);
        return key != KeyCode.None && Input.GetKeyDown(key);
    }
}
