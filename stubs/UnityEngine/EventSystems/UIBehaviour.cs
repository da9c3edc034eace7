// Stand-in for UnityEngine.EventSystems.UIBehaviour, a type of the Unity engine: only what the mod uses, with plain behaviour.
namespace UnityEngine.EventSystems
{
    public partial class UIBehaviour : UnityEngine.MonoBehaviour
    {
    }
}
