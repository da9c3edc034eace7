// Stand-in for Minimap, a type of the game: only what the mod uses, with plain behaviour.
public partial class Minimap : UnityEngine.MonoBehaviour
{
}
