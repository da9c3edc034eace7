using System;
using System.Collections.Generic;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;
using UnityEngine.UI;

namespace Innangard.UI;

/// <summary>
/// One line of a page: a text label with its controls packed from the right edge.
/// </summary>
internal sealed class RowWidget
{
    /// <summary>The row itself.</summary>
    internal readonly RectTransform Root;

    /// <summary>The text, left-aligned and growing to fill the row.</summary>
    internal readonly Text Label;

    /// <summary>The controls, packed at the right.</summary>
    internal readonly RectTransform Controls;

    internal RowWidget(RectTransform root, Text label, RectTransform controls)
    {
        Root = root;
        Label = label;
        Controls = controls;
    }

    /// <summary>Write into the row's label.</summary>
    internal RowWidget Say(string localized)
    {
        if (Label != null) Label.text = localized;
        return this;
    }

    /// <summary>
    /// A small fixed-width button at the right edge.
    /// </summary>
    internal Button Button(string labelKey, float width, Action clicked)
    {
        // The anchors only seed the new button's rect; its place in the row comes from the order
        // it is added under Controls.
        GameObject made = GUIManager.Instance.CreateButton(
            Localization.instance.Localize(labelKey), Controls, new Vector2(0f, 0.5f), new Vector2(0f, 0.5f),
            Vector2.zero, width, 28f);
        // preferredWidth and minWidth both equal to width, with flexibleWidth 0, so the button
        // neither shrinks below width nor takes up spare room.
        LayoutElement sizing = made.AddComponent<LayoutElement>();
        sizing.preferredWidth = width;   // a fixed width, never a flexible one, sharing the row with the name...
        sizing.minWidth = width;
        sizing.flexibleWidth = 0f;
        sizing.preferredHeight = 28f;
        sizing.minHeight = 28f;
        InnangardGui.FitLabel(made.GetComponentInChildren<Text>());
        Button button = made.GetComponent<Button>();
        InnangardGui.MouseOnly(button);
        // A null callback still yields a button; it just does nothing when clicked.
        if (clicked != null) button.onClick.AddListener(() => clicked());
        return button;
    }

    /// <summary>+/- at the right edge.</summary>
    internal RowWidget Stepper(Action<int> step, float width = 36f)
    {
        // Children are laid out in the order they are added, so "-" always sits to the left of
        // "+".
        Button("-", width, () => step(-1));
        Button("+", width, () => step(1));
        return this;
    }

    /// <summary>
    /// A stepper with a readout between "-" and "+".
    /// </summary>
    internal RowWidget Stepper(Action<int> step, out Text value, float width = 32f, float valueWidth = 72f)
    {
        Button("-", width, () => step(-1));
        // Created between the two buttons so that it lies between them; moving this line moves the
        // readout.
        value = Value(valueWidth, 16, TextAnchor.MiddleCenter);
        value.color = GUIManager.Instance.ValheimBeige;
        Button("+", width, () => step(1));
        return this;
    }

    /// <summary>An empty gap of <paramref name="width"/>.</summary>
    internal RowWidget Space(float width)
    {
        RectTransform blank = new GameObject("inn_space", typeof(RectTransform)).GetComponent<RectTransform>();
        // Layer 5 is Unity's built-in UI layer.
        blank.gameObject.layer = 5;
        blank.SetParent(Controls, false);
        blank.localScale = Vector3.one;
        LayoutElement sizing = blank.gameObject.AddComponent<LayoutElement>();
        sizing.preferredWidth = width;
        sizing.minWidth = width;
        sizing.flexibleWidth = 0f;
        return this;
    }

    /// <summary>
    /// A text cell at the right edge - a stepper's readout. Shrinks to fit down to a small minimum size.
    /// </summary>
    internal Text Value(float width, int fontSize = 16, TextAnchor align = TextAnchor.MiddleRight)
    {
        Text text = InnangardGui.Write(Controls, string.Empty, fontSize, InnangardGui.Muted, align);
        text.resizeTextForBestFit = true;
        // The minimum never exceeds the maximum: fontSize 16 shrinks from 16 down to 11, while
        // fontSize 9 stays at 9.
        text.resizeTextMinSize = Mathf.Min(11, fontSize);
        text.resizeTextMaxSize = fontSize;
        LayoutElement sizing = text.gameObject.AddComponent<LayoutElement>();
        sizing.preferredWidth = width;
        sizing.flexibleWidth = 0f;
        // Unlike the buttons, the readout may be squeezed to nothing on a short row, and best fit
        // shrinks its text as it narrows.
        sizing.minWidth = 0f;
        return text;
    }
}

/// <summary>
/// A row of small buttons that picks one page at a time. All hits are mouse-only; a button for a
/// hidden page leaves the row (<see cref="Show"/>), and the row's own GameObject folds once fewer
/// than two buttons are left standing.
/// </summary>
internal sealed class PageStrip
{
    private const float StripHeight = 34f;
    private const float ButtonHeight = 32f;
    private const float LeastWidth = 60f;

    internal readonly RectTransform Root;
    private readonly Action<int> _chosen;
    private readonly List<Button> _buttons = new();
    /// <summary>
    /// Parallel to _buttons: entry i tells whether button i is on the strip.
    /// </summary>
    private readonly List<bool> _shown = new();

    internal PageStrip(RectTransform column, string[] labelKeys, Action<int> chosen)
    {
        _chosen = chosen;
        Root = InnangardGui.Rows(column, 6f, TextAnchor.MiddleLeft, true);
        Root.name = "inn_pages";
        LayoutElement band = Root.gameObject.AddComponent<LayoutElement>();
        band.minHeight = StripHeight;
        band.preferredHeight = StripHeight;
        band.flexibleHeight = 0f;

        // Rows is expected to leave a HorizontalLayoutGroup on Root, because the lines below use
        // it directly.
        HorizontalLayoutGroup laying = Root.GetComponent<HorizontalLayoutGroup>();
        laying.childForceExpandHeight = false;   // heights are fixed already - see the constant
        laying.childAlignment = TextAnchor.MiddleLeft;
        // A null key list gives an empty strip with Selected at -1, and the strip folds away at
        // once.
        string[] keys = labelKeys ?? Array.Empty<string>();
        for (int item = 0; item < keys.Length; item++)
        {
            // A copy per pass, since every closure would otherwise share the one loop variable.
            int index = item;
            // A null key shows as empty text. Only keys starting with "$" are localized; the rest
            // are shown as given.
            string raw = keys[item] ?? string.Empty;
            Button made = InnangardGui.Press(Root, raw.StartsWith("$") ? Localization.instance.Localize(raw) : raw,
                                             LeastWidth, ButtonHeight, () => Clicked(index));
            // flexibleWidth, so the strip's width is divided between the buttons; LeastWidth is the floor.
            LayoutElement size = made.GetComponent<LayoutElement>();
            size.minWidth = LeastWidth;
            size.preferredWidth = LeastWidth;
            size.flexibleWidth = 1f;
            _buttons.Add(made);
            _shown.Add(true);
        }
        Selected = keys.Length != 0 ? 0 : -1;
        Mark();
        // A strip made with zero or one key starts hidden.
        Fold();
    }

    /// <summary>The index of the highlighted button, or -1 when there is none.</summary>
    internal int Selected { get; private set; }

    /// <summary>How many buttons the strip was made with - hidden ones included, so indices keep their meaning.</summary>
    internal int Count => _buttons.Count;

    internal Button ButtonAt(int index)
    {
        return index >= 0 && index < _buttons.Count ? _buttons[index] : null;
    }

    /// <summary>Highlight a page. <paramref name="notify"/> also runs the strip's own callback.</summary>
    internal void Select(int index, bool notify = false)
    {
        // Out-of-range indices change nothing and fire no callback.
        if (index < 0 || index >= _buttons.Count) return;
        Selected = index;
        Mark();
        if (notify) _chosen?.Invoke(index);
    }

    /// <summary>
    /// One button out of - or back into - the strip. When the highlighted one leaves, the
    /// highlight moves to the first shown button and fires the page's callback, so the page
    /// switches with it.
    /// </summary>
    internal void Show(int index, bool shown)
    {
        if (index < 0 || index >= _buttons.Count) return;
        // Repeating the current state is a no-op: no callback and no refold.
        if (_shown[index] == shown) return;
        _shown[index] = shown;
        _buttons[index].gameObject.SetActive(shown);
        if (!shown && index == Selected)
        {
            // With no button left shown, IndexOf gives -1 and Selected keeps its old index. Hiding
            // a button that is not selected never moves the highlight.
            int next = _shown.IndexOf(true);
            if (next >= 0) Select(next, true);
        }
        Fold();
    }

    /// <summary>Whether a button is on the strip.</summary>
    internal bool IsShown(int index)
    {
        return index >= 0 && index < _shown.Count && _shown[index];
    }

    /// <summary>Put new text on a button.</summary>
    internal void Say(int index, string text)
    {
        InnangardGui.Say(ButtonAt(index), text ?? string.Empty);
    }

    private void Clicked(int index)
    {
        // Clicking the page already open does not rerun the callback.
        if (index == Selected) return;
        Select(index, true);
    }

    private void Mark()
    {
        for (int item = 0; item < _buttons.Count; item++)
        {
            // Every button is restyled so that the previous highlight is cleared.
            InnangardGui.Chosen(_buttons[item], item == Selected, Highlight.Mark.Tab);
        }
    }

    /// <summary>
    /// A one-button strip is no strip: it folds away when there is nothing to switch to.
    /// </summary>
    private void Fold()
    {
        int shown = 0;
        foreach (bool one in _shown) if (one) shown++;
        bool visible = shown > 1;
        if (Root.gameObject.activeSelf != visible) Root.gameObject.SetActive(visible);
    }
}
