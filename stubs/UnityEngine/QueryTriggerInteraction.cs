// Stand-in for UnityEngine.QueryTriggerInteraction, a type of the Unity engine: whether physics queries see triggers.
namespace UnityEngine
{
    public enum QueryTriggerInteraction
    {
        UseGlobal = 0,
        Ignore = 1,
        Collide = 2,
    }
}
