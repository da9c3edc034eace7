// Stand-in for ImpactEffect, a type of the game: only what the mod uses, with plain behaviour.
public partial class ImpactEffect : UnityEngine.MonoBehaviour
{
}
