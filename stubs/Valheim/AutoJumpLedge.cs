// Stand-in for AutoJumpLedge, a type of the game: a ledge on a piece that characters step up onto (the mod only finds where they are).
using UnityEngine;

public partial class AutoJumpLedge : MonoBehaviour
{
}
