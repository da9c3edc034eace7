// Stand-in for Smelter, a type of the game: only what the mod uses, with plain behaviour.
public partial class Smelter : UnityEngine.MonoBehaviour
{
}
