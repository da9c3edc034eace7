// Stand-in for MineRock5, a type of the game: only what the mod uses, with plain behaviour.
public partial class MineRock5 : UnityEngine.MonoBehaviour
{
}
