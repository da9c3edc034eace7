using UnityEngine;
using UnityEngine.UI;

namespace Innangard.UI;

// Keeps a grid from over-counting its columns for the width it actually has, and only touches
// the grid when the fit actually changes.
[RequireComponent(typeof(GridLayoutGroup))]
internal sealed class GridFit : MonoBehaviour
{
    private GridLayoutGroup _grid;
    private float _height = 28f;

    // The least a cell may be narrowed to.
    private const float LeastCell = 90f;

    internal static void Keep(RectTransform grid, float cellHeight)
    {
        // Adds a new component on every call. The cell height is kept for all later fits.
        grid.gameObject.AddComponent<GridFit>()._height = cellHeight;
    }

    private void OnEnable() => Fit();

    private void OnRectTransformDimensionsChange() => Fit();

    private void Fit()
    {
        _grid = _grid != null ? _grid : GetComponent<GridLayoutGroup>();
        var width = ((RectTransform)transform).rect.width -
                    _grid.padding.left - _grid.padding.right;
        // Before layout has given a width, the rect can be zero. Fitting then would collapse the
        // grid to one column.
        if (width <= 1f)
        {
            return;
        }
        // Only ever lower the column count: widening past what the icons want would rebuild
        // for no gain. Lowering is what keeps every column's content on screen.
        var constraint = Mathf.Max(1, _grid.constraintCount);
        // For a width of 400 and spacing of 10, five columns would be 72 wide, below 90, so the
        // count drops to four at 92.5 each.
        while (constraint > 1 &&
               (width - _grid.spacing.x * (constraint - 1)) / constraint < LeastCell)
        {
            constraint--;
        }
        // A single column can still be narrower than 90. The cell then stays at 90 and overflows
        // instead of shrinking.
        var cell = Mathf.Max(LeastCell,
            (width - _grid.spacing.x * (constraint - 1)) / constraint);
        // Setting the same values again would mark the layout dirty and trigger another dimension
        // change, so an unchanged fit returns early.
        if (constraint == _grid.constraintCount && Mathf.Approximately(cell, _grid.cellSize.x) && Mathf.Approximately(_height, _grid.cellSize.y))
        {
            return;
        }
        _grid.constraintCount = constraint;
        _grid.cellSize = new Vector2(cell, _height);
    }
}
