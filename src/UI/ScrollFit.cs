using UnityEngine;
using UnityEngine.UI;

namespace Innangard.UI
{
    /// <summary>
    ///     A <see cref="ScrollRect" /> the scrollbar may cover. The scrollbar shows and hides with the text,
    ///     so where a column is sized to a width of its own the overlay shortens the line and clips the last word.
    ///     This keeps the viewport clear of the bar while the bar is up, and gives the room back when it hides.
    /// </summary>
    [RequireComponent(typeof(ScrollRect))]
    internal sealed class ScrollFit : MonoBehaviour
    {
        /// <summary>
        ///     The width used before the scrollbar has been laid out once. The real width replaces it in <see cref="Room" />.
        /// </summary>
        private const float Guess = 12f;

        /// <summary>
        ///     The space behind the scrollbar: the gap that makes the overlay look deliberate rather than trimmed.
        /// </summary>
        private const float Gap = 12f;

        private ScrollRect _scroll;

        /// <summary>
        ///     The gutter this has made, so a bar sizing away to nothing restores the full width.
        ///     Negative until the first fit, so that one always lays the area out.
        /// </summary>
        private float _made = -1f;
        private bool _barWas;

        /// <summary>
        ///     Keep a scroller's content clear of its own scrollbar.
        /// </summary>
        internal static void Keep(ScrollRect scroll)
        {
            scroll.gameObject.AddComponent<ScrollFit>();
        }

        /// <summary>
        /// Fit runs on enable, on any size change of the scroller, and from LateUpdate when the bar
        /// toggles, so the gutter follows both the layout and the bar's visibility.
        /// </summary>
        private void OnEnable()
        {
            Fit();
        }

        private void OnRectTransformDimensionsChange()
        {
            Fit();
        }

        /// <summary>
        ///     Re-fit when the bar shows or hides; a bar can toggle without the scroller changing size.
        ///     Cheap enough to ask every frame.
        /// </summary>
        private void LateUpdate()
        {
            var bar = _scroll != null ? _scroll.verticalScrollbar : null;
            // Only a change in the bar's visibility since the last fit triggers work, so an idle
            // frame costs one comparison.
            if ((bar != null && bar.gameObject.activeSelf) != _barWas) Fit();
        }

        private void Fit()
        {
            // Fit can run from any of the three callbacks, so the ScrollRect is looked up on first
            // need rather than in one fixed place.
            _scroll = _scroll != null ? _scroll : GetComponent<ScrollRect>();
            if (_scroll == null) return;

            var bar = _scroll.verticalScrollbar;
            // Recorded before the viewport check, so a scroller with no area to fit does not
            // re-run Fit every frame.
            _barWas = bar != null && bar.gameObject.activeSelf;

            var area = _scroll.viewport != null
                ? _scroll.viewport
                : _scroll.content != null ? _scroll.content.parent as RectTransform : null;
            if (area == null) return;

            // The gutter is reserved only while the bar is up.
            var room = Room();
            // Skipping an unchanged width avoids writing offsetMax again, which would change the
            // rect's size and call Fit again.
            if (Mathf.Approximately(room, _made)) return;

            _made = room;
            // Pulls the viewport's right edge in by the room: a bar 20 wide gives 20 + 12 = 32 and
            // offsetMax.x of -32, and a hidden bar gives 0.
            area.offsetMax = new Vector2(-room, area.offsetMax.y);
        }

        /// <summary>
        ///     The width the overlay takes, plus the gutter behind it.
        /// </summary>
        private float Room()
        {
            var bar = _scroll.verticalScrollbar;
            if (bar == null || !bar.gameObject.activeSelf) return 0f;

            var rect = bar.GetComponent<RectTransform>();
            if (rect == null) return Guess + Gap;
            var width = rect.rect.width;
            // Before the first layout pass the rect can report a width near zero, so the authored
            // size is tried next, then the guess.
            if (width < 1f) width = Mathf.Abs(rect.sizeDelta.x);
            if (width < 1f) return Guess + Gap;

            return width + Gap;
        }
    }
}
