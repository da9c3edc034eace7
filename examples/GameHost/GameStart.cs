using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using Jotunn.Managers;
using UnityEngine;

namespace GameHost
{
    /// <summary>
    /// The host's part, in one place for the host program and the tests: loads the plugin as BepInEx does, starts the
    /// game stand-in with one world and a local player, raises the moments Jotunn waits for, steps frames and stops.
    /// </summary>
    public static class GameStart
    {
        /// <summary>Seconds one frame lasts.</summary>
        public const float FrameTime = 0.02f;

        /// <summary>The object carrying the game's managers (ZNet, ZNetScene, ObjectDB, the console, ...).</summary>
        public static GameObject GameMain { get; private set; }

        /// <summary>The local player's character.</summary>
        public static Player Player { get; private set; }

        private static GameObject s_gui;
        private static GameObject s_camera;

        /// <summary>
        /// Points the loader's folders at <paramref name="gameRoot"/>, loads the plugins of the Innangard assembly,
        /// then starts the world <paramref name="worldName"/> with the local player <paramref name="playerName"/>.
        /// </summary>
        public static void Start(string gameRoot, string worldName, string playerName)
        {
            LoadGame(gameRoot);

            // The game's managers wake together (ZNet first) once their object turns active; the
            // prefabs are listed before, so ZNetScene finds them when it wakes.
            ZNet.m_world = new World(worldName);
            GameMain = new GameObject("_GameMain");
            GameMain.SetActive(false);
            GameMain.AddComponent<ZNet>();
            ZNetScene scene = GameMain.AddComponent<ZNetScene>();
            ObjectDB objectDB = GameMain.AddComponent<ObjectDB>();
            GameMain.AddComponent<ZoneSystem>();
            GameMain.AddComponent<EnvMan>();
            GameMain.AddComponent<Game>();
            GameMain.AddComponent<Console>();
            GameMain.AddComponent<Chat>();
            GameMain.AddComponent<MessageHud>();
            GameMain.AddComponent<Minimap>();
            GameMain.AddComponent<Tutorial>();
            GamePrefabs.Fill(scene, objectDB);
            GameMain.SetActive(true);

            // The moments at which Jotunn hands the mod's prefabs, items and pieces to the game.
            PrefabManager.Instance.AnnounceVanillaPrefabs();
            PrefabManager.Instance.RegisterToZNetScene(ZNetScene.instance);
            ItemManager.Instance.RegisterToObjectDB(ObjectDB.instance);
            PieceManager.Instance.RegisterInPieceTables();

            Player = SpawnPlayer(playerName, Vector3.zero, ZNet.GetUID());
            // The game's main camera, which follows the player's eyes.
            s_camera = new GameObject("Main Camera", typeof(Camera), typeof(GameCamera));

            s_gui = new GameObject("GUI");
            InventoryScreen(s_gui.transform);
            PauseMenu(s_gui.transform);
            HudParts(s_gui.transform);
            GUIManager.Instance.CreateCustomGUI(s_gui.transform);
            MinimapManager.Instance.AnnounceVanillaMap();
            Step(5);
        }

        /// <summary>
        /// Points the loader's folders at <paramref name="gameRoot"/>, loads the plugins of the Innangard assembly and
        /// stays at the game's main menu: the start menu and the console run, with no world loaded.
        /// </summary>
        public static void StartAtMenu(string gameRoot)
        {
            LoadGame(gameRoot);
            GameMain = new GameObject("_GameMain", typeof(FejdStartup), typeof(Console));
            Step(5);
        }

        private static void LoadGame(string gameRoot)
        {
            Paths.SetGameRoot(gameRoot);
            // The game's own save folder (worlds, backups) sits in the game folder too.
            Application.persistentDataPath = Path.Combine(gameRoot, "userdata");
            // The game's Steam library, which the game loads at its start.
            Assembly.Load(new AssemblyName("com.rlabrecque.steamworks.net"));
            // As at the game's start: BepInEx creates each plugin on its manager object, so Awake runs.
            Chainloader.LoadPlugins(Assembly.Load(new AssemblyName("Innangard")));
        }

        // A player's body from the game's Player prefab, on the ground; the running game's character, around which
        // the world is loaded.
        private static Player SpawnPlayer(string playerName, Vector3 at, long playerID)
        {
            at.y = ZoneSystem.instance.GetGroundHeight(at);
            GameObject body = Object.Instantiate(ZNetScene.instance.GetPrefab("Player"), at, Quaternion.identity);
            Player player = body.GetComponent<Player>();
            player.m_playerID = playerID;
            player.m_playerName = playerName;
            ZDO zdo = player.m_nview.GetZDO();
            zdo.Set(ZDOVars.s_playerID, playerID);
            zdo.Set(ZDOVars.s_playerName, playerName);
            Player.m_localPlayer = player;
            ZNet.instance.SetCharacterID(zdo.m_uid);
            return player;
        }

        /// <summary>
        /// A second player's game in this process, a peer of the world's server: its player
        /// <paramref name="playerName"/> enters at <paramref name="at"/>, made in that game, so the peer owns its
        /// character. <c>ZNet.instance.RunAs(peer.m_uid, ...)</c> runs code in that game.
        /// </summary>
        public static ZNetPeer Join(string playerName, Vector3 at)
        {
            System.Random random = new System.Random();
            ZNetPeer peer = new ZNetPeer { m_uid = random.NextInt64(1L, long.MaxValue), m_playerName = playerName, m_refPos = at };
            ZNet.instance.m_peers.Add(peer);
            ZNet.instance.RunAs(peer.m_uid, () => SpawnPlayer(playerName, at, random.NextInt64(1L, long.MaxValue)));
            return peer;
        }

        // The game's inventory window with the container panel beside it: the chest's name and its grid of slots.
        private static void InventoryScreen(Transform gui)
        {
            GameObject screen = new GameObject("Inventory_screen", typeof(RectTransform));
            screen.transform.SetParent(gui, false);
            screen.SetActive(false);
            InventoryGui inventoryGui = screen.AddComponent<InventoryGui>();
            inventoryGui.m_container = new GameObject("Container", typeof(RectTransform)).GetComponent<RectTransform>();
            inventoryGui.m_container.SetParent(screen.transform, false);
            inventoryGui.m_containerName = new GameObject("Name", typeof(RectTransform)).AddComponent<UnityEngine.UI.Text>();
            inventoryGui.m_containerName.transform.SetParent(inventoryGui.m_container, false);
            inventoryGui.m_containerGrid = new GameObject("ContainerGrid", typeof(RectTransform)).AddComponent<InventoryGrid>();
            inventoryGui.m_containerGrid.transform.SetParent(inventoryGui.m_container, false);
            inventoryGui.m_container.gameObject.SetActive(false);
            screen.SetActive(true);
        }

        // The game's pause menu with its column of entries, Settings among them, each labelled by a TextMeshPro text.
        private static void PauseMenu(Transform gui)
        {
            GameObject menu = new GameObject("Menu", typeof(RectTransform));
            menu.transform.SetParent(gui, false);
            menu.SetActive(false);
            Menu pause = menu.AddComponent<Menu>();
            Transform entries = new GameObject("MenuEntries", typeof(RectTransform)).transform;
            entries.SetParent(menu.transform, false);
            foreach (string entry in new[] { "Continue", "Settings", "Logout" })
            {
                GameObject button = new GameObject(entry, typeof(RectTransform));
                button.transform.SetParent(entries, false);
                GameObject label = new GameObject("Text", typeof(RectTransform));
                label.transform.SetParent(button.transform, false);
                label.AddComponent<TMPro.TextMeshProUGUI>().text = entry;
                if (entry == "Settings") pause.m_settingsButton = button.AddComponent<UnityEngine.UI.Button>();
                else button.AddComponent<UnityEngine.UI.Button>();
            }
            menu.SetActive(true);
        }

        // The HUD's parts the mod reaches: the HUD itself, the key hints with the build rows (key and label in each),
        // the text box asking for a line, and the popup stack.
        private static void HudParts(Transform gui)
        {
            GameObject hud = new GameObject("hud", typeof(RectTransform));
            hud.transform.SetParent(gui, false);
            hud.SetActive(false);
            hud.AddComponent<Hud>();
            hud.AddComponent<UnifiedPopup>();

            KeyHints hints = hud.AddComponent<KeyHints>();
            hints.m_buildHints = new GameObject("BuildHints", typeof(RectTransform));
            hints.m_buildHints.transform.SetParent(hud.transform, false);
            hints.m_buildHints.AddComponent<UnityEngine.UI.VerticalLayoutGroup>();
            UnityEngine.UI.Text Row(string key, string label)
            {
                GameObject row = new GameObject(label, typeof(RectTransform));
                row.transform.SetParent(hints.m_buildHints.transform, false);
                GameObject keyText = new GameObject("Key", typeof(RectTransform));
                keyText.transform.SetParent(row.transform, false);
                GameObject labelText = new GameObject("Text", typeof(RectTransform));
                labelText.transform.SetParent(row.transform, false);
                labelText.AddComponent<UnityEngine.UI.Text>().text = label;
                UnityEngine.UI.Text shown = keyText.AddComponent<UnityEngine.UI.Text>();
                shown.text = key;
                return shown;
            }
            Row("Mouse1", "Place");
            hints.m_buildRotateKey = Row("Scroll", "Rotate");
            hints.m_buildAlternativePlacingKey = Row("Shift", "Alternative placing");
            hints.m_cycleSnapKey = Row("Q", "Cycle snap points");

            TextInput textInput = hud.AddComponent<TextInput>();
            textInput.m_panel = new GameObject("TextInput", typeof(RectTransform));
            textInput.m_panel.transform.SetParent(hud.transform, false);
            textInput.m_inputField = textInput.m_panel.AddComponent<UnityEngine.UI.InputField>();
            textInput.m_panel.SetActive(false);
            hud.SetActive(true);
        }

        /// <summary>Steps <paramref name="frames"/> frames, so every live object updates.</summary>
        public static void Step(int frames)
        {
            for (int i = 0; i < frames; i++)
            {
                EngineLoop.Step(FrameTime);
            }
        }

        /// <summary>Runs one typed line on the game's console.</summary>
        public static void Type(string line) => Console.instance.TryRunCommand(line);

        /// <summary>
        /// Quits the world: it unloads (its objects, its ground, the player, the GUI and the game's managers) at the end
        /// of the next frame. The plugins stay loaded, as BepInEx loads each once per run (their static state could
        /// not begin afresh anyway), so a later Start enters a new world with them.
        /// </summary>
        public static void Stop()
        {
            EngineLoop.Quit();
            // At the main menu no world is loaded: only the menu goes.
            if (ZNet.instance == null)
            {
                Object.Destroy(GameMain);
                Step(1);
                return;
            }
            foreach (ZNetView view in ZNetScene.instance.m_instances.Values)
            {
                if (view != null) Object.Destroy(view.gameObject);
            }
            foreach (Heightmap zone in ZoneSystem.instance.m_zones.Values)
            {
                Object.Destroy(zone.gameObject);
            }
            Object.Destroy(Player.gameObject);
            Object.Destroy(s_gui);
            Object.Destroy(s_camera);
            Object.Destroy(GameMain);
            Step(1);
        }
    }
}
