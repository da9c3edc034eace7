// Stand-in for UnityEngine.EventSystems.IEndDragHandler, a type of the Unity engine: only what the mod uses, with plain behaviour.
namespace UnityEngine.EventSystems
{
    public interface IEndDragHandler : IEventSystemHandler
    {
        void OnEndDrag(PointerEventData eventData);
    }
}
