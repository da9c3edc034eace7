// Stand-in for UnityEngine.Font, a type of the Unity engine: only what the mod uses, with plain behaviour.
namespace UnityEngine
{
    public partial class Font : Object
    {
    }
}
