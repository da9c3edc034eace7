// Stand-in for UnityEngine.AnimatorControllerParameter, a type of the Unity engine: one parameter an Animator has.
namespace UnityEngine
{
    public partial class AnimatorControllerParameter
    {
        internal AnimatorControllerParameter(string name, int nameHash, AnimatorControllerParameterType type)
        {
            this.name = name;
            this.nameHash = nameHash;
            this.type = type;
        }

        public string name { get; }
        public int nameHash { get; }
        public AnimatorControllerParameterType type { get; }
    }
}
