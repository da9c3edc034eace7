// Stand-in for UnityEngine.EventSystems.UIBehaviour, a type of the Unity engine: the base of UI components, with the life calls they may take.
namespace UnityEngine.EventSystems
{
    public partial class UIBehaviour : UnityEngine.MonoBehaviour
    {
        protected virtual void OnEnable()
        {
        }

        protected virtual void OnDisable()
        {
        }
    }
}
