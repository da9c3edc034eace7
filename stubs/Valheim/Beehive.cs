// Stand-in for Beehive, a type of the game: only what the mod uses, with plain behaviour.
public partial class Beehive : UnityEngine.MonoBehaviour
{
}
