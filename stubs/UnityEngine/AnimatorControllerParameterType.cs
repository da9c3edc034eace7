// Stand-in for UnityEngine.AnimatorControllerParameterType, a type of the Unity engine: the kinds of animator parameter.
namespace UnityEngine
{
    public enum AnimatorControllerParameterType
    {
        Float = 1,
        Int = 3,
        Bool = 4,
        Trigger = 9,
    }
}
