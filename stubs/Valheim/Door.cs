// Stand-in for Door, a type of the game: only what the mod uses, with plain behaviour.
public partial class Door : UnityEngine.MonoBehaviour
{
}
