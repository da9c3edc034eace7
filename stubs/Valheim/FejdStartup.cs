// Stand-in for FejdStartup, a type of the game: only what the mod uses, with plain behaviour.
public partial class FejdStartup : UnityEngine.MonoBehaviour
{
}
