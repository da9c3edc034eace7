/*
 * Draws a horizontal bar: Make builds a UI-layer track with a dark trough image, a child fill
 * image pinned to the track's left edge and, if asked, a centred caption stretched over the track.
 * Set then recolours the fill and sizes it by moving its right anchor to the clamped fraction, so
 * callers build once and call Set on each update.
 */
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;

namespace Innangard.UI
{
    /// <summary>
    /// A track and a fill on it, with an optional centred caption.
    /// </summary>
    internal sealed class ProgressBar
    {
        private readonly RectTransform _root;
        private readonly Image _fill;
        /// <summary>
        /// Null when the bar was made without text, in which case Set ignores any caption.
        /// </summary>
        private readonly Text _text;

        private ProgressBar(RectTransform root, Image fill, Text text)
        {
            _root = root;
            _fill = fill;
            _text = text;
        }

        internal GameObject Root { get { return _root.gameObject; } }

        /// <param name="height">The track height. The same value on two bars keeps them looking like one unit.</param>
        internal static ProgressBar Make(RectTransform parent, float height = 22f, bool withText = true)
        {
            GameObject trackObject = new GameObject("inn_bar", typeof(RectTransform)) { layer = 5 };
            RectTransform track = trackObject.GetComponent<RectTransform>();
            track.SetParent(parent, false);
            track.localScale = Vector3.one;
            LayoutElement layout = trackObject.AddComponent<LayoutElement>();
            // Preferred and minimum height are both set, so a layout group lays the track out at
            // this height and won't squeeze it below it.
            layout.preferredHeight = height;
            layout.minHeight = height;

            Image trough = trackObject.AddComponent<Image>();
            trough.color = InnangardGui.Dark;

            GameObject fillObject = new GameObject("inn_bar_fill", typeof(RectTransform)) { layer = 5 };
            RectTransform fillRect = fillObject.GetComponent<RectTransform>();
            fillRect.SetParent(track, false);
            fillRect.localScale = Vector3.one;
            fillRect.anchorMin = new Vector2(0f, 0f);
            // Both x anchors start at the left edge, so the fill's width comes only from
            // anchorMax.x, which Set moves; the offsets inset it 2 units from the trough's border.
            fillRect.anchorMax = new Vector2(0f, 1f);
            fillRect.pivot = new Vector2(0f, 0.5f);
            fillRect.offsetMin = new Vector2(2f, 2f);
            fillRect.offsetMax = new Vector2(-2f, -2f);
            Image fill = fillObject.AddComponent<Image>();

            Text label = null;
            if (withText)
            {
                label = InnangardGui.Write(track, string.Empty, 13, GUIManager.Instance.ValheimBeige,
                                           TextAnchor.MiddleCenter);
                InnangardGui.Fill(label.rectTransform);
            }

            return new ProgressBar(track, fill, label);
        }

        internal void Set(float fraction, Color colour, string says = null)
        {
            // Out-of-range input is pinned, so 1.4 fills the whole track and -0.2 leaves it empty.
            float f = Mathf.Clamp01(fraction);
            _fill.color = colour;
            RectTransform rect = _fill.rectTransform;
            rect.anchorMax = new Vector2(f, 1f);
            // For 0.5 the fill's right edge lands 2 units short of the track's midpoint, and at 0
            // the right inset becomes 0.
            rect.offsetMax = new Vector2(f > 0f ? -2f : 0f, -2f);
            // A null caption keeps whatever text the bar already shows.
            if (_text != null && says != null) { _text.text = says; }
        }
    }
}
