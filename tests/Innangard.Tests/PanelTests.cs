/*
 * Checks small UI helpers: how prompt labels are rewritten for the configured interact key, and
 * two private step functions reached by reflection, one stepping stock quantities and one choosing
 * settings slider steps.
 */
using System;
using System.Reflection;
using BepInEx.Configuration;
using Innangard.UI;
using UnityEngine;
using Xunit;

namespace Innangard.Tests
{
    public class PanelTests
    {
        /// <summary>
        /// Finds a private static method by name and casts its result; it throws if the name is
        /// missing or overloaded, and the boxed arguments must match the parameter types exactly
        /// (5.33 is a double, false a bool).
        /// </summary>
        private static T Call<T>(Type type, string name, params object[] args) =>
            (T)type.GetMethod(name, BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, args);

        [Fact]
        public void PromptsNameTheReboundKey()
        {
            // These config entries are static and shared, so the originals are saved here and
            // restored in finally.
            ConfigEntry<KeyboardShortcut> key = InnConfig.InteractModifier;
            ConfigEntry<bool> alone = InnConfig.InteractModifierAlone;
            try
            {
                InnConfig.InteractModifier = new ConfigEntry<KeyboardShortcut>(new KeyboardShortcut(KeyCode.LeftShift));
                InnConfig.InteractModifierAlone = new ConfigEntry<bool>(true);
                // With the default Shift set to act alone, labels and menu keys come back exactly
                // as written.
                Assert.Equal("Shift+$KEY_Use Sort", InnInput.Relabel("Shift+$KEY_Use Sort"));
                Assert.Equal("Shift+$KEY_Use", InnInput.MenuKeys);

                InnConfig.InteractModifier.Value = new KeyboardShortcut(KeyCode.G);
                // A rebound key that acts alone replaces the whole Shift+$KEY_Use prefix, so only
                // G remains.
                Assert.Equal("G Sort", InnInput.Relabel("Shift+$KEY_Use Sort"));
                Assert.Equal("G", InnInput.MenuKeys);

                InnConfig.InteractModifierAlone.Value = false;
                // Once it no longer acts alone, only Shift is replaced and +$KEY_Use stays.
                Assert.Equal("G+$KEY_Use Sort", InnInput.Relabel("Shift+$KEY_Use Sort"));
                Assert.Equal("G+$KEY_Use", InnInput.MenuKeys);
            }
            finally
            {
                InnConfig.InteractModifier = key;
                InnConfig.InteractModifierAlone = alone;
            }
        }

        [Fact]
        public void StockStepsRetraceAndStayInRange()
        {
            // A step up followed by a step down must land back on the start, so the step sizes on
            // either side of each boundary agree.
            foreach (int start in new[] { 4, 5, 20, 100 })
            {
                int up = Call<int>(typeof(StockTab), "Step", start, 1);
                Assert.Equal(start, Call<int>(typeof(StockTab), "Step", up, -1));
            }
            // From 20, one step up gives 30; 0 is the floor and 10000 the ceiling.
            Assert.Equal(30, Call<int>(typeof(StockTab), "Step", 20, 1));
            Assert.Equal(0, Call<int>(typeof(StockTab), "Step", 0, -1));
            Assert.Equal(10000, Call<int>(typeof(StockTab), "Step", 10000, 1));
        }

        [Fact]
        public void SettingStepsAreNiceNumbers()
        {
            // The step is a round value: 5.33 gives 5 and 58.3 gives 50; with the flag set, 0.2
            // gives 1, and 0 falls back to 0.1.
            Assert.Equal(5d, Call<double>(typeof(ModSettingsWindow), "NiceStep", 5.33, false));
            Assert.Equal(50d, Call<double>(typeof(ModSettingsWindow), "NiceStep", 58.3, false));
            Assert.Equal(1d, Call<double>(typeof(ModSettingsWindow), "NiceStep", 0.2, true));
            Assert.Equal(0.1d, Call<double>(typeof(ModSettingsWindow), "NiceStep", 0d, false));
        }
    }
}
