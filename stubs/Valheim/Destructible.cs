// Stand-in for Destructible, a type of the game: only what the mod uses, with plain behaviour.
public partial class Destructible : UnityEngine.MonoBehaviour
{
}
