/*
 * Builds a progress bar from UI objects: a dark background frame with a fixed-height layout entry,
 * a fill image anchored to its left edge, and an optional centred caption. Make creates and wires
 * the parts once. Set then shows a fraction by moving the fill's right anchor, recolouring the
 * fill and optionally replacing the caption.
 */
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;

namespace Innangard.UI
{
    /// <summary>A plain progress bar with an optional caption.</summary>
    internal sealed class ProgressBar
    {
        private readonly RectTransform _root;
        private readonly Image _fill;
        private readonly Text _text;

        private ProgressBar(RectTransform root, Image fill, Text text) { _root = root; _fill = fill; _text = text; }
        internal GameObject Root { get { return _root.gameObject; } }

        internal static ProgressBar Make(RectTransform parent, float height = 22f, bool withText = true)
        {
            // Root.
            GameObject frame = new GameObject("inn_bar", typeof(RectTransform)) { layer = 5 };
            RectTransform root = frame.GetComponent<RectTransform>();
            root.SetParent(parent, false);
            root.localScale = Vector3.one;
            var fitter = frame.AddComponent<LayoutElement>();
            fitter.preferredHeight = height;
            fitter.minHeight = height;
            frame.AddComponent<Image>().color = new Color(0.12f, 0.10f, 0.08f, 0.90f);

            // Fill, anchored left, resized by fraction.
            GameObject fillGo = new GameObject("inn_bar_fill", typeof(RectTransform)) { layer = 5 };
            RectTransform fill = fillGo.GetComponent<RectTransform>();
            fill.SetParent(root, false);
            fill.localScale = Vector3.one;
            fill.anchorMin = new Vector2(0f, 0f);
            fill.anchorMax = new Vector2(0f, 1f);
            fill.pivot = new Vector2(0f, 0.5f);
            fill.offsetMin = new Vector2(2f, 2f);
            fill.offsetMax = new Vector2(-2f, -2f);
            Image fillImg = fillGo.AddComponent<Image>();

            Text text = null;
            if (withText)
            {
                text = InnangardGui.Write(root, string.Empty, 13, GUIManager.Instance.ValheimBeige, TextAnchor.MiddleCenter);
                InnangardGui.Fill(text.rectTransform);
            }
            return new ProgressBar(root, fillImg, text);
        }

        internal void Set(float fraction, Color colour, string says = null)
        {
            // Out-of-range input is pinned to the ends, so 1.3 draws as 1 and -0.2 draws as 0.
            fraction = Mathf.Clamp01(fraction);
            _fill.color = colour;
            RectTransform f = _fill.rectTransform;
            // The fill's width follows the right anchor. On a 200-wide bar, a fraction of 0.5 puts
            // the anchors at 0 and 100, and the 2 and -2 offsets make the fill span 2 to 98. At a
            // fraction of 0, the right offset becomes 0 instead.
            f.anchorMax = new Vector2(fraction, 1f);
            f.offsetMax = new Vector2(fraction > 0f ? -2f : 0f, -2f);
            // Passing null for says keeps the previous caption. When the bar was made without
            // text, the caption never changes.
            if (_text != null && says != null) _text.text = says;
        }
    }
}
