// Stand-in for WearNTear, a type of the game: only what the mod uses, with plain behaviour.
public partial class WearNTear : UnityEngine.MonoBehaviour
{
}
