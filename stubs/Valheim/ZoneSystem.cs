// Stand-in for ZoneSystem, a type of the game: only what the mod uses, with plain behaviour.
public partial class ZoneSystem : UnityEngine.MonoBehaviour
{
}
