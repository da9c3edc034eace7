// Stand-in for Pickable, a type of the game: only what the mod uses, with plain behaviour.
public partial class Pickable : UnityEngine.MonoBehaviour
{
}
