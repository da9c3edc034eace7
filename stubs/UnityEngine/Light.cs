// Stand-in for UnityEngine.Light, a type of the Unity engine: a light that lights nothing; only its enabled flag is kept.
namespace UnityEngine
{
    public partial class Light : Behaviour
    {
    }
}
