// Stand-in for Piece, a type of the game: only what the mod uses, with plain behaviour.
public partial class Piece : UnityEngine.MonoBehaviour
{
}
