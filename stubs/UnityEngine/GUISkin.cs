// Stand-in for UnityEngine.GUISkin, a type of the Unity engine: only what the mod uses, with plain behaviour.
namespace UnityEngine
{
    public partial class GUISkin : ScriptableObject
    {
    }
}
