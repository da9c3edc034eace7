using System.Collections.Generic;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;

namespace Innangard.UI
{
    /// <summary>
    /// The panel's field guide: topic names down the left, grouped under headings, and the
    /// chosen page on the right, written in the glyphs of the input the player is using.
    /// </summary>
    internal sealed class GuideTab : IPanelTab
    {
        /// <summary>Room for the names down the left; the pages keep the rest.</summary>
        private const float ListWidth = 236f;
        /// <summary>One topic's button.</summary>
        private const float TopicHeight = 32f;
        /// <summary>The heading a group of topics is read under.</summary>
        private const float GroupHeight = 22f;

        /// <summary>One button per topic, in reading order.</summary>
        private readonly List<Button> _buttons = new List<Button>();

        /// <summary>
        /// The topic groups, in the order the pages read. The first entry of each names the
        /// group's heading; the rest are its topics.
        /// </summary>
        private static readonly string[][] Groups =
        {
            new[] { "begin", "start", "panel", "crafts", "life" },
            new[] { "settlement", "chests", "caretaker", "areas", "fields", "builder", "defence", "followers" },
            new[] { "grow", "ranks", "roads", "sea", "network", "utangard" },
            new[] { "clans", "clan", "barter" },
            new[] { "reference", "keys", "world" },
        };

        /// <summary>
        /// Every page, in reading order. A topic's name is $inn_guide_{id}_title and its words
        /// are $inn_guide_{id}_text in the localization.
        /// </summary>
        private static readonly List<string> Topics = Flatten();

        private RectTransform _article;
        private ScrollRect _scroll;
        private Text _title;
        private Text _page;
        /// <summary>
        /// Kept across rebuilds, so Build reopens the last page read rather than the first; it
        /// starts at 0, the first topic.
        /// </summary>
        private int _shown;

        public string LabelKey => "$inn_guide_tab";
        public bool Available => true;

        /// <summary>
        /// Skips entry 0 of each group, the heading key. With the groups as listed that gives 4 + 7
        /// + 5 + 2 + 2 = 20 pages.
        /// </summary>
        private static List<string> Flatten()
        {
            var topics = new List<string>();
            foreach (var group in Groups)
            {
                for (var i = 1; i < group.Length; i++)
                {
                    topics.Add(group[i]);
                }
            }

            return topics;
        }

        public void Build(RectTransform body)
        {
            // Show pairs buttons with Topics by position, so a rebuild has to start from an empty
            // list or the indices drift.
            _buttons.Clear();

            var frame = InnangardGui.Rows(body, 12f, TextAnchor.UpperLeft, false);

            // The list owns its width, the reading takes the rest.
            var list = InnangardGui.Stack(frame, 0f, false, TextAnchor.UpperLeft, true);
            var listSize = list.gameObject.AddComponent<LayoutElement>();
            listSize.minWidth = ListWidth;
            listSize.preferredWidth = ListWidth;
            // Zero flexible width keeps the list at ListWidth however wide the panel grows; the
            // page host takes the slack.
            listSize.flexibleWidth = 0f;

            var names = InnangardGui.Scroller(list, 4f);
            // Counts across every group, so the n-th button opens Topics[n], in the same order
            // Flatten produced.
            var topic = 0;
            foreach (var group in Groups)
            {
                var heading = InnangardGui.Write(names, Localization.instance.Localize("$inn_guide_group_" + group[0]), 13, InnangardGui.Muted, TextAnchor.LowerLeft);
                var headingSize = heading.gameObject.AddComponent<LayoutElement>();
                headingSize.minHeight = GroupHeight;
                headingSize.preferredHeight = GroupHeight;

                for (var page = 1; page < group.Length; page++)
                {
                    // Copied before the increment because the lambda would otherwise capture the
                    // shared counter. Every button would then open the final count, which Show
                    // rejects as out of range.
                    var which = topic++;
                    var button = InnangardGui.Press(
                        names,
                        Localization.instance.Localize("$inn_guide_" + group[page] + "_title"),
                        ListWidth,
                        TopicHeight,
                        () => Show(which));
                    // Press sizes the button at ListWidth. When it attaches a LayoutElement, that
                    // is overridden so the button fills the column instead.
                    var buttonSize = button.GetComponent<LayoutElement>();
                    if (buttonSize != null)
                    {
                        buttonSize.minWidth = 0f;
                        buttonSize.preferredWidth = 0f;
                        buttonSize.flexibleWidth = 1f;
                    }

                    _buttons.Add(button);
                }
            }

            var pageHost = InnangardGui.Stack(frame, 0f, false, TextAnchor.UpperLeft, true);
            var pageSize = pageHost.gameObject.AddComponent<LayoutElement>();
            pageSize.minWidth = 0f;
            pageSize.preferredWidth = 0f;
            pageSize.flexibleWidth = 1f;

            _article = InnangardGui.Scroller(pageHost, 8f);
            // Scroller hands back the content, so the ScrollRect is looked up above it. If none is
            // found, the scroll position is left alone.
            _scroll = _article.GetComponentInParent<ScrollRect>();

            _title = InnangardGui.Write(_article, string.Empty, 22, GUIManager.Instance.ValheimOrange, TextAnchor.MiddleLeft);
            var titleSize = _title.gameObject.AddComponent<LayoutElement>();
            titleSize.minHeight = 34f;
            titleSize.preferredHeight = 34f;

            _page = InnangardGui.Write(_article, string.Empty, 16, GUIManager.Instance.ValheimBeige, TextAnchor.UpperLeft);
            // Long pages grow downwards instead of being cut off, and the scroller takes up the
            // extra height.
            _page.verticalOverflow = VerticalWrapMode.Overflow;

            // The pages may carry Valheim's own colour tags.
            _page.supportRichText = true;
            _page.lineSpacing = 1.1f;

            // Comes last because Show does nothing until _page exists.
            Show(_shown);
        }

        public void Opened(Frithstone frithstone)
        {
            // Where the player left it: the last page read is shown again.
            Show(_shown);
        }

        public void Refresh(Frithstone frithstone)
        {
            // Write-once prose, deliberately: the guide is reference material, and re-laying
            // out a page the reader has scrolled down on every refresh would read as a bug.
        }

        /// <summary>Opens one page, named in the glyphs the player is holding right now.</summary>
        private void Show(int index)
        {
            // Before Build, and for any index outside Topics, this returns with the page and
            // _shown unchanged.
            if (_page == null || index < 0 || index >= Topics.Count)
            {
                return;
            }

            _shown = index;

            var topic = Topics[index];
            _title.text = Localization.instance.Localize("$inn_guide_" + topic + "_title");

            var text = Localization.instance.Localize("$inn_guide_" + topic + "_text");
            // Relabelled on every Show rather than once at build, so the glyphs follow whichever
            // input is in use when the page opens.
            _page.text = Localization.instance.Localize(InnInput.Relabel(text));

            for (var i = 0; i < _buttons.Count; i++)
            {
                InnangardGui.Chosen(_buttons[i], i == index);
            }

            // Back to the top of the page, or a short page opens scrolled to wherever the last
            // one was left.
            Canvas.ForceUpdateCanvases();
            // The content has to take the new page's height before the position is set, or the
            // position is measured against the old page.
            LayoutRebuilder.ForceRebuildLayoutImmediate(_article);
            if (_scroll != null)
            {
                // In a ScrollRect's normalized vertical position, 1 is the top.
                _scroll.verticalNormalizedPosition = 1f;
            }
        }
    }
}
