// Stand-in for TombStone, a type of the game: only what the mod uses, with plain behaviour.
public partial class TombStone : UnityEngine.MonoBehaviour
{
}
