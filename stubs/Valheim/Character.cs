// Stand-in for Character, a type of the game: only what the mod uses, with plain behaviour.
public partial class Character : UnityEngine.MonoBehaviour
{
}
