// Stand-in for UnityEngine.UI.LayoutElement, a type of the Unity engine: only what the mod uses, with plain behaviour.
namespace UnityEngine.UI
{
    public partial class LayoutElement : UnityEngine.EventSystems.UIBehaviour
    {
    }
}
