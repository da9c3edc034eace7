// Stand-in for Pathfinding, a type of the game: only what the mod uses, with plain behaviour.
public partial class Pathfinding : UnityEngine.MonoBehaviour
{
}
