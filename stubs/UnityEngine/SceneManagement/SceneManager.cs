// Stand-in for UnityEngine.SceneManagement.SceneManager, a type of the Unity engine: scene loading (the mod names the
// namespace only; the stand-in has one scene that never changes).
namespace UnityEngine.SceneManagement
{
    public static partial class SceneManager
    {
    }
}
