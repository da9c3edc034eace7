// Stand-in for UnityEngine.EventSystems.BaseEventData, a type of the Unity engine: the base of the event data handed to handlers.
namespace UnityEngine.EventSystems
{
    public class BaseEventData
    {
        public BaseEventData(EventSystem eventSystem)
        {
        }
    }
}
