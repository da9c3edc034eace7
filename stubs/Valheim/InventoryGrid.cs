// Stand-in for InventoryGrid, a type of the game: the slots showing one inventory, one element per slot.
using System.Collections.Generic;
using UnityEngine;

public partial class InventoryGrid : MonoBehaviour
{
    public Inventory m_inventory;
    public List<InventoryElement> m_elements = new List<InventoryElement>();
    public ItemDrop.ItemData m_selected;

    // Shows the inventory; the slots are made anew when its size differs from the ones shown.
    public void UpdateInventory(Inventory inventory)
    {
        m_inventory = inventory;
        int width = inventory != null ? inventory.GetWidth() : 0, height = inventory != null ? inventory.GetHeight() : 0;
        if (m_elements.Count == width * height) return;
        foreach (InventoryElement old in m_elements) Destroy(old.gameObject);
        m_elements.Clear();
        for (int y = 0; y < height; y++)
            for (int x = 0; x < width; x++)
            {
                InventoryElement element = new GameObject("ItemElement", typeof(RectTransform)).AddComponent<InventoryElement>();
                element.transform.SetParent(transform, false);
                element.Position = new Vector2i(x, y);
                m_elements.Add(element);
            }
    }
}
