/*
 * Groups several child tabs under one outer tab, with its own page strip above them. Build keeps
 * only the children available at that moment and builds one page per kept child, with the first
 * page visible. Select swaps the visible page and, once a stone is known, opens that child against
 * it. Opened and Refresh reach only the selected child, so hidden pages stay as they were until
 * selected again.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace Innangard.UI
{
    // One outer tab with its own sub-strip of child tabs, so the outer strip stays short.
    internal sealed class GroupTab : IPanelTab
    {
        private readonly string _labelKey;
        private readonly IPanelTab[] _children;
        // Only the children that are available, so the strip shows nothing the viewer cannot use.
        private readonly List<IPanelTab> _usable = new List<IPanelTab>();
        /// <summary>
        /// Index i here matches _usable[i] and the strip's label i.
        /// </summary>
        private readonly List<RectTransform> _pages = new List<RectTransform>();
        private PageStrip _strip;
        private int _selected;
        /// <summary>
        /// Set by Opened and Refresh; while it is still null, Select switches pages without opening
        /// the child.
        /// </summary>
        private Frithstone _stone;

        internal GroupTab(string labelKey, params IPanelTab[] children)
        {
            _labelKey = labelKey;
            _children = children;
        }

        public string LabelKey { get { return _labelKey; } }

        // True while any child is available.
        public bool Available
        {
            // Checked live against every child, so it can disagree with _usable, which was
            // captured when Build ran.
            get
            {
                foreach (IPanelTab child in _children) { if (child.Available) { return true; } }
                return false;
            }
        }

        public void Build(RectTransform body)
        {
            // Both lists are cleared so that building again does not duplicate pages. A child that
            // becomes available later only appears after another Build.
            _usable.Clear();
            _pages.Clear();
            foreach (IPanelTab child in _children) { if (child.Available) { _usable.Add(child); } }

            var stack = InnangardGui.Stack(body, 6f, false, TextAnchor.UpperLeft, true);
            string[] labels = new string[_usable.Count];
            for (int i = 0; i < _usable.Count; i++) { labels[i] = _usable[i].LabelKey; }

            _strip = InnangardGui.Pages(stack, labels, Select);
            for (int i = 0; i < _usable.Count; i++)
            {
                RectTransform page = InnangardGui.Stack(stack, 0f, false, TextAnchor.UpperLeft, true);

                // The page fills what the strip leaves.
                var fits = page.gameObject.AddComponent<LayoutElement>();
                fits.flexibleWidth = 1f;
                fits.flexibleHeight = 1f;
                // Keeps a page at least 60 tall even when the strip and its neighbours squeeze it.
                fits.minHeight = 60f;
                _pages.Add(page);
                _usable[i].Build(page);
                page.gameObject.SetActive(i == 0);
            }
            _selected = 0;
        }

        internal void Select(int index)
        {
            // Reselecting the current page does nothing, so clicking its tab again does not reopen
            // the child.
            if (index < 0 || index >= _pages.Count || index == _selected) { return; }

            _selected = index;
            for (int i = 0; i < _pages.Count; i++) { _pages[i].gameObject.SetActive(i == index); }
            // Keeps the strip's highlight in step when Select is called directly; the ?. covers a
            // call made before Build.
            _strip?.Select(index, false);

            // A sub-tab selected while open reads the settlement now on screen.
            if (_stone != null) { _usable[index].Opened(_stone); }
        }

        // Which sub-page is selected.
        internal int Selected { get { return _selected; } }

        public void Opened(Frithstone frithstone)
        {
            _stone = frithstone;
            // With no usable children the list is empty and no child is called.
            if (_selected >= 0 && _selected < _usable.Count) { _usable[_selected].Opened(frithstone); }
        }

        public void Refresh(Frithstone frithstone)
        {
            _stone = frithstone;
            // Only the visible child refreshes; the others are brought up to date through Opened
            // when Select shows them.
            if (_selected >= 0 && _selected < _usable.Count) { _usable[_selected].Refresh(frithstone); }
        }
    }
}
