// Stand-in for UnityEngine.Joint, a type of the Unity engine: a physics joint component (nothing simulated).
namespace UnityEngine
{
    public partial class Joint : Component
    {
    }
}
