// Stand-in for UnityEngine.UI.LayoutElement, a type of the Unity engine: sizes a layout should give an element (-1 means not set).
namespace UnityEngine.UI
{
    public partial class LayoutElement : UnityEngine.EventSystems.UIBehaviour
    {
        public bool ignoreLayout { get; set; }
        public float minWidth { get; set; } = -1f;
        public float minHeight { get; set; } = -1f;
        public float preferredWidth { get; set; } = -1f;
        public float preferredHeight { get; set; } = -1f;
        public float flexibleWidth { get; set; } = -1f;
        public float flexibleHeight { get; set; } = -1f;

        // The set value for an axis (0 x, 1 y) and kind (0 min, 1 preferred, 2 flexible), or -1.
        internal float Get(int axis, int kind)
        {
            switch (kind)
            {
                case 0: return axis == 0 ? minWidth : minHeight;
                case 1: return axis == 0 ? preferredWidth : preferredHeight;
                default: return axis == 0 ? flexibleWidth : flexibleHeight;
            }
        }
    }
}
