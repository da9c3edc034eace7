// Stand-in for UnityEngine.Debug, a type of the Unity engine: only what the mod uses, with plain behaviour.
namespace UnityEngine
{
    public static partial class Debug
    {
    }
}
