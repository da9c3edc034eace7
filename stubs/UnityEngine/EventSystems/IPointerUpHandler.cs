// Stand-in for UnityEngine.EventSystems.IPointerUpHandler, a type of the Unity engine: only what the mod uses, with plain behaviour.
namespace UnityEngine.EventSystems
{
    public interface IPointerUpHandler : IEventSystemHandler
    {
        void OnPointerUp(PointerEventData eventData);
    }
}
