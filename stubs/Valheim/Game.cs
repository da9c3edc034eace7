// Stand-in for Game, a type of the game: only what the mod uses, with plain behaviour.
public partial class Game : UnityEngine.MonoBehaviour
{
}
