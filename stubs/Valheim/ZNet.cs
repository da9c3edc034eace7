// Stand-in for ZNet, a type of the game: only what the mod uses, with plain behaviour.
public partial class ZNet : UnityEngine.MonoBehaviour
{
}
