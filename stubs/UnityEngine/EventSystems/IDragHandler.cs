// Stand-in for UnityEngine.EventSystems.IDragHandler, a type of the Unity engine: only what the mod uses, with plain behaviour.
namespace UnityEngine.EventSystems
{
    public interface IDragHandler : IEventSystemHandler
    {
        void OnDrag(PointerEventData eventData);
    }
}
