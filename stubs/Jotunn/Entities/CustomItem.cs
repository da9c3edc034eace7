// Stand-in for Jotunn.Entities.CustomItem: an item cloned from a game item, with its own name and recipe.
using Jotunn.Configs;
using Jotunn.Managers;
using UnityEngine;

namespace Jotunn.Entities
{
    public class CustomItem
    {
        public CustomItem(string name, string basePrefabName, ItemConfig itemConfig)
        {
            ItemConfig = itemConfig;
            ItemPrefab = PrefabManager.Instance.CreateClonedPrefab(name, basePrefabName);
            ItemDrop = ItemPrefab != null ? ItemPrefab.GetComponent<ItemDrop>() : null;
            if (ItemDrop == null)
            {
                return;
            }
            ItemDrop.m_itemData.m_dropPrefab = ItemPrefab;
            // Only Name is applied here. Jotunn applies the whole ItemConfig to the cloned prefab,
            // including its description and icons.
            if (itemConfig.Name != null)
            {
                ItemDrop.m_itemData.m_shared.m_name = itemConfig.Name;
            }
        }

        public GameObject ItemPrefab { get; }

        public ItemDrop ItemDrop { get; }

        public ItemConfig ItemConfig { get; }
    }
}
