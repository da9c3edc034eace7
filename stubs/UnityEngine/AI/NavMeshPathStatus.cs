// Stand-in for UnityEngine.AI.NavMeshPathStatus, a type of the Unity engine: whether a path reaches its target.
namespace UnityEngine.AI
{
    public enum NavMeshPathStatus
    {
        PathComplete = 0,
        PathPartial = 1,
        PathInvalid = 2
    }
}
