// Stand-in for Tameable, a type of the game: marks a creature that can be tamed.
public partial class Tameable : UnityEngine.MonoBehaviour
{
}
