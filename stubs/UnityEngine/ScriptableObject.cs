// Stand-in for UnityEngine.ScriptableObject, a type of the Unity engine: only what the mod uses, with plain behaviour.
namespace UnityEngine
{
    public partial class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)System.Activator.CreateInstance(typeof(T), true);
    }
}
