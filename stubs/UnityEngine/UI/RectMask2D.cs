// Stand-in for UnityEngine.UI.RectMask2D, a type of the Unity engine: clips its children to its rect; nothing is drawn, so nothing is clipped.
namespace UnityEngine.UI
{
    public partial class RectMask2D : UnityEngine.EventSystems.UIBehaviour
    {
    }
}
