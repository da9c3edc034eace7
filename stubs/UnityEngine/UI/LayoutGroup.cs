// Stand-in for UnityEngine.UI.LayoutGroup, a type of the Unity engine: the base of groups that size and place their children.
using System.Collections.Generic;

namespace UnityEngine.UI
{
    public abstract partial class LayoutGroup : UnityEngine.EventSystems.UIBehaviour
    {
        public RectOffset padding { get; set; } = new RectOffset();
        public TextAnchor childAlignment { get; set; }

        protected RectTransform rectTransform => transform as RectTransform;

        // The active children that take part in the layout.
        protected List<RectTransform> rectChildren
        {
            get
            {
                var children = new List<RectTransform>();
                for (int i = 0; i < transform.childCount; i++)
                {
                    var child = transform.GetChild(i) as RectTransform;
                    if (child == null || !child.gameObject.activeSelf) continue;
                    var element = child.GetComponent<LayoutElement>();
                    if (element != null && element.enabled && element.ignoreLayout) continue;
                    children.Add(child);
                }
                return children;
            }
        }

        // What the group asks for on an axis (0 x, 1 y): kind 0 min, 1 preferred, 2 flexible.
        internal abstract float Measure(int axis, int kind);

        // Sizes and places the children on one axis.
        internal abstract void Place(int axis);

        protected float Padding(int axis) => axis == 0 ? padding.horizontal : padding.vertical;

        // Where the children's block sits in the room left over: 0 start, 0.5 middle, 1 end.
        protected float AlignmentOn(int axis) => axis == 0 ? (int)childAlignment % 3 * 0.5f : (int)childAlignment / 3 * 0.5f;

        // Sets a child's size and its distance from the group's left (x) or top (y) edge.
        protected void SetChildAlongAxis(RectTransform child, int axis, float pos, float size)
        {
            child.anchorMin = new Vector2(0f, 1f);
            child.anchorMax = new Vector2(0f, 1f);
            child.sizeDelta = With(child.sizeDelta, axis, size);
            child.anchoredPosition = With(child.anchoredPosition, axis, axis == 0 ? pos + size * child.pivot.x : -pos - size * (1f - child.pivot.y));
        }

        internal static float On(Vector2 v, int axis) => axis == 0 ? v.x : v.y;

        internal static Vector2 With(Vector2 v, int axis, float value) => axis == 0 ? new Vector2(value, v.y) : new Vector2(v.x, value);

        internal static float SizeOf(RectTransform rect, int axis) => axis == 0 ? rect.rect.width : rect.rect.height;
    }
}
