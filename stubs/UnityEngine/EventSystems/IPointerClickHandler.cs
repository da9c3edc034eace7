// Stand-in for UnityEngine.EventSystems.IPointerClickHandler, a type of the Unity engine: only what the mod uses, with plain behaviour.
namespace UnityEngine.EventSystems
{
    public interface IPointerClickHandler : IEventSystemHandler
    {
        void OnPointerClick(PointerEventData eventData);
    }
}
