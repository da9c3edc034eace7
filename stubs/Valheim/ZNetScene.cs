// Stand-in for ZNetScene, a type of the game: only what the mod uses, with plain behaviour.
public partial class ZNetScene : UnityEngine.MonoBehaviour
{
}
