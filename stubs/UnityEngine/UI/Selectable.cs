// Stand-in for UnityEngine.UI.Selectable, a type of the Unity engine: only what the mod uses, with plain behaviour.
namespace UnityEngine.UI
{
    public partial class Selectable : UnityEngine.EventSystems.UIBehaviour
    {
    }
}
