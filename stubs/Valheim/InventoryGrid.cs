// Stand-in for InventoryGrid, a type of the game: the slots showing one inventory.
using System.Collections.Generic;
using UnityEngine;

public partial class InventoryGrid : MonoBehaviour
{
    public Inventory m_inventory;
    public List<InventoryElement> m_elements = new List<InventoryElement>();
    public ItemDrop.ItemData m_selected;
}
