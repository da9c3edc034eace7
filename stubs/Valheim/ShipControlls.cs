// Stand-in for ShipControlls, a type of the game: only what the mod uses, with plain behaviour.
public partial class ShipControlls : UnityEngine.MonoBehaviour
{
}
