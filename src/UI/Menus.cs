using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;
using UnityEngine.UI;

namespace Innangard.UI
{
    /// <summary>An extra button on the pause menu, right after settings.</summary>
    [HarmonyPatch(typeof(Menu), nameof(Menu.Start))]
    internal static class ModSettingsMenuButtonPatch
    {
        /// <summary>
        /// Runs after the game's own Menu.Start, so the settings button already exists to be
        /// copied.
        /// </summary>
        private static void Postfix(Menu __instance)
        {
            // Any failure only logs a warning; the pause menu opens without the extra button.
            try
            {
                Button settings = __instance.m_settingsButton;
                if (settings == null) return;

                // Wear the settings button's own clothes.
                GameObject mine = Object.Instantiate(settings.gameObject, settings.transform.parent);
                // A fixed name lets this clone be told apart from the settings button it copies.
                mine.name = "inn_settings_button";

                // Sit directly after the settings button.
                mine.transform.SetSiblingIndex(settings.transform.GetSiblingIndex() + 1);

                // Clear the click listeners copied over from the settings button.
                Button button = mine.GetComponent<Button>();
                // A fresh event is needed because Instantiate copies the persistent listeners,
                // which would also open the game's settings.
                button.onClick = new Button.ButtonClickedEvent();
                button.onClick.AddListener(() => { Menu.instance?.Hide(); ModSettingsWindow.Open(); });

                // Relabel the caption, reaching the TMP text through its type name.
                foreach (var label in mine.GetComponentsInChildren<Component>(true))
                {
                    // Components whose scripts fail to load come back as null here, so they are
                    // skipped.
                    if (label == null) continue;
                    string type = label.GetType().Name;
                    // Types are matched by name, so no reference to the assemblies that define
                    // them is needed.
                    if (type == "UILocalization" || type == "Localize")
                    {
                        // Drop the localizers so they don't put the old caption back.
                        Object.Destroy(label);
                    }
                    else if (type.StartsWith("TextMeshPro", System.StringComparison.Ordinal))
                    {
                        // The property is looked up on the runtime type; when none is found the
                        // label is left alone.
                        var textProp = AccessTools.Property(label.GetType(), "text");
                        textProp?.SetValue(label, Localization.instance.Localize("$inn_settings_menu_button"));
                    }
                }
            }
            catch (System.Exception ex) { Jotunn.Logger.LogWarning("Innangard[settings]: could not add the pause menu button: " + ex.Message); }
        }
    }

    /// <summary>Fires a callback when the pointer crosses a tag, without blocking anything on it.</summary>
    internal sealed class HoverNote : MonoBehaviour, UnityEngine.EventSystems.IPointerEnterHandler
    {
        internal System.Action Entered;
        public void OnPointerEnter(UnityEngine.EventSystems.PointerEventData eventData) { Entered?.Invoke(); }
    }
}
