// Stand-in for Plant, a type of the game: only what the mod uses, with plain behaviour.
public partial class Plant : UnityEngine.MonoBehaviour
{
}
