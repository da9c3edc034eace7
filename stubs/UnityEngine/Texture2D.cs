// Stand-in for UnityEngine.Texture2D, a type of the Unity engine: only what the mod uses, with plain behaviour.
namespace UnityEngine
{
    public partial class Texture2D : Texture
    {
    }
}
