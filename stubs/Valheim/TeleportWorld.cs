// Stand-in for TeleportWorld, a type of the game: a portal piece (the mod only finds where portals stand).
using UnityEngine;

public partial class TeleportWorld : MonoBehaviour
{
}
