using UnityEngine;
using UnityEngine.UI;

namespace Innangard.UI
{
    // Keeps a fixed-column grid inside its parent.
    //
    // GridLayoutGroup with constraintCount sets a column count but never checks that the columns fit: a grid asked
    // for more columns than its width holds runs past the edge.
    //
    // So this works out how many columns fit the width that is actually there, drops columns while a cell would be
    // narrower than the floor, and sizes the cells to fill the row. It never exceeds the column count given.
    [RequireComponent(typeof(GridLayoutGroup))]
    internal sealed class GridFit : MonoBehaviour
    {
        // No cell narrower than this, however many columns asked: a button that small stops being hittable.
        private const float LeastCell = 90f;

        private GridLayoutGroup _grid;
        private float _height = 28f;
        private int _wanted = 1;

        // Call once after the buttons are added, with the cell height wanted; the grid's column count is the most it may use.
        internal static void Keep(RectTransform grid, float cellHeight)
        {
            var layout = grid.GetComponent<GridLayoutGroup>();
            // Only fixed-column grids are managed; any other grid gets no component.
            if (layout == null || layout.constraint != GridLayoutGroup.Constraint.FixedColumnCount) { return; }

            // A column count of 0 or less is taken as 1.
            int wanted = Mathf.Max(1, layout.constraintCount);
            var fit = grid.gameObject.AddComponent<GridFit>();
            fit._height = cellHeight;
            fit._wanted = wanted;
            // AddComponent has already run OnEnable with the default height and one column; this
            // call applies the real values.
            fit.Fit();
        }

        private void OnEnable() { Fit(); }
        private void OnRectTransformDimensionsChange() { Fit(); }

        private void Fit()
        {
            // Fetched lazily because OnEnable can run Fit before anything else has set it.
            _grid = _grid != null ? _grid : GetComponent<GridLayoutGroup>();
            float width = ((RectTransform)transform).rect.width - _grid.padding.left - _grid.padding.right;
            if (width <= 1f) { return; } // not laid out yet; the next size pass will come back

            // Asked count first, then down only while the columns would fall under the floor.
            int columns = Mathf.Max(1, _wanted);
            // Example: width 300, spacing 10, asked 4: (300 − 30) / 4 = 67.5 is under 90, so 3
            // columns of (300 − 20) / 3 ≈ 93.3.
            while (columns > 1 && (width - _grid.spacing.x * (columns - 1)) / columns < LeastCell) { columns--; }

            // With one column in a row narrower than the floor, the cell stays at LeastCell and is
            // wider than the row.
            float cell = Mathf.Max(LeastCell, (width - _grid.spacing.x * (columns - 1)) / columns);
            // Writes only on change, so a size pass that changes nothing sets nothing.
            if (columns != _grid.constraintCount || !Mathf.Approximately(cell, _grid.cellSize.x) || !Mathf.Approximately(_height, _grid.cellSize.y))
            {
                _grid.constraintCount = columns;
                _grid.cellSize = new Vector2(cell, _height);
            }
        }
    }
}
