// Stand-in for EnemyHud, a type of the game: only what the mod uses, with plain behaviour.
public partial class EnemyHud : UnityEngine.MonoBehaviour
{
}
