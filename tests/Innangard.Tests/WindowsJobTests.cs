using System;
using System.IO;
using GameHost;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using Object = UnityEngine.Object;

namespace Innangard.Tests
{
    [Collection("Engine loop")]
    public class WindowsJobTests : IDisposable
    {
        private readonly StringWriter _out = new StringWriter();
        private readonly TextWriter _was = System.Console.Out;

        public WindowsJobTests()
        {
            System.Console.SetOut(_out);
            GameStart.Start(Path.Combine(Path.GetTempPath(), "innangard-win-" + Guid.NewGuid().ToString("N")), "Test", "Tester");
        }

        public void Dispose()
        {
            GameStart.Stop();
            System.Console.SetOut(_was);
        }

        // As Player.PlacePiece does: the prefab copied into the world, its creator the local player.
        private static GameObject Place(string prefab, Vector3 at)
        {
            at.y = ZoneSystem.instance.GetGroundHeight(at);
            GameObject go = Object.Instantiate(ZNetScene.instance.GetPrefab(prefab), at, Quaternion.identity);
            go.GetComponent<Piece>()?.SetCreator(GameStart.Player.GetPlayerID(), Splatform.PlatformUserID.None);
            GameStart.Step(2);
            return go;
        }

        private static bool WithKey(KeyCode key, Func<bool> act)
        {
            EngineLoop.Press(key);
            try { return act(); }
            finally { EngineLoop.Release(key); }
        }

        private void NoFailures()
        {
            GameStart.Step(60);
            string printed = _out.ToString();
            Assert.DoesNotContain("failed", printed);
            Assert.DoesNotContain("[Error", printed);
        }

        // Presses the button under root whose label reads the (localized) text.
        private static void Click(GameObject root, string text)
        {
            string shown = Localization.instance.Localize(text);
            foreach (Button button in root.GetComponentsInChildren<Button>(true))
            {
                Text label = button.GetComponentInChildren<Text>(true);
                if (label != null && label.text == shown)
                {
                    button.onClick.Invoke();
                    GameStart.Step(2);
                    return;
                }
            }
            Assert.Fail("no button " + shown + " on " + root.name);
        }

        private static GameObject Shown(string name)
        {
            GameObject found = null;
            foreach (Transform t in Jotunn.Managers.GUIManager.CustomGUIFront.GetComponentsInChildren<Transform>(true))
                if (t.name == name) found = t.gameObject;
            Assert.True(found != null && found.activeInHierarchy, name + " is not shown");
            return found;
        }

        [Fact]
        public void ShiftUseOnAManagedChestOpensTheSortPanelAndKeepsTheChosenItems()
        {
            Place("Innangard_Frithstone", new Vector3(4f, 0f, 0f));
            Container chest = Place("piece_chest_wood", new Vector3(2f, 0f, 0f)).GetComponent<Container>();
            chest.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab("Wood"), 5);
            Assert.True(WithKey(KeyCode.LeftShift, () => GameStart.Player.Interact(chest.gameObject, false, false)));
            GameStart.Step(2);
            GameObject panel = Shown("inn_chest_panel");
            Click(panel, "$inn_stores_filter_by_name");
            Click(panel, "$inn_stores_filter_keep");
            Assert.Contains("$item_wood", ChestSortRules.ReadItems(chest));
            Assert.False(panel.activeSelf);
            NoFailures();
        }

        [Fact]
        public void AChestOpenedWithUseShowsTheStripWhosePinsLandOnTheChest()
        {
            Place("Innangard_Frithstone", new Vector3(4f, 0f, 0f));
            Container chest = Place("piece_chest_wood", new Vector3(2f, 0f, 0f)).GetComponent<Container>();
            Assert.Contains("Chest rules", chest.GetHoverText());
            chest.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab("Wood"), 5);
            chest.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab("Stone"), 5);
            Assert.True(GameStart.Player.Interact(chest.gameObject, false, false));
            GameStart.Step(2);
            InventoryGui gui = InventoryGui.instance;
            Assert.Same(chest, gui.m_currentContainer);
            GameObject strip = gui.m_container.Find("inn_chest_strip").gameObject;
            Assert.True(strip.activeInHierarchy);

            Click(strip, "$inn_chest_pin_contents");
            Assert.Contains("$item_wood", ChestSortRules.ReadItems(chest));
            ItemDrop.ItemData stone = chest.GetInventory().GetAllItems().Find(i => i.m_shared.m_name == "$item_stone");
            WithKey(KeyCode.LeftShift, () => { gui.OnRightClickItem(gui.m_containerGrid, stone, stone.m_gridPos); return true; });
            GameStart.Step(2);
            Assert.DoesNotContain("$item_stone", ChestSortRules.ReadItems(chest));
            Assert.Null(gui.m_containerGrid.m_selected);
            NoFailures();
        }
    }
}
