// Stand-in for UnityEngine.UI.LayoutUtility, a type of the Unity engine: the min, preferred and flexible sizes a rect's components ask for.
namespace UnityEngine.UI
{
    public static class LayoutUtility
    {
        public static float GetPreferredHeight(RectTransform rect) => GetPreferredSize(rect, 1);

        public static float GetMinSize(RectTransform rect, int axis) => Ask(rect, axis, 0);

        public static float GetPreferredSize(RectTransform rect, int axis) => Mathf.Max(Ask(rect, axis, 0), Ask(rect, axis, 1));

        public static float GetFlexibleSize(RectTransform rect, int axis) => Ask(rect, axis, 2);

        // A LayoutElement's set value wins; otherwise the largest of what a group or a text asks.
        private static float Ask(RectTransform rect, int axis, int kind)
        {
            if (rect == null) return 0f;
            var element = rect.GetComponent<LayoutElement>();
            if (element != null && element.enabled && element.Get(axis, kind) >= 0f) return element.Get(axis, kind);
            float asked = 0f;
            var group = rect.GetComponent<LayoutGroup>();
            if (group != null && group.enabled) asked = Mathf.Max(asked, group.Measure(axis, kind));
            var text = rect.GetComponent<Text>();
            if (text != null && text.enabled && kind == 1) asked = Mathf.Max(asked, axis == 0 ? text.preferredWidth : text.preferredHeight);
            return asked;
        }
    }
}
