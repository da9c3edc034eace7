// Stand-in for KeyHints, a type of the game: only what the mod uses, with plain behaviour.
public partial class KeyHints : UnityEngine.MonoBehaviour
{
}
