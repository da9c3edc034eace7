// Stand-in for Terminal, a type of the game: only what the mod uses, with plain behaviour.
public partial class Terminal : UnityEngine.MonoBehaviour
{
}
