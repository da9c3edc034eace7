using System;
using System.Collections.Generic;
using Innangard.Trade;
using UnityEngine;
using UnityEngine.UI;

namespace Innangard.UI
{
    /// <summary>
    ///     The settlement, and what makes it one—two pages behind the strip above them.
    ///     Home is the settlement proper: the name, whether it is pinned, the chest plan and the rank.
    ///     Household is who comes and goes.
    /// </summary>
    internal sealed class SettlementTab : IPanelTab
    {
        private const float DeedWidth = 170f;

        /// <summary>
        ///     The Help switch, beside the page buttons—a way of reading about the page, so it sits at its
        ///     level and not with its contents.
        /// </summary>
        private const float HelpWidth = 90f;

        /// <summary>
        ///     The gap between the page buttons and Help.
        /// </summary>
        private const float HelpGap = 12f;

        /// <summary>
        ///     Home: the settlement proper. It stays the first page.
        /// </summary>
        private const int SettlementPage = 0;

        /// <summary>
        ///     Who comes and goes.
        /// </summary>
        private const int HouseholdPage = 1;

        private readonly TierTab _rank = new();
        private readonly HouseholdTab _household = new();

        private readonly List<Action<Frithstone>> _live = new();

        /// <summary>
        ///     The explanation texts, each under the control it explains. Help shows and hides them; nothing else may, or the reader comes back to a switch with no words left on it.
        /// </summary>
        private readonly List<GameObject> _helpNotes = new();
        private PageStrip _pages;
        private InputField _nameBox;
        private string _nameShown;
        private ZDOID _nameShownFor = ZDOID.None;
        private Button _helpButton;

        /// <summary>
        ///     The pages, apart: the strip owns which one shows, and Help owns the notes on the Home page.
        /// </summary>
        private RectTransform _settlementPage;
        private RectTransform _householdPage;

        /// <summary>
        ///     The owner's explanation choice, kept across rebuilds. A build makes the notes again in a state nothing has decided yet—so the built state is not the
        ///     chosen one, and has to be brought to it.
        /// </summary>
        private bool _showHelp;

        /// <summary>
        ///     Whether the page buttons carry the marker for an answer waiting. Tracked so the hint changes once
        ///     per change and not with every re-read of the page.
        /// </summary>
        private bool _homeMarked;
        public string LabelKey => "$inn_trade_page_home";
        public bool Available => true;

        public void Build(RectTransform body)
        {
            // A rebuild destroys the old controls, so the refreshers and notes that point at them
            // are dropped before new ones are added.
            _live.Clear();
            _helpNotes.Clear();

            // The Home button is built again without the asking hint, so the marker state starts
            // unmarked to match.
            _homeMarked = false;
            var view = InnangardGui.Stack(body, 6);
            _pages = InnangardGui.Pages(view, new[] { "$inn_trade_page_home", "$inn_settings_page_household" }, ShowPage);

            // The page buttons keep their own widths, so Help fits on the same strip.
            _pages.Root.GetComponent<HorizontalLayoutGroup>().childForceExpandWidth = false;

            // The space between the page buttons and Help.
            var padding = new GameObject("inn_space", typeof(RectTransform)).GetComponent<RectTransform>();
            // Layer 5 is Unity's UI layer, the same as the rest of the panel.
            padding.gameObject.layer = 5;
            padding.SetParent(_pages.Root, false);
            padding.localScale = Vector3.one;
            var trim = padding.gameObject.AddComponent<LayoutElement>();
            trim.minWidth = HelpGap;
            trim.preferredWidth = HelpGap;
            // A flexible width of zero keeps the spacer at exactly HelpGap however wide the strip
            // is.
            trim.flexibleWidth = 0f;

            _helpButton = InnangardGui.Press(_pages.Root, Localization.instance.Localize("$inn_trade_help"),
                HelpWidth, 28f, () => ShowHelp(!_showHelp));
            InnangardGui.Hint(_helpButton, "$inn_trade_help_hint");

            _settlementPage = Page(view);
            var column = InnangardGui.Scroller(_settlementPage, 10f);
            BuildName(column);
            // The rank's explanation texts join the same list, so Help shows and hides them along
            // with this page's own.
            _rank.BuildInto(column, note => _helpNotes.Add(note));
            _live.Add(stone =>
            {
                _rank.Refresh(stone);

                // The Home button is marked while the rank is asking something, so the question is not
                // hidden behind the other page.
                var asking = _rank.Asking;
                var home = _pages.ButtonAt(SettlementPage);
                // The hint is set only when the asking state flips, not on every refresh.
                if (asking != _homeMarked)
                {
                    _homeMarked = asking;
                    InnangardGui.Hint(home, asking ? "$inn_trade_page_home_asking" : null);

                    // Once the answer is no longer waiting, Select restores the button's usual colour.
                    if (!asking) _pages.Select(_pages.Selected, false);
                }

                // While asking, the label keeps the warning colour even after Select recolours it.
                var label = asking && home != null ? home.GetComponentInChildren<Text>() : null;
                if (label != null && label.color != InnangardGui.Warning) label.color = InnangardGui.Warning;
            });

            _householdPage = Page(view);
            _household.Build(_householdPage);

            Lay(SettlementPage);
            // This runs after every note on the page exists, so all of them, the rank's included,
            // take the remembered choice.
            ShowHelp(_showHelp);
        }

        private void BuildName(RectTransform column)
        {
            var card = InnangardGui.Card(column, 4f);
            var row = InnangardGui.Row(card, "$inn_look_name", 34f);

            // The box at a fixed width beside the deed button. The placeholder in the box is what it is for;
            // there is no separate prompt line.
            var box = Jotunn.Managers.GUIManager.Instance.CreateInputField(row.Controls, new Vector2(0f, 0.5f), new Vector2(0f, 0.5f),
                Vector2.zero, InputField.ContentType.Standard, string.Empty, 16, 200f, 28f);
            var field = box.AddComponent<LayoutElement>();
            field.preferredWidth = 200f;
            field.minWidth = 200f;
            field.flexibleWidth = 0f;
            field.preferredHeight = 28f;
            field.minHeight = 28f;
            InnangardGui.Placeholder(box, Localization.instance.Localize("$inn_trade_name_pending"));
            _nameBox = box.GetComponent<InputField>();
            // The box accepts at most 24 characters.
            _nameBox.characterLimit = 24;

            row.Button("$inn_trade_name_change", DeedWidth, () =>
            {
                var stone = InnangardGui.OpenFor;
                // The text is sent as typed. Nothing is sent when no stone is open.
                if (stone != null) SettlementName.Submit(stone, _nameBox.text);
            });

            _live.Add(stone =>
            {
                // The box is refilled when the stone changes, so it never shows another settlement's name.
                // Never while the player is typing.
                var zdo = stone != null && stone.Net != null && stone.Net.IsValid() ? stone.Net.GetZDO() : null;
                var id = zdo != null ? zdo.m_uid : ZDOID.None;
                // A different stone, or none, forgets the shown name, so the next read writes the
                // box even if the player had edited it for the previous stone.
                if (id != _nameShownFor)
                {
                    _nameShownFor = id;
                    _nameShown = null;
                }

                var name = SettlementName.Of(stone);
                // After focus leaves, unsubmitted text stays in the box until the stored name
                // changes or another stone opens.
                if (!_nameBox.isFocused && name != _nameShown)
                {
                    _nameShown = name;
                    _nameBox.text = name;
                }
            });

            var found = InnangardGui.Note(card, string.Empty);
            _live.Add(stone =>
            {
                var zdo = Zdo(stone);
                // The found line appears only for a name that is non-empty and marked as found.
                // The line is hidden otherwise.
                var named = zdo != null && SettlementName.Of(zdo).Length > 0 && SettlementName.WasFound(zdo);
                found.text = named ? Localization.instance.Localize("$inn_trade_name_found") : string.Empty;
                found.gameObject.SetActive(named);
            });
            HelpNote(card, "$inn_trade_name_desc");

            var showPin = InnangardGui.Row(card, "$inn_trade_name_pin", 32f);
            var pinned = showPin.Button("$inn_off", HelpWidth, () =>
            {
                var stone = InnangardGui.OpenFor;
                var zdo = Zdo(stone);
                var me = Player.m_localPlayer;
                if (zdo == null || me == null) return;
                // The new state is the opposite of the stored one. It is only requested here, and
                // the switch shows it once a refresh reads the record.
                var next = !SettlementName.Pinned(zdo);

                stone.RequestSettlementPin(me.GetPlayerID(), next);
            });
            _live.Add(stone => InnangardGui.Switched(pinned, SettlementName.Pinned(Zdo(stone))));

            // The chest plan, shown only where the stone's record is not an outlying one.
            var arrange = InnangardGui.Row(card, "$inn_chestplan_row", 32f);
            var arranged = arrange.Button("$inn_off", HelpWidth, () =>
            {
                // Turning off asks separately whether to put things back; turning on asks first, then
                // separately whether to hand over what can be handed.
                var stone = InnangardGui.OpenFor;
                var zdo = Zdo(stone);
                var me = Player.m_localPlayer;
                if (zdo == null || me == null) return;
                var id = me.GetPlayerID();
                // The counts are taken once, before any request, so every confirmation shows the
                // numbers as they stood at the click.
                ChestPlan.CountForSwitch(stone, out var plans, out var handable, out var restings);

                if (ChestPlan.IsOn(zdo))
                {
                    // Turning off needs no confirmation. Putting things back is offered only when
                    // something is resting, as a second off request with the last flag set.
                    stone.RequestChestPlan(id, false, false, false);
                    if (restings > 0)
                        InnangardGui.Confirm(string.Format(Localization.instance.Localize("$inn_chestplan_off_ask"), restings),
                            "$inn_chestplan_put_back", () => stone.RequestChestPlan(id, false, false, true));
                    return;
                }

                // Turning on waits for confirmation. Hand-over is offered only after that, and
                // only when something can be handed over.
                InnangardGui.Confirm(string.Format(Localization.instance.Localize("$inn_chestplan_ask"), plans, handable),
                    "$inn_chestplan_turn_on", () =>
                    {
                        stone.RequestChestPlan(id, true, false, false);
                        if (handable > 0)
                            InnangardGui.Confirm(string.Format(Localization.instance.Localize("$inn_chestplan_hand_over_ask"), handable),
                                "$inn_chestplan_hand_over", () => stone.RequestChestPlan(id, true, true, false));
                    });
            });
            var arrangedNote = InnangardGui.Note(card, string.Empty);

            _live.Add(stone =>
            {
                var zdo = Zdo(stone);
                // With no record, or an outlying one, the row and its note both hide.
                var free = zdo != null && !Utangard.Is(zdo);
                if (arrange.Root.gameObject.activeSelf != free)
                    arrange.Root.gameObject.SetActive(free);
                if (arrangedNote.gameObject.activeSelf != free)
                    arrangedNote.gameObject.SetActive(free);
                // While hidden, the switch and note keep whatever they last showed.
                if (!free) return;
                InnangardGui.Switched(arranged, ChestPlan.IsOn(zdo));
                var note = ChestPlan.Note(zdo);
                if (arrangedNote.text != note) arrangedNote.text = note;
            });

            // The away note: hidden while there is nothing to say.
            var awayNote = InnangardGui.Note(card, string.Empty);
            awayNote.gameObject.SetActive(false);
            _live.Add(stone =>
            {
                var zdo = Zdo(stone);
                // Outlying records and missing records get an empty note, which hides it.
                var away = zdo != null && !Utangard.Is(zdo) ? AwayTown.Note(zdo) : string.Empty;
                if (awayNote.gameObject.activeSelf != away.Length > 0)
                    awayNote.gameObject.SetActive(away.Length > 0);
                if (awayNote.text != away) awayNote.text = away;
            });
        }

        /// <summary>
        ///     A page's column, growing with the panel and never below a minimum height.
        /// </summary>
        private static RectTransform Page(RectTransform column)
        {
            var page = InnangardGui.Stack(column);
            var height = page.gameObject.AddComponent<LayoutElement>();
            height.flexibleWidth = 1f;
            height.flexibleHeight = 1f;
            // Keeps a page at least 60 tall when the panel is short.
            height.minHeight = 60f;
            return page;
        }

        /// <summary>
        ///     An explanation text as the thing Help shows and hides, beside the control it explains.
        /// </summary>
        private void HelpNote(RectTransform parent, string key)
        {
            var note = InnangardGui.Note(parent, Localization.instance.Localize(key));
            _helpNotes.Add(note.gameObject);
        }

        /// <summary>
        ///     Show or hide the explanation texts, and mark the switch both ways: lit while they are read,
        ///     dark again back at the controls. The choice is remembered on the tab, not on the page, because a rebuild
        ///     builds the notes again and their state with them.
        /// </summary>
        private void ShowHelp(bool show)
        {
            _showHelp = show;
            foreach (var note in _helpNotes)
                if (note != null) note.SetActive(show);
            InnangardGui.Chosen(_helpButton, show);
        }

        /// <summary>
        ///     One page from the strip, read again if a stone is open.
        /// </summary>
        private void ShowPage(int index)
        {
            Lay(index);
            if (InnangardGui.OpenFor != null) Opened(InnangardGui.OpenFor);
        }

        /// <summary>
        ///     Presentation-only—the page switch runs no request. Only the named page shows.
        /// </summary>
        private void Lay(int index)
        {
            if (_settlementPage != null) _settlementPage.gameObject.SetActive(index == SettlementPage);
            if (_householdPage != null) _householdPage.gameObject.SetActive(index == HouseholdPage);

            // Help's notes are all on the Home page, so it has nothing to offer the other page.
            if (_helpButton != null) _helpButton.gameObject.SetActive(index == SettlementPage);
        }

        /// <summary>
        ///     Open the selected page for the stone, then refresh the fields.
        /// </summary>
        public void Opened(Frithstone frithstone)
        {
            // Only the page that is showing is opened for the stone.
            if (_pages != null && _pages.Selected == HouseholdPage) _household.Opened(frithstone);
            else _rank.Opened(frithstone);
            Refresh(frithstone);
        }

        public void Refresh(Frithstone frithstone)
        {
            // Household is read only while it is the page showing.
            if (_pages != null && _pages.Selected == HouseholdPage) _household.Refresh(frithstone);

            // Home re-reads always, so its marker stays current while the other page is shown.
            foreach (var r in _live) r(frithstone);
        }

        /// <summary>
        ///     The stone's record, or <c>null</c> while the stone is not in hand.
        /// </summary>
        private static ZDO Zdo(Frithstone stone)
        {
            var net = stone != null ? stone.Net : null;
            // GetZDO is asked only of a valid net view. An invalid one gives null, as a missing
            // one does.
            return net != null && net.IsValid() ? net.GetZDO() : null;
        }

    }
}
