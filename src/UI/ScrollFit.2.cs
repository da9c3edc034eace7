/*
 * Keeps a scroll view's content from sitting under its vertical scrollbar by pulling the
 * viewport's right edge in by the bar's width plus a fixed gap. Fit runs when the component is
 * enabled and whenever its rect changes size. Each pass measures the bar through Room, writes the
 * inset only when it changed, and then calls Report. Report logs a short width breakdown naming
 * the widest child, so clipped layouts can be diagnosed.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Innangard.UI
{
    [RequireComponent(typeof(ScrollRect))]
    internal sealed class ScrollFit : MonoBehaviour
    {
        private const float Guess = 12f;
        private const float Gap = 12f;

        internal static void Keep(ScrollRect scroll) =>
            scroll.gameObject.AddComponent<ScrollFit>();

        private void OnEnable() => Fit();

        private void OnRectTransformDimensionsChange() => Fit();

        private void Fit()
        {
            // Cached after the first lookup; RequireComponent guarantees the ScrollRect is there.
            _scroll = _scroll != null ? _scroll : GetComponent<ScrollRect>();
            // With no viewport assigned, the content's parent is treated as the viewport; with
            // neither, there is nothing to inset.
            var viewport = _scroll.viewport != null ? _scroll.viewport
                : _scroll.content != null ? _scroll.content.parent as RectTransform
                : null;
            if (viewport == null) return;

            var need = Room(out var measured);
            // _made starts at -1, so the first pass always writes the inset; later passes skip the
            // write when the needed room has not moved.
            if (!Mathf.Approximately(need, _made))
            {
                _made = need;
                // A negative offsetMax.x moves the right edge inward, e.g. need 32 puts the
                // viewport's edge 32 units left of its parent's.
                viewport.offsetMax = new Vector2(-need, viewport.offsetMax.y);
            }
            Report(viewport, need);
        }

        private const int MostSaid = 6;
        private int _said;
        private string _lastSaid;

        private void Report(RectTransform viewport, float room)
        {
            // Caps logging at MostSaid distinct lines per component, so repeated resizes cannot
            // flood the log.
            if (_said >= MostSaid) return;
            if (_scroll.content == null) return;
            var host = (RectTransform)transform;
            var content = _scroll.content;
            var named = "none"; var named_min = 0f; var named_pref = 0f;
            for (var i = 0; i < content.childCount; i++)
            {
                if (!(content.GetChild(i) is RectTransform child)
                    || !child.gameObject.activeInHierarchy) continue;
                var min = LayoutUtility.GetMinWidth(child);
                var pref = LayoutUtility.GetPreferredWidth(child);
                // A child replaces the current pick only when it is strictly wider, judged by the
                // larger of its min and preferred widths, so the first of equally wide children
                // wins.
                if (Mathf.Max(min, pref) <= Mathf.Max(named_min, named_pref)) continue;
                named = child.name; named_min = min; named_pref = pref;
            }
            // bar subtracts the gap back out of room, so it shows the measured bar width (or the
            // fallback width).
            var line = $"bar={room - ScrollFit.Gap:0} pad={room:0} view={host.rect.width:0} "
                     + $"viewport={viewport.rect.width:0} content={content.rect.width:0} "
                     + $"widest child '{named}' min={named_min:0} pref={named_pref:0}";
            // Identical lines are dropped without counting, so only changed readings use up the
            // cap.
            if (line == _lastSaid) return;
            _lastSaid = line; _said++;
            Jotunn.Logger.LogInfo($"Innangard[panel]: scroller '{Name()}': {line}");
        }

        private float Room(out bool measured)
        {
            measured = false;
            var bar = _scroll.verticalScrollbar;
            // An absent or hidden bar needs no room, which restores the viewport to full width.
            if (bar == null || !bar.gameObject.activeInHierarchy) return 0f;
            var rect = bar.GetComponent<RectTransform>();
            if (rect == null) return 24f;
            var width = rect.rect.width;
            // A bar whose rect has not been laid out yet can report zero width; its sizeDelta is
            // tried next.
            if (width < 1f) width = Mathf.Abs(rect.sizeDelta.x);
            // If both measures are under one unit, it returns twice the gap (24), the same as the
            // missing-RectTransform case.
            if (width < 1f) return Gap * 2f;
            measured = true;
            // Example: a 20-wide bar gives 20 + 12 = 32.
            return width + Gap;
        }

        // A named tab answers for itself; "inn_tend_body" does not, so walk while a tab's parent
        // is still the generic one rather than stopping at it.
        private string Name()
        {
            var step = transform;
            // Checks this object and then up to five ancestors, so six levels in all.
            for (var depth = 0; depth < MostSaid && step != null; depth++, step = step.parent)
            {
                if (step.name.StartsWith("inn_panel_tab_") || step.name.StartsWith("inn_panel_screen_"))
                    return step.name;
            }
            // If no tab or screen ancestor is found within reach, it falls back to the direct
            // parent's name.
            return transform.parent != null ? transform.parent.name : "?";
        }

        private float _made = -1f;

        private ScrollRect _scroll;
    }
}
