// Stand-in for Sign, a type of the game: a sign piece with text on it (the mod only finds and removes it).
using UnityEngine;

public partial class Sign : MonoBehaviour
{
}
