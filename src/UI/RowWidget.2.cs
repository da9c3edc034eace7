using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;

namespace Innangard.UI;

/// <summary>
/// A reusable compound row: a fixed label on the left, then a strip of controls laid out in
/// order — text, numbers, and buttons. Built once per screen and updated as it changes, so no
/// screen need hand-build the same label + value + two buttons row over and over.
/// </summary>
internal sealed class RowWidget
{
    internal readonly RectTransform Root;
    internal readonly Text Label;
    internal readonly RectTransform Controls;

    /// <summary>
    /// Each control is appended as the last child of Controls, so the order of the calls is the
    /// order the controls appear in.
    /// </summary>
    internal RowWidget(RectTransform root, Text label, RectTransform controls)
    {
        Root = root;
        Label = label;
        Controls = controls;
    }

    /// <summary>
    /// Sets the text as given, without localizing it; a row built without a label ignores this.
    /// </summary>
    internal RowWidget Say(string localized)
    {
        if (Label != null) { Label.text = localized; }
        return this;
    }

    /// <summary>
    /// Returns the button itself rather than the row, so the caller can keep it to enable or
    /// relabel later.
    /// </summary>
    internal Button Button(string labelKey, float width, System.Action clicked)
    {
        GameObject go = GUIManager.Instance.CreateButton(
            Localization.instance.Localize(labelKey), Controls,
            new Vector2(0f, 0.5f), new Vector2(0f, 0.5f), Vector2.zero, width, 28f);
        // Pins width and height so a layout group neither stretches nor squeezes the button.
        LayoutElement sizing = go.AddComponent<LayoutElement>();
        sizing.preferredWidth = width; sizing.minWidth = width; sizing.flexibleWidth = 0f;
        sizing.preferredHeight = 28f; sizing.minHeight = 28f;
        Button button = go.GetComponent<Button>();
        // With a null callback the button is still made, with no listener.
        if (clicked != null) { button.onClick.AddListener(() => clicked()); }
        return button;
    }

    /// <summary>A "-" and a "+" button that each call <paramref name="step"/> with +1 or -1.</summary>
    internal RowWidget Stepper(System.Action<int> step, float width = 36f)
    {
        // Added before "+" so the minus sits to the left.
        Button("-", width, () => step(-1));
        Button("+", width, () => step(1));
        return this;
    }

    /// <summary>
    /// A "-" / value / "+" triple — the value between the buttons, centred and in the frame's own
    /// beige, so it reads as a number rather than a button.
    /// </summary>
    internal RowWidget Stepper(System.Action<int> step, out Text value, float width = 32f, float valueWidth = 72f)
    {
        Button("-", width, () => step(-1));
        // Created between the two buttons so the number reads between them.
        value = Value(valueWidth, 16, TextAnchor.MiddleCenter);
        value.color = GUIManager.Instance.ValheimBeige;
        Button("+", width, () => step(1));
        return this;
    }

    /// <summary>A fixed-width empty slot in the group.</summary>
    internal RowWidget Space(float width)
    {
        GameObject go = new GameObject("inn_space", typeof(RectTransform));
        // Layer 5 is Unity's UI layer.
        go.layer = 5;
        go.GetComponent<RectTransform>().SetParent(Controls, false);
        go.transform.localScale = Vector3.one;
        LayoutElement sizing = go.AddComponent<LayoutElement>();
        sizing.preferredWidth = width; sizing.minWidth = width; sizing.flexibleWidth = 0f;
        return this;
    }

    /// <summary>A fixed-width text element for a changing number or status, right-aligned by default.</summary>
    internal Text Value(float width, int fontSize = 16, TextAnchor align = TextAnchor.MiddleRight)
    {
        Text text = InnangardGui.Write(Controls, string.Empty, fontSize, InnangardGui.Muted, align);
        LayoutElement sizing = text.gameObject.AddComponent<LayoutElement>();
        // Unlike buttons and spaces, minWidth is 0, so the value is the first thing to shrink when
        // the row runs short.
        sizing.preferredWidth = width; sizing.flexibleWidth = 0f; sizing.minWidth = 0f;
        return text;
    }
}
