// Stand-in for Menu, a type of the game: only what the mod uses, with plain behaviour.
public partial class Menu : UnityEngine.MonoBehaviour
{
}
