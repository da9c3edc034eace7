// Stand-in for PlayerController, a type of the game: only what the mod uses, with plain behaviour.
public partial class PlayerController : UnityEngine.MonoBehaviour
{
}
