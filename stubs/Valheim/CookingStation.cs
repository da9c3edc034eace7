// Stand-in for CookingStation, a type of the game: only what the mod uses, with plain behaviour.
public partial class CookingStation : UnityEngine.MonoBehaviour
{
}
