// Stand-in for CircleProjector, a type of the game: draws a ward's circle on the ground (nothing is drawn here).
using UnityEngine;

public partial class CircleProjector : MonoBehaviour
{
}
