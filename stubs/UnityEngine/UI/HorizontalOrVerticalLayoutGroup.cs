// Stand-in for UnityEngine.UI.HorizontalOrVerticalLayoutGroup, a type of the Unity engine: stacks children in a row or a column.
namespace UnityEngine.UI
{
    public abstract partial class HorizontalOrVerticalLayoutGroup : LayoutGroup
    {
        public float spacing { get; set; }
        public bool childForceExpandWidth { get; set; } = true;
        public bool childForceExpandHeight { get; set; } = true;
        public bool childControlWidth { get; set; } = true;
        public bool childControlHeight { get; set; } = true;

        // 0 for a row, 1 for a column.
        protected abstract int MainAxis { get; }

        private bool Controls(int axis) => axis == 0 ? childControlWidth : childControlHeight;
        private bool Expands(int axis) => axis == 0 ? childForceExpandWidth : childForceExpandHeight;

        private float ChildSize(RectTransform child, int axis, int kind)
        {
            // Sizes are never multiplied by the child's local scale; Unity's childScaleWidth and
            // childScaleHeight options, which do that, have no counterpart here.
            if (kind == 2) return Mathf.Max(LayoutUtility.GetFlexibleSize(child, axis), Expands(axis) ? 1f : 0f);
            if (!Controls(axis)) return SizeOf(child, axis);
            return kind == 0 ? LayoutUtility.GetMinSize(child, axis) : LayoutUtility.GetPreferredSize(child, axis);
        }

        internal override float Measure(int axis, int kind)
        {
            var children = rectChildren;
            float total = 0f;
            foreach (RectTransform child in children)
            {
                float size = ChildSize(child, axis, kind);
                total = axis == MainAxis ? total + size : Mathf.Max(total, size);
            }
            if (kind == 2) return total;
            if (axis == MainAxis && children.Count > 1) total += spacing * (children.Count - 1);
            return total + Padding(axis);
        }

        internal override void Place(int axis)
        {
            var children = rectChildren;
            float room = SizeOf(rectTransform, axis) - Padding(axis);
            float start = axis == 0 ? padding.left : padding.top;
            if (axis != MainAxis)
            {
                foreach (RectTransform child in children)
                {
                    float size = !Controls(axis) ? SizeOf(child, axis)
                        : ChildSize(child, axis, 2) > 0f ? room
                        : Mathf.Clamp(LayoutUtility.GetPreferredSize(child, axis), LayoutUtility.GetMinSize(child, axis), room);
                    SetChildAlongAxis(child, axis, start + (room - size) * AlignmentOn(axis), size);
                }
                return;
            }

            float mins = 0f, preferreds = 0f, flexibles = 0f;
            foreach (RectTransform child in children)
            {
                mins += ChildSize(child, axis, 0);
                preferreds += ChildSize(child, axis, 1);
                flexibles += ChildSize(child, axis, 2);
            }
            float gaps = children.Count > 1 ? spacing * (children.Count - 1) : 0f;
            float free = room - gaps;
            // Short of room, sizes go from preferred toward min; with room over, flexible
            // children share it, and with none flexible the block is aligned in the room.
            float shrink = preferreds > mins ? Mathf.Clamp01((free - mins) / (preferreds - mins)) : 1f;
            float surplus = Mathf.Max(0f, free - preferreds);
            float pos = start + (flexibles > 0f ? 0f : surplus * AlignmentOn(axis));
            foreach (RectTransform child in children)
            {
                float size = Mathf.Lerp(ChildSize(child, axis, 0), ChildSize(child, axis, 1), shrink);
                float slot = size + (flexibles > 0f ? surplus * ChildSize(child, axis, 2) / flexibles : 0f);
                if (Controls(axis)) size = slot;
                SetChildAlongAxis(child, axis, pos + (slot - size) * AlignmentOn(axis), size);
                pos += slot + spacing;
            }
        }
    }
}
