// Stand-in for Chair, a type of the game: only what the mod uses, with plain behaviour.
public partial class Chair : UnityEngine.MonoBehaviour
{
}
