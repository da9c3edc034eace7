// Stand-in for CraftingStation, a type of the game: only what the mod uses, with plain behaviour.
public partial class CraftingStation : UnityEngine.MonoBehaviour
{
}
