/*
 * Builds one fixed set of widgets in Build and then rewrites them in place on each Refresh. An
 * ordinary settlement gets a trade board: one TradeCard per assignable role plus a bench card. An
 * outpost instead gets an expedition card, a calling view and up to four crew blocks. Refresh
 * loads living residents into _living and dormant records into _sleeping, and every card and crew
 * block reads those two lists. A drag starts in TagDrag, is driven each frame by GhostDriver
 * calling DragTick, and ends in Give when the card is dropped on a seat that may take that worker.
 * Build must run before Opened or Refresh, because both use the widgets Build creates.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Innangard.Trade;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Innangard.UI
{
    // The locals tab: everyone the Frithstone has welcomed, by what they do.
    // Read it, hand a place to a newcomer, put somebody out — and, in an
    // outpost, call crews in from other settlements, read how the expedition
    // goes, and send the crews home.
    //
    // A request is only carried out at the stone it is put at: a confirm box
    // answered after another sheet was opened changes nothing.
    internal sealed class WorkBoardTab : IPanelTab
    {
        /// <summary>
        /// Cards per row, used by both the trade board and the crew blocks.
        /// </summary>
        private const int CardsAcross = 3;
        private const float HolderHeight = 46f;
        private const float FeastWidth = 170f;
        /// <summary>
        /// Source rows are built once, in Build; any settlements beyond this count are only
        /// counted, in _sourcesMore.
        /// </summary>
        private const int MostSources = 8;
        /// <summary>
        /// Crew blocks are built once; members of crews past this count are totalled in
        /// _crewOverflow. Inside each block it is also the number of seat rows, so 4 rows of 3 give
        /// exactly the 12 seats of CardsPerCrew.
        /// </summary>
        private const int MostCrewBlocks = 4;
        /// <summary>
        /// Seats per crew block; people and empty places beyond this are counted in the block's
        /// More note.
        /// </summary>
        private const int CardsPerCrew = 12;
        private const float GhostWidth = 180f;
        private const float GhostHeight = 30f;

        /// <summary>
        /// Trade cards in build order, one per assignable role except Idle; CardUnder tests them in
        /// this order before the bench.
        /// </summary>
        private readonly List<TradeCard> _cards = new List<TradeCard>();
        /// <summary>
        /// The bench card for Idle settlers, kept apart so it sits on its own row.
        /// </summary>
        private TradeCard _spare;

        private Text _banner;
        private GameObject _bannerRow;
        private Button _feast;
        /// <summary>
        /// Key and newcomer count last written to the banner; ShowBanner skips rewriting when both
        /// match.
        /// </summary>
        private string _bannerKey;
        /// <summary>
        /// Newcomer counts are never negative, so -1 makes the first ShowBanner after Build always
        /// write.
        /// </summary>
        private int _bannerNew = -1;

        private GameObject _expedition;
        private GameObject _tripFacts;
        private Text _tripNow;
        private Text _tripLast;
        private Text _strain;
        private Text _emptyNote;
        private Button _goNow;
        private Button _hold;
        private Button _callToggle;
        /// <summary>
        /// True while the calling view replaces the crew board; only one of _callArea and
        /// _boardArea is active at a time.
        /// </summary>
        private bool _calling;
        private RectTransform _callArea;
        private RectTransform _boardArea;

        /// <summary>
        /// Time.time before which ShowCrew skips its refresh. Setting it to zero makes the next
        /// call refresh at once.
        /// </summary>
        private float _nextCrew;
        private Text _crewLine;
        private Text _shipLine;
        private Text _crewHaul;
        private Text _crewWhen;
        private Text _crewRaise;
        private Button _sendHome;
        /// <summary>
        /// Crew total from the last forecast; AskSendHome puts it in the question and does nothing
        /// while it is zero.
        /// </summary>
        private int _crewTotal;
        private Text _sourcesNone;
        private Text _sourcesMore;
        /// <summary>
        /// _sourceRows, _sourceButtons and _plans line up by slot, so the button in row i calls the
        /// crew of _plans[i].
        /// </summary>
        private readonly List<RowWidget> _sourceRows    = new List<RowWidget>();
        private readonly List<Button> _sourceButtons    = new List<Button>();
        private readonly List<UtangardCrew.Plan> _plans = new List<UtangardCrew.Plan>();

        private GameObject _tradesBox;
        private RectTransform _crewBox;
        private readonly List<CrewBlock> _crewBlocks = new List<CrewBlock>();
        private Text _crewOverflow;

        private readonly List<SettlerController> _living = new List<SettlerController>();
        private readonly List<DormantSettlerRegistry.Record> _sleeping = new List<DormantSettlerRegistry.Record>();

        private SettlerRole? _handingOut; // the seat somebody at the table is being offered (null: nobody)
        /// <summary>
        /// Set on every Refresh; BeginDrag and DragTick refuse to carry anybody while it is true.
        /// </summary>
        private bool _outpost;

        private bool _dragging;           // somebody's being carried to another seat
        /// <summary>
        /// PersistentId of the settler being carried, looked up again every frame in DragTick.
        /// </summary>
        private ZDOID _dragId;
        /// <summary>
        /// The card currently lit as the drop target, or null.
        /// </summary>
        private TradeCard _over;
        private RectTransform _ghost;
        private Canvas _ghostRoot;
        private Text _ghostName;
        /// <summary>
        /// The board whose drag is live. It is static so that CancelDrag can reach it, and EndDrag
        /// clears it only when it still points at this board.
        /// </summary>
        private static WorkBoardTab _carrier;

        public string LabelKey => "$inn_tend_tab_settlers";

        /// <summary>
        /// The tab is offered at every stone; Refresh decides between the outpost layout and the
        /// settlement layout.
        /// </summary>
        public bool Available => true;

        // One button opens the calling view and closes it again; only one of
        // the two views is shown at a time.
        private void ShowCalling(bool calling)
        {
            _calling = calling;
            // Zeroing the throttle lets the calling view fill its texts on the next ShowCrew
            // instead of up to a second later.
            _nextCrew = 0f;
            _callArea.gameObject.SetActive(_calling);
            _boardArea.gameObject.SetActive(!_calling);
            InnangardGui.Chosen(_callToggle, _calling);
        }

        // The player's other settlements that are not outposts, nearest first.
        private static List<FrithstoneRegistry.Record> Sources(Frithstone stone)
        {
            var sources = new List<FrithstoneRegistry.Record>();
            // With no local player the owner is 0, so only records whose OwnerId is 0 pass the
            // filter.
            long owner = Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerID() : 0L;
            Vector3 here = stone.transform.position;
            foreach (FrithstoneRegistry.Record record in FrithstoneRegistry.All())
            {
                // Besides the ownership and outpost tests, the open stone itself is left out by
                // comparing PersistentId.
                if (record.OwnerId == owner && record.Id != stone.PersistentId && !Utangard.Is(record.Id))
                    sources.Add(record);
            }
            // Sorts by horizontal distance only, ignoring height. List.Sort is not stable, so two
            // settlements at equal distance have no fixed order.
            sources.Sort((one, other) => Utils.DistanceXZ(one.Position, here).CompareTo(Utils.DistanceXZ(other.Position, here)));
            return sources;
        }

        /// <summary>
        /// A bold label in a fixed colour, three spaces, then the value unchanged; the value may
        /// carry rich text of its own, as the held trip line does.
        /// </summary>
        private static string Fact(string labelKey, string value)
            => "<color=#e8dcc0><b>" + Localization.instance.Localize(labelKey) + "</b></color>   " + value;

        private static Text FactLine(RectTransform card)
        {
            // An empty note with rich text enabled, so that the markup Fact produces renders.
            Text line = InnangardGui.Note(card, string.Empty);
            line.supportRichText = true;
            return line;
        }

        internal static string Clock(int seconds)
        {
            // Negative input is clamped to zero. Under an hour the result is mm:ss, otherwise
            // h:mm:ss: 59 gives "00:59", 3599 gives "59:59", and 3725 gives "1:02:05".
            seconds = Math.Max(0, seconds);
            if (seconds < 3600)
                return string.Format("{0:00}:{1:00}", seconds / 60, seconds % 60);
            return string.Format("{0}:{1:00}:{2:00}", seconds / 3600, seconds / 60 % 60, seconds % 60);
        }

        private void ShowCrew(Frithstone stone)
        {
            // The two views are switched before the throttle check, so they follow _calling even
            // on calls that skip the refresh.
            _callArea.gameObject.SetActive(_calling);
            _boardArea.gameObject.SetActive(!_calling);
            // Refreshes at most once a second, even though Refresh calls this every time.
            if (Time.time < _nextCrew) return;
            _nextCrew = Time.time + 1f;

            FrithstoneRegistry.Record here = Utangard.StoneAt(stone.transform.position);
            ZDO ledger = stone.LedgerZdo;
            // One forecast feeds the crew line, the haul text, the send-home button, the saved
            // _crewTotal and the risk line.
            UtangardCrew.Forecast forecast = UtangardCrew.Expect(here, ledger);
            _crewTotal = forecast.Total;

            int crews = UtangardCrew.CrewCount(here);
            int allowed = UtangardCrew.CrewsAllowed(ledger);
            string crewText = string.Format(Localization.instance.Localize("$inn_crew_line"), crews, allowed);
            if (forecast.PerTrip.Count > 0)
                crewText += "  ·  " + string.Format(Localization.instance.Localize("$inn_crew_each_trip"), UtangardCrew.HaulLine(forecast));
            // A note about raising the limit is added only while fewer than three crews are
            // allowed.
            if (allowed < 3)
                crewText += "  ·  " + Localization.instance.Localize("$inn_crew_limit_more");
            _crewLine.text = Fact("$inn_utangard_fact_crews", crewText);

            // A negative value means nothing is straining, and the strain note is hidden.
            int breaksIn = UtangardCrew.BreaksIn(ledger);
            _strain.gameObject.SetActive(breaksIn >= 0);
            if (breaksIn >= 0)
                _strain.text = string.Format(Localization.instance.Localize("$inn_frith_strain_line"), Clock(breaksIn));

            string ship = OutpostShip.Describe(here, ledger);
            // An empty description hides the supply line; the text is still set, so it is current
            // if the line shows again.
            _shipLine.gameObject.SetActive(ship.Length > 0);
            _shipLine.text = Fact("$inn_utangard_fact_supply", ship);

            // Everything below fills only the calling view. While that view is closed these texts
            // go stale, which is harmless because ShowCalling zeroes the throttle when it opens.
            if (!_calling) return;

            _plans.Clear();
            _plans.AddRange(UtangardCrew.Plans(here, Sources(stone)));
            _sourcesNone.gameObject.SetActive(_plans.Count == 0);
            // Plans beyond the fixed rows are only counted. For example, 10 plans with 8 rows show
            // 8 rows and a note saying 2 more.
            int more = Math.Max(0, _plans.Count - _sourceRows.Count);
            _sourcesMore.gameObject.SetActive(more > 0);
            _sourcesMore.text = more > 0
                ? string.Format(Localization.instance.Localize("$inn_crew_more_settlements"), more)
                : string.Empty;

            for (int slot = 0; slot < _sourceRows.Count; slot++)
            {
                bool shown = slot < _plans.Count;
                _sourceRows[slot].Root.gameObject.SetActive(shown);
                if (!shown) continue;

                UtangardCrew.Plan plan = _plans[slot];
                // Three states: nothing needed shows "full", a whole plan shows "ready" with its
                // pick count, and anything else shows the missing line.
                string state = plan.Needed == 0 ? Localization.instance.Localize("$inn_crew_full")
                             : plan.Whole ? "<color=#8fd16a>" + string.Format(Localization.instance.Localize("$inn_crew_ready"), plan.Picks.Count) + "</color>"
                             : "<color=#e0b060>" + UtangardCrew.MissingLine(plan) + "</color>";
                _sourceRows[slot].Say(plan.From.Name + "  —  " + state);
                // The call button works only for a plan that can be filled completely.
                InnangardGui.Usable(_sourceButtons[slot], plan.Whole);
            }

            InnangardGui.Usable(_sendHome, forecast.Total > 0);
            _crewHaul.text = UtangardCrew.HaulLine(forecast);
            // Trip and rest lengths are rounded to whole minutes with Math.Round, which rounds
            // halves to even: 90 s becomes 2, and 150 s also becomes 2.
            _crewWhen.text = string.Format(Localization.instance.Localize("$inn_crew_cycle"),
                                           (int)Math.Round(Utangard.TripSeconds / 60d),
                                           (int)Math.Round(Utangard.RestSeconds / 60d));

            // The next-gain clause is added only when the gain is positive. The risk line turns
            // FallChance into a percentage, so 0.25 shows as 25.
            int gain = UtangardRank.NextHaulGain(ledger);
            _crewRaise.text = UtangardCrew.RaiseLine(ledger)
                + (gain > 0 ? "  ·  " + string.Format(Localization.instance.Localize("$inn_crew_raise_next"), gain, UtangardRank.NextTrips(ledger)) : string.Empty)
                + "\n" + Localization.instance.Localize("$inn_crew_raise_level")
                + "\n" + Localization.instance.Localize("$inn_crew_raise_tools")
                + "\n" + Localization.instance.Localize("$inn_crew_raise_safety")
                + "\n" + string.Format(Localization.instance.Localize("$inn_crew_risk"), Mathf.RoundToInt(forecast.FallChance * 100f));
        }

        private void CallCrew(int slot)
        {
            Frithstone stone = InnangardGui.OpenFor;
            // The slot comes from the button's closure, and _plans may have shrunk since the rows
            // were drawn, so the index is checked against it.
            if (stone == null || slot < 0 || slot >= _plans.Count) return;
            InnangardGui.Notice(UtangardCrew.CallFrom(Utangard.StoneAt(stone.transform.position), _plans[slot].From), false);
            // Forces the next ShowCrew to redraw the plans and counts after the call.
            _nextCrew = 0f;
        }

        private void AskSendHome()
        {
            Frithstone stone = InnangardGui.OpenFor;
            // The count in the question is the last forecast total, which can be up to a second
            // old.
            if (stone == null || _crewTotal <= 0) return;
            InnangardGui.Confirm(string.Format(Localization.instance.Localize("$inn_crew_send_home_ask"), _crewTotal),
                                 "$inn_crew_send_home", () => SendCrewHome(stone));
        }

        private void SendCrewHome(Frithstone stone)
        {
            // The confirm callback carries the stone captured when it was asked, and compares it
            // with the stone open now.
            if (stone == null || stone != InnangardGui.OpenFor) return;
            InnangardGui.Notice(UtangardCrew.SendHome(Utangard.StoneAt(stone.transform.position), null), false);
            // Forces an immediate refresh so the emptied crew shows at once.
            _nextCrew = 0f;
        }

        // The crews at an outpost, one block each: the outpost's own people
        // last, the others by the name of the settlement they came from.
        private void ShowCrewBoard(Frithstone frithstone)
        {
            // The outpost's own record, used to find the empty places left in each visiting crew.
            FrithstoneRegistry.Record here = Utangard.StoneAt(frithstone.transform.position);
            ZDO ledger = frithstone.LedgerZdo;
            // Both maps are keyed by the stone a member came from, with ZDOID.None for the
            // outpost's own people. zdos holds that group's ZDOs for EmptyPlaces.
            var crews = new Dictionary<ZDOID, List<Member>>();
            var zdos = new Dictionary<ZDOID, List<ZDO>>();
            // The expedition's return time, handed to StateOf so members out on the trip show when
            // it comes back.
            int backIn = Utangard.BackIn(ledger);

            void Add(ZDO zdo, ZDOID id, string name, SettlerRole role)
            {
                // Both lists are created together on the first member of a group, so zdos[from]
                // exists for every key of crews.
                ZDOID from = Utangard.FromOf(zdo);
                if (!crews.TryGetValue(from, out List<Member> members))
                {
                    crews[from] = members = new List<Member>();
                    zdos[from] = new List<ZDO>();
                }
                // A member with no ZDO gets level 0 and an empty state, and is left out of zdos.
                int level = zdo != null ? SettlerSkills.Level(zdo, role) : 0;
                string state = StateOf(zdo, backIn, out int order);
                members.Add(new Member { Id = id, Name = name, Role = role, Level = level, State = state, Order = order });
                if (zdo != null) zdos[from].Add(zdo);
            }

            foreach (SettlerController settler in _living)
                Add(settler.Valid ? settler._nview.GetZDO() : null, settler.PersistentId, settler.PanelName, settler.CurrentRole);
            foreach (DormantSettlerRegistry.Record record in _sleeping)
                Add(record.Zdo, record.Id, record.Name, record.Role);

            // LINQ OrderBy is stable, but the Dictionary's enumeration order is not specified, so
            // two groups with the same settlement name have no fixed order.
            List<ZDOID> order = crews.Keys
                .OrderBy(id => id == ZDOID.None ? 1 : 0)
                .ThenBy(id => FrithstoneRegistry.NameOf(id))
                .ToList();

            // Counts people, not groups: with six crews, where the fifth and sixth have 3 and 5
            // members, the note says 8. Empty places of hidden crews are not counted.
            int hidden = order.Skip(_crewBlocks.Count).Sum(id => crews[id].Count);
            _crewOverflow.gameObject.SetActive(hidden > 0);
            _crewOverflow.text = hidden > 0
                ? string.Format(Localization.instance.Localize("$inn_crew_more_not_shown"), hidden)
                : string.Empty;

            for (int at = 0; at < _crewBlocks.Count; at++)
            {
                CrewBlock block = _crewBlocks[at];
                // Blocks beyond the number of groups are hidden and keep their old contents until
                // they are used again.
                bool shown = at < order.Count;
                block.Root.SetActive(shown);
                if (!shown) continue;

                ZDOID from = order[at];
                // Members are sorted by RoleOrder, then by name with the default string
                // comparison.
                List<Member> members = crews[from]
                    .OrderBy(m => RoleOrder(m.Role))
                    .ThenBy(m => m.Name)
                    .ToList();
                // Only a crew from another settlement, with a known outpost record, can have empty
                // places; the outpost's own group never shows any.
                List<UtangardCrew.Slot> empty = from != ZDOID.None && here != null
                    ? UtangardCrew.EmptyPlaces(here, zdos[from])
                    : new List<UtangardCrew.Slot>();
                // For example, 5 members plus empty slots of 2 and 1 give 8 places, and the header
                // reads 5/8.
                int places = members.Count + empty.Sum(slot => slot.Count);

                string name = from != ZDOID.None ? FrithstoneRegistry.NameOf(from) : SettlementName.Of(frithstone);
                // A visiting crew's header shows members over places in a smaller size; the
                // outpost's own group shows only its head count.
                block.Head.text = from != ZDOID.None
                    ? string.Format(Localization.instance.Localize("$inn_crew_group"), name)
                      + string.Format("   <size={0}>{1}/{2}</size>", 14, members.Count, places)
                    : string.Format(Localization.instance.Localize("$inn_crew_own"), name)
                      + string.Format("   <size={0}>{1}</size>", 14, members.Count);
                // Every group has at least one member, since Add created it, so "all home" means
                // every member's Order is 0. Wounded members count as home.
                block.Sub.text = Localization.instance.Localize(members.All(m => m.Order == 0)
                    ? "$inn_crew_all_home" : "$inn_crew_some_away");

                // Places past the 12 seats are counted in the block's note; this can include empty
                // places as well as people.
                int beyond = Math.Max(0, places - CardsPerCrew);
                block.More.gameObject.SetActive(beyond > 0);
                block.More.text = beyond > 0
                    ? string.Format(Localization.instance.Localize("$inn_crew_more_not_shown"), beyond)
                    : string.Empty;

                // Members fill seats first and empty places take what is left. Each seat's id is
                // recorded so that pressing it opens that member.
                int filled = 0;
                foreach (Member member in members)
                {
                    if (filled >= CardsPerCrew) break;
                    block.Ids[filled] = member.Id;
                    block.Cards[filled].gameObject.SetActive(true);
                    InnangardGui.Say(block.Cards[filled], string.Format("<b>{0}</b>\n{1} {2}\n{3}",
                        member.Name, SettlerController.RoleLabel(member.Role), member.Level, member.State));
                    filled++;
                }
                foreach (UtangardCrew.Slot slot in empty)
                {
                    // The loop stops at the slot's count or at the last seat; filled is advanced
                    // in the increment together with n.
                    for (int n = 0; n < slot.Count && filled < CardsPerCrew; filled++, n++)
                    {
                        // An empty place gets ZDOID.None, so the seat's click handler does
                        // nothing.
                        block.Ids[filled] = ZDOID.None;
                        block.Cards[filled].gameObject.SetActive(true);
                        InnangardGui.Say(block.Cards[filled], "<color=#8c8676>" + Localization.instance.Localize("$inn_crew_empty_place")
                                         + "\n" + SettlerController.RoleLabel(slot.Role) + "</color>");
                    }
                }

                // The last row keeps its width: unused seats in it are there
                // but invisible, so the cards of a short row are not stretched.
                int lastRow = (filled - 1) / CardsAcross;
                // lastRow counts from zero. With 7 seats filled it is 2, so seats 7 and 8 stay
                // active but invisible, and seats 9 to 11 are turned off.
                for (int card = 0; card < CardsPerCrew; card++)
                {
                    bool used = card < filled;
                    // Clears the id of every unused seat, so a leftover seat from an earlier
                    // refresh cannot open a person.
                    if (!used) block.Ids[card] = ZDOID.None;
                    bool inRow = card / CardsAcross <= lastRow;
                    block.Cards[card].gameObject.SetActive(used || inRow);
                    // The CanvasGroup added in CrewBlock.Make makes the kept-but-unused seats
                    // transparent and stops them taking clicks.
                    CanvasGroup fade = block.Cards[card].GetComponent<CanvasGroup>();
                    if (fade != null)
                    {
                        fade.alpha = used ? 1f : 0f;
                        fade.interactable = used;
                        fade.blocksRaycasts = used;
                    }
                }
                // A row shows only if its first seat is used: with 7 filled, rows 0 to 2 show and
                // row 3 hides.
                for (int row = 0; row < block.Rows.Count; row++)
                    block.Rows[row].SetActive(row * CardsAcross < filled);
            }
        }

        // Guards first, then cooks, then everyone else in role order.
        private static int RoleOrder(SettlerRole role)
        {
            switch (role)
            {
                case SettlerRole.Guard: return 0;
                case SettlerRole.Cook:  return 1;
            }
            // Every other role is offset by 2 so it sorts after guards and cooks, keeping enum
            // order among the rest.
            return 2 + (int)role;
        }

        // What a crew member is doing, coloured, and how far from home that
        // is: 0 at home, 1 out on the expedition, 2 anywhere else.
        private static string StateOf(ZDO zdo, int backIn, out int order)
        {
            // Order starts at 0, so a member with no ZDO counts as home and shows an empty state.
            order = 0;
            if (zdo == null) return string.Empty;

            // A member marked as respawning is away: inn_away_kind 1 uses the expedition text, 2
            // the road text, and any other value the fallen text.
            if (zdo.GetBool("inn_respawning", false))
            {
                int kind = zdo.GetInt("inn_away_kind", 0);
                // Remaining ticks become seconds, clamped at zero and rounded up: 25,000,001 ticks
                // left give 3.
                int left = (int)Math.Ceiling(Math.Max(0L, zdo.GetLong("inn_respawn_at", 0L) - DateTime.UtcNow.Ticks) / 1e7);
                string clock = Clock(left);
                if (kind == 1)
                {
                    order = 1;
                    return "<color=#7fb8ff>" + string.Format(Localization.instance.Localize("$inn_crew_state_out"),
                                                             Clock(backIn > 0 ? backIn : left)) + "</color>";
                }
                order = 2;
                if (kind == 2)
                    return "<color=#b0aaa0>" + string.Format(Localization.instance.Localize("$inn_crew_state_road"), clock) + "</color>";
                return "<color=#e07060>" + string.Format(Localization.instance.Localize("$inn_crew_state_fallen"), clock) + "</color>";
            }
            // A nonzero voyage value or a caravan link means the member is elsewhere, so Order is
            // 2.
            if (zdo.GetLong("inn_crew_voyage", 0L) != 0L)
            {
                order = 2;
                return "<color=#b0aaa0>" + Localization.instance.Localize("$inn_away_at_sea") + "</color>";
            }
            if (zdo.GetZDOID("inn_caravan_of") != ZDOID.None)
            {
                order = 2;
                return "<color=#b0aaa0>" + Localization.instance.Localize("$inn_away_with_caravan") + "</color>";
            }
            // A wound only changes the text; the member keeps Order 0 and still counts as home.
            int wound = Utangard.WoundLeft(zdo);
            if (wound > 0)
                return "<color=#e0b060>" + string.Format(Localization.instance.Localize("$inn_crew_wounded"), Clock(wound)) + "</color>";
            return "<color=#8fd16a>" + Localization.instance.Localize("$inn_crew_state_home") + "</color>";
        }

        public void Build(RectTransform body)
        {
            // Ends any drag first. The ghost hangs under the root canvas rather than under body,
            // so it is destroyed here, and the next drag builds a new one.
            EndDrag();
            if (_ghost != null)
            {
                UnityEngine.Object.Destroy(_ghost.gameObject);
                _ghost = null;
            }
            // Old cards are dropped and the banner cache is reset, so the first Refresh writes the
            // new widgets.
            _cards.Clear();
            _spare = null;
            _bannerKey = null;
            _bannerNew = -1;

            RectTransform stack = InnangardGui.Stack(body, 6f, false, TextAnchor.UpperLeft, true);

            // The banner says what the board is about and carries the feast
            // button; whether that shows at all is ShowFeast's question.
            RowWidget bannerRow = InnangardGui.Row(stack, string.Empty, 30f);
            _banner    = bannerRow.Label;
            _bannerRow = bannerRow.Root.gameObject;
            _feast     = bannerRow.Button("$inn_feast_hold", FeastWidth, AskFeast);

            RectTransform expedition = InnangardGui.Card(stack, 4f);
            _expedition = expedition.gameObject;
            InnangardGui.Title(expedition, Localization.instance.Localize("$inn_utangard_expeditions")).color = InnangardGui.OutpostTitle;
            // Shown only at an outpost where nobody lives, in place of the trip facts and buttons.
            _emptyNote  = InnangardGui.Note(expedition, Localization.instance.Localize("$inn_utangard_note_empty"));

            // The facts, and under them the ways to act on them.
            RectTransform tripFacts = InnangardGui.Stack(expedition, 2f, false, TextAnchor.UpperLeft, true);
            _tripFacts = tripFacts.gameObject;
            _tripNow  = FactLine(tripFacts);
            _crewLine = FactLine(tripFacts);
            _shipLine = FactLine(tripFacts);
            _tripLast = FactLine(tripFacts);
            _strain   = InnangardGui.Note(tripFacts, string.Empty);
            // The strain note gets a fixed colour of its own, apart from the fact lines.
            _strain.color = new Color(0.88f, 0.44f, 0.38f);

            RowWidget action = InnangardGui.Row(expedition, string.Empty, 32f);
            _goNow      = action.Button("$inn_utangard_go_now", 160f, () => Utangard.SetOutNow(InnangardGui.OpenFor));
            // Toggles the hold against the state the ledger holds at the moment of the press. With
            // no stone open, stone?. passes a null ledger.
            _hold       = action.Button("$inn_utangard_hold",   120f, () =>
            {
                Frithstone stone = InnangardGui.OpenFor;
                Utangard.SetHeld(stone, !Utangard.Held(stone?.LedgerZdo));
            });
            // The same button opens and closes the calling view; Refresh lights it while calling
            // or when nobody lives here.
            _callToggle = action.Button("$inn_crew_open",   160f, () => ShowCalling(!_calling));

            _callArea = InnangardGui.Stack(stack, 0f, false, TextAnchor.UpperLeft, true);
            // The calling view flexes to fill the tab, with a minimum height of 60.
            var callFlex = _callArea.gameObject.AddComponent<LayoutElement>();
            callFlex.flexibleWidth = 1f;
            callFlex.flexibleHeight = 1f;
            callFlex.minHeight = 60f;

            RectTransform callBox = InnangardGui.Scroller(_callArea, 4f);
            // The calling view starts hidden; only ShowCalling turns it on.
            _callArea.gameObject.SetActive(false);

            RowWidget back = InnangardGui.Row(callBox, string.Empty, 32f);
            // The back button is moved to be the row's first child, so it comes before the row's
            // label.
            Component canister = back.Button("$inn_round_editor_back", 130f, () => ShowCalling(false));
            canister.transform.SetParent(back.Root, false);
            canister.transform.SetAsFirstSibling();
            InnangardGui.Note(callBox, Localization.instance.Localize("$inn_utangard_how"));

            InnangardGui.Title(callBox, Localization.instance.Localize("$inn_crew_from")).color = InnangardGui.OutpostTitle;
            _sourcesNone = InnangardGui.Note(callBox, Localization.instance.Localize("$inn_crew_from_none"));
            // Both row lists are rebuilt from empty, keeping them aligned with the slot indices
            // the buttons capture.
            _sourceRows.Clear(); _sourceButtons.Clear();
            for (int slot = 0; slot < MostSources; slot++)
            {
                // A for-loop variable is shared by all iterations, so each closure gets its own
                // copy; otherwise every button would call slot MostSources.
                int stem = slot;
                RowWidget rowFrom = InnangardGui.Row(callBox, string.Empty, 32f);
                _sourceButtons.Add(rowFrom.Button("$inn_crew_call", 160f, () => CallCrew(stem)));
                _sourceRows.Add(rowFrom);
            }
            _sourcesMore = InnangardGui.Note(callBox, string.Empty);

            RowWidget home = InnangardGui.Row(callBox, string.Empty, 32f);
            _sendHome = home.Button("$inn_crew_send_home", 200f, AskSendHome);

            InnangardGui.Title(callBox, Localization.instance.Localize("$inn_crew_haul_head")).color = InnangardGui.OutpostTitle;
            _crewHaul = InnangardGui.Note(callBox, string.Empty);
            _crewWhen = InnangardGui.Note(callBox, string.Empty);

            InnangardGui.Title(callBox, Localization.instance.Localize("$inn_crew_raise_head")).color = InnangardGui.OutpostTitle;
            _crewRaise = InnangardGui.Note(callBox, string.Empty);

            _boardArea = InnangardGui.Stack(stack, 0f, false, TextAnchor.UpperLeft, true);
            // A zero preferred width with flexible width makes the board take its share of the
            // tab, not the width of its content.
            var flex = _boardArea.gameObject.AddComponent<LayoutElement>();
            flex.flexibleWidth = 1f; flex.flexibleHeight = 1f;
            flex.minWidth = 0f; flex.preferredWidth = 0f;

            RectTransform box = InnangardGui.Scroller(_boardArea, 8f);
            _crewBox = InnangardGui.Stack(box, 8f, false, TextAnchor.UpperLeft, true);
            _crewBlocks.Clear();
            for (int wrapped = 0; wrapped < MostCrewBlocks; wrapped++)
                _crewBlocks.Add(CrewBlock.Make(_crewBox, this));
            _crewOverflow = InnangardGui.Note(_crewBox, string.Empty);

            RectTransform work = InnangardGui.Stack(box, 8f, false, TextAnchor.UpperLeft, true);
            _tradesBox = work.gameObject;
            RectTransform line = null;
            int placed = 0;
            foreach (SettlerRole role in WorkFilters.AssignableRoles)
            {
                if (role == SettlerRole.Idle) continue;   // the bench gets its own row below
                // A new row starts every CardsAcross cards, so 7 roles become rows of 3, 3 and 1.
                if (line == null || placed >= CardsAcross)
                {
                    line = InnangardGui.Rows(work, 8f, TextAnchor.UpperLeft, true);
                    placed = 0;
                }
                _cards.Add(new TradeCard(this, line, role));
                placed++;
            }
            // A line the seats do not fill gets spacers rather than being
            // stretched: an uneven row is an uneven line of the same work.
            for (; line != null && placed > 0 && placed < CardsAcross; placed++)
            {
                // Each spacer flexes like a card does, so a last row of 1 gets two spacers and its
                // card keeps a third of the width.
                var space = InnangardGui.Stack(line, 0f, false, TextAnchor.UpperLeft, true).gameObject.AddComponent<LayoutElement>();
                space.minWidth = 0f; space.preferredWidth = 0f;
                space.flexibleWidth = 1f;
            }

            RectTransform outs = InnangardGui.Rows(work, 8f, TextAnchor.UpperLeft, true);
            // The bench card sits alone on its own row beneath the trades.
            _spare = new TradeCard(this, outs, SettlerRole.Idle);
        }

        public void Opened(Frithstone frithstone)
        {
            // Ends any drag, clears a pending hand-out and returns to the board view, so each
            // opening starts clean.
            EndDrag();
            _handingOut = null;
            if (_calling) ShowCalling(false);   // the crew view opens on the board
            Refresh(frithstone);
        }

        public void Refresh(Frithstone frithstone)
        {
            // With no stone nothing is touched, and the widgets keep what they last showed.
            if (frithstone == null) return;

            _living.Clear();
            _living.AddRange(frithstone.Residents());
            _sleeping.Clear();
            // The dormant registry is asked for this stone and is given the ids of the living
            // residents.
            _sleeping.AddRange(DormantSettlerRegistry.ForFrithstone(frithstone, _living.ConvertAll(settler => settler.PersistentId)));

            bool outpost = Utangard.IsAt(frithstone);
            _outpost = outpost;
            // Hand-outs are cleared at outposts, since TradeCard.Show hides the hand-out buttons
            // there.
            if (outpost) _handingOut = null;

            bool nobody = _living.Count == 0 && _sleeping.Count == 0;
            _banner.color = InnangardGui.Muted;
            // The banner is hidden only at an outpost where nobody lives; the expedition card's
            // empty note speaks for that case.
            _bannerRow.SetActive(!(outpost && nobody));
            ShowFeast(frithstone, outpost);

            _expedition.SetActive(outpost);
            _tradesBox.SetActive(!outpost);
            _crewBox.gameObject.SetActive(outpost);
            if (outpost) ShowCrewBoard(frithstone);
            // Leaving the outpost layout also closes the calling view, so a later outpost opens on
            // the board.
            if (!outpost && _calling) ShowCalling(false);

            if (outpost)
            {
                ZDO ledger = frithstone.LedgerZdo;
                bool held = Utangard.Held(ledger);
                // A positive inn_exp_back means a trip is out; Go Now is disabled until it
                // returns.
                bool away = ledger != null && ledger.GetLong("inn_exp_back", 0L) > 0L;
                _emptyNote.gameObject.SetActive(nobody);
                _tripFacts.SetActive(!nobody);
                _goNow.gameObject.SetActive(!nobody);
                _hold.gameObject.SetActive(!nobody);
                if (!nobody)
                {
                    string now = Utangard.ExpeditionLine(ledger);
                    _tripNow.text = Fact("$inn_utangard_fact_now", held ? "<color=#ff9d9d>" + now + "</color>" : now);
                    string last = Utangard.LastLine(ledger);
                    _tripLast.text = Fact("$inn_utangard_fact_last", last);
                    _tripLast.gameObject.SetActive(last.Length > 0);
                    InnangardGui.Chosen(_hold, held);
                    InnangardGui.Usable(_goNow, !away);
                }
                // The toggle is lit while calling, and also whenever nobody lives here.
                InnangardGui.Chosen(_callToggle, _calling || nobody);
                // Runs on every Refresh, but its own throttle limits the work to once a second.
                ShowCrew(frithstone);
            }

            int newcomers = 0;
            foreach (TradeCard card in _cards)
            {
                // Every card reports its newcomers after Show, and the total goes to the banner.
                card.Show(_living, _sleeping, _handingOut, outpost);
                newcomers += card.NewCount;
            }
            _spare.Show(_living, _sleeping, _handingOut, outpost);
            newcomers += _spare.NewCount;

            // An empty stone or an outpost passes 0 newcomers, so the arrivals clause appears only
            // on a settlement's trade board.
            ShowBanner(nobody ? "$inn_tend_nobody_lives_here" : outpost ? "$inn_utangard_crafts_note" : "$inn_board_hint",
                       nobody || outpost ? 0 : newcomers);
        }

        private void ShowBanner(string key, int newcomers)
        {
            // Skips rewriting identical text on every Refresh.
            if (key == _bannerKey && newcomers == _bannerNew) return;
            _bannerKey = key; _bannerNew = newcomers;

            string line = Localization.instance.Localize(key);
            if (newcomers > 0) line += "  ·  " + string.Format(Localization.instance.Localize("$inn_board_new_arrivals"), newcomers);
            _banner.text = line;
        }

        private void ShowFeast(Frithstone frithstone, bool outpost)
        {
            if (_feast == null) return;
            // The feast button is hidden at outposts. Without a local player the method returns
            // early, and the button keeps its last state.
            _feast.gameObject.SetActive(!outpost);
            if (outpost || Player.m_localPlayer == null) return;

            // The plan is read with false here and read again with true when pressed, in AskFeast.
            SettlementFeast.Plan plan = SettlementFeast.Look(frithstone, Player.m_localPlayer.GetPlayerID(), false);
            InnangardGui.Chosen(_feast, plan.Running);
            InnangardGui.Usable(_feast, plan.Refusal == null);
            // The hint gives the refusal reason when there is one, and the general feast hint
            // otherwise.
            InnangardGui.Hint(_feast, plan.Refusal ?? Localization.instance.Localize("$inn_feast_hint"));
        }

        private void AskFeast()
        {
            Frithstone stone = InnangardGui.OpenFor;
            if (stone == null || Player.m_localPlayer == null) return;

            // The plan is checked again at the moment of the press, so the question shows current
            // numbers, or a refusal as a notice instead of a confirm.
            SettlementFeast.Plan plan = SettlementFeast.Look(stone, Player.m_localPlayer.GetPlayerID(), true);
            if (plan.Refusal != null)
            {
                InnangardGui.Notice(plan.Refusal, true);
                return;
            }
            string ask = string.Format(Localization.instance.Localize("$inn_feast_ask"),
                                       plan.Guests.Count, plan.Expected, plan.Food, plan.KindsServed, plan.DrinksServed, plan.Bonus);
            if (plan.Lean)
                ask += "\n\n<color=#ff9d9d>" + Localization.instance.Localize("$inn_feast_ask_lean") + "</color>";
            // The request is bound to the stone that was open when the question was asked.
            InnangardGui.Confirm(ask, "$inn_feast_yes", () => SettlementFeast.Request(stone));
        }

        private void Pressed(ZDOID id)
        {
            // Opens the resident tab on this person; every holder press and crew seat press comes
            // here.
            InnangardGui.Raise(PanelTabs.Resident, id);
        }

        private void Give(SettlerRole role, ZDOID id)
        {
            // Clears the hand-out first, so the pick list closes even when the settler is not
            // found.
            _handingOut = null;
            SettlerController settler = _living.Find(one => one.PersistentId == id);
            if (settler == null) return;
            settler.RequestRole(role);
            // Marks the settler as seen, which drops them from the newcomer count on the next
            // Refresh.
            if (settler.Valid) Newcomers.Seen(settler._nview.GetZDO());
        }

        private void HandOut(SettlerRole role)
        {
            // Pressing the same role again cancels the hand-out; pressing another role switches to
            // it.
            _handingOut = _handingOut == role ? (SettlerRole?)null : role;
        }

        private bool MayTake(SettlerRole role, SettlerController settler)
        {
            // A settler may take a seat when the role is offered, it is not their current role,
            // and they are not respawning. Both the pick list and the drop test use this.
            return settler != null && SettlerRoles.Offered(role) && settler.CurrentRole != role && !settler.IsRespawning;
        }

        private SettlerController Living(ZDOID id)
        {
            // Linear search by id among the living residents; returns null when the settler is not
            // among them.
            foreach (SettlerController settler in _living)
                if (settler != null && settler.PersistentId == id) return settler;
            return null;
        }

        // A card held down and carried to another one hands that work to the
        // person on it. Only somebody here and standing can be carried.
        private bool BeginDrag(ZDOID id)
        {
            // Ends any earlier drag before starting a new one.
            EndDrag();
            // Returning false makes TagDrag hand the gesture to the scroll list instead.
            if (_outpost || _boardArea == null || !_boardArea.gameObject.activeInHierarchy) return false;

            SettlerController settler = Living(id);
            Canvas canvas = _boardArea.GetComponentInParent<Canvas>();
            if (settler == null || settler.IsRespawning || canvas == null) return false;

            // The ghost is made on first use under the root canvas, then shown and hidden for each
            // later drag.
            if (_ghost == null) MakeGhost(canvas.rootCanvas);
            _ghostName.text = settler.PanelName;
            _ghost.gameObject.SetActive(true);

            _dragging = true;
            _dragId = id;
            // Registers this board so the static CancelDrag can end this drag.
            _carrier = this;
            MoveGhost();
            return true;
        }

        /// <summary>
        /// Unlights the target and hides the ghost, but keeps it for the next drag.
        /// </summary>
        private void EndDrag()
        {
            SetOver(null);
            _dragging = false;
            if (_carrier == this) _carrier = null;
            if (_ghost != null) _ghost.gameObject.SetActive(false);
        }

        internal static bool CancelDrag()
        {
            // Returns true only when a live drag was actually ended.
            WorkBoardTab board = _carrier;
            if (board == null || !board._dragging) return false;
            board.EndDrag();
            return true;
        }

        private void SetOver(TradeCard card)
        {
            // Relights only when the target changes, so calling this every frame costs nothing
            // while it stays the same.
            if (_over == card) return;
            _over?.Light(false);
            _over = card;
            _over?.Light(true);
        }

        private void MakeGhost(Canvas root)
        {
            var ghost = new GameObject("inn_drag_ghost", typeof(RectTransform), typeof(CanvasGroup), typeof(Canvas),
                                       typeof(Image), typeof(GhostDriver));
            ghost.layer = 5;
            _ghost = ghost.GetComponent<RectTransform>();
            _ghost.SetParent(root.transform, false);
            _ghost.localScale = Vector3.one;
            _ghost.anchorMin = new Vector2(0.5f, 0.5f);
            _ghost.anchorMax = new Vector2(0.5f, 0.5f);
            // A pivot x of -0.08 puts the box's left edge 0.08 × 180 = 14.4 units to the right of
            // the pointer.
            _ghost.pivot = new Vector2(-0.08f, 0.5f);
            _ghost.sizeDelta = new Vector2(GhostWidth, GhostHeight);
            _ghostRoot = root;

            Canvas canvas = ghost.GetComponent<Canvas>();
            // The ghost has its own canvas with override sorting, so it draws above the panel.
            canvas.overrideSorting = true;
            canvas.sortingOrder = 32000;

            CanvasGroup group = ghost.GetComponent<CanvasGroup>();
            group.alpha = 0.85f;
            // The ghost takes no raycasts, so the pointer still reaches the cards beneath it.
            group.blocksRaycasts = false;
            group.interactable = false;

            Image image = ghost.GetComponent<Image>();
            image.color = new Color(0f, 0f, 0f, 0.6f);
            image.raycastTarget = false;

            _ghostName = InnangardGui.Write(_ghost, string.Empty, 18, GUIManager.Instance.ValheimBeige, TextAnchor.MiddleCenter);
            InnangardGui.Fill(_ghostName.rectTransform);
            _ghostName.raycastTarget = false;
            _ghostName.resizeTextForBestFit = true;
            _ghostName.resizeTextMinSize = 10;
            _ghostName.resizeTextMaxSize = 18;
            _ghostName.horizontalOverflow = HorizontalWrapMode.Wrap;

            // The GhostDriver is linked to this board, and the ghost starts inactive, so its
            // Update runs only while a drag shows it.
            ghost.GetComponent<GhostDriver>().Board = this;
            ghost.SetActive(false);
        }

        private Camera ScreenCamera()
        {
            // Uses the ghost's root canvas if it exists, otherwise the board's.
            Canvas canvas = _ghostRoot != null ? _ghostRoot : _boardArea.GetComponentInParent<Canvas>()?.rootCanvas;
            // Returns null for an overlay canvas, as RectTransformUtility expects for screen-space
            // overlay.
            if (canvas == null || canvas.renderMode == RenderMode.ScreenSpaceOverlay) return null;
            return canvas.worldCamera;
        }

        private void MoveGhost()
        {
            // Turns the mouse position into a point on the plane of the ghost's parent; if that
            // fails, the ghost stays where it was.
            if (RectTransformUtility.ScreenPointToWorldPointInRectangle((RectTransform)_ghost.parent, Input.mousePosition,
                                                                        ScreenCamera(), out Vector3 point))
                _ghost.position = point;
        }

        private TradeCard CardUnder()
        {
            Camera camera = ScreenCamera();
            Vector2 mouse = Input.mousePosition;
            // Trade cards are tested before the bench; the first one that holds the point wins.
            foreach (TradeCard card in _cards)
                if (card.Holds(mouse, camera)) return card;
            if (_spare == null || !_spare.Holds(mouse, camera)) return null;
            return _spare;
        }

        private void DragTick()
        {
            // Runs each frame while the ghost is active; when no drag is live, it just tidies up
            // and hides the ghost.
            if (!_dragging)
            {
                EndDrag();
                return;
            }

            SettlerController settler = Living(_dragId);
            bool boardShown = _boardArea != null && _boardArea.gameObject.activeInHierarchy
                              && _tradesBox != null && _tradesBox.activeInHierarchy && !_outpost;
            // The drag is dropped without a hand-over if the board was hidden, the stone became an
            // outpost, or the settler left or is respawning.
            if (!boardShown || settler == null || settler.IsRespawning)
            {
                EndDrag();
                return;
            }

            TradeCard under = CardUnder();
            // On release, the card under the pointer is already known. The drag ends first, and
            // the work is handed over only when MayTake allows it.
            if (!Input.GetMouseButton(0))
            {
                ZDOID id = _dragId;
                EndDrag();
                if (under != null && MayTake(under.Role, settler)) Give(under.Role, id);
                return;
            }

            MoveGhost();
            // Only a card that may take this settler is lit.
            SetOver(under != null && MayTake(under.Role, settler) ? under : null);
        }

        // A button that takes its share of the row instead of a fixed width.
        private static Button Wide(RectTransform parent, string text, float height, Action clicked)
        {
            // The 200 width is overridden when the button has a LayoutElement.
            Button button = InnangardGui.Press(parent, text, 200f, height, clicked);
            LayoutElement layout = button.GetComponent<LayoutElement>();
            if (layout != null)
            {
                layout.minWidth = 0f;
                layout.preferredWidth = 0f;
                layout.flexibleWidth = 1f;
            }
            return button;
        }

        // A crew's own block: who they are, whether they are all home, and
        // twelve cards.
        private sealed class CrewBlock
        {
            internal GameObject Root;
            internal Text Head;
            internal Text Sub;
            internal Text More;
            internal readonly List<GameObject> Rows  = new List<GameObject>();
            internal readonly List<Button>     Cards = new List<Button>();
            /// <summary>
            /// Ids[i] is the person on Cards[i], or ZDOID.None for an empty or unused seat.
            /// </summary>
            internal readonly ZDOID[]          Ids   = new ZDOID[CardsPerCrew];

            internal static CrewBlock Make(RectTransform parent, WorkBoardTab board)
            {
                var block = new CrewBlock();
                RectTransform card = InnangardGui.Card(parent, 4f);
                block.Root = card.gameObject;
                block.Head = InnangardGui.Title(card, string.Empty);
                block.Head.color = InnangardGui.OutpostTitle;
                block.Sub  = InnangardGui.Note(card, string.Empty);

                // MostCrewBlocks rows of CardsAcross seats each make the CardsPerCrew seats that
                // Ids indexes.
                for (int wrapped = 0; wrapped < MostCrewBlocks; wrapped++)
                {
                    RectTransform rowCrew = InnangardGui.Rows(card, 6f, TextAnchor.UpperLeft, true);
                    block.Rows.Add(rowCrew.gameObject);
                    for (int nth = 0; nth < CardsAcross; nth++)
                    {
                        // Each seat keeps its own index: row 2, column 1 is seat 7.
                        int slot = wrapped * CardsAcross + nth;
                        Button seat = Wide(rowCrew, string.Empty, 62f,
                                           () => { if (block.Ids[slot] != ZDOID.None) board.Pressed(block.Ids[slot]); });
                        seat.gameObject.AddComponent<CanvasGroup>();   // an unused seat is faded out
                        var words = seat.GetComponentInChildren<Text>();
                        if (words != null)
                        {
                            words.supportRichText = true;
                            words.fontSize = 14; words.resizeTextMaxSize = 14;
                            words.lineSpacing = 0.9f;
                        }
                        block.Cards.Add(seat);
                    }
                }

                block.More = InnangardGui.Note(card, string.Empty);
                return block;
            }
        }

        // Drives the drag every frame while the ghost is alive.
        private sealed class GhostDriver : MonoBehaviour
        {
            internal WorkBoardTab Board;

            private void Update()
            {
                // Board is set in MakeGhost; the null check covers an unset link.
                Board?.DragTick();
            }
        }

        // Starts carrying a worker's card; anything that cannot be carried
        // passes the drag on to the scrolling list around it.
        private sealed class TagDrag : MonoBehaviour, IPointerDownHandler, IBeginDragHandler, IDragHandler, IEndDragHandler
        {
            internal Holder Owner;
            private ScrollRect _scroll;
            private bool _passing;

            public void OnPointerDown(PointerEventData eventData)
            {
                // Every press clears the suppress flag, so a plain click works even after an
                // earlier drag.
                Owner.Suppress = false;
            }

            public void OnBeginDrag(PointerEventData eventData)
            {
                if (eventData.button != PointerEventData.InputButton.Left) return;
                // A drag blocks the click the press would raise, both through Suppress and through
                // eligibleForClick.
                Owner.Suppress = true;
                eventData.eligibleForClick = false;
                // The drag is passed on when the holder is not draggable or BeginDrag refuses.
                _passing = !Owner.Draggable || !Owner.Board.BeginDrag(Owner.Id);
                if (_passing)
                {
                    // The scroll list is found when the drag begins and gets the gesture from its
                    // start.
                    _scroll = GetComponentInParent<ScrollRect>();
                    _scroll?.OnBeginDrag(eventData);
                }
            }

            public void OnDrag(PointerEventData eventData)
            {
                if (_passing && eventData.button == PointerEventData.InputButton.Left)
                    _scroll?.OnDrag(eventData);
            }

            public void OnEndDrag(PointerEventData eventData)
            {
                if (_passing && eventData.button == PointerEventData.InputButton.Left)
                    _scroll?.OnEndDrag(eventData);
                // Reset so the next gesture decides afresh.
                _passing = false;
            }
        }

        /// <summary>
        /// One role's card. It keeps a persistent _order of Held entries, reconciles it with the
        /// current lists on each Show, fills pooled holders from it, and, while its role is being
        /// handed out, lists candidates in _picks.
        /// </summary>
        private sealed class TradeCard
        {
            private readonly WorkBoardTab _board;
            private readonly SettlerRole _role;

            private struct Held
            {
                internal string Name;
                internal ZDOID  Id;
                internal SettlerController Living;
                internal DormantSettlerRegistry.Record Away;
                internal bool   New;
                /// <summary>
                /// A mark for the reconcile in Show; entries still unmarked after both lists are
                /// read are removed.
                /// </summary>
                internal bool   Found;
            }

            private readonly List<Held> _order = new List<Held>();
            private sealed class HeldOrder : IComparer<Held>
            {
                public static readonly HeldOrder Instance = new HeldOrder();
                public int Compare(Held one, Held other)
                {
                    // Newcomers first, then by name, then by id so that the
                    // order never depends on which list they came from.
                    if (one.New != other.New) return one.New ? -1 : 1;
                    // Names compare ordinally, ignoring case.
                    int byName = string.Compare(one.Name, other.Name, StringComparison.OrdinalIgnoreCase);
                    if (byName != 0) return byName;
                    // The id is the final tie-break, so two settlers with the same name keep a
                    // fixed order.
                    int byWho = one.Id.UserID.CompareTo(other.Id.UserID);
                    return byWho != 0 ? byWho : one.Id.ID.CompareTo(other.Id.ID);
                }
            }

            /// <summary>
            /// Lights or unlights the card as the drop target.
            /// </summary>
            internal void Light(bool on)
                => Highlight.Lit(_root.transform, on, Highlight.Gold, Highlight.Mark.None);

            // Whether a screen position is at this card — its frame, and inside
            // the scrolling list around it where there is one.
            internal bool Holds(Vector2 screen, Camera camera)
            {
                // Checks the card's frame first; an inactive card never holds a point.
                if (!_root.activeInHierarchy
                    || !RectTransformUtility.RectangleContainsScreenPoint(_rect, screen, camera)) return false;
                // The surrounding ScrollRect is looked up once and cached.
                if (_scroll == null) _scroll = _root.GetComponentInParent<ScrollRect>();
                RectTransform view = _scroll == null ? null
                    : _scroll.viewport != null ? _scroll.viewport : _scroll.GetComponent<RectTransform>();
                // Without a scroll list the frame alone decides; with one, a point on a card
                // scrolled out of view does not count.
                return view == null || RectTransformUtility.RectangleContainsScreenPoint(view, screen, camera);
            }

            // Marks a person as still on this card, adding them if new.
            // Returns whether the order may have changed.
            private bool Keep(ZDOID id, string name, SettlerController living, DormantSettlerRegistry.Record away, bool isNew)
            {
                // Entries match by id.
                for (int at = 0; at < _order.Count; at++)
                {
                    Held held = _order[at];
                    if (held.Id != id) continue;
                    // Only New and Name count as a change, since together with the id they are all
                    // the sort uses; new Living or Away data is still stored.
                    bool changed = held.New != isNew || !string.Equals(held.Name, name, StringComparison.Ordinal);
                    held.Name = name; held.Living = living; held.Away = away; held.New = isNew; held.Found = true;
                    _order[at] = held;
                    return changed;
                }
                // A person not yet on the card is appended and always counts as a change, so Show
                // sorts again.
                _order.Add(new Held { Name = name, Id = id, Living = living, Away = away, New = isNew, Found = true });
                return true;
            }

            private readonly RowPool<Holder>     _holders;
            private readonly RowPool<Holder>     _picks;
            private readonly Text                _empty;
            private readonly Text                _asking;
            private readonly Button              _take;
            private readonly GameObject          _root;
            private readonly RectTransform       _rect;
            private ScrollRect                   _scroll;

            internal TradeCard(WorkBoardTab board, RectTransform parent, SettlerRole role)
            {
                _board = board;
                _role = role;

                RectTransform card = InnangardGui.Card(parent, 4f);
                _root = card.gameObject;
                _rect = card;

                // The card fills its share of the row.
                var width = card.gameObject.AddComponent<LayoutElement>();
                // Zero preferred width with flexible width gives every card in a row the same
                // share.
                width.minWidth = 0f; width.preferredWidth = 0f; width.flexibleWidth = 1f;

                RowWidget bar = InnangardGui.Row(card, string.Empty, 28f);
                bar.Label.text = role == SettlerRole.Idle ? Localization.instance.Localize("$inn_board_bench")
                                                         : SettlerController.RoleLabel(role);
                bar.Label.fontSize = 18;
                bar.Label.resizeTextMaxSize = 18;
                // Pressing toggles the hand-out of this role on the board.
                _take = bar.Button("$inn_board_hand_out", 100f, () => board.HandOut(role));

                RectTransform holders = InnangardGui.Stack(card, 4f, false, TextAnchor.UpperLeft, true);
                // Holders are pooled by index: At(i) reuses or makes the widget for slot i, and
                // HideFrom hides the rest.
                _holders = new RowPool<Holder>(holders, at => Holder.Make(at, board), holder => holder.Root.gameObject);
                _empty = InnangardGui.Note(card, string.Empty);

                // The names of who could take the work, shown only while
                // somebody is asking for it.
                _asking = InnangardGui.Note(card, Localization.instance.Localize("$inn_board_asking"));
                _asking.color = GUIManager.Instance.ValheimOrange;
                RectTransform picks = InnangardGui.Stack(card, 4f, false, TextAnchor.UpperLeft, true);
                _picks = new RowPool<Holder>(picks, at => Holder.Make(at, board), holder => holder.Root.gameObject);
            }

            // Keeps this seat's people in the order they were put, sorting
            // again only when somebody came, went or changed.
            internal void Show(List<SettlerController> living, List<DormantSettlerRegistry.Record> sleeping,
                               SettlerRole? waiting, bool outpost)
            {
                // Marks everybody as not found before the reconcile.
                for (int at = 0; at < _order.Count; at++)
                {
                    Held held = _order[at];
                    held.Found = false;
                    _order[at] = held;
                }

                bool changed = false;
                // Sleeping records are read first and living settlers second, so an id present in
                // both ends up with the living data.
                foreach (DormantSettlerRegistry.Record away in sleeping)
                {
                    if (away.Role != _role) continue;
                    changed |= Keep(away.Id, away.Name ?? string.Empty, null, away, Newcomers.IsNew(away.Zdo));
                }
                foreach (SettlerController settler in living)
                {
                    if (settler.CurrentRole != _role) continue;
                    changed |= Keep(settler.PersistentId, settler.PanelName ?? string.Empty, settler,
                                    null, settler.Valid && Newcomers.IsNew(settler._nview.GetZDO()));
                }
                // The sweep runs backwards, so RemoveAt does not shift entries that are still to
                // be checked.
                for (int at = _order.Count - 1; at >= 0; at--)
                {
                    if (_order[at].Found) continue;
                    _order.RemoveAt(at);
                    changed = true;
                }
                // Sorting only on change keeps the list steady between refreshes when nobody
                // moved.
                if (changed) _order.Sort(HeldOrder.Instance);

                int index = 0;
                int newcomers = 0;
                foreach (Held held in _order)
                {
                    if (held.New) newcomers++;
                    // A living settler gets the living view with the newcomer flag; a record gets
                    // the sleeping view.
                    if (held.Living != null) _holders.At(index++).ShowLiving(held.Living, _board.Pressed, held.New);
                    else                     _holders.At(index++).ShowSleeping(held.Away, _board.Pressed);
                }
                _holders.HideFrom(index);
                NewCount = newcomers;

                bool offered = SettlerRoles.Offered(_role);
                // Picks the note: a role that is not offered, an empty bench, or a trade with
                // nobody in it.
                _empty.text = Localization.instance.Localize(!offered ? "$inn_board_not_offered"
                            : _role == SettlerRole.Idle ? "$inn_board_bench_empty" : "$inn_board_nobody");
                // The note shows when the card is empty, and always when the role is not offered.
                _empty.gameObject.SetActive(index == 0 || !offered);

                bool taking = waiting.HasValue && waiting.Value == _role;
                // No hand-out button on the bench or at outposts.
                _take.gameObject.SetActive(offered && _role != SettlerRole.Idle && !outpost);
                // At outposts only cards with somebody on them are shown.
                _root.SetActive(!outpost || index > 0);
                InnangardGui.Chosen(_take, taking);
                _asking.gameObject.SetActive(taking);

                // Who could be given this seat right now, listed only while
                // the seat is being handed out.
                int picking = 0;
                // Candidates are listed only while this role is being handed out; pressing one
                // gives them the role.
                if (taking)
                    foreach (SettlerController settler in living)
                        if (_board.MayTake(_role, settler))
                            _picks.At(picking++).ShowOffer(settler, at => _board.Give(_role, at));
                _picks.HideFrom(picking);
            }
            /// <summary>
            /// Newcomers on this card as of the last Show, summed by Refresh for the banner.
            /// </summary>
            internal int NewCount { get; private set; }
            internal SettlerRole Role => _role;
        }

        // One settler (or one sleeping record) shown like this, on the cards or
        // in the pick-out column. Colour-coded by happiness; chosen to open them.
        private sealed class Holder
        {
            /// <summary>
            /// Card colours, picked in Mood by morale: 70 and up, 40 to 69, and below 40.
            /// </summary>
            private static readonly Color Plain = Color.white;
            private static readonly Color Content = new Color(0.74f, 1f, 0.7f, 1f);
            private static readonly Color Middling = new Color(1f, 0.86f, 0.68f, 1f);
            private static readonly Color Low = new Color(1f, 0.58f, 0.5f, 1f);

            internal RectTransform Root;
            private Button        _button;
            internal ZDOID        Id => _id;
            private ZDOID         _id;
            // The board this holder belongs to, asked to start a drag.
            internal WorkBoardTab Board;
            // Whether this holder's person can be carried to another card — a
            // living worker who is here.
            internal bool Draggable;
            // Set when a drag begins, so the click a finished drag also
            // raises does nothing.
            internal bool Suppress;

            /// <summary>
            /// Called with this holder's id when it is pressed; set anew by each Show method.
            /// </summary>
            private System.Action<ZDOID> _pressed;

            /// <summary>
            /// The longest second line allowed, counting the ellipsis.
            /// </summary>
            private const int DoingLimit = 40;
            /// <summary>
            /// The rich-text colour for the newcomer note, built once by NewColour.
            /// </summary>
            private static string _newColour;

            internal static Holder Make(RectTransform card, WorkBoardTab board)
            {
                var holder = new Holder { Board = board };
                holder._button = Wide(card, string.Empty, HolderHeight, () => holder.Chosen());
                holder.Root = holder._button.GetComponent<RectTransform>();
                // Every holder can start a drag; Draggable decides whether it carries the person
                // or scrolls the list.
                holder._button.gameObject.AddComponent<TagDrag>().Owner = holder;
                var text = holder._button.GetComponentInChildren<UnityEngine.UI.Text>();
                // Rich text lets Say bold the name and size and colour the second line.
                if (text != null) { text.supportRichText = true; text.lineSpacing = 0.9f; }
                return holder;
            }

            private void Chosen()
            {
                // A click that follows a drag is swallowed once.
                if (Suppress) { Suppress = false; return; }
                _pressed?.Invoke(_id);
            }

            // How this one is doing, as the colour of their card.
            // Nobody to read, or somebody away, is plain.
            private void Mood(SettlerController settler)
            {
                var image = _button.image;
                if (settler == null)
                {
                    if (image != null) image.color = Plain;
                    InnangardGui.Hint(_button, null);
                    return;
                }

                int morale = settler.Happiness;
                // For example, morale 55 gives the middle colour, and the hint shows 55/100 with
                // the mood label.
                if (image != null) image.color = morale >= 70 ? Content : morale >= 40 ? Middling : Low;
                InnangardGui.Hint(_button, Localization.instance.Localize("$inn_tend_morale_section") + " " + morale + "/100 · " + settler.MoodLabel);
            }

            internal void ShowLiving(SettlerController settler, System.Action<ZDOID> pressed, bool isNew)
            {
                _id = settler.PersistentId;
                _pressed = pressed;
                // gone requires Valid, because the away branch below reads the settler's ZDO.
                bool gone = settler.IsRespawning && settler.Valid;
                Draggable = !gone && settler.Valid;
                Mood(gone || !settler.Valid ? null : settler);
                string doing = settler.CurrentStatusText;
                string what  = string.IsNullOrEmpty(doing) ? "—" : Localization.instance.Localize(doing);

                if (gone)
                {
                    int kind = settler._nview.GetZDO().GetInt("inn_away_kind", 0);
                    // inn_away_kind 2 shows the road text, 1 the expedition text, and anything
                    // else the fallen text.
                    string away = Localization.instance.Localize(kind == 2 ? "$inn_away_on_road" : kind == 1 ? "$inn_away_on_expedition" : "$inn_doing_dead");
                    Say("<b>" + settler.PanelName + "</b>  ·  " + away, what);
                    return;
                }

                // A newcomer's second line shows the arrival note in the newcomer colour instead
                // of what they are doing.
                if (isNew) Say("<b>" + settler.PanelName + "</b>",
                               Localization.instance.Localize("$inn_board_new_arrival"), NewColour());
                else       Say("<b>" + settler.PanelName + "</b>", what);
            }

            // The parchment light of the panel itself
            // (Jotunn.Managers.GUIManager.Instance.ValheimBeige), turned into a
            // rich-text colour once and kept.
            private static string NewColour()
            {
                return _newColour ?? (_newColour = "#" + ColorUtility.ToHtmlStringRGB(GUIManager.Instance.ValheimBeige));
            }

            // One who could be given a seat's work, shown with the work they
            // do now.
            internal void ShowOffer(SettlerController settler, System.Action<ZDOID> pressed)
            {
                _id = settler.PersistentId;
                _pressed = pressed;
                // Candidates in the pick list cannot be dragged and show plain, with their current
                // role as the second line.
                Draggable = false;
                Mood(null);
                Say("<b>" + settler.PanelName + "</b>", SettlerController.RoleLabel(settler.CurrentRole));
            }

            internal void ShowSleeping(DormantSettlerRegistry.Record record, System.Action<ZDOID> pressed)
            {
                // A sleeping record cannot be dragged and shows plain, its state beside the name
                // and its status text below.
                _id = record.Id;
                _pressed = pressed;
                Draggable = false;
                Mood(null);
                Say("<b>" + record.Name + "</b>  ·  " + Localization.instance.Localize(record.StateKey), record.StatusText);
            }

            // Whose name, and what they are doing — on a line each, the
            // doing line cut to its share of the card.
            private void Say(string who, string doing, string colour = "#b8ae9c")
            {
                // A line feed in the doing text would break the card's second line
                string line = (doing ?? string.Empty).Replace('\n', ' ').Replace("\r", string.Empty);
                // Longer text is cut to 39 characters, trimmed and ended with an ellipsis: a
                // 45-character line becomes at most 40.
                if (line.Length > DoingLimit) line = line.Substring(0, DoingLimit - 1).TrimEnd() + "…";

                // The name keeps the button's size; the second line is set at size 13 in the given
                // colour.
                InnangardGui.Say(_button, who + "\n<size=" + 13 + "><color="
                                + colour + ">" + line + "</color></size>");
            }
        }

        // One crew member as the crew block shows them.
        private struct Member
        {
            internal ZDOID Id;
            internal string Name;
            internal SettlerRole Role;
            internal int Level;
            internal string State;
            /// <summary>
            /// Taken from StateOf; the block only reads it to decide between the all-home and
            /// some-away lines.
            /// </summary>
            internal int Order;
        }
    }
}
