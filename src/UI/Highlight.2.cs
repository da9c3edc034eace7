using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;

namespace Innangard.UI;

/// <summary>Shows which button is pressed, built entirely in code.</summary>
///
/// <para>A pressed control gets a wash over its shape, a gold edge ring and an optional rail: a bar
/// under a tab, a spine beside a card. Its caption is lifted toward a light tone; an unpressed
/// control's caption returns to the game's beige.</para>
internal static class Highlight
{
    private const float Inset = 3f;
    private const float Border = 2f;
    private const float TabBar = 3f;
    private const float CardStrip = 4f;

    private static readonly Color Wash = new(0.910f, 0.706f, 0.325f, 0.22f);
    private static readonly Color Edge = new(0.910f, 0.706f, 0.325f, 1f);
    // #FFD98A -- the caption tone for a control pressed in the gold edge colour.
    private static readonly Color Writing = new(1f, 0.851f, 0.541f, 1f);

    // Looked up once per game. The chosen-control sprite names are tried in order and the result
    // is logged once.
    private static Sprite _face;
    private static bool _looked;
    private static readonly string[] ChosenSprites = { "button_checked", "button_focused", "button_highlight", "button_fract" };

    /// <summary>What sits under a pressed control, beyond its own colour and its ring.</summary>
    internal enum Mark
    {
        /// <summary>Nothing but the ring and the wash.</summary>
        None,

        /// <summary>A bar along the control's <em>bottom</em> edge.</summary>
        Tab,

        /// <summary>A spine along the control's <em>left</em> edge.</summary>
        Card
    }

    /// <summary>A red pressed colour.</summary>
    internal static readonly Color Lost = new(0.788f, 0.294f, 0.247f, 1f);

    /// <summary>A grey pressed colour.</summary>
    internal static readonly Color Unusable = new(0.440f, 0.410f, 0.370f, 1f);

    /// <summary>Makes a button read as chosen or not, painting the pressed look in {@c colour}.</summary>
    internal static void Set(Button button, bool chosen, Color colour, Mark mark)
    {
        if (button == null)
        {
            return;
        }

        // The highlight is built on first call and found again by its "inn_lit" name afterwards,
        // so the mark passed on later calls has no effect on an existing highlight.
        RectTransform lit = Built(button, mark);
        if (lit != null && lit.gameObject.activeSelf != chosen)
        {
            lit.gameObject.SetActive(chosen);
        }

        // Painted every press, not once at build time, so the same highlight can take a new colour.
        if (chosen && lit != null)
        {
            Paint(lit, colour);
        }

        // The caption changes too: lifted when pressed, the game's beige otherwise.
        Text caption = button.GetComponentInChildren<Text>();
        if (caption != null)
        {
            caption.color = chosen
                ? Tone(colour)
                : GUIManager.Instance.ValheimBeige;
        }
    }

    /// <summary>
    /// Lifts each channel 55% of the way to white; a red of 0.788 becomes about 0.905, a grey of
    /// 0.440 becomes about 0.748.
    /// </summary>
    private static Color Tone(Color colour)
    {
        // The gold edge colour has its own fixed caption tone.
        if (colour == Edge)
        {
            return Writing;
        }

        // Any other colour is lifted toward white.
        return new Color(
            Mathf.Lerp(colour.r, 1f, 0.55f),
            Mathf.Lerp(colour.g, 1f, 0.55f),
            Mathf.Lerp(colour.b, 1f, 0.55f),
            1f);
    }

    private static void Paint(RectTransform lit, Color colour)
    {
        // Every image the Built pass made, including inactive ones.
        Image[] parts = lit.GetComponentsInChildren<Image>(true);
        foreach (Image part in parts)
        {
            // Pieces are told apart by object name, so renaming "inn_wash" in the build pass makes
            // the wash paint at full strength.
            bool wash = part.gameObject.name == "inn_wash";

            // With a sprite the wash is opaque; without one it keeps the gentle wash alpha. The edge
            // and mark bars take the colour at full strength.
            part.color = wash
                ? new Color(colour.r, colour.g, colour.b, _face != null ? 1f : Wash.a)
                : colour;
        }
    }

    private static RectTransform Built(Button button, Mark mark)
    {
        // Reusing the existing child keeps repeated presses from stacking extra highlight layers
        // on the button.
        Transform kept = button.transform.Find("inn_lit");
        if (kept != null)
        {
            return (RectTransform)kept;
        }

        RectTransform lit = Holder("inn_lit", button.transform);
        InnangardGui.Fill(lit);
        // The 3-unit inset keeps the ring and rail inside the button's own border rather than over
        // it.
        lit.offsetMin = new Vector2(Inset, Inset);
        lit.offsetMax = new Vector2(-Inset, -Inset);
        lit.SetAsFirstSibling(); // behind the caption however late this is called

        // The button's own shape, washed.
        Image wash = Holder("inn_wash", lit).gameObject.AddComponent<Image>();
        InnangardGui.Fill(wash.rectTransform);
        wash.raycastTarget = false;
        wash.sprite = Face();
        wash.type = Image.Type.Sliced;

        // With a sprite the wash starts at full strength; without one the translucent tint is the wash.
        wash.color = wash.sprite != null ? Edge : Wash;

        Bar(lit, "inn_edge_top", new Vector2(0f, 1f), new Vector2(1f, 1f), new Vector2(0f, Border));
        Bar(lit, "inn_edge_bottom", new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(0f, Border));
        Bar(lit, "inn_edge_left", new Vector2(0f, 0f), new Vector2(0f, 1f), new Vector2(Border, 0f));
        Bar(lit, "inn_edge_right", new Vector2(1f, 0f), new Vector2(1f, 1f), new Vector2(Border, 0f));

        if (mark == Mark.Tab)
        {
            Bar(lit, "inn_mark", new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(0f, TabBar));
        }
        else if (mark == Mark.Card)
        {
            Bar(lit, "inn_mark", new Vector2(0f, 0f), new Vector2(0f, 1f), new Vector2(CardStrip, 0f));
        }

        // Starts hidden; Set shows it only when the button is chosen.
        lit.gameObject.SetActive(false);
        return lit;
    }

    private static void Bar(RectTransform parent, string name, Vector2 anchorMin, Vector2 anchorMax, Vector2 thickness)
    {
        // Stretched along one side of the inset lit rect; thickness runs across it.
        RectTransform rect = Holder(name, parent);
        rect.anchorMin = anchorMin;
        rect.anchorMax = anchorMax;
        // The pivot sits on the side the bar hugs, so a top bar grows downward into the rect and a
        // left bar grows rightward, never outside it.
        rect.pivot = new Vector2(
            Mathf.Approximately(anchorMin.x, anchorMax.x) ? anchorMin.x : 0.5f,
            Mathf.Approximately(anchorMin.y, anchorMax.y) ? anchorMin.y : 0.5f);

        rect.offsetMin = Vector2.zero;
        rect.offsetMax = Vector2.zero;
        // Size is set after the offsets are zeroed, so the bar spans its side fully and is exactly
        // the given thickness across.
        rect.sizeDelta = thickness;
        rect.anchoredPosition = Vector2.zero;

        Image bar = rect.gameObject.AddComponent<Image>();
        bar.raycastTarget = false;
        bar.color = Edge;
    }

    private static RectTransform Holder(string name, Transform parent)
    {
        // Layer 5 is Unity's built-in UI layer.
        var go = new GameObject(name, typeof(RectTransform)) { layer = 5 };
        var rect = go.GetComponent<RectTransform>();
        rect.SetParent(parent, false);
        rect.localScale = Vector3.one;
        return rect;
    }

    private static Sprite Face()
    {
        // The lookup runs once even when no sprite is found, so a missing sprite is not searched
        // for and logged on every press.
        if (_looked)
        {
            return _face;
        }

        _looked = true;

        foreach (string name in ChosenSprites)
        {
            // Names are tried in array order and the first that resolves wins.
            _face = GUIManager.Instance.GetSprite(name);
            if (_face != null)
            {
                Jotunn.Logger.LogInfo($"Innangard[panel]: chosen controls use the {name} sprite.");
                return _face;
            }
        }

        Jotunn.Logger.LogInfo("Innangard[panel]: no chosen-button sprite found; using a plain gold wash.");
        return null;
    }
}
