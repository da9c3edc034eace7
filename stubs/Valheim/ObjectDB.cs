// Stand-in for ObjectDB, a type of the game: only what the mod uses, with plain behaviour.
public partial class ObjectDB : UnityEngine.MonoBehaviour
{
}
