// Stand-in for UnityEngine.ParticleSystem, a type of the Unity engine: an emitter with nothing to emit in the stand-in.
namespace UnityEngine
{
    public partial class ParticleSystem : Component
    {
    }
}
