using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;

namespace Innangard.UI
{
    /// <summary>
    /// How the panel marks the control that is chosen or focused: a wash across the control,
    /// four edge rules around it and, for tabs and cards, an extra mark, all in one colour.
    /// </summary>
    internal static class Highlight
    {
        private const float Inset = 3f;
        private const float Border = 2f;
        private const float TabBar = 3f;
        private const float CardStrip = 4f;

        /// <summary>
        /// Wash and Edge share one gold; the wash is at 0.22 alpha so the control shows through the
        /// plain fill.
        /// </summary>
        private static readonly Color Wash = new Color(0.910f, 0.706f, 0.325f, 0.22f);
        private static readonly Color Edge = new Color(0.910f, 0.706f, 0.325f, 1.00f);
        private static readonly Color Writing = new Color(1f, 0.851f, 0.541f, 1f);

        /// <summary>The default gold of a chosen control.</summary>
        internal static readonly Color Gold = Edge;

        /// <summary>The red used for a place that has been lost or refused.</summary>
        internal static readonly Color Lost = new Color(0.788f, 0.294f, 0.247f, 1f);

        /// <summary>
        /// A place that cannot be used: underlit rather than gold, because a gold control the
        /// hand leaves inert reads as a bug.
        /// </summary>
        internal static readonly Color Unusable = new Color(0.44f, 0.41f, 0.37f, 1f);

        /// <summary>
        /// The sprites Valheim's own skin composes a chosen button from, in preference order,
        /// so a control chosen here looks like a control chosen anywhere else in the game.
        /// </summary>
        private static readonly string[] ChosenSprites =
        {
            "button_checked",
            "button_focused",
            "button_highlight",
            "button_fract",
        };

        /// <summary>
        /// _looked is kept apart from _face so that a failed lookup, which leaves _face null, is
        /// not retried for every control.
        /// </summary>
        private static Sprite _face;
        private static bool _looked;

        /// <summary>
        /// The extra mark a highlight carries: none, a bar along the bottom edge for a tab, or
        /// a strip down the left edge for a card.
        /// </summary>
        internal enum Mark
        {
            None,
            Tab,
            Card,
        }

        /// <summary>
        /// The colour of a chosen control's label: the plain highlight gets its own writing
        /// colour, any other colour is lightened towards white.
        /// </summary>
        private static Color Tone(Color colour)
        {
            // An exact colour match, so only the default gold gets Writing. Lost is lightened 55%
            // towards white: (0.788, 0.294, 0.247) becomes about (0.905, 0.682, 0.661).
            if (colour == Edge)
            {
                return Writing;
            }

            return new Color(
                Mathf.Lerp(colour.r, 1f, 0.55f),
                Mathf.Lerp(colour.g, 1f, 0.55f),
                Mathf.Lerp(colour.b, 1f, 0.55f),
                1f);
        }

        /// <summary>
        /// Marks one button as loose or chosen, and tints its label so the words agree with the
        /// highlight.
        /// </summary>
        internal static void Set(Button button, bool chosen, Color colour, Mark mark)
        {
            if (button == null)
            {
                return;
            }

            Lit(button.transform, chosen, colour, mark);

            var text = button.GetComponentInChildren<Text>();
            if (text != null)
            {
                text.color = chosen ? Tone(colour) : GUIManager.Instance.ValheimBeige;
            }
        }

        /// <summary>
        /// The same marking taken off a host rather than off a button, covering the host's rect.
        /// </summary>
        internal static void Lit(Transform host, bool chosen, Color colour, Mark mark)
        {
            if (host == null)
            {
                return;
            }

            var rule = Built(host, mark);
            // A loose control keeps its built parts, hidden; they are never destroyed.
            if (rule != null && rule.gameObject.activeSelf != chosen)
            {
                rule.gameObject.SetActive(chosen);
            }

            // Repainted on every chosen call, so one host can switch between gold, Lost and
            // Unusable.
            if (chosen && rule != null)
            {
                Paint(rule, colour);
            }
        }

        /// <summary>
        /// The wash and its rules take the given colour rather than one gold for every place.
        /// </summary>
        private static void Paint(RectTransform lit, Color colour)
        {
            // Includes inactive children, so the mark and edges are tinted even while hidden.
            foreach (var image in lit.GetComponentsInChildren<Image>(true))
            {
                // Matched by the name Built gives the wash; renaming either side leaves the wash
                // painted like an edge.
                var wash = image.gameObject.name == "inn_wash";
                image.color = wash
                    ? new Color(colour.r, colour.g, colour.b, _face != null ? 1f : Wash.a)
                    : colour;
            }
        }

        /// <summary>
        /// Four edge rules and a wash across the host, built once and kept; the wash uses the
        /// first chosen-button sprite found and falls back to a plain translucent fill.
        /// </summary>
        private static RectTransform Built(Transform host, Mark mark)
        {
            // Found by name, so the parts are built once per host. A later call with a different
            // mark keeps the mark from the first call.
            var existing = host.Find("inn_lit");
            if (existing != null)
            {
                return (RectTransform)existing;
            }

            var rule = Holder("inn_lit", host);
            InnangardGui.Fill(rule);

            // Parts laid out by a layout group would be resized by it; only the host's own
            // size should count, so this one element opts out of the layout.
            if (host.GetComponent<LayoutGroup>() != null)
            {
                rule.gameObject.AddComponent<LayoutElement>().ignoreLayout = true;
            }

            // 3 in from each side: on a 110 by 32 button the highlight covers 104 by 26.
            rule.offsetMin = new Vector2(Inset, Inset);
            rule.offsetMax = new Vector2(-Inset, -Inset);
            // First sibling so it draws behind the host's label and other children.
            rule.SetAsFirstSibling();

            var wash = Holder("inn_wash", rule);
            var fill = wash.gameObject.AddComponent<Image>();
            InnangardGui.Fill(fill.rectTransform);
            // Clicks pass through to the control underneath.
            fill.raycastTarget = false;
            fill.sprite = Face();
            fill.type = Image.Type.Sliced;
            fill.color = fill.sprite != null ? Edge : Wash;

            Bar(rule, "inn_edge_top", new Vector2(0f, 1f), new Vector2(1f, 1f), new Vector2(0f, Border));
            Bar(rule, "inn_edge_bottom", new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(0f, Border));
            Bar(rule, "inn_edge_left", new Vector2(0f, 0f), new Vector2(0f, 1f), new Vector2(Border, 0f));
            Bar(rule, "inn_edge_right", new Vector2(1f, 0f), new Vector2(1f, 1f), new Vector2(Border, 0f));

            // A tab gets a bar along its bottom edge; a card gets a strip down its left.
            if (mark == Mark.Tab)
            {
                Bar(rule, "inn_mark", new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(0f, TabBar));
            }
            else if (mark == Mark.Card)
            {
                Bar(rule, "inn_mark", new Vector2(0f, 0f), new Vector2(0f, 1f), new Vector2(CardStrip, 0f));
            }

            // Built hidden; Lit shows it only for a chosen control.
            rule.gameObject.SetActive(false);
            return rule;
        }

        /// <summary>
        /// One edge rule, stretched along one side by its anchors and given a thickness in its
        /// own size.
        /// </summary>
        private static void Bar(RectTransform parent, string name, Vector2 anchorMin, Vector2 anchorMax, Vector2 thickness)
        {
            var bar = Holder(name, parent);
            bar.anchorMin = anchorMin;
            bar.anchorMax = anchorMax;
            // The pivot sits on the anchored edge, so the thickness grows inwards. For the top
            // edge the anchors share y = 1, the pivot y is 1, and the 2-unit height hangs down
            // from the top.
            bar.pivot = new Vector2(
                Mathf.Approximately(anchorMin.x, anchorMax.x) ? anchorMin.x : 0.5f,
                Mathf.Approximately(anchorMin.y, anchorMax.y) ? anchorMin.y : 0.5f);
            bar.offsetMin = Vector2.zero;
            bar.offsetMax = Vector2.zero;
            // Set after the offsets, which would otherwise fix the size at the anchor span; zero
            // on the long axis means exactly the span.
            bar.sizeDelta = thickness;
            bar.anchoredPosition = Vector2.zero;

            var image = bar.gameObject.AddComponent<Image>();
            image.raycastTarget = false;
            image.color = Edge;
        }

        /// <summary>A named rectangle on the UI layer, parented to <paramref name="parent"/>.</summary>
        private static RectTransform Holder(string name, Transform parent)
        {
            // Layer 5 is Unity's built-in UI layer.
            var holder = new GameObject(name, typeof(RectTransform)) { layer = 5 };
            var rect = holder.GetComponent<RectTransform>();
            rect.SetParent(parent, false);
            rect.localScale = Vector3.one;
            return rect;
        }

        /// <summary>
        /// The first of <see cref="ChosenSprites"/> the atlas holds, looked up once for the run;
        /// none found means a plain gold wash.
        /// </summary>
        private static Sprite Face()
        {
            if (_looked)
            {
                return _face;
            }

            _looked = true;
            foreach (var name in ChosenSprites)
            {
                // The first non-null sprite wins, so the array order is the preference order.
                _face = GUIManager.Instance.GetSprite(name);
                if (_face != null)
                {
                    Diagnostics.Log($"Innangard[panel]: chosen controls use the {name} sprite.");
                    return _face;
                }
            }

            // Logged once per run, since _looked is already set.
            Diagnostics.Log("Innangard[panel]: no chosen-button sprite found; using a plain gold wash.");
            return null;
        }
    }
}
