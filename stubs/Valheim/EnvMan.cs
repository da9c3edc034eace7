// Stand-in for EnvMan, a type of the game: only what the mod uses, with plain behaviour.
public partial class EnvMan : UnityEngine.MonoBehaviour
{
}
