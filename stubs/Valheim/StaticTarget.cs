// Stand-in for StaticTarget, a type of the game: a structure a creature may attack.
public partial class StaticTarget : UnityEngine.MonoBehaviour
{
}
