// Stand-in for UnityEngine.AsyncOperation, a type of the Unity engine: work the engine does in the background, and whether it is done.
namespace UnityEngine
{
    public class AsyncOperation
    {
        internal AsyncOperation(bool done)
        {
            isDone = done;
        }

        public bool isDone { get; }
        public float progress => isDone ? 1f : 0f;
    }
}
