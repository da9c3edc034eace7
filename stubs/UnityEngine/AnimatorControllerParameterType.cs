// Stand-in for UnityEngine.AnimatorControllerParameterType, a type of the Unity engine: only what the mod uses, with plain behaviour.
namespace UnityEngine
{
    public enum AnimatorControllerParameterType
    {
    }
}
