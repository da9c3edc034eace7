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

        /// <summary>
        /// Points the loader's folders at <paramref name="gameRoot"/>, loads the plugins of the Innangard assembly,
        /// then starts the world <paramref name="worldName"/> with the local player <paramref name="playerName"/>.
        /// </summary>
        public static void Start(string gameRoot, string worldName, string playerName)
        {
            Paths.SetGameRoot(gameRoot);
            // As at the game's start: BepInEx creates each plugin on its manager object, so Awake runs.
            Chainloader.LoadPlugins(Assembly.Load(new AssemblyName("Innangard")));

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
            GamePrefabs.Fill(scene, objectDB);
            GameMain.SetActive(true);

            // The moments at which Jotunn hands the mod's prefabs, items and pieces to the game.
            PrefabManager.Instance.AnnounceVanillaPrefabs();
            PrefabManager.Instance.RegisterToZNetScene(ZNetScene.instance);
            ItemManager.Instance.RegisterToObjectDB(ObjectDB.instance);
            PieceManager.Instance.RegisterInPieceTables();

            SpawnPlayer(playerName);

            s_gui = new GameObject("GUI");
            GUIManager.Instance.CreateCustomGUI(s_gui.transform);
            MinimapManager.Instance.AnnounceVanillaMap();
            Step(5);
        }

        // The player's body from the game's Player prefab, on the ground at the world's centre; its character is
        // the reference position around which the world is loaded.
        private static void SpawnPlayer(string playerName)
        {
            Vector3 spawn = new Vector3(0f, ZoneSystem.instance.GetGroundHeight(Vector3.zero), 0f);
            GameObject body = Object.Instantiate(ZNetScene.instance.GetPrefab("Player"), spawn, Quaternion.identity);
            Player = body.GetComponent<Player>();
            Player.m_playerID = ZNet.GetUID();
            Player.m_playerName = playerName;
            ZDO zdo = Player.m_nview.GetZDO();
            zdo.Set(ZDOVars.s_playerID, Player.m_playerID);
            zdo.Set(ZDOVars.s_playerName, playerName);
            Player.m_localPlayer = Player;
            ZNet.instance.SetCharacterID(zdo.m_uid);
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
            Object.Destroy(GameMain);
            Step(1);
        }
    }
}
