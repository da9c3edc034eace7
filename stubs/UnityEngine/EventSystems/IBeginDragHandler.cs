// Stand-in for UnityEngine.EventSystems.IBeginDragHandler, a type of the Unity engine: only what the mod uses, with plain behaviour.
namespace UnityEngine.EventSystems
{
    public interface IBeginDragHandler : IEventSystemHandler
    {
        void OnBeginDrag(PointerEventData eventData);
    }
}
