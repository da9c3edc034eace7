// Stand-in for UnityEngine.UI.GridLayoutGroup, a type of the Unity engine: lays its children out in equal cells, row by row.
namespace UnityEngine.UI
{
    public partial class GridLayoutGroup : LayoutGroup
    {
        public enum Constraint
        {
            Flexible = 0,
            FixedColumnCount = 1,
            FixedRowCount = 2
        }

        public Vector2 cellSize { get; set; } = new Vector2(100f, 100f);
        public Vector2 spacing { get; set; }
        public Constraint constraint { get; set; }
        public int constraintCount { get; set; } = 2;

        private int Columns(int count)
        {
            if (count == 0) return 1;
            switch (constraint)
            {
                case Constraint.FixedColumnCount: return Mathf.Max(1, constraintCount);
                case Constraint.FixedRowCount: return Mathf.CeilToInt(count / (float)Mathf.Max(1, constraintCount));
                default:
                    // As many as fit across the group's width.
                    float room = rectTransform.rect.width - padding.horizontal + spacing.x;
                    return Mathf.Clamp(Mathf.FloorToInt(room / (cellSize.x + spacing.x)), 1, count);
            }
        }

        internal override float Measure(int axis, int kind)
        {
            if (kind == 2) return 0f;
            int count = rectChildren.Count;
            int cells = axis == 0 ? Columns(count) : Mathf.CeilToInt(count / (float)Columns(count));
            return Padding(axis) + cells * On(cellSize, axis) + Mathf.Max(0, cells - 1) * On(spacing, axis);
        }

        internal override void Place(int axis)
        {
            var children = rectChildren;
            int columns = Columns(children.Count);
            // Cells always start at the top-left padding corner and fill row by row, with no
            // offset for spare room; Unity's startCorner, startAxis and childAlignment settings
            // have no counterpart here.
            float start = axis == 0 ? padding.left : padding.top;
            for (int i = 0; i < children.Count; i++)
            {
                int cell = axis == 0 ? i % columns : i / columns;
                SetChildAlongAxis(children[i], axis, start + cell * (On(cellSize, axis) + On(spacing, axis)), On(cellSize, axis));
            }
        }
    }
}
