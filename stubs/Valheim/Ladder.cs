// Stand-in for Ladder, a type of the game: only what the mod uses, with plain behaviour.
public partial class Ladder : UnityEngine.MonoBehaviour
{
}
