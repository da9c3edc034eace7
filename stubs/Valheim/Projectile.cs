// Stand-in for Projectile, a type of the game: only what the mod uses, with plain behaviour.
public partial class Projectile : UnityEngine.MonoBehaviour
{
}
