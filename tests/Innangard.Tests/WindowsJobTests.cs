/*
 * Drives the running game through the plugin's windows and key bindings as a player would. The
 * constructor sends console output to a StringWriter and starts the game host in a fresh
 * directory. Dispose stops the host and restores the console, so each test has its own world and
 * its own log. Helpers place prefabs as the player's pieces, hold keys around an action, click
 * buttons by their localized label, find panels under Jotunn's front canvas, and make residents.
 * Every test ends in NoFailures, which steps the game and fails on any printed error.
 */
using System;
using System.IO;
using System.Linq;
using GameHost;
using UnityEngine;
using UnityEngine.UI;
using Innangard.Blueprints;
using Innangard.Merchant;
using Xunit;
using Object = UnityEngine.Object;

namespace Innangard.Tests
{
    [Collection("Engine loop")]
    public class WindowsJobTests : IDisposable
    {
        /// <summary>
        /// Holds everything printed since the constructor; NoFailures, Said and the log checks read
        /// it.
        /// </summary>
        private readonly StringWriter _out = new StringWriter();
        /// <summary>
        /// Field initialisers run before the constructor body, so this keeps the console writer
        /// from before SetOut, and Dispose can put it back.
        /// </summary>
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
            // The y passed in is replaced by the ground height under the point.
            at.y = ZoneSystem.instance.GetGroundHeight(at);
            GameObject go = Object.Instantiate(ZNetScene.instance.GetPrefab(prefab), at, Quaternion.identity);
            // The null-conditional skips prefabs without a Piece; when a Piece is present, the
            // local player becomes its creator.
            go.GetComponent<Piece>()?.SetCreator(GameStart.Player.GetPlayerID(), Splatform.PlatformUserID.None);
            GameStart.Step(2);
            return go;
        }

        // The player's Frithstone beside the player.
        private static Frithstone Stone() => Place("Innangard_Frithstone", new Vector3(4f, 0f, 0f)).GetComponent<Frithstone>();

        private static bool WithKey(KeyCode key, Func<bool> act)
        {
            // Release runs in finally, so the key is not left down for later frames when the
            // action throws. The action's result is passed back.
            EngineLoop.Press(key);
            try { return act(); }
            finally { EngineLoop.Release(key); }
        }

        private void NoFailures()
        {
            // Sixty frames run first so that errors caused by the test's last actions are printed
            // before the check, which covers all output since the test began.
            GameStart.Step(60);
            string printed = _out.ToString();
            Assert.DoesNotContain("failed", printed);
            Assert.DoesNotContain("[Error", printed);
        }

        // Presses the button under root whose label reads the (localized) text.
        private static void Click(GameObject root, string text)
        {
            // Buttons show localized text, so the key is localized before the labels are compared.
            // The first match is pressed, and two frames let its effects show.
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
            // Inactive objects are searched too, so a panel that exists but is hidden fails the
            // check with a message rather than a null. With several matches, the last one found is
            // kept.
            foreach (Transform t in Jotunn.Managers.GUIManager.CustomGUIFront.GetComponentsInChildren<Transform>(true))
                if (t.name == name) found = t.gameObject;
            Assert.True(found != null && found.activeInHierarchy, name + " is not shown");
            return found;
        }

        [Fact]
        public void ShiftUseOnAManagedChestOpensTheSortPanelAndKeepsTheChosenItems()
        {
            Stone();
            Container chest = Place("piece_chest_wood", new Vector3(2f, 0f, 0f)).GetComponent<Container>();
            chest.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab("Wood"), 5);
            // Use with Shift held must report the interaction handled and leave the chest panel
            // shown.
            Assert.True(WithKey(KeyCode.LeftShift, () => GameStart.Player.Interact(chest.gameObject, false, false)));
            GameStart.Step(2);
            GameObject panel = Shown("inn_chest_panel");
            // Filtering by name and then keeping adds the chest's wood to its sort rules and
            // closes the panel.
            Click(panel, "$inn_stores_filter_by_name");
            Click(panel, "$inn_stores_filter_keep");
            Assert.Contains("$item_wood", ChestSortRules.ReadItems(chest));
            Assert.False(panel.activeSelf);
            NoFailures();
        }

        [Fact]
        public void AChestOpenedWithUseShowsTheStripWhosePinsLandOnTheChest()
        {
            // A resident, so the item tooltips can tell where the settlement keeps an item.
            Settler(SettlerRole.Idle);
            Container chest = Place("piece_chest_wood", new Vector3(2f, 0f, 0f)).GetComponent<Container>();
            // The line names the key bound to Use (E), as the game's $KEY_Use does.
            Assert.Contains("[<color=yellow><b>Shift+E</b></color>] Chest rules", chest.GetHoverText());
            chest.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab("Wood"), 5);
            chest.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab("Stone"), 5);
            Assert.True(GameStart.Player.Interact(chest.gameObject, false, false));
            GameStart.Step(2);
            InventoryGui gui = InventoryGui.instance;
            Assert.Same(chest, gui.m_currentContainer);
            GameObject strip = gui.m_container.Find("inn_chest_strip").gameObject;
            Assert.True(strip.activeInHierarchy);

            // Pinning the contents puts wood among the chest's kept items, and the wood's tooltip
            // then says that it stays.
            Click(strip, "$inn_chest_pin_contents");
            Assert.Contains("$item_wood", ChestSortRules.ReadItems(chest));
            ItemDrop.ItemData wood = chest.GetInventory().GetAllItems().Find(i => i.m_shared.m_name == "$item_wood");
            Assert.Contains(Localization.instance.Localize("$inn_chest_tip_stays"), wood.GetTooltip());
            ItemDrop.ItemData stone = chest.GetInventory().GetAllItems().Find(i => i.m_shared.m_name == "$item_stone");
            // Shift with a right click on the stone takes it out of the rules and leaves no item
            // selected in the grid.
            WithKey(KeyCode.LeftShift, () => { gui.OnRightClickItem(gui.m_containerGrid, stone, stone.m_gridPos); return true; });
            GameStart.Step(2);
            Assert.DoesNotContain("$item_stone", ChestSortRules.ReadItems(chest));
            Assert.Null(gui.m_containerGrid.m_selected);
            NoFailures();
        }

        [Fact]
        public void UseOnAFarmMarkerCyclesTheCropAndShiftUseOpensTheFieldPanel()
        {
            Stone();
            Container chest = Place("piece_chest_wood", new Vector3(2f, 0f, 2f)).GetComponent<Container>();
            // With seeds in a chest and the seed known to the player, carrots become the crop that
            // one Use on the marker picks.
            chest.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab("CarrotSeeds"), 10);
            GameStart.Player.m_knownMaterial.Add("$item_carrotseeds");
            FarmMarker field = Place("Innangard_FarmMarker", new Vector3(2f, 0f, -2f)).GetComponent<FarmMarker>();

            Assert.True(GameStart.Player.Interact(field.gameObject, false, false));
            GameStart.Step(2);
            Assert.Equal("sapling_carrot", field.Crop?.SeedlingPrefabName);
            Assert.True(WithKey(KeyCode.LeftShift, () => GameStart.Player.Interact(field.gameObject, false, false)));
            GameStart.Step(2);
            Shown("inn_field_panel");
            NoFailures();
        }

        // A stone with the market stall beside it, and the player's purse.
        private static Frithstone SendForMerchant(int kind)
        {
            Frithstone stone = Stone();
            GameObject stall = Place("Innangard_MarketStall", new Vector3(2f, 0f, -2f));
            GameStart.Player.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab("Coins"), 300);
            Assert.True(GameStart.Player.Interact(stall, false, false));
            GameStart.Step(2);
            GameObject panel = Shown("inn_market_stall_panel");
            // Each call button's label is the localized call text with CallCost in place of {0}.
            // Five are expected, one per merchant kind, and kind picks one by index.
            string cost = Localization.instance.Localize("$inn_market_call").Replace("{0}", MerchantVisit.CallCost.ToString());
            var calls = new System.Collections.Generic.List<Button>();
            foreach (Button button in panel.GetComponentsInChildren<Button>(true))
                if (button.GetComponentInChildren<Text>(true)?.text == cost) calls.Add(button);
            Assert.Equal(5, calls.Count);
            calls[kind].onClick.Invoke();
            GameStart.Step(2);
            return stone;
        }

        [Fact]
        public void UseOnTheMarketStallSendsForTheChosenMerchant()
        {
            Frithstone stone = SendForMerchant(2);
            ZDO zdo = stone.Net.GetZDO();
            // Calling sets the stone's merchant state to 1 and its kind to the chosen index, and
            // takes CallCost coins from the 300.
            Assert.Equal(1, zdo.GetInt("inn_merchant_state"));
            Assert.Equal(2, zdo.GetInt("inn_merchant_kind"));
            Assert.Equal(300 - MerchantVisit.CallCost, GameStart.Player.GetInventory().CountItems("$item_coins"));
            NoFailures();
        }

        [Fact]
        public void UseOnAVisitingMerchantOpensTheTradeWindowThatSells()
        {
            SendForMerchant(0);
            // Debug mode is on only around the navtest command. The 80 frames follow before
            // exactly one merchant must exist.
            GameStart.Type("inn.debug on");
            GameStart.Type("inn.navtest merchant arrive");
            GameStart.Type("inn.debug off");
            GameStart.Step(80);
            MerchantNpc npc = Assert.Single(MerchantNpc.Instances);
            Assert.True(GameStart.Player.Interact(npc.gameObject, false, false));
            GameStart.Step(2);
            GameObject panel = Shown("inn_merchant_panel");
            int coins = GameStart.Player.GetInventory().CountItems("$item_coins");
            // A buy must cost the player coins within five frames.
            Click(panel, "$inn_merchant_buy");
            GameStart.Step(5);
            Assert.True(GameStart.Player.GetInventory().CountItems("$item_coins") < coins);
            NoFailures();
        }

        [Fact]
        public void ThePauseMenuOpensTheModSettingsWhoseResetRestoresTheDefaults()
        {
            Button settings = Menu.instance.m_settingsButton;
            Transform entries = settings.transform.parent;
            // The mod's entry must be the pause menu sibling directly after the game's settings
            // button, labelled with the localized menu text.
            Transform mine = entries.GetChild(settings.transform.GetSiblingIndex() + 1);
            Assert.Equal("inn_settings_button", mine.name);
            Assert.Equal(Localization.instance.Localize("$inn_settings_menu_button"), mine.GetComponentInChildren<TMPro.TextMeshProUGUI>().text);
            Menu.instance.Show();
            mine.GetComponent<Button>().onClick.Invoke();
            GameStart.Step(2);
            // Opening the mod settings hides the pause menu.
            Assert.False(Menu.IsVisible());
            GameObject window = Shown("inn_mod_settings");

            // The radius is moved 10 away from its value; Reset and its confirmation must then
            // bring that value back.
            float radius = InnConfig.WorkRadius.Value;
            InnConfig.WorkRadius.Value = radius + 10f;
            Click(window, "$inn_settings_reset");
            Click(window, "$inn_settings_reset_yes");
            Assert.Equal(radius, InnConfig.WorkRadius.Value);
            NoFailures();
        }

        // A resident of the player's stone, taken on as the mod's own test commands take one on.
        private static SettlerController Settler(SettlerRole role)
        {
            Frithstone stone = Stone();
            // The body stands at (1, stone height, 1). Its ZDO gets owner, home, name and role as
            // an int, and then ten frames pass before its controller is returned.
            GameObject body = Object.Instantiate(ZNetScene.instance.GetPrefab("Innangard_Settler"), new Vector3(1f, stone.transform.position.y, 1f), Quaternion.identity);
            ZDO zdo = body.GetComponent<ZNetView>().GetZDO();
            zdo.Set("inn_owner", GameStart.Player.GetPlayerID());
            zdo.Set("inn_home", stone.transform.position);
            zdo.Set("inn_name", "Ulf");
            zdo.Set("inn_role", (int)role);
            GameStart.Step(10);
            return body.GetComponent<SettlerController>();
        }

        [Fact]
        public void UseOnOnesResidentOpensItsPackAndAFoodItemUsedOnItIsAGift()
        {
            SettlerController ulf = Settler(SettlerRole.Idle);
            Assert.True(GameStart.Player.Interact(ulf.gameObject, false, false));
            GameStart.Step(2);
            // Use on one's own resident makes the resident's pack the current container.
            Assert.IsType<SettlerInventory>(InventoryGui.instance.m_currentContainer);
            InventoryGui.instance.Hide();

            Inventory pack = GameStart.Player.GetInventory();
            pack.AddItem(ObjectDB.instance.GetItemPrefab("Carrot"), 2);
            ItemDrop.ItemData carrot = pack.GetAllItems().Find(i => i.m_shared.m_name == "$item_carrot");
            // Using a carrot on the resident takes one of the two. It records the giver under
            // inn_gift_from as Tester, the player name given to GameStart.Start.
            Assert.True(ulf.UseItem(GameStart.Player, carrot));
            GameStart.Step(2);
            Assert.Equal(1, pack.CountItems("$item_carrot"));
            Assert.Equal("Tester", ulf.GetComponent<ZNetView>().GetZDO().GetString("inn_gift_from"));
            NoFailures();
        }

        [Fact]
        public void TwoFieldsSwitchedOffOnTheResidentScreenBothStayOff()
        {
            SettlerController ulf = Settler(SettlerRole.Farmer);
            GameStart.Player.m_knownMaterial.Add("$item_carrotseeds");
            Place("Innangard_FarmMarker", new Vector3(2f, 0f, -2f));
            Place("Innangard_FarmMarker", new Vector3(-2f, 0f, -2f));
            // Using the stone comes first; Raise then shows the resident tab for Ulf's persistent
            // id.
            GameStart.Player.Interact(Frithstone.NearestTo(ulf.transform.position, 0L).gameObject, false, false);
            // As a resident's card on the staff tab does.
            Innangard.UI.InnangardGui.Raise(Innangard.UI.PanelTabs.Resident, ulf.PersistentId);
            GameStart.Step(2);
            Click(Jotunn.Managers.GUIManager.CustomGUIFront, "$inn_resident_page_work");
            // Only the label text before the first { is matched, so every field's label counts
            // whatever fills the placeholder. The switch is the first button under that label's
            // parent.
            string field = Localization.instance.Localize("$inn_tillage_field_label").Split('{')[0];
            var switches = Jotunn.Managers.GUIManager.CustomGUIFront.GetComponentsInChildren<Text>()
                .Where(t => t.text.StartsWith(field)).Select(t => t.transform.parent.GetComponentInChildren<Button>()).ToList();
            Assert.Equal(2, switches.Count);
            // Both pressed before the screen is drawn again.
            switches.ForEach(s => s.onClick.Invoke());
            GameStart.Step(2);
            // Both fields switched off must leave the marker list set and empty, with the second
            // press not undoing the first.
            Assert.True(ulf.FarmerMarkersConfigured);
            Assert.Empty(ulf.FarmerMarkerIds);
            NoFailures();
        }

        [Fact]
        public void ShiftUseOnAFollowerTogglesFollowAndWait()
        {
            SettlerController ulf = Settler(SettlerRole.Follower);
            Assert.True(WithKey(KeyCode.LeftShift, () => GameStart.Player.Interact(ulf.gameObject, false, false)));
            GameStart.Step(2);
            // The first Shift+Use makes the follower follow the player; the second moves it out of
            // Following.
            Assert.Equal(GameStart.Player.GetPlayerID(), ulf.Follower.FollowerTargetId);
            Assert.Equal(FollowerMode.Following, ulf.Follower.CurrentFollowerMode);
            Assert.True(WithKey(KeyCode.LeftShift, () => GameStart.Player.Interact(ulf.gameObject, false, false)));
            GameStart.Step(2);
            Assert.NotEqual(FollowerMode.Following, ulf.Follower.CurrentFollowerMode);
            NoFailures();
        }

        [Fact]
        public void CtrlUseChoosesAResidentForABedAndIdlesAWorkstation()
        {
            SettlerController ulf = Settler(SettlerRole.Idle);
            Bed bed = Place("bed", new Vector3(-2f, 0f, 2f)).GetComponent<Bed>();
            GameObject bench = Place("piece_workbench", new Vector3(-2f, 0f, -2f));

            // Ctrl+Use on the resident chooses him, so the bed's hover names Ulf. Ctrl+Use on the
            // bed then gives it to him.
            WithKey(KeyCode.LeftControl, () => GameStart.Player.Interact(ulf.gameObject, false, false));
            Assert.Contains("Ulf", bed.GetHoverText());
            WithKey(KeyCode.LeftControl, () => GameStart.Player.Interact(bed.gameObject, false, false));
            GameStart.Step(5);
            Assert.True(SettlerRest.HeldByResident(bed));

            // Ctrl+Use on a workstation switches it off, and its hover text says so.
            WithKey(KeyCode.LeftControl, () => GameStart.Player.Interact(bench, false, false));
            GameStart.Step(2);
            Assert.True(SettlementMarks.StationOff(bench.GetComponent<CraftingStation>()));
            Assert.Contains(Localization.instance.Localize("$inn_station_off_hover"), bench.GetComponent<CraftingStation>().GetHoverText());
            NoFailures();
        }

        /// <summary>
        /// The key is held down for one frame and then released for one frame, so code that polls
        /// for a key press sees both edges.
        /// </summary>
        private static void Press(KeyCode key)
        {
            EngineLoop.Press(key);
            GameStart.Step(1);
            EngineLoop.Release(key);
            GameStart.Step(1);
        }

        [Fact]
        public void TheBuildersHammerShowsItsKeysAsksANameOnCaptureAndDeletesASavedBlueprint()
        {
            // A blueprint the player saved earlier. The hammer takes the saved ones in at the first world of a
            // session; this test's world may not be the first, so the taking in is done here as at that start.
            string shed = Path.Combine(BlueprintLibrary.HomeDirectory, "shed" + Guid.NewGuid().ToString("N") + ".blueprint");
            Directory.CreateDirectory(BlueprintLibrary.HomeDirectory);
            // A minimal blueprint: a #Pieces header and one workbench line.
            File.WriteAllLines(shed, new[] { "#Pieces", "piece_workbench;Crafting;0;0;0;0;0;0;1" });
            BuildersHammer.RegisterBlueprints();
            Inventory pack = GameStart.Player.GetInventory();
            pack.AddItem(ObjectDB.instance.GetItemPrefab("Innangard_BuildersHammer"), 1);
            GameStart.Player.EquipItem(pack.GetAllItems().Find(i => i.m_dropPrefab?.name == "Innangard_BuildersHammer"));
            GameStart.Step(2);
            Transform rows = KeyHints.instance.m_buildHints.transform;
            // With the hammer equipped, both of the mod's rows are active among the build hints.
            Assert.True(rows.Find("Innangard_CaptureBlueprintHint").gameObject.activeSelf);
            Assert.True(rows.Find("Innangard_DeleteBlueprintHint").gameObject.activeSelf);

            // B asks for a name, and entering hall makes the capture print its look prompt to the
            // console.
            Press(KeyCode.B);
            Assert.True(TextInput.IsVisible());
            TextInput.instance.m_inputField.text = "hall";
            TextInput.instance.OnEnter();
            Assert.Contains(Localization.instance.Localize("$inn_bp_capture_look"), _out.ToString());

            // The mouse over the saved blueprint's tile in the build menu.
            Hud.instance.m_pieceSelectionVisible = true;
            // The hovered piece is the build-menu entry whose name's stable hash maps back to the
            // file written above. Delete then raises a yes-or-no popup, and yes removes the file.
            Hud.instance.m_hoveredPiece = GameStart.Player.m_buildPieces.m_pieces.Select(p => p.GetComponent<Piece>())
                .First(p => BuildersHammer.FileFor(p.gameObject.name.GetStableHashCode()) == shed);
            Press(KeyCode.Delete);
            var ask = Assert.IsType<YesNoPopup>(UnifiedPopup.instance.m_popupStack.Peek());
            ask.m_yesCallback();
            Assert.False(File.Exists(shed));
            NoFailures();
        }

        private int Said(string key)
        {
            string text = Localization.instance.Localize(key);
            string printed = _out.ToString();
            int count = 0;
            for (int at = printed.IndexOf(text, StringComparison.Ordinal); at >= 0; at = printed.IndexOf(text, at + 1, StringComparison.Ordinal)) count++;
            return count;
        }

        [Fact]
        public void HuginTellsTheStoneLoreOnceAndTheRecruitLoreOnlyAfterIt()
        {
            Settler(SettlerRole.Idle);
            // After 200 frames, each lore line has been printed exactly once, the stone's before
            // the recruit's.
            GameStart.Step(200);
            Assert.Equal(1, Said("$inn_lore_stone_text"));
            Assert.Equal(1, Said("$inn_lore_recruit_text"));
            Assert.True(_out.ToString().IndexOf(Localization.instance.Localize("$inn_lore_stone_text"), StringComparison.Ordinal)
                < _out.ToString().IndexOf(Localization.instance.Localize("$inn_lore_recruit_text"), StringComparison.Ordinal));
            NoFailures();
        }

        // The news package as a peer sends it: one part, the feast news for the settlement "Hov".
        private static ZPackage News(long owner, long serial)
        {
            // Written in order: 1, owner, serial, the Center message type, 1, the news key, 1, and
            // the argument Hov.
            var package = new ZPackage();
            package.Write(1);
            package.Write(owner);
            package.Write(serial);
            package.Write((int)MessageHud.MessageType.Center);
            package.Write(1);
            package.Write("$inn_feast_news");
            package.Write(1);
            package.Write("Hov");
            return package;
        }

        [Fact]
        public void SettlementNewsFromAPeerShowsOnceAndOnlyToTheOwner()
        {
            long me = GameStart.Player.GetPlayerID();
            // One package names another owner, and serial 8 is sent twice. Only one message may
            // show, so both the owner check and the repeated serial must hold the others back.
            ZRoutedRpc.instance.InvokeRoutedRPC(0L, "inn_SettlementNews", News(me + 1, 7L));
            ZRoutedRpc.instance.InvokeRoutedRPC(0L, "inn_SettlementNews", News(me, 8L));
            ZRoutedRpc.instance.InvokeRoutedRPC(0L, "inn_SettlementNews", News(me, 8L));
            GameStart.Step(2);
            Assert.Equal(1, Said(Localization.instance.Localize("$inn_feast_news").Replace("{0}", "Hov")));
            NoFailures();
        }

        // Ctrl+click with the mouse on the large map at the given offset (in screen pixels) from its centre; the map's
        // own click goes to the game's handler too.
        private static void CtrlClickMap(int button, float dx, float dy)
        {
            // The offset is in screen pixels from the centre, with y growing upward as in Unity's
            // screen coordinates.
            EngineLoop.MoveMouse(new Vector3(Screen.width / 2f + dx, Screen.height / 2f + dy, 0f));
            WithKey(KeyCode.LeftControl, () =>
            {
                // Mouse0 plus the index gives Mouse0 for 0 and Mouse1 for 1. The button is down
                // while the map's click handler runs and for one frame after.
                EngineLoop.Press(KeyCode.Mouse0 + button);
                if (button == 0) Minimap.instance.OnMapLeftClick();
                else Minimap.instance.OnMapRightClick();
                GameStart.Step(1);
                EngineLoop.Release(KeyCode.Mouse0 + button);
                return true;
            });
            GameStart.Step(1);
        }

        [Fact]
        public void CtrlClickOnTheLargeMapBendsTheRoadThroughAViaPointAndTheMapShowsIt()
        {
            // The diagnostic log says what the map overlay painted.
            InnConfig.DebugLog.Value = true;
            Frithstone home = Stone();
            Frithstone other = Place("Innangard_Frithstone", new Vector3(120f, 0f, 0f)).GetComponent<Frithstone>();
            GameStart.Step(150);
            string code = Innangard.Trade.SettlementCode.Of(other.Net.GetZDO());
            Assert.False(string.IsNullOrEmpty(code));
            // As the trade tab's "bend the road" does: armed for the way to the other settlement, the map opened halfway.
            Innangard.Trade.RouteVias.Arm(home.PersistentId, code);
            Innangard.Trade.RouteVias.OpenMapAt(new Vector3(62f, 0f, 0f));
            GameStart.Step(2);

            // A click 10 pixels above the centre of the map opened at x 62 must land at (62, 0,
            // 40). The 300 frames pass before the road and pins are checked.
            CtrlClickMap(0, 0f, 10f);
            GameStart.Step(300);
            // The road is surveyed again through the point, laid, and drawn on the map.
            Assert.NotNull(Innangard.Trade.TradeRoute.Between(home.PersistentId, other.PersistentId));
            Assert.Contains("painted 1 route(s)", _out.ToString());
            Vector3 via = Assert.Single(Innangard.Trade.RouteVias.Now(home.Net.GetZDO(), code));
            Assert.Equal(new Vector3(62f, 0f, 40f), via);
            // The via point is pinned on the map under the name 1, and a Ctrl right click on the
            // same spot takes it off.
            Assert.Contains(Minimap.instance.m_pins, pin => pin.m_name == "1" && pin.m_pos == via);
            CtrlClickMap(1, 0f, 10f);
            Assert.Empty(Innangard.Trade.RouteVias.Now(home.Net.GetZDO(), code));
            InnConfig.DebugLog.Value = false;
            NoFailures();
        }

        [Fact]
        public void CtrlRightClickOnTheLargeMapTakesTheViaPointOffAndLeavesThePlayersOwnPin()
        {
            Frithstone home = Stone();
            Frithstone other = Place("Innangard_Frithstone", new Vector3(120f, 0f, 0f)).GetComponent<Frithstone>();
            GameStart.Step(150);
            string code = Innangard.Trade.SettlementCode.Of(other.Net.GetZDO());
            Innangard.Trade.RouteVias.Arm(home.PersistentId, code);
            Innangard.Trade.RouteVias.OpenMapAt(new Vector3(62f, 0f, 0f));
            GameStart.Step(2);
            CtrlClickMap(0, 0f, 10f);
            GameStart.Step(300);

            // The player's own pin 8 m past the point, where the right click lands.
            Minimap.PinData camp = Minimap.instance.AddPin(new Vector3(62f, 0f, 48f), Minimap.PinType.Icon0, "camp", true, false);
            CtrlClickMap(1, 0f, 12f);
            Assert.Empty(Innangard.Trade.RouteVias.Now(home.Net.GetZDO(), code));
            Assert.Contains(camp, Minimap.instance.m_pins);
            NoFailures();
        }

        [Fact]
        public void ARoadSurveyedOnTheTradeTabIsMarkedAlongItInTheWorld()
        {
            Frithstone home = Stone();
            Frithstone other = Place("Innangard_Frithstone", new Vector3(90f, 0f, 0f)).GetComponent<Frithstone>();
            GameStart.Step(200);
            GameStart.Player.Interact(home.gameObject, false, false);
            GameObject panel = Jotunn.Managers.GUIManager.CustomGUIFront;
            Click(panel, "$inn_tend_tab_trade");
            Click(panel, "$inn_trade_route_survey");
            // Steps up to 3000 frames while the surveyor is still working.
            for (int i = 0; i < 3000 && Innangard.Trade.RouteSurveyor.Working; i++) GameStart.Step(1);
            Innangard.Trade.TradeRoute.Record road = Innangard.Trade.TradeRoute.Between(home.PersistentId, other.PersistentId);
            Assert.NotNull(road);
            GameStart.Step(20);

            // Lines and stakes stand on the road, within 24 m of the player: yellow where it is still to build, and
            // a stake where each stretch still to build begins.
            var drawn = GL.LastFrameLines;
            Assert.NotEmpty(drawn);
            Vector3 me = GameStart.Player.transform.position;
            // Every line drawn in the last frame starts within 24 m of the player and lies on some
            // leg of the road. Each leg is indexed by its end point, from 1 to the last.
            foreach (var (from, to, color) in drawn)
            {
                Assert.True(Utils.DistanceXZ(from, me) <= 24f);
                Assert.Contains(Enumerable.Range(1, road.Points.Count - 1), i => OnLeg(from, road.Points[i - 1], road.Points[i]));
            }
            // The farthest line end lies between 22 and 24 m away. Some line has the yellow of
            // road still to build, and some rises 1.6 m straight up, which is a stake.
            Assert.InRange(drawn.Max(line => Utils.DistanceXZ(line.to, me)), 22f, 24f);
            Assert.Contains(drawn, line => line.color == new Color(1f, 0.85f, 0.25f, 1f));
            Assert.Contains(drawn, line => Mathf.Abs(line.to.y - line.from.y - 1.6f) < 0.01f);
            NoFailures();
        }

        // Whether the point lies (across the ground) on the leg from a to b.
        private static bool OnLeg(Vector3 point, Vector3 a, Vector3 b)
        {
            // Projects the point onto the leg across the ground, clamped to the leg's ends, and
            // measures what is left. For example, a=(0,0,0), b=(10,0,0) and point (4,3,0.02) give
            // along 0.4 and a 0.02 m gap, so the result is true.
            Vector3 leg = b - a, off = point - a;
            leg.y = 0f;
            off.y = 0f;
            float along = Mathf.Clamp01(Vector3.Dot(off, leg) / leg.sqrMagnitude);
            return (off - leg * along).magnitude < 0.05f;
        }

        [Fact]
        public void AKeySetToOpenMenusAloneOpensTheFieldPanelOfTheFieldLookedAt()
        {
            // G alone becomes the key that opens menus; it is set before the field is placed.
            InnConfig.InteractModifier.Value = new BepInEx.Configuration.KeyboardShortcut(KeyCode.G);
            InnConfig.InteractModifierAlone.Value = true;
            try
            {
                Stone();
                FarmMarker field = Place("Innangard_FarmMarker", new Vector3(2f, 0f, -2f)).GetComponent<FarmMarker>();
                // The player looks at it (the camera follows at the end of the frame, the hover the frame after).
                GameStart.Player.m_lookDir = (field.transform.position + Vector3.up * 0.3f - GameStart.Player.GetEyePoint()).normalized;
                GameStart.Step(2);
                Press(KeyCode.G);
                Shown("inn_field_panel");
                NoFailures();
            }
            finally
            {
                // The settings outlive the test: later tests use the modifier's default.
                InnConfig.InteractModifier.Value = (BepInEx.Configuration.KeyboardShortcut)InnConfig.InteractModifier.DefaultValue;
                InnConfig.InteractModifierAlone.Value = (bool)InnConfig.InteractModifierAlone.DefaultValue;
            }
        }

        [Fact]
        public void TheMapPinsTheSettlementAndTheFollowerWalkingWithThePlayer()
        {
            SettlerController ulf = Settler(SettlerRole.Follower);
            WithKey(KeyCode.LeftShift, () => GameStart.Player.Interact(ulf.gameObject, false, false));
            GameStart.Step(150);
            // After 150 frames, the map holds a pin at the stone named after the settlement and
            // one named after the follower.
            Frithstone stone = Frithstone.NearestTo(ulf.transform.position, 0L);
            Assert.NotEmpty(Innangard.Trade.SettlementName.Of(stone));
            Assert.Contains(Minimap.instance.m_pins, pin => pin.m_name == Innangard.Trade.SettlementName.Of(stone) && pin.m_pos == stone.transform.position);
            Assert.Contains(Minimap.instance.m_pins, pin => pin.m_name == ulf.DisplayName);
            NoFailures();
        }
    }
}
