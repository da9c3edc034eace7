// Stand-in for VisEquipment, a type of the game: only what the mod uses, with plain behaviour.
public partial class VisEquipment : UnityEngine.MonoBehaviour
{
}
