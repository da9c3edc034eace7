// Stand-in for ItemDrop, a type of the game: only what the mod uses, with plain behaviour.
public partial class ItemDrop : UnityEngine.MonoBehaviour
{
}
