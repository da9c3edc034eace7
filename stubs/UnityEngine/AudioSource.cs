// Stand-in for UnityEngine.AudioSource, a type of the Unity engine: a sound source with no audio output.
namespace UnityEngine
{
    public partial class AudioSource : Behaviour
    {
    }
}
