// Stand-in for TreeLog, a type of the game: only what the mod uses, with plain behaviour.
public partial class TreeLog : UnityEngine.MonoBehaviour
{
}
