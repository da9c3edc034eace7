// Stand-in for Skills, a type of the game: only what the mod uses, with plain behaviour.
public partial class Skills : UnityEngine.MonoBehaviour
{
}
