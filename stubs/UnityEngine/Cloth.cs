// Stand-in for UnityEngine.Cloth, a type of the Unity engine: a cloth simulation component (nothing simulated).
namespace UnityEngine
{
    public partial class Cloth : Component
    {
    }
}
