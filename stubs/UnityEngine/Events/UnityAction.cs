// Stand-in for UnityEngine.Events.UnityAction, a type of the Unity engine: the delegates that UI events call.
namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);
}
