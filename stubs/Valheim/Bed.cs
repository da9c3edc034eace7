// Stand-in for Bed, a type of the game: only what the mod uses, with plain behaviour.
public partial class Bed : UnityEngine.MonoBehaviour
{
}
