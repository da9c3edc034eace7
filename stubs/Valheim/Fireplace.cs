// Stand-in for Fireplace, a type of the game: only what the mod uses, with plain behaviour.
public partial class Fireplace : UnityEngine.MonoBehaviour
{
}
