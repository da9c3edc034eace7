// Stand-in for Fermenter, a type of the game: a fermenter piece (the mod only finds where fermenters stand).
using UnityEngine;

public partial class Fermenter : MonoBehaviour
{
}
