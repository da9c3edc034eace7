// Stand-in for UnityEngine.UI.LayoutRebuilder, a type of the Unity engine: lays out a rect's subtree at once, widths first, then heights.
namespace UnityEngine.UI
{
    public static class LayoutRebuilder
    {
        public static void ForceRebuildLayoutImmediate(RectTransform layoutRoot)
        {
            if (layoutRoot == null) return;
            Lay(layoutRoot, 0);
            Lay(layoutRoot, 1);
        }

        // Fitters size a rect before its group places the children, which are laid out next.
        private static void Lay(RectTransform rect, int axis)
        {
            var fitter = rect.GetComponent<ContentSizeFitter>();
            if (fitter != null && fitter.enabled) fitter.Fit(axis);
            var group = rect.GetComponent<LayoutGroup>();
            if (group != null && group.enabled) group.Place(axis);
            for (int i = 0; i < rect.childCount; i++)
            {
                var child = rect.GetChild(i) as RectTransform;
                if (child != null && child.gameObject.activeSelf) Lay(child, axis);
            }
        }
    }
}
