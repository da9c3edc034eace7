// Stand-in for UnityEngine.AnimatorStateInfo, a type of the Unity engine: the state an animator layer is in.
namespace UnityEngine
{
    public partial struct AnimatorStateInfo
    {
        public int tagHash { get; }
        public float length { get; }
        public bool loop { get; }
    }
}
