// Stand-in for TreeBase, a type of the game: only what the mod uses, with plain behaviour.
public partial class TreeBase : UnityEngine.MonoBehaviour
{
}
