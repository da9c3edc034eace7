// Stand-in for Ship, a type of the game: only what the mod uses, with plain behaviour.
public partial class Ship : UnityEngine.MonoBehaviour
{
}
