// Stand-in for Container, a type of the game: only what the mod uses, with plain behaviour.
public partial class Container : UnityEngine.MonoBehaviour
{
}
