// Stand-in for Vagon, a type of the game: only what the mod uses, with plain behaviour.
public partial class Vagon : UnityEngine.MonoBehaviour
{
}
