// Stand-in for InventoryGui, a type of the game: only what the mod uses, with plain behaviour.
public partial class InventoryGui : UnityEngine.MonoBehaviour
{
}
