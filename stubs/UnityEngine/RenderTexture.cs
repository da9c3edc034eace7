// Stand-in for UnityEngine.RenderTexture, a type of the Unity engine: only what the mod uses, with plain behaviour.
namespace UnityEngine
{
    public partial class RenderTexture : Texture
    {
    }
}
