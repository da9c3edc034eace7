// Stand-in for UnityEngine.TextAnchor, a type of the Unity engine: only what the mod uses, with plain behaviour.
namespace UnityEngine
{
    public enum TextAnchor
    {
    }
}
