// Stand-in for Ragdoll, a type of the game: the body a creature leaves when it dies.
public partial class Ragdoll : UnityEngine.MonoBehaviour
{
}
