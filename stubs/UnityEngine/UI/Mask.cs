// Stand-in for UnityEngine.UI.Mask, a type of the Unity engine: clips its children to its graphic; nothing is drawn, so nothing is clipped.
namespace UnityEngine.UI
{
    public partial class Mask : UnityEngine.EventSystems.UIBehaviour
    {
    }
}
