// Stand-in for InventoryGrid, a type of the game: only what the mod uses, with plain behaviour.
public partial class InventoryGrid : UnityEngine.MonoBehaviour
{
}
