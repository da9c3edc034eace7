// Stand-in for UnityEngine.CanvasGroup, a type of the Unity engine: fade and input settings shared by a UI subtree; keeps what is set on it.
namespace UnityEngine
{
    public partial class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1f;
        public bool interactable { get; set; } = true;
        public bool blocksRaycasts { get; set; } = true;
    }
}
