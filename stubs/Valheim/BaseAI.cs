// Stand-in for BaseAI, a type of the game: only what the mod uses, with plain behaviour.
public partial class BaseAI : UnityEngine.MonoBehaviour
{
}
