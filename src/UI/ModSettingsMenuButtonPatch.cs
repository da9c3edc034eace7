using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;

namespace Innangard.UI
{
    /// <summary>
    /// Adds a button for the mod's settings to the pause menu, cloned from the stock settings
    /// button and placed right after it.
    /// </summary>
    [HarmonyPatch(typeof(Menu), "Start")]
    internal static class ModSettingsMenuButtonPatch
    {
        private static void Postfix(Menu __instance)
        {
            try
            {
                Button stock = __instance.m_settingsButton;
                // With no stock settings button there is nothing to clone, so the pause menu is
                // left unchanged.
                if (stock == null) { return; }

                GameObject clone = Object.Instantiate(stock.gameObject, stock.transform.parent);
                clone.name = "inn_settings_button";
                // One past the stock button's sibling index puts the clone directly after it in
                // the parent's layout.
                clone.transform.SetSiblingIndex(stock.transform.GetSiblingIndex() + 1);

                Button button = clone.GetComponent<Button>();
                // A fresh event drops every listener copied from the stock button, so a click runs
                // only the handler below.
                button.onClick = new Button.ButtonClickedEvent();
                button.onClick.AddListener(() =>
                {
                    Menu.instance?.Hide();
                    ModSettingsWindow.Open();
                });

                // The clone carries the stock button's localisation component - remove it and set
                // the label to our own localised text.
                foreach (Component component in clone.GetComponentsInChildren<Component>(true))
                {
                    if (component == null) { continue; }
                    string typeName = component.GetType().Name;
                    if (typeName == "UILocalization" || typeName == "Localize")
                    {
                        Object.Destroy(component);
                    }
                    else if (typeName.StartsWith("TextMeshPro", System.StringComparison.Ordinal))
                    {
                        // The label is set by reflection on a "text" property. Where no such
                        // property exists, the cloned label stays.
                        AccessTools.Property(component.GetType(), "text")?
                                   .SetValue(component, Localization.instance.Localize("$inn_settings_menu_button"));
                    }
                }
            }
            catch (System.Exception ex)
            {
                // Any failure is only logged, so the pause menu still works without the extra
                // button.
                Jotunn.Logger.LogWarning("Innangard[settings]: could not add the pause menu button: " + ex.Message);
            }
        }
    }
}
