using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace Innangard.UI
{
    /// <summary>
    /// Things to Do, handed out rather than assigned. Every occupation sits at its own table, and each
    /// table lists the people doing that job
    /// </summary>
    internal sealed class WorkBoardTab : IPanelTab
    {
        // three to a row, because a card that runs the whole width is a card that reads badly
        private const int CardsAcross = 3;

        /// <summary>
        /// Two lines of text per person, a name line and a status line, so a row is taller than a
        /// plain button.
        /// </summary>
        private const float HolderHeight = 46f;

        private const float ButtonHeight = 28f;

        private readonly List<TradeCard> _cards = new List<TradeCard>();

        private readonly List<SettlerController> _living = new List<SettlerController>();

        /// <summary>
        /// Dormant records come from the registry, keyed by the living ids, and are refilled on
        /// every refresh.
        /// </summary>
        private readonly List<DormantSettlerRegistry.Record> _sleeping = new List<DormantSettlerRegistry.Record>();

        /// <summary>
        /// The bench card for idle settlers, kept apart from the trade cards so it always sits on
        /// its own table after them.
        /// </summary>
        private TradeCard _spare;

        private Text _banner;

        /// <summary>
        /// The role whose card is currently offering people to hand over; null when no card is
        /// asking. At most one card asks at a time.
        /// </summary>
        private SettlerRole? _handingOut;

        public string LabelKey => "$inn_tend_tab_settlers";

        public bool Available => true;

        public void Build(RectTransform body)
        {
            // Build can be called again on a fresh body, so cards from an earlier build are
            // dropped rather than shown twice.
            _cards.Clear();
            _spare = null;

            RectTransform frame = InnangardGui.Stack(body, 6f);

            // a line on top: a hint, or that nobody lives here yet
            RowWidget banner = InnangardGui.Row(frame, string.Empty, height: 30f);
            _banner = banner.Label;

            // a panel that sizes itself to whatever it lists is a panel that has no height at all,
            // and inside a body that cannot grow it is simply lost off the bottom. So the whole of
            // this is the scroller, and the scroller is forever the part that gives
            RectTransform rolling = InnangardGui.Stack(frame, 0f);
            // Zero preferred width with full flexible width lets the scroller take whatever space
            // the frame leaves instead of sizing to its content.
            LayoutElement fill = rolling.gameObject.AddComponent<LayoutElement>();
            fill.flexibleWidth = 1f;
            fill.flexibleHeight = 1f;
            fill.minWidth = 0f;
            fill.preferredWidth = 0f;
            RectTransform viewport = InnangardGui.Scroller(rolling, 8f);

            RectTransform inRow = null;
            int seated = 0;

            foreach (SettlerRole role in WorkFilters.AssignableRoles)
            {
                // Idle gets the bench card after the loop, so it is kept out of the three-across
                // tables.
                if (role == SettlerRole.Idle)
                {
                    continue;
                }

                // a new table has to be sat down before the card goes on it, because the card takes
                // its width from the table it is sitting at rather than asking for one of its own
                if (inRow == null || seated >= CardsAcross)
                {
                    inRow = InnangardGui.Rows(viewport, 8f);
                    seated = 0;
                }

                _cards.Add(new TradeCard(this, inRow, role));
                seated++;
            }

            // a short last table is left each card its stretch, or the cards that are there would be
            // gathered to one side of it and look as though they were leaving space over
            while (inRow != null && seated > 0 && seated < CardsAcross)
            {
                // Each pad is an empty flexible cell the same shape as a card. With twelve working
                // roles the tables come out full, so this only runs if the role list changes
                // length.
                LayoutElement pad = InnangardGui.Stack(inRow, 0f).gameObject.AddComponent<LayoutElement>();
                pad.minWidth = 0f;
                pad.preferredWidth = 0f;
                pad.flexibleWidth = 1f;
                seated++;
            }

            // The bench is always a table of its own, even when the last trade table has room.
            RectTransform benchTable = InnangardGui.Rows(viewport, 8f);
            _spare = new TradeCard(this, benchTable, SettlerRole.Idle);
        }

        public void Opened(Frithstone frithstone)
        {
            // Opening the panel always starts with no card asking, so a half-finished handing out
            // from last time is not carried over.
            _handingOut = null;
            Refresh(frithstone);
        }

        public void Refresh(Frithstone frithstone)
        {
            // Without a settlement nothing is refreshed, and the cards keep whatever they last
            // showed.
            if (frithstone == null)
            {
                return;
            }

            _living.Clear();
            _living.AddRange(frithstone.Residents());

            _sleeping.Clear();
            _sleeping.AddRange(DormantSettlerRegistry
                .ForFrithstone(frithstone, _living.ConvertAll(settler => settler.PersistentId)));

            _banner.text = Localization.instance.Localize(
                _living.Count == 0 && _sleeping.Count == 0 ? "$inn_tend_nobody_lives_here" : "$inn_board_hint");
            _banner.color = InnangardGui.Muted;

            foreach (TradeCard card in _cards)
            {
                card.Show(_living, _sleeping, _handingOut);
            }

            _spare.Show(_living, _sleeping, _handingOut);
        }

        private void Pressed(ZDOID id)
        {
            // Pressing any person, living or dormant, opens their resident tab by id.
            InnangardGui.Raise(PanelTabs.Resident, id);
        }

        /// <summary>
        /// Hands a person the role and ends the asking
        /// </summary>
        private void Give(SettlerRole role, ZDOID id)
        {
            _handingOut = null;
            // The id may belong to someone who left between the offer and the press; then nothing
            // happens, but the asking still ends.
            _living.Find(settler => settler.PersistentId == id)?.RequestRole(role);
        }

        private void HandOut(SettlerRole role)
        {
            // Pressing the same card's button twice closes the asking; pressing another card's
            // moves the asking to that card.
            _handingOut = _handingOut == role ? (SettlerRole?)null : role;
        }

        private static Button Wide(RectTransform parent, string text, float height, Action clicked)
        {
            // The fixed width handed in is cancelled below, so the button stretches with its card
            // instead.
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

        /// <summary>Everybody in a trade, and whoever has been asked to come over to ours</summary>
        private sealed class TradeCard
        {
            private readonly WorkBoardTab _board;
            private readonly SettlerRole _role;
            private readonly RowPool<Holder> _holders;
            private readonly RowPool<Holder> _picks;
            private readonly Text _empty;
            private readonly Text _asking;
            private readonly Button _take;

            internal TradeCard(WorkBoardTab board, RectTransform parent, SettlerRole role)
            {
                _board = board;
                _role = role;

                RectTransform card = InnangardGui.Card(parent, 4f);
                LayoutElement cardFlex = card.gameObject.AddComponent<LayoutElement>();
                cardFlex.minWidth = 0f;
                cardFlex.preferredWidth = 0f;
                cardFlex.flexibleWidth = 1f;
                InnangardGui.Title(card, role == SettlerRole.Idle ? Localization.instance.Localize("$inn_board_bench") : SettlerController.RoleLabel(role));

                RectTransform cast = InnangardGui.Stack(card, 4f);
                // Rows are pooled and reused across refreshes; rows beyond the count shown are
                // hidden rather than destroyed.
                _holders = new RowPool<Holder>(cast, Holder.Make, holder => holder.Root.gameObject);
                _empty = InnangardGui.Note(card, string.Empty);

                // pressing the button rather than a card is how somebody is asked over from another
                // table, which is why nobody here is ever offered this card's own work
                _asking = InnangardGui.Note(card, Localization.instance.Localize("$inn_board_asking"));
                _asking.color = Jotunn.Managers.GUIManager.Instance.ValheimOrange;

                RectTransform waiting = InnangardGui.Stack(card, 4f);
                _picks = new RowPool<Holder>(waiting, Holder.Make, holder => holder.Root.gameObject);

                _take = Wide(card, Localization.instance.Localize("$inn_board_hand_out"), ButtonHeight, () => board.HandOut(role));
            }

            internal void Show(List<SettlerController> living, List<DormantSettlerRegistry.Record> sleeping, SettlerRole? waiting)
            {
                int shown = 0;

                // the dormant ones of this work first, then whoever is doing it now
                foreach (DormantSettlerRegistry.Record record in sleeping)
                {
                    if (record.Role == _role)
                    {
                        // Each shown person takes the next row in order, so dormant settlers
                        // always sit above living ones.
                        _holders.At(shown++).ShowSleeping(record, _board.Pressed);
                    }
                }

                foreach (SettlerController settler in living)
                {
                    if (settler.CurrentRole == _role)
                    {
                        _holders.At(shown++).ShowLiving(settler, _board.Pressed);
                    }
                }

                _holders.HideFrom(shown);

                bool offered = SettlerRoles.Offered(_role);
                _empty.text = Localization.instance.Localize(
                    !offered ? "$inn_board_not_offered"
                        : _role == SettlerRole.Idle ? "$inn_board_bench_empty" : "$inn_board_nobody");
                // When the role is not offered, the note shows even if people still hold it,
                // because their rows are still listed above it.
                _empty.gameObject.SetActive(shown == 0 || !offered);

                // the bench has no button, because standing about is not a place to be handed out
                bool isAsking = waiting.HasValue && waiting.Value == _role;
                // Only an offered, working role gets the button, so a card can never be asking for
                // a role the player cannot give.
                _take.gameObject.SetActive(offered && _role != SettlerRole.Idle);
                InnangardGui.Say(_take, isAsking ? "$inn_board_never_mind" : "$inn_board_hand_out");
                InnangardGui.Chosen(_take, isAsking);

                _asking.gameObject.SetActive(isAsking);
                int invited = 0;
                if (isAsking)
                {
                    foreach (SettlerController settler in living)
                    {
                        // People already doing this work are left out, so nobody is offered the
                        // role they hold.
                        if (settler.CurrentRole == _role)
                        {
                            continue;
                        }

                        // The lambda captures this card's role, so a pick always gives the role of
                        // the card it appears on.
                        _picks.At(invited++).ShowOffer(settler, id => _board.Give(_role, id));
                    }
                }

                // When not asking, invited stays zero and every pick row is hidden.
                _picks.HideFrom(invited);
            }
        }

        /// <summary>A person, as a card — and what they do, and how well — with the saying of their day in it</summary>
        private sealed class Holder
        {
            internal RectTransform Root;

            private Button _button;
            private ZDOID _id;
            private Action<ZDOID> _pressed;

            internal static Holder Make(RectTransform card)
            {
                var holder = new Holder();
                // The holder is captured before its fields are set, so a press reads whatever
                // person the row shows at that moment.
                holder._button = Wide(card, string.Empty, HolderHeight, () => holder.Chosen());
                holder.Root = holder._button.GetComponent<RectTransform>();
                return holder;
            }

            private void Chosen()
            {
                // A row pressed before it has been shown has no handler and does nothing.
                _pressed?.Invoke(_id);
            }

            internal void ShowLiving(SettlerController settler, Action<ZDOID> pressed)
            {
                _id = settler.PersistentId;
                _pressed = pressed;

                // what they are saying for themselves, if it is saying anything. The saying is given
                // as its key, so it is localized here
                string doing = settler.CurrentStatusText;
                Say(settler.PanelName + "  ·  " + settler.MoodLabel + " (" + settler.Happiness + ")",
                    string.IsNullOrEmpty(doing) ? "—" : Localization.instance.Localize(doing));
            }

            internal void ShowOffer(SettlerController settler, Action<ZDOID> pressed)
            {
                _id = settler.PersistentId;
                _pressed = pressed;
                Say(settler.PanelName, SettlerController.RoleLabel(settler.CurrentRole));
            }

            /// <summary>Somebody dormant, with the status recorded for them</summary>
            internal void ShowSleeping(DormantSettlerRegistry.Record record, Action<ZDOID> pressed)
            {
                _id = record.Id;
                _pressed = pressed;
                // The dormant status is shown as recorded, without localizing, unlike the living
                // status above.
                Say(record.Name + "  ·  " + Localization.instance.Localize("$inn_doing_dead"), record.StatusText);
            }

            private void Say(string who, string doing)
            {
                InnangardGui.Say(_button, who + "\n" + doing);
            }
        }
    }
}
