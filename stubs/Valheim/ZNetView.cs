// Stand-in for ZNetView, a type of the game: only what the mod uses, with plain behaviour.
public partial class ZNetView : UnityEngine.MonoBehaviour
{
}
