/*
 * Shows a built-in guide: one button per entry in Topics down the left, and the chosen topic's
 * title and text on the right. Both are read from localisation keys built from the topic name.
 * Show swaps the page, marks the matching button and scrolls back to the top. _shown outlives
 * closing the panel, so the tab reopens on the last page read.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace Innangard.UI;

// The panel's guide tab: topic buttons down the left, the open page's text down the right.
internal sealed class GuideTab : IPanelTab
{
    /// <summary>
    /// The order here is the button order and the index Show receives; each name needs
    /// $inn_guide_&lt;name&gt;_title and _text keys.
    /// </summary>
    private static readonly string[] Topics =
    {
        "start", "crafts", "panel", "areas", "chests", "caretaker", "fields", "life",
        "defence", "followers", "builder", "roads", "keys", "world"
    };
    private const float ListWidth = 220f;

    private readonly List<Button> _buttons = new();
    private RectTransform _article;
    private ScrollRect _scroll;
    private Text _title;
    private Text _page;
    private int _shown;

    public string LabelKey => "$inn_guide_tab";
    public bool Available => true;

    public void Build(RectTransform body)
    {
        _buttons.Clear();
        var row = InnangardGui.Rows(body, 12f, TextAnchor.UpperLeft, forceWidth: false);
        var list = InnangardGui.Stack(row, 4f, scroll: false, TextAnchor.UpperLeft, forceWidth: true);
        var listElement = list.gameObject.AddComponent<LayoutElement>();
        listElement.minWidth = ListWidth;
        listElement.preferredWidth = ListWidth;
        listElement.flexibleWidth = 0f;
        for (int i = 0; i < Topics.Length; i++)
        {
            // A per-pass copy of i, so each button's handler keeps its own index rather than the
            // loop's final value.
            int which = i;
            _buttons.Add(InnangardGui.Press(list,
                Localization.instance.Localize("$inn_guide_" + Topics[i] + "_title"),
                ListWidth, 32f, () => Show(which)));
        }
        var article = InnangardGui.Stack(row, 0f, scroll: false, TextAnchor.UpperLeft,
            forceWidth: true);
        var articleElement = article.gameObject.AddComponent<LayoutElement>();
        articleElement.minWidth = 0f;
        articleElement.preferredWidth = 0f;
        articleElement.flexibleWidth = 1f;
        _article = InnangardGui.Scroller(article, 8f);
        // The ScrollRect made by Scroller is looked up from the content so Show can reset its
        // position; Show skips that step if none is found.
        _scroll = _article.GetComponentInParent<ScrollRect>();
        _title = InnangardGui.Write(_article, string.Empty, 22, Jotunn.Managers.GUIManager.Instance.ValheimOrange, TextAnchor.MiddleLeft);
        var titleLayout = _title.gameObject.AddComponent<LayoutElement>();
        titleLayout.minHeight = 34f;
        titleLayout.preferredHeight = 34f;
        _page = InnangardGui.Write(_article, string.Empty, 15,
            Jotunn.Managers.GUIManager.Instance.ValheimBeige, TextAnchor.UpperLeft);
        // Overflow lets a long page grow downward and be scrolled instead of being cut off.
        _page.verticalOverflow = VerticalWrapMode.Overflow;
        _page.supportRichText = true;
        _page.lineSpacing = 1.1f;
        // The first Build opens the first topic, since _shown starts at 0.
        Show(_shown);
    }

    public void Opened(Frithstone frithstone)
    {
        Show(_shown);
    }

    public void Refresh(Frithstone frithstone)
    {
    }

    private void Show(int index)
    {
        // Calls made before Build, or with an index outside Topics, change nothing.
        if (_page == null || index < 0 || index >= Topics.Length)
        {
            return;
        }
        _shown = index;
        var topic = Topics[index];
        _title.text = Localization.instance.Localize("$inn_guide_" + topic + "_title");
        // The text is localised, passed through InnInput.Relabel, and localised again, so any $
        // key present in Relabel's output is resolved too.
        _page.text = Localization.instance.Localize(
            InnInput.Relabel(Localization.instance.Localize(
                "$inn_guide_" + topic + "_text")));
        for (int i = 0; i < _buttons.Count; i++)
        {
            InnangardGui.Chosen(_buttons[i], i == index);
        }
        // A page grew, so the column under it must be re-measured before the scroll position
        // is set — otherwise the height it measures and the height it is asked to show can
        // disagree for a frame and the page opens part-way down.
        Canvas.ForceUpdateCanvases();
        LayoutRebuilder.ForceRebuildLayoutImmediate(_article);
        if (_scroll != null)
        {
            _scroll.verticalNormalizedPosition = 1f;
        }
    }
}
