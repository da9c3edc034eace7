// Stand-in for InventoryElement, a type of the game: one slot of an InventoryGrid.
using UnityEngine;

public partial class InventoryElement : MonoBehaviour
{
    public Vector2i Position;
    public UnityEngine.UI.Image m_equiped;
}
