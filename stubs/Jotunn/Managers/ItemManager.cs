// Stand-in for Jotunn.Managers.ItemManager: keeps the mods' items and gives them, with their recipes, to the game's ObjectDB.
using System.Collections.Generic;
using System.Linq;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;

namespace Jotunn.Managers
{
    public class ItemManager
    {
        private static ItemManager _instance;
        private readonly List<CustomItem> _items = new List<CustomItem>();
        private ObjectDB _database;

        public static ItemManager Instance => _instance ?? (_instance = new ItemManager());

        public bool AddItem(CustomItem customItem)
        {
            if (customItem?.ItemDrop == null || _items.Contains(customItem))
            {
                return false;
            }
            _items.Add(customItem);
            PrefabManager.Instance.AddPrefab(customItem.ItemPrefab);
            if (_database != null)
            {
                Register(_database, customItem);
            }
            return true;
        }

        // Gives every kept item (and every later one) to the database; the host calls this once
        // the game's ObjectDB holds its own items.
        public void RegisterToObjectDB(ObjectDB objectDB)
        {
            _database = objectDB;
            foreach (CustomItem item in _items)
            {
                Register(objectDB, item);
            }
        }

        private static void Register(ObjectDB objectDB, CustomItem item)
        {
            if (!objectDB.m_items.Contains(item.ItemPrefab))
            {
                objectDB.m_items.Add(item.ItemPrefab);
            }
            ItemConfig config = item.ItemConfig;
            if (config?.Requirements == null || config.Requirements.Length == 0
                || objectDB.m_recipes.Any(recipe => recipe != null && recipe.m_item == item.ItemDrop))
            {
                return;
            }
            Recipe made = ScriptableObject.CreateInstance<Recipe>();
            made.name = "Recipe_" + item.ItemPrefab.name;
            made.m_item = item.ItemDrop;
            // The crafted amount and minimum station level are fixed at 1 here. Jotunn takes them
            // from the ItemConfig's Amount and MinStationLevel.
            made.m_amount = 1;
            made.m_enabled = true;
            made.m_minStationLevel = 1;
            made.m_craftingStation = PrefabManager.Instance.GetPrefab(config.CraftingStation)?.GetComponent<CraftingStation>();
            made.m_resources = RequirementConfig.GetRequirements(config.Requirements);
            objectDB.m_recipes.Add(made);
        }
    }
}
