using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Innangard.UI;

/// <summary>
/// The little "what is this?" note under the panel's cursor: the hint under the pointer is
/// <see cref="Current"/>, its words are <see cref="Text"/>.
/// </summary>
internal sealed class PanelHint : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
{
    /// <summary>
    /// Static, so only one hint is current across every panel.
    /// </summary>
    internal static PanelHint Current;
    internal string Text;

    public void OnPointerEnter(PointerEventData eventData) => Current = this;

    public void OnPointerExit(PointerEventData eventData)
    {
        // Cleared only if this hint still holds it, so a hint that has already taken over is kept.
        if (Current == this) Current = null;
    }

    private void OnDisable()
    {
        // A hint hidden or destroyed while under the pointer lets go here.
        if (Current == this) Current = null;
    }
}

/// <summary>The panel's title bar: dragging it moves the whole window, keeping its grab
/// point under the cursor.</summary>
internal sealed class PanelDrag : MonoBehaviour, IBeginDragHandler, IDragHandler
{
    internal RectTransform Window;
    private Vector2 _grab;
    private bool _held;

    public void OnBeginDrag(PointerEventData eventData)
    {
        _held = Where(eventData, out Vector2 cursor);
        // Cursor (100,50) over a window at (80,40) gives a grab of (20,10), so a later cursor at
        // (150,90) puts the window at (130,80).
        if (_held) _grab = cursor - Window.anchoredPosition;
    }

    public void OnDrag(PointerEventData eventData)
    {
        // A drag whose start found no parent is ignored throughout.
        if (!_held || !Where(eventData, out Vector2 cursor)) return;
        Window.anchoredPosition = cursor - _grab;
        InnangardGui.KeepOnScreen(Window);
    }

    private bool Where(PointerEventData eventData, out Vector2 at)
    {
        at = Vector2.zero;
        // The cursor is taken in the parent's space because anchoredPosition is measured there.
        RectTransform parent = Window != null ? Window.parent as RectTransform : null;
        return parent != null && RectTransformUtility.ScreenPointToLocalPointInRectangle(
            parent, eventData.position, eventData.pressEventCamera, out at);
    }
}
