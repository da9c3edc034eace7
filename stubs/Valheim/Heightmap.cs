// Stand-in for Heightmap, a type of the game: only what the mod uses, with plain behaviour.
public partial class Heightmap : UnityEngine.MonoBehaviour
{
}
