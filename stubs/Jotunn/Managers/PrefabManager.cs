// Stand-in for Jotunn.Managers.PrefabManager: makes and keeps the mods' prefabs and hands them to the game's ZNetScene.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Jotunn.Managers
{
    public class PrefabManager
    {
        private static PrefabManager _instance;
        private readonly Dictionary<string, GameObject> _prefabs = new Dictionary<string, GameObject>();
        // Prefabs live under this inactive object, so their components do not wake up.
        private GameObject _container;
        private ZNetScene _scene;

        public static PrefabManager Instance => _instance ?? (_instance = new PrefabManager());

        // The host raises this through AnnounceVanillaPrefabs once the game's prefabs exist.
        public static event Action OnVanillaPrefabsAvailable;

        private Transform Container
        {
            get
            {
                if (_container == null)
                {
                    _container = new GameObject("Jotunn_PrefabContainer");
                    _container.SetActive(false);
                }
                return _container.transform;
            }
        }

        public void AnnounceVanillaPrefabs()
        {
            OnVanillaPrefabsAvailable?.Invoke();
        }

        // Gives every kept prefab (and every later one) to the scene, so it can be spawned by name.
        public void RegisterToZNetScene(ZNetScene scene)
        {
            _scene = scene;
            foreach (GameObject prefab in _prefabs.Values)
            {
                Register(scene, prefab);
            }
        }

        public void AddPrefab(GameObject prefab)
        {
            if (prefab == null)
            {
                return;
            }
            if (_prefabs.TryGetValue(prefab.name, out GameObject known) && known != null && known != prefab)
            {
                Logger.LogWarning($"A prefab named {prefab.name} was added already");
                return;
            }
            _prefabs[prefab.name] = prefab;
            if (_scene != null)
            {
                Register(_scene, prefab);
            }
        }

        // A mod's prefab first, then the game's network prefabs, then its items.
        public GameObject GetPrefab(string name)
        {
            if (name == null)
            {
                return null;
            }
            if (_prefabs.TryGetValue(name, out GameObject prefab) && prefab != null)
            {
                return prefab;
            }
            prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(name) : null;
            // Jotunn's last fallback is its cache of all loaded prefabs, but this stub looks only
            // among ObjectDB's items, so a prefab found in neither the scene nor ObjectDB gives
            // null here.
            if (prefab == null && ObjectDB.instance != null)
            {
                prefab = ObjectDB.instance.GetItemPrefab(name);
            }
            return prefab;
        }

        public GameObject CreateEmptyPrefab(string name, bool addZNetView = true)
        {
            var prefab = new GameObject(name);
            prefab.transform.SetParent(Container, false);
            if (addZNetView)
            {
                prefab.AddComponent<ZNetView>();
            }
            return prefab;
        }

        public GameObject CreateClonedPrefab(string name, string baseName)
        {
            GameObject original = GetPrefab(baseName);
            if (original == null)
            {
                Logger.LogWarning($"Could not clone {baseName} as {name}: there is no prefab called {baseName}");
                return null;
            }
            return CreateClonedPrefab(name, original);
        }

        public GameObject CreateClonedPrefab(string name, GameObject prefabOriginal)
        {
            if (prefabOriginal == null)
            {
                return null;
            }
            GameObject clone = UnityEngine.Object.Instantiate(prefabOriginal, Container, false);
            clone.name = name;
            return clone;
        }

        private static void Register(ZNetScene scene, GameObject prefab)
        {
            int hash = prefab.name.GetStableHashCode();
            if (scene.m_namedPrefabs.ContainsKey(hash))
            {
                return;
            }
            scene.m_prefabs.Add(prefab);
            scene.m_namedPrefabs[hash] = prefab;
        }
    }
}
