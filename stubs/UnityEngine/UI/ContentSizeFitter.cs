// Stand-in for UnityEngine.UI.ContentSizeFitter, a type of the Unity engine: sizes its rect to what its content asks for.
namespace UnityEngine.UI
{
    public partial class ContentSizeFitter : UnityEngine.EventSystems.UIBehaviour
    {
        public enum FitMode
        {
            Unconstrained = 0,
            MinSize = 1,
            PreferredSize = 2
        }

        public FitMode horizontalFit { get; set; }
        public FitMode verticalFit { get; set; }

        internal void Fit(int axis)
        {
            FitMode mode = axis == 0 ? horizontalFit : verticalFit;
            var rect = transform as RectTransform;
            if (mode == FitMode.Unconstrained || rect == null) return;
            float size = mode == FitMode.MinSize ? LayoutUtility.GetMinSize(rect, axis) : LayoutUtility.GetPreferredSize(rect, axis);
            rect.SetSizeWithCurrentAnchors((RectTransform.Axis)axis, size);
        }
    }
}
