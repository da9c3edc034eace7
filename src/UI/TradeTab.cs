/*
 * Builds the trade tab once and redraws it on every refresh. Build creates the two pages, the row
 * pools and a list of closures in _live, each drawing one section for a given stone; Refresh runs
 * them in the order they were added and then shows or hides the deals page. Handlers for card
 * buttons read InnangardGui.OpenFor again and look their slot up in lists the closures fill, such
 * as _shownTargets and _offersShown. Beside the routes page it holds the barter page, which
 * throttles Deals.Query and keeps the player's give and get picks across refreshes, and the run
 * settings of a road card, which all act through RunRoad.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Innangard.Trade;
using Jotunn.Configs;
using UnityEngine;
using UnityEngine.UI;

namespace Innangard.UI
{
    /// <summary>Trade, under two pages. The first holds this place's roads, its sea and far
    /// shipments, its way out and its road crew; the second holds barter with other places.</summary>
    internal sealed partial class TradeTab : IPanelTab
    {
        /// <summary>How recently an unloaded place has to have been seen for naming how long
        /// it has been away not to be padding.</summary>
        private const long FreshSeconds = 120;

        /// <summary>
        /// Colour used for a place's position in NameAndWhere's rich text.
        /// </summary>
        private const string MutedHex = "#b8ad99";
        /// <summary>
        /// Size of the help button in the page bar; HelpGap spaces that bar.
        /// </summary>
        private const float HelpWidth = 90f;
        private const float HelpGap = 12f;
        private const float ActionWidth = 140f;
        /// <summary>A card's status line, taller than a button's own 28.</summary>
        private const float StatusHeight = 34f;
        /// <summary>Between two cards.</summary>
        private const float CardGap = 8f;
        /// <summary>Where a place's remark goes at the right of its name.</summary>
        private const float CountedWidth = 300f;
        /// <summary>How long the pointer words stay put between refreshes.</summary>
        private const float PointerSeconds = 2f;
        /// <summary>
        /// Index of the deals page, matching its place in PageKeys and the order BeginPage runs in
        /// Build.
        /// </summary>
        private const int DealsPage = 1;
        private const float DealButtonWidth = 110f;
        /// <summary>
        /// Seconds of game time between deal queries from the deals closure.
        /// </summary>
        private const float QueryEvery = 3f;
        /// <summary>
        /// Goods lines shown before the "more" tail: three on an offer row, eight in a
        /// confirmation.
        /// </summary>
        private const int RowItems = 3;
        private const int AskItems = 8;
        private const float ScheduleWidth = 100f;
        private const float AnimalWidth = 100f;
        private const float BackWidth = 100f;
        /// <summary>
        /// Label width of a setting row, also used for the crew button; SettingIndent is the row's
        /// left padding in pixels.
        /// </summary>
        private const float SettingLabelWidth = 170f;
        private const int SettingIndent = 22;
        private const float SettingHeight = 30f;

        /// <summary>
        /// The working note's text, shared by road and sea surveys; the live note clears it when
        /// the surveyor it watches stops.
        /// </summary>
        private static string _surveying = string.Empty;
        /// <summary>
        /// Which surveyor the working note watches: SeaSurveyor when true, RouteSurveyor otherwise.
        /// </summary>
        private static bool _surveyingSea;
        /// <summary>
        /// Page button labels, in page order.
        /// </summary>
        private static readonly string[] PageKeys = { "$inn_trade_page_routes", "$inn_trade_page_deals" };
        /// <summary>
        /// Counted remarks by the other place, each with when it was made, the stone it was made
        /// for, the text and its hint key.
        /// </summary>
        private static readonly Dictionary<ZDOID, (float At, Frithstone Open, string Said, string Hint)> CountedSaid =
            new Dictionary<ZDOID, (float At, Frithstone Open, string Said, string Hint)>();
        /// <summary>
        /// Tints for a card's clickable head: fully transparent at rest, a faint white on hover and
        /// a little more when pressed.
        /// </summary>
        private static readonly Color HeadRest = new Color(1f, 1f, 1f, 0f);
        private static readonly Color HeadHover = new Color(1f, 1f, 1f, 0.07f);
        private static readonly Color HeadHeld = new Color(1f, 1f, 1f, 0.13f);
        /// <summary>
        /// The schedule buttons' order; RoadRow.Schedule holds one button for each, at the same
        /// index.
        /// </summary>
        private static readonly Trade.CaravanRuns.Schedule[] Schedules =
        {
            Trade.CaravanRuns.Schedule.ByHand, Trade.CaravanRuns.Schedule.WhenFull, Trade.CaravanRuns.Schedule.Daily
        };

        private RowPool<RoadRow> _targets;
        private PageStrip _pageStrip;
        private Button _helpButton;
        /// <summary>
        /// Current page index; Build does not reset it, only clamps it.
        /// </summary>
        private int _page;
        private bool _showHelp;
        /// <summary>
        /// One closure per section, run in order by Refresh with the stone to draw for.
        /// </summary>
        private readonly List<Action<Frithstone>> _live = new List<Action<Frithstone>>();
        /// <summary>
        /// Place id for each road card slot, filled by ShowTargets; handlers index it by slot.
        /// </summary>
        private readonly List<ZDOID> _shownTargets = new List<ZDOID>();
        /// <summary>
        /// Page roots in build order, so a page's index is its position here.
        /// </summary>
        private readonly List<RectTransform> _pages = new List<RectTransform>();
        /// <summary>
        /// Help notes shown or hidden together by ShowHelp.
        /// </summary>
        private readonly List<GameObject> _helpNotes = new List<GameObject>();

        /// <summary>
        /// Amounts the player picked to give and to get, by item prefab name; entries are dropped
        /// instead of kept at zero.
        /// </summary>
        private readonly Dictionary<string, int> _giving = new Dictionary<string, int>();
        private readonly Dictionary<string, int> _getting = new Dictionary<string, int>();
        private RowPool<RowWidget> _giveRows, _getRows;
        /// <summary>
        /// Prefab names and held counts for each shown give and get row, index-aligned with the row
        /// slots; FillDealRows refills them every refresh.
        /// </summary>
        private readonly List<string> _giveShown = new List<string>(), _getShown = new List<string>();
        private readonly List<int> _giveHave = new List<int>(), _getHave = new List<int>();
        /// <summary>
        /// Index into the latest partner list; _partnerCode is the code it last pointed at, so a
        /// change of partner can be noticed.
        /// </summary>
        private int _partner;
        private string _partnerCode = string.Empty;
        /// <summary>
        /// Game time of the next allowed deal query.
        /// </summary>
        private float _nextDealQuery;
        /// <summary>
        /// The number text of each give and get stepper, by slot.
        /// </summary>
        private readonly List<Text> _giveValues = new List<Text>(), _getValues = new List<Text>();

        /// <summary>
        /// The offers as shown, in slot order, for AnswerOffer to look up.
        /// </summary>
        private readonly List<Deals.Deal> _offersShown = new List<Deals.Deal>();
        /// <summary>
        /// Accept and decline buttons by offer slot.
        /// </summary>
        private readonly List<(Button Accept, Button Decline)> _offerButtons = new List<(Button Accept, Button Decline)>();
        private RowPool<RowWidget> _offerRows;

        /// <summary>How long ago a linked place of the same owner was last counted, kept for
        /// a moment so every refresh does not ask again.</summary>
        internal static string CountedRemark(Frithstone open, ZDOID other, out string hintKey)
        {
            // A cached remark is reused for up to 2 seconds if it was made for the same open
            // stone.
            if (CountedSaid.TryGetValue(other, out var said) && said.Open == open && Time.unscaledTime - said.At < 2f)
            {
                hintKey = said.Hint;
                return said.Said;
            }
            // Over 64 places the whole cache is dropped rather than pruned; it fills again on
            // later asks.
            if (CountedSaid.Count > 64)
            {
                CountedSaid.Clear();
            }
            string remark = CountedRemarkNow(open, other, out hintKey);
            // Every fresh answer is stored with the current time, empty remarks included.
            CountedSaid[other] = (Time.unscaledTime, open, remark, hintKey);
            return remark;
        }

        /// <summary>
        /// Works out the remark: nothing with trade off, for a place of another owner, or where
        /// either end is in Utangard.
        /// </summary>
        private static string CountedRemarkNow(Frithstone open, ZDOID other, out string hintKey)
        {
            hintKey = null;
            if (!TradeFeature.Enabled || open == null || other == ZDOID.None || ZDOMan.instance == null)
            {
                return string.Empty;
            }
            FrithstoneRegistry.Record record = FrithstoneRegistry.Find(other);
            if (record == null || record.OwnerId != open.OwnerId || Utangard.IsAt(open) || Utangard.Is(other))
            {
                return string.Empty;
            }
            // The place's ZDO must be known and valid to read its snapshot.
            ZDO zdo = ZDOMan.instance.GetZDO(other);
            if (zdo == null || !zdo.IsValid())
            {
                return string.Empty;
            }
            // Loaded means a Frithstone for the place is in the scene now.
            bool loaded = Loaded(other);
            NetNeeds.Snap snap = NetNeeds.Read(zdo);
            // A place with no count says nothing while loaded, and the never-counted line while
            // away.
            if (!snap.Exists)
            {
                if (loaded)
                {
                    return string.Empty;
                }
                hintKey = "$inn_net_counted_never_hint";
                return Localization.instance.Localize("$inn_net_counted_never");
            }
            long now = Caravan.Now();
            long age = now - snap.At;
            // Day length from EnvMan when set above zero, else 1800 seconds.
            float dayLength = EnvMan.instance != null && EnvMan.instance.m_dayLengthSec > 0L ? EnvMan.instance.m_dayLengthSec : 1800f;
            // A loaded place stays quiet until its count is a full day old; an away one only for
            // FreshSeconds. With an 1800-second day, a loaded place counted 1000 seconds ago says
            // nothing, while an away one counted 200 seconds ago gets a remark.
            if (age < (loaded ? (long)dayLength : FreshSeconds))
            {
                return string.Empty;
            }
            // Days are counted between game days, not by elapsed time, and not below 0.
            int days = Mathf.Max(0, DayOf(now, dayLength) - DayOf(snap.At, dayLength));
            // The hint differs when AwayTown reports the place as living.
            hintKey = AwayTown.Lives(other) ? "$inn_net_counted_hint_working" : "$inn_net_counted_hint";
            switch (days)
            {
                case 0:
                    {
                        return Localization.instance.Localize("$inn_net_counted_today");
                    }
                case 1:
                    {
                        return Localization.instance.Localize("$inn_net_counted_yesterday");
                    }
                default:
                    {
                        return string.Format(Localization.instance.Localize("$inn_net_counted_days"), days);
                    }
            }
        }

        /// <summary>
        /// The game day a moment falls on, with day boundaries shifted by 15 percent of a day. With
        /// an 1800-second day the shift is 270: 2000 seconds gives (2000-270)/1800 = 0.96, day 0,
        /// while 2100 gives 1.02, day 1.
        /// </summary>
        private static int DayOf(long seconds, float dayLength)
        {
            return Mathf.FloorToInt((float)((seconds - dayLength * 0.15) / dayLength));
        }

        /// <summary>
        /// Whether any live Frithstone in the scene has this id; destroyed entries are skipped.
        /// </summary>
        private static bool Loaded(ZDOID id)
        {
            foreach (Frithstone stone in Frithstone.Instances)
            {
                if (stone != null && stone.PersistentId == id)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Fills a card's remark; only a linked place gets one, and the text is hidden when empty.
        /// A null hint key clears the hint.
        /// </summary>
        private static void ShowCounted(Frithstone open, ZDOID other, Text counted, bool linked)
        {
            string hintKey = null;
            string remark = linked ? CountedRemark(open, other, out hintKey) : string.Empty;
            counted.text = remark;
            counted.gameObject.SetActive(remark.Length > 0);
            InnangardGui.Hint(counted, hintKey);
        }

        /// <summary>
        /// Every message in the tab goes through here as a notice, optionally a warning.
        /// </summary>
        private static void Say(string text, bool warning = false)
        {
            InnangardGui.Notice(text, warning);
        }

        /// <summary>
        /// Asks through the panel's confirm dialog, passing yes along as the action for the yes
        /// button.
        /// </summary>
        private static void Ask(string question, string yesKey, Action yes)
        {
            InnangardGui.Confirm(question, yesKey, yes);
        }

        public string LabelKey => "$inn_tend_tab_trade";

        /// <summary>
        /// The tab is offered at every stone.
        /// </summary>
        public bool Available => true;

        /// <summary>
        /// Adds a help note and registers it so the help switch shows and hides it; it starts in
        /// the switch's current state.
        /// </summary>
        private Text HelpNote(RectTransform parent, string key)
        {
            Text note = InnangardGui.Note(parent, Localization.instance.Localize(key));
            _helpNotes.Add(note.gameObject);
            note.gameObject.SetActive(_showHelp);
            return note;
        }

        /// <summary>
        /// Exactly one page is active: the one at the given index, by build order.
        /// </summary>
        private void ShowPage(int page)
        {
            _page = page;
            for (int i = 0; i < _pages.Count; i++)
            {
                _pages[i].gameObject.SetActive(i == page);
            }
        }

        /// <summary>
        /// Notes whose objects are gone are skipped, and the help button shows as chosen while help
        /// is on.
        /// </summary>
        private void ShowHelp(bool show)
        {
            _showHelp = show;
            foreach (GameObject note in _helpNotes)
            {
                if (note != null)
                {
                    note.SetActive(show);
                }
            }
            InnangardGui.Chosen(_helpButton, show);
        }

        /// <summary>
        /// Each page fills the space left in the column, at least 60 pixels high; the caller gets
        /// the page's scroll content, while the page root goes to _pages in build order.
        /// </summary>
        private RectTransform BeginPage(RectTransform column)
        {
            RectTransform page = InnangardGui.Stack(column, 0f, false, TextAnchor.UpperLeft, true);
            LayoutElement fill = page.gameObject.AddComponent<LayoutElement>();
            fill.flexibleWidth = 1f;
            fill.flexibleHeight = 1f;
            fill.minHeight = 60f;
            _pages.Add(page);
            return InnangardGui.Scroller(page, 10f);
        }

        /// <summary>
        /// A usable button carries no hint; a barred one carries the reason as its hint.
        /// </summary>
        private static void Why(Button button, bool usable, string reasonKey)
        {
            InnangardGui.Usable(button, usable);
            InnangardGui.Hint(button, usable ? null : reasonKey);
        }

        public void Build(RectTransform body)
        {
            // Builds every widget and closure; the lists are emptied first so building again
            // starts fresh, and the fold choices go with them.
            _live.Clear();
            _pages.Clear();
            _helpNotes.Clear();
            _roadOpen.Clear();
            RectTransform column = InnangardGui.Stack(body, 6f, false, TextAnchor.UpperLeft, true);
            // With trade off a warning note heads the tab; the rest is still built.
            if (!TradeFeature.Enabled)
            {
                InnangardGui.Note(column, Localization.instance.Localize("$inn_trade_not_ready")).color = InnangardGui.Warning;
            }

            // The page buttons, with the help switch at their right.
            RectTransform bar = InnangardGui.Rows(column, HelpGap, TextAnchor.MiddleRight, false);
            bar.name = "inn_trade_bar";
            // The bar keeps a fixed height of StatusHeight so the page buttons do not grow.
            bar.GetComponent<HorizontalLayoutGroup>().childForceExpandHeight = false;
            LayoutElement barHeight = bar.gameObject.AddComponent<LayoutElement>();
            barHeight.minHeight = StatusHeight;
            barHeight.preferredHeight = StatusHeight;
            barHeight.flexibleHeight = 0f;
            // The page strip calls ShowPage when a page is picked, and takes the bar's spare
            // width.
            _pageStrip = InnangardGui.Pages(bar, PageKeys, ShowPage);
            _pageStrip.Root.GetComponent<LayoutElement>().flexibleWidth = 1f;
            _helpButton = InnangardGui.Press(bar, Localization.instance.Localize("$inn_trade_help"), HelpWidth, 28f,
                                             () => ShowHelp(!_showHelp));
            InnangardGui.Hint(_helpButton, "$inn_trade_help_hint");

            RectTransform routes = BeginPage(column);
            HelpNote(routes, "$inn_trade_routes_desc");
            Text pointer = InnangardGui.Note(routes, Localization.instance.Localize("$inn_trade_net_pointer"));
            // Closure state for the pointer: the key shown, the stone it was worked out for and
            // the time it holds until.
            string pointerKey = null;
            ZDOID pointerFor = ZDOID.None;
            float pointerUntil = 0f;
            _live.Add(stone =>
            {
                ZDOID id = stone != null ? stone.PersistentId : ZDOID.None;
                // Within PointerSeconds and for the same stone the pointer is left alone, so while
                // one stone stays open the lookups run at most once every 2 seconds.
                if (pointerKey != null && id == pointerFor && Time.unscaledTime < pointerUntil)
                {
                    return;
                }
                pointerFor = id;
                pointerUntil = Time.unscaledTime + PointerSeconds;
                // Utangard first, then whether the stone is on the network, else the by-hand line.
                string key = Utangard.IsAt(stone) ? "$inn_trade_net_pointer_outpost"
                           : StockTab.OnNetwork(stone) ? "$inn_trade_net_pointer" : "$inn_trade_by_hand";
                // The text is only touched when the key changes.
                if (key != pointerKey)
                {
                    pointerKey = key;
                    pointer.text = Localization.instance.Localize(key);
                }
            });
            Text surveying = InnangardGui.Note(routes, string.Empty);
            _live.Add(_ =>
            {
                // The note shows only while its text is set and the surveyor it watches is
                // working; once that stops the text is cleared, which also covers a survey whose
                // answer never cleared it.
                bool working = _surveying.Length > 0 && (_surveyingSea ? SeaSurveyor.Working : RouteSurveyor.Working);
                if (!working)
                {
                    _surveying = string.Empty;
                }
                surveying.text = _surveying;
                surveying.gameObject.SetActive(working);
            });

            // Roads.
            RectTransform roads = InnangardGui.Section(routes, "$inn_trade_roads_section");
            HelpNote(roads, "$inn_runs_desc");
            Text roadsNone = InnangardGui.Note(roads, Localization.instance.Localize("$inn_trade_roads_none"));
            RectTransform roadRows = InnangardGui.Stack(roads, CardGap, false, TextAnchor.UpperLeft, true);
            // The factory gives each new row the pool's count as its slot, the index the row will
            // take; the lambda reads _targets when it runs, after the assignment.
            _targets = new RowPool<RoadRow>(roadRows, parent => MakeRoadRow(parent, _targets.Count),
                                            made => made.Card.Root.gameObject);

            // The way out.
            RectTransform wayWrap = InnangardGui.Stack(routes, 4f, false, TextAnchor.UpperLeft, true);
            RectTransform way = InnangardGui.Section(wayWrap, "$inn_trade_way_section");
            RectTransform wayCard = InnangardGui.Card(way, 4f);
            RowWidget wayRow = InnangardGui.Row(wayCard, string.Empty, 32f);
            Button wayHere = wayRow.Button("$inn_trade_way_here", WayWidth, SetWayOut);
            Button wayClear = wayRow.Button("$inn_trade_way_clear", WayClearWidth, ClearWayOut);
            InnangardGui.Hint(wayHere, "$inn_trade_way_hint");
            HelpNote(way, "$inn_trade_way_desc");
            // Draws the road cards, then shows the way-out section only when there is at least one
            // card.
            _live.Add(stone =>
            {
                int shown = ShowTargets(stone);
                roadsNone.gameObject.SetActive(shown == 0);
                wayWrap.gameObject.SetActive(shown > 0);
                // The way-out line shows the distance from the stone when a point is set, and the
                // automatic line otherwise; the clear button is barred with nothing set.
                Vector3? wayOut = SettlementPicture.ReadWayOut(Zdo(stone));
                wayRow.Say(wayOut.HasValue
                    ? string.Format(Localization.instance.Localize("$inn_trade_way_set"),
                                    Mathf.RoundToInt(Utils.DistanceXZ(wayOut.Value, stone.transform.position)))
                    : Localization.instance.Localize("$inn_trade_way_auto"));
                InnangardGui.Chosen(wayHere, wayOut.HasValue);
                Why(wayClear, wayOut.HasValue, "$inn_trade_way_none");
            });

            // The sea, and places reached over more than one hop.
            RectTransform seaWrap = InnangardGui.Stack(routes, 4f, false, TextAnchor.UpperLeft, true);
            RectTransform sea = InnangardGui.Section(seaWrap, "$inn_sea_section");
            HelpNote(sea, "$inn_sea_desc");
            HelpNote(sea, "$inn_ship_desc");
            Text harbour = InnangardGui.Note(sea, string.Empty);
            RectTransform shipCard = InnangardGui.Card(sea, 4f);
            RowWidget shipRow = InnangardGui.Row(shipCard, string.Empty, 32f);
            Button shipPick = shipRow.Button("$inn_sea_pick", PickWidth, PickShip);
            InnangardGui.Hint(shipPick, "$inn_sea_pick_hint");
            _seaNone = InnangardGui.Note(sea, Localization.instance.Localize("$inn_sea_no_coastal"));
            RectTransform seaRows = InnangardGui.Stack(sea, CardGap, false, TextAnchor.UpperLeft, true);
            // Each sea card gets a send and a chart button bound to its slot; the button lists are
            // padded with nulls up to the slot so they can be set by index.
            _seaTargets = new RowPool<PlaceCard>(seaRows, parent =>
            {
                int slot = _seaTargets.Count;
                PlaceCard card = MakeCard(parent, null);
                Button ship = card.Status.Button("$inn_sea_send", ActionWidth, () => SendShip(slot));
                Button chart = card.Status.Button("$inn_sea_survey", ActionWidth, () => ChartSea(slot));
                while (_seaButtons.Count <= slot)
                {
                    _seaButtons.Add(null);
                    _shipButtons.Add(null);
                }
                _seaButtons[slot] = chart;
                _shipButtons[slot] = ship;
                return card;
            }, made => made.Root.gameObject);
            RectTransform farRows = InnangardGui.Stack(sea, CardGap, false, TextAnchor.UpperLeft, true);
            Text passing = InnangardGui.Note(sea, string.Empty);
            // Far cards get one send button each, stored the same way.
            _farTargets = new RowPool<PlaceCard>(farRows, parent =>
            {
                int slot = _farTargets.Count;
                PlaceCard card = MakeCard(parent, null);
                Button send = card.Status.Button("$inn_ship_send", ActionWidth, () => ShipFar(slot));
                while (_farButtons.Count <= slot)
                {
                    _farButtons.Add(null);
                }
                _farButtons[slot] = send;
                return card;
            }, made => made.Root.gameObject);
            // Draws the sea section: far targets and goods passing through first, then the harbour
            // and sea cards only when the sea matters here.
            _live.Add(stone =>
            {
                bool seaMatters = SeaMatters(stone);
                int far = ShowFarTargets(stone);
                passing.text = PassingThrough(stone);
                passing.gameObject.SetActive(passing.text.Length > 0);
                // The section shows if the sea matters, any far place is reachable, or goods wait
                // here.
                seaWrap.gameObject.SetActive(seaMatters || far > 0 || passing.text.Length > 0);
                harbour.gameObject.SetActive(seaMatters);
                seaRows.gameObject.SetActive(seaMatters);
                int preferred = Harbour.PreferredHull(Zdo(stone));
                List<string> kinds = seaMatters ? Harbour.KindsOf(stone) : new List<string>();
                // The hull picker shows with two or more kinds in the harbour, or with a
                // preference already set, so it can be stepped back to any.
                shipCard.gameObject.SetActive(seaMatters && (kinds.Count >= 2 || preferred != 0));
                if (shipCard.gameObject.activeSelf)
                {
                    string pick = Localization.instance.Localize("$inn_sea_pick_any");
                    foreach (string kind in kinds)
                    {
                        if (kind.GetStableHashCode() == preferred)
                        {
                            pick = Harbour.NameOf(kind);
                        }
                    }
                    shipRow.Say(string.Format(Localization.instance.Localize("$inn_sea_pick_line"), pick));
                    InnangardGui.Chosen(shipPick, preferred != 0);
                }
                int coastal = 0;
                if (seaMatters)
                {
                    harbour.text = HarbourLine(stone, out bool ready);
                    harbour.color = ready ? InnangardGui.Muted : InnangardGui.Warning;
                    // Sea cards are only drawn when the sea matters, so coastal stays 0 otherwise
                    // and the no-coastal note stays hidden.
                    coastal = ShowSeaTargets(stone);
                }
                _seaNone.gameObject.SetActive(seaMatters && coastal == 0);
            });

            // The road crew.
            RectTransform gangWrap = InnangardGui.Stack(routes, 4f, false, TextAnchor.UpperLeft, true);
            RectTransform gang = InnangardGui.Section(gangWrap, "$inn_trade_gang");
            InnangardGui.Note(gang, Localization.instance.Localize("$inn_trade_gang_line"));
            RectTransform gangCard = InnangardGui.Card(gang, 4f);
            RowWidget crew = InnangardGui.Row(gangCard, string.Empty, 32f);
            Button take = crew.Button("$inn_trade_gang_take", SettingLabelWidth, TakeOrSend);
            // The crew section shows while crew is out or gathering is possible here.
            _live.Add(stone =>
            {
                int taken = Out();
                string whyNot = RoadCrew.WhyNotGather(stone);
                gangWrap.gameObject.SetActive(taken > 0 || whyNot == null);
                crew.Say(string.Format(Localization.instance.Localize(taken > 0 ? "$inn_trade_gang_out" : "$inn_trade_gang_none"), taken));
                InnangardGui.Say(take, taken > 0 ? "$inn_trade_gang_send" : "$inn_trade_gang_take");
                // With crew out the button sends them off, so the gathering reason does not bar
                // it; only trade off does.
                string reason = !TradeFeature.Enabled ? "$inn_trade_off_hint" : taken == 0 ? whyNot : null;
                Why(take, reason == null, reason);
            });
            HelpNote(gang, "$inn_trade_gang_desc");

            RectTransform deals = BeginPage(column);
            BuildDeals(deals);
            // The page kept from before is clamped to the pages now built and selected again.
            _page = Mathf.Clamp(_page, 0, _pages.Count - 1);
            _pageStrip.Select(_page, false);
            ShowPage(_page);
            // Help notes made in this build take the kept switch state.
            ShowHelp(_showHelp);
        }

        /// <summary>
        /// Opening draws the same as a refresh.
        /// </summary>
        public void Opened(Frithstone frithstone)
        {
            Refresh(frithstone);
        }

        /// <summary>
        /// Runs every section closure in build order, then settles whether the deals page shows.
        /// </summary>
        public void Refresh(Frithstone frithstone)
        {
            foreach (Action<Frithstone> live in _live)
            {
                live(frithstone);
            }
            ShowBarter(frithstone);
        }

        /// <summary>The deals page is hidden in Utangard unless an offer there is still open.</summary>
        private void ShowBarter(Frithstone stone)
        {
            // Nothing to do before Build has made the page strip.
            if (_pageStrip == null)
            {
                return;
            }
            // The deals page shows outside Utangard, and in Utangard only while an offer in the
            // stone's ledger is still open.
            _pageStrip.Show(DealsPage, !Utangard.IsAt(stone) || Deals.AnyOpen(stone.LedgerZdo));
        }

        /// <summary>
        /// The stone's ZDO, or null without a stone, a view, or a valid view.
        /// </summary>
        private static ZDO Zdo(Frithstone stone)
        {
            ZNetView view = stone != null ? stone.Net : null;
            if (view == null || !view.IsValid())
            {
                return null;
            }
            return view.GetZDO();
        }

        /// <summary>
        /// A titled section with a card inside; callers add to the card.
        /// </summary>
        private static RectTransform Section(RectTransform column, string titleKey)
        {
            return InnangardGui.Card(InnangardGui.Section(column, titleKey), 4f);
        }

        /// <summary>
        /// Builds a place card: a clickable head with a fold marker and the name, a remark at its
        /// right, and a status row for buttons. toggled, when given, runs on a click of the head.
        /// </summary>
        private static PlaceCard MakeCard(RectTransform parent, Action toggled)
        {
            PlaceCard card = new PlaceCard();
            card.Root = InnangardGui.Card(parent, 2f);
            // The head: the opener at its left, the place's remark at its right.
            RectTransform head = InnangardGui.Rows(card.Root, 8f, TextAnchor.MiddleLeft, false);
            LayoutElement headLine = head.gameObject.AddComponent<LayoutElement>();
            headLine.preferredHeight = 28f;
            headLine.minHeight = 28f;
            headLine.flexibleHeight = 0f;
            // The opener: the arrow and the name, clicked anywhere along that stretch.
            RectTransform opener = InnangardGui.Rows(head, 6f, TextAnchor.MiddleLeft, false);
            LayoutElement openerLine = opener.gameObject.AddComponent<LayoutElement>();
            openerLine.flexibleWidth = 1f;
            openerLine.minWidth = 0f;
            openerLine.preferredWidth = 0f;
            // The head's white image is tinted by the button: ColorTint multiplies it by the state
            // colour, so at rest it is fully transparent and on hover a 7 percent white wash.
            Image wash = opener.gameObject.AddComponent<Image>();
            wash.color = Color.white;
            card.Toggle = opener.gameObject.AddComponent<Button>();
            card.Toggle.targetGraphic = wash;
            card.Toggle.transition = Selectable.Transition.ColorTint;
            ColorBlock tones = card.Toggle.colors;
            tones.normalColor = HeadRest;
            tones.highlightedColor = HeadHover;
            tones.pressedColor = HeadHeld;
            tones.selectedColor = HeadRest;
            tones.disabledColor = HeadRest;
            tones.colorMultiplier = 1f;
            tones.fadeDuration = 0.08f;
            card.Toggle.colors = tones;
            InnangardGui.MouseOnly(card.Toggle);
            if (toggled != null)
            {
                card.Toggle.onClick.AddListener(() => toggled());
            }
            // The head is not clickable until Fold marks the card as foldable.
            card.Toggle.interactable = false;
            card.Marker = InnangardGui.Write(opener, string.Empty, 18, Jotunn.Managers.GUIManager.Instance.ValheimOrange, TextAnchor.MiddleCenter);
            LayoutElement markerWidth = card.Marker.gameObject.AddComponent<LayoutElement>();
            markerWidth.preferredWidth = 16f;
            markerWidth.minWidth = 16f;
            markerWidth.flexibleWidth = 0f;
            card.Name = InnangardGui.Write(opener, string.Empty, 18, Jotunn.Managers.GUIManager.Instance.ValheimOrange, TextAnchor.MiddleLeft);
            card.Name.supportRichText = true; // the name carries where the place lies, in a smaller size
            // The name shrinks from 18 down to 11 to fit.
            card.Name.resizeTextForBestFit = true;
            card.Name.resizeTextMinSize = 11;
            card.Name.resizeTextMaxSize = 18;
            LayoutElement nameWidth = card.Name.gameObject.AddComponent<LayoutElement>();
            nameWidth.flexibleWidth = 1f;
            nameWidth.minWidth = 0f;
            // The remark sits right of the opener at up to CountedWidth pixels, shrinking from 14
            // to 11, and stays hidden until ShowCounted gives it text.
            card.Counted = InnangardGui.Write(head, string.Empty, 14, InnangardGui.Muted, TextAnchor.MiddleRight);
            card.Counted.resizeTextForBestFit = true;
            card.Counted.resizeTextMinSize = 11;
            card.Counted.resizeTextMaxSize = 14;
            LayoutElement countedWidth = card.Counted.gameObject.AddComponent<LayoutElement>();
            countedWidth.preferredWidth = CountedWidth;
            countedWidth.minWidth = 0f;
            countedWidth.flexibleWidth = 0f;
            card.Counted.gameObject.SetActive(false);
            // The status row carries the status text and the buttons callers add to it.
            card.Status = InnangardGui.Row(card.Root, string.Empty, StatusHeight);
            return card;
        }

        /// <summary>Shows whether a card folds and which way a click turns it.</summary>
        private static void Fold(PlaceCard card, bool foldable, bool open)
        {
            // A card that does not fold has no marker and no hint, and its head does not react to
            // clicks.
            card.Toggle.interactable = foldable;
            card.Marker.text = foldable ? (open ? "-" : "+") : string.Empty;
            InnangardGui.Hint(card.Toggle, foldable ? (open ? "$inn_trade_card_close_hint" : "$inn_trade_card_open_hint") : null);
        }

        /// <summary>One place's name against where it lies from here, the latter in the muted
        /// colour and a smaller size.</summary>
        private static string NameAndWhere(string name, string where)
        {
            // Without a position the name stands alone; with one, say name "Holt" and position
            // "north", the result is the name, two spaces, then "north" inside a size-14 tag and a
            // colour tag with MutedHex.
            return string.IsNullOrEmpty(where)
                ? name
                : $"{name}  <size={14}><color={MutedHex}>{where}</color></size>";
        }

        /// <summary>
        /// Builds the deals page: the offer card with its partner switcher, give and get pickers
        /// and send button, then the list of offers, and registers one closure that redraws all of
        /// it.
        /// </summary>
        private void BuildDeals(RectTransform column)
        {
            _giveValues.Clear();
            _getValues.Clear();
            _offerButtons.Clear();
            RectTransform offer = InnangardGui.Card(column, 4f);
            HelpNote(offer, "$inn_deal_desc");
            Text status = InnangardGui.Note(offer, string.Empty);
            RowWidget partner = InnangardGui.Row(offer, string.Empty, StatusHeight);
            Button back = partner.Button("<", 36f, () => CyclePartner(-1));
            Button forward = partner.Button(">", 36f, () => CyclePartner(1));
            Text giveHead = InnangardGui.Note(offer, Localization.instance.Localize("$inn_deal_give_head"));
            Text giveNone = InnangardGui.Note(offer, Localization.instance.Localize("$inn_deal_give_empty"));
            RectTransform giveList = InnangardGui.Card(offer, 2f);
            // Each give row has a stepper and an All button that steps with direction 0; the
            // stepper's number text is stored by slot in _giveValues.
            _giveRows = new RowPool<RowWidget>(giveList, parent =>
            {
                int slot = _giveRows.Count;
                RowWidget row = InnangardGui.Row(parent, string.Empty, SettingHeight);
                row.Stepper(direction => StepDeal(_giveShown, _giveHave, _giving, slot, direction), out Text value, 32f, 72f);
                row.Button("$inn_deal_all", 60f, () => StepDeal(_giveShown, _giveHave, _giving, slot, 0));
                _giveValues.Add(value);
                return row;
            }, made => made.Root.gameObject);
            Text getHead = InnangardGui.Note(offer, Localization.instance.Localize("$inn_deal_get_head"));
            Text getNone = InnangardGui.Note(offer, Localization.instance.Localize("$inn_deal_get_empty"));
            RectTransform getList = InnangardGui.Card(offer, 2f);
            // The get rows work the same on the get lists and _getting.
            _getRows = new RowPool<RowWidget>(getList, parent =>
            {
                int slot = _getRows.Count;
                RowWidget row = InnangardGui.Row(parent, string.Empty, SettingHeight);
                row.Stepper(direction => StepDeal(_getShown, _getHave, _getting, slot, direction), out Text value, 32f, 72f);
                row.Button("$inn_deal_all", 60f, () => StepDeal(_getShown, _getHave, _getting, slot, 0));
                _getValues.Add(value);
                return row;
            }, made => made.Root.gameObject);
            RowWidget sendRow = InnangardGui.Row(offer, string.Empty, StatusHeight);
            Button send = sendRow.Button("$inn_deal_send", 240f, SendOffer);

            RectTransform offers = Section(column, "$inn_deal_offers");
            Text none = InnangardGui.Note(offers, Localization.instance.Localize("$inn_deal_none"));
            // Each offer row has an accept and a decline button bound to its slot.
            _offerRows = new RowPool<RowWidget>(offers, parent =>
            {
                int slot = _offerRows.Count;
                RowWidget row = InnangardGui.Row(parent, string.Empty, 46f);
                Button accept = row.Button("$inn_deal_accept", DealButtonWidth, () => AnswerOffer(slot, true));
                Button decline = row.Button("$inn_deal_decline", DealButtonWidth, () => AnswerOffer(slot, false));
                _offerButtons.Add((accept, decline));
                return row;
            }, made => made.Root.gameObject);

            _live.Add(stone =>
            {
                string mine = stone != null ? SettlementCode.Of(stone) : string.Empty;
                bool enabled = TradeFeature.Enabled && mine.Length > 0;
                // Deals are asked for at most once every QueryEvery seconds of game time, and only
                // while trade is on and the stone has a settlement code.
                if (enabled && Time.time >= _nextDealQuery)
                {
                    _nextDealQuery = Time.time + QueryEvery;
                    Deals.Query(mine);
                }
                // The latest answer is only used when it is for this stone's code, so a reply for
                // another stone is not shown here.
                bool ready = enabled && Deals.Latest.Code == mine;
                List<(string, string, Dictionary<string, int>)> partners = ready
                    ? Deals.Latest.Partners
                    : new List<(string, string, Dictionary<string, int>)>();
                bool any = partners.Count > 0;
                string lopsided = string.Empty;
                // Lopsided means one side is picked and the other is empty; it is only said when
                // the player may deal.
                if (any && MayDeal(stone) && (Total(_giving) > 0) != (Total(_getting) > 0))
                {
                    lopsided = Localization.instance.Localize("$inn_deal_empty");
                }
                // The first that applies is shown: trade off, waiting for an answer, Utangard with
                // no partners, no partners, then the lopsided note; an empty text hides the line.
                status.text = !enabled ? Localization.instance.Localize("$inn_trade_off_hint")
                            : !ready ? Localization.instance.Localize("$inn_deal_waiting")
                            : !any && Utangard.IsAt(stone) ? Localization.instance.Localize("$inn_deal_utangard")
                            : !any ? Localization.instance.Localize("$inn_deal_no_partners")
                            : lopsided;
                status.gameObject.SetActive(status.text.Length > 0);
                partner.Root.gameObject.SetActive(any);
                giveHead.gameObject.SetActive(any);
                getHead.gameObject.SetActive(any);
                giveList.gameObject.SetActive(any);
                getList.gameObject.SetActive(any);
                sendRow.Root.gameObject.SetActive(any);
                // The none notes are hidden here and shown below only when there are partners but
                // nothing to list.
                giveNone.gameObject.SetActive(false);
                getNone.gameObject.SetActive(false);
                if (any)
                {
                    // The index is clamped since the partner list can shrink between answers; with
                    // 3 partners an index of 4 becomes 2.
                    _partner = Mathf.Clamp(_partner, 0, partners.Count - 1);
                    (string, string, Dictionary<string, int>) chosen = partners[_partner];
                    // A new partner drops the picked get amounts, since they named that partner's
                    // goods; what to give is kept.
                    if (chosen.Item1 != _partnerCode)
                    {
                        _partnerCode = chosen.Item1;
                        _getting.Clear();
                    }
                    partner.Say(string.Format(Localization.instance.Localize("$inn_deal_partner"),
                                              chosen.Item2, _partner + 1, partners.Count));
                    InnangardGui.Usable(back, partners.Count > 1);
                    InnangardGui.Usable(forward, partners.Count > 1);
                    // Give rows come from this stone's trade chests, get rows from the goods the
                    // partner lists.
                    FillDealRows(_giveRows, _giveValues, _giveShown, _giveHave, _giving, DockOf(stone));
                    FillDealRows(_getRows, _getValues, _getShown, _getHave, _getting, chosen.Item3);
                    giveNone.gameObject.SetActive(_giveShown.Count == 0);
                    getNone.gameObject.SetActive(_getShown.Count == 0);
                    giveList.gameObject.SetActive(_giveShown.Count > 0);
                    getList.gameObject.SetActive(_getShown.Count > 0);
                    // Sending needs the right here and something picked on both sides.
                    string reason = !MayDeal(stone) ? "$inn_deal_not_yours"
                                  : Total(_giving) == 0 || Total(_getting) == 0 ? "$inn_deal_empty" : null;
                    Why(send, reason == null, reason);
                }
                // The offers list is drawn whether or not there are partners.
                ShowOffers(stone, mine, ready, none);
            });
        }

        private static int Total(Dictionary<string, int> load)
        {
            // Sum of all amounts; 0 for an empty dictionary.
            return load.Values.Sum();
        }

        private static bool MayDeal(Frithstone stone)
        {
            // The local player may deal for a stone they can manage.
            Player player = Player.m_localPlayer;
            return stone != null && player != null && RouteAccess.CanManage(player.GetPlayerID(), stone.PersistentId);
        }

        /// <summary>What this place's trade chests hold that may travel, by item.</summary>
        private static Dictionary<string, int> DockOf(Frithstone stone)
        {
            Dictionary<string, int> held = new Dictionary<string, int>();
            foreach (Container chest in TradeChest.Of(stone))
            {
                Inventory inventory = chest?.GetInventory();
                if (inventory == null)
                {
                    continue;
                }
                foreach (ItemDrop.ItemData item in inventory.GetAllItems())
                {
                    // Items flagged as landed by Caravan and goods that do not travel are left
                    // out; stacks add up by prefab name, so stacks of 50 and 30 give 80.
                    if (item?.m_dropPrefab != null && !Caravan.IsLanded(item) && TradeGoods.Travels(item))
                    {
                        held.TryGetValue(item.m_dropPrefab.name, out int have);
                        held[item.m_dropPrefab.name] = have + item.m_stack;
                    }
                }
            }
            return held;
        }

        /// <summary>
        /// Refills one picker from what is available: rows sorted by the item's shown name with
        /// case ignored, and picked amounts trimmed to what is still there.
        /// </summary>
        private void FillDealRows(RowPool<RowWidget> rows, List<Text> values, List<string> shown,
                                  List<int> have, Dictionary<string, int> chosen,
                                  Dictionary<string, int> available)
        {
            shown.Clear();
            have.Clear();
            foreach (KeyValuePair<string, int> entry in available.OrderBy(entry => ItemName(entry.Key),
                                                                           StringComparer.CurrentCultureIgnoreCase))
            {
                shown.Add(entry.Key);
                have.Add(entry.Value);
            }
            // Picks for goods no longer available are dropped; ToList lets the loop remove from
            // the dictionary it reads.
            foreach (string key in chosen.Keys.Where(key => !available.ContainsKey(key)).ToList())
            {
                chosen.Remove(key);
            }
            for (int i = 0; i < shown.Count; i++)
            {
                RowWidget row = rows.At(i);
                chosen.TryGetValue(shown[i], out int picked);
                // A pick larger than the stock is cut to it: 30 picked with 12 held becomes 12,
                // and the stored pick is lowered too.
                picked = Mathf.Min(picked, have[i]);
                if (picked > 0)
                {
                    chosen[shown[i]] = picked;
                }
                // The label shows the item's name and then the held count in brackets in its own
                // colour.
                row.Say($"{ItemName(shown[i])}   <color=#c8c8c8>({have[i]})</color>");
                if (i < values.Count)
                {
                    values[i].text = picked.ToString();
                }
            }
            // Rows past the list are hidden.
            rows.HideFrom(shown.Count);
        }

        /// <summary>Steps one entry up or down, or with a direction of 0 fills it to the whole
        /// stock, and empties it again when it already is.</summary>
        private static void StepDeal(List<string> shown, List<int> have,
                                     Dictionary<string, int> chosen, int slot, int direction)
        {
            // A stale slot does nothing.
            if (slot < 0 || slot >= shown.Count)
            {
                return;
            }
            chosen.TryGetValue(shown[slot], out int current);
            // The step grows with the stock: under 20 held steps by 1, under 100 by 5, and from
            // 100 by a tenth but at least 10, so 120 steps by 12 and 250 by 25.
            int step = have[slot] < 20 ? 1 : have[slot] < 100 ? 5 : Mathf.Max(10, have[slot] / 10);
            // Direction 0 is the All button: it fills to the whole stock, or empties the pick when
            // it already holds it all. Up or down is clamped between 0 and the stock.
            int next = direction == 0
                ? (current >= have[slot] ? 0 : have[slot])
                : Mathf.Clamp(current + direction * step, 0, have[slot]);
            // A zero pick is removed rather than stored, so the dictionary holds only goods
            // actually picked.
            if (next > 0)
            {
                chosen[shown[slot]] = next;
            }
            else
            {
                chosen.Remove(shown[slot]);
            }
        }

        /// <summary>
        /// Moves through partners with wrap-around: with 3 partners, going back from 0 gives
        /// (0-1+3)%3 = 2. The next refresh draws the new partner.
        /// </summary>
        private void CyclePartner(int direction)
        {
            int count = Deals.Latest.Partners.Count;
            if (count > 0)
            {
                _partner = (_partner + direction + count) % count;
            }
        }

        private void SendOffer()
        {
            // Proposes the current picks to the current partner after asking; without a partner
            // code or with either side empty it returns without a message.
            Frithstone stone = InnangardGui.OpenFor;
            Player player = Player.m_localPlayer;
            if (stone == null || player == null || _partnerCode.Length == 0
                || Total(_giving) == 0 || Total(_getting) == 0)
            {
                return;
            }
            // A stone in Utangard cannot propose.
            if (Utangard.IsAt(stone))
            {
                Say(Localization.instance.Localize("$inn_deal_utangard"), true);
                return;
            }
            string give = TradeGoods.Write(_giving);
            string want = TradeGoods.Write(_getting);
            // With no partner of that code in the latest list, the default tuple's name is null
            // and the code is shown instead.
            string partner = Deals.Latest.Partners.FirstOrDefault(entry => entry.Item1 == _partnerCode)
                                     .Item2 ?? _partnerCode;
            Ask(string.Format(Localization.instance.Localize("$inn_deal_send_confirm"),
                              Describe(give, AskItems), partner, Describe(want, AskItems)),
                "$inn_deal_confirm_send", () =>
                {
                    // The callback proposes through the stone with the player's id, clears both
                    // picks, and pulls the next query 1 second ahead so the new offer shows soon.
                    stone.RequestDealPropose(player.GetPlayerID(), _partnerCode, give, want);
                    _giving.Clear();
                    _getting.Clear();
                    _nextDealQuery = Time.time + 1f;
                });
        }

        private void ShowOffers(Frithstone stone, string mine, bool ready, Text none)
        {
            // Offers are only listed once the latest answer is for this stone: open offers first,
            // then newest first by creation.
            _offersShown.Clear();
            if (ready)
            {
                _offersShown.AddRange(Deals.Latest.Deals
                    .OrderByDescending(deal => deal.State == Deals.State.Open)
                    .ThenByDescending(deal => deal.Created));
            }
            none.gameObject.SetActive(_offersShown.Count == 0);
            // Server time in seconds, 0 without ZNet, used for the time left on open offers.
            long now = ZNet.instance != null ? (long)ZNet.instance.GetTimeSeconds() : 0;
            bool may = MayDeal(stone);
            bool here = Utangard.IsAt(stone);
            // What this stone's trade chests hold, read once for every row's can-pay test.
            Dictionary<string, int> holdings = stone != null ? DockOf(stone) : new Dictionary<string, int>();
            for (int i = 0; i < _offersShown.Count; i++)
            {
                Deals.Deal deal = _offersShown[i];
                RowWidget row = _offerRows.At(i);
                // An offer is incoming when it is addressed to this stone's code; the other place
                // is then its sender, else its addressee.
                bool incoming = deal.To == mine;
                string other = PlaceName(incoming ? deal.From : deal.To);
                string status;
                if (deal.State == Deals.State.Open)
                {
                    // Time left does not read below 0.
                    string when = Spell(Math.Max(0, deal.Expires - now));
                    status = incoming
                        ? string.Format(Localization.instance.Localize("$inn_deal_in"),
                                        other, Describe(deal.Give, RowItems), Describe(deal.Want, RowItems), when)
                        : string.Format(Localization.instance.Localize("$inn_deal_out"),
                                        other, Describe(deal.Give, RowItems), Describe(deal.Want, RowItems), when);
                }
                else
                {
                    // Closed offers name their state through a key built from it; a state named
                    // Declined gives "$inn_deal_state_declined".
                    status = string.Format(
                        Localization.instance.Localize(incoming ? "$inn_deal_in_closed" : "$inn_deal_out_closed"),
                        other, Describe(deal.Give, RowItems), Describe(deal.Want, RowItems),
                        Localization.instance.Localize("$inn_deal_state_" + deal.State.ToString().ToLowerInvariant()));
                }
                row.Say(status);
                // The full lists, where the line shows only the first few.
                InnangardGui.Hint(row.Label, string.Format(
                    Localization.instance.Localize("$inn_deal_full"),
                    Describe(deal.Give, int.MaxValue), Describe(deal.Want, int.MaxValue)));
                if (i < _offerButtons.Count)
                {
                    (Button accept, Button decline) = _offerButtons[i];
                    bool open = deal.State == Deals.State.Open;
                    // Accept shows only on open incoming offers; decline shows on any open offer
                    // and reads withdraw on this stone's own.
                    accept.gameObject.SetActive(open && incoming);
                    decline.gameObject.SetActive(open);
                    InnangardGui.Say(decline, Localization.instance.Localize(incoming ? "$inn_deal_decline" : "$inn_deal_withdraw"));
                    // The chests must hold at least the wanted amount of every item the offer
                    // wants.
                    bool received = TradeGoods.Read(deal.Want).All(line =>
                        holdings.TryGetValue(line.Key, out int have) && have >= line.Value);
                    // Accepting is barred at a Utangard stone and for offers whose sender is an
                    // outpost.
                    bool outskirts = incoming && (here || Deals.Outpost(SettlementCode.Standing(deal.From)));
                    // Reasons in order: not the player's, Utangard, cannot pay.
                    string why = !may ? "$inn_deal_not_yours" : outskirts ? "$inn_deal_utangard"
                               : !received ? "$inn_deal_cannot_pay" : null;
                    Why(accept, why == null, why);
                    Why(decline, may, "$inn_deal_not_yours");
                }
            }
            _offerRows.HideFrom(_offersShown.Count);
        }

        private void AnswerOffer(int slot, bool first)
        {
            // first is true for the accept button. Accepting an incoming offer asks first and then
            // requests it through the stone; anything else declines an incoming offer or withdraws
            // an outgoing one at once.
            Frithstone stone = InnangardGui.OpenFor;
            Player player = Player.m_localPlayer;
            if (stone == null || player == null || slot < 0 || slot >= _offersShown.Count)
            {
                return;
            }
            Deals.Deal deal = _offersShown[slot];
            string mine = SettlementCode.Of(stone);
            long actor = player.GetPlayerID();
            // The next query is pulled 1 second ahead so the change shows soon.
            _nextDealQuery = Time.time + 1f;
            if (deal.To == mine && first)
            {
                Ask(string.Format(Localization.instance.Localize("$inn_deal_accept_confirm"),
                                  Describe(deal.Want, AskItems), PlaceName(deal.From), Describe(deal.Give, AskItems)),
                    "$inn_deal_confirm_accept", () => stone.RequestDealAccept(actor, deal.From, deal.Id, deal.Want));
                return;
            }
            bool incoming = deal.To == mine;
            // The new state depends on which side of the offer this stone is.
            Deals.Decide(deal.From, deal.Id, mine, actor, incoming ? Deals.State.Declined : Deals.State.Withdrawn);
            Say(incoming ? "$inn_deal_declined_said" : "$inn_deal_withdrawn_said");
        }

        /// <summary>Cargo shown by item name and count, cut to the first few lines.</summary>
        private static string Describe(string cargo, int most)
        {
            // Each line reads count then item name. With five lines and most 3, the first three
            // are joined and the more message gets 2.
            List<string> lines = TradeGoods.Read(cargo).Select(line => line.Value + " " + ItemName(line.Key)).ToList();
            if (lines.Count <= most)
            {
                return string.Join(", ", lines);
            }
            return string.Join(", ", lines.Take(most)) + " " + string.Format(Localization.instance.Localize("$inn_deal_more"), lines.Count - most);
        }

        private static string ItemName(string prefab)
        {
            // The item's localized name from its prefab, or the prefab name itself when ObjectDB
            // or the item is missing.
            GameObject prototype = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefab) : null;
            ItemDrop item = prototype != null ? prototype.GetComponent<ItemDrop>() : null;
            return item != null ? Localization.instance.Localize(item.m_itemData.m_shared.m_name) : prefab;
        }

        /// <summary>A place's name by its code: a partner's own name first, else the
        /// registry's, else the code itself.</summary>
        private static string PlaceName(string code)
        {
            foreach ((string partnerCode, string name, Dictionary<string, int> _) in Deals.Latest.Partners)
            {
                if (partnerCode == code)
                {
                    return name;
                }
            }
            // Then the registry's name for the place standing for the code, if any, else the code.
            ZDOID standing = SettlementCode.Standing(code);
            string about = standing != ZDOID.None ? FrithstoneRegistry.NameOf(standing) : string.Empty;
            return !string.IsNullOrEmpty(about) ? about : code;
        }

        /// <summary>
        /// Builds a road card: fold toggle, goods and survey buttons on the status row, a folding
        /// body of run settings, and a via row outside the fold. Every button is bound to the slot
        /// given, which the pool sets to the card's index.
        /// </summary>
        private RoadRow MakeRoadRow(RectTransform parent, int slot)
        {
            RoadRow row = new RoadRow();
            row.Card = MakeCard(parent, () => ToggleRoad(slot));
            row.Goods = row.Card.Status.Button($"$inn_trade_caravan_send", ActionWidth, () => SendCaravan(slot));
            row.Way = row.Card.Status.Button($"$inn_trade_route_survey", ActionWidth, () => Act(slot));
            RectTransform body = InnangardGui.Stack(row.Card.Root, 2f, false, TextAnchor.UpperLeft, true);
            row.Runs = body.gameObject;
            RectTransform howRow = SettingRow(body, "$inn_runs_col_leaves", out _);
            for (int i = 0; i < Schedules.Length; i++)
            {
                // Each schedule is copied into its own local so every button's lambda captures its
                // own choice.
                Trade.CaravanRuns.Schedule choice = Schedules[i];
                row.Schedule[i] = InnangardGui.Press(howRow, Localization.instance.Localize(ScheduleKey(choice)),
                    ScheduleWidth, 28f, () => SetSchedule(slot, choice));
            }
            RectTransform muleRow = SettingRow(body, "$inn_runs_col_animals", out _);
            row.AnimalRow = muleRow.gameObject;
            row.Animals = InnangardGui.Press(muleRow, Localization.instance.Localize("$inn_runs_animals_give"),
                                             AnimalWidth, 28f, () => GiveOrRelease(slot));
            row.AnimalNote = SettingNote(muleRow);
            RectTransform backRow = SettingRow(body, "$inn_runs_col_back", out _);
            row.Back = InnangardGui.Press(backRow, Localization.instance.Localize("$inn_off"),
                BackWidth, 28f, () => ToggleBack(slot));
            // The run settings start folded away.
            row.Runs.SetActive(false);
            // Places for the road to go by, outside the folding part.
            RectTransform viaRow = SettingRow(row.Card.Root, "$inn_runs_col_via", out _);
            row.ViaRow = viaRow.gameObject;
            row.Via = InnangardGui.Press(viaRow, Localization.instance.Localize("$inn_via_pick"),
                                         ViaWidth, 28f, () => ToggleVia(slot));
            row.ViaClear = InnangardGui.Press(viaRow, Localization.instance.Localize("$inn_trade_way_clear"),
                                              ViaClearWidth, 28f, () => ClearVias(slot));
            row.ViaNote = SettingNote(viaRow);
            return row;
        }

        /// <summary>
        /// A label of fixed width SettingLabelWidth, indented by SettingIndent, on a row
        /// SettingHeight tall; the caller adds controls after it, and the label comes back through
        /// out.
        /// </summary>
        private static RectTransform SettingRow(RectTransform parent, string labelKey, out Text label)
        {
            RectTransform row = InnangardGui.Rows(parent, 6f, TextAnchor.MiddleLeft, false);
            HorizontalLayoutGroup line = row.GetComponent<HorizontalLayoutGroup>();
            line.childForceExpandHeight = false;
            line.padding = new RectOffset(SettingIndent, 0, 0, 0);
            LayoutElement height = row.gameObject.AddComponent<LayoutElement>();
            height.preferredHeight = SettingHeight;
            height.minHeight = SettingHeight;
            height.flexibleHeight = 0f;
            label = InnangardGui.Write(row, Localization.instance.Localize(labelKey), 16, InnangardGui.Muted, TextAnchor.MiddleLeft);
            label.resizeTextForBestFit = true;
            label.resizeTextMinSize = 12;
            label.resizeTextMaxSize = 16;
            LayoutElement labelWidth = label.gameObject.AddComponent<LayoutElement>();
            labelWidth.preferredWidth = SettingLabelWidth;
            labelWidth.minWidth = SettingLabelWidth;
            labelWidth.flexibleWidth = 0f;
            labelWidth.preferredHeight = SettingHeight;
            return row;
        }

        private static Text SettingNote(RectTransform row)
        {
            // A muted note that takes the row's spare width, shrinking from 14 to 11 to fit.
            Text note = InnangardGui.Write(row, string.Empty, 14, InnangardGui.Muted, TextAnchor.MiddleLeft);
            note.resizeTextForBestFit = true;
            note.resizeTextMinSize = 11;
            note.resizeTextMaxSize = 14;
            LayoutElement width = note.gameObject.AddComponent<LayoutElement>();
            width.flexibleWidth = 1f;
            width.minWidth = 0f;
            width.preferredHeight = SettingHeight;
            return note;
        }

        /// <summary>A road's run settings read out: its schedule, its pack animals and
        /// whether its caravan brings goods back.</summary>
        private void ShowRuns(RoadRow row, Trade.TradeRoute.Record route, Trade.Caravan.Lane lane,
                              bool may, string whyNot)
        {
            // The schedule button matching the road's schedule is shown as chosen; all are barred
            // with whyNot when the player may not manage.
            Trade.CaravanRuns.Schedule schedule = Trade.CaravanRuns.ScheduleOf(route, lane);
            for (int i = 0; i < row.Schedule.Length; i++)
            {
                InnangardGui.Chosen(row.Schedule[i], Schedules[i] == schedule);
                Why(row.Schedule[i], may, whyNot);
            }
            Trade.PackAnimals.Count(route, lane, out int in_hand, out int on_road);
            int most = Trade.PackAnimals.MostFor(route, lane);
            // The animal row shows when the road can take animals or some are on it.
            row.AnimalRow.SetActive(most > 0 || on_road > 0);
            // With animals on the road the note gives those on the road, those in hand and the
            // most allowed; otherwise just the most.
            row.AnimalNote.text = on_road > 0
                ? string.Format(Localization.instance.Localize("$inn_runs_animals_line"), on_road, in_hand, most)
                : string.Format(Localization.instance.Localize("$inn_runs_animals_line_none"), most);
            InnangardGui.Say(row.Animals, on_road > 0 ? "$inn_runs_animals_release" : "$inn_runs_animals_give");
            // Releasing stays possible with animals out even if the per-road limit is 0; giving
            // needs a limit above 0.
            Why(row.Animals, may && (on_road > 0 || Trade.PackAnimals.MostPerRoad > 0),
                !may ? whyNot : "$inn_runs_animals_off");
            InnangardGui.Switched(row.Back, Trade.CaravanRuns.BringsBack(route, lane));
            Why(row.Back, may, whyNot);
        }

        /// <summary>
        /// Key for a schedule's label; ByHand and any other value use the by-hand key.
        /// </summary>
        private static string ScheduleKey(Trade.CaravanRuns.Schedule schedule)
        {
            switch (schedule)
            {
                case Trade.CaravanRuns.Schedule.WhenFull:
                    {
                        return "$inn_runs_sched_full";
                    }
                case Trade.CaravanRuns.Schedule.Daily:
                    {
                        return "$inn_runs_sched_daily";
                    }
                default:
                    {
                        return "$inn_runs_sched_hand";
                    }
            }
        }

        /// <summary>The road a card's settings act on, with this place's lane and the other
        /// place's name, or false where the card is stale or the road not the player's.</summary>
        private bool RunRoad(int slot, out Trade.TradeRoute.Record route, out Trade.Caravan.Lane lane,
                             out string theirName)
        {
            // The outs are set first so a false return leaves them at null, Start and empty.
            route = null;
            lane = Trade.Caravan.Lane.Start;
            theirName = string.Empty;
            Frithstone stone = InnangardGui.OpenFor;
            Player player = Player.m_localPlayer;
            if (!Trade.TradeFeature.Enabled || stone == null || player == null || slot < 0 || slot >= _shownTargets.Count)
            {
                return false;
            }
            route = Trade.TradeRoute.Between(stone.PersistentId, _shownTargets[slot]);
            if (route == null)
            {
                return false;
            }
            // Only the ownership failure is reported; the other failures return quietly.
            if (!RouteAccess.CanManageBoth(player.GetPlayerID(), route))
            {
                Say(Localization.instance.Localize("$inn_trade_route_not_yours"), true);
                return false;
            }
            lane = Trade.Caravan.LaneFor(route, stone.PersistentId);
            // The name used in messages is the place that sends on the other lane.
            theirName = FrithstoneRegistry.NameOf(Trade.Caravan.SentBy(route, Trade.Caravan.Other(lane)));
            return true;
        }

        /// <summary>
        /// Sets the schedule, doing nothing when it already holds; a refused set asks the player to
        /// try again.
        /// </summary>
        private void SetSchedule(int slot, Trade.CaravanRuns.Schedule next)
        {
            if (!RunRoad(slot, out Trade.TradeRoute.Record route, out Trade.Caravan.Lane lane, out string theirName)
                || Trade.CaravanRuns.ScheduleOf(route, lane) == next)
            {
                return;
            }
            if (!Trade.CaravanRuns.SetSchedule(route, lane, next))
            {
                Say(Localization.instance.Localize("$inn_trade_route_try_again"), true);
                return;
            }
            Say(string.Format(Localization.instance.Localize("$inn_runs_sched_said"),
                              theirName, Localization.instance.Localize(ScheduleKey(next))));
        }

        /// <summary>
        /// Flips whether this lane's caravan brings goods back, reporting the new setting with the
        /// other place's name.
        /// </summary>
        private void ToggleBack(int slot)
        {
            if (!RunRoad(slot, out Trade.TradeRoute.Record route, out Trade.Caravan.Lane lane, out string theirName))
            {
                return;
            }
            bool next = !Trade.CaravanRuns.BringsBack(route, lane);
            if (!Trade.CaravanRuns.SetBringsBack(route, lane, next))
            {
                Say(Localization.instance.Localize("$inn_trade_route_try_again"), true);
                return;
            }
            Say(string.Format(Localization.instance.Localize(next ? "$inn_runs_back_said_on" : "$inn_runs_back_said_off"), theirName));
        }

        /// <summary>
        /// Releases every given animal when any are given, otherwise gives animals from the open
        /// stone. A negative count from GiveFrom means failure; 0 means none could be given and is
        /// shown as a warning.
        /// </summary>
        private void GiveOrRelease(int slot)
        {
            if (!RunRoad(slot, out Trade.TradeRoute.Record route, out Trade.Caravan.Lane lane, out string theirName))
            {
                return;
            }
            if (Trade.PackAnimals.Given(route, lane).Count > 0)
            {
                if (!Trade.PackAnimals.Release(route, lane))
                {
                    Say(Localization.instance.Localize("$inn_trade_route_try_again"), true);
                    return;
                }
                Say(string.Format(Localization.instance.Localize("$inn_runs_animals_released"), theirName));
                return;
            }
            int given = Trade.PackAnimals.GiveFrom(route, InnangardGui.OpenFor);
            if (given < 0)
            {
                Say(Localization.instance.Localize("$inn_trade_route_try_again"), true);
                return;
            }
            Say(given > 0
                ? string.Format(Localization.instance.Localize("$inn_runs_animals_given"), given, theirName)
                : Localization.instance.Localize("$inn_runs_animals_none"), given == 0);
        }

        /// <summary>
        /// A place card's widgets, shared by road, sea and far cards.
        /// </summary>
        private sealed class PlaceCard
        {
            internal RectTransform Root;
            internal Button Toggle;
            internal Text Marker;
            internal Text Name;
            internal Text Counted;
            internal RowWidget Status;
        }

        /// <summary>
        /// A road card's widgets. Open mirrors the fold the card last showed; Schedule holds one
        /// button per entry in Schedules, in the same order.
        /// </summary>
        private sealed class RoadRow
        {
            internal PlaceCard Card;
            internal Button Way;
            internal Button Goods;
            internal GameObject Runs;
            internal GameObject AnimalRow;
            internal Button Animals;
            internal Text AnimalNote;
            internal Button Back;
            internal GameObject ViaRow;
            internal Button Via;
            internal Button ViaClear;
            internal Text ViaNote;
            internal bool Open;
            internal readonly Button[] Schedule = new Button[3];
        }
    }
}
