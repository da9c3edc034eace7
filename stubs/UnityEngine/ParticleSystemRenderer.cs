// Stand-in for UnityEngine.ParticleSystemRenderer, a type of the Unity engine: the renderer of a particle system; draws nothing.
namespace UnityEngine
{
    public partial class ParticleSystemRenderer : Renderer
    {
    }
}
